/*
 * Supplies the Windows-backed services that the VDD driver code works through: registry reads of
 * driver package keys, plain file access, setupapi.dll queries on INF files, marker values in the
 * app's machine-wide key, and pnputil driver deletion. WindowsVddDriverStore ties them together:
 * Lookup hands the Windows directory and the static Instance objects of the registry, setupapi and
 * file classes to VddDriverStoreLookup. Each setupapi wrapper reports failure as a (null, error)
 * pair instead of throwing. The error is the Win32 last-error code, or -1 when the DLL or entry
 * point cannot be loaded.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Runtime.Versioning;
using FoldDeck.Core.Vdd;
using Microsoft.Win32;

namespace FoldDeck.Windows.Display;

public sealed class RegistryDriverDatabase : IDriverDatabase
{
    public static readonly RegistryDriverDatabase Instance = new RegistryDriverDatabase();

    /// <summary>
    /// There are three outcomes. A missing key gives null. A key that cannot be opened or listed
    /// gives a view flagged false with no entries. Otherwise the view is flagged true with one
    /// entry per subkey name.
    /// </summary>
    public DriverPackagesView? Packages(string keyPath)
    {
        try
        {
            var root = Registry.LocalMachine.OpenSubKey(keyPath);
            if (root == null)
                return null; // structurally absent: "this machine has no packages", not an error
            return new DriverPackagesView(true, Read(root, root.GetSubKeyNames()));
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return new DriverPackagesView(false, Array.Empty<DriverPackageKey>());
        }
    }

    /// <summary>
    /// As an iterator, this body runs only while the caller enumerates, so the catch in Packages
    /// does not cover these reads and each subkey guards its own. root is disposed when enumeration
    /// ends or the enumerator is disposed.
    /// </summary>
    private static IEnumerable<DriverPackageKey> Read(RegistryKey root, string[] ids)
    {
        using (root)
        {
            foreach (var id in ids)
            {
                DriverPackageKey entry;
                try
                {
                    using var sub = root.OpenSubKey(id);
                    // A listed subkey that cannot be opened gives an entry flagged false instead
                    // of ending the enumeration. GetValue(null) reads the default value, and 'as
                    // string' turns missing or non-string values into null.
                    entry = sub == null
                        ? new DriverPackageKey(id, false, null, null, null, null)
                        : new DriverPackageKey(id, true,
                            sub.GetValue(null) as string,
                            sub.GetValue("InfName") as string,
                            sub.GetValue("Provider") as string,
                            sub.GetValue("OemPath") as string);
                }
                catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
                {
                    entry = new DriverPackageKey(id, false, null, null, null, null);
                }
                yield return entry;
            }
        }
    }
}

/// <summary>Base <see cref="IDriverStoreFiles"/> over real driver-store folders.</summary>
public sealed class SystemDriverStoreFiles : IDriverStoreFiles
{
    public static readonly SystemDriverStoreFiles Instance = new SystemDriverStoreFiles();
    public bool FileExists(string path) => System.IO.File.Exists(path);
    public bool DirectoryExists(string path) => System.IO.Directory.Exists(path);
    public byte[] ReadAllBytes(string path) => System.IO.File.ReadAllBytes(path);
    public string Sha256(string path) => VddBundle.Sha256(path);
    /// <summary>
    /// Returns bare file names rather than full paths, collected into a list so the directory is
    /// walked once.
    /// </summary>
    public IReadOnlyList<string> EnumerateFiles(string directory, string pattern) =>
        System.IO.Directory.EnumerateFiles(directory, pattern).Select(f => System.IO.Path.GetFileName(f)!).ToList();
}

/// <summary>Windows <see cref="ISetupApiInf"/>.</summary>
[SupportedOSPlatform("windows")]
public sealed class SetupApiInf : ISetupApiInf
{
    public static readonly SetupApiInf Instance = new SetupApiInf();

    public (string? Location, int Error) DriverStoreLocation(string infPath)
    {
        try
        {
            // A 1024-character buffer is tried first. The retry below uses the size setupapi
            // reports, and only when the failure was ERROR_INSUFFICIENT_BUFFER.
            var buf = new StringBuilder(1024);
            if (SetupGetInfDriverStoreLocationW(infPath, IntPtr.Zero, null, buf, (uint)buf.Capacity, out var needed))
                return (buf.ToString(), 0);
            var error = Marshal.GetLastWin32Error();
            // A reported size of zero or above 32768 characters is not retried, so the second
            // allocation stays bounded.
            if (error != ERROR_INSUFFICIENT_BUFFER || needed == 0 || needed > 32768)
                return (null, error);
            buf = new StringBuilder((int)needed);
            return SetupGetInfDriverStoreLocationW(infPath, IntPtr.Zero, null, buf, (uint)buf.Capacity, out _)
                ? (buf.ToString(), 0) : (null, Marshal.GetLastWin32Error());
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (null, -1);
        }
    }

    public (InfOriginalFileInfo? Info, int Error) OriginalFileInformation(string infPath)
    {
        try
        {
            // This first call passes no buffer only to learn the size, so it is expected to fail.
            // Only a failure that also leaves needed at 0 counts as an error.
            if (!SetupGetInfInformationW(infPath, INFINFO_INF_NAME_IS_ABSOLUTE, IntPtr.Zero, 0, out var needed) && needed == 0)
                return (null, Marshal.GetLastWin32Error());
            // Sizes above 1 MiB (1 << 20 bytes) are refused and reported as
            // ERROR_INSUFFICIENT_BUFFER.
            if (needed == 0 || needed > 1 << 20)
                return (null, ERROR_INSUFFICIENT_BUFFER);
            var buf = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!SetupGetInfInformationW(infPath, INFINFO_INF_NAME_IS_ABSOLUTE, buf, needed, out _))
                    return (null, Marshal.GetLastWin32Error());
                // setupapi checks cbSize against the struct's marshalled size. Index 0 asks about
                // the first INF in the returned information. Blank names come back as null through
                // NullIfBlank.
                var info = new SP_ORIGINAL_FILE_INFO_W { cbSize = (uint)Marshal.SizeOf<SP_ORIGINAL_FILE_INFO_W>(), OriginalInfName = "", OriginalCatalogName = "" };
                if (!SetupQueryInfOriginalFileInformationW(buf, 0, IntPtr.Zero, ref info))
                    return (null, Marshal.GetLastWin32Error());
                return (new InfOriginalFileInfo(NullIfBlank(info.OriginalInfName), NullIfBlank(info.OriginalCatalogName)), 0);
            }
            finally
            {
                // Runs on every exit after allocation, including the early error returns above.
                Marshal.FreeHGlobal(buf);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (null, -1);
        }
    }

    public (string? Provider, int Error) Provider(string infPath)
    {
        try
        {
            // INF_STYLE_WIN4 opens the file as a Windows NT-style INF. Both INVALID_HANDLE_VALUE
            // (-1) and zero count as failure.
            var handle = SetupOpenInfFileW(infPath, null, INF_STYLE_WIN4, out _);
            if (handle == InvalidHandle || handle == IntPtr.Zero)
                return (null, Marshal.GetLastWin32Error());
            try
            {
                var buf = new StringBuilder(512);
                // With a null context, setupapi finds the line by INF handle, section and key,
                // here Provider under [Version]. The text is trimmed before it is returned.
                if (SetupGetLineTextW(IntPtr.Zero, handle, "Version", "Provider", buf, (uint)buf.Capacity, out _))
                    return (buf.ToString().Trim(), 0);
                return (null, Marshal.GetLastWin32Error());
            }
            finally
            {
                // The handle is closed on every path once it has been opened, including when the
                // line lookup fails.
                SetupCloseInfFile(handle);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (null, -1);
        }
    }

    internal static string? NullIfBlank(string v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    private static readonly IntPtr InvalidHandle = new(-1);
    private const uint INFINFO_INF_NAME_IS_ABSOLUTE = 0x00000002;
    private const uint INF_STYLE_WIN4 = 0x00000002;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const int MaxPath = 260;

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupGetInfDriverStoreLocationW(string fileName, IntPtr alternatePlatformInfo, string? localeName, StringBuilder returnBuffer, uint returnBufferSize, out uint requiredSize);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupGetInfInformationW(string infSpec, uint searchControl, IntPtr returnBuffer, uint returnBufferSize, out uint requiredSize);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupQueryInfOriginalFileInformationW(IntPtr infInformation, uint infIndex, IntPtr alternatePlatformInfo, ref SP_ORIGINAL_FILE_INFO_W originalFileInfo);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupOpenInfFileW(string fileName, string? infClass, uint infStyle, out uint errorLine);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupGetLineTextW(IntPtr context, IntPtr infHandle, string section, string key, StringBuilder returnBuffer, uint returnBufferSize, out uint requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern void SetupCloseInfFile(IntPtr infHandle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SP_ORIGINAL_FILE_INFO_W
    {
        public uint cbSize;
        /// <summary>
        /// ByValTStr marshals each name inline as MaxPath characters, matching the fixed-size
        /// arrays setupapi fills in.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string OriginalInfName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string OriginalCatalogName;
    }
}

/// <summary>Windows <see cref="IVddMarkerStore"/>: the privileged app's marker key.</summary>
public sealed class WindowsVddMarkerStore : IVddMarkerStore
{
    /// <summary>
    /// Reads go through VddInstaller, whose key and value names the writers below also use.
    /// </summary>
    public bool Marker => VddInstaller.InstalledByFoldDeck();
    public string? PublishedInf => VddInstaller.RecordedPublishedInf();
    public void SetInstalled(string? publishedInf)
    {
        // CreateSubKey opens or creates the key. The marker is DWORD 1, and a null or empty
        // publishedInf leaves any earlier recorded name in place.
        using var key = Registry.LocalMachine.CreateSubKey(VddInstaller.OurKey)!;
        key.SetValue(VddInstaller.InstalledVddValue, 1, RegistryValueKind.DWord);
        if (!string.IsNullOrEmpty(publishedInf))
            key.SetValue(VddInstaller.PublishedInfValue, publishedInf);
    }
    public void DropPublishedInf()
    {
        // A missing key makes this a no-op, and an absent value is ignored because
        // throwOnMissingValue is false.
        using var key = Registry.LocalMachine.OpenSubKey(VddInstaller.OurKey, true);
        key?.DeleteValue(VddInstaller.PublishedInfValue, false);
    }
    public void ClearMarker()
    {
        // Removes both the marker and the recorded INF name, with the same no-op behaviour as
        // DropPublishedInf.
        using var key = Registry.LocalMachine.OpenSubKey(VddInstaller.OurKey, true);
        key?.DeleteValue(VddInstaller.InstalledVddValue, false);
        key?.DeleteValue(VddInstaller.PublishedInfValue, false);
    }

}

/// <summary>Windows <see cref="IVddDriverStore"/>.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsVddDriverStore : IVddDriverStore
{
    private readonly TextWriter output;
    public WindowsVddDriverStore(TextWriter output) => this.output = output;

    /// <summary>The live system's Windows directory.</summary>
    internal static string WindowsDir => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Plugs the live Windows directory and the system-backed singletons into the shared lookup
    /// logic, which writes its diagnostics to output.
    /// </summary>
    public DriverStoreEntry Lookup(string publishedName) => VddDriverStoreLookup.Lookup(publishedName, WindowsDir, SetupApiInf.Instance, RegistryDriverDatabase.Instance, SystemDriverStoreFiles.Instance, output);

    public IReadOnlyList<(string, string)> StagedVddInfs() => VddInstall.StagedVddInfs();

    public int DeleteDriver(string publishedName)
    {
        // The parameter crosses into pnputil's own line parser: a value with spaces
        // or switch-shaped text becomes a second argument or a second switch.
        if (!VddInfText.IsPublishedInfName(publishedName))
        {
            output.WriteLine($"vdd-uninstall: refusing pnputil /delete-driver on '{publishedName}' (not oemNN.inf)");
            return -1;
        }
        // Reached only for names accepted by IsPublishedInfName. The first element of RunPnputil's
        // result is returned, while a rejected name returns -1 without running pnputil.
        return DriverInstaller.RunPnputil($"/delete-driver {publishedName} /uninstall /force", output).Item1;
    }
}
