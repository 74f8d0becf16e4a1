namespace BrataTra.Shared.Tests;

public class ProtocolTests
{
    [Fact]
    public void H264_idr_is_found_behind_either_start_code()
    {
        Assert.True(VideoCodec.ContainsH264Idr(new byte[] { 0, 0, 1, 0x65, 0x88 }));
        Assert.True(VideoCodec.ContainsH264Idr(new byte[] { 0, 0, 0, 1, 0x67, 0x42, 0, 0, 0, 1, 0x65, 0x88 }));
        Assert.False(VideoCodec.ContainsH264Idr(new byte[] { 0, 0, 0, 1, 0x41, 0x9a, 0, 0, 1, 0x41 }));
        Assert.False(VideoCodec.ContainsH264Idr(new byte[] { 0x65, 0, 0, 1 }));
    }

    [Fact]
    public async Task Frames_read_back_in_order_and_truncated_or_oversized_ones_are_refused()
    {
        var stream = new MemoryStream();
        stream.Write(TcpFraming.BuildJsonFrame(CallMsg.Hello, new HelloMsg("call", "token", 7, "Ann", 3)));
        stream.Write(TcpFraming.BuildFrame(CallMsg.Bye, []));
        stream.Position = 0;

        var hello = await TcpFraming.ReadFrameAsync(stream, default);
        Assert.Equal(CallMsg.Hello, hello!.Value.msg);
        Assert.Equal(new HelloMsg("call", "token", 7, "Ann", 3),
            System.Text.Json.JsonSerializer.Deserialize<HelloMsg>(hello.Value.payload, CallProtocol.Json));
        var bye = await TcpFraming.ReadFrameAsync(stream, default);
        Assert.Equal((CallMsg.Bye, 0), (bye!.Value.msg, bye.Value.payload.Length));
        Assert.Null(await TcpFraming.ReadFrameAsync(stream, default));

        var truncated = TcpFraming.BuildFrame(CallMsg.VideoFrame, new byte[10])[..8];
        await Assert.ThrowsAsync<EndOfStreamException>(() => TcpFraming.ReadFrameAsync(new MemoryStream(truncated), default));
        byte[] oversized = [(byte)CallMsg.VideoFrame, 0xFF, 0xFF, 0xFF, 0x7F];
        await Assert.ThrowsAsync<InvalidDataException>(() => TcpFraming.ReadFrameAsync(new MemoryStream(oversized), default));
    }

    [Fact]
    public void Video_frame_payload_reads_back_and_a_short_one_is_refused()
    {
        var frame = new VideoFrame(3, 640, 360, 1L << 40, VideoCodec.H264, VideoCodec.FlagKeyframe, [1, 2, 3]);

        Assert.True(VideoFrame.TryParse(frame.ToPayload(), out var parsed));

        Assert.Equal(frame with { Data = parsed.Data }, parsed);
        Assert.Equal(frame.Data, parsed.Data);
        Assert.False(VideoFrame.TryParse(frame.ToPayload()[..21], out _));
    }

    [Fact]
    public void Audio_datagrams_and_payloads_read_back_in_v1_and_v2()
    {
        var packet = new AudioPacket(9, 5, 123_456, 480, AudioPacketFlags.Redundant, [7, 8, 9]);

        Assert.True(UdpPackets.TryParseAudio(AudioPackets.BuildDatagram(in packet, true), out var v2));
        Assert.Equal(CallMsg.AudioV2, (CallMsg)AudioPackets.BuildDatagram(in packet, true)[0]);
        Assert.Equal(packet with { Opus = v2.Opus }, v2);
        Assert.Equal(packet.Opus, v2.Opus);

        var v1Payload = AudioPackets.BuildPayload(in packet, false);
        Assert.True(AudioPackets.TryParsePayload(CallMsg.Audio, v1Payload, out var v1));
        Assert.Equal(new AudioPacket(9, 5, 5 * 960, 960, AudioPacketFlags.None, v1.Opus), v1);
        Assert.Equal(packet.Opus, v1.Opus);
    }

    [Fact]
    public void Malformed_audio_is_refused()
    {
        var packet = new AudioPacket(9, 5, 0, AudioPacketFlags.None, [1]);
        var v2 = AudioPackets.BuildPayload(in packet, true);

        Assert.False(AudioPackets.TryParsePayload(CallMsg.AudioV2, v2[..^1], out _));
        Assert.False(AudioPackets.TryParsePayload(CallMsg.Audio, v2[..8], out _));
        Assert.False(AudioPackets.TryParsePayload(CallMsg.VideoFrame, v2, out _));
        Assert.False(AudioPackets.TryParsePayload(CallMsg.AudioV2, AudioPackets.BuildPayload(packet with { DurationSamples48k = 1000 }, true), out _));
        Assert.False(AudioPackets.TryParsePayload(CallMsg.AudioV2, AudioPackets.BuildPayload(packet with { Opus = new byte[1276] }, true), out _));
        Assert.False(UdpPackets.TryParseAudio(UdpPackets.BuildPing(1, 2), out _));
    }

    [Fact]
    public void Ping_hello_and_token_hash_read_back()
    {
        var hash = NetUtils.TokenHash("token");
        Assert.NotEqual(hash, NetUtils.TokenHash("other"));

        var pong = UdpPackets.BuildPing(hash, 42);
        pong[0] = (byte)CallMsg.Pong;
        Assert.True(UdpPackets.TryParsePingPong(pong, out var echoedHash, out var timestamp));
        Assert.Equal((hash, 42L), (echoedHash, timestamp));
        Assert.False(UdpPackets.TryParsePingPong(pong[..^1], out _, out _));

        var proof = UdpPackets.CreateSessionProof("bind");
        Assert.True(UdpPackets.TryParseUdpHello(UdpPackets.BuildUdpHello(4, hash, proof), out var userId, out var helloHash, out var helloProof));
        Assert.Equal((4, hash), (userId, helloHash));
        Assert.Equal(proof, helloProof);
        Assert.NotEqual(proof, UdpPackets.CreateSessionProof("other"));
    }

    [Fact]
    public void Send_ingress_is_fifo_drops_the_oldest_when_full_and_refuses_bad_frames()
    {
        var ingress = new AudioSendIngress(2);
        for (byte i = 1; i <= 3; i++) Assert.True(ingress.TryEnqueue([i], i * 960u, 960, AudioPacketFlags.None));

        Assert.Equal(1, ingress.DroppedOldest);
        var read = new AudioSendIngress.ReadBuffer();
        Assert.True(ingress.TryDequeue(read));
        Assert.Equal((2, 1920u), (read.Opus[0], read.Timestamp48k));
        Assert.True(ingress.TryDequeue(read));
        Assert.Equal(3, read.Opus[0]);
        Assert.False(ingress.TryDequeue(read));

        Assert.Throws<ArgumentOutOfRangeException>(() => ingress.TryEnqueue([], 0, 960, AudioPacketFlags.None));
        Assert.Throws<ArgumentOutOfRangeException>(() => ingress.TryEnqueue(new byte[1276], 0, 960, AudioPacketFlags.None));
        Assert.Throws<ArgumentOutOfRangeException>(() => ingress.TryEnqueue([1], 0, 1000, AudioPacketFlags.None));
    }
}
