using System.Globalization;

namespace FoldDeck.Core.Vdd;

/// <summary>
/// The active state of one display path, from QueryDisplayConfig + DisplayConfigGetDeviceInfo,
/// augmented with the process-local "is this the FoldDeck VDD target" flag.
///
/// Adapter ids are the 64-bit LUID values the CCD calls expect back. They are hex-printed
/// in <see cref="ToString"/>.
/// </summary>
public readonly record struct CcdPathState(
    long SourceAdapter,
    uint SourceId,
    long TargetAdapter,
    uint TargetId,
    bool IsVdd,
    int X,
    int Y,
    uint Width,
    uint Height,
    uint PixelFormat,
    uint Rotation,
    uint Scaling,
    uint RefreshNum,
    uint RefreshDen,
    uint ScanLineOrdering,
    uint OutputTechnology,
    ulong PixelRate,
    uint VSyncNum,
    uint VSyncDen,
    uint HSyncNum,
    uint HSyncDen,
    uint ActiveWidth,
    uint ActiveHeight,
    uint TotalWidth,
    uint TotalHeight,
    uint VideoStandard,
    uint TargetScanLineOrdering)
{
    /// <summary>
    /// The four ids together identify a path; the comparison matches before and after states on
    /// this tuple, so mode changes never alter it.
    /// </summary>
    public (long, uint, long, uint) Key => (SourceAdapter, SourceId, TargetAdapter, TargetId);

    public override string ToString() =>
        $"src {SourceAdapter:x}/{SourceId} -> tgt {TargetAdapter:x}/{TargetId} {Width}x{Height}@({X},{Y}) rot {Rotation} {Rate(RefreshNum, RefreshDen)} Hz";

    /// <summary>
    /// A zero denominator prints "?" rather than dividing; 60000/1000 prints "60" and 59940/1000
    /// prints "59.94".
    /// </summary>
    internal static string Rate(uint n, uint d) =>
        d != 0 ? ((double)n / d).ToString("0.###", CultureInfo.InvariantCulture) : "?";
}
