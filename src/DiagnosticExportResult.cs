namespace Ixvidor.Diagnostics;

/// <summary>
/// Result returned after creating a diagnostic bundle.
/// </summary>
public sealed record DiagnosticExportResult(
    string Path,
    DiagnosticSnapshot Snapshot,
    IReadOnlyList<DiagnosticLogAttachment> LogFiles,
    IReadOnlyList<DiagnosticIssue> Issues);

/// <summary>
/// Diagnostic issue captured while building or exporting diagnostics.
/// </summary>
public sealed record DiagnosticIssue(string Source, string Description, string? ErrorType = null);

/// <summary>
/// Log file included in a diagnostic bundle.
/// </summary>
public sealed record DiagnosticLogAttachment(string Source, string FileName, string EntryName, long Length);
