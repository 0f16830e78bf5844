/*
 * Tracks connected devices by IP address, with a cancellation token source on each entry that is
 * cancelled when the entry is retired. Touch refreshes an entry or creates one, and an entry idle
 * longer than six seconds is replaced by a new one with a fresh connection time and token.
 * Snapshot purges idle entries and returns copies ordered by connection time, while Disconnect and
 * DisconnectAll retire entries on request. Every method that touches the dictionary does so under
 * the single lock.
 */
using System.Collections.Concurrent;

namespace MixSwitchBridge.Services;

public sealed class DeviceEntry
{
    public required string Ip { get; init; }
    public string Name { get; set; } = "iOS device";
    public DateTime ConnectedSinceUtc { get; init; } = DateTime.UtcNow;
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Cancelled when the registry retires the entry, so work tied to this device can watch its
    /// token to stop.
    /// </summary>
    public CancellationTokenSource Cts { get; } = new();
}

public sealed record DeviceSnapshot(string Ip, string Name, DateTime ConnectedSinceUtc);

/// <summary>
/// Una entrada por IP. Si una IP no se ha visto durante más de <c>ActiveWindow</c>,
/// su entrada se retira (cancelando su token) y la siguiente petición abre una nueva.
/// </summary>
public sealed class DeviceRegistry
{
    /// <summary>
    /// The comparison is strictly greater, so an entry last seen 6 s ago stays and one seen 7 s ago
    /// is retired.
    /// </summary>
    private static readonly TimeSpan ActiveWindow = TimeSpan.FromSeconds(6);

    private readonly object _gate = new();
    private readonly Dictionary<string, DeviceEntry> _devices = [];

    public DeviceEntry Touch(string ip, string? name)
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            // An idle entry is retired before a new one is made, so a device that returns never
            // gets back the already cancelled token.
            if (_devices.TryGetValue(ip, out var entryOld)
                && now - entryOld.LastSeenUtc > ActiveWindow)
            {
                Retire(entryOld);
                _devices.Remove(ip);
                entryOld = null;
            }

            if (entryOld is null)
            {
                entryOld = new DeviceEntry { Ip = ip };
                _devices[ip] = entryOld;
                Log.Info("Dispositivo conectado: " + ip);
            }
            entryOld.LastSeenUtc = now;
            // A null or blank name keeps the current name, which is "iOS device" for a new entry.
            if (!string.IsNullOrWhiteSpace(name)) entryOld.Name = name.Trim();
            return entryOld;
        }
    }

    public IReadOnlyList<DeviceSnapshot> Snapshot()
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            // The keys are copied to a list first, because removing from the dictionary while
            // enumerating it would throw.
            foreach (var ipStale in _devices.Where(kv => now - kv.Value.LastSeenUtc > ActiveWindow)
                                            .Select(kv => kv.Key).ToList())
            {
                Retire(_devices[ipStale]);
                _devices.Remove(ipStale);
            }

            return _devices.Values
                .OrderBy(d => d.ConnectedSinceUtc)
                .Select(d => new DeviceSnapshot(d.Ip, d.Name, d.ConnectedSinceUtc))
                .ToList();
        }
    }

    public void Disconnect(string ip)
    {
        lock (_gate)
        {
            if (_devices.Remove(ip, out var entry)) Retire(entry);
        }
    }

    public void DisconnectAll()
    {
        lock (_gate)
        {
            foreach (var entry in _devices.Values) Retire(entry);
            _devices.Clear();
        }
    }

    private static void Retire(DeviceEntry entry)
    {
        // Exceptions from Cancel are swallowed so one entry cannot stop DisconnectAll or Snapshot
        // from removing the rest.
        try { entry.Cts.Cancel(); } catch { }
    }
}
