namespace FoldDeck.Core.Capture;

/// <summary>
/// How a stream's picture is captured: Mirror captures the host's existing desktop; otherwise the
/// monitor extends the desktop, placed at Placement ("right", "left", …) of the primary display.
/// </summary>
public sealed record CaptureProviderOptions(bool Mirror, string Placement);
