/*
 * Runs the desktop companion as one tray-resident instance, or as a one-shot command when the
 * first argument asks for the display bench or driver maintenance. A normal start takes a named
 * mutex and opens the log and settings. It then starts Media Foundation, the virtual display
 * manager, the watchdog process, the stream factory and the host, and finally builds the window,
 * tray icon and fold-notice handling. A second launch only sets a named event, which a background
 * thread here turns into ShowWindow. Quit sets a shutdown flag read by the close handler, the
 * listener loop, ApplyFoldNotice and OnExit, then disposes the host and displays before releasing
 * the mutex.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using FoldDeck.Core.Discovery;
using FoldDeck.Core.Host;
using FoldDeck.Windows.Display;
using FoldDeck.Windows.Encode;
using FoldDeck.Windows.Streaming;

// Disambiguate against the Windows Forms MessageBox.
using WinMessageBox = System.Windows.MessageBox;

namespace FoldDeck.Windows.App;

/// <summary>
/// FoldDeck – Windows companion app (System.Windows.Application is the host here).
/// Single instance, tray resident, starts the host/pairing as soon as it runs.
/// </summary>
public partial class FoldDeckApp : System.Windows.Application
{
	// Named so a second launch can find us.
	private const string MutexName = "Local\\FoldDeck.Companion";
	/// <summary>
	/// Named auto-reset event that a second launch sets to ask this instance to bring its window
	/// forward.
	/// </summary>
	private const string ShowEventName = "Local\\FoldDeck.Companion.Show";

	/// <summary>
	/// Expected next to the app binary; StartVddWatchdog logs a warning and skips the launch when
	/// it is missing.
	/// </summary>
	public const string WatchdogExeName = "FoldDeckWatchdog.exe";

	private Mutex? _singleInstance;
	private EventWaitHandle? _showEvent;

	private FileLog? _log;
	private AppSettings? _settings;
	private FoldDeck.Core.Host.FoldDeckHost? _host;
	private WindowsMonitorStreamFactory? _factory;
	private VirtualDisplayManager? _displays;
	private MainWindow? _window;
	private MainViewModel? _viewModel;
	private System.Windows.Forms.NotifyIcon? _tray;
	private VddQuarantine? _quarantine;
	/// <summary>
	/// True after ShowFoldBalloon, so HideFoldBalloon only toggles the tray icon when a fold
	/// balloon was actually shown.
	/// </summary>
	private bool _foldBalloonUp;
	/// <summary>
	/// Set once by Quit: lets the window really close, ends the show-listener loop, stops fold
	/// notices and tells OnExit that cleanup already ran.
	/// </summary>
	private bool _shuttingDown;

	// Run every thread under the invariant culture.
	static FoldDeckApp()
	{
		// The DefaultThread values cover threads created later; the Current values cover the
		// thread that runs this static constructor.
		System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
		System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
		System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
		System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
	}

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		var args = e.Args;

		// Diagnostics: run the virtual display bench and write its results to vdd-bench.jsonl.
		if (args.Length >= 1 && args[0] == "--vdd-bench")
		{
			// Returns args[i] parsed as an integer, or the default when it is absent or not a
			// number; for "--vdd-bench 5" the four values are 5, 2176, 1812 and 120.
			int IntArgOrDefault(int i, int def) => args.Length > i && int.TryParse(args[i], out var v) ? v : def;
			var path = System.IO.Path.Combine(AppSettings.DefaultFolder(), "vdd-bench.jsonl");
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
			// Each bench run replaces the previous results, and AutoFlush keeps lines already
			// written if the run stops early; Bench's return value becomes the exit code.
			using var w = new System.IO.StreamWriter(path, append: false) { AutoFlush = true };
			Shutdown(VddInstaller.Bench(IntArgOrDefault(1, 10), IntArgOrDefault(2, 2176), IntArgOrDefault(3, 1812), IntArgOrDefault(4, 120), w));
			return;
		}

		// Headless driver maintenance. These need no running instance and write a log.
		if (args.Length >= 1 && args[0] is "--install-driver" or "--uninstall-driver" or "--configure-vdd")
		{
			// Handled before the mutex is taken, so these commands also work while another
			// instance is running.
			Shutdown(RunDriverCommand(args));
			return;
		}
		bool createdNew;
		// initiallyOwned is true, so the first instance holds the mutex until Quit releases it;
		// createdNew is false when another process already made it.
		_singleInstance = new Mutex(true, MutexName, out createdNew);
		_showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
		if (!createdNew)
		{
			// Wakes the running instance's listener once, then this process exits without opening
			// the log or settings.
			_showEvent.Set();
			Shutdown(0);
			return;
		}

		// The handler marks UI exceptions as handled, so they are logged and the app keeps running
		// instead of terminating.
		DispatcherUnhandledException += OnDispatcherUnhandledException;
		AppDomain.CurrentDomain.UnhandledException += (_, ex) => _log?.Error("app", "unhandled exception", ex.ExceptionObject as Exception);
		System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ex) =>
		{
			_log?.Error("app", "unobserved task exception", ex.Exception);
			// After logging, SetObserved stops the unobserved exception from being escalated.
			ex.SetObserved();
		};

		var dataFolder = AppSettings.DefaultFolder();
		_log = new FileLog(dataFolder);
		_log.Info("app", $"FoldDeck {typeof(FoldDeckApp).Assembly.GetName().Version} starting ({Environment.OSVersion})");

		_settings = AppSettings.Load(dataFolder);
		// The HKCU Run entry is the source of truth for autostart, not the json.
		_settings.StartWithWindows = Autostart.IsEnabled();

		// Filled from the already-normalised settings before the factory and host receive it.
		var options = new HostStreamingOptions();
		_settings.ApplyTo(options);

		try
		{
			// Any failure from here to host start shows a message box pointing at the log file and
			// exits with code 1; _log is already set, so the message can use it.
			MediaFoundationEncoder.EnsureMediaFoundation();
			_displays = new VirtualDisplayManager(_log);
			StartVddWatchdog();
			_factory = new WindowsMonitorStreamFactory(_log, options, _displays);
			// On each display-settings change, a pool task waits 500 ms and then re-asserts the
			// virtual displays; the task is not awaited and failures are only logged.
			SystemEvents.DisplaySettingsChanged += (_, _) => _ = Task.Run(async () =>
			{
				await Task.Delay(500).ConfigureAwait(false);
				try
				{
					await _displays.ReassertAsync(default).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					_log?.Warn("vdd", "re-assert failed: " + ex.Message);
				}
			});
			_host = new FoldDeckHost(
				dataFolder,
				"windows",
				_factory,
				options,
				_log,
				AdbReverseHelper.Locate(AppContext.BaseDirectory),
				new DpapiSecretProtector());
			_host.Server.CheckOnlyDisplay = new VddCheckOnlyDisplay(_displays, Dispatcher);
			_host.Start(_settings.Port);
			// Logs the port the server reports after Start together with the host identity.
			_log.Info("app", $"listening on TCP {_host.Server.Port} as \"{_host.Identity.HostName}\" ({_host.Identity.HostId})");
		}
		catch (Exception ex)
		{
			_log?.Error("app", "startup failed", ex);
			WinMessageBox.Show(
				"FoldDeck could not start:\n\n" + ex.Message + "\n\nSee " + _log!.FilePath,
				"FoldDeck", MessageBoxButton.OK, MessageBoxImage.Error);
			Shutdown(1);
			return;
		}

		_viewModel = new MainViewModel(Dispatcher, _host, _factory, _settings, _log,
			System.IO.Path.Combine(AppContext.BaseDirectory, "driver"));
		_window = new MainWindow(_viewModel);
		// Closing the window only hides it, leaving the app in the tray; once Quit has set
		// _shuttingDown the close goes through.
		_window.Closing += (_, ce) =>
		{
			if (_shuttingDown) return;
			ce.Cancel = true;
			_window!.Hide();
		};
		// Both visibility and minimize or restore recompute whether pairing codes are accepted.
		_window.IsVisibleChanged += (_, _) => UpdatePairingWindow();
		_window.StateChanged += (_, _) => UpdatePairingWindow();
		// Pairing codes are only accepted while the window is visible and not minimized.
		_host.PairingCode.AcceptingCodes = false;

		CreateTrayIcon();
		_quarantine = new VddQuarantine(_log, Dispatcher);
		// ApplyFoldNotice touches the tray, so each notice is queued onto the UI dispatcher.
		_displays.Controller.FoldNotice += action => Dispatcher.BeginInvoke(new Action(() => ApplyFoldNotice(action)));
		_displays.Controller.BlankWhileFoldedChanged += on => _quarantine.Set(on);
		// The event only reports later changes, so an already active blank-while-folded state is
		// applied here.
		if (_displays.Controller.BlankWhileFolded) _quarantine.Set(true);
		ListenForShowRequests();

		// The window stays hidden only when "--minimized" was passed, as the autostart entry does,
		// and StartMinimized is on; a manual launch always shows it.
		if (!(args.Contains("--minimized") && _settings.StartMinimized))
		{
			ShowWindow();
		}
	}

	private void UpdatePairingWindow()
	{
		// True only while the window is visible and not minimized; e.g. hiding it to the tray or
		// minimizing it stops code acceptance.
		_host!.PairingCode.AcceptingCodes = _window!.IsVisible && _window.WindowState != WindowState.Minimized;
	}

	/// <summary>
	/// Starts the driver watchdog as a separate process, passing it our PID and start time.
	/// </summary>
	private void StartVddWatchdog()
	{
		try
		{
			var exe = System.IO.Path.Combine(AppContext.BaseDirectory, WatchdogExeName);
			if (!System.IO.File.Exists(exe))
			{
				_log?.Warn("vdd", $"watchdog not started: {exe} is missing (reinstall FoldDeck)");
				return;
			}
			// Our own start time, so the watchdog can tell "this app" from "a later app
			// that reused this PID".
			using var self = System.Diagnostics.Process.GetCurrentProcess();
			// UTC start time as file-time ticks, passed after the PID as the watchdog's two
			// arguments.
			var startTicks = self.StartTime.ToUniversalTime().ToFileTimeUtc();
			var psi = new System.Diagnostics.ProcessStartInfo(exe, $"{Environment.ProcessId} {startTicks}") {
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = AppContext.BaseDirectory
			};
			// Only the local Process handle is disposed; the watchdog keeps running on its own.
			System.Diagnostics.Process.Start(psi)?.Dispose();
			_log?.Info("vdd", $"watchdog {WatchdogExeName} started for PID {Environment.ProcessId}");
		}
		catch (Exception ex)
		{
			// A watchdog that fails to start is logged as a warning and startup continues.
			_log?.Warn("vdd", "watchdog not started: " + ex.Message);
		}
	}

	public const string UninstallDriverLogName = "uninstall-driver.log";

	/// <summary>
	/// Writes a preflight log in the temp folder and runs the secure install flow; a nonzero result
	/// is returned as the exit code before any driver action. On success the secure-dir result is
	/// kept and the command's output goes to the install log, a fresh uninstall log for uninstall,
	/// and the console when output is redirected.
	/// </summary>
	private static int RunDriverCommand(string[] args)
	{
		var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		var preflight = Path.Combine(Path.GetTempPath(), "FoldDeck-driver-install.log");
		FoldDeck.Core.Security.SecureDirResult? secured = null;
		using (var pre = new StreamWriter(preflight, append: true) { AutoFlush = true })
		{
			pre.WriteLine($"--- {DateTime.UtcNow:u} {string.Join(' ', args)}");
			// Only install checks who owns the existing driver; the other commands pass a fixed
			// result with owner None.
			var refuse = Core.Security.SecureInstallFlow.Run(
				args[0] == "--install-driver" ? VddInstall.DetectOwnership : () => new Core.Vdd.VddOwnershipResult(Core.Vdd.VddOwner.None, null, null, "n/a", false),
				new WindowsSecureDirFs(), programData, DateTime.Now, pre,
				r => { secured = r; return 0; });
			// Refused: report on stderr, the details are in the preflight log.
			if (refuse != 0) { Console.Error.WriteLine($"blocked (exit {refuse}); details in {preflight}"); return refuse; }
		}
		using var fileSink = WindowsSecureDirFs.OpenLog(Path.Combine(VddInstaller.LogFolder(), "driver-install.log"));
		// A separate log for --uninstall-driver only, overwritten each time.
		using var uninstallSink = args[0] == "--uninstall-driver" ? WindowsSecureDirFs.OpenLog(Path.Combine(VddInstaller.LogFolder(), UninstallDriverLogName), truncate: true) : null;
		// Console output is added only when stdout is redirected; otherwise null is passed as that
		// sink.
		using var tee = new TeeWriter(fileSink, uninstallSink, Console.IsOutputRedirected ? Console.Out : null!);
		if (secured is not null)
		{
			// Folders that the secure-dir step renamed aside are recorded in the driver logs.
			foreach (var renamed in secured.RenamedAside)
				tee.WriteLine($"secure-dirs: untrusted folder renamed aside to {renamed}");
		}
		tee.WriteLine($"--- {DateTime.UtcNow:u} {string.Join(' ', args)}");
		try
		{
			// Install accepts an explicit driver root; the others use the default one.
			if (args[0] == "--install-driver")
				return VddInstaller.Install(args.Length >= 2 && !args[1].StartsWith("--") ? args[1] : VddInstaller.DefaultDriverRoot, tee);
			if (args[0] == "--configure-vdd")
			{
				var result = VddInstaller.Configure(VddInstall.SettingsFolder(), tee);
				// The device is restarted only when configuration returned 0.
				if (result == 0) VddInstaller.RestartVddDevice(tee);
				return result;
			}
			// Only three commands reach this method, so the remaining case is uninstall.
			return VddInstaller.Uninstall(VddInstaller.DefaultDriverRoot, tee);
		}
		catch (Exception ex)
		{
			tee.WriteLine(ex.ToString());
			// Any exception is written in full to the logs and reported as exit code 1.
			return 1;
		}
	}

	private void CreateTrayIcon()
	{
		var menu = new System.Windows.Forms.ContextMenuStrip();
		menu.Items.Add("Open FoldDeck", null, (_, _) => ShowWindow());
		menu.Items.Add("New pairing code", null, (_, _) => _viewModel?.RotatePairingCode());
		// In WinForms menu text "&&" shows a single ampersand.
		menu.Items.Add("Help && downloads", null, (_, _) => MainViewModel.OpenUrl(AppSettings.ProductUrl));
		menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
		menu.Items.Add("Quit FoldDeck", null, (_, _) => Quit());

		_tray = new System.Windows.Forms.NotifyIcon {
			Text = "FoldDeck – phone monitors",
			Icon = LoadTrayIcon(),
			Visible = true,
			ContextMenuStrip = menu
		};
		_tray.DoubleClick += (_, _) => ShowWindow();
	}

	private void ApplyFoldNotice(Core.Vdd.FoldNoticeAction action)
	{
		// Notices that arrive after the tray is gone or during shutdown are ignored.
		if (_tray == null || _shuttingDown) return;
		switch (action)
		{
			case Core.Vdd.FoldNoticeAction.ShowStillConnected:
				ShowFoldBalloon(Core.Vdd.FoldNotice.StillConnected);
				break;
			case Core.Vdd.FoldNoticeAction.ShowStaysBlank:
				// StaysBlank replaces any balloon shown earlier, starts the quarantine and builds
				// the body from the count of windows it could not move and the arrow direction.
				HideFoldBalloon();
				_quarantine?.Start();
				// Log the windows left behind when the balloon won't mention them.
				var left = _quarantine?.UnmovableAtStart ?? 0;
				var arrow = _quarantine?.ArrowToPrimary;
				// Logged only when some windows were left behind and the hint line is switched
				// off, so that count does not go unrecorded.
				if (left > 0 && !Core.Vdd.FoldNoticeText.ShowUnmovableWindowHint)
					_log?.Warn("quarantine", $"{left} window(s) couldn't be moved off the phone's display (arrow: {arrow ?? "none, stacked"}); hint line is off, not shown");
				ShowFoldBalloon(Core.Vdd.FoldNotice.StaysBlank,
					Core.Vdd.FoldNoticeText.ComposeStaysBlankBody(left, arrow, Core.Vdd.FoldNoticeText.ShowUnmovableWindowHint));
				break;
			case Core.Vdd.FoldNoticeAction.Hide:
				HideFoldBalloon();
				break;
		}
	}

	private void ShowFoldBalloon(Core.Vdd.FoldNotice notice, string? bodyOverride = null)
	{
		var (title, body) = Core.Vdd.FoldNoticeText.For(notice);
		// The balloon is requested for 10 seconds and marked as up, so a later Hide can remove it.
		_tray!.ShowBalloonTip(10000, title, bodyOverride ?? body, System.Windows.Forms.ToolTipIcon.Info);
		_foldBalloonUp = true;
	}

	private void HideFoldBalloon()
	{
		if (!_foldBalloonUp || _tray == null) return;
		_foldBalloonUp = false;

		// A balloon tip can't be dismissed directly; hiding and re-showing the icon removes it.
		_tray.Visible = false;
		_tray.Visible = true;
	}

	/// <summary>
	/// Uses the icon of the running executable and falls back to the generic application icon if
	/// that fails or yields nothing.
	/// </summary>
	private static System.Drawing.Icon LoadTrayIcon()
	{
		try
		{
			var exe = Environment.ProcessPath;
			if (exe != null)
			{
				var icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
				if (icon != null) return icon;
			}
		}
		catch (Exception) { }
		return System.Drawing.SystemIcons.Application;
	}

	private void ListenForShowRequests()
	{
		var handle = _showEvent!;
		// Waits in 500 ms slices so the loop sees _shuttingDown, and queues ShowWindow onto the UI
		// thread for each signal; as a background thread it does not keep the process alive.
		var t = new Thread(() =>
		{
			while (!_shuttingDown)
			{
				if (handle.WaitOne(500)) Dispatcher.BeginInvoke(new Action(ShowWindow));
			}
		})
		{ IsBackground = true, Name = "folddeck-show-listener" };
		t.Start();
	}

	public void ShowWindow()
	{
		if (_window == null) return;
		_window.Show();
		if (_window.WindowState == WindowState.Minimized)
			_window.WindowState = WindowState.Normal;
		_window.Activate();
		// Switching Topmost on and off brings the window to the front without leaving it pinned
		// above others.
		_window.Topmost = true;
		_window.Topmost = false;
	}

	public void Quit()
	{
		// Repeated calls return at once, so cleanup runs a single time.
		if (_shuttingDown) return;
		_shuttingDown = true;
		_log?.Info("app", "quitting");
		_quarantine?.Stop();
		if (_tray != null)
		{
			_tray.Visible = false;
			_tray.Dispose();
		}
		// Close succeeds here because _shuttingDown is already set.
		_window?.Close();
		// Dispose the host and the displays off the UI thread, waiting at most 8 seconds.
		var host = _host;
		var displays = _displays;
		// Host and display disposal run on a pool thread while the UI thread blocks for at most 8
		// seconds; Media Foundation shutdown runs after them even on error, and on timeout
		// quitting continues anyway.
		System.Threading.Tasks.Task.Run(async () =>
		{
			try
			{
				if (host != null) await host.DisposeAsync().ConfigureAwait(false);
				displays?.Dispose();
			}
			catch (Exception ex) { _log?.Error("app", "shutdown error", ex); }
			finally { FoldDeck.Windows.Encode.MediaFoundationEncoder.ShutdownMediaFoundation(); }
		}).Wait(TimeSpan.FromSeconds(8));

		_log?.Dispose();
		// A Mutex can only be released by its owning thread, here the one that created it in
		// OnStartup.
		_singleInstance?.ReleaseMutex();
		Shutdown(0);
	}

	private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
	{
		_log?.Error("app", "UI exception", e.Exception);
		e.Handled = true;
	}

	protected override void OnExit(ExitEventArgs e)
	{
		// When the app exits without Quit, the quarantine and displays are cleaned up as best
		// effort, ignoring errors; the host is not disposed on this path.
		if (!_shuttingDown && _host != null)
		{
			try { _quarantine?.Stop(); } catch (Exception) { }
			try { _displays?.Dispose(); } catch (Exception) { }
		}
		base.OnExit(e);
	}
}
