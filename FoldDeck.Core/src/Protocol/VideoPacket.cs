using System.Buffers.Binary;

namespace FoldDeck.Core.Protocol;

/// <summary>
/// 12-byte header at the start of a VIDEO payload: [0] stream id, [1] flags (bit 0 keyframe,
/// bit 1 codec config / parameter sets), [2..3] zero, [4..11] presentation time in microseconds,
/// big-endian int64. The encoded Annex-B data follows.
/// </summary>
public static class VideoPacket
{
    public const int HeaderSize = 12;
    public const byte KeyframeFlag = 0x01;
    public const byte ConfigFlag = 0x02;

    public static void WriteHeader(Span<byte> span, int streamId, bool keyframe, bool config, long ptsMicros)
    {
        span[0] = (byte)streamId;
        span[1] = (byte)((keyframe ? KeyframeFlag : 0) | (config ? ConfigFlag : 0));
        span[2] = 0;
        span[3] = 0;
        BinaryPrimitives.WriteInt64BigEndian(span.Slice(4, 8), ptsMicros);
    }
}
