// Stand-in for BrataTra's call server, which is not in this repository. It is not the real server: it relays
// between the participants of a call on one TCP and UDP port, speaking BrataTra.Shared's protocol, so that
// CallClient's code can run against it. It keeps no canned answers, authenticates nothing beyond the tokens that
// the protocol carries, and keeps no state past a participant's connection.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BrataTra.Shared;

namespace BrataTra.CallServer;

public sealed class CallServer : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Participant> _participants = [];
    private readonly List<TcpClient> _connections = [];

    public CallServer(IPAddress address, int port)
    {
        _listener = new TcpListener(address, port);
        _listener.Start();
        Endpoint = (IPEndPoint)_listener.LocalEndpoint;
        _udp = new UdpClient(Endpoint);
        _ = AcceptLoopAsync();
        _ = UdpLoopAsync();
    }

    public IPEndPoint Endpoint { get; }

    private sealed class Participant(HelloMsg hello, int protocol, NetworkStream control)
    {
        public readonly HelloMsg Hello = hello;
        public readonly int Protocol = protocol;
        public readonly NetworkStream Control = control;
        public readonly ulong TokenHash = NetUtils.TokenHash(hello.Token);
        public readonly string SessionId = Guid.NewGuid().ToString("N");
        public readonly string BindToken = Guid.NewGuid().ToString("N");
        public NetworkStream? AudioChannel;
        public IPEndPoint? UdpEndpoint;
        public AudioRoute Route = AudioRoute.Tcp;
        public long RouteGeneration;
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var tcp = await _listener.AcceptTcpClientAsync(_cts.Token);
                lock (_connections) _connections.Add(tcp);
                _ = ServeAsync(tcp);
            }
        }
        catch (Exception) when (_cts.IsCancellationRequested) { }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        using var _ = tcp;
        var stream = tcp.GetStream();
        try
        {
            var first = await TcpFraming.ReadFrameAsync(stream, _cts.Token);
            if (first is (CallMsg.Hello, var hello))
                await ServeControlAsync(stream, Read<HelloMsg>(hello));
            else if (first is (CallMsg.AudioChannelHello, var audioHello))
                await ServeAudioChannelAsync(stream, Read<AudioChannelHello>(audioHello));
        }
        catch (Exception) { }
        finally
        {
            lock (_connections) _connections.Remove(tcp);
        }
    }

    private async Task ServeControlAsync(NetworkStream stream, HelloMsg hello)
    {
        var protocol = Math.Min(hello.ProtocolVersion, CallProtocolCapabilities.MaximumProtocolVersion);
        var self = new Participant(hello, protocol, stream);
        List<Participant> others;
        lock (_participants)
        {
            others = InCall(self);
            _participants.Add(self);
        }
        var v3 = protocol >= CallProtocolCapabilities.ProtocolDoubleTransportAudio;
        Send(stream, TcpFraming.BuildJsonFrame(CallMsg.Welcome, new WelcomeMsg(
            others.Select(p => new PeerInfo(p.Hello.UserId, p.Hello.Name)).ToList(), protocol,
            v3 ? self.SessionId : null, v3 ? self.BindToken : null)));
        SendTo(others, TcpFraming.BuildJsonFrame(CallMsg.PeerJoined, new PeerInfo(hello.UserId, hello.Name)));
        try
        {
            while (await TcpFraming.ReadFrameAsync(stream, _cts.Token) is var (msg, payload) && msg != CallMsg.Bye)
            {
                var frame = TcpFraming.BuildFrame(msg, payload);
                switch (msg)
                {
                    case CallMsg.VideoFrame or CallMsg.ShareStarted or CallMsg.ShareStopped or CallMsg.Annotation:
                        SendTo(InCall(self), frame);
                        break;
                    case CallMsg.VideoKeyframeRequest:
                        var sharer = Read<PeerRef>(payload).Id;
                        SendTo(InCall(self).Where(p => p.Hello.UserId == sharer), frame);
                        break;
                    case CallMsg.AudioReceiverReport:
                        var source = Read<AudioReceiverReport>(payload).SourceId;
                        SendTo(InCall(self).Where(p => p.Hello.UserId == source), frame);
                        break;
                    case CallMsg.Audio or CallMsg.AudioV2:
                        if (AudioPackets.TryParsePayload(msg, payload, out var packet)) RelayAudio(self, packet);
                        break;
                }
            }
        }
        finally
        {
            lock (_participants) _participants.Remove(self);
            self.AudioChannel?.Dispose();
            SendTo(InCall(self), TcpFraming.BuildJsonFrame(CallMsg.PeerLeft, new PeerRef(hello.UserId)));
        }
    }

    private async Task ServeAudioChannelAsync(NetworkStream stream, AudioChannelHello hello)
    {
        Participant? self;
        lock (_participants)
            self = _participants.FirstOrDefault(p => p.Hello.UserId == hello.UserId &&
                p.Protocol >= CallProtocolCapabilities.ProtocolDoubleTransportAudio &&
                p.SessionId == hello.SessionId && p.BindToken == hello.BindToken);
        if (self == null) return;
        self.AudioChannel = stream;
        Send(stream, TcpFraming.BuildJsonFrame(CallMsg.AudioRouteState,
            new AudioRouteState(hello.UserId, self.Route, self.RouteGeneration, hello.ChannelGeneration)));
        try
        {
            while (await TcpFraming.ReadFrameAsync(stream, _cts.Token) is var (msg, payload))
            {
                if (msg == CallMsg.AudioRouteRequest)
                {
                    var request = Read<AudioRouteRequest>(payload);
                    if (request.Route is not (AudioRoute.Tcp or AudioRoute.Udp)) continue;
                    self.Route = request.Route;
                    self.RouteGeneration = request.Generation;
                    Send(stream, TcpFraming.BuildJsonFrame(CallMsg.AudioRouteState,
                        new AudioRouteState(hello.UserId, self.Route, self.RouteGeneration, hello.ChannelGeneration)));
                }
                else if (msg == CallMsg.AudioV2 && AudioPackets.TryParsePayload(msg, payload, out var packet))
                {
                    RelayAudio(self, packet);
                }
            }
        }
        finally
        {
            if (ReferenceEquals(self.AudioChannel, stream)) self.AudioChannel = null;
        }
    }

    private async Task UdpLoopAsync()
    {
        try
        {
            while (true)
            {
                var received = await _udp.ReceiveAsync(_cts.Token);
                var datagram = received.Buffer;
                if (datagram.Length == 0) continue;
                switch ((CallMsg)datagram[0])
                {
                    case CallMsg.UdpHello when UdpPackets.TryParseUdpHello(datagram, out var userId, out var tokenHash, out var proof):
                        lock (_participants)
                            foreach (var p in _participants.Where(p => p.Hello.UserId == userId && p.TokenHash == tokenHash))
                                if (p.Protocol < CallProtocolCapabilities.ProtocolDoubleTransportAudio ||
                                    proof.AsSpan().SequenceEqual(UdpPackets.CreateSessionProof(p.BindToken)))
                                    p.UdpEndpoint = received.RemoteEndPoint;
                        break;
                    case CallMsg.Ping when UdpPackets.TryParsePingPong(datagram, out var tokenHash, out _):
                        bool known;
                        lock (_participants) known = _participants.Any(p => p.TokenHash == tokenHash);
                        if (!known) break;
                        datagram[0] = (byte)CallMsg.Pong;
                        await _udp.SendAsync(datagram, received.RemoteEndPoint, _cts.Token);
                        break;
                    case CallMsg.Audio or CallMsg.AudioV2 when UdpPackets.TryParseAudio(datagram, out var packet):
                        Participant? sender;
                        lock (_participants)
                            sender = _participants.FirstOrDefault(p => p.Hello.UserId == packet.SenderId &&
                                received.RemoteEndPoint.Equals(p.UdpEndpoint));
                        if (sender != null) RelayAudio(sender, packet);
                        break;
                }
            }
        }
        catch (Exception) when (_cts.IsCancellationRequested) { }
    }

    /// <summary>
    /// Protocol 3 by the receiver's route; protocol 1-2 as a datagram where its UDP endpoint is known, else on its
    /// control connection; Audio for protocol 1, AudioV2 from protocol 2.
    /// </summary>
    private void RelayAudio(Participant sender, AudioPacket packet)
    {
        foreach (var receiver in InCall(sender))
        {
            var v2 = receiver.Protocol >= CallProtocolCapabilities.ProtocolLowLatencyAudio;
            var datagram = AudioPackets.BuildDatagram(in packet, v2);
            var useUdp = receiver.UdpEndpoint != null &&
                (receiver.Protocol < CallProtocolCapabilities.ProtocolDoubleTransportAudio || receiver.Route == AudioRoute.Udp);
            if (useUdp)
            {
                try { _udp.Send(datagram, datagram.Length, receiver.UdpEndpoint); } catch (SocketException) { }
                continue;
            }
            var stream = receiver.Protocol >= CallProtocolCapabilities.ProtocolDoubleTransportAudio
                ? receiver.AudioChannel
                : receiver.Control;
            if (stream != null) Send(stream, TcpFraming.BuildFrame((CallMsg)datagram[0], datagram.AsSpan(1)));
        }
    }

    private List<Participant> InCall(Participant self)
    {
        lock (_participants)
            return _participants.Where(p => p != self && p.Hello.CallId == self.Hello.CallId).ToList();
    }

    private static void SendTo(IEnumerable<Participant> receivers, byte[] frame)
    {
        foreach (var receiver in receivers) Send(receiver.Control, frame);
    }

    private static void Send(NetworkStream stream, byte[] frame)
    {
        try
        {
            lock (stream) stream.Write(frame);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    private static T Read<T>(byte[] payload)
        => JsonSerializer.Deserialize<T>(payload, CallProtocol.Json) ?? throw new InvalidDataException(typeof(T).Name);

    public ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener.Stop();
        _udp.Dispose();
        lock (_connections)
            foreach (var tcp in _connections) tcp.Dispose();
        return ValueTask.CompletedTask;
    }
}
