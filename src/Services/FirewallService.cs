using System.ComponentModel;
using System.Diagnostics;

namespace MixSwitchBridge.Services;

/// <summary>
/// En lugar de P/Invoke directo a HNetCfg.FwPolicy2 (frágil en .NET moderno por
/// las referencias COM con tipos Variant) usamos netsh, que produce exactamente
/// el mismo resultado: una regla en el cortafuegos de Windows.
/// </summary>
public static class FirewallService
{
    private const string RuleName = "MixSwitch Bridge";

    /// <summary>
    /// Añade una regla de entrada TCP para el puerto, limitada a la subred local y para
    /// cualquier perfil. Antes borra la regla del mismo nombre, así que no se duplica.
    /// Requiere elevación.
    /// </summary>
    public static Task<(bool Ok, string Error)> AddRuleAsync(int port) => Task.Run(() =>
    {
        try
        {
            // Borrar y añadir usando la misma elevación.
            var args = $"/c netsh advfirewall firewall delete rule name=\"{RuleName}\" >nul 2>&1 & " +
                       $"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP " +
                       $"localport={port} remoteip=localsubnet profile=any";
            // The runas verb only works with UseShellExecute set to true.
            var psi = new ProcessStartInfo("cmd.exe", args)
            {
                Verb = "runas",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var p = Process.Start(psi);
            if (p is null) return (false, "No se pudo iniciar netsh");
            // This waits up to 20 s. The exit code belongs to cmd, which reports the last command,
            // the add.
            if (!p.WaitForExit(20000)) return (false, "Tiempo de espera agotado");
            if (p.ExitCode == 0)
            {
                Log.Info($"Regla de firewall añadida (TCP {port})");
                return (true, "");
            }
            return (false, $"netsh devolvió el código {p.ExitCode}");
        }
        catch (Win32Exception wex) when (wex.NativeErrorCode == 1223) // ERROR_CANCELLED
        {
            return (false, "Operación cancelada por el usuario");
        }
        catch (Exception ex)
        {
            Log.Error("Firewall", ex);
            return (false, ex.Message);
        }
    });
}
