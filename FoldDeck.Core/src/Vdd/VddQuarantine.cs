namespace FoldDeck.Core.Vdd;

/// <summary>
/// Quarantine rule: a window on the companion virtual display may not remain there after the phone is gone. The move is
/// proportional (kept offset is clamped only if it would spill off-screen) and the cursor is clamped with it.
/// Only trigger: the companion's disconnect. Everything here is pure so the rule is testable without hardware.
/// </summary>
public sealed record QMove(long Handle, QRect NewNormalRect, QWindowState State)
{
    /// <summary>
    /// A default State means no recorded placement state, so only the rectangle is applied and the
    /// placement path is skipped.
    /// </summary>
    public bool UsePlacement => State != default;
}

public static class VddQuarantinePlanner
{
    /// <summary>Moves for every window currently standing on the companion display. Applied together at disconnect.</summary>
    public static IReadOnlyList<QMove> PlanWindows(IEnumerable<QWindow> windows, IReadOnlyList<QMonitor> monitors)
    {
        var moves = new List<QMove>();
        foreach (var w in windows)
        {
            var move = PlanWindow(w, monitors);
            if (move is not null) moves.Add(move);
        }
        return moves;
    }

    public static QMove? PlanWindow(QWindow w, IReadOnlyList<QMonitor> monitors)
    {
        // Hidden, tool, cloaked and off-companion windows yield no move, so an empty or unrelated
        // window list gives an empty plan.
        if (!w.Visible || w.ToolWindow || w.Cloaked || !w.OnVddMonitor) return null;
        var vdd = monitors.FirstOrDefault(m => m.IsVdd);
        var target = Target(monitors);
        // Without a companion monitor or a physical target there is nowhere to move from or to, so
        // nothing is planned.
        if (vdd is null || target is null) return null;
        return new QMove(w.Handle, Fit(w.NormalRect, vdd.WorkArea, target.WorkArea), w.State);
    }

    /// <summary>Most likely physical display: the primary, else the first non-companion.</summary>
    public static QMonitor? Target(IReadOnlyList<QMonitor> monitors)
        => monitors.FirstOrDefault(m => m.IsPrimary && !m.IsVdd) ?? monitors.FirstOrDefault(m => !m.IsVdd);

    /// <summary>Direction from the companion monitor toward the target (for the tray arrow). Left of target => Right, right of it => Left, else null.</summary>
    public static string? ArrowTowardTarget(IReadOnlyList<QMonitor> monitors)
    {
        var vdd = monitors.FirstOrDefault(m => m.IsVdd);
        var target = Target(monitors);
        if (vdd is null || target is null) return null;
        // Bounds.Right is exclusive, so a companion whose right edge equals the target's left edge
        // counts as being to its left.
        if (vdd.Bounds.Right <= target.Bounds.Left) return "Right";
        if (vdd.Bounds.Left >= target.Bounds.Right) return "Left";
        return null;
    }

    /// <summary>
    /// Proportional fit: the window keeps its size if the target workarea can hold it and its offset from the source
    /// origin if that stays on-screen; otherwise the offset is clamped and the size shrunk only as far as needed.
    /// </summary>
    public static QRect Fit(QRect window, QRect from, QRect to)
    {
        // Size is at least 1 and at most the target workarea. A 3000-wide window going to a
        // 1920-wide workarea becomes 1920 wide.
        var w = Math.Min(Math.Max(window.Width, 1), to.Width);
        var h = Math.Min(Math.Max(window.Height, 1), to.Height);
        var left = to.Left + (window.Left - from.Left);
        var top = to.Top + (window.Top - from.Top);
        // Because w never exceeds to.Width, the range is never inverted. Example: a window 200
        // from the source's left edge on a target at 1000 starts at 1200, unless 1200+w passes
        // to.Right.
        left = Math.Clamp(left, to.Left, to.Right - w);
        top = Math.Clamp(top, to.Top, to.Bottom - h);
        return QRect.FromSize(left, top, w, h);
    }

    /// <summary>
    /// Cursor position after the companion display disappears: unchanged if it is outside that display, otherwise
    /// clamped to the nearest point of a non-companion monitor, the primary winning ties. Null => leave the cursor alone.
    /// </summary>
    public static (int X, int Y)? ClampCursor(int x, int y, IReadOnlyList<QMonitor> monitors)
    {
        var vdd = monitors.FirstOrDefault(m => m.IsVdd);
        if (vdd is null || !vdd.Bounds.Contains(x, y)) return null;
        (int X, int Y)? best = null;
        var bestDist = long.MaxValue;
        // The primary is ordered first, and the strict < below keeps the first of equal distances,
        // so the primary wins ties. Empty monitors are skipped.
        foreach (var m in monitors.Where(m => !m.IsVdd && !m.Bounds.IsEmpty).OrderByDescending(m => m.IsPrimary))
        {
            // Right and Bottom are exclusive, hence the -1, which keeps the cursor on a real pixel
            // of the monitor.
            var cx = Math.Clamp(x, m.Bounds.Left, m.Bounds.Right - 1);
            var cy = Math.Clamp(y, m.Bounds.Top, m.Bounds.Bottom - 1);
            // The squared distance is widened to long so large coordinate differences cannot
            // overflow int.
            var d = (long)(cx - x) * (cx - x) + (long)(cy - y) * (cy - y);
            if (d < bestDist) { bestDist = d; best = (cx, cy); }
        }
        return best;
    }
}

/// <summary>Loop guard: a window may be re-homed at most five times in ten seconds.</summary>
public sealed class QuarantineMoveLimiter
{
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);
    public const int MaxPerWindow = 5;
    private readonly Dictionary<long, Queue<DateTime>> _moves = new();

    public bool TryMove(long handle, DateTime now)
    {
        if (!_moves.TryGetValue(handle, out var q)) _moves[handle] = q = new Queue<DateTime>();
        while (q.Count > 0 && now - q.Peek() >= Window) q.Dequeue();
        // A refused move is not recorded, so a blocked window frees up once its old entries age
        // out.
        if (q.Count >= MaxPerWindow) return false;
        q.Enqueue(now);
        return true;
    }

    /// <summary>
    /// Clearing forgets all history, letting every handle move again at once.
    /// </summary>
    public void Clear() => _moves.Clear();
}
