using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FoldDeck.Core.Pairing;

namespace FoldDeck.Core.Security;

/// <summary>
/// The host's v2 TLS identity: a self-signed certificate created once and reloaded on every
/// start, so its pin (<see cref="ChannelBinding"/>) stays the same. The PFX with the private key
/// is kept on disk only in the form the <see cref="ISecretProtector"/> gives it.
/// </summary>
public static class TlsIdentity
{
    public static string DefaultPath(string appFolder) => Path.Combine(appFolder, "tls-identity.json");

    /// <summary>
    /// Loads the stored certificate, or creates and stores a new one when there is none or it
    /// can't be read back (e.g. protected under another user). A copy stored under the plain
    /// scheme is rewritten under the given protector.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string path, ISecretProtector protector, string hostName)
    {
        try
        {
            if (File.Exists(path))
            {
                var stored = System.Text.Json.JsonSerializer.Deserialize<StoredIdentity>(File.ReadAllText(path));
                var pfx = stored is null ? null
                    : stored.Scheme == protector.Scheme ? protector.Unprotect(stored.Pfx)
                    : stored.Scheme == PlainSecretProtector.Instance.Scheme ? stored.Pfx
                    : null;
                if (pfx is not null)
                {
                    var loaded = Load(pfx);
                    if (stored!.Scheme != protector.Scheme) Save(path, protector, pfx);
                    return loaded;
                }
            }
        }
        catch (Exception)
        {
            // Unreadable, tampered or no longer decryptable: a new identity replaces it below.
        }
        var created = Convert.ToBase64String(Create(hostName));
        Save(path, protector, created);
        return Load(created);
    }

    /// <summary>SHA-256 of the certificate's DER (32 bytes): the pin and the v2 channel binding.</summary>
    public static byte[] ChannelBinding(X509Certificate cert) => SHA256.HashData(cert.GetRawCertData());

    /// <summary>TLS 1.3, or 1.2 where the OS can't serve 1.3; no client certificate.</summary>
    public static SslServerAuthenticationOptions ServerOptions(X509Certificate2 cert) => new()
    {
        ServerCertificate = cert,
        ClientCertificateRequired = false,
        EnabledSslProtocols = SslProtocols.Tls13 | SslProtocols.Tls12,
        CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
    };

    /// <summary>
    /// Null when the negotiated session is acceptable, else the reason it is refused. Cipher
    /// suites can't be restricted in the options on every OS, so TLS 1.2 is checked here for
    /// forward secrecy (ECDHE) and an AEAD cipher.
    /// </summary>
    public static string? CheckNegotiated(SslStream ssl)
    {
        if (ssl.SslProtocol == SslProtocols.Tls13) return null;
        if (ssl.SslProtocol != SslProtocols.Tls12) return $"protocol {ssl.SslProtocol} is below TLS 1.2";
        var suite = ssl.NegotiatedCipherSuite.ToString();
        return suite.StartsWith("TLS_ECDHE_", StringComparison.Ordinal)
               && (suite.Contains("_GCM_", StringComparison.Ordinal) || suite.Contains("_CHACHA20_POLY1305_", StringComparison.Ordinal))
            ? null
            : $"TLS 1.2 cipher suite {suite} lacks ECDHE or AEAD";
    }

    /// <summary>A new self-signed ECDSA P-256 server certificate as PFX bytes (no password).</summary>
    private static byte[] Create(string hostName)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(hostName);
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], critical: false));   // serverAuth
        var now = DateTimeOffset.UtcNow;
        // Long-lived on purpose: phones pin this certificate, and a new one means re-pairing.
        using var cert = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(30));
        return cert.Export(X509ContentType.Pkcs12);
    }

    /// <summary>
    /// Loads from PFX rather than using the created object directly: a key made by
    /// CreateSelfSigned is ephemeral, which Windows' TLS stack can't serve with.
    /// </summary>
    private static X509Certificate2 Load(string pfxBase64) =>
        X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pfxBase64), null);

    private static void Save(string path, ISecretProtector protector, string pfxBase64)
    {
        // Path must include a directory part, or GetDirectoryName returns null.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(
            new StoredIdentity(protector.Scheme, protector.Protect(pfxBase64))));
        // Atomic replace so a crash mid-write can't lose the identity.
        File.Move(tmp, path, overwrite: true);
    }

    private sealed record StoredIdentity(string Scheme, string Pfx);
}
