using System.Security.AccessControl;
using System.Security.Principal;

namespace FoldDeck.Core.Security;

/// <summary>
/// Mask holds the raw access bits of one ACE; InheritOnly marks an ACE that applies only to
/// children.
/// </summary>
public sealed record AceInfo(string Sid, bool Allow, uint Mask, bool InheritOnly = false);

public sealed record SecureDirResult(
    bool Ok,
    string? Error,
    IReadOnlyList<string> RenamedAside);   // where untrusted directories were moved, in the order they were moved

/// <summary>
/// The ProgramData gate: our ProgramData directories must not be writable by anyone but trusted
/// system principals, and we must never act on data that isn't really ours. Everything here is
/// driven by the ACE list and owner SID that <see cref="ISecureDirFs"/> reports.
/// </summary>
public static class SecureProgramData
{
    public const string SystemSid = "S-1-5-18";
    public const string AdministratorsSid = "S-1-5-32-544";
    public const string LocalServiceSid = "S-1-5-19";
    /// <summary>
    /// The well-known service SID derived from the TrustedInstaller service name.
    /// </summary>
    public const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";   // NT SERVICE\TrustedInstaller

    /// <summary>The rights the gate is about (0x500D0156): WriteData/AddFile,
    /// AppendData/AddSubdirectory, WriteExtendedAttributes, DeleteChild, WriteAttributes,
    /// Delete, WriteDAC, WriteOwner, GenericAll, GenericWrite.</summary>
    public const uint UnsafeMask = 0x500D_0156;

    public static string Root(string programData) => Path.Combine(programData, "FoldDeck");
    public static string Logs(string programData) => Path.Combine(Root(programData), "logs");
    public static string Vdd(string programData) => Path.Combine(Root(programData), "vdd");

    private static bool IsVdd(string path) =>
        string.Equals(Path.GetFileName(path.TrimEnd('\\', '/')), "vdd", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SID of the first allow ACE that is NOT SYSTEM, Administrators, or TrustedInstaller and carries any
    /// unsafe bit, else null. On a <c>vdd</c> directory LocalService is trusted as well.
    /// </summary>
    public static string? UnsafeWriter(IEnumerable<AceInfo> aces, bool isVdd)
    {
        // Only allow ACEs count; deny ACEs never make a directory unsafe, and the first matching
        // writer is the one reported.
        return aces.FirstOrDefault(a =>
            a.Allow &&
            (a.Mask & UnsafeMask) != 0 &&
            a.Sid is not (SystemSid or AdministratorsSid or TrustedInstallerSid) &&
            !(isVdd && a.Sid == LocalServiceSid))?.Sid;
    }

    /// <summary>
    /// Null when the directory is one our elevated paths may read from; else a short reason.
    /// We never follow a reparse point (a junction can point at a writable place another user left),
    /// and never trust a directory another account owns. Missing is fine — <see cref="Prepare"/>
    /// will create it itself.
    /// </summary>
    public static string? Untrusted(ISecureDirFs fs, string path)
    {
        if (!fs.Exists(path)) return null;
        // Checked before the owner and ACLs, because those calls would otherwise describe the
        // target of the link.
        if (fs.IsReparsePoint(path)) return "is a reparse point (symlink/junction)";
        if (!fs.IsDirectory(path)) return "is not a directory";
        var owner = fs.OwnerSid(path);
        // Only Administrators or SYSTEM may own it; any other owner could rewrite the DACL
        // regardless of its contents.
        if (owner is not (AdministratorsSid or SystemSid))
            return "is not owned by Administrators/SYSTEM";
        var writer = UnsafeWriter(fs.Aces(path), IsVdd(path));
        return writer is null ? null : $"grants write access to {writer}";
    }

    /// <summary>
    /// Prepares all three directories: any that is not ours is renamed aside, then each is either
    /// re-hardened or created and checked again. Returns Ok=false with a message if an untrusted
    /// directory couldn't be renamed aside or a directory is still not trusted after hardening;
    /// the caller must then refuse to proceed.
    /// </summary>
    public static SecureDirResult Prepare(ISecureDirFs fs, string programData, DateTime now, TextWriter log)
    {
        var renamed = new List<string>();
        var dirs = new[] { Root(programData), Logs(programData), Vdd(programData) };
        // Holds directories that already existed and passed the check; they are re-hardened in
        // place instead of recreated.
        var existingSafe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in dirs)
        {
            var problem = Untrusted(fs, path);
            if (problem is null)
            {
                if (fs.Exists(path)) existingSafe.Add(path);
                continue;
            }
            var stamp = now.ToString("yyyyMMddHHmmss",
                System.Globalization.CultureInfo.InvariantCulture);
            var aside = path + ".untrusted-" + stamp;
            // `.untrusted-<stamp>` may already exist; append a counter so each
            // rename-aside lands somewhere not already used.
            var attempt = 1;
            // Example: if "logs.untrusted-20240101120000" is taken, the next tries are "-1", then
            // "-2", and so on.
            while (fs.Exists(aside)) { aside = $"{path}.untrusted-{stamp}-{attempt}"; attempt++; }
            try { fs.Rename(path, aside); }
            catch (Exception ex)
            {
                var e = $"BLOCKED: {path} {problem} and could not be renamed aside ({ex.Message}). Nothing was changed.";
                log.WriteLine("secure-dirs: " + e);
                return new SecureDirResult(false, e, renamed);
            }
            log.WriteLine($"secure-dirs: {path} {problem}; renamed aside to {aside}");
            renamed.Add(aside);
            // Renaming a parent moves its children with it, so safe children of it no longer exist
            // at their path and must be created fresh.
            existingSafe.RemoveWhere(p => p.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
        // Second pass: harden or create each directory, then check it again.
        foreach (var path in dirs)
        {
            // Root comes first in the array, so it exists before logs and vdd are created inside
            // it.
            if (existingSafe.Contains(path)) fs.ReapplyAcl(path, IsVdd(path)); else fs.CreateNew(path, IsVdd(path));
            // A link planted between the checks and the create is refused.
            string? final = null;
            // Passing the ownership and ACE check is not enough; a directory that still inherits
            // ACEs from its parent is refused.
            if (fs.Exists(path)) final = Untrusted(fs, path) ?? (fs.IsProtected(path) ? null : "inherits permissions");
            else final = "was not created";
            if (final != null)
            {
                var e = $"BLOCKED: {path} {final} after hardening (changed between check and create). Nothing was written.";
                log.WriteLine("secure-dirs: " + e);
                return new SecureDirResult(false, e, renamed);
            }
        }
        // Ok results may still list renamed directories, which the caller can report.
        return new SecureDirResult(true, null, renamed);
    }
}
