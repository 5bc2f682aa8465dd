/*
 * Joins the library as a host does (application paths on a fresh data folder, a module catalog,
 * DiagnosticsModule.ConfigureServices) and drives capture and export through IDiagnosticsService.
 */
using System.IO.Compression;
using System.Text.Json;
using Ixvidor.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Diagnostics.Tests;

public sealed class DiagnosticsTests : IDisposable {
	/// <summary>
	/// xUnit creates a new instance for each test, so each test gets its own empty temporary data
	/// folder.
	/// </summary>
	readonly string data = Directory.CreateTempSubdirectory("ixvidor-diagnostics-").FullName;

	/// <summary>
	/// The data folder is deleted recursively, together with any bundles and logs the test wrote.
	/// </summary>
	public void Dispose() => Directory.Delete(data, true);

	/// <summary>
	/// Start wires the library the way a host does. LogList is registered before configure runs, so
	/// log sources added by a test can resolve their paths. Each call builds a separate provider.
	/// </summary>
	IDiagnosticsService Start(Action<IServiceCollection> configure, params string[] logs) {
		ServiceCollection services = new();
		services.AddSingleton(new ApplicationPaths("tests", data));
		services.AddSingleton(new ModuleCatalog([typeof(DiagnosticsModule)]));
		new DiagnosticsModule().ConfigureServices(new ModuleContext(services));
		services.AddSingleton(new LogList(logs));
		configure(services);
		return services.BuildServiceProvider().GetRequiredService<IDiagnosticsService>();
	}

	/// <summary>
	/// Log fills the file with length copies of the name's first character, which lets its contents
	/// be recognised inside the zip. Setting the write time minutesAgo into the past controls the
	/// newest-first ordering.
	/// </summary>
	string Log(string name, int length, int minutesAgo) {
		string path = Path.Combine(data, name);
		File.WriteAllText(path, new string(name[0], length));
		File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
		return path;
	}

	[Fact]
	public async Task ModuleRegistersServiceOnceAndKeepsAnEarlierOne() {
		IServiceCollection services = new ServiceCollection();
		// The factory would throw if resolved, but this part of the test only inspects descriptors
		// and never resolves the service.
		ServiceDescriptor earlier = ServiceDescriptor.Singleton<IDiagnosticsService>(_ => throw new NotSupportedException());
		services.Add(earlier);
		new DiagnosticsModule().ConfigureServices(new ModuleContext(services));
		// ConfigureServices leaves the earlier IDiagnosticsService descriptor in place and adds no
		// second one.
		Assert.Same(earlier, Assert.Single(services, d => d.ServiceType == typeof(IDiagnosticsService)));

		// Registering the same contributor type twice still produces a single section.
		IDiagnosticsService service = Start(s => s.AddDiagnosticContributor<FieldsContributor>().AddDiagnosticContributor<FieldsContributor>());
		DiagnosticSnapshot snapshot = await service.CaptureAsync();
		Assert.Single(snapshot.Sections);
	}

	[Fact]
	public async Task CaptureHoldsApplicationModulesAndSections() {
		DiagnosticSnapshot snapshot = await Start(s => s.AddDiagnosticContributor<FieldsContributor>()).CaptureAsync();

		Assert.Equal("tests", snapshot.ApplicationId);
		// Modules holds the full type names taken from ModuleCatalog.
		Assert.Equal([typeof(DiagnosticsModule).FullName!], snapshot.Modules);
		DiagnosticSection section = Assert.Single(snapshot.Sections);
		Assert.Equal("Fields", section.Name);
		Assert.Equal("fast", section.Fields["Mode"]);
		// Boolean values are stored as lowercase "true" and "false".
		Assert.Equal("true", section.Fields["Enabled"]);
		Assert.Equal("false", section.Fields["Verbose"]);
	}

	[Fact]
	public async Task ExportWritesNewBundleWithCamelCaseReport() {
		DiagnosticExportResult result = await Start(_ => { }).ExportAsync();

		// When no OutputPath is given, the bundle goes into a diagnostics folder under the data
		// directory, and that folder holds only this new file.
		Assert.Equal(Path.Combine(data, "diagnostics"), Path.GetDirectoryName(result.Path));
		Assert.Equal([result.Path], Directory.GetFiles(Path.Combine(data, "diagnostics")));
		using ZipArchive zip = ZipFile.OpenRead(result.Path);
		ZipArchiveEntry entry = Assert.Single(zip.Entries);
		Assert.Equal("diagnostics.json", entry.FullName);
		using JsonDocument report = JsonDocument.Parse(entry.Open());
		Assert.Equal("tests", report.RootElement.GetProperty("snapshot").GetProperty("applicationId").GetString());
		// Report properties are camelCase, and logFiles is an empty array when logs are not
		// requested.
		Assert.Equal(0, report.RootElement.GetProperty("logFiles").GetArrayLength());
	}

	[Fact]
	public async Task ExportAttachesLogsNewestFirst() {
		string older = Log("a.log", 3, 10), newer = Log("b.log", 5, 1);
		DiagnosticExportResult result = await Start(s => s.AddDiagnosticLogSource<ListLogSource>(), older, newer)
			.ExportAsync(new DiagnosticExportOptions { IncludeLogFiles = true });

		// Attachments run newest first: b.log, written 1 minute ago, becomes logs/0001.log and
		// a.log becomes logs/0002.log. Each entry records the source name and the length in bytes.
		Assert.Equal(
			[new DiagnosticLogAttachment("Files", "b.log", "logs/0001.log", 5), new DiagnosticLogAttachment("Files", "a.log", "logs/0002.log", 3)],
			result.LogFiles);
		using ZipArchive zip = ZipFile.OpenRead(result.Path);
		Assert.Equal("bbbbb", new StreamReader(zip.GetEntry("logs/0001.log")!.Open()).ReadToEnd());
		Assert.Equal("aaa", new StreamReader(zip.GetEntry("logs/0002.log")!.Open()).ReadToEnd());
	}

	[Fact]
	public async Task FailingContributorBecomesIssue() {
		DiagnosticSnapshot snapshot = await Start(s => s.AddDiagnosticContributor<FieldsContributor>().AddDiagnosticContributor<FailingContributor>()).CaptureAsync();

		// The failing contributor adds no section, while the contributor before it still does.
		Assert.Equal("Fields", Assert.Single(snapshot.Sections).Name);
		DiagnosticIssue issue = Assert.Single(snapshot.Issues);
		// The issue takes the contributor's Name as its source and the thrown exception's full
		// type name.
		Assert.Equal(("Failing", typeof(TimeoutException).FullName), (issue.Source, issue.ErrorType));
	}

	[Fact]
	public async Task BlankOrDuplicateNamesThrow() {
		// A blank contributor name is rejected when capture runs, not when the contributor is
		// registered.
		await Assert.ThrowsAsync<InvalidOperationException>(() => Start(s => s.AddDiagnosticContributor<BlankContributor>()).CaptureAsync());
		// SameNameLogSource inherits the Name "Files", so the two sources collide when logs are
		// exported.
		IDiagnosticsService service = Start(s => s.AddDiagnosticLogSource<ListLogSource>().AddDiagnosticLogSource<SameNameLogSource>(), Log("a.log", 1, 0));
		await Assert.ThrowsAsync<InvalidOperationException>(() => service.ExportAsync(new DiagnosticExportOptions { IncludeLogFiles = true }));
	}

	[Fact]
	public async Task SectionRefusesBlankDuplicateAndLateKeys() {
		DiagnosticSection section = Assert.Single((await Start(s => s.AddDiagnosticContributor<FieldsContributor>()).CaptureAsync()).Sections);
		// Once capture has finished, the section refuses further keys.
		Assert.Throws<InvalidOperationException>(() => section.Add("Late", "value"));

		DiagnosticSection open = new("Open");
		open.Add("Key", "value");
		Assert.Throws<ArgumentException>(() => open.Add(" ", "value"));
		// A duplicate key is rejected even when the new value differs.
		Assert.Throws<ArgumentException>(() => open.Add("Key", "other"));
	}

	[Fact]
	public async Task ExportRefusesBadOutputAndLimits() {
		IDiagnosticsService service = Start(_ => { });
		string existing = Path.Combine(data, "existing.zip");
		File.WriteAllText(existing, "keep");

		// A relative OutputPath is rejected.
		await Assert.ThrowsAsync<ArgumentException>(() => service.ExportAsync(new DiagnosticExportOptions { OutputPath = "bundle.zip" }));
		// A path ending in a separator names a folder, not a file, and is rejected.
		await Assert.ThrowsAsync<ArgumentException>(() => service.ExportAsync(new DiagnosticExportOptions { OutputPath = data + Path.DirectorySeparatorChar }));
		// An existing file is never overwritten: export throws an IOException and the file keeps
		// its contents.
		await Assert.ThrowsAsync<IOException>(() => service.ExportAsync(new DiagnosticExportOptions { OutputPath = existing }));
		Assert.Equal("keep", File.ReadAllText(existing));
		// A limit of zero for either file count or bytes is out of range.
		await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.ExportAsync(new DiagnosticExportOptions { MaxLogFiles = 0 }));
		await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.ExportAsync(new DiagnosticExportOptions { MaxLogBytes = 0 }));
		// Requesting logs with no log source registered throws an InvalidOperationException
		// instead of producing an issue.
		await Assert.ThrowsAsync<InvalidOperationException>(() => service.ExportAsync(new DiagnosticExportOptions { IncludeLogFiles = true }));
	}

	[Fact]
	public async Task LogSelectionSkipsDuplicatesAndReportsUnusablePaths() {
		string log = Log("a.log", 1, 0), folder = Directory.CreateDirectory(Path.Combine(data, "folder")).FullName;
		string link = File.CreateSymbolicLink(Path.Combine(data, "link.log"), log).FullName;
		string twice = Path.Combine(folder, "..", "a.log"), missing = Path.Combine(data, "missing.log");
		// There are six paths: the real log, the same log reached through folder/.., the folder
		// itself, a symbolic link, a missing file and a relative name. Only one attachment comes
		// out, so the second path to a.log adds nothing more.
		DiagnosticExportResult result = await Start(s => s.AddDiagnosticLogSource<ListLogSource>(), log, twice, folder, link, missing, "relative.log")
			.ExportAsync(new DiagnosticExportOptions { IncludeLogFiles = true });

		Assert.Equal("a.log", Assert.Single(result.LogFiles).FileName);
		Assert.Equal(
			[
				"A directory or symbolic link was omitted.",
				"A directory or symbolic link was omitted.",
				"A log file could not be inspected and was omitted.",
				"The log source could not finish enumerating files.",
			],
			result.Issues.Select(issue => issue.Description));
	}

	[Fact]
	public async Task LogLimitsDropOlderAndOversizedFiles() {
		// The logs are ordered newest first as a, b, c, d. a (30 bytes) fits within 45 and leaves
		// 15. b (50 bytes) exceeds those 15 and is skipped with an issue. c (10 bytes) fits and
		// reaches the limit of 2 files, so d is dropped under the count limit.
		string[] logs = [Log("a.log", 30, 1), Log("b.log", 50, 2), Log("c.log", 10, 3), Log("d.log", 5, 4)];
		DiagnosticExportResult result = await Start(s => s.AddDiagnosticLogSource<ListLogSource>(), logs)
			.ExportAsync(new DiagnosticExportOptions { IncludeLogFiles = true, MaxLogFiles = 2, MaxLogBytes = 45 });

		Assert.Equal(["a.log", "c.log"], result.LogFiles.Select(log => log.FileName));
		Assert.Equal(
			["A log file exceeded the remaining byte limit and was omitted.", "The log file count limit was reached; remaining files were omitted."],
			result.Issues.Select(issue => issue.Description));
		// A source that yields no paths produces an issue rather than an exception.
		result = await Start(s => s.AddDiagnosticLogSource<ListLogSource>()).ExportAsync(new DiagnosticExportOptions { IncludeLogFiles = true });
		Assert.Equal("No log files were available from the registered sources.", Assert.Single(result.Issues).Description);
	}

	[Fact]
	public async Task CancelledExportLeavesNoFiles() {
		using CancellationTokenSource cancel = new();
		// The token source is registered as a service so that CancellingLogSource can cancel the
		// same token that is passed to ExportAsync.
		IDiagnosticsService service = Start(s => s.AddSingleton(cancel).AddDiagnosticLogSource<CancellingLogSource>(), Log("a.log", 1, 0));

		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.ExportAsync(new DiagnosticExportOptions { IncludeLogFiles = true }, cancel.Token));
		// Directory.GetFiles would throw if the folder were absent. The check therefore shows the
		// diagnostics folder was created, but no partial bundle was left inside it.
		Assert.Empty(Directory.GetFiles(Path.Combine(data, "diagnostics")));
	}
}

sealed record LogList(string[] Paths);

sealed class FieldsContributor : IDiagnosticContributor {
	public string Name => "Fields";

	public Task CollectAsync(DiagnosticSection section, CancellationToken cancellationToken) {
		section.Add("Mode", "fast");
		section.Add("Enabled", true);
		section.Add("Verbose", false);
		return Task.CompletedTask;
	}
}

sealed class FailingContributor : IDiagnosticContributor {
	public string Name => "Failing";

	public Task CollectAsync(DiagnosticSection section, CancellationToken cancellationToken) => throw new TimeoutException();
}

sealed class BlankContributor : IDiagnosticContributor {
	public string Name => " ";

	public Task CollectAsync(DiagnosticSection section, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// The members are virtual so that the subclasses below can reuse the path list while keeping or
/// overriding behaviour.
/// </summary>
class ListLogSource(LogList logs) : IDiagnosticLogSource {
	public virtual string Name => "Files";

	public virtual IEnumerable<string> GetFiles() => logs.Paths;
}

sealed class SameNameLogSource(LogList logs) : ListLogSource(logs);

// Cancels the export from inside log collection.
sealed class CancellingLogSource(LogList logs, CancellationTokenSource cancel) : ListLogSource(logs) {
	public override IEnumerable<string> GetFiles() {
		// Cancelling before the paths are returned means the export sees cancellation after
		// querying the source, in the middle of log collection.
		cancel.Cancel();
		return base.GetFiles();
	}
}
