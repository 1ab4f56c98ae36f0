using System.Drawing;
using System.IO;
using FoldDeck.Core.Host;
using FoldDeck.Core.Security;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Windows.Display;

/// <summary>
/// The FoldDeck Virtual Display Driver host: resolves the right mode from the VDD protocol
/// schema, adds/removes monitors, and verifies the outcome by the new monitor's identity
/// instead of slot ordering.
/// </summary>
/// <remarks>
/// Multi-monitor (the "1.1" track) is gated by <see cref="MultiMonitor11"/>, compiled OFF:
/// no runtime setting or environment variable enables it, so there is exactly one behaviour
/// to test. 1.1 must recompile this constant, not flip a setting.
/// </remarks>
public sealed class VirtualDisplayManager : IDisposable
{
    /// <summary>
    /// The 1.1 gate, a compile-time constant on purpose. No setting, environment variable or
    /// registry flag can turn it on.
    /// </summary>
    public const bool MultiMonitor11 = false;

    private static readonly TimeSpan ArrivalTimeout = TimeSpan.FromSeconds(10);
    private readonly object _gate = new();
    private readonly IHostLog _log;
    private readonly VddDisplayController _vdd;
    private readonly List<int> _slots = [];
    private bool _available;
    private IReadOnlyList<VddMode> _modes = [];
    private string? _unavailableReason = "not checked yet";

    public VirtualDisplayManager(IHostLog log)
    {
        _log = log;
        _log.Info("display", "1.0 build: one VDD monitor; the 1.1 multi-monitor path is not compiled in "
            + "(no setting or environment variable enables it)");
        _vdd = new VddDisplayController(new VddPipeClient(), new VddDisplayProbe(), _log,
            VddDisplayProbe.ApplyMode,
            new VddPathSwitch(m => _log.Warn("vdd", m)));
        // Refresh sets _available, which gates the initial fold below. If the ping fails, no fold
        // is attempted.
        Refresh();
        // Fold straight away: the driver may have been left with monitors from an earlier run.
        if (IsAvailable)
            try { _vdd.ReassertAsync(CancellationToken.None).GetAwaiter().GetResult(); }
            catch (Exception ex) { _log.Warn("display", "initial VDD fold failed: " + ex.Message); }
    }

    public VddDisplayController Controller => _vdd;

    /// <summary>Whether the VDD is currently available.</summary>
    public bool IsAvailable { get { lock (_gate) return _available; } }

    /// <summary>The last reason the VDD is unavailable, for the connection log.</summary>
    public string? UnavailableReason { get { lock (_gate) return _unavailableReason; } }

    /// <summary>
    /// Checks whether the VDD is reachable and reloads the modes provisioned in its settings file.
    /// </summary>
    public void Refresh()
    {
        lock (_gate)
        {
            try
            {
                // A failing or timed-out ping throws, and the catch marks the driver unavailable.
                // A null reply still counts as available.
                string? ping = new VddPipeClient()
                    .SendAsync("PING", TimeSpan.FromSeconds(1), CancellationToken.None)
                    .GetAwaiter().GetResult();
                // A missing settings file gives zero modes, and every later CreateAsync then fails
                // the Match check.
                _modes = File.Exists(VddInstall.SettingsFile())
                    ? VddSettingsXml.ReadModes(File.ReadAllText(VddInstall.SettingsFile()))
                    : [];
                _available = true;
                _unavailableReason = null;
                _log.Info("display", $"Virtual Display Driver ready (ping: {ping ?? "no reply"}, {_modes.Count} modes)");
            }
            catch (Exception ex)
            {
                _available = false;
                _unavailableReason = "Virtual Display Driver not running: " + ex.Message;
                _log.Warn("display", _unavailableReason);
            }
        }
    }

    /// <summary>
    /// The FoldDeck 1.0 path: resolve the mode from the protocol schema, add a monitor, then
    /// verify by identity (adapter and target id), never by slot order.
    /// </summary>
    public async Task<VirtualDisplay> CreateAsync(
        int width,
        int height,
        int refreshHz,
        int densityDpi,
        string placement,
        CancellationToken cancellationToken)
    {
        // Count, mode and slot are captured under the lock, and the awaited driver calls run
        // outside it so _gate is never held across an await.
        int count;
        VddMode mode;
        int slot;
        lock (_gate)
        {
            if (!_available)
                throw new InvalidOperationException(_unavailableReason ?? "display driver unavailable");
            VddMode? matched = VddSettingsXml.Match(_modes, width, height, refreshHz);
            if (matched is null)
                throw new InvalidOperationException(
                    $"{width}x{height} is not provisioned in vdd_settings.xml; re-run the FoldDeck "
                    + "installer to add this phone's mode.");
            mode = matched.Value;
            // With the gate off the cap is 1, so a second create while one monitor exists throws
            // before any driver call.
            if (_slots.Count >= (MultiMonitor11 ? 4 : 1))      // 1.0 supports exactly one phone monitor
                throw new InvalidOperationException("FoldDeck 1.0 supports one phone monitor at a time.");
            // Picks the lowest free slot in 0..3. The cap above guarantees one is free, so First
            // never throws.
            slot = Enumerable.Range(0, 4).First(i => !_slots.Contains(i));
            _slots.Add(slot);
            count = _slots.Count;
        }
        try
        {
            // Snapshot of GDI names active before the add; the new monitor is whichever active
            // target is missing from this set afterwards.
            var before = VddDisplayProbe.ActiveTargets().Select(t => t.GdiName).ToHashSet();
            HotplugTiming timing = await _vdd.SetAsync(count, mode, cancellationToken).ConfigureAwait(false);
            if (!timing.Reached)
                throw new TimeoutException($"VDD monitor did not appear within {ArrivalTimeout.TotalSeconds:0} s.");
            // Verify by IDENTITY: the new VDD target that was not active before this create.
            var paths = DisplayConfigApi.Query(DisplayConfigApi.QDC_ALL_PATHS).Paths
                .Where(p => p.targetInfo.targetAvailable != 0 && VddDisplayProbe.IsVddAdapter(p.targetInfo.adapterId))
                .ToList();
            VddDisplayProbe.VddTarget? added = VddDisplayProbe.ActiveTargets()
                .FirstOrDefault(t => !before.Contains(t.GdiName));
            // Falls back to the last available VDD path when no new active name appeared, for
            // example when the target exists but is not yet active. If no VDD path is available at
            // all, paths[^1] throws and the catch releases the slot.
            TargetKey target = added is not null
                ? new TargetKey(added.Path.targetInfo.adapterId, added.Path.targetInfo.id)
                : new TargetKey(paths[^1].targetInfo.adapterId, paths[^1].targetInfo.id);
            // Activation must come before ApplyMode and Position, because both only see active
            // paths; FindPath ignores inactive ones.
            EnsureActive(target, DisplayConfigApi.Query(DisplayConfigApi.QDC_ALL_PATHS));
            VddDisplayProbe.ApplyMode(mode);           // the adapter-supported resolution
            DisplayConfigApi.Snapshot positioned = Position(target,
                DisplayConfigApi.Query(DisplayConfigApi.QDC_ONLY_ACTIVE_PATHS), placement, mode.Width, mode.Height);
            // Position returns an unchanged snapshot on any failure. The target is still active
            // from EnsureActive, so this index is expected to be found.
            int targetIndex = FindPath(positioned, target);
            DisplayConfigApi.DISPLAYCONFIG_PATH_INFO targetPath = positioned.Paths[targetIndex];
            string gdi = DisplayConfigApi.SourceGdiName(in targetPath.sourceInfo)
                ?? throw new InvalidOperationException("could not resolve the new monitor's GDI device name");
            DisplayConfigApi.DISPLAYCONFIG_SOURCE_MODE source =
                positioned.Modes[(int)targetPath.sourceInfo.modeInfoIdx].sourceMode;
            var bounds = new Rectangle(source.position.x, source.position.y, (int)source.width, (int)source.height);
            _log.Info("display", $"VDD monitor {gdi} at {bounds} ({mode}); {timing}");
            return new VirtualDisplay(slot, gdi, bounds, (int)source.width, (int)source.height, mode.RefreshHz);
        }
        catch
        {
            // Releases the slot reserved under the lock so a failed create does not leave the
            // single 1.0 slot occupied.
            lock (_gate) _slots.Remove(slot);
            throw;
        }
    }

    public void Remove(VirtualDisplay display)
    {
        // The slot is freed before the driver call, so a failed resize still frees the slot. The
        // driver may then hold more monitors than _slots records.
        int count;
        lock (_gate)
        {
            _slots.Remove(display.SlotIndex);
            count = _slots.Count;
        }
        try
        {
            // Sets the driver to the remaining count in its current desired mode. A count of 0
            // removes the monitor.
            _vdd.SetAsync(count, _vdd.DesiredMode, CancellationToken.None).GetAwaiter().GetResult();
            _log.Info("display", $"VDD monitor slot {display.SlotIndex} removed (count {count})");
        }
        catch (Exception ex)
        {
            _log.Warn("display", "removing VDD monitor failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Re-asserts the desired monitor count through the controller.
    /// </summary>
    public Task<bool> ReassertAsync(CancellationToken token)
        => _vdd.ReassertAsync(token);

    public void RemoveAll()
    {
        lock (_gate) _slots.Clear();
        // Failures are swallowed because this also runs from Dispose, which must not throw.
        try { _vdd.FoldAsync(CancellationToken.None).GetAwaiter().GetResult(); }
        catch { }
    }

    public void Dispose() => RemoveAll();

    /// <summary>
    /// Matches only ACTIVE paths with the same adapter LUID and target id. It returns -1 otherwise,
    /// which callers must check.
    /// </summary>
    private static int FindPath(DisplayConfigApi.Snapshot snapshot, TargetKey target)
    {
        for (int i = 0; i < snapshot.Paths.Length; i++)
        {
            DisplayConfigApi.DISPLAYCONFIG_PATH_TARGET_INFO info = snapshot.Paths[i].targetInfo;
            if (info.adapterId.Equals(target.Adapter) && info.id == target.Id
                && (snapshot.Paths[i].flags & DisplayConfigApi.DISPLAYCONFIG_PATH_ACTIVE) != 0)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// The new VDD monitor must become ACTIVE before anything else. An inactive target is
    /// activated by raising the active path count by one, then polled for up to five seconds.
    /// </summary>
    private DisplayConfigApi.Snapshot EnsureActive(TargetKey target, DisplayConfigApi.Snapshot snapshot)
    {
        // The snapshot argument is not read; activity is judged from a fresh active-only query.
        DisplayConfigApi.Snapshot current = DisplayConfigApi.Query(DisplayConfigApi.QDC_ONLY_ACTIVE_PATHS);
        if (FindPath(current, target) >= 0)
            return current;
        _log.Info("display", "VDD monitor inactive; attaching its path only");
        // The VDD's available-but-inactive path goes active with the active count raised by one.
        int error = new VddPathSwitch(m => _log.Warn("vdd", m))
            .SetActiveCount(Math.Max(1, VddDisplayProbe.ActiveTargets().Count + 1));
        if (error != 0)
            throw new InvalidOperationException($"SetDisplayConfig(attach VDD path) failed with error {error}");
        // Activation is asynchronous: the path is polled every 100 ms for up to 5 s, roughly 50
        // queries, before giving up.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline)
        {
            current = DisplayConfigApi.Query(DisplayConfigApi.QDC_ONLY_ACTIVE_PATHS);
            if (FindPath(current, target) >= 0)
                return current;
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("the new monitor did not become active");
    }

    /// <summary>
    /// Windows normally places the monitor somewhere it is hard to reach, so the VDD source
    /// is laid out next to the console monitor.
    /// </summary>
    private DisplayConfigApi.Snapshot Position(
        TargetKey target,
        DisplayConfigApi.Snapshot active,
        string placement,
        int width,
        int height)
    {
        int targetIndex = FindPath(active, target);
        if (targetIndex < 0) return active;
        // The arrays are cloned so the caller's snapshot stays intact when Apply fails and active
        // is returned.
        var modes = (DisplayConfigApi.DISPLAYCONFIG_MODE_INFO[])active.Modes.Clone();
        var paths = (DisplayConfigApi.DISPLAYCONFIG_PATH_INFO[])active.Paths.Clone();
        var source = paths[targetIndex].sourceInfo;
        int modeIndex = (int)source.modeInfoIdx;
        // A source mode index outside the array means there is no position to edit, so placement
        // is skipped.
        if (modeIndex < 0 || modeIndex >= modes.Length) return active;
        // The console is the monitor whose top-left is the virtual-screen origin, falling back
        // to the first other source when no entry sits at origin 0. Never assumes index 0.
        Rectangle console = Rectangle.Empty;
        var others = new List<Rectangle>();
        var vdd = new List<Rectangle>();
        for (int i = 0; i < paths.Length; i++)
        {
            int mi = (int)paths[i].sourceInfo.modeInfoIdx;
            // The target itself is excluded, so its current position cannot be taken for the
            // console or for a VDD neighbour.
            if (mi < 0 || mi >= modes.Length || i == targetIndex) continue;
            var existing = modes[mi].sourceMode;
            var rect = new Rectangle(existing.position.x, existing.position.y,
                (int)existing.width, (int)existing.height);
            others.Add(rect);
            if (rect.X == 0 && rect.Y == 0) console = rect;
            if ((DisplayConfigApi.TargetFriendlyName(in paths[i].targetInfo) ?? "")
                .StartsWith("FoldDeck ", StringComparison.Ordinal))
                vdd.Add(rect);
        }
        // When nothing sits at 0,0 the first other source is used. With no other monitors, console
        // stays empty and the new monitor is placed near 0,0.
        if (console.IsEmpty && others.Count > 0) console = others[0];
        // Never overlap (1.1 multi-monitor): start beside the console, then step the new
        // monitor past every monitor already placed there, so two VDD monitors on the same
        // side line up end to end instead of stacking.
        Point position = placement switch
        {
            "left"  => new Point(Math.Min(console.Left,
                vdd.Count > 0 ? vdd.Min(r => r.Left) : console.Left) - width, console.Top),
            "above" => new Point(console.Left, Math.Min(console.Top,
                vdd.Count > 0 ? vdd.Min(r => r.Top) : console.Top) - height),
            "below" => new Point(console.Left, Math.Max(console.Bottom,
                vdd.Count > 0 ? vdd.Max(r => r.Bottom) : console.Bottom)),
            _ => new Point(Math.Max(console.Right,
                vdd.Count > 0 ? vdd.Max(r => r.Right) : console.Right), console.Top),
        };
        if (vdd.Count > 0)
        {
            // One monitor row/column: keep the axis shared with the first VDD monitor.
            Rectangle first = vdd[0];
            // A "left" or "right" placement shares Y with the first VDD monitor, and "above" or
            // "below" shares X.
            if (placement is "left" or "right") position.Y = first.Y;
            else position.X = first.X;
        }
        DisplayConfigApi.DISPLAYCONFIG_SOURCE_MODE mode = modes[modeIndex].sourceMode;
        // The position already matches, so Apply is skipped to avoid a needless mode set.
        if (mode.position.x == position.X && mode.position.y == position.Y)
            return active;
        mode.position = new DisplayConfigApi.POINTL { x = position.X, y = position.Y };
        modes[modeIndex].sourceMode = mode;
        var attempt = new DisplayConfigApi.Snapshot(paths, modes);
        // The exact layout is tried first. Only if Windows rejects it is SDC_ALLOW_CHANGES added,
        // letting Windows adjust the layout.
        int error = DisplayConfigApi.Apply(attempt,
            DisplayConfigApi.SDC_APPLY | DisplayConfigApi.SDC_USE_SUPPLIED_DISPLAY_CONFIG);
        if (error != 0)
            error = DisplayConfigApi.Apply(attempt,
                DisplayConfigApi.SDC_APPLY | DisplayConfigApi.SDC_USE_SUPPLIED_DISPLAY_CONFIG
                | DisplayConfigApi.SDC_ALLOW_CHANGES);
        if (error != 0)
        {
            _log.Warn("display", $"could not position the monitor at {position} (error {error}); keeping Windows' default placement");
            return active;
        }
        // Re-queried so the caller reads the coordinates Windows actually applied, which can
        // differ after ALLOW_CHANGES.
        return DisplayConfigApi.Query(DisplayConfigApi.QDC_ONLY_ACTIVE_PATHS);
    }

    /// <summary>
    /// A VDD monitor's identity as the driver itself reports it: the adapter LUID and the
    /// target id.
    /// </summary>
    private readonly record struct TargetKey(DisplayConfigApi.LUID Adapter, uint Id);
}

/// <summary>
/// Writes every call to a primary writer and echoes it to secondary writers whose failures
/// are ignored.
/// </summary>
public sealed class TeeWriter : TextWriter
{
    private TextWriter _file;
    private TextWriter[] _others;

    public TeeWriter(TextWriter primary, params TextWriter[] others)
    {
        _file = primary;
        _others = others;
    }

    public override System.Text.Encoding Encoding => _file.Encoding;

    /// <summary>
    /// Secondary echo: logging must NEVER take down the supervisor, so a failing secondary
    /// writer is skipped and the others still receive the output.
    /// </summary>
    private void TryEcho(Action<TextWriter> write)
    {
        foreach (TextWriter w in _others)
        {
            try
            {
                // Null entries in the params array are skipped rather than failing the echo.
                if (w is not null)
                    write(w);
            }
            catch (Exception)
            {
                // The primary writer still holds every line.
            }
        }
    }

    public override void Write(char value)
    {
        // The primary write is not guarded, so its exceptions reach the caller. Only secondary
        // writers are protected.
        _file.Write(value);
        TryEcho(w => w.Write(value));
    }

    public override void Write(string? value)
    {
        _file.Write(value);
        TryEcho(w => w.Write(value));
    }

    /// <summary>
    /// Secondary writers are flushed after every line.
    /// </summary>
    public override void WriteLine(string? value)
    {
        _file.WriteLine(value);
        TryEcho(w => { w.WriteLine(value); w.Flush(); });
    }

    public override void Flush()
    {
        _file.Flush();
        TryEcho(w => w.Flush());
    }
}

/// <summary>
/// The Windows ACL service behind <see cref="SecureDirectory"/>: reads the owner and
/// ACEs of an existing directory, and creates directories locked down. All file IO goes through
/// .NET BCL calls - no icacls, sc or similar process transports.
/// </summary>
public sealed class WindowsSecureDirFs : ISecureDirFs
{
    private static readonly System.Security.Principal.SecurityIdentifier System_
        = new(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
    private static readonly System.Security.Principal.SecurityIdentifier Admins
        = new(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly System.Security.Principal.SecurityIdentifier LocalService
        = new(System.Security.Principal.WellKnownSidType.LocalServiceSid, null);
    private static readonly System.Security.Principal.SecurityIdentifier Users
        = new(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>
    /// A dangling reparse point can fail both Exists checks yet still carries attributes, so it
    /// still counts as existing.
    /// </summary>
    public bool Exists(string path)
        => File.Exists(path) || Directory.Exists(path) || IsReparsePointSafe(path);

    /// <summary>
    /// Uses FileInfo.Attributes, NOT Directory.Exists, so reparse points that Directory.Exists
    /// does not report are still detected.
    /// </summary>
    public bool IsReparsePoint(string path) => IsReparsePointSafe(path);

    public bool IsDirectory(string path) => Directory.Exists(path);

    private static bool IsReparsePointSafe(string path)
    {
        try
        {
            FileAttributes attributes = new FileInfo(path).Attributes;
            // (FileAttributes)(-1) is what FileInfo reports for a missing path. It has every bit
            // set, so HasFlag alone would report true.
            return attributes != (FileAttributes)(-1) && attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (IOException)
        {
            return false;
        }
    }

    public string? OwnerSid(string path)
        => new DirectoryInfo(path).GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner)
            .GetOwner(typeof(System.Security.Principal.SecurityIdentifier))?.Value;

    public IReadOnlyList<AceInfo> Aces(string path)
    {
        string sddl = new DirectoryInfo(path)
            .GetAccessControl(System.Security.AccessControl.AccessControlSections.Access)
            .GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.Access);
        var raw = new System.Security.AccessControl.RawSecurityDescriptor(sddl);
        var aces = new List<AceInfo>();
        // A missing DACL grants everyone everything, so it is reported as one allow ACE for
        // Everyone with GENERIC_ALL for the checker to reject.
        if (raw.DiscretionaryAcl is null)
        {
            aces.Add(new AceInfo("S-1-1-0", true, 0x10000000, false));   // null DACL = Everyone full control
            return aces;
        }
        System.Security.AccessControl.AceEnumerator enumerator = raw.DiscretionaryAcl.GetEnumerator();
        while (enumerator.MoveNext())
        {
            // Only KnownAce entries carry a SID and mask; custom ACEs are skipped.
            if (enumerator.Current is not System.Security.AccessControl.KnownAce known) continue;
            bool allow = known.AceType is System.Security.AccessControl.AceType.AccessAllowed
                or System.Security.AccessControl.AceType.AccessAllowedObject
                or System.Security.AccessControl.AceType.AccessAllowedCallback
                or System.Security.AccessControl.AceType.AccessAllowedCallbackObject;
            aces.Add(new AceInfo(known.SecurityIdentifier.Value, allow, (uint)known.AccessMask,
                (known.AceFlags & System.Security.AccessControl.AceFlags.InheritOnly) != 0));
        }
        return aces;
    }

    public bool IsProtected(string path)
        => new DirectoryInfo(path)
            .GetAccessControl(System.Security.AccessControl.AccessControlSections.Access)
            .AreAccessRulesProtected;

    public void Rename(string path, string newPath) => Directory.Move(path, newPath);

    private static System.Security.AccessControl.DirectorySecurity Locked(bool localServiceModify)
    {
        var security = new System.Security.AccessControl.DirectorySecurity();
        // The owner is Administrators, not the creating account.
        security.SetOwner(Admins);
        // Protection with preserveInheritance false drops inherited parent ACEs, so only the rules
        // below apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        const System.Security.AccessControl.InheritanceFlags InheritAll =
            System.Security.AccessControl.InheritanceFlags.ContainerInherit
            | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            System_, System.Security.AccessControl.FileSystemRights.FullControl, InheritAll,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            Admins, System.Security.AccessControl.FileSystemRights.FullControl, InheritAll,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        if (localServiceModify)
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                LocalService, System.Security.AccessControl.FileSystemRights.Modify, InheritAll,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            Users, System.Security.AccessControl.FileSystemRights.ReadAndExecute, InheritAll,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        return security;
    }

    public void CreateNew(string path, bool localServiceModify)
    {
        // An existing path, including a reparse point, is left untouched; its ACL is not changed
        // here.
        if (Exists(path))
            return;
        try
        {
            // The ACL is applied at creation, so the directory never exists with inherited
            // permissions.
            new DirectoryInfo(path).Create(Locked(localServiceModify));
        }
        catch (IOException)
        {
            // Lost a race to another creator.
        }
    }

    /// <summary>
    /// Re-applies the locked-down ACL in place, refusing a reparse point.
    /// </summary>
    public void ReapplyAcl(string path, bool localServiceModify)
    {
        // The check and SetAccessControl are separate steps, so the path can still change between
        // them.
        if (IsReparsePointSafe(path))
            throw new IOException(path + " became a reparse point; refusing to re-ACL");
        new DirectoryInfo(path).SetAccessControl(Locked(localServiceModify));
    }

    /// <summary>
    /// Opens a shared-read log file for appending (or truncating), refusing a reparse point
    /// both before and after the open.
    /// </summary>
    public static System.IO.StreamWriter OpenLog(string path, bool truncate = false)
    {
        if (IsReparsePointSafe(path))
            throw new IOException(path + " is a reparse point; refusing to write the log");
        // FileShare.Read lets readers tail the log while blocking other writers.
        var handle = new FileStream(path,
            truncate ? FileMode.Create : FileMode.Append,
            FileAccess.Write, FileShare.Read);
        // Rechecked after open, because the path could have been swapped for a reparse point
        // between the first check and the open.
        if (IsReparsePointSafe(path))
        {
            handle.Dispose();
            throw new IOException(path + " became a reparse point; refusing to write the log");
        }
        // The UTF8Encoding(true) argument requests a byte-order mark. AutoFlush pushes every write
        // to the file at once.
        return new StreamWriter(handle, new System.Text.UTF8Encoding(true)) { AutoFlush = true };
    }
}
