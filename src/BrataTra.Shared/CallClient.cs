/*
 * Keeps one client's connection to a call server: a TCP control link opened with a Hello/Welcome
 * exchange, a UDP socket for low-latency audio, pings and keepalives, and, at the double-transport
 * protocol level, a second TCP link used only for audio. TryConnectAsync tries endpoints in order.
 * On the first Welcome it accepts, it builds the client, hands it to the callback, starts the
 * background loops and replays the welcome's peer list as PeerJoined events. Outgoing audio passes
 * from SendAudio into a bounded ingress that a dedicated thread drains; that thread picks UDP, the
 * audio link or the control outbox from the protocol level and the current route. Video, sharing,
 * annotations and reports go through the control outbox, and incoming frames and datagrams are
 * parsed into events. OnDead and DisposeAsync share the _disposed flag, so teardown runs once, and
 * only OnDead raises Disconnected.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;

namespace BrataTra.Shared;

public sealed class CallClient : IAsyncDisposable
{
    /// <summary>
    /// Timing for the route logic at the double-transport level. A ping goes out every 750 ms. UDP
    /// counts as stale once the last pong is older than 3000 ms. Three consecutive fresh pongs are
    /// needed to move back to UDP. TCP is kept at least 750 ms after a route change. An unconfirmed
    /// route request is resent every 600 ms.
    /// </summary>
    private const int V3UdpProbeIntervalMs = 750;
    private const int V3UdpStaleAfterMs = 3000;
    private const int V3UdpRecoveryPongs = 3;
    private const int V3TcpMinimumDwellMs = 750;
    private const int V3RouteRetryMs = 600;

    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly UdpClient _udp;
    private readonly IPEndPoint _udpTarget;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Control-link outbox holding up to 64 frames; when full, the oldest frame is discarded
    /// instead of blocking the caller. WriterLoopAsync is its single reader.
    /// </summary>
    private readonly Channel<byte[]> _outbox;
    /// <summary>
    /// Frames for the dedicated audio link (audio and route requests), capacity 12 with
    /// drop-oldest. AudioWriterLoopAsync drains it, and it is emptied each time a link ends, so
    /// frames queued for a dead link are not sent on the next one.
    /// </summary>
    private readonly Channel<byte[]> _audioOutbox;
    private readonly AudioSendIngress _audioSendIngress;
    /// <summary>
    /// Wakes the audio send thread. Each wakeup drains every queued packet, so several Set calls
    /// merging into one auto-reset release lose nothing.
    /// </summary>
    private readonly AutoResetEvent _audioSendSignal;
    private Task? _audioSendTask;
    /// <summary>
    /// Set to 1 by the first DisposeAudioSendSignal call, so the event is disposed once.
    /// </summary>
    private int _audioSendSignalDisposed;
    private readonly object _audioConnectionGate = new();
    /// <summary>
    /// The currently connected dedicated audio link, guarded by _audioConnectionGate. It is kept
    /// here so teardown and the forced-reconnect test hook can close it from other threads.
    /// </summary>
    private TcpClient? _audioTcp;
    /// <summary>
    /// Incremented once per successfully connected audio link, so every link's hello carries a new,
    /// larger number than any earlier link.
    /// </summary>
    private long _nextAudioChannelGeneration;
    /// <summary>
    /// Generation of the link the server last confirmed with a matching AudioRouteState; used to
    /// ignore "not ready" reports from older links.
    /// </summary>
    private long _confirmedAudioChannelGeneration;
    private int _audioChannelReady;
    private readonly string _token;
    private readonly int _protocolVersion;
    private readonly string? _sessionId;
    private readonly string? _bindToken;
    /// <summary>
    /// Sent in UDP hellos at the double-transport level; empty when the Welcome had no bind token.
    /// </summary>
    private readonly byte[] _udpSessionProof;
    private readonly object _routeGate = new();
    /// <summary>
    /// Starts as TCP and changes only when the server confirms a route. Together with the pending
    /// route and the generation it is read and written under _routeGate.
    /// </summary>
    private AudioRoute _currentAudioRoute = AudioRoute.Tcp;
    /// <summary>
    /// A route this client has requested but the server has not yet confirmed; null when nothing is
    /// outstanding.
    /// </summary>
    private AudioRoute? _pendingAudioRoute;
    private long _audioRouteGeneration;
    private long _lastRouteRequestAt;
    private long _routeChangedAt;
    /// <summary>
    /// Written by the UDP receive loop and read by EvaluateAudioRoute, hence the interlocked and
    /// volatile access.
    /// </summary>
    private long _lastPongAt;
    private int _consecutivePongs;
    /// <summary>
    /// Test switches, where 1 means enabled.
    /// </summary>
    private int _udpProbesEnabled = 1;
    private int _audioReconnectEnabled = 1;
    /// <summary>
    /// Both are advanced on the sending side: the sequence per sent packet on the send thread, the
    /// timestamp per SendAudio call.
    /// </summary>
    private uint _audioSeq;
    private uint _nextAudioTimestamp48k;
    private int _disposed;
    private long _lastUdpOkAt;  // Environment.TickCount64 of last UDP traffic

    /// <summary>
    /// Events are raised on the background loop threads (control read loop, UDP loop, audio link
    /// loop), so a slow handler delays that loop.
    /// </summary>
    public event Action<PeerInfo>? PeerJoined;
    public event Action<int>? PeerLeft;
    public event Action<AudioPacket>? AudioPacketReceived;
    public event Action<int, uint, byte[]>? AudioReceived;
    public event Action<VideoFrame>? VideoFrameReceived;
    public event Action? VideoKeyframeRequested;
    public event Action<ShareInfo>? ShareStarted;
    public event Action<int>? ShareStopped;
    public event Action<AnnotationMsg>? AnnotationReceived;
    public event Action<AudioReceiverReport>? AudioReceiverReportReceived;
    public event Action<AudioRouteState>? AudioRouteStateReceived;
    public event Action<bool>? AudioChannelReadyChanged;
    public event Action? Disconnected;

    public int UserId { get; }
    public IPEndPoint RemoteEndpoint { get; }
    public int ProtocolVersion => _protocolVersion;
    public bool AudioChannelReady => Volatile.Read(ref _audioChannelReady) != 0;
    public long AudioChannelGeneration => Interlocked.Read(ref _confirmedAudioChannelGeneration);
    public AudioRoute CurrentAudioRoute
    {
        get { lock (_routeGate) return _currentAudioRoute; }
    }
    public long AudioRouteGeneration
    {
        get { lock (_routeGate) return _audioRouteGeneration; }
    }
    private int _pingMs = -1;
    /// <summary>
    /// Null before the first pong and whenever UdpAlive is false.
    /// </summary>
    public int? PingMs => UdpAlive && _pingMs >= 0 ? _pingMs : null;
    /// <summary>
    /// True if UDP traffic arrived within the last 6000 ms. Because _lastUdpOkAt is set in the
    /// constructor, this reads true for the first 6 s even before any reply. Below the
    /// double-transport level it decides per packet whether audio goes over UDP.
    /// </summary>
    public bool UdpAlive => Environment.TickCount64 - Interlocked.Read(ref _lastUdpOkAt) < 6000;

    private CallClient(TcpClient tcp, UdpClient udp, IPEndPoint remote, int userId,
                       string token, int protocolVersion, string? sessionId, string? bindToken)
    {
        _tcp = tcp; _stream = tcp.GetStream(); _udp = udp;
        RemoteEndpoint = remote;
        // A separate endpoint is used to filter received datagrams by exact address and port and
        // as the send target.
        _udpTarget = new IPEndPoint(remote.Address, remote.Port);
        UserId = userId; _token = token;
        _protocolVersion = protocolVersion;
        _sessionId = sessionId;
        _bindToken = bindToken;
        _udpSessionProof = bindToken == null ? [] : UdpPackets.CreateSessionProof(bindToken);
        // The route-change timer starts now, so the TCP dwell rule also applies to the first
        // switch to UDP.
        _routeChangedAt = Environment.TickCount64;
        _lastUdpOkAt = Environment.TickCount64;
        _outbox = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(64)
        { SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });
        _audioOutbox = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(12)
        { SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });
        // Holds outgoing packets between the SendAudio callers and the send thread.
        _audioSendIngress = new AudioSendIngress(12);
        _audioSendSignal = new AutoResetEvent(false);
    }

    /// <summary>
    /// Offers the highest protocol version this client supports.
    /// </summary>
    public static Task<CallClient?> TryConnectAsync(
        IEnumerable<IPEndPoint> endpoints, string callId, string token, int userId, string name,
        TimeSpan perEndpointTimeout, Action<CallClient, WelcomeMsg> onConnected,
        CancellationToken ct = default) =>
        TryConnectAsync(endpoints, callId, token, userId, name, perEndpointTimeout, onConnected, ct,
            CallProtocolCapabilities.MaximumProtocolVersion);

    /// <summary>
    /// Each endpoint gets its own timeout, linked to ct, that covers connect, Hello and the Welcome
    /// read. Returns null if every endpoint fails or ct is cancelled before an attempt.
    /// </summary>
    public static async Task<CallClient?> TryConnectAsync(
        IEnumerable<IPEndPoint> endpoints, string callId, string token, int userId, string name,
        TimeSpan perEndpointTimeout, Action<CallClient, WelcomeMsg> onConnected,
        CancellationToken ct, int maximumProtocolVersion)
    {
        foreach (var ep in endpoints)
        {
            if (ct.IsCancellationRequested) return null;
            TcpClient? tcp = null;
            try
            {
                tcp = new TcpClient { NoDelay = true };
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(perEndpointTimeout);
                await tcp.ConnectAsync(ep.Address, ep.Port, cts.Token).ConfigureAwait(false);
                var stream = tcp.GetStream();
                // The requested maximum is clamped into the supported range before it is sent in
                // Hello.
                var negotiatedProtocolVersion = Math.Clamp(maximumProtocolVersion,
                    CallProtocolCapabilities.MinimumProtocolVersion, CallProtocolCapabilities.MaximumProtocolVersion);
                await stream.WriteAsync(TcpFraming.BuildJsonFrame(CallMsg.Hello,
                    new HelloMsg(callId, token, userId, name, negotiatedProtocolVersion)), cts.Token).ConfigureAwait(false);
                var frame = await TcpFraming.ReadFrameAsync(stream, cts.Token).ConfigureAwait(false);
                // Any reply other than Welcome, including a closed stream that yields no frame,
                // moves on to the next endpoint.
                if (frame is not { msg: CallMsg.Welcome } fr)
                {
                    tcp.Dispose();
                    continue;
                }
                var welcome = JsonSerializer.Deserialize<WelcomeMsg>(fr.payload, CallProtocol.Json);
                if (welcome == null)
                {
                    tcp.Dispose();
                    continue;
                }
                // Bound to any local address and an ephemeral port; the server learns the port
                // from the UDP hellos.
                var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                // Picks the highest level the client knows that the server's version reaches. A
                // server version above double-transport still yields double-transport; one between
                // low-latency and double-transport yields low-latency; anything lower yields base.
                var protocolVersion = welcome.ProtocolVersion >= CallProtocolCapabilities.ProtocolDoubleTransportAudio
                    ? CallProtocolCapabilities.ProtocolDoubleTransportAudio
                    : welcome.ProtocolVersion >= CallProtocolCapabilities.ProtocolLowLatencyAudio
                        ? CallProtocolCapabilities.ProtocolLowLatencyAudio
                        : CallProtocolCapabilities.ProtocolBase;
                // The double-transport level needs the session id and bind token for the audio
                // link hello and the UDP proof, so an endpoint that omits either is skipped.
                if (protocolVersion >= CallProtocolCapabilities.ProtocolDoubleTransportAudio &&
                    (string.IsNullOrWhiteSpace(welcome.SessionId) || string.IsNullOrWhiteSpace(welcome.BindToken)))
                {
                    tcp.Dispose();
                    udp.Dispose();
                    continue;
                }
                var client = new CallClient(tcp, udp, ep, userId, token,
                    protocolVersion, welcome.SessionId, welcome.BindToken);
                // The callback runs before the loops start, so handlers it subscribes also receive
                // the replayed initial peers.
                onConnected(client, welcome);
                client.StartLoops();
                foreach (var p in welcome.Peers) client.PeerJoined?.Invoke(p);
                return client;
            }
            catch
            {
                // Any failure, including the per-endpoint timeout, closes this TCP client and
                // moves on to the next endpoint.
                tcp?.Dispose();
                continue;
            }
        }
        return null;
    }

    private void StartLoops()
    {
        // Runs on a long-running thread because AudioSendLoop blocks in WaitOne. The continuation
        // disposes the signal only after that thread exits, so no WaitOne can hit a disposed
        // handle.
        _audioSendTask = Task.Factory.StartNew(() => AudioSendLoop(_cts.Token),
            CancellationToken.None, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
            TaskScheduler.Default);
        _ = _audioSendTask.ContinueWith(_ => DisposeAudioSendSignal(),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        _ = ReadLoopAsync(_cts.Token);
        _ = WriterLoopAsync(_cts.Token);
        _ = UdpLoopAsync(_cts.Token);
        _ = UdpKeepaliveAsync(_cts.Token);
        _ = PingLoopAsync(_cts.Token);
        // The dedicated audio link exists only at the double-transport level.
        if (_protocolVersion >= CallProtocolCapabilities.ProtocolDoubleTransportAudio)
            _ = AudioConnectionLoopAsync(_cts.Token);
    }

    // ── Аудио идёт по UDP или TCP в зависимости от текущего маршрута ──
    public bool SendAudio(ReadOnlySpan<byte> opus)
    {
        // Continues the timeline: if the previous call used timestamp T and duration D, this
        // packet is stamped T+D with the default frame duration.
        return SendAudio(opus, _nextAudioTimestamp48k, AudioPacket.DefaultOpusFrameSamples48k, AudioPacketFlags.None);
    }

    public bool SendAudio(ReadOnlySpan<byte> opus, uint timestamp48k, AudioPacketFlags flags)
        => SendAudio(opus, timestamp48k, AudioPacket.DefaultOpusFrameSamples48k, flags);

    /// <summary>
    /// Returns false after disposal or when the ingress refuses the packet. The timestamp advances
    /// even on refusal, so a dropped packet leaves a gap instead of shifting later packets.
    /// </summary>
    public bool SendAudio(ReadOnlySpan<byte> opus, uint timestamp48k,
        ushort durationSamples48k, AudioPacketFlags flags)
    {
        if (Volatile.Read(ref _disposed) != 0) return false;
        var accepted = _audioSendIngress.TryEnqueue(
            opus, timestamp48k, durationSamples48k, flags);
        _nextAudioTimestamp48k = timestamp48k + durationSamples48k;
        if (accepted) SignalAudioSendLoop();
        return accepted;
    }

    /// <summary>
    /// Set can race with the signal being disposed after the send thread exits; that case is
    /// ignored.
    /// </summary>
    private void SignalAudioSendLoop()
    {
        try { _audioSendSignal.Set(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// OnDead and DisposeAsync cancel and then Set the signal, so WaitOne returns and the loop sees
    /// cancellation. A disposed handle also ends the loop.
    /// </summary>
    private void AudioSendLoop(CancellationToken ct)
    {
        // One buffer is reused for every packet; SendQueuedAudio finishes with it before the next
        // dequeue overwrites it.
        var readBuffer = new AudioSendIngress.ReadBuffer();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                _audioSendSignal.WaitOne();
                if (ct.IsCancellationRequested) break;
                while (_audioSendIngress.TryDequeue(readBuffer))
                    SendQueuedAudio(readBuffer);
            }
        }
        catch (ObjectDisposedException) { }
    }

    private void SendQueuedAudio(AudioSendIngress.ReadBuffer queued)
    {
        // The sequence advances per packet whatever transport carries it.
        var seq = _audioSeq++;
        bool v2 = _protocolVersion >= CallProtocolCapabilities.ProtocolLowLatencyAudio;
        // The datagram is built once. TCP frames reuse it without its first byte, which is the
        // message-type byte that UdpLoopAsync switches on.
        var udpDatagram = AudioPackets.BuildDatagram(
            UserId, seq, queued.Timestamp48k, queued.DurationSamples48k, queued.Flags,
            queued.Opus.AsSpan(0, queued.OpusLength), v2);
        if (_protocolVersion >= CallProtocolCapabilities.ProtocolDoubleTransportAudio)
        {
            // At this level the route alone decides. UDP send errors are ignored with no
            // per-packet fallback, and a switch to TCP comes only through EvaluateAudioRoute.
            if (CurrentAudioRoute == AudioRoute.Udp)
            {
                try { _udp.Send(udpDatagram, udpDatagram.Length, _udpTarget); }
                catch { }
            }
            else
            {
                QueueDedicatedAudioFrame(TcpFraming.BuildFrame(
                    CallMsg.AudioV2, udpDatagram.AsSpan(1)));
            }
            return;
        }
        // Below the double-transport level, UdpAlive decides per packet. Otherwise the packet goes
        // on the control outbox as Audio or AudioV2, depending on the level.
        if (UdpAlive) { try { _udp.Send(udpDatagram, udpDatagram.Length, _udpTarget); } catch { } }
        else
        {
            var frame = TcpFraming.BuildFrame(v2 ? CallMsg.AudioV2 : CallMsg.Audio, udpDatagram.AsSpan(1));
            _outbox.Writer.TryWrite(frame);
        }
    }

    private void QueueDedicatedAudioFrame(byte[] frame)
    {
        // When the channel is full, the oldest frame is dropped. Frames queued while no link is up
        // are cleared when the next link attempt ends.
        _audioOutbox.Writer.TryWrite(frame);
    }

    // ── Видеокадр демонстрации экрана, через TCP-очередь ──
    public void SendVideoFrame(int width, int height, long frameId, byte[] data, byte codec = VideoCodec.Jpeg, byte flags = 0)
    {
        // Video shares the 64-frame control outbox with everything else; callers can check
        // CanSendVideo before queueing.
        _outbox.Writer.TryWrite(TcpFraming.BuildFrame(CallMsg.VideoFrame,
            new VideoFrame(UserId, width, height, frameId, codec, flags, data).ToPayload()));
    }

    public void RequestVideoKeyframe(int sharerId)
    {
        // Invalid ids and requests for this user's own stream are ignored.
        if (sharerId <= 0 || sharerId == UserId) return;
        _ = _outbox.Writer.TryWrite(TcpFraming.BuildJsonFrame(CallMsg.VideoKeyframeRequest, new PeerRef(sharerId)));
    }

    /// <summary>
    /// True while fewer than 2 control frames are waiting, a simple backpressure hint for video.
    /// </summary>
    public bool CanSendVideo => _outbox.Reader.Count < 2;

    public void SendShareStarted(string shareName)
        => _outbox.Writer.TryWrite(TcpFraming.BuildJsonFrame(CallMsg.ShareStarted, new ShareInfo(UserId, shareName)));

    public void SendShareStopped()
        => _outbox.Writer.TryWrite(TcpFraming.BuildJsonFrame(CallMsg.ShareStopped, new PeerRef(UserId)));

    public void SendAnnotation(AnnotationMsg msg)
        => _outbox.Writer.TryWrite(TcpFraming.BuildJsonFrame(CallMsg.Annotation, msg));

    public void SendAudioReceiverReport(AudioReceiverReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        _outbox.Writer.TryWrite(TcpFraming.BuildJsonFrame(CallMsg.AudioReceiverReport, report));
    }

    /// <summary>
    /// Any write error or cancellation calls OnDead. After DisposeAsync, OnDead does nothing
    /// because _disposed is already set.
    /// </summary>
    private async Task WriterLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var frame in _outbox.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
        }
        catch { OnDead(); }
    }

    /// <summary>
    /// Reads until the stream ends or fails, then calls OnDead. A frame with malformed JSON
    /// deserializes to null and is skipped rather than ending the loop.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var frame = await TcpFraming.ReadFrameAsync(_stream, ct).ConfigureAwait(false);
                if (frame == null) break;
                var (msg, payload) = frame.Value;
                switch (msg)
                {
                    case CallMsg.PeerJoined:
                        {
                            var p = Deserialize<PeerInfo>(payload);
                            if (p != null) PeerJoined?.Invoke(p);
                        }
                        break;
                    case CallMsg.PeerLeft:
                        {
                            var p = Deserialize<PeerRef>(payload);
                            if (p != null) PeerLeft?.Invoke(p.Id);
                        }
                        break;
                    case CallMsg.VideoFrame:
                        if (VideoFrame.TryParse(payload, out var videoFrame))
                            VideoFrameReceived?.Invoke(videoFrame);
                        break;
                    case CallMsg.VideoKeyframeRequest:
                        {
                            var request = Deserialize<PeerRef>(payload);
                            // Only a request naming this user raises the event.
                            if (request?.Id == UserId) VideoKeyframeRequested?.Invoke();
                        }
                        break;
                    case CallMsg.ShareStarted:
                        {
                            var s = Deserialize<ShareInfo>(payload);
                            if (s != null) ShareStarted?.Invoke(s);
                        }
                        break;
                    case CallMsg.ShareStopped:
                        {
                            var s = Deserialize<PeerRef>(payload);
                            if (s != null) ShareStopped?.Invoke(s.Id);
                        }
                        break;
                    case CallMsg.Annotation:
                        {
                            var a = Deserialize<AnnotationMsg>(payload);
                            if (a != null) AnnotationReceived?.Invoke(a);
                        }
                        break;
                    case CallMsg.AudioReceiverReport:
                        {
                            var report = Deserialize<AudioReceiverReport>(payload);
                            if (report != null) AudioReceiverReportReceived?.Invoke(report);
                        }
                        break;
                    case CallMsg.Audio:
                    case CallMsg.AudioV2:
                        // At the double-transport level, audio on the control link is ignored;
                        // audio arrives only over UDP or the dedicated link. The client's own
                        // packets are filtered out.
                        if (_protocolVersion < CallProtocolCapabilities.ProtocolDoubleTransportAudio &&
                            AudioPackets.TryParsePayload(msg, payload, out var audio) &&
                            audio.SenderId != UserId) RaiseAudioReceived(audio);
                        break;
                }
            }
        }
        catch { }
        OnDead();
    }

    /// <summary>
    /// Keeps the dedicated audio link up. A successful connect resets the backoff to 100 ms. Each
    /// failed or ended link doubles the delay before the next attempt: 100, 200, 400, 800, then
    /// capped at 1000 ms.
    /// </summary>
    private async Task AudioConnectionLoopAsync(CancellationToken ct)
    {
        const int maximumBackoffMs = 1000;
        int backoffMs = 100;
        while (!ct.IsCancellationRequested)
        {
            if (Volatile.Read(ref _audioReconnectEnabled) == 0)
            {
                // La prueba de interrupción puede pausar la reconexión sin cerrar UdpLoopAsync.
                try { await Task.Delay(100, ct).ConfigureAwait(false); }
                catch { break; }
                continue;
            }

            TcpClient? tcp = null;
            long channelGeneration = 0;
            try
            {
                tcp = new TcpClient(RemoteEndpoint.AddressFamily) { NoDelay = true };
                using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // This 3 s timeout covers only the connect and the hello; the link itself then
                // runs under activeLink, which has no timeout.
                linkedCancellation.CancelAfter(TimeSpan.FromSeconds(3));

                // TcpClient.ConnectAsync после отмены может оставить объект клиента
                // в состоянии, непригодном для следующей попытки. Поэтому при
                // каждой попытке создается новый TcpClient.
                await tcp.ConnectAsync(RemoteEndpoint.Address, RemoteEndpoint.Port, linkedCancellation.Token)
                         .ConfigureAwait(false);
                // The generation is taken only after the connect succeeds and is sent in the
                // hello; the server echoes it in AudioRouteState.
                channelGeneration = Interlocked.Increment(ref _nextAudioChannelGeneration);
                var stream = tcp.GetStream();
                await stream.WriteAsync(TcpFraming.BuildJsonFrame(CallMsg.AudioChannelHello,
                    new AudioChannelHello(UserId, _sessionId!, _bindToken!, channelGeneration)),
                    linkedCancellation.Token).ConfigureAwait(false);
                // The link is published only after its hello is written.
                lock (_audioConnectionGate) _audioTcp = tcp;
                backoffMs = 100;

                // Ties the writer's lifetime to the reader's. When the read loop ends or throws,
                // the writer is cancelled and awaited, and then any read error is rethrown into
                // the cleanup below.
                using var activeLink = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var writerTask = AudioWriterLoopAsync(stream, activeLink.Token);
                Exception? linkFailure = null;
                try { await AudioReadLoopAsync(stream, channelGeneration, activeLink.Token).ConfigureAwait(false); }
                catch (Exception error) { linkFailure = error; }
                activeLink.Cancel();
                try { await writerTask.ConfigureAwait(false); } catch { }
                if (linkFailure != null) throw linkFailure;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { }
            finally
            {
                lock (_audioConnectionGate)
                {
                    // Cleared only if it still refers to this attempt's client.
                    if (ReferenceEquals(_audioTcp, tcp)) _audioTcp = null;
                }
                // Generation 0 means the attempt never connected, and then the flag is cleared
                // unconditionally. Otherwise it is cleared only if this link is the confirmed one.
                SetAudioChannelReady(false, channelGeneration);
                try { tcp?.Dispose(); } catch { }
                // Drops frames meant for the link that just ended.
                while (_audioOutbox.Reader.TryRead(out _)) { }
            }

            if (ct.IsCancellationRequested) break;
            try { await Task.Delay(backoffMs, ct).ConfigureAwait(false); }
            catch { break; }
            backoffMs = Math.Min(backoffMs * 2, maximumBackoffMs);
        }
    }

    private async Task AudioWriterLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        await foreach (var frame in _audioOutbox.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            await stream.WriteAsync(frame, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns when the stream closes. An AudioRouteState with this link's generation both marks
    /// the channel ready and applies the route; states from other generations are ignored.
    /// </summary>
    private async Task AudioReadLoopAsync(
        NetworkStream stream, long channelGeneration, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var frame = await TcpFraming.ReadFrameAsync(stream, ct).ConfigureAwait(false);
            if (frame == null) return;
            var (msg, payload) = frame.Value;
            switch (msg)
            {
                case CallMsg.AudioV2:
                    if (AudioPackets.TryParsePayload(msg, payload, out var packet) &&
                        packet.SenderId != UserId)
                        RaiseAudioReceived(packet);
                    break;
                case CallMsg.AudioRouteState:
                    var state = Deserialize<AudioRouteState>(payload);
                    if (state?.ChannelGeneration == channelGeneration)
                    {
                        SetAudioChannelReady(true, channelGeneration);
                        HandleAudioRouteState(state, channelGeneration);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// When ready, records the confirmed generation before raising the flag. When not ready, a
    /// report from a link other than the confirmed one is ignored, so closing an old link cannot
    /// mark a newer one down. The event fires only when the flag actually changes.
    /// </summary>
    private void SetAudioChannelReady(bool ready, long channelGeneration)
    {
        if (ready)
            Interlocked.Exchange(ref _confirmedAudioChannelGeneration, channelGeneration);
        else if (channelGeneration != 0 &&
            Interlocked.Read(ref _confirmedAudioChannelGeneration) != channelGeneration)
            return;
        var value = ready ? 1 : 0;
        if (Interlocked.Exchange(ref _audioChannelReady, value) != value)
            AudioChannelReadyChanged?.Invoke(ready);
    }

    /// <summary>
    /// Ignores states for other users, unknown routes, mismatched generations, or a lower protocol
    /// level. A generation lower than the current one is rejected and an equal one is accepted.
    /// Accepting clears the pending request and restarts the dwell timer.
    /// </summary>
    private void HandleAudioRouteState(AudioRouteState state, long? expectedChannelGeneration)
    {
        if (_protocolVersion < CallProtocolCapabilities.ProtocolDoubleTransportAudio ||
            state.UserId != UserId ||
            state.Route is not (AudioRoute.Tcp or AudioRoute.Udp) ||
            (expectedChannelGeneration != null && state.ChannelGeneration != expectedChannelGeneration.Value))
            return;
        lock (_routeGate)
        {
            if (state.Generation < _audioRouteGeneration) return;
            _audioRouteGeneration = state.Generation;
            _currentAudioRoute = state.Route;
            _pendingAudioRoute = null;
            _lastRouteRequestAt = 0;
            _routeChangedAt = Environment.TickCount64;
        }
        AudioRouteStateReceived?.Invoke(state);
    }

    /// <summary>
    /// Called by the ping loop and after each pong. Example: on UDP with the last pong 3200 ms ago,
    /// UDP is stale, so it requests TCP with generation+1. On TCP it needs 3 counted pongs, a fresh
    /// last pong and at least 750 ms since the last change. A pending request is resent every 600
    /// ms with the same generation until the server confirms it.
    /// </summary>
    private void EvaluateAudioRoute(long now)
    {
        if (_protocolVersion < CallProtocolCapabilities.ProtocolDoubleTransportAudio) return;
        AudioRouteRequest? request = null;
        lock (_routeGate)
        {
            var lastPong = Interlocked.Read(ref _lastPongAt);
            bool fresh = lastPong != 0 && now - lastPong <= V3UdpStaleAfterMs;
            // A stale pong resets the count, so recovering UDP needs three fresh pongs again.
            if (!fresh) Volatile.Write(ref _consecutivePongs, 0);

            if (_pendingAudioRoute is { } pending)
            {
                if (now - _lastRouteRequestAt >= V3RouteRetryMs)
                {
                    _lastRouteRequestAt = now;
                    request = new AudioRouteRequest(UserId, pending, _audioRouteGeneration);
                }
            }
            else
            {
                AudioRoute? desired = null;
                if (_currentAudioRoute == AudioRoute.Udp && !fresh)
                {
                    desired = AudioRoute.Tcp;
                    Volatile.Write(ref _consecutivePongs, 0);
                }
                else if (_currentAudioRoute == AudioRoute.Tcp && fresh &&
                    Volatile.Read(ref _consecutivePongs) >= V3UdpRecoveryPongs &&
                    now - _routeChangedAt >= V3TcpMinimumDwellMs)
                {
                    desired = AudioRoute.Udp;
                }
                if (desired is { } nextRoute)
                {
                    // Incremented before building the request, so the request carries a generation
                    // above any state accepted so far.
                    _audioRouteGeneration++;
                    _pendingAudioRoute = nextRoute;
                    _lastRouteRequestAt = now;
                    request = new AudioRouteRequest(UserId, nextRoute, _audioRouteGeneration);
                }
            }
        }
        // Queued outside the lock, onto the dedicated audio link.
        if (request != null)
            QueueDedicatedAudioFrame(TcpFraming.BuildJsonFrame(CallMsg.AudioRouteRequest, request));
    }

    /// <summary>
    /// A SocketException from a receive is skipped and the loop continues. Datagrams from any
    /// endpoint other than the server are ignored. Cancellation or a disposed socket ends the loop.
    /// </summary>
    private async Task UdpLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try { r = await _udp.ReceiveAsync(ct).ConfigureAwait(false); }
                catch (SocketException) { continue; }
                if (!r.RemoteEndPoint.Equals(_udpTarget)) continue;
                var d = r.Buffer;
                if (d.Length < 1) continue;
                switch ((CallMsg)d[0])
                {
                    case CallMsg.Audio:
                    case CallMsg.AudioV2:
                        // Любой UDP с нашим IP=живой (keepalive Hello идёт раз в 4с,
                        // при редкой речи и он не гарантирован) — иначе TCP-fallback
                        // дублировал бы uplink сразу после handover.
                        Interlocked.Exchange(ref _lastUdpOkAt, Environment.TickCount64);
                        // Own packets are dropped only after liveness has been updated.
                        if (!UdpPackets.TryParseAudio(d, out var a) || a.SenderId == UserId) continue;
                        RaiseAudioReceived(a);
                        break;
                    case CallMsg.Pong:
                        // Only pongs carrying this client's token hash count.
                        if (UdpPackets.TryParsePingPong(d, out var tokenHash, out var echoedTimestamp) &&
                            tokenHash == NetUtils.TokenHash(_token))
                        {
                            var now = Environment.TickCount64;
                            Interlocked.Exchange(ref _lastUdpOkAt, now);
                            Interlocked.Exchange(ref _lastPongAt, now);
                            if (_protocolVersion >= CallProtocolCapabilities.ProtocolDoubleTransportAudio)
                            {
                                int observedPongs;
                                // Increments the count without letting it exceed 3, retrying if
                                // EvaluateAudioRoute resets it at the same moment.
                                do observedPongs = Volatile.Read(ref _consecutivePongs);
                                while (observedPongs < V3UdpRecoveryPongs &&
                                    Interlocked.CompareExchange(ref _consecutivePongs,
                                        observedPongs + 1, observedPongs) != observedPongs);
                                EvaluateAudioRoute(now);
                            }
                            // The round trip is measured from the echoed Stopwatch timestamp and
                            // clamped to 0..9999 ms. Smoothing example: previous 30 and new 60
                            // give (30*2+60)/3 = 40.
                            var rtt = (int)Math.Clamp(
                                Stopwatch.GetElapsedTime(echoedTimestamp).TotalMilliseconds, 0, 9999);
                            _pingMs = _pingMs < 0 ? rtt : (_pingMs * 2 + rtt) / 3;   // сглаживание
                        }
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    // ── Keepalive/RTT: ping раз в 2с (с двойным транспортом аудио — раз в 750 мс) ──
    private async Task PingLoopAsync(CancellationToken ct)
    {
        // Pings carry the token hash so the pong check in UdpLoopAsync can match them.
        var tokenHash = NetUtils.TokenHash(_token);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (Volatile.Read(ref _udpProbesEnabled) != 0)
                {
                    var ping = UdpPackets.BuildPing(tokenHash, Stopwatch.GetTimestamp());
                    try { _udp.Send(ping, ping.Length, _udpTarget); }
                    catch { }
                }
                // Runs even while probes are disabled, so a lack of pongs still drives a switch
                // from UDP to TCP.
                EvaluateAudioRoute(Environment.TickCount64);
                await Task.Delay(_protocolVersion >= CallProtocolCapabilities.ProtocolDoubleTransportAudio
                    ? V3UdpProbeIntervalMs : 2000, ct).ConfigureAwait(false);
            }
        }
        catch { }
    }

    private async Task UdpKeepaliveAsync(CancellationToken ct)
    {
        // The hello registers this client's UDP endpoint with the server; at the double-transport
        // level it also carries the session proof. Any send error or cancellation ends the loop.
        var hello = _protocolVersion >= CallProtocolCapabilities.ProtocolDoubleTransportAudio
            ? UdpPackets.BuildUdpHello(UserId, NetUtils.TokenHash(_token), _udpSessionProof)
            : UdpPackets.BuildUdpHello(UserId, NetUtils.TokenHash(_token));
        try
        {
            // 3 hello с паузами 150ms сразу после Welcome, затем keepalive раз в 4с.
            for (int i = 0; i < 3; i++)
            {
                _udp.Send(hello, hello.Length, _udpTarget);
                await Task.Delay(150, ct).ConfigureAwait(false);
            }
            while (!ct.IsCancellationRequested)
            {
                _udp.Send(hello, hello.Length, _udpTarget);
                await Task.Delay(4000, ct).ConfigureAwait(false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Malformed or mismatched JSON yields null instead of throwing.
    /// </summary>
    private T? Deserialize<T>(byte[] payload) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(payload, CallProtocol.Json); }
        catch { return null; }
    }

    /// <summary>
    /// Both events are raised for every accepted packet, the second with only the sender, sequence
    /// and Opus bytes.
    /// </summary>
    private void RaiseAudioReceived(AudioPacket packet)
    {
        AudioPacketReceived?.Invoke(packet);
        AudioReceived?.Invoke(packet.SenderId, packet.Sequence, packet.Opus);
    }

    /// <summary>
    /// Test hooks follow; they act through the same queues and sockets as normal traffic.
    /// </summary>
    internal int ConsecutiveUdpPongsForTesting => Volatile.Read(ref _consecutivePongs);

    internal void SetUdpProbesEnabledForTesting(bool enabled)
        => Volatile.Write(ref _udpProbesEnabled, enabled ? 1 : 0);

    internal void SetAudioReconnectEnabledForTesting(bool enabled)
        => Volatile.Write(ref _audioReconnectEnabled, enabled ? 1 : 0);

    /// <summary>
    /// Closing the socket makes the audio read loop fail, so AudioConnectionLoopAsync cleans up and
    /// reconnects after its backoff.
    /// </summary>
    internal void ForceAudioChannelReconnectForTesting()
    {
        TcpClient? tcp;
        lock (_audioConnectionGate) tcp = _audioTcp;
        try { tcp?.Dispose(); } catch { }
    }

    internal void SendAudioRouteRequestForTesting(AudioRouteRequest request)
        => QueueDedicatedAudioFrame(TcpFraming.BuildJsonFrame(CallMsg.AudioRouteRequest, request));

    internal void SendAudioPacketOnDedicatedChannelForTesting(AudioPacket packet)
        => QueueDedicatedAudioFrame(TcpFraming.BuildFrame(
            CallMsg.AudioV2, AudioPackets.BuildPayload(in packet, true)));

    internal void SendAudioPacketOnControlForTesting(AudioPacket packet)
        => _outbox.Writer.TryWrite(TcpFraming.BuildFrame(
            CallMsg.AudioV2, AudioPackets.BuildPayload(in packet, true)));

    internal void SendAudioPacketOverUdpForTesting(AudioPacket packet)
    {
        var datagram = AudioPackets.BuildDatagram(in packet, true);
        try { _udp.Send(datagram, datagram.Length, _udpTarget); } catch { }
    }

    internal void SendVideoFrameForTesting(VideoFrame frame)
        => _outbox.Writer.TryWrite(TcpFraming.BuildFrame(CallMsg.VideoFrame, frame.ToPayload()));

    /// <summary>
    /// Whichever of OnDead or DisposeAsync runs first does the teardown. It cancels the loops,
    /// wakes the send thread, closes the sockets and raises Disconnected. The audio link is closed
    /// under the lock so it cannot race with the connection loop replacing it.
    /// </summary>
    private void OnDead()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _cts.Cancel();
            try { _audioSendSignal.Set(); } catch { }
            try { _tcp.Dispose(); } catch { }
            try { _udp.Dispose(); } catch { }
            lock (_audioConnectionGate)
            {
                try { _audioTcp?.Dispose(); } catch { }
            }
            Disconnected?.Invoke();
        }
    }

    private void DisposeAudioSendSignal()
    {
        // The first caller disposes the signal; later calls return at once.
        if (Interlocked.Exchange(ref _audioSendSignalDisposed, 1) != 0) return;
        try { _audioSendSignal.Dispose(); } catch { }
    }

    /// <summary>
    /// Queues Bye, then waits 100 ms so WriterLoopAsync can flush it before cancellation closes the
    /// link. The _disposed flag set here makes a later OnDead do nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Явный BYE, чтобы сервер не ждал таймаута и участник не висел призраком.
        try { _outbox.Writer.TryWrite(TcpFraming.BuildJsonFrame(CallMsg.Bye, new PeerRef(UserId))); }
        catch { }
        try { await Task.Delay(100).ConfigureAwait(false); } catch { }
        _cts.Cancel();
        try { _audioSendSignal.Set(); } catch { }
        try { _tcp.Dispose(); } catch { }
        try { _udp.Dispose(); } catch { }
        lock (_audioConnectionGate)
        {
            try { _audioTcp?.Dispose(); } catch { }
        }
    }
}
