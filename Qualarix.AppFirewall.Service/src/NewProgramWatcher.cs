using System.Runtime.InteropServices;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall.Service;

// Tracks the executables seen so far and decides which newly seen ones are worth a notification.
internal sealed class NewProgramWatcher
{
    private readonly HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();
    // Without a Windows folder (off Windows the call gives "") nothing lies under it; the bare
    // separator would otherwise put every absolute path there.
    private static readonly string WindowsDirectory =
        Environment.GetFolderPath(Environment.SpecialFolder.Windows) is { Length: > 0 } windows
            ? windows.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar : "\0";

    public void Load(IEnumerable<string> keys)
    {
        using var _ = _gate.EnterScope();
        _known.UnionWith(keys);
    }

    /// <summary>
    /// Packaged apps key by family name so every executable in a package counts as one program;
    /// others key by full path.
    /// </summary>
    public static string Key(string path) =>
        PackageIdentity.FamilyNameFromPath(path) is { Length: > 0 } family ? family : path;

    // Decides one observation: the key and whether to notify. Known keys, images under the Windows directory,
    // the app's own shell and service, and a denied policy check all stay quiet.
    public (string? Key, bool Notify) Observe(string path, Func<bool> notifyAllowed)
    {
        // Relative or empty paths get no key and never notify.
        if (!Path.IsPathFullyQualified(path))
        {
            return (null, false);
        }

        var key = Key(path);
        // Add returns false for a key already present, so each program is reported once even when
        // observed from several threads.
        lock (_gate)
        {
            if (!_known.Add(key))
            {
                return (null, false);
            }
        }

        // The policy callback runs last and only for genuinely new keys outside the Windows
        // directory and the app's own binaries.
        var notify = !path.StartsWith(WindowsDirectory, StringComparison.OrdinalIgnoreCase)
            && !path.Equals(ServiceIdentity.ShellPath, StringComparison.OrdinalIgnoreCase)
            && !path.Equals(ServiceIdentity.ServicePath, StringComparison.OrdinalIgnoreCase)
            && notifyAllowed();
        return (key, notify);
    }

    // Adds keys in bulk; returns the non-empty ones nobody had seen before.
    public string[] Seed(IEnumerable<string> keys)
    {
        using var _ = _gate.EnterScope();
        // Empty keys are neither added nor returned.
        return keys.Where(key => key.Length > 0 && _known.Add(key)).ToArray();
    }
}

// Reads a process image path and creation time from a pid; empty path means gone or access denied.
internal static class ProcessSnapshot
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, [Out] char[] name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    public static (string Path, long CreatedTicks) Read(int pid)
    {
        if (pid <= 0)
        {
            return ("", 0);
        }

        // Query-limited access is enough for the image name and times and is granted for more
        // processes than full query access.
        var process = OpenProcess(0x1000, false, pid); // query-limited access
        if (process == 0)
        {
            return ("", 0);
        }

        try
        {
            var name = new char[1024];
            var size = name.Length;
            if (!QueryFullProcessImageNameW(process, 0, name, ref size))
            {
                return ("", 0);
            }

            // Creation time falls back to 0 when unavailable while the path is still returned.
            var created = GetProcessTimes(process, out var filetime, out _, out _, out _)
                ? DateTime.FromFileTimeUtc(filetime).Ticks
                : 0L;
            // size is updated to the written character count, excluding the terminator.
            return (new string(name, 0, size), created);
        }
        finally
        {
            CloseHandle(process);
        }
    }
}
