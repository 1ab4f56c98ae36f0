using System.Globalization;
using FoldDeck.Core.Host;
using FoldDeck.Core.Vdd;
using Microsoft.Win32;

namespace FoldDeck.Windows.Display;

/// <summary>
/// Installs, configures, and removes the bundled Virtual Display Driver. The settings file lives in
/// FoldDeck's own settings folder, which the driver is pointed at through the VDDPATH registry value.
///
/// FoldDeck never removes a driver it did not install: install refuses to work over a foreign VDD
/// and changes nothing. FoldDeck's own marker is "InstalledVdd" under <see cref="OurKey"/>, plus
/// "PublishedInf" (the published OEM inf name, e.g. oem9.inf).
/// </summary>
public static class VddInstaller
{
    /// <summary>HKLM FoldDeck marker key holding the "installed" value and the PublishedInf oem inf name.</summary>
    public const string OurKey = @"SOFTWARE\Dalmedor\FoldDeck";
    public const string InstalledVddValue = "InstalledVdd";
    public const string PublishedInfValue = "PublishedInf";

    /// <summary>The driver's registry key and the value that points it at its settings folder.</summary>
    private const string MttKey = @"SOFTWARE\MikeTheTech\VirtualDisplayDriver";
    private const string VddPathValue = "VDDPATH";

    /// <summary>Hardware id of the driver's root-enumerated device node.</summary>
    internal const string MttHardwareId = @"Root\MttVDD";

    /// <summary>The Display class GUID; device node removal is scoped to this class.</summary>
    public const string DisplayClassGuid = "4D36E968-E325-11CE-BFC1-08002BE10318";

    /// <summary>Marker value recording that this install created VDDPATH (so uninstall may remove the driver key when empty).</summary>
    public const string CreatedVddPathValue = "CreatedVddPath";

    /// <summary>The provisioned monitor count written into the settings file.</summary>
    public const int ProvisionedCount = 1;

    /// <summary>Default driver root: the FoldDeck program folder's driver subfolder.</summary>
    public static string DefaultDriverRoot => Path.Combine(AppContext.BaseDirectory, "driver");

    /// <summary>Whether the HKLM FoldDeck InstalledVdd marker says FoldDeck installed the VDD (so uninstall may remove it).</summary>
    public static bool InstalledByFoldDeck()
    {
        using RegistryKey? k = Registry.LocalMachine.OpenSubKey(OurKey);
        // A marker of any value type counts as installed.
        return k?.GetValue(InstalledVddValue) is not null;
    }

    /// <summary>The PublishedInf oem inf recorded at install (e.g. oem9.inf), or null if none recorded. Only a hint; removal relies on <see cref="VddDriverRemoval.VerifiedRecordedInf"/>.</summary>
    public static string? RecordedPublishedInf() => OurValueOf(PublishedInfValue);

    /// <summary>Log folder for install/configure/uninstall logs.</summary>
    public static string LogFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FoldDeck", "logs");

    /// <summary>One string marker value of HKLM FoldDeck (or null if absent).</summary>
    private static string? OurValueOf(string name)
    {
        using RegistryKey? k = Registry.LocalMachine.OpenSubKey(OurKey);
        // A value that is present but not a string is returned as null.
        return k?.GetValue(name) as string;
    }

    /// <summary>
    /// Install the bundled driver (elevated): verify the bundle SHA-256 manifest, refuse to install over a foreign VDD,
    /// write the settings file into FoldDeck's settings folder and point VDDPATH at it (before the device node exists),
    /// publish the INF (pnputil when our device node is already present, otherwise nefconw install), wait for the pipe
    /// and take the VDD monitor off the desktop. Records InstalledVdd + PublishedInf so uninstall knows what it may remove.
    /// </summary>
    public static int Install(string driverRoot, TextWriter output)
    {
        string vdd = Path.Combine(driverRoot, "vdd");
        string inf = Path.Combine(vdd, "MttVDD.inf");

        // Exit codes: 6 bundle integrity failure, 7 foreign VDD found, 3 settings or publish
        // failure, 9 publisher not trusted and rolled back, 5 pipe never answered, 0 success.
        try
        {
            VddBundle.Verify(vdd);
            output.WriteLine($"vdd-install: bundle {VddBundle.ReleaseTag} (driver {VddBundle.DriverVer}) verified (SHA-256)");
        }
        catch (InvalidDataException ex)
        {
            output.WriteLine($"vdd-install: ERROR bundle integrity: {ex.Message}");
            return 6;
        }

        // Resume pending removals of packages verified as ours, then refuse to work over a foreign VDD.
        WindowsVddDriverStore store = new WindowsVddDriverStore(output);
        WindowsVddMarkerStore marker = new WindowsVddMarkerStore();
        // Pending removals of our own packages are resumed before detection, so the ownership
        // check below sees the driver store after that cleanup.
        VddDriverRemoval.VerifiedRecordedInf(store, marker, output, "vdd-install", true);
        VddOwnershipResult vddOwnership = VddInstall.DetectOwnership();
        output.WriteLine($"vdd-install: detected {vddOwnership.Owner} ({vddOwnership.Reason})");
        if (vddOwnership.Owner == VddOwner.Foreign)
        {
            output.WriteLine($"vdd-install: BLOCKED: {VddOwnership.SecondVddRefusal}. Found " +
                             $"{vddOwnership.InfName} {vddOwnership.DriverVersion}. Nothing was changed. " +
                             $"Support recovery: {VddOwnership.LogRecoveryCommand(vddOwnership.InfName) ?? "(oem name unknown)"}");
            return 7;
        }

        string folder = VddInstall.SettingsFolder();
        // Checked before Configure creates the file, so a rollback deletes the settings file only
        // when this attempt created it.
        bool hadSettings = File.Exists(Path.Combine(folder, "vdd_settings.xml"));

        // Write the settings before the device node exists.
        if (Configure(folder, output, skipOwnershipCheck: true, driverRoot: driverRoot) != 0) return 3;

        // Remember the previous VDDPATH so a failed install can restore it.
        bool createdVddPathNow = false;
        string? previousVddPath;
        using (RegistryKey mttKey = Registry.LocalMachine.CreateSubKey(MttKey)!)
        {
            // Read before VDDPATH is overwritten below; null means the value did not exist, and
            // rollback then deletes it instead of restoring it.
            previousVddPath = mttKey.GetValue(VddPathValue) as string;
            if (mttKey.GetValue(VddPathValue) is null)
            {
                using RegistryKey ourKey = Registry.LocalMachine.CreateSubKey(OurKey)!;
                // The flag is true only when no earlier attempt left a CreatedVddPath marker, so a
                // rollback of this attempt clears that marker and the empty driver key only when
                // this attempt made them; a marker left by an earlier install survives the
                // rollback.
                createdVddPathNow = ourKey.GetValue(CreatedVddPathValue) is null;
                ourKey.SetValue(CreatedVddPathValue, 1, RegistryValueKind.DWord);
            }
            mttKey.SetValue(VddPathValue, folder);
        }
        output.WriteLine($"vdd-install: VDDPATH = {folder}");

        int installExit;
        if (vddOwnership.Owner == VddOwner.OurExisting && vddOwnership.DevicePresent)
        {
            // Our device node already exists: re-publish the driver package instead of creating a new node.
            (installExit, _) = DriverInstaller.RunPnputil($"/add-driver \"{inf}\" /install", output);
            output.WriteLine($"vdd-install: pnputil /add-driver exit {installExit}");
            // pnputil exits 0, 259 and 3010 are all accepted. 3010 is the Windows "success, reboot
            // required" code.
            if (installExit is not (0 or 259 or 3010)) return 3;
        }
        else
        {
            (installExit, string toolOut) = VddInstall.Run(Path.Combine(driverRoot, "nefconw.exe"),
                $"install \"{inf}\" \"{MttHardwareId}\"");
            output.WriteLine($"vdd-install: nefconw install exit {installExit} (0x{installExit:X8})");
            DriverInstaller.LogToolText(output, toolOut);

            // Only the trust refusal triggers the rollback below.
            if (VddDriverRemoval.IsDriverTrustRefusal(installExit))
            {
                // The driver's publisher was not trusted, so the driver did not install:
                // roll back everything changed above.
                output.WriteLine(
                    $"vdd-install: Windows did not install the driver (0x{installExit:X8}: Authenticode publisher " +
                    "not trusted; the \"Publisher: SignPath Foundation\" prompt was declined or could not be shown, " +
                    "e.g. session 0 / WinRM / no desktop). Rolling back FoldDeck's driver-side changes.");
                RollBackFailedDriverInstall(driverRoot, folder, hadSettings, previousVddPath, createdVddPathNow, output);
                return 9;
            }
            // Any other nefconw exit except 0 and 3010 returns 3.
            if (installExit is not (0 or 3010)) return 3;
        }

        // Record the last published package verified as ours.
        var installedInfs = VddDriverRemoval.VerifiedOurPublishedInfs(store);
        // The last verified package is recorded as the PublishedInf hint. When none is verified,
        // null is passed, and the install is still marked as FoldDeck's.
        marker.SetInstalled(installedInfs.Count > 0 ? installedInfs[^1] : null);
        output.WriteLine($"vdd-install: published name recorded: " +
                         (installedInfs.Count > 0 ? string.Join(",", installedInfs) : "NOT FOUND (no published MttVDD INF verified as ours)"));
        int pipe = WaitForPipe(output);
        FoldVddMonitors(output);
        // The exit code comes only from the pipe wait (0 or 5). The monitor is folded either way,
        // and that result does not change the exit code.
        return pipe;
    }

    /// <summary>
    /// Undo what this attempt changed after the driver publish failed, every step guarded: remove the
    /// device node, restore the previous VDDPATH, remove the driver key if install created it and it is
    /// empty, and delete the settings file if install created it.
    /// </summary>
    private static void RollBackFailedDriverInstall(string driverRoot, string folder, bool settingsExisted,
        string? previousVddPath, bool createdVddPathNow, TextWriter output)
    {
        // Each rollback step has its own try, so one failing step does not stop the rest. Failures
        // are only logged and are never thrown to Install.
        try
        {
            (int nefconwExit, _) = VddInstall.Run(Path.Combine(driverRoot, "nefconw.exe"),
                $"--remove-device-node --hardware-id \"{MttHardwareId}\" --class-guid \"{DisplayClassGuid}\"");
            output.WriteLine($"vdd-install: rollback: nefconw remove device node exit {nefconwExit}");
        }
        catch (Exception ex)
        {
            output.WriteLine($"vdd-install: rollback: remove device node failed: {ex.Message}");
        }

        try
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(MttKey, writable: true))
            {
                if (previousVddPath is null)
                {
                    key?.DeleteValue(VddPathValue, throwOnMissingValue: false);
                }
                else
                {
                    key?.SetValue(VddPathValue, previousVddPath);
                }
            }
            output.WriteLine(previousVddPath is null
                ? "vdd-install: rollback: VDDPATH removed"
                : $"vdd-install: rollback: VDDPATH restored to {previousVddPath}");

            // Only if install created VDDPATH: remove our marker value, and the driver key itself
            // once it is empty.
            if (createdVddPathNow)
            {
                using (RegistryKey? ours = Registry.LocalMachine.OpenSubKey(OurKey, writable: true))
                {
                    ours?.DeleteValue(CreatedVddPathValue, throwOnMissingValue: false);
                }
                using RegistryKey? mtt = Registry.LocalMachine.OpenSubKey(MttKey);
                // The driver key is deleted only when it has no values and no subkeys, so anything
                // else stored there survives.
                if (mtt is not null && mtt.ValueCount == 0 && mtt.SubKeyCount == 0)
                {
                    // The open handle is released before the key is deleted; the later using
                    // disposal does nothing more.
                    mtt.Dispose();
                    Registry.LocalMachine.DeleteSubKey(MttKey, throwOnMissingSubKey: false);
                    output.WriteLine("vdd-install: rollback: empty VirtualDisplayDriver key removed");
                }
            }
        }
        catch (Exception ex)
        {
            output.WriteLine($"vdd-install: rollback: registry restore failed: {ex.Message}");
        }

        // Remove the settings file only if install created it.
        try
        {
            string settingsPath = Path.Combine(folder, "vdd_settings.xml");
            if (!settingsExisted && File.Exists(settingsPath))
            {
                File.Delete(settingsPath);
                output.WriteLine($"vdd-install: rollback: removed {settingsPath}");
            }
        }
        catch (Exception ex)
        {
            output.WriteLine($"vdd-install: rollback: settings removal failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Write the settings file into <paramref name="settingsFolder"/>, which must be FoldDeck's own settings folder.
    /// Starts from the existing file there, or from the bundled template when there is none, applies the foldable
    /// mode catalogue (<see cref="VddSettingsXml.Apply"/>) and locks the folder ACL. The template is read from
    /// <paramref name="driverRoot"/> (default: <see cref="DefaultDriverRoot"/>).
    /// </summary>
    public static int Configure(string settingsFolder, TextWriter output, bool skipOwnershipCheck = false, string? driverRoot = null)
    {
        try
        {
            // Full paths are compared case-insensitively with any trailing backslash dropped. For
            // example, "C:\Data\FoldDeck\" matches "c:\data\foldDeck".
            if (!string.Equals(Path.GetFullPath(settingsFolder).TrimEnd('\\'),
                               Path.GetFullPath(VddInstall.SettingsFolder()).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                output.WriteLine($"vdd-configure: refused: {settingsFolder} is not FoldDeck's folder {VddInstall.SettingsFolder()}");
                return 3;
            }

            if (!skipOwnershipCheck)
            {
                // Resume pending removals of packages verified as ours, then refuse to work over a foreign VDD.
                VddDriverRemoval.VerifiedRecordedInf(new WindowsVddDriverStore(output), new WindowsVddMarkerStore(), output, "vdd-configure", true);
                VddOwnershipResult ownership = VddInstall.DetectOwnership();
                if (ownership.Owner == VddOwner.Foreign)
                {
                    output.WriteLine($"vdd-configure: BLOCKED: {VddOwnership.SecondVddRefusal} ({ownership.Reason}). Nothing was changed. " +
                                     $"Support recovery: {VddOwnership.LogRecoveryCommand(ownership.InfName) ?? "(oem name unknown)"}");
                    return 7;
                }
            }
            Directory.CreateDirectory(settingsFolder);
            string file = Path.Combine(settingsFolder, "vdd_settings.xml");
            // An existing settings file is kept as the base; only a missing one is seeded from the bundle.
            string existing = File.Exists(file) ? File.ReadAllText(file) : File.ReadAllText(Path.Combine(driverRoot ?? DefaultDriverRoot, "vdd", "vdd_settings.xml"));
            // The catalogue is applied to the existing text, so settings already in the file are
            // the base that is rewritten.
            File.WriteAllText(file, VddSettingsXml.Apply(existing, ProvisionedCount, VddSettingsXml.FoldableCatalogue));
            VddInstall.LockSettingsFolder(settingsFolder, output);
            output.WriteLine($"vdd-configure: wrote {file} ({VddSettingsXml.FoldableCatalogue.Count} modes, count {ProvisionedCount}) and locked ACL");
            return 0;
        }
        catch (Exception ex)
        {
            output.WriteLine($"vdd-configure: failed: {ex.Message}");
            return 3;
        }
    }

    /// <summary>Remove the VDD, but only FoldDeck's own (the HKLM FoldDeck InstalledVdd marker must show FoldDeck installed it), plus FoldDeck's settings folder and registry values.</summary>
    public static int Uninstall(string driverRoot, TextWriter output)
    {
        // A missing marker is treated as success (exit 0), and nothing is touched.
        if (!InstalledByFoldDeck())
        {
            output.WriteLine("vdd-uninstall: no FoldDeck marker; VDD (if any) is not ours, leaving it untouched");
            return 0;
        }

        int exit = 0;
        // Take the VDD monitor off the desktop before its device node is removed.
        FoldVddMonitors(output);
        (int nefconwExit, string nefconwOut) = VddInstall.Run(Path.Combine(driverRoot, "nefconw.exe"),
            $"--remove-device-node --hardware-id \"{MttHardwareId}\" --class-guid \"{DisplayClassGuid}\"");
        output.WriteLine($"vdd-uninstall: nefconw --remove-device-node exit {nefconwExit}");
        DriverInstaller.LogToolText(output, nefconwOut);

        // Only driver packages verified as ours are removed from the store.
        {
            var removal = VddDriverRemoval.RemovePackages(new WindowsVddDriverStore(output), new WindowsVddMarkerStore(), output);
            // The exit code starts from the package removal result; a failed folder removal below
            // overrides it with 3.
            exit = removal.ExitCode;
            // Whether every package delete was confirmed decides whether the ownership marker is
            // cleared at the end.
            bool confirmed = removal.AllConfirmed;

            // VDDPATH: remove it only if it still points at FoldDeck's folder.
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(MttKey, writable: true))
            {
                string? current = key?.GetValue(VddPathValue) as string;
                // VDDPATH is left alone if it now points elsewhere, so a path set by another setup
                // survives.
                if (current is not null && string.Equals(current.TrimEnd('\\'),
                    VddInstall.SettingsFolder(), StringComparison.OrdinalIgnoreCase))
                {
                    key!.DeleteValue(VddPathValue, throwOnMissingValue: false);
                    output.WriteLine("vdd-uninstall: VDDPATH removed");
                }
            }

            // Remove the driver key only if install created VDDPATH (CreatedVddPath marker) and the key
            // is empty afterward.
            bool createdVddPath;
            using (RegistryKey? marker = Registry.LocalMachine.OpenSubKey(OurKey)) createdVddPath = marker?.GetValue(CreatedVddPathValue) is not null;
            if (OurValueOf(CreatedVddPathValue) is not null || createdVddPath)
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(MttKey, writable: true);
                if (key is not null && key.ValueCount == 0 && key.SubKeyCount == 0)
                {
                    Registry.LocalMachine.DeleteSubKey(MttKey, throwOnMissingSubKey: false);
                    output.WriteLine("vdd-uninstall: empty VirtualDisplayDriver key removed");
                }
            }

            // FoldDeck's own settings folder.
            try
            {
                string folder = VddInstall.SettingsFolder();
                if (Directory.Exists(folder))
                {
                    // The recursive delete also removes the settings file and anything else in
                    // FoldDeck's folder.
                    Directory.Delete(folder, recursive: true);
                }
                output.WriteLine($"vdd-uninstall: removed {folder}");
            }
            catch (Exception ex)
            {
                output.WriteLine($"vdd-uninstall: folder removal failed: {ex.Message}");
                exit = 3;
            }

            using RegistryKey? ours = Registry.LocalMachine.OpenSubKey(OurKey, writable: true);
            // CreatedVddPath is always cleared here. InstalledVdd and PublishedInf are cleared
            // only when removal was confirmed.
            ours?.DeleteValue(CreatedVddPathValue, throwOnMissingValue: false);
            if (confirmed)
            {
                ours?.DeleteValue(InstalledVddValue, throwOnMissingValue: false);
                ours?.DeleteValue(PublishedInfValue, throwOnMissingValue: false);
                output.WriteLine("vdd-uninstall: FoldDeck marker and PublishedInf cleared");
            }
            else
            {
                // Keeping the marker lets a later uninstall retry the removal.
                output.WriteLine("vdd-uninstall: driver delete NOT confirmed; keeping the FoldDeck marker and PublishedInf " +
                                 "so a later uninstall/reinstall can clean up our leftover");
            }
        }
        output.WriteLine($"vdd-uninstall: done (exit {exit})");
        return exit;
    }

    /// <summary>
    /// Take the VDD monitor off the Windows desktop through the driver's own path switch, retried with
    /// backoff. Returns true when no VDD monitor is present or the detach succeeded.
    /// </summary>
    internal static bool FoldVddMonitors(TextWriter output, IReadOnlyList<TimeSpan>? backoff = null)
    {
        // Writer exceptions are swallowed, so a failing log cannot abort the detach.
        void Log(string m)
        {
            try
            {
                output.WriteLine("vdd: " + m);
            }
            catch (Exception)
            {
            }
        }

        try
        {
            VddPathSwitch path = new(null);
            // Only when there are no targets and the pipe is silent is there nothing to detach. If
            // the pipe answers but no target is present yet, the wait below gives the monitor time
            // to appear.
            if (path.PresentTargets() == 0 && !PingOk())
            {
                Log("no VDD monitor present");
                return true;
            }
            // Give the monitor up to five seconds to appear.
            DateTime settle = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < settle && path.PresentTargets() == 0)
            {
                Thread.Sleep(200);
            }
        }
        catch (Exception ex)
        {
            // An unreadable topology is not fatal: the retried detach below still runs.
            Log($"display topology not readable yet ({ex.GetType().Name}: {ex.Message}); retrying the detach with backoff");
        }
        // The detach runs even after the settle timeout or a topology exception. Without an
        // explicit schedule it uses the uninstall backoff.
        bool folded = VddRetry.Run("detach", () => VddPathSwitch.DetachOnce(Log),
            backoff ?? VddRetry.UninstallBackoff, Thread.Sleep, Log);
        Log(folded ? "VDD monitor off the desktop" : "could not take the VDD monitor off the desktop after retries; continuing");
        return folded;
    }

    /// <summary>
    /// Restart the VDD adapter device nodes through pnputil, then wait for the pipe and take the
    /// VDD monitor off the desktop again.
    /// </summary>
    internal static void RestartVddDevice(TextWriter output)
    {
        foreach (string instance in VddPathSwitch.AdapterInstanceIds())
        {
            (int code, _) = DriverInstaller.RunPnputil($"/restart-device \"{instance}\"", output);
            output.WriteLine($"vdd: pnputil /restart-device {instance} exit {code}");
        }
        // The monitor is folded again only when the pipe answered after the restart.
        if (WaitForPipe(output) == 0)
        {
            FoldVddMonitors(output);
        }
    }

    private static int WaitForPipe(TextWriter output)
    {
        // Each ping can take up to a second plus the 500 ms sleep, and the deadline is checked
        // only at the top of the loop, so the wait can run a little past 20 seconds.
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            if (PingOk())
            {
                output.WriteLine("Virtual Display Driver installed and answering on its pipe.");
                return 0;
            }
            Thread.Sleep(500);
        }
        output.WriteLine("VDD installed but its pipe did not answer. Check Device Manager > Display adapters; a reboot may be required, or Windows rejected the driver signature.");
        return 5;
    }

    internal static bool PingOk()
    {
        try
        {
            // This blocks synchronously. Any exception, timeouts included, counts as "not
            // answering".
            new VddPipeClient().SendAsync("PING", TimeSpan.FromSeconds(1), CancellationToken.None).GetAwaiter().GetResult();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Hidden measurement mode: alternates the live VDD monitor between unfolded/folded and logs hotplug
    /// timings per edge as JSON lines. Exit 8 when any edge misses the hotplug budget.
    /// </summary>
    public static int Bench(int cycles, int width, int height, int hz, TextWriter output)
    {
        var log = new BenchLog(output);
        var controller = new VddDisplayController(new VddPipeClient(), new VddDisplayProbe(), log, VddDisplayProbe.ApplyMode,
            new VddPathSwitch(m => output.WriteLine("# " + m)));
        int failures = 0;
        for (int i = 0; i < cycles; i++)
        {
            HotplugTiming[] timings =
            [
                controller.UnfoldAsync(new VddMode(width, height, hz), CancellationToken.None, 1).GetAwaiter().GetResult(),
                controller.FoldAsync(CancellationToken.None).GetAwaiter().GetResult(),
            ];
            foreach (HotplugTiming t in timings)
            {
                // An edge passes only if the target count was reached and arrival is within the
                // budget; an unreached edge fails whatever its time.
                bool pass = t.Reached && t.ArrivalMs <= VddDisplayController.HotplugBudget.TotalMilliseconds;
                failures += pass ? 0 : 1;
                // Numbers use the invariant culture, so a decimal point is always a dot. For
                // example, 12.34 ms prints as 12.3, never 12,3.
                output.WriteLine(  "{\"cycle\":" + i + ",\"cmd\":\"" + t.Command + "\"," +
                                    "\"from\":" + t.FromCount + ",\"to\":" + t.ToCount + "," +
                                    "\"pipeMs\":" + t.CommandMs.ToString("0.0", CultureInfo.InvariantCulture) + "," +
                                    "\"observedMs\":" + t.ArrivalMs.ToString("0.0", CultureInfo.InvariantCulture) + "," +
                                    "\"reached\":" + (t.Reached ? "true" : "false") + "," +
                                    "\"pass\":" + (pass ? "true" : "false") + "}");
            }
            // One second between cycles separates each cycle's fold from the next unfold.
            Thread.Sleep(1000);
        }
        output.WriteLine($"{{\"summary\":true,\"cycles\":{cycles},\"failures\":{failures}}}");
        // Zero cycles writes a summary with 0 failures and returns 0.
        return failures == 0 ? 0 : 8;
    }

    /// <summary>
    /// The tag is dropped, and every line starts with "#" so it is set apart from the JSON result
    /// lines.
    /// </summary>
    private sealed class BenchLog : IHostLog
    {
        private readonly TextWriter _output;
        public BenchLog(TextWriter output) => _output = output;
        public void Info(string tag, string message) => _output.WriteLine("# " + message);
        public void Warn(string tag, string message) => _output.WriteLine("# WARN " + message);
        public void Error(string tag, string message, Exception? exception = null) => _output.WriteLine("# ERROR " + message + " " + exception?.Message);
    }
}
