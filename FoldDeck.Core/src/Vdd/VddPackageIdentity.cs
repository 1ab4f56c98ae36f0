using System.Collections.ObjectModel;

namespace FoldDeck.Core.Vdd;

/// <summary>
/// The digest-pinned identity of OUR MttVDD driver package and the rule
/// Verify applies to any candidate published package.
/// </summary>
public static class VddPackageIdentity
{
    /// <summary>MttVDD's mttvdd.inf, as it ships.</summary>
    public const string OriginalInfName = "mttvdd.inf";
    public const string Provider = "MikeTheTech";

    /// <summary>Our mttvdd.cat, pinned in VddBundle.</summary>
    public static string OurCatSha256 => VddBundle.Files["mttvdd.cat"];

    /// <summary>
    /// The catalog digests accepted as OUR signed build: the pinned mttvdd.cat.
    /// This is an allowlist tier only: membership alone never makes a package
    /// ours.
    /// </summary>
    public static IReadOnlyList<string> KnownPinnedCatSha256 { get; } =
        new ReadOnlyCollection<string>([OurCatSha256]);

    /// <summary>True when the catalog digest is one of <see cref="KnownPinnedCatSha256"/> (case-insensitive).</summary>
    public static bool IsKnownPinnedCat(string? sha) =>
        sha != null && KnownPinnedCatSha256.Contains(sha, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Four-field identity matching over a driver-store / inventory entry:
    /// <see cref="PublishedInfVerdict.Ours"/> only when Original Name,
    /// Provider, the INF hash and the catalog hash match FoldDeck's package.
    /// <see cref="PublishedInfVerdict.Absent"/> when the oemNN no longer exists.
    /// <see cref="PublishedInfVerdict.Unverified"/> when the entry cannot be
    /// established (unreadable fields, registration not confirmed): the caller
    /// must not act. Any field that is readable but does not match makes the
    /// package Foreign.
    /// </summary>
    public static (PublishedInfVerdict Verdict, string Reason) Verify(DriverStoreEntry e)
    {
        if (e.Absent)
        {
            return (PublishedInfVerdict.Absent, e.PublishedName + ": not in %windir%\\INF and no driver package registered");
        }

        // Absent means removed from %windir%\INF AND not registered (both
        // confirmed). Partial = at least one confirmed true and the other
        // unknown/false: do NOT delete anything — Unverified, reason distinguishes.
        if (!e.InfPresent && !e.PackageRegistered)
        {
            return (PublishedInfVerdict.Unverified, e.PublishedName + ": not in %windir%\\INF, but its absence from the driver store is not confirmed");
        }

        if (!e.InfPresent)
        {
            return (PublishedInfVerdict.Unverified, e.PublishedName + ": the driver store still knows it but its INF is missing from %windir%\\INF");
        }

        if (!e.PackageRegistered)
        {
            return (PublishedInfVerdict.Unverified, e.PublishedName + (e.RegistrationUnknown
                ? ": driver-store location unknown (SetupAPI failed, registry not-found = unknown)"
                : ": in %windir%\\INF, but no driver package registered"));
        }

        var mismatches = new List<string>();
        var unknown = new List<string>();
        Check("Original Name", e.OriginalName, v => VddOwnership.SameDriverName(v, OriginalInfName), OriginalInfName);
        Check("Provider", e.Provider, v => string.Equals(v.Trim(), Provider, StringComparison.OrdinalIgnoreCase), Provider);
        Check("INF SHA-256", e.InfSha256, VddOwnership.IsKnownPinned, "a pinned MttVDD.inf");
        Check("catalog SHA-256", e.CatalogSha256, IsKnownPinnedCat, "a pinned mttvdd.cat");

        if (mismatches.Count > 0)
        {
            return (PublishedInfVerdict.Foreign, e.PublishedName + ": not FoldDeck's MttVDD package: " + string.Join("; ", mismatches.Concat(unknown)));
        }

        if (unknown.Count > 0)
        {
            return (PublishedInfVerdict.Unverified, e.PublishedName + ": identity not verifiable: " + string.Join("; ", unknown));
        }

        return (PublishedInfVerdict.Ours, e.PublishedName + ": " + OriginalInfName + " / " + Provider + " / pinned INF and catalog"
            + (e.DriverStorePath != null ? " (" + e.DriverStorePath + ")" : ""));

        void Check(string what, string? actual, Func<string, bool> ok, string expected)
        {
            if (actual == null)
            {
                unknown.Add(what + " unreadable");
            }
            else if (!ok(actual))
            {
                mismatches.Add(what + " '" + actual + "' (expected " + expected + ")");
            }
        }
    }
}
