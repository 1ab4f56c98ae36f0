/*
 * Runs SecureProgramData.Prepare and SecureInstallFlow against FakeDirFs, an in-memory directory
 * table that logs each rename, create and reapply call so tests can assert their order. Prepare
 * checks the root, logs and vdd directories, renames an untrusted one aside under a timestamped
 * name, then reapplies ACLs to trusted ones and creates missing ones, failing if any stays unsafe.
 * The install flow checks driver ownership before Prepare runs.
 */
using FoldDeck.Core.Security;
using FoldDeck.Core.Vdd;
using static FoldDeck.Core.Security.SecureProgramData;

namespace FoldDeck.Core.Tests.Security;

/// <summary>In-memory directories; CreateNew and ReapplyAcl give a locked, protected, admin-owned directory.</summary>
internal sealed class FakeDirFs : ISecureDirFs
{
    /// <summary>
    /// Defaults describe a trusted directory: Administrators owner, no reparse point, protected, no
    /// ACEs.
    /// </summary>
    public sealed record Dir(string Owner = AdministratorsSid, bool Reparse = false, bool Protected = true, AceInfo[]? Aces = null);
    public readonly Dictionary<string, Dir> Dirs = new();
    public readonly List<string> Calls = new();
    public bool RenameFails, HardeningLeavesInheritance;

    public bool Exists(string p) => Dirs.ContainsKey(p);
    public bool IsReparsePoint(string p) => Dirs[p].Reparse;
    public bool IsDirectory(string p) => true;
    public string? OwnerSid(string p) => Dirs[p].Owner;
    public IReadOnlyList<AceInfo> Aces(string p) => Dirs[p].Aces ?? [];
    public bool IsProtected(string p) => Dirs[p].Protected;
    public void Rename(string p, string to)
    {
        Calls.Add("rename " + p);
        if (RenameFails) throw new IOException("in use");
        foreach (var k in Dirs.Keys.Where(k => k == p || k.StartsWith(p + "/")).ToList()) { Dirs[to + k[p.Length..]] = Dirs[k]; Dirs.Remove(k); }
    }
    public void CreateNew(string p, bool ls) { Calls.Add("create " + p); Dirs[p] = Locked(); }
    public void ReapplyAcl(string p, bool ls) { Calls.Add("reapply " + p); Dirs[p] = Locked(); }
    /// <summary>
    /// Hardening leaves one allow ACE for SYSTEM; HardeningLeavesInheritance leaves the result
    /// unprotected to simulate hardening that did not take.
    /// </summary>
    private Dir Locked() => new(Protected: !HardeningLeavesInheritance, Aces: [new AceInfo(SystemSid, true, 0x1F01FF)]);
}

public class SecureProgramDataTests
{
    private const string Pd = "/pd";
    private static readonly DateTime Now = new(2025, 3, 4, 5, 6, 7);
    /// <summary>
    /// The Now value written as yyyyMMddHHmmss after ".untrusted-".
    /// </summary>
    private const string Stamp = ".untrusted-20250304050607";
    /// <summary>
    /// An allow ACE for the built-in Users group with access bit 0x2, which makes a root untrusted.
    /// </summary>
    private static readonly AceInfo UsersWrite = new("S-1-5-32-545", true, 0x2);
    private readonly FakeDirFs _fs = new();
    private SecureDirResult Prepare() => SecureProgramData.Prepare(_fs, Pd, Now, TextWriter.Null);

    [Fact]
    public void SafeDirectoriesAreReHardenedAndMissingOnesCreated()
    {
        // A trusted root is only reapplied; the missing logs and vdd directories are created.
        _fs.Dirs[Root(Pd)] = new();
        var r = Prepare();
        Assert.True(r.Ok);
        Assert.Empty(r.RenamedAside);
        Assert.Equal(["reapply " + Root(Pd), "create " + Logs(Pd), "create " + SecureProgramData.Vdd(Pd)], _fs.Calls);
    }

    [Fact]
    public void UntrustedRootIsRenamedAsideWithItsChildrenAndAllAreCreatedFresh()
    {
        // Root and its logs child are moved aside together, so all three are then created fresh
        // and none reapplied.
        _fs.Dirs[Root(Pd)] = new(Aces: [UsersWrite]);
        _fs.Dirs[Logs(Pd)] = new();
        var r = Prepare();
        Assert.True(r.Ok);
        Assert.Equal([Root(Pd) + Stamp], r.RenamedAside);
        Assert.True(_fs.Exists(Root(Pd) + Stamp + "/logs"));
        Assert.Equal(["rename " + Root(Pd), "create " + Root(Pd), "create " + Logs(Pd), "create " + SecureProgramData.Vdd(Pd)], _fs.Calls);
    }

    [Fact]
    public void ReparsePointIsRefusedAndTakenAsideToAFreeName()
    {
        _fs.Dirs[Root(Pd)] = new();
        _fs.Dirs[Logs(Pd)] = new(Reparse: true);
        // The stamped name is already taken, so the rename falls to the "-1" suffix.
        _fs.Dirs[Logs(Pd) + Stamp] = new();
        Assert.Contains("reparse point", Untrusted(_fs, Logs(Pd)));
        Assert.Equal([Logs(Pd) + Stamp + "-1"], Prepare().RenamedAside);
    }

    [Fact]
    public void ForeignOwnerAndUntrustedWritersAreRefused()
    {
        _fs.Dirs[Root(Pd)] = new(Owner: "S-1-5-21-1-2-3-1001");
        Assert.Contains("not owned", Untrusted(_fs, Root(Pd)));
        var localService = new AceInfo(LocalServiceSid, true, 0x2);
        _fs.Dirs[Root(Pd)] = new(Aces: [new AceInfo("S-1-1-0", false, 0x2), new AceInfo("S-1-1-0", true, 0x1), localService]);
        Assert.Contains(LocalServiceSid, Untrusted(_fs, Root(Pd)));
        _fs.Dirs[SecureProgramData.Vdd(Pd)] = new(Aces: [localService]);
        Assert.Null(Untrusted(_fs, SecureProgramData.Vdd(Pd)));
    }

    [Fact]
    public void BlockedWhenAnUntrustedDirectoryCannotBeRenamed()
    {
        // When the rename throws, Prepare fails and creates nothing.
        _fs.Dirs[Logs(Pd)] = new(Aces: [UsersWrite]);
        _fs.RenameFails = true;
        var r = Prepare();
        Assert.False(r.Ok);
        Assert.Contains("could not be renamed aside", r.Error);
        Assert.DoesNotContain(_fs.Calls, c => c.StartsWith("create"));
    }

    [Fact]
    public void BlockedWhenStillUnsafeAfterHardening()
    {
        // Nothing exists, so all are created, but left inheriting, so Prepare fails.
        _fs.HardeningLeavesInheritance = true;
        var r = Prepare();
        Assert.False(r.Ok);
        Assert.Contains("inherits permissions", r.Error);
    }
}

public class SecureInstallFlowTests
{
    private readonly FakeDirFs _fs = new();
    private static VddOwnershipResult Owner(VddOwner o) => new(o, null, null, "r", false);
    /// <summary>
    /// The callback returns 42 only for an Ok result, showing whether the flow reached it.
    /// </summary>
    private int Run(VddOwner o) => SecureInstallFlow.Run(() => Owner(o), _fs, "/pd", DateTime.UnixEpoch, TextWriter.Null, r => r.Ok ? 42 : -1);

    [Fact]
    public void RefusesOverAForeignDriverBeforeTouchingProgramData()
    {
        // A foreign driver stops the flow before any directory call.
        Assert.Equal(SecureInstallFlow.ForeignVddExit, Run(VddOwner.Foreign));
        Assert.Empty(_fs.Calls);
    }

    [Fact]
    public void RefusesWhenProgramDataCannotBeSecured()
    {
        _fs.HardeningLeavesInheritance = true;
        Assert.Equal(SecureInstallFlow.InsecureProgramDataExit, Run(VddOwner.OurExisting));
    }

    [Fact]
    public void ProceedsWithThePreparedDirectories() => Assert.Equal(42, Run(VddOwner.None));
}
