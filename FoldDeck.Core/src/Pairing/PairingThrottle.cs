namespace FoldDeck.Core.Pairing;

/// <summary>
/// Anti-guessing brake for the PIN: after a few wrong codes, each new attempt from that address must
/// wait exponentially longer (capped), and a process-wide budget turns a brute-force spray into silence.
///
/// The cap is short and anything already paired is untouched, so this only slows the attacker without
/// ever locking the person out permanently.
///
/// Keyed on the remote IP, not IP:port, so reconnecting on a new ephemeral port is not a reset.
/// </summary>
public sealed class PairingThrottle
{
    /// <summary>Failures from one address before any delay.</summary>
    public const int FreeFailuresPerAddress = 5;

    /// <summary>Ceiling so a deliberate lockout can only cost the attacker, not the attacked.</summary>
    public static readonly TimeSpan MaxLockout = TimeSpan.FromSeconds(60);

    /// <summary>Process-wide cap across ALL addresses, for a spray from many sources.</summary>
    public static readonly TimeSpan GlobalWindow = TimeSpan.FromMinutes(10);

    /// <summary>Code-pairing failures allowed within <see cref="GlobalWindow"/> before the global lockout.</summary>
    public const int GlobalFailureLimit = 20;

    /// <summary>
    /// Lockout applied to code pairing once more than GlobalFailureLimit failures sit inside
    /// GlobalWindow; token auth never waits on it.
    /// </summary>
    public static readonly TimeSpan GlobalLockout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Entries idle this long with no active lockout may be dropped, but only when the map has
    /// grown past 1024.
    /// </summary>
    private static readonly TimeSpan Forget = TimeSpan.FromHours(1);
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _byAddress = new();
    private readonly Queue<DateTimeOffset> _globalFailures = new();
    private DateTimeOffset _globalLockedUntil = DateTimeOffset.MinValue;

    /// <summary>
    /// The clock is injectable so tests can step time; defaults to UTC now.
    /// </summary>
    public PairingThrottle(Func<DateTimeOffset>? clock = null) { _clock = clock ?? (() => DateTimeOffset.UtcNow); }

    private sealed class Entry
    {
        public int Failures;
        public DateTimeOffset LastFailure;
        public DateTimeOffset LockedUntil = DateTimeOffset.MinValue;
    }

    /// <summary>Identity used for throttling. IPv4-mapped IPv6 and plain IPv4 collapse to one string.</summary>
    public static string KeyFor(System.Net.EndPoint? endPoint)
    {
        if (endPoint is not System.Net.IPEndPoint ip) return endPoint?.ToString() ?? "?";
        var a = ip.Address.IsIPv4MappedToIPv6 ? ip.Address.MapToIPv4() : ip.Address;
        // No port: a port changes on every connection and would make the brake meaningless.
        return a.ToString();
    }

    /// <summary>Time left before this address may try again; zero when it may.</summary>
    public TimeSpan RetryAfter(string address, bool codePairing)
    {
        lock (_gate)
        {
            var now = _clock();
            var wait = TimeSpan.Zero;
            if (_byAddress.TryGetValue(address, out var e) && e.LockedUntil > now) wait = e.LockedUntil - now;
            // The global lockout applies only to code pairing, and the longer of the two waits
            // wins.
            if (codePairing && _globalLockedUntil > now && _globalLockedUntil - now > wait) wait = _globalLockedUntil - now;
            return wait;
        }
    }

    /// <summary>
    /// Record a wrong PIN. <paramref name="codePairing"/> marks code pairing as opposed to token auth —
    /// only the former counts against the global budget.
    /// </summary>
    public void ReportFailure(string address, bool codePairing = true)
    {
        lock (_gate)
        {
            var now = _clock();
            // Prune first so the global count covers only the last GlobalWindow before this
            // failure is added.
            Prune(now);
            if (!_byAddress.TryGetValue(address, out var e)) _byAddress[address] = e = new Entry();
            e.Failures++;
            e.LastFailure = now;

            // Example: the 6th failure gives over = 1, a 2 s wait; the 7th gives 4 s; from the
            // 11th on, 64 s is capped at 60 s.
            var over = e.Failures - FreeFailuresPerAddress;
            if (over > 0)
            {
                // 2s, 4s, 8s … capped. Computed in double seconds rather than 1<<n to keep the value small.
                var seconds = Math.Min(MaxLockout.TotalSeconds, Math.Pow(2, Math.Min(over, GlobalFailureLimit)));
                e.LockedUntil = now + TimeSpan.FromSeconds(seconds);
            }

            // Failures are counted globally even when the per-address lock has not begun, so many
            // addresses each under five still add up.
            if (codePairing)
            {
                _globalFailures.Enqueue(now);
                // With a limit of 20, the 21st failure within the window starts the global
                // lockout, and each later failure extends it from now.
                if (_globalFailures.Count > GlobalFailureLimit)
                    _globalLockedUntil = now + GlobalLockout;
            }
        }
    }

    public void ReportSuccess(string address)
    {
        // Success clears only this address's record; the global failure queue is left to age out.
        lock (_gate) _byAddress.Remove(address);
    }

    /// <summary>
    /// The queue is in time order, so dequeuing from the front stops at the first entry still
    /// inside the window.
    /// </summary>
    private void Prune(DateTimeOffset now)
    {
        while (_globalFailures.Count > 0 && now - _globalFailures.Peek() > GlobalWindow) _globalFailures.Dequeue();
        // Bound the map itself: an attacker rotating addresses must not be able to grow memory without limit.
        if (_byAddress.Count > 1024)
            foreach (var stale in _byAddress.Where(kv => now - kv.Value.LastFailure > Forget && kv.Value.LockedUntil < now)
                                            .Select(kv => kv.Key).ToList())
                _byAddress.Remove(stale);
    }
}
