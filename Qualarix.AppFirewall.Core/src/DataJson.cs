using System.Security.Cryptography;
using System.Text.Json;

namespace Qualarix.AppFirewall.Core;

/// <summary>
/// The one JSON format of the pipe and of files on disk: camelCase names, positional records
/// through their constructors.
/// </summary>
public static class DataJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Equal JSON gives an equal hash, so two reads of an unchanged value compare equal.
    /// </summary>
    public static string Hash<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Options)));

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Throws JsonException on bad JSON and on a JSON null, so callers never get a null back.
    /// </summary>
    public static T Read<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options) ?? throw new JsonException("null");

    public static JsonElement Element(object? value) =>
        JsonSerializer.SerializeToElement(value, value?.GetType() ?? typeof(object), Options);
}

/// <summary>
/// The canonical fields of a rule, serialized only to be hashed (RuleEdit.Canonical).
/// </summary>
public sealed record RuleFingerprint<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13>(
    T1 Name, T2 Program, T3 Direction, T4 Action, T5 Profile, T6 Protocol, T7 LocalPorts, T8 RemotePorts,
    T9 LocalAddresses, T10 RemoteAddresses, T11 Enabled, T12 Package, T13 Service);
