using System.Collections.Generic;

namespace FoldDeck.Core.Vdd;

public sealed record DriverPackageKey(string Id, bool Readable, string Published, string InfName, string Provider, string OemPath);
/// <summary>
/// RootReadable false means the package store itself could not be read, so Keys cannot be relied
/// on.
/// </summary>
public sealed record DriverPackagesView(bool RootReadable, IEnumerable<DriverPackageKey> Keys);
public sealed record InfOriginalFileInfo(string OriginalInfName, string OriginalCatalogName);
/// <summary>
/// PublishedName and InfSha256 pair each matching installation file with its hash; Unreadable lists
/// files whose details could not be read.
/// </summary>
public sealed record OemInfScan(IReadOnlyList<(string PublishedName, string InfSha256)> MttVdd, IReadOnlyList<string> Unreadable);
