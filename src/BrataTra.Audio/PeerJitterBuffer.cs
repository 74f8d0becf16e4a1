/*
 * Buffers encoded audio packets for one remote peer and turns them into a continuous mono float
 * stream, one frame per pull. Push unwraps 32-bit sequence and timestamp values into 64-bit space,
 * rejects late, duplicate or out-of-window packets, and stores payloads in a power-of-two slot
 * ring indexed by sequence. It also updates an RFC 3550 jitter estimate that can raise the playout
 * target. Read serves samples from a one-frame PCM buffer. Whenever that buffer is used up,
 * PrepareNextFrameLocked, under the state lock, picks normal decode, FEC from the next packet,
 * concealment or silence, and the decode then runs outside that lock. Three locks keep reads
 * against Reset, the buffer state, and the decoder apart.
 */
using NAudio.Wave;
namespace BrataTra.Audio;

/// <summary>
/// Continuous-clock, per-peer adaptive playout buffer. Arrivals are accepted into a fixed RTP
/// timestamp-indexed window; the pull side (<see cref="Read(float[],int,int)"/>) owns all time and
/// renders each 20 ms frame EXACTLY ONCE as Normal -> Forward-FEC -> PLC -> silence, never freezing
/// the playout clock. Every method is allocation-free in steady state and mutates no shared state
/// outside this instance (safe: 8-32 independent peers). Diagnostics carry no packet payload.
/// </summary>
public sealed class PeerJitterBuffer : IAdaptivePlayoutSource, ISampleProvider, IDisposable
{
    /// <summary>
    /// Priming waits for enough buffered coverage before playout starts. Concealing is entered on
    /// each PLC frame. Idle is set once MaxConsecutivePlc is exhausted, and the next Push then
    /// reprimes. Disposed makes Push return TooLate and rendering produce silence.
    /// </summary>
    private enum PlayoutState : byte { Priming = 0, Playing = 1, Concealing = 2, Idle = 3, Disposed = 4 }
    private enum RenderActionKind : byte { Silence = 0, Normal = 1, Fec = 2, Plc = 3 }

    private readonly JitterBufferOptions _options;
    private readonly IMonotonicAudioClock _clock;
    private readonly IOpusFrameDecoder _decoder;
    /// <summary>
    /// CapacityPackets is forced to a power of two, so masking the extended sequence picks a slot.
    /// Sequences that differ by a multiple of capacity therefore share a slot.
    /// </summary>
    private readonly int _slotMask;
    /// <summary>
    /// long.MinValue marks an empty slot. The other slot arrays are only read where this marker
    /// shows a packet, so clearing a slot leaves their contents in place.
    /// </summary>
    private readonly long[] _slotSequence;
    private readonly long[] _slotTimestamp;
    private readonly long[] _slotArrival;
    private readonly ushort[] _slotLength;
    private readonly AudioPacketFlags[] _slotFlags;
    private readonly byte[] _slotPayload;              // capacity * MaxPacketBytes, preallocated
    private readonly byte[] _encodedScratch;           // MaxPacketBytes, decoder-lock only
    private readonly float[] _pcmFrame;                // one 20 ms frame, consumed across reads
    private readonly object _readSync = new();         // _pcmOffset and _pcmFrame: a Read against Reset
    private readonly object _sync = new();
    private readonly object _decoderSync = new();

    private PlayoutState _state = PlayoutState.Priming;
    private int _pcmOffset;
    private int _bufferedPackets;
    private bool _decoderResetPending = true;
    /// <summary>
    /// The frame count needed before playout can start. It grows by one per underrun and rises to
    /// the jitter-derived target. It shrinks one step at a time, never below _jitterTargetFrames or
    /// MinTargetFrames.
    /// </summary>
    private int _targetFrames;
    private int _jitterTargetFrames;
    /// <summary>
    /// The largest per-call frame demand seen from Read or SetOutputLeadFrames. It only grows until
    /// Reset. Priming requires one more frame than this.
    /// </summary>
    private int _outputLeadFrames;
    private int _stableFrames;
    /// <summary>
    /// Counts back-to-back PLC frames. Any normal or FEC frame resets it to zero. Reaching
    /// MaxConsecutivePlc drops the buffer to Idle.
    /// </summary>
    private int _consecutivePlc;

    // Unwrap / playout state (all guarded by _sync).
    private bool _hasHighestSequence;
    private bool _hasHighestTimestamp;
    private long _highestSequence;
    private long _highestTimestamp;
    private bool _hasExpected;
    private long _expectedSequence;
    private long _playoutTimestamp;
    private bool _hasFirstArrival;
    private long _firstArrival48k;
    private bool _hasTransit;
    private long _previousTransit;
    private long _jitterQ16;           // RFC 3550 smoothed Q16.16 sample-clock delta

    // Diagnostics (guarded by _sync).
    private long _receivedPackets;
    private long _duplicatePackets;
    private long _tooLatePackets;
    private long _tooFarPackets;
    private long _reorderedPackets;
    private long _normalDecodedFrames;
    private long _fecDecodeAttempts;
    private long _plcDecodedFrames;
    private long _dtxSilenceFrames;
    private long _primingSilenceFrames;
    private long _bufferUnderruns;
    private long _rebuffers;
    private long _controlledResyncs;
    private long _decodeErrors;
    private float _lastFrameRms;

    public PeerJitterBuffer(IOpusFrameDecoder decoder, JitterBufferOptions options = default, IMonotonicAudioClock? clock = null)
    {
        _options = NormalizeOptions(options);
        _decoder = decoder ?? throw new ArgumentNullException(nameof(decoder));
        _clock = clock ?? new StopwatchAudioClock();

        _slotMask = _options.CapacityPackets - 1;
        _slotSequence = new long[_options.CapacityPackets];
        _slotTimestamp = new long[_options.CapacityPackets];
        _slotArrival = new long[_options.CapacityPackets];
        _slotLength = new ushort[_options.CapacityPackets];
        _slotFlags = new AudioPacketFlags[_options.CapacityPackets];
        _slotPayload = new byte[_options.CapacityPackets * _options.MaxPacketBytes];
        _encodedScratch = new byte[_options.MaxPacketBytes];
        _pcmFrame = new float[_options.FrameSamples];
        // Every slot starts empty. Zero would be read as a stored packet with sequence 0.
        Array.Fill(_slotSequence, long.MinValue);

        _targetFrames = _options.InitialTargetFrames;
        _jitterTargetFrames = _options.MinTargetFrames;
        // The output is mono IEEE float at the configured rate, which matches the single-channel
        // frame the decoder fills.
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_options.SampleRate, 1);
    }

    /// <inheritdoc />
    public WaveFormat WaveFormat { get; }

    /// <inheritdoc />
    public PacketPushResult Push(uint sequence, uint timestamp, AudioPacketFlags flags, ReadOnlySpan<byte> opus)
        => PushAt(sequence, timestamp, flags, opus, _clock.Now48k);

    /// <summary>
    /// Inserts one encoded packet at an explicit arrival instant (test seam: deterministic
    /// jitter/bias injection without real time). Off-path, not used by the live arrival pump.
    /// </summary>
    public PacketPushResult PushAt(uint sequence, uint timestamp, AudioPacketFlags flags, ReadOnlySpan<byte> opus, long arrival48k)
    {
        // The 65535 cap is kept because lengths are stored as ushort. The MaxPacketBytes cap keeps
        // each payload inside its fixed-size slice of _slotPayload.
        if (opus.Length <= 0 || opus.Length > 65535 || opus.Length > _options.MaxPacketBytes)
            return PacketPushResult.InvalidPayload;

        lock (_sync)
        {
            if (_state == PlayoutState.Disposed) return PacketPushResult.TooLate;

            // Both values are unwrapped against the highest value seen so far. The first packet
            // uses its own wire value as the reference, so it unwraps to itself. A distance of
            // exactly 2^31 is rejected as ambiguous.
            if (!TryUnwrap32(sequence, _hasHighestSequence ? _highestSequence : sequence, out var seq)
                || !TryUnwrap32(timestamp, _hasHighestTimestamp ? _highestTimestamp : timestamp, out var ts))
            {
                return PacketPushResult.AmbiguousSequence;
            }

            var reprimed = false;
            // Idle is only left here. An arrival after the PLC limit restarts priming but keeps
            // the jitter estimate and the highest sequence and timestamp.
            if (_state == PlayoutState.Idle)
            {
                ReprimeLocked();
                reprimed = true;
            }

            // A packet that has fallen entirely behind the consumed playout cursor is rejected as too
            // late unless it declares a new talkspurt, in which case it is a controlled resync.
            if (_hasExpected && seq < _expectedSequence)
            {
                // A resync is accepted only if the talkspurt does not start behind the current
                // playout time. This prevents an old talkspurt flag from rewinding playback.
                if ((flags & AudioPacketFlags.TalkspurtStart) != 0 && ts >= _playoutTimestamp)
                {
                    ClearSlotsLocked();
                    ReprimeLocked();
                    _controlledResyncs++;
                    reprimed = true;
                }
                else
                {
                    _tooLatePackets++;
                    return PacketPushResult.TooLate;
                }
            }

            // The window is a fixed sequence range anchored at the consumed playout cursor; before
            // playout is anchored, the range spanned by the buffered packets is capped instead.
            bool tooFarAhead;
            if (_hasExpected)
            {
                // Once anchored, a packet is accepted only within CapacityPackets sequences past
                // the cursor. With capacity 16 and expected 100, sequence 116 is too far. Within
                // that range no two unplayed packets can map to the same slot.
                tooFarAhead = (seq - _expectedSequence) >= _options.CapacityPackets;
            }
            else if (TryGetBufferedSequenceBoundsLocked(out var minSeq, out var maxSeq))
            {
                minSeq = Math.Min(minSeq, seq);
                maxSeq = Math.Max(maxSeq, seq);
                tooFarAhead = (maxSeq - minSeq) >= _options.CapacityPackets;
            }
            else
            {
                tooFarAhead = false;
            }

            if (tooFarAhead)
            {
                if ((flags & AudioPacketFlags.TalkspurtStart) == 0)
                {
                    _tooFarPackets++;
                    return PacketPushResult.TooFarAhead;
                }

                // Controlled resync: a new talkspurt from the remote peer resets mapping with bounded
                // discontinuity effects.
                ClearSlotsLocked();
                ReprimeLocked();
                _controlledResyncs++;
                reprimed = true;
            }

            var slot = SlotIndex(seq);
            var existing = _slotSequence[slot];
            // The unwrapped sequence is compared, not the slot, so a packet that wrapped into this
            // slot from a different lap is not counted as a duplicate.
            if (existing == seq)
            {
                _duplicatePackets++;
                return PacketPushResult.Duplicate;
            }
            if (existing != long.MinValue)
            {
                // The slot holds another packet. An unplayed one is kept and the newcomer rejected;
                // one the playout cursor has already passed is stale, so it is displaced.
                if (!_hasExpected || existing >= _expectedSequence)
                {
                    _tooFarPackets++;
                    return PacketPushResult.TooFarAhead;
                }
                // Displacing goes through RemoveSlotLocked so that _bufferedPackets stays equal to
                // the number of occupied slots.
                RemoveSlotLocked(slot);
            }

            // Reordering is judged before the highest sequence is updated, so only packets below
            // an already-seen sequence count.
            if (_hasHighestSequence && seq < _highestSequence) _reorderedPackets++;

            opus.CopyTo(_slotPayload.AsSpan(slot * _options.MaxPacketBytes, opus.Length));
            _slotTimestamp[slot] = ts;
            _slotArrival[slot] = arrival48k;
            _slotFlags[slot] = flags;
            _slotLength[slot] = (ushort)opus.Length;
            // The sequence is written last. Each slot's data is in place before the slot is marked
            // occupied.
            _slotSequence[slot] = seq;
            _bufferedPackets++;
            _receivedPackets++;

            if (!_hasHighestSequence || seq > _highestSequence)
            {
                _highestSequence = seq;
                _hasHighestSequence = true;
            }

            var timestampAdvanced = !_hasHighestTimestamp || ts > _highestTimestamp;
            if (timestampAdvanced)
            {
                _highestTimestamp = ts;
                _hasHighestTimestamp = true;
            }

            // The earliest arrival since the last reprime starts the clock for the priming grace
            // period in TryStartPlayoutLocked.
            if (!_hasFirstArrival || arrival48k < _firstArrival48k)
            {
                _firstArrival48k = arrival48k;
                _hasFirstArrival = true;
            }

            // RFC 3550 jitter is speed-independent: fed in 48 kHz sample units only.
            if (timestampAdvanced) UpdateJitterLocked(ts, arrival48k);

            return reprimed ? PacketPushResult.DiscontinuityReprimed : PacketPushResult.Accepted;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Per-call output lead is observed as a running maximum so an unrelated concurrent Read
    /// cannot deflate it. It is capped at the maximum target frame count.
    /// </remarks>
    public int Read(float[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
            throw new ArgumentOutOfRangeException(nameof(offset));
        if (count == 0) return 0;

        // Rounds the request up to whole frames, with at least one. With 960-sample frames, a
        // 1500-sample read gives a lead of 2.
        var lead = Math.Max(1, (count + _options.FrameSamples - 1) / _options.FrameSamples);
        lock (_sync)
        {
            if (lead > _outputLeadFrames) _outputLeadFrames = Math.Min(lead, _options.MaxTargetFrames);
        }

        var produced = 0;
        // _readSync serialises readers, so each frame is rendered once and its samples are handed
        // out in order across calls. It also keeps Reset from clearing the frame mid-copy.
        lock (_readSync)
        {
            while (produced < count)
            {
                // A frame that was fully consumed by an earlier call is only replaced when more
                // samples are needed. _pcmOffset is zero after construction or Reset, so the first
                // read renders at once.
                if (_pcmOffset >= _options.FrameSamples) _pcmOffset = 0;
                if (_pcmOffset == 0) RenderNextFrame();

                var chunk = Math.Min(count - produced, _options.FrameSamples - _pcmOffset);
                _pcmFrame.AsSpan(_pcmOffset, chunk).CopyTo(buffer.AsSpan(offset + produced, chunk));
                _pcmOffset += chunk;
                produced += chunk;
            }
        }

        // The full count is always reported, because gaps are filled with PLC or silence. NAudio
        // therefore never sees this source end.
        return count;
    }

    /// <inheritdoc />
    public JitterBufferSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            return new JitterBufferSnapshot(
                ReceivedPackets: _receivedPackets,
                DuplicatePackets: _duplicatePackets,
                TooLatePackets: _tooLatePackets,
                TooFarPackets: _tooFarPackets,
                ReorderedPackets: _reorderedPackets,
                NormalDecodedFrames: _normalDecodedFrames,
                FecDecodeAttempts: _fecDecodeAttempts,
                PlcDecodedFrames: _plcDecodedFrames,
                DtxSilenceFrames: _dtxSilenceFrames,
                PrimingSilenceFrames: _primingSilenceFrames,
                BufferUnderruns: _bufferUnderruns,
                Rebuffers: _rebuffers,
                ControlledResyncs: _controlledResyncs,
                DecodeErrors: _decodeErrors,
                BufferedPackets: _bufferedPackets,
                TargetFrames: _targetFrames,
                OutputLeadFrames: _outputLeadFrames,
                HighestSequence: _hasHighestSequence ? unchecked((uint)_highestSequence) : 0,
                JitterMs: (_jitterQ16 / 65536.0) * 1000.0 / _options.SampleRate,
                BufferedMs: BufferedFramesLocked() * _options.FrameSamples * 1000.0 / _options.SampleRate,
                LastFrameRms: _lastFrameRms);
        }
    }

    /// <inheritdoc />
    public void SetOutputLeadFrames(int frames)
    {
        if (frames <= 0) return;
        lock (_sync)
        {
            // The lead only grows here, up to MaxTargetFrames, in the same way as in Read. A
            // smaller value is ignored.
            if (frames > _outputLeadFrames) _outputLeadFrames = Math.Min(frames, _options.MaxTargetFrames);
        }
    }

    /// <inheritdoc />
    public void Reset()
    {
        // The lock order matches Read, which holds _readSync and then takes _sync in
        // RenderNextFrame. Taking the locks in the opposite order could deadlock.
        lock (_readSync)
        lock (_sync)
        {
            ClearSlotsLocked();
            ResetPlayoutLocked();
            _state = PlayoutState.Priming;
            _decoderResetPending = true;
        }

        // The decoder is reset outside the state locks. _decoderResetPending also forces a reset
        // on the first decoded frame after priming.
        lock (_decoderSync)
        {
            _decoder.ResetState();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_sync)
        {
            if (_state == PlayoutState.Disposed) return;
            _state = PlayoutState.Disposed;
            ClearSlotsLocked();
            Array.Clear(_pcmFrame);
        }

        lock (_decoderSync)
        {
            _decoder.Dispose();
        }
    }

    /// <summary>
    /// Chooses the action under _sync, but decodes under _decoderSync only. Push is therefore not
    /// blocked while the decode runs. The payload was already copied into _encodedScratch under
    /// _sync.
    /// </summary>
    private void RenderNextFrame()
    {
        RenderAction action;
        lock (_sync)
        {
            if (_state == PlayoutState.Disposed)
            {
                // A reader blocked across Dispose must not pull packets from a disposed decoder.
                Array.Clear(_pcmFrame);
                _lastFrameRms = 0;
                return;
            }
            action = PrepareNextFrameLocked();
        }

        if (action.Kind == RenderActionKind.Silence)
        {
            Array.Clear(_pcmFrame);
            Volatile.Write(ref _lastFrameRms, 0f);
            return;
        }

        // Any decode failure, including a bad returned length, becomes a silent frame. A decoder
        // reset is then flagged for the next action so the decoder state can recover.
        try
        {
            int produced;
            lock (_decoderSync)
            {
                if (action.ResetDecoder) _decoder.ResetState();
                // PLC passes an empty packet so the decoder conceals from its own state. FEC
                // passes the next packet's payload with decodeFec set to rebuild the missing
                // frame.
                var encoded = action.Kind == RenderActionKind.Plc
                    ? ReadOnlySpan<byte>.Empty
                    : _encodedScratch.AsSpan(0, action.PacketLength);
                produced = _decoder.Decode(encoded, _pcmFrame, _options.FrameSamples,
                    decodeFec: action.Kind == RenderActionKind.Fec);
            }

            if (produced < 0 || produced > _options.FrameSamples)
                throw new InvalidDataException($"Decoder returned invalid frame length {produced}");
            // A short decode is zero-padded, so each frame is always FrameSamples long.
            if (produced < _options.FrameSamples)
                _pcmFrame.AsSpan(produced).Clear();

            Volatile.Write(ref _lastFrameRms, CalculateRms(_pcmFrame));
        }
        catch
        {
            Array.Clear(_pcmFrame);
            Volatile.Write(ref _lastFrameRms, 0);
            lock (_sync)
            {
                _decodeErrors++;
                _decoderResetPending = true;
            }
        }
    }

    /// <summary>
    /// Must run under _sync. Each call advances playout by exactly one frame of timestamp, or
    /// leaves it unchanged while priming or going idle. Playout time therefore never stalls while
    /// playing.
    /// </summary>
    private RenderAction PrepareNextFrameLocked()
    {
        if (_state is PlayoutState.Priming or PlayoutState.Idle)
        {
            if (!TryStartPlayoutLocked())
            {
                _primingSilenceFrames++;
                return new RenderAction(RenderActionKind.Silence, 0, false);
            }
        }

        // Loop to discard consumed/late slots anchored before the playout cursor without changing
        // PLC bookkeeping for those packets.
        while (true)
        {
            var exact = _hasExpected ? FindSlotLocked(_expectedSequence) : -1;
            if (exact < 0) break;
            var ts = _slotTimestamp[exact];
            if (ts >= _playoutTimestamp) break;
            RemoveSlotLocked(exact);
            _tooLatePackets++;
        }

        var exactSlot = _hasExpected ? FindSlotLocked(_expectedSequence) : -1;
        if (exactSlot >= 0)
        {
            var ts = _slotTimestamp[exactSlot];
            if (ts == _playoutTimestamp)
            {
                var length = CopySlotPayloadLocked(exactSlot);
                var talkspurt = (_slotFlags[exactSlot] & AudioPacketFlags.TalkspurtStart) != 0;
                RemoveSlotLocked(exactSlot);
                // After a normal frame, the expected sequence and the playout time both move one
                // frame forward.
                _expectedSequence++;
                _playoutTimestamp += _options.FrameSamples;
                _consecutivePlc = 0;
                _state = PlayoutState.Playing;
                _normalDecodedFrames++;
                _stableFrames++;
                MaybeShrinkTargetLocked(talkspurt);
                // A talkspurt start always resets the decoder, so state from the previous
                // talkspurt does not carry into the new one.
                var reset = ConsumeDecoderResetLocked() || talkspurt;
                return new RenderAction(RenderActionKind.Normal, length, reset);
            }

            // The expected packet's timestamp lies in the future: exactly one silent frame advances the cursor.
            _playoutTimestamp += _options.FrameSamples;
            _dtxSilenceFrames++;
            return new RenderAction(RenderActionKind.Silence, 0, false);
        }

        var future = FindEarliestFutureSlotLocked();
        if (future >= 0)
        {
            var candidateSequence = _slotSequence[future];
            var candidateTimestamp = _slotTimestamp[future];
            // FEC is tried only when the next sequence is exactly one frame later. Its payload is
            // copied but left in its slot. The cursor then moves onto it, so the next call decodes
            // it normally.
            if (candidateSequence == _expectedSequence + 1 &&
                candidateTimestamp == _playoutTimestamp + _options.FrameSamples)
            {
                var length = CopySlotPayloadLocked(future);
                _expectedSequence++;
                _playoutTimestamp += _options.FrameSamples;
                _consecutivePlc = 0;
                _state = PlayoutState.Playing;
                _fecDecodeAttempts++;
                GrowTargetAfterUnderrunLocked();
                return new RenderAction(RenderActionKind.Fec, length, ConsumeDecoderResetLocked());
            }
        }

        // When no packet is usable, the missing sequence is consumed by concealment and the target
        // is raised after the underrun.
        if (_consecutivePlc < _options.MaxConsecutivePlc)
        {
            _expectedSequence++;
            _playoutTimestamp += _options.FrameSamples;
            _consecutivePlc++;
            _state = PlayoutState.Concealing;
            _plcDecodedFrames++;
            _bufferUnderruns++;
            GrowTargetAfterUnderrunLocked();
            return new RenderAction(RenderActionKind.Plc, 0, ConsumeDecoderResetLocked());
        }

        // After MaxConsecutivePlc concealed frames, playout stops and the anchor is cleared.
        // Silence follows until enough buffered coverage or the grace period restarts playout.
        _state = PlayoutState.Idle;
        _hasExpected = false;
        _decoderResetPending = true;
        _rebuffers++;
        _consecutivePlc = 0;
        _primingSilenceFrames++;
        return new RenderAction(RenderActionKind.Silence, 0, false);
    }

    private bool TryStartPlayoutLocked()
    {
        if (_bufferedPackets == 0) return false;
        if (!TryFindEarliestSlotLocked(out var earliest)) return false;

        // Capped below capacity so that the requirement can be met. With target 3 and lead 2, it
        // needs max(3, 3) = 3 frames.
        var requiredFrames = Math.Min(_options.CapacityPackets - 1, Math.Max(_targetFrames, _outputLeadFrames + 1));
        var canStart = ContinuousCoverageFramesLocked(earliest) >= requiredFrames;
        // If coverage never reaches the requirement, playout starts anyway once that many frames
        // of 48 kHz clock time have passed since the first arrival.
        var startGraceExpired = _hasFirstArrival
            && _clock.Now48k - _firstArrival48k >= (long)requiredFrames * _options.FrameSamples;
        if (!canStart && !startGraceExpired) return false;

        // Playout anchors at the earliest buffered timestamp, not the lowest sequence.
        _expectedSequence = _slotSequence[earliest];
        _playoutTimestamp = _slotTimestamp[earliest];
        _hasExpected = true;
        _state = PlayoutState.Playing;
        _consecutivePlc = 0;
        _stableFrames = 0;
        _decoderResetPending = true;
        return true;
    }

    private void UpdateJitterLocked(long timestamp, long arrival48k)
    {
        // Transit is arrival minus media timestamp, both in samples, so the constant offset
        // between the clocks cancels out in the difference of successive values.
        var transit = arrival48k - timestamp;
        if (_hasTransit)
        {
            var deviation = Math.Abs(transit - _previousTransit);
            // Uses a 1/16 gain in Q16.16. Starting from 0 with a 960-sample deviation, it becomes
            // 60 samples.
            _jitterQ16 += ((deviation << 16) - _jitterQ16) / 16;
            var jitterSamples = _jitterQ16 >> 16;
            // Four jitters rounded up to frames are added above the minimum. With 60 samples and
            // 960-sample frames, that is MinTargetFrames + 1. The target only rises here.
            var target = _options.MinTargetFrames + (int)Math.Ceiling((4.0 * jitterSamples) / _options.FrameSamples);
            target = Math.Clamp(target, _options.MinTargetFrames, _options.MaxTargetFrames);
            _jitterTargetFrames = target;
            if (target > _targetFrames) _targetFrames = target;
        }
        else
        {
            _hasTransit = true;
        }

        _previousTransit = transit;
    }

    private void GrowTargetAfterUnderrunLocked()
    {
        _stableFrames = 0;
        if (_targetFrames < _options.MaxTargetFrames) _targetFrames++;
    }

    private void MaybeShrinkTargetLocked(bool talkspurtStart)
    {
        // Shrinks one frame after StableFramesBeforeShrink normal frames, or at once on a
        // talkspurt start, never below the jitter target.
        if (_stableFrames < _options.StableFramesBeforeShrink && !talkspurtStart) return;

        var floor = Math.Max(_options.MinTargetFrames, _jitterTargetFrames);
        if (_targetFrames > floor) _targetFrames--;
        _stableFrames = 0;
    }

    /// <summary>
    /// Returns the pending flag and clears it, so each requested reset is applied on exactly one
    /// decode.
    /// </summary>
    private bool ConsumeDecoderResetLocked()
    {
        var reset = _decoderResetPending;
        _decoderResetPending = false;
        return reset;
    }

    private int CopySlotPayloadLocked(int slot)
    {
        var length = _slotLength[slot];
        // Copies into the scratch buffer under _sync, so the decode outside that lock cannot see a
        // slot being overwritten by Push.
        _slotPayload.AsSpan(slot * _options.MaxPacketBytes, length).CopyTo(_encodedScratch);
        return length;
    }

    private int FindSlotLocked(long sequence)
    {
        var slot = SlotIndex(sequence);
        return _slotSequence[slot] == sequence ? slot : -1;
    }

    private int FindEarliestFutureSlotLocked()
    {
        var best = -1;
        var bestSequence = long.MaxValue;
        for (var index = 0; index < _slotSequence.Length; index++)
        {
            var seq = _slotSequence[index];
            if (seq == long.MinValue) continue;
            // Only sequences strictly past the cursor count. Before anchoring this finds nothing.
            if (!_hasExpected || seq <= _expectedSequence) continue;
            if (seq < bestSequence)
            {
                bestSequence = seq;
                best = index;
            }
        }
        return best;
    }

    private bool TryFindEarliestSlotLocked(out int bestSlot)
    {
        bestSlot = -1;
        var bestTimestamp = long.MaxValue;
        var bestSequence = long.MaxValue;
        for (var index = 0; index < _slotSequence.Length; index++)
        {
            var seq = _slotSequence[index];
            if (seq == long.MinValue) continue;
            var ts = _slotTimestamp[index];
            // Picks the smallest timestamp, and breaks ties with the lower sequence.
            if (ts > bestTimestamp) continue;
            if (ts == bestTimestamp && seq >= bestSequence) continue;
            bestTimestamp = ts;
            bestSequence = seq;
            bestSlot = index;
        }
        return bestSlot >= 0;
    }

    private bool TryGetBufferedSequenceBoundsLocked(out long minimum, out long maximum)
    {
        minimum = long.MaxValue;
        maximum = long.MinValue;
        for (var index = 0; index < _slotSequence.Length; index++)
        {
            var seq = _slotSequence[index];
            if (seq == long.MinValue) continue;
            if (seq < minimum) minimum = seq;
            if (seq > maximum) maximum = seq;
        }
        return minimum != long.MaxValue;
    }

    private int BufferedTimestampSpanFramesLocked()
    {
        var minimum = long.MaxValue;
        var maximum = long.MinValue;
        for (var index = 0; index < _slotSequence.Length; index++)
        {
            if (_slotSequence[index] == long.MinValue) continue;
            var ts = _slotTimestamp[index];
            if (ts < minimum) minimum = ts;
            if (ts > maximum) maximum = ts;
        }
        if (minimum == long.MaxValue) return 0;
        // Counts frames from min to max inclusive, with at least 1. Timestamps 0 and 1920 with
        // 960-sample frames give 3.
        return Math.Max(1, (int)((maximum - minimum) / _options.FrameSamples) + 1);
    }

    /// <summary>
    /// Follows consecutive sequences from the start slot. Each step must advance by a positive
    /// multiple of FrameSamples, and gaps count as DTX frames. Sequences 10, 11 and 12 at 0, 960
    /// and 2880 give 1 + 1 + 2 = 4. The result is capped at CapacityPackets.
    /// </summary>
    private int ContinuousCoverageFramesLocked(int earliestSlot)
    {
        var sequence = _slotSequence[earliestSlot];
        var timestamp = _slotTimestamp[earliestSlot];
        var frames = 1;
        while (frames < _options.CapacityPackets)
        {
            var next = FindSlotLocked(sequence + 1);
            if (next < 0) break;
            var nextTimestamp = _slotTimestamp[next];
            var delta = nextTimestamp - timestamp;
            if (delta < _options.FrameSamples || (delta % _options.FrameSamples) != 0) break;
            var missingFrames = (int)Math.Min(delta / _options.FrameSamples, _options.CapacityPackets - frames);
            frames += missingFrames;
            sequence++;
            timestamp = nextTimestamp;
        }

        return frames;
    }

    private int BufferedFramesLocked()
    {
        if (!_hasExpected) return BufferedTimestampSpanFramesLocked();
        var highestTimestamp = long.MinValue;
        for (var index = 0; index < _slotSequence.Length; index++)
            if (_slotSequence[index] != long.MinValue && _slotTimestamp[index] > highestTimestamp)
                highestTimestamp = _slotTimestamp[index];
        // Frames from the cursor to the newest timestamp, inclusive. Playout at 9600 with the
        // highest at 12480 gives 4.
        return highestTimestamp >= _playoutTimestamp
            ? (int)((highestTimestamp - _playoutTimestamp) / _options.FrameSamples) + 1
            : 0;
    }

    /// <summary>
    /// Restarts priming but keeps the unwrap references, the jitter estimate and the targets.
    /// Arrivals that come later still unwrap against the same references.
    /// </summary>
    private void ReprimeLocked()
    {
        _state = PlayoutState.Priming;
        _hasExpected = false;
        _hasFirstArrival = false;
        _firstArrival48k = 0;
        _consecutivePlc = 0;
        _stableFrames = 0;
        _decoderResetPending = true;
    }

    /// <summary>
    /// Unlike ReprimeLocked, clears everything learned from the stream, so the next packet unwraps
    /// against itself again.
    /// </summary>
    private void ResetPlayoutLocked()
    {
        _hasHighestSequence = false;
        _hasHighestTimestamp = false;
        _hasExpected = false;
        _highestSequence = 0;
        _highestTimestamp = 0;
        _expectedSequence = 0;
        _playoutTimestamp = 0;
        _hasFirstArrival = false;
        _firstArrival48k = 0;
        _hasTransit = false;
        _previousTransit = 0;
        _jitterQ16 = 0;
        _targetFrames = _options.InitialTargetFrames;
        _jitterTargetFrames = _options.MinTargetFrames;
        _outputLeadFrames = 0;
        _stableFrames = 0;
        _consecutivePlc = 0;
        _pcmOffset = 0;
        Array.Clear(_pcmFrame);
    }

    private void ClearSlotsLocked()
    {
        Array.Fill(_slotSequence, long.MinValue);
        Array.Clear(_slotLength);
        Array.Clear(_slotFlags);
        _bufferedPackets = 0;
    }

    private void RemoveSlotLocked(int slot)
    {
        if (_slotSequence[slot] == long.MinValue) return;
        _slotSequence[slot] = long.MinValue;
        _slotLength[slot] = 0;
        _slotFlags[slot] = AudioPacketFlags.None;
        if (_bufferedPackets > 0) _bufferedPackets--;
    }

    private int SlotIndex(long extendedSequence)
        => unchecked((int)extendedSequence) & _slotMask;

    private readonly record struct RenderAction(RenderActionKind Kind, int PacketLength, bool ResetDecoder);

    /// <summary>
    /// Unwraps a 32-bit RTP wire value into the unbounded extended space by picking the 64-bit
    /// candidate congruent to <paramref name="wire"/> mod 2^32 nearest <paramref name="reference"/>.
    /// Pure and deterministic (unit-testable across the 2^32 wrap). Rejects true ambiguity: an exact
    /// half-window candidate or a distance beyond the signed window.
    /// </summary>
    internal static bool TryUnwrap32(uint wire, long reference, out long extended)
    {
        // Keeps the reference's upper 32 bits and then moves the candidate by 2^32 toward the
        // reference. With reference 4294967280 and wire 5, the candidate 5 is 2^32 too low, so the
        // result is 4294967301.
        var candidate = (reference & ~0xFFFFFFFFL) | wire;
        var delta = candidate - reference;
        if (delta == (1L << 31) || delta == -(1L << 31)) { extended = 0; return false; }
        if (delta > (1L << 31) - 1) candidate -= 1L << 32;
        else if (delta < -((1L << 31) - 1)) candidate += 1L << 32;
        extended = candidate;
        return true;
    }

    private static float CalculateRms(ReadOnlySpan<float> pcm)
    {
        double sum = 0;
        foreach (var sample in pcm) sum += sample * sample;
        return pcm.Length == 0 ? 0 : (float)Math.Sqrt(sum / pcm.Length);
    }

    private static JitterBufferOptions NormalizeOptions(JitterBufferOptions options)
    {
        // A default-valued options struct selects JitterBufferOptions.Default.
        if (options == default) options = JitterBufferOptions.Default;
        if (options.SampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(options.SampleRate));
        if (options.FrameSamples <= 0) throw new ArgumentOutOfRangeException(nameof(options.FrameSamples));
        if (options.CapacityPackets < 8 || (options.CapacityPackets & (options.CapacityPackets - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(options.CapacityPackets), "Capacity must be a power of two >= 8.");
        if (options.MaxPacketBytes <= 0 || options.MaxPacketBytes > 65535)
            throw new ArgumentOutOfRangeException(nameof(options.MaxPacketBytes));
        // MaxTargetFrames must stay below CapacityPackets, so that the target frames can fit in
        // the ring.
        if (options.MinTargetFrames < 1 || options.InitialTargetFrames < options.MinTargetFrames
            || options.MaxTargetFrames < options.InitialTargetFrames || options.MaxTargetFrames >= options.CapacityPackets)
            throw new ArgumentOutOfRangeException(nameof(options), "Invalid target frame bounds.");
        if (options.MaxConsecutivePlc < 0) throw new ArgumentOutOfRangeException(nameof(options.MaxConsecutivePlc));
        if (options.StableFramesBeforeShrink < 1) throw new ArgumentOutOfRangeException(nameof(options.StableFramesBeforeShrink));
        return options;
    }
}
