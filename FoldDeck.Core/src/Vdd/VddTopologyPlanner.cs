using System.Linq;

namespace FoldDeck.Core.Vdd;

/// <summary>
/// Pure decide-what-to-enable step of the Virtual Display Driver's CCD aggregation.
///
/// Naive SDC_USE_SUPPLIED_DISPLAY_CONFIG + DYNAMICALLY_AWARE + RELUCTANT using the persisted blob's paths often
/// left the VDD inactive on this project's RTX machine: if even one of the persisted paths fails
/// to validate, the whole call rejects with ERROR_INVALID_PARAMETER; RELUCTANT partial-apply
/// wasn't something we could rely on; the persisted blob itself is inherited garbage.
///
/// What this does and does not promise:
/// - PROMISES: the persisted non-VDD topology is left byte-untouched, and exactly the number of
///   VDD paths the caller requests are active afterwards, provided VDD-only recomposition is
///   actually satisfiable (<see cref="CcdPlan.Satisfiable"/>).
/// - The CALLER still builds, validates against CURRENT_TOPOLOGY and applies (retaining
///   activations first, then deactivations) on the platform side; the instruction is just a
///   plan, not side-effecting.
/// - VDD is recomposed as its own complete set (active targets + activatable lifted paths)
///   because a non-unique VDD set in a complete kernel recomposition rejects with
///   ERROR_INVALID_PARAMETER even when each path is individually valid. This is why
///   <see cref="CcdPlan.KeepActive"/> is indices into the PERSISTED all-paths blob, not a
///   projection of the provided active set (which excludes inactive non-VDD paths).
/// - Lifted real target ids' modes/descriptions persist in the blob's preserved description
///   pools (source-mode identity can be stale; target ids and targetModeInfoIdx stay real) —
///   verified against the RTX machine, see ccd_integration.rs.
/// </summary>
public static class VddTopologyPlanner
{
    /// <param name="active">Active paths from <c>QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS)</c>.</param>
    /// <param name="all">All paths from <c>QDC_ALL_PATHS</c>, same enumeration order.</param>
    /// <param name="wantActiveVdd">
    /// How many VDD paths to end up ACTIVE once complete. The caller gets VddApp's observed
    /// CCD-ownership accounting (far more paths exist — all paths for all available displays):
    ///   standard (incl. off)                        → 0 (none active at all)
    ///   window active = 3840×2160 only (default)    → 1
    ///   all active   = 1280×720, 1920×1080, 3840×2160 → 3
    ///   custom                                      → CustomResolutions + (Display4K ? 1 : 0)
    /// </param>
    public static CcdPlan Plan(IReadOnlyList<CcdPathRef> active, IReadOnlyList<CcdPathRef> all, int wantActiveVdd)
    {
        // These are indices into the active list, not into the all-paths list; only the grow
        // branch uses indices into all.
        var keepActive = Enumerable.Range(0, active.Count).Where(i => active[i].IsVdd).ToList();

        // When the count already matches, every active index is kept and nothing is lifted. Asking
        // for zero with no VDD active lands here too.
        if (keepActive.Count == wantActiveVdd)
        {
            // NoChange tells the caller it can skip applying anything.
            return new CcdPlan(Enumerable.Range(0, active.Count).ToList(), Array.Empty<int>(), NoChange: true, Satisfiable: true);
        }

        if (keepActive.Count > wantActiveVdd)
        {
            // Keep the wanted number; drop the highest target ids. VddApp's activation retention model
            // keeps VDD paths in the new CCD ownership set; lifting third paths from all-paths stays
            // available for when more than the persisted count is wanted.
            var drop = keepActive.OrderByDescending(i => active[i].TargetId).Take(keepActive.Count - wantActiveVdd).ToHashSet();
            // Non-VDD active paths always stay in KeepActive; only the chosen VDD indices are
            // dropped. For example, with VDD targets 5, 7 and 9 active and 1 wanted, the paths on
            // 9 and 7 are removed.
            return new CcdPlan(Enumerable.Range(0, active.Count).Where(i => !drop.Contains(i)).ToList(), Array.Empty<int>(),
                NoChange: false, Satisfiable: true);
        }

        // Grow: lift VDD paths from all-paths onto free targets (and free sources) until wanted is reached.
        var usedSource = active.Select(p => p.Source).ToHashSet();
        // Start from everything already active, so a lifted path never shares a source or target
        // with a kept path or with another lifted path.
        var usedTarget = active.Select(p => p.Target).ToHashSet();

        var lift = new List<int>();
        // The loop stops as soon as the wanted count is reached, so earlier entries of the
        // all-paths order win.
        for (var i = 0; i < all.Count && keepActive.Count + lift.Count < wantActiveVdd; i++)
        {
            var p = all[i];
            // A candidate must be a VDD path whose target is available, and both its source and
            // its target must still be free.
            if (p.IsVdd && p.TargetAvailable && !usedTarget.Contains(p.Target) && !usedSource.Contains(p.Source))
            {
                lift.Add(i);
                // Claim the source and target right away so later candidates in the same pass
                // cannot reuse them.
                usedSource.Add(p.Source);
                usedTarget.Add(p.Target);
            }
        }

        // If too few candidates were free, the plan still lists the lifts it found, but
        // Satisfiable is false.
        return new CcdPlan(Enumerable.Range(0, active.Count).ToList(), lift, NoChange: false,
            Satisfiable: keepActive.Count + lift.Count == wantActiveVdd);
    }
}
