using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using FoldDeck.Core.Pairing;
using FoldDeck.Core.Protocol;
using FoldDeck.Core.Security;

namespace FoldDeck.Core.Tests.Support;

/// <summary>One frame as the phone read it.</summary>
public sealed record Frame(MessageType Type, byte[] Payload)
{
    public T Json<T>() => JsonSerializer.Deserialize<T>(Payload, LinkJson.Options)!;
}

/// <summary>
/// Test phone on loopback speaking the wire format: 8-byte frames ("FD", type, flags, big-endian
/// length), LinkJson payloads, and for v2 TLS with the certificate accepted but pinned
/// (<see cref="ChannelBinding"/>). Every read fails after 5 s instead of hanging.
/// </summary>
public sealed class TestPhone : IAsyncDisposable
{
    readonly TcpClient _tcp = new();
    Stream _s = null!;
    string _nonce = "";

    public string DeviceId { get; private init; } = "";
    public byte[]? ChannelBinding { get; private set; }
    /// <summary>The M2 the host must return for the last SRP answer.</summary>
    public string? ExpectedM2 { get; private set; }

    public static async Task<TestPhone> ConnectAsync(int port, bool tls, string deviceId)
    {
        var p = new TestPhone { DeviceId = deviceId };
        await p._tcp.ConnectAsync(IPAddress.Loopback, port);
        p._s = p._tcp.GetStream();
        if (tls)
        {
            var ssl = new SslStream(p._s, false, (_, _, _, _) => true);
            using var cts = new CancellationTokenSource(5000);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "folddeck" }, cts.Token);
            p.ChannelBinding = TlsIdentity.ChannelBinding(ssl.RemoteCertificate!);
            p._s = ssl;
        }
        return p;
    }

    public async Task SendRawAsync(byte[] bytes) { await _s.WriteAsync(bytes); await _s.FlushAsync(); }

    public Task SendAsync(MessageType type, byte[] payload)
    {
        var f = new byte[8 + payload.Length];
        f[0] = (byte)'F'; f[1] = (byte)'D'; f[2] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(f.AsSpan(4), payload.Length);
        payload.CopyTo(f, 8);
        return SendRawAsync(f);
    }

    public Task SendAsync<T>(MessageType type, T message) => SendAsync(type, JsonSerializer.SerializeToUtf8Bytes(message, LinkJson.Options));

    /// <summary>Exactly n bytes, or null when the host closed before the first of them.</summary>
    public async Task<byte[]?> ReadBytesAsync(int n)
    {
        var b = new byte[n];
        using var cts = new CancellationTokenSource(5000);
        for (var got = 0; got < n;)
        {
            int r;
            try { r = await _s.ReadAsync(b.AsMemory(got), cts.Token); }
            catch (IOException) { r = 0; }
            if (r == 0) return got == 0 ? null : throw new EndOfStreamException();
            got += r;
        }
        return b;
    }

    /// <summary>The next frame other than the host's keep-alive PING; null when the host closed.</summary>
    public async Task<Frame?> NextAsync()
    {
        while (true)
        {
            var head = await ReadBytesAsync(8);
            if (head is null) return null;
            Assert.Equal("FD"u8.ToArray(), head[..2]);
            var payload = await ReadBytesAsync(BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(4))) ?? [];
            if ((MessageType)head[2] != MessageType.Ping) return new Frame((MessageType)head[2], payload);
        }
    }

    public async Task<Frame> ExpectAsync(MessageType type)
    {
        var f = await NextAsync();
        Assert.True(f is not null, $"host closed while {type} was expected");
        Assert.Equal(type, f.Type);
        return f;
    }

    public async Task<T> ExpectAsync<T>(MessageType type) => (await ExpectAsync(type)).Json<T>();

    public async Task ExpectClosedAsync() => Assert.Null(await NextAsync());

    /// <summary>HELLO (v2 over TLS, else v1); returns the host's challenge.</summary>
    public async Task<AuthChallenge> HelloAsync(bool paired, params string[] caps)
    {
        _nonce = PairingCrypto.NewNonce();
        await SendAsync(MessageType.Hello, new HelloMessage(ChannelBinding is null ? 1 : 2, DeviceId, "Test phone", _nonce, paired, caps));
        return await ExpectAsync<AuthChallenge>(MessageType.AuthChallenge);
    }

    /// <summary>
    /// Answers with the code or token: the v1 proof, SRP for a v2 code challenge, the channel-bound
    /// token proof for a v2 token challenge. Returns the host's next frame.
    /// </summary>
    public async Task<Frame?> AnswerAsync(AuthChallenge ch, string secret)
    {
        AuthResponse r;
        if (ChannelBinding is null) r = new(PairingCrypto.Proof(secret, _nonce, ch.ServerNonce, DeviceId));
        else if (ch.Srp is { } srp)
        {
            var (a, m1, m2) = SrpClient.Respond(ch.HostId, srp.Salt, srp.B, secret, ChannelBinding);
            ExpectedM2 = m2;
            r = new(Srp: new SrpResponse(a, m1));
        }
        else r = new(PairingCrypto.TokenProofV2(secret, _nonce, ch.ServerNonce, DeviceId, ChannelBinding));
        await SendAsync(MessageType.AuthResponse, r);
        return await NextAsync();
    }

    /// <summary>HELLO then answer with the secret; expects AUTH_RESULT.</summary>
    public async Task<AuthResult> AuthAsync(string secret, bool paired = false, params string[] caps)
    {
        var f = await AnswerAsync(await HelloAsync(paired, caps), secret);
        Assert.Equal(MessageType.AuthResult, f?.Type);
        return f!.Json<AuthResult>();
    }

    public async ValueTask DisposeAsync()
    {
        await _s.DisposeAsync();
        _tcp.Dispose();
    }
}
