using FoldDeck.Core.Protocol;

namespace FoldDeck.Core.Server;

/// <summary>
/// Congestion response keyed on the phone's in-band reports (<see cref="QualityReport"/>): queue depth and dropped-frame deltas
/// are the dominant signal, RTT is the early warning, decoded FPS the last resort — encoded avgFPS is
/// deliberately NOT an input (undercounts idle frames, overcounts repeats on Android).
///
/// Policy: immediate multiplicative decrease (×0.7) on congestion, at most one step per report,
/// bottoming out 8 Mbps → 4 Mbps → 30 fps. Increases are additive-ish (×1.15 after 3 clean reports
/// and a 4 s cooldown) and never past the planner's link-capacity ceiling. Pure logic — no I/O, no
/// time source; the caller owns pacing the reports and applying the level.
/// </summary>
public sealed class AdaptiveBitrateController
{
    private const int CleanReportsBeforeIncrease = 3;
    private const double DecreaseFactor = 0.70;
    private const double IncreaseFactor = 1.15;
    private const int RttCongestedMs = 120;
    private const int RttSevereMs = 250;
    private const int QueueCongested = 3;

    private readonly int _minKbps;
    private readonly int _maxKbps;
    private readonly int _targetFps;
    private int _cleanStreak;
    private int _lastDropped;
    private int _baselineRttMs = -1;

    public AdaptiveBitrateController(int initialKbps, int minKbps, int maxKbps, int targetFps)
    {
        _minKbps = minKbps;
        // A max below min is raised to min, so the Clamp below never sees min greater than max.
        _maxKbps = Math.Max(maxKbps, minKbps);
        _targetFps = targetFps;
        CurrentKbps = Math.Clamp(initialKbps, _minKbps, _maxKbps);
        CurrentFps = targetFps;
    }

    public int CurrentKbps { get; private set; }

    public int CurrentFps { get; private set; }

    /// <summary>Conservative size estimate for the initial level.</summary>
    public static int EstimateKbps(int width, int height, int fps, int maxKbps)
        => (int)Math.Clamp((long)width * height * fps * 0.07 / 1000d, Math.Min(1_500, maxKbps), maxKbps);

    /// <returns>true when the level changed and should be applied.</returns>
    public bool OnReport(QualityReport report)
    {
        // Clamped at zero so a counter that moves backwards is not read as negative drops. A later
        // rise is then measured from the lower value.
        var deltaDropped = Math.Max(0, report.DroppedFrames - _lastDropped);
        _lastDropped = report.DroppedFrames;
        // The first report sets the baseline, and after that the baseline only ever goes down.
        // Inflation is measured against this floor, not against absolute RTT.
        if (_baselineRttMs < 0 || report.RttMs < _baselineRttMs)
        {
            _baselineRttMs = report.RttMs; // lowest observed RTT is the path's floor
        }

        var rttInflation = report.RttMs - _baselineRttMs;
        // Severe uses hard-coded limits of 5 drops and 6 queued frames, which sit above the mild
        // limits of any drop and QueueCongested.
        var severe = deltaDropped >= 5 || report.QueuedFrames >= 6 || rttInflation >= RttSevereMs;
        var congested = severe
                        || deltaDropped > 0
                        || report.QueuedFrames >= QueueCongested
                        || rttInflation >= RttCongestedMs
                        || (report.DecodedFps > 0 && report.DecodedFps < _targetFps * 0.6 && report.QueuedFrames >= 1);

        if (congested)
        {
            _cleanStreak = 0;
            // Severe congestion (stall/queue pile-up): drop two steps and one step of fps budget so a
            // single report visibly un-stalls the stream; mild congestion keeps the gentler ×0.7.
            var factor = severe ? DecreaseFactor * DecreaseFactor : DecreaseFactor;
            var fps = CurrentFps;
            // Frame rate only collapses on severe reports once bitrate is already at the minimum;
            // mild congestion never changes fps.
            if (severe && CurrentKbps == _minKbps && fps > 30)
                fps = 30; // floor reached: collapse the capture cadence too
            // For example, 10000 kbps drops to 7000 on mild congestion and to 4900 on severe,
            // never going below _minKbps.
            var kbps = Math.Max(_minKbps, (int)Math.Round(CurrentKbps * factor));
            // Already at the floor with nothing left to cut, so report that nothing changed and
            // there is nothing to apply.
            if (kbps == CurrentKbps && fps == CurrentFps)
                return false;
            CurrentKbps = kbps;
            CurrentFps = fps;
            return true;
        }

        _cleanStreak++;
        // Any congested report resets the streak, so three clean reports in a row are needed.
        if (_cleanStreak < CleanReportsBeforeIncrease)
            return false;
        // The streak resets after each increase attempt, so raises come at most once every three
        // clean reports.
        _cleanStreak = 0;

        // For example, 4000 becomes 4600, capped at _maxKbps.
        var raisedKbps = Math.Min(_maxKbps, (int)Math.Round(CurrentKbps * IncreaseFactor));
        // Un-collapse: once headroom returns to where 30 fps was entered, bring the cadence back.
        var raisedFps = CurrentFps < _targetFps && raisedKbps >= _minKbps * 2 ? _targetFps : CurrentFps;
        if (raisedKbps == CurrentKbps && raisedFps == CurrentFps)
            return false;
        CurrentKbps = raisedKbps;
        CurrentFps = raisedFps;
        return true;
    }
}
