using System.Diagnostics;

namespace Qualarix.Diagnostics;

/// <summary>
/// Copies the process's System.Diagnostics.Trace output, ApplicationLog's fallback lines among it,
/// into the Runtime category while QUALARIX_RUNTIME_DEBUG_LOG is on. ApplicationLog.Configure
/// attaches it; DiagnosticLoggers.ShutdownAll detaches it before the file loggers close.
/// </summary>
internal static class RuntimeTraceLogger
{
    private static readonly DiagnosticCategoryLog Log = new(DiagnosticLogContract.Runtime);
    private static readonly Lock AttachLock = new();
    private static RuntimeTraceListener? _listener;
    private static bool _detached;

    public static void Attach()
    {
        if (!Log.IsEnabled)
        {
            return;
        }

        using Lock.Scope _ = AttachLock.EnterScope();
        // Once detached for shutdown it stays detached, so nothing writes into a disposed logger.
        if (_listener is null && !_detached)
        {
            _listener = new RuntimeTraceListener();
            Trace.Listeners.Add(_listener);
        }
    }

    public static void DetachForShutdown()
    {
        using Lock.Scope _ = AttachLock.EnterScope();
        _detached = true;
        if (_listener is not null)
        {
            Trace.Listeners.Remove(_listener);
            _listener = null;
        }
    }

    private sealed class RuntimeTraceListener : TraceListener
    {
        public override void Write(string? message) => WriteLine(message);

        public override void WriteLine(string? message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                Log.Write(nameof(Trace), message);
            }
        }
    }
}
