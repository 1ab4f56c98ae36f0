using System.Buffers.Binary;

namespace FoldDeck.Core.Protocol;

/// <summary>Touch phase carried in an INPUT frame.</summary>
public enum TouchAction : byte
{
    Down = 0,
    Move = 1,
    Up = 2,
}

/// <summary>
/// INPUT payload (10 bytes): [0] stream id, [1] <see cref="TouchAction"/>, [2..5] x and [6..9] y as
/// big-endian float32, normalised 0..1 across the streamed monitor (0,0 top left).
/// </summary>
public readonly record struct TouchPacket(int StreamId, TouchAction Action, float X, float Y)
{
    public const int Size = 10;

    public static TouchPacket Parse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < Size) throw new ProtocolException($"short INPUT payload ({payload.Length} B)");
        return new TouchPacket(payload[0], (TouchAction)payload[1],
            BinaryPrimitives.ReadSingleBigEndian(payload.Slice(2, 4)),
            BinaryPrimitives.ReadSingleBigEndian(payload.Slice(6, 4)));
    }
}
