using System;

namespace BrataTra.Audio;

/// <summary>
/// Computes contiguous RTP media timestamps for audio frames emitted by one
/// outgoing sender stream.
/// </summary>
public sealed class AudioMediaTimeline
{
    private uint _nextTimestamp48k;

    public uint NextTimestamp48k => _nextTimestamp48k;

    /// <summary>
    /// Starts a new media session. If <paramref name="continuingSession"/> is
    /// false, the timeline is deliberately returned to zero.
    /// </summary>
    public void BeginSession(bool continuingSession)
    {
        // A continuing session keeps counting so its timestamps stay contiguous.
        if (!continuingSession)
            _nextTimestamp48k = 0;
    }

    /// <summary>
    /// Returns the timestamp for the supplied frame duration, then advances by
    /// that same duration. The 32-bit timestamp is allowed to wrap.
    /// </summary>
    public uint AdvanceFrame(ushort durationSamples48k)
    {
        // A zero duration would hand out the same timestamp twice.
        if (durationSamples48k == 0)
            throw new ArgumentOutOfRangeException(nameof(durationSamples48k));

        uint timestamp = _nextTimestamp48k;
        unchecked
        {
            // Wraps past the uint maximum: 4294967040 + 960 gives 704 rather than throwing an
            // overflow exception.
            _nextTimestamp48k = timestamp + durationSamples48k;
        }
        return timestamp;
    }
}
