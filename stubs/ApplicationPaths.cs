/*
 * Stand-in for the Ixvidor.NET framework's application paths, which a host registers as a
 * service.
 */
namespace Ixvidor.Core;

public sealed class ApplicationPaths(string? applicationId, string dataDirectory)
{
    public string? ApplicationId { get; } = applicationId;

    public string DataDirectory { get; } = dataDirectory;
}
