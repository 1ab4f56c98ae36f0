namespace FoldDeck.Core.Server;

/// <summary>Where a <see cref="ClientSession"/> is in its life.</summary>
public enum SessionPhase
{
    /// <summary>Connected, not yet authenticated (HELLO / AUTH_RESPONSE pending).</summary>
    AwaitingHello,
    /// <summary>Authenticated for a one-shot test pattern; no streams.</summary>
    CheckOnly,
    /// <summary>Authenticated; topology, control, input and video flow.</summary>
    Streaming,
    /// <summary>The session has ended.</summary>
    Closed,
}
