/*
 * Builds the firewall changes for an ask mode in which outbound traffic is blocked for every
 * profile except for a small set of base allow rules. Base rules are identified by their id
 * prefix, so they can be added without duplicates and removed again. Originals records each
 * profile's local outbound setting, BlockAll sets every profile to Block, and Verify lists the
 * profiles whose Outbound value is still not Block.
 */
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service.Properties;

namespace Qualarix.AppFirewall.Service;

internal static class AskMode
{
    public const string BaseRulePrefix = "qualarix-app-firewall-base-";
    private static readonly string System32 = Environment.GetFolderPath(Environment.SpecialFolder.System);

    /// <summary>
    /// The property builds a new array on each access; "Any" as the program with a service name
    /// scopes a rule to that service instead.
    /// </summary>
    private static (string Key, string Name, string Program, string Service)[] BaseRules => [
        ("system", Strings.BaseRuleKernel, "System", ""),
        ("svchost", Strings.BaseRuleServiceHost, Path.Combine(System32, "svchost.exe"), ""),
        ("lsass", Strings.BaseRuleLsa, Path.Combine(System32, "lsass.exe"), ""),
        ("windefend", Strings.BaseRuleDefenderAntivirus, "Any", "WinDefend"),
        ("mdcoresvc", Strings.BaseRuleDefenderCore, "Any", "MDCoreSvc")];

    public static FirewallChange[] CreateBaseRules(RuleSnapshot snapshot)
    {
        // Ids are compared ordinally with prefix plus key, so a second call adds nothing for rules
        // already present, even if their settings differ.
        var existing = snapshot.Rules.Select(rule => rule.Id).ToHashSet(StringComparer.Ordinal);
        return BaseRules
            .Where(rule => !existing.Contains(BaseRulePrefix + rule.Key))
            .Select(rule =>
            {
                var edit = new RuleEdit(rule.Name, rule.Program, "Outbound", "Allow", "Any", "Any", ["Any"], ["Any"], ["Any"], ["Any"], true, "", rule.Service);
                edit.Validate();
                // A null old rule makes this an addition; RemoveBaseRules uses a null new rule for
                // a deletion.
                return new FirewallChange(BaseRulePrefix + rule.Key, null, edit, false);
            })
            .ToArray();
    }

    public static FirewallChange[] RemoveBaseRules(RuleSnapshot snapshot)
        => snapshot.Rules
            .Where(rule => rule.Editable && rule.Id.StartsWith(BaseRulePrefix, StringComparison.Ordinal))
            .Select(rule => new FirewallChange(rule.Id, rule, null, false))
            .ToArray();

    public static List<ProfileOutbound> Originals(RuleSnapshot snapshot)
        => snapshot.Profiles
            .Select(profile => new ProfileOutbound(profile.Name,
                profile.LocalOutbound is "Allow" or "Block" ? profile.LocalOutbound : "NotConfigured"))
            .ToList();

    public static ProfileOutbound[] BlockAll(RuleSnapshot snapshot)
        => snapshot.Profiles.Select(profile => new ProfileOutbound(profile.Name, "Block")).ToArray();

    public static string Verify(RuleSnapshot snapshot)
    {
        var overridden = snapshot.Profiles.Where(profile => profile.Outbound != "Block").Select(profile => profile.Name).ToArray();
        // For Domain and Public not blocked this returns the prefix plus "Domain, Public"; an
        // empty string means every profile is blocked.
        return overridden.Length == 0 ? "" : Strings.AskModeOverriddenByPolicyPrefix + string.Join(", ", overridden);
    }
}
