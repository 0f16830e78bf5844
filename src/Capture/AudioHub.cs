/*
 * Fans out 20 ms stereo 16-bit PCM chunks from the converter to any number of async readers.
 * Publish stores each chunk in a 64-slot ring indexed by a running sequence number. It then wakes
 * all waiting readers by completing and replacing one shared TaskCompletionSource. Each reader
 * keeps its own cursor, starting from StartCursor. A subscriber count and the time of the last
 * publish let the capture side decide whether audio should run at all.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MixSwitchBridge.Capture;

public sealed class AudioHub
{
    public const int Channels = 2;
    public const int BitsPerSample = 16;
    public const int ChunkMs = 20;

    private const int RingSize = 64;   // 1,28 s
    /// <summary>
    /// Readers more than six chunks (120 ms) behind skip to the newest chunk. Because this is far
    /// below RingSize, the slot read is always one of the latest 64.
    /// </summary>
    private const int MaxLagChunks = 6;

    private readonly object _gate = new();
    private readonly byte[][] _ring = new byte[RingSize][];
    private long _seq;
    private TaskCompletionSource<bool> _tcs = NewTcs();
    private int _subscribers;
    /// <summary>
    /// Starts far in the past so IsLive stays false until the first Publish.
    /// </summary>
    private long _lastPublishTicks = -1000000;

    public int SampleRate { get; }
    /// <summary>
    /// Integer math: 48000 Hz gives 960 frames × 4 bytes = 3840 bytes per chunk.
    /// </summary>
    public int ChunkBytes => SampleRate * ChunkMs / 1000 * Channels * BitsPerSample / 8;

    public AudioHub(int sampleRate) => SampleRate = sampleRate;

    private static TaskCompletionSource<bool> NewTcs()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public int Subscribers => Volatile.Read(ref _subscribers);

    public void AddSubscriber() => Interlocked.Increment(ref _subscribers);
    public void RemoveSubscriber() => Interlocked.Decrement(ref _subscribers);

    public bool IsLive
        => Environment.TickCount64 - Interlocked.Read(ref _lastPublishTicks) < 2000;

    public void Publish(byte[] chunk)
    {
        TaskCompletionSource<bool> tcs;
        lock (_gate)
        {
            _ring[_seq % RingSize] = chunk;
            _seq++;
            tcs = _tcs;
            _tcs = NewTcs();
        }
        Interlocked.Exchange(ref _lastPublishTicks, Environment.TickCount64);
        // Completed outside the lock; continuations run asynchronously, so readers do not resume
        // on the publishing thread.
        tcs.TrySetResult(true);
    }

    public long StartCursor()
    {
        lock (_gate) return _seq;
    }

    public async Task<(byte[] Chunk, long NextCursor)> ReadAsync(
        long cursor, CancellationToken ct)
    {
        while (true)
        {
            Task wait;
            lock (_gate)
            {
                // Example: with _seq = 100, a cursor of 93 jumps to 99, while 94 is read as is.
                if (cursor < _seq - MaxLagChunks)
                    cursor = _seq - 1;
                if (cursor < _seq)
                    return (_ring[cursor % RingSize], cursor + 1);
                // The task is taken under the same lock as the check, so a Publish after this
                // point still completes it and no wakeup is lost; cancellation surfaces from
                // WaitAsync as an exception.
                wait = _tcs.Task;
            }
            await wait.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds a 44-byte PCM WAVE header for an open-ended stream; both size fields hold 0xFFFFFFFF
    /// because the length is unknown.
    /// </summary>
    public byte[] BuildWavHeader()
    {
        using var ms = new MemoryStream(44);
        using var bw = new BinaryWriter(ms, System.Text.Encoding.ASCII, true);

        int bytesPerSec = SampleRate * Channels * BitsPerSample / 8;
        ushort blockAlign = (ushort)(Channels * BitsPerSample / 8);

        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        bw.Write(0xFFFFFFFFu);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        bw.Write(16u);
        bw.Write((ushort)1);
        bw.Write((ushort)Channels);
        bw.Write((uint)SampleRate);
        bw.Write((uint)bytesPerSec);
        bw.Write(blockAlign);
        bw.Write((ushort)BitsPerSample);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        bw.Write(0xFFFFFFFFu);
        bw.Flush();
        return ms.ToArray();
    }
}
