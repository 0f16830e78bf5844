using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using MixSwitchBridge.Capture;
using MixSwitchBridge.Server;
using MixSwitchBridge.Services;
using MixSwitchBridge.Stubs;

// Las pruebas comparten la carpeta de ajustes y las fuentes del sustituto de NDI/OMT.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MixSwitchBridge.Tests;

internal static class TestEnvironment
{
    public static readonly string NativeDir = Path.Combine(AppContext.BaseDirectory, "native");

    /// <summary>
    /// A module initializer runs when the assembly loads, before any test touches SettingsStore or
    /// the runtimes, so these variables are already in place when they are first read.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // %AppData% en Linux es XDG_CONFIG_HOME; los runtimes se buscan en NativeDir.
        // GetFolderPath answers "" for a folder that does not exist.
        var appData = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mixswitch-tests-" + Environment.ProcessId));
        // The folder name includes the process id, so separate test processes never share a
        // settings file.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData.FullName);
        Environment.SetEnvironmentVariable("NDI_RUNTIME_DIR_V6", NativeDir);
        Environment.SetEnvironmentVariable("MIXSWITCH_OMT_DIR", NativeDir);
    }

    /// <summary>
    /// The directory is created first because File.Delete throws when the folder is missing, though
    /// not when only the file is. Deleting the file means Load never sees values an earlier test
    /// saved.
    /// </summary>
    public static SettingsStore FreshStore()
    {
        Directory.CreateDirectory(SettingsStore.Dir);
        File.Delete(SettingsStore.FilePath);
        return SettingsStore.Load();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Checks the condition before each wait, so a condition that already holds returns at once.
    /// Otherwise it polls every 50 ms, about 160 times at the default 8000 ms, then throws
    /// TimeoutException.
    /// </summary>
    public static async Task Eventually(Func<bool> condition, int timeoutMs = 8000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in time");
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// The sender the stand-in runtimes serve: files in sources/ beside the loaded library.
/// The MultiView uses the default layout: PVW top left, PGM top right, 4x2 input cells below.
/// </summary>
internal static class Sender
{
    public const string MultiView = "TESTPC (vMix - Output 2)";
    public const int Width = 320, Height = 180;
    public static readonly Color Pvw = Color.FromArgb(230, 20, 20);
    public static readonly Color Pgm = Color.FromArgb(20, 230, 20);
    private static readonly Color[] Inputs =
    [
        Color.FromArgb(20, 20, 230), Color.FromArgb(230, 230, 20), Color.FromArgb(20, 230, 230), Color.FromArgb(230, 20, 230),
        Color.FromArgb(240, 240, 240), Color.FromArgb(120, 20, 20), Color.FromArgb(20, 120, 20), Color.FromArgb(240, 130, 20),
    ];

    public static string SourcesDir => Path.Combine(TestEnvironment.NativeDir, "sources");

    /// <summary>
    /// Input numbers are 1-based: Input(1) is the first colour, and 0 or 9 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static Color Input(int number) => Inputs[number - 1];

    public static void Reset()
    {
        Directory.CreateDirectory(SourcesDir);
        // Clearing every file keeps an earlier test's audio or frame from being served to the next
        // one.
        foreach (var file in Directory.GetFiles(SourcesDir)) File.Delete(file);
    }

    public static void WriteMultiView()
    {
        // An 8-byte header holds width and height as ints in machine byte order, followed by 4
        // bytes per pixel.
        var data = new byte[8 + Width * Height * 4];
        BitConverter.TryWriteBytes(data.AsSpan(0), Width);
        BitConverter.TryWriteBytes(data.AsSpan(4), Height);
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                // For example, x=200, y=150 lands in the lower half: (150-90)/45 gives row 1 and
                // 200/80 gives column 2, so the cell is Input(1+2+4) = Input(7).
                var c = y < Height / 2
                    ? (x < Width / 2 ? Pvw : Pgm)
                    : Input(1 + x / (Width / 4) + 4 * ((y - Height / 2) / (Height / 4)));
                // Pixels are stored row by row after the header, written in B, G, R, A order with
                // full alpha.
                int o = 8 + (y * Width + x) * 4;
                (data[o], data[o + 1], data[o + 2], data[o + 3]) = (c.B, c.G, c.R, 255);
            }
        }
        Write(MultiView + ".bgra", data);
    }

    /// <summary>Audio of the MultiView source: one plane of float samples per channel.</summary>
    public static void WritePcm(int sampleRate, params float[][] planes)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The header is the sample rate, the channel count and the sample count taken from the
        // first plane. The planes follow one after another as little-endian floats.
        w.Write(sampleRate);
        w.Write(planes.Length);
        w.Write(planes[0].Length);
        foreach (var plane in planes) foreach (var s in plane) w.Write(s);
        w.Flush();
        Write(MultiView + ".pcm", ms.ToArray());
    }

    private static void Write(string name, byte[] data)
    {
        // Written aside and moved in, so the stand-in never reads half a file.
        var tmp = Path.Combine(SourcesDir, name + ".tmp");
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, Path.Combine(SourcesDir, name), overwrite: true);
    }

    /// <summary>
    /// Decodes the JPEG, checks its size, and samples only the centre pixel. A tolerance of under
    /// 40 per channel allows for lossy compression.
    /// </summary>
    public static void AssertColor(Color expected, byte[] jpeg, int width, int height)
    {
        using var bmp = new Bitmap(new MemoryStream(jpeg));
        Assert.Equal((width, height), (bmp.Width, bmp.Height));
        var c = bmp.GetPixel(width / 2, height / 2);
        Assert.True(Math.Abs(c.R - expected.R) < 40 && Math.Abs(c.G - expected.G) < 40 && Math.Abs(c.B - expected.B) < 40,
            $"expected {expected}, got {c}");
    }
}

/// <summary>
/// The program's classes made and joined as App.OnStartup and the view model join them, with
/// the vMix stand-in on a free port and the bridge on another.
/// </summary>
internal sealed class TestBridge : IAsyncDisposable
{
    public required SettingsStore Store { get; init; }
    public required SecurityService Security { get; init; }
    public required CaptureEngine Engine { get; init; }
    public required BridgeServer Server { get; init; }
    public required VMixMonitor Monitor { get; init; }
    public required VMixApiStub VMix { get; init; }
    private bool _vmixStopped;
    public required HttpClient Http { get; init; }
    /// <summary>
    /// Its token is passed to server.RunAsync and cancelled first in DisposeAsync.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public static async Task<TestBridge> StartAsync()
    {
        // The frame is written before the engine starts, so the source has content from the start.
        Sender.Reset();
        Sender.WriteMultiView();
        var store = TestEnvironment.FreshStore();
        store.Current.BridgePort = TestEnvironment.FreePort();
        store.Current.VMixPort = TestEnvironment.FreePort();
        var vmix = await VMixApiStub.StartAsync(store.Current.VMixPort);

        var security = new SecurityService(store);
        var registry = new DeviceRegistry();
        var shortcuts = new ShortcutService(security);
        var monitor = new VMixMonitor(store);
        var engine = new CaptureEngine(store);
        var server = new BridgeServer(store, security, registry, monitor, engine, shortcuts);
        // Subscribed before monitor.Start, so the engine also receives the first vMix state.
        monitor.StateChanged += engine.SetVMixState;

        var bridge = new TestBridge
        {
            Store = store, Security = security, Engine = engine, Server = server,
            Monitor = monitor, VMix = vmix,
            // A stream's headers go out with its first frame: a short timeout fails a stream with none.
            Http = new HttpClient
            {
                BaseAddress = new Uri($"http://127.0.0.1:{store.Current.BridgePort}/"),
                Timeout = TimeSpan.FromSeconds(15),
            },
        };
        engine.Start();
        monitor.Start();
        // The server runs on the thread pool without being awaited. Readiness is detected by
        // polling "status" below.
        _ = Task.Run(() => server.RunAsync(bridge._cts.Token));
        await TestEnvironment.Eventually(() => monitor.Current.Connected);
        await TestEnvironment.Eventually(() => bridge.Listening());
        return bridge;
    }

    private bool Listening()
    {
        // Runs synchronously because Eventually takes a Func<bool>. Connection failures before the
        // server listens arrive wrapped in AggregateException and count as not ready.
        try { return Http.GetAsync("status").Result.IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    private HttpRequestMessage Request(string path, string? pin)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path.TrimStart('/'));
        // A null pin sends no header, so a test can make a request without the PIN.
        if (pin is not null) request.Headers.Add("X-MixSwitch-PIN", pin);
        return request;
    }

    public Task<HttpResponseMessage> GetAsync(string path) => GetAsync(path, Security.Pin);

    public Task<HttpResponseMessage> GetAsync(string path, string? pin) => Http.SendAsync(Request(path, pin));

    public async Task<JsonElement> JsonAsync(HttpResponseMessage response)
        => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>Opens a long response (stream or audio) and returns its body.</summary>
    public async Task<(HttpResponseMessage Response, Stream Body)> OpenAsync(string path)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so a body that never ends is
        // read as a stream instead of being buffered.
        var response = await Http.SendAsync(Request(path, Security.Pin), HttpCompletionOption.ResponseHeadersRead);
        return (response, await response.Content.ReadAsStreamAsync());
    }

    public static async Task<byte[]> ReadExactlyAsync(Stream body, int count)
    {
        var buffer = new byte[count];
        // Each read is capped at 10 seconds. A stall throws OperationCanceledException, and an
        // early end of the body throws EndOfStreamException.
        using var timeout = new CancellationTokenSource(10000);
        await body.ReadExactlyAsync(buffer, timeout.Token);
        return buffer;
    }

    public static async Task<string> ReadLineAsync(Stream body)
    {
        var line = new StringBuilder();
        // Reads one byte at a time so nothing past the CRLF is consumed, leaving following binary
        // data in the stream. Each byte becomes one char, and the CRLF is dropped from the result.
        while (!line.ToString().EndsWith("\r\n"))
            line.Append((char)(await ReadExactlyAsync(body, 1))[0]);
        return line.ToString()[..^2];
    }

    public async Task StopVMixAsync()
    {
        // Lets a test stop vMix partway through while DisposeAsync still cleans up correctly.
        _vmixStopped = true;
        await VMix.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Same order as App.ExitApp.
        _cts.Cancel();
        Monitor.Dispose();
        Engine.Dispose();
        await Server.DisposeAsync();
        if (!_vmixStopped) await VMix.DisposeAsync();
        Http.Dispose();
    }
}
