namespace FoldDeck.Core.Protocol;

/// <summary>
/// What a host announces about itself to clients.
/// </summary>
public sealed record Beacon(int V, string HostId, string HostName, string Os, int Port, int? Proto = null);
