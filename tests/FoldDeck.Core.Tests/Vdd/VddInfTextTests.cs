/*
 * Tests the text helpers used for driver INF handling, and the checks on the bundled driver files.
 * VddInfText decodes INF bytes, reads the catalog name from the [Version] section, and checks the
 * shape of driver-store paths, package ids, published oemN.inf names and plain file names; each
 * test pairs accepted inputs with near misses. VddBundleTests create a temporary directory for
 * each test instance and delete it in Dispose. They check that Verify reports missing or altered
 * files, and how IsCompatible compares version strings.
 */
using System.Text;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Core.Tests.VddTests;

public class VddInfTextTests
{
    private const string Repo = @"C:\Windows\System32\DriverStore\FileRepository\";

    [Fact]
    public void DecodeReadsUtf16WithBomAndLatin1Otherwise()
    {
        // With an FF FE BOM the bytes decode as UTF-16; without one each byte maps to a single
        // character, so 0xE9 becomes é.
        Assert.Equal("Cat=é", VddInfText.Decode([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("Cat=é")]));
        Assert.Equal("Cat=\u00e9", VddInfText.Decode([(byte)'C', (byte)'a', (byte)'t', (byte)'=', 0xE9]));
    }

    [Fact]
    public void CatalogFilePrefersNtAmd64InsideVersionOnly()
    {
        // The NTamd64 entry in [Strings] before [Version], and the plain entry after it, are
        // ignored. Inside [Version] the NTamd64 entry wins over the generic one, with spaces, the
        // trailing comment and the quotes stripped.
        const string inf = "[Strings]\nCatalogFile.NTamd64=strings.cat\n[Version]\r\nCatalogFile = generic.cat ; comment\r\n"
                           + "CatalogFile.NTamd64 = \"mttvdd.cat\"\r\n[Strings]\nCatalogFile=late.cat\n";
        Assert.Equal("mttvdd.cat", VddInfText.CatalogFile(inf));
        // The section name matches in lower case, and an NTamd64 value holding a relative path is
        // passed over in favour of the generic name.
        Assert.Equal("generic.cat", VddInfText.CatalogFile("[version]\nCatalogFile=generic.cat\nCatalogFile.NTamd64=..\\x.cat"));
    }

    [Fact]
    public void DriverStoreFolderOfAcceptsOnlyTheExactShape()
    {
        // Only a file ending in .inf directly inside a package-id folder under this Windows
        // folder's FileRepository yields its folder. A subfolder, another extension, a folder that
        // is not an id or a different drive each give null.
        Assert.Equal(Repo + "mttvdd.inf_amd64_ab12", VddInfText.DriverStoreFolderOf(@"C:\Windows\", Repo + @"mttvdd.inf_amd64_ab12\MttVDD.inf"));
        Assert.Null(VddInfText.DriverStoreFolderOf(@"C:\Windows", Repo + @"mttvdd.inf_amd64_ab12\sub\MttVDD.inf"));
        Assert.Null(VddInfText.DriverStoreFolderOf(@"C:\Windows", Repo + @"mttvdd.inf_amd64_ab12\MttVDD.cat"));
        Assert.Null(VddInfText.DriverStoreFolderOf(@"C:\Windows", Repo + @"not-a-package\MttVDD.inf"));
        Assert.Null(VddInfText.DriverStoreFolderOf(@"D:\Windows", Repo + @"mttvdd.inf_amd64_ab12\MttVDD.inf"));
    }

    [Fact]
    public void PackageIdsAndTheirOriginalNames()
    {
        Assert.True(VddInfText.IsPackageId("MTTVDD.INF_AMD64_Ab12fe"));
        // The suffix after _amd64_ must be hex, and a path prefix is refused even with a valid id
        // after it.
        Assert.False(VddInfText.IsPackageId("mttvdd.inf_amd64_xyz"));
        Assert.False(VddInfText.IsPackageId(@"..\mttvdd.inf_amd64_ab12"));
        Assert.Equal("mttvdd.inf", VddInfText.OriginalNameFromPackageId("mttvdd.inf_amd64_ab12"));
        // The original name is the part before _amd64_; an id with nothing before .inf gives null.
        Assert.Null(VddInfText.OriginalNameFromPackageId(".inf_amd64_ab12"));
    }

    [Fact]
    public void UnreadableKeyMayBeOursUnlessItNamesAnotherPackage()
    {
        // A key name that is not a package id cannot be ruled out; only an id belonging to another
        // INF can.
        Assert.True(VddInfText.UnreadableKeyMayBeOurs("{garbled}"));
        Assert.True(VddInfText.UnreadableKeyMayBeOurs("mttvdd.inf_amd64_ab12"));
        Assert.False(VddInfText.UnreadableKeyMayBeOurs("other.inf_amd64_ab12"));
    }

    [Fact]
    public void PublishedInfNamesAreOemNumberInfOnly()
    {
        Assert.True(VddInfText.IsPublishedInfName("OEM12.inf"));
        Assert.False(VddInfText.IsPublishedInfName("oem12"));
        // The number has a length limit: oem12 passes but oem123456 is refused, and the .inf
        // extension is required.
        Assert.False(VddInfText.IsPublishedInfName("oem123456.inf"));
        Assert.False(VddInfText.IsPublishedInfName(@"x\oem1.inf"));
    }

    [Fact]
    public void PlainFileNamesRefusePathsAndDots()
    {
        Assert.True(VddInfText.IsPlainFileName("mttvdd.cat"));
        // Double dots, a drive prefix and a blank name are each refused.
        Assert.False(VddInfText.IsPlainFileName("a..cat"));
        Assert.False(VddInfText.IsPlainFileName("c:x.cat"));
        Assert.False(VddInfText.IsPlainFileName(" "));
    }
}

public class VddBundleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vddbundle").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void VerifyNamesAMissingFile()
    {
        // In an empty directory, the message names MttVDD.dll as missing.
        var ex = Assert.Throws<InvalidDataException>(() => VddBundle.Verify(_dir));
        Assert.Contains("MttVDD.dll is missing", ex.Message);
    }

    [Fact]
    public void VerifyRefusesAFileWithTheWrongDigest()
    {
        // Every expected file exists but with the wrong content, so only the digest check can
        // fail.
        foreach (var name in VddBundle.Files.Keys) File.WriteAllText(Path.Combine(_dir, name), "tampered");
        var ex = Assert.Throws<InvalidDataException>(() => VddBundle.Verify(_dir));
        Assert.Contains("failed its integrity check", ex.Message);
    }

    [Fact]
    public void CompatibleMeansSameMajorAndAtLeastThePin()
    {
        Assert.True(VddBundle.IsCompatible("11.31.0.0"));
        Assert.False(VddBundle.IsCompatible("11.30.4.433"));
        Assert.False(VddBundle.IsCompatible("12.0.0.0"));
        Assert.False(VddBundle.IsCompatible("junk"));
    }
}
