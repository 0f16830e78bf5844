using System.Text.Json;
using MixSwitchBridge.Models;

namespace MixSwitchBridge.Services;

/// <summary>
/// Ajustes guardados en %AppData%\MixSwitchBridge\settings.json. <see cref="Current"/> es el
/// objeto que leen y cambian todas las clases; <see cref="Save"/> lo escribe entero.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    // La UI y los hilos del servidor guardan a la vez: una sola escritura cada vez.
    private readonly object _gate = new();

    /// <summary>La carpeta de la aplicación; el log vive en su subcarpeta logs.</summary>
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MixSwitchBridge");

    public static string FilePath => Path.Combine(Dir, "settings.json");

    public AppSettings Current { get; }

    private SettingsStore(AppSettings current) => Current = current;

    /// <summary>
    /// Sin fichero, o con uno ilegible, se usan los valores por defecto. Un PIN que no sea de seis
    /// dígitos (primer arranque) se genera y se guarda al momento.
    /// </summary>
    public static SettingsStore Load()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(FilePath))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
        }
        catch (Exception ex)
        {
            Log.Warn("No se pudieron leer los ajustes; se usan los valores por defecto", ex);
        }

        var store = new SettingsStore(settings ?? new AppSettings());
        if (store.Current.Pin is not { Length: 6 } pin || !pin.All(char.IsAsciiDigit))
        {
            store.Current.Pin = SecurityService.GeneratePin();
            store.Save();
        }
        return store;
    }

    public void Save()
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, JsonOptions));
            }
            catch (Exception ex)
            {
                Log.Error("No se pudieron guardar los ajustes", ex);
            }
        }
    }
}
