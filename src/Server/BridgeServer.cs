/*
 * Runs the bridge's embedded Kestrel HTTP server, retrying every five seconds until the configured
 * port opens or the token is cancelled. Every request first passes through Gatekeeper, which
 * checks the block and kick lists and the PIN, then stores the registry entry for the device in
 * HttpContext.Items. The MJPEG, audio and input-tile handlers read that entry and frames from
 * CaptureEngine, and ProxyAsync forwards filtered queries to the vMix API on the loopback address.
 * Failures to start are published through Error and ErrorChanged, and DisposeAsync stops the app
 * before it releases the shared HttpClient.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MixSwitchBridge.Capture;
using MixSwitchBridge.Services;

namespace MixSwitchBridge.Server;

/// <summary>
/// Servidor HTTP del puente (Kestrel): Status, streams de fotogramas
/// en vivo y proxy inverso de la XML API de vMix. Toda ruta pasa antes por el
/// guardia de seguridad (PIN + lista negra + rechazo).
/// </summary>
public sealed class BridgeServer : IAsyncDisposable
{
    /// <summary>
    /// Items key under which Gatekeeper stores the result of DeviceRegistry.Touch; its presence
    /// marks a request that passed the PIN check.
    /// </summary>
    private const string DeviceKey = "mixswitch.device";

    private readonly SettingsStore _store;
    private readonly SecurityService _security;
    private readonly DeviceRegistry _registry;
    private readonly VMixMonitor _monitor;
    private readonly CaptureEngine _engine;
    private readonly ShortcutService _shortcuts;
    private readonly HttpClient _vmixHttp;

    /// <summary>
    /// Holds the running app, or one whose start failed, so that DisposeAppAsync can stop it; it is
    /// null before the first start and after disposal.
    /// </summary>
    private WebApplication? _app;

    /// <summary>
    /// CR LF bytes written after each JPEG to close a multipart part.
    /// </summary>
    private static readonly byte[] CrLf = { 13, 10 };

    /// <summary>
    /// Message of the last failed start, or null once the server is listening.
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>Estado del puente cambiado (arrancó/cayó).</summary>
    public event Action? ErrorChanged;

    public BridgeServer(SettingsStore store, SecurityService security, DeviceRegistry registry,
                        VMixMonitor monitor, CaptureEngine engine, ShortcutService shortcuts)
    {
        _store = store;
        _security = security;
        _registry = registry;
        _monitor = monitor;
        _engine = engine;
        _shortcuts = shortcuts;
        _vmixHttp = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
        { Timeout = TimeSpan.FromSeconds(3) };
    }

    /// <summary>
    /// Returns after the first successful start; the server then keeps running until DisposeAsync.
    /// Each failed attempt disposes whatever was built, records the error and waits 5 s before
    /// trying again.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await StartAsync().ConfigureAwait(false);
                SetError(null);
                Log.Info($"Servidor del puente escuchando en el puerto {_store.Current.BridgePort}");
                break;
            }
            catch (Exception ex)
            {
                Log.Error($"No se pudo abrir el puerto {_store.Current.BridgePort}", ex);
                SetError(ex.Message);
                await DisposeAppAsync().ConfigureAwait(false); // por si arrancó a medias
                try
                {
                    // Cancelling the token during the wait ends the loop without another attempt.
                    await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    // La UI lee Error y redibuja el dot de puente; el evento la despierta al cambiar.
    private void SetError(string? error)
    {
        // An exception thrown by a subscriber is logged and swallowed, so it cannot break the
        // retry loop in RunAsync.
        Error = error;
        try { ErrorChanged?.Invoke(); } catch (Exception ex) { Log.Error("ErrorChanged", ex); }
    }

    private async Task StartAsync()
    {
        // The port is read once for each attempt, so a port changed in settings takes effect on
        // the next retry.
        var bridgePort = _store.Current.BridgePort;
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o =>
        {
            o.AddServerHeader = false;
            // Upgraded connections are capped at zero, which shuts out WebSocket and other
            // protocol upgrades; only plain HTTP is served.
            o.Limits.MaxConcurrentConnections = 256;
            o.Limits.MaxConcurrentUpgradedConnections = 0;
            o.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(2);
            o.Limits.MinResponseDataRate = null; // streams por WiFi pueden ir lentos
            // Listens on every IPv4 interface so that devices on the LAN can reach the bridge.
            o.Listen(IPAddress.Any, bridgePort);
        });

        var app = builder.Build();
        Configure(app);
        // Set before the start, so DisposeAppAsync also stops and disposes an app whose start failed.
        _app = app;
        await app.StartAsync().ConfigureAwait(false);
    }

    private void Configure(WebApplication app)
    {
        // Registered before any route, so no endpoint, the fallback included, runs unless
        // Gatekeeper calls next().
        app.Use(Gatekeeper);

        // --- E1.1: Status ---
        app.MapGet("/status", (HttpContext ctx) =>
        {
            // Gatekeeper sets DeviceKey only after the PIN check passes, so a /status call without
            // a PIN gets this reduced reply and leaves no entry in the registry.
            bool authenticated = ctx.Items.ContainsKey(DeviceKey);
            if (!authenticated)
                return Results.Json(new
                {
                    status = "ok", product = "MixSwitchBridge",
                    authenticated = false, pinRequired = true
                });

            // Stream sizes, tile count and audio format are fixed literals that must match the
            // handlers below, for example the 1..8 range in InputTileAsync and the 20 ms chunks.
            var vm = _monitor.Current;
            return Results.Json(new
            {
                status = "ok",
                product = "MixSwitchBridge",
                authenticated = true,
                vmixConnected = vm.Connected,
                vmixVersion = vm.Version,
                captureMode = _engine.ActiveKind.ToString().ToLowerInvariant(),
                captureConfig = _store.Current.CaptureMode,
                captureProtocol = _engine.Protocol,
                captureNative = _engine.ProtocolRuntimeAvailable,
                connectedClients = _registry.Snapshot().Count,
                shortcutsRevision = _shortcuts.Revision,
                vmixPort = _store.Current.VMixPort,
                bridgePort = _store.Current.BridgePort,
                stream = new { width = 480, height = 270, encoding = "jpeg" },
                audioAvailable = _engine.AudioAvailable,
                audioLive = _engine.AudioLive,
                audioSampleRate = _engine.Audio.SampleRate,
                audioChannels = 2,
                audioBits = 16,
                audioEncoding = "pcm_s16le",
                audioChunkMs = 20,
                audioUrl = "/audio/stream",
                inputTiles = new
                {
                    available = _engine.InputTilesAvailable,
                    count = 8,
                    width = 240,
                    height = 135,
                    fps = _store.Current.InputTileFps,
                    url = "/input{n}.jpg"
                }
            });
        });

        // Each preview or program client holds one long-lived response until it disconnects or its
        // device token is cancelled.
        app.MapGet("/stream/pvw", (HttpContext ctx) => StreamAsync(ctx, StreamKind.Pvw));
        app.MapGet("/stream/pgm", (HttpContext ctx) => StreamAsync(ctx, StreamKind.Pgm));
        app.MapGet("/audio/stream", (HttpContext ctx) => AudioStreamAsync(ctx));

        // --- Inputs de vMix: teselas JPEG bajo demanda (/inputN.jpg) ---
        app.MapGet("/input{n:int}.jpg", (HttpContext ctx, int n) => InputTileAsync(ctx, n));

        // --- E1.3: atajos (lado Windows, fuente única) ---
        app.MapGet("/shortcuts", () => Results.Json(new
        {
            revision = _shortcuts.Revision,
            items = _shortcuts.Items.Select(s => new
            {
                name = s.Name,
                function = s.Function,
                query = s.Query,
                blocked = _shortcuts.IsBlocked(s)
            })
        }));

        // Both routes share one handler, and any path after /api is ignored because the target URL
        // is built from the query string alone.
        app.MapGet("/api", ProxyAsync);
        app.MapGet("/api/{**rest}", ProxyAsync);

        // --- E3(debug): última captura estable de la salida de vMix (calibración/diagnóstico) ---
        app.MapGet("/debug/window", () =>
        {
            // Returns the window capture as a JPEG, or a 404 JSON reply when no capture is
            // available.
            var jpeg = _engine.Window.CaptureCalibrationJpeg();
            return jpeg is not null
                ? Results.File(jpeg, "image/jpeg")
                : Results.Json(new { status = "no_window" }, statusCode: 404);
        });

        // Unknown paths get a JSON 404 instead of an empty response.
        app.MapFallback(() => Results.Json(new { status = "not_found" }, statusCode: 404));
    }

    // --- E2.2: guardia de seguridad antes de cualquier ruta ---
    private async Task Gatekeeper(HttpContext ctx, Func<Task> next)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        var ipText = ip is null ? "unknown" : (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();

        // Blocked and kicked addresses are refused before the PIN is read, so they never count
        // toward PIN attempts.
        if (_security.IsBlocked(ipText))
        {
            await WriteJsonAsync(ctx, 403, "{\"status\":\"blocked\"}").ConfigureAwait(false);
            return;
        }
        if (_security.IsKicked(ipText))
        {
            await WriteJsonAsync(ctx, 403, "{\"status\":\"disconnected\"}").ConfigureAwait(false);
            return;
        }

        // A PIN in the header takes precedence, and the pin query parameter is read only when the
        // header is missing or empty.
        var pin = ctx.Request.Headers["X-MixSwitch-PIN"].FirstOrDefault();
        if (string.IsNullOrEmpty(pin))
            pin = ctx.Request.Query["pin"].FirstOrDefault();

        if (string.IsNullOrEmpty(pin) && ctx.Request.Path == "/status")
        {
            // Status sin PIN: vivo para comprobar conexión, nada de datos ni registro.
            await next().ConfigureAwait(false);
            return;
        }

        // LockedOut returns 429 and Invalid returns 401; any other result lets the request
        // through.
        PinResult result = _security.CheckPin(ipText, pin);
        if (result == PinResult.LockedOut)
        {
            ctx.Response.Headers.RetryAfter = "60";
            await WriteJsonAsync(ctx, 429, "{\"status\":\"locked\"}").ConfigureAwait(false);
            return;
        }
        if (result == PinResult.Invalid)
        {
            await WriteJsonAsync(ctx, 401, "{\"status\":\"unauthorized\"}").ConfigureAwait(false);
            return;
        }

        // E1.2: identificarse por nombre de dispositivo (cabecera o query opcional).
        var device = ctx.Request.Headers["X-Device-Name"].FirstOrDefault()
                     ?? ctx.Request.Query["device"].FirstOrDefault();
        // The object returned by Touch is later cast to DeviceEntry by the stream handlers, which
        // use its Ip and Cts.
        ctx.Items[DeviceKey] = _registry.Touch(ipText, device);
        await next().ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a prebuilt JSON string; it works only if the response has not started, so callers use
    /// it before writing any body.
    /// </summary>
    private static async Task WriteJsonAsync(HttpContext ctx, int status, string json)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(json).ConfigureAwait(false);
    }

    private async Task StreamAsync(HttpContext ctx, StreamKind kind)
    {
        // Reaching this route required the PIN path in Gatekeeper (only /status is exempt), so the
        // entry is always present.
        var device = (DeviceEntry)ctx.Items[DeviceKey]!;
        var buffer = _engine.GetBuffer(kind);
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";
        ctx.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
        ctx.Response.Headers.Pragma = "no-cache";
        // Without buffering, each FlushAsync pushes the frame out at once instead of holding it in
        // the server.
        ctx.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        // The stream ends when the client disconnects or when the device entry's Cts is cancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, device.Cts.Token);
        var ct = linked.Token;
        var stats = new ClientStats(ctx.Request.Path.Value ?? "/stream", device.Ip);
        // Paired with RemoveSubscriber in the finally block so the buffer's subscriber count stays
        // balanced on every exit path.
        buffer.AddSubscriber();
        try
        {
            // -1 marks "no frame sent yet", so the first frame reports zero skipped.
            long seq = -1;
            var lastTouch = Stopwatch.StartNew();
            while (!ct.IsCancellationRequested)
            {
                byte[] jpeg;
                long frameSeq;
                using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // A 2 s wait with no new frame is not an error: the catch refreshes the
                    // registry and waits again. Only the outer token's cancellation leaves the
                    // loop.
                    wait.CancelAfter(2000);
                    try
                    {
                        (jpeg, frameSeq) = await buffer.WaitNextAsync(seq, wait.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // Sin fotograma nuevo: mantener vivo el registro del cliente.
                        _registry.Touch(device.Ip, null);
                        continue;
                    }
                }

                // Counts the frames missed between sends, e.g. with seq 10 and frameSeq 13, frames
                // 11 and 12 are skipped, giving 2.
                long skipped = seq < 0 ? 0 : Math.Max(0, frameSeq - seq - 1);
                seq = frameSeq;
                // Multipart part header naming the boundary declared in the content type, with
                // Content-Length set to the exact JPEG size.
                var header = Encoding.ASCII.GetBytes(
                    $"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");

                var writeClock = Stopwatch.StartNew();
                using (var write = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // If one frame cannot be written within 5 s, the cancellation leaves the loop
                    // through the outer catch and drops the stalled client.
                    write.CancelAfter(5000);
                    await ctx.Response.Body.WriteAsync(header, write.Token).ConfigureAwait(false);
                    await ctx.Response.Body.WriteAsync(jpeg, write.Token).ConfigureAwait(false);
                    await ctx.Response.Body.WriteAsync(CrLf, write.Token).ConfigureAwait(false);
                    await ctx.Response.Body.FlushAsync(write.Token).ConfigureAwait(false);
                }
                stats.Sent(skipped, writeClock.ElapsedMilliseconds);

                // Refreshes the registry at most about every 2 s while frames flow, rather than
                // once per frame.
                if (lastTouch.ElapsedMilliseconds > 2000)
                {
                    _registry.Touch(device.Ip, null);
                    lastTouch.Restart();
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidOperationException)
        {
            // Cliente desconectado o expulsado.
        }
        finally
        {
            // Runs after normal cancellation and after I/O errors alike, closing the subscription
            // and logging the client's totals.
            buffer.RemoveSubscriber();
            stats.Closed();
        }
    }

    private async Task AudioStreamAsync(HttpContext ctx)
    {
        // Replies 503 before any header or subscription is set up.
        if (!_engine.AudioAvailable)
        {
            await WriteJsonAsync(ctx, 503, "{\"status\":\"audio_unavailable\",\"reason\":\"ndi_required\"}").ConfigureAwait(false);
            return;
        }

        var device = (DeviceEntry)ctx.Items[DeviceKey]!;
        var hub = _engine.Audio;
        // ?format=wav, compared case-insensitively, sends a WAV header first; otherwise raw L16
        // PCM is sent with the rate in the content type.
        bool wav = string.Equals(ctx.Request.Query["format"].FirstOrDefault(), "wav", StringComparison.OrdinalIgnoreCase);

        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = wav ? "audio/wav" : $"audio/L16;rate={hub.SampleRate};channels=2";
        ctx.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
        ctx.Response.Headers.Pragma = "no-cache";
        ctx.Response.Headers["X-Audio-Format"] = "pcm_s16le";
        ctx.Response.Headers["X-Audio-Rate"] = hub.SampleRate.ToString();
        ctx.Response.Headers["X-Audio-Channels"] = "2";
        ctx.Response.Headers["X-Audio-Chunk-Ms"] = "20";
        ctx.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, device.Cts.Token);
        var ct = linked.Token;
        var stats = new ClientStats("/audio/stream", device.Ip);
        hub.AddSubscriber();
        try
        {
            if (wav)
            {
                // The header is sent once and flushed before any sample data.
                await ctx.Response.Body.WriteAsync(hub.BuildWavHeader(), ct).ConfigureAwait(false);
                await ctx.Response.Body.FlushAsync(ct).ConfigureAwait(false);
            }

            // The start position comes from the hub, and each read returns the chunk and the
            // cursor for the next read.
            long cursor = hub.StartCursor();
            var lastTouch = Stopwatch.StartNew();
            while (!ct.IsCancellationRequested)
            {
                var (chunk, next) = await hub.ReadAsync(cursor, ct).ConfigureAwait(false);
                // Cursor 100 with next 101 gives 0 skipped, while next 104 gives 3 chunks lost.
                long skipped = Math.Max(0, next - cursor - 1);
                cursor = next;

                var writeClock = Stopwatch.StartNew();
                using (var write = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The write limit for audio is 2 s, shorter than the 5 s used for video
                    // frames.
                    write.CancelAfter(2000);
                    await ctx.Response.Body.WriteAsync(chunk, write.Token).ConfigureAwait(false);
                    await ctx.Response.Body.FlushAsync(write.Token).ConfigureAwait(false);
                }
                stats.Sent(skipped, writeClock.ElapsedMilliseconds);

                if (lastTouch.ElapsedMilliseconds > 2000)
                {
                    _registry.Touch(device.Ip, null);
                    lastTouch.Restart();
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidOperationException)
        {
            // Cliente desconectado o expulsado.
        }
        finally
        {
            hub.RemoveSubscriber();
            stats.Closed();
        }
    }

    private async Task InputTileAsync(HttpContext ctx, int number)
    {
        // Valid tile numbers are 1 to 8, matching count in /status; others get a 404 before any
        // buffer is touched.
        if (number < 1 || number > 8)
        {
            await WriteJsonAsync(ctx, 404, "{\"status\":\"not_found\"}").ConfigureAwait(false);
            return;
        }
        if (!_engine.InputTilesAvailable)
        {
            await WriteJsonAsync(ctx, 503, "{\"status\":\"inputs_unavailable\",\"reason\":\"ndi_required\"}").ConfigureAwait(false);
            return;
        }

        var buffer = _engine.GetBuffer(Streams.FromInput(number));
        // Asks for a live render of this input before waiting on its buffer.
        buffer.Request(); // pide render vivo
        // Si la última tesela tiene más de 1,5 s, esperar a la siguiente en lugar de servir la vieja.
        long prevSeq = buffer.AgeMs > 1500 ? buffer.Seq : -1;
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
        // The total wait for a tile is capped at 3 s, and a client disconnect also cancels it.
        wait.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            // E.g. with AgeMs 2000 the call waits for a sequence newer than buffer.Seq, while with
            // AgeMs 800 prevSeq is -1.
            var (jpeg, _) = await buffer.WaitNextAsync(prevSeq, wait.Token).ConfigureAwait(false);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "image/jpeg";
            ctx.Response.ContentLength = jpeg.Length;
            ctx.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            await ctx.Response.Body.WriteAsync(jpeg, ctx.RequestAborted).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ctx.RequestAborted.IsCancellationRequested)
        {
            // Sin fotograma a tiempo: 503 claro, sin streams muertos.
            ctx.Response.Headers.RetryAfter = "1";
            await WriteJsonAsync(ctx, 503, "{\"status\":\"no_frame\"}").ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cliente desconectado: nada que responder.
        }
    }

    // --- Proxy inverso de la XML API de vMix (filtrando funciones prohibidas) ---
    private async Task ProxyAsync(HttpContext ctx)
    {
        // Rebuilds the query to forward, re-escaping each key and value and keeping repeated
        // values in order.
        var parts = new List<string>();
        foreach (var pair in ctx.Request.Query)
        {
            // The PIN and device name are dropped from the query, so they never reach vMix.
            if (pair.Key.Equals("pin", StringComparison.OrdinalIgnoreCase) ||
                pair.Key.Equals("device", StringComparison.OrdinalIgnoreCase))
                continue;

            bool isFunction = pair.Key.Equals("Function", StringComparison.OrdinalIgnoreCase);
            foreach (var value in pair.Value)
            {
                // Only values of the Function key, matched case-insensitively, are checked; one
                // forbidden value rejects the whole request with 403 and nothing is forwarded.
                if (isFunction && _security.IsFunctionForbidden(value))
                {
                    Log.Warn($"Acción bloqueada desde {ctx.Connection.RemoteIpAddress}: {value}", null);
                    // Backslashes and double quotes are removed before the value is concatenated
                    // into the JSON reply.
                    var safe = (value ?? "").Replace("\\", "").Replace("\"", "");
                    await WriteJsonAsync(ctx, 403,
                        "{\"status\":\"forbidden\",\"function\":\"" + safe +
                        "\",\"message\":\"Blocked by MixSwitch Bridge security rules\"}").ConfigureAwait(false);
                    return;
                }
                parts.Add(Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(value ?? ""));
            }
        }

        var url = $"http://127.0.0.1:{_store.Current.VMixPort}/api" +
                  (parts.Count > 0 ? "/?" + string.Join("&", parts) : "");
        try
        {
            // Reading only the headers first lets the body be copied to the client as it arrives.
            using var response = await _vmixHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ctx.RequestAborted).ConfigureAwait(false);
            ctx.Response.StatusCode = (int)response.StatusCode;
            var contentType = response.Content.Headers.ContentType?.ToString();
            if (contentType is not null)
                ctx.Response.ContentType = contentType;
            ctx.Response.Headers.CacheControl = "no-store";
            await response.Content.CopyToAsync(ctx.Response.Body, ctx.RequestAborted).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
        {
            // Cliente desconectado.
        }
        catch (Exception ex)
        {
            // If the copy fails after the status has been sent, the response cannot become a 502,
            // so the failure is only logged.
            if (!ctx.Response.HasStarted)
                await WriteJsonAsync(ctx, 502, "{\"status\":\"vmix_unreachable\"}").ConfigureAwait(false);
            Log.Warn("Proxy vMix: " + ex.Message, null);
        }
    }

    private async Task DisposeAppAsync()
    {
        // The field is cleared before stopping, so a second call finds null and returns.
        var app = _app;
        _app = null;
        if (app is null) return;
        try
        {
            // Graceful stop is limited to 2 s; errors from stopping or disposing are logged rather
            // than thrown.
            await app.StopAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            await app.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn("Error al cerrar el servidor", ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeAppAsync().ConfigureAwait(false);
        // Disposed after the app stops, so no proxy request is still using it.
        _vmixHttp.Dispose();
    }

    /// <summary>Estadísticas por cliente de un stream: enviados, saltados y escritura más lenta.</summary>
    private sealed class ClientStats
    {
        /// <summary>
        /// One instance per streaming request, created on connect and reported through Closed in
        /// the handler's finally block.
        /// </summary>
        private readonly string _what;
        private readonly string _ip;
        private long _sent;
        private long _skipped;
        private long _maxWriteMs;
        private bool _slowLogged;
        private readonly Stopwatch _life = Stopwatch.StartNew();

        public ClientStats(string what, string ip)
        {
            _what = what;
            _ip = ip;
            Log.Info(what + ": cliente " + ip + " conectado");
        }

        /// <summary>
        /// Adds one sent item and the count skipped before it, and keeps the longest write time.
        /// </summary>
        public void Sent(long skippedBefore, long writeMs)
        {
            _sent++;
            _skipped += skippedBefore;
            if (writeMs > _maxWriteMs)
                _maxWriteMs = writeMs;
            // The slow-write warning is logged at most once per connection, for the first write
            // over 1000 ms.
            if (writeMs > 1000 && !_slowLogged)
            {
                _slowLogged = true;
                Log.Warn($"{_what}: el cliente {_ip} tarda {writeMs} ms en recibir un bloque (red lenta o app sin leer)", null);
            }
        }

        public void Closed()
        {
            // One summary line per connection with lifetime in whole seconds, totals and the
            // longest write.
            Log.Info($"{_what}: cliente {_ip} cerrado tras {_life.Elapsed.TotalSeconds:F0} s — {_sent} enviados, {_skipped} saltados, escritura máx. {_maxWriteMs} ms");
        }
    }
}
