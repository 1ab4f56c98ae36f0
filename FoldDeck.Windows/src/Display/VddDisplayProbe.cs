using System.Runtime.InteropServices;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Windows.Display;

/// <summary>
/// What Windows is showing of the VDD: its active monitors (CCD paths whose adapter is the
/// MttVDD device node) and their modes, and the mode set for the VDD monitor.
/// </summary>
public sealed class VddDisplayProbe : IVddDisplayProbe
{
    /// <summary>One active VDD monitor: its GDI device name and its CCD path.</summary>
    public sealed record VddTarget(string GdiName, DisplayConfigApi.DISPLAYCONFIG_PATH_INFO Path);

    public VddObservedState Observe()
    {
        DisplayConfigApi.Snapshot active = DisplayConfigApi.Query(DisplayConfigApi.QDC_ONLY_ACTIVE_PATHS);
        var modes = new List<VddMode>();
        foreach (DisplayConfigApi.DISPLAYCONFIG_PATH_INFO path in active.Paths)
        {
            if ((path.flags & DisplayConfigApi.DISPLAYCONFIG_PATH_ACTIVE) == 0 || !IsVddAdapter(path.targetInfo.adapterId))
                continue;
            int mi = (int)path.sourceInfo.modeInfoIdx;
            DisplayConfigApi.DISPLAYCONFIG_RATIONAL rate = path.targetInfo.refreshRate;
            int hz = rate.Denominator != 0 ? (int)Math.Round((double)rate.Numerator / rate.Denominator) : 0;
            // A path without a readable source mode still counts as an active monitor, with an empty mode.
            modes.Add(mi >= 0 && mi < active.Modes.Length
                ? new VddMode((int)active.Modes[mi].sourceMode.width, (int)active.Modes[mi].sourceMode.height, hz)
                : new VddMode(0, 0, hz));
        }
        return new VddObservedState(modes.Count, modes);
    }

    /// <summary>Every active VDD monitor whose GDI device name can be read.</summary>
    public static IReadOnlyList<VddTarget> ActiveTargets()
    {
        var targets = new List<VddTarget>();
        foreach (DisplayConfigApi.DISPLAYCONFIG_PATH_INFO path in DisplayConfigApi.Query(DisplayConfigApi.QDC_ONLY_ACTIVE_PATHS).Paths)
        {
            if ((path.flags & DisplayConfigApi.DISPLAYCONFIG_PATH_ACTIVE) == 0 || !IsVddAdapter(path.targetInfo.adapterId))
                continue;
            if (DisplayConfigApi.SourceGdiName(in path.sourceInfo) is { } gdi)
                targets.Add(new VddTarget(gdi, path));
        }
        return targets;
    }

    /// <summary>Whether the adapter is the MttVDD device node (hardware id Root\MttVDD).</summary>
    public static bool IsVddAdapter(DisplayConfigApi.LUID adapter)
        => DisplayConfigApi.AdapterDevicePath(adapter) is { } path && IsVddInstance(InstanceIdOf(path));

    /// <summary>
    /// Sets every active VDD monitor to <paramref name="mode"/> (skipped when it is already in
    /// it); false when there is none or Windows refused the mode.
    /// </summary>
    public static bool ApplyMode(VddMode mode)
    {
        bool applied = false;
        foreach (VddTarget target in ActiveTargets())
        {
            var devMode = new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
            if (EnumDisplaySettingsW(target.GdiName, ENUM_CURRENT_SETTINGS, ref devMode)
                && devMode.dmPelsWidth == mode.Width && devMode.dmPelsHeight == mode.Height
                && (mode.RefreshHz == 0 || devMode.dmDisplayFrequency == mode.RefreshHz))
            {
                applied = true;
                continue;
            }
            devMode.dmPelsWidth = (uint)mode.Width;
            devMode.dmPelsHeight = (uint)mode.Height;
            devMode.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT;
            if (mode.RefreshHz > 0)
            {
                devMode.dmDisplayFrequency = (uint)mode.RefreshHz;
                devMode.dmFields |= DM_DISPLAYFREQUENCY;
            }
            if (ChangeDisplaySettingsExW(target.GdiName, ref devMode, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero) != DISP_CHANGE_SUCCESSFUL)
                return false;
            applied = true;
        }
        return applied;
    }

    /// <summary>
    /// The device instance id behind a device interface path:
    /// \\?\ROOT#DISPLAY#0000#{guid} becomes ROOT\DISPLAY\0000.
    /// </summary>
    internal static string InstanceIdOf(string devicePath)
    {
        string id = devicePath.StartsWith(@"\\?\", StringComparison.Ordinal) ? devicePath[4..] : devicePath;
        int guidStart = id.LastIndexOf("#{", StringComparison.Ordinal);
        return (guidStart >= 0 ? id[..guidStart] : id).Replace('#', '\\');
    }

    /// <summary>Whether the device node's hardware ids include the driver's Root\MttVDD.</summary>
    internal static bool IsVddInstance(string instanceId)
    {
        if (CM_Locate_DevNodeW(out uint devInst, instanceId, CM_LOCATE_DEVNODE_NORMAL) != CR_SUCCESS)
            return false;
        uint length = 0;
        CM_Get_DevNode_Registry_PropertyW(devInst, CM_DRP_HARDWAREID, out _, null, ref length, 0);
        if (length == 0) return false;
        var buffer = new byte[length];
        if (CM_Get_DevNode_Registry_PropertyW(devInst, CM_DRP_HARDWAREID, out _, buffer, ref length, 0) != CR_SUCCESS)
            return false;
        // REG_MULTI_SZ: NUL-separated ids, ending in an empty one.
        return System.Text.Encoding.Unicode.GetString(buffer, 0, (int)length)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Any(h => string.Equals(h, VddInstaller.MttHardwareId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The instance ids of the present device nodes of the Display class.</summary>
    internal static IReadOnlyList<string> DisplayClassInstanceIds()
    {
        string filter = "{" + VddInstaller.DisplayClassGuid + "}";
        const uint flags = CM_GETIDLIST_FILTER_CLASS | CM_GETIDLIST_FILTER_PRESENT;
        while (true)
        {
            if (CM_Get_Device_ID_List_SizeW(out uint length, filter, flags) != CR_SUCCESS || length == 0)
                return [];
            var buffer = new char[length];
            uint result = CM_Get_Device_ID_ListW(filter, buffer, length, flags);
            // A device arrived between sizing and listing: size again.
            if (result == CR_BUFFER_SMALL) continue;
            if (result != CR_SUCCESS) return [];
            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    private const int ENUM_CURRENT_SETTINGS = -1;
    private const uint DM_PELSWIDTH = 0x00080000;
    private const uint DM_PELSHEIGHT = 0x00100000;
    private const uint DM_DISPLAYFREQUENCY = 0x00400000;
    private const uint CDS_UPDATEREGISTRY = 0x00000001;
    private const int DISP_CHANGE_SUCCESSFUL = 0;

    private const uint CR_SUCCESS = 0;
    private const uint CR_BUFFER_SMALL = 0x1A;
    private const uint CM_LOCATE_DEVNODE_NORMAL = 0;
    private const uint CM_DRP_HARDWAREID = 0x00000002;
    private const uint CM_GETIDLIST_FILTER_PRESENT = 0x00000100;
    private const uint CM_GETIDLIST_FILTER_CLASS = 0x00000200;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
        public uint dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public uint dmDisplayOrientation;
        public uint dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string deviceName, ref DEVMODE devMode, IntPtr hwnd, uint flags, IntPtr lParam);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_DevNode_Registry_PropertyW(uint devInst, uint property, out uint regDataType,
        byte[]? buffer, ref uint length, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_ID_List_SizeW(out uint length, string filter, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_ID_ListW(string filter, [Out] char[] buffer, uint length, uint flags);
}
