using System.Text.Json;

namespace MixSwitchBridge.Services;

/// <summary>
/// Un atajo de la app: Function es la función de vMix que se comprueba contra las reglas
/// prohibidas; Query es lo que la app envía a /api.
/// </summary>
public sealed record ShortcutItem
{
    public string Name { get; init; } = "";
    public string Function { get; init; } = "";
    public string Query { get; init; } = "";
}

/// <summary>
/// Atajos que muestra la app móvil, leídos de shortcuts.json junto a los ajustes (un array JSON
/// de { "Name", "Function", "Query" }). Sin fichero, la lista está vacía.
/// </summary>
public sealed class ShortcutService
{
    private readonly SecurityService _security;
    private readonly object _gate = new();
    // La lista se sustituye entera, así que los hilos del servidor la leen sin cerrojo.
    private volatile IReadOnlyList<ShortcutItem> _items = [];
    private int _revision;

    public ShortcutService(SecurityService security)
    {
        _security = security;
        Refresh();
    }

    public string FilePath { get; } = Path.Combine(SettingsStore.Dir, "shortcuts.json");

    public IReadOnlyList<ShortcutItem> Items => _items;

    /// <summary>Sube en uno cada vez que una lectura da una lista distinta de la que había.</summary>
    public int Revision => Volatile.Read(ref _revision);

    public bool IsBlocked(ShortcutItem item) => _security.IsFunctionForbidden(item.Function);

    public void Refresh()
    {
        List<ShortcutItem> items = [];
        try
        {
            if (File.Exists(FilePath))
                items = JsonSerializer.Deserialize<List<ShortcutItem>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (Exception ex)
        {
            Log.Warn("No se pudieron leer los atajos de " + FilePath, ex);
        }

        lock (_gate)
        {
            // The first load always counts as a change, even when the list is empty.
            if (_revision > 0 && _items.SequenceEqual(items)) return;
            _items = items;
            Interlocked.Increment(ref _revision);
        }
        Log.Info($"Atajos cargados: {items.Count}");
    }
}
