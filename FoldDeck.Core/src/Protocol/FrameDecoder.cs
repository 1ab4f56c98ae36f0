/*
 * Buffers bytes from the link stream across calls and cuts them into complete frames. Each frame
 * header holds the magic bytes 'F' and 'D', a type byte, a flags byte and a big-endian 32-bit
 * payload length, and the payload follows it. A frame that has not fully arrived stays buffered
 * until a later Feed call completes it.
 */
using System.Buffers.Binary;

namespace FoldDeck.Core.Protocol;

/// <summary>Incremental decoder for the link stream; payloads are capped at 16 MiB.</summary>
public sealed class FrameDecoder
{
    private byte[] _buffer = new byte[64 * 1024];
    private int _length;

    public int BufferedBytes => _length;

    /// <summary>
    /// Returns an empty list when no frame is complete yet.
    /// </summary>
    public List<LinkFrame> Feed(ReadOnlySpan<byte> bytes)
    {
        EnsureCapacity(_length + bytes.Length);
        bytes.CopyTo(_buffer.AsSpan(_length));
        _length += bytes.Length;

        var frames = new List<LinkFrame>();
        var pos = 0;
        while (_length - pos >= FrameCodec.HeaderSize)
        {
            var head = _buffer.AsSpan(pos);
            if (head[0] != (byte)'F' || head[1] != (byte)'D')
                throw new ProtocolException("bad magic at stream offset");
            var type = head[2];
            var flags = head[3];
            var len = BinaryPrimitives.ReadInt32BigEndian(head.Slice(4, 4));
            // Checked before waiting for the payload, so a bad header fails right away instead of
            // buffering up to 16 MiB.
            if (len < 0 || len > 16 * 1024 * 1024)
                throw new ProtocolException($"invalid length {len}");
            // Waits for more input.
            if (_length - pos - FrameCodec.HeaderSize < len)
                break;
            if (!FrameCodec.IsKnownType(type))
                throw new ProtocolException($"unknown type 0x{type:x}");
            // Copied so a frame does not share the buffer, which is shifted below.
            var copy = new byte[len];
            head.Slice(FrameCodec.HeaderSize, len).CopyTo(copy);
            frames.Add(new LinkFrame((MessageType)type, flags, copy));
            pos += FrameCodec.HeaderSize + len;
        }
        if (pos > 0)
        {
            // Moves the unparsed tail to the front of the buffer.
            Buffer.BlockCopy(_buffer, pos, _buffer, 0, _length - pos);
            _length -= pos;
        }
        return frames;
    }

    private void EnsureCapacity(int needed)
    {
        if (needed <= _buffer.Length)
            return;
        var cap = _buffer.Length;
        // The size doubles until it fits. For example, needing 100000 bytes grows the 65536-byte
        // buffer to 131072.
        while (cap < needed)
            cap *= 2;
        Array.Resize(ref _buffer, cap);
    }
}
