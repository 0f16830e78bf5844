/*
 * Declares the subset of the NDI receive API used by the capture code, plus structs that mirror
 * the SDK layouts, and decides whether NDI is usable. The static constructor registers the
 * resolver before the first P/Invoke runs. That resolver calls ResolveLibrary, which walks
 * CandidatePaths lazily and keeps the first file that loads. IsAvailable calls NDIlib_initialize
 * under a lock and caches success; after a failure it waits 30 seconds before trying again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using MixSwitchBridge.Services;

namespace MixSwitchBridge.Capture;

/// <summary>
/// Subconjunto del NDI SDK para RECIBIR (Processing.NDI.Lib.x64.dll) en 64 bits; las
/// cadenas del SDK son UTF-8.
/// </summary>
internal static class NdiInterop
{
    internal const string LibName = "Processing.NDI.Lib.x64";

    /// <summary>
    /// Return values of recv_capture_v2, telling which kind of frame, if any, was filled in.
    /// </summary>
    public const int FrameTypeVideo = 1;
    public const int FrameTypeAudio = 2;
    public const int FrameTypeError = 4;

    public const int FourCcBgrx = 0x58524742;   // 'B','G','R','X'
    public const int FourCcBgra = 0x41524742;   // 'B','G','R','A'

    public const int ColorFormatBgrxBgra = 0;

    /// <summary>
    /// Receiver bandwidth modes; the capture code uses Highest for video and AudioOnly for audio.
    /// </summary>
    public const int BandwidthLowest = 0;
    public const int BandwidthHighest = 100;
    public const int BandwidthAudioOnly = 10;

    private static readonly object InitGate = new();
    private static bool _tried;
    private static bool _available;
    // Reintentos espaciados: si la inicialización falla, se vuelve a intentar como pronto a los 30 s.
    private static DateTime _nextRetryUtc = DateTime.MinValue;

    /// <summary>
    /// Registration must precede the first call into the library, or the runtime would resolve the
    /// DLL name with its default search alone.
    /// </summary>
    static NdiInterop()
    {
        NativeLibraries.EnsureRegistered();
    }

    /// <summary>
    /// U1 marshals the native bool as a single byte.
    /// </summary>
    [DllImport(LibName, EntryPoint = "NDIlib_initialize")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool Initialize();

    /// <summary>
    /// The literal equals LibName, so the registered resolver handles these imports too.
    /// </summary>
    [DllImport("Processing.NDI.Lib.x64", EntryPoint = "NDIlib_find_create_v2")]
    public static extern IntPtr FindCreate2(ref FindCreate settings);

    [DllImport("Processing.NDI.Lib.x64", EntryPoint = "NDIlib_find_destroy")]
    public static extern void FindDestroy(IntPtr finder);

    [DllImport("Processing.NDI.Lib.x64", EntryPoint = "NDIlib_find_wait_for_sources")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool FindWaitForSources(IntPtr finder, uint timeoutMs);

    [DllImport("Processing.NDI.Lib.x64", EntryPoint = "NDIlib_find_get_current_sources")]
    public static extern IntPtr FindGetCurrentSources(IntPtr finder, out uint count);

    [DllImport("Processing.NDI.Lib.x64", EntryPoint = "NDIlib_recv_create_v3")]
    public static extern IntPtr RecvCreate3(ref RecvCreateV3 settings);

    [DllImport("Processing.NDI.Lib.x64", EntryPoint = "NDIlib_recv_destroy")]
    public static extern void RecvDestroy(IntPtr recv);

    [DllImport("Processing.NDI.Lib.x64", EntryPoint = "NDIlib_recv_capture_v2")]
    public static extern int RecvCaptureV2(IntPtr recv, ref VideoFrameV2 video, nint audio, nint metadata, uint timeoutMs);

    /// <summary>
    /// A second binding of the same native function. It takes the audio frame by reference and
    /// accepts null pointers for video and metadata.
    /// </summary>
    [DllImport("Processing.NDI.Lib.x64", EntryPoint = "NDIlib_recv_capture_v2")]
    public static extern int RecvCaptureAudioV2(IntPtr recv, nint video, ref AudioFrameV2 audio, nint metadata, uint timeoutMs);

    [DllImport("Processing.NDI.Lib.x64", EntryPoint = "NDIlib_recv_free_audio_v2")]
    public static extern void RecvFreeAudioV2(IntPtr recv, ref AudioFrameV2 audio);

    [DllImport("Processing.NDI.Lib.x64", EntryPoint = "NDIlib_recv_free_video_v2")]
    public static extern void RecvFreeVideoV2(IntPtr recv, ref VideoFrameV2 video);

    /// <summary>Resuelve a mano la DLL de NDI probando las rutas candidatas (carpeta de
    /// vMix, variables NDI_RUNTIME_DIR_*, instalaciones del runtime, carpeta de la
    /// aplicación y PATH).</summary>
    internal static IntPtr ResolveLibrary()
    {
        foreach (var path in CandidatePaths())
        {
            try
            {
                // The existence check avoids a load attempt for every missing path. A load that
                // throws is logged and the search moves on.
                if (File.Exists(path) && NativeLibrary.TryLoad(path, out var handle))
                {
                    Log.Info($"Runtime NDI cargado: {path}");
                    return handle;
                }
            }
            catch (Exception ex) { Log.Warn($"NDI: no se pudo cargar {path}", ex); }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Search order: folders of running vMix processes, then the vMix folders under both Program
    /// Files roots (each tried at ndi/v6, v5, v4, ndi and the root itself), then the NDI
    /// environment variables, fixed runtime installs, the application folder and finally PATH.
    /// </summary>
    private static IEnumerable<string> CandidatePaths()
    {
        const string fileName = "Processing.NDI.Lib.x64.dll";
        string[] versions = ["v6", "v5", "v4"];

        var roots = new List<string>();
        foreach (var vmixDir in RunningVMixDirectories()) roots.Add(vmixDir);
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "vMix"));
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "vMix"));

        foreach (var root in roots)
        {
            foreach (var version in versions) yield return Path.Combine(root, "ndi", version, fileName);
            yield return Path.Combine(root, "ndi", fileName);
            yield return Path.Combine(root, fileName);
        }

        foreach (var variable in new[] { "NDI_RUNTIME_DIR_V6", "NDI_RUNTIME_DIR_V5", "NDI_RUNTIME_DIR_V4", "NDILIB_REDIST_FOLDER" })
        {
            var dir = Environment.GetEnvironmentVariable(variable);
            // Environment values may be quoted, so surrounding whitespace and quotes are stripped
            // first.
            if (!string.IsNullOrWhiteSpace(dir)) yield return Path.Combine(dir.Trim().Trim('"'), fileName);
        }

        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Path.Combine(pf, "NDI", "NDI 6 Runtime", "v6", fileName);
        yield return Path.Combine(pf, "NDI", "NDI 5 Runtime", "v5", fileName);
        yield return Path.Combine(pf, "NDI", "NDI 6 Tools", "Runtime", fileName);
        yield return Path.Combine(pf, "NDI", "NDI 5 Tools", "Runtime", fileName);
        yield return Path.Combine(AppContext.BaseDirectory, fileName);

        var pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in pathVar.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string candidate;
            // Path.Combine can throw on a PATH entry with invalid characters; such entries are
            // skipped.
            try { candidate = Path.Combine(dir.Trim('"'), fileName); } catch { continue; }
            yield return candidate;
        }
    }

    /// <summary>Carpetas de los procesos vMix/vMix64 en ejecución, sacadas de sus rutas
    /// completas.</summary>
    internal static IEnumerable<string> RunningVMixDirectories()
    {
        // The list is filled eagerly, so every Process object is disposed before the caller
        // enumerates.
        var list = new List<string>();
        foreach (var name in new[] { "vMix64", "vMix" })
        {
            Process[] processes;
            try { processes = Process.GetProcessesByName(name); } catch { continue; }
            foreach (var process in processes)
            {
                try
                {
                    // MainModule can throw for processes of another user or ones that have exited;
                    // the catch skips them.
                    var path = process.MainModule?.FileName;
                    var dir = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) list.Add(dir);
                }
                catch { /* sin permisos o ya no accesible */ }
                finally { process.Dispose(); }
            }
        }
        return list;
    }

    /// <summary>
    /// The first call here also triggers loading of the DLL through the resolver, which is why load
    /// failures surface as the exceptions caught below.
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            lock (InitGate)
            {
                if (_available) return true;
                // After a failure at time t, calls before t + 30 s return false without calling
                // Initialize again. A success is kept for the life of the process.
                if (_tried && DateTime.UtcNow < _nextRetryUtc) return false;
                _tried = true;
                _nextRetryUtc = DateTime.UtcNow.AddSeconds(30);
                try
                {
                    _available = Initialize();
                    if (!_available)
                        Log.Warn("NDI: NDIlib_initialize devolvió false (CPU no compatible)");
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
                {
                    Log.Info("Runtime NDI no encontrado (carpeta de vMix, NDI_RUNTIME_DIR_*, PATH); se usará captura de ventana");
                    _available = false;
                }
                catch (Exception ex)
                {
                    Log.Error("NDI: error al inicializar", ex);
                    _available = false;
                }
                return _available;
            }
        }
    }

    // ── structs: el layout DEBE cuadrar con el SDK al byte ──

    public struct FindCreate
    {
        /// <summary>
        /// A one-byte flag standing in for the SDK bool.
        /// </summary>
        public byte ShowLocalSources;
        public IntPtr Groups;
        public IntPtr ExtraIps;
    }

    public struct RecvCreateV3
    {
        public Source SourceToConnectTo;
        public int ColorFormat;
        public int Bandwidth;
        public byte AllowVideoFields;
        public IntPtr RecvName;
    }

    public struct Source
    {
        public IntPtr Name;      // puntero a UTF-8
        public IntPtr Url;
    }

    public struct VideoFrameV2
    {
        public int Xres, Yres;
        public int FourCC;
        public int FrameRateN, FrameRateD;
        public float PictureAspectRatio;
        public int FrameFormatType;
        /// <summary>
        /// Timecode, Timestamp and the pointers are 64-bit, so the platform's alignment rules
        /// insert padding before them.
        /// </summary>
        public long Timecode;
        public IntPtr Data;
        public int LineStrideInBytes;
        public IntPtr Metadata;
        public long Timestamp;
    }

    public struct AudioFrameV2
    {
        public int SampleRate;
        public int NoChannels;
        public int NoSamples;
        public long Timecode;
        public nint Data;                 // float32, PLANAR por canal
        /// <summary>
        /// Byte distance between the start of one channel's plane and the next within Data.
        /// </summary>
        public int ChannelStrideInBytes;
        public nint Metadata;
        public long Timestamp;
    }
}
