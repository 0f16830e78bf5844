/*
 * Tests the services and UI helpers directly, without HTTP: settings persistence, PIN checks and
 * lockout, parsing of rule text and wildcard matching, the device registry, shortcut revisions,
 * the audio hub's catch-up rule and language switching. Most tests start from
 * TestEnvironment.FreshStore, so the files under SettingsStore.Dir belong to that test.
 * Loc.Instance is shared by all tests, so its test restores Spanish when it finishes.
 */
using System.ComponentModel;
using System.Text.Json;
using MixSwitchBridge.Capture;
using MixSwitchBridge.Services;
using MixSwitchBridge.UI;

namespace MixSwitchBridge.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void FirstStartGetsASixDigitPinAndSettingsSurviveSaveAndLoad()
    {
        // The first Load found no valid PIN, so it generated one and saved it, which is why the
        // file already exists.
        var first = TestEnvironment.FreshStore();
        Assert.Matches("^[0-9]{6}$", first.Current.Pin);
        Assert.True(File.Exists(SettingsStore.FilePath));

        first.Current.Language = "en";
        first.Current.BridgePort = 9100;
        first.Current.ForbiddenRules = ["Foo*"];
        first.Save();

        // The PIN that comes back is the same one, so a valid PIN is not generated again on load.
        var second = SettingsStore.Load();
        Assert.Equal(first.Current.Pin, second.Current.Pin);
        Assert.Equal("en", second.Current.Language);
        Assert.Equal(9100, second.Current.BridgePort);
        Assert.Equal(["Foo*"], second.Current.ForbiddenRules);
    }

    [Fact]
    public void AnUnreadableFileGivesTheDefaults()
    {
        TestEnvironment.FreshStore();
        // Truncated JSON makes Deserialize throw, so Load falls back to new AppSettings. Its
        // BridgePort is expected to be 8090, and the PIN check then produces a six-digit PIN.
        File.WriteAllText(SettingsStore.FilePath, "{ \"BridgePort\": ");
        var store = SettingsStore.Load();
        Assert.Equal(8090, store.Current.BridgePort);
        Assert.Matches("^[0-9]{6}$", store.Current.Pin);
    }
}

public class SecurityServiceTests
{
    private static SecurityService WithPin(string pin)
    {
        var store = TestEnvironment.FreshStore();
        store.Current.Pin = pin;
        return new SecurityService(store);
    }

    [Fact]
    public void TheRightPinPassesWithSpaces()
    {
        var security = WithPin("123456");
        // Spaces in the entry are ignored, while a seven-digit entry fails.
        Assert.Equal(PinResult.Ok, security.CheckPin("10.0.0.5", "123 456"));
        Assert.Equal(PinResult.Invalid, security.CheckPin("10.0.0.5", "123457"));
        Assert.Equal(PinResult.Invalid, security.CheckPin("10.0.0.5", "1234567"));
    }

    [Fact]
    public void FiveFailuresLockTheIpAndFourDoNot()
    {
        var security = WithPin("123456");
        for (int i = 0; i < 4; i++) Assert.Equal(PinResult.Invalid, security.CheckPin("10.0.0.5", "000000"));
        // This success must clear the four failures, because the next loop expects five more
        // Invalid results before LockedOut appears.
        Assert.Equal(PinResult.Ok, security.CheckPin("10.0.0.5", "123456"));

        for (int i = 0; i < 5; i++) Assert.Equal(PinResult.Invalid, security.CheckPin("10.0.0.5", "000000"));
        Assert.Equal(PinResult.LockedOut, security.CheckPin("10.0.0.5", "123456"));
        Assert.Equal(PinResult.Ok, security.CheckPin("10.0.0.6", "123456"));
    }

    [Fact]
    public void RulesFromTextMatchWithWildcards()
    {
        var security = WithPin("123456");
        // Rules are split on line breaks, commas, semicolons and spaces. Empty entries are
        // dropped, and "stop*" is dropped as a case-insensitive duplicate of Stop*.
        security.SetRulesFromText("Stop*\r\nOverlayInput?In, Cut;;  ;stop*");

        Assert.Equal(["Stop*", "OverlayInput?In", "Cut"], security.Rules);
        // A rule must match the whole name, ignoring case. * covers any run of characters, so
        // AutoStop fails; ? stands for exactly one character, so OverlayInput12In fails.
        Assert.True(security.IsFunctionForbidden("StopRecording"));
        Assert.True(security.IsFunctionForbidden("stopstreaming"));
        Assert.False(security.IsFunctionForbidden("AutoStop"));
        Assert.True(security.IsFunctionForbidden("OverlayInput1In"));
        Assert.False(security.IsFunctionForbidden("OverlayInput12In"));
        Assert.True(security.IsFunctionForbidden("Cut"));
        Assert.False(security.IsFunctionForbidden("CutDirect"));
    }
}

public class DeviceRegistryTests
{
    [Fact]
    public void OneEntryPerIpKeepsItsNameWhenTheNextIsBlank()
    {
        // Entries are keyed by IP, and a null or blank name leaves the stored name unchanged.
        var registry = new DeviceRegistry();
        registry.Touch("10.0.0.5", "iPad");
        registry.Touch("10.0.0.5", null);
        registry.Touch("10.0.0.5", "  ");
        registry.Touch("10.0.0.6", null);

        var devices = registry.Snapshot();
        Assert.Equal(2, devices.Count);
        Assert.Equal("iPad", devices.Single(d => d.Ip == "10.0.0.5").Name);
    }

    [Fact]
    public void DisconnectCancelsTheEntrysToken()
    {
        var registry = new DeviceRegistry();
        var entry = registry.Touch("10.0.0.5", null);
        var other = registry.Touch("10.0.0.6", null);

        // Disconnect cancels the token of that entry only and removes it from the snapshot.
        registry.Disconnect("10.0.0.5");
        Assert.True(entry.Cts.IsCancellationRequested);
        Assert.False(other.Cts.IsCancellationRequested);
        Assert.Equal(["10.0.0.6"], registry.Snapshot().Select(d => d.Ip));

        registry.DisconnectAll();
        Assert.True(other.Cts.IsCancellationRequested);
        Assert.Empty(registry.Snapshot());
    }
}

public class ShortcutServiceTests
{
    private static void WriteShortcuts(params object[] items)
        => File.WriteAllText(Path.Combine(SettingsStore.Dir, "shortcuts.json"), JsonSerializer.Serialize(items));

    [Fact]
    public void ItemsComeFromTheFileAndTheRevisionMovesOnlyOnAChange()
    {
        var security = new SecurityService(TestEnvironment.FreshStore());
        WriteShortcuts(new { Name = "Cut", Function = "Cut", Query = "Function=Cut" },
                       new { Name = "Rec off", Function = "StopRecording", Query = "Function=StopRecording" });
        // The constructor reads the file, so the revision is already 1.
        var shortcuts = new ShortcutService(security);

        Assert.Equal(["Cut", "Rec off"], shortcuts.Items.Select(i => i.Name));
        Assert.Equal("Function=Cut", shortcuts.Items[0].Query);
        Assert.False(shortcuts.IsBlocked(shortcuts.Items[0]));
        Assert.True(shortcuts.IsBlocked(shortcuts.Items[1]));
        Assert.Equal(1, shortcuts.Revision);

        // The unchanged file gives an equal sequence, because records compare by value, so the
        // revision stays at 1.
        shortcuts.Refresh();
        Assert.Equal(1, shortcuts.Revision);

        WriteShortcuts(new { Name = "Fade", Function = "Fade", Query = "Function=Fade" });
        shortcuts.Refresh();
        Assert.Equal(2, shortcuts.Revision);
        Assert.Equal("Fade", shortcuts.Items.Single().Name);

        // The missing file gives an empty list, which differs from the one-item list, so the
        // revision rises to 3.
        File.Delete(shortcuts.FilePath);
        shortcuts.Refresh();
        Assert.Empty(shortcuts.Items);
        Assert.Equal(3, shortcuts.Revision);
    }
}

public class AudioHubTests
{
    [Fact]
    public async Task AReaderMoreThanSixChunksBehindJumpsToTheNewest()
    {
        var hub = new AudioHub(48000);
        // Ten one-byte chunks are published, and the byte in each chunk equals its position, 0 to
        // 9.
        for (byte i = 0; i < 10; i++) hub.Publish([i]);

        // Position 4 is six behind the ten chunks published, so it is served as asked: chunk 4,
        // next 5.
        var (chunk, next) = await hub.ReadAsync(4, CancellationToken.None);
        Assert.Equal((4, 5L), (chunk[0], next));

        (chunk, next) = await hub.ReadAsync(3, CancellationToken.None);
        // Position 3 is seven behind, so the reader jumps to the newest chunk, 9, with next 10.
        Assert.Equal((9, 10L), (chunk[0], next));
    }
}

public class LocTests
{
    [Fact]
    public void TheLanguageSwitchesTextsAndFFormats()
    {
        var raised = new List<string?>();
        PropertyChangedEventHandler handler = (_, e) => raised.Add(e.PropertyName);
        Loc.Instance.PropertyChanged += handler;
        try
        {
            // Besides the new text, the switch raises "Item[]", the name WPF bindings use for an
            // indexer, so bound texts refresh.
            Loc.Instance.Language = "en";
            Assert.Equal("Save", Loc.T("save"));
            Assert.Equal("vMix 27.0.0.49 detected (4K) · 1 device connected",
                Loc.F("banner_open", "27.0.0.49", "4K", Loc.T("devices_one")));
            Assert.Contains("Item[]", raised);

            // The upper-case code "EN" is not taken as English, so the texts are Spanish.
            Loc.Instance.Language = "EN";
            Assert.Equal("Guardar", Loc.T("save"));
            Assert.Equal("Dispositivos bloqueados: 3", Loc.F("blocked_count", 3));
        }
        finally
        {
            // Unsubscribing and restoring "es" keep this test from affecting others that use the
            // same instance.
            Loc.Instance.PropertyChanged -= handler;
            Loc.Instance.Language = "es";
        }
    }
}
