namespace FoldDeck.Core.Vdd;

/// <summary>One uniform instruction from the tracker to its host. The host re-reads
/// <see cref="FoldDetachTracker.Visible"/> at hide time — the tracker sets it before
/// emitting, so notice and hide always describe the same state.</summary>
public readonly record struct FoldStep(FoldNoticeAction Action, TimeSpan? RetryAfter)
{
    /// <summary>Nothing for the host to do.</summary>
    public static readonly FoldStep Nothing = new(FoldNoticeAction.None, null);
}

/// <summary>
/// Notice state machine for the fold pipeline: first notice on a layout restore,
/// the stays-blank notice once the bounded retries fail, replace-not-stack inside one
/// fold, reset per fold, and a stale retry from an earlier fold can never revive this
/// fold. Pure and framework-free: the 5 s/10 s/20 s/40 s/45 s backoff surfaces as a
/// <see cref="TimeSpan"/> the host schedules and reports back through <see cref="OnAttempt"/>.
/// </summary>
public sealed class FoldDetachTracker
{
    /// <summary>Delays between restore retries, in order: 5 s, 10 s, 20 s, 40 s, then
    /// the final 45 s. Five retries total; the fifth one's result decides the notice.</summary>
    public static readonly IReadOnlyList<TimeSpan> RestoreRetryBackoff =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(40),
        TimeSpan.FromSeconds(45),
    ];

    /// <summary>Retries scheduled per fold under the shipped backoff.</summary>
    public static int MaxRestoreRetries => RestoreRetryBackoff.Count;

    /// <summary>
    /// A null backoff uses the shipped schedule; an empty list throws.
    /// </summary>
    public FoldDetachTracker(IReadOnlyList<TimeSpan>? backoff = null)
    {
        _backoff = backoff ?? RestoreRetryBackoff;
        if (_backoff.Count == 0) throw new ArgumentException("at least one retry delay", nameof(backoff));
    }

    private readonly IReadOnlyList<TimeSpan> _backoff;
    /// <summary>
    /// Set by the first LayoutRestored outcome and cleared only by BeginFold. Until it is set,
    /// Unmovable outcomes neither notify nor schedule a retry.
    /// </summary>
    private bool _restoreMode;

    /// <summary>The delay each retry uses, in order. Tests read this instead
    /// of hardcoding the shipped schedule.</summary>
    public IReadOnlyList<TimeSpan> Backoff => _backoff;

    /// <summary>Bumps on every fold and every unfold.</summary>
    public int Generation { get; private set; }

    public bool InFold { get; private set; }

    /// <summary>Whether this fold notifies, in-fold retries and the exhaustion state included.</summary>
    public bool Notify { get; private set; }

    /// <summary>Layout-restored attempts so far this fold.</summary>
    public int RestoreAttempts { get; private set; }

    /// <summary>Retries actually run this fold.</summary>
    public int RetriesRun { get; private set; }

    /// <summary>At most one retry outstanding at a time.</summary>
    public bool RetryPending { get; private set; }

    /// <summary>True once every retry has run and the layout restore still was not eliminated.</summary>
    public bool Exhausted { get; private set; }

    public FoldNotice Visible { get; private set; } = FoldNotice.None;

    public bool ShownStillConnected { get; private set; }
    public bool ShownStaysBlank { get; private set; }

    /// <summary>Blank-while-folded: a retry exhaustion is in force right now — the phone screen stays blank until
    /// the fold ends.</summary>
    public bool BlankWhileFolded => InFold && Exhausted;

    /// <summary>True while reasserts must skip their detach: a retry is armed or an
    /// exhaust state is in force.</summary>
    public bool SuppressReassertDetach => InFold && (RetryPending || Exhausted);

    /// <summary>Start a fold. Per-fold counters reset and any stale retry stops being
    /// honored by moving to a new generation.</summary>
    public FoldStep BeginFold(bool notify = true)
    {
        // Read before the reset, so a notice left over from the previous fold is hidden.
        var hadVisible = Visible != FoldNotice.None;
        Generation++;
        InFold = true;
        Notify = notify;
        RestoreAttempts = 0;
        RetriesRun = 0;
        // OnAttempt ignores a scheduledRetry result unless this is true, so a retry armed in an
        // earlier fold becomes a no-op here.
        RetryPending = false;
        Exhausted = false;
        Visible = FoldNotice.None;
        ShownStillConnected = false;
        ShownStaysBlank = false;
        _restoreMode = false;
        return hadVisible ? new FoldStep(FoldNoticeAction.Hide, null) : FoldStep.Nothing;
    }

    /// <summary>Unfold. Generation advances too, so retries left over from
    /// this fold cannot wake up under a later one.</summary>
    public FoldStep EndFold()
    {
        var hadVisible = Visible != FoldNotice.None;
        Generation++;
        // Counters, Exhausted and the Shown flags stay as they were until the next BeginFold.
        // BlankWhileFolded and SuppressReassertDetach still read false because InFold is false.
        InFold = false;
        RetryPending = false;
        Visible = FoldNotice.None;
        return hadVisible ? new FoldStep(FoldNoticeAction.Hide, null) : FoldStep.Nothing;
    }

    /// <summary>Report one restore attempt's result — the initial detach (pass
    /// <paramref name="scheduledRetry"/> false) or a scheduled retry (pass true; ignored
    /// unless one is actually pending, so a stray outcome cannot pick up a session that
    /// already ended).</summary>
    public FoldStep OnAttempt(DetachOutcome outcome, bool scheduledRetry = false)
    {
        // Outcomes that arrive outside a fold are ignored.
        if (!InFold) return FoldStep.Nothing;
        if (scheduledRetry)
        {
            if (!RetryPending) return FoldStep.Nothing;
            RetryPending = false;
            // Only a retry that was actually pending counts toward the schedule.
            RetriesRun++;
        }

        if (outcome == DetachOutcome.Clean)
        {
            // Neither _restoreMode nor the Shown flags are cleared. A later restore in the same
            // fold therefore still retries, but does not show either notice a second time.
            Exhausted = false;
            if (Visible != FoldNotice.None)
            {
                Visible = FoldNotice.None;
                return new FoldStep(FoldNoticeAction.Hide, null);
            }

            return FoldStep.Nothing;
        }

        if (outcome == DetachOutcome.LayoutRestored)
        {
            RestoreAttempts++;
            _restoreMode = true; // once a restore appears, the rest of this fold retries it the same way
        }

        // Once exhausted, nothing more happens this fold unless a Clean outcome clears Exhausted.
        // Even then the stays-blank notice stays shown at most once.
        if (!_restoreMode || Exhausted) return FoldStep.Nothing;

        // With the shipped five delays, the first restore arrives with RetriesRun = 0 and arms the
        // 5 s retry. The fifth retry's result arrives with RetriesRun = 5 and exhausts.
        if (RetriesRun >= _backoff.Count)
        {
            Exhausted = true;
            if (Notify && !ShownStaysBlank)
            {
                // This replaces a visible StillConnected notice rather than adding a second one.
                Visible = FoldNotice.StaysBlank;
                ShownStaysBlank = true;
                return new FoldStep(FoldNoticeAction.ShowStaysBlank, null);
            }

            return FoldStep.Nothing;
        }

        var action = FoldNoticeAction.None;
        // An Unmovable outcome in restore mode still arms a retry, but shows no notice.
        if (outcome == DetachOutcome.LayoutRestored && Notify && !ShownStillConnected)
        {
            Visible = FoldNotice.StillConnected;
            ShownStillConnected = true;
            action = FoldNoticeAction.ShowStillConnected;
        }

        // A retry is already armed: do not schedule another.
        if (RetryPending) return new FoldStep(action, null);

        RetryPending = true;
        // The delay is indexed by retries already run: after two retries the next wait is
        // _backoff[2], 20 s under the shipped schedule.
        return new FoldStep(action, _backoff[RetriesRun]);
    }
}
