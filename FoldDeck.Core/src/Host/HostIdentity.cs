namespace FoldDeck.Core.Host;

/// <summary>Stable host identity sent in hello and advertised over mDNS/beacon.</summary>
public sealed record HostIdentity(string HostId, string HostName, string Os);

/// <summary>Streaming settings the phone proposes and the host clamps.</summary>
public sealed record StreamSettings(string Codec, int Fps, int BitrateKbps, string Placement, bool Mirror);
