using System.Globalization;

namespace FoldDeck.Core.Vdd;

/// <summary>The text commands the display driver accepts on its pipe.</summary>
public static class VddProtocol
{
    /// <summary>Asks the driver to present <paramref name="count"/> monitors: <c>SETDISPLAYCOUNT n</c>.</summary>
    public static string SetDisplayCount(int count) =>
        "SETDISPLAYCOUNT " + count.ToString(CultureInfo.InvariantCulture);
}
