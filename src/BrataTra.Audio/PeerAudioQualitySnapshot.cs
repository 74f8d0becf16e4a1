/*
 * Carries one peer's receive counters, jitter, buffer depth and highest sequence number as an
 * immutable value with value equality.
 */
namespace BrataTra.Audio;

public readonly record struct PeerAudioQualitySnapshot(
    int UserId,
    long ReceivedPackets,
    long ReceivedBytes,
    long SequenceGaps,
    long LateOrDuplicatePackets,
    long ReorderedPackets,
    long FecFrames,
    long PlcFrames,
    long BufferUnderruns,
    long ControlledResyncs,
    double JitterMs,
    double BufferedMs,
    uint HighestSequence);
