namespace FoldDeck.Core.Pairing;

/// <summary>
/// Identity-only protector: no encryption, the secret is passed through unchanged. Used when a host is
/// configured with no protector of its own.
/// </summary>
public sealed class PlainSecretProtector : ISecretProtector
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static readonly PlainSecretProtector Instance = new();
    /// <summary>
    /// Scheme name stored next to protected values so a reader can tell how they were written.
    /// </summary>
    public string Scheme => "plain";
    public string Protect(string secret) => secret;
    public string Unprotect(string protectedSecret) => protectedSecret;
}
