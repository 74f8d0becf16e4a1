/*
 * Rebuilds fixed-size frames from a byte stream of little-endian 16-bit samples and stores them in
 * a ring of preallocated slots. Write fills a partial-frame buffer, commits each full frame and
 * holds an odd trailing byte for the next call. TryRead copies out the oldest committed frame. Two
 * ever-growing sequence counters pick the slot and show fullness, and each side publishes its
 * counter with a volatile write after its copy.
 */
using System.Buffers.Binary;

namespace BrataTra.Audio;

/// <summary>
/// Preallocated mono PCM16 frame queue. Write makes one fixed-size frame visible only
/// after every sample has been copied. Intended for one Write producer and one TryRead
/// consumer; a frame is dropped when the queue is full.
/// </summary>
public sealed class Pcm16FrameQueue
{
    private readonly int _frameSamples;
    private readonly int _capacityFrames;
    private readonly short[] _frames;
    private readonly short[] _partial;
    private int _partialSamples;
    private bool _hasPendingByte;
    private byte _pendingByte;
    private long _writeSequence;
    private long _readSequence;
    private long _droppedFrames;

    public Pcm16FrameQueue(int frameSamples, int capacityFrames)
    {
        if (frameSamples <= 0) throw new ArgumentOutOfRangeException(nameof(frameSamples));
        if (capacityFrames <= 0) throw new ArgumentOutOfRangeException(nameof(capacityFrames));
        _frameSamples = frameSamples;
        _capacityFrames = capacityFrames;
        _frames = new short[checked(frameSamples * capacityFrames)];
        _partial = new short[frameSamples];
    }

    public int FrameSamples => _frameSamples;
    public int CapacityFrames => _capacityFrames;
    public long DroppedFrames => Interlocked.Read(ref _droppedFrames);
    /// <summary>
    /// The two counters are read separately, so their difference is clamped into 0..capacity.
    /// </summary>
    public int Count => (int)Math.Clamp(Volatile.Read(ref _writeSequence) - Volatile.Read(ref _readSequence), 0, _capacityFrames);

    /// <summary>Appends little-endian PCM16; any trailing byte is retained for the next call.</summary>
    public int Write(ReadOnlySpan<byte> pcm16LittleEndian)
    {
        var committed = 0;
        var offset = 0;
        // The byte held from the last call is the low byte and the first new byte is the high
        // byte, so 0x34 followed by 0x12 gives 0x1234.
        if (_hasPendingByte && !pcm16LittleEndian.IsEmpty)
        {
            _partial[_partialSamples++] = (short)(_pendingByte | (pcm16LittleEndian[0] << 8));
            _hasPendingByte = false;
            offset = 1;
            if (_partialSamples == _frameSamples)
                committed += CommitPartialFrame();
        }

        // Clearing the low bit rounds down to whole samples, so 7 remaining bytes become 6 and the
        // last byte is held as pending.
        var payloadLength = (pcm16LittleEndian.Length - offset) & ~1;
        var payloadEnd = offset + payloadLength;
        while (offset < payloadEnd)
        {
            // Each pass copies only what completes the current frame, so a long input commits
            // several frames across iterations.
            var samples = Math.Min((payloadEnd - offset) / 2, _frameSamples - _partialSamples);
            for (var i = 0; i < samples; i++)
                _partial[_partialSamples + i] = BinaryPrimitives.ReadInt16LittleEndian(pcm16LittleEndian.Slice(offset + i * 2, 2));
            _partialSamples += samples;
            offset += samples * 2;
            if (_partialSamples == _frameSamples)
                committed += CommitPartialFrame();
        }

        if (offset < pcm16LittleEndian.Length)
        {
            _pendingByte = pcm16LittleEndian[offset];
            _hasPendingByte = true;
        }
        return committed;
    }

    public bool TryRead(Span<short> destination)
    {
        // A short destination throws instead of returning false.
        if (destination.Length < _frameSamples) throw new ArgumentException("Destination is smaller than one PCM frame.", nameof(destination));
        var read = _readSequence;
        if (read == Volatile.Read(ref _writeSequence)) return false;
        // The slot is the sequence modulo capacity, so with capacity 4 sequence 6 reads slot 2.
        var slot = (int)(read % _capacityFrames);
        _frames.AsSpan(slot * _frameSamples, _frameSamples).CopyTo(destination);
        // The read counter advances only after the copy, so the writer cannot reuse this slot
        // while it is being read.
        Volatile.Write(ref _readSequence, read + 1);
        return true;
    }

    /// <summary>
    /// Discards the partial frame, the pending byte and all queued frames, and zeroes the drop
    /// count. Old slot contents stay in place but cannot be reached once both counters are zero.
    /// </summary>
    public void Reset()
    {
        _partialSamples = 0;
        _hasPendingByte = false;
        _pendingByte = 0;
        _writeSequence = 0;
        _readSequence = 0;
        Interlocked.Exchange(ref _droppedFrames, 0);
    }

    private int CommitPartialFrame()
    {
        var write = _writeSequence;
        var read = Volatile.Read(ref _readSequence);
        // When the queue is full, the newly completed frame is dropped and the queued ones are
        // kept. The partial buffer still restarts so that later samples begin a fresh frame.
        if (write - read >= _capacityFrames)
        {
            Interlocked.Increment(ref _droppedFrames);
            _partialSamples = 0;
            return 0;
        }
        var slot = (int)(write % _capacityFrames);
        _partial.AsSpan().CopyTo(_frames.AsSpan(slot * _frameSamples, _frameSamples));
        _partialSamples = 0;
        // The frame becomes visible to TryRead only after every sample has been copied into its
        // slot.
        Volatile.Write(ref _writeSequence, write + 1);
        return 1;
    }
}
