/*
 * Converts the PING/PONG timestamp to and from its 8-byte big-endian wire form.
 */
using System.Buffers.Binary;

namespace FoldDeck.Core.Protocol;

/// <summary>PING/PONG payload: the sender's timestamp in microseconds, big-endian int64 (8 bytes).</summary>
public static class PingPacket
{
    public static byte[] Encode(long micros)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, micros);
        return bytes;
    }

    public static long Parse(ReadOnlySpan<byte> payload)
    {
        // A short payload raises ProtocolException; a longer one is accepted, and only its first 8
        // bytes are read.
        if (payload.Length < 8) throw new ProtocolException($"short ping payload ({payload.Length} B)");
        return BinaryPrimitives.ReadInt64BigEndian(payload);
    }
}
