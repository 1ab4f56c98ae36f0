using FoldDeck.Core.Capture;
using FoldDeck.Core.Check;
using FoldDeck.Core.Host;
using FoldDeck.Core.Vdd;

// A console host on the core library: what the Windows app hands in, minus capture and encoding.
// Usage: [app folder] [port] [--v2]
var rest = args.Where(a => a != "--v2").ToArray();
var appFolder = rest.Length > 0 ? rest[0] : Path.Combine(Path.GetTempPath(), "FoldDeck.Example");
var port = rest.Length > 1 ? int.Parse(rest[1]) : 47831;
Directory.CreateDirectory(appFolder);

var options = new HostStreamingOptions { EnableV2Tls = args.Contains("--v2") };
await using var host = new FoldDeckHost(appFolder, "example", new NoEncoderFactory(), options, new ConsoleHostLog());
host.Server.CheckOnlyDisplay = new PatternOnlyDisplay();
host.PairingCode.Changed += _ => Console.WriteLine($"pairing code: {host.PairingCode.FormattedCurrent}");
host.Start(port);
Console.WriteLine($"listening on port {host.Server.Port}{(options.EnableV2Tls ? " (v2, TLS)" : "")}");
Console.WriteLine($"pairing code: {host.PairingCode.FormattedCurrent}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
Console.WriteLine("stopping");

/// <summary>A host with no capture or encoder: it supports no codec, so a TOPOLOGY gets the codec error.</summary>
sealed class NoEncoderFactory : IMonitorStreamFactory
{
    public IReadOnlyList<string> SupportedCodecs { get; } = Array.Empty<string>();

    public ValueTask<IMonitorStream> CreateAsync(HostMonitor monitor, StreamSettings settings, CaptureProviderOptions captureOptions,
        Func<byte[], int, bool> sendControl, IHostLog log, CancellationToken cancellationToken)
        => throw new NotSupportedException("this example has no encoder");
}

/// <summary>Shows no real screen: the check-only "display" is the requested mode, and its pattern is rendered for real.</summary>
sealed class PatternOnlyDisplay : ICheckOnlyDisplay
{
    public Task<CheckDisplay> CreateAsync(VddMode mode, CancellationToken token)
        => Task.FromResult(new CheckDisplay("Example display", mode.Width, mode.Height, mode.RefreshHz));

    public Task<byte[]> ShowPatternAsync(TestPatternSpec spec, CancellationToken token)
        => Task.FromResult(TestPatternRenderer.RenderPng(spec));

    public Task RemoveAsync() => Task.CompletedTask;
}
