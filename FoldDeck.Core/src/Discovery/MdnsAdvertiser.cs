using System;
using System.Linq;
using Makaretu.Dns;
using FoldDeck.Core.Host;

namespace FoldDeck.Core.Discovery;

/// <summary>
/// Advertises the host via mDNS/DNS-SD as
/// <c>&lt;name&gt;._folddeck._tcp.local</c> with TXT id / name / os / v. If the
/// multicast socket cannot be opened (firewall policy, no suitable NIC) the
/// advertiser degrades silently — UDP beacons and the USB path still work.
/// </summary>
public sealed class MdnsAdvertiser : IDisposable
{
    private readonly HostIdentity _identity;
    private readonly int _port;
    private readonly IHostLog _log;
    private ServiceDiscovery? _discovery;
    private ServiceProfile? _profile;

    public MdnsAdvertiser(HostIdentity identity, int port, IHostLog log)
    {
        _identity = identity;
        _port = port;
        _log = log;
    }

    public void Start()
    {
        // Makes Start idempotent; a failed start leaves _discovery null, so calling Start again
        // retries.
        if (_discovery is not null) return;
        try
        {
            var instance = SanitiseInstanceName("FoldDeck on " + _identity.HostName);
            _profile = new ServiceProfile((DomainName)instance, (DomainName)"_folddeck._tcp", (ushort)_port);
            _profile.AddProperty("id", _identity.HostId);
            _profile.AddProperty("name", _identity.HostName);
            _profile.AddProperty("os", _identity.Os);
            _profile.AddProperty("v", "1");
            _discovery = new ServiceDiscovery();
            _discovery.Advertise(_profile);
            // Announce sends the records right away, without waiting for peers to query.
            _discovery.Announce(_profile);
            _log.Info("discovery", $"mDNS advertising {instance}._folddeck._tcp.local:{_port}");
        }
        catch (Exception ex)
        {
            _log.Warn("discovery", "mDNS unavailable (" + ex.Message + "); UDP beacons and USB still work");
            // Disposes a half-built ServiceDiscovery so a failed start leaves no socket open.
            _discovery?.Dispose();
            _discovery = null;
        }
    }

    /// <summary>DNS instance labels cannot contain dots or control characters and are capped at 63 UTF-8 bytes.</summary>
    public static string SanitiseInstanceName(string name)
    {
        var safe = new string(name.Where(c => !char.IsControl(c))
            .Select(c => c == '.' ? ' ' : c).ToArray()).Trim();
        // A name made only of control characters, dots and spaces would otherwise give an empty
        // label.
        if (safe.Length == 0) safe = "FoldDeck";
        // Trims one character at a time until the UTF-8 size fits in 63 bytes; a surrogate pair
        // goes as a whole, so no lone half is left.
        while (System.Text.Encoding.UTF8.GetByteCount(safe) > 63)
            safe = safe[..^(safe.Length > 1 && char.IsSurrogatePair(safe[^2], safe[^1]) ? 2 : 1)];
        return safe;
    }

    public void Dispose()
    {
        if (_discovery is not null && _profile is not null)
        {
            // Sends the goodbye records before the socket closes; errors are ignored so shutdown
            // always completes.
            try { _discovery.Unadvertise(_profile); } catch { /* shutting down */ }
        }
        _discovery?.Dispose();
        _discovery = null;
    }
}
