/*
 * Covers local pipe plumbing. Per-user pipe and mutex names are derived from product type, role
 * and protocol version. Byte payloads are framed under a length limit. Each side checks the peer's
 * hello against its own build identity and protocol version. One test runs a real named pipe pair,
 * with a client task writing frames while the server side reads them; the rest use strings and
 * memory streams.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Qualarix.Persistence;
using Qualarix.Persistence.Pipes;

namespace Qualarix.Tests.Persistence;

public sealed class LocalPipeTests
{
    private static readonly JsonTypeInfo<LocalPipeHello> HelloTypeInfo =
        (JsonTypeInfo<LocalPipeHello>)JsonSerializerOptions.Default.GetTypeInfo(typeof(LocalPipeHello));

    [Fact]
    public void PipeName_IsUserScopedAndStable()
    {
        var name = LocalPipeName.Create("AppFirewall", "Service", 1);

        // A name is dot-joined fragments ending in a version and a user scope token, so the same
        // user and inputs give the same name.
        Assert.Equal("Qualarix.AppFirewall.Service.v1." + LocalPipeName.CurrentUserScopeToken, name);
        Assert.Matches("^[0-9a-f]{16}$", LocalPipeName.CurrentUserScopeToken);
        // Recomputing the token gives the cached CurrentUserScopeToken.
        Assert.Equal(LocalPipeName.CurrentUserScopeToken, LocalPipeName.CreateUserScopeToken());
        Assert.Equal("Qualarix.AppFirewall.Service", LocalPipeName.CreatePrefix("AppFirewall", "Service"));
        Assert.Equal("Qualarix.AppFirewall.Service.v12.0123456789abcdef",
            LocalPipeName.CreateForUserScope("AppFirewall", "Service", 12, "0123456789abcdef"));
    }

    /// <summary>
    /// Each row breaks one rule: a lower-case role, a dot or hyphen inside a fragment, a blank
    /// fragment, or version 0.
    /// </summary>
    [Theory]
    [InlineData("AppFirewall", "service", 1)]
    [InlineData("App.Firewall", "Service", 1)]
    [InlineData("AppFirewall", "Ser-vice", 1)]
    [InlineData("AppFirewall", " ", 1)]
    [InlineData("AppFirewall", "Service", 0)]
    public void PipeName_RejectsFragmentsThatWouldMakeTheNameAmbiguous(string productType, string role, int version)
    {
        Assert.ThrowsAny<ArgumentException>(() => LocalPipeName.Create(productType, role, version));
    }

    [Fact]
    public void MutexName_MatchesThePipeDerivation()
    {
        // Mutex names use the same derivation and checks as pipe names.
        Assert.Equal(LocalPipeName.Create("AppFirewall", "Tray", 1), MutexName.Create("AppFirewall", "Tray", 1));
        Assert.Equal("Qualarix.AppFirewall.Window", MutexName.CreatePrefix("AppFirewall", "Window"));
        Assert.Throws<ArgumentException>(() => MutexName.Create("AppFirewall", "tray", 1));
    }

    [Fact]
    public async Task Channel_CarriesFramesOverANamedPipeAndChecksTheHello()
    {
        // A per-run scope keeps parallel runs from meeting on one pipe.
        var name = LocalPipeName.CreateForUserScope("AppFirewall", "Test", 1, Guid.NewGuid().ToString("N")[..16]);
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        // Accepting starts before the client connects, so the single-instance server is already
        // waiting when ConnectAsync arrives.
        var accept = server.WaitForConnectionAsync();
        await client.ConnectAsync(10_000);
        await accept;

        // The client writes from a separate task while the server reads below. The final empty
        // frame checks that a zero-length payload survives framing.
        var writer = Task.Run(() =>
        {
            LocalPipeChannel.WriteFrame(client, JsonSerializer.SerializeToUtf8Bytes(new LocalPipeHello("1.0.0+abc", 1), HelloTypeInfo));
            LocalPipeChannel.WriteFrame(client, JsonSerializer.SerializeToUtf8Bytes(new LocalPipeHello("1.0.0+def", 1), HelloTypeInfo));
            LocalPipeChannel.WriteFrame(client, ReadOnlySpan<byte>.Empty);
            client.Flush();
        });

        Assert.True(LocalPipeChannel.TryAcceptHello(LocalPipeChannel.ReadFrame(server), HelloTypeInfo, "1.0.0+abc", 1, out var accepted));
        // A matching hello returns true with a null reason.
        Assert.Null(accepted);
        // The protocol matches but the build identity differs, so the hello is refused with the
        // build-mismatch text.
        Assert.False(LocalPipeChannel.TryAcceptHello(LocalPipeChannel.ReadFrame(server), HelloTypeInfo, "1.0.0+abc", 1, out var refused));
        Assert.Equal(Qualarix.Persistence.Properties.Strings.PeerBuildMismatch, refused);
        Assert.Empty(LocalPipeChannel.ReadFrame(server));
        await writer;
    }

    /// <summary>
    /// Rows cover a wrong protocol version, a missing build identity, a JSON null, empty input and
    /// a wrong value type; each maps to a named resource string.
    /// </summary>
    [Theory]
    [InlineData("""{"buildIdentity":"1.0.0+abc","protocolVersion":2}""", "PeerBuildMismatch")]
    [InlineData("""{"protocolVersion":1}""", "PeerBuildMismatch")]
    [InlineData("null", "PeerHelloEmpty")]
    [InlineData("", "PeerHelloUnreadable")]
    [InlineData("""{"buildIdentity":5}""", "PeerHelloUnreadable")]
    public void TryAcceptHello_RefusesWithAReason(string payload, string reason)
    {
        Assert.False(LocalPipeChannel.TryAcceptHello(System.Text.Encoding.UTF8.GetBytes(payload), HelloTypeInfo, "1.0.0+abc", 1, out var mismatch));
        // The expected reason is looked up by resource name, so the test follows the localised
        // text; it must never be blank.
        Assert.Equal(Qualarix.Persistence.Properties.Strings.ResourceManager.GetString(reason), mismatch);
        Assert.False(string.IsNullOrWhiteSpace(mismatch));
    }

    [Fact]
    public void Frames_RejectOversizedHostileOrTruncatedInput()
    {
        var stream = new MemoryStream();
        // One byte over the limit throws before anything reaches the stream.
        Assert.Throws<InvalidDataException>(() => LocalPipeChannel.WriteFrame(stream, new byte[LocalPipeChannel.MaxFrameLength + 1]));
        Assert.Equal(0, stream.Length);

        // Exactly MaxFrameLength is allowed and reads back whole.
        LocalPipeChannel.WriteFrame(stream, new byte[LocalPipeChannel.MaxFrameLength]);
        stream.Position = 0;
        Assert.Equal(LocalPipeChannel.MaxFrameLength, LocalPipeChannel.ReadFrame(stream).Length);

        // The first two inputs carry prefixes ReadFrame rejects as invalid data. The last two end
        // before a frame is complete and raise EndOfStreamException.
        Assert.Throws<InvalidDataException>(() => LocalPipeChannel.ReadFrame(new MemoryStream([0xFF, 0xFF, 0xFF, 0xFF])));
        Assert.Throws<InvalidDataException>(() => LocalPipeChannel.ReadFrame(new MemoryStream([0x01, 0x00, 0x10, 0x00])));
        Assert.Throws<EndOfStreamException>(() => LocalPipeChannel.ReadFrame(new MemoryStream([0x03, 0x00, 0x00, 0x00, 0x41])));
        Assert.Throws<EndOfStreamException>(() => LocalPipeChannel.ReadFrame(new MemoryStream([0x03, 0x00])));
    }
}
