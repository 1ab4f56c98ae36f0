/*
 * Test doubles and a harness for running a real FoldDeckHost in-process. NullLog discards all
 * logging. FakeFactory hands out FakeStreams and keeps them, so tests can inspect bitrate calls,
 * keyframe requests and disposal. FakeCheckDisplay counts create and remove calls while rendering
 * real test patterns. TestHost wires these into a FoldDeckHost rooted in a unique temp folder,
 * starts only the link server on a free port, and offers helpers to connect and pair TestPhone
 * instances. Disposing it disposes the host first and then deletes the folder.
 */
using FoldDeck.Core.Capture;
using FoldDeck.Core.Check;
using FoldDeck.Core.Host;
using FoldDeck.Core.Protocol;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Core.Tests.Support;

/// <summary>Log that drops everything.</summary>
public sealed class NullLog : IHostLog
{
    public void Info(string tag, string message) { }
    public void Warn(string tag, string message) { }
    public void Error(string tag, string message, Exception? exception = null) { }
}

/// <summary>Factory of <see cref="FakeStream"/>s encoding hevc and avc; keeps what it made.</summary>
public sealed class FakeFactory : IMonitorStreamFactory
{
    public IReadOnlyList<string> SupportedCodecs { get; } = ["hevc", "avc"];
    /// <summary>
    /// CreateAsync locks on this list when adding, so any reader that runs while streams may still
    /// be created needs the same lock.
    /// </summary>
    public List<FakeStream> Streams { get; } = new();

    public ValueTask<IMonitorStream> CreateAsync(HostMonitor monitor, StreamSettings settings, CaptureProviderOptions captureOptions,
        Func<byte[], int, bool> sendControl, IHostLog log, CancellationToken cancellationToken)
    {
        // The settings are kept unchanged, so a test can read back through Settings and Codec
        // exactly what the host asked for.
        var s = new FakeStream(settings);
        lock (Streams) Streams.Add(s);
        return ValueTask.FromResult<IMonitorStream>(s);
    }
}

/// <summary>Stream that answers a keyframe request like an encoder: parameter sets, then an IDR.</summary>
public sealed class FakeStream(StreamSettings settings) : IMonitorStream
{
    public StreamSettings Settings => settings;
    public string Codec => settings.Codec;
    public Action<EncodedFrame>? OnFrame { get; set; }
    public List<(int Kbps, int Fps)> Bitrates { get; } = new();
    public bool Disposed { get; private set; }
    /// <summary>
    /// Being a field lets RequestKeyframe increment it by ref with Interlocked, and tests read it
    /// directly.
    /// </summary>
    public int KeyframeRequests;

    /// <summary>
    /// Each call appends one (kbps, fps) entry under the list's lock, so a test sees every rate
    /// change in order, duplicates included.
    /// </summary>
    public void SetBitrate(int kbps, int fps) { lock (Bitrates) Bitrates.Add((kbps, fps)); }
    public void SetPaused(bool paused) { }
    /// <summary>
    /// Both frames are emitted synchronously on the calling thread before this returns. With no
    /// OnFrame handler set nothing is emitted, but the request is still counted.
    /// </summary>
    public void RequestKeyframe()
    {
        Interlocked.Increment(ref KeyframeRequests);
        OnFrame?.Invoke(new EncodedFrame(false, true, 0, new byte[] { 0, 0, 0, 1, 0x40, 1 }));
        OnFrame?.Invoke(new EncodedFrame(true, false, 1, new byte[] { 0, 0, 0, 1, 0x26, 1 }));
    }
    public void InjectTouch(TouchPacket touch) { }
    /// <summary>
    /// Never completes on its own: the stream stays alive until the token is cancelled, and the
    /// task then ends cancelled.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken) => Task.Delay(Timeout.Infinite, cancellationToken);
    public void OnInputState(bool down, int monitorX, int monitorY, int monitorWidth, int monitorHeight, int virtualX, int virtualY, int virtualWidth, int virtualHeight) { }
    /// <summary>
    /// Only sets Disposed so tests can assert the host released the stream; a second call changes
    /// nothing.
    /// </summary>
    public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
}

/// <summary>Check display of 64x48 that shows the real rendered pattern.</summary>
public sealed class FakeCheckDisplay : ICheckOnlyDisplay
{
    /// <summary>
    /// Both counters are updated with Interlocked, so a test can compare them to check that every
    /// created check display was also removed.
    /// </summary>
    public int Created, Removed;
    public Task<CheckDisplay> CreateAsync(VddMode mode, CancellationToken token)
    {
        Interlocked.Increment(ref Created);
        // Always reports a fixed 64x48 display at 60, whatever VddMode was requested.
        return Task.FromResult(new CheckDisplay("Check", 64, 48, 60));
    }
    /// <summary>
    /// Returns the actual PNG from TestPatternRenderer for the spec, so tests can compare against
    /// the same renderer's output.
    /// </summary>
    public Task<byte[]> ShowPatternAsync(TestPatternSpec spec, CancellationToken token) => Task.FromResult(TestPatternRenderer.RenderPng(spec));
    public Task RemoveAsync() { Interlocked.Increment(ref Removed); return Task.CompletedTask; }
}

/// <summary>
/// A <see cref="FoldDeckHost"/> in a temp app folder with only its link server started, on a
/// loopback-reachable free port (never <c>FoldDeckHost.Start</c>: no beacon, no mDNS).
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    /// <summary>
    /// A fresh GUID-named folder for each instance keeps tests from sharing host state on disk.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "fd-" + Guid.NewGuid().ToString("N"));
    public FakeFactory Factory { get; } = new();
    public FakeCheckDisplay CheckDisplay { get; } = new();
    public FoldDeckHost Host { get; }

    public TestHost(bool v2 = false)
    {
        // A 50 ms check-only duration and a 3000 ms hard cap keep check-only sessions short. The
        // v2 flag turns on the TLS link.
        Host = new FoldDeckHost(_folder, "windows", Factory,
            new HostStreamingOptions { EnableV2Tls = v2, CheckOnlyDurationMs = 50, CheckOnlyHardCapMs = 3000 }, new NullLog());
        // The check display is installed before Start(0), so it is already in place when a phone
        // connects.
        Host.Server.CheckOnlyDisplay = CheckDisplay;
        // Port 0 lets the OS pick a free port; PhoneAsync reads the bound port back through
        // Host.Server.Port.
        Host.Server.Start(0);
    }

    /// <summary>
    /// Reads the pairing code on every access, so a test always gets the current value.
    /// </summary>
    public string Code => Host.PairingCode.Current;

    /// <summary>
    /// The phone uses TLS exactly when the server exposes a TLS certificate.
    /// </summary>
    public Task<TestPhone> PhoneAsync(string deviceId = "phone-1") =>
        TestPhone.ConnectAsync(Host.Server.Port, Host.Server.TlsCertificate is not null, deviceId);

    /// <summary>A phone paired with the shown code and now streaming.</summary>
    public async Task<TestPhone> PairedPhoneAsync(string deviceId = "phone-1")
    {
        var p = await PhoneAsync(deviceId);
        // Fails the test at once if the host does not accept the current code.
        Assert.True((await p.AuthAsync(Code)).Ok);
        return p;
    }

    /// <summary>
    /// Builds a primary 1920x1080 monitor at 60 placed at the origin; only the id varies between
    /// calls.
    /// </summary>
    public static MonitorSpec Monitor(string id) =>
        new(id, MonitorRole.Primary, "Inner", 1920, 1080, 420, 60, 0, new PxRect(0, 0, 1920, 1080));

    /// <summary>
    /// Wraps the monitors in a Single-layout topology that advertises only hevc, with the fixed
    /// values 20000 and 60.
    /// </summary>
    public static TopologyMessage Topology(params MonitorSpec[] monitors) =>
        new(monitors.ToList(), LayoutMode.Single, "open", ["hevc"], 20_000, 60);

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        // The folder is deleted only after the host is disposed. An IOException from a file that
        // is still locked is swallowed and leaves the folder behind.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
