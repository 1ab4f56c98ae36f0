/*
 * In-memory implementations of the display, CCD, driver store, driver database, file and INF
 * interfaces used by the VDD code. Each records its calls and returns answers that tests set
 * through public fields. FakeDisplay combines pipe, probe and path switch, so a SETDISPLAYCOUNT
 * command and a path switch both change the single Active count that Observe reports. FakeCcd and
 * Ccd build the path states used by the detach procedure and the layout guard. FakeStore,
 * FakeMarker, FakeDb, FakeFiles and FakeSetupApi model the package store queried during driver
 * removal; FakeStore.Ours yields an entry whose hashes match the bundled files.
 */
using FoldDeck.Core.Host;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Core.Tests.VddTests;

/// <summary>Shared fakes and builders for the VDD tests.</summary>
sealed class FakeLog : IHostLog
{
    public void Info(string tag, string message) { }
    public void Warn(string tag, string message) { }
    public void Error(string tag, string message, Exception? exception = null) { }
}

/// <summary>Pipe, probe and path switch in one: the OS shows whatever count was last applied.</summary>
sealed class FakeDisplay : IVddPipe, IVddDisplayProbe, IVddPathSwitch
{
    /// <summary>
    /// Volatile so that reads on other threads see the latest count written by SendAsync or
    /// SetActiveCount.
    /// </summary>
    public volatile int Active;
    public VddMode[] Modes = [];
    public readonly List<string> Sent = new();
    public readonly List<int> Switched = new();
    public int Targets = 1;
    /// <summary>
    /// When nonzero, a switch to count 0 returns this code and leaves Active unchanged, as a detach
    /// that restored the layout would.
    /// </summary>
    public int DetachError;
    public bool LastDetachRestoredLayout { get; set; }

    public Task<string?> SendAsync(string command, TimeSpan timeout, CancellationToken token)
    {
        Sent.Add(command);
        // Takes the second space-separated token as the new count, so "SETDISPLAYCOUNT 1" sets
        // Active to 1. A command without a numeric second token throws.
        Active = int.Parse(command.Split(' ')[1]);
        return Task.FromResult<string?>("OK");
    }

    /// <summary>
    /// Reports whatever Active and Modes hold at the moment of the call; Modes starts empty.
    /// </summary>
    public VddObservedState Observe() => new(Active, Modes);
    public int PresentTargets() => Targets;

    public int SetActiveCount(int count)
    {
        Switched.Add(count);
        // The flag is recomputed on every call, so a later successful switch clears it.
        LastDetachRestoredLayout = count == 0 && DetachError != 0;
        if (LastDetachRestoredLayout) return DetachError;
        Active = count;
        return 0;
    }
}

/// <summary>CCD ops with fixed answers; a successful restore puts the snapshot back.</summary>
sealed class FakeCcd : ICcdDetachOps
{
    /// <summary>
    /// By default the snapshot has physical target 1 and VDD target 9, and only target 1 remains
    /// afterwards. The fallback therefore drops just the VDD path, and the guard sees no
    /// difference.
    /// </summary>
    public CcdPathState[] Before = [Ccd.P(1), Ccd.P(9, vdd: true)], After = [Ccd.P(1)];
    /// <summary>
    /// These are the return codes for the matching operations; a test sets one to make that step
    /// fail.
    /// </summary>
    public int Strict, Fallback, Persist, Restore;
    public readonly List<string> Calls = new();
    private bool _restored;

    public IReadOnlyList<CcdPathState> SnapshotBefore() => Before;
    public int ApplyStrict() { Calls.Add("strict"); return Strict; }
    public int ApplyFallback() { Calls.Add("fallback"); return Fallback; }
    /// <summary>
    /// After a successful restore the active layout equals the snapshot; before that, it is After.
    /// </summary>
    public IReadOnlyList<CcdPathState> DescribeActive() => _restored ? Before : After;
    public int PersistCurrent() { Calls.Add("persist"); return Persist; }
    /// <summary>
    /// Only a zero Restore code marks the snapshot as put back. Any other code leaves
    /// DescribeActive returning After.
    /// </summary>
    public int RestoreSnapshot() { Calls.Add("restore"); _restored = Restore == 0; return Restore; }
}

static class Ccd
{
    /// <summary>
    /// Builds a path whose source and target ids both equal target, 1920x1080 wide at x, with
    /// refresh rate rn/rd; every other value is fixed. Tests change x or the rate to make two paths
    /// differ.
    /// </summary>
    public static CcdPathState P(uint target, bool vdd = false, int x = 0, uint rn = 60, uint rd = 1) =>
        new(1, target, 1, target, vdd, x, 0, 1920, 1080, 0, 1, 1, rn, rd, 1, 0, 0, 0, 0, 0, 0, 1920, 1080, 2200, 1125, 0, 1);

    /// <summary>
    /// Builds a path reference with the given VDD flag, target and source; available defaults to
    /// true.
    /// </summary>
    public static CcdPathRef R(bool vdd, uint target, uint source, bool available = true) =>
        new(vdd, available, 1, source, 1, target);
}

/// <summary>Driver store keyed by published name; a delete removes the entry unless it is stuck.</summary>
sealed class FakeStore : IVddDriverStore
{
    /// <summary>
    /// The hashes come from the bundled file table, so an entry built by Ours matches the bundle on
    /// both files.
    /// </summary>
    public static readonly string InfSha = VddBundle.Files["MttVDD.inf"], CatSha = VddBundle.Files["mttvdd.cat"];
    /// <summary>
    /// Keys ignore case, so names that differ only in case hit the same entry.
    /// </summary>
    public readonly Dictionary<string, DriverStoreEntry> Entries = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<(string, string)> Staged = new();
    public readonly Dictionary<string, int> Codes = new();
    public readonly HashSet<string> Stuck = new();
    public readonly List<string> Deleted = new();

    /// <summary>
    /// Every identity field is set to match the bundle; tests then spoil a single field with a
    /// with-expression.
    /// </summary>
    public static DriverStoreEntry Ours(string name) => new(name, true, InfSha, true, "mttvdd.inf", "MikeTheTech", CatSha);

    /// <summary>
    /// Unknown names come back as DriverStoreEntry.Missing rather than null.
    /// </summary>
    public DriverStoreEntry Lookup(string name) => Entries.TryGetValue(name, out var e) ? e : DriverStoreEntry.Missing(name);
    public IReadOnlyList<(string, string)> StagedVddInfs() => Staged;

    /// <summary>
    /// Every delete is recorded. Names in Stuck stay in Entries, so a later lookup still finds
    /// them. The code from Codes, zero if unset, is returned either way.
    /// </summary>
    public int DeleteDriver(string name)
    {
        Deleted.Add(name);
        if (!Stuck.Contains(name)) Entries.Remove(name);
        return Codes.GetValueOrDefault(name);
    }
}

sealed class FakeMarker : IVddMarkerStore
{
    public string? PublishedInf { get; set; }
    /// <summary>
    /// Clears the record; tests check PublishedInf for null to see whether the removal code dropped
    /// it.
    /// </summary>
    public void DropPublishedInf() => PublishedInf = null;
}

sealed class FakeDb : IDriverDatabase
{
    public readonly Dictionary<string, DriverPackagesView> Roots = new();
    public string? Throws;
    public readonly List<string> Read = new();

    public DriverPackagesView? Packages(string keyPath)
    {
        Read.Add(keyPath);
        // The read is recorded before the throw, so Read also lists the key path that was denied.
        if (keyPath == Throws) throw new UnauthorizedAccessException("denied");
        // Key paths with no configured root return null.
        return Roots.GetValueOrDefault(keyPath);
    }

    /// <summary>
    /// Builds a package key whose original name and provider match what Ours uses, with an empty
    /// last field.
    /// </summary>
    public static DriverPackageKey Key(string id, string published, bool readable = true) =>
        new(id, readable, published, "mttvdd.inf", "MikeTheTech", "");
}

/// <summary>Files that exist are those with a hash or bytes.</summary>
sealed class FakeFiles : IDriverStoreFiles
{
    public readonly Dictionary<string, string> Sha = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, byte[]> Bytes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A path exists if either dictionary holds it. ReadAllBytes and Sha256 throw
    /// KeyNotFoundException for a path held only by the other dictionary.
    /// </summary>
    public bool FileExists(string path) => Sha.ContainsKey(path) || Bytes.ContainsKey(path);
    public byte[] ReadAllBytes(string path) => Bytes[path];
    public string Sha256(string path) => Sha[path];
    /// <summary>
    /// Always throws, so any test that reaches enumeration fails.
    /// </summary>
    public IReadOnlyList<string> EnumerateFiles(string directory, string pattern) => throw new IOException("not used");
}

sealed class FakeSetupApi : ISetupApiInf
{
    public string? Location;
    /// <summary>
    /// Error returned while Location is null; once Location is set it is ignored.
    /// </summary>
    public int LocationError = 1168;
    public bool Throw;
    public InfOriginalFileInfo? Original = new("mttvdd.inf", "mttvdd.cat");
    public string? ProviderName = "MikeTheTech";

    /// <summary>
    /// With Throw set, this fails as though the native library were missing. Any path ending in
    /// machine.inf returns no location with error 2. Otherwise it returns the configured Location,
    /// with error 0 when one is set.
    /// </summary>
    public (string? Location, int Error) DriverStoreLocation(string infPath) =>
        Throw ? throw new DllNotFoundException("setupapi") : infPath.EndsWith("machine.inf") ? (null, 2) : (Location, Location is null ? LocationError : 0);

    /// <summary>
    /// Setting Original to null makes this return error 5.
    /// </summary>
    public (InfOriginalFileInfo? Info, int Error) OriginalFileInformation(string infPath) => (Original, Original is null ? 5 : 0);
    public (string? Provider, int Error) Provider(string infPath) => (ProviderName, 0);
}
