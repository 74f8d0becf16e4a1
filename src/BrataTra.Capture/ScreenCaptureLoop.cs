using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BrataTra.Shared;
using SkiaSharp;

namespace BrataTra.Capture;

public sealed class ScreenCaptureLoop : IDisposable
{
    private const long BandwidthBytesPerSec = 8_500_000; // ≈68 Mbps
    private readonly CancellationTokenSource _cts = new();
    private readonly IFrameSource _frameSource;
    private readonly Task _captureTask;
    private readonly int _fps;
    private readonly int _maxHeight;
    private readonly Func<bool> _readyForNext;
    private readonly Action<int, int, long, byte, byte, byte[]> _onFrame; // w,h,frameId,kind,flags,payload
    private readonly SemaphoreSlim _frameReady;
    private readonly object _swapLock = new();
    private readonly ConcurrentBag<RawFrame> _pool = new();
    private readonly int _encodeWorkers;
    private RawFrame? _pending;
    private long _nextFrameId;
    private int _quality = 70;
    private readonly object _qualityLock = new(); // JPEG workers adapt _quality concurrently
    private readonly int _targetFrameBytes;
    private readonly bool _useH264;
    private H264Encoder? _encoder;
    private int _targetBitrate;
    private long _skippedTicks;
    private long _lastAdaptAt;

    private static bool? s_h264Available;

    // try with a real encoder once; lets us know whether H.264 is usable at all
    private static bool ProbeH264()
    {
        bool Probe() { var e = H264Encoder.TryCreate(640, 360, 30, 1_000_000); e?.Dispose(); return e != null; }
        return s_h264Available ??= Probe();
    }

    public ScreenCaptureLoop(CaptureSource source, int fps, int maxHeight,
                             Func<bool> readyForNext, Action<int, int, long, byte, byte, byte[]> onFrame)
    {
        _fps = Math.Clamp(fps, 5, 60);
        _maxHeight = maxHeight;
        _readyForNext = readyForNext;
        _onFrame = onFrame;
        _targetFrameBytes = (int)(BandwidthBytesPerSec / _fps);

        _useH264 = ProbeH264();
        _encodeWorkers = _useH264 ? 1
            : Math.Clamp(_fps >= 45 ? 3 : (_fps >= 25 ? 2 : 1), 1, Math.Max(1, Environment.ProcessorCount - 2));
        _frameReady = new SemaphoreSlim(0, _encodeWorkers);

        IFrameSource? fs = null;
        try { fs = new WgcFrameSource(source); UsingGpuCapture = true; }
        catch { fs?.Dispose(); fs = new GdiFrameSource(source); UsingGpuCapture = false; }
        _frameSource = fs;

        _captureTask = Task.Run(() => CaptureLoopAsync(_cts.Token)); // pacer drives capture
        for (int w = 0; w < _encodeWorkers; w++)
            _ = Task.Run(() => EncodeLoopAsync(_cts.Token));
    }

    public bool UsingGpuCapture { get; }

    public bool UsingH264 => _useH264;

    public int Fps => _fps;

    public RECT CurrentBounds => _frameSource.CurrentBounds;

    // capture source (window/monitor) disappeared while we were sharing
    public event Action? SourceClosed;

    public void ForceKeyframe() => _encoder?.ForceKeyframe();

    // source gone (window shut / minimized / monitor removed) → report instead of cascading
    private async Task CaptureLoopAsync(CancellationToken ct)
    {
        double intervalMs = 1000.0 / _fps;
        var sw = Stopwatch.StartNew();
        long tick = 0;
        int deadChecks = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!_frameSource.IsAlive)
                {
                    if (++deadChecks > 10) { SourceClosed?.Invoke(); return; }
                }
                else
                {
                    deadChecks = 0;
                    if (!_readyForNext()) { Interlocked.Increment(ref _skippedTicks); }
                    else
                    {
                        var frame = _frameSource.CaptureFrame(Rent);
                        if (frame != null)
                        {
                            lock (_swapLock)
                            {
                                if (_pending != null) Return(_pending); // evict the older frame (freshest wins)
                                _pending = frame;
                            }
                            try { _frameReady.Release(); } catch (SemaphoreFullException) { }
                        }
                    }
                }
            }
            catch { /* one bad frame shouldn't shut the show down */ }

            tick++;
            int wait = (int)(tick * intervalMs - sw.Elapsed.TotalMilliseconds);
            if (wait > 1) try { await Task.Delay(wait, ct).ConfigureAwait(false); } catch { break; }
            else if (wait < -1000) { tick = (long)(sw.Elapsed.TotalMilliseconds / intervalMs); }
        }
    }

    // raw-BGRA copy + encode + callback off the pacer thread
    private async Task EncodeLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await _frameReady.WaitAsync(ct).ConfigureAwait(false); } catch { break; }
            RawFrame? frame; long frameId;
            lock (_swapLock) { frame = _pending; _pending = null; frameId = _nextFrameId++; }
            if (frame == null) continue;
            try
            {
                RawFrame? down = Downscale(frame);
                var f = down ?? frame;
                bool sent = false;
                if (_useH264 && EncodeH264(f, frameId)) sent = true;
                if (!sent)
                {
                    var jpeg = EncodeJpeg(f, _quality);
                    AdaptQuality(jpeg.Length);
                    _onFrame(f.Width, f.Height, frameId, VideoCodec.Jpeg, 0, jpeg);
                }
                if (down != null) Return(down);
            }
            catch { /* one bad frame shouldn't shut the show down */ }
            finally { Return(frame); }
        }
    }
    
    private static int BitrateFor(int w, int h, int fps)
    {
        return (int)Math.Clamp((long)w * h * fps / 10, 1_500_000, 20_000_000);
    }

    private bool EncodeH264(RawFrame frame, long frameId)
    {
        int w = frame.Width & ~1, h = frame.Height & ~1;
        if (w < 16 || h < 16) return true; // too small to bother; claim handled (drop)
        if (_encoder == null || _encoder.Width != w || _encoder.Height != h)
        {
            _encoder?.Dispose();
            _targetBitrate = BitrateFor(w, h, _fps);
            _encoder = H264Encoder.TryCreate(w, h, _fps, _targetBitrate);
            if (_encoder == null) return false;
            _encoder.ForceKeyframe();
        }
        AdaptBitrate();
        byte[]? payload = _encoder.Encode(frame.Buffer, frame.Width, frame.Height, out bool keyframe);
        if (payload != null && payload.Length > 0)
            _onFrame(w, h, frameId, VideoCodec.H264, keyframe ? VideoCodec.FlagKeyframe : (byte)0, payload);
        return true;
    }

    // dropped ticks say we're outrunning delivery → step the bitrate down; recover gently after
    private void AdaptBitrate()
    {
        long now = Environment.TickCount64;
        if (now - _lastAdaptAt < 2000 || _encoder == null) return;
        _lastAdaptAt = now;
        long skipped = Interlocked.Exchange(ref _skippedTicks, 0);
        int cur = _encoder.Bitrate;
        if (skipped > _fps / 2)
        {
            int next = Math.Max(1_000_000, cur * 3 / 4);
            if (next < cur) _encoder.SetBitrate(next);
        }
        else if (skipped == 0 && cur < _targetBitrate)
        {
            _encoder.SetBitrate(Math.Min(_targetBitrate, cur * 5 / 4));
        }
    }

    private unsafe RawFrame? Downscale(RawFrame frame)
    {
        if (_maxHeight <= 0 || frame.Height <= _maxHeight) return null;
        int h = _maxHeight & ~1;
        int w = Math.Max(2, (int)Math.Round((double)frame.Width * h / frame.Height) & ~1);
        var dst = Rent(w, h);
        fixed (byte* sp = frame.Buffer)
        fixed (byte* dp = dst.Buffer)
        {
            using var src = new SKPixmap(new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Opaque), (IntPtr)sp, frame.Width * 4);
            using var d = new SKPixmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque), (IntPtr)dp, w * 4);
            src.ScalePixels(d, new SKSamplingOptions(SKFilterMode.Linear));
        }
        return dst;
    }

    private static unsafe byte[] EncodeJpeg(RawFrame frame, int quality)
    {
        fixed (byte* p = frame.Buffer)
        using (var img = SKImage.FromPixels(new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Opaque), (IntPtr)p, frame.Width * 4))
        using (var data = img.Encode(SKEncodedImageFormat.Jpeg, quality))
            return data.ToArray();
    }

    private void AdaptQuality(int bytes)
    {
        lock (_qualityLock)
        {
            if (bytes > _targetFrameBytes && _quality > 45) _quality -= 5;
            else if (bytes < _targetFrameBytes * 6 / 10 && _quality < 85) _quality += 5;
        }
    }

    private RawFrame Rent(int w, int h)
    {
        int need = w * h * 4;
        while (_pool.TryTake(out var f))
        {
            if (f.Buffer.Length >= need) { f.Width = w; f.Height = h; return f; }
            // pooled too small; drop and re-rent
        }
        return new RawFrame { Buffer = new byte[need], Width = w, Height = h };
    }

    private void Return(RawFrame f) { if (_pool.Count < 6) _pool.Add(f); }

    public void Dispose()
    {
        _cts.Cancel();
        _captureTask.ContinueWith(_ => _frameSource.Dispose()); // not while a capture is still using it
        _ = Task.Run(async () => { await Task.Delay(200); _encoder?.Dispose(); _encoder = null; });
    }
}
