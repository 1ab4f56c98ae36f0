/*
 * Drives VddDisplayController against FakeDisplay, with a settable clock and a mode-apply callback
 * that records each mode. The tests check re-assert throttling, mode-only drift, surplus detach,
 * count refusal and the fold retry flow. DriftAt drops the monitor at chosen times and collects
 * whether each ReassertAsync corrected it, so backoff windows can be checked by counting the
 * SETDISPLAYCOUNT commands in Sent.
 */
using System.Collections.Concurrent;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Core.Tests.VddTests;

public class VddDisplayControllerTests
{
    private static readonly VddMode Mode = new(2176, 1812, 120);
    private readonly FakeDisplay _d = new();
    private DateTime _now = DateTime.UnixEpoch;
    private readonly List<VddMode> _applied = new();

    /// <summary>
    /// The clock reads _now, so tests move time by assigning to it; the apply callback always
    /// reports success.
    /// </summary>
    private VddDisplayController Pipe() => new(_d, _d, new FakeLog(), m => { _applied.Add(m); return true; }, clock: () => _now);

    /// <summary>Drops the monitor at each offset (seconds) and reports whether each re-assert corrected it.</summary>
    private async Task<bool[]> DriftAt(VddDisplayController c, params int[] seconds)
    {
        var results = new List<bool>();
        foreach (var s in seconds)
        {
            _now = DateTime.UnixEpoch.AddSeconds(s);
            // Setting Active to zero makes the display report no monitor, which the next re-assert
            // treats as drift.
            _d.Active = 0;
            results.Add(await c.ReassertAsync(default));
        }
        return results.ToArray();
    }

    [Fact]
    public async Task FourthDriftInsideTheWindowStartsTheBackoffUntilItEnds()
    {
        var c = Pipe();
        await c.UnfoldAsync(Mode, default);
        // Corrections at 0, 20 and 40 s succeed. The fourth, at 50 s, falls inside the window, so
        // it is refused and a backoff starts.
        Assert.Equal(new[] { true, true, true, false }, await DriftAt(c, 0, 20, 40, 50));
        // The backoff still holds 299 s later and ends at 300 s. The command sent then is the
        // fifth: one from unfold and four corrections.
        Assert.Equal(new[] { false }, await DriftAt(c, 50 + 299));
        Assert.Equal(new[] { true }, await DriftAt(c, 50 + 300));
        Assert.Equal(5, _d.Sent.Count);
    }

    [Fact]
    public async Task CorrectionsOlderThanTheWindowDoNotCount()
    {
        var c = Pipe();
        await c.UnfoldAsync(Mode, default);
        // By 70 s the correction at 0 s has left the window, so only two count and the fourth
        // correction is allowed.
        Assert.Equal(new[] { true, true, true, true }, await DriftAt(c, 0, 20, 40, 70));
    }

    [Fact]
    public async Task ModeOnlyDriftReappliesTheModeWithoutAHotplug()
    {
        var c = Pipe();
        await c.UnfoldAsync(Mode, default);
        // Active stays 1 but the reported mode differs, so the controller reapplies Mode through
        // the callback and sends no pipe command.
        _d.Modes = [new VddMode(1920, 1080, 60)];
        Assert.True(await c.ReassertAsync(default));
        Assert.Equal([Mode, Mode], _applied);
        Assert.Single(_d.Sent);
    }

    [Fact]
    public async Task SurplusMonitorIsDetachedAtOnceEvenDuringBackoff()
    {
        var c = Pipe();
        await c.UnfoldAsync(Mode, default);
        // Four drops within 3 s start the backoff.
        Assert.False((await DriftAt(c, 0, 1, 2, 3))[3]);
        // Two monitors are present where one is wanted, and the surplus one is removed with a pipe
        // command despite the backoff.
        _d.Active = 2;
        Assert.True(await c.ReassertAsync(default));
        Assert.Equal("SETDISPLAYCOUNT 1", _d.Sent[^1]);
        Assert.Equal(1, _d.Active);
    }

    [Fact]
    public async Task CountAboveTheProvisionedOneIsRefused()
    {
        // FakeDisplay reports one present target, so a request for 2 is refused before any command
        // or path switch.
        var c = new VddDisplayController(_d, _d, new FakeLog(), paths: _d);
        var t = await c.UnfoldAsync(Mode, default, count: 2);
        Assert.StartsWith("refused 2", t.Command);
        Assert.False(t.Reached);
        Assert.Empty(_d.Sent);
        Assert.Empty(_d.Switched);
    }

    [Fact]
    public async Task RestoredDetachRetriesThenStaysBlankUntilUnfold()
    {
        // Two zero-delay retries and an immediate delay function let the retry loop finish
        // quickly.
        var c = new VddDisplayController(_d, _d, new FakeLog(), paths: _d,
            restoreRetryBackoff: [TimeSpan.Zero, TimeSpan.Zero], delay: (_, _) => Task.CompletedTask);
        var notices = new ConcurrentQueue<FoldNoticeAction>();
        var blank = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        c.FoldNotice += notices.Enqueue;
        c.BlankWhileFoldedChanged += on => { if (on) blank.TrySetResult(); };
        await c.UnfoldAsync(Mode, default);
        // From here on, every detach returns the layout-would-change code and leaves the monitor
        // attached.
        _d.DetachError = VddDetachProcedure.ErrorLayoutWouldChange;

        Assert.True((await c.FoldAsync(default)).LayoutRestored);
        // The retries finish after FoldAsync returns, so the test waits for the blank event
        // instead of polling.
        await blank.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal([FoldNoticeAction.ShowStillConnected, FoldNoticeAction.ShowStaysBlank], notices);
        // The first switch, to 1, comes from unfold. It is followed by the fold's detach and two
        // retries, each asking for 0.
        Assert.Equal([1, 0, 0, 0], _d.Switched);
        Assert.True(c.BlankWhileFolded);
        // The exhausted fold holds its settle guard: the still-attached monitor is not re-detached.
        Assert.False(await c.ReassertAsync(default));
        Assert.Equal(4, _d.Switched.Count);

        await c.UnfoldAsync(Mode, default);
        Assert.False(c.BlankWhileFolded);
        Assert.Equal(FoldNoticeAction.Hide, notices.Last());
    }
}
