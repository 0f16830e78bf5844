using Microsoft.Win32;

namespace MixSwitchBridge.Services;

/// <summary>
/// Inicio con Windows: un valor en HKCU\...\Run que arranca el ejecutable con --minimized.
/// </summary>
public static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MixSwitchBridge";

    public static void Set(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --minimized");
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            Log.Warn("No se pudo cambiar el inicio con Windows", ex);
        }
    }
}
