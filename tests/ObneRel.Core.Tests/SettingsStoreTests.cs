/*
 * Checks that the settings and session stores read back what they saved, give defaults for
 * unreadable files, and that hotkey text parses into modifier and key codes. The stores use the
 * fixed files under AppPaths, which TestRoot points at a temp folder.
 */
using System.Text.Json.Nodes;
using ObneRel.Core.Text;

namespace ObneRel.Core.Tests;

/// <summary>The stores read the fixed files under the test root, so these run one after another.</summary>
public class SettingsStoreTests
{
    [Fact]
    public void SetByPathIsSavedAndReadBack()
    {
        // Deleting the file makes the store start from defaults.
        File.Delete(AppPaths.SettingsFile);
        var store = new SettingsStore();
        var changed = new List<string>();
        store.Changed += changed.Add;

        store.Set("overlay.enabled", false);
        store.Set("mini.size", "square");
        store.Set("hotkeys.next", "Ctrl+Alt+Right");
        // Neither the unknown key nor the wrong-typed value may raise Changed. The expected list
        // has no entry for them, while Update reports the key name it was given.
        store.Set("overlay.nope", true);                 // unknown key
        store.Set("overlay.opacity", "much");            // wrong type
        store.Update(s => s.Modes.Active = "night", "modes.active");

        Assert.Equal(["overlay.enabled", "mini.size", "hotkeys.next", "modes.active"], changed);
        var read = new SettingsStore().Current;
        // Opacity stays at its default of 90 because the bad value was rejected. The hotkey map
        // holds exactly the keys in HotkeyActions.
        Assert.Equal((false, "square", 90, "night"), (read.Overlay.Enabled, read.Mini.Size, read.Overlay.Opacity, read.Modes.Active));
        Assert.Equal("Ctrl+Alt+Right", read.Hotkeys["next"]);
        Assert.Equal(Settings.HotkeyActions.Order(), read.Hotkeys.Keys.Order());
    }

    [Fact]
    public void BrokenFilesGiveDefaults()
    {
        // Malformed JSON, and a JSON array where an object is expected, both give defaults. A
        // later Save writes data that a new store reads back.
        File.WriteAllText(AppPaths.SettingsFile, "{ not json");
        File.WriteAllText(AppPaths.SessionFile, "[]");
        Assert.True(new SettingsStore().Current.Privacy.History);
        Assert.Equal(70, new SessionStore().State.Volume);

        var session = new SessionStore();
        session.State.Local = new LocalResume { Ids = [3, 1], Order = [1, 0], Index = 1, T = 12.5 };
        session.Save();
        Assert.Equal([3L, 1], new SessionStore().State.Local!.Ids);
    }

    /// <summary>
    /// The numbers match Win32 hotkey modifier flags (Alt 1, Ctrl 2, Shift 4, Win 8) and
    /// virtual-key codes. A media key needs no modifier.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Alt+P", 3u, 0x50u)]
    [InlineData("Ctrl+Shift+Right", 6u, 0x27u)]
    [InlineData("Win+F9", 8u, 0x78u)]
    [InlineData("MediaPlayPause", 0u, 0xB3u)]
    public void HotkeyGesturesParse(string text, uint mods, uint vk)
    {
        Assert.True(HotkeyGesture.TryParse(text, out var g));
        Assert.Equal(new HotkeyGesture(mods, vk), g);
    }

    /// <summary>
    /// Empty text, modifiers with no key, an unknown key name and two keys are all rejected.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+Banana")]
    [InlineData("Ctrl+A+B")]
    public void HotkeyGesturesReject(string text) => Assert.False(HotkeyGesture.TryParse(text, out _));
}
