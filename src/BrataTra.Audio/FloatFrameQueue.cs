/*
 * Turns float samples arriving in chunks of any size into fixed-size frames in a ring buffer. A
 * reader takes frames either in order through TryRead, or newest-first with older frames discarded
 * through TryReadLatest. Write gathers samples in _partial and commits each completed frame; when
 * the ring is full, the new frame is dropped rather than overwriting old ones. _writeSequence and
 * _readSequence only grow: their difference is the queued count, and each one modulo capacity
 * gives its slot. Each side publishes its progress with a Volatile write of its own sequence, made
 * only after the slot has been filled or copied.
 */
namespace BrataTra.Audio;

/// <summary>
/// Fixed-capacity SPSC queue of float frames that keeps frames in order and
/// counts frames dropped while it is full. Residual samples from the previous
/// write are retained so callback buffer boundaries cannot introduce gaps.
/// </summary>
public sealed class FloatFrameQueue
{
    private readonly int _frameSamples;
    private readonly int _capacityFrames;
    private readonly float[] _frames;
    private readonly long[] _frameTimestamps;
    private readonly float[] _partial;

    private int _partialSamples;
    /// <summary>
    /// Example with capacity 4: write 6 and read 3 means 3 frames are queued, the next write goes
    /// to slot 2 and the next read comes from slot 3.
    /// </summary>
    private long _writeSequence;
    private long _readSequence;
    private long _droppedFrames;
    private long _discardedFrames;

    public FloatFrameQueue(int frameSamples, int capacityFrames)
    {
        if (frameSamples <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameSamples));
        }

        if (capacityFrames <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacityFrames));
        }

        _frameSamples = frameSamples;
        _capacityFrames = capacityFrames;
        // Checked, so a product too large for int throws instead of allocating a wrong-sized
        // array.
        _frames = new float[checked(frameSamples * capacityFrames)];
        _frameTimestamps = new long[capacityFrames];
        _partial = new float[frameSamples];
    }

    public int FrameSamples => _frameSamples;

    public int CapacityFrames => _capacityFrames;

    public long DroppedFrames => Interlocked.Read(in _droppedFrames);

    public long DiscardedFrames => Interlocked.Read(in _discardedFrames);

    public int Count
    {
        get
        {
            // The two sequences are read separately and can move in between, so the result is only
            // approximate and is clamped to 0..capacity.
            long queuedFrames = Volatile.Read(in _writeSequence)
                - Volatile.Read(in _readSequence);
            return (int)Math.Clamp(queuedFrames, 0, _capacityFrames);
        }
    }

    public int Write(ReadOnlySpan<float> samples)
    {
        return Write(samples, timestamp: 0);
    }

    /// <summary>
    /// Every frame completed during this call gets this timestamp, including one finished from
    /// samples left over by a previous call. The return counts only committed frames, not dropped
    /// ones. Example with 480-sample frames, 300 already pending and 700 written: 180 complete one
    /// frame, 480 complete another, and 40 remain pending.
    /// </summary>
    public int Write(ReadOnlySpan<float> samples, long timestamp)
    {
        int committed = 0;
        while (!samples.IsEmpty)
        {
            int take = Math.Min(
                samples.Length,
                _frameSamples - _partialSamples);
            samples
                .Slice(0, take)
                .CopyTo(_partial.AsSpan(_partialSamples));
            _partialSamples += take;
            samples = samples.Slice(take);

            if (_partialSamples == _frameSamples)
            {
                committed += CommitPartialFrame(timestamp);
            }
        }

        return committed;
    }

    public bool TryRead(Span<float> destination)
    {
        if (destination.Length < _frameSamples)
        {
            throw new ArgumentException(
                "Destination is smaller than one float frame.",
                nameof(destination));
        }

        // Only the reader writes _readSequence, so a plain read is enough here. The volatile read
        // of the write sequence makes the slot contents written before it visible.
        long currentRead = _readSequence;
        if (currentRead == Volatile.Read(in _writeSequence))
        {
            return false;
        }

        int offset = (int)(currentRead % _capacityFrames);
        _frames.AsSpan(offset * _frameSamples, _frameSamples)
            .CopyTo(destination);
        // Advancing only after the copy keeps the writer from reusing this slot while it is still
        // being read.
        Volatile.Write(ref _readSequence, currentRead + 1);
        return true;
    }

    /// <summary>
    /// Reads the newest queued frame and discards any older ones. This is
    /// intended for acoustic echo cancellation reference rendering.
    /// </summary>
    public bool TryReadLatest(Span<float> destination)
    {
        return TryReadLatest(destination, out _);
    }

    public bool TryReadLatest(Span<float> destination, out long timestamp)
    {
        if (destination.Length < _frameSamples)
        {
            throw new ArgumentException(
                "Destination is smaller than one float frame.",
                nameof(destination));
        }

        long currentRead = _readSequence;
        long currentWrite = Volatile.Read(in _writeSequence);
        if (currentRead == currentWrite)
        {
            timestamp = 0;
            return false;
        }

        long newestSequence = currentWrite - 1;
        // Example: read 5 and write 9 give newest 8 and discard 3 frames (5, 6 and 7).
        long discarded = newestSequence - currentRead;
        if (discarded > 0)
        {
            // Moving the read sequence up to the newest frame frees the older slots for the writer
            // at once. The newest slot stays reserved until the final write below.
            Volatile.Write(ref _readSequence, newestSequence);
            Interlocked.Add(ref _discardedFrames, discarded);
        }

        int offset = (int)(newestSequence % _capacityFrames);
        _frames.AsSpan(offset * _frameSamples, _frameSamples)
            .CopyTo(destination);
        timestamp = Volatile.Read(in _frameTimestamps[offset]);
        Volatile.Write(ref _readSequence, newestSequence + 1);
        return true;
    }

    /// <summary>
    /// Frame contents and timestamps are not cleared, because a slot is always rewritten before a
    /// reader can reach it again.
    /// </summary>
    public void Reset()
    {
        _partialSamples = 0;
        _writeSequence = 0;
        _readSequence = 0;
        Interlocked.Exchange(ref _droppedFrames, 0);
        Interlocked.Exchange(ref _discardedFrames, 0);
    }

    private int CommitPartialFrame(long timestamp)
    {
        long nextWrite = _writeSequence;
        // The ring is full when capacity frames are queued. The just-completed frame is discarded
        // and counted, and queued frames are kept.
        if (nextWrite - Volatile.Read(in _readSequence) >= _capacityFrames)
        {
            Interlocked.Increment(ref _droppedFrames);
            _partialSamples = 0;
            return 0;
        }

        int offset = (int)(nextWrite % _capacityFrames);
        _partial.AsSpan().CopyTo(
            _frames.AsSpan(offset * _frameSamples, _frameSamples));
        // Samples and timestamp are stored before the write sequence advances, so a reader never
        // sees a half-filled slot.
        Volatile.Write(ref _frameTimestamps[offset], timestamp);
        _partialSamples = 0;
        Volatile.Write(ref _writeSequence, nextWrite + 1);
        return 1;
    }
}
