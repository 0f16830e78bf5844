/*
 * Runs one background thread that, at a fixed rate, grabs preview, program and input-tile images
 * from a chain of capture providers and publishes them as JPEG into per-stream FrameBuffers. The
 * same thread starts and stops audio capture into the shared AudioHub. Each stream has its own
 * Pipeline holding its bitmap, encoder, current provider and per-provider cooldowns. Providers are
 * acquired only while a buffer is wanted and released after idling. Setters called from other
 * threads only write volatile fields and raise _reset, which the loop applies at the start of its
 * next tick.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Linq;
using MixSwitchBridge.Services;

namespace MixSwitchBridge.Capture;

public sealed class CaptureEngine : IDisposable
{
    public const int Width = 480;
    public const int Height = 270;
    public const int TileWidth = 240;
    public const int TileHeight = 135;

    /// <summary>
    /// Fallback order per stream: outputs try the network protocol first, then window capture.
    /// Inputs use only the protocol. Window mode gives outputs window capture only and inputs
    /// nothing.
    /// </summary>
    private static readonly CaptureKind[] ChainWindow = { CaptureKind.Window };
    private static readonly CaptureKind[] ChainNdi = { CaptureKind.Ndi, CaptureKind.Window };
    private static readonly CaptureKind[] ChainOmt = { CaptureKind.Omt, CaptureKind.Window };
    private static readonly CaptureKind[] ChainInputsNdi = { CaptureKind.Ndi };
    private static readonly CaptureKind[] ChainInputsOmt = { CaptureKind.Omt };
    private static readonly CaptureKind[] ChainNone = Array.Empty<CaptureKind>();

    /// <summary>
    /// Per-stream state: Version goes by ref to TryGrab, Missed counts consecutive failed grabs,
    /// Cooldown holds the time until which a failed kind is skipped, and IdleSince and LastProbe
    /// throttle release and reacquisition.
    /// </summary>
    private sealed class Pipeline : IDisposable
    {
        public readonly FrameBuffer Buffer = new();
        public readonly StreamKind Kind;
        public readonly Bitmap Bmp;
        public readonly JpegEncoder Encoder;

        public IFrameProvider? Provider;
        public CaptureKind ProviderKind;
        public long Version;
        public int Missed;

        public readonly Dictionary<CaptureKind, DateTime> Cooldown = new();
        public DateTime IdleSince = DateTime.UtcNow;
        public DateTime LastProbe = DateTime.MinValue;

        public Pipeline(StreamKind kind, int quality)
        {
            Kind = kind;
            var (w, h) = SizeOf(kind);
            Bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            Encoder = new JpegEncoder(quality);
        }

        public void Dispose() { Bmp.Dispose(); Encoder.Dispose(); }
    }

    private readonly SettingsStore _store;
    private readonly Pipeline[] _pipes = new Pipeline[Streams.Total];
    private readonly NdiCaptureProvider _ndi;
    private readonly OmtCaptureProvider _omt;
    private readonly Dictionary<CaptureKind, IFrameProvider> _providers;
    private Thread? _thread;
    private readonly CancellationTokenSource _cts = new();
    private volatile bool _vmixUp;
    private volatile int _vmixMajor;
    private volatile string _mode;
    private volatile string _protocol;
    private bool _omtVersionWarned;
    /// <summary>
    /// Set by SetVMixState, SetMode and SetProtocol; consumed by the next Tick, which releases
    /// everything and clears cooldowns.
    /// </summary>
    private volatile bool _reset;
    private bool _audioActive;
    private DateTime _audioProbe = DateTime.MinValue;
    private DateTime _audioIdleSince = DateTime.UtcNow;
    /// <summary>
    /// Stores a CaptureKind as an int so Interlocked can swap it and return the previous value.
    /// </summary>
    private int _active;

    public WindowCaptureProvider Window { get; }
    public AudioHub Audio { get; }
    public CaptureKind ActiveKind => (CaptureKind)Volatile.Read(ref _active);

    public event Action<CaptureKind>? ActiveKindChanged;

    /// <summary>Protocolo de red activo: "ndi" o "omt".</summary>
    public string Protocol => _protocol;
    public bool ProtocolRuntimeAvailable => _protocol == "omt" ? _omt.IsInstalled : _ndi.IsInstalled;
    public bool NdiRuntimeAvailable => _ndi.IsInstalled;
    public bool OmtRuntimeAvailable => _omt.IsInstalled;

    private IAudioProvider AudioProvider => _protocol == "omt" ? _omt : _ndi;

    /// <summary>
    /// Input tiles and audio need the network protocol, so window mode or a missing runtime turns
    /// them off.
    /// </summary>
    public bool InputTilesAvailable => _mode != "window" && ProtocolRuntimeAvailable;

    public bool AudioAvailable => _mode != "window" && ProtocolRuntimeAvailable;
    public bool AudioLive => Audio.IsLive;

    public CaptureEngine(SettingsStore store)
    {
        _store = store;
        _mode = store.Current.CaptureMode;
        _protocol = store.Current.Protocol;

        Window = new WindowCaptureProvider(store);
        Audio = new AudioHub(store.Current.AudioSampleRate);
        _ndi = new NdiCaptureProvider(store, Audio);
        _omt = new OmtCaptureProvider(store, Audio);
        _providers = new Dictionary<CaptureKind, IFrameProvider>
        {
            [CaptureKind.Omt] = _omt,
            [CaptureKind.Ndi] = _ndi,
            [CaptureKind.Window] = Window,
        };

        int q = store.Current.JpegQuality;
        // One pipeline per StreamKind value from 0 to Total-1, all using the same JPEG quality.
        for (int i = 0; i < Streams.Total; i++)
            _pipes[i] = new Pipeline((StreamKind)i, q);
    }

    public FrameBuffer GetBuffer(StreamKind kind) => _pipes[(int)kind].Buffer;

    public void Start()
    {
        // A second Start call is ignored; a background thread does not keep the process alive.
        if (_thread != null) return;
        _thread = new Thread(RunLoop)
        {
            IsBackground = true,
            Name = "Capture-Engine",
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    public void SetVMixState(VMixState state)
    {
        _vmixUp = state.Connected;
        _vmixMajor = state.Major;
        // Every state report, even an unchanged one, forces a full release and reacquire on the
        // next tick.
        _reset = true;
    }

    public void SetMode(string mode)
    {
        _mode = mode;
        _reset = true;
    }

    public void SetProtocol(string protocol)
    {
        // Any value other than "omt" is treated as "ndi"; repeating the current protocol changes
        // nothing.
        protocol = protocol == "omt" ? "omt" : "ndi";
        if (protocol == _protocol) return;
        Log.Info($"Protocolo de captura: {_protocol.ToUpperInvariant()} → {protocol.ToUpperInvariant()}");
        _protocol = protocol;
        _omtVersionWarned = false;
        _reset = true;
    }

    private void RunLoop()
    {
        // Read once when the loop starts and clamped to 15–30; the default 22 gives a 45.45 ms
        // period.
        double fps = Math.Clamp(_store.Current.CaptureFps, 15, 30);
        double frame = 1000.0 / fps;

        var sw = Stopwatch.StartNew();
        double next = 0;
        var ct = _cts.Token;

        while (!ct.IsCancellationRequested)
        {
            try { Tick(); }
            catch (Exception ex) { Log.Error("Captura: error en el ciclo", ex); }

            // The schedule is absolute, so tick durations do not add up as drift. Waits under 1 ms
            // are skipped. After falling more than four periods behind, the schedule restarts from
            // now instead of running a burst of catch-up ticks. Cancel wakes the wait at once.
            next += frame;
            double wait = next - sw.Elapsed.TotalMilliseconds;
            if (wait >= 1.0)
            {
                try { ct.WaitHandle.WaitOne((int)wait); }
                catch (ObjectDisposedException) { break; }
            }
            else if (wait < -frame * 4) next = sw.Elapsed.TotalMilliseconds;
        }
    }

    private void Tick()
    {
        if (_reset)
        {
            _reset = false;
            ReleaseAll(clearCooldowns: true);
        }

        if (!_vmixUp)
        {
            // With vMix unreachable, all providers and audio are released but cooldowns are kept,
            // and the active kind becomes None.
            if (_pipes.Any(p => p.Provider != null) || _audioActive)
                ReleaseAll(clearCooldowns: false);
            SetActive(CaptureKind.None);
            return;
        }

        // Warns once per protocol switch, only when a version was reported (major above 0) and it
        // is below 29.
        if (_protocol == "omt" && !_omtVersionWarned && _vmixMajor > 0 && _vmixMajor < 29)
        {
            _omtVersionWarned = true;
            Log.Warn($"OMT requiere vMix 29 o superior; se detectó vMix {_vmixMajor}. No habrá fuentes OMT hasta actualizar (o cambiar a NDI).");
        }

        foreach (var p in _pipes)
            Process(p);

        ProcessAudio();

        var pvwK = _pipes[(int)StreamKind.Pvw].ProviderKind;
        var pgmK = _pipes[(int)StreamKind.Pgm].ProviderKind;
        // Reports the preview provider's kind, otherwise the program's. With neither running, it
        // reports the first installed kind in the preview chain.
        SetActive(pvwK != CaptureKind.None ? pvwK : pgmK != CaptureKind.None ? pgmK : PlannedKind());
    }

    private void ProcessAudio()
    {
        var now = DateTime.UtcNow;

        // With no listeners, audio keeps running for 5 s so a quick reconnect reuses it.
        if (Audio.Subscribers == 0)
        {
            if (_audioActive && now - _audioIdleSince > TimeSpan.FromSeconds(5))
                ReleaseAudio();
            return;
        }

        _audioIdleSince = now;

        if (_audioActive)
        {
            // A true watchdog result marks audio lost; clearing _audioProbe lets the very next
            // tick retry instead of waiting a second.
            if (AudioProvider.AudioWatchdog())
            {
                _audioActive = false;
                _audioProbe = DateTime.MinValue;
            }
            return;
        }

        if (!AudioAvailable) return;
        if (now - _audioProbe < TimeSpan.FromSeconds(1)) return;
        _audioProbe = now;

        _audioActive = AudioProvider.TryAcquireAudio();
    }

    private void ReleaseAudio()
    {
        // Both providers are released whatever the protocol, since audio may have been acquired
        // under the previous one.
        try { _ndi.ReleaseAudio(); _omt.ReleaseAudio(); }
        catch (Exception ex) { Log.Error("Captura: error al liberar el audio", ex); }
        _audioActive = false;
        _audioProbe = DateTime.MinValue;
    }

    private CaptureKind PlannedKind()
    {
        foreach (var k in Chain(StreamKind.Pvw))
            if (_providers[k].IsInstalled) return k;
        return CaptureKind.None;
    }

    private void Process(Pipeline p)
    {
        var now = DateTime.UtcNow;

        if (!p.Buffer.IsWanted())
        {
            // Release waits 5 s after the buffer stops being wanted, so short gaps do not cause a
            // reacquire.
            if (p.Provider != null && now - p.IdleSince > TimeSpan.FromSeconds(5))
                Release(p);
            return;
        }
        p.IdleSince = now;

        var chain = Chain(p.Kind);
        if (chain.Length == 0) return;

        if (p.Provider == null)
        {
            // Acquisition is attempted at most once a second per stream.
            if (now - p.LastProbe < TimeSpan.FromSeconds(1)) return;
            p.LastProbe = now;
            Select(p, chain, now);
            if (p.Provider == null) return;
        }
        else if (p.ProviderKind != chain[0])
        {
            // Auto-recuperación: vMix ha arrancado (o se ha actualizado) después
            // y ahora hay un método mejor disponible. Se comprueba despacio para
            // no duplicar el acceso a vMix por el que no se ha elegido.
            if (now - p.LastProbe >= TimeSpan.FromSeconds(15))
            {
                p.LastProbe = now;
                TryUpgrade(p, chain, now);
            }
        }

        // Adopt resets Version to 0 whenever the provider changes, so a new provider starts from a
        // clean value.
        bool ok = p.Provider.TryGrab(p.Kind, p.Bmp, ref p.Version);
        if (ok)
        {
            p.Missed = 0;
            p.Buffer.Publish(p.Encoder.Encode(p.Bmp));
            return;
        }

        // Sixty consecutive misses (about 2.7 s at 22 fps) put the current kind on a 30 s cooldown
        // and release it, but only when a later kind exists in the chain; Select then tries the
        // next one. A stream on its last option just keeps retrying.
        if (++p.Missed > 60)
        {
            p.Missed = 0;
            if (HasFallback(chain, p.ProviderKind))
            {
                Log.Warn($"Captura {p.Kind}: sin fotogramas con {p.ProviderKind}; se prueba el siguiente método");
                p.Cooldown[p.ProviderKind] = now + TimeSpan.FromSeconds(30);
                Release(p);
            }
        }
    }

    private CaptureKind[] Chain(StreamKind kind)
    {
        bool omt = _protocol == "omt";
        if (Streams.IsInput(kind))
            return _mode == "window" ? ChainNone : (omt ? ChainInputsOmt : ChainInputsNdi);
        if (_mode == "window") return ChainWindow;
        return omt ? ChainOmt : ChainNdi;
    }

    private void Select(Pipeline p, CaptureKind[] chain, DateTime now)
    {
        foreach (var kind in chain)
        {
            if (p.Cooldown.TryGetValue(kind, out var until) && until > now) continue;
            if (_providers[kind].TryAcquire(p.Kind))
            {
                Adopt(p, kind);
                return;
            }
        }
    }

    private void TryUpgrade(Pipeline p, CaptureKind[] chain, DateTime now)
    {
        foreach (var kind in chain)
        {
            // Only kinds ahead of the current one are tried. The new provider is acquired before
            // the old one is released, so a failed attempt leaves the stream on its current
            // provider.
            if (kind == p.ProviderKind) return;
            if (p.Cooldown.TryGetValue(kind, out var until) && until > now) continue;
            if (_providers[kind].TryAcquire(p.Kind))
            {
                Release(p);
                Adopt(p, kind);
                return;
            }
        }
    }

    /// <summary>
    /// True when current is in the chain and is not its last entry, e.g. Ndi in {Ndi, Window} but
    /// not Window.
    /// </summary>
    private static bool HasFallback(CaptureKind[] chain, CaptureKind current)
    {
        int idx = Array.IndexOf(chain, current);
        return idx >= 0 && idx < chain.Length - 1;
    }

    private void Adopt(Pipeline p, CaptureKind kind)
    {
        p.Provider = _providers[kind];
        p.ProviderKind = kind;
        p.Version = 0;
        p.Missed = 0;
        Log.Info($"Captura {p.Kind}: usando {kind}");
    }

    private void Release(Pipeline p)
    {
        try { p.Provider?.Release(p.Kind); }
        catch (Exception ex) { Log.Error("Captura: error al liberar", ex); }
        p.Provider = null;
        p.ProviderKind = CaptureKind.None;
    }

    private void ReleaseAll(bool clearCooldowns)
    {
        if (_audioActive) ReleaseAudio();
        foreach (var p in _pipes)
        {
            Release(p);
            if (clearCooldowns)
            {
                p.Cooldown.Clear();
                p.LastProbe = DateTime.MinValue;
            }
        }
    }

    private void SetActive(CaptureKind kind)
    {
        // Exchange returns the old value, so the event fires only on an actual change; handler
        // exceptions are logged so they do not abort the tick.
        if (Interlocked.Exchange(ref _active, (int)kind) == (int)kind) return;
        try { ActiveKindChanged?.Invoke(kind); }
        catch (Exception ex) { Log.Error("ActiveKindChanged", ex); }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // The join waits at most 2 s; a capture thread still inside a tick keeps its providers,
        // bitmaps and encoders, which are then left to the process exit.
        try { if (_thread != null && !_thread.Join(2000)) return; } catch { }

        // Providers are released before they are disposed, and the OMT runtime is shut down only
        // after its provider.
        ReleaseAll(clearCooldowns: true);
        foreach (var provider in _providers.Values) provider.Dispose();
        OmtInterop.Shutdown();
        foreach (var p in _pipes) p.Dispose();
        _cts.Dispose();
    }

    public static (int Width, int Height) SizeOf(StreamKind kind)
        => Streams.IsInput(kind) ? (TileWidth, TileHeight) : (Width, Height);
}
