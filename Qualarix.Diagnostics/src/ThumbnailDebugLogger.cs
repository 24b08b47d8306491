namespace Qualarix.Diagnostics;

/// <summary>The Thumbnail category's debug log; off unless QUALARIX_THUMBNAIL_DEBUG_LOG is on.</summary>
internal static class ThumbnailDebugLogger
{
    private static readonly DiagnosticCategoryLog Log = new(DiagnosticLogContract.Thumbnail);

    public static void FlushPerformanceMetrics() => Log.FlushPerformanceMetrics();
}
