// Stand-in for vMix's HTTP API (GET /api), for running and testing the bridge without vMix.
// Not vMix: it holds four inputs, the active and preview numbers, and a few functions.
using System.Net;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MixSwitchBridge.Stubs;

public sealed class VMixApiStub : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly WebApplication _app;
    private int _active = 1;
    private int _preview = 2;

    public string Version { get; }
    public string Edition { get; }
    public int Active { get { lock (_gate) return _active; } }
    public int Preview { get { lock (_gate) return _preview; } }
    /// <summary>The query string of the last request, as it arrived.</summary>
    public string LastQuery { get; private set; } = "";

    private VMixApiStub(int port, string version, string edition)
    {
        Version = version;
        Edition = edition;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
        _app = builder.Build();
        // Routing matches "/api" and "/api/" alike.
        _app.MapGet("/api", Handle);
    }

    public static async Task<VMixApiStub> StartAsync(int port = 8088, string version = "27.0.0.49", string edition = "4K")
    {
        var stub = new VMixApiStub(port, version, edition);
        await stub._app.StartAsync();
        return stub;
    }

    private IResult Handle(HttpContext ctx)
    {
        var query = ctx.Request.Query;
        LastQuery = ctx.Request.QueryString.Value ?? "";
        string? function = query["Function"].FirstOrDefault();
        if (function is null) return Results.Content(StateXml(), "text/xml");

        // Input is taken only as a number from 1 to 4. A name or key, which vMix also accepts,
        // counts here as no input.
        int? input = int.TryParse(query["Input"].FirstOrDefault(), out var n) && n is >= 1 and <= 4 ? n : null;
        lock (_gate)
        {
            switch (function)
            {
                case "PreviewInput" when input is not null:
                    _preview = input.Value;
                    break;
                case "ActiveInput" or "CutDirect" when input is not null:
                    _active = input.Value;
                    break;
                case "QuickPlay" when input is not null:
                    _active = input.Value;
                    break;
                case "Cut" or "Fade" or "QuickPlay":
                    (_active, _preview) = (_preview, _active);
                    break;
            }
        }
        return Results.Text("Function completed successfully.");
    }

    private string StateXml()
    {
        lock (_gate)
        {
            // Always reports these four Colour inputs, unlike vMix, which lists the inputs of the
            // open project.
            var inputs = new XElement("inputs", Enumerable.Range(1, 4).Select(i =>
                new XElement("input", $"Input {i}",
                    new XAttribute("key", $"00000000-0000-0000-0000-00000000000{i}"),
                    new XAttribute("number", i),
                    new XAttribute("type", "Colour"),
                    new XAttribute("title", $"Input {i}"),
                    new XAttribute("state", i == _active ? "Running" : "Paused"))));
            return new XElement("vmix",
                new XElement("version", Version),
                new XElement("edition", Edition),
                inputs,
                new XElement("active", _active),
                new XElement("preview", _preview)).ToString();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
