/*
 * Exercises DiagnosticFileLogger against the file naming contract. GetOrCreateLogger hands out one
 * shared logger per path, and only for a name that this producer would create in the requested
 * category; any other path gets null and no directory. Lines reach the file in the contract's line
 * format once the sink flushes. TrimOldLogs deletes the oldest contract files of a category by
 * count and byte budget, always removes pre-release files, and ignores every other name.
 */
using System.Text.RegularExpressions;
using Qualarix.Diagnostics;
using Serilog.Core;

namespace Qualarix.Tests.Diagnostics;

public sealed class DiagnosticFileLoggerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("qualarix-diagnostics-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Builds a contract file path in the category's directory. A fresh UUIDv7 session makes each
    /// path unique, and producerToken can stand in for this process's own token.
    /// </summary>
    private string ContractPath(DiagnosticLogCategory category, string? producerToken = null) => Path.Combine(
        _root,
        category.DirectoryName,
        DiagnosticLogContract.CreateFileName(
            category,
            producerToken ?? DiagnosticLogPaths.GetProducerToken(),
            DateTimeOffset.UtcNow,
            Environment.ProcessId,
            Guid.CreateVersion7()));

    [Fact]
    public void Logger_ForThisProducersFile_QueuesLinesInTheContractFormat()
    {
        string path = ContractPath(DiagnosticLogContract.Timeline);

        Logger? logger = DiagnosticFileLogger.GetOrCreateLogger(path, DiagnosticLogContract.Timeline, 10, 1024 * 1024, 10 * 1024 * 1024);

        Assert.NotNull(logger);
        // A second request for the same path returns the same logger instance.
        Assert.Same(logger, DiagnosticFileLogger.GetOrCreateLogger(path, DiagnosticLogContract.Timeline, 10, 1024 * 1024, 10 * 1024 * 1024));
        // The message's "{0}" and quotes reach the file unchanged.
        DiagnosticFileLogger.Write(logger, "Scroll", "offset={0} \"kept\"");
        DiagnosticQueueStatistics statistics = Assert.Single(
            DiagnosticLoggers.GetQueueStatistics(), s => s.LogFilePath == path);
        Assert.Equal(10_000, statistics.Capacity);
        Assert.Equal(0, statistics.DroppedMessages);

        // The file sink flushes once a second; the logger stays open until the process shuts down.
        string text = string.Empty;
        // Polls every 50 ms for up to 10 s until a full line appears. OpenOrCreate avoids a throw
        // if the sink has not created the file yet, and the sharing flags let the sink keep
        // writing.
        for (DateTime deadline = DateTime.UtcNow.AddSeconds(10); !text.Contains('\n') && DateTime.UtcNow < deadline; Thread.Sleep(50))
        {
            using FileStream stream = new(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            text = new StreamReader(stream).ReadToEnd();
        }
        // One UTC line with milliseconds and Z, then pid, thread and source in brackets, the
        // message, and CRLF, with nothing after it.
        Assert.Matches(
            new Regex($@"^\[\d{{4}}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{{3}}Z\] \[pid:{Environment.ProcessId}\] \[tid:\d+\] \[Scroll\] offset=\{{0\}} ""kept""\r\n$"),
            text);
    }

    [Fact]
    public void Logger_IsRefusedForAnyOtherName()
    {
        // Refused in turn: another producer's token, a rolled segment name, a Runtime name asked
        // for as Startup, a name outside the contract, and a blank path.
        string[] refused =
        [
            ContractPath(DiagnosticLogContract.Startup, producerToken: "another-producer"),
            ContractPath(DiagnosticLogContract.Startup).Replace(".log", "_001.log"),
            ContractPath(DiagnosticLogContract.Runtime),
            Path.Combine(_root, "Startup", "startup.log"),
            " ",
        ];

        foreach (string path in refused)
        {
            Assert.Null(DiagnosticFileLogger.GetOrCreateLogger(path, DiagnosticLogContract.Startup, 10, 1024, 4096));
        }
        // A refusal creates no category directory.
        Assert.False(Directory.Exists(Path.Combine(_root, "Startup")));
    }

    [Theory]
    [InlineData(7, 1_000_000, 3)]   // four of seven file slots are the new session's
    [InlineData(10, 40 + 25, 2)]    // 40 bytes reserved for the session leave room for two files
    public void TrimOldLogs_KeepsNewestWithinBudget_AndRemovesPreReleaseArtifacts(
        int maxRetainedLogFiles, long maxCategoryBytes, int expectedKept)
    {
        DiagnosticLogCategory category = DiagnosticLogContract.Interaction;
        // Eight 10-byte contract files from different producers, with write times a minute apart
        // so that index order is age order.
        string[] sessions = Enumerable.Range(0, 8)
            .Select(i => Path.GetFileName(ContractPath(category, producerToken: $"producer{i}")))
            .ToArray();
        // Another format version, another category and a non-log file are neither counted nor
        // deleted.
        string[] untouched =
        [
            "interaction-format-version2-producer-app-20240102T030405.123Z-process42-session0190cafe00007abc8def0123456789ab.log",
            "runtime-format-version1-producer-app-20240102T030405.123Z-process42-session0190cafe00007abc8def0123456789ab.log",
            "notes.txt",
        ];
        // These pre-release names are deleted whatever the budget.
        string[] preRelease =
        [
            "interaction-format-version1-20240102T030405.123Z-process42-session0190cafe00007abc8def0123456789ab_001.log",
            "interaction-debug-20240102-030405-123-pid42.log",
            DiagnosticLogContract.PreReleaseInteractionDisableMarkerFileName,
        ];
        for (int i = 0; i < sessions.Length; i++)
        {
            string path = Path.Combine(_root, sessions[i]);
            File.WriteAllText(path, "0123456789");
            File.SetLastWriteTimeUtc(path, new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(i));
        }
        foreach (string name in untouched.Concat(preRelease))
        {
            File.WriteAllText(Path.Combine(_root, name), "0123456789");
        }

        DiagnosticFileLogger.TrimOldLogs(_root, category, maxRetainedLogFiles, maxCategoryBytes, reservedSessionBytes: 40);

        // In the second row the count limit does not bite; 65 − 40 leaves 25 bytes, room for two
        // 10-byte files but not three. The newest files are kept, the untouched names stay, and
        // every pre-release name is gone.
        Assert.Equal(
            sessions.TakeLast(expectedKept).Concat(untouched).Order(),
            Directory.GetFiles(_root).Select(Path.GetFileName).Order());
    }
}
