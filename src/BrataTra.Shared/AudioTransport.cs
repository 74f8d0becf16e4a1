namespace BrataTra.Shared;

/// <summary>Negotiated path for real-time audio.</summary>
public enum AudioRoute { Quic = 0, WebRtc = 1, Tcp = 2, Udp = 3 }

/// <summary>Per-datagram flags.</summary>
[Flags]
public enum AudioPacketFlags : byte
{
    None = 0,
    Redundant = 1 << 0,
    HeartbeatSilence = 1 << 1,
    ForceWebRtc = 1 << 2,
}

/// <summary>
/// One encoded audio frame. Unless given explicitly, a packet covers 960 samples at 48 kHz.
/// </summary>
public readonly record struct AudioPacket(
    int SenderId,
    uint Sequence,
    uint Timestamp48k,
    ushort DurationSamples48k,
    AudioPacketFlags Flags,
    byte[] Opus)
{
    public const ushort DefaultOpusFrameSamples48k = 960;

    public AudioPacket(int senderId, uint sequence, uint timestamp48k, AudioPacketFlags flags, byte[] opus)
        : this(senderId, sequence, timestamp48k, DefaultOpusFrameSamples48k, flags, opus)
    {
    }
}
