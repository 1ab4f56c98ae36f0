using System.ComponentModel;
using System.Runtime.InteropServices;

namespace FoldDeck.Windows.Display;

/// <summary>
/// The Connecting and Configuring Displays (CCD) API: QueryDisplayConfig, SetDisplayConfig and
/// DisplayConfigGetDeviceInfo, with the structs and flags the display layer reads. Field names
/// follow the Windows SDK (wingdi.h).
/// </summary>
public static class DisplayConfigApi
{
    public const uint QDC_ALL_PATHS = 0x00000001;
    public const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;

    public const uint SDC_USE_SUPPLIED_DISPLAY_CONFIG = 0x00000020;
    public const uint SDC_APPLY = 0x00000080;
    public const uint SDC_SAVE_TO_DATABASE = 0x00000200;
    public const uint SDC_ALLOW_CHANGES = 0x00000400;

    public const uint DISPLAYCONFIG_PATH_ACTIVE = 0x00000001;
    /// <summary>
    /// A modeInfoIdx with this value has no entry in the mode table; cast to int it is -1.
    /// </summary>
    public const uint DISPLAYCONFIG_PATH_MODE_IDX_INVALID = 0xFFFFFFFF;

    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME = 4;

    /// <summary>One QueryDisplayConfig result: the paths and the mode table their indexes point into.</summary>
    public sealed record Snapshot(DISPLAYCONFIG_PATH_INFO[] Paths, DISPLAYCONFIG_MODE_INFO[] Modes);

    /// <summary>QueryDisplayConfig with <paramref name="flags"/>; throws on a CCD error.</summary>
    public static Snapshot Query(uint flags)
    {
        // There is no retry limit: the loop ends only on success or on an error other than
        // ERROR_INSUFFICIENT_BUFFER.
        while (true)
        {
            // The counts depend on the flags, so the same flags must go to both calls.
            int error = GetDisplayConfigBufferSizes(flags, out uint pathCount, out uint modeCount);
            if (error != 0) throw new Win32Exception(error, $"GetDisplayConfigBufferSizes failed ({error})");
            var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
            var modes = new DISPLAYCONFIG_MODE_INFO[modeCount];
            error = QueryDisplayConfig(flags, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
            // The topology changed between sizing and querying: size again.
            if (error == ERROR_INSUFFICIENT_BUFFER) continue;
            if (error != 0) throw new Win32Exception(error, $"QueryDisplayConfig failed ({error})");
            // QueryDisplayConfig writes back how many entries it filled, which can be fewer than
            // were allocated. The slices drop the unused tail, so Apply later passes only real
            // entries.
            return new Snapshot(paths[..(int)pathCount], modes[..(int)modeCount]);
        }
    }

    /// <summary>SetDisplayConfig with the snapshot's paths and modes; returns 0 or the CCD error.</summary>
    public static int Apply(Snapshot snapshot, uint flags)
        => SetDisplayConfig((uint)snapshot.Paths.Length, snapshot.Paths, (uint)snapshot.Modes.Length, snapshot.Modes, flags);

    /// <summary>The GDI device name (\\.\DISPLAYn) of a path's source, or null when it cannot be read.</summary>
    public static string? SourceGdiName(in DISPLAYCONFIG_PATH_SOURCE_INFO source)
    {
        var request = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
        {
            header = Header(DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME, Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(), source.adapterId, source.id),
        };
        // Zero is success; any other result yields null rather than an exception, so callers must
        // handle a missing name.
        return DisplayConfigGetDeviceInfo(ref request) == 0 ? request.viewGdiDeviceName : null;
    }

    /// <summary>The monitor's friendly name (from its EDID) of a path's target, or null when it cannot be read.</summary>
    public static string? TargetFriendlyName(in DISPLAYCONFIG_PATH_TARGET_INFO target)
    {
        var request = new DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            header = Header(DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME, Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>(), target.adapterId, target.id),
        };
        return DisplayConfigGetDeviceInfo(ref request) == 0 ? request.monitorFriendlyDeviceName : null;
    }

    /// <summary>The adapter's device interface path (\\?\ROOT#DISPLAY#0000#{guid}), or null when it cannot be read.</summary>
    public static string? AdapterDevicePath(LUID adapter)
    {
        var request = new DISPLAYCONFIG_ADAPTER_NAME
        {
            header = Header(DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME, Marshal.SizeOf<DISPLAYCONFIG_ADAPTER_NAME>(), adapter, 0),
        };
        return DisplayConfigGetDeviceInfo(ref request) == 0 ? request.adapterDevicePath : null;
    }

    /// <summary>
    /// size is the whole request struct, header included, as Marshal.SizeOf reports it. The API
    /// reads the packet by type and size, so the managed layouts below must match the native ones
    /// field for field.
    /// </summary>
    private static DISPLAYCONFIG_DEVICE_INFO_HEADER Header(uint type, int size, LUID adapter, uint id)
        => new() { type = type, size = (uint)size, adapterId = adapter, id = id };

    /// <summary>
    /// LowPart is unsigned, so it zero-extends into the low half of Value: HighPart 1 with LowPart
    /// 0x10 gives 0x100000010. The field order matches the native LUID, LowPart first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public record struct LUID(uint LowPart, int HighPart)
    {
        /// <summary>The 64-bit value the core planners key adapters by.</summary>
        public readonly long Value => ((long)HighPart << 32) | LowPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINTL
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_RATIONAL
    {
        public uint Numerator;
        public uint Denominator;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_2DREGION
    {
        public uint cx;
        public uint cy;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID adapterId;
        public uint id;
        /// <summary>
        /// Index into Snapshot.Modes from the same query, or DISPLAYCONFIG_PATH_MODE_IDX_INVALID.
        /// </summary>
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        public DISPLAYCONFIG_RATIONAL refreshRate;
        public uint scanLineOrdering;
        /// <summary>
        /// int keeps the field at the native BOOL's four bytes and the struct blittable.
        /// </summary>
        public int targetAvailable;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        public uint flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
    {
        public ulong pixelRate;
        public DISPLAYCONFIG_RATIONAL hSyncFreq;
        public DISPLAYCONFIG_RATIONAL vSyncFreq;
        public DISPLAYCONFIG_2DREGION activeSize;
        public DISPLAYCONFIG_2DREGION totalSize;
        public uint videoStandard;
        public uint scanLineOrdering;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_TARGET_MODE
    {
        public DISPLAYCONFIG_VIDEO_SIGNAL_INFO targetVideoSignalInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_SOURCE_MODE
    {
        public uint width;
        public uint height;
        public uint pixelFormat;
        public POINTL position;
    }

    /// <summary>infoType 1 = source mode, 2 = target mode; the union is read by that type.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct DISPLAYCONFIG_MODE_INFO
    {
        [FieldOffset(0)] public uint infoType;
        [FieldOffset(4)] public uint id;
        [FieldOffset(8)] public LUID adapterId;
        /// <summary>
        /// The union starts at 16 because the 8-byte LUID ends there. Both members must stay. Each
        /// element is 64 bytes: 16 plus the 48-byte target mode. Dropping that member would shrink
        /// the stride of the arrays QueryDisplayConfig fills. The source mode uses only 20 of those
        /// bytes.
        /// </summary>
        [FieldOffset(16)] public DISPLAYCONFIG_TARGET_MODE targetMode;
        [FieldOffset(16)] public DISPLAYCONFIG_SOURCE_MODE sourceMode;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public uint type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        /// <summary>
        /// ByValTStr with a Unicode charset reserves SizeConst UTF-16 characters inline (32 here,
        /// so 64 bytes) and reads back up to the first NUL.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string viewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidManufactureId;
        public ushort edidProductCodeId;
        public uint connectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_ADAPTER_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string adapterDevicePath;
    }

    /// <summary>
    /// These CCD functions return the Win32 error code directly, so no SetLastError is needed.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
        ref uint numModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray, IntPtr currentTopologyId);

    [DllImport("user32.dll")]
    private static extern int SetDisplayConfig(uint numPathArrayElements, [In] DISPLAYCONFIG_PATH_INFO[] pathArray,
        uint numModeInfoArrayElements, [In] DISPLAYCONFIG_MODE_INFO[] modeInfoArray, uint flags);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_ADAPTER_NAME requestPacket);
}
