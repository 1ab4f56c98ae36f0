/*
 * Covers VddDetachProcedure, which tries a strict CCD detach, falls back to a looser one, and
 * compares the layouts before and after to decide whether to persist the result or restore the
 * snapshot. It also covers VddLayoutGuard, which lists path differences, and VddTopologyPlanner,
 * which picks the paths to keep or add for a wanted VDD count. FakeCcd records each operation in
 * Calls, so every test asserts the exact sequence taken, and the log callback captures the
 * messages.
 */
using FoldDeck.Core.Vdd;
using static FoldDeck.Core.Tests.VddTests.Ccd;

namespace FoldDeck.Core.Tests.VddTests;

public class VddDetachTests
{
    /// <summary>
    /// Strict fails by default with a nonzero code, so most tests start on the fallback path.
    /// </summary>
    private readonly FakeCcd _ops = new() { Strict = 87 };
    private readonly List<string> _log = new();

    /// <summary>
    /// restored tells whether the procedure went to the snapshot restore; log lines are collected
    /// in _log.
    /// </summary>
    private int Run(out bool restored) => VddDetachProcedure.Run(_ops, _log.Add, out restored);

    [Fact]
    public void StrictSuccessEndsWithoutFallback()
    {
        // A successful strict detach returns at once, and the fallback is never tried.
        _ops.Strict = 0;
        Assert.Equal(0, Run(out var restored));
        Assert.False(restored);
        Assert.Equal(["strict"], _ops.Calls);
    }

    [Fact]
    public void RejectedFallbackReturnsItsErrorAndRestoresNothing()
    {
        _ops.Fallback = 5;
        Assert.Equal(5, Run(out var restored));
        Assert.False(restored);
        Assert.Equal(["strict", "fallback"], _ops.Calls);
    }

    [Fact]
    public void FallbackThatOnlyDropsTheVddIsPersisted()
    {
        // Persist returns nonzero, yet Run still returns 0, so a failed persist does not fail the
        // detach.
        _ops.Persist = 1;
        Assert.Equal(0, Run(out var restored));
        Assert.False(restored);
        Assert.Equal(["strict", "fallback", "persist"], _ops.Calls);
    }

    [Fact]
    public void FallbackThatMovesAnotherDisplayIsRestored()
    {
        // Target 1 has moved to x=1920 after the fallback. The guard therefore sees a change to a
        // non-VDD path, and the snapshot is restored instead of persisted.
        _ops.After = [P(1, x: 1920)];
        Assert.Equal(VddDetachProcedure.ErrorLayoutWouldChange, Run(out var restored));
        Assert.True(restored);
        Assert.Equal(["strict", "fallback", "restore"], _ops.Calls);
        Assert.Contains("snapshot restored", _log[^1]);
    }

    [Fact]
    public void FailedRestoreIsStillReportedRestoredAndLoggedIncomplete()
    {
        _ops.After = [P(1, x: 1920)];
        // The restore fails, yet restored is still true: the flag reports that the restore path
        // was taken, and the last log line marks it incomplete.
        _ops.Restore = 6;
        Assert.Equal(VddDetachProcedure.ErrorLayoutWouldChange, Run(out var restored));
        Assert.True(restored);
        Assert.Contains("RESTORE INCOMPLETE", _log[^1]);
    }

    [Fact]
    public void TestHookSkipsStrictAndForcesTheRestore()
    {
        _ops.Strict = 0;
        // With strict succeeding and the layout unchanged, only the hook leads to skipping strict
        // and forcing the restore.
        _ops.After = _ops.Before;
        // The hook is static, so it is reset in finally to keep it from leaking into other tests.
        VddTestHooks.ForceRestoreTopology = true;
        try
        {
            Assert.Equal(VddDetachProcedure.ErrorLayoutWouldChange, Run(out var restored));
            Assert.True(restored);
            Assert.Equal(["fallback", "restore"], _ops.Calls);
        }
        finally
        {
            VddTestHooks.ForceRestoreTopology = false;
        }
    }

    [Fact]
    public void GuardIgnoresVddPathsUnlessAsked()
    {
        // Only the VDD target differs, 9 against 8. By default VDD paths are left out; with
        // includeVdd they count as one missing and one new path.
        CcdPathState[] before = [P(1), P(9, vdd: true)], after = [P(1), P(8, vdd: true)];
        Assert.Empty(VddLayoutGuard.Differences(before, after));
        Assert.Equal(2, VddLayoutGuard.Differences(before, after, includeVdd: true).Count);
    }

    [Fact]
    public void GuardReportsMovedMissingAndNewPaths()
    {
        // Path 1 moved from x 0 to 5, path 2 is gone and path 3 is new. The differences come out
        // in that order: moved, missing, new.
        var diffs = VddLayoutGuard.Differences([P(1), P(2)], [P(1, x: 5), P(3)]);
        Assert.Collection(diffs,
            d => Assert.Contains("now", d),
            d => Assert.EndsWith("no longer active", d),
            d => Assert.EndsWith("newly active", d));
    }

    [Fact]
    public void GuardComparesRatesByCrossProduct()
    {
        // 60/1 and 60000/1000 match because 60*1000 equals 60000*1, while 59940/1000 gives 59940
        // against 60000. 0/0 cross-multiplies to 0 on both sides and is still not the same, so a
        // zero rate is handled separately.
        Assert.True(VddLayoutGuard.Same(P(1), P(1, rn: 60000, rd: 1000)));
        Assert.False(VddLayoutGuard.Same(P(1), P(1, rn: 59940, rd: 1000)));
        Assert.False(VddLayoutGuard.Same(P(1), P(1, rn: 0, rd: 0)));
    }
}

public class VddTopologyPlannerTests
{
    // Active: a physical display and VDD target 5. All: 5 again (in use), 6 unavailable,
    // 7 on a used source, 8 free, 8 again on another source (target claimed), 10 free.
    private static readonly CcdPathRef[] Active = [R(false, 1, 0), R(true, 5, 1)];
    /// <summary>
    /// AddFromAll holds indexes into this array: 3 is the free target 8 on source 2, and 5 is
    /// target 10.
    /// </summary>
    private static readonly CcdPathRef[] All =
        [R(true, 5, 1), R(true, 6, 2, available: false), R(true, 7, 1), R(true, 8, 2), R(true, 8, 3), R(true, 10, 4)];

    [Fact]
    public void MatchingCountKeepsEverythingAndChangesNothing()
    {
        // The wanted count of 1 equals the one active VDD path, so both active indexes are kept
        // and nothing is added.
        var plan = VddTopologyPlanner.Plan(Active, All, 1);
        Assert.True(plan.NoChange);
        Assert.Equal([0, 1], plan.KeepActive);
        Assert.Empty(plan.AddFromAll);
    }

    [Fact]
    public void ShrinkDropsTheHighestVddTargetsAndKeepsOthers()
    {
        // Of four active paths, three are VDD. Wanting one keeps the VDD target 5 and the physical
        // path (indexes 0 and 1) and drops targets 9 and 7.
        var plan = VddTopologyPlanner.Plan([R(true, 5, 1), R(false, 1, 0), R(true, 9, 2), R(true, 7, 3)], All, 1);
        Assert.Equal([0, 1], plan.KeepActive);
        Assert.False(plan.NoChange);
    }

    [Fact]
    public void GrowLiftsOnlyAvailableVddPathsOnFreeSourceAndTarget()
    {
        var plan = VddTopologyPlanner.Plan(Active, All, 3);
        Assert.Equal([0, 1], plan.KeepActive);
        // Going from one VDD path to three adds two: index 3 and index 5. Index 1 is unavailable,
        // index 2 uses the active source 1, and index 4 repeats target 8.
        Assert.Equal([3, 5], plan.AddFromAll);
        Assert.True(plan.Satisfiable);
    }

    [Fact]
    public void GrowWithTooFewCandidatesIsUnsatisfiable()
    {
        // Four would need three additions, but only two candidates exist, so the plan lists those
        // two and is unsatisfiable.
        var plan = VddTopologyPlanner.Plan(Active, All, 4);
        Assert.Equal([3, 5], plan.AddFromAll);
        Assert.False(plan.Satisfiable);
    }
}
