/*
 * Tests VddRetry.Run, which repeats an attempt with a backoff pause between tries, and
 * VddWatchdogCore, which runs detach cycles after the parent exits unless the companion is
 * running. Sleep and log are injected, so tests record pauses and messages instead of waiting. The
 * watchdog tests drive it through OnParentExited and OnRetryTrigger and then read Done, Pending
 * and Attempts.
 */
using FoldDeck.Core.Vdd;

namespace FoldDeck.Core.Tests.VddTests;

public class VddRetryTests
{
    /// <summary>
    /// Two pauses allow three attempts: one before the first pause and one after each pause.
    /// </summary>
    private static readonly TimeSpan[] Backoff = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)];
    private readonly List<TimeSpan> _slept = new();
    private readonly List<string> _log = new();
    private int _attempts;

    private bool Run(Func<bool> attempt, Func<bool>? stop = null, Action<TimeSpan>? sleep = null) =>
        VddRetry.Run("detach", () => { _attempts++; return attempt(); }, Backoff, sleep ?? _slept.Add, _log.Add, stop);

    [Fact]
    public void SucceedsOnALaterAttemptAfterTheBackoffSoFar()
    {
        // The second attempt succeeds, so only the first pause was slept.
        Assert.True(Run(() => _attempts == 2));
        Assert.Equal([Backoff[0]], _slept);
    }

    [Fact]
    public void GivesUpAfterTheLastPauseCountingThrowsAsFailures()
    {
        // Exceptions count as failed attempts, and the last log line names the attempt number and
        // the exception type.
        Assert.False(Run(() => throw new IOException("busy")));
        Assert.Equal(3, _attempts);
        Assert.Equal(Backoff, _slept);
        Assert.StartsWith("detach: attempt 3 failed: IOException", _log[^1]);
    }

    [Fact]
    public void StopBeforeTheFirstAttemptPreventsIt()
    {
        // A stop that is already true means no attempt runs, and Run returns false.
        Assert.False(Run(() => true, stop: () => true));
        Assert.Equal(0, _attempts);
    }

    [Fact]
    public void ThrowingSleepEndsTheRunAsAFailure()
    {
        // A sleep that throws ends the run after the first attempt; Run returns false instead of
        // letting the exception escape.
        Assert.False(Run(() => false, sleep: _ => throw new OperationCanceledException()));
        Assert.Equal(1, _attempts);
    }
}

public class VddWatchdogCoreTests
{
    private bool _detachWorks, _running;
    private int _detaches;

    private VddWatchdogCore Core(Func<bool>? running = null) =>
        new(() => { _detaches++; return _detachWorks; }, running ?? (() => _running), _ => { }, _ => { }, [TimeSpan.Zero]);

    [Fact]
    public void RunningCompanionOwnsTheStateAndIsNeverDetachedBehind()
    {
        _running = true;
        var w = Core();
        // With the companion running, the watchdog finishes without calling detach.
        w.OnParentExited();
        Assert.True(w.Done);
        Assert.Equal(0, _detaches);
    }

    [Fact]
    public void FailedCycleStaysPendingAndATriggerRunsANewOne()
    {
        var w = Core();
        w.OnParentExited();
        Assert.True(w.Pending);
        Assert.False(w.Done);
        _detachWorks = true;
        // The trigger starts a fresh cycle; Attempts is 3 because it counts the first cycle's two
        // failures plus this success.
        w.OnRetryTrigger("unlock");
        Assert.True(w.Done);
        Assert.False(w.Pending);
        Assert.Equal(3, w.Attempts);
    }

    [Fact]
    public void CompanionReturningMidCycleStopsTheWatchdog()
    {
        // The probe reports running as soon as one detach has been tried, so the cycle ends after
        // that one attempt.
        var w = Core(() => _detaches > 0);
        w.OnParentExited();
        Assert.Equal(1, _detaches);
        Assert.True(w.Done);
    }

    [Fact]
    public void FailingLivenessProbeStillDetaches()
    {
        _detachWorks = true;
        // A throwing liveness probe does not block detach; the single attempt succeeds and the
        // watchdog is done.
        var w = Core(() => throw new InvalidOperationException());
        w.OnParentExited();
        Assert.True(w.Done);
        Assert.Equal(1, _detaches);
    }

    [Fact]
    public void TriggerWithoutAnExitDoesNothing()
    {
        var w = Core();
        // Without a prior parent exit, a trigger neither detaches nor leaves anything pending.
        w.OnRetryTrigger("logon");
        Assert.Equal(0, _detaches);
        Assert.False(w.Pending);
    }
}
