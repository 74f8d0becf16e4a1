/*
 * Enumerates monitors and top-level windows into CaptureSource records for the frame sources to
 * capture. Monitor records carry the monitor handle and full monitor rectangle, and window records
 * carry the window handle and its extended bounds at enumeration time. Both lists are filled
 * inside Win32 enumeration callbacks that return true to keep enumerating.
 */
using System.Text;

namespace BrataTra.Capture;

/// <summary>Источник захвата — экран или окно.</summary>
public sealed record CaptureSource(bool IsWindow, string Name, IntPtr Hwnd, IntPtr Hmon, RECT Bounds)
{
    /// <summary>
    /// The record prints as its display name alone.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Перечисление доступных источников захвата.</summary>
public static class ScreenSources
{
    /// <summary>
    /// Возвращает список экранов.
    /// </summary>
    public static List<CaptureSource> GetScreens()
    {
        var list = new List<CaptureSource>();

        Win32.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr mon, IntPtr _, ref RECT _, IntPtr _) =>
        {
            var mi = new MONITORINFOEX { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFOEX>() };
            if (Win32.GetMonitorInfoW(mon, ref mi))
            {
                // Bit 1 of dwFlags marks the primary monitor. Names count from 1 in enumeration
                // order, so the second monitor reported, at 2560×1440, is named as screen 2 with
                // that size.
                bool primary = (mi.dwFlags & 1U) != 0;
                string name = $"Экран {list.Count + 1} ({mi.rcMonitor.Width}×{mi.rcMonitor.Height})" + (primary ? " — основной" : "");
                list.Add(new CaptureSource(false, name, IntPtr.Zero, mon, mi.rcMonitor));
            }
            return true;
        }, 0);

        return list;
    }

    /// <summary>
    /// Возвращает список видимых окон верхнего уровня.
    /// </summary>
    public static List<CaptureSource> GetWindows()
    {
        var list = new List<CaptureSource>();
        // Windows owned by this process are skipped below using this PID.
        uint ownPid = (uint)Environment.ProcessId;

        Win32.EnumWindows((hwnd, _) =>
        {
            if (!Win32.IsWindowVisible(hwnd)) return true;
            if (Win32.IsIconic(hwnd)) return true;

            // Windows without title text are skipped. The length also sizes the StringBuilder,
            // with one extra slot for the terminating null.
            int len = Win32.GetWindowTextLengthW(hwnd);
            if (len == 0) return true;

            long exStyle = Win32.GetWindowLongPtrW(hwnd, Win32.GWL_EXSTYLE);
            if ((exStyle & Win32.WS_EX_TOOLWINDOW) != 0) return true; // не показываем "служебные" окна
            if (Win32.DwmGetWindowAttribute(hwnd, Win32.DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) return true; // UWP-зомби

            Win32.GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == ownPid) return true;

            var sb = new StringBuilder(len + 1);
            Win32.GetWindowTextW(hwnd, sb, sb.Capacity);

            var b = Win32.GetExtendedBounds(hwnd);
            // Windows smaller than 50×50 are dropped only after their title has been read.
            if (b.Width < 50 || b.Height < 50) return true;

            list.Add(new CaptureSource(true, sb.ToString(), hwnd, IntPtr.Zero, b));
            return true;
        }, 0);

        return list;
    }
}
