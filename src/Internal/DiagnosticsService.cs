/*
 * Captures a diagnostic snapshot and exports it, together with log files, into a new archive. Each
 * operation runs inside a fresh dependency-injection scope. Contributors and log sources are
 * resolved there, and their names are checked for uniqueness. During capture, a failing
 * contributor becomes an issue instead of stopping the run. Export writes to a randomly named
 * temporary file beside the target and moves it into place only after success. On failure it
 * deletes that temporary file and reports cleanup errors alongside the original error.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Ixvidor.Core;

namespace Ixvidor.Diagnostics.Internal;

internal sealed class DiagnosticsService(
	IServiceScopeFactory scopes,
	ApplicationPaths paths,
	ModuleCatalog modules
) : IDiagnosticsService {
	public async Task<DiagnosticSnapshot> CaptureAsync(CancellationToken cancellationToken) {
		cancellationToken.ThrowIfCancellationRequested();
		// Cancellation is checked again after the scope is disposed, so a cancel that arrives
		// during disposal is honoured instead of returning the snapshot.
		DiagnosticSnapshot snapshot = await InScopeAsync(services => CaptureAsync(services, cancellationToken));
		cancellationToken.ThrowIfCancellationRequested();
		return snapshot;
	}

	public async Task<DiagnosticExportResult> ExportAsync(DiagnosticExportOptions? options, CancellationToken cancellationToken) {
		options ??= new DiagnosticExportOptions();
		// GetOutputPath also validates the log limits, so bad options throw before any file-system
		// work.
		string outputPath = GetOutputPath(options);
		cancellationToken.ThrowIfCancellationRequested();
		// Checking both catches a directory that already has the target name.
		if (File.Exists(outputPath) || Directory.Exists(outputPath))
			throw new IOException("The diagnostic output already exists; existing files are never overwritten.");

		string? directory = Path.GetDirectoryName(outputPath);
		// The temporary file sits in the target's own directory, so the final Move is a rename
		// there; the GUID keeps concurrent exports apart.
		string temporaryPath = Path.Combine(directory!, ".ixvidor-diagnostics-" + Guid.NewGuid().ToString("N") + ".tmp");
		// Set only after the file exists, so cleanup never deletes a file this call did not
		// create, for example when CreateFile refuses an existing name.
		bool temporaryCreated = false;
		try {
			DiagnosticExportResult result = await InScopeAsync(async services => {
				IDiagnosticLogSource[] sources = options.IncludeLogFiles
					? [.. services.GetServices<IDiagnosticLogSource>()]
					: [];
				// Blank or duplicate names throw before the snapshot is taken or any file is
				// touched.
				ValidateNames(sources.Select(source => source.Name), "log source");
				if (options.IncludeLogFiles && sources.Length == 0)
					throw new InvalidOperationException("Log files were requested, but no diagnostic log source is registered.");

				DiagnosticSnapshot snapshot = await CaptureAsync(services, cancellationToken);
				cancellationToken.ThrowIfCancellationRequested();
				Directory.CreateDirectory(directory!);
				// The stream is disposed when the lambda returns, so the file is closed before the
				// Move below.
				await using FileStream file = DiagnosticArchive.CreateFile(temporaryPath);
				temporaryCreated = true;
				DiagnosticReport report = await DiagnosticArchive.WriteAsync(file, temporaryPath, snapshot, sources, options, cancellationToken);
				return new DiagnosticExportResult(outputPath, snapshot, report.LogFiles, report.Issues);
			});
			cancellationToken.ThrowIfCancellationRequested();
			// overwrite: false keeps the no-overwrite rule if the target appeared after the
			// existence check.
			File.Move(temporaryPath, outputPath, overwrite: false);
			return result;
		} catch (Exception ex) {
			// When deletion also fails, both errors surface together; otherwise the original
			// exception is rethrown unchanged.
			if (temporaryCreated) {
				try {
					File.Delete(temporaryPath);
				} catch (Exception cleanup) {
					throw new AggregateException(
						"Diagnostic export and temporary file cleanup both failed.",
						ex,
						cleanup
					);
				}
			}
			throw;
		}
	}

	/// <summary>
	/// If both the action and the scope disposal fail, both exceptions are wrapped; if only
	/// disposal fails, its exception propagates as is.
	/// </summary>
	private async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action) {
		AsyncServiceScope scope = scopes.CreateAsyncScope();
		Exception? operationError = null;
		try {
			return await action(scope.ServiceProvider);
		} catch (Exception ex) {
			operationError = ex;
			throw;
		} finally {
			try {
				await scope.DisposeAsync();
			} catch (Exception ex) when (operationError is not null) {
				throw new AggregateException(
					"Diagnostic operation and scope cleanup both failed.",
					operationError,
					ex
				);
			}
		}
	}

	private async Task<DiagnosticSnapshot> CaptureAsync(IServiceProvider services, CancellationToken cancellationToken) {
		// The timestamp marks the start of capture, before any contributor runs.
		DateTimeOffset capturedAt = DateTimeOffset.UtcNow;
		IDiagnosticContributor[] contributors = [.. services.GetServices<IDiagnosticContributor>()];
		ValidateNames(contributors.Select(contributor => contributor.Name), "contributor");
		List<DiagnosticSection> sections = [];
		List<DiagnosticIssue> issues = [];
		foreach (IDiagnosticContributor contributor in contributors) {
			cancellationToken.ThrowIfCancellationRequested();
			// Complete runs in finally even when collection fails, but only successful sections
			// are kept.
			DiagnosticSection section = new(contributor.Name);
			try {
				await contributor.CollectAsync(section, cancellationToken);
				sections.Add(section);
			} catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
				issues.Add(new DiagnosticIssue(contributor.Name, "The contributor failed; its section was omitted.", ex.GetType().FullName));
			} finally {
				section.Complete();
			}
		}

		cancellationToken.ThrowIfCancellationRequested();
		return new DiagnosticSnapshot(
			capturedAt,
			paths.ApplicationId,
			RuntimeInformation.FrameworkDescription,
			RuntimeInformation.OSDescription,
			RuntimeInformation.ProcessArchitecture.ToString(),
			RuntimeFeature.IsDynamicCodeSupported,
			[.. modules.Modules.Select(type => type.FullName ?? type.Name)],
			sections.AsReadOnly(),
			issues.AsReadOnly()
		);
	}

	private string GetOutputPath(DiagnosticExportOptions options) {
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaxLogFiles);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaxLogBytes);
		if (options.OutputPath is not null) {
			// Relative paths and paths ending in a separator are rejected, e.g. "out.zip" or
			// "C:\out\".
			if (!Path.IsPathFullyQualified(options.OutputPath) || Path.GetFileName(options.OutputPath).Length == 0) {
				throw new ArgumentException("The diagnostic output must be an absolute file path.", nameof(options));
			}
			return Path.GetFullPath(options.OutputPath);
		}

		// The default name holds the UTC time as yyyyMMdd-HHmmss plus a 32-digit hex GUID, so
		// names sort by time and do not collide.
		string name = "diagnostics-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
			"-" + Guid.NewGuid().ToString("N") + ".zip";
		return Path.Combine(paths.DataDirectory, "diagnostics", name);
	}

	private static void ValidateNames(IEnumerable<string> names, string kind) {
		// Ordinal comparison treats "Net" and "net" as different names.
		HashSet<string> seen = new(StringComparer.Ordinal);
		foreach (string name in names)
			if (string.IsNullOrWhiteSpace(name) || !seen.Add(name))
				throw new InvalidOperationException("Diagnostic " + kind + " names must be non-empty and unique.");
	}
}
