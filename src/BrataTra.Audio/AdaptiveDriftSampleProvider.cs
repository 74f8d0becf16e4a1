/*
 * Resamples a mono float stream at a rate kept within 0.5% of unity so a jitter buffer drifts back
 * toward its target depth. Each Read tells the source its frame lead, steers the rate from a
 * buffer snapshot, then interpolates linearly between adjacent ring samples, refilling through
 * EnsureSamples; underruns become silence, so Read always returns the full count.
 */
using System;
using System.Threading;
using NAudio.Wave;

namespace BrataTra.Audio;

/// <summary>
/// Uniformly adjusts playout by up to +/-0.5% when a peer's output clock
/// drifts away from the local device clock.
/// </summary>
public sealed class AdaptiveDriftSampleProvider : ISampleProvider
{
    public const double MaximumCorrection = 0.005;

    private readonly IAdaptivePlayoutSource _source;
    private readonly float[] _ring;
    private int _head;
    private int _bufferedSamples;
    private double _phase;
    private double _rate = 1.0;

    public AdaptiveDriftSampleProvider(IAdaptivePlayoutSource source, int ringSamples = 2048)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        if (source.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat ||
            source.WaveFormat.Channels != 1)
        {
            throw new ArgumentException(
                "Drift correction requires mono IEEE-float PCM.",
                nameof(source));
        }
        // Refills stop once two samples are buffered, so nearly the whole ring serves as free
        // space for each pull from the source.
        if (ringSamples < 1024)
            throw new ArgumentOutOfRangeException(nameof(ringSamples));
        _ring = new float[ringSamples];
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Diagnostics only; individual outputs need not share a clock.</summary>
    public double CurrentRate => Volatile.Read(ref _rate);

    public int Read(float[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
            throw new ArgumentOutOfRangeException(nameof(offset));
        if (count == 0) return 0;

        // One frame is 20 ms of samples, e.g. 960 at 48 kHz; a 1920-sample read then asks for
        // (1920 + 959) / 960 = 2 frames of lead.
        int frameSamples = Math.Max(1, WaveFormat.SampleRate / 50);
        _source.SetOutputLeadFrames(Math.Max(1, (count + frameSamples - 1) / frameSamples));

        var snapshot = _source.GetSnapshot();
        UpdateRate(snapshot);

        for (int i = 0; i < count; i++)
        {
            EnsureSamples(2, frameSamples);
            float left = _ring[_head];
            float right = _ring[(_head + 1) % _ring.Length];
            buffer[offset + i] = left + (right - left) * (float)_phase;

            // Phase stays below 1 after each step and the rate is at most 1.005, so at most two
            // samples are consumed here, never more than the two EnsureSamples guaranteed.
            _phase += _rate;
            int advanced = (int)_phase;
            if (advanced > 0)
            {
                _phase -= advanced;
                _head = (_head + advanced) % _ring.Length;
                _bufferedSamples -= advanced;
            }
        }
        return count;
    }

    private void UpdateRate(in JitterBufferSnapshot snapshot)
    {
        double frameMs = 1000.0 * Math.Max(1, WaveFormat.SampleRate / 50) /
            WaveFormat.SampleRate;
        // Excess is buffered frames over target: 80 ms at 20 ms frames with a target of 2 gives 4
        // - 2 = 2, which selects faster playout.
        int excess = (int)Math.Round(Math.Max(0, snapshot.BufferedMs) / frameMs) -
            snapshot.TargetFrames;

        double target = excess >= 2
            ? 1.0 + MaximumCorrection
            : excess <= -1 && snapshot.NormalDecodedFrames > 0
                ? 1.0 - MaximumCorrection
                : 1.0;
        // Moves 8% of the gap per Read: from 1.0 toward 1.005 the first step gives 1.0004. Slowing
        // is chosen only while normally decoded frames are present.
        _rate += (target - _rate) * 0.08;
        _rate = Math.Clamp(_rate, 1.0 - MaximumCorrection, 1.0 + MaximumCorrection);
    }

    private void EnsureSamples(int required, int maxRead)
    {
        while (_bufferedSamples < required)
        {
            int write = (_head + _bufferedSamples) % _ring.Length;
            int contiguous = Math.Min(_ring.Length - write, _ring.Length - _bufferedSamples);
            int read = Math.Min(maxRead, contiguous);
            int copied = _source.Read(_ring, write, read);

            // Underrun is translated into measurable silence here. It must not
            // let the selected output clock outrun peers producing real audio.
            if (copied <= 0)
            {
                _ring[write] = 0f;
                copied = 1;
            }
            _bufferedSamples += copied;
        }
    }
}
