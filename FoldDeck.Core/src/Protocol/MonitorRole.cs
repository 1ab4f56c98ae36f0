namespace FoldDeck.Core.Protocol;

/// <summary>
/// Role of one monitor in a TOPOLOGY. On the wire it is the member name as a JSON string
/// ("Primary", "Secondary"; read case-insensitively). A role change recreates the stream.
/// </summary>
public enum MonitorRole
{
    /// <summary>The main monitor: the whole screen, or the first half in a split layout.</summary>
    Primary = 0,
    /// <summary>The other half in a split layout.</summary>
    Secondary = 1,
}
