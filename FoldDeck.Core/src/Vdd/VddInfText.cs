using System.Text;
using System.Text.RegularExpressions;

namespace FoldDeck.Core.Vdd;

/// <summary>
/// Pure text facts from an inventory line or an .inf document — shared verbatim
/// by VddDriverRemoval (deletion gate) and VddInventory (SnapshotInstall) so the
/// two cannot disagree about what an INF says.
/// </summary>
public static class VddInfText
{
    /// <summary>
    /// Decode a file's bytes the way those files are encoded on disk: UTF-16LE
    /// with a BOM is common for a genuinely OEM-authored Windows INF (and some
    /// inventory/staging exports) — reading those bytes as Latin-1 would put a
    /// NUL after every ASCII character, and nothing would ever match "CatalogFile
    /// = mttvdd.cat" or "mttvdd.inf_" again. Any other file is returned as
    /// Latin-1, preserving the byte-for-byte view.
    /// </summary>
    public static string Decode(byte[] bytes)
    {
        if (bytes.Length > 1 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        {
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        }

        return Encoding.Latin1.GetString(bytes);
    }

    /// <summary>
    /// The CatalogFile named by [Version] — the NTamd64 one when both forms are
    /// present, because that is the catalog file this project targets. Only a
    /// bare filename is returned (an INF names a catalog in its own directory).
    /// </summary>
    public static string? CatalogFile(string infText)
    {
        var inVersion = false;
        string? catalog = null;
        string? catalogNtAmd64 = null;
        foreach (var raw in infText.Split('\n'))
        {
            var line = raw.Trim().TrimEnd('\r');
            var semi = line.IndexOf(';');
            if (semi >= 0)
            {
                line = line[..semi].Trim();
            }

            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('['))
            {
                inVersion = line.Equals("[Version]", StringComparison.OrdinalIgnoreCase);

                continue;
            }

            if (!inVersion)
            {
                continue;
            }

            var eq = line.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }

            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim().Trim('"');
            if (value.Length == 0 || value.IndexOfAny(['\\', '/', ':']) >= 0)
            {
                continue;
            }

            if (key.Equals("CatalogFile", StringComparison.OrdinalIgnoreCase))
            {
                catalog = value;
            }
            else if (key.Equals("CatalogFile.NTamd64", StringComparison.OrdinalIgnoreCase))
            {
                catalogNtAmd64 = value;
            }
        }

        return catalogNtAmd64 ?? catalog;
    }

    /// <summary>
    /// The Original Name a driver-store package id starts with: everything up
    /// to and including ".inf" of the first ".inf_" — null when the id has no
    /// ".inf_" after at least one character.
    /// </summary>
    public static string? OriginalNameFromPackageId(string packageId)
    {
        var i = packageId.IndexOf(".inf_", StringComparison.OrdinalIgnoreCase);

        return i <= 0 ? null : packageId[..(i + 4)];
    }

    /// <summary>
    /// The <c>%windir%\System32\DriverStore\FileRepository\&lt;packageId&gt;</c>
    /// directory for ANY valid package id — null when <paramref name="windowsDir"/>
    /// is empty/whitespace or <paramref name="packageId"/> is not a valid
    /// package id (<see cref="IsPackageId"/>).
    /// </summary>
    public static string? DriverStoreFolder(string? windowsDir, string packageId)
    {
        if (string.IsNullOrWhiteSpace(windowsDir) || !IsPackageId(packageId))
        {
            return null;
        }

        return windowsDir.TrimEnd('\\', '/') + @"\System32\DriverStore\FileRepository\" + packageId;
    }

    /// <summary>
    /// The package-id folder a driver-store INF lives under, when
    /// <paramref name="driverStoreInfPath"/> is exactly
    /// <c>%windir%\System32\DriverStore\FileRepository\&lt;packageId&gt;\&lt;leaf&gt;.inf</c>.
    /// Anything else is not treated as a path inside the driver store's
    /// package folders at all.
    /// </summary>
    public static string? DriverStoreFolderOf(string? windowsDir, string? driverStoreInfPath)
    {
        if (string.IsNullOrWhiteSpace(windowsDir) || string.IsNullOrEmpty(driverStoreInfPath))
        {
            return null;
        }

        var root = windowsDir.TrimEnd('\\', '/') + @"\System32\DriverStore\FileRepository\";
        if (!driverStoreInfPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var parts = driverStoreInfPath[root.Length..].Split('\\');
        if (parts.Length != 2 || !IsPackageId(parts[0]) || !IsPlainFileName(parts[1]) || !parts[1].EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return root + parts[0];
    }

    /// <summary>
    /// True for a single plain filename segment: not empty/whitespace, not ".",
    /// no "..", no path separators, drive qualifiers, wildcards or other invalid
    /// filename characters, and no control chars.
    /// </summary>
    public static bool IsPlainFileName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name != "." && !name.Contains("..", StringComparison.Ordinal) &&
        name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) < 0 &&
        !name.Any(char.IsControl);

    /// <summary>
    /// True for a driver-store package id: a plain name + ".inf_" +
    /// alphanumeric hash + "_" + hex digits, case-insensitive, with no ".."
    /// anywhere.
    /// </summary>
    public static bool IsPackageId(string? packageId)
    {
        return packageId != null && !packageId.Contains("..", StringComparison.Ordinal) &&
            Regex.IsMatch(packageId, @"\A[^\\/:*?""<>|\x00-\x1f]+\.inf_[A-Za-z0-9]+_[0-9A-Fa-f]+\z",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// True unless <paramref name="packageId"/> is a package id
    /// (<see cref="IsPackageId"/>) whose Original Name
    /// (<see cref="OriginalNameFromPackageId"/>) is not <c>mttvdd.inf</c>.
    /// </summary>
    public static bool UnreadableKeyMayBeOurs(string? packageId)
    {
        return !IsPackageId(packageId) || VddOwnership.SameDriverName(OriginalNameFromPackageId(packageId), VddPackageIdentity.OriginalInfName);
    }

    /// <summary>True for a published driver-store INF name ("oemNN.inf"); file stems are not accepted.</summary>
    public static bool IsPublishedInfName(string? name)
    {
        return name != null && Regex.IsMatch(name, @"\Aoem[0-9]{1,5}\.inf\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
