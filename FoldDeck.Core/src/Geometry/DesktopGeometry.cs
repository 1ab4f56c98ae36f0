namespace FoldDeck.Core.Geometry;

/// <summary>
/// Pure coordinate math with no OS calls, so it is testable everywhere.
///
/// The invariants that make touch land where the finger is:
/// - Aspect ratio is preserved (no stretch), and the fit is centred — so the letterbox bars are exactly
///   predictable and the phone maps a point to a desktop coordinate from frame size alone.
/// - Output dimensions are even, because 4:2:0 video subsamples chroma 2x2 and an odd size shears.
/// - Touch coordinates are absolute (0..65535 over the virtual desktop), never deltas, so a dropped or
///   duplicated input cannot accumulate position error.
/// </summary>
public static class DesktopGeometry
{
    /// <summary>
    /// Largest rectangle with the source aspect ratio that fits inside the canvas, returned as
    /// (x, y, width, height), centred, with even width and height.
    /// </summary>
    public static (int X, int Y, int Width, int Height) FitRect(int sourceWidth, int sourceHeight, int canvasWidth, int canvasHeight)
    {
        // Degenerate input returns the whole (non-negative) canvas instead of dividing by zero.
        if (sourceWidth <= 0 || sourceHeight <= 0 || canvasWidth <= 0 || canvasHeight <= 0)
            return (0, 0, Math.Max(0, canvasWidth), Math.Max(0, canvasHeight));

        // Use the smaller scale so the source fits; the other axis gets bars, never a stretch.
        var scale = Math.Min((double)canvasWidth / sourceWidth, (double)canvasHeight / sourceHeight);
        // Round, then clear the low bit, so we never produce an odd (chroma-shearing) size.
        int w = Math.Max(2, (int)Math.Round(sourceWidth * scale) & ~1);
        // At least 2 so a tiny scale never yields a zero-size surface.
        int h = Math.Max(2, (int)Math.Round(sourceHeight * scale) & ~1);
        // Never exceed the canvas after rounding.
        w = Math.Min(w, canvasWidth);
        // Clamping to an odd canvas size could bring back an odd value; only the rounding above
        // guarantees evenness.
        h = Math.Min(h, canvasHeight);

        // Even offset keeps the picture aligned to chroma blocks; for a 1920x1080 source on a
        // 2400x1080 canvas, x = 240, y = 0.
        int x = ((canvasWidth - w) / 2) & ~1;
        int y = ((canvasHeight - h) / 2) & ~1;
        return (x, y, w, h);
    }

    /// <summary>
    /// Convert a point in the virtual desktop (physical pixels, possibly negative origins on a
    /// multi-display layout) to MOUSEEVENTF_ABSOLUTE 0..65535 coordinates.
    /// </summary>
    public static (int X, int Y) MapToAbsolute(double px, double py, int virtualX, int virtualY, int virtualWidth, int virtualHeight)
    {
        // Guards against division by zero on an empty desktop.
        int w = Math.Max(1, virtualWidth), h = Math.Max(1, virtualHeight);
        // A point at the far right edge of a 1920-wide desktop, px = 1919, maps to about 65501.
        int ax = (int)Math.Round((px - virtualX) * 65535.0 / w);
        int ay = (int)Math.Round((py - virtualY) * 65535.0 / h);
        // Points outside the virtual desktop are pinned to its edge instead of wrapping.
        return (Math.Clamp(ax, 0, 65535), Math.Clamp(ay, 0, 65535));
    }

    /// <summary>
    /// Convert a normalized touch point (0..1 across the streamed monitor) into desktop coordinates,
    /// honouring that monitor's own rectangle so multi-monitor input stays coherent.
    /// </summary>
    public static (int X, int Y) TouchToAbsolute(float nx, float ny,
        int monitorX, int monitorY, int monitorWidth, int monitorHeight,
        int virtualX, int virtualY, int virtualWidth, int virtualHeight)
    {
        // Scaling by width - 1 makes nx = 1 land on the last pixel, not one past the monitor.
        float px = monitorX + Math.Clamp(nx, 0f, 1f) * Math.Max(0, monitorWidth - 1);
        float py = monitorY + Math.Clamp(ny, 0f, 1f) * Math.Max(0, monitorHeight - 1);
        return MapToAbsolute(px, py, virtualX, virtualY, virtualWidth, virtualHeight);
    }
}
