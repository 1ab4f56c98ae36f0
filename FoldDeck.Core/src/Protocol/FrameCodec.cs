using System.Buffers.Binary;

namespace FoldDeck.Core.Protocol;

/// <summary>
/// Writes link frames. Header (8 bytes): "FD" magic, type byte, flags byte, big-endian int32
/// payload length; the payload follows. <see cref="FrameDecoder"/> reads the same layout.
/// </summary>
public static class FrameCodec
{
    public const int HeaderSize = 8;

    /// <summary>Header plus payload in one owned array, ready to be queued and written.</summary>
    public static byte[] Encode(LinkFrame frame)
    {
        var bytes = new byte[HeaderSize + frame.Payload.Length];
        WriteHeader(bytes, frame.Type, frame.Flags, frame.Payload.Length);
        frame.Payload.Span.CopyTo(bytes.AsSpan(HeaderSize));
        return bytes;
    }

    public static void WriteHeader(Span<byte> span, MessageType type, byte flags, int length)
    {
        span[0] = (byte)'F';
        span[1] = (byte)'D';
        span[2] = (byte)type;
        span[3] = flags;
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(4, 4), length);
    }

    public static bool IsKnownType(byte type) => Enum.IsDefined((MessageType)type);
}
