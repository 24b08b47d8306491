/*
 * Record shapes for history queries; a per-program query, keyed by path and start time, returns
 * only domain activity and blocked events, without usage rows or changes.
 */
using System;

namespace Qualarix.AppFirewall.Core;

public sealed record HistoryResponse(UsageRow[] Usage, DomainActivity[] Domains, BlockedEvent[] Blocked, ChangeRecord[] Changes);

public sealed record ProgramHistoryRequest(string Path, DateTimeOffset Since);

public sealed record ProgramHistoryResponse(DomainActivity[] Domains, BlockedEvent[] Blocked);

public sealed record DomainActivity(string Path, string Domain, long Count, DateTimeOffset Last);

public sealed record BlockedEvent(long Id, Observation Event);
