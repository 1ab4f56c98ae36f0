
namespace FoldDeck.Core.Server;

/// <summary>Result of a "check only" device reachability probe.</summary>
public sealed record CheckOnlyResult(string? DeviceId, string? DeviceName, bool Success, string? Error);
