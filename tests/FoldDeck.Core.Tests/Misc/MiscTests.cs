/*
 * Checks core helpers against hand-worked numbers: letterbox fitting and absolute-coordinate
 * mapping, the adaptive bitrate controller's cuts and raises, Annex B splitting for AVC and HEVC,
 * latency snapshots over a ring buffer, and discovery's beacon, mDNS name and adb handling. A
 * changed rounding or step size shows up here first.
 */
using System.Text;
using FoldDeck.Core.Discovery;
using FoldDeck.Core.Geometry;
using FoldDeck.Core.Host;
using FoldDeck.Core.Protocol;
using FoldDeck.Core.Server;
using FoldDeck.Core.Video;

namespace FoldDeck.Core.Tests.Misc;

public class DesktopGeometryTests
{
    [Fact]
    public void FitIsCentredWithBarsOnOneAxis() =>
        Assert.Equal((240, 0, 1920, 1080), DesktopGeometry.FitRect(1920, 1080, 2400, 1080));

    [Fact]
    public void FitSizeAndOffsetAreEven() =>
        Assert.Equal((0, 218, 1000, 562), DesktopGeometry.FitRect(16, 9, 1001, 1001));

    [Fact]
    public void DegenerateSourceGivesTheWholeCanvas() =>
        Assert.Equal((0, 0, 800, 600), DesktopGeometry.FitRect(0, 9, 800, 600));

    [Fact]
    public void AbsoluteMappingHonoursNegativeOriginsAndPinsOutsidePoints()
    {
        // On a desktop that starts at x -1920 and is 3840 wide, x 0 is halfway across and maps to
        // 32768 of the 0 to 65535 range.
        Assert.Equal((32768, 0), DesktopGeometry.MapToAbsolute(0, 0, -1920, 0, 3840, 1080));
        Assert.Equal((0, 65535), DesktopGeometry.MapToAbsolute(-5000, 5000, -1920, 0, 3840, 1080));
    }

    [Fact]
    public void FullScaleTouchLandsOnTheMonitorsLastPixel() =>
        Assert.Equal((65501, 65505), DesktopGeometry.TouchToAbsolute(1f, 2f, 0, 1080, 1920, 1080, 0, 0, 1920, 2160));
}

public class AdaptiveBitrateControllerTests
{
    private static QualityReport Q(int dropped = 0, int queued = 0, int rtt = 20) => new(1, 60, dropped, queued, rtt, 5);

    [Fact]
    public void MildCongestionCutsBitrateByThirtyPercentOnly()
    {
        var c = new AdaptiveBitrateController(10000, 4000, 20000, 60);
        Assert.True(c.OnReport(Q(dropped: 1)));
        Assert.Equal((7000, 60), (c.CurrentKbps, c.CurrentFps));
    }

    [Fact]
    public void SevereCongestionCutsTwoStepsThenFpsAtTheFloor()
    {
        var c = new AdaptiveBitrateController(10000, 4000, 20000, 60);
        Assert.True(c.OnReport(Q(queued: 6)));
        // Six queued frames are severe: two 30% cuts give 10000 × 0.7 × 0.7 = 4900.
        Assert.Equal((4900, 60), (c.CurrentKbps, c.CurrentFps));
        c.OnReport(Q(queued: 6));
        // Two more cuts would reach 2401, so the bitrate is held at the 4000 floor.
        Assert.Equal((4000, 60), (c.CurrentKbps, c.CurrentFps));
        Assert.True(c.OnReport(Q(queued: 6)));
        // Only with the bitrate already at the floor does severe congestion halve fps to 30.
        Assert.Equal((4000, 30), (c.CurrentKbps, c.CurrentFps));
        Assert.False(c.OnReport(Q(queued: 6)));
    }

    [Fact]
    public void RttInflationOverTheLowestSeenCountsAsCongestion()
    {
        var c = new AdaptiveBitrateController(10000, 4000, 20000, 60);
        // An RTT of 200 only sets the baseline, 30 lowers it, and 150 then counts as inflated over
        // 30, so there is one cut.
        Assert.False(c.OnReport(Q(rtt: 200)));
        Assert.False(c.OnReport(Q(rtt: 30)));
        Assert.True(c.OnReport(Q(rtt: 150)));
        Assert.Equal(7000, c.CurrentKbps);
    }

    [Fact]
    public void DropsCountFromTheLastReportedCounterEvenWhenItFell()
    {
        var c = new AdaptiveBitrateController(10000, 1000, 20000, 60);
        c.OnReport(Q(dropped: 10));
        Assert.False(c.OnReport(Q(dropped: 2)));
        Assert.True(c.OnReport(Q(dropped: 3)));
        // The first counter of 10 cuts two steps to 4900, the fall to 2 only resets the reference,
        // and 3 is one new drop: a mild cut to 4900 × 0.7 = 3430.
        Assert.Equal(3430, c.CurrentKbps);
    }

    [Fact]
    public void ThreeCleanReportsRaiseUpToTheCeilingAndRestoreFps()
    {
        var c = new AdaptiveBitrateController(4000, 4000, 4600, 60);
        c.OnReport(Q(queued: 6));
        Assert.Equal(30, c.CurrentFps);
        Assert.False(c.OnReport(Q()));
        Assert.False(c.OnReport(Q()));
        Assert.True(c.OnReport(Q()));
        // The third clean report raises the bitrate, but it stops at the 4600 ceiling while fps
        // stays at 30.
        Assert.Equal((4600, 30), (c.CurrentKbps, c.CurrentFps));

        c = new AdaptiveBitrateController(4000, 2000, 10000, 60);
        for (var i = 0; i < 3; i++) c.OnReport(Q(queued: 6));
        Assert.Equal((2000, 30), (c.CurrentKbps, c.CurrentFps));
        for (var i = 0; i < 15; i++) c.OnReport(Q());
        Assert.Equal(60, c.CurrentFps);
    }
}

public class AnnexBTests
{
    private static byte[] Nal(params byte[] body) => [0, 0, 1, .. body];

    [Fact]
    public void AvcSampleSplitsIntoParameterSetsAndFrameDroppingSei()
    {
        byte[] sps = Nal(0x67, 1), pps = Nal(0x68, 2), sei = Nal(0x06, 3), idr = Nal(0x65, 4, 0), slice = [0, 0, 0, 1, 0x41, 5];
        byte[] sample = [.. sps, .. sei, .. pps, .. idr, .. slice];
        var s = AnnexB.Split(sample, VideoCodec.Avc);
        Assert.Equal([.. sps, .. pps], s.ParameterSets.ToArray());
        // The SEI is dropped, SPS and PPS keep their start codes, and the frame keeps the slice's
        // 4-byte start code.
        Assert.Equal([.. idr, .. slice], s.Frame.ToArray());
        Assert.True(s.IsKeyframe);
    }

    [Fact]
    public void HevcNonIrapSampleIsNotAKeyframe()
    {
        // HEVC types from (byte >> 1) & 0x3F: VPS is 32, AUD is 35 and TRAIL_R is 1.
        byte[] vps = Nal(0x40, 1), aud = Nal(0x46, 2), trail = Nal(0x02, 3);
        byte[] sample = [.. aud, .. vps, .. trail];
        var s = AnnexB.Split(sample, VideoCodec.Hevc);
        Assert.Equal(vps, s.ParameterSets.ToArray());
        Assert.Equal(trail, s.Frame.ToArray());
        Assert.False(s.IsKeyframe);
        // Type 19 (IDR_W_RADL) is an IRAP picture, so a lone NAL of it is a keyframe.
        Assert.True(AnnexB.Split(Nal(0x26, 1), VideoCodec.Hevc).IsKeyframe);
    }

    [Fact]
    public void SampleWithoutStartCodeIsAllFrame()
    {
        // Without a start code no NAL header is read, so even a first byte of 0x65 is not taken as
        // IDR.
        var s = AnnexB.Split(new byte[] { 0x65, 1, 2 }, VideoCodec.Avc);
        Assert.Equal((0, 3, false), (s.ParameterSets.Length, s.Frame.Length, s.IsKeyframe));
    }
}

public class LatencyStatsTests
{
    [Fact]
    public void PercentilesAreNearestRankByTruncation()
    {
        var s = new LatencyStats("x");
        foreach (var v in new double[] { 7, 3, 10, 1, 9, 2, 8, 4, 6, 5 }) s.Add(v);
        // Ten samples 1 to 10 give a count of 10 and the picks 5, 9 and 10; no interpolated value
        // such as 5.5 appears.
        Assert.Equal((10, 5.0, 9.0, 10.0), s.Snapshot());
    }

    [Fact]
    public void OldestSampleIsOverwrittenOnceFull()
    {
        var s = new LatencyStats("x", capacity: 3);
        foreach (var v in new double[] { 100, 1, 2, 3 }) s.Add(v);
        // With capacity 3 the fourth add overwrites 100, so only 1, 2 and 3 remain.
        Assert.Equal((3, 2.0, 2.0, 3.0), s.Snapshot());
    }
}

public class DiscoveryTests
{
    [Fact]
    public void BeaconIsPrefixedCamelCaseJsonWithProtoOnlyWhenSet()
    {
        var id = new HostIdentity("h1", "Desk", "windows");
        Assert.Equal("FOLDDECK1 {\"v\":1,\"hostId\":\"h1\",\"hostName\":\"Desk\",\"os\":\"windows\",\"port\":47831}",
            Encoding.UTF8.GetString(BeaconBroadcaster.BuildPayload(id, 47831)));
        Assert.EndsWith(",\"proto\":2}", Encoding.UTF8.GetString(BeaconBroadcaster.BuildPayload(id, 47831, 2)));
    }

    [Fact]
    public void InstanceNameLosesDotsAndControlsAndFits63Bytes()
    {
        Assert.Equal("FoldDeck on my pc", MdnsAdvertiser.SanitiseInstanceName(" FoldDeck on my.pc\n"));
        Assert.Equal("FoldDeck", MdnsAdvertiser.SanitiseInstanceName(".\t. "));
        // é is two bytes in UTF-8, so 31 of them make 62 bytes, and a 32nd would pass 63.
        Assert.Equal(new string('é', 31), MdnsAdvertiser.SanitiseInstanceName(new string('é', 40)));
    }

    [Fact]
    public void OnlyDevicesInTheDeviceStateAreListed() =>
        Assert.Equal(["R5CT", "emulator-5554"], AdbReverseHelper.ParseDevices(
            "* daemon started successfully\r\nList of devices attached\r\nR5CT\tdevice\r\nX1\tunauthorized\r\nX2\toffline\r\n" +
            "emulator-5554\tdevice\r\n\r\n"));

    [Fact]
    public async Task AdbCallPastItsTimeoutIsRetriedOnTheNextTick()
    {
        var dir = Directory.CreateTempSubdirectory("fd-adb").FullName;
        var adb = Path.Combine(dir, "adb");
        // The first call hangs past the 8 s cap; later ones list one device and accept the reverse.
        File.WriteAllText(adb, "#!/bin/sh\n[ -e \"$0.hung\" ] || { touch \"$0.hung\"; exec sleep 30; }\n" +
            "[ \"$1\" = devices ] && printf 'List of devices attached\\nR5CT\\tdevice\\n'\nexit 0\n");
        File.SetUnixFileMode(adb, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await using (var helper = new AdbReverseHelper(adb, 47831, new Support.NullLog()))
        {
            helper.Start();
            // Polls for up to 100 × 200 ms = 20 s, long enough for the hung call to reach its cap
            // and a later tick to map the device.
            for (var i = 0; i < 100 && helper.MappedDevices.Count == 0; i++) await Task.Delay(200);
            Assert.Equal(["R5CT"], helper.MappedDevices);
        }
        Directory.Delete(dir, true);
    }
}
