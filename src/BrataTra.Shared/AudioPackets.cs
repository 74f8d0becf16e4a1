using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BrataTra.Shared;

/// <summary>
/// Audio datagrams: the <see cref="CallMsg"/> byte, then the payload, little-endian. v1 (<see cref="CallMsg.Audio"/>):
/// sender, sequence, Opus. v2 (<see cref="CallMsg.AudioV2"/>): sender, sequence, 48 kHz timestamp, duration in
/// samples, flags, Opus. A TCP frame carries the same payload without the first byte.
/// </summary>
public static class AudioPackets
{
    public const int MaxOpusPayloadBytes = 1275;
    private const int V1HeaderBytes = 8;
    private const int V2HeaderBytes = 15;

    /// <summary>The Opus frame durations at 48 kHz: 2.5, 5, 10, 20, 40 and 60 ms.</summary>
    public static bool IsValidDuration(ushort durationSamples48k)
        => durationSamples48k is 120 or 240 or 480 or 960 or 1920 or 2880;

    public static byte[] BuildDatagram(int senderId, uint sequence, uint timestamp48k, ushort durationSamples48k,
        AudioPacketFlags flags, ReadOnlySpan<byte> opus, bool v2)
    {
        var datagram = new byte[1 + (v2 ? V2HeaderBytes : V1HeaderBytes) + opus.Length];
        datagram[0] = (byte)(v2 ? CallMsg.AudioV2 : CallMsg.Audio);
        var payload = datagram.AsSpan(1);
        BinaryPrimitives.WriteInt32LittleEndian(payload, senderId);
        BinaryPrimitives.WriteUInt32LittleEndian(payload[4..], sequence);
        if (v2)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(payload[8..], timestamp48k);
            BinaryPrimitives.WriteUInt16LittleEndian(payload[12..], durationSamples48k);
            payload[14] = (byte)flags;
        }
        opus.CopyTo(payload[(v2 ? V2HeaderBytes : V1HeaderBytes)..]);
        return datagram;
    }

    public static byte[] BuildDatagram(in AudioPacket packet, bool v2)
        => BuildDatagram(packet.SenderId, packet.Sequence, packet.Timestamp48k, packet.DurationSamples48k,
            packet.Flags, packet.Opus, v2);

    public static byte[] BuildPayload(in AudioPacket packet, bool v2) => BuildDatagram(in packet, v2)[1..];

    public static bool TryParsePayload(CallMsg msg, ReadOnlySpan<byte> payload, out AudioPacket packet)
    {
        packet = default;
        var headerBytes = msg switch { CallMsg.Audio => V1HeaderBytes, CallMsg.AudioV2 => V2HeaderBytes, _ => -1 };
        if (headerBytes < 0) return false;
        var opusLength = payload.Length - headerBytes;
        if (opusLength <= 0 || opusLength > MaxOpusPayloadBytes) return false;

        var senderId = BinaryPrimitives.ReadInt32LittleEndian(payload);
        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(payload[4..]);
        var opus = payload[headerBytes..].ToArray();
        if (msg == CallMsg.Audio)
        {
            packet = new AudioPacket(senderId, sequence, unchecked(sequence * AudioPacket.DefaultOpusFrameSamples48k),
                AudioPacket.DefaultOpusFrameSamples48k, AudioPacketFlags.None, opus);
            return true;
        }

        var duration = BinaryPrimitives.ReadUInt16LittleEndian(payload[12..]);
        if (!IsValidDuration(duration)) return false;
        packet = new AudioPacket(senderId, sequence, BinaryPrimitives.ReadUInt32LittleEndian(payload[8..]), duration,
            (AudioPacketFlags)payload[14], opus);
        return true;
    }
}

/// <summary>
/// The other UDP datagrams. Hello: user id, token hash, and from protocol 3 the session proof. Ping and Pong: token
/// hash and the sender's Stopwatch timestamp, which a Pong echoes.
/// </summary>
public static class UdpPackets
{
    private const int PingBytes = 17;

    /// <summary>Proves over UDP that the sender holds the BindToken of its session, without sending it.</summary>
    public static byte[] CreateSessionProof(string bindToken)
        => SHA256.HashData(Encoding.UTF8.GetBytes("bratatra-udp-proof:" + bindToken));

    public static byte[] BuildUdpHello(int userId, ulong tokenHash) => BuildUdpHello(userId, tokenHash, []);

    public static byte[] BuildUdpHello(int userId, ulong tokenHash, byte[] proof)
    {
        var datagram = new byte[13 + proof.Length];
        datagram[0] = (byte)CallMsg.UdpHello;
        BinaryPrimitives.WriteInt32LittleEndian(datagram.AsSpan(1), userId);
        BinaryPrimitives.WriteUInt64LittleEndian(datagram.AsSpan(5), tokenHash);
        proof.CopyTo(datagram, 13);
        return datagram;
    }

    public static bool TryParseUdpHello(byte[] datagram, out int userId, out ulong tokenHash, out byte[] proof)
    {
        userId = 0; tokenHash = 0; proof = [];
        if (datagram.Length < 13 || datagram[0] != (byte)CallMsg.UdpHello) return false;
        userId = BinaryPrimitives.ReadInt32LittleEndian(datagram.AsSpan(1));
        tokenHash = BinaryPrimitives.ReadUInt64LittleEndian(datagram.AsSpan(5));
        proof = datagram[13..];
        return true;
    }

    public static byte[] BuildPing(ulong tokenHash, long timestamp)
    {
        var datagram = new byte[PingBytes];
        datagram[0] = (byte)CallMsg.Ping;
        BinaryPrimitives.WriteUInt64LittleEndian(datagram.AsSpan(1), tokenHash);
        BinaryPrimitives.WriteInt64LittleEndian(datagram.AsSpan(9), timestamp);
        return datagram;
    }

    /// <summary>Reads a Ping or a Pong.</summary>
    public static bool TryParsePingPong(byte[] datagram, out ulong tokenHash, out long timestamp)
    {
        tokenHash = 0; timestamp = 0;
        if (datagram.Length != PingBytes || datagram[0] is not ((byte)CallMsg.Ping or (byte)CallMsg.Pong)) return false;
        tokenHash = BinaryPrimitives.ReadUInt64LittleEndian(datagram.AsSpan(1));
        timestamp = BinaryPrimitives.ReadInt64LittleEndian(datagram.AsSpan(9));
        return true;
    }

    public static bool TryParseAudio(byte[] datagram, out AudioPacket packet)
    {
        packet = default;
        return datagram.Length > 0 && AudioPackets.TryParsePayload((CallMsg)datagram[0], datagram.AsSpan(1), out packet);
    }
}

public static class NetUtils
{
    /// <summary>A hash of the call token, which UDP datagrams carry instead of the token.</summary>
    public static ulong TokenHash(string token)
        => BinaryPrimitives.ReadUInt64LittleEndian(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
