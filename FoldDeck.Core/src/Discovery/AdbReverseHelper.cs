/*
 * Keeps a USB reverse port mapping alive for each adb device in the "device" state by polling on a
 * background task. Start launches the loop at most once. Each tick runs "adb devices", parses the
 * serials with ParseDevices, maps every serial not yet recorded, drops serials that vanished, and
 * raises Changed if the set moved. RunAsync starts a fresh adb process per call with an 8 s cap
 * and returns its combined output. DisposeAsync cancels the loop and waits for it to finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FoldDeck.Core.Host;

namespace FoldDeck.Core.Discovery;

/// <summary>
/// USB transport: when adb is available we keep
/// "adb reverse tcp:47831 tcp:&lt;port&gt;" active for every connected device,
/// which makes any plug work as if it were localhost with zero native
/// code. If adb is missing we simply log — the user still connects by
/// cable tethering.
/// </summary>
public sealed class AdbReverseHelper : IAsyncDisposable
{
    /// <summary>
    /// A newly plugged device is mapped on the first tick after it appears, so within about one
    /// interval plus the adb run time.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(4);
    private readonly string? _adbPath;
    private readonly int _port;
    private readonly IHostLog _log;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds the serials whose mapping succeeded; it is locked on itself because the loop writes it
    /// while MappedDevices reads it from other threads.
    /// </summary>
    private readonly HashSet<string> _mapped = new();
    private Task? _loop;

    public AdbReverseHelper(string? adbPath, int port, IHostLog log)
    {
        _adbPath = adbPath;
        _port = port;
        _log = log;
    }

    public bool IsAvailable => _adbPath is not null && File.Exists(_adbPath);
    /// <summary>
    /// Returns a copy made under the lock, so callers can enumerate it while the loop changes the
    /// set.
    /// </summary>
    public IReadOnlyCollection<string> MappedDevices { get { lock (_mapped) return _mapped.ToList(); } }
    /// <summary>
    /// Raised on the polling task, not on the thread that called Start.
    /// </summary>
    public event Action? Changed;

    /// <summary>Checks <c>platform-tools</c> next to the exe, then PATH, then the default Android SDK location.</summary>
    public static string? Locate(string appDirectory)
    {
        var exe = OperatingSystem.IsWindows() ? "adb.exe" : "adb";
        var next = Path.Combine(appDirectory, "platform-tools", exe);
        if (File.Exists(next)) return next;

        // A missing PATH yields no entries, and empty entries are dropped; each remaining entry is
        // trimmed before probing.
        var path = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var dir in path)
        {
            var candidate = Path.Combine(dir.Trim(), exe);
            if (File.Exists(candidate)) return candidate;
        }
        if (OperatingSystem.IsWindows())
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var sdk = Path.Combine(local, "Android", "Sdk", "platform-tools", exe);
            if (File.Exists(sdk)) return sdk;
        }
        return null;
    }

    public void Start()
    {
        if (!IsAvailable) { _log.Info("usb", "adb not found; USB works through tethering, enable USB debugging for the lowest latency"); return; }
        // Once a loop exists, later calls do nothing.
        if (_loop is null) _loop = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        var token = _cts.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var output = await RunAsync("devices", token).ConfigureAwait(false);
                var devices = ParseDevices(output);
                var changed = false;
                foreach (var serial in devices)
                {
                    bool already;
                    lock (_mapped) already = _mapped.Contains(serial);
                    // A mapping is set up once per appearance; a device that leaves and comes back
                    // is mapped again.
                    if (already) continue;
                    var result = await RunAsync(
                        $"-s {serial} reverse tcp:47831 tcp:{_port}", token).ConfigureAwait(false);
                    // Success is judged by text alone: output with "error" in either stream counts
                    // as failure, and the serial is retried on the next tick.
                    if (!result.Contains("error", StringComparison.OrdinalIgnoreCase))
                    {
                        lock (_mapped) _mapped.Add(serial);
                        _log.Info("usb", $"adb reverse active for {serial}");
                        changed = true;
                    }
                }
                lock (_mapped)
                {
                    // The stale serials are copied first, because removing from the set while
                    // enumerating it would throw.
                    foreach (var gone in _mapped.Where(s => !devices.Contains(s)).ToList())
                    {
                        _mapped.Remove(gone);
                        changed = true;
                    }
                }
                // Fires at most once per tick, and only after the lock is released.
                if (changed) Changed?.Invoke();
            }
            // Only the loop's own cancellation stops polling; a single adb call past its 8 s cap is
            // logged like any other failure and retried on the next tick.
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.Warn("usb", $"adb check failed: {ex.Message}"); }
            try { await Task.Delay(Interval, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Example: "List of devices attached\nabc\tdevice\nxyz\tunauthorized" yields ["abc"]. The
    /// header, daemon lines starting with '*', and any other state are dropped.
    /// </summary>
    public static List<string> ParseDevices(string output)
        => output.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("List of", StringComparison.Ordinal) && !l.StartsWith('*'))
            .Select(l => l.Split('\t', 32, StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length >= 2 && parts[1] == "device")
            .Select(parts => parts[0])
            .ToList();

    private async Task<string> RunAsync(string arguments, CancellationToken token)
    {
        var info = new ProcessStartInfo(_adbPath!, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // A start failure throws here, and the loop logs it as a failed check.
        using var process = Process.Start(info) ?? throw new InvalidOperationException("could not start adb");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The cap is linked to the loop token, so either disposal or a hang cancels the wait.
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        // Both streams are read while waiting for exit, so a full pipe cannot stall adb.
        var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
        try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // A hung adb is killed, not only let go, so no orphan keeps running.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { /* exited meanwhile */ }
            throw;
        }
        // Joining stdout and stderr lets the "error" check see messages from either stream.
        return await stdout.ConfigureAwait(false) + await stderr.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        // Any exception from the finished loop is swallowed, so disposal always completes.
        if (_loop is not null) { try { await _loop.ConfigureAwait(false); } catch { /* stopping */ } }
    }
}
