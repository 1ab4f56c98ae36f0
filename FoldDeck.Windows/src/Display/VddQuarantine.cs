using System.Runtime.InteropServices;
using System.Windows.Threading;
using FoldDeck.Core.Host;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Windows.Display;

/// <summary>
/// While the phone's screen stays blank (the VDD monitor attached but quarantined), moves every
/// window off the VDD monitor and keeps it off, and keeps the cursor off it too. The rules are
/// <see cref="VddQuarantinePlanner"/>'s; <see cref="QuarantineMoveLimiter"/> stops a window that
/// keeps coming back from looping. <see cref="Set"/> may be called from any thread;
/// <see cref="Start"/> and <see cref="Stop"/> run on the dispatcher's thread, which also receives
/// the window events.
/// </summary>
public sealed class VddQuarantine
{
    private readonly IHostLog _log;
    private readonly Dispatcher _dispatcher;
    private readonly QuarantineMoveLimiter _limiter = new();
    private readonly WinEventProc _onEvent;
    private readonly List<IntPtr> _hooks = [];
    private HashSet<string> _vddNames = new(StringComparer.OrdinalIgnoreCase);

    public VddQuarantine(IHostLog log, Dispatcher dispatcher)
    {
        _log = log;
        _dispatcher = dispatcher;
        // Held in a field: the hook calls it for as long as it is installed.
        _onEvent = OnWinEvent;
    }

    /// <summary>Windows still on the VDD monitor after the last <see cref="Start"/> moved the others.</summary>
    public int UnmovableAtStart { get; private set; }

    /// <summary>Where the primary display lies from the VDD monitor ("Left"/"Right"), or null.</summary>
    public string? ArrowToPrimary { get; private set; }

    /// <summary>Blank-while-folded changed: start or stop on the dispatcher's thread.</summary>
    public void Set(bool on) => _dispatcher.BeginInvoke(new Action(() =>
    {
        if (on) Start(); else Stop();
    }));

    /// <summary>Moves the windows off the VDD monitor now, then keeps them (and the cursor) off.</summary>
    public void Start()
    {
        _vddNames = VddDisplayProbe.ActiveTargets().Select(t => t.GdiName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _limiter.Clear();
        IReadOnlyList<QMonitor> monitors = Monitors();
        int moved = 0;
        foreach (QMove move in VddQuarantinePlanner.PlanWindows(Windows(monitors), monitors))
        {
            if (_limiter.TryMove(move.Handle, DateTime.UtcNow) && Apply(move, monitors)) moved++;
        }
        ClampCursor(monitors);
        // Whatever the planner would still move could not be moved (an elevated window, say).
        UnmovableAtStart = VddQuarantinePlanner.PlanWindows(Windows(monitors), monitors).Count;
        ArrowToPrimary = VddQuarantinePlanner.ArrowTowardTarget(monitors);
        if (_hooks.Count == 0)
        {
            _hooks.Add(SetWinEventHook(EVENT_OBJECT_SHOW, EVENT_OBJECT_SHOW, IntPtr.Zero, _onEvent, 0, 0, WINEVENT_OUTOFCONTEXT));
            _hooks.Add(SetWinEventHook(EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE, IntPtr.Zero, _onEvent, 0, 0, WINEVENT_OUTOFCONTEXT));
        }
        _log.Info("quarantine", $"VDD monitor quarantined: {moved} window(s) moved off, {UnmovableAtStart} left (arrow: {ArrowToPrimary ?? "none"})");
    }

    /// <summary>Stops keeping windows off the VDD monitor.</summary>
    public void Stop()
    {
        if (_hooks.Count == 0) return;
        foreach (IntPtr hook in _hooks)
        {
            if (hook != IntPtr.Zero) UnhookWinEvent(hook);
        }
        _hooks.Clear();
        _limiter.Clear();
        _log.Info("quarantine", "VDD monitor quarantine lifted");
    }

    /// <summary>A window shown or moved, or the cursor moved: put it back off the VDD monitor.</summary>
    private void OnWinEvent(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        try
        {
            IReadOnlyList<QMonitor> monitors = Monitors();
            if (idObject == OBJID_CURSOR)
            {
                ClampCursor(monitors);
                return;
            }
            if (idObject != OBJID_WINDOW || idChild != CHILDID_SELF || hwnd == IntPtr.Zero || GetAncestor(hwnd, GA_ROOT) != hwnd)
                return;
            QMove? move = VddQuarantinePlanner.PlanWindow(Window(hwnd, monitors), monitors);
            if (move is null) return;
            if (_limiter.TryMove(move.Handle, DateTime.UtcNow)) Apply(move, monitors);
            else _log.Warn("quarantine", $"window 0x{move.Handle:x} keeps returning to the VDD monitor; left there for now");
        }
        catch (Exception ex)
        {
            // A failure here must never take the UI thread's message loop down.
            _log.Warn("quarantine", "window event: " + ex.Message);
        }
    }

    private void ClampCursor(IReadOnlyList<QMonitor> monitors)
    {
        if (GetCursorPos(out DisplayConfigApi.POINTL p) && VddQuarantinePlanner.ClampCursor(p.x, p.y, monitors) is { } to)
            SetCursorPos(to.X, to.Y);
    }

    /// <summary>The attached monitors, the VDD one recognised by its GDI device name.</summary>
    private IReadOnlyList<QMonitor> Monitors()
    {
        var monitors = new List<QMonitor>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (hMonitor, _, _, _) =>
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfoW(hMonitor, ref info))
                monitors.Add(new QMonitor(Q(info.rcMonitor), Q(info.rcWork), (info.dwFlags & MONITORINFOF_PRIMARY) != 0,
                    _vddNames.Contains(info.szDevice)));
            return true;
        }, IntPtr.Zero);
        return monitors;
    }

    private List<QWindow> Windows(IReadOnlyList<QMonitor> monitors)
    {
        var windows = new List<QWindow>();
        EnumWindows((hwnd, _) =>
        {
            windows.Add(Window(hwnd, monitors));
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    /// <summary>One top-level window as the planner sees it; its rectangle is the restore (normal) one.</summary>
    private QWindow Window(IntPtr hwnd, IReadOnlyList<QMonitor> monitors)
    {
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        QRect rect;
        QWindowState state = QWindowState.None;
        bool tool = (GetWindowLongPtrW(hwnd, GWL_EXSTYLE).ToInt64() & WS_EX_TOOLWINDOW) != 0;
        if (GetWindowPlacement(hwnd, ref placement))
        {
            rect = ToScreen(Q(placement.rcNormalPosition), tool, monitors);
            if (placement.showCmd is >= 1 and <= 3) state = (QWindowState)placement.showCmd;
        }
        else
        {
            GetWindowRect(hwnd, out RECT r);
            rect = Q(r);
        }
        RECT normal = new() { left = rect.Left, top = rect.Top, right = rect.Right, bottom = rect.Bottom };
        var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        bool onVdd = GetMonitorInfoW(MonitorFromRect(ref normal, MONITOR_DEFAULTTONEAREST), ref info) && _vddNames.Contains(info.szDevice);
        bool cloaked = DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int c, sizeof(int)) == 0 && c != 0;
        return new QWindow(hwnd.ToInt64(), rect, state, IsWindowVisible(hwnd), tool, cloaked, onVdd);
    }

    private static bool Apply(QMove move, IReadOnlyList<QMonitor> monitors)
    {
        var hwnd = new IntPtr(move.Handle);
        if (!move.UsePlacement)
            return SetWindowPos(hwnd, IntPtr.Zero, move.NewNormalRect.Left, move.NewNormalRect.Top,
                move.NewNormalRect.Width, move.NewNormalRect.Height, SWP_NOZORDER | SWP_NOACTIVATE);
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        if (!GetWindowPlacement(hwnd, ref placement)) return false;
        bool tool = (GetWindowLongPtrW(hwnd, GWL_EXSTYLE).ToInt64() & WS_EX_TOOLWINDOW) != 0;
        QRect r = ToWorkspace(move.NewNormalRect, tool, monitors);
        placement.rcNormalPosition = new RECT { left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom };
        // Minimized and normal windows move without being activated.
        placement.showCmd = move.State switch
        {
            QWindowState.Minimized => SW_SHOWMINNOACTIVE,
            QWindowState.Maximized => SW_SHOWMAXIMIZED,
            _ => SW_SHOWNOACTIVATE,
        };
        return SetWindowPlacement(hwnd, ref placement);
    }

    /// <summary>
    /// A top-level window's placement is in workspace coordinates (offset by the primary
    /// monitor's taskbar); a tool window's is in screen coordinates.
    /// </summary>
    private static QRect ToScreen(QRect r, bool tool, IReadOnlyList<QMonitor> monitors)
    {
        (int dx, int dy) = tool ? (0, 0) : WorkspaceOffset(monitors);
        return new QRect(r.Left + dx, r.Top + dy, r.Right + dx, r.Bottom + dy);
    }

    private static QRect ToWorkspace(QRect r, bool tool, IReadOnlyList<QMonitor> monitors)
    {
        (int dx, int dy) = tool ? (0, 0) : WorkspaceOffset(monitors);
        return new QRect(r.Left - dx, r.Top - dy, r.Right - dx, r.Bottom - dy);
    }

    private static (int, int) WorkspaceOffset(IReadOnlyList<QMonitor> monitors)
        => monitors.FirstOrDefault(m => m.IsPrimary) is { } p
            ? (p.WorkArea.Left - p.Bounds.Left, p.WorkArea.Top - p.Bounds.Top)
            : (0, 0);

    private static QRect Q(RECT r) => new(r.left, r.top, r.right, r.bottom);

    private const uint EVENT_OBJECT_SHOW = 0x8002;
    private const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    private const int OBJID_WINDOW = 0;
    private const int OBJID_CURSOR = -9;
    private const int CHILDID_SELF = 0;
    private const uint GA_ROOT = 2;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOOLWINDOW = 0x00000080;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint MONITORINFOF_PRIMARY = 1;
    private const uint DWMWA_CLOAKED = 14;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const int SW_SHOWMAXIMIZED = 3;
    private const int SW_SHOWNOACTIVATE = 4;
    private const int SW_SHOWMINNOACTIVE = 7;

    private delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);
    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, IntPtr rect, IntPtr data);
    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public DisplayConfigApi.POINTL ptMinPosition;
        public DisplayConfigApi.POINTL ptMaxPosition;
        public RECT rcNormalPosition;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventProc proc,
        uint idProcess, uint idThread, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFOEX info);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect(ref RECT rect, uint flags);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr data);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindowLongPtrW(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern bool GetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT placement);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT placement);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out DisplayConfigApi.POINTL point);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, uint attribute, out int value, int size);
}
