/*
 * Checks the length-prefixed JSON framing that PipeWire writes to and reads from a stream. Two
 * messages written back to back are read back in order from the same stream. The reader refuses a
 * header whose length is zero, negative or over 64 MiB, a body that is JSON null, and a body
 * shorter than its header claims.
 */
using System.Buffers.Binary;
using System.Text;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Core.Properties;

namespace Qualarix.Tests.Core;

public sealed class PipeWireTests
{
    /// <summary>
    /// Builds a frame by hand so the header length need not match the JSON, which lets tests send
    /// lengths the writer never produces; the stream is rewound so the reader starts at the header.
    /// </summary>
    private static MemoryStream Frame(int length, string json)
    {
        var stream = new MemoryStream();
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, length);
        stream.Write(header);
        stream.Write(Encoding.UTF8.GetBytes(json));
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task FramesRoundTripOverAStream()
    {
        var request = new RpcRequest("7", "status", DataJson.Element(new StatusRequest(true)));
        var change = new FirewallChange("rule", null, null, true);
        using var stream = new MemoryStream();
        await PipeWire.WriteAsync(stream, request, CancellationToken.None);
        await PipeWire.WriteAsync(stream, change, CancellationToken.None);

        // Each frame starts with the little-endian length of the UTF-8 JSON after it.
        var bytes = stream.ToArray();
        // The read takes only the first four bytes, and the second frame begins right after this
        // one's body.
        var length = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        Assert.StartsWith("{\"id\":\"7\",\"method\":\"status\"", Encoding.UTF8.GetString(bytes, 4, length));

        // Rewinding once and reading twice shows that each read consumes exactly its own frame,
        // leaving the stream at the start of the next.
        stream.Position = 0;
        var read = await PipeWire.ReadAsync<RpcRequest>(stream, CancellationToken.None);
        Assert.Equal(("7", "status", true), (read.Id, read.Method, read.Data.GetProperty("live").GetBoolean()));
        Assert.Equal(change, await PipeWire.ReadAsync<FirewallChange>(stream, CancellationToken.None));
    }

    [Fact]
    public async Task BadLengthsAndNullAreRefused()
    {
        // Zero, negative and oversized lengths are refused from the header alone.
        foreach (var length in new[] { 0, -1, 64 * 1024 * 1024 + 1 })
        {
            var error = await Assert.ThrowsAsync<IOException>(
                () => PipeWire.ReadAsync<RpcRequest>(Frame(length, "{}"), CancellationToken.None));
            Assert.Equal(Strings.MessageLengthInvalid, error.Message);
        }

        // A length of 4 matches the four bytes of "null", so the header passes and the refusal
        // comes from the deserialized null.
        var empty = await Assert.ThrowsAsync<IOException>(
            () => PipeWire.ReadAsync<RpcRequest>(Frame(4, "null"), CancellationToken.None));
        Assert.Equal(Strings.MessageEmpty, empty.Message);
        // The header claims 10 bytes but only 2 follow, so the read runs off the end of the
        // stream.
        await Assert.ThrowsAsync<EndOfStreamException>(
            () => PipeWire.ReadAsync<RpcRequest>(Frame(10, "{}"), CancellationToken.None));
    }
}
