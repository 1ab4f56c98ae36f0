/*
 * Pins down two check-only pieces with fixed inputs: the limiter's grant window under a clock the
 * test moves by hand, and the test pattern's PNG header and chosen pixels read back through
 * PixelAt.
 */
using System.Buffers.Binary;
using FoldDeck.Core.Check;

namespace FoldDeck.Core.Tests.Check;

public class CheckOnlyLimiterTests
{
    [Fact]
    public void OneGrantPer30SecondsOverallAndPerDevice()
    {
        var now = DateTimeOffset.UnixEpoch;
        var l = new CheckOnlyLimiter(() => now);
        Assert.True(l.TryAcquire("a", out _));
        now += TimeSpan.FromSeconds(10);
        Assert.False(l.TryAcquire("a", out var sameDevice));
        // Device b is refused too, with the same 20 s wait as a (the 30 s window minus 10 s
        // elapsed), so one grant blocks every device.
        Assert.False(l.TryAcquire("b", out var otherDevice));
        Assert.Equal((TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20)), (sameDevice, otherDevice));
        now += TimeSpan.FromSeconds(20);
        // At exactly 30 s after the first grant the window has passed and the reported wait is
        // zero.
        Assert.True(l.TryAcquire("b", out var wait));
        Assert.Equal(TimeSpan.Zero, wait);
    }
}

public class TestPatternRendererTests
{
    private const uint White = 0xFFFFFF;

    [Fact]
    public void PngHasTheExactDisplaySize()
    {
        var png = TestPatternRenderer.RenderPng(new TestPatternSpec("M", 123, 45, 60, "host"));
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
        // Width and height are read big-endian at offsets 16 and 20, after the 8-byte PNG
        // signature and the IHDR chunk's 4-byte length and 4-byte type.
        Assert.Equal((123, 45), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        Assert.Throws<ArgumentOutOfRangeException>(() => TestPatternRenderer.RenderPng(new TestPatternSpec("M", 15, 45, 60, "h")));
    }

    [Fact]
    public void OutermostRingIsWhite()
    {
        const int w = 800, h = 600;
        Assert.All(new[] { (0, 300), (799, 1), (1, 0), (400, 599) },
            p => Assert.Equal(White, TestPatternRenderer.PixelAt(p.Item1, p.Item2, w, h)));
    }

    [Fact]
    public void OnlyTheTopLeftMarkerIsFilled()
    {
        const int w = 800, h = 600, mid = 1 + TestPatternRenderer.MarkerPx / 2;
        Assert.Equal(TestPatternRenderer.Teal, TestPatternRenderer.PixelAt(mid, mid, w, h));
        // The top-right and bottom-left marker centres are not teal, yet teal shows one pixel
        // inside the white ring at those corners.
        Assert.NotEqual(TestPatternRenderer.Teal, TestPatternRenderer.PixelAt(w - 1 - mid, mid, w, h));
        Assert.NotEqual(TestPatternRenderer.Teal, TestPatternRenderer.PixelAt(mid, h - 1 - mid, w, h));
        Assert.Equal(TestPatternRenderer.Teal, TestPatternRenderer.PixelAt(w - 2, mid, w, h));
        Assert.Equal(TestPatternRenderer.Teal, TestPatternRenderer.PixelAt(w - 1 - mid, h - 2, w, h));
    }

    [Fact]
    public void BarsRunLeftToRightBehindADarkCentredCard()
    {
        const int w = 800, h = 600;
        // Bars[1] at x 150 and Bars[7] at x 780 show the bar index rising from left to right.
        Assert.Equal(TestPatternRenderer.Bars[1], TestPatternRenderer.PixelAt(150, 50, w, h));
        Assert.Equal(TestPatternRenderer.Bars[7], TestPatternRenderer.PixelAt(780, 50, w, h));
        Assert.Equal(0x2B1943u, TestPatternRenderer.PixelAt(400, 300, w, h)); // 90% card over magenta
        Assert.Equal(TestPatternRenderer.Bars[4], TestPatternRenderer.PixelAt(400, 200, w, h));
    }
}
