using System.Xml.Linq;

namespace MixSwitchBridge.Services;

/// <summary>
/// Estado de vMix visto por el monitor. Major es el número antes del primer punto de la
/// versión (27 para 27.0.0.49); 0 si no se conoce.
/// </summary>
public sealed record VMixState(bool Connected, string Version, string Edition)
{
    public static readonly VMixState Closed = new(false, "", "");

    public int Major => int.TryParse(Version.Split('.')[0], out var major) ? major : 0;
}

/// <summary>
/// Sondea la API de vMix (http://127.0.0.1:VMixPort/api) una vez por segundo. Conexión rechazada,
/// tiempo agotado o una respuesta que no es el XML de vMix cuentan como vMix cerrado.
/// </summary>
public sealed class VMixMonitor : IDisposable
{
    private readonly SettingsStore _store;
    private readonly HttpClient _http = new(new SocketsHttpHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromMilliseconds(800)
    };
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private volatile VMixState _current = VMixState.Closed;

    public VMixMonitor(SettingsStore store) => _store = store;

    public VMixState Current => _current;

    /// <summary>Se lanza en el hilo de sondeo, solo cuando el estado cambia.</summary>
    public event Action<VMixState>? StateChanged;

    public void Start()
    {
        // A second call does nothing.
        _loop ??= Task.Run(() => PollLoopAsync(_cts.Token));
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var state = await PollAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) break;
            if (state != _current)
            {
                _current = state;
                Log.Info(state.Connected ? $"vMix {state.Version} detectado ({state.Edition})" : "vMix cerrado");
                try { StateChanged?.Invoke(state); }
                catch (Exception ex) { Log.Error("StateChanged", ex); }
            }
            try { await Task.Delay(1000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task<VMixState> PollAsync(CancellationToken ct)
    {
        try
        {
            var xml = await _http.GetStringAsync($"http://127.0.0.1:{_store.Current.VMixPort}/api", ct).ConfigureAwait(false);
            var root = XDocument.Parse(xml).Root;
            if (root is null || root.Name.LocalName != "vmix") return VMixState.Closed;
            return new VMixState(true, (string?)root.Element("version") ?? "", (string?)root.Element("edition") ?? "");
        }
        catch (Exception)
        {
            return VMixState.Closed;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _http.Dispose();
    }
}
