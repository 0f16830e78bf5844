/*
 * Converts planar float audio blocks into interleaved 16-bit little-endian stereo PCM at the hub's
 * rate. When the input rate differs, it resamples by linear interpolation. Each time the
 * accumulator fills, it hands the hub one fixed-size chunk. The fractional read position and the
 * last input frame carry over between Push calls, so interpolation continues smoothly across block
 * boundaries.
 */
using System;

namespace MixSwitchBridge.Capture;

internal sealed class AudioConverter
{
    private readonly AudioHub _hub;
    private readonly int _outRate;
    private readonly int _chunkBytes;
    private readonly byte[] _acc;
    private int _accCount;
    private int _inRate;
    /// <summary>
    /// Fractional read position in input frames; it can be negative at the start of a block,
    /// meaning the sample lies between the previous block's last frame and this block's first.
    /// </summary>
    private double _pos;
    private float _prevL, _prevR;

    public AudioConverter(AudioHub hub)
    {
        _hub = hub;
        _outRate = hub.SampleRate;
        _chunkBytes = hub.ChunkBytes;
        _acc = new byte[_chunkBytes];
    }

    public unsafe void Push(IntPtr data, int samplesPerChannel, int channels, int sampleRate, int strideBytes)
    {
        int frames = samplesPerChannel;
        int inRate = sampleRate;
        if (frames <= 0 || channels <= 0 || inRate <= 0 || data == IntPtr.Zero) return;
        // The right plane starts strideBytes after the left one and defaults to one float plane of
        // frames*4 bytes. Mono input reuses the left plane for both sides.
        int stride = strideBytes > 0 ? strideBytes : frames * 4;

        float* l = (float*)data;
        float* r = channels >= 2 ? (float*)((byte*)data + stride) : l;

        if (inRate == _outRate)
        {
            for (int i = 0; i < frames; i++) Emit(l[i], r[i]);
            _inRate = inRate;
            _pos = 0;
            return;
        }

        if (inRate != _inRate)
        {
            _inRate = inRate;
            _pos = 0;
            _prevL = *l;
            _prevR = *r;
        }

        // Example: 44100 in and 48000 out gives a step of 0.91875. After a 1024-frame block, _pos
        // ends in [1023, 1024) and drops by 1024 to a negative value, so the next block's first
        // output blends the saved previous frame (k = -1) towards l[0].
        double ratio = (double)inRate / _outRate;
        while (_pos < frames - 1)
        {
            int k = (int)Math.Floor(_pos);
            float frac = (float)(_pos - k);
            float a0 = k < 0 ? _prevL : l[k];
            float a1 = k < 0 ? _prevR : r[k];
            Emit(a0 + (l[k + 1] - a0) * frac, a1 + (r[k + 1] - a1) * frac);
            _pos += ratio;
        }

        _pos -= frames;
        _prevL = l[frames - 1];
        _prevR = r[frames - 1];
    }

    private void Emit(float l, float r)
    {
        WriteSample(ToInt16(l));
        WriteSample(ToInt16(r));
        // ChunkBytes is a whole number of 4-byte frames, so with four bytes written per Emit the
        // accumulator fills exactly and is never overrun.
        if (_accCount >= _chunkBytes)
        {
            var chunk = new byte[_chunkBytes];
            Buffer.BlockCopy(_acc, 0, chunk, 0, _chunkBytes);
            _accCount = 0;
            _hub.Publish(chunk);
        }
    }

    private void WriteSample(short s)
    {
        _acc[_accCount++] = (byte)(s & 0xFF);
        _acc[_accCount++] = (byte)((s >> 8) & 0xFF);
    }

    private static short ToInt16(float x)
    {
        if (float.IsNaN(x)) return 0;
        // Example: 1.5 scales to 49150 and clamps to 32767; NaN becomes silence.
        int v = (int)MathF.Round(x * 32767f);
        return (short)Math.Clamp(v, short.MinValue, short.MaxValue);
    }
}
