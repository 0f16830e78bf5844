/*
 * Holds the state and commands behind the main window, gathered from the settings store and the
 * shared services. The constructor loads adapters, shortcuts and devices, and subscribes to
 * monitor, server and engine events. Those events may arrive on other threads, so each one
 * re-raises its properties through the UI dispatcher. A one-second timer re-syncs the device list
 * and expires notices. Setters for persisted options write the store, save it and then push the
 * change to the related service.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MixSwitchBridge.Capture;
using MixSwitchBridge.Server;
using MixSwitchBridge.Services;

namespace MixSwitchBridge.UI;

/// <summary>
/// One choice in the network adapter selector. Its display text follows the current language.
/// </summary>
public sealed class AdapterOption : ObservableObject
{
    private readonly string _name;

    public string Id { get; }
    public string Ip { get; }

    /// <summary>
    /// The "auto" entry shows the resolved IP in parentheses, or "—" when none resolved, for
    /// example "Automatic (—)".
    /// </summary>
    public string Display => Id == "auto"
        ? Loc.T("adapter_auto") + " (" + (Ip.Length > 0 ? Ip : "—") + ")"
        : _name + " — " + Ip;

    public AdapterOption(string id, string name, string ip)
    {
        Id = id;
        _name = name;
        Ip = ip;
        // The label is built on demand, so raising Display after a language change is enough to
        // refresh the bound text.
        Loc.Instance.PropertyChanged += (_, e) => { if (e.PropertyName == "Language") Raise(nameof(Display)); };
    }
}

/// <summary>Una modalidad de vídeo del selector, con su texto en el idioma elegido.</summary>
public sealed class ModeOption : ObservableObject
{
    private readonly string _key;

    public string Id { get; }
    public string Display => Loc.T(_key);

    public ModeOption(string id, string key)
    {
        Id = id;
        _key = key;
        Loc.Instance.PropertyChanged += (_, e) => { if (e.PropertyName == "Language") Raise(nameof(Display)); };
    }
}

/// <summary>Estado y acciones de la ventana principal; todo se usa en el hilo de la UI.</summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly SettingsStore _store;
    private readonly SecurityService _security;
    private readonly DeviceRegistry _registry;
    private readonly VMixMonitor _monitor;
    private readonly CaptureEngine _engine;
    private readonly ShortcutService _shortcuts;
    private readonly BridgeServer _server;
    private readonly List<AdapterInfo> _adapters;
    private readonly DispatcherTimer _timer;
    private DateTime _noticeUntil;

    public MainViewModel(SettingsStore store, SecurityService security, DeviceRegistry registry,
                         VMixMonitor monitor, CaptureEngine engine, ShortcutService shortcuts, BridgeServer server)
    {
        _store = store;
        _security = security;
        _registry = registry;
        _monitor = monitor;
        _engine = engine;
        _shortcuts = shortcuts;
        _server = server;
        // Starts from the service's current rules; later edits stay local until SaveRules.
        _rulesText = security.RulesText;

        NavItems =
        [
            new(0, "nav_connect", "\uE703"),
            new(1, "nav_devices", "\uE8EA"),
            new(2, "nav_shortcuts", "\uE765"),
            new(3, "nav_security", "\uE72E"),
            new(4, "nav_advanced", "\uE713"),
        ];
        // The first page starts active, matching the default PageIndex of 0.
        NavItems[0].IsActive = true;

        _adapters = NetworkService.GetAdapters();
        // The first option is always "auto", followed by one option per detected adapter. Its IP
        // is resolved once here and is not refreshed later.
        Adapters = [new("auto", "", NetworkService.ResolveIp("auto", _adapters)),
                    .. _adapters.Select(a => new AdapterOption(a.Id, a.Name, a.Ip))];

        UpdateConnect();
        RebuildShortcuts();
        // Devices are loaded before the timer exists, so the window opens with the current list.
        SyncDevices();

        // Los tres eventos llegan desde otros hilos: se pasan al hilo de la UI.
        var dispatcher = Dispatcher.CurrentDispatcher;
        // Runs on the monitor's thread. The engine gets the new state directly, and only the UI
        // updates are dispatched.
        monitor.StateChanged += state =>
        {
            // Solo esta unión le da al motor de captura el estado de vMix.
            engine.SetVMixState(state);
            dispatcher.InvokeAsync(() => { Raise(nameof(Banner)); Raise(nameof(ProtoHint)); });
        };
        server.ErrorChanged += () => dispatcher.InvokeAsync(() => Raise(nameof(ServerLine)));
        engine.ActiveKindChanged += _ => dispatcher.InvokeAsync(() => Raise(nameof(ActiveText)));

        // This constructor overload starts the timer immediately on the captured UI dispatcher, so
        // Tick runs every second with no separate Start call.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) => Tick(), dispatcher);
    }

    // ---- Barra superior y navegación ----

    public List<NavItem> NavItems { get; }

    private int _pageIndex;
    public int PageIndex
    {
        get => _pageIndex;
        set
        {
            // Negative values are ignored, and so is an unchanged index, because Set returns
            // false.
            if (value < 0 || !Set(ref _pageIndex, value)) return;
            // Exactly one nav item is active at a time, the one whose Index equals the new value.
            foreach (var n in NavItems) n.IsActive = n.Index == value;
        }
    }

    public string[] Languages { get; } = ["es", "en"];

    public string Language
    {
        get => Loc.Instance.Language;
        set
        {
            if (value is null || value == Loc.Instance.Language) return;
            Loc.Instance.Language = value;
            // Stores Loc's normalized value, so an unsupported code such as "fr" is saved as "es".
            _store.Current.Language = Loc.Instance.Language;
            _store.Save();
            foreach (var n in NavItems) n.RefreshLanguage();
            foreach (var d in Devices) d.RefreshDuration();
            // These properties compose their text in code, so a binding refresh alone would not
            // update them.
            foreach (var name in new[] { nameof(Language), nameof(Banner), nameof(ServerLine), nameof(ActiveText),
                                         nameof(ProtoHint), nameof(BlockedText) })
                Raise(name);
        }
    }

    public string Banner
    {
        get
        {
            var s = _monitor.Current;
            if (!s.Connected) return Loc.T("banner_closed");
            // Only a count of exactly 1 uses the singular text. A count of 0 gives "0 devices
            // connected".
            var devices = Devices.Count == 1 ? Loc.T("devices_one") : Loc.F("devices_many", Devices.Count);
            return Loc.F("banner_open", s.Version, s.Edition, devices);
        }
    }

    /// <summary>
    /// Empty while the server reports no error, so the line takes no text.
    /// </summary>
    public string ServerLine => _server.Error is { } error ? Loc.F("server_error", BridgePort, error) : "";

    private string _notice = "";
    public string Notice
    {
        get => _notice;
        private set => Set(ref _notice, value);
    }

    private void ShowNotice(string text)
    {
        Notice = text;
        // The notice is cleared by the first Tick after this deadline, so it stays visible for
        // about 4 to 5 seconds.
        _noticeUntil = DateTime.UtcNow.AddSeconds(4);
    }

    private void Tick()
    {
        SyncDevices();
        if (Notice.Length > 0 && DateTime.UtcNow > _noticeUntil) Notice = "";
    }

    // ---- Conectar ----

    private BitmapSource? _qrImage;
    public BitmapSource? QrImage
    {
        get => _qrImage;
        private set => Set(ref _qrImage, value);
    }

    public string Pin => _security.Pin;

    private string _ip = "";
    public string Ip
    {
        get => _ip;
        private set => Set(ref _ip, value);
    }

    private void UpdateConnect()
    {
        Ip = NetworkService.ResolveIp(_store.Current.AdapterId, _adapters);
        // The QR payload carries the resolved IP, both ports and the PIN. It is rebuilt whenever
        // the adapter or the PIN changes.
        QrImage = QrService.Create(QrService.BuildPayload(Ip, VMixPort, BridgePort, Pin));
        // Pin has no setter, so its change has to be announced here.
        Raise(nameof(Pin));
    }

    public void ChangeCode()
    {
        _security.SetNewPin();
        // Every current session is dropped, because those devices joined with the old PIN.
        _registry.DisconnectAll();
        UpdateConnect();
        SyncDevices();
        ShowNotice(Loc.T("notice_pin"));
    }

    // ---- Dispositivos ----

    public ObservableCollection<DeviceRow> Devices { get; } = [];
    public bool NoDevices => Devices.Count == 0;

    private void SyncDevices()
    {
        var snap = _registry.Snapshot();
        // Una IP que vuelve con otra hora de conexión es una conexión nueva.
        for (int i = Devices.Count - 1; i >= 0; i--)
            if (!snap.Any(s => s.Ip == Devices[i].Ip && s.ConnectedSinceUtc == Devices[i].SinceUtc)) Devices.RemoveAt(i);
        foreach (var s in snap)
        {
            // Rows are matched by IP alone. After the removal pass, a match is the same
            // connection, so only its name and duration are updated.
            var row = Devices.FirstOrDefault(d => d.Ip == s.Ip);
            if (row is null) Devices.Add(new DeviceRow(s));
            else { row.Name = s.Name; row.RefreshDuration(); }
        }
        // Banner and BlockedText depend on the device count and the blocked list, which may have
        // changed.
        Raise(nameof(NoDevices));
        Raise(nameof(Banner));
        Raise(nameof(BlockedText));
    }

    public void Disconnect(DeviceRow row)
    {
        // Unos segundos de expulsión para que la app no vuelva a conectarse al instante.
        _security.Kick(row.Ip, TimeSpan.FromSeconds(10));
        _registry.Disconnect(row.Ip);
        SyncDevices();
        ShowNotice(Loc.T("notice_disconnected"));
    }

    public void Block(DeviceRow row)
    {
        // A block has no expiry, unlike the 10-second kick in Disconnect.
        _security.Block(row.Ip);
        _registry.Disconnect(row.Ip);
        SyncDevices();
        ShowNotice(Loc.T("notice_blocked"));
    }

    // ---- Atajos ----

    public ObservableCollection<ShortcutRow> Shortcuts { get; } = [];
    public bool NoShortcuts => Shortcuts.Count == 0;
    public string ShortcutsPath => _shortcuts.FilePath;

    private void RebuildShortcuts()
    {
        // The list is rebuilt from scratch, so each row's Blocked flag reflects the current rules.
        Shortcuts.Clear();
        foreach (var item in _shortcuts.Items)
            Shortcuts.Add(new ShortcutRow { Name = item.Name, Function = item.Function, Blocked = _shortcuts.IsBlocked(item) });
        Raise(nameof(NoShortcuts));
    }

    public void RefreshShortcuts()
    {
        _shortcuts.Refresh();
        RebuildShortcuts();
        ShowNotice(Loc.F("notice_shortcuts", Shortcuts.Count));
    }

    // ---- Seguridad ----

    private string _rulesText;
    public string RulesText
    {
        get => _rulesText;
        set => Set(ref _rulesText, value);
    }

    public string BlockedText => Loc.F("blocked_count", _security.BlockedCount);

    public void SaveRules()
    {
        _security.SetRulesFromText(RulesText);
        // Saving rules can change which shortcuts count as blocked, so the rows are rebuilt.
        RebuildShortcuts();
        ShowNotice(Loc.T("notice_rules_saved"));
    }

    public void ResetRules()
    {
        _security.ResetRules();
        // Reloads the edit box from the service so it shows the restored default rules.
        RulesText = _security.RulesText;
        RebuildShortcuts();
        ShowNotice(Loc.T("notice_rules_reset"));
    }

    public void UnblockAll()
    {
        _security.UnblockAll();
        Raise(nameof(BlockedText));
        ShowNotice(Loc.T("notice_unblocked"));
    }

    // ---- Avanzado ----

    public List<ModeOption> CaptureModes { get; } = [new("auto", "mode_auto"), new("window", "mode_window")];
    public List<ModeOption> Protocols { get; } = [new("ndi", "mode_ndi"), new("omt", "mode_omt")];
    public List<AdapterOption> Adapters { get; }

    public string CaptureMode
    {
        get => _store.Current.CaptureMode;
        set
        {
            // Null and unchanged values are ignored, so the engine is not reset needlessly.
            if (value is null || value == _store.Current.CaptureMode) return;
            _store.Current.CaptureMode = value;
            _store.Save();
            _engine.SetMode(value);
            Raise(nameof(CaptureMode));
        }
    }

    public string Protocol
    {
        get => _store.Current.Protocol;
        set
        {
            if (value is null || value == _store.Current.Protocol) return;
            _store.Current.Protocol = value;
            _store.Save();
            _engine.SetProtocol(value);
            Raise(nameof(Protocol));
            Raise(nameof(ProtoHint));
        }
    }

    public string ProtoHint
    {
        get
        {
            // For NDI the hint is empty unless the NDI runtime is missing.
            if (Protocol != "omt") return _engine.NdiRuntimeAvailable ? "" : Loc.T("proto_ndi_missing");
            var hints = new List<string>();
            if (!_engine.OmtRuntimeAvailable) hints.Add(Loc.T("proto_omt_missing"));
            // A Major of 0 is treated as an unknown version and gives no hint. For example, Major
            // 28 adds the "needs 29" line, while 29 or higher adds none.
            if (_monitor.Current.Major is > 0 and < 29) hints.Add(Loc.T("proto_omt_needs29"));
            // Joins the OMT hints one per line, and gives an empty string when neither applies.
            return string.Join(Environment.NewLine, hints);
        }
    }

    /// <summary>
    /// Any kind other than NDI, OMT or window capture shows the "no active video" text.
    /// </summary>
    public string ActiveText => Loc.F("capture_active", Loc.T(_engine.ActiveKind switch
    {
        CaptureKind.Ndi => "active_ndi",
        CaptureKind.Omt => "active_omt",
        CaptureKind.Window => "active_window",
        _ => "active_none"
    }));

    public string AdapterId
    {
        get => _store.Current.AdapterId;
        set
        {
            if (value is null || value == _store.Current.AdapterId) return;
            _store.Current.AdapterId = value;
            _store.Save();
            // A new adapter can change the advertised IP, so the IP and the QR code are rebuilt.
            UpdateConnect();
            Raise(nameof(AdapterId));
        }
    }

    public int VMixPort => _store.Current.VMixPort;
    public int BridgePort => _store.Current.BridgePort;
    public string Ports => $"{VMixPort} · {BridgePort}";

    public bool StartWithWindows
    {
        get => _store.Current.StartWithWindows;
        set
        {
            // There is no equality check: every assignment rewrites the startup entry before
            // saving the setting.
            StartupService.Set(value);
            _store.Current.StartWithWindows = value;
            _store.Save();
            Raise(nameof(StartWithWindows));
        }
    }

    public bool MinimizeToTray
    {
        get => _store.Current.MinimizeToTray;
        set
        {
            _store.Current.MinimizeToTray = value;
            _store.Save();
            Raise(nameof(MinimizeToTray));
        }
    }

    public async Task AddFirewallRuleAsync()
    {
        var (ok, error) = await FirewallService.AddRuleAsync(BridgePort);
        // On failure the notice shows the error text returned by the firewall service.
        ShowNotice(ok ? Loc.F("notice_fw_ok", BridgePort) : Loc.F("notice_fw_fail", error));
    }

    public void OpenLog()
    {
        // UseShellExecute opens the log file with its associated program. A failure is logged as a
        // warning and nothing is shown in the window.
        try { Process.Start(new ProcessStartInfo(Log.FilePath) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn("No se pudo abrir el log", ex); }
    }
}
