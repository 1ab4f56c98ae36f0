/*
 * Immutable records carry monitor-streaming control traffic: a topology request, per-monitor ready
 * and removed notices, quality reports, bitrate settings and generic actions. StreamId ties the
 * per-stream messages together.
 */
using System.Collections.Generic;

namespace FoldDeck.Core.Protocol;

/// <summary>
/// Placement defaults to "right" and Mirror to false when callers omit them.
/// </summary>
public sealed record TopologyMessage(
    List<MonitorSpec> Monitors,
    LayoutMode LayoutMode,
    string Posture,
    List<string> Codecs,
    int MaxBitrateKbps,
    int MaxFps,
    string Placement = "right",
    bool Mirror = false);

public sealed record MonitorReadyMessage(
    string MonitorId,
    int StreamId,
    string Codec,
    int WidthPx,
    int HeightPx,
    int Fps);

public sealed record MonitorRemovedMessage(string MonitorId, int StreamId);

public sealed record QualityReport(
    int StreamId,
    float DecodedFps,
    int DroppedFrames,
    int QueuedFrames,
    int RttMs,
    int DecodeLatencyMs);

public sealed record BitrateSetMessage(
    int StreamId,
    int BitrateKbps,
    int Fps);

public sealed record ControlMessage(
    string Action,
    string? Value = null)
{
    public const string Pause = "pause";
    public const string Resume = "resume";
    public const string Mirror = "mirror";
    public const string Extend = "extend";
    public const string Brightness = "brightness";
    /// <summary>
    /// The action string is "keyframe", not the constant's name.
    /// </summary>
    public const string RequestKeyframe = "keyframe";
}
