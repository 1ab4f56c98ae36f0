namespace FoldDeck.Core.Vdd;

/// <summary>What the fold pipeline's notice surface can show.</summary>
public enum FoldNotice
{
    /// <summary>
    /// What Visible holds when nothing is shown. FoldNoticeText.For has no text for it and throws.
    /// </summary>
    None,

    /// <summary>Layout restore observed: FoldDeck will retry automatically.</summary>
    StillConnected,

    /// <summary>The last retry also failed to eliminate the restore: the phone screen stays
    /// blank until the device is unfolded or reconnected.</summary>
    StaysBlank,
}

/// <summary>Uniform instruction back to the fold pipeline's host: nothing to do, show a notice,
/// or hide whatever is showing.</summary>
public enum FoldNoticeAction { None, ShowStillConnected, ShowStaysBlank, Hide }
