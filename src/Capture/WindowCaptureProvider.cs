using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using MixSwitchBridge.Models;
using MixSwitchBridge.Services;

namespace MixSwitchBridge.Capture;

/// <summary>
/// Fallback de captura de imagen para cuando vMix NO tiene NDI Tools (ni OMT):
/// el programa se lee directamente de su ventana.
///
/// Una captura completa de la ventana por PrintWindow (PW_CLIENTONLY | PW_RENDERFULLCONTENT,
/// 1 vez cada ~25 ms, compartida entre todos los clientes) y por cada frame se recorta al rect normalizado
/// (PvwRect/PgmRect) y se reescala al tamaño pedido.
/// Con WindowCaptureMethod = "screen" se usa en su lugar StretchBlt desde el DC de pantalla.
/// </summary>
public sealed class WindowCaptureProvider : IFrameProvider
{
    /// <summary>
    /// At about 24 grabs per second, 120 consecutive black grabs is the ~5 s named in the warning.
    /// </summary>
    private const int BlackFramesBeforeWarning = 120;
    private static readonly string[] ProcessNames = { "vMix64", "vMix" };
    /// <summary>
    /// PVW, PGM and every client reuse one PrintWindow capture for 25 ms instead of each capturing
    /// the window.
    /// </summary>
    private static readonly TimeSpan SharedCaptureWindow = TimeSpan.FromMilliseconds(25);

    private readonly SettingsStore _store;
    private nint _hwnd;
    /// <summary>
    /// MinValue forces a window lookup on the first call.
    /// </summary>
    private DateTime _lastResolve = DateTime.MinValue;

    private readonly object _fullLock = new();
    private Bitmap? _full;       // cache de la captura completa de ventana
    private DateTime _fullAt = DateTime.MinValue;

    private int _blackFrames;    // capturas consecutivas totalmente negras
    private bool _blackWarned;

    /// <summary>
    /// -1 never matches a real scale, so the first geometry is always logged.
    /// </summary>
    private double _loggedScale = -1; // última escala aplicada, para loguear solo cuando cambia

    public CaptureKind Kind => CaptureKind.Window;
    public bool IsInstalled => true; // no necesita software extra

    public WindowCaptureProvider(SettingsStore store) => _store = store;

    private bool UseScreenMethod => string.Equals(_store.Current.WindowCaptureMethod, "screen", StringComparison.OrdinalIgnoreCase);

    private static bool IsMainStream(StreamKind stream) => stream is StreamKind.Pvw or StreamKind.Pgm;

    /// <summary>
    /// Acquiring holds nothing per stream; it only checks that a window exists.
    /// </summary>
    public bool TryAcquire(StreamKind stream) => IsMainStream(stream) && FindWindow() != nint.Zero;

    /// <summary>
    /// This drops the shared capture for both streams; the next grab simply recaptures.
    /// </summary>
    public void Release(StreamKind stream)
    {
        lock (_fullLock)
        {
            _full?.Dispose();
            _full = null;
            _fullAt = DateTime.MinValue;
        }
    }

    public bool TryGrab(StreamKind stream, Bitmap dest, ref long version)
    {
        if (!IsMainStream(stream)) return false;
        var hwnd = FindWindow();
        // A minimized window has no client content to read.
        if (hwnd == nint.Zero || Native.IsIconic(hwnd)) return false;
        if (!TryGetGeometry(hwnd, out var geo)) return false;

        var crop = stream == StreamKind.Pvw ? _store.Current.WindowPvwRect : _store.Current.WindowPgmRect;
        bool ok;
        if (UseScreenMethod)
        {
            // Screen mode crops in physical pixels, offset from the client origin on screen.
            var (sx, sy, sw, sh) = ToPixels(crop, geo.PhysW, geo.PhysH);
            ok = StretchFromScreen(geo.ScreenX + sx, geo.ScreenY + sy, sw, sh, dest);
        }
        else
        {
            // PrintWindow mode maps the crop onto content size; for example, 1920 physical pixels
            // at scale 1.5 give 1280.
            var (cx, cy, cw, ch) = ToPixels(crop, geo.ContentW, geo.ContentH);
            ok = GrabViaPrintWindow(hwnd, geo, cx, cy, cw, ch, dest);
            if (ok) WatchForBlackFrames(dest); // solo el modo que depende de PrintWindow es suspecto
        }
        return ok;
    }

    /// <summary>
    /// Keeps the crop at least 16 px and inside the frame; Math.Max keeps min at or below max so
    /// Math.Clamp never throws. For example, X=0.99 on width 1000 clamps x to 984 and w to 16.
    /// </summary>
    private static (int x, int y, int w, int h) ToPixels(CropRect c, int width, int height)
    {
        int x = Math.Clamp((int)(c.X * width), 0, Math.Max(0, width - 16));
        int y = Math.Clamp((int)(c.Y * height), 0, Math.Max(0, height - 16));
        int w = Math.Clamp((int)(c.W * width), 16, Math.Max(16, width - x));
        int h = Math.Clamp((int)(c.H * height), 16, Math.Max(16, height - y));
        return (x, y, w, h);
    }

    private bool TryGetGeometry(nint hwnd, out Geometry geo)
    {
        geo = default;
        if (!Native.GetClientRect(hwnd, out var client)) return false;
        int cw = client.Right - client.Left;
        int ch = client.Bottom - client.Top;
        // Client areas under 200×150 are rejected as unusable.
        if (cw < 200 || ch < 150) return false;

        // Converting the client origin (0,0) gives the screen position of the client area.
        var pt = new Native.POINT { X = 0, Y = 0 };
        if (!Native.ClientToScreen(hwnd, ref pt)) return false;

        var scale = ResolveScale(hwnd);
        if (Math.Abs(scale - _loggedScale) > 0.001)
        {
            _loggedScale = scale;
            Log.Info($"Captura de ventana: área cliente {cw}x{ch}, escala DPI aplicada {scale:0.###}");
        }
        geo = new Geometry(pt.X, pt.Y, cw, ch, scale);
        return true;
    }

    /// <summary>
    /// Escala para pasar de píxeles físicos de la ventana a coordenadas de contenido. Override manual gana;
    /// AUTO usa GetDpiForMonitor(monitor actual) ÷ GetDpiForWindow(vMix).
    /// </summary>
    private double ResolveScale(nint hwnd)
    {
        var manual = _store.Current.WindowDpiScaleOverride;
        // An override below 0.5, such as 0, means automatic.
        if (manual >= 0.5) return manual;
        try
        {
            var vmixDpi = Native.GetDpiForWindow(hwnd);
            var monitor = Native.MonitorFromWindow(hwnd, Native.MONITOR_DEFAULTTONEAREST);
            if (vmixDpi == 0 || monitor == nint.Zero) return 1.0;
            if (Native.GetDpiForMonitor(monitor, Native.MDT_EFFECTIVE_DPI, out var dpiX, out _) != 0 || dpiX == 0) return 1.0;
            // A 144-dpi monitor with a window reporting 96 gives 1.5; a per-monitor-aware window
            // reporting 144 gives 1.0.
            var scale = dpiX / (double)vmixDpi;
            // Scales outside 0.5–4.0 are treated as unreliable and fall back to 1.0.
            return scale is >= 0.5 and <= 4.0 ? scale : 1.0;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return 1.0; // API no disponible
        }
    }

    /// <summary>
    /// Refresca la captura completa de la ventana (PrintWindow | RENDERFULLCONTENT | CLIENTONLY) a lo sumo
    /// cada ~SharedCaptureWindow, compartida entre todos los clientes. Cubre la ventana de vMix;
    /// no el escritorio de otras ventanas/monitores.
    /// </summary>
    private bool EnsureFullCapture(nint hwnd, int physW, int physH)
    {
        // Callers hold _fullLock. Resizing resets _fullAt so the new bitmap is captured at once.
        if (_full == null || _full.Width != physW || _full.Height != physH)
        {
            _full?.Dispose();
            _full = new Bitmap(physW, physH, PixelFormat.Format32bppRgb);
            _fullAt = DateTime.MinValue;
        }
        if (DateTime.UtcNow - _fullAt <= SharedCaptureWindow) return true;

        using var g = Graphics.FromImage(_full);
        // Clearing first means a partial PrintWindow shows black rather than the previous frame.
        g.Clear(Color.Black);
        var hdc = g.GetHdc();
        bool ok;
        try
        {
            ok = Native.PrintWindow(hwnd, hdc, Native.PW_CLIENTONLY | Native.PW_RENDERFULLCONTENT);
        }
        finally { g.ReleaseHdc(hdc); }
        // On failure _fullAt stays old, so the next call retries, but the cache now holds black.
        if (!ok) return false;
        _fullAt = DateTime.UtcNow;
        return true;
    }

    private bool GrabViaPrintWindow(nint hwnd, Geometry geo, int cx, int cy, int cw, int ch, Bitmap dest)
    {
        lock (_fullLock)
        {
            // The lock spans the draw so no other thread can replace or dispose _full mid-copy.
            if (!EnsureFullCapture(hwnd, geo.PhysW, geo.PhysH)) return false;
            using var g = Graphics.FromImage(dest);
            g.InterpolationMode = InterpolationMode.Bilinear;
            // SourceCopy overwrites destination pixels instead of blending them with the reused
            // bitmap's old frame.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.DrawImage(_full!, new Rectangle(0, 0, dest.Width, dest.Height), cx, cy, cw, ch, GraphicsUnit.Pixel);
        }
        return true;
    }

    /// <summary>
    /// Aviso de bloqueo: si BlackFramesBeforeWarning capturas consecutivas (~5 s) llegan completamente negras,
    /// PrintWindow probablemente no puede leer el contenido. Se avisa una sola vez (puede ser legítimo si vMix
    /// realmente saca vídeo negro).
    /// </summary>
    private void WatchForBlackFrames(Bitmap frame)
    {
        if (!LooksBlack(frame))
        {
            _blackFrames = 0;
            return;
        }
        // The warning fires once per provider; _blackWarned is never reset.
        if (++_blackFrames >= BlackFramesBeforeWarning && !_blackWarned)
        {
            _blackWarned = true;
            Log.Warn("Captura de ventana: el recorte lleva ~5 s completamente negro. Puede ser vídeo negro real, una zona PVW/PGM mal calibrada (/debug/window), una escala DPI incorrecta (WindowDpiScaleOverride) o contenido de GPU que PrintWindow no puede leer. Con NDI activo en vMix este fallback no se usa.");
        }
    }

    /// <summary>
    /// Samples a 7×7 grid at 1/8..7/8 of each axis, not every pixel; a channel above 12 counts as
    /// not black. Locking as 24bpp makes the 3-byte stride valid for any source format.
    /// </summary>
    private static unsafe bool LooksBlack(Bitmap bmp)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            for (int py = 1; py < 8; py++)
            {
                for (int px = 1; px < 8; px++)
                {
                    // For 1280×720 and py=px=1 this reads row 90 at byte offset 160*3.
                    var p = (byte*)data.Scan0 + (bmp.Height * py / 8) * data.Stride + (bmp.Width * px / 8) * 3;
                    if (p[0] > 12 || p[1] > 12 || p[2] > 12) return false;
                }
            }
            return true;
        }
        finally { bmp.UnlockBits(data); }
    }

    /// <summary>
    /// Copia el rect (coordenadas de pantalla, píxeles físicos) directamente del escritorio, reescalado con
    /// HALFTONE; SetBrushOrgEx(0,0) fija el origen del pincel tras elegir ese modo.
    /// </summary>
    private static bool StretchFromScreen(int sx, int sy, int sw, int sh, Bitmap dest)
    {
        // The screen DC shows whatever is on top, including windows covering the mixer.
        var screenDc = Native.GetDC(nint.Zero);
        if (screenDc == nint.Zero) return false;
        try
        {
            using var g = Graphics.FromImage(dest);
            var dc = g.GetHdc();
            try
            {
                Native.SetStretchBltMode(dc, Native.HALFTONE);
                Native.SetBrushOrgEx(dc, 0, 0, nint.Zero);
                return Native.StretchBlt(dc, 0, 0, dest.Width, dest.Height, screenDc, sx, sy, sw, sh, Native.SRCCOPY);
            }
            finally { g.ReleaseHdc(dc); }
        }
        finally { Native.ReleaseDC(nint.Zero, screenDc); }
    }

    private nint FindWindow()
    {
        var now = DateTime.UtcNow;
        // Looks up the window again every 2 s, or at once if the cached handle was destroyed.
        if (now - _lastResolve >= TimeSpan.FromSeconds(2) || (_hwnd != nint.Zero && !Native.IsWindow(_hwnd)))
        {
            _lastResolve = now;
            _hwnd = Resolve();
        }
        return _hwnd;
    }

    private nint Resolve()
    {
        var needle = _store.Current.WindowTitleContains;
        // A title match wins over process names; the first visible match in enumeration order is
        // used.
        if (!string.IsNullOrWhiteSpace(needle))
        {
            nint found = nint.Zero;
            Native.EnumWindows((h, _) =>
            {
                if (!Native.IsWindowVisible(h)) return true;
                var sb = new StringBuilder(256);
                // Titles longer than 255 characters are truncated before matching.
                Native.GetWindowText(h, sb, sb.Capacity);
                if (sb.ToString().Contains(needle, StringComparison.OrdinalIgnoreCase))
                {
                    found = h;
                    return false;
                }
                return true;
            }, nint.Zero);
            if (found != nint.Zero) return found;
        }
        // 64-bit process name first; the first process with a main window wins.
        foreach (var proc in ProcessNames)
        {
            var procs = Process.GetProcessesByName(proc);
            try
            {
                foreach (var p in procs)
                {
                    // Refresh keeps MainWindowHandle from being a cached stale value.
                    p.Refresh();
                    if (p.MainWindowHandle != nint.Zero) return p.MainWindowHandle;
                }
            }
            finally
            {
                // Runs even on the early return above, so no Process handle leaks.
                foreach (var p in procs) p.Dispose();
            }
        }
        return nint.Zero;
    }

    /// <summary>JPEG de la referencia del fallback usada por calibración: captura completa con zonas PVW/PGM superpuestas.</summary>
    public byte[]? CaptureCalibrationJpeg()
    {
        var hwnd = FindWindow();
        if (hwnd == nint.Zero || Native.IsIconic(hwnd) || !TryGetGeometry(hwnd, out var geo)) return null;

        int sw = UseScreenMethod ? geo.PhysW : geo.ContentW;
        int sh = UseScreenMethod ? geo.PhysH : geo.ContentH;
        // Width is capped at 1280 with aspect kept: 1920×1080 becomes 1280×720. The long product
        // avoids overflow.
        int w = Math.Min(sw, 1280);
        int h = Math.Max(1, (int)((long)sh * w / sw));
        using var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        if (UseScreenMethod)
        {
            if (!StretchFromScreen(geo.ScreenX, geo.ScreenY, geo.PhysW, geo.PhysH, bmp)) return null;
        }
        else
        {
            lock (_fullLock)
            {
                if (!EnsureFullCapture(hwnd, geo.PhysW, geo.PhysH)) return null;
                using var g = Graphics.FromImage(bmp);
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.DrawImage(_full!, new Rectangle(0, 0, w, h), 0, 0, sw, sh, GraphicsUnit.Pixel);
            }
        }
        using (var g = Graphics.FromImage(bmp))
        using (var pvw = new Pen(Color.FromArgb(6, 182, 212), 3))
        using (var pgm = new Pen(Color.FromArgb(239, 68, 68), 3))
        {
            // Crops are normalized, so they scale by the output size; cyan is PVW, red is PGM.
            foreach (var (crop, pen) in new[] { (_store.Current.WindowPvwRect, pvw), (_store.Current.WindowPgmRect, pgm) })
                g.DrawRectangle(pen, (float)(crop.X * w), (float)(crop.Y * h), (float)(crop.W * w), (float)(crop.H * h));
        }
        using var enc = new JpegEncoder(85);
        return enc.Encode(bmp);
    }

    public void Dispose()
    {
        lock (_fullLock)
        {
            _full?.Dispose();
            _full = null;
        }
    }

    private readonly record struct Geometry(int ScreenX, int ScreenY, int PhysW, int PhysH, double Scale)
    {
        /// <summary>
        /// Max(1, …) keeps sizes non-zero for bitmap and crop maths; 2560 at scale 1.25 gives 2048.
        /// </summary>
        public int ContentW => Math.Max(1, (int)Math.Round(PhysW / Scale));
        public int ContentH => Math.Max(1, (int)Math.Round(PhysH / Scale));
    }
}
