using FoldDeck.Core.Capture;
using FoldDeck.Core.Host;
using FoldDeck.Core.Video;
using FoldDeck.Windows.Capture;
using FoldDeck.Windows.Display;
using FoldDeck.Windows.Encode;

namespace FoldDeck.Windows.Streaming;

/// <summary>
/// The app's <see cref="IMonitorStreamFactory"/>: for each monitor of a phone's TOPOLOGY it adds a
/// VDD monitor at the phone's mode (or, when mirroring, takes the primary display), captures it
/// with Desktop Duplication and encodes it with Media Foundation on the capturer's device.
/// </summary>
public sealed class WindowsMonitorStreamFactory : IMonitorStreamFactory
{
    /// <summary>
    /// The options are the host's knobs the session already applies (clamping, touch switch); the
    /// factory itself needs none of them.
    /// </summary>
    public WindowsMonitorStreamFactory(IHostLog log, HostStreamingOptions options, VirtualDisplayManager displays)
    {
        Displays = displays;
        SupportedCodecs = MediaFoundationEncoder.ProbeSupportedCodecs(log);
    }

    /// <summary>The VDD monitors the streams are created on (the window's driver recheck uses it too).</summary>
    public VirtualDisplayManager Displays { get; }

    /// <summary>Probed once at start-up: "hevc" and/or "avc", hardware first.</summary>
    public IReadOnlyList<string> SupportedCodecs { get; }

    public async ValueTask<IMonitorStream> CreateAsync(HostMonitor monitor, StreamSettings settings,
        CaptureProviderOptions captureOptions, Func<byte[], int, bool> sendControl, IHostLog log,
        CancellationToken cancellationToken)
    {
        VirtualDisplay? display = null;
        DxgiCapturer? capturer = null;
        try
        {
            if (!settings.Mirror)
            {
                display = await Displays.CreateAsync(monitor.WidthPx, monitor.HeightPx, monitor.RefreshHz,
                    monitor.DensityDpi, settings.Placement, cancellationToken).ConfigureAwait(false);
            }

            capturer = display is null ? DxgiCapturer.OpenPrimary() : DxgiCapturer.Open(display.GdiDeviceName);
            VideoCodec codec = settings.Codec == AnnexB.CodecName(VideoCodec.Hevc) ? VideoCodec.Hevc : VideoCodec.Avc;
            MediaFoundationEncoder encoder = MediaFoundationEncoder.Create(log, capturer.Device, capturer.Context,
                codec, capturer.Width, capturer.Height, settings.Fps, settings.BitrateKbps);
            return new WindowsMonitorStream(log, Displays, display, capturer, encoder, settings);
        }
        catch
        {
            // Whatever was set up before the failure is released, so a failed start leaves no
            // monitor behind.
            capturer?.Dispose();
            if (display is not null)
            {
                Displays.Remove(display);
            }

            throw;
        }
    }
}
