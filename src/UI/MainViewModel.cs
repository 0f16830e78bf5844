using System.Windows;
using MixSwitchBridge.Capture;
using MixSwitchBridge.Server;
using MixSwitchBridge.Services;

namespace MixSwitchBridge.UI;

public sealed class AdapterOption : ObservableObject
{
    private readonly string _name;

    public string Id { get; }
    public string Ip { get; }

    /// <summary>
    /// "auto" shows the detected IP, or a dash when it is empty; other adapters show "name — ip".
    /// </summary>
    public string Display => Id == "auto"
        ? Loc.T("adapter_auto") + " (" + (Ip.Length > 0 ? Ip : "—") + ")"
        : _name + " — " + Ip;

    public AdapterOption(string id, string name, string ip)
    {
        Id = id;
        _name = name;
        Ip = ip;
        // Only the "Language" notification refreshes Display; the "Item[]" notification is
        // ignored.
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
