using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObneRel.Core;

/// <summary>Everything the user sets, saved as camelCase JSON in <see cref="AppPaths.SettingsFile"/>.</summary>
public sealed class Settings
{
    /// <summary>The actions a global hotkey can run; each has an entry, "" when unassigned.</summary>
    public static readonly string[] HotkeyActions = ["toggle", "next", "prev", "like", "volUp", "volDown", "mini", "overlay", "overlayControl", "show"];

    public PrivacySettings Privacy { get; set; } = new();
    public IntegrationSettings Integrations { get; set; } = new();
    public SoundSettings Sound { get; set; } = new();
    public ModeSettings Modes { get; set; } = new();
    public NetSettings Net { get; set; } = new();
    public OverlaySettings Overlay { get; set; } = new();
    public MiniSettings Mini { get; set; } = new();
    public Dictionary<string, string> Hotkeys { get; set; } = HotkeyActions.ToDictionary(a => a, _ => "");
    public DownloadSettings Downloads { get; set; } = new();
    public UpdateSettings Updates { get; set; } = new();
}

public sealed class PrivacySettings
{
    public bool PrivateMode { get; set; }
    public bool History { get; set; } = true;
}

public sealed class IntegrationSettings
{
    public bool Lastfm { get; set; }
    public string LastfmApiKey { get; set; } = "";
    public string LastfmUser { get; set; } = "";
    public bool Discord { get; set; }
    public string DiscordAppId { get; set; } = "";
}

public sealed class SoundSettings
{
    public bool EndlessQueue { get; set; }
    public bool PauseOnDisconnect { get; set; } = true;
    public bool EqPerDevice { get; set; }
    public string Device { get; set; } = "";
    public string EqPreset { get; set; } = "flat";
    public bool EqOn { get; set; }
    public Dictionary<string, DeviceProfile> DeviceProfiles { get; set; } = new();
}

public sealed class DeviceProfile
{
    public string Preset { get; set; } = "flat";
    public bool EqOn { get; set; }
    public int Volume { get; set; } = 70;
}

public sealed class ModeSettings
{
    /// <summary>"" (normal), game, work or night.</summary>
    public string Active { get; set; } = "";
    public int NightMaxVolume { get; set; } = 40;
}

public sealed class NetSettings
{
    public bool OfflineOnly { get; set; }
}

public sealed class OverlaySettings
{
    public bool Enabled { get; set; } = true;
    public bool ShowOnChange { get; set; } = true;
    public bool OnlyInGames { get; set; } = true;
    public bool ClickThrough { get; set; } = true;
    /// <summary>s, m or l.</summary>
    public string Size { get; set; } = "m";
    /// <summary>Percent.</summary>
    public int Opacity { get; set; } = 90;
    /// <summary>"primary" or a monitor's device name.</summary>
    public string Monitor { get; set; } = "primary";
    /// <summary>tl, tr, bl or br.</summary>
    public string Corner { get; set; } = "tr";
    public int Margin { get; set; } = 24;
}

public sealed class MiniSettings
{
    /// <summary>strip or square.</summary>
    public string Size { get; set; } = "strip";
    public bool Topmost { get; set; } = true;
    public int Opacity { get; set; } = 100;
    public bool FadeWhenIdle { get; set; }
    public bool Snap { get; set; } = true;
}

public sealed class DownloadSettings
{
    public string Folder { get; set; } = AppPaths.DefaultDownloads;
}

public sealed class UpdateSettings
{
    public string FeedUrl { get; set; } = "";
}

/// <summary>
/// Holds the settings in memory and saves every change at once. A missing or unreadable file
/// gives the defaults.
/// </summary>
public sealed class SettingsStore
{
    private readonly string _path = AppPaths.SettingsFile;

    public Settings Current { get; private set; }

    /// <summary>Raised after a change is saved, with the dotted key that changed ("overlay.enabled").</summary>
    public event Action<string>? Changed;

    public SettingsStore()
    {
        Current = Load(_path);
        foreach (var action in Settings.HotkeyActions) Current.Hotkeys.TryAdd(action, "");
    }

    private static Settings Load(string path)
    {
        try
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json.Compact) ?? new();
        }
        catch (Exception e) { Log.Warn("settings: unreadable, using defaults: " + e.Message); }
        return new();
    }

    /// <summary>Sets one value by its dotted camelCase path. An unknown path or a value of the
    /// wrong type changes nothing.</summary>
    public void Set(string key, JsonNode? value)
    {
        var root = JsonSerializer.SerializeToNode(Current, Json.Compact)!.AsObject();
        var parts = key.Split('.');
        JsonObject? parent = root;
        foreach (var part in parts[..^1]) parent = parent?[part] as JsonObject;
        if (parent is null || !parent.ContainsKey(parts[^1])) { Log.Warn("settings: unknown key " + key); return; }
        parent[parts[^1]] = value?.DeepClone();
        try { Current = root.Deserialize<Settings>(Json.Compact) ?? Current; }
        catch (Exception e) { Log.Warn($"settings: bad value for {key}: {e.Message}"); return; }
        Save();
        Changed?.Invoke(key);
    }

    public void Update(Action<Settings> edit, string key)
    {
        edit(Current);
        Save();
        Changed?.Invoke(key);
    }

    private void Save()
    {
        try { AtomicFile.WriteAllText(_path, Json.Serialize(Current, indented: true)); }
        catch (Exception e) { Log.Warn("settings: save failed: " + e.Message); }
    }
}
