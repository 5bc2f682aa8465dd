/*
 * Builds a zip support bundle on the caller's stream. Log paths from each source are normalized,
 * deduplicated and filtered, then sorted newest first and copied one at a time into numbered
 * entries; the JSON report goes in last. A shared issue list is passed down and appended to at
 * each stage, so most I/O and access failures become report entries instead of exceptions. Each
 * log is read in full into a private staging file before its zip entry is created, so a failed
 * read adds nothing to the archive.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Ixvidor.Diagnostics.Internal;

internal static class DiagnosticArchive
{
    /// <summary>
    /// Windows paths compare case-insensitively and other platforms compare them exactly; the same
    /// rule drives deduplication, exclusion of the temporary path and the tie-break when sorting.
    /// </summary>
    private static StringComparer PathComparer =>
        OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>
    /// CreateNew makes the call fail if the path already exists, and Share.None blocks other
    /// handles. With deleteOnClose the file is removed when the stream is disposed.
    /// </summary>
    internal static FileStream CreateFile(
        string path,
        bool deleteOnClose = false)
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
            Options =
                FileOptions.Asynchronous |
                FileOptions.SequentialScan |
                (deleteOnClose ? FileOptions.DeleteOnClose : 0)
        };

        if (!OperatingSystem.IsWindows())
        {
            // On Unix the new file gets owner read and write only (0600); the mode applies only at
            // creation.
            options.UnixCreateMode =
                UnixFileMode.UserRead |
                UnixFileMode.UserWrite;
        }

        return new FileStream(path, options);
    }

    /// <summary>
    /// Returns the report it serialized, so the caller gets the same attachments and issues that
    /// were written into the archive.
    /// </summary>
    internal static async Task<DiagnosticReport> WriteAsync(
        Stream output,
        string temporaryPath,
        DiagnosticSnapshot snapshot,
        IDiagnosticLogSource[] sources,
        DiagnosticExportOptions options,
        CancellationToken cancellationToken)
    {
        // The snapshot's issues are copied into a new list, so the issues added below do not
        // change the snapshot.
        var issues = new List<DiagnosticIssue>(snapshot.Issues);
        var attachments = new List<DiagnosticLogAttachment>();
        var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        try
        {
            if (options.IncludeLogFiles)
            {
                var files = CollectFiles(
                    sources,
                    temporaryPath,
                    issues,
                    cancellationToken);
                var copied = 0L;

                // Newest first, so when a limit is hit it is the older logs that are dropped.
                foreach (var file in files
                    .OrderByDescending(static file => file.ModifiedAt)
                    .ThenBy(static file => file.Path, PathComparer))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Only successful attachments count toward the limit. With MaxLogFiles 2 and
                    // five files, once two are attached, the third pass records the limit issue
                    // and stops.
                    if (attachments.Count == options.MaxLogFiles)
                    {
                        issues.Add(new DiagnosticIssue(
                            "Logs",
                            "The log file count limit was reached; remaining files were omitted.",
                            null));
                        break;
                    }

                    // The byte budget is what remains after earlier attachments. With MaxLogBytes
                    // 1000 and 700 copied, a 400-byte file is omitted, but a later 200-byte file
                    // can still fit.
                    var attachment = await AppendLogAsync(
                        file,
                        archive,
                        temporaryPath,
                        options.MaxLogBytes - copied,
                        attachments.Count + 1,
                        issues,
                        cancellationToken)
                        .ConfigureAwait(false);

                    if (attachment is null)
                    {
                        continue;
                    }

                    attachments.Add(attachment);
                    copied += attachment.Length;
                }
            }

            // Built after copying, so it includes the issues from both collection and appending.
            var report = new DiagnosticReport(
                snapshot,
                attachments.AsReadOnly(),
                issues.AsReadOnly());
            var entry = archive.CreateEntry(
                "diagnostics.json",
                CompressionLevel.Fastest);

            await using var content = await entry
                .OpenAsync(cancellationToken)
                .ConfigureAwait(false);

            await JsonSerializer.SerializeAsync(
                content,
                report,
                DiagnosticJsonContext.Default.DiagnosticReport,
                cancellationToken)
                .ConfigureAwait(false);

            return report;
        }
        finally
        {
            // Disposing the archive writes the zip's central directory. This also runs when an
            // exception escapes, and leaveOpen keeps output usable afterwards.
            await archive.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static List<LogFile> CollectFiles(
        IDiagnosticLogSource[] sources,
        string temporaryPath,
        List<DiagnosticIssue> issues,
        CancellationToken cancellationToken)
    {
        var result = new List<LogFile>();
        var seen = new HashSet<string>(PathComparer);
        // The issue count before enumeration lets the end of the method tell whether collection
        // added any issue.
        var issueCountBeforeCollection = issues.Count;

        foreach (var source in sources)
        {
            try
            {
                foreach (var rawPath in source.GetFiles())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!Path.IsPathFullyQualified(rawPath))
                    {
                        // This is caught by the per-source handler below, so it ends only this
                        // source's enumeration and is recorded as an issue.
                        throw new InvalidOperationException(
                            "Diagnostic log sources must return absolute file paths.");
                    }

                    // Normalizing first means that forms such as "/var/log/../log/a.log" and
                    // "/var/log/a.log" count as one path.
                    var path = Path.GetFullPath(rawPath);

                    // Duplicates and the temporary output path are skipped silently; the path is
                    // added to seen either way.
                    if (!seen.Add(path) || PathComparer.Equals(path, temporaryPath))
                    {
                        continue;
                    }

                    try
                    {
                        var attributes = File.GetAttributes(path);

                        // ReparsePoint covers symbolic links, so links are reported and never
                        // followed.
                        if ((attributes & (
                            FileAttributes.Directory |
                            FileAttributes.ReparsePoint)) is not 0)
                        {
                            issues.Add(new DiagnosticIssue(
                                source.Name,
                                "A directory or symbolic link was omitted.",
                                null));

                            continue;
                        }

                        result.Add(new LogFile(
                            source.Name,
                            path,
                            File.GetLastWriteTimeUtc(path)));
                    }
                    catch (Exception error) when (IsReadFailure(error))
                    {
                        issues.Add(new DiagnosticIssue(
                            source.Name,
                            "A log file could not be inspected and was omitted.",
                            error.GetType().FullName));
                    }
                }
            }
            catch (Exception error) when (
                !(error is OperationCanceledException &&
                  cancellationToken.IsCancellationRequested))
            {
                issues.Add(new DiagnosticIssue(
                    source.Name,
                    "The log source could not finish enumerating files.",
                    error.GetType().FullName));
            }
        }

        // Added only when nothing was found and nothing was reported. If every path was a
        // directory, the directory issues already explain the empty result.
        if (result.Count is 0 && issues.Count == issueCountBeforeCollection)
        {
            issues.Add(new DiagnosticIssue(
                "Logs",
                "No log files were available from the registered sources.",
                null));
        }

        return result;
    }

    /// <summary>
    /// The file is opened with ReadWrite and Delete sharing, so processes still writing or rotating
    /// the log are not blocked. On an open failure it returns an already completed null; otherwise
    /// the overload below takes the stream.
    /// </summary>
    private static Task<DiagnosticLogAttachment?> AppendLogAsync(
        LogFile file,
        ZipArchive archive,
        string temporaryPath,
        long availableBytes,
        int entryNumber,
        List<DiagnosticIssue> issues,
        CancellationToken cancellationToken)
    {
        FileStream source;

        try
        {
            source = new FileStream(
                file.Path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 80 * 1024,
                options:
                    FileOptions.Asynchronous |
                    FileOptions.SequentialScan);
        }
        catch (Exception error) when (IsReadFailure(error))
        {
            issues.Add(new DiagnosticIssue(
                file.Source,
                "A log file could not be opened and was omitted.",
                error.GetType().FullName));

            return Task.FromResult<DiagnosticLogAttachment?>(null);
        }

        return AppendLogAsync(
            source,
            file,
            archive,
            temporaryPath,
            availableBytes,
            entryNumber,
            issues,
            cancellationToken);
    }

    /// <summary>
    /// Takes ownership of source, which is disposed in the finally on every path.
    /// </summary>
    internal static async Task<DiagnosticLogAttachment?> AppendLogAsync(
        Stream source,
        LogFile file,
        ZipArchive archive,
        string temporaryPath,
        long availableBytes,
        int entryNumber,
        List<DiagnosticIssue> issues,
        CancellationToken cancellationToken)
    {
        try
        {
            long length;
            try
            {
                // Length is read once and fixed as the copy size, so data appended later is not
                // copied.
                length = source.Length;
            }
            catch (Exception error) when (IsReadFailure(error))
            {
                issues.Add(new DiagnosticIssue(
                    file.Source,
                    "A log file length could not be read and the file was omitted.",
                    error.GetType().FullName));

                return null;
            }

            // Equal lengths fit. With 300 bytes available, a 300-byte file is kept and a 301-byte
            // file is omitted.
            if (length > availableBytes)
            {
                issues.Add(new DiagnosticIssue(
                    file.Source,
                    "A log file exceeded the remaining byte limit and was omitted.",
                    null));

                return null;
            }

            // The staging name is derived from temporaryPath, and CreateNew makes it fail if that
            // name already exists. In Create mode a zip entry cannot be removed once added, so
            // staging the full copy first keeps a failed read from leaving a partial entry.
            await using var staging = CreateFile(temporaryPath + ".log", deleteOnClose: true);
            var buffer = new byte[80 * 1024];
            var remaining = length;

            while (remaining > 0)
            {
                int read;

                try
                {
                    // Each read is capped at the bytes still expected, so the cast to int stays at
                    // most the 80 KiB buffer size.
                    read = await source.ReadAsync(
                        buffer.AsMemory(
                            0,
                            (int)Math.Min(buffer.Length, remaining)),
                        cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception error) when (IsReadFailure(error))
                {
                    issues.Add(new DiagnosticIssue(
                        file.Source,
                        "A log file read failed; the entire attachment was omitted.",
                        error.GetType().FullName));

                    return null;
                }

                // End of stream before length bytes means the file was truncated during the copy.
                if (read is 0)
                {
                    issues.Add(new DiagnosticIssue(
                        file.Source,
                        "A log file became shorter during the read and was omitted.",
                        null));

                    return null;
                }

                await staging.WriteAsync(
                    buffer.AsMemory(0, read),
                    cancellationToken)
                    .ConfigureAwait(false);
                remaining -= read;
            }

            // Rewinds the staged copy so CopyToAsync starts at its first byte.
            staging.Position = 0;

            // Entry number 7 gives "logs/0007.log". Failed files return before an entry is
            // created, so the numbers stay contiguous; the original file name is kept only in the
            // attachment record.
            var entryPath = "logs/" +
                entryNumber.ToString("D4", System.Globalization.CultureInfo.InvariantCulture) +
                ".log";

            var entry = archive.CreateEntry(
                entryPath,
                CompressionLevel.Fastest);

            await using (var destination = await entry
                .OpenAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                await staging.CopyToAsync(
                    destination,
                    cancellationToken)
                    .ConfigureAwait(false);
            }

            // The recorded length is the pre-read length, which equals the bytes staged, because
            // the loop ends only after exactly that many.
            return new DiagnosticLogAttachment(
                file.Source,
                Path.GetFileName(file.Path),
                entryPath,
                length);
        }
        finally
        {
            await source.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only I/O and access errors count as recoverable here; other exceptions propagate to the
    /// caller.
    /// </summary>
    private static bool IsReadFailure(Exception error)
    {
        return error is IOException or UnauthorizedAccessException;
    }

    /// <summary>
    /// ModifiedAt holds the UTC last write time, read during collection, that orders the copy loop.
    /// </summary>
    internal sealed record LogFile(
        string Source,
        string Path,
        DateTime ModifiedAt);
}
