/*
 * Routes a process's application messages to one Serilog file logger that is configured once with
 * a directory, a file-name prefix and an optional retention count. Configure validates and stores
 * the settings, and the first Debug, Info, Warning or Error call then builds the logger lazily
 * under a shared lock. Each message is tagged with its level token and managed thread id. When no
 * logger is available (the log is unconfigured, already shut down, or the write throws), the
 * message goes to System.Diagnostics.Trace instead. Shutdown is also hooked to process exit; it
 * disposes the logger once and blocks any later configuration or file logging.
 */
namespace Qualarix.Diagnostics;

using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Lock = System.Threading.Lock;

/// <summary>
/// 把某个具体的可执行程序/库组件配置为唯一一份 application log。
/// 这是本进程的 Application Log 唯一 owner；新程序接入时必须显式 configure，
/// 不能继承旧项目的固定目录或固定文件名。
///
/// 文件模型：按本地日期写出 UTF-8 文本日志文件，文件名形如
/// &lt;fileNamePrefix&gt;-YYYYMMDD.log。默认始终保留全部按日文件，不自动删除；
/// 消费者可以显式指定任意正保留数量。每个日志文件最大为 1 GiB。到达上限后，
/// 当天后续的日志消息会被丢弃，而不是继续增长或覆盖日志。
/// 当本地日期变化后，旧日期文件不再增长。
///
/// 消费者仍然只负责配置它自己的 log 目录、文件名前缀和保留策略。
/// </summary>
public static class ApplicationLog
{
    /// <summary>
    /// Configure compares these by record value equality, so repeating the same settings is
    /// accepted while any different directory, prefix or limit is rejected.
    /// </summary>
    private sealed record ApplicationLogConfiguration(
        string LogsDirectoryPath,
        string FileNamePrefix,
        int? RetainedFileCountLimit);

    /// <summary>
    /// ApplicationLevel and ThreadId are not built-in properties; Write attaches both through
    /// ForContext on every event, and the lj format writes the message string without quotes.
    /// </summary>
    private const string OutputTemplate =
        "{Timestamp:O} [{ApplicationLevel}] [T{ThreadId}] {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// Guards _configuration, _logger and _shutdownRequested together, so configuration, lazy
    /// creation and shutdown never interleave.
    /// </summary>
    private static readonly Lock LifecycleLock = new();
    /// <summary>
    /// UTF-8 without a byte-order mark, so appended and shared files never gain BOM bytes mid-file.
    /// </summary>
    private static readonly Encoding TextEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    private static ApplicationLogConfiguration? _configuration;
    private static Logger? _logger;
    /// <summary>
    /// Shutdown sets this once and nothing clears it; afterwards Configure throws and writes reach
    /// only the Trace fallback.
    /// </summary>
    private static bool _shutdownRequested;

    static ApplicationLog()
    {
        // Disposing at exit writes out whatever Serilog still holds; if Shutdown already ran
        // explicitly, this call returns at once.
        AppDomain.CurrentDomain.ProcessExit += static delegate { Shutdown(); };
    }

    /// <summary>已配置的 application log 目录。</summary>
    public static string LogsDirectoryPath
    {
        get
        {
            using Lock.Scope _ = LifecycleLock.EnterScope();
            // Throws rather than inventing a default, because no directory exists until Configure
            // supplies one.
            return _configuration?.LogsDirectoryPath
                   ?? throw new InvalidOperationException("ApplicationLog must be configured before its log directory is used.");
        }
    }

    /// <summary>
    /// 在第一次写自己的业务 log 前配置 application log 目录、固定文件名前缀和按日保留数量。
    /// 固定前缀可以由单个程序或单个扩展组件提供，但不能包含路径分隔符或无法用于文件名的字符。
    /// 日志文件名始终会加上本地日期；消费者不应为按日目录再添加日期子目录。
    /// retainedFileCountLimit 为 null 表示保留全部按日文件。
    /// </summary>
    public static void Configure(string logsDirectoryPath, string fileNamePrefix, int? retainedFileCountLimit = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logsDirectoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileNamePrefix);
        // Path.GetFileName drops everything up to the last separator, so a prefix containing one
        // differs from its own file name; for example, "logs/app" yields "app" and is rejected.
        bool hasPathSeparator = Path.GetFileName(fileNamePrefix) != fileNamePrefix;
        // "." and ".." contain no separator but still name directory entries, so they are rejected
        // explicitly.
        bool hasRelativeComponent = fileNamePrefix == "." || fileNamePrefix == "..";
        if (hasPathSeparator || hasRelativeComponent || fileNamePrefix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException(
                "日志文件名前缀必须是不含路径分隔符的有效文件名。",
                nameof(fileNamePrefix));
        }
        // Null does not match this pattern and means unlimited retention; only zero or negative
        // counts are rejected.
        if (retainedFileCountLimit is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(retainedFileCountLimit),
                "日志保留数量必须大于零，或使用 null 保留全部按日文件。");
        }

        // Normalizing to a full path lets different spellings of the same directory compare equal
        // in the duplicate check below.
        ApplicationLogConfiguration nextConfiguration = new(
            Path.GetFullPath(logsDirectoryPath),
            fileNamePrefix,
            retainedFileCountLimit);

        using Lock.Scope _ = LifecycleLock.EnterScope();
        if (_shutdownRequested)
        {
            throw new InvalidOperationException("ApplicationLog has already been shut down for this process.");
        }
        // Identical settings pass through unchanged, while different ones throw, so the first
        // configuration always wins.
        if (_configuration is not null && _configuration != nextConfiguration)
        {
            throw new InvalidOperationException(
                $"ApplicationLog is already configured for '{_configuration.LogsDirectoryPath}'.");
        }
        _configuration = nextConfiguration;
        // The runtime trace writes under this directory, so it can only start once it is known.
        RuntimeTraceLogger.Attach();
    }

    /// <summary>写入包含更丰富细节的 DEBUG 消息。</summary>
    public static void Debug(string message, string? source = null) =>
        Write(LogEventLevel.Debug, "DEBUG", message, null, source);

    /// <summary>写入一条普通 INFO 消息。</summary>
    public static void Info(string message, string? source = null) =>
        Write(LogEventLevel.Information, "INFO", message, null, source);

    /// <summary>写入一条 WARN 消息。</summary>
    public static void Warning(string message, Exception? exception = null, string? source = null) =>
        Write(LogEventLevel.Warning, "WARN", message, exception, source);

    /// <summary>写入一条 ERROR 消息。</summary>
    public static void Error(string message, Exception? exception = null, string? source = null) =>
        Write(LogEventLevel.Error, "ERROR", message, exception, source);

    /// <summary>按 application log 的文本块格式处理多行/异常片段。</summary>
    public static string Escape(string? value) =>
        string.IsNullOrEmpty(value)
            ? string.Empty
            : value
                .Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("\"", "\\\"", StringComparison.Ordinal)
                .Replace("\r", "\\r", StringComparison.Ordinal)
                .Replace("\n", "\\n", StringComparison.Ordinal);

    private static void Write(
        LogEventLevel level,
        string levelToken,
        string message,
        Exception? exception,
        string? source)
    {
        // Blank messages throw straight to the caller, because this check runs before the try
        // block that catches logging failures.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        // For example, source "Sync" with message "done" produces "[Sync] done"; a blank source
        // leaves the message as it is.
        string effectiveMessage = string.IsNullOrWhiteSpace(source)
            ? message
            : $"[{source}] {message}";

        Logger? logger = null;
        try
        {
            logger = GetOrCreateLogger();
            // Null only arrives after Shutdown, so messages written during exit still reach Trace.
            if (logger is null)
            {
                WriteFallback(levelToken, effectiveMessage, exception);
                return;
            }

            logger
                .ForContext("ApplicationLevel", levelToken)
                .ForContext("ThreadId", Environment.CurrentManagedThreadId)
                .Write(level, exception, "{ApplicationMessage:l}", effectiveMessage);
        }
        catch (Exception fallbackException)
        {
            // Reached when the log is unconfigured (GetOrCreateLogger throws) or when Serilog
            // itself fails; the message is kept in Trace, followed by the failure.
            WriteFallback(levelToken, effectiveMessage, exception);
            Trace.WriteLine(fallbackException);
        }
    }

    /// <summary>
    /// Serilog.File 已经实现了按日滚动、按日保留和单文件大小上限。
    /// 这里只做一次受控配置：它创建按日的共享文件日志，每个文件最大 1 GiB。
    /// </summary>
    private static Logger? GetOrCreateLogger()
    {
        using Lock.Scope _ = LifecycleLock.EnterScope();
        // Returning null instead of rebuilding keeps a disposed logger from coming back to life
        // during exit.
        if (_shutdownRequested)
        {
            return null;
        }
        if (_logger is not null)
        {
            return _logger;
        }
        if (_configuration is not ApplicationLogConfiguration configuration)
        {
            throw new InvalidOperationException("ApplicationLog must be configured before it is used.");
        }
        // Done on first write rather than in Configure, so configuring alone touches no disk.
        Directory.CreateDirectory(configuration.LogsDirectoryPath);

        // The daily rolling interval inserts the date stamp into the gap before ".log".
        string localPath = Path.Combine(configuration.LogsDirectoryPath, $"{configuration.FileNamePrefix}-.log");
        // With rollOnFileSizeLimit false, a file that reaches 1 GiB (1,073,741,824 bytes) receives
        // no more events until the next day's file. shared: true lets several processes append to
        // the same file, and a null retention limit keeps every daily file.
        _logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                localPath,
                outputTemplate: OutputTemplate,
                formatProvider: CultureInfo.InvariantCulture,
                fileSizeLimitBytes: 1024L * 1024L * 1024L,
                shared: true,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: false,
                retainedFileCountLimit: configuration.RetainedFileCountLimit,
                encoding: TextEncoding)
            .CreateLogger();
        return _logger;
    }

    internal static void Shutdown()
    {
        Logger? logger;
        using (Lock.Scope _ = LifecycleLock.EnterScope())
        {
            if (_shutdownRequested)
            {
                return;
            }
            _shutdownRequested = true;
            // The logger is detached under the lock but disposed outside it, so concurrent writers
            // do not wait on the flush and afterwards see null.
            logger = _logger;
            _logger = null;
        }
        try
        {
            logger?.Dispose();
        }
        catch
        {
            // Application logging must not turn a clean process exit into a failure.
        }
    }

    private static void WriteFallback(string levelToken, string message, Exception? exception)
    {
        // Mirrors the file output template so that Trace lines read like file lines; the time is
        // the local time at the fallback point.
        Trace.WriteLine(string.Create(
            CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:O} [{levelToken}] [T{Environment.CurrentManagedThreadId}] {message}"));
        if (exception is not null)
        {
            Trace.WriteLine(exception);
        }
    }
}
