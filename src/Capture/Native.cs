/*
 * Declares the Win32 constants, structs and P/Invoke signatures from user32, gdi32 and shcore that
 * window lookup, DPI measurement and window or screen capture call into.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MixSwitchBridge.Capture;

internal static class Native
{
    /// <summary>
    /// PrintWindow flags, combined with bitwise OR as PW_CLIENTONLY | PW_RENDERFULLCONTENT.
    /// </summary>
    public const uint PW_CLIENTONLY = 1;
    public const uint PW_RENDERFULLCONTENT = 2;
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public const int MDT_EFFECTIVE_DPI = 0;
    /// <summary>
    /// Raster operation for StretchBlt that copies source pixels unchanged.
    /// </summary>
    public const uint SRCCOPY = 0x00CC0020;
    /// <summary>
    /// Stretch mode for SetStretchBltMode; after choosing it, SetBrushOrgEx resets the brush
    /// origin.
    /// </summary>
    public const int HALFTONE = 4;

    /// <summary>
    /// Callback for EnumWindows: return true to keep enumerating, false to stop early.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Right and Bottom are exclusive, so width is Right minus Left.
    /// </summary>
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hWnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern bool GetClientRect(nint hWnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern bool ClientToScreen(nint hWnd, ref POINT point);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint hWnd, uint flags);

    /// <summary>
    /// Returns an HRESULT: zero on success, any other value is a failure.
    /// </summary>
    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint hMonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    /// <summary>
    /// Each nonzero DC obtained here must go back through ReleaseDC with the same window handle.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hdc);

    [DllImport("user32.dll")]
    public static extern bool PrintWindow(nint hWnd, nint hdc, uint flags);

    [DllImport("gdi32.dll")]
    public static extern bool StretchBlt(nint hdcDest, int xDest, int yDest, int wDest, int hDest, nint hdcSrc, int xSrc, int ySrc, int wSrc, int hSrc, uint rop);

    [DllImport("gdi32.dll")]
    public static extern int SetStretchBltMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    public static extern bool SetBrushOrgEx(nint hdc, int x, int y, nint prev);
}
