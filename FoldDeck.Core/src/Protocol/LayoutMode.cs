namespace FoldDeck.Core.Protocol;

/// <summary>
/// How the phone lays its monitors out, sent in TOPOLOGY. On the wire it is the member name as a
/// JSON string ("Single", "Split"; read case-insensitively).
/// </summary>
public enum LayoutMode
{
    /// <summary>One monitor over the phone's screen.</summary>
    Single = 0,
    /// <summary>One monitor per half of the fold.</summary>
    Split = 1,
}
