/*
 * Pairs a rule Id with optional RuleData and RuleEdit; EnabledOnly is false unless passed.
 */
namespace Qualarix.AppFirewall.Core;

public sealed record FirewallChange(string Id, RuleData? Before, RuleEdit? Edit, bool EnabledOnly = false);
