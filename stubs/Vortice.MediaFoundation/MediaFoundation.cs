// Stand-in for the Vortice.MediaFoundation package, which the NuGet registry here does not serve. Media Foundation's
// H.264 transforms are Windows's own and are not rebuilt: MFStartup answers a failing Result saying that Media
// Foundation is not here, so H264Encoder.TryCreate returns null with LastError, ScreenCaptureLoop takes its JPEG
// path and `new H264Decoder()` throws. Every other member is only what BrataTra.Capture calls, and throws
// PlatformNotSupportedException. On Windows the real Vortice.MediaFoundation package takes this project's place.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    /// <summary>MF_E_PLATFORM_NOT_INITIALIZED.</summary>
    private static readonly Result NotHere = new(unchecked((int)0xC00D36B0));

    static MediaFactory() => Result.Register(NotHere, "Vortice.MediaFoundation", "MF_E_PLATFORM_NOT_INITIALIZED",
        "PlatformNotInitialized", "Media Foundation is not here: this is the stand-in for Vortice.MediaFoundation.");

    public static Result MFStartup(bool useLightVersion = false) => NotHere;

    public static IMFMediaType MFCreateMediaType() => throw Missing.Here();

    public static IMFSample MFCreateSample() => throw Missing.Here();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Missing.Here();
}

internal static class Missing
{
    public static PlatformNotSupportedException Here() => new("Media Foundation is not here.");
}

public enum TMessageType
{
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyStartOfStream = 0x10000003,
}

[Flags]
public enum ProcessOutputFlags
{
    None = 0,
}

public struct OutputStreamInfo
{
    public int Size;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
}

public class IMFAttributes(IntPtr nativePtr) : ComObject(nativePtr)
{
    public void Set(Guid key, uint value) => throw Missing.Here();
    public void Set(Guid key, ulong value) => throw Missing.Here();
    public void Set(Guid key, Guid value) => throw Missing.Here();
    public uint GetUInt32(Guid key) => throw Missing.Here();
    public ulong GetUInt64(Guid key) => throw Missing.Here();
    public Guid GetGUID(Guid key) => throw Missing.Here();
}

public class IMFMediaType(IntPtr nativePtr) : IMFAttributes(nativePtr);

public class IMFSample(IntPtr nativePtr) : IMFAttributes(nativePtr)
{
    public long SampleTime { get => throw Missing.Here(); set => throw Missing.Here(); }
    public long SampleDuration { get => throw Missing.Here(); set => throw Missing.Here(); }
    public void AddBuffer(IMFMediaBuffer buffer) => throw Missing.Here();
}

public class IMFMediaBuffer(IntPtr nativePtr) : ComObject(nativePtr)
{
    public int CurrentLength { get => throw Missing.Here(); set => throw Missing.Here(); }
    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw Missing.Here();
    public void Unlock() => throw Missing.Here();
}

[System.Runtime.InteropServices.Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public class IMFTransform(IntPtr nativePtr) : ComObject(nativePtr)
{
    public IMFAttributes Attributes => throw Missing.Here();
    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) => throw Missing.Here();
    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) => throw Missing.Here();
    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex) => throw Missing.Here();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId) => throw Missing.Here();
    public void ProcessMessage(TMessageType message, UIntPtr param) => throw Missing.Here();
    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) => throw Missing.Here();
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status)
        => throw Missing.Here();
}
