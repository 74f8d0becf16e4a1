/*
 * Limits the playback mix by passing samples through a delay line while the gain follows the
 * undelayed input, so gain is already reduced when a peak leaves the delay. Gain drops at once to
 * whatever brings the loudest incoming sample to the ceiling. It then holds for the length of the
 * delay and afterwards rises back toward 1 exponentially, and a final clamp bounds every output
 * sample. One gain value is shared by all interleaved channels. Once the source ends, zeros are
 * pushed through to flush the delayed tail, and each Read reports its peak and limited count to
 * the optional metrics.
 */
using System.Numerics;

using NAudio.Wave;

namespace BrataTra.Audio;

/// <summary>
/// A small feed-forward limiter for the local playback mix. It keeps the
/// native playback device away from hard digital clipping.
/// </summary>
public sealed class MasterLimiterSampleProvider : ISampleProvider
{
    public const float DefaultCeilingDb = -1f;

    private readonly ISampleProvider _source;
    private readonly AudioQualityMetrics? _metrics;
    private readonly float[] _delay;
    private readonly float _ceiling;
    private readonly float _releaseCoefficient;

    private int _delayIndex;
    private int _holdSamples;
    private long _limitedSamples;
    private float _gain = 1;
    private float _lastOutputPeak;
    /// <summary>
    /// -1 means the source is still live. A value of 0 or more counts the zero samples still to
    /// emit, and once it reaches 0, Read returns 0 from then on.
    /// </summary>
    private int _tailRemaining = -1;

    /// <param name="lookAheadMilliseconds">
    /// Delay that lets the gain fall before a peak reaches the output.
    /// It is reported by <see cref="LatencySamples"/>.
    /// </param>
    /// <param name="releaseMilliseconds">
    /// Time for gain to return to unity once the detected peak has subsided.
    /// </param>
    public MasterLimiterSampleProvider(
        ISampleProvider source,
        AudioQualityMetrics? metrics = null,
        float ceilingDb = DefaultCeilingDb,
        double lookAheadMilliseconds = 5,
        double releaseMilliseconds = 80)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat)
        {
            throw new ArgumentException(
                "The limiter requires IEEE-float samples.",
                nameof(source));
        }

        if (lookAheadMilliseconds is <= 0 or > 50)
        {
            throw new ArgumentOutOfRangeException(nameof(lookAheadMilliseconds));
        }

        if (releaseMilliseconds is <= 0 or > 2000)
        {
            throw new ArgumentOutOfRangeException(nameof(releaseMilliseconds));
        }

        if (ceilingDb is > 0 or < -24)
        {
            throw new ArgumentOutOfRangeException(nameof(ceilingDb));
        }

        _source = source;
        _metrics = metrics;
        // Example: -1 dB gives 10^(-0.05), about 0.891.
        _ceiling = MathF.Pow(10, ceilingDb / 20);
        // Delay and release are measured in interleaved samples, not frames. Example: 48 kHz
        // stereo with 5 ms look-ahead gives 96000 × 0.005 = 480 samples. The Max keeps at least
        // one sample per channel.
        int channelSamples = checked(
            source.WaveFormat.SampleRate * source.WaveFormat.Channels);
        int delaySamples = Math.Max(
            source.WaveFormat.Channels,
            (int)Math.Ceiling(channelSamples * lookAheadMilliseconds / 1000));
        _delay = new float[delaySamples];
        // Per-sample decay factor for the distance from unity gain. Example: 80 ms at 96000
        // samples per second gives a time constant of 7680 samples.
        _releaseCoefficient = MathF.Exp(-1f / (float)(
            channelSamples * releaseMilliseconds / 1000));
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public float Ceiling => _ceiling;

    public int LatencySamples => _delay.Length;

    public long LimitedSamples => Interlocked.Read(in _limitedSamples);

    public float LastOutputPeak => Volatile.Read(in _lastOutputPeak);

    public int Read(float[] buffer, int offset, int count)
    {
        int read;
        if (_tailRemaining >= 0)
        {
            read = Math.Min(count, _tailRemaining);
            if (read == 0)
            {
                return 0;
            }

            Array.Clear(buffer, offset, read);
            _tailRemaining -= read;
        }
        else
        {
            read = _source.Read(buffer, offset, count);
            if (read == 0)
            {
                // Once the source runs dry, one delay length of zeros is emitted so the last real
                // samples reach the output. Example: a 480-sample delay read with count 300
                // returns 300, then 180, then 0.
                _tailRemaining = _delay.Length;
                read = Math.Min(count, _tailRemaining);
                if (read == 0)
                {
                    return 0;
                }

                Array.Clear(buffer, offset, read);
                _tailRemaining -= read;
            }
        }

        float outputPeak = 0;
        int limited = 0;
        for (int offsetIndex = 0; offsetIndex < read; offsetIndex++)
        {
            int index = offset + offsetIndex;
            // NaN and infinities are treated as silence so they cannot poison the gain or the
            // delay line.
            float input = float.IsFinite(buffer[index]) ? buffer[index] : 0;
            float magnitude = MathF.Abs(input);
            float desiredGain = magnitude > _ceiling
                ? _ceiling / magnitude
                : 1;

            // Attack is instant. The hold is reset to the delay length, so gain stays down until
            // the triggering sample has left the delay.
            if (desiredGain < _gain)
            {
                _gain = desiredGain;
                _holdSamples = _delay.Length;
            }
            else if (_holdSamples > 0)
            {
                _holdSamples--;
            }
            else
            {
                // Release shrinks the distance from 1 by the coefficient each sample, and snaps to
                // exactly 1 near unity so the release ends.
                _gain = 1 - (1 - _gain) * _releaseCoefficient;
                if (_gain > 0.999999f)
                {
                    _gain = 1;
                }
            }

            // The slot is read before it is overwritten, so output lags input by exactly
            // _delay.Length samples.
            float delayed = _delay[_delayIndex];
            _delay[_delayIndex] = input;
            if (++_delayIndex == _delay.Length)
            {
                _delayIndex = 0;
            }

            float output = delayed * _gain;
            output = float.Clamp(output, -_ceiling, _ceiling);
            buffer[index] = output;

            float outputMagnitude = MathF.Abs(output);
            if (outputMagnitude > outputPeak)
            {
                outputPeak = outputMagnitude;
            }
            // Counts samples leaving while gain is reduced, skipping exact zeros such as the
            // flushed tail.
            if (_gain < 0.999999f && delayed != 0)
            {
                limited++;
            }
        }

        if (limited > 0)
        {
            Interlocked.Add(ref _limitedSamples, limited);
        }

        Volatile.Write(ref _lastOutputPeak, outputPeak);
        // The metrics receive this buffer's peak only, not a running maximum.
        _metrics?.RecordOutput(outputPeak, limited);
        return read;
    }
}
