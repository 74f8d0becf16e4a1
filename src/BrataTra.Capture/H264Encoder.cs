/*
 * Encodes BGRA frames to H.264 through the Media Foundation encoder transform. Mf starts Media
 * Foundation once per process, creates transforms from a CLSID, packs paired 32-bit attribute
 * values and wraps byte arrays as samples. TryCreate builds an encoder whose constructor sets the
 * output and input types and starts streaming. Each Encode converts the frame to NV12, feeds it to
 * the transform and tries to take one output sample back. Bitrate changes and forced keyframes go
 * through a hand-declared ICodecAPI view of the same transform, and Encode and Dispose share one
 * lock.
 */
using System.Runtime.InteropServices;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace BrataTra.Capture;

/// <summary>Обёртка Media Foundation, необходимых для H.264.</summary>
internal static class Mf
{
    /// <summary>
    /// _started makes EnsureStarted idempotent; Lock guards the check so MFStartup runs only once
    /// even if encoders are created from several threads.
    /// </summary>
    static bool _started;
    static readonly object Lock = new();

    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspect = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid TypeVideo = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid FormatH264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid FormatNv12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid ClsidH264Encoder = new("6ca50344-051a-4ded-9779-a43305165e35");
    public static readonly Guid ClsidH264Decoder = new("62ce7e72-4c71-4d20-b15d-452831a87d9d");

    /// <summary>
    /// These are HRESULTs compared against ProcessOutput results. unchecked lets the literals above
    /// int.MaxValue be stored as negative ints.
    /// </summary>
    public const int NeedMoreInput = unchecked((int)0xC00D6D72);
    public const int StreamChange = unchecked((int)0xC00D6D61);

    public static readonly Guid AVEncVideoForceKeyFrame = new("2c0cf8ce-2fdd-49bd-8163-5b2eb8446119");
    public static readonly Guid AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid AVLowLatencyMode = new("9d3ecd55-89e8-490a-970a-0c9548d5a56e");

    public static void EnsureStarted()
    {
        lock (Lock)
        {
            if (_started) return;
            MediaFactory.MFStartup(false).CheckError();
            _started = true;
        }
    }

    /// <summary>
    /// Создаёт IMFTransform по CLSID, используя COM-интерфейс напрямую.
    /// </summary>
    public static Vortice.MediaFoundation.IMFTransform CreateTransform(Guid clsid)
    {
        // A null type throws NotSupportedException; otherwise the class is instantiated through
        // COM.
        var type = Type.GetTypeFromCLSID(clsid) ?? throw new NotSupportedException("MFT not registered");
        object obj = Activator.CreateInstance(type)!;
        IntPtr unk = Marshal.GetIUnknownForObject(obj);
        try
        {
            var iid = typeof(Vortice.MediaFoundation.IMFTransform).GUID;
            // QueryInterface returns a separate IMFTransform reference owned by the returned
            // wrapper, so the IUnknown and the runtime wrapper can both be released in finally.
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unk, in iid, out IntPtr ppv));
            return new Vortice.MediaFoundation.IMFTransform(ppv);
        }
        finally
        {
            Marshal.Release(unk);
            Marshal.ReleaseComObject(obj);
        }
    }

    /// <summary>
    /// The uint casts stop a negative low half from sign-extending over the high half. For example,
    /// Pack(1920, 1080) = 1920 &lt;&lt; 32 | 1080, the high/low layout used for frame size, frame
    /// rate and aspect.
    /// </summary>
    public static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    /// <summary>
    /// Создаёт сэмпл с переданными байтами.
    /// </summary>
    public static IMFSample CreateSample(byte[] data, int length, long timeTicks, long durationTicks)
    {
        // The bytes are copied into a new buffer, and CurrentLength is set to length so only that
        // many bytes count as valid data.
        var buffer = MediaFactory.MFCreateMemoryBuffer(length);
        buffer.Lock(out IntPtr ptr, out _, out _);
        Marshal.Copy(data, 0, ptr, length);
        buffer.Unlock();
        buffer.CurrentLength = length;

        var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // AddBuffer gives the sample its own reference, so the local buffer wrapper can be
        // disposed here.
        buffer.Dispose();
        // Times are in 100-nanosecond units, as computed in Encode.
        sample.SampleTime = timeTicks;
        sample.SampleDuration = durationTicks;
        return sample;
    }
}

/// <summary>
/// Потоковый энкодер BGRA→H.264.
/// </summary>
public sealed class H264Encoder : IDisposable
{
    private readonly Vortice.MediaFoundation.IMFTransform _mft;
    private readonly ICodecAPI? _codecApi;
    private readonly int _fps;
    /// <summary>
    /// _frameIndex drives timestamps. _forceKeyframe is volatile so a ForceKeyframe call made
    /// outside the lock is seen by the next Encode. _nv12 is the conversion buffer, grown on demand
    /// and never shrunk.
    /// </summary>
    private long _frameIndex;
    private volatile bool _forceKeyframe;
    private byte[] _nv12 = Array.Empty<byte>();
    private readonly object _lock = new();

    public int Width { get; }
    public int Height { get; }
    public int Bitrate { get; private set; }

    /// <summary>Почему не создался энкодер.</summary>
    public static string? LastError { get; private set; }

    /// <summary>Создаёт энкодер. <param name="width"/>, <param name="height"/> должны быть чётными.</summary>
    public static H264Encoder? TryCreate(int width, int height, int fps, int bitrate)
    {
        // Any setup failure is stored as text in LastError and null is returned; success clears
        // LastError. LastError is static, so it reflects the most recent TryCreate of any encoder.
        try { var e = new H264Encoder(width, height, fps, bitrate); LastError = null; return e; }
        catch (Exception ex) { LastError = ex.ToString(); return null; }
    }

    private H264Encoder(int width, int height, int fps, int bitrate)
    {
        Mf.EnsureStarted();
        // Odd sizes are rounded down to even because NV12 chroma covers 2×2 pixel blocks. For
        // example, 1921×1081 becomes 1920×1080.
        Width = width & ~1;
        Height = height & ~1;
        _fps = fps;
        Bitrate = bitrate;

        _mft = Mf.CreateTransform(Mf.ClsidH264Encoder);

        try
        {
            // Low latency: без look-ahead и иерархии B-кадров энкодер обязан выдавать
            // сэмпл на каждый входной — никакого буферизованного хвоста в конце потока.
            try { using (var attrs = _mft.Attributes) attrs?.Set(Mf.LowLatency, 1u); } catch { }

            // The output type is set before the input type, the order the H.264 encoder transform
            // needs before it accepts the NV12 input.
            using (var outType = Vortice.MediaFoundation.MediaFactory.MFCreateMediaType())
            {
                outType.Set(Mf.MajorType, Mf.TypeVideo);
                outType.Set(Mf.Subtype, Mf.FormatH264);
                outType.Set(Mf.AvgBitrate, (uint)bitrate);
                outType.Set(Mf.FrameSize, Mf.Pack(Width, Height));
                outType.Set(Mf.FrameRate, Mf.Pack(fps, 1));
                outType.Set(Mf.PixelAspect, Mf.Pack(1, 1));
                outType.Set(Mf.InterlaceMode, 2u); // progressive
                outType.Set(Mf.Mpeg2Profile, 77u); // Main profile
                _mft.SetOutputType(0, outType, 0);
            }
            using (var inType = Vortice.MediaFoundation.MediaFactory.MFCreateMediaType())
            {
                inType.Set(Mf.MajorType, Mf.TypeVideo);
                inType.Set(Mf.Subtype, Mf.FormatNv12);
                inType.Set(Mf.FrameSize, Mf.Pack(Width, Height));
                inType.Set(Mf.FrameRate, Mf.Pack(fps, 1));
                inType.Set(Mf.InterlaceMode, 2u);
                _mft.SetInputType(0, inType, 0);
            }

            // ICodecAPI не входит в поставку Vortice.MediaFoundation — достаём объект MFT
            // под системным интерфейсом напрямую, сигнатуру написали сами.
            try
            {
                _codecApi = (ICodecAPI?)Marshal.GetTypedObjectForIUnknown(_mft.NativePointer, typeof(ICodecAPI));
                // Ключевой кадр раз в 2 секунды (GOP = fps×2 кадров).
                var gop = Mf.AVEncMPVGOPSize;
                // For example, 30 fps gives a GOP of 60 frames. If the cast or SetValue throws,
                // _codecApi stays null and SetBitrate and forced keyframes become no-ops.
                object gopVal = (uint)(fps * 2);
                _codecApi!.SetValue(ref gop, ref gopVal);
            }
            catch { _codecApi = null; }

            // Streaming starts only after both media types are accepted. A failure anywhere in
            // this block reaches the catch below and then TryCreate.
            _mft.ProcessMessage(Vortice.MediaFoundation.TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
            _mft.ProcessMessage(Vortice.MediaFoundation.TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
        }
        catch
        {
            _mft.Dispose(); // a transform that could not be set up is released, not left to leak
            throw;
        }
    }

    /// <summary>Вставит ключевой кадр на следующем цикле энкодера.</summary>
    public void ForceKeyframe() => _forceKeyframe = true;

    /// <summary>Сменит целевой битрейт на горячую сессию (адаптация к качеству сети).</summary>
    public bool SetBitrate(int bitsPerSecond)
    {
        // Returns true only when ICodecAPI exists and SetValue returns 0 (S_OK). Bitrate changes
        // only then, so it holds the constructor value or the last accepted rate.
        if (_codecApi is null) return false;
        try
        {
            var id = Mf.AVEncCommonMeanBitRate;
            object val = (uint)bitsPerSecond;
            if (_codecApi.SetValue(ref id, ref val) == 0)
            {
                Bitrate = bitsPerSecond;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Энкодит BGRA-кадр.
    /// </summary>
    /// <param name="bgra">Буфер BGRA, padding строк равен <paramref name="width"/> × 4.</param>
    /// <param name="width">Ширина буфера (четная).</param>
    /// <param name="height">Высота буфера (четный).</param>
    /// <param name="keyframe">true, если на выходе ключевой кадр.</param>
    /// <returns>AnnexB-кадр; null, если кадра ещё нет.</returns>
    public byte[]? Encode(byte[] bgra, int width, int height, out bool keyframe)
    {
        lock (_lock)
        {
            keyframe = false;
            // Frames whose even-rounded size differs from the encoder's return null. For example,
            // a 1921-wide buffer passes for a 1920-wide encoder, and its own width still goes to
            // the converter next to the encoder size.
            if ((width & ~1) != Width || (height & ~1) != Height) return null;
            // NV12 is a full-size luma plane plus an interleaved chroma plane of half that size,
            // so 1920×1080 needs 1920*1080*3/2 = 3,110,400 bytes.
            int nv12Size = Width * Height * 3 / 2;
            if (_nv12.Length < nv12Size) _nv12 = new byte[nv12Size];
            ColorConvert.BgraToNv12(bgra, width, Width, Height, _nv12);

            // The flag is cleared only when ICodecAPI exists, so without it the request stays
            // pending. A throwing SetValue is ignored after the flag has already been cleared.
            if (_forceKeyframe && _codecApi is not null)
            {
                _forceKeyframe = false;
                try
                {
                    var id = Mf.AVEncVideoForceKeyFrame;
                    object val = 1u;
                    _codecApi.SetValue(ref id, ref val);
                }
                catch { }
            }

            // Timestamps come from the frame count, not the clock. At 30 fps each frame lasts
            // 10,000,000/30 = 333,333 ticks, so frame 3 starts at 999,999.
            long durationTicks = 10_000_000L / _fps;
            using (var input = Mf.CreateSample(_nv12, nv12Size, _frameIndex * durationTicks, durationTicks))
            {
                _frameIndex++;
                _mft.ProcessInput(0, input, 0);
                return Drain(out keyframe);
            }
        }
    }

    private byte[]? Drain(out bool keyframe)
    {
        keyframe = false;
        // The caller supplies the output sample and its buffer. The size comes from the stream
        // info with a 1024-byte floor, so a reported size of 0 still gives a buffer.
        var info = _mft.GetOutputStreamInfo(0);
        int bufSize = Math.Max(info.Size, 1024);
        var outSample = Vortice.MediaFoundation.MediaFactory.MFCreateSample();
        var outBuffer = Vortice.MediaFoundation.MediaFactory.MFCreateMemoryBuffer(bufSize);
        outSample.AddBuffer(outBuffer);

        var outData = new Vortice.MediaFoundation.OutputDataBuffer();
        outData.StreamID = 0;
        outData.Sample = outSample;
        using (outSample)
        using (outBuffer)
        {
            var r = _mft.ProcessOutput(Vortice.MediaFoundation.ProcessOutputFlags.None, 1, ref outData, out _);
            // NeedMoreInput is the only result treated as having no frame yet; any other failing
            // result throws out of Encode.
            if (r.Code == Mf.NeedMoreInput) return null;
            r.CheckError();

            // If reading the clean-point attribute throws, keyframe stays false.
            try
            {
                keyframe = outSample.GetUInt32(new Guid("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a")) != 0; // MFSampleExtension_CleanPoint
            }
            catch { }

            // Only CurrentLength bytes, the amount the transform wrote, are copied into the
            // returned array.
            int len = outBuffer.CurrentLength;
            var data = new byte[len];
            outBuffer.Lock(out IntPtr ptr, out _, out _);
            Marshal.Copy(ptr, data, 0, len);
            outBuffer.Unlock();
            return data;
        }
    }

    public void Dispose()
    {
        // Taking _lock makes Dispose wait for a running Encode before the transform is released.
        lock (_lock)
        {
            try { _mft.Dispose(); } catch { }
        }
    }
}

/// <summary>ICodecAPI up to SetValue, in its method order; the signatures are our own.</summary>
[ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecAPI
{
    /// <summary>
    /// Members are declared in vtable order because COM interop calls by slot, so SetValue must
    /// stay after the six methods ahead of it. PreserveSig returns the HRESULT instead of throwing,
    /// and SetBitrate checks that value against 0.
    /// </summary>
    [PreserveSig] int IsSupported(ref Guid api);
    [PreserveSig] int IsModifiable(ref Guid api);
    [PreserveSig] int GetParameterRange(ref Guid api, out object valueMin, out object valueMax, out object steppingDelta);
    [PreserveSig] int GetParameterValues(ref Guid api, out IntPtr values, out uint valuesCount);
    [PreserveSig] int GetDefaultValue(ref Guid api, out object value);
    [PreserveSig] int GetValue(ref Guid api, out object value);
    [PreserveSig] int SetValue(ref Guid api, ref object value);
}
