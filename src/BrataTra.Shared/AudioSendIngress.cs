using System.Runtime.CompilerServices;

namespace BrataTra.Shared;

internal sealed class AudioSendIngress
{
    private const int Free = 0;
    private const int Writing = 1;
    private const int Ready = 2;
    private const int Reading = 3;

    private readonly Slot[] _slots;
    private readonly int _capacity;
    private long _writeSequence;
    private long _readSequence;
    private long _droppedOldest;
    private long _droppedNewest;

    public AudioSendIngress(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
        _slots = new Slot[capacity];
        for (var i = 0; i < capacity; i++)
            _slots[i] = new Slot();
    }

    public int Count
        => (int)Math.Clamp(
            Volatile.Read(ref _writeSequence) - Volatile.Read(ref _readSequence),
            0L,
            _capacity);

    public long DroppedOldest => Interlocked.Read(ref _droppedOldest);
    public long DroppedNewest => Interlocked.Read(ref _droppedNewest);

    internal Action? ReadClaimedTestHook { get; set; }

    public bool TryEnqueue(
        ReadOnlySpan<byte> opus,
        uint timestamp48k,
        ushort durationSamples48k,
        AudioPacketFlags flags)
    {
        if (opus.Length <= 0 || opus.Length > AudioPackets.MaxOpusPayloadBytes)
            throw new ArgumentOutOfRangeException(nameof(opus));
        if (!AudioPackets.IsValidDuration(durationSamples48k))
            throw new ArgumentOutOfRangeException(nameof(durationSamples48k));

        while (true)
        {
            var write = _writeSequence;
            var read = Volatile.Read(ref _readSequence);
            var slot = _slots[(int)(write % _capacity)];

            if (write - read >= _capacity)
            {
                // Claim a reader-owned slot before advancing read. A reader
                // that observed this same old value cannot publish its DSP
                // result over the replacement frame, even if the writing
                // thread is delayed after advancing read.
                if (Interlocked.CompareExchange(ref slot.State, Writing, Ready) != Ready)
                {
                    // Usually the reader physically took the oldest slot after
                    // publishing read.  Account one real invariant fallback.
                    Interlocked.Increment(ref _droppedNewest);
                    return false;
                }
                if (Interlocked.CompareExchange(ref _readSequence, read + 1, read) != read)
                {
                    Volatile.Write(ref slot.State, Ready);
                    Interlocked.Increment(ref _droppedNewest);
                    return false;
                }
                Interlocked.Increment(ref _droppedOldest);
            }
            else if (Interlocked.CompareExchange(ref slot.State, Writing, Free) != Free)
            {
                Interlocked.Increment(ref _droppedNewest);
                return false;
            }

            opus.CopyTo(slot.Opus);
            slot.OpusLength = opus.Length;
            slot.Timestamp48k = timestamp48k;
            slot.DurationSamples48k = durationSamples48k;
            slot.Flags = flags;
            Volatile.Write(ref slot.State, Ready);
            Volatile.Write(ref _writeSequence, write + 1);
            return true;
        }
    }

    public bool TryDequeue(ReadBuffer destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        while (true)
        {
            var read = Volatile.Read(ref _readSequence);
            if (read == Volatile.Read(ref _writeSequence))
                return false;
            var slot = _slots[(int)(read % _capacity)];
            if (Interlocked.CompareExchange(ref slot.State, Reading, Ready) != Ready)
            {
                if (Volatile.Read(ref _readSequence) != read)
                    continue;
                Thread.SpinWait(1);
                if (Volatile.Read(ref _readSequence) != read)
                    continue;
                return false;
            }
            if (Interlocked.CompareExchange(ref _readSequence, read + 1, read) != read)
            {
                Volatile.Write(ref slot.State, Ready);
                continue;
            }

            ReadClaimedTestHook?.Invoke();
            slot.Opus.AsSpan(0, slot.OpusLength).CopyTo(destination.Opus);
            destination.OpusLength = slot.OpusLength;
            destination.Timestamp48k = slot.Timestamp48k;
            destination.DurationSamples48k = slot.DurationSamples48k;
            destination.Flags = slot.Flags;
            Volatile.Write(ref slot.State, Free);
            return true;
        }
    }

    private sealed class Slot
    {
        public readonly byte[] Opus = new byte[AudioPackets.MaxOpusPayloadBytes];
        public int OpusLength;
        public uint Timestamp48k;
        public ushort DurationSamples48k;
        public AudioPacketFlags Flags;
        public int State;
    }

    internal sealed class ReadBuffer
    {
        public readonly byte[] Opus = new byte[AudioPackets.MaxOpusPayloadBytes];
        public int OpusLength;
        public uint Timestamp48k;
        public ushort DurationSamples48k;
        public AudioPacketFlags Flags;
    }
}
