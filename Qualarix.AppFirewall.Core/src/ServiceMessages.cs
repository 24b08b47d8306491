namespace Qualarix.AppFirewall.Core;

/// <summary>
/// The first request on a connection: the app's build must equal the service's exactly, and
/// UiCulture names the language of the strings in the service's replies.
/// </summary>
public sealed record HelloRequest(string Build, string UiCulture);

public sealed record HelloResponse(string Build);

/// <summary>
/// CanChange is false for a caller the service does not authorize; such a caller gets empty
/// Recent and Totals.
/// </summary>
public sealed record StatusResponse(
    CaptureStatus Capture, Observation[] Recent, ProgramTotal[] Totals, ServiceSettings Settings, bool CanChange);

/// <summary>
/// Counters count since Since; ActivityEpoch changes whenever they restart, so a client drops
/// samples taken against older counters. Live is true while live traffic is being captured.
/// </summary>
public sealed record CaptureStatus(
    bool Running, long Blocked, long Observed, string Error, DateTimeOffset Since, long ActivityEpoch, bool Live);

/// <summary>
/// Cumulative counts for one program (path, or package SID) since the capture epoch began.
/// </summary>
public sealed record ProgramTotal(string Path, long Blocked, long Allowed);

public sealed record ServiceSettings(
    bool AskMode, bool RecordDomains, string AskModeError, bool Lockdown, bool NotifyNewPrograms, bool KnownSeeded);

/// <summary>
/// A null member leaves that setting unchanged.
/// </summary>
public sealed record SettingsRequest(
    bool? AskMode = null, bool? RecordDomains = null, bool? Lockdown = null, bool? NotifyNewPrograms = null);

public sealed record SeedRequest(string[] Keys);

/// <summary>
/// Key is the prompt's key (package SID, else program path); Later keeps that key quiet until the
/// prompt queue is cleared.
/// </summary>
public sealed record DismissRequest(string Key, bool Later);

public sealed record HistoryRequest(DateTimeOffset Since);
