/*
 * Drives the bridge end to end over HTTP, with a fresh TestBridge per test that is released by
 * await using and a VMixApiStub behind it whose LastQuery and Preview are read back. The tests
 * cover the PIN guard and its lockout, blocked and kicked addresses, the JPEG multipart streams
 * and input tiles, L16 and WAV audio, the shortcuts list, proxied /api calls and unknown paths.
 * Streaming tests open raw response bodies and check the exact byte layout of the first part. The
 * monitor test builds its own store, stub and VMixMonitor and watches the state change over time.
 */
using System.Net;
using System.Text;
using System.Xml.Linq;
using MixSwitchBridge.Capture;
using MixSwitchBridge.Services;
using MixSwitchBridge.Stubs;

namespace MixSwitchBridge.Tests;

public class StatusTests
{
    [Fact]
    public async Task WithoutPinOnlyLivenessWithThePinTheFullState()
    {
        await using var b = await TestBridge.StartAsync();

        // A null second argument gives an unauthenticated request, which is expected to see only
        // authenticated and pinRequired and no vMix fields. The call without that argument is
        // expected to be authenticated.
        var anonymous = await b.JsonAsync(await b.GetAsync("/status", null));
        Assert.False(anonymous.GetProperty("authenticated").GetBoolean());
        Assert.True(anonymous.GetProperty("pinRequired").GetBoolean());
        Assert.False(anonymous.TryGetProperty("vmixConnected", out _));

        var full = await b.JsonAsync(await b.GetAsync("/status"));
        Assert.True(full.GetProperty("authenticated").GetBoolean());
        Assert.True(full.GetProperty("vmixConnected").GetBoolean());
        Assert.Equal("27.0.0.49", full.GetProperty("vmixVersion").GetString());
        // One client is expected even though the test's loopback address has made two requests, so
        // clients are counted once per address.
        Assert.Equal(1, full.GetProperty("connectedClients").GetInt32());
        Assert.Equal(b.Store.Current.VMixPort, full.GetProperty("vmixPort").GetInt32());
        Assert.Equal(b.Store.Current.BridgePort, full.GetProperty("bridgePort").GetInt32());
    }
}

public class PinGuardTests
{
    [Fact]
    public async Task WrongPinIs401AndTheSixthTryAfterFiveWrongIs429()
    {
        await using var b = await TestBridge.StartAsync();
        // Picks a six-digit PIN that is sure to differ from the real one.
        string wrong = b.Security.Pin == "000000" ? "111111" : "000000";

        // A PIN given only in the query string also authenticates. This success comes before the
        // failures, so the five failures that follow are counted from zero.
        Assert.Equal(HttpStatusCode.OK, (await b.GetAsync("/shortcuts?pin=" + b.Security.Pin, null)).StatusCode);
        for (int i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await b.GetAsync("/shortcuts", wrong)).StatusCode);

        // The sixth request carries the right PIN and is still refused with 429, so the lockout is
        // checked before the PIN.
        var locked = await b.GetAsync("/shortcuts");
        Assert.Equal((HttpStatusCode)429, locked.StatusCode);
        Assert.Equal("60", locked.Headers.GetValues("Retry-After").Single());
    }

    [Fact]
    public async Task BlockedAndKickedAddressesAreRefusedEvenWithThePin()
    {
        await using var b = await TestBridge.StartAsync();

        // A block wins over a correct PIN; blocked and kicked addresses both get 403 and differ
        // only in the JSON status.
        b.Security.Block("127.0.0.1");
        var blocked = await b.GetAsync("/status");
        Assert.Equal(HttpStatusCode.Forbidden, blocked.StatusCode);
        Assert.Equal("blocked", (await b.JsonAsync(blocked)).GetProperty("status").GetString());

        // Unblocking first makes the second check see only the 30-second kick.
        b.Security.UnblockAll();
        b.Security.Kick("127.0.0.1", TimeSpan.FromSeconds(30));
        var kicked = await b.GetAsync("/status");
        Assert.Equal(HttpStatusCode.Forbidden, kicked.StatusCode);
        Assert.Equal("disconnected", (await b.JsonAsync(kicked)).GetProperty("status").GetString());
    }
}

public class StreamTests
{
    /// <summary>
    /// Expects the first part to be the boundary line, the JPEG content type, a Content-Length line
    /// and a blank line, then exactly that many bytes. For "Content-Length: 5120" the slice skips
    /// the 16-character prefix and reads 5120 bytes.
    /// </summary>
    internal static async Task<byte[]> FirstJpegAsync(TestBridge b, string path)
    {
        var (response, body) = await b.OpenAsync(path);
        // Disposing the response ends the endless stream once the first frame has been read.
        using (response)
        {
            Assert.Equal("multipart/x-mixed-replace; boundary=frame", response.Content.Headers.ContentType!.ToString());
            Assert.Equal("--frame", await TestBridge.ReadLineAsync(body));
            Assert.Equal("Content-Type: image/jpeg", await TestBridge.ReadLineAsync(body));
            var length = await TestBridge.ReadLineAsync(body);
            Assert.StartsWith("Content-Length: ", length);
            Assert.Equal("", await TestBridge.ReadLineAsync(body));
            return await TestBridge.ReadExactlyAsync(body, int.Parse(length["Content-Length: ".Length..]));
        }
    }

    [Fact]
    public async Task PgmAndPvwStreamTheirQuarterOfTheMultiView()
    {
        await using var b = await TestBridge.StartAsync();
        // Each frame is checked against the sender's colour at 480 by 270. NDI is expected as the
        // capture kind when no protocol has been chosen.
        Sender.AssertColor(Sender.Pgm, await FirstJpegAsync(b, "/stream/pgm"), 480, 270);
        Sender.AssertColor(Sender.Pvw, await FirstJpegAsync(b, "/stream/pvw"), 480, 270);
        Assert.Equal(CaptureKind.Ndi, b.Engine.ActiveKind);
    }
}

public class InputTileTests
{
    [Fact]
    public async Task Input3IsItsCellAndOutOfRangeInputsAre404()
    {
        await using var b = await TestBridge.StartAsync();
        // A tile is a single JPEG, not a stream, and input 3 is checked at 240 by 135.
        var tile = await b.GetAsync("/input3.jpg");
        Assert.Equal(HttpStatusCode.OK, tile.StatusCode);
        Assert.Equal("image/jpeg", tile.Content.Headers.ContentType!.MediaType);
        Sender.AssertColor(Sender.Input(3), await tile.Content.ReadAsByteArrayAsync(), 240, 135);

        // Numbers outside the range on both sides, 0 and 9, give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await b.GetAsync("/input0.jpg")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await b.GetAsync("/input9.jpg")).StatusCode);
    }

    [Fact]
    public async Task WindowCaptureModeHasNoTiles()
    {
        await using var b = await TestBridge.StartAsync();
        // In window capture mode a tile gives 503 with inputs_unavailable, not 404.
        b.Engine.SetMode("window");
        var tile = await b.GetAsync("/input3.jpg");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, tile.StatusCode);
        Assert.Equal("inputs_unavailable", (await b.JsonAsync(tile)).GetProperty("status").GetString());
    }
}

public class AudioTests
{
    /// <summary>
    /// A stereo 16-bit frame is four bytes. BlockCopy reads them in host byte order, which on a
    /// little-endian host matches the pcm_s16le format the stream announces, and leaves left and
    /// right interleaved.
    /// </summary>
    private static async Task<short[]> ReadSamplesAsync(Stream body, int frames)
    {
        var bytes = await TestBridge.ReadExactlyAsync(body, frames * 4);
        var samples = new short[frames * 2];
        Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
        return samples;
    }

    [Fact]
    public async Task L16CarriesTheSourceSamplesAsSixteenBitStereo()
    {
        // 20 ms at 48 kHz; every left sample is distinct and the right one is its negative.
        var left = Enumerable.Range(0, 960).Select(i => (i + 1) / 1024f).ToArray();
        // Negating the left channel lets the test tell the channels apart and would show them
        // swapped.
        var right = left.Select(s => -s).ToArray();
        await using var b = await TestBridge.StartAsync();
        // Written before the stream opens. The test expects these 960 frames to repeat in a loop.
        Sender.WritePcm(48000, left, right);

        var (response, body) = await b.OpenAsync("/audio/stream");
        using (response)
        {
            // Spaces are removed so the check does not depend on how the parameters of the header
            // are spaced.
            Assert.Equal("audio/L16;rate=48000;channels=2", response.Content.Headers.ContentType!.ToString().Replace(" ", ""));
            Assert.Equal("pcm_s16le", response.Headers.GetValues("X-Audio-Format").Single());
            Assert.Equal("48000", response.Headers.GetValues("X-Audio-Rate").Single());
            Assert.Equal("2", response.Headers.GetValues("X-Audio-Channels").Single());
            Assert.Equal("20", response.Headers.GetValues("X-Audio-Chunk-Ms").Single());

            // 2000 frames is more than twice the 960-frame source, so the comparison crosses the
            // loop point at least twice.
            var samples = await ReadSamplesAsync(body, 2000);
            // Uses the same scale and rounding as the stream. For example, i = 0 gives 1/1024 ×
            // 32767 ≈ 32.0, which rounds to 32, and neighbouring values lie about 32 apart.
            var expected = left.Select(s => (short)Math.Round(s * 32767f)).ToList();
            // The stream may begin anywhere in the loop, so the first sample gives the offset k.
            // Frame i must then be source frame (k + i) mod 960; for example, k = 950 and i = 15
            // give frame 5.
            int k = expected.IndexOf(samples[0]);
            Assert.True(k >= 0, "first sample is not one of the source's");
            for (int i = 0; i < 2000; i++)
            {
                Assert.Equal(expected[(k + i) % 960], samples[2 * i]);
                Assert.Equal(-expected[(k + i) % 960], samples[2 * i + 1]);
            }
        }
    }

    [Fact]
    public async Task A441MonoSourceIsResampledTo48kOnBothChannels()
    {
        // Four periods of a 100 Hz sine at 44.1 kHz, so the source repeats seamlessly.
        var mono = Enumerable.Range(0, 1764).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 100 * i / 44100f)).ToArray();
        await using var b = await TestBridge.StartAsync();
        // One channel only, so the bridge has to fill both channels itself.
        Sender.WritePcm(44100, mono);

        var (response, body) = await b.OpenAsync("/audio/stream");
        using (response)
        {
            // 4800 frames at 48 kHz is 100 ms, or ten periods of 100 Hz.
            var samples = await ReadSamplesAsync(body, 4800);
            var rising = new List<int>();
            // Starts at 1 because each step compares a frame with the one before it. It also
            // checks that left equals right, which shows the mono source is copied to both
            // channels.
            for (int i = 1; i < 4800; i++)
            {
                Assert.Equal(samples[2 * i], samples[2 * i + 1]);
                // Records a rising zero crossing: the previous sample is negative and the current
                // one is not.
                if (samples[2 * (i - 1)] < 0 && samples[2 * i] >= 0) rising.Add(i);
            }
            // Ten periods give about ten crossings; requiring only 8 leaves room for the phase at
            // which the read starts.
            Assert.True(rising.Count >= 8);
            // A 100 Hz period is 441 samples at 44.1 kHz but 480 at 48 kHz, so gaps of 479 to 481
            // show the rate was converted, within one sample.
            foreach (var (a, c) in rising.Zip(rising.Skip(1))) Assert.InRange(c - a, 479, 481);
        }
    }

    [Fact]
    public async Task WavStartsWithA48kStereo16BitHeader()
    {
        await using var b = await TestBridge.StartAsync();
        // Silence is enough here, because only the header is read.
        Sender.WritePcm(48000, new float[960], new float[960]);

        var (response, body) = await b.OpenAsync("/audio/stream?format=wav");
        using (response)
        {
            Assert.Equal("audio/wav", response.Content.Headers.ContentType!.MediaType);
            // Checks the canonical 44-byte header: channels at offset 22, sample rate at 24, bits
            // per sample at 34 and the "data" tag at 36.
            var header = await TestBridge.ReadExactlyAsync(body, 44);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(header, 0, 4));
            Assert.Equal("WAVE", Encoding.ASCII.GetString(header, 8, 4));
            Assert.Equal(2, BitConverter.ToUInt16(header, 22));
            Assert.Equal(48000u, BitConverter.ToUInt32(header, 24));
            Assert.Equal(16, BitConverter.ToUInt16(header, 34));
            Assert.Equal("data", Encoding.ASCII.GetString(header, 36, 4));
        }
    }

    [Fact]
    public async Task WindowCaptureModeHasNoAudio()
    {
        await using var b = await TestBridge.StartAsync();
        b.Engine.SetMode("window");
        // Window capture mode has no audio source, so the stream route gives 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await b.GetAsync("/audio/stream")).StatusCode);
    }
}

public class ShortcutsRouteTests
{
    [Fact]
    public async Task ListsTheFilesItemsWithBlockedAndRevision()
    {
        // The file is written after the fresh store and before StartAsync, so the bridge's first
        // load reads it.
        TestEnvironment.FreshStore();
        File.WriteAllText(Path.Combine(SettingsStore.Dir, "shortcuts.json"),
            """[{ "Name": "Cut", "Function": "Cut", "Query": "Function=Cut" }, { "Name": "Stop", "Function": "StopRecording", "Query": "Function=StopRecording" }]""");
        await using var b = await TestBridge.StartAsync();

        var json = await b.JsonAsync(await b.GetAsync("/shortcuts"));
        // The revision is 1 because the first load always counts as a change.
        Assert.Equal(1, json.GetProperty("revision").GetInt32());
        var items = json.GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(["Cut", "Stop"], items.Select(i => i.GetProperty("name").GetString()));
        Assert.Equal("Function=StopRecording", items[1].GetProperty("query").GetString());
        // No rules are set here, so a fresh store's default rules are expected to block
        // StopRecording. The JSON keys come out in camelCase, although the file uses PascalCase.
        Assert.Equal([false, true], items.Select(i => i.GetProperty("blocked").GetBoolean()));
    }
}

public class ApiProxyTests
{
    /// <summary>
    /// A GET of /api without a Function passes through to the stub's state XML, and its preview
    /// element is read as a number.
    /// </summary>
    private static async Task<int> PreviewThroughBridgeAsync(TestBridge b)
        => (int)XElement.Parse(await (await b.GetAsync("/api")).Content.ReadAsStringAsync()).Element("preview")!;

    [Fact]
    public async Task PreviewInputReachesVMixWithoutPinOrDevice()
    {
        await using var b = await TestBridge.StartAsync();
        // The device and pin parameters are stripped before forwarding: LastQuery shows that only
        // Function and Input reached the stub, although the request used /api/.
        var response = await b.GetAsync($"/api/?Function=PreviewInput&Input=3&device=iPad&pin={b.Security.Pin}", null);
        Assert.Equal("Function completed successfully.", await response.Content.ReadAsStringAsync());
        Assert.Equal("?Function=PreviewInput&Input=3", b.VMix.LastQuery);
        // Preview moved from the stub's starting value of 2 to 3.
        Assert.Equal(3, await PreviewThroughBridgeAsync(b));
    }

    [Fact]
    public async Task AForbiddenFunctionIs403AndNeverReachesVMix()
    {
        await using var b = await TestBridge.StartAsync();
        // The rule Preview* matches PreviewInput, so the request gets 403 and the stub's preview
        // stays at its starting value of 2.
        b.Security.SetRulesFromText("Preview*");
        var response = await b.GetAsync("/api/?Function=PreviewInput&Input=4");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal("forbidden", (await b.JsonAsync(response)).GetProperty("status").GetString());
        Assert.Equal(2, b.VMix.Preview);
    }

    [Fact]
    public async Task VMixUnreachableIs502()
    {
        await using var b = await TestBridge.StartAsync();
        // With the stub stopped the proxy cannot connect, and that is reported as 502.
        await b.StopVMixAsync();
        Assert.Equal(HttpStatusCode.BadGateway, (await b.GetAsync("/api/?Function=Cut")).StatusCode);
    }
}

public class DebugWindowAndUnknownPathTests
{
    [Fact]
    public async Task NoVMixWindowHereAndUnknownPathsAre404()
    {
        await using var b = await TestBridge.StartAsync();
        // No vMix window is expected here, so the route answers 404 with a JSON status of
        // no_window.
        var window = await b.GetAsync("/debug/window");
        Assert.Equal(HttpStatusCode.NotFound, window.StatusCode);
        Assert.Equal("no_window", (await b.JsonAsync(window)).GetProperty("status").GetString());

        // Unknown paths also answer with a JSON status, not_found, rather than a bare 404.
        var unknown = await b.GetAsync("/nothing/here");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("not_found", (await b.JsonAsync(unknown)).GetProperty("status").GetString());
    }
}

public class OmtTests
{
    [Fact]
    public async Task OmtDeliversThePgmQuarter()
    {
        await using var b = await TestBridge.StartAsync();
        // The protocol is switched before the stream opens, and ActiveKind confirms that OMT was
        // used.
        b.Engine.SetProtocol("omt");
        Sender.AssertColor(Sender.Pgm, await StreamTests.FirstJpegAsync(b, "/stream/pgm"), 480, 270);
        Assert.Equal(CaptureKind.Omt, b.Engine.ActiveKind);
    }
}

public class VMixMonitorTests
{
    [Fact]
    public async Task FollowsVMixComingAndGoing()
    {
        // The test builds its own store on a free port, so its stub cannot collide with another
        // one.
        var store = TestEnvironment.FreshStore();
        store.Current.VMixPort = TestEnvironment.FreePort();
        // Not under await using, because the test disposes the stub halfway through to simulate
        // vMix closing.
        var vmix = await VMixApiStub.StartAsync(store.Current.VMixPort, "29.1.0.12", "Pro");
        using var monitor = new VMixMonitor(store);
        var seen = new List<VMixState>();
        // StateChanged fires on the polling thread, so the list is locked both here and when it is
        // read.
        monitor.StateChanged += s => { lock (seen) seen.Add(s); };
        monitor.Start();

        await TestEnvironment.Eventually(() => monitor.Current.Connected);
        Assert.Equal(("29.1.0.12", "Pro", 29), (monitor.Current.Version, monitor.Current.Edition, monitor.Current.Major));

        await vmix.DisposeAsync();
        await TestEnvironment.Eventually(() => !monitor.Current.Connected);
        // Exactly [true, false] is expected. The starting Closed state is never raised, and
        // repeated identical polls compare equal as records, so they raise nothing.
        lock (seen) Assert.Equal([true, false], seen.Select(s => s.Connected));
    }
}
