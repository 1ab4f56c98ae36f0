namespace FoldDeck.Core.Pairing;

/// <summary>
/// Turns a secret (a device token, the TLS identity) into the form kept on disk and back. The
/// <see cref="Scheme"/> is stored next to each protected value so a reader can tell how it was
/// written.
/// </summary>
public interface ISecretProtector
{
    string Scheme { get; }
    string Protect(string secret);
    string Unprotect(string protectedSecret);
}
