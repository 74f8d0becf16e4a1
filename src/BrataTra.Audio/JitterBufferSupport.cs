/*
 * Defines the jitter buffer's settings and statistics records, a monotonic clock that counts in 48
 * kHz sample ticks from Stopwatch timestamps, and an Opus frame decoder that forwards every call
 * to a Concentus decoder. With the defaults, a frame of 960 samples at 48,000 Hz lasts 20 ms.
 */
using System.Diagnostics;

namespace BrataTra.Audio;

public readonly record struct JitterBufferOptions(
    int SampleRate = 48_000,
    int FrameSamples = 960,
    int CapacityPackets = 64,
    int InitialTargetFrames = 3,
    int MinTargetFrames = 2,
    int MaxTargetFrames = 8,
    int MaxConsecutivePlc = 5,
    int StableFramesBeforeShrink = 500,
    int MaxPacketBytes = 1_275)
{
    /// <summary>
    /// A default(JitterBufferOptions) has every field zero, because parameter defaults apply only
    /// through the constructor, so this property gives the filled-in set.
    /// </summary>
    public static JitterBufferOptions Default { get; } = new(48_000, 960, 64, 3, 2, 8, 5, 500, 1_275);
}

public readonly record struct JitterBufferSnapshot(
    long ReceivedPackets,
    long DuplicatePackets,
    long TooLatePackets,
    long TooFarPackets,
    long ReorderedPackets,
    long NormalDecodedFrames,
    long FecDecodeAttempts,
    long PlcDecodedFrames,
    long DtxSilenceFrames,
    long PrimingSilenceFrames,
    long BufferUnderruns,
    long Rebuffers,
    long ControlledResyncs,
    long DecodeErrors,
    int BufferedPackets,
    int TargetFrames,
    int OutputLeadFrames,
    uint HighestSequence,
    double JitterMs,
    double BufferedMs,
    float LastFrameRms);

public sealed class StopwatchAudioClock : IMonotonicAudioClock
{
    public long Now48k
    {
        get
        {
            var ticks = Stopwatch.GetTimestamp();
            var seconds = ticks / Stopwatch.Frequency;
            var remainder = ticks % Stopwatch.Frequency;
            // Splitting the ticks into whole seconds and a remainder keeps ticks*48,000 from
            // overflowing; with Frequency 10,000,000 and 25,000,000 ticks this gives 96,000 +
            // 24,000 = 120,000, and checked throws rather than wrapping.
            return checked(seconds * 48_000 + remainder * 48_000 / Stopwatch.Frequency);
        }
    }
}

public sealed class ConcentusFrameDecoder : IOpusFrameDecoder, IDisposable
{
    private readonly Concentus.IOpusDecoder _decoder;

    public ConcentusFrameDecoder(int sampleRate = 48_000, int channels = 1)
    {
        _decoder = Concentus.OpusCodecFactory.CreateDecoder(sampleRate, channels);
    }

    public int Decode(ReadOnlySpan<byte> packet, Span<float> pcm, int frameSamples, bool decodeFec)
        => _decoder.Decode(packet, pcm, frameSamples, decodeFec);

    public void ResetState() => _decoder.ResetState();
    public void Dispose() => _decoder.Dispose();
}
