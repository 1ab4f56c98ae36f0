/*
 * Serves one phone link over a plain TCP stream or a TLS stream. A read loop decodes frames and
 * runs the handshake (HELLO, then AUTH_CHALLENGE, then AUTH_RESPONSE). The handshake ends in a
 * refusal, a streaming session, or a check-only test-pattern run. Once streaming, the loop routes
 * topology, quality, control and touch messages. All outbound bytes pass through two channels, and
 * one writer task drains them, taking the control channel before video on every pass. Topology
 * messages go to a debounced single worker and are applied under a semaphore, which adds or
 * removes per-monitor stream entries. OnEncodedFrame turns encoded frames into wire bytes for
 * those entries. A watchdog pings and ends idle streaming sessions, and the finally block of
 * RunAsync flushes the queues, cancels, and tears everything down.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Threading.Channels;
using FoldDeck.Core.Host;
using FoldDeck.Core.Pairing;
using FoldDeck.Core.Security;
using FoldDeck.Core.Protocol;
using FoldDeck.Core.Vdd;

namespace FoldDeck.Core.Server;

/// <summary>
/// One connected phone. Reads control frames, writes video + control through a single
/// ordered writer, runs the keyframe-resync state machine when the copy-safe send queue backs up,
/// answers pings/quality, reprograms on topology deltas and threshold-gated
/// bitrate steps, and enforces the <c>INPUT_ENABLED = false</c> read-only guard.
/// Control frames are never preempted by video.
/// </summary>
public sealed partial class ClientSession : IAsyncDisposable
{
    /// <summary>Message types a v2 peer may send before it has authenticated.</summary>
    public static readonly MessageType[] PreAuthAllowed = { MessageType.Hello, MessageType.AuthResponse, MessageType.Ping, MessageType.Pong, MessageType.Error };

    /// <summary>
    /// Serves as the HELLO deadline and, after HELLO, as the AUTH_RESPONSE deadline for a known
    /// device. Code pairing gets PairingTimeoutSeconds for that second step instead.
    /// </summary>
    const int StepTimeoutSeconds = 20;                    // hello / auth below
    /// <summary>
    /// Also the upper clamp on a single handshake read wait, so no read in AwaitingHello waits
    /// longer than 190 s.
    /// </summary>
    const int PairingTimeoutSeconds = 190;                // also the pairing-window length
    /// <summary>
    /// The watchdog closes a streaming session after 12 000 ms without inbound bytes. The per-read
    /// timeout once authenticated is twice this (24 s), so the watchdog normally acts first.
    /// </summary>
    const int IdleTimeoutSeconds = 12;                    // silence that closes a streaming session
    /// <summary>
    /// At most six encoded P-frames wait for the writer. When the queue is full, TryWrite fails and
    /// OnEncodedFrame switches the stream into drop-until-keyframe mode.
    /// </summary>
    const int VideoQueueDepth = 6;

    private readonly TcpClient _client;
    private readonly Stream _stream;
    private readonly HostIdentity _identity;
    private readonly PairedDeviceStore _devices;
    private readonly PairingCodeProvider _pairingCode;
    private readonly PairingThrottle _throttle;
    private readonly FoldDeck.Core.Check.ICheckOnlyDisplay? _checkDisplay;
    private readonly FoldDeck.Core.Check.CheckOnlyLimiter _checkLimiter;
    /// <summary>
    /// Taken from the HELLO caps. After a successful auth it decides between the CheckOnly phase
    /// and Streaming.
    /// </summary>
    private bool _checkOnlyRequested;
    /// <summary>
    /// Set only after CreateAsync returned, so RunAsync removes the check display only if one was
    /// actually created.
    /// </summary>
    private bool _checkDisplayCreated;
    /// <summary>
    /// Started when a check-only auth succeeds and not awaited by the read loop. RunAsync awaits it
    /// before removing the check display.
    /// </summary>
    private Task? _checkTask;
    public const string CheckOnlyCap = "checkOnly";
    /// <summary>
    /// Remote IP without the port, shared by every connection from the same phone address.
    /// </summary>
    private readonly string _throttleKey;
    /// <summary>
    /// Keeps separate failure counters for token reconnects and code pairing from the same address:
    /// a key "k" becomes "token|k" or "srp|k".
    /// </summary>
    private static string LimiterKey(string keyBase, bool token) => (token ? "token|" : "srp|") + keyBase;
    private readonly IMonitorStreamFactory _factory;
    private readonly HostStreamingOptions _options;
    private readonly IHostLog _log;
    /// <summary>
    /// Per-type count of frames queued through Send. Video configs and keyframes queued by
    /// EnqueueControl are not counted.
    /// </summary>
    private readonly Dictionary<MessageType, int> _sent = new();
    private readonly object _sentGate = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The control queue is unbounded because control, config and keyframe frames must never be
    /// dropped. Video is bounded to 6; a write to the full queue fails and the frame is dropped.
    /// </summary>
    private readonly Channel<byte[]> _controlOut = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Wait mode means TryWrite returns false on a full queue instead of evicting an older frame.
    /// OnEncodedFrame relies on that false result to detect a backlog.
    /// </summary>
    private readonly Channel<byte[]> _videoOut = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(VideoQueueDepth)
    {
        SingleReader = true, FullMode = BoundedChannelFullMode.Wait,
    });
    /// <summary>
    /// Serializes ApplyTopologyAsync between the debounced topology worker and the mirror/extend
    /// control actions, which call it directly.
    /// </summary>
    private readonly SemaphoreSlim _topologyGate = new(1, 1);
    /// <summary>
    /// Keyed by monitor spec id. Every read or write of the dictionary happens under _streamsGate.
    /// </summary>
    private readonly Dictionary<string, StreamEntry> _streams = new();
    private readonly object _streamsGate = new();
    /// <summary>
    /// Raised before a frame enters the control channel and lowered by the writer once the frame is
    /// written or dropped. FlushAsync polls it to let queued errors reach the wire.
    /// </summary>
    private int _pendingControlFrames;
    /// <summary>
    /// Round-robin cursor for AllocateStreamId, cycling through 1..255.
    /// </summary>
    private int _nextStreamId = 1;
    /// <summary>
    /// Refreshed on every successful read, even one that holds only part of a frame. The watchdog
    /// measures idle time from it.
    /// </summary>
    private long _lastInboundTicks = Environment.TickCount64;
    private bool _paused;
    private bool _mirror;
    private TopologyMessage? _lastTopology;
    /// <summary>
    /// Written by the read loop on each PONG and read by Snapshot from other threads.
    /// </summary>
    private volatile int _rttMs;
    /// <summary>True when the peer connected over TLS (protocol v2); false for v1 peers.</summary>
    private readonly bool _v2;
    private Srp6.Server? _srp;       // per-session; created on the code-pairing challenge, consumed on first AUTH_RESPONSE
    public const string PairingClosedMessage = "Open FoldDeck on your computer to pair, then enter the code shown there.";

    public IReadOnlyDictionary<MessageType, int> SentCounts
    {
        // Returns a copy taken under the lock, so callers can enumerate it while Send keeps
        // counting.
        get { lock (_sentGate) return new Dictionary<MessageType, int>(_sent); }
    }

    /// <summary>
    /// Chosen from the HELLO display geometry. The check-only run passes it to the check display's
    /// CreateAsync.
    /// </summary>
    public FoldDeck.Core.Vdd.VddMode HintMode { get; private set; } = FoldDeck.Core.Vdd.VddSettingsXml.Fallback;

    // Wire stream ids of removed streams; buffered frames that still carry one of them are dropped
    // before they reach the wire.
    private readonly ConcurrentDictionary<int, byte> _removedStreamIds = new();

    public ClientSession(TcpClient client, HostIdentity identity, PairedDeviceStore devices,
        PairingCodeProvider pairingCode, IMonitorStreamFactory factory, HostStreamingOptions options,
        IHostLog log, PairingThrottle? throttle = null, FoldDeck.Core.Check.ICheckOnlyDisplay? checkDisplay = null,
        FoldDeck.Core.Check.CheckOnlyLimiter? checkLimiter = null, Stream? tlsStream = null, byte[]? channelBinding = null)
    {
        // The protocol version is decided solely by whether a TLS stream was passed in.
        // ExpectedVersion and every v2 branch follow from this flag.
        _v2 = tlsStream != null;
        ChannelBinding = channelBinding;
        _checkDisplay = checkDisplay;
        // Without an injected limiter, each session makes its own.
        _checkLimiter = checkLimiter ?? new FoldDeck.Core.Check.CheckOnlyLimiter(null);
        _client = client;
        _client.NoDelay = true;           // TCP_NODELAY on every link socket
        _stream = tlsStream ?? client.GetStream();  // v2 dial-in / serve: TLS over the TCP client; v1 (pre-v2) peers: the plaintext TcpClient stream.
        _identity = identity;
        _devices = devices;
        _pairingCode = pairingCode;
        _factory = factory;
        _options = options;
        _log = log;
        // First eight hex characters of a fresh GUID, used to prefix this session's log lines.
        ConnectionId = Guid.NewGuid().ToString("N")[..8];
        // "?" when the socket reports no remote endpoint.
        RemoteAddress = client.Client.RemoteEndPoint?.ToString() ?? "?";
        _throttle = throttle ?? new PairingThrottle(null);
        // Key on the remote IP (no port): one rattling phone hits its own limit; a per-port key
        // would never trip since a rattle loop reconnects on a fresh ephemeral port each time.
        _throttleKey = PairingThrottle.KeyFor(client.Client.RemoteEndPoint);
    }

    /// <summary>Phone screen geometry resolved at handshake (from HELLO display).</summary>
    public HelloDisplay? DisplayHint { get; private set; }
    /// <summary>True when this session runs protocol v2 over TLS.</summary>
    public bool IsV2 => _v2;

    /// <summary>TLS channel binding used in v2 proofs. Null for v1 peers. It is folded into the
    /// SRP password for code pairing and into the token proof for token reconnects.</summary>
    public byte[]? ChannelBinding { get; }
    /// <summary>
    /// The HELLO version must equal this: 2 for TLS peers, 1 otherwise. Any other value is answered
    /// with a version error and ends the session.
    /// </summary>
    private int ExpectedVersion => _v2 ? 2 : 1;

    /// <summary>
    /// Computes the proof the phone must match. v2 folds in the channel binding, v1 does not. A
    /// null result counts as a failed proof in the AUTH_RESPONSE handler.
    /// </summary>
    private string? ExpectedProof(string secret, string clientNonce, string serverNonce, string deviceId)
        => _v2
            ? PairingCrypto.TokenProofV2(secret, clientNonce, serverNonce, deviceId, ChannelBinding)
            : PairingCrypto.Proof(secret, clientNonce, serverNonce, deviceId);

    /// <summary>
    /// Queues the pairing_closed error, waits up to 2 s for the writer to send it, then cancels the
    /// session. The read loop returns right after, and the close reason stays "closed".
    /// </summary>
    private async Task RefusePairingClosedAsync()
    {
        _log.Warn("pairing", ConnectionId + " code pairing refused (pairing_closed): FoldDeck window not open");
        await SendErrorAsync("pairing_closed", PairingClosedMessage).ConfigureAwait(false);
        await FlushAndCloseAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Decodes the client's A and M1 from base64 and requires A to be 384 bytes. It then runs the
    /// SRP verification once against the per-session server state. On success it outputs the server
    /// proof M2 in base64, which AUTH_RESULT carries back to the phone.
    /// </summary>
    private bool VerifySrp(SrpResponse? r, out string? m2)
    {
        m2 = null;
        if (r is null || _srp is null) return false;
        byte[] a, m1;
        try { a = Srp6.FromB64(r.A); m1 = Srp6.FromB64(r.M1); }
        catch (FormatException)
            { return false; }
        // 384 bytes is 3072 bits / 8. Any other length fails and discards the SRP state.
        if (a.Length != 384) { _srp = null; return false; }  // RFC 5054 3072-bit N / dummy-A guard
        // Verify returns the server proof bytes, or null when M1 does not match.
        var hm2 = _srp.Verify(a, m1, out _); _srp = null;  // one shot, success or fail
        if (hm2 is null) return false;
        m2 = Srp6.B64(hm2);
        return true;
    }

    public string ConnectionId { get; }
    public string RemoteAddress { get; }
    public SessionPhase Phase { get; private set; } = SessionPhase.AwaitingHello;
    public string? DeviceId { get; private set; }
    public string? DeviceName { get; private set; }

    /// <summary>Check-only run published on completion.</summary>
    public event Action<ClientSession, CheckOnlyResult>? CheckCompleted;

    /// <summary>
    /// Builds the result from the device fields set at HELLO. Any handler exception is logged and
    /// swallowed, so a subscriber cannot break the check's teardown path.
    /// </summary>
    private void RaiseCheck(bool ok, string? error)
    {
        var result = new CheckOnlyResult(DeviceId, DeviceName, ok, error);
        try { CheckCompleted?.Invoke(this, result); }
        catch (Exception e) { _log.Warn("check", "CheckCompleted handler threw: " + e.Message); }
    }
    /// <summary>Set by the owner: is an interactive stream running to another session?
    /// A check-only handshake while this is true is turned away.</summary>
    public Func<bool>? IsStreamingElsewhere { get; set; }
    public event Action<ClientSession>? Changed;
    public event Action<ClientSession, string>? Closed;

    /// <summary>
    /// Per-monitor state. NeedsKeyframe and Removed are volatile because OnEncodedFrame reads them
    /// on the encoder's thread. LastConfig and ResendConfigWithNextKeyframe are read and written
    /// under lock(entry).
    /// </summary>
    private sealed class StreamEntry
    {
        public StreamEntry(MonitorSpec spec, int streamId, StreamSettings settings, AdaptiveBitrateController bitrate)
        {
            Spec = spec;
            StreamId = streamId;
            Settings = settings;
            Bitrate = bitrate;
        }

        public MonitorSpec Spec { get; }
        public int StreamId { get; }
        public StreamSettings Settings { get; }
        public AdaptiveBitrateController Bitrate { get; }
        public IMonitorStream? Stream { get; set; }
        public volatile bool NeedsKeyframe;
        /// <summary>
        /// Until true, OnEncodedFrame stores configs but puts no video on the wire for this entry.
        /// </summary>
        public bool Announced;
        public byte[]? LastConfig;
        public bool ResendConfigWithNextKeyframe;
        /// <summary>
        /// Set first by RemoveStreamAsync so that encoder callbacks racing the removal bail out
        /// before touching the queues.
        /// </summary>
        public volatile bool Removed;
    }

    /// <summary>
    /// Lists only entries whose encoder stream exists, ordered by wire stream id, together with the
    /// session flags and the last measured RTT.
    /// </summary>
    public SessionSnapshot Snapshot()
    {
        List<ActiveMonitor> monitors;
        lock (_streamsGate)
            monitors = _streams.Values.Where(e => e.Stream is not null)
                .Select(e => new ActiveMonitor(e.Spec.Id, e.StreamId, e.Spec.Label, e.Spec.WidthPx,
                    e.Spec.HeightPx, e.Stream!.Codec, e.Bitrate.CurrentFps, e.Bitrate.CurrentKbps))
                .OrderBy(m => m.StreamId).ToList();
        return new SessionSnapshot(ConnectionId, Phase, DeviceId, DeviceName, RemoteAddress,
            _paused, _mirror, _rttMs, monitors);
    }

    /// <summary>
    /// Starts the writer and watchdog, then runs the read loop until it returns or throws. Each
    /// exception type becomes a close reason: cancellation gives "disconnected", a protocol
    /// violation also sends a "protocol" error, and I/O failure gives "connection lost".
    /// </summary>
    public async Task RunAsync()
    {
        var reason = "closed";
        var writer = Task.Run(WriterLoopAsync);
        var watchdog = Task.Run(WatchdogLoopAsync);
        try
        {
            // The read loop returns normally after a refusal or failed auth has already flushed
            // and cancelled. In that case the reason stays "closed".
            await ReadLoopAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            reason = "disconnected";
        }
        catch (ProtocolException e)
        {
            reason = "protocol error: " + e.Message;
            _log.Warn("link", ConnectionId + " " + reason);
            // Only queues the error. The flush in the finally block gives the writer time to send
            // it before the socket closes.
            await SendErrorAsync("protocol", e.Message).ConfigureAwait(false);
        }
        catch (IOException e)
        {
            reason = "connection lost: " + e.GetBaseException().Message;
        }
        catch (Exception e)
        {
            reason = "session failure: " + e.Message;
            _log.Error("link", ConnectionId + " " + reason, e);
        }
        finally
        {
            // Flushes before cancelling so queued results and errors can still go out, for at most
            // 2 s. If the session is already cancelled, FlushAsync returns at once.
            await FlushAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            _cts.Cancel();
            // Runs after cancellation, so the read loop has stopped and cannot start new streams.
            await TeardownStreamsAsync().ConfigureAwait(false);
            // Waits for the check-only run to finish, ignoring its failures, so the check display
            // is not removed while the run still uses it.
            if (_checkTask != null) { try { await _checkTask.ConfigureAwait(false); } catch { } }
            if (_checkDisplayCreated && _checkDisplay != null)
            {
                // Cleared before the await so the display is removed at most once.
                _checkDisplayCreated = false;
                try { await _checkDisplay.RemoveAsync().ConfigureAwait(false); }
                catch (Exception e) { _log.Warn("check", "removing check monitor failed: " + e.Message); }
            }
            Phase = SessionPhase.Closed;
            // Closing the socket ends any write still pending in the writer. The writer's
            // IOException or ObjectDisposedException catch absorbs that.
            try { _client.Close(); }
            catch { }
            // Both loops observe the cancelled token or the closed socket, so this wait ends once
            // they unwind.
            await Task.WhenAll(writer, watchdog).ConfigureAwait(false);
            _log.Info("link", $"{ConnectionId} {DeviceName ?? RemoteAddress}: {reason}");
            Closed?.Invoke(this, reason);
        }
    }

    /// <summary>
    /// Only signals cancellation. RunAsync does the actual teardown when its loops observe the
    /// token.
    /// </summary>
    public void Close() => _cts.Cancel();

    /// <summary>
    /// Can run while RunAsync is still tearing down. TeardownStreamsAsync takes and clears the
    /// dictionary under the lock, so the two calls never dispose the same entry.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Close();
        await TeardownStreamsAsync().ConfigureAwait(false);
        _client.Dispose();
    }

    /// <summary>
    /// Feeds raw bytes to the frame decoder and dispatches each complete frame. The two nonces and
    /// usingToken persist across iterations because HELLO and AUTH_RESPONSE arrive in separate
    /// frames.
    /// </summary>
    private async Task ReadLoopAsync()
    {
        var decoder = new FrameDecoder();
        // One 64 KiB read buffer per session. The decoder keeps partial frames between reads.
        var buffer = new byte[64 * 1024];
        var token = _cts.Token;
        string? clientNonce = null;
        string? serverNonce = null;
        var usingToken = false;

        // The handshake has a hard deadline of its own, independent of the per-read timeout, so a
        // peer that trickles partial frames cannot hold the connection open.
        var handshakeStart = DateTime.UtcNow;
        var handshakeDeadline = handshakeStart.AddSeconds(StepTimeoutSeconds);
        while (!token.IsCancellationRequested)
        {
            // Checked only while unauthenticated. The phase stays AwaitingHello until
            // AUTH_RESPONSE succeeds, so this deadline covers the HELLO and AUTH_RESPONSE steps
            // alike.
            if (Phase == SessionPhase.AwaitingHello && DateTime.UtcNow > handshakeDeadline)
                throw new ProtocolException("handshake timed out");
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Before HELLO, a read can wait for the 20 s remaining. Five seconds after HELLO on
            // code pairing it waits 185 s. The 0.1 s floor keeps the timeout positive near the
            // deadline. Once authenticated, every read waits 24 s.
            var waitSeconds = Phase == SessionPhase.AwaitingHello
                ? Math.Clamp((handshakeDeadline - DateTime.UtcNow).TotalSeconds, 0.1, PairingTimeoutSeconds)
                : 2 * IdleTimeoutSeconds;
            readTimeout.CancelAfter(TimeSpan.FromSeconds(waitSeconds));
            int read;
            try
            {
                read = await _stream.ReadAsync(buffer, readTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                if (Phase == SessionPhase.AwaitingHello)
                    throw new ProtocolException("handshake timed out");
                throw new IOException("read timed out");
            }
            // A zero-byte read means the peer shut down its side of the stream.
            if (read <= 0) throw new IOException("peer closed the connection");
            Interlocked.Exchange(ref _lastInboundTicks, Environment.TickCount64);

            foreach (var frame in decoder.Feed(buffer.AsSpan(0, read)))
            {
                // A v2 peer may only send handshake-related types until it has authenticated.
                if (_v2 && Phase == SessionPhase.AwaitingHello
                    && Array.IndexOf(PreAuthAllowed, frame.Type) < 0)
                    throw new ProtocolException(frame.Type + " not allowed before authentication");
                switch (frame.Type)
                {
                    case MessageType.Hello:
                    {
                        // A non-null clientNonce marks that HELLO was already handled, so a second
                        // HELLO fails even before auth completes.
                        if (Phase != SessionPhase.AwaitingHello || clientNonce is not null)
                            throw new ProtocolException("unexpected HELLO");
                        var hello = LinkJson.Decode<HelloMessage>(frame);
                        // The version error is queued first so the phone sees the specific
                        // message. RunAsync then also queues a generic protocol error for the
                        // thrown exception.
                        if (hello.Version != ExpectedVersion)
                        {
                            await SendErrorAsync("version",
                                $"Unsupported protocol version {hello.Version}; this desktop app speaks v{ExpectedVersion}. Update both apps.").ConfigureAwait(false);
                            throw new ProtocolException($"protocol version mismatch ({hello.Version})");
                        }
                        // Absent caps count as a normal interactive session.
                        _checkOnlyRequested = hello.Caps?.Contains(CheckOnlyCap) == true;
                        DisplayHint = hello.Display;
                        HintMode = FoldDeck.Core.Vdd.VddSettingsXml.SelectForHint(hello.Display, FoldDeck.Core.Vdd.VddSettingsXml.FoldableCatalogue);
                        DeviceId = hello.DeviceId;
                        // Blank or missing names become "Foldable phone". Other names are trimmed.
                        DeviceName = string.IsNullOrWhiteSpace(hello.DeviceName)
                            ? "Foldable phone" : hello.DeviceName.Trim();
                        clientNonce = hello.ClientNonce;
                        serverNonce = PairingCrypto.NewNonce();
                        // The token path needs both the phone's claim to be paired and a stored
                        // record for its device id. Otherwise the handshake is code pairing.
                        usingToken = hello.Paired && _devices.Find(hello.DeviceId) is not null;
                        handshakeStart = DateTime.UtcNow;    // AUTH_RESPONSE budget begins *now*
                        // A known device keeps the 20 s budget. Code pairing gets 190 s, enough
                        // for the user to read and type the code.
                        handshakeDeadline = handshakeStart.AddSeconds(usingToken ? StepTimeoutSeconds : PairingTimeoutSeconds);
                        // Logs at most the first eight characters of the device id. Math.Min
                        // covers shorter ids.
                        _log.Info("link", $"{ConnectionId} hello from {DeviceName} ({hello.DeviceId[..Math.Min(8, hello.DeviceId.Length)]}…) known={usingToken}");
                        SrpChallenge? srpBlock = null;
                        // Refused before any SRP state is created, so a closed pairing window
                        // costs no SRP work.
                        if (_v2 && !usingToken && !_pairingCode.AcceptingCodes)
                        {
                            await RefusePairingClosedAsync().ConfigureAwait(false);
                            return;
                        }
                        if (_v2 && !usingToken)
                        {
                            // SRP-only v2: put the chosen pairing code in the channel-bound password and
                            // use a fresh random per-pairing salt. v2 never uses the token proof here.
                            _srp = new Srp6.Server(_identity.HostId, _pairingCode.Current, ChannelBinding);
                            // The challenge carries the group label, the salt and the server
                            // public value B, padded and base64-encoded.
                            srpBlock = new SrpChallenge("rfc5054-3072",
                                Srp6.B64(_srp.Salt), Srp6.B64(Srp6.Pad(_srp.B)));
                        }
                        // Sent for every HELLO. It carries the server nonce, the host identity,
                        // the usingToken flag and the SRP block, which is null on v1 and on token
                        // reconnects.
                        Send(LinkJson.ToFrame(new AuthChallenge(serverNonce, _identity.HostId,
                            _identity.HostName, _identity.Os, usingToken, srpBlock), MessageType.AuthChallenge));
                        Changed?.Invoke(this);
                        break;
                    }
                    case MessageType.AuthResponse:
                    {
                        // HELLO must come first: a response without both nonces and a device id is
                        // a protocol error.
                        if (clientNonce is null || serverNonce is null || DeviceId is null)
                            throw new ProtocolException("AUTH_RESPONSE before HELLO");
                        if (Phase != SessionPhase.AwaitingHello)
                            throw new ProtocolException("unexpected AUTH_RESPONSE");
                        // Checked again because the user can close the pairing window between
                        // HELLO and the response.
                        if (_v2 && !usingToken && !_pairingCode.AcceptingCodes)
                        {
                            await RefusePairingClosedAsync().ConfigureAwait(false);
                            return;
                        }
                        // The throttle is consulted before the response is decoded, using the
                        // token or code key chosen at HELLO. A locked-out address therefore gets
                        // no verification attempt at all.
                        var retryAfter = _throttle.RetryAfter(LimiterKey(_throttleKey, usingToken), codePairing: !usingToken);
                        if (retryAfter > TimeSpan.Zero)
                        {
                            // Rounded up, so a remaining 2.3 s is reported as 3 seconds.
                            var seconds = (int)Math.Ceiling(retryAfter.TotalSeconds);
                            _log.Warn("pairing", $"{ConnectionId} {RemoteAddress} throttled for {seconds} s");
                            if (_v2)
                            {
                                // v2: an error frame with retryAfter carries the lockout.
                                Send(LinkJson.ToFrame(new ErrorMessage(
                                    "rate_limited",
                                    $"Too many failed attempts. Try again in {seconds} seconds.",
                                    seconds), MessageType.Error));
                            }
                            else
                            {
                                // v1 phones get the lockout as a failed AUTH_RESULT carrying the
                                // message.
                                Send(LinkJson.ToFrame(new AuthResult(false, null,
                                    $"Too many failed attempts. Try again in {seconds} seconds.", null),
                                    MessageType.AuthResult));
                            }
                            await FlushAndCloseAsync().ConfigureAwait(false);
                            return;
                        }
                        // Code-pairing is a bounded window the user opens in the desktop window.
                        if (!usingToken && !_pairingCode.AcceptingCodes)
                        {
                            // Only v1 code pairing reaches this point, because v2 with a closed
                            // window returned above. v1 gets both a failed AUTH_RESULT and an
                            // auth_failed error.
                            _log.Warn("pairing", ConnectionId + " code pairing refused: FoldDeck window not open");
                            Send(LinkJson.ToFrame(new AuthResult(false, null, PairingClosedMessage, null),
                                MessageType.AuthResult));
                            await SendErrorAsync("auth_failed", PairingClosedMessage).ConfigureAwait(false);
                            await FlushAndCloseAsync().ConfigureAwait(false);
                            return;
                        }
                        // v1: AuthResponse{Proof}. v2 code pairing sends only the srp block, with the
                        // proof field absent.
                        var response = LinkJson.Decode<AuthResponse>(frame);
                        // v2: SRP_RESPONSE block is the only legitimate carrier for a v2 code pairing.
                        // Anything else is a downgrade attempt and gets terminated in the protocol catch.
                        if (_v2 && !usingToken && response.Proof is not null)
                            throw new ProtocolException("v2 code pairing: 'proof' field is not allowed (SRP only)");
                        // Both A and M1 must be present before VerifySrp runs.
                        if (_v2 && !usingToken && (response!.Srp?.A is null || response.Srp.M1 is null))
                            throw new ProtocolException("v2 code pairing: AUTH_RESPONSE needs srp:{A, M1} (case-sensitive)");
                        // v2 token reconnect: SRP block must be absent.
                        if (_v2 & usingToken && response!.Srp is not null)
                            throw new ProtocolException("v2 token reconnect: 'srp' field is not allowed");
                        // Looked up again because the store may have changed since HELLO.
                        var device = _devices.Find(DeviceId);
                        string? m2 = null;
                        bool ok;
                        if (_v2 && !usingToken)
                        {
                            ok = VerifySrp(response!.Srp, out m2);
                        }
                        else
                        {
                            // A token reconnect proves knowledge of the stored token. v1 code
                            // pairing proves knowledge of the current pairing code.
                            var secret = usingToken && device is not null ? device.Token : _pairingCode.Current;
                            var expected = ExpectedProof(secret!, clientNonce, serverNonce, DeviceId);
                            // Constant-time comparison. A missing proof field is compared as an
                            // empty string.
                            ok = expected is not null && PairingCrypto.ConstantTimeEquals(response!.Proof ?? "", expected);
                        }
                        if (ok)
                        {
                            // Success resets the failure counter only for the key of this auth
                            // mode.
                            _throttle.ReportSuccess(LimiterKey(_throttleKey, usingToken));
                            string? newToken = null;
                            // Code pairing mints a fresh token, persists it, and returns it once
                            // in AUTH_RESULT. A token reconnect only refreshes the device's
                            // last-seen record.
                            if (!usingToken)
                            {
                                newToken = PairingCrypto.NewToken();
                                _devices.Save(DeviceId, DeviceName, newToken);
                                _pairingCode.ReportAttempt(success: true);
                                _log.Info("pairing", $"{DeviceName} paired with a new token");
                            }
                            else _devices.TouchLastSeen(DeviceId, DeviceName);
                            // In each check-only outcome the phone first receives a successful
                            // AUTH_RESULT. A freshly paired device therefore keeps its new token
                            // even when the check itself is turned away.
                            if (_checkOnlyRequested)
                            {
                                if (IsStreamingElsewhere?.Invoke() == true)
                                {
                                    Send(LinkJson.ToFrame(new AuthResult(true, newToken, null, m2), MessageType.AuthResult));
                                    await SendErrorAsync("busy",
                                        "FoldDeck is already streaming to a phone. Try the check after that session ends.").ConfigureAwait(false);
                                    RaiseCheck(false, "busy");
                                    await FlushAndCloseAsync().ConfigureAwait(false);
                                    return;
                                }
                                // Limited per device id. The returned wait is rounded up to whole
                                // seconds for the message.
                                if (!_checkLimiter.TryAcquire(DeviceId, out var wait))
                                {
                                    var waitSec = (int)Math.Ceiling(wait.TotalSeconds);
                                    Send(LinkJson.ToFrame(new AuthResult(true, newToken, null, m2), MessageType.AuthResult));
                                    Send(LinkJson.ToFrame(new ErrorMessage("rate_limited",
                                        $"Try the check again in {waitSec} seconds.", waitSec), MessageType.Error));
                                    RaiseCheck(false, "rate_limited");
                                    await FlushAndCloseAsync().ConfigureAwait(false);
                                    return;
                                }
                                // The phase changes before AUTH_RESULT is queued, so
                                // streaming-only frames that follow are rejected as check-only.
                                // The check runs in the background while this loop keeps answering
                                // pings.
                                Phase = SessionPhase.CheckOnly;
                                Send(LinkJson.ToFrame(new AuthResult(true, newToken, null, m2), MessageType.AuthResult));
                                Changed?.Invoke(this);
                                _checkTask = RunCheckOnlyAsync();
                            }
                            else
                            {
                                // The Streaming phase unlocks topology, quality, control and touch
                                // handling and starts the watchdog's pings.
                                Phase = SessionPhase.Streaming;
                                Send(LinkJson.ToFrame(new AuthResult(true, newToken, null, m2), MessageType.AuthResult));
                                Changed?.Invoke(this);
                            }
                        }
                        else
                        {
                            // Each failure counts against the mode's throttle key. Code failures
                            // are also reported to the pairing code provider.
                            _throttle.ReportFailure(LimiterKey(_throttleKey, usingToken), codePairing: !usingToken);
                            if (!usingToken)
                            {
                                _pairingCode.ReportAttempt(success: false);
                                _log.Warn("pairing", $"{DeviceName} entered a wrong pairing code");
                                if (_v2)
                                {
                                    await SendErrorAsync("auth_failed",
                                        "Wrong pairing code. Check the six digits shown on your computer.").ConfigureAwait(false);
                                }
                                else
                                {
                                    Send(LinkJson.ToFrame(new AuthResult(false, null,
                                        "Wrong pairing code. Check the six digits shown on your computer.", null),
                                        MessageType.AuthResult));
                                }
                            }
                            else
                            {
                                _log.Warn("pairing", $"{DeviceName} presented an invalid token from {RemoteAddress}; rejected");
                                if (_v2)
                                {
                                    await SendErrorAsync("auth_failed",
                                        "This phone is no longer trusted. Enter the pairing code shown on your computer.").ConfigureAwait(false);
                                }
                                else
                                {
                                    Send(LinkJson.ToFrame(new AuthResult(false, null,
                                        "This phone is no longer trusted. Enter the pairing code shown on your computer.", null),
                                        MessageType.AuthResult));
                                }
                            }
                            // Every failed auth ends the session once the failure message has had
                            // up to 2 s to go out.
                            await FlushAndCloseAsync().ConfigureAwait(false);
                            return;
                        }
                        break;
                    }
                    case MessageType.Ping:
                        // Echoes the payload unchanged, so the phone can compute its own RTT from
                        // its timestamp.
                        Send(new LinkFrame(MessageType.Pong, 0, frame.Payload));
                        break;
                    case MessageType.Pong:
                        // RTT = receipt time minus the echoed send timestamp (both host originated).
                        var sentAt = PingPacket.Parse(frame.Payload.Span);
                        // If the host sent its ping at 1 000 000 µs and the PONG arrives at 1 045
                        // 000 µs, the RTT is 45 ms. Negative differences are clamped to 0.
                        _rttMs = (int)Math.Max(0, (NowMicros() - sentAt) / 1000);
                        break;
                    case MessageType.Topology:
                        // Topology and quality use RequireStreaming, which throws without touching
                        // the drop counters. Control and input go through RejectUnlessStreaming,
                        // which counts and logs.
                        RequireStreaming(frame.Type);
                        EnqueueTopology(LinkJson.Decode<TopologyMessage>(frame));
                        break;
                    case MessageType.Quality:
                        RequireStreaming(frame.Type);
                        OnQuality(LinkJson.Decode<QualityReport>(frame));
                        break;
                    case MessageType.Control:
                        RejectUnlessStreaming(frame.Type);
                        await OnControlAsync(LinkJson.Decode<ControlMessage>(frame)).ConfigureAwait(false);
                        break;
                    case MessageType.Input:
                        RejectUnlessStreaming(frame.Type);
                        OnTouch(TouchPacket.Parse(frame.Payload.Span));
                        break;
                    case MessageType.Error:
                        // Phone errors are only logged. They never end the session by themselves.
                        var err = LinkJson.Decode<ErrorMessage>(frame);
                        _log.Warn("link", $"{ConnectionId} phone error {err.Code}: {err.Message}");
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Count control or input frames rejected in the check-only phase, and those rejected before
    /// authentication, per session.
    /// </summary>
    private int _droppedCheckOnly;
    private int _droppedUnauthenticated;
    public int DroppedUnauthenticated => _droppedUnauthenticated;
    public int DroppedCheckOnly => _droppedCheckOnly;
    /// <summary>
    /// Process-wide total across all sessions, updated with Interlocked and read atomically.
    /// </summary>
    private static long s_totalDroppedUnauthenticated;
    public static long TotalDroppedUnauthenticated => Interlocked.Read(ref s_totalDroppedUnauthenticated);
    /// <summary>
    /// Passes in Streaming. In CheckOnly it counts and throws. In any other phase it bumps the
    /// session and process-wide counters, logs, and throws, and the read loop's protocol catch then
    /// closes the session.
    /// </summary>
    private void RejectUnlessStreaming(MessageType type)
    {
        if (Phase == SessionPhase.Streaming) return;
        if (Phase == SessionPhase.CheckOnly) { Interlocked.Increment(ref _droppedCheckOnly); throw new ProtocolException($"{type} not allowed in a check-only session"); }
        Interlocked.Increment(ref _droppedUnauthenticated);
        Interlocked.Increment(ref s_totalDroppedUnauthenticated);
        _log.Warn("guard", $"{ConnectionId} {RemoteAddress} rejected unauthenticated {type}; closing");
        throw new ProtocolException($"{type} before authentication");
    }
    /// <summary>
    /// The same phase rules as RejectUnlessStreaming, but with no counters and no log line.
    /// </summary>
    private void RequireStreaming(MessageType type)
    {
        if (Phase == SessionPhase.CheckOnly) throw new ProtocolException($"{type} not allowed in a check-only session");
        if (Phase != SessionPhase.Streaming) throw new ProtocolException($"{type} before authentication");
    }

    public const int TopologyDebounceMs = 60; // plug transient refires can be <50 ms apart

    /// <summary>
    /// Single slot holding only the newest unapplied TOPOLOGY. Older pending messages are
    /// overwritten.
    /// </summary>
    private TopologyMessage? _pendingTopology;
    /// <summary>
    /// 1 while a worker task owns the slot, 0 otherwise. It is claimed by compare-and-swap so that
    /// at most one worker runs.
    /// </summary>
    private int _topologyWorker;
    private int _topologiesApplied;
    private int _droppedForRemoved;
    public int ActiveStreams { get { lock (_streamsGate) return _streams.Count; } }
    public int TopologiesApplied => _topologiesApplied;

    /// <summary>
    /// Rejects duplicate ids on the read thread, so the protocol error closes the session through
    /// the read loop. It then parks the message and starts a worker if none is running.
    /// </summary>
    private void EnqueueTopology(TopologyMessage topology)
    {
        if (topology.Monitors.Select(m => m.Id).Distinct().Count() != topology.Monitors.Count)
            throw new ProtocolException("duplicate monitor id in TOPOLOGY");
        Volatile.Write(ref _pendingTopology, topology); // latest wins (delta replaces full; the phone sends the complete desired set)
        if (Interlocked.CompareExchange(ref _topologyWorker, 1, 0) == 0)
            _ = Task.Run(TopologyWorkerAsync);
    }

    /// <summary>
    /// Each pass waits 60 ms, then takes whatever message is pending. Three TOPOLOGY frames
    /// arriving within 60 ms therefore produce one apply with the last of them. A pass that finds
    /// nothing releases the worker flag and exits.
    /// </summary>
    private async Task TopologyWorkerAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(TopologyDebounceMs, _cts.Token).ConfigureAwait(false);
                var topology = Interlocked.Exchange(ref _pendingTopology, null);
                if (topology is not null)
                    await ApplyTopologyAsync(topology).ConfigureAwait(false);
                else
                {
                    // close the idle window; if a newer message slipped in just now, take one more pass
                    Volatile.Write(ref _topologyWorker, 0);
                    // After clearing the flag it looks once more. If a message arrived in that gap
                    // and this worker wins the flag back, it keeps looping. Otherwise the
                    // message's own enqueue has started or will start a new worker.
                    if (Volatile.Read(ref _pendingTopology) is null
                        || Interlocked.CompareExchange(ref _topologyWorker, 1, 0) != 0)
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the flag is released so no message is left waiting on an ownerless
            // worker.
            Volatile.Write(ref _topologyWorker, 0);
        }
        catch (Exception e)
        {
            // Any apply failure ends the whole session after queuing a protocol error.
            Volatile.Write(ref _topologyWorker, 0);
            _log.Warn("link", ConnectionId + " topology apply failed: " + e.Message + "; closing");
            try { await SendErrorAsync("protocol", "topology apply failed").ConfigureAwait(false); }
            catch { }
            Close();
        }
    }

    /// <summary>
    /// Works under the topology gate. It first removes stale streams, then returns for an empty
    /// list or a missing codec, then adds the monitors not yet streaming. Changed fires once per
    /// successful message.
    /// </summary>
    private async Task ApplyTopologyAsync(TopologyMessage topology)
    {
        Interlocked.Increment(ref _topologiesApplied);
        await _topologyGate.WaitAsync(_cts.Token).ConfigureAwait(false);
        try
        {
            // Stored before validation so the mirror/extend control actions can re-apply the last
            // requested layout.
            _lastTopology = topology;
            _mirror = topology.Mirror;
            // Checked again here because the control path calls this method directly, without
            // EnqueueTopology's check.
            if (topology.Monitors.Select(m => m.Id).Distinct().Count() != topology.Monitors.Count)
                throw new ProtocolException("duplicate monitor id in TOPOLOGY");
            var wanted = topology.Monitors.ToDictionary(m => m.Id);

            // Drop streams that are gone, resized, or whose mirror flag changed.
            List<StreamEntry> stale;
            // A mirror flag change marks every entry stale, so toggling mirror restarts all
            // streams. A stream stays only when its id is still wanted with the same geometry.
            lock (_streamsGate)
                stale = _streams.Values.Where(e => !wanted.TryGetValue(e.Spec.Id, out var m)
                    || !SameGeometry(m, e.Spec) || e.Settings.Mirror != topology.Mirror).ToList();
            foreach (var entry in stale) await RemoveStreamAsync(entry, notifyPhone: true).ConfigureAwait(false);

            // An empty monitor list removes all streams but keeps the session authenticated and
            // open.
            if (topology.Monitors.Count == 0)
            {
                _log.Info("link", ConnectionId + " empty TOPOLOGY (fold): all streams removed, session kept");
                Changed?.Invoke(this);   // EXACTLY ONCE per TOPOLOGY message
                return;
            }

            // Picked after the stale removals. On failure the phone gets a codec error, and
            // streams that survived the removal keep running.
            var codec = ChooseCodec(topology.Codecs);
            if (codec is null)
            {
                await SendErrorAsync("codec",
                    $"No common video codec. Phone offers [{string.Join(", ", topology.Codecs)}], this computer encodes [{string.Join(", ", _factory.SupportedCodecs)}].").ConfigureAwait(false);
                return;
            }

            // Only ids without an entry are added. Unchanged monitors keep their running encoder
            // and stream id.
            foreach (var spec in topology.Monitors)
            {
                bool exists;
                lock (_streamsGate) exists = _streams.ContainsKey(spec.Id);
                if (!exists) await AddStreamAsync(spec, topology, codec).ConfigureAwait(false);
            }
            Changed?.Invoke(this);   // EXACTLY ONCE per TOPOLOGY message
        }
        finally { _topologyGate.Release(); }
    }

    /// <summary>
    /// Compares width, height, refresh rate and role. Any other spec field can change without a
    /// restart.
    /// </summary>
    private static bool SameGeometry(MonitorSpec a, MonitorSpec b) =>
        a.WidthPx == b.WidthPx && a.HeightPx == b.HeightPx && a.RefreshHz == b.RefreshHz && a.Role == b.Role;

    /// <summary>
    /// The order matters. The entry is marked removed and its id recorded before any await, then
    /// the entry leaves the dictionary, then the encoder is disposed. Frames emitted during
    /// disposal are discarded by IsLive or by the writer's id filter.
    /// </summary>
    private async Task RemoveStreamAsync(StreamEntry entry, bool notifyPhone)
    {
        entry.Removed = true; // close the race window before any await (OnEncodedFrame polls this first thing)
        // The writer drops already-queued frames with this id, and AllocateStreamId avoids handing
        // it out again while it has a choice.
        _removedStreamIds[entry.StreamId] = 0;
        lock (_streamsGate) _streams.Remove(entry.Spec.Id);
        if (entry.Stream is not null)
        {
            try { await entry.Stream.DisposeAsync().ConfigureAwait(false); }
            catch (Exception e) { _log.Warn("video", "error stopping " + entry.Spec.Id + ": " + e.Message); }
        }
        // Tell the phone so it can shut down its decoder for this stream.
        if (notifyPhone)
            Send(LinkJson.ToFrame(new MonitorRemovedMessage(entry.Spec.Id, entry.StreamId), MessageType.MonitorRemoved));
        _log.Info("video", $"stopped {entry.Spec.Id} (stream {entry.StreamId})");
    }

    /// <summary>
    /// Clears every entry under the lock, then disposes the encoders outside it, ignoring errors.
    /// The phone is not notified and no removed ids are recorded.
    /// </summary>
    private async Task TeardownStreamsAsync()
    {
        List<StreamEntry> all;
        lock (_streamsGate) { all = _streams.Values.ToList(); _streams.Clear(); }
        foreach (var e in all)
            if (e.Stream is not null)
            {
                try { await e.Stream.DisposeAsync().ConfigureAwait(false); }
                catch { }
            }
    }

    /// <summary>
    /// Wire stream ids must fit in one byte, so they range over 1..255. The cursor runs round-robin
    /// and skips ids held by live entries or marked removed. With the cursor at 255, the candidate
    /// is 255 and the cursor wraps to 1.
    /// </summary>
    private int AllocateStreamId()
    {
        lock (_streamsGate)
        {
            for (var attempt = 0; attempt < 255; attempt++)
            {
                var candidate = _nextStreamId;
                _nextStreamId = _nextStreamId >= 255 ? 1 : _nextStreamId + 1;
                if (!_streams.Values.Any(e => e.StreamId == candidate) && !_removedStreamIds.ContainsKey(candidate)) return candidate;
            }
            // When every id is live or marked removed, it takes the lowest id not held by a live
            // entry and clears its removed mark, so frames carrying it reach the wire again.
            for (var i = 1; i <= 255; i++)
                if (!_streams.Values.Any(e => e.StreamId == i))
                { _removedStreamIds.TryRemove(i, out _); return i; } // reuse a recycled id cheaply
            // All 255 ids belong to live streams.
            throw new InvalidOperationException("no free stream ids");
        }
    }

    /// <summary>
    /// Finds the entry by wire stream id and ignores reports for unknown, unstarted or removed
    /// streams. Only when the controller reports a change does it retune the encoder, send
    /// BITRATE_SET to the phone and raise Changed.
    /// </summary>
    private void OnQuality(QualityReport report)
    {
        StreamEntry? entry;
        lock (_streamsGate) entry = _streams.Values.FirstOrDefault(e => e.StreamId == report.StreamId);
        if (entry?.Stream is null || !IsLive(entry)) return;
        if (entry.Bitrate.OnReport(report))
        {
            entry.Stream.SetBitrate(entry.Bitrate.CurrentKbps, entry.Bitrate.CurrentFps);
            Send(LinkJson.ToFrame(new BitrateSetMessage(report.StreamId, entry.Bitrate.CurrentKbps,
                entry.Bitrate.CurrentFps), MessageType.BitrateSet));
            Changed?.Invoke(this);
        }
    }

    private async Task OnControlAsync(ControlMessage control)
    {
        switch (control.Action)
        {
            case "pause":
            case "resume":
                // Pause state is session-wide and applied to every started stream.
                _paused = control.Action == "pause";
                ForEachStream(s => s.SetPaused(_paused));
                Changed?.Invoke(this);
                break;
            case "mirror":
            case "extend":
                // Acts only when a topology is already known and the requested mode differs. It
                // applies directly under the gate, bypassing the 60 ms debounce.
                if (_lastTopology is not null && _lastTopology.Mirror != (control.Action == "mirror"))
                    await ApplyTopologyAsync(_lastTopology with { Mirror = control.Action == "mirror" }).ConfigureAwait(false);
                break;
            case "keyframe":
                List<StreamEntry> targets;
                lock (_streamsGate)
                    targets = int.TryParse(control.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                        ? _streams.Values.Where(e => e.StreamId == id).ToList() : _streams.Values.ToList();
                targets.ForEach(RequestResync);
                break;
            // Accepted without any effect.
            case "brightness":
                break;
            default:
                _log.Warn("link", "unknown control action " + control.Action); break;
        }
    }

    private void OnTouch(TouchPacket touch)
    {
        // With touch input disabled in the options, touches are dropped silently and the session
        // stays open.
        if (!_options.AllowTouchInput) return;
        FindStream(touch.StreamId)?.InjectTouch(touch);
    }

    /// <summary>
    /// Returns null for an unknown id or for an entry whose encoder has not started.
    /// </summary>
    private IMonitorStream? FindStream(int streamId)
    {
        lock (_streamsGate) return _streams.Values.FirstOrDefault(e => e.StreamId == streamId)?.Stream;
    }

    /// <summary>
    /// Copies the started streams under the lock and runs the action outside it, so stream calls
    /// never hold _streamsGate.
    /// </summary>
    private void ForEachStream(Action<IMonitorStream> action)
    {
        List<IMonitorStream> snapshot;
        lock (_streamsGate) snapshot = _streams.Values.Select(e => e.Stream).OfType<IMonitorStream>().ToList();
        snapshot.ForEach(action);
    }

    // --- video path (copy-safe: the bytes are owned + encoded before they are buffered) ---

    private void OnEncodedFrame(StreamEntry entry, EncodedFrame frame)
    {
        // Early-return on the removal shutdown race (OnFrame fires on the physical thread); IsLive is the real filter.
        if (_cts.IsCancellationRequested || !IsLive(entry))
        {
            // Frames dropped here, whether because of cancellation or removal, are counted in
            // DroppedForRemovedStreams.
            Interlocked.Increment(ref _droppedForRemoved);
            return;
        }
        // The buffer holds an 8-byte frame header followed by a 12-byte video header, then the
        // payload. A 1000-byte frame therefore takes 1020 bytes.
        var frameData = new byte[FrameCodec.HeaderSize + VideoPacket.HeaderSize + frame.Data.Length];
        // The frame-header length field counts the video header plus payload and excludes the
        // 8-byte frame header. For 1000 bytes of data it is 1012.
        FrameCodec.WriteHeader(frameData, MessageType.Video, 0, VideoPacket.HeaderSize + frame.Data.Length);
        // The video header holds the wire stream id in its first byte, followed by the keyframe
        // and config flags and the timestamp. ForRemovedStream reads that first byte.
        VideoPacket.WriteHeader(frameData.AsSpan(FrameCodec.HeaderSize), entry.StreamId, frame.Keyframe, frame.Config, frame.PtsMicros);
        // The payload is copied into a fresh array, so the queued frame does not depend on the
        // encoder's buffer after this call.
        frame.Data.Span.CopyTo(frameData.AsSpan(FrameCodec.HeaderSize + VideoPacket.HeaderSize));

        if (frame.Config)
        {
            lock (entry)
            {
                // Each new config replaces the previous one, so a resync always resends the
                // newest.
                entry.LastConfig = frameData;
                // The config is stored whether or not the stream has been announced. Before
                // MONITOR_READY it is not sent; the next resync resends it together with a
                // keyframe.
                if (!entry.Announced) return;   // MONITOR_READY still in flight; the stored config is resent with a later keyframe
            }
            // Configs use the control channel, which is unbounded and drained before video.
            EnqueueControl(frameData);                  // configs are never dropped and never preempted
            return;
        }

        if (!entry.Announced) return;           // don't leave an orphaned decoder waiting for a config that's already gone

        if (frame.Keyframe)
        {
            // The last config is re-sent only when a resync asked for it.
            byte[]? config = null;
            lock (entry)
            {
                if (entry.ResendConfigWithNextKeyframe && entry.LastConfig is not null)
                    config = entry.LastConfig;
                // The flag is cleared even when no config has been stored yet, so one request
                // triggers at most one resend.
                entry.ResendConfigWithNextKeyframe = false;
            }
            if (config is not null)
                EnqueueControl(config);                 // resend the stream's last config before the keyframe
            // Keyframes bypass the six-frame video bound on the control channel.
            EnqueueControl(frameData);                  // control channel: a keyframe is never dropped
            // The keyframe ends drop mode, so the P-frames that follow go to the video queue
            // again.
            entry.NeedsKeyframe = false;
            return;
        }

        // Once a frame is dropped, all later P-frames are dropped too until a keyframe arrives.
        // Decoding a P-frame after a gap would corrupt the picture. In the channel's Wait mode
        // TryWrite returns false when the queue is full (DropWrite would return true).
        if (entry.NeedsKeyframe || !_videoOut.Writer.TryWrite(frameData))
        {
            // Only the first dropped frame logs and requests a keyframe. Later P-frames are
            // dropped quietly until the keyframe clears the flag.
            if (!entry.NeedsKeyframe)
            {
                entry.NeedsKeyframe = true;             // drop P-frames until a keyframe resyncs
                RequestResync(entry);
                _log.Warn("video", $"stream {entry.StreamId}: send queue full, requesting keyframe");
            }
        }
    }

    /// <summary>
    /// Ignored for removed or replaced entries. It marks the config for resend under the entry lock
    /// before asking the encoder, so the resulting keyframe carries the config with it.
    /// </summary>
    private void RequestResync(StreamEntry entry)
    {
        if (!IsLive(entry))
            return;
        lock (entry) entry.ResendConfigWithNextKeyframe = true;
        entry.Stream?.RequestKeyframe();
    }

    /// <summary>Queues an encoded frame on the control channel and counts it as pending until the writer has taken it.</summary>
    private void EnqueueControl(byte[] payload)
    {
        // Incremented before the write, so FlushAsync never sees zero while the frame sits in the
        // queue. The increment is undone if the channel refuses the frame.
        Interlocked.Increment(ref _pendingControlFrames);
        if (!_controlOut.Writer.TryWrite(payload))
            Interlocked.Decrement(ref _pendingControlFrames);
    }

    /// <summary>
    /// Counts the frame by type, encodes it, and queues it on the control channel with the same
    /// pending-count bookkeeping as EnqueueControl.
    /// </summary>
    private void Send(LinkFrame frame)
    {
        lock (_sentGate) _sent[frame.Type] = _sent.GetValueOrDefault(frame.Type) + 1;
        Interlocked.Increment(ref _pendingControlFrames);
        if (!_controlOut.Writer.TryWrite(FrameCodec.Encode(frame)))
            Interlocked.Decrement(ref _pendingControlFrames);
    }

    /// <summary>
    /// Only queues the error frame. The returned task is already complete, and delivery depends on
    /// a later flush or on the writer.
    /// </summary>
    private Task SendErrorAsync(string code, string message)
    {
        Send(LinkJson.ToFrame(new ErrorMessage(code, message, null), MessageType.Error));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Polls every 5 ms until the writer has taken every counted control frame, the deadline
    /// passes, or the session is cancelled. Reaching zero means the writer took the frames, not
    /// that the phone received them.
    /// </summary>
    private async Task FlushAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Volatile.Read(ref _pendingControlFrames) > 0 && DateTime.UtcNow < deadline && !_cts.IsCancellationRequested)
            await Task.Delay(5).ConfigureAwait(false);
    }

    /// <summary>
    /// Splits the hard cap into a production budget and a display period. With a 10 000 ms cap and
    /// a 6 000 ms duration, the pattern must be sent within 4 000 ms. The pattern then stays up for
    /// 6 000 ms or until the cap timer fires, whichever comes first.
    /// </summary>
    private async Task RunCheckOnlyAsync()
    {
        var token = _cts.Token;
        var produceBudget = Math.Max(0, _options.CheckOnlyHardCapMs - _options.CheckOnlyDurationMs);
        // Started before any work and not tied to the session token, so it measures the whole run
        // from its start.
        var hardCap = Task.Delay(_options.CheckOnlyHardCapMs, CancellationToken.None);
        string? error = null;
        var patternSent = false;
        // 0 means undecided, 1 means the work claimed the right to send, 2 means the budget timer
        // gave up first. The compare-and-swap calls ensure only one side wins.
        var abandon = 0;
        try
        {
            var work = Task.Run(async () =>
            {
                if (_checkDisplay is null)
                {
                    // Without a display, the run reports driver_missing and never shows a pattern.
                    error = "driver_missing";
                    await SendErrorAsync("driver_missing",
                        "The display driver is not available on this PC.").ConfigureAwait(false);
                    return;
                }
                var display = await _checkDisplay.CreateAsync(HintMode, token).ConfigureAwait(false);
                // Set as soon as the display exists, so RunAsync removes it even if a later step
                // fails.
                _checkDisplayCreated = true;
                var spec = new FoldDeck.Core.Check.TestPatternSpec(display.Label, display.WidthPx, display.HeightPx,
                    display.RefreshHz, _identity.HostName);
                var png = await _checkDisplay.ShowPatternAsync(spec, token).ConfigureAwait(false);
                // A pattern over the size limit fails the run before anything is sent.
                if (png.Length > HostStreamingOptions.MaxTestPatternBytes)
                    throw new InvalidOperationException($"test pattern is {png.Length} B (> 1 MiB)");
                // If the budget side already claimed 2, the finished pattern is discarded.
                if (Interlocked.CompareExchange(ref abandon, 1, 0) != 0) return; // watchdog won
                Send(LinkJson.ToFrame(new TestPatternMessage(1, display.Label, display.WidthPx, display.HeightPx,
                    display.RefreshHz, _identity.HostName, _options.CheckOnlyDurationMs, "png", Convert.ToBase64String(png)), MessageType.TestPattern));
                patternSent = true;
                _log.Info("check", $"{ConnectionId} test pattern sent ({display.WidthPx}x{display.HeightPx}, {png.Length} B)");
            }, CancellationToken.None);
            // The error is reported only if the budget delay finishes first and the timeout wins
            // the claim. If the work had already claimed 1, control falls through and the code
            // awaits the work's own result.
            if (await Task.WhenAny(work, Task.Delay(produceBudget, CancellationToken.None)).ConfigureAwait(false) != work
                && Interlocked.CompareExchange(ref abandon, 2, 0) == 0)
            {
                // Production budget ran out first: abandon the work; if it finishes later it sends nothing.
                error = "display_failed";
                _log.Warn("check", $"{ConnectionId} test pattern not ready within {produceBudget} ms");
                await SendErrorAsync("display_failed", "The test display did not come up in time.").ConfigureAwait(false);
            }
            else
            {
                // Awaiting the work surfaces any exception from display creation or pattern
                // rendering as display_failed.
                try { await work.ConfigureAwait(false); }
                catch (Exception e)
                {
                    error = "display_failed";
                    _log.Warn("check", ConnectionId + " check failed: " + e.GetBaseException().Message);
                    await SendErrorAsync("display_failed", "Could not create the test display.").ConfigureAwait(false);
                }
            }
            if (patternSent && error is null)
            {
                var sustain = Task.Delay(_options.CheckOnlyDurationMs, token);
                // Holds the session open while the phone shows the pattern. Session cancellation
                // ends the sustain delay early.
                try { await Task.WhenAny(sustain, hardCap).ConfigureAwait(false); }
                catch (OperationCanceledException) { /* phone vanished: fall through to teardown */ }
            }
        }
        finally
        {
            // The outcome is derived once. An earlier error wins. A missing pattern becomes
            // display_failed, and a cancelled session otherwise becomes "disconnected". Success
            // needs a sent pattern and no error.
            var disconnected = token.IsCancellationRequested;
            if (error is null && !patternSent) error = "display_failed";
            if (error is null && disconnected) error = "disconnected";
            RaiseCheck(error is null && patternSent, error);
            _log.Info("check", $"{ConnectionId} check-only session closed ({error ?? "ok"})");
            // Every check-only run ends the session, successful or not.
            await FlushAndCloseAsync().ConfigureAwait(false);
        }
    }

    private async Task FlushAndCloseAsync()
    {
        await FlushAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        _cts.Cancel();
    }

    /// <summary>
    /// Single writer, so frames never interleave on the stream. Every iteration tries the control
    /// channel first, and video goes out only when no control frame is waiting.
    /// </summary>
    private async Task WriterLoopAsync()
    {
        var token = _cts.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (_controlOut.Reader.TryRead(out var control))
                {
                    try
                    {
                        // Frames of removed streams are skipped. The finally block lowers the
                        // pending count whether the frame was written, skipped or failed.
                        if (ForRemovedStream(control)) { Interlocked.Increment(ref _droppedForRemoved); continue; } // frame of a removed stream
                        await _stream.WriteAsync(control, token).ConfigureAwait(false);
                    }
                    finally { Interlocked.Decrement(ref _pendingControlFrames); }
                    continue;
                }
                // Video reaches the wire only when the control channel was empty on this pass.
                if (_videoOut.Reader.TryRead(out var media))
                {
                    if (ForRemovedStream(media)) Interlocked.Increment(ref _droppedForRemoved); // wrapper for a removed stream (removal race): never on the phone's wire
                    else await _stream.WriteAsync(media, token).ConfigureAwait(false);
                    continue;
                }
                // With both queues empty, the loop waits until either has data or the session is
                // cancelled, then loops back to re-check control first.
                var controlReady = _controlOut.Reader.WaitToReadAsync(token).AsTask();
                var mediaReady = _videoOut.Reader.WaitToReadAsync(token).AsTask();
                await Task.WhenAny(controlReady, mediaReady).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException e) { _log.Warn("link", ConnectionId + " write failed: " + e.GetBaseException().Message); _cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// While streaming, it sends a timestamped PING once per second and closes the session when no
    /// inbound bytes have arrived for more than 12 000 ms.
    /// </summary>
    private async Task WatchdogLoopAsync()
    {
        var token = _cts.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(1000, token).ConfigureAwait(false);
                // No pings or idle checks run during the handshake or a check-only run. Those
                // phases rely on the read timeouts instead.
                if (Phase != SessionPhase.Streaming) continue;
                Send(new LinkFrame(MessageType.Ping, 0, PingPacket.Encode(NowMicros())));
                var idle = Environment.TickCount64 - Interlocked.Read(ref _lastInboundTicks);
                if (idle > IdleTimeoutSeconds * 1000L)
                {
                    _log.Warn("link", $"{ConnectionId} no traffic for {idle} ms; closing");
                    _cts.Cancel();
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// DateTime ticks are 100 ns, so dividing by 10 gives microseconds, the unit PING payloads and
    /// the RTT calculation use.
    /// </summary>
    private static long NowMicros() => DateTime.UtcNow.Ticks / 10;

    /// <summary>
    /// Live means not marked removed and still the exact instance stored under its monitor id. An
    /// entry replaced by a newer one with the same id is not live.
    /// </summary>
    private bool IsLive(StreamEntry entry)
    {
        if (entry.Removed) return false;
        lock (_streamsGate) return _streams.TryGetValue(entry.Spec.Id, out var e) && ReferenceEquals(e, entry);
    }

    /// <summary>
    /// The third byte of the frame header holds the message type, and the first byte after the
    /// 8-byte header holds the video stream id. Only video frames are checked, including configs
    /// and keyframes sent on the control channel.
    /// </summary>
    private bool ForRemovedStream(byte[] encoded) => encoded.Length > FrameCodec.HeaderSize && encoded[2] == (byte)MessageType.Video
        && !_removedStreamIds.IsEmpty && _removedStreamIds.ContainsKey(encoded[FrameCodec.HeaderSize]);

    /// <summary>Buffered frames dropped because their stream was removed (removal race, observability tally).</summary>
    public int DroppedForRemovedStreams => _droppedForRemoved;
}
