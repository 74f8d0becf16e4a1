using System.Buffers.Binary;
using Concentus;
using Concentus.Enums;
using NAudio.Wave;

namespace BrataTra.Audio.Tests;

/// <summary>A finite mono 48 kHz source of one constant value.</summary>
internal sealed class ConstantSource(float value, int samples) : ISampleProvider
{
    private int _left = samples;

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 1);

    public int Read(float[] buffer, int offset, int count)
    {
        var read = Math.Min(count, _left);
        Array.Fill(buffer, value, offset, read);
        _left -= read;
        return read;
    }
}

public class ProcessingTests
{
    [Fact]
    public void Limiter_holds_the_ceiling_after_its_look_ahead_and_plays_a_tail()
    {
        var metrics = new AudioQualityMetrics();
        var limiter = new MasterLimiterSampleProvider(new ConstantSource(2f, 4800), metrics);
        var output = new float[4800];

        Assert.Equal(4800, limiter.Read(output, 0, output.Length));

        Assert.Equal(240, limiter.LatencySamples);
        Assert.All(output[..240], sample => Assert.Equal(0f, sample));
        Assert.All(output[240..], sample => Assert.Equal(limiter.Ceiling, sample, 3));
        Assert.Equal(4800 - 240, limiter.LimitedSamples);
        Assert.Equal(4800 - 240, metrics.Snapshot().OutputLimitedSamples);
        Assert.Equal(limiter.Ceiling, metrics.Snapshot().OutputPeak, 3);

        var tail = new float[1000];
        Assert.Equal(240, limiter.Read(tail, 0, tail.Length));
        Assert.Equal(limiter.Ceiling, tail[0], 3);
        Assert.Equal(0, limiter.Read(tail, 0, tail.Length));
    }

    [Fact]
    public void Reference_tap_counts_drops_and_latest_read_counts_discards()
    {
        var metrics = new AudioQualityMetrics();
        var queue = new FloatFrameQueue(480, 2);
        var tap = new RenderReferenceTapSampleProvider(new ConstantSource(0.25f, 4 * 480), queue, metrics);
        var buffer = new float[4 * 480];

        var before = System.Diagnostics.Stopwatch.GetTimestamp();
        Assert.Equal(buffer.Length, tap.Read(buffer, 0, buffer.Length));
        Assert.Equal(2, queue.DroppedFrames);
        Assert.Equal(2, metrics.Snapshot().RenderReferenceDrops);

        var frame = new float[480];
        Assert.True(queue.TryReadLatest(frame, out var timestamp));
        metrics.RecordRenderReferenceDiscards(queue.DiscardedFrames);
        Assert.InRange(timestamp, before, System.Diagnostics.Stopwatch.GetTimestamp());
        Assert.All(frame, sample => Assert.Equal(0.25f, sample));
        Assert.Equal(1, metrics.Snapshot().RenderReferenceDiscards);
        Assert.False(queue.TryRead(frame));
        Assert.Throws<ArgumentException>(() => new RenderReferenceTapSampleProvider(
            new MonoAt(16_000), queue));
    }

    private sealed class MonoAt(int rate) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);
        public int Read(float[] buffer, int offset, int count) => 0;
    }

    [Fact]
    public void Voice_processing_runs_natively_on_the_apm_stand_in()
    {
        using var backend = WebRtcApmBackend.CreateOrFallback();
        var input = Enumerable.Range(0, 480).Select(i => MathF.Sin(i / 10f) * 0.5f).ToArray();
        var output = new float[480];

        Assert.Equal(VoiceProcessingBackendKind.WebRtcApm, backend.Kind);
        Assert.True(backend.ProcessReverse(input));
        Assert.True(backend.ProcessCapture(input, output, 20));
        Assert.Equal(input, output);
        Assert.Throws<ArgumentException>(() => backend.ProcessCapture(new float[960], new float[960], 0));
    }

    private sealed class FailingSession(int error) : IWebRtcApmNativeSession
    {
        public int ProcessCapture(IntPtr source, IntPtr destination, int delay) => error;
        public int ProcessReverse(IntPtr source, IntPtr destination) => error;
        public void Dispose() { }
    }

    [Fact]
    public void Voice_processing_falls_back_to_pass_through()
    {
        using var failing = WebRtcApmBackend.CreateOrFallback(null, _ => new FailingSession(-11));
        var input = Enumerable.Repeat(2f, 480).ToArray();
        var output = new float[480];

        Assert.False(failing.ProcessCapture(input, output, 0));
        Assert.Equal(VoiceProcessingBackendKind.PassThrough, failing.Kind);
        Assert.Equal(-11, failing.LastNativeErrorCode);
        Assert.Contains("-11", failing.UnavailableReason);
        Assert.Equal(input, output);
        Assert.False(failing.ProcessReverse(input));

        using var missing = WebRtcApmBackend.CreateOrFallback(null, _ => throw new DllNotFoundException("apm"));
        Assert.False(missing.IsAvailable);
        Assert.Contains("DllNotFoundException", missing.UnavailableReason);
        Assert.Throws<InvalidOperationException>(() => WebRtcApmBackend.CreateOrFallback(null, _ => throw new InvalidOperationException()));
    }

    [Fact]
    public void Microphone_gain_clamps_its_trim_and_limits_at_the_ceiling()
    {
        var gain = new MicrophoneGain();
        gain.SetGainDb(100);
        Assert.Equal(MathF.Pow(10, 30 / 20f), gain.LinearGain, 3);
        var pcm = Enumerable.Repeat((short)8000, 480).ToArray();

        gain.Process(pcm);

        Assert.All(pcm, sample => Assert.InRange(sample, 29_000, (short)MathF.Round(gain.Ceiling * 32767)));
        Assert.Equal(480, gain.LimitedSamples);

        gain.SetGainDb(-6);
        gain.Reset();
        var quiet = new short[] { 1000, -1000 };
        gain.Process(quiet);
        Assert.Equal(new short[] { 1000, -1000 }, quiet);
    }

    [Fact]
    public void Pcm16_queue_joins_bytes_in_any_split_and_drops_when_full()
    {
        var queue = new Pcm16FrameQueue(4, 2);
        var bytes = new byte[24];
        for (var i = 0; i < 12; i++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), (short)(i * 1000 - 3000));

        Assert.Equal(0, queue.Write(bytes.AsSpan(0, 3)));
        Assert.Equal(1, queue.Write(bytes.AsSpan(3, 6)));
        Assert.Equal(1, queue.Write(bytes.AsSpan(9, 15)));

        Assert.Equal(1, queue.DroppedFrames);
        var frame = new short[4];
        Assert.True(queue.TryRead(frame));
        Assert.Equal(new short[] { -3000, -2000, -1000, 0 }, frame);
        Assert.True(queue.TryRead(frame));
        Assert.Equal(new short[] { 1000, 2000, 3000, 4000 }, frame);
        Assert.False(queue.TryRead(frame));
    }

    [Fact]
    public void Quality_metrics_track_a_call_and_format_it()
    {
        var metrics = new AudioQualityMetrics();
        metrics.BeginCall(32_000);
        metrics.RecordCapturedFrame(0.3f, 0.9f, 2);
        metrics.RecordEncodedPacket(80);
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        var ms = System.Diagnostics.Stopwatch.Frequency / 1000;
        metrics.RecordReceivedPacket(5, 10, 60, start);
        metrics.RecordReceivedPacket(5, 13, 60, start + 100 * ms);
        metrics.RecordReceivedPacket(5, 12, 60, start + 110 * ms);
        metrics.RecordReceivedPacket(5, 13, 60, start + 120 * ms);

        var snapshot = metrics.Snapshot();
        Assert.True(snapshot.IsActive);
        Assert.Equal(4, snapshot.ReceivedPackets);
        Assert.Equal(2, snapshot.SequenceGaps);
        Assert.Equal(2, snapshot.LateOrDuplicatePackets);
        Assert.Equal(1, snapshot.ReorderedPackets);
        Assert.Equal(40 / 16.0, snapshot.JitterMs, 1);
        Assert.Equal(13u, snapshot.Peers.Single().HighestSequence);
        var line = AudioQualityMetrics.FormatLogLine(snapshot, "p2p", "udp", null);
        Assert.Contains("bitrate=32000; tx=1/80B", line);
        Assert.Contains("ping=n/a", line);
        Assert.Contains("inputClip=2", line);

        metrics.UpdatePeerPlayback(5, default(JitterBufferSnapshot) with { FecDecodeAttempts = 1, PlcDecodedFrames = 2, BufferedMs = 60 });
        Assert.Equal(3, metrics.Snapshot().SequenceGaps);
        Assert.Equal(60, metrics.Snapshot().BufferedMs);
        metrics.EndCall();
        Assert.False(metrics.Snapshot().IsActive);
    }

    [Fact]
    public void Opus_policy_degrades_after_two_bad_reports_and_recovers_one_step_after_eight_good()
    {
        var policy = new AdaptiveOpusPolicy();
        var bad = new OpusNetworkFeedback(8, 10, 0);
        var good = new OpusNetworkFeedback(0, 5, 0);
        Assert.Equal(VoiceOpusProfile.Balanced, AdaptiveOpusPolicy.Classify(new OpusNetworkFeedback(1, 0, 0)));
        Assert.Equal(VoiceOpusProfile.Resilient, AdaptiveOpusPolicy.Classify(new OpusNetworkFeedback(0, 0, 1)));

        Assert.False(policy.Observe(bad));
        Assert.True(policy.Observe(bad));
        Assert.Equal(VoiceOpusProfile.Resilient, policy.CurrentProfile);
        for (var i = 0; i < 7; i++) Assert.False(policy.Observe(good));
        Assert.True(policy.Observe(good));
        Assert.Equal(VoiceOpusProfile.Balanced, policy.CurrentProfile);

        var encoder = OpusCodecFactory.CreateEncoder(48_000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        OpusVoiceProfiles.Apply(encoder, policy.CurrentProfile);
        Assert.Equal(38_000, encoder.Bitrate);
        Assert.True(encoder.UseInbandFEC);
        Assert.Equal(5, encoder.PacketLossPercent);
        Assert.Equal(OpusSignal.OPUS_SIGNAL_VOICE, encoder.SignalType);
    }

    [Fact]
    public void Media_timeline_advances_by_each_frame_and_wraps()
    {
        var timeline = new AudioMediaTimeline();
        Assert.Equal(0u, timeline.AdvanceFrame(960));
        Assert.Equal(960u, timeline.AdvanceFrame(480));
        timeline.BeginSession(continuingSession: true);
        Assert.Equal(1440u, timeline.NextTimestamp48k);
        timeline.BeginSession(continuingSession: false);
        Assert.Equal(0u, timeline.NextTimestamp48k);
        Assert.Throws<ArgumentOutOfRangeException>(() => timeline.AdvanceFrame(0));

        uint last = 0;
        for (long i = 0; i <= uint.MaxValue / 60_000; i++) last = timeline.AdvanceFrame(60_000);
        Assert.Equal(unchecked(last + 60_000u), timeline.NextTimestamp48k);
        Assert.True(timeline.NextTimestamp48k < last);
    }
}
