namespace Qualarix.Diagnostics;

/// <summary>
/// Opt-in verbose trace of UI interactions (selection and anchor synchronization) in the
/// Interaction category; off unless QUALARIX_INTERACTION_DEBUG_LOG is on.
/// </summary>
public static class InteractionDebugLogger
{
    private static readonly DiagnosticCategoryLog Log = new(DiagnosticLogContract.Interaction);

    /// <summary>Callers check this first, so building a message costs nothing while the log is off.</summary>
    public static bool IsVerboseEnabled => Log.IsEnabled;

    public static void WriteVerbose(string source, string message) => Log.Write(source, message);

    /// <summary>The application log's escaping, so a quoted value stays on one line.</summary>
    public static string Escape(string? value) => ApplicationLog.Escape(value);

    public static void FlushPerformanceMetrics() => Log.FlushPerformanceMetrics();
}
