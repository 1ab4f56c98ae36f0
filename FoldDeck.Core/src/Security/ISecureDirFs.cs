namespace FoldDeck.Core.Security;

/// <summary>
/// The file system as <see cref="SecureProgramData"/> sees it: existence, reparse points, owner
/// SID and ACEs of a directory, and the few changes the gate makes (rename aside, create locked,
/// re-apply the locked ACL). localServiceModify grants LocalService modify rights (the vdd
/// directory).
/// </summary>
public interface ISecureDirFs
{
    bool Exists(string path);
    bool IsReparsePoint(string path);
    bool IsDirectory(string path);
    string? OwnerSid(string path);
    IReadOnlyList<AceInfo> Aces(string path);
    /// <summary>True when the directory does not inherit ACEs from its parent.</summary>
    bool IsProtected(string path);
    void Rename(string path, string newPath);
    void CreateNew(string path, bool localServiceModify);
    void ReapplyAcl(string path, bool localServiceModify);
}
