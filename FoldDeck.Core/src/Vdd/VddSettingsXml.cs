using System.Globalization;
using System.Xml.Linq;

namespace FoldDeck.Core.Vdd;

/// <summary>A virtual display mode: resolution and refresh rate.</summary>
public readonly record struct VddMode(int Width, int Height, int RefreshHz)
{
    public override string ToString() => $"{Width}x{Height}@{RefreshHz}";
}

/// <summary>
/// Selection and edit of the driver's vdd_settings.xml. Parsed with System.Xml.Linq rather than edited in place with
/// a regex: whitespace, comments and element order are preserved verbatim and only the nodes we own are changed.
/// </summary>
public static class VddSettingsXml
{
    /// <summary>Inner-panel resolutions of the supported foldables, refresh left unset (the catalogue adds 120 and 60 Hz).</summary>
    public static readonly IReadOnlyList<VddMode> InnerPanels = new[]
    {
        new VddMode(2176, 1812, 0), new VddMode(2160, 1856, 0), new VddMode(2184, 1968, 0),
        new VddMode(2208, 1840, 0), new VddMode(2152, 2076, 0),
        new VddMode(2440, 2268, 0),
        new VddMode(2344, 2156, 0), new VddMode(2352, 2172, 0), new VddMode(2480, 2200, 0),
    };

    /// <summary>
    /// Used for any unusable hint or an empty mode list. It is the first inner panel at 120 Hz.
    /// </summary>
    public static readonly VddMode Fallback = new(2176, 1812, 120);

    /// <summary>Driver catalogue: every supported inner panel at 120 and 60 Hz, plus 1920x1080 at 60 Hz.</summary>
    public static readonly IReadOnlyList<VddMode> FoldableCatalogue = InnerPanels
        .SelectMany(p => new[] { p with { RefreshHz = 120 }, p with { RefreshHz = 60 } })
        .Append(new VddMode(1920, 1080, 60)).ToList();

    public static readonly int[] HintRefreshRates = { 60, 90, 120, 144 };

    /// <summary>
    /// Maps a connected transport's display hint onto the advertised modes: the nearest aspect ratio, then the closest
    /// mode area amongst that ratio's advertised panels, then the nearest advertised refresh (the higher on a tie).
    /// An unusable hint yields the fallback.
    /// </summary>
    public static VddMode SelectForHint(FoldDeck.Core.Protocol.HelloDisplay? hint, IReadOnlyList<VddMode> available)
    {
        // The hint is rejected unless each side is 640..4096 and Hz is one of HintRefreshRates.
        if (hint is null || hint.W is < 640 or > 4096 || hint.H is < 640 or > 4096 ||
            Array.IndexOf(HintRefreshRates, hint.Hz) < 0 || available.Count == 0) return Fallback;
        // Orientation is ignored: 1812x2176 and 2176x1812 have the same shape.
        static (int L, int S) shape(VddMode m) => (Math.Max(m.Width, m.Height), Math.Min(m.Width, m.Height));
        var (longSide, shortSide) = (Math.Max(hint.W, hint.H), Math.Min(hint.W, hint.H));
        double aspect = (double)longSide / shortSide;
        double area = (double)longSide * shortSide;
        var best = available.Select(m => (m, d: shape(m)))
            .OrderBy(x => Math.Round(Math.Abs((double)x.d.L / x.d.S - aspect), 6))
            .ThenBy(x => Math.Abs((double)x.d.L * x.d.S - area)).First().d;
        // The shape is picked first across all modes, then the refresh among that shape's modes.
        // For a 90 Hz hint, 60 and 120 are equally far and the descending tiebreak gives 120.
        return available.Where(m => shape(m) == best)
            .OrderBy(m => Math.Abs(m.RefreshHz - hint.Hz)).ThenByDescending(m => m.RefreshHz).First();
    }

    public static int ReadCount(string xml)
    {
        var doc = XDocument.Parse(xml);
        return int.TryParse(doc.Root?.Element("monitors")?.Element("count")?.Value, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var n) ? n : 1;
    }

    public static IReadOnlyList<VddMode> ReadModes(string xml)
    {
        var doc = XDocument.Parse(xml);
        return (doc.Root?.Element("resolutions")?.Elements("resolution") ?? Enumerable.Empty<XElement>())
            .Select(r => new VddMode(Int(r, "width"), Int(r, "height"), Int(r, "refresh_rate")))
            .Where(m => m.Width > 0 && m.Height > 0).ToList();
    }

    /// <summary>
    /// Returns the xml with panel count, global refresh rates and the full resolution list replaced: one mode per
    /// (resolution, refresh) pair, so the driver advertises every foldable resolution and rate.
    /// </summary>
    public static string Apply(string xml, int count, IEnumerable<VddMode> modes)
    {
        // Distinct removes exact duplicate modes, so the same mode listed twice is written once.
        var list = modes.Distinct().ToList();
        if (list.Count == 0) throw new ArgumentException("at least one mode is required", nameof(modes));
        // Every mode is validated before the document is touched. One bad mode throws and nothing
        // is written. Odd widths or heights are refused.
        foreach (var m in list)
            if (m.Width is < 320 or > 8192 || m.Height is < 320 or > 8192 || m.RefreshHz is < 24 or > 240 || (m.Width & 1) != 0 || (m.Height & 1) != 0)
                throw new ArgumentOutOfRangeException(nameof(modes), $"unsupported mode {m}");
        var doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
        var root = doc.Root ?? throw new FormatException("vdd_settings.xml has no root");
        if (root.Name != "vdd_settings") throw new FormatException($"unexpected root <{root.Name}>");
        // ToList snapshots the matches before removing them, since removing while enumerating
        // Descendants would break iteration. Any element whose name contains "cursor" is removed.
        foreach (var unsupported in root.Descendants().Where(e => IsUnsupportedElement(e.Name.LocalName)).ToList())
        {
            unsupported.Remove();
        }
        var monitors = root.Element("monitors") ?? Add(root, "monitors");
        (monitors.Element("count") ?? Add(monitors, "count")).Value = count.ToString(CultureInfo.InvariantCulture);
        var global = root.Element("global") ?? Add(root, "global");
        // Global rates are rebuilt from the modes: each distinct refresh appears once, in
        // ascending order.
        global.Elements("g_refresh_rate").Remove();
        foreach (var r in list.Select(m => m.RefreshHz).Distinct().OrderBy(h => h))
            global.Add(new XElement("g_refresh_rate", r));
        var resolutions = root.Element("resolutions") ?? Add(root, "resolutions");
        // RemoveNodes also removes comments and whitespace inside resolutions. The mode list is
        // fully replaced, not merged.
        resolutions.RemoveNodes();
        foreach (var m in list)
            resolutions.Add(new XElement("resolution", new XElement("width", m.Width), new XElement("height", m.Height), new XElement("refresh_rate", m.RefreshHz)));
        // A missing declaration concatenates as an empty string, so the output then starts with a
        // newline.
        return doc.Declaration + Environment.NewLine + doc.Root!.ToString();
    }

    public static bool IsUnsupportedElement(string name) =>
        name.Equals("SendLogsThroughPipe", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("ColourFormat", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("cursor", StringComparison.OrdinalIgnoreCase);

    private static XElement Add(XElement parent, string name)
    {
        var node = new XElement(name);
        parent.Add(node);
        return node;
    }

    private static int Int(XElement e, string name) =>
        int.TryParse(e.Element(name)?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Mode for a requested size: the exact resolution (the requested refresh first, else the highest), otherwise the
    /// largest mode of the same aspect (within 2%) that fits inside it. Null when none qualifies.
    /// </summary>
    public static VddMode? Match(IReadOnlyList<VddMode> available, int width, int height, int refreshHz)
    {
        var exact = available.Where(m => m.Width == width && m.Height == height)
            .OrderByDescending(m => m.RefreshHz == refreshHz).ThenByDescending(m => m.RefreshHz).ToList();
        if (exact.Count > 0) return exact[0];
        double aspect = (double)width / height;
        return available
            .Where(m => Math.Abs((double)m.Width / m.Height - aspect) / aspect < 0.02 && m.Width <= width && m.Height <= height)
            .OrderByDescending(m => m.Width * m.Height).ThenByDescending(m => m.RefreshHz)
            .Cast<VddMode?>().FirstOrDefault();
    }
}
