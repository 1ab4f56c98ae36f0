/*
 * Pins the pairing rules: PairingThrottle's per-address and global lockouts, PairingCodeProvider's
 * code rotation and Changed event, PairedDeviceStore's reload and migration under a protector, and
 * TokenProofV2's input checks. The throttle tests share the mutable _now field, which the throttle
 * reads through its clock delegate on every call, so adding to _now moves time without waiting.
 * The store tests each get a fresh temporary directory that Dispose removes.
 */
using System.Net;
using FoldDeck.Core.Pairing;

namespace FoldDeck.Core.Tests.Pairing;

public class PairingThrottleTests
{
    /// <summary>
    /// Fixed starting instant; tests add to it to simulate elapsed time.
    /// </summary>
    private DateTimeOffset _now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly PairingThrottle _t;

    /// <summary>
    /// The lambda reads the field at call time, so later changes to _now are seen by the throttle.
    /// </summary>
    public PairingThrottleTests() => _t = new PairingThrottle(() => _now);

    /// <summary>
    /// Reports n failures for address a; code is passed through as the second ReportFailure
    /// argument.
    /// </summary>
    private void Fail(string a, int n, bool code = true) { for (var i = 0; i < n; i++) _t.ReportFailure(a, code); }

    [Fact]
    public void FiveFailuresAreFreeThenTheLockoutDoubles()
    {
        // Traced: five failures give no delay, the sixth gives 2 s and the seventh 4 s, so the
        // lockout doubles with each failure past the free five.
        Fail("a", 5);
        Assert.Equal(TimeSpan.Zero, _t.RetryAfter("a", true));
        Fail("a", 1);
        Assert.Equal(TimeSpan.FromSeconds(2), _t.RetryAfter("a", true));
        Fail("a", 1);
        // The per-address lockout holds whatever the second argument is.
        Assert.Equal(TimeSpan.FromSeconds(4), _t.RetryAfter("a", false));
        // Another address has its own count and is unaffected.
        Assert.Equal(TimeSpan.Zero, _t.RetryAfter("b", true));
        // Three seconds into the 4 s lockout, 1 s remains, so the lockout runs from the last
        // failure.
        _now += TimeSpan.FromSeconds(3);
        Assert.Equal(TimeSpan.FromSeconds(1), _t.RetryAfter("a", true));
    }

    [Fact]
    public void LockoutIsCappedAtOneMinute()
    {
        // Forty failures would double far past a minute, so the result equals MaxLockout.
        Fail("a", 40, code: false);
        Assert.Equal(PairingThrottle.MaxLockout, _t.RetryAfter("a", false));
    }

    [Fact]
    public void GlobalLockoutHoldsCodePairingOnly()
    {
        // Thirty non-code failures from one address leave a different address's code pairing
        // unthrottled.
        Fail("t", 30, code: false);
        Assert.Equal(TimeSpan.Zero, _t.RetryAfter("x", true));
        // GlobalFailureLimit + 1 failures, each from a distinct address, trip the global lockout,
        // which then applies to "x" for code pairing only.
        for (var i = 0; i <= PairingThrottle.GlobalFailureLimit; i++) _t.ReportFailure("10.0.0." + i);
        Assert.Equal(PairingThrottle.GlobalLockout, _t.RetryAfter("x", true));
        Assert.Equal(TimeSpan.Zero, _t.RetryAfter("x", false));
    }

    [Fact]
    public void GlobalCountCoversOnlyTheWindow()
    {
        // Exactly the limit, then the clock passes the window, so the one later failure counts
        // alone and no global lockout applies.
        for (var i = 0; i < PairingThrottle.GlobalFailureLimit; i++) _t.ReportFailure("10.0.0." + i);
        _now += PairingThrottle.GlobalWindow + TimeSpan.FromSeconds(1);
        _t.ReportFailure("y");
        Assert.Equal(TimeSpan.Zero, _t.RetryAfter("x", true));
    }

    [Fact]
    public void SuccessClearsTheAddress()
    {
        // After a success, five new failures are free again, so the count restarted and the
        // lockout was not merely lifted.
        Fail("a", 6);
        _t.ReportSuccess("a");
        Assert.Equal(TimeSpan.Zero, _t.RetryAfter("a", true));
        Fail("a", 5);
        Assert.Equal(TimeSpan.Zero, _t.RetryAfter("a", true));
    }

    /// <summary>
    /// The same host reached on different ports, once in IPv4-mapped IPv6 form, must map to one
    /// key.
    /// </summary>
    [Fact]
    public void KeyIgnoresPortAndIPv4Mapping() =>
        Assert.Equal(PairingThrottle.KeyFor(new IPEndPoint(IPAddress.Parse("192.168.1.5"), 1)),
            PairingThrottle.KeyFor(new IPEndPoint(IPAddress.Parse("::ffff:192.168.1.5"), 2)));
}

public class PairingCodeProviderTests
{
    /// <summary>
    /// Each generator call returns the next number as text, so every rotation yields a new code.
    /// </summary>
    private int _n = 100000;
    private readonly List<string> _changes = new();
    private PairingCodeProvider New()
    {
        var p = new PairingCodeProvider(() => (++_n).ToString());
        // Records every code that Changed broadcasts.
        p.Changed += _changes.Add;
        return p;
    }

    [Fact]
    public void SuccessRotatesAndBroadcasts()
    {
        var p = New();
        var first = p.Current;
        p.ReportAttempt(true);
        Assert.NotEqual(first, p.Current);
        // Exactly one broadcast, carrying the new code; reading the first code raised none.
        Assert.Equal([p.Current], _changes);
    }

    [Fact]
    public void FifthFailureRotatesAndRestartsTheCount()
    {
        var p = New();
        var first = p.Current;
        // Four failures keep the code, the fifth rotates it, and four more keep the second code
        // because the count restarted.
        for (var i = 0; i < 4; i++) p.ReportAttempt(false);
        Assert.Equal(first, p.Current);
        p.ReportAttempt(false);
        var second = p.Current;
        Assert.NotEqual(first, second);
        for (var i = 0; i < 4; i++) p.ReportAttempt(false);
        Assert.Equal(second, p.Current);
    }
}

public class PairedDeviceStoreTests : IDisposable
{
    /// <summary>
    /// One directory per test instance; Dispose deletes it with everything inside.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fd-store-" + Guid.NewGuid().ToString("N"));
    private string FilePath => Path.Combine(_dir, "paired-devices.json");
    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>Wraps a token as "p:token"; anything else cannot be unprotected.</summary>
    private sealed class Prefix : ISecretProtector
    {
        public string Scheme => "test";
        public string Protect(string s) => "p:" + s;
        /// <summary>
        /// Any stored value without the prefix throws, which the dropped-record test relies on.
        /// </summary>
        public string Unprotect(string s) => s.StartsWith("p:") ? s[2..] : throw new InvalidDataException();
    }

    [Fact]
    public void SavedDevicesSurviveAReload()
    {
        // No protector, so the token is written plainly; a second instance rereads the file.
        new PairedDeviceStore(FilePath).Save("d1", "Fold", "tok");
        var d = new PairedDeviceStore(FilePath).Find("d1");
        Assert.Equal(("Fold", "tok"), (d!.DeviceName, d.Token));
    }

    [Fact]
    public void PlainRecordsAreRewrittenUnderTheProtector()
    {
        // A plainly saved record is read through a protector and the file is rewritten with the
        // scheme name and the protected token.
        new PairedDeviceStore(FilePath).Save("d1", "Fold", "secret-token");
        var store = new PairedDeviceStore(FilePath, new Prefix());
        Assert.Equal("secret-token", store.Find("d1")!.Token);
        var text = File.ReadAllText(FilePath);
        Assert.Contains("\"test\"", text);
        Assert.Contains("p:secret-token", text);
    }

    [Fact]
    public void RecordThatCannotBeUnprotectedIsDroppedFromMemoryAndDisk()
    {
        var s = new PairedDeviceStore(FilePath, new Prefix());
        s.Save("good", "A", "t1");
        s.Save("bad", "B", "t2");
        // Spoils only the second record's protected token, so Unprotect throws for it on reload.
        File.WriteAllText(FilePath, File.ReadAllText(FilePath).Replace("p:t2", "x:t2"));
        var reloaded = new PairedDeviceStore(FilePath, new Prefix());
        Assert.Equal(["good"], reloaded.All.Select(d => d.DeviceId));
        Assert.DoesNotContain("bad", File.ReadAllText(FilePath));
    }

    [Fact]
    public void CorruptFileReadsAsEmptyAndIsLeftAlone()
    {
        Directory.CreateDirectory(_dir);
        // Truncated JSON: the store reads as empty and must not overwrite the file.
        File.WriteAllText(FilePath, "[{\"DeviceId\":");
        Assert.Empty(new PairedDeviceStore(FilePath, new Prefix()).All);
        Assert.Equal("[{\"DeviceId\":", File.ReadAllText(FilePath));
    }
}

public class TokenProofV2Tests
{
    private static readonly byte[] Cb = new byte[32];
    /// <summary>
    /// Fill 0xFB encodes to sextets 62 and 63, that is '+' and '/', so the Base64url replacement
    /// below really changes the text.
    /// </summary>
    private static string B64(int n, byte fill = 0xFB) => Convert.ToBase64String(Enumerable.Repeat(fill, n).ToArray()).TrimEnd('=');

    [Fact]
    public void AcceptsBase64UrlNoncesAsTheSameBytes()
    {
        var std = PairingCrypto.TokenProofV2("tok", B64(32), B64(32, 1), "dev", Cb);
        Assert.NotNull(std);
        Assert.Equal(std, PairingCrypto.TokenProofV2("tok", B64(32).Replace('+', '-').Replace('/', '_'), B64(32, 1), "dev", Cb));
    }

    [Fact]
    public void RefusesWrongSizedOrMalformedInputs()
    {
        // A 31-byte nonce, non-Base64 text and a 31-byte channel binding each yield null.
        Assert.Null(PairingCrypto.TokenProofV2("tok", B64(31), B64(32), "dev", Cb));
        Assert.Null(PairingCrypto.TokenProofV2("tok", B64(32), "not*base64", "dev", Cb));
        Assert.Null(PairingCrypto.TokenProofV2("tok", B64(32), B64(32), "dev", new byte[31]));
    }
}
