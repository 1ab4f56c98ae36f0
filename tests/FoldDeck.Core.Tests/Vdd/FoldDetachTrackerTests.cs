/*
 * Exercises FoldDetachTracker, which decides after each detach outcome during a fold which notice
 * to show and when to retry. BeginFold and EndFold bracket a fold. OnAttempt returns a FoldStep
 * that pairs a notice action with an optional retry delay, and scheduledRetry marks attempts the
 * tracker itself scheduled. The tests pin the default retry schedule, the give-up state, and the
 * way stale or out-of-fold outcomes are ignored.
 */
using FoldDeck.Core.Vdd;
using static FoldDeck.Core.Vdd.DetachOutcome;
using static FoldDeck.Core.Vdd.FoldNoticeAction;

namespace FoldDeck.Core.Tests.VddTests;

public class FoldDetachTrackerTests
{
    /// <summary>
    /// The default constructor uses the built-in schedule that
    /// ShippedScheduleRunsFiveRetriesThenStaysBlank spells out.
    /// </summary>
    private readonly FoldDetachTracker _t = new();

    private static TimeSpan S(int s) => TimeSpan.FromSeconds(s);

    [Fact]
    public void UnmovableBeforeAnyRestoreNeitherNotifiesNorRetries()
    {
        _t.BeginFold();
        Assert.Equal(FoldStep.Nothing, _t.OnAttempt(Unmovable));
        Assert.False(_t.RetryPending);
    }

    [Fact]
    public void FirstRestoreNotifiesOnceAndArmsASingleRetry()
    {
        _t.BeginFold();
        Assert.Equal(new FoldStep(ShowStillConnected, S(5)), _t.OnAttempt(LayoutRestored));
        // A second unscheduled outcome while a retry is already armed returns Nothing.
        Assert.Equal(FoldStep.Nothing, _t.OnAttempt(LayoutRestored));
    }

    [Fact]
    public void ShippedScheduleRunsFiveRetriesThenStaysBlank()
    {
        _t.BeginFold();
        var delays = new List<TimeSpan?> { _t.OnAttempt(LayoutRestored).RetryAfter };
        // Four scheduled retries follow the first restore, and each returns the next delay. The
        // delays double from 5 s, but the fifth is 45 s rather than 80 s.
        for (var i = 0; i < 4; i++) delays.Add(_t.OnAttempt(LayoutRestored, scheduledRetry: true).RetryAfter);
        Assert.Equal([S(5), S(10), S(20), S(40), S(45)], delays);
        // The retry after the last delay, even with an Unmovable outcome, stops retrying, shows
        // the stays-blank notice and sets both flags.
        Assert.Equal(new FoldStep(ShowStaysBlank, null), _t.OnAttempt(Unmovable, scheduledRetry: true));
        Assert.True(_t.BlankWhileFolded);
        Assert.True(_t.SuppressReassertDetach);
        Assert.Equal(FoldNotice.StaysBlank, _t.Visible);
    }

    [Fact]
    public void UnmovableRetryInRestoreModeRearmsWithoutNotice()
    {
        _t.BeginFold();
        _t.OnAttempt(LayoutRestored);
        // Once a restore has been seen, an Unmovable scheduled retry still moves on to the next
        // delay, 10 s, but shows no notice.
        Assert.Equal(new FoldStep(None, S(10)), _t.OnAttempt(Unmovable, scheduledRetry: true));
    }

    [Fact]
    public void CleanOutcomeHidesTheVisibleNotice()
    {
        _t.BeginFold();
        _t.OnAttempt(LayoutRestored);
        Assert.Equal(new FoldStep(Hide, null), _t.OnAttempt(Clean, scheduledRetry: true));
        Assert.Equal(FoldNotice.None, _t.Visible);
    }

    [Fact]
    public void StaleRetryFromAnEarlierFoldIsIgnored()
    {
        _t.BeginFold();
        _t.OnAttempt(LayoutRestored);
        // Starting a new fold hides the earlier notice, and the retry armed by the previous fold
        // no longer counts.
        Assert.Equal(new FoldStep(Hide, null), _t.BeginFold());
        Assert.Equal(FoldStep.Nothing, _t.OnAttempt(LayoutRestored, scheduledRetry: true));
        // The stale retry is not counted as run.
        Assert.Equal(0, _t.RetriesRun);
    }

    [Fact]
    public void OutcomeOutsideAFoldIsIgnored()
    {
        _t.BeginFold();
        _t.EndFold();
        Assert.Equal(FoldStep.Nothing, _t.OnAttempt(LayoutRestored));
        Assert.False(_t.RetryPending);
    }

    [Fact]
    public void UnfoldEndsBlankAndHides()
    {
        // A one-entry schedule with zero delay is used up by the first scheduled retry, so the
        // blank state is reached in two attempts.
        var t = new FoldDetachTracker([TimeSpan.Zero]);
        t.BeginFold();
        t.OnAttempt(LayoutRestored);
        t.OnAttempt(LayoutRestored, scheduledRetry: true);
        Assert.True(t.BlankWhileFolded);
        Assert.Equal(new FoldStep(Hide, null), t.EndFold());
        Assert.False(t.BlankWhileFolded);
        Assert.False(t.SuppressReassertDetach);
    }

    [Fact]
    public void SilentFoldRetriesWithoutNotices()
    {
        _t.BeginFold(notify: false);
        // With notify false the retry delays are the same, but every action is None.
        Assert.Equal(new FoldStep(None, S(5)), _t.OnAttempt(LayoutRestored));
        Assert.Equal(FoldNotice.None, _t.Visible);
    }
}
