/*
 * Pairs a captured snapshot with the log attachments and issues from archive writing.
 */
namespace Ixvidor.Diagnostics.Internal;

internal sealed record DiagnosticReport(
	DiagnosticSnapshot Snapshot,
	IReadOnlyList<DiagnosticLogAttachment> LogFiles,
	IReadOnlyList<DiagnosticIssue> Issues
);
