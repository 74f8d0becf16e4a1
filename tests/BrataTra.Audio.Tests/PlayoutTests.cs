using Concentus;
using Concentus.Enums;
using NAudio.Wave;

namespace BrataTra.Audio.Tests;

internal sealed class TestClock : IMonotonicAudioClock
{
    public long Now48k { get; set; }
}

/// <summary>A 440 Hz tone encoded by Concentus into 20 ms Opus packets.</summary>
internal sealed class ToneEncoder
{
    private readonly IOpusEncoder _encoder = OpusCodecFactory.CreateEncoder(48_000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
    private long _sample;

    public ToneEncoder(VoiceOpusProfile profile = VoiceOpusProfile.Resilient) => OpusVoiceProfiles.Apply(_encoder, profile);

    public byte[] Next(float amplitude = 0.5f)
    {
        var pcm = new float[960];
        for (var i = 0; i < pcm.Length; i++, _sample++)
            pcm[i] = amplitude * MathF.Sin(2 * MathF.PI * 440 * _sample / 48_000f);
        var packet = new byte[1275];
        var length = _encoder.Encode(pcm, 960, packet, packet.Length);
        return packet.AsSpan(0, length).ToArray();
    }
}

public class PlayoutTests
{
    private static readonly JitterBufferOptions Options = JitterBufferOptions.Default;

    private static PeerJitterBuffer Buffer(TestClock clock) => new(new ConcentusFrameDecoder(), Options, clock);

    private static void PushRun(PeerJitterBuffer buffer, ToneEncoder tone, uint first, int count, params uint[] skip)
    {
        for (var seq = first; seq < first + count; seq++)
        {
            var packet = tone.Next();
            if (!skip.Contains(seq)) Assert.Equal(PacketPushResult.Accepted, buffer.PushAt(seq, seq * 960, AudioPacketFlags.None, packet, seq * 960));
        }
    }

    private static float Rms(float[] samples, int from = 0)
    {
        double sum = 0;
        for (var i = from; i < samples.Length; i++) sum += samples[i] * samples[i];
        return (float)Math.Sqrt(sum / (samples.Length - from));
    }

    private static float[] ReadFrames(ISampleProvider provider, int frames)
    {
        var output = new float[frames * 960];
        for (var frame = 0; frame < frames; frame++) Assert.Equal(960, provider.Read(output, frame * 960, 960));
        return output;
    }

    [Fact]
    public void Tone_plays_through_drift_limiter_and_reference_tap()
    {
        var clock = new TestClock();
        using var buffer = Buffer(clock);
        PushRun(buffer, new ToneEncoder(), 0, 10);
        var metrics = new AudioQualityMetrics();
        var reference = new FloatFrameQueue(VoiceProcessingFormat.FrameSamples, 64);
        var limiter = new MasterLimiterSampleProvider(new AdaptiveDriftSampleProvider(buffer), metrics);
        var tap = new RenderReferenceTapSampleProvider(limiter, reference, metrics);

        var output = ReadFrames(tap, 8);

        Assert.InRange(Rms(output, 1920), 0.2f, 0.5f);
        Assert.All(output, sample => Assert.InRange(sample, -limiter.Ceiling, limiter.Ceiling));
        Assert.Equal(16, reference.Count);
        var snapshot = buffer.GetSnapshot();
        Assert.True(snapshot.NormalDecodedFrames >= 7);
        Assert.Equal(0, snapshot.PlcDecodedFrames);
        Assert.True(metrics.Snapshot().OutputPeak > 0.2f);
    }

    [Fact]
    public void One_lost_packet_is_recovered_by_forward_fec()
    {
        using var buffer = Buffer(new TestClock());
        PushRun(buffer, new ToneEncoder(), 0, 8, 3);

        var output = ReadFrames(buffer, 6);

        var snapshot = buffer.GetSnapshot();
        Assert.Equal(1, snapshot.FecDecodeAttempts);
        Assert.Equal(0, snapshot.PlcDecodedFrames);
        Assert.Equal(5, snapshot.NormalDecodedFrames);
        Assert.True(Rms(output[(3 * 960)..(4 * 960)]) > 0.1f);
    }

    [Fact]
    public void Several_lost_packets_conceal_then_rebuffer_until_a_new_run()
    {
        var clock = new TestClock();
        using var buffer = Buffer(clock);
        var tone = new ToneEncoder();
        PushRun(buffer, tone, 0, 3);

        ReadFrames(buffer, 3 + Options.MaxConsecutivePlc + 2);

        var snapshot = buffer.GetSnapshot();
        Assert.Equal(3, snapshot.NormalDecodedFrames);
        Assert.Equal(Options.MaxConsecutivePlc, snapshot.PlcDecodedFrames);
        Assert.Equal(Options.MaxConsecutivePlc, snapshot.BufferUnderruns);
        Assert.Equal(1, snapshot.Rebuffers);

        // After the rebuffer a later run primes playout again.
        Assert.Equal(PacketPushResult.DiscontinuityReprimed, buffer.PushAt(20, 20 * 960, AudioPacketFlags.None, tone.Next(), 20 * 960));
        PushRun(buffer, tone, 21, Options.MaxTargetFrames);
        ReadFrames(buffer, 3);
        Assert.Equal(6, buffer.GetSnapshot().NormalDecodedFrames);
    }

    [Fact]
    public void Duplicate_too_late_and_too_far_ahead_are_refused()
    {
        using var buffer = Buffer(new TestClock());
        var tone = new ToneEncoder();
        var packet = tone.Next();
        Assert.Equal(PacketPushResult.Accepted, buffer.PushAt(0, 0, AudioPacketFlags.None, packet, 0));
        Assert.Equal(PacketPushResult.Duplicate, buffer.PushAt(0, 0, AudioPacketFlags.None, packet, 0));
        Assert.Equal(PacketPushResult.TooFarAhead, buffer.PushAt(64, 64 * 960, AudioPacketFlags.None, packet, 0));
        Assert.Equal(PacketPushResult.InvalidPayload, buffer.PushAt(1, 960, AudioPacketFlags.None, ReadOnlySpan<byte>.Empty, 0));
        PushRun(buffer, tone, 1, 3);

        ReadFrames(buffer, 3);

        Assert.Equal(PacketPushResult.TooLate, buffer.PushAt(1, 960, AudioPacketFlags.None, packet, 0));
        Assert.Equal(PacketPushResult.TooFarAhead, buffer.PushAt(3 + 64, 67 * 960, AudioPacketFlags.None, packet, 0));
        var snapshot = buffer.GetSnapshot();
        Assert.Equal(1, snapshot.DuplicatePackets);
        Assert.Equal(1, snapshot.TooLatePackets);
        Assert.Equal(2, snapshot.TooFarPackets);
    }

    /// <summary>Holds its first decode until the test releases it.</summary>
    private sealed class HeldDecoder(ManualResetEventSlim entered, ManualResetEventSlim release) : IOpusFrameDecoder
    {
        private readonly ConcentusFrameDecoder _decoder = new();

        public int Decode(ReadOnlySpan<byte> packet, Span<float> pcm, int frameSamples, bool decodeFec)
        {
            entered.Set();
            release.Wait();
            return _decoder.Decode(packet, pcm, frameSamples, decodeFec);
        }

        public void ResetState() => _decoder.ResetState();
        public void Dispose() => _decoder.Dispose();
    }

    [Fact]
    public async Task A_reset_during_a_read_leaves_no_frame_of_the_old_stream()
    {
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        using var buffer = new PeerJitterBuffer(new HeldDecoder(entered, release), Options, new TestClock());
        PushRun(buffer, new ToneEncoder(), 0, 10);

        var reading = Task.Run(() => buffer.Read(new float[480], 0, 480));
        entered.Wait();
        var resetting = Task.Run(buffer.Reset);
        await Task.Delay(100);
        release.Set();
        await Task.WhenAll(reading, resetting);

        var next = new float[480];
        Assert.Equal(480, buffer.Read(next, 0, 480));
        Assert.All(next, sample => Assert.Equal(0f, sample));
    }

    [Fact]
    public void Reordered_arrivals_play_in_sequence_order()
    {
        using var buffer = Buffer(new TestClock());
        var tone = new ToneEncoder();
        var packets = Enumerable.Range(0, 4).Select(_ => tone.Next()).ToArray();
        foreach (var seq in new uint[] { 0, 2, 1, 3 })
            buffer.PushAt(seq, seq * 960, AudioPacketFlags.None, packets[seq], 0);

        ReadFrames(buffer, 4);

        var snapshot = buffer.GetSnapshot();
        Assert.Equal(1, snapshot.ReorderedPackets);
        Assert.Equal(4, snapshot.NormalDecodedFrames);
        Assert.Equal(0, snapshot.FecDecodeAttempts + snapshot.PlcDecodedFrames);
    }

    [Fact]
    public void A_talkspurt_start_resyncs_a_stream_that_jumped()
    {
        using var buffer = Buffer(new TestClock());
        var tone = new ToneEncoder();
        PushRun(buffer, tone, 0, 4);
        ReadFrames(buffer, 3);

        Assert.Equal(PacketPushResult.DiscontinuityReprimed,
            buffer.PushAt(1000, 1000 * 960, AudioPacketFlags.TalkspurtStart, tone.Next(), 1000 * 960));
        PushRun(buffer, tone, 1001, 4);
        var output = ReadFrames(buffer, 3);

        var snapshot = buffer.GetSnapshot();
        Assert.Equal(1, snapshot.ControlledResyncs);
        Assert.Equal(1004u, snapshot.HighestSequence);
        Assert.Equal(6, snapshot.NormalDecodedFrames);
        Assert.True(Rms(output, 960) > 0.1f);
    }

    [Fact]
    public void A_talkspurt_start_resets_the_decoder_once_not_again_on_the_next_frame()
    {
        using var buffer = Buffer(new TestClock());
        var tone = new ToneEncoder();
        var packets = Enumerable.Range(0, 4).Select(_ => tone.Next()).ToArray();
        for (var seq = 0u; seq < 4; seq++)
            buffer.PushAt(seq, seq * 960, seq == 0 ? AudioPacketFlags.TalkspurtStart : AudioPacketFlags.None, packets[seq], 0);

        var output = ReadFrames(buffer, 4);

        using var reference = new ConcentusFrameDecoder();
        var expected = new float[4 * 960];
        for (var frame = 0; frame < 4; frame++) reference.Decode(packets[frame], expected.AsSpan(frame * 960, 960), 960, false);
        Assert.Equal(expected, output);
    }

    [Fact]
    public void Sequence_and_timestamp_wrap_at_32_bits()
    {
        using var buffer = Buffer(new TestClock());
        var tone = new ToneEncoder();
        for (var i = 0; i < 4; i++)
        {
            var seq = unchecked(uint.MaxValue - 1 + (uint)i);
            var ts = unchecked(uint.MaxValue - 959 - 960 + (uint)(i * 960));
            Assert.Equal(PacketPushResult.Accepted, buffer.PushAt(seq, ts, AudioPacketFlags.None, tone.Next(), 0));
        }

        ReadFrames(buffer, 4);

        var snapshot = buffer.GetSnapshot();
        Assert.Equal(4, snapshot.NormalDecodedFrames);
        Assert.Equal(1u, snapshot.HighestSequence);
        Assert.Equal(PacketPushResult.AmbiguousSequence, buffer.PushAt(1u + (1u << 31), 0, AudioPacketFlags.None, tone.Next(), 0));
    }

    [Fact]
    public void TryUnwrap32_picks_the_nearest_candidate_and_refuses_the_half_window()
    {
        Assert.True(PeerJitterBuffer.TryUnwrap32(0, uint.MaxValue, out var forward));
        Assert.Equal(1L << 32, forward);
        Assert.True(PeerJitterBuffer.TryUnwrap32(uint.MaxValue, 1L << 32, out var backward));
        Assert.Equal(uint.MaxValue, backward);
        Assert.True(PeerJitterBuffer.TryUnwrap32(5, 3, out var near));
        Assert.Equal(5, near);
        Assert.False(PeerJitterBuffer.TryUnwrap32(1u << 31, 0, out _));
        Assert.False(PeerJitterBuffer.TryUnwrap32(0, 1L << 31, out _));
    }

    [Fact]
    public void Drift_correction_speeds_up_when_the_buffer_runs_deep()
    {
        using var buffer = Buffer(new TestClock());
        PushRun(buffer, new ToneEncoder(), 0, 40);
        var drift = new AdaptiveDriftSampleProvider(buffer);

        var output = ReadFrames(drift, 10);

        Assert.True(drift.CurrentRate > 1.0);
        Assert.True(drift.CurrentRate <= 1.0 + AdaptiveDriftSampleProvider.MaximumCorrection);
        Assert.True(Rms(output, 960) > 0.2f);
    }
}
