using System.Threading;
using MixSwitchBridge.Services;

namespace MixSwitchBridge.Capture;

/// <summary>
/// Hilo receptor de AUDIO NDI (no es un IFrameProvider: solo audio, bandwidth
/// AudioOnly). Loop: recv_capture_v2 + free_audio_v2 → AudioConverter → AudioHub.
/// </summary>
internal sealed class NdiAudioReceiver : IDisposable
{
    private readonly nint _recv;
    private readonly Thread _thread;
    private readonly AudioConverter _converter;
    private readonly int _outRate;
    private volatile bool _run = true;
    private long _frames;
    /// <summary>
    /// Starts far in the past so IsReceiving stays false until the first block arrives.
    /// </summary>
    private long _lastFrameTicks = -1_000_000;   // último bloque recibido
    public string SourceName { get; }
    /// <summary>Instante (ticks) en que arrancó este receptor: el vigilante no actúa
    /// hasta un margen prudencial para dejar al finder resolver la fuente.</summary>
    public long StartedTicks { get; } = Environment.TickCount64;
    /// <summary>¿Ha servido la fuente al menos una muestra de audio real?</summary>
    public bool HasEverReceived => Interlocked.Read(ref _frames) > 0;
    /// <summary>Ya se avisó en el log de que la fuente no entrega audio (un solo aviso).</summary>
    public bool NoAudioWarned { get; set; }
    /// <summary>¿Está trayendo bloques AHORA? False si no llegó ningún bloque en los
    /// últimos 2 s.</summary>
    public bool IsReceiving => Environment.TickCount64 - Interlocked.Read(ref _lastFrameTicks) < 2000;

    public NdiAudioReceiver(nint recv, AudioHub hub, string sourceName)
    {
        _recv = recv;
        SourceName = sourceName;
        _outRate = hub.SampleRate;
        _converter = new AudioConverter(hub);
        // The thread is created here but not started. Start must be called once.
        _thread = new Thread(Loop) { IsBackground = true, Name = "NDI-Audio", Priority = ThreadPriority.AboveNormal };
    }

    public void Start() => _thread.Start();

    private void Loop()
    {
        while (_run)
        {
            // Cada frame recibido se libera SIEMPRE con free_audio_v2, en un único punto.
            var captureAudio = new NdiInterop.AudioFrameV2();
            int type;
            // If the capture call throws, the loop ends and the thread exits. IsReceiving then
            // turns false after 2 s, and no further blocks are read.
            try
            {
                // The 100 ms timeout bounds how long the loop takes to notice that _run was
                // cleared.
                type = NdiInterop.RecvCaptureAudioV2(_recv, nint.Zero, ref captureAudio, nint.Zero, 100);
            }
            catch (Exception ex) { Log.Error("NDI audio: capture", ex); break; }

            if (type == NdiInterop.FrameTypeAudio)
            {
                try
                {
                    Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
                    // Only the first block logs the format; later blocks just update the counters.
                    if (Interlocked.Increment(ref _frames) == 1)
                    {
                        Log.Info($"Audio NDI activo: {captureAudio.SampleRate} Hz, {captureAudio.NoChannels} canales (fuente \"{SourceName}\")");
                        if (captureAudio.SampleRate != _outRate)
                            Log.Info($"Audio NDI: se remuestrea de {captureAudio.SampleRate} Hz a {_outRate} Hz");
                        if (captureAudio.NoChannels != 2)
                            Log.Info($"Audio NDI: la fuente trae {captureAudio.NoChannels} canales; se emiten los canales 1 y 2 como estéreo");
                    }
                    // Push reads the SDK's buffer directly, so it must finish before the free in
                    // finally.
                    _converter.Push(captureAudio.Data, captureAudio.NoSamples, captureAudio.NoChannels,
                                    captureAudio.SampleRate, captureAudio.ChannelStrideInBytes);
                }
                catch (Exception ex) { Log.Warn("NDI audio: bloque descartado", ex); }
                finally { NdiInterop.RecvFreeAudioV2(_recv, ref captureAudio); }
            }
            else if (type == NdiInterop.FrameTypeError)
            {
                // This backs off so that repeated errors do not retry in a tight loop.
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        // Clearing _run first lets the loop leave within one capture timeout, well inside the 2 s
        // join.
        _run = false;
        // El receptor NO se destruye hasta que su hilo termina del todo: un recv_capture_v2 en
        // curso contra NDIlib_recv_destroy es un AccessViolation DEL PROCESO (lo peor de NDI).
        if (_thread.IsAlive && !_thread.Join(2000))
        {
            Log.Warn("NDI audio: el hilo receptor no terminó a tiempo; se deja el receptor sin destruir");
            return;   // preferible un receptor abierto al crash
        }
        // This is reached only once the thread has ended or never started.
        try { NdiInterop.RecvDestroy(_recv); } catch { /* cerrando */ }
    }
}
