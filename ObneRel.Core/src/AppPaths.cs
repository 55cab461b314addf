using System;
using System.IO;

namespace ObneRel.Core;

/// <summary>
/// Where OBNEREL keeps its data. Roaming\OBNEREL is the settings + session
/// the user sees as their app data; Local\OBNEREL is the cache + WebView data.
/// </summary>
public static class AppPaths
{
    public const string AppName = "OBNEREL";

    // When OBNEREL_HOME is set, both roots resolve under it instead of the
    // user's profile folders. Lazy so the environment is read when something
    // first asks, not at type load.
    private static string? _roaming;
    private static string? _local;

    // Test hook: points both roots at a scratch dir before anything resolves
    // them. Never set in a shipping run.
    public static void UseRoot(string root)
    {
        _roaming = Path.Combine(root, "roaming");
        _local = Path.Combine(root, "local");
    }

    public static string Roaming => _roaming ??= Combine(
        Environment.GetEnvironmentVariable("OBNEREL_HOME") is { Length: > 0 } home
            ? Path.Combine(home, "roaming")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName));

    public static string Local => _local ??= Combine(
        Environment.GetEnvironmentVariable("OBNEREL_HOME") is { Length: > 0 } home
            ? Path.Combine(home, "local")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName));

    static string Combine(string p) { Directory.CreateDirectory(p); return p; }

    public static string SettingsFile => Path.Combine(Roaming, "settings.json");
    public static string SessionFile => Path.Combine(Roaming, "session.json");

    /// <summary>The local library database -- roaming, like the other
    /// user data, never in cache (clearing thumbnails must not drop the
    /// library).</summary>
    public static string Database => Path.Combine(Roaming, "library.db");

    /// <summary>Log folder under <see cref="Local"/>.</summary>
    public static string Logs => Combine(Path.Combine(Local, "logs"));

    public static string Cache => Combine(Path.Combine(Local, "cache"));
    public static string Covers => Combine(Path.Combine(Local, "cache", "covers"));
    public static string WebViewData => Combine(Path.Combine(Local, "WebView2"));

    public static string WebAssets => Combine(Path.Combine(Local, "web"));
    public static string Updates => Combine(Path.Combine(Local, "updates"));

    /// <summary>Default local-music root: the user's Music folder, or
    /// <see cref="Local"/> when that folder is unavailable.</summary>
    public static string DefaultDownloads
    {
        get
        {
            string music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            return Path.Combine(music is { Length: > 0 } ? music : Local, AppName);
        }
    }
}
