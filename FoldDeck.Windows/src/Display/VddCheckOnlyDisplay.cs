/*
 * Shows a full-screen test pattern on a virtual display and returns the same image as PNG bytes.
 * CreateAsync must run first: it gets a display at the requested mode from VirtualDisplayManager
 * and keeps it, and ShowPatternAsync throws until then. ShowPatternAsync draws the pattern with
 * Render and rasterizes it. On the UI dispatcher it then shows the result in a borderless topmost
 * window over the display's desktop bounds and encodes it. RemoveAsync closes that window on the
 * dispatcher, then removes the display and resets both fields.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FoldDeck.Core.Check;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Windows.Display;

[SupportedOSPlatform("windows")]
public sealed class VddCheckOnlyDisplay : ICheckOnlyDisplay
{
    private readonly VirtualDisplayManager displays;
    private readonly Dispatcher dispatcher;
    private VirtualDisplay? _display;
    /// <summary>
    /// Only touched inside dispatcher callbacks, so the pattern window is always created and closed
    /// on the UI thread.
    /// </summary>
    private Window? _window;

    public VddCheckOnlyDisplay(VirtualDisplayManager displays, Dispatcher dispatcher)
    {
        this.displays = displays;
        this.dispatcher = dispatcher;
    }

    public async Task<CheckDisplay> CreateAsync(VddMode mode, CancellationToken token)
    {
        var d = await displays.CreateAsync(mode.Width, mode.Height, mode.RefreshHz, 0, "right", token).ConfigureAwait(false);
        _display = d;
        return new CheckDisplay("Inner screen", d.Width, d.Height, d.RefreshHz);
    }

    public Task<byte[]> ShowPatternAsync(TestPatternSpec spec, CancellationToken token)
    {
        var d = _display ?? throw new InvalidOperationException("check display not created");
        var b = d.DesktopBounds;
        return dispatcher.InvokeAsync(() =>
        {
            var visual = Render(spec);
            // At 96 DPI one drawing unit is one pixel, so the visual's w×h units map one to one
            // onto spec.WidthPx×spec.HeightPx pixels.
            var bitmap = new RenderTargetBitmap(spec.WidthPx, spec.HeightPx, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing makes the bitmap read-only and usable from other threads; the PNG below
            // encodes this same bitmap.
            bitmap.Freeze();
            // A window from an earlier pattern is closed first, so at most one is ever shown.
            _window?.Close();
            // Stretch.Fill scales the bitmap to the window, so a spec size whose shape differs
            // from the desktop bounds is stretched rather than letterboxed.
            _window = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                Left = b.Left,
                Top = b.Top,
                Width = b.Width,
                Height = b.Height,
                Content = new Image { Source = bitmap, Stretch = Stretch.Fill },
            };
            _window.Show();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }).Task;
    }

    public async Task RemoveAsync()
    {
        // The window is closed before the display is removed, and both fields are nulled, so a
        // second call does nothing more.
        await dispatcher.InvokeAsync(() => { _window?.Close(); _window = null; });
        if (_display is { } d)
        {
            displays.Remove(d);
            _display = null;
        }
    }

    private static DrawingVisual Render(TestPatternSpec spec)
    {
        var w = (double)spec.WidthPx;
        var h = (double)spec.HeightPx;
        var scale = Math.Min(w, h);
        var dv = new DrawingVisual();
        using var dc = dv.RenderOpen();
        for (var i = 0; i < 8; i++)
        {
            // Colours are packed as 0xRRGGBB, and each byte cast keeps the low eight bits after
            // its shift, so 0xFF8000 gives R 0xFF, G 0x80, B 0x00.
            var c = TestPatternRenderer.Bars[i];
            // Each bar is one unit wider than w/8 so that fractional edges overlap instead of
            // leaving seams: for w = 1366 a bar starts every 170.75 units and is 171.75 wide.
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c)), null, new Rect(i * w / 8, 0, w / 8 + 1, h));
        }
        // The half-unit offset centres the 1-unit pen on the outermost ring of pixels.
        dc.DrawRectangle(null, new Pen(Brushes.White, 1), new Rect(0.5, 0.5, w - 1, h - 1));
        var accent = new SolidColorBrush(Color.FromRgb(0x1F, 0xA3, 0x94));
        dc.DrawRectangle(accent, null, new Rect(1, 1, 24, 24));
        // The signs point each bracket inward from its corner. For (w - 1, 1, -1, 1) the
        // horizontal bar spans x = w - 25 to w - 1 and y = 1 to 7. Only the top-left corner gets a
        // solid square, so the orientation is visible.
        foreach (var (cx, cy, sx, sy) in new[] { (w - 1, 1.0, -1, 1), (1.0, h - 1, 1, -1), (w - 1, h - 1, -1, -1) })
        {
            dc.DrawRectangle(accent, null, new Rect(Math.Min(cx, cx + sx * 24), Math.Min(cy, cy + sy * 6), 24, 6));
            dc.DrawRectangle(accent, null, new Rect(Math.Min(cx, cx + sx * 6), Math.Min(cy, cy + sy * 24), 6, 24));
        }
        var lines = new[]
        {
            ($"FoldDeck · {spec.MonitorLabel}", scale * 0.06, FontWeights.Bold),
            ($"{spec.WidthPx} × {spec.HeightPx} @ {spec.RefreshHz} Hz", scale * 0.035, FontWeights.Normal),
            ($"Connected to {spec.HostName}", scale * 0.035, FontWeights.Normal),
        }.Select(l => new FormattedText(l.Item1, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, l.Item3, FontStretches.Normal), l.Item2, Brushes.White, 1.0)).ToList();
        // The block is the widest line plus 32 units of padding on each side, centred. Lines start
        // 32 units below its top, each centred horizontally and stacked by height.
        var blockW = lines.Max(x => x.Width) + 64;
        var blockH = lines.Sum(x => x.Height) + 64;
        var block = new Rect((w - blockW) / 2, (h - blockH) / 2, blockW, blockH);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(230, 0x14, 0x1C, 0x2E)), null, block, 16, 16);
        var y = block.Top + 32;
        foreach (var line in lines)
        {
            dc.DrawText(line, new Point(block.Left + (blockW - line.Width) / 2, y));
            y += line.Height;
        }
        return dv;
    }
}
