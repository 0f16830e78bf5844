/*
 * Starts the bridge as a single tray-resident process and shuts it down again. OnStartup hooks
 * global exception logging, claims a named mutex, loads settings and applies the saved language.
 * It then builds the shared services, hands them to the server and the view model, and starts
 * capture, vMix monitoring and the server loop. ExitApp is the one path to Shutdown, because the
 * window never ends the app by closing. It cancels the server token, disposes each service, then
 * releases the mutex.
 */
using System.Threading;
using System.Windows;
using MixSwitchBridge.Capture;
using MixSwitchBridge.Server;
using MixSwitchBridge.Services;
using MixSwitchBridge.UI;
using Application = System.Windows.Application;

namespace MixSwitchBridge;

/// <summary>
/// Punto de entrada. Una sola instancia por equipo, icono en la bandeja y arranque
/// automático del servidor sin pasos añadidos.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The name of the mutex that a second launch finds already existing.
    /// </summary>
    private const string MutexName = "MixSwitchBridge.SingleInstance";

    private Mutex? _mutex;
    private SettingsStore? _store;
    private VMixMonitor? _monitor;
    private CaptureEngine? _engine;
    private BridgeServer? _server;
    private MainWindow? _window;
    /// <summary>
    /// Cancelled by ExitApp; stops the server loop started in OnStartup, and also marks that
    /// cleanup has already run.
    /// </summary>
    private readonly CancellationTokenSource _serverCts = new();

    /// <summary>
    /// Set before any Shutdown call, so MainWindow.OnClosing lets the close through instead of
    /// hiding to the tray.
    /// </summary>
    public static bool IsExiting { get; private set; }

    /// <summary>Servicio de bandeja, expuesto para poder despedirse del icono al salir.</summary>
    public UI.TrayService? Tray { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Closing or hiding the last window must not end the process; only the Shutdown calls in
        // this class do.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Hay conexiones WebSocket concurrentes: sin reservar hilos de trabajo de
        // antemano cada handshake dependía de la inyección del pool (arranque lento).
        System.Threading.ThreadPool.GetMinThreads(out int worker, out int io);
        // Keeps any higher minimum already set, and raises a lower one to 64 worker and 64 I/O
        // threads.
        System.Threading.ThreadPool.SetMinThreads(Math.Max(worker, 64), Math.Max(io, 64));

        DispatcherUnhandledException += (_, args) =>
        {
            Services.Log.Error("Excepción no controlada (UI)", args.Exception);
            // Marking the exception handled keeps the app running after a UI-thread exception
            // instead of terminating.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Services.Log.Error("Excepción no controlada (dominio)", args.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Services.Log.Error("Tarea no observada", args.Exception);
            // Marking the exception observed stops a faulted fire-and-forget task, such as the
            // server loop, from escalating once it is only logged.
            args.SetObserved();
        };

        // initiallyOwned is true, so the first instance owns the mutex until ExitApp releases it;
        // first is false when another process already created it.
        _mutex = new Mutex(true, MutexName, out bool first);
        if (!first)
        {
            System.Windows.MessageBox.Show(Loc.T("already_running"), "MixSwitch Bridge",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // This instance never owned the mutex, so it only disposes it. IsExiting is set before
            // Shutdown, and ExitApp is not called.
            _mutex.Dispose();
            _mutex = null;
            IsExiting = true;
            Shutdown();
            return;
        }

        try
        {
            Services.Log.Info("=== MixSwitch Bridge iniciado ===");

            _store = SettingsStore.Load();
            // Antes de crear la ventana: nace ya en el idioma guardado, sin flash
            // en español cuando el usuario lo tiene en inglés.
            Loc.Instance.Language = _store.Current.Language;
            // When the setting is on, the startup entry is written again on every launch.
            if (_store.Current.StartWithWindows) StartupService.Set(true);

            var security = new SecurityService(_store);
            var registry = new DeviceRegistry();
            var shortcuts = new ShortcutService(security);
            _monitor = new VMixMonitor(_store);
            _engine = new CaptureEngine(_store);
            // The same store, security and registry instances are shared by the server and the
            // view model, so a change made in one is seen by the other.
            _server = new BridgeServer(_store, security, registry, _monitor, _engine, shortcuts);

            var vm = new MainViewModel(_store, security, registry, _monitor, _engine, shortcuts, _server);
            _window = new MainWindow(vm);
            MainWindow = _window;

            // The exit callback is ExitApp, so leaving from the tray runs the same teardown as
            // closing the window.
            Tray = new TrayService(() => _window.ShowFromTray(), ExitApp);
            UI.Loc.Instance.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == "Language") Tray?.UpdateLanguage();
            };

            _engine.Start();
            _monitor.Start();
            // The server loop runs on the thread pool and is not awaited; it ends when _serverCts
            // is cancelled.
            _ = Task.Run(() => _server.RunAsync(_serverCts.Token));

            bool minimized = e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase);
            // The window stays hidden only when both --minimized was passed and MinimizeToTray is
            // on; either alone shows it.
            if (!minimized || !_store.Current.MinimizeToTray) _window.Show();
        }
        catch (Exception ex)
        {
            Services.Log.Error("Fallo crítico al iniciar", ex);
            System.Windows.MessageBox.Show(ex.Message, "MixSwitch Bridge",
                MessageBoxButton.OK, MessageBoxImage.Error);
            ExitApp();
        }
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        ExitApp();
        base.OnSessionEnding(e);
    }

    public void ExitApp()
    {
        // Repeated calls return early once cleanup has begun, for example a tray Exit followed by
        // a session end.
        if (IsExiting && _serverCts.IsCancellationRequested) return;
        IsExiting = true;

        try
        {
            _serverCts.Cancel();
            Tray?.Dispose();
            Tray = null;
            _monitor?.Dispose();
            _engine?.Dispose();
            if (_server != null)
            {
                // Disposal runs on the pool, so its continuations do not need the UI thread that
                // Wait blocks. After 3000 ms shutdown goes on anyway.
                _ = Task.Run(async () => await _server.DisposeAsync()).Wait(3000);
            }
        }
        catch (Exception ex)
        {
            Services.Log.Error("Error durante el cierre", ex);
        }
        finally
        {
            // Any error from releasing the mutex is swallowed so that Dispose, the log line and
            // Shutdown still run.
            try { _mutex?.ReleaseMutex(); } catch { }
            _mutex?.Dispose();
            _mutex = null;
            Services.Log.Info("=== MixSwitch Bridge cerrado ===");
            Shutdown();
        }
    }
}
