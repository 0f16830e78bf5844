using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using MixSwitchBridge.Models;
using MixSwitchBridge.Services;
using Application = System.Windows.Application;
using GDI = System.Drawing;
using SWF = System.Windows.Forms;
using SWM = System.Windows.Media;

namespace MixSwitchBridge.Capture;

// ======================================================================
// --- MultiView NDI: receptor -> MultiViewSlicer ---
// ======================================================================
internal sealed class NdiMultiViewReceiver : IDisposable
{
    private readonly IntPtr _recv;
    private readonly Thread _thread;
    private readonly MultiViewSlicer _slicer;
    private volatile bool _run = true;

    public NdiMultiViewReceiver(IntPtr recv, AppSettings settings)
    {
        _recv = recv;
        _slicer = new MultiViewSlicer(settings);
        _thread = new Thread(Loop) { IsBackground = true, Name = "NDI-MultiView", Priority = ThreadPriority.BelowNormal };
    }

    public void Start() => _thread.Start();

    public void SetWanted(StreamKind kind, bool wanted) => _slicer.SetWanted(kind, wanted);

    public bool TryCopy(StreamKind kind, Bitmap dest, ref long version) => _slicer.TryCopy(kind, dest, ref version);

    private void Loop()
    {
        while (_run)
        {
            NdiInterop.VideoFrameV2 v = default;
            int type;
            // The 250 ms timeout bounds how long the loop takes to notice _run going false, which
            // is well inside the 2000 ms join in Dispose.
            try { type = NdiInterop.RecvCaptureV2(_recv, ref v, IntPtr.Zero, IntPtr.Zero, 250); }
            catch (Exception ex) { Log.Error("NDI: capture", ex); break; }
            // Format32bppRgb ignores the fourth byte, so BGRX and BGRA frames are read the same
            // way.
            if (type == 1)   // vídeo
            {
                try
                {
                    // BGRX (0x58524742) o BGRA (0x41524742)
                    if ((v.FourCC == 0x58524742 || v.FourCC == 0x41524742) &&
                        v.Data != IntPtr.Zero && v.Xres > 0 && v.Yres > 0 && _slicer.PrepareFrame())
                    {
                        // BGRA/BGRX: fila top→bottom, B,G,R,X|A.
                        using var bmp = new Bitmap(v.Xres, v.Yres, v.LineStrideInBytes, PixelFormat.Format32bppRgb, v.Data);
                        // The Bitmap wraps the SDK buffer without copying it, and that buffer is
                        // freed in the finally below. StoreFrame must therefore take what it needs
                        // before returning.
                        _slicer.StoreFrame(bmp);
                    }
                }
                catch (Exception ex) { Log.Warn("NDI: fotograma descartado", ex); }
                finally { NdiInterop.RecvFreeVideoV2(_recv, ref v); }
            }
            else if (type == 4)
            {
                // For result type 4, the loop pauses 100 ms before polling again.
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        _run = false;
        if (_thread.IsAlive && !_thread.Join(2000))
        {
            // El hilo ignora la señal (se queda bloqueado en la red): destruir
            // el receptor aquí sería un use-after-free. Se deja intacto.
            Log.Warn("NDI: el hilo receptor no terminó a tiempo; se deja el receptor sin destruir", null);
            // The slicer is left undisposed as well, because the stuck thread may still reach
            // StoreFrame if its capture call returns later.
            return;
        }
        // The receiver is destroyed only after the thread has exited, so no capture call can be
        // using it.
        try { NdiInterop.RecvDestroy(_recv); } catch { }
        _slicer.Dispose();
    }
}

// ======================================================================
// --- Audio OMT: receptor -> AudioHub (sin soporte en el SDK NDI) ---
// ======================================================================
internal sealed class OmtAudioReceiver : IDisposable
{
    private readonly IntPtr _recv;
    private readonly Thread _thread;
    private readonly AudioConverter _converter;
    private readonly int _outRate;
    /// <summary>
    /// This starts far in the past so that IsReceiving is false until the first frame arrives. With
    /// a positive tick count, the difference is at least 1,000,000 ms, well over the 2000 ms
    /// window.
    /// </summary>
    private long _lastFrameTicks = -1_000_000;
    private long _frames;
    public string SourceName { get; }
    /// <summary>Ticks de creación del receptor (el vigilante de audio mira si lleva más de 4 s sordo).</summary>
    public long StartedTicks { get; } = Environment.TickCount64;
    /// <summary>Si ha llegado alguna trama de audio (una vez es inmune al vigilante de audio).</summary>
    public bool HasEverReceived => Interlocked.Read(ref _frames) > 0;
    /// <summary>Si ya se ha avisado de que no llega audio, para no repetir el aviso a cada vuelta del watchdog.</summary>
    public bool NoAudioWarned { get; set; }
    private volatile bool _run = true;

    public OmtAudioReceiver(IntPtr recv, AudioHub hub, string sourceName)
    {
        _recv = recv;
        SourceName = sourceName;
        _outRate = hub.SampleRate;
        _converter = new AudioConverter(hub);
        _thread = new Thread(Loop) { IsBackground = true, Name = "OMT-Audio", Priority = ThreadPriority.AboveNormal };
    }

    /// <summary>
    /// This is true only if a frame arrived within the last 2000 ms.
    /// </summary>
    public bool IsReceiving => Environment.TickCount64 - Interlocked.Read(ref _lastFrameTicks) < 2000;
    public void Start() => _thread.Start();

    private void Loop()
    {
        while (_run)
        {
            IntPtr framePtr;
            try { framePtr = OmtInterop.Receive(_recv, OmtInterop.FrameTypeAudio, 100); }
            catch (Exception ex) { Log.Error("OMT: receive (audio)", ex); break; }
            // A zero pointer means nothing arrived within 100 ms. The loop re-checks _run, so
            // stopping takes roughly one timeout.
            if (framePtr == IntPtr.Zero) continue;
            try
            {
                var f = Marshal.PtrToStructure<OmtInterop.MediaFrame>(framePtr);
                // Blocks with no data, no samples or no channels are dropped before they count as
                // received, so they do not keep IsReceiving true.
                if (f.Type != OmtInterop.FrameTypeAudio || f.Data == IntPtr.Zero ||
                    f.SamplesPerChannel <= 0 || f.Channels <= 0)
                    continue;
                Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
                // Only the first accepted frame gets a count of 1, so the source format is logged
                // once per receiver and not per block.
                if (Interlocked.Increment(ref _frames) == 1)
                {
                    Log.Info($"Audio OMT activo: {f.SampleRate} Hz, {f.Channels} canales (fuente \"{SourceName}\")");
                    if (f.SampleRate != _outRate) Log.Info($"Audio OMT: se remuestrea de {f.SampleRate} Hz a {_outRate} Hz");
                    if (f.Channels != 2)
                        Log.Info($"Audio OMT: la fuente trae {f.Channels} canales; se emiten los canales 1 y 2 como estéreo");
                }
                // Audio planar de 32 bits: stride = samples*4.
                _converter.Push(f.Data, f.SamplesPerChannel, f.Channels, f.SampleRate, f.SamplesPerChannel * 4);
            }
            catch (Exception ex) { Log.Warn("OMT: bloque de audio descartado", ex); }
        }
    }

    public void Dispose()
    {
        _run = false;
        // Mismo criterio que el vídeo: nada de liberar el receptor bajo un
        // receive potencialmente bloqueado en red.
        if (_thread.IsAlive && !_thread.Join(2000))
            Log.Warn("OMT audio: el hilo receptor no terminó a tiempo; se deja el receptor sin destruir", null);
        else
            try { OmtInterop.ReceiveDestroy(_recv); } catch { }
    }
}

// ======================================================================
// --- Proveedor OMT (vMix Output-MultiView sobre Open Media Transport) ---
// ======================================================================
/// <summary>
/// Fuente MultiView por Open Media Transport: mismo recortador que NDI, con
/// el SDK libomt cargado en tiempo de ejecución.
/// </summary>
public sealed class OmtCaptureProvider : IFrameProvider, IDisposable, IAudioProvider
{
    private readonly SettingsStore _store;
    private readonly AudioHub _audioHub;
    private OmtMultiViewReceiver? _receiver;
    private OmtAudioReceiver? _audio;
    private readonly object _gate = new();
    private readonly HashSet<StreamKind> _acquired = new();
    private DateTime _lastSourceDump = DateTime.MinValue;
    /// <summary>
    /// This is changed only while holding _gate.
    /// </summary>
    private int _audioCandidate;   // índice rotativo entre las fuentes candidatas de audio

    public CaptureKind Kind => CaptureKind.Omt;
    public bool IsInstalled => OmtInterop.IsAvailable;

    public OmtCaptureProvider(SettingsStore store, AudioHub audioHub)
    {
        _store = store;
        _audioHub = audioHub;
        // La ruta configurada (fichero o directorio) es la primera candidata al buscar el SDK.
        OmtInterop.Configure(store.Current.OmtLibraryPath);
    }

    public bool TryAcquire(StreamKind stream)
    {
        // This is checked before taking the lock, so a missing SDK fails fast without contending
        // for the gate.
        if (!OmtInterop.IsAvailable) return false;
        lock (_gate)
        {
            try
            {
                // One receiver is created lazily on the first acquire and then shared by every
                // stream.
                if (_receiver is null && !CreateReceiver()) return false;
                _receiver!.SetWanted(stream, true);
                // The set makes repeated acquires of the same stream count once, so one Release
                // per stream is enough to reach zero and close the receiver.
                _acquired.Add(stream);
                return true;
            }
            catch (Exception ex)
            {
                // DllNotFound si libomt.dll no está; EntryPointNotFound si la
                // versión no exporta la función. Convive con otros proveedores.
                Log.Error("OMT: TryAcquire", ex);
                return false;
            }
        }
    }

    private bool CreateReceiver()
    {
        if (!TryFindSource(_store.Current.OmtMultiViewMatch, out string address, out string name))
        {
            DumpSources("OMT: no se encuentra la fuente del MultiView [" + _store.Current.OmtMultiViewMatch + "]");
            return false;
        }
        var recv = OmtInterop.ReceiveCreate(address, OmtInterop.FrameTypeVideo, OmtInterop.PreferredBgra, OmtInterop.ReceiveFlagsNone);
        if (recv == IntPtr.Zero)
        {
            Log.Warn("OMT: omt_receive_create falló para \"" + name + "\"", null);
            return false;
        }
        _receiver = new OmtMultiViewReceiver(recv, _store.Current);
        _receiver.Start();
        Log.Info("OMT: receptor MultiView conectado a \"" + name + "\"");
        return true;
    }

    /// <summary>
    /// Disposal is deferred until after the lock for the same reason as in AudioWatchdog: the
    /// receiver's Dispose can block on a thread join.
    /// </summary>
    public void Release(StreamKind stream)
    {
        OmtMultiViewReceiver? old = null;
        lock (_gate)
        {
            if (_receiver is null) return;
            _receiver.SetWanted(stream, false);
            _acquired.Remove(stream);
            // Sin streams pedidos se cierra el receptor.
            if (_acquired.Count == 0) { old = _receiver; _receiver = null; }
        }
        old?.Dispose();
    }

    public bool TryGrab(StreamKind stream, GDI.Bitmap dest, ref long version)
    {
        OmtMultiViewReceiver? r;
        // Only the reference is read under the gate. The copy itself runs outside it, so grabbing
        // frames does not hold up acquire or release.
        lock (_gate) r = _receiver;
        return r is not null && r.TryCopy(stream, dest, ref version);
    }

    /// <summary>
    /// Candidatas para el AUDIO: cuando se configura a mano, SOLO esa; si no,
    /// la MultiView y luego las salidas 1, 3 y 4 de vMix (sin vacías ni
    /// repetidas).
    /// </summary>
    private string[] AudioCandidates()
    {
        string configured = _store.Current.OmtAudioMatch;
        if (!string.IsNullOrWhiteSpace(configured)) return new[] { configured.Trim() };
        // With no manual setting, up to four names are tried. Blank entries are dropped, and a
        // MultiView match equal to one of the output names (ignoring case) appears only once.
        return new[]
        {
            _store.Current.OmtMultiViewMatch,
            "vMix - Output 1", "vMix - Output 3", "vMix - Output 4",
        }.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public bool TryAcquireAudio()
    {
        if (!OmtInterop.IsAvailable) return false;
        lock (_gate)
        {
            if (_audio is not null) return true;
            try
            {
                var candidates = AudioCandidates();
                for (int n = 0; n < candidates.Length; n++)
                {
                    // The search starts at the remembered candidate and wraps around. With 3
                    // candidates and _audioCandidate = 2, the order tried is 2, 0, 1.
                    int idx = (_audioCandidate + n) % candidates.Length;
                    if (!TryFindSource(candidates[idx], out string address, out string name)) continue;
                    var recv = OmtInterop.ReceiveCreate(address, OmtInterop.FrameTypeAudio, 0, OmtInterop.ReceiveFlagsNone);
                    if (recv == IntPtr.Zero) continue;
                    // The index of the source that connected is kept so that the watchdog advances
                    // from it.
                    _audioCandidate = idx;
                    _audio = new OmtAudioReceiver(recv, _audioHub, name);
                    _audio.Start();
                    Log.Info($"OMT: receptor de audio conectado a \"{name}\" (salida {_audioHub.SampleRate} Hz, estéreo 16 bits)");
                    return true;
                }
                DumpSources("OMT audio: ninguna fuente coincide con [" + string.Join(" | ", candidates) + "]");
                return false;
            }
            catch (Exception ex) { Log.Error("OMT: TryAcquireAudio", ex); return false; }
        }
    }

    /// <summary>
    /// Sin audio en 4 s (en la fuente elegida y <b>sin haber llegado ni una sola
    /// trama</b>): a la siguiente candidata. Una vez que ha llegado audio de una
    /// fuente, <b>no</b> se cambia de fuente.
    /// </summary>
    /// <returns>true si se ha cerrado el receptor (o no lo hay) y hay que volver a pedir audio.</returns>
    public bool AudioWatchdog()
    {
        OmtAudioReceiver old;
        lock (_gate)
        {
            var a = _audio;
            // With no receiver, true tells the caller to call TryAcquireAudio again.
            if (a is null) return true;
            // Once a single frame has arrived, this receiver is never switched by the watchdog
            // again, even if the audio later stops.
            if (a.HasEverReceived) return false;   // ya llegó audio una vez: a partir de aquí no se vigila
            // The 4 s countdown runs from receiver creation, not from the last frame.
            if (Environment.TickCount64 - a.StartedTicks < 4000) return false;
            var candidates = AudioCandidates();
            // With zero or one candidate there is nothing to rotate to, so the receiver stays open
            // and the warning is issued only once.
            if (candidates.Length <= 1)
            {
                if (!a.NoAudioWarned)
                {
                    a.NoAudioWarned = true;
                    Log.Warn("OMT audio: sin muestras en \"" + a.SourceName + "\" tras 4 s. Comprueba que vMix emita audio por esa salida OMT o cambia OmtAudioMatch.", null);
                    DumpSources("OMT audio");
                }
                return false;   // con una sola candidata no se cierra el receptor
            }
            Log.Warn("OMT audio: sin muestras en \"" + a.SourceName + "\" tras 4 s; se prueba la siguiente fuente.", null);
            DumpSources("OMT audio");
            // The index may be past the end if the candidate list changed since the last acquire,
            // and the modulo brings it back into range. With 3 candidates, a silent receiver on 0
            // moves the index to 1, and the next TryAcquireAudio tries 1, 2, 0.
            _audioCandidate = (_audioCandidate + 1) % candidates.Length;
            old = a;
            _audio = null;
        }
        // Disposal happens outside the gate because it can wait up to 2 s joining the receive
        // thread, and holding _gate that long would block TryAcquire and TryGrab.
        old.Dispose();
        return true;    // el llamador vuelve a llamar a TryAcquireAudio
    }

    public void ReleaseAudio()
    {
        OmtAudioReceiver? a;
        lock (_gate) { a = _audio; _audio = null; }
        a?.Dispose();
    }

    /// <summary>
    /// Resuelve la fuente OMT que casa con el patrón: una dirección omt:// se usa
    /// tal cual; si no, entre las fuentes descubiertas que la contienen se
    /// prefieren las de esta máquina.
    /// </summary>
    private static bool TryFindSource(string match, out string address, out string name)
    {
        // The out values are set to an empty string on every failure path.
        address = name = "";
        if (string.IsNullOrWhiteSpace(match)) return false;
        match = match.Trim();
        if (match.StartsWith("omt://", StringComparison.OrdinalIgnoreCase))
        { address = name = match; return true; }
        string myName = Environment.MachineName;
        int best = -1;
        foreach (string s in OmtInterop.DiscoverSources())
        {
            if (!s.Contains(match, StringComparison.OrdinalIgnoreCase)) continue;
            // A source whose name starts with this machine's name outranks any other. Because the
            // comparison is strict, the first source found at a given rank is kept over later ones
            // of the same rank.
            int rank = s.StartsWith(myName, StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            if (rank > best) { best = rank; address = name = s; }
        }
        return best >= 0;
    }

    private void DumpSources(string prefix)
    {
        // Logging is limited to once every 30 s. The MinValue start means the first call always
        // logs.
        if (DateTime.UtcNow - _lastSourceDump < TimeSpan.FromSeconds(30)) return;
        _lastSourceDump = DateTime.UtcNow;
        var sources = OmtInterop.DiscoverSources();
        Log.Warn(prefix + ". Fuentes OMT visibles: " + (sources.Count == 0 ? "(ninguna; el descubrimiento puede tardar unos segundos)" : string.Join(" | ", sources)), null);
    }

    public void Dispose()
    {
        // Bajo el gate: TryAcquire/ReleaseAudio pueden estar tocando estos
        // campos desde otros hilos al abrir o cerrar la app.
        OmtMultiViewReceiver? r;
        OmtAudioReceiver? a;
        // The fields are cleared under the gate and disposed outside it, so the receivers' thread
        // joins do not hold the lock.
        lock (_gate) { r = _receiver; a = _audio; _receiver = null; _audio = null; _acquired.Clear(); }
        r?.Dispose();
        a?.Dispose();
    }
}

// ----------------------------------------------------------------------
//  SDK libomt.dll por P/Invoke — API C "omt".
//
//  La DLL se busca en tiempo de ejecución: config OmtLibraryPath >
//  $MIXSWITCH_OMT_DIR > carpeta de la app > Program Files > vMix > PATH.
// ----------------------------------------------------------------------
internal static partial class OmtInterop
{
    internal const string LibName = "libomt";
    private const string Lib = LibName;
    private const string FileName = "libomt.dll";

    private static readonly object InitGate = new();
    private static readonly object DiscoveryGate = new();
    private static string _configuredPath = "";
    private static bool _tried, _available, _loaded, _loggedMissing;
    private static DateTime _nextRetryUtc = DateTime.MinValue;

    /// <summary>
    /// This runs before the first use of any member of the class, including the imports below.
    /// </summary>
    static OmtInterop()
    {
        NativeLibraries.EnsureRegistered();
    }

    /// <summary>
    /// Surrounding spaces and then quotes are stripped, so a pasted quoted path works. Null becomes
    /// an empty string, which disables this candidate.
    /// </summary>
    public static void Configure(string? path) { lock (InitGate) _configuredPath = path?.Trim().Trim('"') ?? ""; }

    /// <summary>
    /// OMT no tiene función de inicialización: "disponible" significa que libomt se enlaza.
    /// Un éxito se conserva; tras un fallo no se vuelve a probar hasta pasados 30 s.
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            lock (InitGate)
            {
                if (_available) return true;
                if (_tried && DateTime.UtcNow < _nextRetryUtc) return false;
                _tried = true;
                _nextRetryUtc = DateTime.UtcNow.AddSeconds(30);
                try
                {
                    // Prelink binds the import, which runs the resolver and ResolveLibrary.
                    Marshal.Prelink(typeof(OmtInterop).GetMethod(nameof(Receive))!);
                    _loaded = _available = true;
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
                {
                    if (!_loggedMissing)
                    {
                        _loggedMissing = true;
                        Log.Info("Runtime OMT no encontrado (libomt.dll + libvmx.dll); se usará captura de ventana");
                    }
                }
                return _available;
            }
        }
    }

    /// <summary>
    /// Carga la primera libomt.dll que exista entre las candidatas (antes, si
    /// está a su lado, libvmx.dll). IntPtr.Zero si no se encuentra ninguna.
    /// </summary>
    internal static nint ResolveLibrary()
    {
        foreach (string path in CandidatePaths())
        {
            try
            {
                if (!File.Exists(path)) continue;
                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    string dependency = Path.Combine(dir, "libvmx.dll");
                    // A libvmx.dll sitting next to the candidate is loaded first. A failed load
                    // here is ignored, and only the libomt load decides the result.
                    if (File.Exists(dependency)) NativeLibrary.TryLoad(dependency, out _);
                }
                if (NativeLibrary.TryLoad(path, out nint handle))
                {
                    Log.Info("Runtime OMT cargado: " + path);
                    return handle;
                }
            }
            catch (Exception ex) { Log.Warn("OMT: no se pudo cargar " + path, ex); }
        }
        return IntPtr.Zero;
    }

    // Candidatos en orden de preferencia. Algunas entradas pueden no existir.
    private static IEnumerable<string> CandidatePaths()
    {
        // The path is copied under the lock at first enumeration because the iterator runs lazily,
        // possibly after Configure has changed it.
        string pinned; lock (InitGate) pinned = _configuredPath;

        // 1) Ruta configurada por el usuario (fichero o el directorio que lo contiene)
        if (!string.IsNullOrWhiteSpace(pinned))
            yield return pinned.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? pinned : Path.Combine(pinned, FileName);

        // 1b) Directorio indicado por variable de entorno
        string envDir = Environment.GetEnvironmentVariable("MIXSWITCH_OMT_DIR");
        if (!string.IsNullOrWhiteSpace(envDir))
            yield return Path.Combine(envDir.Trim().Trim('"'), FileName);

        // 2) Misma carpeta que el ejecutable
        var appDir = AppContext.BaseDirectory;      // no Process.MainModule: eso saca el apphost de dotnet.exe si corres dotnet run
        yield return Path.Combine(appDir, FileName);
        foreach (var sub in new[] { "omt", "lib", "libs" })
            yield return Path.Combine(appDir, sub, FileName);

        // 3) Instalaciones conocidas
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        foreach (var root in new[] { pf, pfx86 })
        {
            yield return Path.Combine(root, "OMT", FileName);
            yield return Path.Combine(root, "Open Media Transport", FileName);
        }
        // 3b) Carpetas de los vMix en ejecución y, después, sus carpetas de instalación.
        foreach (var dir in NdiInterop.RunningVMixDirectories())
            yield return Path.Combine(dir, FileName);
        yield return Path.Combine(pfx86, "vMix", FileName);
        yield return Path.Combine(pf, "vMix", FileName);

        // 4) En el PATH
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string p;
            try { p = Path.Combine(dir.Trim('"'), FileName); } catch { continue; }
            yield return p;
        }
    }

    // ------------------------------------------------------------------
    //  Trama devuelta por omt_receive.
    // ------------------------------------------------------------------
    [StructLayout(LayoutKind.Sequential)]
    public struct MediaFrame
    {
        /// <summary>
        /// Field order and types must match the native frame layout exactly, since PtrToStructure
        /// copies by position. Sequential layout also pads before the long Timestamp, so inserting
        /// or reordering fields shifts every later field.
        /// </summary>
        public int Type;            // FrameTypeVideo / FrameTypeAudio
        public long Timestamp;
        public int Codec;           // CodecBgra / CodecFpa1
        public int Width;
        public int Height;
        public int Stride;          // bytes por fila del vídeo sin comprimir
        public int Flags;
        public int FrameRateN;
        public int FrameRateD;
        public float AspectRatio;
        public int ColorSpace;
        public int SampleRate;
        public int Channels;
        public int SamplesPerChannel;
        public IntPtr Data;
        public int DataLength;
        public IntPtr CompressedData;
        public int CompressedLength;
        public IntPtr FrameMetadata;
        public int FrameMetadataLength;
    }

    public const int FrameTypeVideo = 2;
    public const int FrameTypeAudio = 4;
    /// <summary>Vídeo BGRA de 8 bits ("BGRA").</summary>
    public const int CodecBgra = 0x41524742;
    /// <summary>Audio planar en coma flotante de 32 bits ("FPA1").</summary>
    public const int CodecFpa1 = 0x31415046;
    /// <summary>Preferencia de formato de omt_receive_create: UYVY.</summary>
    public const int PreferredUyvy = 0;
    /// <summary>Preferencia de formato de omt_receive_create: BGRA.</summary>
    public const int PreferredBgra = 2;

    /// <summary>Flags de omt_receive_create: ninguno.</summary>
    public const int ReceiveFlagsNone = 0;

    // API C "omt" (libomt.dll): omt_receive_create/destroy, omt_receive,
    // omt_discovery_getaddresses y omt_shutdown.
    [DllImport(Lib, EntryPoint = "omt_discovery_getaddresses")]
    private static extern nint DiscoveryGetAddresses(out int count);
    [DllImport(Lib, EntryPoint = "omt_receive_create")]
    public static extern nint ReceiveCreate([MarshalAs(UnmanagedType.LPUTF8Str)] string address, int frameTypes, int format, int flags);
    [DllImport(Lib, EntryPoint = "omt_receive_destroy")]
    public static extern void ReceiveDestroy(nint instance);
    [DllImport(Lib, EntryPoint = "omt_receive")]
    public static extern nint Receive(nint instance, int frameTypes, int timeoutMilliseconds);
    [DllImport(Lib, EntryPoint = "omt_shutdown")]
    private static extern void ShutdownNative();

    // ------------------------------------------------------------------
    //  Descubrimiento: nombres de las fuentes OMT visibles.
    // ------------------------------------------------------------------
    public static List<string> DiscoverSources()
    {
        var result = new List<string>();
        // Discovery runs one call at a time, and each string is copied into managed memory before
        // the lock is released.
        lock (DiscoveryGate)
        {
            // omt_discovery_getaddresses devuelve un char** + conteo; los
            // punteros apuntan a memoria interna de la DLL: se copian a
            // string sin liberarlos.
            nint array = DiscoveryGetAddresses(out int count);
            // A null array or a count of zero or less yields an empty list.
            if (array == IntPtr.Zero || count <= 0) return result;
            for (int i = 0; i < count; i++)
            {
                // The array holds count native pointers back to back. The i-th pointer is at i *
                // IntPtr.Size, which is offset 24 for i = 3 in a 64-bit process.
                nint p = Marshal.ReadIntPtr(array, i * IntPtr.Size);
                string? s = p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);
                if (!string.IsNullOrWhiteSpace(s)) result.Add(s);
            }
        }
        return result;
    }

    // ------------------------------------------------------------------
    public static void Shutdown()
    {
        lock (InitGate)
        {
            // This does nothing unless the library was marked as loaded. The flags are reset so
            // later calls see OMT as unavailable.
            if (!_loaded) return;
            try { ShutdownNative(); } catch (Exception ex) { Log.Warn("OMT: omt_shutdown", ex); }
            _loaded = false;
            _available = false;
        }
    }
}

/// <summary>
/// Receptor MultiView por OMT: pide BGRA a omt_receive_create y reutiliza el
/// MultiViewSlicer de NDI.
/// </summary>
internal sealed class OmtMultiViewReceiver : IDisposable
{
    private readonly IntPtr _recv;
    private readonly Thread _thread;
    private readonly MultiViewSlicer _slicer;
    /// <summary>
    /// This flag is touched only by the receive thread.
    /// </summary>
    private bool _loggedCodec;
    private volatile bool _run = true;

    public OmtMultiViewReceiver(IntPtr recv, AppSettings settings)
    {
        _recv = recv;
        _slicer = new MultiViewSlicer(settings);
        _thread = new Thread(Loop) { IsBackground = true, Name = "OMT-MultiView", Priority = ThreadPriority.BelowNormal };
    }

    public void Start() => _thread.Start();

    public void SetWanted(StreamKind kind, bool wanted) => _slicer.SetWanted(kind, wanted);

    public bool TryCopy(StreamKind kind, Bitmap dest, ref long version) => _slicer.TryCopy(kind, dest, ref version);

    private void Loop()
    {
        while (_run)
        {
            IntPtr framePtr;
            try { framePtr = OmtInterop.Receive(_recv, OmtInterop.FrameTypeVideo, 250); }
            catch (Exception ex) { Log.Error("OMT: receive (vídeo)", ex); break; }
            if (framePtr == IntPtr.Zero) continue;
            try
            {
                var f = Marshal.PtrToStructure<OmtInterop.MediaFrame>(framePtr);
                if (f.Type != OmtInterop.FrameTypeVideo || f.Data == IntPtr.Zero || f.Width <= 0 || f.Height <= 0)
                    continue;
                // Non-BGRA frames are skipped every time, but the format is logged only once per
                // receiver.
                if (f.Codec != OmtInterop.CodecBgra)
                {
                    if (!_loggedCodec) { _loggedCodec = true; Log.Warn($"OMT: formato de vídeo inesperado 0x{f.Codec:X8} (se esperaba BGRA); se ignoran los fotogramas", null); }
                    continue;
                }
                if (!_slicer.PrepareFrame()) continue;
                // A stride of zero or less falls back to tightly packed BGRA: a width of 1920
                // gives 7680 bytes per row.
                int stride = f.Stride > 0 ? f.Stride : f.Width * 4;
                using var bmp = new Bitmap(f.Width, f.Height, stride, PixelFormat.Format32bppRgb, f.Data);
                _slicer.StoreFrame(bmp);
            }
            catch (Exception ex) { Log.Warn("OMT: fotograma descartado", ex); }
        }
    }

    public void Dispose()
    {
        _run = false;
        if (_thread.IsAlive && !_thread.Join(2000))
        {
            Log.Warn("OMT: el hilo receptor no terminó a tiempo; se deja el receptor sin destruir", null);
            return;
        }
        try { OmtInterop.ReceiveDestroy(_recv); } catch { }
        _slicer.Dispose();
    }
}
