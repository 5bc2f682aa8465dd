/*
 * Contract for a named provider of log file paths for export.
 */
namespace Ixvidor.Diagnostics;

public interface IDiagnosticLogSource {
	string Name { get; }

	IEnumerable<string> GetFiles();
}
