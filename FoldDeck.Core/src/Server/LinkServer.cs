using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using FoldDeck.Core.Check;
using FoldDeck.Core.Host;
using FoldDeck.Core.Pairing;
using FoldDeck.Core.Protocol;

namespace FoldDeck.Core.Server;

/// <summary>
/// TCP link server: v1 sessions when no certificate is configured, otherwise v2 over TLS.
/// </summary>
public sealed class LinkServer : IAsyncDisposable
{
    // --- Fields ---
    private readonly HostIdentity _identity;
    private readonly PairedDeviceStore _devices;
    private readonly PairingCodeProvider _pairingCode;
    private readonly IMonitorStreamFactory _factory;
    private readonly HostStreamingOptions _options;
    private readonly IHostLog _log;
    private TcpListener? _listener;
    private Task? _acceptLoop;

    // --- Constants ---
    public const int MaxPendingHandshakes = 16;
    public const int DrainTimeoutMs = 500;
    public const int DrainMaxBytes = 65_536;
    public const int SniffTimeoutMs = 2000;

    // --- Fields & Properties ---
    private int _pendingTls;

    /// <summary>
    /// Encoded Error frame (code "version") sent to a v1 phone before the connection is closed.
    /// </summary>
    public static readonly byte[] V1VersionError = FrameCodec.Encode(
        LinkJson.ToFrame(new ErrorMessage("version", "This PC runs FoldDeck 2. Update the FoldDeck app on your phone.", null), MessageType.Error));

    /// <summary>Pairing-failure throttle shared across connections.</summary>
    public PairingThrottle Throttle { get; } = new();

    /// <summary>Limits check-only runs across sessions.</summary>
    public CheckOnlyLimiter CheckOnlyLimiter { get; set; } = new();

    /// <summary>Where check-only results are shown; set by the host.</summary>
    public ICheckOnlyDisplay? CheckOnlyDisplay { get; set; }

    // --- Properties ---
    public int Port { get; private set; }
    public bool IsListening => _listener != null;
    public IReadOnlyCollection<ClientSession> Sessions => _sessions.Values.ToList();

    private readonly ConcurrentDictionary<string, ClientSession> _sessions = new();
    private readonly CancellationTokenSource _cts = new();

    /// <summary>The server's certificate; null disables v2 TLS.</summary>
    public System.Security.Cryptography.X509Certificates.X509Certificate2? TlsCertificate { get; set; }

    // --- Events ---
    public event Action? SessionsChanged;

    /// <summary>A check-only run finished.</summary>
    public event Action<CheckOnlyResult>? CheckOnlyCompleted;

    // --- Constructor ---
    public LinkServer(HostIdentity identity, PairedDeviceStore devices, PairingCodeProvider pairingCode,
        IMonitorStreamFactory factory, HostStreamingOptions options, IHostLog log)
    {
        _identity = identity; _devices = devices; _pairingCode = pairingCode; _factory = factory; _options = options; _log = log;
    }

    // --- Methods ---
    public void Start(int port = 47831)
    {
        // Start is idempotent: a second call while listening keeps the first listener and port.
        if (_listener != null) return;
        var listener = new TcpListener(IPAddress.IPv6Any, port);   // dual-stack; LAN clients are often IPv4
        listener.Server.DualMode = true;
        // With address reuse off, a second instance on the same port fails at Start instead of
        // sharing the port.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
        listener.Start(backlog: 8);                                 // explicit small backlog, not "maximum"
        _listener = listener;
        // Read back from the bound endpoint so a port argument of 0 reports the port the system
        // actually picked.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _acceptLoop = Task.Run(AcceptLoopAsync);
        _log.Info("server", $"listening on TCP {Port}");
    }

    private async Task AcceptLoopAsync()
    {
        var token = _cts.Token;
        while (!token.IsCancellationRequested && _listener != null)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (SocketException ex)
            {
                _log.Warn("server", $"accept failed: {ex.Message}");
                // A short pause keeps a persistent accept error from spinning the loop;
                // CancellationToken.None lets the delay finish even during shutdown.
                await Task.Delay(200, CancellationToken.None).ConfigureAwait(false);
                continue;
            }
            // Bound the unauthenticated pile-up (memory + log spam) without hurting the phone that's already connected.
            int handshaking = _sessions.Values.Count(s => s.Phase == SessionPhase.AwaitingHello) + Volatile.Read(ref _pendingTls);
            if (handshaking >= MaxPendingHandshakes)
            {
                _log.Warn("server", $"too many unauthenticated connections; dropping {client.Client.RemoteEndPoint}");
                client.Dispose();
                continue;
            }
            // No certificate → v1 only; the socket is used as it is.
            if (TlsCertificate == null) { StartSession(client, null, null); continue; }
            // v2 is TLS-only: the server sniffs the first byte before authenticating.
            _ = Task.Run(() => AcceptV2Async(client, token));
        }
    }

    /// <summary>
    /// Graceful close: send our FIN, then drain what the peer already sent, so unread receive data
    /// doesn't make the stack answer with a TCP RST. Bounded by DrainTimeoutMs and DrainMaxBytes.
    /// </summary>
    internal static async Task GracefulCloseAsync(TcpClient client)
    {
        try
        {
            // Shutting down only the send side lets the peer read everything already written
            // before it sees the FIN.
            client.Client.Shutdown(SocketShutdown.Send);
            using var cts = new CancellationTokenSource(DrainTimeoutMs);
            var b = new byte[4096];
            int total = 0;
            // Stops after 64 KiB or 500 ms, so a peer that keeps sending cannot hold the close
            // open.
            while (total < DrainMaxBytes)
            {
                int n = await client.Client.ReceiveAsync(b, SocketFlags.None, cts.Token).ConfigureAwait(false);
                // Zero means the peer closed its side, so nothing more is left to drain.
                if (n <= 0) break;
                total += n;
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Sniffs the first byte: 0x46 ('F') is a v1 phone and gets a version error, 0x16 starts TLS (v2),
    /// anything else is closed.
    /// </summary>
    private async Task AcceptV2Async(TcpClient client, CancellationToken token)
    {
        // Counted before the first await, so the accept loop's next check already sees this socket
        // as pre-auth.
        Interlocked.Increment(ref _pendingTls);
        bool handedOff = false;
        try
        {
            client.NoDelay = true;
            var first = new byte[1];
            using (var sniff = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // A peer that never sends a byte must not hold a pre-auth slot forever.
                sniff.CancelAfter(SniffTimeoutMs);
                // Peek leaves the byte in the socket, so the TLS handshake still reads the full
                // ClientHello; zero bytes means the peer closed first.
                if (await client.Client.ReceiveAsync(first, SocketFlags.Peek, sniff.Token).ConfigureAwait(false) <= 0) return;
            }
            if (first[0] == (byte)'F')
            {
                // A v1 phone: send it the reason instead of silence.
                _log.Info("server", $"v1 phone at {client.Client.RemoteEndPoint}: sent ERROR version");
                await client.GetStream().WriteAsync(V1VersionError, token).ConfigureAwait(false);
                await GracefulCloseAsync(client).ConfigureAwait(false);   // never a TCP RST into the ERROR frame
                return;
            }
            // 0x16 is the TLS handshake record type, the first byte of every ClientHello.
            if (first[0] != 0x16)
            {
                // Neither v1 nor TLS: close gracefully so the peer's already-sent bytes don't trigger a TCP RST.
                _log.Warn("server", $"non-TLS first byte 0x{first[0]:x2} from {client.Client.RemoteEndPoint}; closed");
                await GracefulCloseAsync(client).ConfigureAwait(false);
                return;
            }
            // Read once so the handshake and the channel binding use the same certificate even if
            // the property changes meanwhile.
            var cert = TlsCertificate;
            var ssl = new System.Net.Security.SslStream(client.GetStream(), leaveInnerStreamOpen: false);
            using (var handshakeTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The TLS handshake gets its own 10 second limit, separate from the 2 second sniff
                // window.
                handshakeTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                await ssl.AuthenticateAsServerAsync(Security.TlsIdentity.ServerOptions(cert), handshakeTimeout.Token).ConfigureAwait(false);
            }
            var tlsProblem = Security.TlsIdentity.CheckNegotiated(ssl);
            if (tlsProblem != null)
            {
                _log.Warn("server", $"TLS policy rejected {client.Client.RemoteEndPoint}: {tlsProblem}");
                // The SslStream owns the network stream (leaveInnerStreamOpen false), so disposing
                // it closes the socket; the finally still disposes the client because no hand-off
                // happened.
                await ssl.DisposeAsync().ConfigureAwait(false);
                return;
            }
            // The certificate actually presented; the configured one is the fallback if negotiation didn't report it.
            var channelBinding = Security.TlsIdentity.ChannelBinding(ssl.LocalCertificate ?? cert);
            // Once StartSession returns, the session owns the client and stream, so the finally
            // must not dispose them.
            StartSession(client, ssl, channelBinding);
            handedOff = true;
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException
                                    or System.Security.Authentication.AuthenticationException)
        {
            _log.Warn("server", "v2 accept from " + SafeEndpoint(client) + " failed: " + ex.GetBaseException().Message);
        }
        finally
        {
            // Decrement before disposing the client, so a fast reconnect never sees this socket
            // as still occupying a pre-auth slot.
            Interlocked.Decrement(ref _pendingTls);
            if (!handedOff) client.Dispose();
            // else ClientSession owns the stream
        }
    }

    /// <summary>The remote endpoint as text, tolerating a socket the peer has already reset.</summary>
    private static string SafeEndpoint(TcpClient c)
    {
        try { return c.Client.RemoteEndPoint?.ToString() ?? "?"; } catch { return "?"; }
    }

    private void StartSession(TcpClient client, System.IO.Stream? tls, byte[]? channelBinding)
    {
        var session = new ClientSession(client, _identity, _devices, _pairingCode, _factory, _options, _log, Throttle, CheckOnlyDisplay, CheckOnlyLimiter, tls, channelBinding);
        // Added before RunAsync, so the Closed handler always finds an entry to remove.
        _sessions[session.ConnectionId] = session;
        session.Changed += _ => SessionsChanged?.Invoke();
        session.CheckCompleted += (_, r) => CheckOnlyCompleted?.Invoke(r);
        // Lets a session know whether another session is already streaming.
        session.IsStreamingElsewhere = () => _sessions.Values.Any(o => !ReferenceEquals(o, session) && o.Phase == SessionPhase.Streaming);
        session.Closed += (s, r) => { _sessions.TryRemove(s.ConnectionId, out _); SessionsChanged?.Invoke(); };
        _log.Info("server", $"connection {session.ConnectionId} from {session.RemoteAddress}{(tls != null ? " (v2 TLS)" : "")}");
        SessionsChanged?.Invoke();
        session.RunAsync();
    }

    /// <summary>Closes every open session of the given device.</summary>
    public void DisconnectDevice(string deviceId)
    {
        // Values is a snapshot, so a session removing itself on Close does not disturb this loop.
        foreach (var s in _sessions.Values.Where(s => s.DeviceId == deviceId)) s.Close();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling before Stop turns the pending accept into an OperationCanceledException,
        // which ends the loop cleanly.
        _cts.Cancel();
        _listener?.Stop();
        _listener = null;
        foreach (var s in _sessions.Values) await s.DisposeAsync().ConfigureAwait(false);
        if (_acceptLoop != null) { try { await _acceptLoop.ConfigureAwait(false); } catch { /* best effort — shutdown */ } }
    }
}
