/*
 * Wires a host together from its app folder: the constructor loads the stable identity, opens the
 * paired-device store, creates a pairing code provider and builds the link server from them, and
 * with v2 TLS enabled attaches a TLS certificate to that server. Start must follow construction;
 * it starts the server first because the mDNS advertiser, the beacon broadcaster and the adb
 * reverse helper are all given the port the server reports. DisposeAsync stops those three before
 * disposing the server.
 */
using FoldDeck.Core.Discovery;
using FoldDeck.Core.Pairing;
using FoldDeck.Core.Security;
using FoldDeck.Core.Server;

namespace FoldDeck.Core.Host;

/// <summary>Composition root holding the identity, the trust store, and the link server together.</summary>
public sealed class FoldDeckHost : IAsyncDisposable
{
    private readonly IHostLog _log;
    /// <summary>
    /// Null until Start creates them; DisposeAsync skips any that are still null.
    /// </summary>
    private MdnsAdvertiser? _mdns;
    private BeaconBroadcaster? _beacons;
    private AdbReverseHelper? _adb;

    public FoldDeckHost(string appFolder, string os, IMonitorStreamFactory factory, HostStreamingOptions options, IHostLog log,
                        string? adbPath = null, ISecretProtector? secretProtector = null)
    {
        _log = log;
        AppFolder = appFolder;
        Identity = HostIdentityStore.LoadOrCreate(appFolder, os);
        Devices = new PairedDeviceStore(PairedDeviceStore.DefaultPath(appFolder), secretProtector);
        PairingCode = new PairingCodeProvider();
        Options = options;
        Factory = factory;
        AdbPath = adbPath;
        Server = new LinkServer(Identity, Devices, PairingCode, factory, options, log);
        if (options.EnableV2Tls)
        {
            // Same key as the trust store: without one the pin still loads but the keys are readable.
            Server.TlsCertificate = TlsIdentity.LoadOrCreate(TlsIdentity.DefaultPath(appFolder), secretProtector ?? PlainSecretProtector.Instance, Identity.HostName);
            // Logs only the first 16 hex characters (8 bytes) of the channel binding as a readable
            // pin.
            log.Info("server", $"protocol v2: TLS identity pin {Convert.ToHexString(TlsIdentity.ChannelBinding(Server.TlsCertificate))[..16]}…");
        }
    }

    public string AppFolder { get; }
    public HostIdentity Identity { get; }
    public PairedDeviceStore Devices { get; }
    public PairingCodeProvider PairingCode { get; }
    public HostStreamingOptions Options { get; }
    public IMonitorStreamFactory Factory { get; }
    public LinkServer Server { get; }
    public string? AdbPath { get; }
    public AdbReverseHelper? Adb => _adb;

    public void Start(int port = 47831)
    {
        Server.Start(port);
        _mdns = new MdnsAdvertiser(Identity, Server.Port, _log);
        _mdns.Start();
        // The beacon announces wire version 2 only when a TLS certificate is loaded, and gets null
        // otherwise.
        _beacons = new BeaconBroadcaster(Identity, Server.Port, _log, Server.TlsCertificate == null ? null : 2);
        _beacons.Start();
        _adb = new AdbReverseHelper(AdbPath, Server.Port, _log);
        _adb.Start();
    }

    public async ValueTask DisposeAsync()
    {
        _mdns?.Dispose();
        if (_beacons is not null) await _beacons.DisposeAsync().ConfigureAwait(false);
        if (_adb is not null) await _adb.DisposeAsync().ConfigureAwait(false);
        await Server.DisposeAsync().ConfigureAwait(false);
    }
}
