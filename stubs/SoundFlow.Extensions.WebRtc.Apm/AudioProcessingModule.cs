// Stand-in for the SoundFlow.Extensions.WebRtc.Apm package (WebRTC's audio processing module), which the
// NuGet registry here does not serve. WebRTC's echo canceller, noise suppressor and gain control are not
// rebuilt: this plain pass-through lets BrataTra.Audio's native APM session run. Configuration and
// initialization answer NoError, ProcessStream copies each source channel's frame to the destination
// unchanged, and ProcessReverseStream accepts the frame. Only the members that BrataTra.Audio calls are here.
using System.Runtime.InteropServices;

namespace SoundFlow.Extensions.WebRtc.Apm;

public enum ApmError
{
    NoError = 0,
    UnspecifiedError = -1,
    BadParameterError = -6,
}

public enum NoiseSuppressionLevel
{
    Low,
    Moderate,
    High,
    VeryHigh,
}

public enum GainControlMode
{
    AdaptiveDigital,
}

public enum DownmixMethod
{
    AverageChannels,
}

/// <summary>Configuration of the module; the pass-through stand-in has nothing to configure.</summary>
public sealed class ApmConfig : IDisposable
{
    public void SetEchoCanceller(bool enabled, bool mobileMode) { }

    public void SetNoiseSuppression(bool enabled, NoiseSuppressionLevel level) { }

    public void SetGainController1(bool enabled, GainControlMode mode, int targetLevelDbfs, int compressionGainDb, bool limiter) { }

    public void SetGainController2(bool enabled) { }

    public void SetHighPassFilter(bool enabled) { }

    public void SetPreAmplifier(bool enabled, float fixedGainFactor) { }

    public void SetPipeline(int maximumInternalProcessingRate, bool multiChannelRender, bool multiChannelCapture, DownmixMethod downmixMethod) { }

    public void Dispose() { }
}

/// <summary>The module itself: its native handle holds the stream delay that it is given.</summary>
public sealed class AudioProcessingModule : IDisposable
{
    public AudioProcessingModule()
    {
        NativePtr = Marshal.AllocHGlobal(sizeof(int));
        Marshal.WriteInt32(NativePtr, 0);
    }

    public IntPtr NativePtr { get; private set; }

    public ApmError ApplyConfig(ApmConfig config)
        => config is null ? ApmError.BadParameterError : ApmError.NoError;

    public ApmError Initialize() => NativePtr == IntPtr.Zero ? ApmError.UnspecifiedError : ApmError.NoError;

    public void Dispose()
    {
        if (NativePtr == IntPtr.Zero) return;
        Marshal.FreeHGlobal(NativePtr);
        NativePtr = IntPtr.Zero;
    }
}

public static class NativeMethods
{
    /// <summary>A stream config holds its sample rate and channel count.</summary>
    public static IntPtr StreamConfigCreate(int sampleRate, UIntPtr channels)
    {
        var config = Marshal.AllocHGlobal(2 * sizeof(int));
        Marshal.WriteInt32(config, 0, sampleRate);
        Marshal.WriteInt32(config, sizeof(int), checked((int)channels));
        return config;
    }

    public static void StreamConfigDestroy(IntPtr config) => Marshal.FreeHGlobal(config);

    /// <summary>One 10 ms frame at the given rate.</summary>
    public static UIntPtr GetFrameSize(int sampleRate) => (UIntPtr)(sampleRate / 100);

    public static void SetStreamDelayMs(IntPtr apm, int delayMilliseconds) => Marshal.WriteInt32(apm, delayMilliseconds);

    public static ApmError ProcessStream(IntPtr apm, IntPtr source, IntPtr inputConfig, IntPtr outputConfig, IntPtr destination)
    {
        if (apm == IntPtr.Zero || source == IntPtr.Zero || inputConfig == IntPtr.Zero || destination == IntPtr.Zero)
            return ApmError.BadParameterError;
        var frameSamples = Marshal.ReadInt32(inputConfig, 0) / 100;
        var channels = Marshal.ReadInt32(inputConfig, sizeof(int));
        unsafe
        {
            for (var channel = 0; channel < channels; channel++)
            {
                var from = Marshal.ReadIntPtr(source, channel * IntPtr.Size);
                var to = Marshal.ReadIntPtr(destination, channel * IntPtr.Size);
                Buffer.MemoryCopy((void*)from, (void*)to, frameSamples * sizeof(float), frameSamples * sizeof(float));
            }
        }
        return ApmError.NoError;
    }

    public static ApmError ProcessReverseStream(IntPtr apm, IntPtr source, IntPtr inputConfig, IntPtr outputConfig, IntPtr destination)
        => apm == IntPtr.Zero || source == IntPtr.Zero || inputConfig == IntPtr.Zero
            ? ApmError.BadParameterError
            : ApmError.NoError;
}
