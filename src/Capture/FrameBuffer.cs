/*
 * Holds the latest JPEG frame for one stream and lets any number of readers await newer ones,
 * along with the JPEG encoder and the StreamKind numbering. Publish atomically replaces an
 * immutable snapshot of frame, sequence and timestamp, then swaps in a fresh TaskCompletionSource
 * and completes the old one. Readers compare sequence numbers, so a slow reader skips straight to
 * the newest frame. The subscriber count and the last Request time tell the producer whether
 * anyone wants frames.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MixSwitchBridge.Capture;

public static class Streams
{
    /// <summary>
    /// Kinds 0 and 1 are the two outputs. Inputs numbered 1..8 map to kinds 2..9, e.g. FromInput(1)
    /// is kind 2 and InputNumber of kind 9 is 8.
    /// </summary>
    public const int InputCount = 8;
    public const int Total = 2 + InputCount;

    public static bool IsInput(StreamKind kind) => (int)kind >= 2;
    public static StreamKind FromInput(int number) => (StreamKind)(1 + number);
    public static int InputNumber(StreamKind kind) => (int)kind - 1;
}

public sealed class FrameBuffer
{
    private sealed class Snapshot
    {
        public readonly byte[] Frame;
        public readonly long Seq;
        public readonly long Ticks;
        public Snapshot(byte[] frame, long seq, long ticks) { Frame = frame; Seq = seq; Ticks = ticks; }
    }

    private Snapshot? _snap;
    private TaskCompletionSource<bool> _tcs = NewTcs();
    private int _subscribers;
    /// <summary>
    /// Starts far in the past so a fresh buffer is not wanted until a subscriber or a Request
    /// appears.
    /// </summary>
    private long _lastRequestTicks = -1000000;

    private static TaskCompletionSource<bool> NewTcs()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public int Subscribers => Volatile.Read(ref _subscribers);
    public void AddSubscriber() => Interlocked.Increment(ref _subscribers);
    public void RemoveSubscriber() => Interlocked.Decrement(ref _subscribers);

    public void Request() => Interlocked.Exchange(ref _lastRequestTicks, Environment.TickCount64);
    /// <summary>
    /// Wanted while anyone is subscribed or a one-off Request came within the window, 3 s by
    /// default.
    /// </summary>
    public bool IsWanted(long windowMs = 3000)
        => Subscribers > 0 || Environment.TickCount64 - Interlocked.Read(ref _lastRequestTicks) < windowMs;

    public long Seq => Volatile.Read(ref _snap)?.Seq ?? 0L;
    /// <summary>
    /// Reports long.MaxValue when nothing has been published yet.
    /// </summary>
    public long AgeMs { get { var s = Volatile.Read(ref _snap); return s == null ? long.MaxValue : Environment.TickCount64 - s.Ticks; } }

    public void Publish(byte[] frame)
    {
        var prev = Volatile.Read(ref _snap);
        Interlocked.Exchange(ref _snap, new Snapshot(frame, (prev?.Seq ?? 0L) + 1, Environment.TickCount64));
        Interlocked.Exchange(ref _tcs, NewTcs()).TrySetResult(true);
    }

    public async Task<(byte[] Frame, long Seq)> WaitNextAsync(long lastSeq, CancellationToken ct)
    {
        while (true)
        {
            // The task is read before the snapshot: a Publish between the two reads completes that
            // task, so the wakeup is not lost. A lastSeq of 0 returns the current frame if one
            // exists, since sequences start at 1.
            var wait = Volatile.Read(ref _tcs).Task;
            var s = Volatile.Read(ref _snap);
            if (s != null && s.Seq != lastSeq)
                return (s.Frame, s.Seq);
            await wait.WaitAsync(ct).ConfigureAwait(false);
        }
    }
}

public sealed class JpegEncoder : IDisposable
{
    /// <summary>
    /// Looked up once per process; First throws if the system lists no JPEG encoder.
    /// </summary>
    private static readonly ImageCodecInfo Codec =
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    private readonly EncoderParameters _params;
    private readonly MemoryStream _ms = new(32 * 1024);

    public JpegEncoder(int quality)
    {
        _params = new EncoderParameters(1);
        _params.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
    }

    public byte[] Encode(Bitmap bmp)
    {
        // The stream is reused between calls; ToArray copies, so the returned bytes stay valid
        // after the next Encode.
        _ms.SetLength(0);
        bmp.Save(_ms, Codec, _params);
        return _ms.ToArray();
    }

    public void Dispose() { _params.Dispose(); _ms.Dispose(); }
}
