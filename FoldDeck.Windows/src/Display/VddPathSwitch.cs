using FoldDeck.Core.Vdd;
using static FoldDeck.Windows.Display.DisplayConfigApi;

namespace FoldDeck.Windows.Display;

/// <summary>
/// Attaches and detaches the VDD monitor's display path through CCD, without asking the driver
/// for a different monitor count: attach follows <see cref="VddTopologyPlanner"/>, detach runs
/// <see cref="VddDetachProcedure"/> so the user's other displays never move.
/// </summary>
public sealed class VddPathSwitch : IVddPathSwitch
{
    private const int ERROR_NOT_FOUND = 1168;

    private readonly Action<string> _log;

    public VddPathSwitch(Action<string>? log = null) => _log = log ?? (_ => { });

    public bool LastDetachRestoredLayout { get; private set; }

    /// <summary>The VDD targets Windows can light: distinct available targets on the VDD adapter.</summary>
    public int PresentTargets()
    {
        Func<LUID, bool> isVdd = VddLookup();
        return Query(QDC_ALL_PATHS).Paths
            .Where(p => p.targetInfo.targetAvailable != 0 && isVdd(p.targetInfo.adapterId))
            .Select(p => (p.targetInfo.adapterId, p.targetInfo.id))
            .Distinct()
            .Count();
    }

    public int SetActiveCount(int count)
    {
        LastDetachRestoredLayout = false;
        Func<LUID, bool> isVdd = VddLookup();
        Snapshot active = Query(QDC_ONLY_ACTIVE_PATHS);
        Snapshot all = Query(QDC_ALL_PATHS);
        CcdPlan plan = VddTopologyPlanner.Plan(Refs(active, isVdd), Refs(all, isVdd), count);
        if (plan.NoChange) return 0;
        Snapshot target = Build(active, all, plan);
        if (count == 0)
        {
            int error = VddDetachProcedure.Run(new CcdDetachOps(active, target, isVdd), _log, out bool restored);
            LastDetachRestoredLayout = restored;
            return error;
        }
        if (!plan.Satisfiable)
        {
            _log($"attach: {count} VDD monitor(s) wanted but no free VDD target to light");
            return ERROR_NOT_FOUND;
        }
        // Lifted paths carry no mode, so Windows is allowed to pick one.
        return Apply(target, SDC_APPLY | SDC_USE_SUPPLIED_DISPLAY_CONFIG | SDC_ALLOW_CHANGES | SDC_SAVE_TO_DATABASE);
    }

    /// <summary>One detach of every VDD monitor (watchdog, installer); true when none is left attached.</summary>
    public static bool DetachOnce(Action<string> log) => new VddPathSwitch(log).SetActiveCount(0) == 0;

    /// <summary>The VDD adapter's device instance ids (for <c>pnputil /restart-device</c>).</summary>
    public static IReadOnlyList<string> AdapterInstanceIds()
        => VddDisplayProbe.DisplayClassInstanceIds().Where(VddDisplayProbe.IsVddInstance).ToList();

    /// <summary>IsVddAdapter, asked once per adapter for the duration of one call.</summary>
    private static Func<LUID, bool> VddLookup()
    {
        var known = new Dictionary<LUID, bool>();
        return luid => known.TryGetValue(luid, out bool vdd) ? vdd : known[luid] = VddDisplayProbe.IsVddAdapter(luid);
    }

    private static List<CcdPathRef> Refs(Snapshot snapshot, Func<LUID, bool> isVdd)
        => snapshot.Paths.Select(p => new CcdPathRef(isVdd(p.targetInfo.adapterId), p.targetInfo.targetAvailable != 0,
            p.sourceInfo.adapterId.Value, p.sourceInfo.id, p.targetInfo.adapterId.Value, p.targetInfo.id)).ToList();

    /// <summary>
    /// The plan as a config: active paths outside <see cref="CcdPlan.KeepActive"/> go inactive;
    /// each lifted path is a complete all-paths entry set active, its mode left to Windows.
    /// </summary>
    private static Snapshot Build(Snapshot active, Snapshot all, CcdPlan plan)
    {
        var paths = (DISPLAYCONFIG_PATH_INFO[])active.Paths.Clone();
        for (int i = 0; i < paths.Length; i++)
        {
            if (!plan.KeepActive.Contains(i)) paths[i].flags &= ~DISPLAYCONFIG_PATH_ACTIVE;
        }
        var lifted = plan.AddFromAll.Select(i =>
        {
            DISPLAYCONFIG_PATH_INFO p = all.Paths[i];
            p.flags |= DISPLAYCONFIG_PATH_ACTIVE;
            p.sourceInfo.modeInfoIdx = DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
            p.targetInfo.modeInfoIdx = DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
            return p;
        });
        return new Snapshot(paths.Concat(lifted).ToArray(), active.Modes);
    }

    /// <summary>The active paths' positions, modes and timings, as the layout guard compares them.</summary>
    private static IReadOnlyList<CcdPathState> States(Snapshot snapshot, Func<LUID, bool> isVdd)
    {
        var states = new List<CcdPathState>();
        foreach (DISPLAYCONFIG_PATH_INFO p in snapshot.Paths)
        {
            if ((p.flags & DISPLAYCONFIG_PATH_ACTIVE) == 0) continue;
            int si = (int)p.sourceInfo.modeInfoIdx;
            int ti = (int)p.targetInfo.modeInfoIdx;
            DISPLAYCONFIG_SOURCE_MODE source = si >= 0 && si < snapshot.Modes.Length ? snapshot.Modes[si].sourceMode : default;
            DISPLAYCONFIG_VIDEO_SIGNAL_INFO signal = ti >= 0 && ti < snapshot.Modes.Length
                ? snapshot.Modes[ti].targetMode.targetVideoSignalInfo : default;
            states.Add(new CcdPathState(
                p.sourceInfo.adapterId.Value, p.sourceInfo.id, p.targetInfo.adapterId.Value, p.targetInfo.id,
                isVdd(p.targetInfo.adapterId),
                source.position.x, source.position.y, source.width, source.height, source.pixelFormat,
                p.targetInfo.rotation, p.targetInfo.scaling, p.targetInfo.refreshRate.Numerator, p.targetInfo.refreshRate.Denominator,
                p.targetInfo.scanLineOrdering, p.targetInfo.outputTechnology,
                signal.pixelRate, signal.vSyncFreq.Numerator, signal.vSyncFreq.Denominator,
                signal.hSyncFreq.Numerator, signal.hSyncFreq.Denominator,
                signal.activeSize.cx, signal.activeSize.cy, signal.totalSize.cx, signal.totalSize.cy,
                signal.videoStandard, signal.scanLineOrdering));
        }
        return states;
    }

    /// <summary>The CCD side of <see cref="VddDetachProcedure"/>: <paramref name="before"/> is the
    /// active config the detach started from, <paramref name="detached"/> the same without the VDD.</summary>
    private sealed class CcdDetachOps(Snapshot before, Snapshot detached, Func<LUID, bool> isVdd) : ICcdDetachOps
    {
        public IReadOnlyList<CcdPathState> SnapshotBefore() => States(before, isVdd);

        public int ApplyStrict()
            => Apply(detached, SDC_APPLY | SDC_USE_SUPPLIED_DISPLAY_CONFIG | SDC_SAVE_TO_DATABASE);

        public int ApplyFallback()
            => Apply(detached, SDC_APPLY | SDC_USE_SUPPLIED_DISPLAY_CONFIG | SDC_ALLOW_CHANGES);

        public IReadOnlyList<CcdPathState> DescribeActive() => States(Query(QDC_ONLY_ACTIVE_PATHS), isVdd);

        public int PersistCurrent()
            => Apply(Query(QDC_ONLY_ACTIVE_PATHS), SDC_APPLY | SDC_USE_SUPPLIED_DISPLAY_CONFIG | SDC_SAVE_TO_DATABASE);

        public int RestoreSnapshot() => Apply(before, SDC_APPLY | SDC_USE_SUPPLIED_DISPLAY_CONFIG);
    }
}
