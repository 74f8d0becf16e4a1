/*
 * Captures a window or monitor through Windows.Graphics.Capture and hands out the newest frame as
 * packed BGRA in a caller-rented RawFrame. The constructor creates a hardware D3D11 device and
 * wraps it as a WinRT device. It then builds a capture item for the window or monitor handle and
 * starts a session on a two-buffer, free-threaded frame pool. CaptureFrame and Dispose share one
 * lock. The _alive flag, cleared by Dispose or by the item's Closed event, ends capture.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;
using WinRT.Interop;

namespace BrataTra.Capture;

/// <summary>Сырой кадр: ширина, высота и буфер пикселей BGRA без padding'а строк.</summary>
public sealed class RawFrame
{
    /// <summary>
    /// Buffer must hold at least Width*Height*4 bytes, since both capture sources write exactly
    /// that many, row after row.
    /// </summary>
    public int Width;
    public int Height;
    public byte[] Buffer = Array.Empty<byte>();
}

/// <summary>
/// Захват через Windows.Graphics.Capture.
/// </summary>
public sealed class WgcFrameSource : IFrameSource
{
    private static readonly Guid GraphicsCaptureItemGuid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid D3D11Texture2DGuid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    [DllImport("d3d11.dll")]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    readonly CaptureSource _source;
    readonly ID3D11Device _device;
    readonly ID3D11DeviceContext _context;
    readonly IDirect3DDevice _winrtDevice;
    readonly GraphicsCaptureItem _item;
    Direct3D11CaptureFramePool _framePool;   // под lock: замена при смене размера
    readonly GraphicsCaptureSession _session;
    /// <summary>
    /// _staging is the CPU-readable copy target, resized by EnsureStaging. _poolSize is the size
    /// the pool was last created or recreated with.
    /// </summary>
    ID3D11Texture2D? _staging;
    SizeInt32 _poolSize;
    volatile bool _alive = true;
    readonly object _lock = new();

    /// <summary>
    /// Window sources end when the window is hidden or _alive is cleared; monitor sources end only
    /// through _alive.
    /// </summary>
    public bool IsAlive => _alive && (!_source.IsWindow || Win32.IsWindowVisible(_source.Hwnd));

    public RECT CurrentBounds => _source.IsWindow ? Win32.GetExtendedBounds(_source.Hwnd) : _source.Bounds;

    public WgcFrameSource(CaptureSource source)
    {
        _source = source;

        // BgraSupport matches the B8G8R8A8 format the frame pool is created with.
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out _device).CheckError();
        _context = _device!.ImmediateContext;

        using (var dxgi = _device.QueryInterface<IDXGIDevice>())
        {
            // The capture API takes a WinRT IDirect3DDevice, so the DXGI view of the D3D11 device
            // is wrapped through d3d11.dll.
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out IntPtr rtDevice));
            _winrtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(rtDevice);
            Marshal.Release(rtDevice);
        }

        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        var guid = GraphicsCaptureItemGuid;
        IntPtr abi = source.IsWindow
            ? interop.CreateForWindow(source.Hwnd, ref guid)
            : interop.CreateForMonitor(source.Hmon, ref guid);
        _item = GraphicsCaptureItem.FromAbi(abi);
        Marshal.Release(abi);

        _item.Closed += OnItemClosed;

        _poolSize = _item.Size;
        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized,
            numberOfBuffers: 2, size: _poolSize);
        _session = _framePool.CreateCaptureSession(_item);
        try
        {
            // IsBorderRequired is set by reflection, and only when the system reports the
            // property, so systems without it keep the default border instead of failing.
            if (ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired"))
                _session.GetType().GetProperty("IsBorderRequired")?.SetValue(_session, false);
        }
        catch { }
        _session.StartCapture();
    }

    void OnItemClosed(GraphicsCaptureItem sender, object args) => _alive = false;

    /// <summary>
    /// Берёт последний кадр из пула.
    /// </summary>
    /// <returns>null, если кадр не готов.</returns>
    public RawFrame? CaptureFrame(Func<int, int, RawFrame> rent)
    {
        if (!_alive) return null;
        lock (_lock)
        {
            if (!_alive) return null; // Dispose ran while this call waited for the lock
            // Выгребаем все накопившиеся кадры — берём самый свежий.
            Direct3D11CaptureFrame? frame = null;
            // Each older frame is disposed as soon as a newer one arrives, so its buffer goes back
            // to the two-buffer pool.
            while (_framePool.TryGetNextFrame() is { } f)
            {
                frame?.Dispose();
                frame = f;
            }
            if (frame is null) return null;

            try
            {
                var cs = frame.ContentSize;
                if (cs.Width < 1 || cs.Height < 1) return null;
                // When the size changes, the pool is recreated at the content size. For example, a
                // window resized from 800×600 to 1024×768 yields null once, and later frames
                // arrive at 1024×768.
                if (cs.Width != _poolSize.Width || cs.Height != _poolSize.Height)
                {
                    _poolSize = cs;
                    _framePool.Recreate(_winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, cs);
                    return null; // первый кадр после resize может быть stale размера — пропускаем
                }

                var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
                var guid = D3D11Texture2DGuid;
                // The frame surface is reached as a D3D11 texture through the DXGI access
                // interface. It is copied into the staging texture because only that texture can
                // be mapped for CPU reads.
                using var tex = new ID3D11Texture2D(access.GetInterface(ref guid));

                EnsureStaging(cs.Width, cs.Height);
                _context.CopyResource(_staging!, tex);
                var map = _context.Map(_staging!, 0, MapMode.Read);
                try
                {
                    var raw = rent(cs.Width, cs.Height);
                    // RowPitch can exceed Width*4, so CopyRows advances the source by the pitch
                    // and the destination by packed rows.
                    CopyRows(map.DataPointer, (int)map.RowPitch, raw);
                    return raw;
                }
                finally { _context.Unmap(_staging!, 0); }
            }
            finally { frame.Dispose(); }
        }
    }

    void EnsureStaging(int w, int h)
    {
        // The staging texture is kept while its size matches and is replaced only when the size
        // changes.
        if (_staging is not null && _staging.Description.Width == w && _staging.Description.Height == h) return;
        _staging?.Dispose();
        _staging = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w,
            Height = (uint)h,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
        });
    }

    static unsafe void CopyRows(IntPtr src, int rowPitch, RawFrame dst)
    {
        int rowBytes = dst.Width * 4;
        fixed (byte* dstPtr = dst.Buffer)
        {
            byte* s = (byte*)src;
            byte* d = dstPtr;
            for (int y = 0; y < dst.Height; y++)
            {
                System.Buffer.MemoryCopy(s, d, rowBytes, rowBytes);
                s += rowPitch;
                d += rowBytes;
            }
        }
    }

    public void Dispose()
    {
        // _alive is cleared before the lock is taken, so a CaptureFrame waiting on the lock
        // returns null instead of using released objects.
        _alive = false;
        lock (_lock)
        {
            try { _session.Dispose(); } catch { }
            try { _framePool.Dispose(); } catch { }
            try { _winrtDevice.Dispose(); } catch { }
            try { _item.Closed -= OnItemClosed; } catch { } // the handler holds this source, and so the item, alive
            _staging?.Dispose();
            _context?.Dispose();
            _device?.Dispose();
        }
    }
}

/// <summary>
/// Used by the constructor to create a GraphicsCaptureItem from a window or monitor handle. Each
/// method returns a raw ABI pointer that is wrapped with FromAbi.
/// </summary>
[ComImport, System.Runtime.InteropServices.Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IGraphicsCaptureItemInterop
{
    IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
    IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
}

/// <summary>
/// Used in CaptureFrame to get the ID3D11Texture2D behind a capture frame's surface.
/// </summary>
[ComImport, System.Runtime.InteropServices.Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IDirect3DDxgiInterfaceAccess
{
    IntPtr GetInterface([In] ref Guid iid);
}
