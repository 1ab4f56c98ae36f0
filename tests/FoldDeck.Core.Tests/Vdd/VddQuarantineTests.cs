/*
 * Tests the planner that moves windows and the cursor off the virtual companion display onto a
 * physical monitor, and the per-window move limiter. In the fixed layout the companion is 2176
 * wide and ends at x=0, left of a 1920x1080 primary, with a side monitor to the right of that.
 * QMonitor's last two flags mark the primary and the companion. Tests pass monitor lists and
 * timestamps in directly, so no real desktop or clock is involved.
 */
using FoldDeck.Core.Vdd;

namespace FoldDeck.Core.Tests.VddTests;

public class VddQuarantineTests
{
    // The companion sits left of the primary; a second physical monitor sits right of it.
    private static readonly QMonitor Vdd = new(new(-2176, 0, 0, 1812), new(-2176, 0, 0, 1772), false, true);
    private static readonly QMonitor Primary = new(new(0, 0, 1920, 1080), new(0, 0, 1920, 1040), true, false);
    private static readonly QMonitor Side = new(new(1920, 0, 3840, 1080), new(1920, 0, 3840, 1040), false, false);
    private static readonly QMonitor[] Monitors = [Side, Vdd, Primary];

    /// <summary>
    /// Every test window has the same maximized rectangle on the companion, from x=-2000 to -1000.
    /// </summary>
    private static QWindow W(long h, bool visible = true, bool tool = false, bool cloaked = false, bool onVdd = true) =>
        new(h, new(-2000, 100, -1000, 600), QWindowState.Maximized, visible, tool, cloaked, onVdd);

    [Fact]
    public void OnlyVisibleOrdinaryWindowsOnTheCompanionMoveKeepingTheirOffset()
    {
        var moves = VddQuarantinePlanner.PlanWindows(
            [W(1, visible: false), W(2, tool: true), W(3, cloaked: true), W(4, onVdd: false), W(5)], Monitors);
        // Window 5 keeps its offset from the companion work area: -2000 minus -2176 is 176, so
        // 1000x500 lands at 176,100 on the primary. The other windows are hidden, tool, cloaked or
        // not on the companion.
        Assert.Equal([new QMove(5, new(176, 100, 1176, 600), QWindowState.Maximized)], moves);
    }

    [Fact]
    public void NoMoveWithoutAPhysicalTarget()
    {
        Assert.Null(VddQuarantinePlanner.PlanWindow(W(1), [Vdd]));
    }

    [Fact]
    public void TargetIsThePrimaryElseTheFirstPhysical()
    {
        Assert.Same(Primary, VddQuarantinePlanner.Target(Monitors));
        // With no monitor flagged primary, the first non-companion monitor in list order is
        // chosen.
        Assert.Same(Side, VddQuarantinePlanner.Target([Vdd, Side, Primary with { IsPrimary = false }]));
    }

    [Fact]
    public void FitShrinksOnlyWhatDoesNotFitAndClampsTheOffset()
    {
        var to = new QRect(0, 0, 1920, 1040);
        // A rectangle larger than the target shrinks to the full target work area.
        Assert.Equal(new QRect(0, 0, 1920, 1040), VddQuarantinePlanner.Fit(new(-3000, -50, 0, 2000), Vdd.WorkArea, to));
        // The offset is -10 minus -2176, which is 2166, clamped to 1920-500=1420; the top of -10
        // clamps to 0, and the 500x100 size is kept.
        Assert.Equal(new QRect(1420, 0, 1920, 100), VddQuarantinePlanner.Fit(new(-10, -10, 490, 90), Vdd.WorkArea, to));
    }

    [Fact]
    public void ArrowPointsFromTheCompanionTowardTheTarget()
    {
        Assert.Equal("Right", VddQuarantinePlanner.ArrowTowardTarget(Monitors));
        // A companion to the right of the primary gives Left, and one stacked below it gives null.
        Assert.Equal("Left", VddQuarantinePlanner.ArrowTowardTarget([Primary, Vdd with { Bounds = new(1920, 0, 4096, 1812) }]));
        Assert.Null(VddQuarantinePlanner.ArrowTowardTarget([Primary, Vdd with { Bounds = new(0, 1080, 1920, 2160) }]));
    }

    [Fact]
    public void CursorOnTheCompanionIsClampedToTheNearestMonitorPrimaryWinningTies()
    {
        // A cursor that is not on the companion needs no clamp, so the result is null.
        Assert.Null(VddQuarantinePlanner.ClampCursor(10, 10, Monitors));
        // x=-100 on the companion clamps to the primary's left edge, x=0, with y unchanged.
        Assert.Equal((0, 500), VddQuarantinePlanner.ClampCursor(-100, 500, Monitors));
        // Companion between two equally distant monitors: the primary wins.
        QMonitor[] between = [Side with { Bounds = new(-4000, 0, -2175, 1812) }, Vdd, Primary];
        Assert.Equal((0, 100), VddQuarantinePlanner.ClampCursor(-1088, 100, between));
    }

    [Fact]
    public void LimiterAllowsFiveMovesPerTenSecondsPerWindow()
    {
        var limiter = new QuarantineMoveLimiter();
        var t0 = DateTime.UnixEpoch;
        // Five moves at 0 to 4 s fill window 1's quota, so the move at 9 s is refused, while
        // window 2 has its own count.
        for (var i = 0; i < 5; i++) Assert.True(limiter.TryMove(1, t0.AddSeconds(i)));
        Assert.False(limiter.TryMove(1, t0.AddSeconds(9)));
        Assert.True(limiter.TryMove(2, t0.AddSeconds(9)));
        // The refused move was not recorded: the first entry ages out at exactly ten seconds.
        Assert.True(limiter.TryMove(1, t0.AddSeconds(10)));
        // At 10.5 s the entries from 1, 2, 3, 4 and 10 s are all still within ten seconds, so the
        // quota is full again.
        Assert.False(limiter.TryMove(1, t0.AddSeconds(10.5)));
    }
}
