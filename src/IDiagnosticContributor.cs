/*
 * Contract for a named component that fills one diagnostic section.
 */
namespace Ixvidor.Diagnostics;

public interface IDiagnosticContributor {
	string Name { get; }

	Task CollectAsync(DiagnosticSection section, CancellationToken cancellationToken);
}
