/*
 * Tests shutdown and the debug-log switches on a private copy of the diagnostics assembly, so its
 * once-per-process state and its once-read environment switches start fresh for every test. All
 * calls into the copy go through reflection, because its types are distinct from the ones this
 * assembly references. The first test turns on the interaction and runtime logs, writes, shuts
 * down twice, and checks that shutdown flushed a metrics line and removed the trace listener, and
 * that later writes go nowhere or fall back to Trace. The second shows that the interaction log is
 * off by default and that Configure still deletes leftover files from before release.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using Qualarix.Diagnostics;

namespace Qualarix.Tests.Diagnostics;

// Shutdown is once per process and the switches are read once, so each test drives its own copy of
// the assembly, with no other test running while the switches are set.
[CollectionDefinition(nameof(DebugLoggerShutdownTests), DisableParallelization = true)]
public sealed class DebugLoggerShutdownCollection;

[Collection(nameof(DebugLoggerShutdownTests))]
public sealed class DebugLoggerShutdownTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root, which Dispose deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("qualarix-debuglog-").FullName;
    /// <summary>
    /// A new unnamed context loads a second copy from the same file, with statics apart from the
    /// copy in the default context.
    /// </summary>
    private readonly Assembly _diagnostics = new AssemblyLoadContext(null)
        .LoadFromAssemblyPath(typeof(ApplicationLog).Assembly.Location);

    /// <summary>
    /// Clearing both variables keeps the switches from reaching later tests. Deletion errors are
    /// ignored because log files may still be held open.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("QUALARIX_INTERACTION_DEBUG_LOG", null);
        Environment.SetEnvironmentVariable("QUALARIX_RUNTIME_DEBUG_LOG", null);
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Looks up a static member of the copy by name, public or not. A method is invoked; otherwise
    /// a property of that name is read. Reflection fills in no defaults, so callers pass the
    /// trailing null for optional parameters.
    /// </summary>
    private object? Call(string type, string member, params object?[] arguments)
    {
        Type target = _diagnostics.GetType("Qualarix.Diagnostics." + type, throwOnError: true)!;
        const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        return target.GetMethod(member, Static) is MethodInfo method
            ? method.Invoke(null, arguments)
            : target.GetProperty(member, Static)!.GetValue(null);
    }

    private string ReadCategory(DiagnosticLogCategory category)
    {
        // The file name is parsed with this assembly's own contract types. Exactly one file must
        // exist, and it must carry this process's id.
        string file = Assert.Single(Directory.GetFiles(Path.Combine(_root, category.DirectoryName)));
        Assert.True(DiagnosticLogContract.TryParseFileName(Path.GetFileName(file), category, out DiagnosticLogFileName name));
        Assert.Equal(Environment.ProcessId, name.ProcessId);
        return File.ReadAllText(file);
    }

    [Fact]
    public void ShutdownAll_FlushesMetricsAndDetachesTheRuntimeTrace_ThenNothingMoreIsWritten()
    {
        Environment.SetEnvironmentVariable("QUALARIX_INTERACTION_DEBUG_LOG", "on");
        // "on" and "1" are both taken as turning a log on.
        Environment.SetEnvironmentVariable("QUALARIX_RUNTIME_DEBUG_LOG", "1");
        using StringWriter fallback = new();
        using TextWriterTraceListener listener = new(fallback);
        // The extra listener captures what the application log sends to Trace when it has no file
        // to write to.
        Trace.Listeners.Add(listener);
        try
        {
            // Written before Configure, so it can only reach the Trace fallback.
            Call("ApplicationLog", "Info", "before configure", null);
            Call("ApplicationLog", "Configure", _root, "firewall", null);
            Assert.Equal(true, Call("InteractionDebugLogger", "IsVerboseEnabled"));
            Call("InteractionDebugLogger", "WriteVerbose", "Selection", "item=\"" + Call("InteractionDebugLogger", "Escape", "a\"b\nc") + "\"");
            Call("InteractionDebugLogger", "WriteVerbose", "Selection", "second");
            Trace.WriteLine("runtime trace line");
            Call("ApplicationLog", "Info", "log before shutdown", null);
            // Expects one queue for the interaction log and one for the runtime log.
            Assert.Equal(2, ((System.Collections.ICollection)Call("DiagnosticLoggers", "GetQueueStatistics")!).Count);

            Call("DiagnosticLoggers", "ShutdownAll");
            // A second shutdown must not throw or write anything more.
            Call("DiagnosticLoggers", "ShutdownAll");
            Call("InteractionDebugLogger", "WriteVerbose", "Selection", "after shutdown");
            Trace.WriteLine("trace after shutdown");
            // Shutdown has removed the copy's listener from Trace, so the later Trace line reaches
            // only the test's listener.
            Assert.DoesNotContain(Trace.Listeners.Cast<TraceListener>(), l => l.GetType().Assembly == _diagnostics);
            Call("ApplicationLog", "Info", "log after shutdown", null);
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }

        // Splitting on CRLF leaves an empty last entry after the final line ending, so three lines
        // were written. The third is the metrics line that shutdown flushed for the two Selection
        // entries.
        string[] interaction = ReadCategory(DiagnosticLogContract.Interaction).Split("\r\n");
        Assert.Equal(4, interaction.Length);
        Assert.EndsWith("[Selection] item=\"a\\\"b\\nc\"", interaction[0]);
        Assert.EndsWith("[Selection] second", interaction[1]);
        Assert.Matches(@"\[FlushPerformanceMetrics\] source=Selection entries=2 writeMs=\d+\.\d{3}$", interaction[2]);
        Assert.Equal(string.Empty, interaction[3]);
        string runtime = ReadCategory(DiagnosticLogContract.Runtime);
        Assert.Contains("[Trace] runtime trace line\r\n", runtime);
        Assert.DoesNotContain("after shutdown", runtime);
        // Before Configure and after shutdown the application log falls back to Trace.
        Assert.Matches(@"\[INFO\] \[T\d+\] before configure", fallback.ToString());
        Assert.Matches(@"\[INFO\] \[T\d+\] log after shutdown", fallback.ToString());
        string applicationLog = File.ReadAllText(Assert.Single(Directory.GetFiles(_root, "firewall-*.log")));
        Assert.Contains("log before shutdown", applicationLog);
        Assert.DoesNotContain("log after shutdown", applicationLog);
    }

    [Fact]
    public void InteractionLog_IsOffByDefault_AndRemovesPreReleaseLeftovers()
    {
        // Leaves a disable marker and an old-style log name behind, as a pre-release build would
        // have.
        string interaction = Directory.CreateDirectory(Path.Combine(_root, "Interaction")).FullName;
        string marker = Path.Combine(interaction, DiagnosticLogContract.PreReleaseInteractionDisableMarkerFileName);
        string preRelease = Path.Combine(interaction, "interaction-debug-20240102-030405-123-pid42.log");
        File.WriteAllText(marker, "");
        File.WriteAllText(preRelease, "old");

        Call("ApplicationLog", "Configure", _root, "firewall", null);
        Assert.Equal(false, Call("InteractionDebugLogger", "IsVerboseEnabled"));
        Call("InteractionDebugLogger", "WriteVerbose", "Selection", "dropped");
        Call("DiagnosticLoggers", "ShutdownAll");

        // Configure deletes both leftovers even with the log off, and since no runtime switch is
        // set, no Runtime directory is created.
        Assert.Empty(Directory.GetFileSystemEntries(interaction));
        Assert.False(Directory.Exists(Path.Combine(_root, "Runtime")));
    }
}
