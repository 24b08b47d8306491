/*
 * Turns core observation, rule and change records into short localized strings for the interface,
 * choosing resource text by fixed tag values such as kind, action, source and state. Target and
 * Result build on Destination and the private Blocked helper.
 */
namespace Qualarix.AppFirewall;

using System.Globalization;
using Core;

public static class Display
{
    /// <summary>
    /// Converts to the local time zone, then formats with the current culture's general short date
    /// and short time pattern.
    /// </summary>
    public static string Time(DateTimeOffset time) =>
        time.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    public static string Destination(Observation observation)
    {
        var name = observation.Domain;
        // Cuts off any trailing part that starts with " (", so "a.test (b)" becomes "a.test". A
        // match at index zero is ignored.
        var site = name.IndexOf(" (", StringComparison.Ordinal);
        if (site > 0) name = name[..site];
        if (name.Length > 0) return name;
        // With no domain, the remote address is shown, with ":port" added only when the port is
        // positive.
        return observation.RemotePort <= 0
            ? observation.RemoteAddress
            : observation.RemoteAddress + ":" + observation.RemotePort.ToString(CultureInfo.InvariantCulture);
    }

    public static string Result(Observation observation) => observation.Kind switch
    {
        "decision" => Blocked(observation),
        "dns" => Properties.Resources.ResultLookup,
        _ => Properties.Resources.ResultTraffic,
    };

    private static string Blocked(Observation observation)
    {
        var label = WfpDirection.Of(observation) == "Inbound"
            ? Properties.Resources.ResultBlockedInbound : Properties.Resources.ResultBlocked;
        // A Source starting with "AppContainerLoopback" adds its reason after a middle dot.
        return observation.Source.StartsWith("AppContainerLoopback", StringComparison.Ordinal)
            ? label + " · " + Properties.Resources.ReasonAppContainerLoopback
            : label;
    }

    /// <summary>
    /// Only inbound decisions wrap the destination in the FromAddress format.
    /// </summary>
    public static string Target(Observation observation) =>
        observation.Kind == "decision" && WfpDirection.Of(observation) == "Inbound"
            ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.FromAddress, Destination(observation))
            : Destination(observation);

    public static string State(string state) => state switch
    {
        "applied" => Properties.Resources.StateApplied,
        "prepared" => Properties.Resources.StatePrepared,
        "recovered" => Properties.Resources.StateRecovered,
        "unchanged" => Properties.Resources.StateUnchanged,
        _ => Properties.Resources.StateUncertain,
    };

    public static OtherRuleCard OtherRule(RuleData rule)
    {
        var action = rule.Action == "Block" ? Properties.Resources.RuleBlocks : Properties.Resources.RuleAllows;
        // Editable is checked first, so an editable rule reads as local even when its source is
        // GroupPolicy or MDM. Any action other than "Block" reads as allowing.
        var owner = rule.Editable ? Properties.Resources.RuleLocal :
            rule.Source is "GroupPolicy" or "MDM" ? Properties.Resources.RulePolicy : Properties.Resources.RuleManaged;
        return new OtherRuleCard(rule.Name, action + " · " + owner, rule.Enabled, rule.Editable, rule);
    }

    public static string Change(ChangeRecord change)
    {
        var name = change.Requested?.Name ?? change.Before?.Name ?? change.RuleId;
        // An enabled-only change reads as disabled unless Requested.Enabled is true, which
        // includes a missing request. Otherwise a missing Before means added, and this is checked
        // before a missing Requested, which means removed. When both are present the change reads
        // as edited.
        var action = change.EnabledOnly
            ? change.Requested?.Enabled == true ? Properties.Resources.ChangeEnabled : Properties.Resources.ChangeDisabled
            : change.Before is null ? Properties.Resources.ChangeAdded
            : change.Requested is null ? Properties.Resources.ChangeRemoved : Properties.Resources.ChangeEdited;
        return string.Format(CultureInfo.CurrentCulture, action, name);
    }
}
