using System.Drawing;
using System.Runtime.InteropServices;
using MixSwitchBridge.Models;
using MixSwitchBridge.Services;

namespace MixSwitchBridge.Capture;

/// <summary>
/// Fuente NDI: recibe la salida MultiView del mezclador como vídeo (un solo receptor para
/// todos los carriles) y, aparte, una salida de mezcla como audio que se empuja a AudioHub.
/// </summary>
public sealed class NdiCaptureProvider : IFrameProvider, IAudioProvider
{
    private readonly SettingsStore _store;
    private readonly AudioHub _audioHub;   // <- el hilo NDI de audio empuja aquí

    private nint _finder = nint.Zero;
    private NdiMultiViewReceiver? _receiver;
    private NdiAudioReceiver? _audio;
    /// <summary>
    /// Streams currently held. The MultiView receiver lives while this set is non-empty, and a
    /// repeated acquire of one stream is undone by a single Release.
    /// </summary>
    private readonly HashSet<StreamKind> _acquired = [];
    private readonly object _gate = new();

    public NdiCaptureProvider(SettingsStore store, AudioHub audioHub)
    {
        _store = store;
        _audioHub = audioHub;
    }

    public CaptureKind Kind => CaptureKind.Ndi;
    public bool IsInstalled => NdiInterop.IsAvailable;
    public bool AudioReceiving { get { lock (_gate) return _audio?.IsReceiving == true; } }

    /// <summary>
    /// The finder's initial wait happens once per provider.
    /// </summary>
    private bool _finderWarmedUp;
    /// <summary>
    /// The index in AudioCandidates where the next audio search starts. It is kept across
    /// reconnects so the last working source is tried first.
    /// </summary>
    private int _audioCandidate;

    // Diagnóstico para no lanzar mil avisos iguales: la última vez que se listaron
    // las fuentes visibles.
    private DateTime _lastSourceDump = DateTime.MinValue;

    public bool TryAcquire(StreamKind stream)
    {
        // This is checked outside _gate; IsAvailable takes its own lock.
        if (!NdiInterop.IsAvailable) return false;
        lock (_gate)
        {
            try
            {
                if (_receiver is null)
                {
                    // Sin fuente visible en ese instante no se abre el receptor.
                    if (!CreateReceiver()) return false;
                }
                _receiver!.SetWanted(stream, true);
                _acquired.Add(stream);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("NDI: TryAcquire", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Crea el finder si falta y conecta el receptor MultiView a la fuente que casa con
    /// NdiMultiViewMatch.
    /// </summary>
    private bool CreateReceiver()
    {
        if (!EnsureFinder()) return false;
        // The source is chosen only when the receiver is created. Changing NdiMultiViewMatch takes
        // effect after every stream is released.
        if (!TryFindSource(_store.Current.NdiMultiViewMatch, out var source, out var sourceName)) return false;

        // Highest bandwidth is used because the tiles are cut from this one full MultiView frame.
        var recv = CreateNdiReceiver(source, "MixSwitch Bridge", NdiInterop.BandwidthHighest);
        if (recv == nint.Zero) return false;

        _receiver = new NdiMultiViewReceiver(recv, _store.Current);
        _receiver.Start();
        Log.Info($"NDI: receptor MultiView conectado a \"{sourceName}\"");
        return true;
    }

    public void Release(StreamKind stream)
    {
        NdiMultiViewReceiver? dying = null;
        lock (_gate)
        {
            // Releasing with no receiver is a no-op.
            if (_receiver is null) return;
            _receiver.SetWanted(stream, false);
            _acquired.Remove(stream);
            // The last release tears the receiver down. It is disposed after the lock is released
            // so other callers are not held while it shuts down.
            if (_acquired.Count == 0) { dying = _receiver; _receiver = null; }
        }
        dying?.Dispose();
    }

    /// <summary>
    /// Copia del carril desde el receptor MultiView.
    /// </summary>
    public bool TryGrab(StreamKind stream, Bitmap dest, ref long version)
    {
        NdiMultiViewReceiver? receiver;
        // The reference is taken under the lock, and the copy runs outside it so grabbing does not
        // hold _gate.
        lock (_gate) receiver = _receiver;
        return receiver is not null && receiver.TryCopy(stream, dest, ref version);
    }

    /// <summary>
    /// Candidatos de audio: NdiAudioMatch si está puesto; si no, la fuente del MultiView y
    /// las salidas 1, 3 y 4 de vMix, sin vacíos ni repetidos. Se prueba una y, si no da
    /// muestras en 4 s, la siguiente (AudioWatchdog).
    /// </summary>
    private string[] AudioCandidates()
    {
        var explicit_ = _store.Current.NdiAudioMatch;
        // An explicit match is the only candidate, so the watchdog only warns and never rotates.
        if (!string.IsNullOrWhiteSpace(explicit_)) return [explicit_.Trim()];
        // Case-insensitive de-duplication mirrors the case-insensitive matching in TryFindSource.
        return new[]
        {
            _store.Current.NdiMultiViewMatch,
            "vMix - Output 1",
            "vMix - Output 3",
            "vMix - Output 4",
        }
        .Where(c => !string.IsNullOrWhiteSpace(c))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();
    }

    /// <summary>
    /// Abre el receptor de AUDIO (ancho de banda solo audio) contra el primer candidato
    /// visible, empezando por el último que se usó, y empuja a AudioHub.
    /// Devuelve false si todavía no hay fuente o NDI no está disponible.
    /// </summary>
    public bool TryAcquireAudio()
    {
        if (!NdiInterop.IsAvailable) return false;
        lock (_gate)
        {
            // An existing receiver counts as acquired even if silent; AudioWatchdog handles
            // silence.
            if (_audio is not null) return true;
            try
            {
                if (!EnsureFinder()) return false;
                var candidates = AudioCandidates();
                for (int k = 0; k < candidates.Length; k++)
                {
                    // The search wraps around from the remembered index. With 3 candidates and
                    // index 2, it tries 2, 0, then 1.
                    var idx = (_audioCandidate + k) % candidates.Length;
                    if (!TryFindSource(candidates[idx], out var source, out var sourceName)) continue;
                    var recv = CreateNdiReceiver(source, "MixSwitch Bridge Audio", NdiInterop.BandwidthAudioOnly);
                    if (recv == nint.Zero) continue;
                    _audioCandidate = idx;
                    _audio = new NdiAudioReceiver(recv, _audioHub, sourceName);
                    _audio.Start();
                    Log.Info($"NDI: receptor de audio conectado a \"{sourceName}\" (salida {_audioHub.SampleRate} Hz, estéreo 16 bits)");
                    return true;
                }
                DumpSources($"NDI audio: ninguna fuente coincide con [{string.Join(" | ", candidates)}]");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("NDI: TryAcquireAudio", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Vigilante de audio: si el receptor lleva 4 s conectado y NUNCA entregó una muestra,
    /// lo suelta y pasa al siguiente candidato; con un solo candidato solo avisa una vez.
    /// Devuelve true si no hay receptor o si se ha soltado.
    /// </summary>
    public bool AudioWatchdog()
    {
        NdiAudioReceiver? dying = null;
        lock (_gate)
        {
            var a = _audio;
            if (a is null) return true;        // conectando: sin nada que vigilar
            if (a.HasEverReceived) return false;
            // StartedTicks is set when the receiver is constructed, so this gives every new
            // candidate its own 4 s.
            if (Environment.TickCount64 - a.StartedTicks < 4000) return false;   // le damos 4 s a la primera
            var candidates = AudioCandidates();
            if (candidates.Length <= 1)
            {
                // Sin alternativas no se gira nada, pero SÍ se avisa.
                if (!a.NoAudioWarned)
                {
                    a.NoAudioWarned = true;
                    Log.Warn($"NDI audio: sin muestras en \"{a.SourceName}\" tras 4 s. Comprueba que vMix emita audio por esa salida NDI o cambia NdiAudioMatch.");
                    DumpSources("NDI audio");
                }
                return false;
            }
            // Sin audio: se prueba la siguiente salida de mezcla (distinta fuente).
            Log.Warn($"NDI audio: sin muestras en \"{a.SourceName}\" tras 4 s; se prueba la siguiente fuente.");
            DumpSources("NDI audio");
            // The next TryAcquireAudio starts at the following candidate. With 3 candidates, index
            // 2 wraps to 0.
            _audioCandidate = (_audioCandidate + 1) % candidates.Length;
            dying = a;
            _audio = null;
        }
        dying.Dispose();        // fuera del lock: Dispose espera al hilo receptor
        return true;
    }

    public void ReleaseAudio()
    {
        NdiAudioReceiver? dying;
        // The receiver is detached under the lock and disposed outside it, for the same reason as
        // in AudioWatchdog.
        lock (_gate) { dying = _audio; _audio = null; }
        dying?.Dispose();
    }

    /// <summary>
    /// Lista en el log las fuentes que el finder ve ahora mismo, para diagnosticar a
    /// simple vista por qué no engancha (p. ej. nombres distintos a los esperados o
    /// ninguna visible). Con throttle de 30 s para no ahogar el log en el mismo mensaje.
    /// </summary>
    private void DumpSources(string prefix)
    {
        // In the code shown, this is only called while _gate is held, so the throttle field is not
        // raced.
        if (DateTime.UtcNow - _lastSourceDump < TimeSpan.FromSeconds(30)) return;
        _lastSourceDump = DateTime.UtcNow;
        var list = new List<string>();
        if (_finder != nint.Zero)
        {
            var ptr = NdiInterop.FindGetCurrentSources(_finder, out uint count);
            int size = Marshal.SizeOf<NdiInterop.Source>();
            // Entries are read as consecutive Source structs. A zero pointer yields an empty list.
            for (int i = 0; ptr != nint.Zero && i < count; i++)
            {
                var s = Marshal.PtrToStructure<NdiInterop.Source>(ptr + i * size);
                list.Add(Marshal.PtrToStringUTF8(s.Name) ?? "?");
            }
        }
        Log.Warn($"{prefix}. Fuentes NDI visibles: {(list.Count == 0 ? "(ninguna)" : string.Join(" | ", list))}");
    }

    /// <summary>Recibe una fuente NDI concreta con su propio ancho de banda y nombre.</summary>
    private static nint CreateNdiReceiver(NdiInterop.Source source, string name, int bandwidth)
    {
        // The SDK takes UTF-8 strings. This buffer is freed in finally whether the create succeeds
        // or throws.
        nint recvName = Marshal.StringToCoTaskMemUTF8(name);
        try
        {
            // The Source struct is copied by value, but its Name and Url pointers come from the
            // finder. The finder is destroyed only in Dispose, after both receivers.
            var create = new NdiInterop.RecvCreateV3
            {
                SourceToConnectTo = source,
                ColorFormat = NdiInterop.ColorFormatBgrxBgra,
                Bandwidth = bandwidth,
                AllowVideoFields = 0,
                RecvName = recvName,
            };
            return NdiInterop.RecvCreate3(ref create);
        }
        finally { Marshal.FreeCoTaskMem(recvName); }
    }

    private bool EnsureFinder()
    {
        if (_finder != nint.Zero) return true;
        // Local sources are included so a mixer running on this machine is found.
        var settings = new NdiInterop.FindCreate { ShowLocalSources = 1 };
        _finder = NdiInterop.FindCreate2(ref settings);
        return _finder != nint.Zero;
    }

    /// <summary>
    /// Busca la fuente NDI cuyo nombre contiene <paramref name="match"/> (sin distinguir
    /// mayúsculas) y entrega una copia de su struct nativo; si hay varias, se prefiere la
    /// emitida desde esta máquina.
    /// </summary>
    private bool TryFindSource(string match, out NdiInterop.Source source, out string name)
    {
        source = default;
        name = "";
        if (string.IsNullOrWhiteSpace(match)) return false;

        // La primera consulta espera hasta 500 ms a que el finder descubra fuentes.
        if (!_finderWarmedUp)
        {
            // Only the first search waits, and its result is ignored. Later calls read whatever
            // the finder has found by then, so a late source is picked up on a later attempt.
            NdiInterop.FindWaitForSources(_finder, 500);
            _finderWarmedUp = true;
        }

        IntPtr ptr = NdiInterop.FindGetCurrentSources(_finder, out uint count);
        if (ptr == nint.Zero || count == 0) return false;

        int size = Marshal.SizeOf<NdiInterop.Source>();
        var local = Environment.MachineName;
        int best = -1;
        for (int i = 0; i < count; i++)
        {
            var candidate = Marshal.PtrToStructure<NdiInterop.Source>(ptr + i * size);
            var candidateName = Marshal.PtrToStringUTF8(candidate.Name) ?? "";
            if (!candidateName.Contains(match, StringComparison.OrdinalIgnoreCase)) continue;
            // Se prefiere la fuente cuyo nombre empieza por el de esta máquina.
            int score = candidateName.StartsWith(local, StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            // The strict comparison keeps the first match at each score. So the result is the
            // first local match, or the first remote one if no match is local.
            if (score > best) { best = score; source = candidate; name = candidateName; }
        }
        return best >= 0;
    }

    public void Dispose()
    {
        NdiMultiViewReceiver? receiver;
        NdiAudioReceiver? audio;
        // Everything is detached under the lock and the receivers are disposed outside it. The
        // finder is destroyed last, after both receivers are gone.
        lock (_gate) { receiver = _receiver; audio = _audio; _receiver = null; _audio = null; _acquired.Clear(); }
        receiver?.Dispose();
        audio?.Dispose();
        lock (_gate)
        {
            if (_finder != nint.Zero)
            {
                try { NdiInterop.FindDestroy(_finder); } catch { /* cerrando */ }
                _finder = nint.Zero;
            }
        }
    }
}
