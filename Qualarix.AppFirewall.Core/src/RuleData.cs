/*
 * Holds one firewall rule's settings as a positional record, with ports and addresses kept as
 * string arrays.
 */
namespace Qualarix.AppFirewall.Core;

/// <summary>
/// Generated record equality compares the array members by reference, so separately built rules
/// with matching port lists are unequal.
/// </summary>
public sealed record RuleData(
    string Id,
    string Name,
    string? Program,
    string? Service,
    string? Package,
    string Direction,
    string Action,
    string Profile,
    string Protocol,
    string[] LocalPorts,
    string[] RemotePorts,
    string[] LocalAddresses,
    string[] RemoteAddresses,
    bool Enabled,
    string Source,
    string Store,
    string Raw,
    bool Editable);
