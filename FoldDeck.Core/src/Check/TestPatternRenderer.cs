using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FoldDeck.Core.Host;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Core.Check;

/// <summary>Display the VDD created for a check.</summary>
public sealed record CheckDisplay(string Label, int WidthPx, int HeightPx, int RefreshHz);

/// <summary>What the test pattern needs to know about the display that was just created.</summary>
public sealed record TestPatternSpec(string MonitorLabel, int WidthPx, int HeightPx, int RefreshHz, string HostName);

/// <summary>
/// Seam over the part of a display check that touches the OS.
/// </summary>
public interface ICheckOnlyDisplay
{
    /// <summary>Creates a VDD for the check and returns a description of it.</summary>
    Task<CheckDisplay> CreateAsync(VddMode mode, CancellationToken token);

    /// <summary>Shows the pattern on that display and returns the PNG that is being shown.</summary>
    Task<byte[]> ShowPatternAsync(TestPatternSpec spec, CancellationToken token);

    /// <summary>Removes the display created for the check again.</summary>
    Task RemoveAsync();
}

/// <summary>
/// Renders the server-side test pattern: a PNG of the
/// exact display size — colour bars with a 1px white border, a dark card in
/// the middle, a filled teal marker in the top-left corner and teal corner
/// outlines elsewhere, so clipping and an off-by-N inset show which edge is short.
/// </summary>
public static class TestPatternRenderer
{
    public const uint Teal = 0x1FA394;   // teal
    public const uint Card = 0x141C2E;
    public const int MarkerPx = 24;

    /// <summary>The pattern as size-agnostic logic, so it is testable without a decoder.</summary>
    public static uint PixelAt(int x, int y, int w, int h)
    {
        // The outermost ring of pixels is always white, ahead of the markers, so a missing edge
        // row or column shows up at once.
        if (x == 0 || y == 0 || x == w - 1 || y == h - 1) return 0xFFFFFF; // 1px white border
        int m = MarkerPx;
        // Outline thickness is a quarter of the marker, never under 4: 24 gives 6.
        int t = Math.Max(4, m / 4);
        // Each corner is mirrored into local coordinates inside the border; only the top-left
        // marker is filled, so flips and rotations can be told apart.
        if (InMarker(x - 1, y - 1, true) || InMarker(w - 2 - x, y - 1, false) ||
            InMarker(x - 1, h - 2 - y, false) || InMarker(w - 2 - x, h - 2 - y, false))
            return Teal;
        int cw = w / 2, ch = h / 4;
        int cx = (w - cw) / 2, cy = (h - ch) / 2;
        // The card lies 90% over the bars, so the bars show faintly through it; the card is half
        // the width and a quarter of the height, centred.
        if (x >= cx && x < cx + cw && y >= cy && y < cy + ch) return Blend(Card, Bars[Math.Min(7, x * 8 / w)], 0.9);
        // The bar index is x*8/w, clamped to 7 so the last column cannot run past the table.
        return Bars[Math.Min(7, x * 8 / w)];

        bool InMarker(int lx, int ly, bool filled) =>
            lx < m && ly < m && (filled || lx < t || ly < t);
    }

    private static uint Blend(uint fg, uint bg, double a)
    {
        return C(16) << 16 | C(8) << 8 | C(0);

        uint C(int s) => (uint)Math.Round(((fg >> s) & 0xFF) * a + ((bg >> s) & 0xFF) * (1 - a));
    }

    /// <summary>Encodes the pattern as an 8-bit RGB PNG by hand (no codec dependency).</summary>
    public static byte[] RenderPng(TestPatternSpec spec)
    {
        int w = spec.WidthPx, h = spec.HeightPx;
        // The upper bound caps the raw image at 8192*8192*3 bytes, which keeps the buffers and the
        // chunk length within int.
        if (w < 16 || h < 16 || w > 8192 || h > 8192) throw new ArgumentOutOfRangeException(nameof(spec));

        using var raw = new MemoryStream();
        // ZLibStream writes the zlib header and Adler-32 trailer that IDAT requires; the block has
        // to end before raw is read so the trailer is flushed.
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Every PNG scanline starts with a filter-type byte ahead of its RGB triples.
            var row = new byte[1 + w * 3];
            for (int y = 0; y < h; y++)
            {
                row[0] = 0; // filter: none
                for (int x = 0; x < w; x++)
                {
                    var c = PixelAt(x, y, w, h);
                    row[1 + x * 3] = (byte)(c >> 16);
                    row[2 + x * 3] = (byte)(c >> 8);
                    row[3 + x * 3] = (byte)c;
                }
                z.Write(row);
            }
        }

        using var png = new MemoryStream();
        // Signature.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8; ihdr[9] = 2; // 8-bit, colour type RGB
        Chunk(png, "IHDR", ihdr);
        // All the compressed data goes into a single IDAT chunk, bounded in size by the limit
        // above.
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>Colour bars behind the pattern, left to right: white yellow cyan green magenta red blue black.</summary>
    public static readonly uint[] Bars = { 0xFFFFFF, 0xFFFF00, 0x00FFFF, 0x00FF00, 0xFF00FF, 0xFF0000, 0x0000FF, 0x000000 };

    private static void Chunk(Stream s, string type, byte[] data)
    {
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        s.Write(len);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        s.Write(typeBytes);
        s.Write(data);
        // The PNG CRC covers the chunk type and data but not the length field.
        uint crc = Crc32(typeBytes, data);
        // The length buffer is reused to write the big-endian CRC.
        BinaryPrimitives.WriteUInt32BigEndian(len, crc);
        s.Write(len);
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        // The standard reflected CRC-32 polynomial that PNG uses.
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc32(byte[] a, byte[] b)
    {
        uint c = 0xFFFFFFFF;
        foreach (var x in a) c = CrcTable[(c ^ x) & 0xFF] ^ (c >> 8);
        foreach (var x in b) c = CrcTable[(c ^ x) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFF;
    }
}
