/*
 * Captures a diagnostic snapshot, or exports it with optional log files to an archive.
 */
namespace Ixvidor.Diagnostics;

public interface IDiagnosticsService {
	Task<DiagnosticSnapshot> CaptureAsync(CancellationToken cancellationToken = default);
	Task<DiagnosticExportResult> ExportAsync(DiagnosticExportOptions? options = null, CancellationToken cancellationToken = default);
}
