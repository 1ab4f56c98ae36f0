using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;
using FoldDeck.Core.Host;
using FoldDeck.Core.Server;
using FoldDeck.Windows.Display;
using FoldDeck.Windows.Streaming;

namespace FoldDeck.Windows.App;

/// <summary>
/// What the main window and the tray show and do: the paired devices with their connected state,
/// the log, the pairing code and the driver actions. Store, server and log events arrive on any
/// thread and are marshalled to the dispatcher.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly Dispatcher _dispatcher;
    private readonly FoldDeckHost _host;
    private readonly VirtualDisplayManager _displays;
    private readonly FileLog _log;
    private readonly string _driverFolder;

    public MainViewModel(Dispatcher dispatcher, FoldDeckHost host, WindowsMonitorStreamFactory factory,
        AppSettings settings, FileLog log, string driverFolder)
    {
        _dispatcher = dispatcher;
        _host = host;
        _displays = factory.Displays;
        _log = log;
        _driverFolder = driverFolder;
        log.LineWritten += line => _dispatcher.BeginInvoke(new Action(() => FileLog.Append(LogLines, line)));
        host.Devices.Changed += () => _dispatcher.BeginInvoke(new Action(RefreshDevices));
        host.Server.SessionsChanged += () => _dispatcher.BeginInvoke(new Action(RefreshDevices));
        host.PairingCode.Changed += _ => _dispatcher.BeginInvoke(new Action(() =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PairingCode)))));
        RefreshDevices();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>One row per paired device, most recently seen first.</summary>
    public ObservableCollection<DeviceRow> Devices { get; } = new();

    /// <summary>The newest log lines, capped by <see cref="FileLog.Append"/>.</summary>
    public ObservableCollection<string> LogLines { get; } = new();

    /// <summary>The code a new phone enters, as "123 456".</summary>
    public string PairingCode => _host.PairingCode.FormattedCurrent;

    private void RefreshDevices()
    {
        var sessions = _host.Server.Sessions;
        Devices.Clear();
        foreach (var d in _host.Devices.All)
        {
            // Only an authenticated, streaming session counts: DeviceId is already set at HELLO.
            var live = sessions.FirstOrDefault(s => s.DeviceId == d.DeviceId && s.Phase == SessionPhase.Streaming);
            Devices.Add(live is null
                ? new DeviceRow(d.DeviceId, d.DeviceName, "Not connected", $"last seen {d.LastSeen.LocalDateTime:g}", false)
                : new DeviceRow(d.DeviceId, d.DeviceName, "Connected", live.RemoteAddress, true));
        }
    }

    public void RotatePairingCode() => _host.PairingCode.Rotate();

    /// <summary>Revokes the device and closes its open sessions.</summary>
    public void ForgetDevice(string deviceId)
    {
        _host.Devices.Forget(deviceId);
        _host.Server.DisconnectDevice(deviceId);
        _log.Info("app", $"forgot device {deviceId}");
    }

    public void OpenWebsite() => OpenUrl(AppSettings.ProductUrl);

    /// <summary>Opens a URL or folder with the shell's default handler.</summary>
    public static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    public void OpenLogFolder() => OpenUrl(Path.GetDirectoryName(_log.FilePath)!);

    /// <summary>
    /// Runs this exe elevated with --install-driver and the bundled driver folder, waits for it,
    /// then rechecks the driver.
    /// </summary>
    public async Task InstallDriverAsync()
    {
        _log.Info("vdd", "installing the Virtual Display Driver from " + _driverFolder);
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--install-driver \"{_driverFolder}\"")
            {
                UseShellExecute = true,
                Verb = "runas"
            })!;
            await p.WaitForExitAsync();
            _log.Info("vdd", $"driver install exited with code {p.ExitCode}");
        }
        catch (Win32Exception ex)
        {
            // Declining the UAC prompt lands here.
            _log.Warn("vdd", "driver install not run: " + ex.Message);
        }
        RefreshDriverStatus();
    }

    /// <summary>Pings the driver again; Refresh logs whether it is ready and why not.</summary>
    public void RefreshDriverStatus() => _displays.Refresh();
}
