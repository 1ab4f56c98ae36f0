/*
 * Tests VddSettingsXml, which rewrites the parts of the driver settings XML it manages and picks
 * modes for a requested display. Apply is checked by reading its output back with ReadCount and
 * ReadModes, and against content in the sample document that must survive. Match and SelectForHint
 * are checked with small mode lists that expose the order of their preferences. VddMode holds
 * width, height and refresh rate.
 */
using System.Xml.Linq;
using FoldDeck.Core.Protocol;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Core.Tests.VddTests;

public class VddSettingsXmlTests
{
    private const string Xml = """
        <?xml version="1.0" encoding="utf-8"?>
        <vdd_settings>
          <!-- keep me -->
          <monitors><count>1</count></monitors>
          <gpu><friendlyname>default</friendlyname></gpu>
          <global><g_refresh_rate>30</g_refresh_rate><other>x</other></global>
          <resolutions><resolution><width>800</width><height>600</height><refresh_rate>60</refresh_rate></resolution></resolutions>
          <cursor><HardwareCursor>true</HardwareCursor></cursor>
          <logging><SendLogsThroughPipe>true</SendLogsThroughPipe><debuglogging>false</debuglogging></logging>
        </vdd_settings>
        """;

    /// <summary>
    /// A120 and A60 share one size at two rates; B60 is a 16:9 mode.
    /// </summary>
    private static readonly VddMode A120 = new(2176, 1812, 120), A60 = new(2176, 1812, 60), B60 = new(1920, 1080, 60);

    [Fact]
    public void ApplyReplacesWhatItOwnsAndKeepsTheRest()
    {
        // The repeated A120 is dropped while first-seen order is kept, and the count of 2 replaces
        // the 1.
        var output = VddSettingsXml.Apply(Xml, 2, [A120, A60, A120, B60]);
        var root = XDocument.Parse(output).Root!;
        Assert.StartsWith("<?xml", output);
        Assert.Equal(2, VddSettingsXml.ReadCount(output));
        Assert.Equal([A120, A60, B60], VddSettingsXml.ReadModes(output));
        // The distinct rates are written one per element in ascending order, 60 then 120, and the
        // old 30 is gone.
        Assert.Equal(["60", "120"], root.Element("global")!.Elements("g_refresh_rate").Select(e => e.Value));
        Assert.Contains("<!-- keep me -->", output);
        Assert.Equal("default", root.Element("gpu")!.Element("friendlyname")!.Value);
        Assert.Equal("x", root.Element("global")!.Element("other")!.Value);
        Assert.Equal("false", root.Element("logging")!.Element("debuglogging")!.Value);
        // The cursor and pipe-logging settings are removed, while debuglogging in the same logging
        // block is kept.
        Assert.DoesNotContain(root.Descendants(), e => e.Name.LocalName is "cursor" or "HardwareCursor" or "SendLogsThroughPipe");
    }

    [Fact]
    public void ApplyRefusesBadModesAndForeignDocuments()
    {
        // A 2177-wide mode and a 300 Hz mode are refused as out of range, an empty list is an
        // argument error, and a root other than vdd_settings is a format error.
        Assert.Throws<ArgumentOutOfRangeException>(() => VddSettingsXml.Apply(Xml, 1, [A120, new VddMode(2177, 1812, 60)]));
        Assert.Throws<ArgumentOutOfRangeException>(() => VddSettingsXml.Apply(Xml, 1, [new VddMode(2176, 1812, 300)]));
        Assert.Throws<ArgumentException>(() => VddSettingsXml.Apply(Xml, 1, []));
        Assert.Throws<FormatException>(() => VddSettingsXml.Apply("<other/>", 1, [A120]));
    }

    [Fact]
    public void ReadModesSkipsEntriesWithoutASize()
    {
        const string xml = "<vdd_settings><resolutions>"
                           + "<resolution><width>1920</width><height>1080</height><refresh_rate>60</refresh_rate></resolution>"
                           + "<resolution><width>wide</width><height>1080</height></resolution>"
                           + "<resolution><height>1080</height></resolution></resolutions></vdd_settings>";
        // Entries whose width is non-numeric or missing are skipped instead of failing the read.
        Assert.Equal([B60], VddSettingsXml.ReadModes(xml));
    }

    [Fact]
    public void MatchPrefersTheExactSizeAtTheAskedThenHighestRefresh()
    {
        VddMode[] available = [A60, A120, B60];
        Assert.Equal(A60, VddSettingsXml.Match(available, 2176, 1812, 60));
        // There is no 90 Hz mode at this size, so the highest rate at the exact size, 120, is
        // chosen.
        Assert.Equal(A120, VddSettingsXml.Match(available, 2176, 1812, 90));
    }

    [Fact]
    public void MatchFallsBackToTheLargestSameAspectModeThatFits()
    {
        VddMode[] available = [new(1088, 906, 60), A60, A120, B60];
        // 2200x1832 has no exact mode. The 1088x906 and 2176x1812 modes share an aspect and both
        // fit, so the larger one wins at its highest rate. For 1000x1000 nothing matches, so the
        // result is null.
        Assert.Equal(A120, VddSettingsXml.Match(available, 2200, 1832, 60));
        Assert.Null(VddSettingsXml.Match(available, 1000, 1000, 60));
    }

    [Fact]
    public void SelectForHintFallsBackOnAnUnusableHint()
    {
        var catalogue = VddSettingsXml.FoldableCatalogue;
        // A null hint, a 75 Hz hint, a 600-wide hint and an empty catalogue each give Fallback.
        Assert.Equal(VddSettingsXml.Fallback, VddSettingsXml.SelectForHint(null, catalogue));
        Assert.Equal(VddSettingsXml.Fallback, VddSettingsXml.SelectForHint(new HelloDisplay(2208, 1840, 75), catalogue));
        Assert.Equal(VddSettingsXml.Fallback, VddSettingsXml.SelectForHint(new HelloDisplay(600, 1840, 60), catalogue));
        Assert.Equal(VddSettingsXml.Fallback, VddSettingsXml.SelectForHint(new HelloDisplay(2208, 1840, 60), []));
    }

    [Fact]
    public void SelectForHintPicksAspectThenAreaThenNearestHigherRefresh()
    {
        VddMode[] available = [new(1200, 1000, 60), new(2400, 2000, 60), new(2400, 2000, 120), new(1920, 1080, 90)];
        // The 6:5 modes win on aspect over the 16:9 one, 2400x2000 wins on area, and 120 is the
        // nearest rate at or above 90.
        Assert.Equal(new VddMode(2400, 2000, 120), VddSettingsXml.SelectForHint(new HelloDisplay(1920, 2300, 90), available));
    }
}
