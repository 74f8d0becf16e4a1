namespace BrataTra.Shared;

/// <summary>
/// Sender-to-receiver path selection for audio.
/// </summary>
public record AudioRouteState(
    int UserId,
    AudioRoute Route,
    long Generation,
    long ChannelGeneration = 0);

/// <summary>
/// Receiver-to-sender audio health summary.
/// </summary>
public record AudioReceiverReport(
    int ReporterId,
    int SourceId,
    uint HighestSequence,
    long ReceivedPackets,
    long LostPackets,
    long LatePackets,
    long ReorderedPackets,
    long FecFrames,
    long PlcFrames,
    long BufferUnderruns,
    double JitterMs,
    double BufferedMs);
