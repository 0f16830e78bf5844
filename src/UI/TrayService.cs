/*
 * Shows a notification-area icon whose two menu items call the supplied show and exit callbacks,
 * and double-clicking the icon also calls show. Menu texts come from Loc and are refreshed by
 * UpdateLanguage, which the constructor runs once. Dispose hides and frees the icon, along with
 * any icon this class loaded itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MixSwitchBridge.UI;

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _openItem;
    private readonly ToolStripMenuItem _exitItem;
    private readonly Icon? _ownedIcon;

    public TrayService(Action show, Action exit)
    {
        // Icono del propio ejecutable a tamaño pequeño, o el de sistema como respaldo.
        _ownedIcon = LoadTrayIcon();

        _openItem = new ToolStripMenuItem();
        _openItem.Click += (_, _) => show();
        _exitItem = new ToolStripMenuItem();
        _exitItem.Click += (_, _) => exit();

        var menu = new ContextMenuStrip();
        menu.Items.Add(_openItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_exitItem);

        _icon = new NotifyIcon
        {
            Icon = _ownedIcon ?? SystemIcons.Application,
            Text = "MixSwitch Bridge",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => show();
        UpdateLanguage();
    }

    /// <summary>
    /// Icono asociado al ejecutable, reducido al tamaño de icono pequeño del sistema.
    /// Devuelve null si no se puede obtener.
    /// </summary>
    private static Icon? LoadTrayIcon()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return null;
            using var group = Icon.ExtractAssociatedIcon(exe);
            if (group is null) return null;
            // A new icon at the small system size is returned, and the extracted icon is disposed
            // when the method leaves.
            return new Icon(group, SystemInformation.SmallIconSize);
        }
        catch
        {
            return null;
        }
    }

    public void UpdateLanguage()
    {
        _openItem.Text = Loc.T("tray_open");
        _exitItem.Text = Loc.T("tray_exit");
    }

    public void Notify(string text)
    {
        // Balloon failures are ignored so a notification never interrupts the caller.
        try { _icon.ShowBalloonTip(3000, "MixSwitch Bridge", text, ToolTipIcon.Info); }
        catch { }
    }

    public void Dispose()
    {
        // Hidden first so the icon leaves the notification area before it is freed.
        _icon.Visible = false;
        _icon.Dispose();
        // Only the icon this class created is disposed. SystemIcons.Application is left alone.
        _ownedIcon?.Dispose();
    }
}
