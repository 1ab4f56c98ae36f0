namespace FoldDeck.Core.Vdd;

/// <summary>Who owns the Virtual Display Driver found on this machine.</summary>
public enum VddOwner
{
    /// <summary>No VDD is installed.</summary>
    None,

    /// <summary>FoldDeck's own MttVDD package is already installed.</summary>
    OurExisting,

    /// <summary>Another VDD is installed; FoldDeck does not install over it.</summary>
    Foreign,
}

/// <summary>
/// The ownership check's result: the owner, the published INF and driver version found (null
/// when unknown), why, and whether the VDD device node is present.
/// </summary>
public sealed record VddOwnershipResult(VddOwner Owner, string? InfName, string? DriverVersion, string Reason, bool DevicePresent);

/// <summary>The ownership rules shared by install, configure and uninstall: names, pins and the refusal.</summary>
public static class VddOwnership
{
    /// <summary>Why install and configure stop when a foreign VDD is found.</summary>
    public const string SecondVddRefusal =
        "another Virtual Display Driver is already installed and FoldDeck will not install a second one over it";

    /// <summary>
    /// The pnputil command support can use to remove the package named <paramref name="infName"/>;
    /// null when it is not a published INF name (oemNN.inf).
    /// </summary>
    public static string? LogRecoveryCommand(string? infName)
    {
        var name = infName?.Trim();
        return VddInfText.IsPublishedInfName(name) ? $"pnputil /delete-driver {name} /uninstall /force" : null;
    }

    /// <summary>True when the INF digest is the pinned MttVDD.inf in <see cref="VddBundle"/> (case-insensitive).</summary>
    public static bool IsKnownPinned(string? sha) =>
        sha != null && string.Equals(sha.Trim(), VddBundle.Files["MttVDD.inf"], StringComparison.OrdinalIgnoreCase);

    /// <summary>True when both names are present and equal, ignoring case and surrounding blanks.</summary>
    public static bool SameDriverName(string? a, string? b) =>
        a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The staged (published name, INF SHA-256) entries that are published INFs with the pinned INF bytes.</summary>
    public static IEnumerable<string> OurPublishedInfs(IEnumerable<(string PublishedName, string InfSha256)> staged) =>
        staged.Where(s => VddInfText.IsPublishedInfName(s.PublishedName) && IsKnownPinned(s.InfSha256))
            .Select(s => s.PublishedName);
}
