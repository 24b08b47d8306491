/*
 * Positional records holding a snapshot of rules and profiles, a planned rule change, a logged
 * change result, and a process identity.
 */
namespace Qualarix.AppFirewall.Core;

public sealed record RuleSnapshot(RuleData[] Rules, ProfileData[] Profiles, string Fingerprint, DateTimeOffset Time);

public sealed record ChangeRecord(
    string Id, DateTimeOffset Time, string State, string RuleId, RuleData? Before,
    RuleEdit? Requested, RuleData? After, string? Error, string? Restores, bool EnabledOnly = false);

public sealed record ChangePlan(
    string Id, string SnapshotFingerprint, string RuleId,
    RuleData? Before, RuleEdit? Desired, string? RestoreId, bool EnabledOnly = false);

/// <summary>
/// Record equality compares every field, so two identities with the same Pid are unequal when their
/// StartTicks differ.
/// </summary>
public sealed record ProcessIdentity(
    int Pid, long StartTicks, string Path, string Signer, string Trust, string Attribution);
