using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace FoldDeck.Core.Tests.Support;

/// <summary>
/// Phone side of SRP-6a, written from the formulas documented in <c>Srp6</c> (RFC 5054 3072-bit
/// group, g = 5, H = SHA-256), with its own N and padding so it does not lean on the host code.
/// </summary>
public static class SrpClient
{
    static readonly BigInteger N = Int(Convert.FromHexString(
        "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
        "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
        "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
        "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
        "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
        "15728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7" +
        "ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200C" +
        "BBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF"));
    static readonly BigInteger G = 5;

    static BigInteger Int(byte[] b) => new(b, isUnsigned: true, isBigEndian: true);
    static byte[] Pad(BigInteger v)
    {
        var raw = v.ToByteArray(isUnsigned: true, isBigEndian: true);
        var p = new byte[384];
        raw.CopyTo(p, 384 - raw.Length);
        return p;
    }
    static byte[] H(params byte[][] parts) => SHA256.HashData(parts.SelectMany(x => x).ToArray());
    public static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=');
    static byte[] FromB64(string s) => Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    /// <summary>Answers a challenge (host id, salt, PAD(B)) with the typed code and the pin: (A, M1, expected M2).</summary>
    public static (string A, string M1, string M2) Respond(string hostId, string saltB64, string bB64, string code, byte[] cb)
    {
        var B = Int(FromB64(bB64));
        var k = Int(H(Pad(N), Pad(G)));
        var x = Int(H(FromB64(saltB64), H(Encoding.UTF8.GetBytes(hostId + ":"), Encoding.UTF8.GetBytes(code), cb)));
        var a = Int(RandomNumberGenerator.GetBytes(32));
        var A = BigInteger.ModPow(G, a, N);
        var u = Int(H(Pad(A), Pad(B)));
        var S = BigInteger.ModPow(((B - k * BigInteger.ModPow(G, x, N)) % N + N) % N, a + u * x, N);
        var m1 = H(Pad(A), Pad(B), Pad(S));
        return (B64(Pad(A)), B64(m1), B64(H(Pad(A), Pad(Int(m1)), Pad(S))));
    }
}
