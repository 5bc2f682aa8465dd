/*
 * Does an Ixvidor.NET host's part: registers the application paths and module catalog, lets
 * DiagnosticsModule configure its services, adds a contributor and a log source of its own, then
 * captures a snapshot and exports a support bundle under DATA_DIR/diagnostics.
 */
using System.Diagnostics;
using Ixvidor.Core;
using Ixvidor.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

// DATA_DIR is required. Without it the program prints usage and exits with code 2 before any
// service is registered.
if (args.Length == 0) {
	Console.Error.WriteLine("usage: dotnet run --project example -- DATA_DIR [LOG_FILE ...]");
	return 2;
}

ServiceCollection services = new();
// Resolving DATA_DIR to an absolute path here means a relative argument is interpreted once,
// against the current directory at startup.
services.AddSingleton(new ApplicationPaths("example", Path.GetFullPath(args[0])));
services.AddSingleton(new ModuleCatalog([typeof(DiagnosticsModule)]));
// The module registers its services into the same collection, so the paths and catalog above are
// already present when the provider is built.
new DiagnosticsModule().ConfigureServices(new ModuleContext(services));
// When only DATA_DIR is given, args[1..] is an empty array, so the log source yields no files.
services.AddSingleton(new CommandLineLogs(args[1..]));
services.AddDiagnosticContributor<ProcessContributor>().AddDiagnosticLogSource<CommandLineLogSource>();

// The provider is disposed asynchronously when the top-level program finishes.
await using ServiceProvider provider = services.BuildServiceProvider();
IDiagnosticsService diagnostics = provider.GetRequiredService<IDiagnosticsService>();

DiagnosticSnapshot snapshot = await diagnostics.CaptureAsync();
Console.WriteLine($"Application: {snapshot.ApplicationId}");
Console.WriteLine($"Runtime: {snapshot.Runtime}");
Console.WriteLine($"OS: {snapshot.OperatingSystem} ({snapshot.ProcessArchitecture})");
Console.WriteLine($"Modules: {string.Join(", ", snapshot.Modules)}");
foreach (DiagnosticSection section in snapshot.Sections) {
	Console.WriteLine($"[{section.Name}]");
	foreach ((string key, string value) in section.Fields)
		Console.WriteLine($"  {key} = {value}");
}
// A contributor that throws surfaces here as an issue rather than as an exception from
// CaptureAsync.
snapshot.Issues.ToList().ForEach(PrintIssue);

// Log attachment is requested only when at least one LOG_FILE argument was passed.
DiagnosticExportResult result = await diagnostics.ExportAsync(new DiagnosticExportOptions { IncludeLogFiles = args.Length > 1 });
Console.WriteLine($"Bundle: {result.Path}");
foreach (DiagnosticLogAttachment log in result.LogFiles)
	Console.WriteLine($"Log: {log.Source} {log.FileName} -> {log.EntryName} ({log.Length} bytes)");
result.Issues.ToList().ForEach(PrintIssue);
return 0;

// The error type is appended in parentheses only when the issue carries one.
static void PrintIssue(DiagnosticIssue issue) =>
	Console.WriteLine($"Issue: {issue.Source}: {issue.Description}" + (issue.ErrorType is null ? "" : $" ({issue.ErrorType})"));

// The LOG_FILE arguments exactly as given, so the library's own checks see them unchanged.
sealed record CommandLineLogs(string[] Files);

sealed class ProcessContributor : IDiagnosticContributor {
	public string Name => "Process";

	/// <summary>
	/// The using declaration releases the process handle once the fields are read.
	/// </summary>
	public Task CollectAsync(DiagnosticSection section, CancellationToken cancellationToken) {
		using Process process = Process.GetCurrentProcess();
		section.Add("Id", process.Id.ToString());
		section.Add("WorkingSet", process.WorkingSet64.ToString());
		// The bool overload of Add stores "true" or "false", as the tests check.
		section.Add("Is64Bit", Environment.Is64BitProcess);
		return Task.CompletedTask;
	}
}

/// <summary>
/// The CommandLineLogs registered above is injected here through the primary constructor.
/// </summary>
sealed class CommandLineLogSource(CommandLineLogs logs) : IDiagnosticLogSource {
	public string Name => "CommandLine";

	public IEnumerable<string> GetFiles() => logs.Files;
}
