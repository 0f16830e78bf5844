/*
 * Controls access with a six-digit PIN, a saved IP block list, timed kicks and wildcard rules that
 * forbid function names. PIN checks count failures per IP in a 60-second window and lock the IP
 * for 60 s after five failures. The PIN is kept as ASCII bytes for a constant-time comparison.
 * Changes to the PIN, block list or rules go into the settings store, which is saved after the
 * lock is released. Rules become case-insensitive regexes held in an array that is swapped whole,
 * so IsFunctionForbidden reads it without the lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MixSwitchBridge.Services;

public sealed class SecurityService
{
    private readonly SettingsStore _store;
    private readonly object _gate = new();
    private readonly HashSet<string> _blocked = new(StringComparer.Ordinal);
    // Tope de la tabla de intentos fallidos: pasado el límite se vacía entera para que
    // no crezca sin fin si alguien recorre IPs probando PINs.
    private const int TableLimit = 256;
    private readonly Dictionary<string, FailState> _fails = new();
    /// <summary>
    /// Maps an IP to the UTC time its kick ends. IsKicked removes expired entries when it reads
    /// them.
    /// </summary>
    private readonly Dictionary<string, DateTime> _kicked = new();
    // Un array inmutable que se sustituye entero deja leer sin cerrojo.
    private volatile Regex[] _compiled = [];
    // Se guarda en bytes para compararlo en tiempo constante con FixedTimeEquals.
    private byte[] _pinBytes = [];

    public SecurityService(SettingsStore store)
    {
        _store = store;
        foreach (var ip in store.Current.BlockedIps) _blocked.Add(ip);
        _pinBytes = Encoding.ASCII.GetBytes(store.Current.Pin);
        Compile(store.Current.ForbiddenRules);
    }

    /// <summary>
    /// The upper bound of GetInt32 is exclusive, giving 0 to 999999. "D6" pads with zeros, so 42
    /// becomes "000042".
    /// </summary>
    public static string GeneratePin() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    public string Pin => _store.Current.Pin;

    public void SetNewPin()
    {
        var pin = GeneratePin();
        lock (_gate)
        {
            _store.Current.Pin = pin;
            _pinBytes = Encoding.ASCII.GetBytes(pin);
            // Clearing the failure table also lifts temporary PIN lockouts, because LockedUntil is
            // stored in the same entries.
            _fails.Clear();
        }
        _store.Save();
        Log.Info("PIN regenerado");
    }

    /// <summary>Comprueba el PIN de una IP. Cinco fallos dentro de 60 s la bloquean
    /// durante 60 s.</summary>
    public PinResult CheckPin(string ip, string? candidate)
    {
        if (string.IsNullOrEmpty(candidate)) return PinResult.Invalid;
        // Los espacios del candidato se ignoran.
        candidate = candidate.Replace(" ", "");

        var now = DateTime.UtcNow;
        lock (_gate)
        {
            if (_fails.TryGetValue(ip, out var entryChek) && entryChek.LockedUntil > now)
                return PinResult.LockedOut;

            // The length check rejects any candidate that is not six characters. FixedTimeEquals
            // does not stop at the first differing byte.
            if (candidate.Length == 6 &&
                CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(candidate), _pinBytes))
            {
                _fails.Remove(ip);
                return PinResult.Ok;
            }

            // The table is emptied once it holds 257 IPs, and this also drops every active
            // lockout.
            if (_fails.Count > TableLimit) _fails.Clear();
            if (!_fails.TryGetValue(ip, out var entry))
            {
                entry = new FailState { WindowStart = now };
                _fails[ip] = entry;
            }
            // Failures at 0, 10, 20 and 30 s followed by a fifth at 40 s lock the IP until 100 s.
            // If the fifth came at 70 s instead, the window would restart and count it as the
            // first.
            if (now - entry.WindowStart > TimeSpan.FromSeconds(60))
            {
                entry.Count = 0;
                entry.WindowStart = now;
            }
            entry.Count++;
            if (entry.Count >= 5)
            {
                entry.LockedUntil = now.AddSeconds(60);
                // Resetting the count gives the IP five new attempts once the lockout ends.
                entry.Count = 0;
                Log.Warn("IP " + ip + " bloqueada 60 s por demasiados PIN incorrectos");
            }
            return PinResult.Invalid;
        }
    }

    public int BlockedCount { get { lock (_gate) return _blocked.Count; } }

    public bool IsBlocked(string ip)
    {
        lock (_gate) return _blocked.Contains(ip);
    }

    public void Block(string ip)
    {
        lock (_gate)
        {
            _blocked.Add(ip);
            // The saved list is rebuilt from the set, so it never holds duplicates.
            _store.Current.BlockedIps = _blocked.ToList();
        }
        _store.Save();
        Log.Info("Dispositivo bloqueado: " + ip);
    }

    public void UnblockAll()
    {
        lock (_gate)
        {
            _blocked.Clear();
            _kicked.Clear();
            _fails.Clear(); // limpia también los bloqueos temporales por PIN
            _store.Current.BlockedIps = [];
        }
        _store.Save();
        Log.Info("Todos los dispositivos desbloqueados");
    }

    /// <summary>Impide el reintento de reconexión automática tras un timeout
    /// provocado deliberadamente (p. ej. rechazar una función propia).</summary>
    public void Kick(string ip, TimeSpan duration)
    {
        lock (_gate) _kicked[ip] = DateTime.UtcNow + duration;
    }

    public bool IsKicked(string ip)
    {
        lock (_gate)
        {
            if (!_kicked.TryGetValue(ip, out var until)) return false;
            if (until > DateTime.UtcNow) return true;
            _kicked.Remove(ip);
            return false;
        }
    }

    // ---- Reglas de funciones ------------------------------------------------

    public IReadOnlyList<string> Rules => _store.Current.ForbiddenRules;

    public string RulesText => string.Join(Environment.NewLine, _store.Current.ForbiddenRules);

    public void SetRulesFromText(string text)
    {
        // Rules may be separated by newlines, commas or semicolons. Case-only duplicates keep the
        // first one, so "Stop*, stop*;Close*" gives Stop* and Close*.
        var rules = text.Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Where(r => r.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
        SetRules(rules);
    }

    public void ResetRules()
    {
        SetRules([.. DefaultRules]);
    }

    private void SetRules(List<string> rules)
    {
        _store.Current.ForbiddenRules = rules;
        Compile(rules);
        _store.Save();
    }

    private void Compile(IEnumerable<string> rules)
    {
        // Each rule is escaped, then the escaped * and ? become .* and ., and the result is
        // anchored. For example, Stop* becomes ^Stop.*$, which matches StopRecording but not
        // AutoStop.
        _compiled = rules.Select(r => r.Trim())
                         .Where(r => r.Length > 0)
                         .Select(r => new Regex(
                             "^" + Regex.Escape(r).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                             RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant))
                         .ToArray();
    }

    /// <summary>Indica si la función coincide con alguna de las reglas prohibidas
    /// (comodines <c>*</c> y <c>?</c>, sin distinguir mayúsculas).</summary>
    public bool IsFunctionForbidden(string function)
    {
        // A blank function name is never forbidden.
        if (string.IsNullOrWhiteSpace(function)) return false;
        var name = function.Trim();
        foreach (var rx in _compiled)
        {
            if (rx.IsMatch(name)) return true;
        }
        return false;
    }

    /// <summary>
    /// ResetRules copies this array into a new list, so later edits to the rules leave it
    /// unchanged.
    /// </summary>
    public static readonly string[] DefaultRules = ["Stop*", "Close*", "Remove*"];

    private sealed class FailState
    {
        public int Count;
        public DateTime WindowStart;
        public DateTime LockedUntil;
    }
}
