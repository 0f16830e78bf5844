/*
 * Provides the interface text in Spanish or English from one static table, behind a single shared
 * instance. Code reads strings through T or F, and XAML can bind to the indexer. Changing Language
 * raises change events for the language and for the indexer, so bound text and code-built text can
 * refresh. Listeners that format text themselves subscribe to PropertyChanged and filter on
 * "Language".
 */
using System.ComponentModel;

namespace MixSwitchBridge.UI;

/// <summary>
/// Recursos de idioma: castellano (es), por defecto, e inglés (en).
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// The one shared instance that App, the view model and the row classes read from and subscribe
    /// to.
    /// </summary>
    public static Loc Instance { get; } = new();

    /// <summary>
    /// Each key maps to a Spanish and an English string. Entries with {0}, {1} and {2} are
    /// composite-format templates meant for F, and their argument order is the same in both
    /// languages.
    /// </summary>
    private static readonly Dictionary<string, (string Es, string En)> Table = new()
    {
        ["nav_connect"] = ("Conectar dispositivo", "Connect device"),
        ["nav_devices"] = ("Dispositivos", "Devices"),
        ["nav_shortcuts"] = ("Atajos", "Shortcuts"),
        ["nav_security"] = ("Seguridad", "Security"),
        ["nav_advanced"] = ("Ajustes avanzados", "Advanced settings"),
        ["lang_label"] = ("Idioma", "Language"),

        ["banner_closed"] = ("vMix está cerrado — Abre vMix para iniciar el control remoto automáticamente",
                             "vMix is closed — Open vMix to start remote control automatically"),
        ["banner_open"] = ("vMix {0} detectado ({1}) · {2}", "vMix {0} detected ({1}) · {2}"),
        ["devices_one"] = ("1 dispositivo conectado", "1 device connected"),
        ["devices_many"] = ("{0} dispositivos conectados", "{0} devices connected"),
        ["server_error"] = ("No se pudo abrir el puerto {0}: {1}", "Could not open port {0}: {1}"),

        ["mode_auto"] = ("Red según el protocolo (Recomendado)", "Network, per protocol (Recommended)"),
        ["mode_ndi"] = ("NDI Local", "Local NDI"),
        ["mode_omt"] = ("OMT", "OMT"),
        ["proto_label"] = ("Protocolo", "Protocol"),
        ["proto_ndi_missing"] = ("No se encuentra el runtime de NDI (vMix lo incluye). Se usará captura de ventana.",
                                 "NDI runtime not found (vMix ships it). Window capture will be used."),
        ["proto_omt_missing"] = ("Falta libomt.dll + libvmx.dll: cópialos junto a MixSwitchBridge.exe. Se usará captura de ventana.",
                                 "libomt.dll + libvmx.dll missing: copy them next to MixSwitchBridge.exe. Window capture will be used."),
        ["proto_omt_needs29"] = ("OMT requiere vMix 29 o superior.", "OMT requires vMix 29 or newer."),
        ["mode_window"] = ("Captura de ventana / MultiView", "Window / MultiView capture"),
        ["active_ndi"] = ("NDI Local", "Local NDI"),
        ["active_omt"] = ("OMT", "OMT"),
        ["active_window"] = ("Captura de ventana", "Window capture"),
        ["active_none"] = ("sin vídeo activo", "no active video"),

        ["connect_title"] = ("Conectar dispositivo", "Connect device"),
        ["connect_sub"] = ("Vincula tu iPhone o iPad con vMix en segundos.", "Link your iPhone or iPad to vMix in seconds."),
        ["pin_label"] = ("PIN de conexión", "Connection PIN"),
        ["ip_label"] = ("Dirección IP", "IP address"),
        ["change_code"] = ("Cambiar código", "Change code"),
        ["step1_t"] = ("Abre MixSwitch", "Open MixSwitch"),
        ["step1_d"] = ("Abre la app MixSwitch en tu iPhone o iPad, conectado a la misma red Wi-Fi que este equipo.",
                       "Open the MixSwitch app on your iPhone or iPad, on the same Wi-Fi network as this computer."),
        ["step2_t"] = ("Escanea el código QR", "Scan the QR code"),
        ["step2_d"] = ("Toca «Conectar» y apunta la cámara al código QR de esta pantalla.",
                       "Tap “Connect” and point the camera at the QR code on this screen."),
        ["step3_t"] = ("¿Sin cámara? Usa el PIN", "No camera? Use the PIN"),
        ["step3_d"] = ("Introduce manualmente el PIN de 6 dígitos y la IP que se muestran en esta pantalla.",
                       "Enter the 6-digit PIN and IP address shown on this screen."),

        ["devices_title"] = ("Dispositivos", "Devices"),
        ["devices_sub"] = ("iPhones y iPads conectados ahora mismo.", "iPhones and iPads connected right now."),
        ["devices_empty"] = ("Ningún dispositivo conectado todavía.", "No devices connected yet."),
        ["disconnect"] = ("Desconectar", "Disconnect"),
        ["block"] = ("Bloquear", "Block"),
        ["connected_for"] = ("Conectado {0}", "Connected {0}"),

        ["shortcuts_title"] = ("Atajos", "Shortcuts"),
        ["shortcuts_sub"] = ("Botones de vMix disponibles para la app móvil.", "vMix buttons available to the mobile app."),
        ["refresh"] = ("Actualizar", "Refresh"),
        ["shortcuts_empty"] = ("No hay atajos configurados.", "No shortcuts configured."),
        ["shortcut_blocked"] = ("Bloqueado", "Blocked"),
        ["shortcuts_path"] = ("Se leen de:", "Read from:"),

        ["security_title"] = ("Seguridad", "Security"),
        ["security_sub"] = ("Controla quién puede conectarse y qué puede hacer.", "Control who can connect and what they can do."),
        ["pin_current"] = ("PIN actual", "Current PIN"),
        ["pin_note"] = ("Al cambiarlo, los dispositivos conectados se desconectan hasta que introduzcan el nuevo PIN.",
                        "Changing it disconnects active devices until they enter the new PIN."),
        ["rules_title"] = ("Acciones prohibidas desde dispositivos", "Actions forbidden from devices"),
        ["rules_hint"] = ("Una regla por línea. Usa * como comodín (por ejemplo, Stop*).",
                          "One rule per line. Use * as a wildcard (e.g. Stop*)."),
        ["save"] = ("Guardar", "Save"),
        ["defaults"] = ("Valores por defecto", "Restore defaults"),
        ["unblock_all"] = ("Desbloquear todos los dispositivos", "Unblock all devices"),
        ["blocked_count"] = ("Dispositivos bloqueados: {0}", "Blocked devices: {0}"),

        ["adv_title"] = ("Ajustes avanzados", "Advanced settings"),
        ["adv_sub"] = ("Captura de vídeo, red y sistema.", "Video capture, network and system."),
        ["capture_method"] = ("Método de captura de video", "Video capture method"),
        ["capture_active"] = ("Activo ahora: {0}", "Active now: {0}"),
        ["adapter_label"] = ("Adaptador de red", "Network adapter"),
        ["adapter_auto"] = ("Automático", "Automatic"),
        ["ports_label"] = ("Puertos de comunicación", "Communication ports"),
        ["start_windows"] = ("Iniciar con Windows", "Start with Windows"),
        ["minimize_tray"] = ("Minimizar al área de notificación", "Minimize to notification area"),
        ["minimize_tray_d"] = ("Al cerrar la ventana, el puente sigue funcionando en segundo plano.",
                               "Closing the window keeps the bridge running in the background."),
        ["firewall_btn"] = ("Configurar Firewall de Windows", "Configure Windows Firewall"),
        ["log_btn"] = ("Ver registro técnico (Log)", "View technical log"),

        ["notice_rules_saved"] = ("Reglas guardadas", "Rules saved"),
        ["notice_rules_reset"] = ("Reglas restauradas", "Rules restored"),
        ["notice_unblocked"] = ("Dispositivos desbloqueados", "Devices unblocked"),
        ["notice_pin"] = ("Código cambiado. Los dispositivos deben introducir el nuevo PIN.",
                          "Code changed. Devices must enter the new PIN."),
        ["notice_fw_ok"] = ("Regla de firewall añadida para el puerto {0}", "Firewall rule added for port {0}"),
        ["notice_fw_fail"] = ("No se pudo configurar el firewall: {0}", "Could not configure the firewall: {0}"),
        ["notice_shortcuts"] = ("Atajos actualizados ({0})", "Shortcuts refreshed ({0})"),
        ["notice_disconnected"] = ("Dispositivo desconectado", "Device disconnected"),
        ["notice_blocked"] = ("Dispositivo bloqueado", "Device blocked"),
        ["notice_tray"] = ("MixSwitch Bridge sigue activo en el área de notificación",
                           "MixSwitch Bridge is still running in the notification area"),

        ["tray_open"] = ("Abrir MixSwitch Bridge", "Open MixSwitch Bridge"),
        ["tray_exit"] = ("Salir", "Exit"),
        ["already_running"] = ("MixSwitch Bridge ya se está ejecutando. Búscalo en el área de notificación.",
                               "MixSwitch Bridge is already running. Look for it in the notification area.")
    };

    /// <summary>
    /// Spanish is the default until App assigns the saved language at startup.
    /// </summary>
    private string _lang = "es";

    public string Language
    {
        get => _lang;
        set
        {
            // Anything other than exactly "en" becomes "es". For example "EN", "fr" or null all
            // select Spanish.
            string v = value == "en" ? "en" : "es";
            // Setting the current value again raises no events.
            if (_lang == v) return;
            _lang = v;
            // Listeners such as the tray, AdapterOption and ModeOption react only to this property
            // name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            // "Item[]" is the property name WPF bindings use for an indexer, so bindings like
            // [nav_connect] re-read their text.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    public string this[string key]
    {
        // An unknown key returns the key itself, so Loc.T("missing_key") shows "missing_key"
        // instead of throwing.
        get => Table.TryGetValue(key, out var pair) ? (_lang == "en" ? pair.En : pair.Es) : key;
    }

    /// <summary>
    /// The static shortcut always reads through the shared instance and its current language.
    /// </summary>
    public static string T(string key) => Instance[key];
    /// <summary>
    /// Formats the current-language template with string.Format. For example F("devices_many", 3)
    /// in English gives "3 devices connected". Fewer arguments than the template's placeholders
    /// make string.Format throw.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(Instance[key], args);

    /// <summary>
    /// Raised on whichever thread sets Language.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}
