/*
 * Holds init-only settings for building a diagnostic bundle: an optional zip output path, a switch
 * for including log files, and caps with defaults of five log files and 20 MiB per file.
 */
namespace Ixvidor.Diagnostics;

/// <summary>
/// Options controlling diagnostic bundle creation.
/// </summary>
public sealed class DiagnosticExportOptions
{
    /// <summary>
    /// Gets the zip file path to create.
    /// </summary>
    public string? OutputPath
    {
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether recent log files should be included.
    /// </summary>
    public bool IncludeLogFiles
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the maximum number of log files to include.
    /// </summary>
    public int MaxLogFiles
    {
        get;
        init;
    } = 5;

    /// <summary>
    /// Gets the maximum number of bytes copied from each log file.
    /// </summary>
    public long MaxLogBytes
    {
        get;
        // 20 * 1024 * 1024 is 20,971,520 bytes (20 MiB). The product is computed as an int and
        // then widened to long.
        init;
    } = 20 * 1024 * 1024;
}
