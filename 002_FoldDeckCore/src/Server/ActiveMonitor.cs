namespace FoldDeck.Core.Server;

/// <summary>One monitor currently being streamed — what QualityStatus accounting reports per stream.</summary>
public sealed record ActiveMonitor(
    string MonitorId,
    int StreamId,
    string Label,
    int WidthPx,
    int HeightPx,
    string Codec,
    int Fps,
    int BitrateKbps);
