using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using ObneRel.Core;

namespace ObneRel.Web;

/// <summary>
/// One WebView2 environment shared by every web view in the process.
///
/// Browser media-key handling and the browser's MediaSession service are disabled so
/// the player page cannot seize Windows' media controls.
/// </summary>
public static class WebEnv
{
    public const string AppHost = "app.obnerel.local";
    public const string CoversHost = "covers.obnerel.local";
    public const string DownloadsHost = "dl.obnerel.local";
    public const string YtmUrl = "https://music.youtube.com/";

    public static string LibHost(long folderId) => $"lib-{folderId}.obnerel.local";

    private static Task<CoreWebView2Environment>? _env;

    /// <summary>
    /// Callers share one environment task; Reset drops it so the next call creates a new
    /// environment.
    /// </summary>
    public static Task<CoreWebView2Environment> GetAsync() => _env ??= Create();

    public static void Reset() => _env = null;

    private static async Task<CoreWebView2Environment> Create()
    {
        var opts = new CoreWebView2EnvironmentOptions
        {
            // Autoplay must not depend on a user gesture; media keys stay with the app,
            // not the browser.
            AdditionalBrowserArguments = string.Join(' ',
                "--autoplay-policy=no-user-gesture-required",
                "--disable-features=HardwareMediaKeyHandling,MediaSessionService"),
            Language = "ru-RU",
            AllowSingleSignOnUsingOSPrimaryAccount = false
        };
        // A null browser folder means the installed WebView2 runtime is used, with user data kept
        // under the app's data path.
        var env = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewData, opts);
        Log.Info("WebView2 runtime " + env.BrowserVersionString);
        return env;
    }

    public static bool RuntimeInstalled(out string version)
    {
        try
        {
            version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            // An empty version string means no runtime is installed, the same as an exception.
            return !string.IsNullOrEmpty(version);
        }
        catch { version = ""; return false; }
    }

    // ---------------------------------------------------------------- YTM injection

    /// <summary>
    /// The single script that runs in the official player: config, fonts and theme are
    /// inlined, followed by the page scripts.
    /// </summary>
    public static string BuildYtmScript(object cfg)
    {
        var sb = new StringBuilder(512 * 1024);
        // The config wrapper returns early in frames and on other hosts, so globals are set only
        // in the top-level player page.
        sb.Append("(function(){if(window.top!==window||location.hostname!=='music.youtube.com')return;\n");
        // Serialized JSON is a valid JavaScript expression here, so the config is inlined
        // directly.
        sb.Append("window.__ROG_CFG=").Append(JsonSerializer.Serialize(cfg, Json.Compact)).Append(";\n");

        // Fonts are embedded inline as base64.
        sb.Append("window.__ROG_FONTS={");
        AppendFont(sb, "sans400", "fonts/IBMPlexSans-Regular.woff2"); sb.Append(',');
        AppendFont(sb, "sans500", "fonts/IBMPlexSans-Medium.woff2"); sb.Append(',');
        AppendFont(sb, "sans600", "fonts/IBMPlexSans-SemiBold.woff2"); sb.Append(',');
        AppendFont(sb, "mono400", "fonts/IBMPlexMono-Regular.woff2");
        sb.Append("};\n");
        // The CSS is serialized as a JSON string so quotes and newlines in it cannot break the
        // script.
        sb.Append("window.__ROG_THEME_CSS=").Append(JsonSerializer.Serialize(WebAssets.Read("ytm/theme.css"))).Append(";\n");
        sb.Append("})();\n");

        // selectors.js and bridge.js run with no guard of their own; only audio-engine.js is
        // wrapped in the top-frame and host check.
        sb.Append(WebAssets.Read("ytm/selectors.js")).Append('\n');
        sb.Append("if(window.top===window&&location.hostname==='music.youtube.com'){\n").Append(WebAssets.Read("shared/audio-engine.js")).Append("\n}\n");
        sb.Append(WebAssets.Read("ytm/bridge.js"));
        return sb.ToString();
    }

    private static void AppendFont(StringBuilder sb, string key, string rel)
        => sb.Append(key).Append(":\"").Append(Convert.ToBase64String(WebAssets.ReadBytes(rel))).Append('"');
}
