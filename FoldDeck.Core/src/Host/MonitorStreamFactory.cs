using FoldDeck.Core.Capture;
using FoldDeck.Core.Protocol;

namespace FoldDeck.Core.Host;

/// <summary>One encoded frame.</summary>
public readonly record struct EncodedFrame(bool Keyframe, bool Config, long PtsMicros, ReadOnlyMemory<byte> Data);

/// <summary>Creates streams for a monitor.</summary>
public interface IMonitorStreamFactory
{
    /// <summary>Wire names of the codecs this host can encode ("hevc", "avc"), best first.</summary>
    IReadOnlyList<string> SupportedCodecs { get; }

    /// <summary>
    /// sendControl returns false when the control message could not be sent.
    /// </summary>
    ValueTask<IMonitorStream> CreateAsync(
        HostMonitor monitor,
        StreamSettings settings,
        CaptureProviderOptions captureOptions,
        Func<byte[], int, bool> sendControl,
        IHostLog log,
        CancellationToken cancellationToken);
}

/// <summary>One in-flight monitor stream.</summary>
public interface IMonitorStream : IAsyncDisposable
{
    /// <summary>Wire name of the codec this stream encodes.</summary>
    string Codec { get; }

    /// <summary>Set by the session before RunAsync; receives every encoded frame (config, keyframe, P-frame).</summary>
    Action<EncodedFrame>? OnFrame { get; set; }

    void SetBitrate(int kbps, int fps);
    void SetPaused(bool paused);
    /// <summary>The next encoded frame is a keyframe.</summary>
    void RequestKeyframe();
    void InjectTouch(TouchPacket touch);

    Task RunAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes both the streamed monitor's rectangle and the virtual desktop so a touch can be placed
    /// via DesktopGeometry.
    /// </summary>
    void OnInputState(bool down, int monitorX, int monitorY, int monitorWidth, int monitorHeight, int virtualX, int virtualY, int virtualWidth, int virtualHeight);
}
