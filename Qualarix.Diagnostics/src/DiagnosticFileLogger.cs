/*
 * Keeps one lazily created Serilog logger per diagnostic file path, matched case-insensitively.
 * Each logger feeds a bounded asynchronous queue into a size-rolled file. Creating a path's logger
 * first checks that the file name fits the current format version and this process's producer
 * token. It then removes pre-release files from the directory and trims older logs to a file-count
 * and byte budget. Shutdown runs explicitly or at process exit; it removes and disposes each entry
 * so the queues drain, and GetQueueStatistics reads the per-entry monitors for capacity, queue
 * length and drop counts.
 */
namespace Qualarix.Diagnostics;

using Serilog;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.Async;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading;

internal static class DiagnosticFileLogger
{
    // 单类别异步队列：足以吸收短时 IO 抖动，同时避免产品在磁盘慢时无限增长内存。
    private const int AsyncBufferSize = 10_000;

    /// <summary>
    /// Keys are the paths exactly as callers pass them, compared without case, so a relative and an
    /// absolute spelling of one file become separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DiagnosticLoggerEntry> Loggers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An int flag so that Interlocked.Exchange can make Shutdown run once and Volatile reads can
    /// see it from other threads.
    /// </summary>
    private static int _shutdownRequested;

    static DiagnosticFileLogger()
    {
        AppDomain.CurrentDomain.ProcessExit += static delegate { Shutdown(); };
    }

    /// <summary>
    /// 获取或创建写指定诊断日志文件的 logger。
    /// 每个 logFilePath 全局只初始化一个 logger，避免诊断组件反复创建
    /// Serilog 实例后相互覆盖文件，也避免同一文件并发写入造成日志撕裂。
    /// 这里不显式 flush；文件 sink 每秒定期写盘，
    /// 进程退出时由 Shutdown 释放 logger 并写出剩余诊断日志。
    /// </summary>
    public static Logger? GetOrCreateLogger(
        string logFilePath,
        DiagnosticLogCategory category,
        int maxRetainedLogFiles,
        long maxLogFileBytes,
        long maxCategoryBytes)
    {
        // A blank path yields null rather than an exception, so callers must treat null as "do not
        // log".
        if (string.IsNullOrWhiteSpace(logFilePath))
        {
            return null;
        }
        if (Volatile.Read(ref _shutdownRequested) != 0)
        {
            return null;
        }

        // The first caller's category and limits define the logger for a path, and later calls
        // with other values reuse it unchanged. GetOrAdd may run this factory more than once under
        // contention, but it only wraps a Lazy, so CreateLogger runs at most once per stored
        // entry.
        DiagnosticLoggerEntry entry = Loggers.GetOrAdd(
            logFilePath,
            _ => new DiagnosticLoggerEntry(() => CreateLogger(
                logFilePath,
                category,
                maxRetainedLogFiles,
                maxLogFileBytes,
                maxCategoryBytes)));

        Logger? logger;
        try
        {
            // Lazy in ExecutionAndPublication mode caches a factory exception, so the failed entry
            // is removed and the next call for this path gets a fresh attempt.
            logger = entry.GetLogger();
        }
        catch
        {
            RemoveEntry(logFilePath, entry);
            entry.Dispose();
            return null;
        }

        if (logger is null)
        {
            return null;
        }
        // Checked again after creation, because Shutdown may have enumerated the dictionary before
        // this entry was published.
        if (Volatile.Read(ref _shutdownRequested) == 0)
        {
            return logger;
        }

        // 进程正在退出时可能和第一次创建竞争；发布并等待 logger 初始化后再 dispose，
        // 确保最近事件已经被异步 sink 排空且不会遗留无人释放的 logger。
        RemoveEntry(logFilePath, entry);
        entry.Dispose();
        return null;
    }

    /// <summary>
    /// 诊断线路在产品进程退出前的显式生命周期入口。
    /// 释放所有已创建的 logger，使异步队列中的事件写出到文件。
    /// </summary>
    public static void Shutdown()
    {
        // Setting the flag first makes GetOrCreateLogger refuse new loggers from this point, so
        // entries added during the loop are cleaned up by that method's second check.
        if (Interlocked.Exchange(ref _shutdownRequested, 1) != 0)
        {
            return;
        }

        // Enumerating a ConcurrentDictionary tolerates concurrent changes, and RemoveEntry
        // succeeds for only one remover, so each entry is disposed by whoever removed it.
        foreach (var entry in Loggers)
        {
            try
            {
                if (RemoveEntry(entry.Key, entry.Value))
                {
                    entry.Value.Dispose();
                }
            }
            catch
            {
                // 诊断日志基础设施绝不能让正在退出的产品进程失败。
            }
        }
    }

    /// <summary>
    /// 统一格式的诊断事件写入合同。source 会成为结构化属性，
    /// 这样纯文本日志能携带稳定的调用点标识。
    /// </summary>
    public static void Write(Logger logger, string source, string message)
    {
        // Source fills the {Source:l} slot of the file template, and the fixed template keeps
        // message text from being parsed as a template.
        logger.ForContext("Source", source).Information("{DiagnosticMessage:l}", message);
    }

    /// <summary>Lifecycle statistics of this process's diagnostic queues.</summary>
    internal static IReadOnlyList<DiagnosticQueueStatistics> GetQueueStatistics() =>
        Loggers.Values.Select(static entry => entry.GetQueueStatistics()).OfType<DiagnosticQueueStatistics>().ToArray();

    /// <summary>
    /// Builds the logger after validation and trimming; the ArgumentException thrown on a bad name
    /// reaches GetOrCreateLogger, which drops the entry and returns null.
    /// </summary>
    private static DiagnosticLoggerState CreateLogger(
        string logFilePath,
        DiagnosticLogCategory category,
        int maxRetainedLogFiles,
        long maxLogFileBytes,
        long maxCategoryBytes)
    {
        string? logDirectory = Path.GetDirectoryName(logFilePath);
        // The name must parse for this category, carry the current format version and this
        // process's producer token, and be segment 0; later segments are produced only by the
        // sink's own rolling.
        if (!DiagnosticLogContract.TryParseFileName(Path.GetFileName(logFilePath), category, out DiagnosticLogFileName parsedFileName) ||
            parsedFileName.FormatVersion != DiagnosticLogContract.CurrentLogFormatVersion ||
            !string.Equals(parsedFileName.ProducerToken, DiagnosticLogPaths.GetProducerToken(), StringComparison.Ordinal) ||
            parsedFileName.SegmentIndex != 0)
        {
            throw new ArgumentException("诊断日志路径不符合当前格式版本和 producer 的规范文件名合同。", nameof(logFilePath));
        }
        if (!string.IsNullOrWhiteSpace(logDirectory))
        {
            Directory.CreateDirectory(logDirectory);
        }
        if (logDirectory is not null)
        {
            // Trimming runs before the sink opens the new file and reserves a whole session's
            // worth of bytes. For example, with 8 MiB files and 4 segments per session, 32 MiB is
            // held back from the category budget.
            TrimOldLogs(
                logDirectory,
                category,
                maxRetainedLogFiles,
                maxCategoryBytes,
                maxLogFileBytes * DiagnosticLogContract.MaximumSegmentCountPerSession);
        }

        DiagnosticAsyncSinkMonitor monitor = new(logFilePath);
        // The file sink rolls into new segments at maxLogFileBytes, keeps at most one session's
        // segment count, and buffers writes with a one-second flush. Output can therefore lag by
        // up to a second until disposal drains it.
        Logger logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.With<DiagnosticLogEventEnricher>()
            .WriteTo.Async(
                configure: configure =>
                    configure.File(
                        logFilePath,
                        outputTemplate: "[{UtcTimestamp:yyyy-MM-dd'T'HH:mm:ss.fff'Z'}] [pid:{ProcessId}] [tid:{ThreadId}] [{Source:l}] {Message:lj}\r\n{Exception}",
                        formatProvider: CultureInfo.InvariantCulture,
                        fileSizeLimitBytes: maxLogFileBytes,
                        buffered: true,
                        rollOnFileSizeLimit: true,
                        flushToDiskInterval: TimeSpan.FromSeconds(1),
                        retainedFileCountLimit: DiagnosticLogContract.MaximumSegmentCountPerSession,
                        encoding: DiagnosticLogContract.TextEncoding),
                bufferSize: AsyncBufferSize,
                blockWhenFull: false,
                monitor: monitor)
            .CreateLogger();
        // The monitor travels with the logger so statistics and the final drop report stay tied to
        // this file path.
        return new DiagnosticLoggerState(logger, monitor);
    }

    /// <summary>Converge to one current session budget after creating a process's first segment.</summary>
    internal static void TrimOldLogs(
        string logDirectory,
        DiagnosticLogCategory category,
        int maxRetainedLogFiles,
        long maxCategoryBytes,
        long reservedSessionBytes)
    {
        try
        {
            DirectoryInfo directory = new(logDirectory);
            if (!directory.Exists)
            {
                return;
            }
            // Pre-release files are deleted before counting, so they never use up the retention
            // budget.
            DeletePreReleaseArtifacts(directory, category);

            // Files that fail to parse or carry a newer format version are left untouched, neither
            // kept nor deleted.
            FileInfo[] files = directory
                .EnumerateFiles($"{category.FileNameCategoryToken}-format-version*.log", SearchOption.TopDirectoryOnly)
                .Where(file =>
                    DiagnosticLogContract.TryParseFileName(file.Name, category, out DiagnosticLogFileName parsedFile)
                    && parsedFile.FormatVersion <= DiagnosticLogContract.CurrentLogFormatVersion)
                .OrderByDescending(static file => file.LastWriteTimeUtc)
                .ToArray();

            // The current session may grow to the full segment count, so only the remainder is
            // left for older files; for example, 20 retained files minus 4 segments leaves 16, and
            // the result is never negative.
            int filesBoundedBySetup = Math.Max(
                0,
                maxRetainedLogFiles - DiagnosticLogContract.MaximumSegmentCountPerSession);
            // Same reservation in bytes, clamped at zero so an oversized reservation deletes every
            // older file rather than going negative.
            long sizeBudget = Math.Max(0, maxCategoryBytes - reservedSessionBytes);
            int retainedFiles = 0;
            long retainedBytes = 0;
            foreach (FileInfo file in files)
            {
                // Each file is tested on its own, so a large file can be deleted while a smaller,
                // older one is kept. For example, with a budget of 100 and sizes 60, 50 and 30: 60
                // is kept, 50 exceeds the remaining 40 and is deleted, and 30 is kept.
                if (retainedFiles < filesBoundedBySetup && file.Length <= sizeBudget - retainedBytes)
                {
                    retainedFiles++;
                    retainedBytes += file.Length;
                    continue;
                }

                try
                {
                    file.Delete();
                }
                catch
                {
                    // 当前 producer 可能仍持有尾 segment；下一次 setup 仍会收敛预算。
                }
            }
        }
        catch
        {
            // 诊断日志裁剪只用于磁盘预算，失败时仍继续写入当前日志，不能阻塞运行流程。
        }
    }

    /// <summary>Remove pre-v1 artifacts from an existing diagnostic directory.</summary>
    internal static void CleanupPreReleaseArtifacts(string logDirectory, DiagnosticLogCategory category)
    {
        try
        {
            DirectoryInfo directory = new(logDirectory);
            if (directory.Exists)
            {
                DeletePreReleaseArtifacts(directory, category);
            }
        }
        catch
        {
            // 清理是一次性 best-effort 磁盘維護，不能影響诊断或业务逻辑。
        }
    }

    /// <summary>
    /// Covers three leftovers: producerless names under the current token, names under the
    /// category's older token, and a disable marker when the category defines one.
    /// </summary>
    private static void DeletePreReleaseArtifacts(DirectoryInfo directory, DiagnosticLogCategory category)
    {
        foreach (FileInfo file in directory.EnumerateFiles(
                     $"{category.FileNameCategoryToken}-format-version*.log",
                     SearchOption.TopDirectoryOnly))
        {
            if (DiagnosticLogContract.TryParsePreReleaseProducerlessFileNameForCleanup(file.Name, category))
            {
                TryDeletePreReleaseArtifact(file);
            }
        }

        foreach (FileInfo file in directory.EnumerateFiles(
                     DiagnosticLogContract.GetPreReleaseFileNameCategoryTokenForCleanup(category) + "-*.log",
                     SearchOption.TopDirectoryOnly))
        {
            if (DiagnosticLogContract.TryParsePreReleaseFileNameForCleanup(file.Name, category))
            {
                TryDeletePreReleaseArtifact(file);
            }
        }

        // Null means this category never had a marker file, so there is nothing more to remove.
        string? markerFileName = DiagnosticLogContract.GetPreReleaseDisableMarkerFileNameForCleanup(category);
        if (markerFileName is null)
        {
            return;
        }

        FileInfo marker = new(Path.Combine(directory.FullName, markerFileName));
        if (marker.Exists)
        {
            TryDeletePreReleaseArtifact(marker);
        }
    }

    private static void TryDeletePreReleaseArtifact(FileInfo file)
    {
        try
        {
            file.Delete();
        }
        catch
        {
            // 下一次启动仍会重试；文件锁或权限瞬态不应影响诊断初始化。
        }
    }

    /// <summary>
    /// The KeyValuePair overload removes the key only while it still maps to this exact entry, so a
    /// stale caller cannot evict a newer entry for the same path. Shutdown uses the result to
    /// decide who disposes.
    /// </summary>
    private static bool RemoveEntry(string logFilePath, DiagnosticLoggerEntry entry) =>
        Loggers.TryRemove(new KeyValuePair<string, DiagnosticLoggerEntry>(logFilePath, entry));

    // Adds process id, thread id and UTC timestamp properties to every event.
    private sealed class DiagnosticLogEventEnricher : ILogEventEnricher
    {
        /// <summary>
        /// The process id never changes, so one shared property instance serves every event.
        /// </summary>
        private static readonly LogEventProperty ProcessIdProperty = new("ProcessId", new ScalarValue(Environment.ProcessId));

        /// <summary>
        /// Enrichment runs when the event is written, before it enters the async queue, so ThreadId
        /// is the caller's thread and not the background writer's.
        /// </summary>
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(ProcessIdProperty);
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(
                "ThreadId",
                Environment.CurrentManagedThreadId));
            // Derived from the event's own timestamp, so the logged time is when the event was
            // raised rather than when it was written to disk.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(
                "UtcTimestamp",
                logEvent.Timestamp.ToUniversalTime()));
        }
    }

    private sealed class DiagnosticLoggerEntry : IDisposable
    {
        /// <summary>
        /// ExecutionAndPublication makes concurrent first callers wait for a single CreateLogger
        /// run and share its result or exception.
        /// </summary>
        private readonly Lazy<DiagnosticLoggerState> _logger;
        private int _disposed;

        public DiagnosticLoggerEntry(Func<DiagnosticLoggerState> createLogger)
        {
            _logger = new Lazy<DiagnosticLoggerState>(
                createLogger,
                LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public DiagnosticQueueStatistics? GetQueueStatistics()
        {
            // Checks IsValueCreated first so that reading statistics never forces a logger into
            // existence.
            return _logger.IsValueCreated ? _logger.Value.GetQueueStatistics() : null;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            DisposeLoggerIfCreated();
        }

        /// <summary>
        /// Checks disposal, creates or fetches the logger, then checks again; the second check
        /// covers a Dispose that ran while creation was in progress.
        /// </summary>
        public Logger? GetLogger()
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return null;
            }

            // Can throw the cached factory exception, which GetOrCreateLogger catches to evict
            // this entry.
            Logger logger = _logger.Value.Logger;
            if (Volatile.Read(ref _disposed) == 0)
            {
                return logger;
            }

            // Dispose can race with lazy publication; dispose the logger here so
            // no caller receives a logger that nobody will release.
            DisposeLoggerIfCreated();
            return null;
        }

        private void DisposeLoggerIfCreated()
        {
            // While another thread is still inside creation, this is false; that thread's second
            // check in GetLogger then disposes the logger it just built.
            if (!_logger.IsValueCreated)
            {
                return;
            }

            try
            {
                // DiagnosticLoggerState.Dispose is guarded by its own flag, so both Dispose and
                // GetLogger may reach this line safely.
                _logger.Value.Dispose();
            }
            catch
            {
                // 诊断日志基础设施绝不能阻止进程退出流程。
            }
        }
    }

    private sealed class DiagnosticLoggerState : IDisposable
    {
        private readonly DiagnosticAsyncSinkMonitor _monitor;
        private int _disposed;

        public DiagnosticLoggerState(Logger logger, DiagnosticAsyncSinkMonitor monitor)
        {
            _monitor = monitor;
            Logger = logger;
        }

        public Logger Logger { get; }

        public DiagnosticQueueStatistics GetQueueStatistics()
        {
            return _monitor.GetStatistics();
        }

        /// <summary>
        /// Disposing the logger stops the async sink, which records the final drop count through
        /// StopMonitoring. The finally block then reports that count even if disposal throws.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;  // Already disposed
            }

            try
            {
                Logger.Dispose();
            }
            finally
            {
                _monitor.ReportDroppedMessages();
            }
        }
    }

    /// <summary>
    /// 记录 Serilog.Sinks.Async 有界队列的容量、当前长度和丢弃计数；
    /// sink 停止后保留最终的丢弃计数。
    /// </summary>
    internal sealed class DiagnosticAsyncSinkMonitor : IAsyncLogEventSinkMonitor
    {
        private readonly string _logFilePath;
        private IAsyncLogEventSinkInspector? _inspector;
        private long _droppedMessagesCount;
        private int _capacity;

        public DiagnosticAsyncSinkMonitor(string logFilePath)
        {
            _logFilePath = logFilePath;
        }

        /// <summary>
        /// Called by Serilog.Sinks.Async when the bounded async logger starts.
        /// The inspector exists only while that sink can answer queue metrics.
        /// </summary>
        public void StartMonitoring(IAsyncLogEventSinkInspector inspector)
        {
            // Capacity is stored before the inspector is published, so any reader that sees the
            // inspector also sees the capacity.
            Volatile.Write(ref _capacity, inspector.BufferSize);
            Volatile.Write(ref _inspector, inspector);
        }

        /// <summary>
        /// Called by Serilog.Sinks.Async when the async sink stops; keeps the final drop count.
        /// </summary>
        public void StopMonitoring(IAsyncLogEventSinkInspector inspector)
        {
            // The final count is saved before the inspector is cleared, so snapshots taken after
            // the stop still report the drops.
            Interlocked.Exchange(ref _droppedMessagesCount, inspector.DroppedMessagesCount);
            Volatile.Write(ref _inspector, null);
        }

        /// <summary>
        /// While the sink runs, this reports live queue length and drops; after it stops, length is
        /// 0 with the saved drop count; before it starts, every number is 0.
        /// </summary>
        public DiagnosticQueueStatistics GetStatistics()
        {
            IAsyncLogEventSinkInspector? inspector = Volatile.Read(ref _inspector);
            try
            {
                return new DiagnosticQueueStatistics(
                    _logFilePath,
                    Volatile.Read(ref _capacity),
                    inspector?.Count ?? 0,
                    inspector?.DroppedMessagesCount ?? Interlocked.Read(ref _droppedMessagesCount));
            }
            catch (ObjectDisposedException)
            {
                // Snapshot and Serilog disposal can race; report the finalized drop counter instead.
                return new DiagnosticQueueStatistics(
                    _logFilePath,
                    Volatile.Read(ref _capacity),
                    0,
                    Interlocked.Read(ref _droppedMessagesCount));
            }
        }

        public void ReportDroppedMessages()
        {
            long droppedMessages = Interlocked.Read(ref _droppedMessagesCount);
            // Zero drops produces no output, so a clean shutdown stays silent.
            if (droppedMessages <= 0)
            {
                return;
            }

            // SelfLog prints only when the host has enabled Serilog's self-diagnostics output.
            SelfLog.WriteLine(
                "Diagnostic async log queue dropped {0} event(s) for {1}.",
                droppedMessages,
                _logFilePath);
        }
    }
}
