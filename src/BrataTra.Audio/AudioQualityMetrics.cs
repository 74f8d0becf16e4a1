/*
 * Collects call audio statistics from the capture, encode, send, receive and playback paths, and
 * can be read at any time as an immutable snapshot. Global counters are plain fields updated
 * through Interlocked and Volatile without a lock. Per-peer counters live in PeerState objects
 * keyed by user id, and each object has its own lock. RecordReceivedPacket derives gaps, late
 * packets and an arrival jitter estimate from sequence numbers, while UpdatePeerPlayback
 * overwrites those same fields with a jitter buffer's figures. BeginCall resets everything before
 * marking the call active, Snapshot sums the peers and takes their maxima, and FormatLogLine
 * renders a snapshot as one line.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace BrataTra.Audio;

public sealed class AudioQualityMetrics
{
    /// <summary>
    /// Peers are created on their first report through GetOrAdd and leave only through RemovePeer
    /// or Reset, so a report arriving after RemovePeer re-creates that peer with zeroed counters.
    /// </summary>
    private readonly ConcurrentDictionary<int, PeerState> _peers = new();

    /// <summary>
    /// 1 while a call is active and 0 otherwise; Snapshot turns any nonzero value into true.
    /// </summary>
    private int _active;
    private int _codecBitrate;
    private long _capturedFrames;
    private long _encodedFrames;
    private long _sentPackets;
    private long _sentBytes;
    private long _audioSendQueueDrops;
    private long _bufferOverflows;
    private long _captureQueueDrops;
    private long _renderReferenceDrops;
    private long _renderReferenceDiscards;
    private long _inputClippedSamples;
    private long _outputLimitedSamples;
    /// <summary>
    /// These three levels hold only the latest reported value; they are overwritten, not
    /// accumulated.
    /// </summary>
    private float _captureRms;
    private float _capturePeak;
    private float _outputPeak;

    /// <summary>
    /// Reset runs first so a new call never inherits the previous call's counters. The bitrate is
    /// stored as given, whereas SetCodecBitrate floors negatives at 0.
    /// </summary>
    public void BeginCall(int codecBitrate)
    {
        Reset();
        Volatile.Write(ref _codecBitrate, codecBitrate);
        Volatile.Write(ref _active, 1);
    }

    /// <summary>
    /// Only the active flag changes, so the totals stay readable in a snapshot taken after the
    /// call.
    /// </summary>
    public void EndCall()
    {
        Volatile.Write(ref _active, 0);
    }

    /// <summary>
    /// Each field is zeroed by its own atomic write, so a concurrent Snapshot can see some counters
    /// already cleared and others not yet. The active flag and the bitrate are left as they are.
    /// </summary>
    public void Reset()
    {
        _peers.Clear();
        Interlocked.Exchange(ref _capturedFrames, 0);
        Interlocked.Exchange(ref _encodedFrames, 0);
        Interlocked.Exchange(ref _sentPackets, 0);
        Interlocked.Exchange(ref _sentBytes, 0);
        Interlocked.Exchange(ref _audioSendQueueDrops, 0);
        Interlocked.Exchange(ref _bufferOverflows, 0);
        Interlocked.Exchange(ref _captureQueueDrops, 0);
        Interlocked.Exchange(ref _renderReferenceDrops, 0);
        Interlocked.Exchange(ref _renderReferenceDiscards, 0);
        Interlocked.Exchange(ref _inputClippedSamples, 0);
        Interlocked.Exchange(ref _outputLimitedSamples, 0);
        Volatile.Write(ref _captureRms, 0);
        Volatile.Write(ref _capturePeak, 0);
        Volatile.Write(ref _outputPeak, 0);
    }

    public void SetCodecBitrate(int bitrate)
    {
        Volatile.Write(ref _codecBitrate, Math.Max(0, bitrate));
    }

    /// <summary>
    /// Rms and peak are clamped to 0..1, so an over-range peak of 1.3 is stored as 1. A
    /// clippedSamples value of zero or less adds nothing.
    /// </summary>
    public void RecordCapturedFrame(float rms, float peak, int clippedSamples)
    {
        Interlocked.Increment(ref _capturedFrames);
        if (clippedSamples > 0)
        {
            Interlocked.Add(ref _inputClippedSamples, clippedSamples);
        }

        Volatile.Write(ref _captureRms, Math.Clamp(rms, 0f, 1f));
        Volatile.Write(ref _capturePeak, Math.Clamp(peak, 0f, 1f));
    }

    /// <summary>
    /// Each encoded frame is counted as one sent packet. A non-positive size still counts the
    /// packet but adds no bytes.
    /// </summary>
    public void RecordEncodedPacket(int bytes)
    {
        Interlocked.Increment(ref _encodedFrames);
        Interlocked.Increment(ref _sentPackets);
        if (bytes > 0)
        {
            Interlocked.Add(ref _sentBytes, bytes);
        }
    }

    public void RecordAudioSendQueueDrop()
    {
        Interlocked.Increment(ref _audioSendQueueDrops);
    }

    public void RecordReceivedPacket(
        int userId,
        uint sequence,
        int bytes,
        long arrivalTimestamp = 0)
    {
        var peer = _peers.GetOrAdd(userId, static _ => new PeerState());
        // Zero means no timestamp was supplied, so supplied values must come from
        // Stopwatch.GetTimestamp to be comparable.
        if (arrivalTimestamp == 0)
        {
            arrivalTimestamp = Stopwatch.GetTimestamp();
        }

        lock (peer.Sync)
        {
            peer.ReceivedPackets++;
            if (bytes > 0)
            {
                peer.ReceivedBytes += bytes;
            }

            // The first packet only seeds the highest sequence; gaps are measured from that point
            // on.
            if (!peer.HasHighestSequence)
            {
                peer.HasHighestSequence = true;
                peer.HighestSequence = sequence;
            }
            else
            {
                int distance = SequenceDistance(sequence, peer.HighestSequence);
                if (distance > 0)
                {
                    // Example: with highest 10, sequence 13 gives distance 3 and adds 2 gaps for
                    // 11 and 12. If 11 arrives later, it counts as late and reordered, but the gap
                    // count is not reduced.
                    if (distance > 1)
                    {
                        peer.SequenceGaps += distance - 1;
                    }

                    peer.HighestSequence = sequence;
                }
                else
                {
                    // Distance 0 repeats the highest sequence and counts only as late or
                    // duplicate. A negative distance is an older packet and counts as both late
                    // and reordered.
                    peer.LateOrDuplicatePackets++;
                    if (distance < 0)
                    {
                        peer.ReorderedPackets++;
                    }
                }
            }

            // The first packet only seeds the jitter reference and produces no jitter sample.
            if (!peer.HasArrivalSample)
            {
                peer.HasArrivalSample = true;
                peer.LastArrivalSequence = sequence;
                peer.LastArrivalTimestamp = arrivalTimestamp;
                return;
            }

            int sequenceDelta = SequenceDistance(sequence, peer.LastArrivalSequence);
            // Only packets newer than the last jitter sample feed the estimate; late, duplicate
            // and reordered packets leave it unchanged.
            if (sequenceDelta <= 0)
            {
                return;
            }

            double observedMs = Stopwatch.GetElapsedTime(
                peer.LastArrivalTimestamp,
                arrivalTimestamp).TotalMilliseconds;
            // The expected spacing is 20 ms per sequence step. Example: delta 2 with 47 ms
            // observed gives an expected 40 ms and a deviation of 7.
            double deviation = Math.Abs(observedMs - sequenceDelta * 20);
            // This is a moving average with weight 1/16. Example: jitter 4 and deviation 20 give 4
            // + 16/16 = 5.
            peer.JitterMs += (deviation - peer.JitterMs) / 16;
            peer.LastArrivalSequence = sequence;
            peer.LastArrivalTimestamp = arrivalTimestamp;
        }
    }

    public void RecordFecFrame(int userId)
    {
        // This and the next three recorders each increment one per-peer counter under that peer's
        // lock, creating the peer if it is absent.
        MutatePeer(userId, static peer => peer.FecFrames++);
    }

    public void RecordPlcFrame(int userId)
    {
        MutatePeer(userId, static peer => peer.PlcFrames++);
    }

    public void RecordBufferUnderrun(int userId)
    {
        MutatePeer(userId, static peer => peer.BufferUnderruns++);
    }

    public void RecordControlledResync(int userId)
    {
        MutatePeer(userId, static peer => peer.ControlledResyncs++);
    }

    /// <summary>
    /// Older hot-path callers may report only buffered time. Full jitter
    /// diagnostics should use <see cref="UpdatePeerPlayback(int, in JitterBufferSnapshot)"/>.
    /// </summary>
    public void SetPeerBufferedMs(int userId, double milliseconds)
    {
        // The lambda captures milliseconds, so it cannot be static and allocates a closure on
        // every call. Negative values are stored as 0.
        MutatePeer(
            userId,
            peer => peer.BufferedMs = Math.Max(0, milliseconds));
    }

    /// <summary>
    /// Replaces the peer's loss, reorder, concealment, jitter and buffer figures with the jitter
    /// buffer's cumulative values, discarding what RecordReceivedPacket and the single-counter
    /// recorders accumulated. Received packets, received bytes and sequence tracking are left
    /// untouched.
    /// </summary>
    public void UpdatePeerPlayback(int userId, in JitterBufferSnapshot snapshot)
    {
        var peer = _peers.GetOrAdd(userId, static _ => new PeerState());
        lock (peer.Sync)
        {
            // Gaps are taken here to be the frames the buffer had to conceal, counting FEC
            // attempts plus PLC frames.
            peer.SequenceGaps = snapshot.FecDecodeAttempts + snapshot.PlcDecodedFrames;
            peer.LateOrDuplicatePackets = snapshot.DuplicatePackets
                + snapshot.TooLatePackets;
            peer.ReorderedPackets = snapshot.ReorderedPackets;
            peer.FecFrames = snapshot.FecDecodeAttempts;
            peer.PlcFrames = snapshot.PlcDecodedFrames;
            peer.BufferUnderruns = snapshot.BufferUnderruns;
            peer.ControlledResyncs = snapshot.ControlledResyncs;
            peer.JitterMs = snapshot.JitterMs;
            peer.BufferedMs = snapshot.BufferedMs;
        }
    }

    public void RecordBufferOverflow()
    {
        Interlocked.Increment(ref _bufferOverflows);
    }

    /// <summary>
    /// Capture queue drops and render reference drops are both also added to _bufferOverflows, so
    /// the overflow total covers them as well as direct RecordBufferOverflow calls. Non-positive
    /// counts are ignored.
    /// </summary>
    public void RecordCaptureQueueDrops(long count)
    {
        if (count <= 0)
        {
            return;
        }

        Interlocked.Add(ref _captureQueueDrops, count);
        Interlocked.Add(ref _bufferOverflows, count);
    }

    public void RecordRenderReferenceDrops(long count)
    {
        if (count <= 0)
        {
            return;
        }

        Interlocked.Add(ref _renderReferenceDrops, count);
        Interlocked.Add(ref _bufferOverflows, count);
    }

    /// <summary>
    /// Unlike drops, discards are not added to the overflow total.
    /// </summary>
    public void RecordRenderReferenceDiscards(long count)
    {
        if (count <= 0)
        {
            return;
        }

        Interlocked.Add(ref _renderReferenceDiscards, count);
    }

    public void RecordOutput(float peak, int limitedSamples)
    {
        // The output peak is floored at 0 but not capped at 1, unlike the capture peak.
        Volatile.Write(ref _outputPeak, Math.Max(0, peak));
        if (limitedSamples > 0)
        {
            Interlocked.Add(ref _outputLimitedSamples, limitedSamples);
        }
    }

    public void RemovePeer(int userId)
    {
        _peers.TryRemove(userId, out _);
    }

    public AudioQualitySnapshot Snapshot()
    {
        // Each peer is locked separately while it is copied, so each row is self-consistent, but
        // rows are not taken at a single instant with each other or with the global counters.
        // Sorting by user id keeps the row order stable between snapshots.
        var peers = _peers
            .Select(static pair => SnapshotPeer(pair.Key, pair.Value))
            .OrderBy(static peer => peer.UserId)
            .ToArray();

        // Per-peer counts are summed across peers, while jitter and buffered time report the worst
        // peer, or 0 when there are no peers.
        return new(
            DateTimeOffset.Now,
            Volatile.Read(in _active) != 0,
            Volatile.Read(in _codecBitrate),
            Interlocked.Read(in _capturedFrames),
            Interlocked.Read(in _encodedFrames),
            Interlocked.Read(in _sentPackets),
            Interlocked.Read(in _sentBytes),
            Interlocked.Read(in _audioSendQueueDrops),
            peers.Sum(static p => p.ReceivedPackets),
            peers.Sum(static p => p.ReceivedBytes),
            peers.Sum(static p => p.SequenceGaps),
            peers.Sum(static p => p.LateOrDuplicatePackets),
            peers.Sum(static p => p.ReorderedPackets),
            peers.Sum(static p => p.FecFrames),
            peers.Sum(static p => p.PlcFrames),
            peers.Sum(static p => p.BufferUnderruns),
            Interlocked.Read(in _bufferOverflows),
            Interlocked.Read(in _captureQueueDrops),
            Interlocked.Read(in _renderReferenceDrops),
            Interlocked.Read(in _renderReferenceDiscards),
            peers.Sum(static p => p.ControlledResyncs),
            Interlocked.Read(in _inputClippedSamples),
            Interlocked.Read(in _outputLimitedSamples),
            Volatile.Read(in _captureRms),
            Volatile.Read(in _capturePeak),
            Volatile.Read(in _outputPeak),
            peers.Length == 0 ? 0 : peers.Max(static p => p.JitterMs),
            peers.Length == 0 ? 0 : peers.Max(static p => p.BufferedMs),
            peers);
    }

    /// <summary>
    /// Pure formatting: jitter is shown with one decimal, buffered time in whole milliseconds, and
    /// a null ping as n/a.
    /// </summary>
    public static string FormatLogLine(
        AudioQualitySnapshot snapshot,
        string topology,
        string transport,
        int? pingMs)
    {
        return
            $"Audio quality: topology={topology}; transport={transport}; " +
            $"ping={FormatPing(pingMs)}; " +
            $"bitrate={snapshot.CodecBitrate}; tx={snapshot.SentPackets}/{snapshot.SentBytes}B; " +
            $"txDrop={snapshot.AudioSendQueueDrops}; " +
            $"rx={snapshot.ReceivedPackets}/{snapshot.ReceivedBytes}B; gaps={snapshot.SequenceGaps}; " +
            $"late={snapshot.LateOrDuplicatePackets}; reorder={snapshot.ReorderedPackets}; " +
            $"jitter={snapshot.JitterMs:F1}ms; buffer={snapshot.BufferedMs:F0}ms; " +
            $"fec={snapshot.FecFrames}; plc={snapshot.PlcFrames}; underrun={snapshot.BufferUnderruns}; " +
            $"captureDrop={snapshot.CaptureQueueDrops}; aecDrop={snapshot.RenderReferenceDrops}; " +
            $"aecDiscard={snapshot.RenderReferenceDiscards}; resync={snapshot.ControlledResyncs}; " +
            $"inputClip={snapshot.InputClippedSamples}; " +
            $"limited={snapshot.OutputLimitedSamples}";
    }

    private static string FormatPing(int? pingMs)
    {
        return pingMs is { } value ? $"{value}ms" : "n/a";
    }

    /// <summary>
    /// Subtracts as uint and reinterprets the result as int, so wraparound counts forward. Example:
    /// value 2 against reference 4294967295 gives 3. A positive result means newer, by up to 2^31 −
    /// 1 steps.
    /// </summary>
    private static int SequenceDistance(uint value, uint reference)
    {
        return unchecked((int)(value - reference));
    }

    /// <summary>
    /// Shared by the single-counter recorders so that every change happens under the peer's lock.
    /// </summary>
    private void MutatePeer(int userId, Action<PeerState> mutation)
    {
        var peer = _peers.GetOrAdd(userId, static _ => new PeerState());
        lock (peer.Sync)
        {
            mutation(peer);
        }
    }

    private static PeerAudioQualitySnapshot SnapshotPeer(int userId, PeerState state)
    {
        lock (state.Sync)
        {
            return new(
                userId,
                state.ReceivedPackets,
                state.ReceivedBytes,
                state.SequenceGaps,
                state.LateOrDuplicatePackets,
                state.ReorderedPackets,
                state.FecFrames,
                state.PlcFrames,
                state.BufferUnderruns,
                state.ControlledResyncs,
                state.JitterMs,
                state.BufferedMs,
                state.HighestSequence);
        }
    }

    // Peer metrics are easier to reason about when one peer's counters and
    // highest sequence update atomically. The global counters remain lock-free.
    private sealed class PeerState
    {
        /// <summary>
        /// Every field below is read and written only while holding this lock.
        /// </summary>
        public readonly object Sync = new();
        public long ReceivedPackets;
        public long ReceivedBytes;
        public long SequenceGaps;
        public long LateOrDuplicatePackets;
        public long ReorderedPackets;
        public long FecFrames;
        public long PlcFrames;
        public long BufferUnderruns;
        public long ControlledResyncs;
        /// <summary>
        /// These flags separate "no value yet" from a genuine sequence of 0.
        /// </summary>
        public bool HasHighestSequence;
        public uint HighestSequence;
        public bool HasArrivalSample;
        public uint LastArrivalSequence;
        public long LastArrivalTimestamp;
        public double JitterMs;
        public double BufferedMs;
    }
}
