/*
 * Holds a batch of FirewallChange values; record equality compares the array reference, not its
 * elements.
 */
namespace Qualarix.AppFirewall.Core;

public sealed record BatchRequest(FirewallChange[] Changes);
