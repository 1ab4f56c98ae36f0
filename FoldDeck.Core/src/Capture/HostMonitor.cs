namespace FoldDeck.Core.Capture;

/// <summary>The host-side monitor a stream captures, taken from the phone's monitor spec.</summary>
public sealed record HostMonitor(string Id, string Label, int WidthPx, int HeightPx, int RefreshHz, int DensityDpi);
