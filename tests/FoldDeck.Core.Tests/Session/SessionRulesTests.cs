/*
 * Checks the link server's session rules through TestHost on loopback: closed pairing, throttled
 * wrong codes with their retry delays, topology validation, messages sent before authentication,
 * empty topology, and refusals of check-only sessions. WrongCodesUntilThrottledAsync opens a fresh
 * connection per attempt, so the throttle must count by address and not by connection; because the
 * host's clock is real, it tolerates one extra locked attempt.
 */
using FoldDeck.Core.Pairing;
using FoldDeck.Core.Protocol;
using FoldDeck.Core.Server;
using FoldDeck.Core.Tests.Support;

namespace FoldDeck.Core.Tests.Session;

/// <summary>The session rules of issue 4, through the link server on loopback.</summary>
public class SessionRulesTests
{
    /// <summary>
    /// A code certain to differ from the shown one.
    /// </summary>
    static string WrongCode(TestHost host) => host.Code == "111111" ? "222222" : "111111";

    [Fact]
    public async Task V1CodePairingRefusedWhilePairingClosed()
    {
        await using var host = new TestHost();
        // With codes closed, v1 still reaches authentication, then gets an auth result naming
        // PairingClosedMessage plus an auth_failed ERROR.
        host.Host.PairingCode.AcceptingCodes = false;
        await using var phone = await host.PhoneAsync();
        var result = await phone.AuthAsync(host.Code);
        Assert.Equal((false, ClientSession.PairingClosedMessage), (result.Ok, result.Error));
        Assert.Equal("auth_failed", (await phone.ExpectAsync<ErrorMessage>(MessageType.Error)).Code);
        await phone.ExpectClosedAsync();
        Assert.Null(host.Host.Devices.Find("phone-1"));
    }

    [Fact]
    public async Task V2CodePairingRefusedAtHelloWhilePairingClosed()
    {
        await using var host = new TestHost(v2: true);
        host.Host.PairingCode.AcceptingCodes = false;
        await using var phone = await host.PhoneAsync();
        // v2 is refused at HELLO, before any code is sent.
        await phone.SendAsync(MessageType.Hello, new HelloMessage(2, "phone-1", "P", PairingCrypto.NewNonce(), false));
        Assert.Equal("pairing_closed", (await phone.ExpectAsync<ErrorMessage>(MessageType.Error)).Code);
        await phone.ExpectClosedAsync();
    }

    /// <summary>
    /// Wrong codes until the host answers with its throttle (the clock is real, so a slow machine may
    /// need one more locked failure); the free failures must pass first.
    /// </summary>
    static async Task<Frame> WrongCodesUntilThrottledAsync(TestHost host, Func<Frame, bool> throttled)
    {
        // At most FreeFailuresPerAddress + 4 attempts, each on a new connection from the same
        // loopback address.
        for (var i = 1; i <= PairingThrottle.FreeFailuresPerAddress + 4; i++)
        {
            await using var p = await host.PhoneAsync();
            var f = (await p.AnswerAsync(await p.HelloAsync(paired: false), WrongCode(host)))!;
            if (!throttled(f)) continue;
            // Attempts 1 to FreeFailuresPerAddress + 1 must get a normal refusal; the last of them
            // starts the lockout, so a throttled reply may come only afterwards.
            Assert.True(i > PairingThrottle.FreeFailuresPerAddress + 1, $"throttled at attempt {i}");
            await p.ExpectClosedAsync();
            return f;
        }
        throw new Xunit.Sdk.XunitException("never throttled");
    }

    [Fact]
    public async Task V1ThrottledAttemptGetsRetryDelay()
    {
        await using var host = new TestHost();
        var f = await WrongCodesUntilThrottledAsync(host, f => f.Json<AuthResult>().Error!.StartsWith("Too many"));
        var result = f.Json<AuthResult>();
        Assert.False(result.Ok);
        // The delay is a whole number of seconds, at least 1.
        Assert.Matches("Try again in [1-9][0-9]* seconds", result.Error);
    }

    [Fact]
    public async Task V2ThrottledAttemptGetsRetryAfter()
    {
        await using var host = new TestHost(v2: true);
        var f = await WrongCodesUntilThrottledAsync(host, f => f.Type == MessageType.Error && f.Json<ErrorMessage>().Code == "rate_limited");
        // The delay lies between 1 and 60 seconds, the range the per-address lockout allows.
        Assert.InRange(f.Json<ErrorMessage>().RetryAfterSec ?? 0, 1, 60);
    }

    [Fact]
    public async Task DuplicateMonitorIdsCloseSession()
    {
        await using var host = new TestHost();
        await using var phone = await host.PairedPhoneAsync();
        // Two monitors with the same id end the session with a protocol error and start no stream.
        await phone.SendAsync(MessageType.Topology, TestHost.Topology(TestHost.Monitor("a"), TestHost.Monitor("a")));
        Assert.Equal("protocol", (await phone.ExpectAsync<ErrorMessage>(MessageType.Error)).Code);
        await phone.ExpectClosedAsync();
        Assert.Empty(host.Factory.Streams);
    }

    [Fact]
    public async Task ControlAndInputBeforeAuthenticationCloseSession()
    {
        await using var host = new TestHost();
        // A CONTROL frame and an INPUT frame, each on a fresh unauthenticated connection.
        foreach (var (type, payload) in new[] {
            (MessageType.Control, LinkJson.ToFrame(new ControlMessage(ControlMessage.Pause), MessageType.Control).Payload.ToArray()),
            (MessageType.Input, new byte[TouchPacket.Size]) })
        {
            await using var phone = await host.PhoneAsync();
            await phone.SendAsync(type, payload);
            Assert.Equal("protocol", (await phone.ExpectAsync<ErrorMessage>(MessageType.Error)).Code);
            await phone.ExpectClosedAsync();
        }
    }

    [Fact]
    public async Task EmptyTopologyRemovesEveryStreamButKeepsSession()
    {
        await using var host = new TestHost();
        await using var phone = await host.PairedPhoneAsync();
        var ready = await LinkJobsTests.StartStreamAsync(phone);
        await phone.SendAsync(MessageType.Topology, TestHost.Topology());
        // Empty topology removes the stream and disposes it, yet the session still answers a PING
        // with the same value.
        Assert.Equal(new MonitorRemovedMessage("inner", ready.StreamId), await phone.ExpectAsync<MonitorRemovedMessage>(MessageType.MonitorRemoved));
        Assert.True(host.Factory.Streams[0].Disposed);
        await phone.SendAsync(MessageType.Ping, PingPacket.Encode(42));
        Assert.Equal(42, PingPacket.Parse((await phone.ExpectAsync(MessageType.Pong)).Payload));
    }

    [Fact]
    public async Task CheckOnlyRefusedWhileAnotherSessionStreams()
    {
        await using var host = new TestHost();
        await using var streaming = await host.PairedPhoneAsync();
        await using var checker = await host.PhoneAsync("phone-2");
        // The second phone pairs and keeps its token, but is told busy because phone-1 streams, so
        // no check display is made.
        var result = await checker.AuthAsync(host.Code, caps: ClientSession.CheckOnlyCap);
        Assert.True(result.Ok);
        Assert.NotNull(result.Token);   // the new pairing is kept
        Assert.Equal("busy", (await checker.ExpectAsync<ErrorMessage>(MessageType.Error)).Code);
        await checker.ExpectClosedAsync();
        Assert.Equal(0, host.CheckDisplay.Created);
    }

    [Fact]
    public async Task CheckOnlyRefusedWhenLimiterSaysWait()
    {
        await using var host = new TestHost();
        // Uses up phone-1's check-only allowance first, so the next check-only session gets
        // rate_limited with a wait of 1 to 30 seconds.
        Assert.True(host.Host.Server.CheckOnlyLimiter.TryAcquire("phone-1", out _));
        await using var phone = await host.PhoneAsync();
        Assert.True((await phone.AuthAsync(host.Code, caps: ClientSession.CheckOnlyCap)).Ok);
        var error = await phone.ExpectAsync<ErrorMessage>(MessageType.Error);
        Assert.Equal("rate_limited", error.Code);
        Assert.InRange(error.RetryAfterSec ?? 0, 1, 30);
        await phone.ExpectClosedAsync();
        Assert.Equal(0, host.CheckDisplay.Created);
    }
}
