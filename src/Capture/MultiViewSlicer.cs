/*
 * Keeps one persistent bitmap per multiview tile (preview, program and eight inputs) and refreshes
 * it by cropping and scaling part of a large incoming frame. The capture side calls PrepareFrame
 * to pick the tiles that are wanted and due, then StoreFrame with the decoded frame. Both calls
 * share the _due list and the _now timestamp, so they must run in that order. Readers call TryCopy
 * with their own version counter. Each slice's lock serialises drawing into and out of its bitmap.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using MixSwitchBridge.Models;

namespace MixSwitchBridge.Capture;

/// <summary>
/// Recorta el frame grande y mantiene una copia viva por cada tile visible.
/// El renderer solo compone, no crea/destruye bitmaps por frame.
/// </summary>
internal sealed class MultiViewSlicer : IDisposable
{
    public sealed class Slice
    {
        public readonly StreamKind Kind;
        public readonly Bitmap Bitmap;
        public readonly CropRect? Rect;
        public readonly int IntervalMs;
        public volatile bool Wanted;
        /// <summary>
        /// Zero means nothing has been stored yet. Each Store increments it, so TryCopy can tell
        /// when there is new content.
        /// </summary>
        public long Version;
        public readonly object Lock = new();
        /// <summary>
        /// Starts far in the past so a newly wanted slice is due on the very first PrepareFrame.
        /// </summary>
        public long LastStoredMs = -100000;

        public Slice(StreamKind kind, CropRect? rect, int intervalMs)
        {
            Kind = kind; Rect = rect; IntervalMs = intervalMs;
            var (w, h) = CaptureEngine.SizeOf(kind);
            Bitmap = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        }
    }

    private readonly Slice[] _slices = new Slice[10];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<Slice> _due = new(10);
    private long _now;

    public MultiViewSlicer(AppSettings settings)
    {
        // Input tiles refresh at InputTileFps clamped to 2–12, using integer division: 10 fps
        // gives 100 ms and 12 gives 83 ms. Preview and program use 30 ms.
        var inputInterval = 1000 / Math.Clamp(settings.InputTileFps, 2, 12);
        _slices[(int)StreamKind.Pvw] = new Slice(StreamKind.Pvw, settings.MultiViewPvw, 30);
        _slices[(int)StreamKind.Pgm] = new Slice(StreamKind.Pgm, settings.MultiViewPgm, 30);
        for (var i = 1; i <= 8; i++)
        {
            var kind = Streams.FromInput(i);
            _slices[(int)kind] = new Slice(kind, InputRect(settings, i), inputInterval);
        }
    }

    public void SetWanted(StreamKind kind, bool wanted) => _slices[(int)kind].Wanted = wanted;

    private static CropRect? InputRect(AppSettings s, int number)
    {
        int cols = Math.Max(1, s.MultiViewInputColumns), rows = Math.Max(1, s.MultiViewInputRows);
        // Inputs beyond the grid's cell count get a null rectangle, so PrepareFrame never marks
        // them due. Example: 4 columns, 2 rows, input 6 gives index 5, column 1, row 1, shifted
        // one cell right and one cell down.
        int index = number - 1; if (index >= cols * rows) return null;
        var g = s.MultiViewInputGrid; int col = index % cols, row = index / cols;
        double w = g.W / cols, h = g.H / rows;
        return new CropRect(g.X + col * w, g.Y + row * h, w, h);
    }

    public bool TryCopy(StreamKind kind, Bitmap dest, ref long version)
    {
        var slice = _slices[(int)kind];
        lock (slice.Lock)
        {
            // Skips the copy when nothing has been stored or the caller already holds this
            // version. SourceCopy overwrites the destination pixels rather than blending with
            // them.
            if (slice.Version == 0 || slice.Version == version) return false;
            using var g = Graphics.FromImage(dest);
            g.CompositingMode = CompositingMode.SourceCopy;
            g.DrawImage(slice.Bitmap, 0, 0, dest.Width, dest.Height);
            version = slice.Version;
            return true;
        }
    }

    /// <summary>Indica si hay algún slice debido; si no, se ahorra el decode completo
    /// del frame.</summary>
    public bool PrepareFrame()
    {
        // The timestamp is taken once here and reused by StoreFrame, so every slice stored for
        // this frame records the same time.
        _now = _clock.ElapsedMilliseconds;
        _due.Clear();
        foreach (var slice in _slices)
            if (slice.Wanted && slice.Rect is not null && _now - slice.LastStoredMs >= slice.IntervalMs)
                _due.Add(slice);
        return _due.Count > 0;
    }

    public void StoreFrame(Bitmap frame)
    {
        foreach (var slice in _due) Store(slice, frame, _now);
    }

    private static void Store(Slice slice, Bitmap frame, long nowMs)
    {
        var r = slice.Rect!;
        // Rect holds fractions of the frame. The clamps keep the source region inside the frame
        // and at least 2×2 pixels. Example: a 1920-wide frame with X 0.75 and W 0.25 gives sx 1440
        // and sw 480.
        int sx = Math.Clamp((int)(r.X * frame.Width), 0, frame.Width - 2);
        int sy = Math.Clamp((int)(r.Y * frame.Height), 0, frame.Height - 2);
        int sw = Math.Clamp((int)(r.W * frame.Width), 2, frame.Width - sx);
        int sh = Math.Clamp((int)(r.H * frame.Height), 2, frame.Height - sy);
        lock (slice.Lock)
        {
            using var g = Graphics.FromImage(slice.Bitmap);
            g.InterpolationMode = InterpolationMode.Bilinear;
            g.CompositingMode = CompositingMode.SourceCopy;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(frame, new Rectangle(0, 0, slice.Bitmap.Width, slice.Bitmap.Height),
                sx, sy, sw, sh, GraphicsUnit.Pixel);
            // Version is bumped under the same lock as the drawing, so a reader never sees the new
            // version before the pixels.
            slice.Version++;
            slice.LastStoredMs = nowMs;
        }
    }

    public void Dispose()
    {
        // Taking each slice lock before disposing waits out any Store or TryCopy that is still
        // drawing that bitmap.
        foreach (var s in _slices) lock (s.Lock) s.Bitmap.Dispose();
    }
}
