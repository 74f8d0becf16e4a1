using System.Drawing;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace BrataTra.Capture;

public sealed class H264Decoder : IDisposable
{
    private readonly IMFTransform _mft;
    private readonly object _lock = new();
    private long _time;
    private int _outWidth, _outHeight, _outStride;
    private bool _outputReady;

    public H264Decoder()
    {
        Mf.EnsureStarted();
        _mft = Mf.CreateTransform(Mf.ClsidH264Decoder);
        try
        {
            using var attrs = _mft.Attributes;
            attrs?.Set(Mf.LowLatency, 1u);
        }
        catch { }

        using (var inType = MediaFactory.MFCreateMediaType())
        {
            inType.Set(Mf.MajorType, Mf.TypeVideo);
            inType.Set(Mf.Subtype, Mf.FormatH264);
            _mft.SetInputType(0, inType, 0);
        }

        TrySetOutputNv12();

        _mft.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
        _mft.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
    }

    private void TrySetOutputNv12()
    {
        for (int i = 0; ; i++)
        {
            IMFMediaType? avail;
            try { avail = _mft.GetOutputAvailableType(0, i); }
            catch { break; }

            Guid st;
            try { st = avail.GetGUID(Mf.Subtype); }
            catch { avail.Dispose(); continue; }

            if (st == Mf.FormatNv12)
            {
                _mft.SetOutputType(0, avail, 0);
                var size = avail.GetUInt64(Mf.FrameSize);
                _outWidth = (int)(size >> 32);
                _outHeight = (int)(size & 0xFFFFFFFF);
                try { _outStride = (int)avail.GetUInt32(Mf.DefaultStride); } catch { _outStride = _outWidth; }
                if (_outStride <= 0) _outStride = _outWidth;
                _outputReady = true;
                avail.Dispose();
                return;
            }
            avail.Dispose();
        }
        // not ready yet — just return
    }

    // returns a BGRA frame cropped to the requested display size
    public unsafe byte[]? Decode(byte[] annexB, int displayW, int displayH, out int decodedW, out int decodedH)
    {
        decodedW = decodedH = 0;
        lock (_lock)
        {
            using (var inSample = Mf.CreateSample(annexB, annexB.Length, _time, 333333))
            {
                _time += 333333;
                _mft.ProcessInput(0, inSample, 0);
            }

            byte[]? result = null;
            while (true)
            {
                if (!_outputReady) { TrySetOutputNv12(); }
                int bufSize = Math.Max(_mft.GetOutputStreamInfo(0).Size, _outWidth * _outHeight * 3 / 2 + 256);
                using var outSample = MediaFactory.MFCreateSample();
                using var outBuf = MediaFactory.MFCreateMemoryBuffer(bufSize);
                outSample.AddBuffer(outBuf);

                var db = new OutputDataBuffer { StreamID = 0, Sample = outSample };
                var r = _mft.ProcessOutput(ProcessOutputFlags.None, 1, ref db, out var status);
                if (r.Code == Mf.NeedMoreInput) break;
                if (r.Code == Mf.StreamChange) { _outputReady = false; TrySetOutputNv12(); continue; }
                r.CheckError();

                int w = Math.Min(displayW, _outWidth);
                int h = Math.Min(displayH, _outHeight);
                byte[] bgra = new byte[w * h * 4];
                outBuf.Lock(out var ptr, out int maxLen, out _);
                ColorConvert.Nv12ToBgra((byte*)ptr, _outStride, _outHeight, w, h, bgra);
                outBuf.Unlock();
                decodedW = w; decodedH = h;
                result = bgra;
            }
            return result;
        }
    }

    public void Dispose()
    {
        lock (_lock) { try { _mft.Dispose(); } catch { } }
    }
}
