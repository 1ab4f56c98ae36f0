using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace FoldDeck.Core.Vdd;

/// <summary>Drift guard for the bundled MttVDD driver, enforced before any install or uninstall touches it.</summary>
public static class VddBundle
{
    /// <summary>The pinned release the binaries came from.</summary>
    public const string ReleaseTag = "25.7.23";

    /// <summary>Expected SHA-256 of each bundled driver file.</summary>
    public static readonly IReadOnlyDictionary<string, string> Files =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["MttVDD.dll"] = "c9ca837f57a98fbd43bc416a7f535a95843626e7759eaf85cf0cd7ce334dbb05",
            ["MttVDD.inf"] = "550d211fe481e74dfe3f9d724ed78be48b3a9113405965d683d9373e8d672f5d",
            ["mttvdd.cat"] = "08a0093fc9b2e32b287a6f8a77ca4de0a31830d29fc33d2b13a918dc859468f6",
        };

    /// <summary>The release archive the files came from, and its SHA-256.</summary>
    public const string ZipName = "VirtualDisplayDriver-x86.Driver.Only.zip";

    public const string ZipSha256 = "e24210692b442b39af763536330ce78b423f19342b7a7792c26de3944e418b3a";

    /// <summary>The INF's <c>DriverVer</c> version of the pinned driver.</summary>
    public const string DriverVer = "11.30.4.434";

    /// <summary>Fails with <see cref="InvalidDataException"/>, naming the first problem.</summary>
    public static void Verify(string folder)
    {
        // Files are checked one at a time and the first missing or mismatched file throws. Extra
        // files in the folder are not examined.
        foreach (var (name, expected) in Files)
        {
            var path = Path.Combine(folder, name);
            if (!File.Exists(path))
                throw new InvalidDataException($"Display driver bundle is incomplete: {name} is missing. Reinstall FoldDeck from folddeck.example.");
            var actual = Sha256(path);
            // Compared case-insensitively, so an expected hash in either hex case matches the
            // lowercase result of Sha256.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Display driver file {name} failed its integrity check (SHA-256 {actual}, expected {expected}). Installation was stopped. Reinstall FoldDeck from folddeck.example.");
        }
    }

    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Returns 64 lowercase hex characters. The file is hashed as a stream, so it is never
        // loaded whole into memory.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Whether an installed driver has the pin's major version and is at least the pin.</summary>
    public static bool IsCompatible(string installedDriverVer)
        => Version.TryParse(installedDriverVer, out var installed)
        && Version.TryParse(DriverVer, out var bundle)
        && installed.Major == bundle.Major
        && installed >= bundle;
}
