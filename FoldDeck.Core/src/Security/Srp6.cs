using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace FoldDeck.Core.Security;

/// <summary>
/// SRP-6a (host side) for v2 code pairing, over the RFC 5054 3072-bit group ("rfc5054-3072",
/// the RFC 3526 MODP group 15 prime) with g = 5 and H = SHA-256. The phone must compute exactly
/// the following (it is the BouncyCastle SRP6Client/SRP6Util arithmetic with SHA-256 and a
/// byte password):
/// <code>
/// PAD(v)   = v as unsigned big-endian bytes, left-padded with zeros to 384 bytes (the length of N)
/// int(h)   = a digest read as an unsigned big-endian integer
/// I        = UTF-8 of the host id (AUTH_CHALLENGE hostId)
/// P        = UTF-8 of the 6-digit pairing code (digits only, no spaces) ‖ channel binding
///            (the 32 raw bytes of SHA-256 over the host certificate's DER, see TlsIdentity)
/// s        = salt, 16 random bytes, fresh per challenge (sent as srp.salt)
/// x        = int(H(s ‖ H(I ‖ ":" ‖ P)))
/// v        = g^x mod N
/// k        = int(H(PAD(N) ‖ PAD(g)))
/// b        = 32 random bytes as an integer; B = (k·v + g^b) mod N   (sent as PAD(B), srp.B)
/// A        = g^a mod N from the phone, sent as PAD(A); refused when A mod N == 0
/// u        = int(H(PAD(A) ‖ PAD(B)))
/// S        = (A · v^u)^b mod N          (phone: S = (B − k·g^x)^(a + u·x) mod N)
/// M1       = H(PAD(A) ‖ PAD(B) ‖ PAD(S))          32 bytes, phone → host (srp.M1)
/// M2       = H(PAD(A) ‖ PAD(int(M1)) ‖ PAD(S))    32 bytes, host → phone (srpM2)
/// K        = H(PAD(S))                             shared session key
/// </code>
/// All byte strings travel as base64 without padding (<see cref="B64"/>); M1 and M2 are the raw
/// 32-byte digests, not shortened integers. Folding the channel binding into P means a relay that
/// terminates TLS with its own certificate computes a different verifier and fails M1.
/// </summary>
public static class Srp6
{
    /// <summary>RFC 5054 appendix A 3072-bit N (= RFC 3526 group 15), 384 bytes.</summary>
    private const string NHex =
        "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
        "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
        "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
        "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
        "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
        "15728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7" +
        "ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200C" +
        "BBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF";

    private const int NLength = 384;
    private static readonly BigInteger N = ToInt(Convert.FromHexString(NHex));
    private static readonly BigInteger G = 5;
    private static readonly BigInteger Multiplier = ToInt(H(Pad(N), Pad(G)));

    /// <summary>One code-pairing challenge: holds the verifier and b; used for one Verify.</summary>
    public sealed class Server
    {
        private readonly BigInteger _v;
        private readonly BigInteger _b;

        public Server(string identity, string password, byte[] channelBinding)
        {
            Salt = RandomNumberGenerator.GetBytes(16);
            var p = Encoding.UTF8.GetBytes(password).Concat(channelBinding).ToArray();
            var inner = H(Encoding.UTF8.GetBytes(identity + ":"), p);
            var x = ToInt(H(Salt, inner));
            _v = BigInteger.ModPow(G, x, N);
            _b = ToInt(RandomNumberGenerator.GetBytes(32));
            B = (Multiplier * _v + BigInteger.ModPow(G, _b, N)) % N;
        }

        public byte[] Salt { get; }
        public BigInteger B { get; }

        /// <summary>
        /// Checks the phone's A and M1. Returns M2 and the session key K when M1 is right, else
        /// null (also when A mod N is 0).
        /// </summary>
        public byte[]? Verify(byte[] a, byte[] m1, out byte[]? k)
        {
            k = null;
            var aInt = ToInt(a) % N;
            if (aInt.IsZero) return null;
            var u = ToInt(H(Pad(aInt), Pad(B)));
            var s = BigInteger.ModPow(aInt * BigInteger.ModPow(_v, u, N) % N, _b, N);
            var expected = H(Pad(aInt), Pad(B), Pad(s));
            // Fixed-time: a wrong guess must not reveal how many bytes matched.
            if (!CryptographicOperations.FixedTimeEquals(expected, m1)) return null;
            k = H(Pad(s));
            return H(Pad(aInt), Pad(ToInt(expected)), Pad(s));
        }
    }

    /// <summary>Base64 without padding, the project's wire form for binary values.</summary>
    public static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=');

    /// <summary>Accepts base64 or base64url, with or without padding; throws FormatException otherwise.</summary>
    public static byte[] FromB64(string b64)
    {
        var normalized = b64.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(normalized.PadRight(normalized.Length + (4 - normalized.Length % 4) % 4, '='));
    }

    /// <summary>Unsigned big-endian bytes of a value below N, left-padded with zeros to 384 bytes.</summary>
    public static byte[] Pad(BigInteger value)
    {
        var raw = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        var padded = new byte[NLength];
        raw.CopyTo(padded, NLength - raw.Length);
        return padded;
    }

    private static BigInteger ToInt(byte[] bytes) => new(bytes, isUnsigned: true, isBigEndian: true);

    private static byte[] H(params byte[][] parts)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var part in parts) h.AppendData(part);
        return h.GetHashAndReset();
    }
}
