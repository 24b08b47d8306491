namespace Qualarix.AppFirewall.Core;

/// <summary>
/// One captured event: a blocked connection ("decision"), a name lookup ("dns") or traffic.
/// </summary>
public sealed record Observation(
    DateTimeOffset Time,
    string Kind,
    ProcessIdentity Identity,
    string LocalAddress,
    int LocalPort,
    string RemoteAddress,
    int RemotePort,
    string Protocol,
    long BytesSent,
    long BytesReceived,
    string Decision,
    ulong FilterId,
    string Source,
    string Domain,
    string Raw,
    string Direction,
    string PackageSid);

/// <summary>
/// Network use of one program (Path) or package (Id) over a time range.
/// </summary>
public sealed record UsageRow(string Path, string Id, long BytesSent, long BytesReceived, DateTimeOffset Last);

public sealed record NewProgram(string Path, string Domain, DateTimeOffset Time);
