namespace FoldDeck.Core.Vdd;

/// <summary>
/// Shared core of the two disconnect-time companion actions (FoldDeck's final disconnect frees the adapter and a
/// watchdog does the same after an unclean master loss): retry with backoff until the companion disappears, abort if
/// the transport owner reappears, and log every phase. Pure: each platform supplies the attempt, sleep and log.
/// </summary>
public static class VddRetry
{
    /// <summary>Fixed shape of every "act now" attempt: 250ms, 0.5s, 1s, 2s, 4s, 8s after the first try (~16s total).</summary>
    public static readonly IReadOnlyList<TimeSpan> WatchdogBackoff = new[]
    {
        TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8),
    };

    /// <summary>Waits 500ms, 1s, 2s between attempts.</summary>
    public static readonly IReadOnlyList<TimeSpan> UninstallBackoff = new[]
    {
        TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
    };

    /// <summary>
    /// Tries once, then once more after each <paramref name="backoff"/> pause. <paramref name="attempt"/> returns true on success; exceptions are
    /// logged as failures of that attempt. <paramref name="stop"/> between phases aborts (returns false).
    /// </summary>
    public static bool Run(string what, Func<bool> attempt, IReadOnlyList<TimeSpan> backoff, Action<TimeSpan> sleep,
        Action<string> log, Func<bool>? stop = null)
    {
        for (var i = 0; ; i++)
        {
            // Stop is checked before every attempt, including the first, so a returning owner
            // prevents even one detach.
            if (stop?.Invoke() == true) return false;
            try
            {
                if (attempt()) return true;
                // The number is 1-based. With six backoff entries there are at most seven
                // attempts.
                log($"{what}: attempt {i + 1} did not succeed");
            }
            catch (Exception e)
            {
                log($"{what}: attempt {i + 1} failed: {e.GetType().Name}: {e.Message}");
            }
            // Reached after the last attempt, and no sleep follows the final failure. An empty
            // backoff means exactly one try.
            if (i >= backoff.Count) return false;
            // A throwing sleep, for example on cancellation, ends the run as a failure instead of
            // propagating.
            try { sleep(backoff[i]); } catch { return false; }
        }
    }
}

/// <summary>The "act now" watchdog's bookkeeping, without any OS I/O.</summary>
public sealed class VddWatchdogCore
{
    private readonly Func<bool> _detach;
    private readonly Func<bool> _companionRunning;
    private readonly Action<TimeSpan> _sleep;
    private readonly Action<string> _log;
    private readonly IReadOnlyList<TimeSpan> _backoff;

    public VddWatchdogCore(Func<bool> detach, Func<bool> companionRunning, Action<TimeSpan> sleep, Action<string> log,
        IReadOnlyList<TimeSpan>? backoff = null)
    {
        _detach = detach;
        _companionRunning = companionRunning;
        _sleep = sleep;
        _log = log;
        _backoff = backoff ?? VddRetry.WatchdogBackoff;
    }

    public bool Pending { get; private set; }
    public bool Done { get; private set; }
    public int Attempts { get; private set; }

    /// <summary>The companion exited without a chance to clean up: arm and try at once, even while a transport holds our socket.</summary>
    public void OnParentExited()
    {
        // Once finished, later exits and triggers do nothing.
        if (Done) return;
        Pending = true;
        TryNow("companion exited");
    }

    /// <summary>External trigger (session unlock, logon): retries now, or on later callbacks while pending (transport still attached).</summary>
    public void OnRetryTrigger(string why)
    {
        if (!Pending || Done) return;
        TryNow(why);
    }

    private void TryNow(string why)
    {
        // A failing liveness probe counts as not running, so the detach still proceeds.
        bool CompanionBack() { try { return _companionRunning(); } catch { return false; } }
        // A running companion owns the display state. The watchdog finishes for good and never
        // detaches behind its back.
        if (CompanionBack()) { _log($"watchdog: {why}: FoldDeck is running again; it owns the VDD state, not detaching"); Pending = false; Done = true; return; }
        if (VddRetry.Run($"watchdog detach ({why})", () => { Attempts++; return _detach(); },
            _backoff, _sleep, _log, stop: CompanionBack))
        {
            _log($"watchdog: VDD monitor detached ({why})");
            Pending = false; Done = true;
        }
        else if (CompanionBack())
        {
            _log("watchdog: FoldDeck is running again; stopping");
            Pending = false; Done = true;
        }
        else
        {
            // Pending stays true, so OnRetryTrigger runs a full new backoff cycle. Attempts
            // accumulates across cycles.
            _log($"watchdog: detach still failing after {Attempts} attempt(s); staying alive, retrying on the next unlock / sign-in");
        }
    }
}
