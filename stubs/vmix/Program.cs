// Starts the vMix API stand-in: dotnet run --project stubs/vmix -- [port] [--version V] [--edition E]
using MixSwitchBridge.Stubs;

int port = 8088;
string version = "27.0.0.49", edition = "4K";
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--version" && i + 1 < args.Length) version = args[++i];
    else if (args[i] == "--edition" && i + 1 < args.Length) edition = args[++i];
    else if (int.TryParse(args[i], out var p)) port = p;
}

await using var stub = await VMixApiStub.StartAsync(port, version, edition);
Console.WriteLine($"vMix API stand-in {version} ({edition}) on http://127.0.0.1:{port}/api — Ctrl+C to stop");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
