using System.Diagnostics;

namespace FoldDeck.Core.Vdd;

/// <summary>
///     What the OS is showing: how many VDD monitors are active and in which modes.
/// </summary>
public sealed record VddObservedState(int ActiveMonitors, IReadOnlyList<VddMode> Modes);

/// <summary>
///     One hotplug, timed end to end. `Reached` is whether the OS display count matched what was
///     asked within `VddDisplayController.ArrivalTimeout`.
/// </summary>
/// <param name="CommandMs">
///     When the command's outcome was known: the pipe ack on the pipe path, the path switch's
///     result on the path-switch path.
/// </param>
/// <param name="ArrivalMs">When the wait for the asked-for count ended.</param>
public sealed record HotplugTiming(
    string Command,
    int FromCount,
    int ToCount,
    double CommandMs,
    double ArrivalMs,
    bool Reached)
{
    /// <summary>
    ///     A detach that could not happen without moving the user's other monitors, so the
    ///     previous layout was restored and the detach retries on the fold schedule.
    ///     Reached stays false: the VDD monitor is still attached.
    /// </summary>
    public bool LayoutRestored { get; init; }

    public override string ToString() =>
        $"{Command}: {FromCount}->{ToCount} pipe {CommandMs:0} ms, "
        + $"observed {(Reached ? $"{ArrivalMs:0} ms" : "TIMEOUT")}";
}

/// <summary>
///     Actuation for the VDD, hardened: every hotplug is serialised and the observed display
///     state is re-checked after each one, slow callers cannot stack commands, and a re-assert
///     loop is refused instead of being allowed to flap.
/// </summary>
public sealed class VddDisplayController
{
    public static readonly TimeSpan CorrectionWindow = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan CorrectionBackoff = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan PipeTimeout = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan ArrivalTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan HotplugBudget = TimeSpan.FromSeconds(2);
    public const int MaxCorrections = 3;

    private readonly IVddPipe _pipe;
    private readonly IVddDisplayProbe _probe;
    private readonly IVddPathSwitch? _paths;
    private readonly FoldDeck.Core.Host.IHostLog _log;
    private readonly Func<VddMode, bool>? _applyMode;
    private readonly Func<DateTime> _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Queue<DateTime> _corrections = new();
    private readonly FoldDetachTracker _fold;
    private bool _blank;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private DateTime _backoffUntil = DateTime.MinValue;
    private CancellationTokenSource _retryCts = new();

    public event Action<FoldNoticeAction>? FoldNotice;

    /// <summary>
    ///     Fires when `BlankWhileFolded` changes.
    /// </summary>
    public event Action<bool>? BlankWhileFoldedChanged;

    /// <summary>
    ///     Whether the fold tracker keeps the VDD monitor attached but blank (quarantined)
    ///     for the rest of the fold.
    /// </summary>
    public bool BlankWhileFolded => _blank;

    /// <summary>Every hotplug this run, in order.</summary>
    public List<HotplugTiming> Timings { get; } = new();

    /// <summary>What this service last asked for; <see cref="VddObservedState"/> says what is real.</summary>
    public int DesiredCount { get; private set; }

    public VddMode? DesiredMode { get; private set; }
    public int Reasserts { get; private set; }

    public FoldDetachTracker Fold => _fold;

    /// <summary>
    ///     <paramref name="restoreRetryBackoff" />: the delays before each consecutive
    ///     restore-path detach retry; null uses the fold tracker's defaults. Tests pass zeros.
    ///     <paramref name="delay" /> is injectable for the same reason: `ScheduleRetryLocked`
    ///     otherwise calls `Task.Delay`, which an injected clock does not advance.
    /// </summary>
    public VddDisplayController(
        IVddPipe pipe,
        IVddDisplayProbe probe,
        FoldDeck.Core.Host.IHostLog log,
        Func<VddMode, bool>? applyMode = null,
        IVddPathSwitch? paths = null,
        Func<DateTime>? clock = null,
        IReadOnlyList<TimeSpan>? restoreRetryBackoff = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _clock = clock ?? (() => DateTime.UtcNow);
        _delay = delay ?? ((d, t) => Task.Delay(d, t));
        _fold = new FoldDetachTracker(restoreRetryBackoff);
        _pipe = pipe;
        _probe = probe;
        _paths = paths;
        _log = log;
        _applyMode = applyMode;
    }

    /// <summary>
    ///     Wake <paramref name="count" /> VDD monitors (one by default) in <paramref name="mode" />.
    /// </summary>
    public Task<HotplugTiming> UnfoldAsync(VddMode mode, CancellationToken token, int count = 1)
        => SetAsync(count, mode, token);

    /// <summary>Detach the VDD monitor.</summary>
    public Task<HotplugTiming> FoldAsync(CancellationToken token) => SetAsync(0, null, token);

    public async Task<HotplugTiming> SetAsync(int count, VddMode? mode, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var previousCount = DesiredCount;
            DesiredCount = count;
            DesiredMode = mode;
            // An explicit request supersedes any backoff a drift just triggered.
            _backoffUntil = DateTime.MinValue;
            _corrections.Clear();
            if (count == 0)
            {
                // Open the fold episode here, once per episode whichever path the fold
                // arrives by; notify only when a monitor was asked for before.
                if (previousCount > 0 || !_fold.InFold)
                    StartFoldLocked(notify: previousCount > 0);
            }
            else if (_fold.InFold)
            {
                // Unfold over a live episode: cancel the retries and close the episode.
                CancelRetryLocked();
                // The episode is closed before applying the new count, so a retry that wakes later
                // sees the generation changed and stands down.
                Raise(_fold.EndFold());
                UpdateBlankLocked();
            }

            var timing = await ApplyLockedAsync(token).ConfigureAwait(false);
            // Only a detach feeds the fold tracker; attach outcomes are recorded in Timings and
            // nowhere else.
            if (count == 0)
                // A detach attempt's outcome goes to the fold episode.
                HandleDetachLocked(Outcome(timing), scheduledRetry: false);
            return timing;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    ///     Re-apply the asked-for state if the OS has drifted from it. Bounded: three
    ///     corrections inside <see cref="CorrectionWindow" /> and the loop disarms for
    ///     <see cref="CorrectionBackoff" />, so a broken driver produces a warning instead of
    ///     flapping.
    /// </summary>
    public async Task<bool> ReassertAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var observed = _probe.Observe();
            var countDrift = observed.ActiveMonitors != DesiredCount;
            // Mode drift is only checked while monitors are wanted and a mode was asked for; with
            // a count of 0 any reported mode is ignored.
            var modeDrift = DesiredMode is { } want
                            && DesiredCount > 0
                            && observed.Modes.Any(m => m.Width != want.Width || m.Height != want.Height);
            if (!countDrift && !modeDrift) return false;

            // Extra monitors are detached even mid-backoff and do not spend the correction budget:
            // a VDD monitor beyond the asked-for count is never legitimate.
            if (countDrift && observed.ActiveMonitors > DesiredCount)
            {
                // While the fold tracker holds its settle guard, the restore owns the
                // topology and the VDD is not re-detached.
                if (DesiredCount == 0 && _fold.SuppressReassertDetach)
                    return false;
                // A detach observed without an explicit fold (the desired count was already
                // 0): start the episode here so the retries and the blank-while-folded
                // state cover it like any other fold attempt.
                if (DesiredCount == 0 && !_fold.InFold)
                    StartFoldLocked(notify: false);
                Reasserts++;
                _log.Warn("vdd", $"display state drifted (seen {observed.ActiveMonitors} active VDD monitor(s), want {DesiredCount}); detaching (not rate-limited)");
                var reTiming = await ApplyLockedAsync(token).ConfigureAwait(false);
                if (DesiredCount == 0)
                    HandleDetachLocked(Outcome(reTiming), scheduledRetry: false);
                return true;
            }

            // The backoff and the correction window only apply to a missing monitor or a wrong
            // mode, never to the surplus-monitor branch above.
            var now = _clock();
            if (now < _backoffUntil) return false;

            // Entries older than CorrectionWindow are dropped first, so only corrections in the
            // last 60 s count. Example: corrections at 0 s, 20 s and 40 s make a fourth drift at
            // 50 s start the 5 min backoff; if that drift came at 70 s, the 0 s entry would be
            // dropped and it would be corrected.
            while (_corrections.Count > 0 && now - _corrections.Peek() > CorrectionWindow)
                _corrections.Dequeue();
            if (_corrections.Count >= MaxCorrections)
            {
                _backoffUntil = now + CorrectionBackoff;
                // The history is emptied when the backoff starts, so three more drifts are
                // corrected after it ends before the backoff can start again.
                _corrections.Clear();
                _log.Warn("vdd",
                    $"display state keeps drifting (seen {observed.ActiveMonitors} active VDD monitor(s), want {DesiredCount}); "
                    + $"{MaxCorrections} corrections in {CorrectionWindow.TotalSeconds:0} s, not re-asserting for {CorrectionBackoff.TotalMinutes:0} min");
                return false;
            }

            _corrections.Enqueue(now);
            Reasserts++;
            _log.Warn("vdd",
                $"display state drifted (seen {observed.ActiveMonitors} monitor(s) {string.Join(",", observed.Modes)}; want {DesiredCount} {DesiredMode}); re-asserting");
            // A count drift re-runs the whole hotplug, which applies the mode on arrival; a
            // mode-only drift just re-applies the mode.
            if (countDrift) await ApplyLockedAsync(token).ConfigureAwait(false);
            else if (DesiredMode is { } fix) _applyMode?.Invoke(fix);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HotplugTiming> ApplyLockedAsync(CancellationToken token)
    {
        var from = _probe.Observe().ActiveMonitors;
        var sw = Stopwatch.StartNew();
        // With a path switch, the targets are activated directly instead of through the pipe.
        // More monitors requested than are provisioned means the 1.1 multi-monitor targets
        // are not compiled into this build: the request is refused below.
        var viaPaths = _paths != null && DesiredCount <= Math.Max(1, _paths.PresentTargets());
        var applied = false;
        var restored = false;   // a detach that would have stolen layout restored it instead
        string command;
        if (viaPaths)
        {
            command = $"CCD activate {DesiredCount}";
            applied = TryApplyPaths();
        }
        else if (_paths != null && DesiredCount == 0)
        {
            // Nothing to switch: wait for the OS to report zero.
            command = "CCD activate 0";
            applied = true;
        }
        else
        {
            command = VddProtocol.SetDisplayCount(DesiredCount);
            if (_paths != null)
            {
                var refused = new HotplugTiming(
                    $"refused {DesiredCount} (1.1 multi-monitor not in this build)",
                    from,
                    DesiredCount,
                    0,
                    0,
                    false);
                Timings.Add(refused);
                _log.Warn("vdd",
                    $"{DesiredCount} VDD monitors requested but only 1 is provisioned and the 1.1 multi-monitor path is "
                    + "not compiled into this build; nothing sent to the driver");
                return refused;
            }

            await _pipe.SendAsync(command, PipeTimeout, token).ConfigureAwait(false);
        }

        var commandMs = sw.Elapsed.TotalMilliseconds;
        var reached = false;
        // The loop also exits when a path-switch detach restored the layout: that outcome cannot
        // become reached by waiting, so the attempt ends early instead of spending the full
        // ArrivalTimeout.
        while (sw.Elapsed < ArrivalTimeout && !restored)
        {
            token.ThrowIfCancellationRequested();
            if (_probe.Observe().ActiveMonitors == DesiredCount)
            {
                reached = true;
                break;
            }

            // A path switch that failed or found too few targets is tried again on every 25 ms
            // poll until the count arrives, the timeout passes, or a detach restores the layout.
            if (_paths is not null && !applied)
            {
                applied = TryApplyPaths();
                if (restored) break;
            }

            await Task.Delay(25, token).ConfigureAwait(false);
        }

        var timing = new HotplugTiming(command, from, DesiredCount, commandMs, sw.Elapsed.TotalMilliseconds, reached)
        {
            LayoutRestored = restored && !reached,
        };
        Timings.Add(timing);
        // The mode is applied only after the monitor is seen, since a mode set before arrival has
        // no monitor to act on.
        if (reached && DesiredCount > 0 && DesiredMode is { } arrived)
            _applyMode?.Invoke(arrived);

        // An attempt that reached its count but took longer than HotplugBudget still logs as a
        // warning, as does any timeout.
        if (!reached || sw.Elapsed > HotplugBudget)
            _log.Warn("vdd", $"hotplug over budget: {timing}");
        else
            _log.Info("vdd", $"hotplug {timing}");
        return timing;

        // One SetActiveCount attempt for the asked-for count. A failure is logged; restored
        // means a detach was refused because it would have moved the user's other displays,
        // and the arrival loop stops instead of waiting out the timeout.
        bool TryApplyPaths()
        {
            // Too few targets is not counted as a failure: it returns false without logging, so
            // the next poll tries again once the target appears.
            if (_paths!.PresentTargets() < DesiredCount) return false;
            var code = _paths.SetActiveCount(DesiredCount);
            if (code != 0)
            {
                // Restored is set only for a failed detach whose snapshot was put back; a failed
                // attach is an ordinary failure and keeps waiting.
                restored = DesiredCount == 0 && _paths.LastDetachRestoredLayout;
                _log.Warn("vdd", restored
                    ? "detach would move the user's other displays; snapshot restored, retrying on the fold schedule"
                    : $"SetDisplayConfig for {DesiredCount} active VDD monitor(s) failed with error {code}");
            }

            return code == 0;
        }
    }

    /// <summary>
    /// Reached outranks LayoutRestored, so the fold tracker sees exactly one of Clean,
    /// LayoutRestored or Unmovable per attempt.
    /// </summary>
    private static DetachOutcome Outcome(HotplugTiming t) =>
        !t.Reached
            ? (t.LayoutRestored ? DetachOutcome.LayoutRestored : DetachOutcome.Unmovable)
            : DetachOutcome.Clean;

    /// <summary>A fold episode opens (tracker + blank): called as the OS is asked for 0.</summary>
    private void StartFoldLocked(bool notify)
    {
        // A fresh episode starts a fresh retry story: cancel any pending earlier attempt.
        CancelRetryLocked();
        Raise(_fold.BeginFold(notify));
        UpdateBlankLocked();
    }

    private void UpdateBlankLocked()
    {
        var next = _fold.BlankWhileFolded;
        if (next == _blank) return;
        _blank = next;
        _log.Info("vdd", next ? "blank-while-folded: on (VDD monitor quarantined)" : "blank-while-folded: off");
        try
        {
            // The handler runs while the gate is held, so a subscriber that calls SetAsync or
            // ReassertAsync from here would wait on the gate forever.
            BlankWhileFoldedChanged?.Invoke(next);
        }
        catch (Exception ex)
        {
            // Same contract as FoldNotice handlers: a failing subscriber never becomes a
            // hotplug failure.
            _log.Warn("vdd", "blank-while-folded handler failed: " + ex.Message);
        }
    }

    /// <summary>Supersede the pending retry (new attempt, new detach, or an episode end).</summary>
    private void CancelRetryLocked()
    {
        // Cancel comes before Dispose, so a pending retry delay ends with
        // OperationCanceledException, which the scheduled task ignores.
        _retryCts.Cancel();
        _retryCts.Dispose();
        _retryCts = new CancellationTokenSource();
    }

    private void Raise(FoldStep step)
    {
        if (step.Action == FoldNoticeAction.None) return;
        _log.Info("vdd", $"fold notice: {step.Action}");
        try
        {
            FoldNotice?.Invoke(step.Action);
        }
        catch (Exception ex)
        {
            // A failing subscriber never becomes a hotplug failure.
            _log.Warn("vdd", "fold notice handler failed: " + ex.Message);
        }
    }

    /// <summary>
    ///     Detach outcome observed: the fold tracker decides the notice and the next retry.
    ///     The warning fires once, when the retries of this fold run out.
    /// </summary>
    private void HandleDetachLocked(DetachOutcome outcome, bool scheduledRetry)
    {
        var wasExhausted = _fold.Exhausted;
        var step = _fold.OnAttempt(outcome, scheduledRetry);
        Raise(step);
        UpdateBlankLocked();
        // Comparing with the state from before the attempt makes the warning fire once, on the
        // attempt that uses up the retries.
        if (_fold.Exhausted && !wasExhausted)
            _log.Warn("vdd", "detach still not possible without moving the user's other displays after "
                             + $"{_fold.RetriesRun} retries; "
                             + "no more retries this fold: the VDD monitor stays attached and blank (no stream) until the next unfold");
        if (step.RetryAfter is { } delay) ScheduleRetryLocked(delay);
    }

    /// <summary>
    ///     Schedule one fold retry after <paramref name="delay" />. The task captures the episode
    ///     generation and the cancellation token of the attempt that scheduled it; a stale task
    ///     that gets past its delay finds the generation advanced and stands down under the gate.
    /// </summary>
    private void ScheduleRetryLocked(TimeSpan delay)
    {
        var generation = _fold.Generation;
        // The token is captured now; CancelRetryLocked replaces _retryCts, so later attempts
        // cannot reuse the token this retry holds.
        var token = _retryCts.Token;
        _log.Info("vdd", $"restore-path detach retry {_fold.RetriesRun + 1}/{_fold.Backoff.Count} in {delay.TotalSeconds:0.#} s");
        _ = Task.Run(async () =>
        {
            try
            {
                await _delay(delay, token).ConfigureAwait(false);
                await RetryDetachAsync(generation, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _log.Warn("vdd", "restore-path retry failed: " + ex.Message);
            }
        });
    }

    private async Task RetryDetachAsync(int generation, CancellationToken token)
    {
        // The wait on the gate uses the retry token, so a retry superseded while it queues behind
        // a hotplug ends without running.
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Superseded (new fold, unfold, DesiredCount raised) or the episode already
            // resolved some other way: stand down.
            if (generation != _fold.Generation || DesiredCount != 0 || !_fold.RetryPending)
                return;
            DetachOutcome outcome;
            try
            {
                outcome = Outcome(await ApplyLockedAsync(token).ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                // A cancellation is rethrown rather than counted as a failed attempt, so a
                // superseded retry does not advance the fold schedule.
                throw;
            }
            catch (Exception ex)
            {
                // A throwing attempt counts as failed, so the retry schedule goes on.
                _log.Warn("vdd", "restore-path retry: " + ex.Message);
                outcome = DetachOutcome.Unmovable;
            }

            HandleDetachLocked(outcome, scheduledRetry: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}
