/*
 * Provides the main window's code-behind and the small row types it binds to. Click handlers
 * forward to the view model, and device buttons find their row through their DataContext. Closing
 * the window hides it to the tray or exits the app, depending on the MinimizeToTray setting and on
 * whether the app is already exiting. NavItem and DeviceRow expose refresh methods that the view
 * model calls after a language change or on its one-second timer.
 */
using System.ComponentModel;
using System.Windows;
using MixSwitchBridge.Services;
using Application = System.Windows.Application;

namespace MixSwitchBridge.UI;

public sealed class NavItem : ObservableObject
{
    public int Index { get; }
    public string Key { get; }
    public string Glyph { get; }
    /// <summary>
    /// The title is looked up from Key on each read, so RefreshLanguage only needs to raise the
    /// change.
    /// </summary>
    public string Title => Loc.T(Key);

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set => Set(ref _isActive, value);
    }

    public NavItem(int index, string key, string glyph)
    {
        Index = index;
        Key = key;
        Glyph = glyph;
    }

    public void RefreshLanguage() => Raise(nameof(Title));
}

public sealed class DeviceRow : ObservableObject
{
    public string Ip { get; }
    public DateTime SinceUtc { get; }

    private string _name;
    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    private string _duration = "";
    /// <summary>
    /// Wraps the cached duration in the localized template, so a language change needs a
    /// RefreshDuration call.
    /// </summary>
    public string ConnectedText => Loc.F("connected_for", _duration);

    public DeviceRow(DeviceSnapshot s)
    {
        Ip = s.Ip;
        _name = s.Name;
        SinceUtc = s.ConnectedSinceUtc;
        RefreshDuration();
    }

    public void RefreshDuration()
    {
        var delta = DateTime.UtcNow - SinceUtc;
        // At one hour or more the hours are total hours, so 1 h 5 min 3 s shows "1:05:03" and 25
        // hours shows "25:…". Under an hour, 59 min 7 s shows "59:07".
        _duration = delta.TotalHours >= 1
            ? $"{(int)delta.TotalHours}:{delta.Minutes:D2}:{delta.Seconds:D2}"
            : $"{delta.Minutes:D2}:{delta.Seconds:D2}";
        Raise(nameof(ConnectedText));
    }
}

public sealed class ShortcutRow
{
    public string Name { get; init; } = "";
    public string Function { get; init; } = "";
    /// <summary>
    /// The Blocked value is fixed when the row is built; MainViewModel rebuilds every row after
    /// rule changes.
    /// </summary>
    public bool Blocked { get; init; }
}

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
    }

    public void ShowFromTray()
    {
        Show();
        // Restores a minimized window, because Show alone leaves it minimized. Activate then
        // brings it to the front.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // During ExitApp's Shutdown the close goes ahead normally, which avoids calling ExitApp a
        // second time.
        if (App.IsExiting) return;
        var app = (App)Application.Current;
        if (_vm.MinimizeToTray)
        {
            // El puente sigue funcionando desde la bandeja.
            e.Cancel = true;
            Hide();
            app.Tray?.Notify(Loc.T("notice_tray"));
        }
        else app.ExitApp();
    }

    /// <summary>
    /// A button inside a device row's template inherits that row as its DataContext. Any other
    /// sender gives null, and the click is ignored.
    /// </summary>
    private static DeviceRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as DeviceRow;

    private void ChangeCode_Click(object sender, RoutedEventArgs e) => _vm.ChangeCode();
    private void Disconnect_Click(object sender, RoutedEventArgs e) { if (RowOf(sender) is { } row) _vm.Disconnect(row); }
    private void Block_Click(object sender, RoutedEventArgs e) { if (RowOf(sender) is { } row) _vm.Block(row); }
    private void RefreshShortcuts_Click(object sender, RoutedEventArgs e) => _vm.RefreshShortcuts();
    private void SaveRules_Click(object sender, RoutedEventArgs e) => _vm.SaveRules();
    private void ResetRules_Click(object sender, RoutedEventArgs e) => _vm.ResetRules();
    private void UnblockAll_Click(object sender, RoutedEventArgs e) => _vm.UnblockAll();
    /// <summary>
    /// async void fits an event handler. The view model reports the result through a notice.
    /// </summary>
    private async void Firewall_Click(object sender, RoutedEventArgs e) => await _vm.AddFirewallRuleAsync();
    private void OpenLog_Click(object sender, RoutedEventArgs e) => _vm.OpenLog();
}
