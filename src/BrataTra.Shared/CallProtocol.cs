using System.Buffers.Binary;
using System.Text.Json;

namespace BrataTra.Shared;

/// <summary>The first byte of every TCP frame and UDP datagram of a call.</summary>
public enum CallMsg : byte
{
    Hello = 1,
    Welcome = 2,
    PeerJoined = 3,
    PeerLeft = 4,
    Bye = 5,
    VideoFrame = 10,
    VideoKeyframeRequest = 11,
    ShareStarted = 12,
    ShareStopped = 13,
    Annotation = 14,
    AudioReceiverReport = 15,
    Audio = 20,
    AudioV2 = 21,
    AudioChannelHello = 22,
    AudioRouteState = 23,
    AudioRouteRequest = 24,
    UdpHello = 30,
    Ping = 31,
    Pong = 32,
}

public static class CallProtocol
{
    /// <summary>The serializer options of every JSON payload.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

public static class CallProtocolCapabilities
{
    public const int ProtocolBase = 1;
    public const int ProtocolLowLatencyAudio = 2;
    public const int ProtocolDoubleTransportAudio = 3;
    public const int MinimumProtocolVersion = ProtocolBase;
    public const int MaximumProtocolVersion = ProtocolDoubleTransportAudio;
}

public record HelloMsg(string CallId, string Token, int UserId, string Name, int ProtocolVersion);

/// <summary>The server's answer to Hello; SessionId and BindToken come from protocol 3 on.</summary>
public record WelcomeMsg(List<PeerInfo> Peers, int ProtocolVersion, string? SessionId = null, string? BindToken = null);

public record PeerInfo(int Id, string Name);

public record PeerRef(int Id);

public record ShareInfo(int UserId, string Name);

public record AudioChannelHello(int UserId, string SessionId, string BindToken, long ChannelGeneration);

public record AudioRouteRequest(int UserId, AudioRoute Route, long Generation);

/// <summary>
/// TCP framing: one byte of <see cref="CallMsg"/>, the payload length as a little-endian int32, the payload.
/// </summary>
public static class TcpFraming
{
    private const int HeaderBytes = 5;
    private const int MaxPayloadBytes = 32 * 1024 * 1024; // above a raw 4K BGRA screen frame

    public static byte[] BuildFrame(CallMsg msg, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[HeaderBytes + payload.Length];
        frame[0] = (byte)msg;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), payload.Length);
        payload.CopyTo(frame.AsSpan(HeaderBytes));
        return frame;
    }

    public static byte[] BuildJsonFrame<T>(CallMsg msg, T message)
        => BuildFrame(msg, JsonSerializer.SerializeToUtf8Bytes(message, CallProtocol.Json));

    /// <returns>The next frame, or null at the end of the stream.</returns>
    public static async Task<(CallMsg msg, byte[] payload)?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[HeaderBytes];
        if (await stream.ReadAtLeastAsync(header, HeaderBytes, throwOnEndOfStream: false, ct).ConfigureAwait(false) < HeaderBytes)
            return null;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
        if (length is < 0 or > MaxPayloadBytes) throw new InvalidDataException($"Frame length {length} is out of range.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return ((CallMsg)header[0], payload);
    }
}

/// <summary>
/// One screen-share frame. Its payload is binary (frames are large): UserId, Width, Height (int32), FrameId
/// (int64), Codec, Flags (one byte each), then the encoded picture; little-endian.
/// </summary>
public sealed record VideoFrame(int UserId, int Width, int Height, long FrameId, byte Codec, byte Flags, byte[] Data)
{
    private const int HeaderBytes = 22;

    public byte[] ToPayload()
    {
        var payload = new byte[HeaderBytes + Data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(payload, UserId);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4), Width);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(8), Height);
        BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(12), FrameId);
        payload[20] = Codec;
        payload[21] = Flags;
        Data.CopyTo(payload, HeaderBytes);
        return payload;
    }

    public static bool TryParse(byte[] payload, out VideoFrame frame)
    {
        frame = null!;
        if (payload.Length < HeaderBytes) return false;
        var width = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
        var height = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
        if (width <= 0 || height <= 0) return false;
        frame = new VideoFrame(BinaryPrimitives.ReadInt32LittleEndian(payload), width, height,
            BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(12)), payload[20], payload[21], payload[HeaderBytes..]);
        return true;
    }
}
