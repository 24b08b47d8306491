/*
 * Records for fetching pending connection prompts: the request sends a version, and the response
 * returns a version with prompts and new programs.
 */
using System;

namespace Qualarix.AppFirewall.Core;

public sealed record Prompt(
    string Path,
    string PackageSid,
    string RemoteAddress,
    int RemotePort,
    string Protocol,
    DateTimeOffset First,
    DateTimeOffset Last,
    int Attempts);

public sealed record PromptsRequest(long Version);

public sealed record PromptsResponse(long Version, Prompt[] Prompts, NewProgram[] NewPrograms);
