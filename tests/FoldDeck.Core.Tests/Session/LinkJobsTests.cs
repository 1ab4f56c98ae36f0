/*
 * Drives the host's link server end to end with TestPhone clients on loopback. Pairing tests cover
 * v1 code pairing with token reconnect, v2 pairing over TLS with SRP, and a v1 phone refused by a
 * v2 host; streaming tests send TOPOLOGY and follow the MONITOR_READY, VIDEO, BITRATE_SET and
 * keyframe traffic that the fake encoder factory records. StartStreamAsync is also used by
 * SessionRulesTests.
 */
using FoldDeck.Core.Check;
using FoldDeck.Core.Host;
using FoldDeck.Core.Protocol;
using FoldDeck.Core.Security;
using FoldDeck.Core.Server;
using FoldDeck.Core.Tests.Support;

namespace FoldDeck.Core.Tests.Session;

/// <summary>The link jobs of issue 2, end to end through the host's link server on loopback.</summary>
public class LinkJobsTests
{
    [Fact]
    public async Task V1PhonePairsWithShownCodeThenReconnectsWithToken()
    {
        await using var host = new TestHost();
        string token;
        // The first connection is disposed before the reconnect begins.
        await using (var phone = await host.PhoneAsync())
        {
            var paired = await phone.AuthAsync(host.Code);
            Assert.True(paired.Ok);
            token = paired.Token!;
            // The host stored the token under the phone's id "phone-1".
            Assert.Equal(token, host.Host.Devices.Find("phone-1")?.Token);
        }
        await using var again = await host.PhoneAsync();
        var ch = await again.HelloAsync(paired: true);
        Assert.True(ch.KnownDevice);
        // A known device answers the challenge with its token and is not given a new one.
        var back = (await again.AnswerAsync(ch, token))!.Json<AuthResult>();
        Assert.True(back.Ok);
        Assert.Null(back.Token);
    }

    [Fact]
    public async Task WrongCodeIsRefused()
    {
        await using var host = new TestHost();
        await using var phone = await host.PhoneAsync();
        // Picks a code certain to differ from the shown one.
        var wrong = host.Code == "111111" ? "222222" : "111111";
        var result = await phone.AuthAsync(wrong);
        Assert.False(result.Ok);
        Assert.Null(result.Token);
        // A refused code closes the connection and stores no device.
        await phone.ExpectClosedAsync();
        Assert.Null(host.Host.Devices.Find("phone-1"));
    }

    [Fact]
    public async Task V2PhonePairsOverTlsWithSrpThenReconnectsWithChannelBoundProof()
    {
        await using var host = new TestHost(v2: true);
        string token;
        await using (var phone = await host.PhoneAsync())
        {
            // Both ends must derive the same channel binding from the host's certificate.
            Assert.Equal(TlsIdentity.ChannelBinding(host.Host.Server.TlsCertificate!), phone.ChannelBinding);
            var ch = await phone.HelloAsync(paired: false);
            Assert.Equal("rfc5054-3072", ch.Srp?.Group);
            var paired = (await phone.AnswerAsync(ch, host.Code))!.Json<AuthResult>();
            Assert.True(paired.Ok);
            // The host's SRP M2 must equal what the phone computed.
            Assert.Equal(phone.ExpectedM2, paired.SrpM2);
            token = paired.Token!;
        }
        await using var again = await host.PhoneAsync();
        var known = await again.HelloAsync(paired: true);
        // A known device gets no SRP parameters.
        Assert.Null(known.Srp);
        Assert.True((await again.AnswerAsync(known, token))!.Json<AuthResult>().Ok);
    }

    [Fact]
    public async Task V1PhoneOnV2HostGetsVersionError()
    {
        await using var host = new TestHost(v2: true);
        // Plain connection with a version-1 HELLO; the host answers with the raw V1VersionError
        // bytes, not a frame, then closes.
        await using var phone = await TestPhone.ConnectAsync(host.Host.Server.Port, tls: false, "old-phone");
        await phone.SendAsync(MessageType.Hello, new HelloMessage(1, "old-phone", "Old", "n", false));
        Assert.Equal(LinkServer.V1VersionError, await phone.ReadBytesAsync(LinkServer.V1VersionError.Length));
        await phone.ExpectClosedAsync();
    }

    /// <summary>Sends a one-monitor TOPOLOGY and reads MONITOR_READY, then config and keyframe VIDEO.</summary>
    internal static async Task<MonitorReadyMessage> StartStreamAsync(TestPhone phone)
    {
        await phone.SendAsync(MessageType.Topology, TestHost.Topology(TestHost.Monitor("inner")));
        var ready = await phone.ExpectAsync<MonitorReadyMessage>(MessageType.MonitorReady);
        var config = await phone.ExpectAsync(MessageType.Video);
        // VIDEO payload byte 0 is the stream id and byte 1 the flag; the loop below skips any
        // further config packets.
        Assert.Equal((byte)ready.StreamId, config.Payload[0]);
        Assert.Equal(VideoPacket.ConfigFlag, config.Payload[1]);
        Frame key;
        do key = await phone.ExpectAsync(MessageType.Video); while (key.Payload[1] == VideoPacket.ConfigFlag);
        Assert.Equal(VideoPacket.KeyframeFlag, key.Payload[1]);
        // From byte 12 on, the payload carries the encoder's frame bytes unchanged.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x26, 1 }, key.Payload[12..]);
        return ready;
    }

    [Fact]
    public async Task TopologyStartsStreamThroughFactory()
    {
        await using var host = new TestHost();
        await using var phone = await host.PairedPhoneAsync();
        var ready = await StartStreamAsync(phone);
        Assert.Equal(("inner", "hevc", 1920, 1080), (ready.MonitorId, ready.Codec, ready.WidthPx, ready.HeightPx));
        Assert.Single(host.Factory.Streams);
    }

    [Fact]
    public async Task CongestedQualityReportStepsBitrateDown()
    {
        await using var host = new TestHost();
        await using var phone = await host.PairedPhoneAsync();
        var ready = await StartStreamAsync(phone);
        var initial = host.Factory.Streams[0].Settings.BitrateKbps;
        // A queue of 3 frames is mild congestion: one ×0.7 step.
        await phone.SendAsync(MessageType.Quality, new QualityReport(ready.StreamId, 60, 0, 3, 10, 5));
        var set = await phone.ExpectAsync<BitrateSetMessage>(MessageType.BitrateSet);
        // With initial 10000 kbps the new rate would be 7000; fps stays at 60.
        Assert.Equal((ready.StreamId, (int)Math.Round(initial * 0.7), 60), (set.StreamId, set.BitrateKbps, set.Fps));
        // The encoder sees exactly that one bitrate change.
        Assert.Equal((set.BitrateKbps, 60), Assert.Single(host.Factory.Streams[0].Bitrates));
    }

    [Fact]
    public async Task FullVideoQueueRequestsKeyframe()
    {
        await using var host = new TestHost();
        await using var phone = await host.PairedPhoneAsync();
        await StartStreamAsync(phone);
        var stream = host.Factory.Streams[0];
        var requests = stream.KeyframeRequests;
        // The phone reads no more: once the socket buffers are full, so is the six-frame video queue.
        for (var i = 0; i < 64 && stream.KeyframeRequests == requests; i++)
            stream.OnFrame!(new EncodedFrame(false, false, i, new byte[1 << 20]));
        // Up to 64 frames of 1 MiB, stopping as soon as a keyframe request is counted.
        Assert.True(stream.KeyframeRequests > requests);
    }

    [Fact]
    public async Task CheckOnlyHelloGetsTestPattern()
    {
        await using var host = new TestHost();
        await using var phone = await host.PhoneAsync();
        Assert.True((await phone.AuthAsync(host.Code, caps: ClientSession.CheckOnlyCap)).Ok);
        var pattern = await phone.ExpectAsync<TestPatternMessage>(MessageType.TestPattern);
        // The expected PNG is rendered with the same spec, including the host name, so the bytes
        // must match exactly.
        var expected = TestPatternRenderer.RenderPng(new TestPatternSpec("Check", 64, 48, 60, host.Host.Identity.HostName));
        Assert.Equal(("png", 64, 48), (pattern.Format, pattern.WidthPx, pattern.HeightPx));
        Assert.Equal(expected, Convert.FromBase64String(pattern.Data));
        // After the pattern the session closes and the check display is removed once.
        await phone.ExpectClosedAsync();
        Assert.Equal(1, host.CheckDisplay.Removed);
    }
}
