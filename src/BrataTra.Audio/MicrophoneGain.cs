/*
 * Boosts 16-bit PCM in place by a user-set 0–30 dB and keeps the result below a -1 dBFS ceiling.
 * It uses an instant-attack, exponential-release envelope with no look-ahead, and rounds back to
 * short once per sample. Process reads the gain once per call, so a SetGainDb from another thread
 * takes effect on the next buffer. When the gain is 1 and the envelope has fully released, samples
 * are left untouched.
 */
using System.Numerics;

namespace BrataTra.Audio;

/// <summary>
/// Applies a bounded microphone trim before echo cancellation and quantizes the
/// result only once. All members are safe for one capture callback writer,
/// a UI gain writer and a metrics reader to use concurrently.
/// </summary>
public sealed class MicrophoneGain
{
    public const int MaximumDb = 30;
    public const float CeilingDb = -1;

    private readonly float _releaseCoefficient;

    private readonly float _ceiling = MathF.Pow(10, CeilingDb / 20);
    private float _linearGain = 1;
    private float _envelope = 1;
    private long _limitedSamples;

    /// <param name="releaseMilliseconds">
    /// Time for the internal limiter to release after an excessive trim ends.
    /// </param>
    public MicrophoneGain(int sampleRate = 48_000, double releaseMilliseconds = 50)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        if (releaseMilliseconds is <= 0 or > 2000)
        {
            throw new ArgumentOutOfRangeException(nameof(releaseMilliseconds));
        }

        _releaseCoefficient = MathF.Exp(
            -1f / (float)(sampleRate * releaseMilliseconds / 1000));
    }

    public float Ceiling => _ceiling;

    public float LinearGain => Volatile.Read(in _linearGain);

    public long LimitedSamples => Interlocked.Read(in _limitedSamples);

    public void SetGainDb(int gainDb)
    {
        gainDb = Math.Clamp(gainDb, 0, MaximumDb);
        // Out-of-range values are clamped first, so -5 becomes 0 dB. Example: 6 dB gives 10^0.3,
        // about 1.995.
        Volatile.Write(ref _linearGain, MathF.Pow(10, gainDb / 20f));
    }

    public void Process(Span<short> pcm)
    {
        float configuredGain = Volatile.Read(in _linearGain);
        // This bypass means unity-gain audio is neither limited nor re-rounded.
        if (configuredGain == 1 && _envelope == 1)
        {
            return;
        }

        int limited = 0;
        for (int index = 0; index < pcm.Length; index++)
        {
            // Dividing by 32768 maps -32768 to exactly -1.
            float sample = pcm[index] / 32768f * configuredGain;
            float magnitude = MathF.Abs(sample);
            float desiredGain = magnitude > _ceiling
                ? _ceiling / magnitude
                : 1;

            // There is no hold here, so release starts on the very next sample that needs less
            // reduction.
            if (desiredGain < _envelope)
            {
                _envelope = desiredGain;
            }
            else
            {
                _envelope = 1 - (1 - _envelope) * _releaseCoefficient;
                if (_envelope > 0.999999f)
                {
                    _envelope = 1;
                }
            }

            // Counts every sample processed while the envelope is below 1, including samples still
            // in release.
            if (_envelope < 1)
            {
                limited++;
            }

            float limitedSample = float.Clamp(
                sample * _envelope,
                -_ceiling,
                _ceiling);
            // Scaling by 32767 keeps even a clamped value inside short range. The 0.891 ceiling
            // becomes about 29205.
            pcm[index] = (short)MathF.Round(limitedSample * 32767);
        }

        if (limited > 0)
        {
            Interlocked.Add(ref _limitedSamples, limited);
        }
    }

    /// <summary>
    /// Only the envelope is cleared; the configured gain and the limited count are kept.
    /// </summary>
    public void Reset()
    {
        _envelope = 1;
    }
}
