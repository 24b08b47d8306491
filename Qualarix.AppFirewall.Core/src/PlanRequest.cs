/*
 * Names a rule with an optional edit and RestoreId; EnabledOnly defaults to false.
 */
namespace Qualarix.AppFirewall.Core;

public sealed record PlanRequest(string RuleId, RuleEdit? Edit, string? RestoreId, bool EnabledOnly = false);
