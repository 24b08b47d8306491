using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall.Service;

internal sealed class TemporaryAllows
{
    public bool Any { get { lock (_gate) return _active.Count > 0; } }

    public const string RulePrefix = "qualarix-app-firewall-temporary-";
    private readonly Dictionary<string, string> _active = new(StringComparer.Ordinal); // rule id → image path
    private readonly Lock _gate = new();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, [Out] char[] path, ref uint size);
    private const uint ProcessQueryLimitedInformation = 0x1000;

    // The id is derived from the prompt key, so the same program always maps to the same rule.
    public static string RuleId(string key) =>
        RulePrefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToUpperInvariant())))[..16].ToLowerInvariant();

    // Allow rules match the program path, or the package SID for packaged apps, with every port and address open.
    public FirewallChange Allow(Prompt prompt, RuleSnapshot snapshot)
    {
        var key = PromptQueue.Key(prompt);
        var id = RuleId(key);
        var name = Properties.Strings.TemporaryAllowRulePrefix + Path.GetFileName(prompt.Path);
        // Packaged apps match on the SID with program "Any"; others match on the path with no SID.
        var edit = prompt.PackageSid.Length > 0
            ? new RuleEdit(name, "Any", "Outbound", "Allow", "Any", "Any",
                ["Any"], ["Any"], ["Any"], ["Any"], true, prompt.PackageSid, "")
            : new RuleEdit(name, prompt.Path, "Outbound", "Allow", "Any", "Any",
                ["Any"], ["Any"], ["Any"], ["Any"], true, "", "");
        edit.Validate();
        lock (_gate)
        {
            // Recorded before the change is applied; an existing editable rule with this id is
            // passed as the one to replace.
            _active[id] = prompt.Path;
        }

        return new(id, snapshot.Rules.SingleOrDefault(rule => rule.Id == id && rule.Editable), edit);
    }

    // An allow lasts while its application runs: temporary rules this run did not create, or whose image is no
    // longer running, are removed.
    public FirewallChange[] Expired(RuleSnapshot snapshot)
    {
        // Running images are gathered before taking the lock, since the process scan is slow.
        var running = RunningImages();
        var removes = new List<FirewallChange>();
        lock (_gate)
        {
            foreach (var rule in snapshot.Rules.Where(rule => rule.Editable && rule.Id.StartsWith(RulePrefix, StringComparison.Ordinal)))
            {
                // Rules from an earlier run are absent from _active and are removed; image
                // matching is case-insensitive.
                if (!_active.TryGetValue(rule.Id, out var image) || !running.Contains(image))
                {
                    _active.Remove(rule.Id);
                    removes.Add(new(rule.Id, rule, null));
                }
            }
        }

        return [.. removes];
    }

    // Image paths of the running processes; processes that refuse a query-limited handle are skipped.
    internal static HashSet<string> RunningImages()
    {
        var images = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Buffer sized for extended-length paths, reused across processes.
        var buffer = new char[32768];
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    using var handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
                    if (handle.IsInvalid)
                    {
                        continue;
                    }

                    uint length = (uint)buffer.Length;
                    if (QueryFullProcessImageNameW(handle, 0, buffer, ref length))
                    {
                        images.Add(new string(buffer, 0, (int)length));
                    }
                }
                catch (Win32Exception)
                {
                }
            }
        }

        return images;
    }
}
