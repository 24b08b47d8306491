/*
 * Immutable records describing a WFP filter and a request/response pair exchanging JSON payloads
 * under a string Id.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall.Core;

/// <summary>
/// Информация о фильтре WFP.
/// </summary>
public sealed record FilterInfo(
	ulong Id,
	string Name,
	string Description,
	Guid Provider,
	Guid Layer,
	Guid Sublayer,
	uint Action,
	string Weight,
	string Raw
);
/// <summary>
/// Data stays a raw JsonElement, so its shape depends on Method.
/// </summary>
public sealed record RpcRequest(
	string Id,
	string Method,
	JsonElement Data
);

/// <summary>
/// Error defaults to null when omitted.
/// </summary>
public sealed record RpcResponse(
	string Id,
	bool Success,
	JsonElement Data,
	string? Error = null
);
