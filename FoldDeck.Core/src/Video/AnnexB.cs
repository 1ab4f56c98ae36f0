namespace FoldDeck.Core.Video;

/// <summary>Codec selection for the MP4 side of the shared Annex-B parameter-set logic.</summary>
public enum VideoCodec
{
    Avc,
    Hevc,
}

/// <summary>One Annex-B sample split into its parameter sets and its frame data. Droppable NAL units are in neither.</summary>
public readonly record struct AccessUnitSplit(ReadOnlyMemory<byte> ParameterSets, ReadOnlyMemory<byte> Frame, bool IsKeyframe)
{
    public bool HasParameterSets => ParameterSets.Length > 0;
}

/// <summary>Annex-B NAL unit helpers and codec naming.</summary>
public static class AnnexB
{
    /// <summary>Wire name of a codec ("avc" or "hevc").</summary>
    public static string CodecName(VideoCodec codec) => codec == VideoCodec.Hevc ? "hevc" : "avc";

    /// <summary>The codec for a wire name. <c>null</c> for an unknown name.</summary>
    public static VideoCodec? Parse(string name) => name switch
    {
        "hevc" => VideoCodec.Hevc,
        "avc" => VideoCodec.Avc,
        _ => null,
    };

    /// <summary>Offset and length of every NAL unit in <paramref name="data"/>, start code included.</summary>
    public static List<(int Offset, int Length)> SplitNalUnits(ReadOnlySpan<byte> data)
    {
        var units = new List<(int Offset, int Length)>();
        // Any bytes before the first start code belong to no unit. Each unit runs to the next
        // start code or to the end, so zero bytes just before a 4-byte code stay at the tail of
        // the preceding unit. Example: 00 00 01 65 AA 00 00 00 01 41 gives (0, 5) and (5, 5).
        var start = FindStartCode(data, 0, out var codeLength);
        while (start >= 0)
        {
            var next = FindStartCode(data, start + codeLength, out var nextLength);
            var end = next >= 0 ? next : data.Length;
            units.Add((start, end - start));
            start = next;
            codeLength = nextLength;
        }

        return units;
    }

    /// <summary>The NAL unit type, or -1 for a unit with no header byte.</summary>
    public static int NalType(ReadOnlySpan<byte> nalWithStartCode, VideoCodec codec)
    {
        // Example: HEVC header byte 0x40 gives (0x40 >> 1) & 0x3F = 32, a VPS. AVC 0x67 gives 0x67
        // & 0x1F = 7, an SPS.
        var payload = SkipStartCode(nalWithStartCode);
        if (payload.Length == 0) return -1;
        return codec == VideoCodec.Hevc ? (payload[0] >> 1) & 0x3F : payload[0] & 0x1F;
    }

    /// <summary>VPS/SPS/PPS for HEVC, SPS/PPS for AVC.</summary>
    public static bool IsParameterSet(int nalType, VideoCodec codec) => codec == VideoCodec.Hevc
        ? nalType is >= 32 and <= 34
        : nalType is 7 or 8;

    /// <summary>IRAP pictures for HEVC, IDR slices for AVC.</summary>
    public static bool IsKeyframeNal(int nalType, VideoCodec codec) => codec == VideoCodec.Hevc
        ? nalType is >= 16 and <= 21
        : nalType == 5;

    /// <summary>Access unit delimiters and SEI.</summary>
    public static bool IsDroppable(int nalType, VideoCodec codec) => codec == VideoCodec.Hevc
        ? nalType is 35 or 39 or 40
        : nalType is 6 or 9;

    /// <summary>Split a sample into parameter sets and frame data. A sample with no start code is all frame.</summary>
    public static AccessUnitSplit Split(ReadOnlyMemory<byte> sample, VideoCodec codec)
    {
        var data = sample.Span;
        var units = SplitNalUnits(data);
        // No start code at all: the whole sample is returned as frame data, never as a keyframe.
        if (units.Count == 0) return new AccessUnitSplit(ReadOnlyMemory<byte>.Empty, sample, false);

        // The first pass only sizes the two arrays exactly and the second pass copies into them.
        // Both passes must classify units the same way, or CopyTo runs past an array's end.
        int parameterSetBytes = 0, frameBytes = 0;
        var keyframe = false;
        foreach (var (offset, length) in units)
        {
            // A bare start code has type -1. That is neither a parameter set nor droppable, so it
            // is kept as frame bytes.
            var type = NalType(data.Slice(offset, length), codec);
            if (IsParameterSet(type, codec))
            {
                parameterSetBytes += length;
            }
            else if (!IsDroppable(type, codec))
            {
                frameBytes += length;
                // One keyframe unit anywhere in the frame data marks the whole sample as a
                // keyframe.
                keyframe |= IsKeyframeNal(type, codec);
            }
        }

        var parameterSets = new byte[parameterSetBytes];
        var frame = new byte[frameBytes];
        int parameterSetPos = 0, framePos = 0;
        foreach (var (offset, length) in units)
        {
            var unit = data.Slice(offset, length);
            var type = NalType(unit, codec);
            if (IsParameterSet(type, codec))
            {
                unit.CopyTo(parameterSets.AsSpan(parameterSetPos));
                parameterSetPos += length;
            }
            else if (!IsDroppable(type, codec))
            {
                unit.CopyTo(frame.AsSpan(framePos));
                framePos += length;
            }
        }

        return new AccessUnitSplit(parameterSets, frame, keyframe);
    }

    private static int FindStartCode(ReadOnlySpan<byte> data, int from, out int codeLength)
    {
        // A match needs at least 3 bytes; the 4-byte form is only tested when a fourth byte
        // exists.
        for (var i = from; i + 3 <= data.Length; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0) continue;
            if (data[i + 2] == 1)
            {
                codeLength = 3;
                return i;
            }

            // Both forms return i, so the returned offset is where the start code begins and the
            // unit includes it.
            if (data[i + 2] == 0 && i + 4 <= data.Length && data[i + 3] == 1)
            {
                codeLength = 4;
                return i;
            }
        }

        codeLength = 0;
        return -1;
    }

    private static ReadOnlySpan<byte> SkipStartCode(ReadOnlySpan<byte> nal)
    {
        if (nal.Length >= 4 && nal[0] == 0 && nal[1] == 0 && nal[2] == 0 && nal[3] == 1) return nal[4..];
        if (nal.Length >= 3 && nal[0] == 0 && nal[1] == 0 && nal[2] == 1) return nal[3..];
        // Input without a leading start code is returned unchanged.
        return nal;
    }
}
