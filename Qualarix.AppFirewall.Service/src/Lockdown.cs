/*
 * Builds change lists that add or remove the two lockdown block rules, identified by RulePrefix
 * plus a direction suffix, from a snapshot of the current rules. Enable and Disable only read the
 * snapshot and return changes.
 */
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall.Service;

// Block-everything mode: a recognisable pair of block rules, one per direction. Enabling skips rules that already
// exist, so turning it on twice is a no-op.
internal static class Lockdown
{
    public const string RulePrefix = "qualarix-app-firewall-lockdown-";

    /// <summary>
    /// Expression-bodied, so each access builds a fresh array; the suffixes give ids such as
    /// RulePrefix + "out".
    /// </summary>
    private static (string Suffix, string Display, string Direction)[] Rules =>
    [
        ("out", Properties.Strings.LockdownRuleOutbound, "Outbound"),
        ("in", Properties.Strings.LockdownRuleInbound, "Inbound")
    ];

    /// <summary>
    /// Only the enabled outbound rule counts, so an inbound rule alone reads as off; a null
    /// snapshot or rule list also reads as off.
    /// </summary>
    public static bool IsOn(RuleSnapshot snapshot) =>
        (snapshot?.Rules ?? []).Any(rule => rule.Enabled && rule.Id == RulePrefix + "out");

    public static FirewallChange[] Enable(RuleSnapshot snapshot)
    {
        var existing = snapshot.Rules.Select(rule => rule.Id).ToHashSet(StringComparer.Ordinal);
        return Rules
            .Where(rule => !existing.Contains(RulePrefix + rule.Suffix))
            .Select(rule =>
            {
                var edit = new RuleEdit(rule.Display, "Any", rule.Direction, "Block", "Any", "Any",
                    ["Any"], ["Any"], ["Any"], ["Any"], true, "", "");
                edit.Validate();
                // Adds pass a null existing rule with an edit; Disable passes the existing rule
                // with a null edit.
                return new FirewallChange(RulePrefix + rule.Suffix, null, edit);
            })
            .ToArray();
    }

    /// <summary>
    /// Matches any editable rule under the prefix, not just the two known suffixes; non-editable
    /// ones are left alone.
    /// </summary>
    public static FirewallChange[] Disable(RuleSnapshot snapshot) =>
        snapshot.Rules
            .Where(rule => rule.Editable && rule.Id.StartsWith(RulePrefix, StringComparison.Ordinal))
            .Select(rule => new FirewallChange(rule.Id, rule, null))
            .ToArray();
}
