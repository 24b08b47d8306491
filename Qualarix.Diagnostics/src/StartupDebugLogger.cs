namespace Qualarix.Diagnostics;

/// <summary>The Startup category's debug log; off unless QUALARIX_STARTUP_DEBUG_LOG is on.</summary>
internal static class StartupDebugLogger
{
    private static readonly DiagnosticCategoryLog Log = new(DiagnosticLogContract.Startup);

    public static void FlushPerformanceMetrics() => Log.FlushPerformanceMetrics();
}
