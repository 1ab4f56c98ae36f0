using FoldDeck.Core.Vdd;
using FoldDeck.Windows.Display;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace FoldDeck.Watchdog;

/// <summary>
/// The VDD detach watchdog: a headless process (no visible window of its own).
/// It waits for the FoldDeck process to exit. That process is given by PID and,
/// optionally, by its start time. Every event that may allow the detach is then
/// handed to <see cref="VddWatchdogCore"/>: the parent's exit, a session logon
/// or unlock notification, and a periodic timer. The core performs the detach
/// once the Companion is not running. The watchdog exits as soon as the core
/// reports it done.
/// Diagnostics go to %LocalAppData%\FoldDeck\vdd-watchdog.log. Never throws out:
/// everything ends in a log line and an exit.
/// </summary>
internal static class Program
{
    private const string CompanionMutex = "Local\\FoldDeck.Companion";

    private static TextWriter _log = TextWriter.Null;

    /// <summary>Periodic retry cadence (the session notification is the fast path).</summary>
    private static readonly TimeSpan PeriodicRetry = TimeSpan.FromSeconds(60);

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FoldDeck");
            Directory.CreateDirectory(dir);
            // AutoFlush keeps the log complete if the process is killed; Synchronized lets the
            // wait thread and the UI thread write without interleaving.
            _log = TextWriter.Synchronized(new StreamWriter(Path.Combine(dir, "vdd-watchdog.log"), append: true) { AutoFlush = true });
        }
        catch (Exception) { /* no log file: keep going headless */ }

        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log($"unhandled: {e.ExceptionObject}");
        Application.ThreadException += (_, e) => Log($"UI thread exception (ignored): {e.Exception}");
        // With CatchException, a throw from a timer tick or session callback is logged by the
        // ThreadException handler and the message loop keeps running.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        try
        {
            return Run(args);
        }
        catch (Exception e)
        {
            Log($"fatal (exiting 0): {e}");
            return 0; // best-effort utility: never surface a failure
        }
    }

    private static int Run(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int parentPid))
        {
            Log("usage: FoldDeckWatchdog.exe <pid> [<start-time>]; nothing to watch");
            return 0;
        }
        // A missing or unparsable start time disables the PID-reuse check instead of failing.
        long? parentStart = args.Length >= 2 && long.TryParse(args[1], out long raw) ? raw : null;
        Log($"--- {DateTime.UtcNow:u} watchdog {Environment.ProcessId} watching FoldDeck {parentPid}");

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        // Created before the window and timer so their callbacks and the posted parent-exit
        // handler all run on this STA thread.
        var context = new WindowsFormsSynchronizationContext(); // marshals to this thread
        SynchronizationContext.SetSynchronizationContext(context);

        var core = new VddWatchdogCore(
            detach: () => VddPathSwitch.DetachOnce(m => Log("ccd: " + m)),
            companionRunning: CompanionRunning,
            sleep: Thread.Sleep,
            log: Log);

        using var session = new SessionWindow(why =>
        {
            core.OnRetryTrigger(why);
            // Session notifications can arrive before the parent exits; the core decides whether
            // that trigger is allowed to detach.
            if (core.Done) Application.ExitThread();
        });

        using var timer = new System.Windows.Forms.Timer { Interval = (int)PeriodicRetry.TotalMilliseconds };
        timer.Tick += (_, _) =>
        {
            core.OnRetryTrigger("periodic retry");
            if (core.Done) Application.ExitThread();
        };

        new Thread(() =>
        {
            WaitForParent(parentPid, parentStart);
            // The wait thread never touches the core or the timer itself; posting runs the exit
            // handling on the UI thread, so the core only ever sees calls from one thread.
            context.Post(_ =>
            {
                Log($"{DateTime.UtcNow:u} FoldDeck {parentPid} exited");
                core.OnParentExited();
                // Done already: exit at once; otherwise idle for the periodic
                // retries and session notifications.
                if (core.Done) Application.ExitThread(); else timer.Start();
            }, null);
        })
        { IsBackground = true, Name = "folddeck-watchdog-wait" }.Start();

        // Runs with no form, so it ends only through ExitThread once the core reports Done.
        Application.Run();
        Log($"{DateTime.UtcNow:u} watchdog exiting (detached: {core.Done}, attempts: {core.Attempts})");
        return 0;
    }

    private static void WaitForParent(int pid, long? startFileTimeUtc)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // A recycled PID would otherwise make the watchdog wait on an unrelated process; a
            // start-time mismatch means the parent is already gone.
            if (startFileTimeUtc is long expected
                && process.StartTime.ToUniversalTime().ToFileTimeUtc() != expected)
            {
                Log($"PID {pid} belongs to another process now; FoldDeck already exited");
                return;
            }
            process.WaitForExit();
        }
        catch (ArgumentException)
        {
            // the process is gone: exactly what we were waiting for
        }
        catch (Exception e)
        {
            // Any other failure counts as exit, so the wait thread always reaches the post and the
            // core is never left waiting.
            Log($"waiting for {pid} failed ({e.Message}); treating it as exited");
        }
    }

    /// <summary>Opening a system mutex that does not exist fails without
    /// creating it, so the probe leaves nothing behind.</summary>
    private static bool CompanionRunning()
    {
        // Only the existence of the mutex matters; the handle is released at once, so the probe
        // never keeps the name alive.
        if (!Mutex.TryOpenExisting(CompanionMutex, out var mutex)) return false;
        mutex.Dispose();
        return true;
    }

    private static void Log(string line)
    {
        try { _log.WriteLine(line); } catch (Exception) { }
    }

    /// <summary>
    /// Invisible window receiving WM_WTSSESSION_CHANGE for the logon session.
    /// HWND_MESSAGE parent: a message-only window, invisible to the user and to
    /// EnumWindows. Registration failure degrades to the periodic retry.
    /// </summary>
    private sealed class SessionWindow : NativeWindow, IDisposable
    {
        private const int WM_WTSSESSION_CHANGE = 0x02B1;
        private const int WTS_SESSION_LOGON = 5;
        private const int WTS_SESSION_UNLOCK = 8;
        private const int NOTIFY_FOR_THIS_SESSION = 0;
        private static readonly IntPtr HWND_MESSAGE = new(-3);

        private readonly Action<string> _onSession;
        private readonly bool _registered;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        public SessionWindow(Action<string> onSession)
        {
            _onSession = onSession;
            // Parent HWND_MESSAGE gives a message-only window, which still receives session
            // notifications.
            CreateHandle(new CreateParams { Caption = "FoldDeckWatchdog", Parent = HWND_MESSAGE });
            _registered = WTSRegisterSessionNotification(Handle, NOTIFY_FOR_THIS_SESSION);
            if (!_registered) Program.Log($"WTSRegisterSessionNotification failed ({Marshal.GetLastWin32Error()}); relying on the periodic retry");
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_WTSSESSION_CHANGE)
            {
                int code = (int)m.WParam;
                if (code == WTS_SESSION_UNLOCK || code == WTS_SESSION_LOGON)
                {
                    var what = code == WTS_SESSION_UNLOCK ? "session unlocked" : "session logon";
                    // A throw here is logged and the message is still passed to the base procedure
                    // below.
                    try { _onSession(what); }
                    catch (Exception e) { Program.Log(what + ": retry failed: " + e.Message); }
                }
            }
            // Every message, handled or not, goes to the default procedure so the window keeps its
            // normal behavior.
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            // Unregister only what was registered, and before the handle is destroyed, while it is
            // still valid.
            if (_registered) WTSUnRegisterSessionNotification(Handle);
            DestroyHandle();
        }
    }
}
