namespace FoldDeck.Core.Vdd;

/// <summary>
/// What is known about one mttvdd.inf_ package in the driver store, in the
/// terms of VddPackageIdentity.Verify: four INF/catalog fields that must all be
/// readable and pinned, and a registration flag that must be a
/// confirmed true.
/// </summary>
public sealed record DriverStoreEntry(string PublishedName, bool InfPresent, string? InfSha256,
    bool PackageRegistered, string? OriginalName, string? Provider, string? CatalogSha256,
    bool RegistrationUnknown = false, string? DriverStorePath = null)
{
    /// <summary>Definitively no trace: removed from %windir%\INF and the driver store both confirmed.</summary>
    public bool Absent => !InfPresent && !PackageRegistered && !RegistrationUnknown;

    public static DriverStoreEntry Missing(string publishedName) =>
        new(publishedName, false, null, false, null, null, null);
}
