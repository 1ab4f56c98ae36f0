namespace FoldDeck.Core.Server;

/// <summary>One monitor currently being streamed — as listed in SessionSnapshot.Monitors.</summary>
public sealed record ActiveMonitor(
    string MonitorId,
    int StreamId,
    string Label,
    int WidthPx,
    int HeightPx,
    string Codec,
    int Fps,
    int BitrateKbps);
