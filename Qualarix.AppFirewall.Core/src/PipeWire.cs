/*
 * Frames each JSON message as a 4-byte little-endian length followed by UTF-8 JSON serialized with
 * DataJson.Options. Both ends must use this framing, and payloads are capped at 64 MiB.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Qualarix.AppFirewall.Core.Properties;

namespace Qualarix.AppFirewall.Core;

public static class PipeWire
{
    private const int MaxMessageBytes = 64 * 1024 * 1024;

    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, DataJson.Options);
        if (bytes.Length > MaxMessageBytes)
        {
            throw new IOException(Strings.ResponseTooLarge);
        }
        var header = new byte[4];
        // Example: a 300-byte payload gets the header bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        await stream.WriteAsync(bytes, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Zero, negative lengths (a header with its top bit set) and anything above the cap are
        // rejected before the buffer is allocated.
        if (length is < 1 or > MaxMessageBytes)
        {
            throw new IOException(Strings.MessageLengthInvalid);
        }
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        // A JSON "null" body deserializes to null and is reported as an empty message.
        return JsonSerializer.Deserialize<T>(bytes, DataJson.Options)
            ?? throw new IOException(Strings.MessageEmpty);
    }
}
