/*
 * Fixes the shared processing format and declares the backend contract that processes capture
 * frames and render-reference frames in that format.
 */
namespace BrataTra.Audio;

public static class VoiceProcessingFormat {
    public const int SampleRate = 48_000;
    public const int Channels = 1;
    public const int FrameDurationMilliseconds = 10;
    /// <summary>
    /// 48,000 × 10 / 1,000 = 480 samples per mono frame; every frame passed to a backend must be
    /// exactly this long.
    /// </summary>
    public const int FrameSamples = SampleRate * FrameDurationMilliseconds / 1_000;
}

public enum VoiceProcessingBackendKind : byte {
    WebRtcApm,
    PassThrough,
}

public interface IVoiceProcessingBackend : IDisposable {
    VoiceProcessingBackendKind Kind { get; }
    bool IsAvailable { get; }
    string? UnavailableReason { get; }
    int LastNativeErrorCode { get; }
    bool ProcessCapture(
        ReadOnlySpan<float> input,
        Span<float> output,
        int streamDelayMilliseconds);
    bool ProcessReverse(ReadOnlySpan<float> renderReference);
}

public enum WebRtcNoiseSuppressionLevel : byte {
    Low,
    Moderate,
    High,
    VeryHigh,
}
