/*
 * Captures one frame of a window or monitor through GDI into a caller-rented RawFrame as packed
 * 32-bit pixels. Each CaptureFrame call reads the current bounds, renders into a Bitmap kept
 * between calls, then copies it row by row into the rented buffer. Dispose releases that bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace BrataTra.Capture;

/// <summary>
/// Fallback-захват через GDI (<c>PrintWindow</c> / <c>BitBlt</c>).
/// </summary>
public sealed class GdiFrameSource : IFrameSource
{
    private readonly CaptureSource _source;
    private Bitmap? _bitmap;

    public GdiFrameSource(CaptureSource source) => _source = source;

    /// <summary>
    /// Monitor sources are always reported alive; window sources only while the window is visible.
    /// </summary>
    public bool IsAlive => !_source.IsWindow || Win32.IsWindowVisible(_source.Hwnd);

    public RECT CurrentBounds => _source.IsWindow ? Win32.GetExtendedBounds(_source.Hwnd) : _source.Bounds;

    public RawFrame? CaptureFrame(Func<int, int, RawFrame> rent)
    {
        var b = CurrentBounds;
        int w = b.Width, h = b.Height;
        // Bounds under 10 pixels on either side yield no frame, before any bitmap or buffer is
        // touched.
        if (w < 10 || h < 10) return null;

        // The bitmap is rebuilt only when the size changes, so a source of steady size reuses one
        // allocation.
        if (_bitmap is null || _bitmap.Width != w || _bitmap.Height != h)
        {
            _bitmap?.Dispose();
            _bitmap = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        }

        using (var g = Graphics.FromImage(_bitmap))
        {
            if (_source.IsWindow)
            {
                // PrintWindow draws through the bitmap's HDC, which must be released before the
                // Graphics object is used again. If PrintWindow reports failure, the same screen
                // area is copied instead.
                IntPtr hdc = g.GetHdc();
                bool ok;
                try { ok = Win32.PrintWindow(_source.Hwnd, hdc, Win32.PW_RENDERFULLCONTENT); }
                finally { g.ReleaseHdc(hdc); }
                if (!ok) g.CopyFromScreen(b.Left, b.Top, 0, 0, new Size(w, h));
            }
            else
            {
                g.CopyFromScreen(b.Left, b.Top, 0, 0, new Size(w, h));
            }
        }

        var raw = rent(w, h);
        var data = _bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            unsafe
            {
                fixed (byte* dst = raw.Buffer)
                {
                    byte* s = (byte*)data.Scan0;
                    byte* d = dst;
                    // Bitmap rows are padded to Stride, but the rented buffer is packed. For
                    // example, w = 1000 copies 4000 bytes per row and skips the rest of each
                    // stride, so the buffer must hold at least w*h*4 bytes.
                    int rowBytes = w * 4;
                    for (int y = 0; y < h; y++)
                    {
                        System.Buffer.MemoryCopy(s, d, rowBytes, rowBytes);
                        s += data.Stride;
                        d += rowBytes;
                    }
                }
            }
        }
        finally { _bitmap.UnlockBits(data); }
        return raw;
    }

    public void Dispose() => _bitmap?.Dispose();
}
