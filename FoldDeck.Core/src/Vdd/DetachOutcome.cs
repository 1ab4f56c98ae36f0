namespace FoldDeck.Core.Vdd;

/// <summary>One detach attempt's outcome, classified by the caller.</summary>
public enum DetachOutcome
{
    /// <summary>Every foreign window left cleanly. The detach stuck.</summary>
    Clean = 0,

    /// <summary>A foreign window had to be pulled back over the seam. The detach likely did
    /// not stick yet; worth retrying after a quiet period.</summary>
    LayoutRestored = 1,

    /// <summary>Moved windows went missing, or windows are still crossing the seam.</summary>
    Unmovable = 2,
}
