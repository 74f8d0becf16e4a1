namespace BrataTra.Capture;

/// <summary>Источник кадров для <see cref="ScreenCaptureLoop"/>: WGC или GDI.</summary>
public interface IFrameSource : IDisposable
{
    bool IsAlive { get; }

    RECT CurrentBounds { get; }

    /// <returns>null, если кадр не готов.</returns>
    RawFrame? CaptureFrame(Func<int, int, RawFrame> rent);
}
