namespace FoldDeck.Core.Server;

/// <summary>Immutable snapshot of a session for dashboard consumption. No live handles.</summary>
public sealed record SessionSnapshot(
    string ConnectionId,
    SessionPhase Phase,
    string? DeviceId,
    string? DeviceName,
    string? RemoteAddress,
    bool Paused,
    bool Mirror,
    int RttMs,
    IReadOnlyList<ActiveMonitor> Monitors);
