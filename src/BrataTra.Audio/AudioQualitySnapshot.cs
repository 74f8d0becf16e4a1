using System;
using System.Collections.Generic;

namespace BrataTra.Audio;

/// <summary>
/// Snapshot of audio quality telemetry.
/// </summary>
public sealed record AudioQualitySnapshot(
    DateTimeOffset CapturedAt,
    bool IsActive,
    int CodecBitrate,
    long CapturedFrames,
    long EncodedFrames,
    long SentPackets,
    long SentBytes,
    long AudioSendQueueDrops,
    long ReceivedPackets,
    long ReceivedBytes,
    long SequenceGaps,
    long LateOrDuplicatePackets,
    long ReorderedPackets,
    long FecFrames,
    long PlcFrames,
    long BufferUnderruns,
    long BufferOverflows,
    long CaptureQueueDrops,
    long RenderReferenceDrops,
    long RenderReferenceDiscards,
    long ControlledResyncs,
    long InputClippedSamples,
    long OutputLimitedSamples,
    float CaptureRms,
    float CapturePeak,
    float OutputPeak,
    double JitterMs,
    double BufferedMs,
    IReadOnlyList<PeerAudioQualitySnapshot> Peers);
