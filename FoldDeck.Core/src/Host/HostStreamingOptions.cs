namespace FoldDeck.Core.Host;

/// <summary>Per-host knobs that are not on the wire.</summary>
public sealed class HostStreamingOptions
{
    /// <summary>
    /// WIRE_VERSION 2 listener: the host loads a TLS identity and the beacon announces wire=2.
    /// Default OFF.
    /// </summary>
    public bool EnableV2Tls { get; set; }

    /// <summary>Codec the host prefers, if any.</summary>
    public string? PreferredCodec { get; set; }

    /// <summary>Duration of the check-only run and its hard cap, in milliseconds.</summary>
    public int CheckOnlyDurationMs { get; set; } = 5000;
    /// <summary>
    /// Cap in milliseconds on how long a check-only run may last even if it overruns
    /// CheckOnlyDurationMs.
    /// </summary>
    public int CheckOnlyHardCapMs { get; set; } = 8000;
    /// <summary>
    /// Upper bounds the host applies when clamping the phone's proposed settings.
    /// </summary>
    public int MaxFps { get; set; } = 60;
    public int MaxBitrateKbps { get; set; } = 30_000;
    /// <summary>
    /// Floor for the clamped bitrate, in kbps.
    /// </summary>
    public int MinBitrateKbps { get; set; } = 1_500;

    public bool AllowTouchInput { get; set; } = true;

    /// <summary>Upper bound on a test-pattern payload (1 MiB).</summary>
    public const int MaxTestPatternBytes = 1 * 1024 * 1024;
}
