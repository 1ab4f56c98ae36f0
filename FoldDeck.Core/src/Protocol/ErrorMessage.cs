namespace FoldDeck.Core.Protocol;

/// <summary>Error sent to a client: a code, a readable message and an optional retry delay in seconds.</summary>
public sealed record ErrorMessage(string Code, string Message, int? RetryAfterSec = null);
