using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FoldDeck.Core.Host;
using FoldDeck.Core.Protocol;

namespace FoldDeck.Core.Discovery;

/// <summary>
/// Presence beacon: broadcasts <c>FOLDDECK1 &lt;json&gt;</c> on
/// every active IPv4 subnet every two seconds while the host is running. It is
/// enough for "host is here" detection that survives routers which do not
/// forward mDNS. On loss of link the next tick rebinds to the new interface.
/// </summary>
public sealed class BeaconBroadcaster : IAsyncDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    private readonly HostIdentity _identity;
    private readonly int? _proto;
    private readonly int _port;
    private readonly IHostLog _log;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public BeaconBroadcaster(HostIdentity identity, int port, IHostLog log, int? proto = null)
    { _proto = proto; _identity = identity; _port = port; _log = log; }

    /// <summary>Encodes one beacon datagram.</summary>
    public static byte[] BuildPayload(HostIdentity identity, int port, int? proto = null)
    {
        var beacon = new Beacon(1, identity.HostId, identity.HostName, identity.Os, port, proto);
        return Encoding.UTF8.GetBytes("FOLDDECK1 " + JsonSerializer.Serialize(beacon, LinkJson.Options));
    }

    public void Start()
    {
        if (_loop is null) _loop = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        // The payload is built once, so identity or port changes made after Start are not
        // broadcast.
        var payload = BuildPayload(_identity, _port, _proto);
        var token = _cts.Token;
        bool warned = false;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Targets are recomputed on every tick, which is what lets a changed or restored
                // interface be picked up without a restart.
                var failed = false;
                foreach (var (local, broadcast) in BroadcastTargets())
                {
                    try
                    {
                        // One socket per interface, bound to that interface's address, so each
                        // directed broadcast leaves through its own NIC.
                        using var socket = new UdpClient(AddressFamily.InterNetwork);
                        socket.EnableBroadcast = true;
                        socket.Client.Bind(new IPEndPoint(local, 0));
                        await socket.SendAsync(payload, new IPEndPoint(broadcast, 47832), token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is SocketException or IOException)
                    {
                        // One failing interface does not keep the beacon off the others; logged
                        // once per outage.
                        if (!warned) { _log.Warn("discovery", "beacon send failed: " + ex.Message); warned = true; }
                        failed = true;
                    }
                }
                // Cleared after a fully successful tick, so the next outage is logged again.
                if (!failed) warned = false;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                // Transient network change: log once per outage, the next tick rebinds.
                if (!warned) { _log.Warn("discovery", "beacon send failed: " + ex.Message); warned = true; }
            }
            try { await Task.Delay(Interval, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Directed broadcast address of every up IPv4 interface.</summary>
    public static IEnumerable<(IPAddress Local, IPAddress Broadcast)> BroadcastTargets()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                // Skips IPv6 and addresses without a mask, because a directed broadcast address
                // cannot be derived without one.
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask is null) continue;
                var ip = unicast.Address.GetAddressBytes();
                var mask = unicast.IPv4Mask.GetAddressBytes();
                var bcast = new byte[4];
                for (int i = 0; i < 4; i++) bcast[i] = (byte)(ip[i] | (byte)~mask[i]);
                yield return (unicast.Address, new IPAddress(bcast));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_loop is not null) { try { await _loop.ConfigureAwait(false); } catch { /* stopping */ } }
    }
}
