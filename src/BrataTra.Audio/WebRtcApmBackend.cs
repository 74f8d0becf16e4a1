/*
 * Runs capture audio through the native WebRTC audio processing module via SoundFlow, or falls
 * back to pass-through when the native side cannot be loaded or fails. CreateOrFallback builds a
 * native session and two pinned 480-sample frames. ProcessCapture and ProcessReverse copy
 * sanitized samples into those frames, hand pointer arrays to the session, and copy the result
 * back. Any recoverable exception or nonzero native result releases the session and frames for the
 * rest of the instance's life, after which capture copies input straight through.
 * RenderReferenceTapSampleProvider sits in the playback chain and copies each block it reads into
 * a timestamped queue.
 */
using System.Collections.Concurrent;
namespace BrataTra.Audio;

public interface IAdaptivePlayoutSource : NAudio.Wave.ISampleProvider
{
    JitterBufferSnapshot GetSnapshot();
    void SetOutputLeadFrames(int frames);
}

public enum PacketPushResult : byte
{
    Accepted,
    Duplicate,
    TooLate,
    TooFarAhead,
    InvalidPayload,
    AmbiguousSequence,
    DiscontinuityReprimed,
}

/// <summary>
/// Passes playback reads through unchanged while copying each nonempty block into the reference
/// queue.
/// </summary>
public sealed class RenderReferenceTapSampleProvider : NAudio.Wave.ISampleProvider
{
    private readonly NAudio.Wave.ISampleProvider _source;
    private readonly FloatFrameQueue _referenceQueue;
    private readonly AudioQualityMetrics? _metrics;

    public RenderReferenceTapSampleProvider(NAudio.Wave.ISampleProvider source, FloatFrameQueue referenceQueue, AudioQualityMetrics? metrics = null) {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _referenceQueue = referenceQueue ?? throw new ArgumentNullException(nameof(referenceQueue));
        _metrics = metrics;
        // The queued samples must match VoiceProcessingFormat, so any other source format is
        // rejected at construction rather than producing mismatched reference audio later.
        if (source.WaveFormat.Channels != VoiceProcessingFormat.Channels ||
            source.WaveFormat.SampleRate != VoiceProcessingFormat.SampleRate ||
            source.WaveFormat.Encoding != NAudio.Wave.WaveFormatEncoding.IeeeFloat) {
            throw new ArgumentException("Render reference must be 48 kHz mono IEEE-float PCM.", nameof(source));
        }
    }

    public NAudio.Wave.WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count) {
        int read = _source.Read(buffer, offset, count);
        // A zero-sample read writes nothing to the queue and records no drops.
        if (read > 0) {
            // Taking DroppedFrames before and after the write gives the drops caused by this
            // write, e.g. 7 before and 9 after records 2.
            long before = _referenceQueue.DroppedFrames;
            _referenceQueue.Write(buffer.AsSpan(offset, read), System.Diagnostics.Stopwatch.GetTimestamp());
            long delta = _referenceQueue.DroppedFrames - before;
            if (delta > 0) _metrics?.RecordRenderReferenceDrops(delta);
        }
        // The source count is returned unchanged, so the tap does not alter what the player
        // receives.
        return read;
    }
}

/// <summary>
/// The defaults enable every stage, with High noise suppression, a 3 dBFS gain target and 9 dB
/// compression gain.
/// </summary>
public sealed record WebRtcApmOptions {
    public bool EchoCancellation { get; init; } = true;
    public bool NoiseSuppression { get; init; } = true;
    public WebRtcNoiseSuppressionLevel NoiseSuppressionLevel { get; init; } = WebRtcNoiseSuppressionLevel.High;
    public bool GainControl { get; init; } = true;
    public int GainControlTargetLevelDbfs { get; init; } = 3;
    public int GainControlCompressionGainDb { get; init; } = 9;
    public bool GainControlLimiter { get; init; } = true;
    public bool HighPassFilter { get; init; } = true;

    /// <summary>
    /// CreateOrFallback calls this outside its try block, so invalid options reach the caller as
    /// ArgumentOutOfRangeException instead of silently producing a pass-through backend.
    /// </summary>
    internal void Validate() {
        // This rejects casts such as (WebRtcNoiseSuppressionLevel)7, which MapNoiseSuppression
        // would otherwise throw on inside the session constructor, where the failure would be
        // wrapped and turned into a fallback.
        if (!Enum.IsDefined(NoiseSuppressionLevel)) throw new ArgumentOutOfRangeException(nameof(NoiseSuppressionLevel));
        if (GainControlTargetLevelDbfs is < 0 or > 31) throw new ArgumentOutOfRangeException(nameof(GainControlTargetLevelDbfs), "WebRTC AGC1 expects a value from 0 to 31.");
        if (GainControlCompressionGainDb is < 0 or > 90) throw new ArgumentOutOfRangeException(nameof(GainControlCompressionGainDb), "WebRTC AGC1 expects a value from 0 to 90 dB.");
    }
}

public sealed class WebRtcApmBackend : IVoiceProcessingBackend
{
    /// <summary>
    /// A null value means pass-through mode. The field is set only by the constructor and is
    /// cleared on failure or dispose, so it is never restored.
    /// </summary>
    private IWebRtcApmNativeSession? _nativeSession;
    /// <summary>
    /// Both frames are reused on every call and are only touched under _sync. They are cleared
    /// together with the session.
    /// </summary>
    private PinnedMonoFrame? _captureFrame;
    private PinnedMonoFrame? _reverseFrame;
    /// <summary>
    /// This stays null while the native path works. It holds the failure text once the native path
    /// has been disabled.
    /// </summary>
    private string? _unavailableReason;
    /// <summary>
    /// This stays 0 unless the native call returned a nonzero result. Exception-driven disabling
    /// also records 0.
    /// </summary>
    private int _lastNativeErrorCode;
    private bool _disposed;
    /// <summary>
    /// The lock serializes capture, reverse and dispose, because all three share the session and
    /// the pinned frames.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// CreateOrFallback passes either all three resources with a null reason, or no resources with
    /// a reason.
    /// </summary>
    private WebRtcApmBackend(
        IWebRtcApmNativeSession? nativeSession,
        PinnedMonoFrame? captureFrame,
        PinnedMonoFrame? reverseFrame,
        string? unavailableReason) {
        _nativeSession = nativeSession;
        _captureFrame = captureFrame;
        _reverseFrame = reverseFrame;
        _unavailableReason = unavailableReason;
    }

    /// <summary>
    /// Kind reflects current state, so it changes from WebRtcApm to PassThrough after a native
    /// failure.
    /// </summary>
    public VoiceProcessingBackendKind Kind =>
        Volatile.Read(ref _nativeSession) is null
            ? VoiceProcessingBackendKind.PassThrough
            : VoiceProcessingBackendKind.WebRtcApm;

    /// <summary>
    /// These properties read through Volatile, so callers can poll status without taking _sync.
    /// </summary>
    public bool IsAvailable => Volatile.Read(ref _nativeSession) is not null;
    public string? UnavailableReason => Volatile.Read(ref _unavailableReason);
    public int LastNativeErrorCode => Volatile.Read(ref _lastNativeErrorCode);

    /// <summary>
    /// Uses the SoundFlow-backed session. The overload that takes a factory lets a different
    /// IWebRtcApmNativeSession be supplied.
    /// </summary>
    public static WebRtcApmBackend CreateOrFallback(WebRtcApmOptions? options = null) {
        return CreateOrFallback(
            options,
            static value => new SoundFlowWebRtcApmNativeSession(value));
    }

    internal static WebRtcApmBackend CreateOrFallback(
        WebRtcApmOptions? options,
        Func<WebRtcApmOptions, IWebRtcApmNativeSession> nativeFactory) {
        ArgumentNullException.ThrowIfNull(nativeFactory);
        options ??= new WebRtcApmOptions();
        // Validation runs before the try block, so its exceptions are never converted into a
        // fallback.
        options.Validate();
        IWebRtcApmNativeSession? nativeSession = null;
        PinnedMonoFrame? captureFrame = null;
        PinnedMonoFrame? reverseFrame = null;
        // The session is created first, then the frames. On failure, whatever already exists is
        // disposed in reverse order, and still-null locals are skipped by DisposeQuietly.
        try {
            nativeSession = nativeFactory(options);
            captureFrame = new PinnedMonoFrame();
            reverseFrame = new PinnedMonoFrame();
            return new WebRtcApmBackend(nativeSession, captureFrame, reverseFrame, null);
        } catch (Exception exception) when (IsRecoverableBackendFailure(exception)) {
            DisposeQuietly(reverseFrame);
            DisposeQuietly(captureFrame);
            DisposeQuietly(nativeSession);
            return new WebRtcApmBackend(null, null, null, DescribeFailure(exception));
        } catch {
            DisposeQuietly(reverseFrame);
            DisposeQuietly(captureFrame);
            DisposeQuietly(nativeSession);
            throw;
        }
    }

    /// <summary>
    /// Returns true only when the native module produced the output. A false result means output
    /// holds a copy of input.
    /// </summary>
    public bool ProcessCapture(
        ReadOnlySpan<float> input,
        Span<float> output,
        int streamDelayMilliseconds) {
        // Frame length is checked before the lock and before the disposed check, so a wrong-length
        // span throws ArgumentException even after Dispose.
        ValidateFrame(input, nameof(input));
        ValidateFrame<float>(output, nameof(output));
        // Zero is accepted as a stream delay; only negative values are rejected.
        if (streamDelayMilliseconds < 0) throw new ArgumentOutOfRangeException(nameof(streamDelayMilliseconds));
        lock (_sync) {
            ThrowIfDisposed();
            var nativeSession = _nativeSession;
            var frame = _captureFrame;
            // In pass-through mode input is copied as-is, so non-finite or out-of-range samples
            // reach output unchanged, unlike on the native path.
            if (nativeSession is null || frame is null) {
                input.CopyTo(output);
                return false;
            }
            // Sanitizing maps NaN and infinities to 0 and clamps to [-1, 1], e.g. 1.5 becomes 1,
            // -2 becomes -1 and NaN becomes 0.
            CopySanitized(input, frame.Input);
            int result;
            try {
                // The session receives pointers to one-element pointer arrays, each holding the
                // address of a pinned 480-float buffer.
                result = nativeSession.ProcessCapture(
                    frame.InputChannelsPointer,
                    frame.OutputChannelsPointer,
                    streamDelayMilliseconds);
            } catch (Exception exception) when (IsRecoverableBackendFailure(exception)) {
                // An exception disables the native path with error code 0, and this frame is still
                // delivered as pass-through.
                DisableNativeBackend(exception, 0);
                input.CopyTo(output);
                return false;
            }
            // Any nonzero result disables the native path and keeps that code in
            // LastNativeErrorCode.
            if (result != 0) {
                DisableNativeBackend(null, result);
                input.CopyTo(output);
                return false;
            }
            // The native output is sanitized too, so the caller only ever sees finite samples in
            // [-1, 1] from this path.
            CopySanitized(frame.Output, output);
            return true;
        }
    }

    /// <summary>
    /// Feeds one render-reference frame to the module. The native side writes into the reverse
    /// Output buffer, which is never read back. Returns false without side effects in pass-through
    /// mode.
    /// </summary>
    public bool ProcessReverse(ReadOnlySpan<float> renderReference) {
        ValidateFrame(renderReference, nameof(renderReference));
        lock (_sync) {
            ThrowIfDisposed();
            var nativeSession = _nativeSession;
            var frame = _reverseFrame;
            if (nativeSession is null || frame is null) return false;
            CopySanitized(renderReference, frame.Input);
            int result;
            try {
                result = nativeSession.ProcessReverse(
                    frame.InputChannelsPointer,
                    frame.OutputChannelsPointer);
            } catch (Exception exception) when (IsRecoverableBackendFailure(exception)) {
                DisableNativeBackend(exception, 0);
                return false;
            }
            if (result == 0) return true;
            DisableNativeBackend(null, result);
            return false;
        }
    }

    /// <summary>
    /// Dispose is idempotent. Resources are detached under the lock before disposal, and later
    /// Process calls throw ObjectDisposedException.
    /// </summary>
    public void Dispose() {
        lock (_sync) {
            if (_disposed) return;
            _disposed = true;
            var nativeSession = _nativeSession;
            _nativeSession = null;
            var captureFrame = _captureFrame;
            _captureFrame = null;
            var reverseFrame = _reverseFrame;
            _reverseFrame = null;
            DisposeQuietly(nativeSession);
            DisposeQuietly(captureFrame);
            DisposeQuietly(reverseFrame);
        }
    }

    /// <summary>
    /// Called under _sync from the process methods. It records the code and a reason, e.g.
    /// errorCode 5 gives "WebRTC APM returned native error 5.", then detaches and disposes the
    /// session and frames so later calls take the pass-through path.
    /// </summary>
    private void DisableNativeBackend(Exception? exception, int errorCode) {
        Volatile.Write(ref _lastNativeErrorCode, errorCode);
        Volatile.Write(
            ref _unavailableReason,
            exception is null
                ? $"WebRTC APM returned native error {errorCode}."
                : DescribeFailure(exception));
        var nativeSession = _nativeSession;
        _nativeSession = null;
        var captureFrame = _captureFrame;
        _captureFrame = null;
        var reverseFrame = _reverseFrame;
        _reverseFrame = null;
        DisposeQuietly(nativeSession);
        DisposeQuietly(captureFrame);
        DisposeQuietly(reverseFrame);
    }

    private void ThrowIfDisposed() {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// This method is generic so one check serves both input and output. The output call names
    /// float explicitly because the Span-to-ReadOnlySpan conversion does not take part in type
    /// inference.
    /// </summary>
    private static void ValidateFrame<T>(ReadOnlySpan<T> frame, string parameterName) {
        if (frame.Length != VoiceProcessingFormat.FrameSamples) {
            throw new ArgumentException($"A 10 ms mono frame must contain exactly {VoiceProcessingFormat.FrameSamples} samples.", parameterName);
        }
    }

    /// <summary>
    /// The destination must be at least as long as the source. Here both are always 480 samples.
    /// </summary>
    private static void CopySanitized(ReadOnlySpan<float> source, Span<float> destination) {
        for (int i = 0; i < source.Length; i++) {
            var value = source[i];
            destination[i] = float.IsFinite(value) ? Math.Clamp(value, -1f, 1f) : 0f;
        }
    }

    /// <summary>
    /// Single-inner AggregateException, TypeInitializationException and TargetInvocationException
    /// are unwrapped recursively. For example, a type initializer wrapping DllNotFoundException
    /// counts as recoverable, while an aggregate with two inner exceptions does not.
    /// </summary>
    private static bool IsRecoverableBackendFailure(Exception exception) {
        if (exception is AggregateException aggregate
            && aggregate.InnerExceptions.Count == 1) {
            return IsRecoverableBackendFailure(aggregate.InnerExceptions[0]);
        }
        if ((exception is TypeInitializationException
                || exception is System.Reflection.TargetInvocationException)
            && exception.InnerException is not null) {
            return IsRecoverableBackendFailure(exception.InnerException);
        }
        return exception is DllNotFoundException
            or EntryPointNotFoundException
            or BadImageFormatException
            or System.Runtime.InteropServices.SEHException
            or PlatformNotSupportedException
            or ApmBackendUnavailableException;
    }

    /// <summary>
    /// Only type-initializer and reflection wrappers are peeled off, giving text such as "WebRTC
    /// APM unavailable: DllNotFoundException: &lt;message&gt;".
    /// </summary>
    private static string DescribeFailure(Exception exception) {
        while ((exception is TypeInitializationException
                || exception is System.Reflection.TargetInvocationException)
               && exception.InnerException is not null) {
            exception = exception.InnerException;
        }
        return $"WebRTC APM unavailable: {exception.GetType().Name}: {exception.Message}";
    }

    /// <summary>
    /// Every exception from Dispose is swallowed, so cleanup of one resource cannot prevent cleanup
    /// of the next.
    /// </summary>
    private static void DisposeQuietly(IDisposable? disposable) {
        if (disposable is null) return;
        try {
            disposable.Dispose();
        } catch {
        }
    }
}

/// <summary>
/// The backend treats a return value of 0 as success and any other value as a fatal native error.
/// </summary>
internal interface IWebRtcApmNativeSession : IDisposable
{
    int ProcessCapture(
        IntPtr sourceChannels,
        IntPtr destinationChannels,
        int streamDelayMilliseconds);

    int ProcessReverse(
        IntPtr sourceChannels,
        IntPtr destinationChannels);
}

/// <summary>
/// Marks native setup failures that the backend converts into pass-through mode instead of
/// propagating.
/// </summary>
internal sealed class ApmBackendUnavailableException : Exception
{
    public ApmBackendUnavailableException(string message) : base(message) {
    }

    public ApmBackendUnavailableException(string message, Exception innerException) : base(message, innerException) {
    }
}

/// <summary>
/// Holds two pinned 480-float buffers, plus pinned one-element arrays pointing at them, so native
/// code receives stable per-channel pointer arrays.
/// </summary>
internal sealed class PinnedMonoFrame : IDisposable
{
    private readonly IntPtr[] _inputChannels;
    private readonly IntPtr[] _outputChannels;
    private System.Runtime.InteropServices.GCHandle _inputHandle;
    private System.Runtime.InteropServices.GCHandle _outputHandle;
    private System.Runtime.InteropServices.GCHandle _inputChannelsHandle;
    private System.Runtime.InteropServices.GCHandle _outputChannelsHandle;
    private bool _disposed;

    public PinnedMonoFrame() {
        Input = new float[VoiceProcessingFormat.FrameSamples];
        Output = new float[VoiceProcessingFormat.FrameSamples];
        _inputChannels = new IntPtr[1];
        _outputChannels = new IntPtr[1];
        // If any Alloc fails, Dispose frees only the handles already allocated, because each Free
        // is guarded by IsAllocated.
        try {
            _inputHandle = System.Runtime.InteropServices.GCHandle.Alloc(Input, System.Runtime.InteropServices.GCHandleType.Pinned);
            _outputHandle = System.Runtime.InteropServices.GCHandle.Alloc(Output, System.Runtime.InteropServices.GCHandleType.Pinned);
            _inputChannels[0] = _inputHandle.AddrOfPinnedObject();
            _outputChannels[0] = _outputHandle.AddrOfPinnedObject();
            _inputChannelsHandle = System.Runtime.InteropServices.GCHandle.Alloc(_inputChannels, System.Runtime.InteropServices.GCHandleType.Pinned);
            _outputChannelsHandle = System.Runtime.InteropServices.GCHandle.Alloc(_outputChannels, System.Runtime.InteropServices.GCHandleType.Pinned);
        } catch {
            Dispose();
            throw;
        }
    }

    public float[] Input { get; }
    public float[] Output { get; }
    /// <summary>
    /// These pointers are valid only until Dispose. After a handle is freed, AddrOfPinnedObject
    /// throws InvalidOperationException.
    /// </summary>
    public IntPtr InputChannelsPointer => _inputChannelsHandle.AddrOfPinnedObject();
    public IntPtr OutputChannelsPointer => _outputChannelsHandle.AddrOfPinnedObject();

    /// <summary>
    /// The finalizer releases the pins if Dispose was never called, so the buffers do not stay
    /// pinned indefinitely.
    /// </summary>
    ~PinnedMonoFrame() => Dispose();

    /// <summary>
    /// The pointer arrays are unpinned before the sample buffers they point into.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        if (_outputChannelsHandle.IsAllocated) _outputChannelsHandle.Free();
        if (_inputChannelsHandle.IsAllocated) _inputChannelsHandle.Free();
        if (_outputHandle.IsAllocated) _outputHandle.Free();
        if (_inputHandle.IsAllocated) _inputHandle.Free();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Configures the module in a fixed order: apply the config, create a 48 kHz mono stream config,
/// initialize, and confirm that the native frame size is 480. Any other setup failure becomes
/// ApmBackendUnavailableException, so the backend falls back.
/// </summary>
internal sealed class SoundFlowWebRtcApmNativeSession : IWebRtcApmNativeSession
{
    private SoundFlow.Extensions.WebRtc.Apm.AudioProcessingModule? _module;
    private IntPtr _streamConfig;

    public SoundFlowWebRtcApmNativeSession(WebRtcApmOptions options) {
        try {
            _module = new SoundFlow.Extensions.WebRtc.Apm.AudioProcessingModule();
            using var config = new SoundFlow.Extensions.WebRtc.Apm.ApmConfig();
            config.SetEchoCanceller(options.EchoCancellation, false);
            config.SetNoiseSuppression(options.NoiseSuppression, MapNoiseSuppression(options.NoiseSuppressionLevel));
            config.SetGainController1(
                options.GainControl,
                SoundFlow.Extensions.WebRtc.Apm.GainControlMode.AdaptiveDigital,
                options.GainControlTargetLevelDbfs,
                options.GainControlCompressionGainDb,
                options.GainControlLimiter);
            config.SetGainController2(false);
            config.SetHighPassFilter(options.HighPassFilter);
            config.SetPreAmplifier(false, 1f);
            // The pipeline runs at 48 kHz with average-channels downmix.
            config.SetPipeline(VoiceProcessingFormat.SampleRate, false, false, SoundFlow.Extensions.WebRtc.Apm.DownmixMethod.AverageChannels);
            // Each non-NoError step result is turned into ApmBackendUnavailableException so the
            // backend treats it as recoverable.
            var configResult = _module.ApplyConfig(config);
            if (configResult != SoundFlow.Extensions.WebRtc.Apm.ApmError.NoError) {
                throw new ApmBackendUnavailableException($"Failed to apply WebRTC APM config: {configResult}.");
            }
            // The one stream config serves as both input and output description, in both
            // directions.
            _streamConfig = SoundFlow.Extensions.WebRtc.Apm.NativeMethods.StreamConfigCreate(VoiceProcessingFormat.SampleRate, VoiceProcessingFormat.Channels);
            if (_streamConfig == IntPtr.Zero) {
                throw new ApmBackendUnavailableException("Failed to create the WebRTC APM stream config.");
            }
            var initializeResult = _module.Initialize();
            if (initializeResult != SoundFlow.Extensions.WebRtc.Apm.ApmError.NoError) {
                throw new ApmBackendUnavailableException($"Failed to initialize WebRTC APM: {initializeResult}.");
            }
            // The checked cast raises OverflowException for values beyond int, and that exception
            // is wrapped like other failures. A size other than 480 would not match
            // PinnedMonoFrame's buffers.
            int nativeFrameSize = checked((int)SoundFlow.Extensions.WebRtc.Apm.NativeMethods.GetFrameSize(VoiceProcessingFormat.SampleRate));
            if (nativeFrameSize != VoiceProcessingFormat.FrameSamples) {
                throw new ApmBackendUnavailableException($"WebRTC APM reported {nativeFrameSize} samples per frame; expected {VoiceProcessingFormat.FrameSamples}.");
            }
        } catch (Exception exception) when (exception is not ApmBackendUnavailableException) {
            Dispose();
            throw new ApmBackendUnavailableException("Native WebRTC APM initialization failed.", exception);
        } catch {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// The stream delay is set on every call, just before ProcessStream, and the native error enum
    /// is returned as an int.
    /// </summary>
    public int ProcessCapture(
        IntPtr sourceChannels,
        IntPtr destinationChannels,
        int streamDelayMilliseconds) {
        var module = _module ?? throw new ObjectDisposedException(nameof(SoundFlowWebRtcApmNativeSession));
        SoundFlow.Extensions.WebRtc.Apm.NativeMethods.SetStreamDelayMs(module.NativePtr, streamDelayMilliseconds);
        return (int)SoundFlow.Extensions.WebRtc.Apm.NativeMethods.ProcessStream(
            module.NativePtr,
            sourceChannels,
            _streamConfig,
            _streamConfig,
            destinationChannels);
    }

    public int ProcessReverse(IntPtr sourceChannels, IntPtr destinationChannels) {
        var module = _module ?? throw new ObjectDisposedException(nameof(SoundFlowWebRtcApmNativeSession));
        return (int)SoundFlow.Extensions.WebRtc.Apm.NativeMethods.ProcessReverseStream(
            module.NativePtr,
            sourceChannels,
            _streamConfig,
            _streamConfig,
            destinationChannels);
    }

    /// <summary>
    /// Fields are cleared first, so a repeated call, including the one from the constructor's
    /// catch, does nothing. The stream config is destroyed before the module, and native-loading
    /// failures during cleanup are ignored.
    /// </summary>
    public void Dispose() {
        var streamConfig = _streamConfig;
        _streamConfig = IntPtr.Zero;
        var module = _module;
        _module = null;
        try {
            if (streamConfig != IntPtr.Zero) {
                SoundFlow.Extensions.WebRtc.Apm.NativeMethods.StreamConfigDestroy(streamConfig);
            }
        } catch (Exception exception) when (IsNativeCleanupFailure(exception)) {
        }
        try {
            module?.Dispose();
        } catch (Exception exception) when (IsNativeCleanupFailure(exception)) {
        }
    }

    /// <summary>
    /// Maps each defined level one-to-one onto SoundFlow's level. Any other value throws.
    /// </summary>
    private static SoundFlow.Extensions.WebRtc.Apm.NoiseSuppressionLevel MapNoiseSuppression(
        WebRtcNoiseSuppressionLevel level) => level switch {
        WebRtcNoiseSuppressionLevel.Low => SoundFlow.Extensions.WebRtc.Apm.NoiseSuppressionLevel.Low,
        WebRtcNoiseSuppressionLevel.Moderate => SoundFlow.Extensions.WebRtc.Apm.NoiseSuppressionLevel.Moderate,
        WebRtcNoiseSuppressionLevel.High => SoundFlow.Extensions.WebRtc.Apm.NoiseSuppressionLevel.High,
        WebRtcNoiseSuppressionLevel.VeryHigh => SoundFlow.Extensions.WebRtc.Apm.NoiseSuppressionLevel.VeryHigh,
        _ => throw new ArgumentOutOfRangeException(nameof(level)),
    };

    /// <summary>
    /// Unlike the backend's recoverable check, this list matches TypeInitializationException
    /// directly and omits ApmBackendUnavailableException.
    /// </summary>
    private static bool IsNativeCleanupFailure(Exception exception) => exception
        is DllNotFoundException
        or EntryPointNotFoundException
        or BadImageFormatException
        or System.Runtime.InteropServices.SEHException
        or PlatformNotSupportedException
        or TypeInitializationException;
}
