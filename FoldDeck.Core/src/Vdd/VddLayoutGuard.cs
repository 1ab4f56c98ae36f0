namespace FoldDeck.Core.Vdd;

/// <summary>The non-VDD layout comparison the detach-restore-retry procedure is built on.</summary>
public static class VddLayoutGuard
{
    /// <summary>
    /// Every difference (the state <paramref name="before"/> became in <paramref name="after"/>,
    /// or went missing, or newly appeared) between two CCD snapshots' active states. With
    /// <paramref name="includeVdd"/> false, paths touching the FoldDeck IDD are ignored — that is
    /// the rule for detach verification; true compares every path.
    /// </summary>
    public static IReadOnlyList<string> Differences(
        IReadOnlyList<CcdPathState> before,
        IReadOnlyList<CcdPathState> after,
        bool includeVdd = false)
    {
        var diffs = new List<string>();
        var afterByKey = new Dictionary<(long, uint, long, uint), CcdPathState>();
        foreach (var p in after)
        {
            // TryAdd keeps the first state for a duplicate key, so a repeated path in after never
            // throws.
            afterByKey.TryAdd(p.Key, p);
        }

        var seen = new HashSet<(long, uint, long, uint)>();
        foreach (var b in before)
        {
            // Skipping VDD paths here also keeps them out of seen, so a VDD path in after is
            // skipped by the same rule below.
            if (b.IsVdd && !includeVdd)
            {
                continue;
            }

            // Every non-skipped key from before is recorded so the second pass reports only paths
            // that were absent before.
            seen.Add(b.Key);
            if (!afterByKey.TryGetValue(b.Key, out var a))
            {
                diffs.Add($"{b}: no longer active");
            }
            else if (!Same(b, a))
            {
                diffs.Add($"{b}: now {a}");
            }
        }

        foreach (var a in after)
        {
            if (a.IsVdd && !includeVdd)
            {
                continue;
            }

            // A key present before but compared above is not repeated here; only genuinely new
            // paths are listed.
            if (!seen.Contains(a.Key))
            {
                diffs.Add($"{a}: newly active");
            }
        }

        return diffs;
    }

    /// <summary>
    /// A fallback that moved (or resized, or re-timed) any other display has changed the user's
    /// layout; the snapshot gets restored instead. Identity and topology only would miss a
    /// mode-only change — so all mode fields are compared, rates by cross-product.
    /// </summary>
    public static bool Same(CcdPathState b, CcdPathState a) =>
        b.X == a.X && b.Y == a.Y &&
        b.Width == a.Width && b.Height == a.Height &&
        b.PixelFormat == a.PixelFormat && b.Rotation == a.Rotation && b.Scaling == a.Scaling &&
        SameRate(b.RefreshNum, b.RefreshDen, a.RefreshNum, a.RefreshDen) &&
        b.ScanLineOrdering == a.ScanLineOrdering && b.OutputTechnology == a.OutputTechnology &&
        b.PixelRate == a.PixelRate &&
        SameRate(b.VSyncNum, b.VSyncDen, a.VSyncNum, a.VSyncDen) &&
        SameRate(b.HSyncNum, b.HSyncDen, a.HSyncNum, a.HSyncDen) &&
        b.ActiveWidth == a.ActiveWidth && b.ActiveHeight == a.ActiveHeight &&
        b.TotalWidth == a.TotalWidth && b.TotalHeight == a.TotalHeight &&
        b.VideoStandard == a.VideoStandard && b.TargetScanLineOrdering == a.TargetScanLineOrdering;

    // Rates compare by cross-product; only zero-denominator pairs compare literally.
    private static bool SameRate(uint n1, uint d1, uint n2, uint d2) =>
        d1 != 0 && d2 != 0 ? (ulong)n1 * d2 == (ulong)n2 * d1 : n1 == n2 && d1 == d2;
}
