/*
 * Turns a process id, or just a file path when the id is 0, into a ProcessIdentity with path,
 * signer, trust and an attribution note. Running processes are cached by pid plus start ticks, so
 * a reused pid gets its own entry. Path-only results are cached for five minutes. Signatures are
 * cached by path, size and write time. Each cache is cleared outright once it grows past its
 * bound.
 */
using System.Diagnostics;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service.Properties;

namespace Qualarix.AppFirewall.Service;

internal sealed class IdentityResolver
{
    Dictionary<(int, long), ProcessIdentity> _processes = [];
    Dictionary<string, (string Signer, string Trust)> _signatures = new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, (ProcessIdentity Id, DateTime Until)> _paths = new(StringComparer.OrdinalIgnoreCase);

    public async Task<ProcessIdentity> ResolveAsync(int pid, DateTimeOffset time, string eventPath, long eventStartTicks, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // With pid 0 there is no process to query, so an unexpired path entry is returned as is.
        if (pid == 0 && _paths.TryGetValue(eventPath, out var remembered) && remembered.Until > DateTime.UtcNow) return remembered.Id;
        string path = eventPath;
        long start = 0;
        string attribution = Strings.CantTellHostedApp;
        if (pid > 0)
        {
            // The event's own start ticks are a usable fallback only with a non-empty path and a
            // positive value no later than the event time.
            bool eventStartKnown = eventPath.Length > 0 && eventStartTicks > 0 && eventStartTicks <= time.UtcDateTime.Ticks;
            try
            {
                using var process = Process.GetProcessById(pid);
                start = process.StartTime.ToUniversalTime().Ticks;
                // A start after the event means the pid now belongs to a newer process. The
                // event's start is then used instead, and without it the identity is returned
                // unresolved with start 0.
                if (start > time.UtcDateTime.Ticks)
                {
                    if (!eventStartKnown) return new ProcessIdentity(pid, 0, eventPath, "", Strings.ProcessReusedOrLate, Strings.CantTellNewerProcess);
                    start = eventStartTicks;
                }
                else
                {
                    if (_processes.TryGetValue((pid, start), out var cached)) return cached;
                    path = process.MainModule?.FileName ?? path;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                if (!eventStartKnown) return new ProcessIdentity(pid, 0, path, "", Strings.ProcessExitedOrUnreadable, Strings.CantTellExactlyPrefix + ex.Message);
                start = eventStartTicks;
            }
            // Reached after falling back to the event's start ticks, so the cache is checked under
            // that key.
            if (_processes.TryGetValue((pid, start), out var existing)) return existing;
        }

        path = WfpObserver.DevicePath(path);
        string signer = "", trust = Strings.NoAccessibleProgramFile;
        var file = Path.IsPathFullyQualified(path) ? new FileInfo(path) : null;
        if (file != null && file.Exists)
        {
            // Size and last-write ticks in the key make a replaced file miss the cache and get its
            // signature read again.
            var key = path + "|" + file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + file.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!_signatures.TryGetValue(key, out var signature))
            {
                signature = await SignatureReader.ReadAsync(path, token).ConfigureAwait(false);
                if (_signatures.Count >= 4096) _signatures.Clear();
                _signatures[key] = signature;
            }
            signer = signature.Signer;
            trust = signature.Trust;
        }

        var fileName = Path.GetFileName(path).ToLowerInvariant();
        attribution = fileName is "svchost.exe" or "wscript.exe" or "cscript.exe" or "dllhost.exe" or "powershell.exe" or "pwsh.exe" or "cmd.exe" or "rundll32.exe"
            ? Strings.CantTellSharedHost : Strings.AttributedPerProcess;
        // Path-only lookups override the shared-host note, since no process was examined.
        if (pid == 0) attribution = Strings.AttributedByPathOnly;
        var result = new ProcessIdentity(pid, start, path, signer, trust + Strings.CheckedCurrentFileSuffix, attribution);
        if (pid > 0)
        {
            if (_processes.Count > 8192) _processes.Clear();
            _processes[(pid, start)] = result;
        }
        else
        {
            if (_paths.Count > 1024) _paths.Clear();
            // Keyed by the original event path, not the converted one, so the check at the top
            // finds it.
            _paths[eventPath] = (result, DateTime.UtcNow.AddMinutes(5));
        }
        return result;
    }
}
