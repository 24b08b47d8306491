using System.Diagnostics;
using System.Globalization;
using Serilog.Core;

namespace Qualarix.Diagnostics;

/// <summary>
/// One opt-in diagnostic category behind a named debug logger: its switch, its file through
/// DiagnosticFileLogger, and the entry count and write time per source that
/// FlushPerformanceMetrics reports before shutdown.
/// </summary>
internal sealed class DiagnosticCategoryLog
{
    // The budget TrimOldLogs' comments work through: ten files, 10 MB segments, 100 MB a category.
    private const int MaxRetainedLogFiles = 10;
    private const long MaxLogFileBytes = 10L * 1024 * 1024;
    private const long MaxCategoryBytes = 100L * 1024 * 1024;

    private readonly DiagnosticLogCategory _category;
    private readonly Lazy<bool> _enabled;
    private readonly Lock _metricsLock = new();
    private readonly Dictionary<string, (long Entries, TimeSpan WriteTime)> _metrics = new(StringComparer.Ordinal);

    public DiagnosticCategoryLog(DiagnosticLogCategory category)
    {
        _category = category;
        _enabled = new Lazy<bool>(ResolveEnabled);
    }

    /// <summary>The environment switch, e.g. QUALARIX_INTERACTION_DEBUG_LOG=1; read once per process.</summary>
    public string SwitchName => "QUALARIX_" + _category.DirectoryName.ToUpperInvariant() + "_DEBUG_LOG";

    public bool IsEnabled => _enabled.Value;

    public void Write(string source, string message)
    {
        if (!IsEnabled)
        {
            return;
        }

        long started = Stopwatch.GetTimestamp();
        if (!TryWrite(source, message))
        {
            return;
        }

        TimeSpan elapsed = Stopwatch.GetElapsedTime(started);
        using Lock.Scope _ = _metricsLock.EnterScope();
        (long entries, TimeSpan writeTime) = _metrics.GetValueOrDefault(source);
        _metrics[source] = (entries + 1, writeTime + elapsed);
    }

    /// <summary>Writes one line per source and starts counting afresh.</summary>
    public void FlushPerformanceMetrics()
    {
        KeyValuePair<string, (long Entries, TimeSpan WriteTime)>[] metrics;
        using (_metricsLock.EnterScope())
        {
            metrics = _metrics.ToArray();
            _metrics.Clear();
        }

        foreach ((string source, (long entries, TimeSpan writeTime)) in metrics)
        {
            TryWrite(
                nameof(FlushPerformanceMetrics),
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"source={source} entries={entries} writeMs={writeTime.TotalMilliseconds:F3}"));
        }
    }

    private bool TryWrite(string source, string message)
    {
        // No path before ApplicationLog is configured, and no logger once the file loggers shut down.
        string? path = DiagnosticLogPaths.GetLogFilePath(_category);
        Logger? logger = path is null
            ? null
            : DiagnosticFileLogger.GetOrCreateLogger(path, _category, MaxRetainedLogFiles, MaxLogFileBytes, MaxCategoryBytes);
        if (logger is null)
        {
            return false;
        }

        DiagnosticFileLogger.Write(logger, source, message);
        return true;
    }

    private bool ResolveEnabled()
    {
        bool enabled = DiagnosticLogDefaults.ResolveBooleanSwitch(
            Environment.GetEnvironmentVariable(SwitchName),
            DiagnosticLogDefaults.FileLoggingEnabledByDefault);
        // A disabled category never opens its logger, whose trimming would remove pre-release files
        // and the old disable markers, so they are removed here instead.
        if (!enabled && DiagnosticLogPaths.GetCategoryDirectory(_category) is string directory)
        {
            DiagnosticFileLogger.CleanupPreReleaseArtifacts(directory, _category);
        }

        return enabled;
    }
}
