using System.Net;
using System.Net.Sockets;

namespace BrataTra.Shared.Tests;

/// <summary>A stand-in call server on loopback and the clients that join it.</summary>
internal sealed class Call : IAsyncDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    public readonly CallServer.CallServer Server = new(IPAddress.Loopback, 0);
    private readonly List<CallClient> _clients = [];

    public async Task<(CallClient client, WelcomeMsg welcome, List<PeerInfo> joined)> JoinAsync(
        int userId, int maximumProtocol = CallProtocolCapabilities.MaximumProtocolVersion, params IPEndPoint[] before)
    {
        WelcomeMsg? welcome = null;
        var joined = new List<PeerInfo>();
        var client = await CallClient.TryConnectAsync([.. before, Server.Endpoint], "call-1", "token-" + userId, userId,
            "User " + userId, TimeSpan.FromSeconds(2), (c, w) => { welcome = w; c.PeerJoined += joined.Add; }, default, maximumProtocol);
        Assert.NotNull(client);
        _clients.Add(client);
        return (client, welcome!, joined);
    }

    public static Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => received.TrySetResult(value));
        return received.Task.WaitAsync(Wait);
    }

    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not reached in time");
            await Task.Delay(50);
        }
    }

    /// <summary>Sends until the first packet arrives: UDP gives no delivery guarantee.</summary>
    public static async Task<AudioPacket> SendUntilReceived(CallClient from, CallClient to, Action<CallClient> send)
    {
        var received = Next<AudioPacket>(handler => to.AudioPacketReceived += handler);
        var deadline = DateTime.UtcNow + Wait;
        while (!received.IsCompleted && DateTime.UtcNow < deadline)
        {
            send(from);
            await Task.WhenAny(received, Task.Delay(200));
        }
        return await received;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var client in _clients) await client.DisposeAsync();
        await Server.DisposeAsync();
    }
}

public class JoinTests
{
    [Fact]
    public async Task Join_skips_a_dead_endpoint_announces_peers_and_leaves()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var dead = (IPEndPoint)closed.LocalEndpoint;
        closed.Stop();
        await using var call = new Call();
        var (a, aWelcome, _) = await call.JoinAsync(1);
        var bJoinedA = Call.Next<PeerInfo>(handler => a.PeerJoined += handler);

        var (b, bWelcome, bJoined) = await call.JoinAsync(2, 3, dead);

        Assert.Empty(aWelcome.Peers);
        Assert.Equal(3, bWelcome.ProtocolVersion);
        Assert.False(string.IsNullOrEmpty(bWelcome.BindToken));
        Assert.Equal(call.Server.Endpoint, b.RemoteEndpoint);
        Assert.Equal(new PeerInfo(1, "User 1"), Assert.Single(bJoined));
        Assert.Equal(new PeerInfo(2, "User 2"), await bJoinedA);

        var left = Call.Next<int>(handler => a.PeerLeft += handler);
        await b.DisposeAsync();
        Assert.Equal(2, await left);

        var disconnected = Call.Next<bool>(handler => a.Disconnected += () => handler(true));
        await call.Server.DisposeAsync();
        Assert.True(await disconnected);
    }

    [Fact]
    public async Task Protocol_is_negotiated_down_to_what_the_client_offers()
    {
        await using var call = new Call();
        var (client, welcome, _) = await call.JoinAsync(1, 1);
        Assert.Equal(1, welcome.ProtocolVersion);
        Assert.Equal(1, client.ProtocolVersion);
        Assert.Null(welcome.SessionId);
    }

    [Fact]
    public async Task Share_video_keyframe_annotation_and_receiver_report_reach_their_peers()
    {
        await using var call = new Call();
        var (a, _, _) = await call.JoinAsync(1);
        var (b, _, _) = await call.JoinAsync(2);
        var (c, _, _) = await call.JoinAsync(3);

        var started = Call.Next<ShareInfo>(handler => b.ShareStarted += handler);
        a.SendShareStarted("Screen 1");
        Assert.Equal(new ShareInfo(1, "Screen 1"), await started);

        var frame = Call.Next<VideoFrame>(handler => b.VideoFrameReceived += handler);
        Assert.True(a.CanSendVideo);
        a.SendVideoFrame(64, 48, 5, [0, 0, 1, 0x65], VideoCodec.H264, VideoCodec.FlagKeyframe);
        var received = await frame;
        Assert.Equal((1, 64, 48, 5L, VideoCodec.H264, VideoCodec.FlagKeyframe), (received.UserId, received.Width, received.Height, received.FrameId, received.Codec, received.Flags));
        Assert.Equal(new byte[] { 0, 0, 1, 0x65 }, received.Data);

        var keyframe = Call.Next<bool>(handler => a.VideoKeyframeRequested += () => handler(true));
        b.RequestVideoKeyframe(1);
        Assert.True(await keyframe);

        var stopped = Call.Next<int>(handler => b.ShareStopped += handler);
        a.SendShareStopped();
        Assert.Equal(1, await stopped);

        var annotation = Call.Next<AnnotationMsg>(handler => b.AnnotationReceived += handler);
        a.SendAnnotation(new AnnotationMsg("line", 1, "s1", "#ff0000", [0.1f, 0.2f], 2f));
        var note = await annotation;
        Assert.Equal(("line", 1, "s1", "#ff0000", 2f), (note.K, note.U, note.Sid, note.C, note.W));
        Assert.Equal(new[] { 0.1f, 0.2f }, note.Pts);

        // The report goes to its source only: b sees c's later annotation, not the report before it.
        var reportAtA = Call.Next<AudioReceiverReport>(handler => a.AudioReceiverReportReceived += handler);
        AudioReceiverReport? reportAtB = null;
        b.AudioReceiverReportReceived += report => reportAtB = report;
        var afterReport = Call.Next<AnnotationMsg>(handler => b.AnnotationReceived += handler);
        var sent = new AudioReceiverReport(3, 1, 77, 100, 2, 1, 1, 1, 1, 0, 4.5, 60);
        c.SendAudioReceiverReport(sent);
        c.SendAnnotation(new AnnotationMsg("clear", 3));
        Assert.Equal(sent, await reportAtA);
        await afterReport;
        Assert.Null(reportAtB);
    }
}

public class VoiceTests
{
    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public async Task Voice_flows_both_ways_under_protocol_1_and_2(int protocol)
    {
        await using var call = new Call();
        var (a, _, _) = await call.JoinAsync(1, protocol);
        var (b, _, _) = await call.JoinAsync(2, protocol);
        var legacy = Call.Next<(int, uint, byte[])>(handler => b.AudioReceived += (id, seq, opus) => handler((id, seq, opus)));

        var atB = await Call.SendUntilReceived(a, b, client => client.SendAudio(new byte[] { 1, 2, 3 }, 4800, AudioPacketFlags.Redundant));
        var atA = await Call.SendUntilReceived(b, a, client => client.SendAudio(new byte[] { 4 }));

        Assert.Equal(1, atB.SenderId);
        Assert.Equal(new byte[] { 1, 2, 3 }, atB.Opus);
        Assert.Equal(protocol == 1 ? (atB.Sequence * 960, AudioPacketFlags.None) : (4800u, AudioPacketFlags.Redundant), (atB.Timestamp48k, atB.Flags));
        Assert.Equal(2, atA.SenderId);
        Assert.Equal(new byte[] { 4 }, atA.Opus);
        var (id, seq, opus) = await legacy;
        Assert.Equal((1, atB.Sequence), (id, seq));
        Assert.Equal(atB.Opus, opus);
        Assert.NotNull(a.PingMs);
        Assert.True(a.UdpAlive);
    }

    [Fact]
    public async Task Voice_falls_back_to_the_control_connection_when_udp_goes_quiet()
    {
        await using var call = new Call();
        var (a, _, _) = await call.JoinAsync(1, 2);
        var (b, _, _) = await call.JoinAsync(2, 2);
        a.SetUdpProbesEnabledForTesting(false);
        await Call.Until(() => !a.UdpAlive);

        var atB = await Call.SendUntilReceived(a, b, client => client.SendAudio(new byte[] { 5 }, 960, 960, AudioPacketFlags.None));

        Assert.Equal((1, 960u), (atB.SenderId, atB.Timestamp48k));
        Assert.Null(a.PingMs);
    }
}

public class DedicatedAudioChannelTests
{
    [Fact]
    public async Task Protocol_3_voice_moves_from_tcp_to_udp_and_back()
    {
        await using var call = new Call();
        var (a, _, _) = await call.JoinAsync(1);
        var aReady = Call.Next<bool>(handler => a.AudioChannelReadyChanged += handler);
        var (b, _, _) = await call.JoinAsync(2);
        Assert.True(await aReady);
        await Call.Until(() => a.AudioChannelReady && b.AudioChannelReady);
        Assert.Equal(AudioRoute.Tcp, a.CurrentAudioRoute);

        var overTcp = await Call.SendUntilReceived(a, b, client => client.SendAudio(new byte[] { 1 }, 960, 960, AudioPacketFlags.None));
        Assert.Equal((1, 960u, (ushort)960), (overTcp.SenderId, overTcp.Timestamp48k, overTcp.DurationSamples48k));

        await Call.Until(() => a.CurrentAudioRoute == AudioRoute.Udp && b.CurrentAudioRoute == AudioRoute.Udp);
        Assert.Equal(1, a.AudioRouteGeneration);
        Assert.NotNull(a.PingMs);
        var overUdp = await Call.SendUntilReceived(b, a, client => client.SendAudio(new byte[] { 2 }, 1920, 1920, AudioPacketFlags.None));
        Assert.Equal((2, 1920u, (ushort)1920), (overUdp.SenderId, overUdp.Timestamp48k, overUdp.DurationSamples48k));

        a.SetUdpProbesEnabledForTesting(false);
        await Call.Until(() => a.CurrentAudioRoute == AudioRoute.Tcp);
        Assert.Equal(2, a.AudioRouteGeneration);
        var backOnTcp = await Call.SendUntilReceived(a, b, client => client.SendAudio(new byte[] { 3 }));
        Assert.Equal(1, backOnTcp.SenderId);

        var generation = a.AudioChannelGeneration;
        var lost = Call.Next<bool>(handler => a.AudioChannelReadyChanged += ready => { if (!ready) handler(ready); });
        a.ForceAudioChannelReconnectForTesting();
        Assert.False(await lost);
        await Call.Until(() => a.AudioChannelReady && a.AudioChannelGeneration > generation);
    }
}
