using System;
using System.Collections.Generic;

namespace FoldDeck.Core.Check;

/// <summary>
/// Rate limit for display check requests: one request per 30 s overall
/// and per device, so a client cannot flash the monitor in a loop. Kept as a
/// pure, clock-driven class so the rule is testable.
/// </summary>
public sealed class CheckOnlyLimiter
{
    /// <summary>The window during which a repeated request is refused.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(30);

    private readonly Func<DateTimeOffset> _clock;
    private readonly Dictionary<string, DateTimeOffset> _byDevice = new();
    private readonly object _gate = new();
    private DateTimeOffset _lastGlobal = DateTimeOffset.MinValue;

    public CheckOnlyLimiter(Func<DateTimeOffset>? clock = null) => _clock = clock ?? (() => DateTimeOffset.UtcNow);

    /// <summary>True if the request is allowed; otherwise retryAfter says how long until the next is.</summary>
    public bool TryAcquire(string deviceId, out TimeSpan retryAfter)
    {
        lock (_gate)
        {
            var now = _clock();
            // With MinValue as the starting value the first wait is hugely negative, so the first
            // request always passes.
            var wait = _lastGlobal + Window - now;
            // The longer of the global and per-device waits wins: device A at t=0 and device B at
            // t=10 gives B a 20 s wait.
            if (_byDevice.TryGetValue(deviceId, out var last) && last + Window - now > wait)
                wait = last + Window - now;
            if (wait > TimeSpan.Zero) { retryAfter = wait; return false; }
            // Only granted requests move the clocks, so refused retries do not push the window
            // further out.
            _lastGlobal = now;
            _byDevice[deviceId] = now;
            retryAfter = TimeSpan.Zero;
            return true;
        }
    }
}
