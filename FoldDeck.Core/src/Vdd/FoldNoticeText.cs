namespace FoldDeck.Core.Vdd;

/// <summary>Notice wording for the fold pipeline; change the strings here only, never in a platform host.</summary>
public static class FoldNoticeText
{
    public const string StillConnectedTitle = "Phone display still connected";

    public const string StillConnectedBody =
        "FoldDeck couldn't remove the phone's display without moving your other monitors. It'll try again in a moment.";

    public const string StaysBlankTitle = "Phone display stays blank while folded";

    public const string StaysBlankBody =
        "FoldDeck couldn't remove the phone's display without moving your other monitors, so it stays blank until you unfold or reconnect your phone.";

    /// <summary>The hint for windows that could not be moved. Never shipped bare: it only ever
    /// closes the complete stays-blank body.</summary>
    public const string UnmovableWindowHintTemplate =
        "Some windows couldn't be moved. Click one on the taskbar, then press Windows+Shift+{Arrow} arrow to bring it back.";

    /// <summary>Whether the unmovable-window hint is offered at all.</summary>
    public static readonly bool ShowUnmovableWindowHint = false;

    /// <summary>The hint for one <c>Win+Shift+{Arrow}</c> arrow. Only Left and Right are accepted.</summary>
    public static string UnmovableWindowHint(string arrow)
    {
        // Case-sensitive: "left", "Up" and "Down" all throw.
        bool known = arrow is "Left" or "Right";
        if (!known) throw new ArgumentOutOfRangeException(nameof(arrow), arrow, "Left or Right");
        // Only the {Arrow} placeholder is substituted.
        return UnmovableWindowHintTemplate.Replace("{Arrow}", arrow);
    }

    /// <summary>The body the caller should actually show: the stays-blank body, closed by the hint
    /// when it is enabled, some windows could not be moved and an arrow is known.</summary>
    public static string ComposeStaysBlankBody(int unmovableWindows, string? arrow, bool showHint)
        => showHint && unmovableWindows > 0 && arrow is not null
            ? StaysBlankBody + " " + UnmovableWindowHint(arrow)
            : StaysBlankBody;

    public const int MaxBalloonBodyLength = 255; // Shell_NotifyIcon's info text holds 256 characters including the terminator

    /// <summary>
    /// Only StillConnected and StaysBlank have text, and None throws. This always returns the bare
    /// stays-blank body; the window hint comes only from ComposeStaysBlankBody.
    /// </summary>
    public static (string Title, string Body) For(FoldNotice notice) => notice switch
    {
        FoldNotice.StillConnected => (StillConnectedTitle, StillConnectedBody),
        FoldNotice.StaysBlank => (StaysBlankTitle, StaysBlankBody),
        _ => throw new ArgumentOutOfRangeException(nameof(notice), notice, "no text for this notice"),
    };
}
