/*
 * Keeps the latest latency samples in a fixed ring buffer under a lock, and reports percentiles
 * from a sorted copy taken outside the lock, so sorting never blocks Add.
 */
namespace FoldDeck.Core.Host;

/// <summary>
/// Rolling p50/p95/max over the most recent samples.
/// </summary>
public sealed class LatencyStats
{
    private readonly double[] _samples;
    private readonly object _gate = new();
    private int _count, _next;

    public LatencyStats(string name, int capacity = 512)
    {
        _samples = new double[capacity];
        Name = name;
    }

    public string Name { get; }

    public void Add(double ms)
    {
        lock (_gate)
        {
            _samples[_next] = ms;
            // Wraps around to overwrite the oldest sample once full, while _count stops at
            // capacity.
            _next = (_next + 1) % _samples.Length;
            _count = Math.Min(_count + 1, _samples.Length);
        }
    }

    public (int n, double p50, double p95, double max) Snapshot()
    {
        double[] copy;
        lock (_gate) copy = _samples.Take(_count).ToArray();
        if (copy.Length == 0) return (0, 0, 0, 0);
        Array.Sort(copy);
        // Each index is the fraction times (n-1), rounded down: with 10 samples, p50 is copy[4]
        // and p95 is copy[8].
        return (copy.Length, copy[(int)(0.50 * (copy.Length - 1))], copy[(int)(0.95 * (copy.Length - 1))], copy[^1]);
    }

    public override string ToString()
    {
        var (n, p50, p95, max) = Snapshot();
        return $"{Name}: n={n} p50={p50:0.0} ms p95={p95:0.0} ms max={max:0.0} ms";
    }
}
