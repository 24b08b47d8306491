/*
 * Defines a JSON-serializable hello message that carries a build identity and a protocol version,
 * with its camelCase wire names set explicitly.
 */
using System.Text.Json.Serialization;

namespace Qualarix.Persistence.Pipes;

public sealed record LocalPipeHello
{
    [JsonPropertyName("buildIdentity")]
    public string BuildIdentity { get; init; }

    [JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; init; }

    public LocalPipeHello(string BuildIdentity, int ProtocolVersion)
    {
        this.BuildIdentity = BuildIdentity;
        this.ProtocolVersion = ProtocolVersion;
    }

    /// <summary>
    /// Lets callers unpack a hello positionally, for example var (build, version) = hello;
    /// </summary>
    public void Deconstruct(out string BuildIdentity, out int ProtocolVersion)
    {
        BuildIdentity = this.BuildIdentity;
        ProtocolVersion = this.ProtocolVersion;
    }
}
