namespace Qualarix.Diagnostics;

/// <summary>
/// Operational entrypoints that act on the global diagnostic state
/// (queue statistics and final shutdown).
/// </summary>
public static class DiagnosticLoggers
{
    private static int _shutdownRequested;

    public static IReadOnlyList<DiagnosticQueueStatistics> GetQueueStatistics()
    {
        return DiagnosticFileLogger.GetQueueStatistics();
    }

    public static void ShutdownAll()
    {
        // Only the first caller runs the shutdown sequence; later or concurrent calls return at
        // once.
        if (Interlocked.Exchange(ref _shutdownRequested, 1) != 0)
        {
            return;
        }

        // Metrics are flushed before the file logger shuts down so that their output can still be
        // written.
        InteractionDebugLogger.FlushPerformanceMetrics();
        StartupDebugLogger.FlushPerformanceMetrics();
        ThumbnailDebugLogger.FlushPerformanceMetrics();
        RuntimeTraceLogger.DetachForShutdown();
        ApplicationLog.Shutdown();
        DiagnosticFileLogger.Shutdown();
    }
}
