namespace FoldDeck.Core.Vdd;

/// <summary>The detach state machine: snapshot → strict detach → ALLOW_CHANGES fallback →
/// compare → persist for everyone else, or restore and leave the VDD monitor attached.</summary>
public static class VddDetachProcedure
{
    /// <summary>Returned when the kept layout would move a display.</summary>
    public const int ErrorLayoutWouldChange = 31;

    /// <summary>
    /// Detach the VDD target. Returns 0 on success, otherwise the CCD error.
    /// <paramref name="log"/> receives the diagnostic sentences.
    /// </summary>
    public static int Run(ICcdDetachOps ops, Action<string> log) => Run(ops, log, out _);

    /// <summary>As <see cref="Run(ICcdDetachOps, Action{string})"/>, reporting whether the fallback
    /// moved a display and the snapshot had to be restored.</summary>
    public static int Run(ICcdDetachOps ops, Action<string> log, out bool restored)
    {
        restored = false;
        var before = ops.SnapshotBefore();

        var inject = VddTestHooks.ForceRestoreTopology;
        // The hook substitutes an error code so the fallback path always runs without touching the
        // strict apply.
        var strict = inject ? 87 /* ERROR_INVALID_PARAMETER */ : ops.ApplyStrict();
        if (strict == 0)
        {
            // Strict success needs no layout check; the procedure ends before any fallback or
            // comparison.
            return 0;
        }

        if (inject)
        {
            log("detach: TEST HOOK force-restore: strict apply skipped; the fallback will be treated as having moved a display");
        }

        log($"detach: supplied config rejected (error {strict}); trying with ALLOW_CHANGES (not saved) and verifying the other displays");
        var fallback = ops.ApplyFallback();
        if (fallback != 0)
        {
            log($"detach: fallback rejected too (error {fallback}); nothing changed");
            // A rejected fallback leaves the snapshot in force, so nothing is restored and
            // restored stays false.
            return fallback;
        }

        var after = ops.DescribeActive();
        // VDD paths are excluded, since the VDD target is expected to vanish; only other displays
        // count.
        var diffs = VddLayoutGuard.Differences(before, after);
        if (inject && diffs.Count == 0)
        {
            // Forces at least one difference so the restore branch runs even when the fallback
            // changed nothing.
            diffs = ["(test hook) simulated move of another display"];
        }

        if (diffs.Count == 0)
        {
            var persist = ops.PersistCurrent();
            log(persist == 0
                ? "detach: fallback left every other display unchanged; layout saved"
                : $"detach: fallback left every other display unchanged; saving it failed (error {persist}), not persisted");
            // Success is returned even when persisting fails; the applied layout stays active but
            // unsaved.
            return 0;
        }

        log($"detach: fallback moved the user's displays ({string.Join("; ", diffs)}); restoring the snapshot");
        // Set before restoring so callers learn the fallback was undone even if the restore itself
        // fails.
        restored = true;
        var restore = ops.RestoreSnapshot();
        // After a failed restore the layout is not re-read; the log then carries only the error
        // code.
        var incomplete = restore != 0
            ? []
            : VddLayoutGuard.Differences(before, ops.DescribeActive(), includeVdd: true);
        if (restore != 0 || incomplete.Count > 0)
        {
            log($"detach: RESTORE INCOMPLETE (error {restore}; {string.Join("; ", incomplete)})");
        }
        else
        {
            log("detach: snapshot restored; the VDD monitor stays attached until a detach is possible without moving other displays");
        }

        // The same code is returned whether or not the restore was complete; the log tells the two
        // apart.
        return ErrorLayoutWouldChange;
    }
}
