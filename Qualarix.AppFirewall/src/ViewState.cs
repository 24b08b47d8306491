/*
 * Records that carry a render's data: ViewInputs holds the raw service data, search query and
 * selected program path, while ViewState holds the display rows and optional detail panel.
 */
using System.Collections.Concurrent;
using System.Windows.Media;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall;

/// <summary>Everything a render needs, as plain data.</summary>
internal sealed record ViewInputs(
    NetworkIntent[] Intents, ProgramUsage[] Programs, DomainActivity[] Domains, BlockedEvent[] Blocked,
    StatusResponse? Live, ChangeRecord[] Changes, RuleSnapshot? Rules, string Query, bool ServiceReady,
    string? DetailPath, ProgramHistoryResponse? Detail)
{
    /// <summary>
    /// Falls back to false when Live is null, so readers need no null check before status arrives.
    /// </summary>
    public bool AskMode => Live?.Settings.AskMode ?? false;
}

internal sealed record DetailView(
    string Name, string Publisher, ImageSource? Icon, bool Allowed, bool CanToggle, string AllowDescription,
    string Usage, OtherRuleCard[] Rules, DomainRow[] Domains, ConnectionRow[] Blocked, bool Loaded);

/// <summary>
/// Detail is nullable, so a state can carry no detail panel.
/// </summary>
internal sealed record ViewState(
    ProgramRow[] Programs, RateRow[] Rates, ConnectionRow[] Connections, ChangeRow[] Changes,
    string[] FirewallOff, DetailView? Detail);
