namespace Ixvidor.Diagnostics;

/// <summary>
/// Immutable diagnostic snapshot assembled by built-in and contributed diagnostics.
/// </summary>
public sealed record DiagnosticSnapshot(
    DateTimeOffset CapturedAt,
    string? ApplicationId,
    string Runtime,
    string OperatingSystem,
    string ProcessArchitecture,
    bool DynamicCodeSupported,
    IReadOnlyList<string> Modules,
    IReadOnlyList<DiagnosticSection> Sections,
    IReadOnlyList<DiagnosticIssue> Issues);
