/*
 * Checks that FrameDecoder rebuilds frames from chunks split or joined at any byte, keeps partial
 * data buffered and throws ProtocolException on bad headers, and that LinkJson decodes HELLO
 * leniently for its display field but strictly for the payload as a whole. Frame encodes test
 * frames with flags 3 through FrameCodec, so decoding checks a round trip.
 */
using System.Text;
using FoldDeck.Core.Protocol;

namespace FoldDeck.Core.Tests.Protocol;

public class FrameDecoderTests
{
    private static byte[] Frame(MessageType type, string payload) =>
        FrameCodec.Encode(new LinkFrame(type, 3, Encoding.UTF8.GetBytes(payload)));

    [Fact]
    public void SplitFrameWaitsForItsLastByte()
    {
        var bytes = Frame(MessageType.Hello, "abc");
        var d = new FrameDecoder();
        // Nine bytes are the 8-byte header plus one of the three payload bytes, so nothing is
        // returned yet.
        Assert.Empty(d.Feed(bytes.AsSpan(0, 9)));
        Assert.Equal(9, d.BufferedBytes);
        var f = Assert.Single(d.Feed(bytes.AsSpan(9)));
        Assert.Equal((MessageType.Hello, (byte)3, "abc"), (f.Type, f.Flags, Encoding.UTF8.GetString(f.Payload.Span)));
        Assert.Equal(0, d.BufferedBytes);
    }

    [Fact]
    public void JoinedFramesComeOutInOrderAndTheRemainderStaysBuffered()
    {
        var next = Frame(MessageType.Pong, "z");
        var bytes = Frame(MessageType.Ping, "a").Concat(Frame(MessageType.Pong, "")).Concat(next[..4]).ToArray();
        var d = new FrameDecoder();
        Assert.Equal([MessageType.Ping, MessageType.Pong], d.Feed(bytes).Select(f => f.Type));
        Assert.Equal(4, d.BufferedBytes);
        Assert.Equal("z", Encoding.UTF8.GetString(Assert.Single(d.Feed(next.AsSpan(4))).Payload.Span));
    }

    [Fact]
    public void BadMagicThrows()
    {
        var bytes = Frame(MessageType.Hello, "x");
        // Overwrites the second header byte, part of the magic the decoder checks.
        bytes[1] = (byte)'X';
        Assert.Throws<ProtocolException>(() => new FrameDecoder().Feed(bytes));
    }

    [Fact]
    public void LengthOver16MiBThrowsFromTheHeaderAlone()
    {
        var head = new byte[8];
        // Header only, announcing one byte over 16 MiB; the decoder throws without waiting for
        // payload.
        FrameCodec.WriteHeader(head, MessageType.Video, 0, 16 * 1024 * 1024 + 1);
        Assert.Throws<ProtocolException>(() => new FrameDecoder().Feed(head));
    }

    [Fact]
    public void UnknownTypeThrowsOnceTheWholeFrameHasArrived()
    {
        var bytes = Frame(MessageType.Hello, "ab");
        bytes[2] = 0x99;
        var d = new FrameDecoder();
        Assert.Empty(d.Feed(bytes.AsSpan(0, 9)));
        Assert.Throws<ProtocolException>(() => d.Feed(bytes.AsSpan(9)));
    }
}

public class LinkJsonTests
{
    private static LinkFrame Json(string json) => new(MessageType.Hello, 0, Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// The display value is spliced in raw, so tests can pass any JSON there.
    /// </summary>
    private static HelloMessage Hello(string display) => LinkJson.Decode<HelloMessage>(Json(
        "{\"display\":" + display + ",\"version\":2,\"deviceId\":\"d\",\"deviceName\":\"n\",\"clientNonce\":\"c\",\"paired\":true}"));

    [Fact]
    public void CompleteDisplayIsReadAndUnknownFieldsIgnored()
    {
        // The extra "x" array is skipped.
        var h = Hello("{\"w\":1080,\"x\":[1],\"h\":2400,\"hz\":120}");
        Assert.Equal(new HelloDisplay(1080, 2400, 120), h.Display);
    }

    [Theory]
    [InlineData("\"1080x2400\"")]                          // not an object
    [InlineData("{\"w\":1080,\"h\":2400}")]                // a field missing
    [InlineData("{\"w\":1.5,\"h\":2400,\"hz\":60}")]       // not an int32
    [InlineData("{\"w\":{\"a\":{}},\"h\":2400,\"hz\":60}")] // nested value, skipped
    public void PartialOrMalformedDisplayIsDroppedNotAnError(string display)
    {
        // A bad display becomes null while every other field is still read.
        var h = Hello(display);
        Assert.Null(h.Display);
        Assert.Equal((2, "d", true), (h.Version, h.DeviceId, h.Paired));
    }

    /// <summary>
    /// JSON null and truncated JSON both throw ProtocolException.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("{\"version\":")]
    public void NullOrMalformedPayloadIsAProtocolException(string json) =>
        Assert.Throws<ProtocolException>(() => LinkJson.Decode<HelloMessage>(Json(json)));
}
