using FoldDeck.Core.Capture;
using FoldDeck.Core.Host;
using FoldDeck.Core.Protocol;

namespace FoldDeck.Core.Server;

/// <summary>Codec choice and stream start-up for one monitor of a TOPOLOGY.</summary>
public sealed partial class ClientSession
{
    /// <summary>
    /// The host's preferred codec when the phone offers it and the factory encodes it; otherwise the
    /// phone's first choice the factory encodes; null when they share none.
    /// </summary>
    private string? ChooseCodec(IReadOnlyList<string> phoneCodecs)
    {
        var preferred = _options.PreferredCodec;
        if (preferred is not null && phoneCodecs.Contains(preferred) && _factory.SupportedCodecs.Contains(preferred))
            return preferred;
        return phoneCodecs.FirstOrDefault(c => _factory.SupportedCodecs.Contains(c));
    }

    /// <summary>
    /// Creates the stream for one monitor, announces it with MONITOR_READY, asks for its config and a
    /// keyframe, and runs it in the background. Failures reach the phone as ERROR frames.
    /// </summary>
    private async Task AddStreamAsync(MonitorSpec spec, TopologyMessage topology, string codec)
    {
        var streamId = AllocateStreamId();
        // The phone's proposal is clamped to the host's limits.
        var fps = Math.Clamp(topology.MaxFps, 1, _options.MaxFps);
        var maxKbps = Math.Clamp(topology.MaxBitrateKbps, _options.MinBitrateKbps, _options.MaxBitrateKbps);
        var bitrate = new AdaptiveBitrateController(
            AdaptiveBitrateController.EstimateKbps(spec.WidthPx, spec.HeightPx, fps, maxKbps),
            _options.MinBitrateKbps, maxKbps, fps);
        var settings = new StreamSettings(codec, fps, bitrate.CurrentKbps, topology.Placement, topology.Mirror);
        var entry = new StreamEntry(spec, streamId, settings, bitrate);

        IMonitorStream stream;
        try
        {
            stream = await _factory.CreateAsync(
                new HostMonitor(spec.Id, spec.Label, spec.WidthPx, spec.HeightPx, spec.RefreshHz, spec.DensityDpi),
                settings, new CaptureProviderOptions(topology.Mirror, topology.Placement),
                (bytes, _) => { EnqueueControl(bytes); return true; },
                _log, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Error("video", $"{ConnectionId} starting {spec.Id} failed", e);
            await SendErrorAsync("display_failed", $"Could not start the monitor {spec.Label}.").ConfigureAwait(false);
            return;
        }

        entry.Stream = stream;
        stream.OnFrame = frame => OnEncodedFrame(entry, frame);
        // A monitor added while the phone has paused starts paused, like the ones already running.
        if (_paused) stream.SetPaused(true);
        lock (_streamsGate) _streams[spec.Id] = entry;
        Send(LinkJson.ToFrame(new MonitorReadyMessage(spec.Id, streamId, stream.Codec, spec.WidthPx, spec.HeightPx, fps),
            MessageType.MonitorReady));
        lock (entry) entry.Announced = true;
        // Frames produced before the announcement were held back; the config and a keyframe follow now.
        RequestResync(entry);
        _log.Info("video", $"started {spec.Id} (stream {streamId}, {stream.Codec} {spec.WidthPx}x{spec.HeightPx}@{fps}, {bitrate.CurrentKbps} kbps)");

        var token = _cts.Token;
        _ = Task.Run(async () =>
        {
            try { await stream.RunAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception e)
            {
                _log.Error("video", $"{ConnectionId} stream {streamId} ({spec.Id}) failed", e);
                await SendErrorAsync("stream_failed", $"The monitor {spec.Label} stopped streaming.").ConfigureAwait(false);
            }
        }, CancellationToken.None);
    }
}
