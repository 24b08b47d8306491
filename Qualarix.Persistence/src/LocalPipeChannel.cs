/*
 * Sends messages on a stream as a four-byte little-endian length followed by the payload, with a
 * cap of 1 MiB that is enforced on both writing and reading. Both ends must use WriteFrame and
 * ReadFrame as a pair, and ReadFrame blocks until a whole frame has arrived. TryAcceptHello
 * deserializes a LocalPipeHello and accepts it only when the build identity and protocol version
 * match exactly; otherwise it reports a reason taken from Strings.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Qualarix.Persistence.Pipes;
using Qualarix.Persistence.Properties;

namespace Qualarix.Persistence;

/// <summary>应用内专用命名管道的帧协议和握手校验.</summary>
public static class LocalPipeChannel
{
    /// <summary>单帧内容的最大字节数.</summary>
    public const int MaxFrameLength = 1024 * 1024;

    /// <summary>写出一帧: 四字节小端长度加载荷.</summary>
    public static void WriteFrame(Stream stream, ReadOnlySpan<byte> payload)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The size is checked before anything is written, so an oversized payload leaves the
        // stream untouched instead of sending a length without its data.
        if (payload.Length > MaxFrameLength)
        {
            throw new InvalidDataException(
                $"管道帧长度为 {payload.Length}, 超过 {MaxFrameLength} 字节上限.");
        }
        Span<byte> length = stackalloc byte[sizeof(int)];
        // For example, a 300-byte payload is preceded by the bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(length, payload.Length);
        stream.Write(length);
        stream.Write(payload);
    }

    /// <summary>读一帧, 对端关闭或截断时抛出异常.</summary>
    public static byte[] ReadFrame(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Span<byte> length = stackalloc byte[sizeof(int)];
        ReadExact(stream, length);
        int payloadLength = BinaryPrimitives.ReadInt32LittleEndian(length);
        // The prefix is signed, so corrupt or foreign data can yield a negative value. Rejecting
        // it, and anything above the cap, before allocating stops a bad header from causing a
        // large allocation.
        if (payloadLength < 0 || payloadLength > MaxFrameLength)
        {
            throw new InvalidDataException($"管道帧长度 {payloadLength} 非法.");
        }
        // A zero-length frame is valid: ReadExact then reads nothing and an empty array is
        // returned.
        byte[] payload = new byte[payloadLength];
        ReadExact(stream, payload);
        return payload;
    }

    /// <summary>校验握手.</summary>
    /// <returns>mismatch 返回解释性文字.</returns>
    public static bool TryAcceptHello(
        ReadOnlySpan<byte> payload, JsonTypeInfo<LocalPipeHello> typeInfo,
        string expectedBuildIdentity, int expectedProtocolVersion, out string? mismatch)
    {
        ArgumentNullException.ThrowIfNull(typeInfo);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedBuildIdentity);
        // Protocol versions start at 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(expectedProtocolVersion, 1);
        mismatch = null;
        LocalPipeHello? hello;
        try
        {
            hello = JsonSerializer.Deserialize(payload, typeInfo);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            mismatch = Properties.Strings.PeerHelloUnreadable;
            return false;
        }
        if (hello == null)
        {
            mismatch = Strings.PeerHelloEmpty;
            return false;
        }
        // The identity comparison is ordinal and case-sensitive, and a different identity and a
        // different version give the same mismatch message.
        if (!string.Equals(
                hello.BuildIdentity, expectedBuildIdentity, StringComparison.Ordinal) ||
            hello.ProtocolVersion != expectedProtocolVersion)
        {
            mismatch = Strings.PeerBuildMismatch;
            return false;
        }
        return true;
    }

    private static void ReadExact(Stream stream, Span<byte> buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            // Stream.Read can return fewer bytes than requested, so reading repeats until the span
            // is full, and a return of 0 means the peer closed in the middle of a frame.
            int read = stream.Read(buffer[offset..]);
            if (read == 0)
            {
                throw new EndOfStreamException("管道在帧尚未读完时关闭.");
            }
            offset += read;
        }
    }
}
