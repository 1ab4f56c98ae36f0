using System.Security.Cryptography;
using System.Text;

namespace FoldDeck.Core.Pairing;

/// <summary>
/// Pairing primitives. These must match the client implementation byte-for-byte where they cross the
/// wire (proof format) and must be cryptographically strong where they guard access (token/nonce).
/// </summary>
public static class PairingCrypto
{
    /// <summary>
    /// 32 random bytes, base64 without padding.
    /// </summary>
    public static string NewNonce() => Base64NoPad(RandomNumberGenerator.GetBytes(32));

    /// <summary>Session token, 32 random bytes base64-no-pad (same rule as NewNonce).</summary>
    public static string NewToken() => Base64NoPad(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The v1 proof: key = SHA-256(trimmed secret), transcript = "clientNonce|serverNonce|deviceId".
    /// </summary>
    public static string Proof(string secret, string clientNonce, string serverNonce, string deviceId)
    {
        // Trimming lets a code typed with stray spaces still match; the client must trim the same
        // way.
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(secret.Trim()));
        var transcript = Encoding.UTF8.GetBytes($"{clientNonce}|{serverNonce}|{deviceId}");
        return Base64NoPad(HMACSHA256.HashData(key, transcript));
    }

    /// <summary>
    /// Proof v2: key = SHA-256(**stored token**), transcript =
    /// clientNonce32 ‖ serverNonce32 ‖ deviceIdUtf8 ‖ channelBinding32, with both nonces kept as their
    /// raw 32 bytes (not the string the wire carries) and the channel binding appended so a
    /// relayed copy of the transcript can't be replayed on another connection.
    ///
    /// Incompatible with v1 (different key and transcript).
    ///
    /// Returns null if either nonce doesn't decode to exactly 32 bytes, or if the channel
    /// binding isn't 32 bytes.
    /// </summary>
    public static string? TokenProofV2(string token, string clientNonce, string serverNonce, string deviceId, byte[] cb)
    {
        var c = Nonce32(clientNonce);
        var s = Nonce32(serverNonce);
        // Each fixed 32-byte part keeps field boundaries unambiguous, so only deviceId varies in
        // length.
        if (c is null || s is null || cb.Length != 32) return null;
        // Both sides must trim the token identically or proofs never match.
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim()));
        var dev = Encoding.UTF8.GetBytes(deviceId);
        var input = new byte[c.Length + s.Length + dev.Length + cb.Length];
        // Layout: c at 0, s at 32, deviceId at 64, cb at 64 + deviceId length.
        c.CopyTo(input, 0); s.CopyTo(input, c.Length); dev.CopyTo(input, c.Length + s.Length); cb.CopyTo(input, c.Length + s.Length + dev.Length);
        return Base64NoPad(HMACSHA256.HashData(key, input));
    }

    /// <summary>A nonce must be 32 raw bytes when decoded (base64 or base64url), or the v2 proof is refused.</summary>
    private static byte[]? Nonce32(string b64)
    {
        try
        {
            var normalized = b64.Replace('-', '+').Replace('_', '/');
            // Restores padding that was stripped; a 43-char nonce gets one '=' to make 44.
            var padded = normalized.PadRight(normalized.Length + (4 - normalized.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(padded);
            // A valid base64 string of the wrong length is refused the same way as malformed
            // input.
            return bytes.Length == 32 ? bytes : null;
        }
        catch (FormatException) { return null; }
    }

    public static bool ConstantTimeEquals(string a, string b)
    {
        var ba = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        // Length check leaks only length; the contents are compared in fixed time.
        return ba.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ba, bb);
    }

    /// <summary>New 6-digit pairing code: leading digit 1-9, then 5 more digits, zero-padded.</summary>
    public static string NewPairingCode()
    {
        // Leading digit 1-9 keeps the code from starting with zero, so 900,000 codes are possible.
        var head = RandomNumberGenerator.GetInt32(1, 10);
        var tail = RandomNumberGenerator.GetInt32(0, 100000);
        // D5 pads the tail, e.g. head 4, tail 37 gives "400037".
        return $"{head}{tail:D5}";
    }

    private static string Base64NoPad(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=');
}
