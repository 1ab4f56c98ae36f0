/*
 * Tests how a published INF name such as oem5.inf is resolved to its driver-store package, using
 * fakes for the SetupAPI calls, the registry roots and the file system. Each test seeds the three
 * fakes, then calls Lookup or FindPackage and checks the entry's flags or path, or the verdict
 * that VddPackageIdentity.Verify derives from the entry. _db.Read records which roots were read,
 * so a test can assert that a path never touched the registry. A SetupAPI location is used when
 * one is returned; otherwise the registry scan over the two DriverPackages roots serves as the
 * fallback. An unreadable root or a failing SetupAPI call yields unknown rather than absent.
 */
using System.Text;
using FoldDeck.Core.Vdd;
using static FoldDeck.Core.Tests.VddTests.FakeDb;

namespace FoldDeck.Core.Tests.VddTests;

public class VddDriverStoreLookupTests
{
    /// <summary>
    /// Inf is the published copy under the Windows folder; Id has the shape of a package folder
    /// name: the original INF name, the architecture, then a hex suffix.
    /// </summary>
    private const string Win = @"C:\Windows\", Inf = @"C:\Windows\INF\oem5.inf", Id = "mttvdd.inf_amd64_1a2b3c4d";
    private const string Folder = @"C:\Windows\System32\DriverStore\FileRepository\" + Id;
    /// <summary>
    /// Both roots come from the production key list, so these tests follow its order, which is the
    /// order FindPackage reads them.
    /// </summary>
    private static readonly string Root1 = VddDriverStoreLookup.DriverPackagesKeys[0], Root2 = VddDriverStoreLookup.DriverPackagesKeys[1];
    private readonly FakeSetupApi _api = new();
    private readonly FakeDb _db = new();
    private readonly FakeFiles _fs = new();

    private DriverStoreEntry Lookup() => VddDriverStoreLookup.Lookup("oem5.inf", Win, _api, _db, _fs, TextWriter.Null);
    private VddDriverStoreLookup.PackageMatch Find() => VddDriverStoreLookup.FindPackage(_db, "oem5.inf", TextWriter.Null);
    /// <summary>
    /// The first argument true marks the root as listable; FindIsUnknownForAnUnlistableRoot passes
    /// false instead.
    /// </summary>
    private static DriverPackagesView View(params DriverPackageKey[] keys) => new(true, keys);

    /// <summary>
    /// The published INF is present and both store copies hash to the values FakeStore expects, so
    /// a resolved entry can verify as Ours.
    /// </summary>
    private void StoreCopy()
    {
        _fs.Sha[Inf] = "published";
        _fs.Sha[Folder + @"\mttvdd.inf"] = FakeStore.InfSha;
        _fs.Sha[Folder + @"\mttvdd.cat"] = FakeStore.CatSha;
    }

    [Fact]
    public void RegistryFallbackResolvesTheStoreCopyWhenSetupApiCannot()
    {
        StoreCopy();
        // The unrelated oem3.inf key is skipped, and OEM5.INF still matches the lower-case name
        // being looked up.
        _db.Roots[Root1] = View(Key("other.inf_amd64_aa11", "oem3.inf"), Key(Id, "OEM5.INF"));
        var e = Lookup();
        Assert.Equal(Folder + @"\mttvdd.inf", e.DriverStorePath);
        Assert.Equal(PublishedInfVerdict.Ours, VddPackageIdentity.Verify(e).Verdict);
    }

    [Fact]
    public void SetupApiLocationIsUsedWithTheInfsOwnCatalogFile()
    {
        StoreCopy();
        // The store INF starts with a UTF-16 little-endian BOM and names its own catalog, which is
        // the file whose hash must match for the verdict to be Ours.
        _fs.Bytes[Folder + @"\mttvdd.inf"] = [0xFF, 0xFE, .. Encoding.Unicode.GetBytes("[Version]\r\nCatalogFile=mttvdd.cat\r\n")];
        _api.Location = Folder + @"\mttvdd.inf";
        _api.Original = new InfOriginalFileInfo("mttvdd.inf", "");
        var e = Lookup();
        Assert.Equal(PublishedInfVerdict.Ours, VddPackageIdentity.Verify(e).Verdict);
        // A SetupAPI location inside the repository is enough, so no registry root is read.
        Assert.Empty(_db.Read);
    }

    [Fact]
    public void LocationOutsideTheFileRepositoryIsRegisteredButNotHashed()
    {
        StoreCopy();
        // Outside FileRepository no package folder can be derived, so the package counts as
        // registered but carries no hashes, and Verify cannot confirm it.
        _api.Location = @"C:\Temp\mttvdd.inf";
        var e = Lookup();
        Assert.True(e.PackageRegistered);
        Assert.Null(e.InfSha256);
        Assert.Equal(PublishedInfVerdict.Unverified, VddPackageIdentity.Verify(e).Verdict);
    }

    [Fact]
    public void PresentInfThatNothingMapsIsUnknown()
    {
        _fs.Sha[Inf] = "published";
        // The root is listable but empty while the INF exists, which gives RegistrationUnknown
        // rather than Absent.
        _db.Roots[Root1] = View();
        Assert.True(Lookup().RegistrationUnknown);
    }

    [Fact]
    public void MissingInfWithAConfirmedNotFoundIsAbsent()
    {
        // The unreadable key names another package, so it can be ruled out and the missing INF is
        // reported as Absent.
        _db.Roots[Root1] = View(Key("other.inf_amd64_aa11", "oem3.inf", readable: false));
        Assert.True(Lookup().Absent);
    }

    [Fact]
    public void MissingInfWithAnUnreadableKeyThatMayBeOursIsNotAbsent()
    {
        // An unreadable key carrying our package id cannot be excluded, so the entry is not Absent
        // and Verify stays Unverified.
        _db.Roots[Root1] = View(Key(Id, "", readable: false));
        var e = Lookup();
        Assert.False(e.Absent);
        Assert.Equal(PublishedInfVerdict.Unverified, VddPackageIdentity.Verify(e).Verdict);
    }

    [Fact]
    public void MissingInfWithAFailingSetupApiIsUnknownWithoutARegistryScan()
    {
        _api.Throw = true;
        var e = Lookup();
        Assert.True(e.RegistrationUnknown);
        Assert.Empty(_db.Read);
    }

    [Fact]
    public void MissingInfThatSetupApiStillLocatesIsRegistered()
    {
        _api.Location = Folder + @"\mttvdd.inf";
        Assert.True(Lookup().PackageRegistered);
    }

    [Fact]
    public void NotAPublishedNameIsMissing()
    {
        // mttvdd.inf is not an oemN.inf name, so Lookup reports Absent before any registry root is
        // read.
        Assert.True(VddDriverStoreLookup.Lookup("mttvdd.inf", Win, _api, _db, _fs, TextWriter.Null).Absent);
        Assert.Empty(_db.Read);
    }

    [Fact]
    public void FindReadsTheSecondRootWhenTheFirstIsAbsent()
    {
        // Root1 has no view in the fake, so it counts as missing and the search moves on to Root2.
        _db.Roots[Root2] = View(Key(Id, "oem5.inf"));
        var m = Find();
        Assert.True(m.Registered);
        Assert.Equal(Root2, m.KeyPath);
    }

    [Fact]
    public void FindStopsUnknownAtAnUnreadableFirstRoot()
    {
        _db.Throws = Root1;
        _db.Roots[Root2] = View(Key(Id, "oem5.inf"));
        // Reading Root1 throws, so the match is unknown at Root1 and the registered package in
        // Root2 is never reached.
        Assert.Equal(new VddDriverStoreLookup.PackageMatch(false, true, null, Root1), Find());
    }

    [Fact]
    public void FindIsUnknownForAnUnlistableRoot()
    {
        _db.Roots[Root1] = new DriverPackagesView(false, []);
        Assert.True(Find().MaybeOurs);
    }

    [Fact]
    public void FindIsUnknownWhenNoRootExists()
    {
        var m = Find();
        Assert.True(m.MaybeOurs);
        // With neither root present, both are read in order and the result stays MaybeOurs.
        Assert.Equal([Root1, Root2], _db.Read);
    }
}
