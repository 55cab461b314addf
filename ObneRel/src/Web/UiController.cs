/*
 * Sets up the WebView2 that shows the app's own pages. It locks down browser settings, maps
 * virtual host names to folders and keeps navigation on the app host, sending other URLs to
 * YtmController.OpenExternal. It also connects the "ui" PageChannel. _hostByRoot records which
 * folder each mapped host serves, so UrlFor can turn a local file path into an https URL, mapping
 * a new hashed host when no known root covers the file. Before InitAsync runs, Core is null, so
 * MapRoots does nothing and UrlFor returns URLs for hosts that are not mapped.
 */
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ObneRel.Core;

namespace ObneRel.Web;

/// <summary>The page that draws the tray window (ui/index.html).</summary>
public sealed class UiController
{
    private readonly WebView2 _view;
    public PageChannel Channel { get; } = new("ui", "local.cmd", "local.res");
    /// <summary>
    /// Keys are full folder paths without a trailing separator, compared case-insensitively. Values
    /// are host names.
    /// </summary>
    private readonly Dictionary<string, string> _hostByRoot = new(StringComparer.OrdinalIgnoreCase);

    public UiController(WebView2 view) { _view = view; }
    public CoreWebView2? Core => _view.CoreWebView2;
    public event Action? Crashed;

    public async Task InitAsync(CoreWebView2Environment env)
    {
        await _view.EnsureCoreWebView2Async(env);
        var core = _view.CoreWebView2;
        var s = core.Settings;
        s.AreDefaultContextMenusEnabled = false;
        s.AreDevToolsEnabled = System.Diagnostics.Debugger.IsAttached || Environment.GetEnvironmentVariable("OBNEREL_DEVTOOLS") == "1";
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        try { s.IsNonClientRegionSupportEnabled = true; } catch { }

        core.SetVirtualHostNameToFolderMapping(WebEnv.AppHost, WebAssets.Root, CoreWebView2HostResourceAccessKind.Allow);
        core.SetVirtualHostNameToFolderMapping(WebEnv.CoversHost, AppPaths.Covers, CoreWebView2HostResourceAccessKind.Allow);

        // This view only ever loads our own assets. Anything else — an injected
        // <a href> from a track title, an OAuth return — goes to the browser.
        core.NavigationStarting += (_, e) =>
        {
            // The trailing slash is part of the prefix, so a host such as
            // app.obnerel.local.example does not pass.
            if (!e.Uri.StartsWith($"https://{WebEnv.AppHost}/", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) YtmController.OpenExternal(u);
            }
        };
        core.NewWindowRequested += (_, e) => { e.Handled = true; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) YtmController.OpenExternal(u); };
        // Autoplay is the only permission granted on request; every other kind is denied.
        core.PermissionRequested += (_, e) => { e.State = e.PermissionKind == CoreWebView2PermissionKind.Autoplay ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny; e.Handled = true; };
        core.ProcessFailed += (_, e) =>
        {
            Log.Warn("ui: process failed: " + e.ProcessFailedKind);
            // Other failure kinds reload the page. When the browser process has exited, Crashed is
            // raised for the owner to handle.
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited) core.Reload(); else Crashed?.Invoke();
        };

        try { await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, $"https://{WebEnv.AppHost}", CoreWebView2PermissionState.Allow); }
        catch { }

        // The channel is attached before Navigate so that messages sent during the first page load
        // are received.
        Channel.Attach(core);
        core.Navigate($"https://{WebEnv.AppHost}/ui/index.html");
    }

    public void MapRoots(IEnumerable<(string Host, string Path)> roots)
    {
        var core = Core; if (core == null) return;
        // Folders that do not exist are skipped. A host that is mapped again is pointed at the new
        // folder, and its old folder no longer names it.
        foreach (var (h, p) in roots)
            if (Directory.Exists(p))
                try
                {
                    core.SetVirtualHostNameToFolderMapping(h, p, CoreWebView2HostResourceAccessKind.Allow);
                    // Any other folder still recorded under this host is removed, so no two roots
                    // claim the same host.
                    foreach (var stale in _hostByRoot.Where(kv => kv.Value == h).Select(kv => kv.Key).ToList()) _hostByRoot.Remove(stale);
                    // The path is stored normalised so that the prefix tests in UrlFor match.
                    _hostByRoot[Path.TrimEndingDirectorySeparator(Path.GetFullPath(p))] = h;
                }
                catch (Exception e) { Log.Warn("map folder: " + e.Message); }
    }

    public string UrlFor(string filePath)
    {
        string full = Path.GetFullPath(filePath);
        // The longest root is tried first so a nested root wins. With roots C:\M and C:\M\A, the
        // file C:\M\A\b c.mp3 gets A's host and the path b%20c.mp3, since each segment is escaped
        // separately.
        foreach (var (root, host) in _hostByRoot.OrderByDescending(kv => kv.Key.Length))
            if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return "https://" + host + "/" + string.Join('/', full[(root.Length + 1)..].Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
        string dir = Path.GetDirectoryName(full)!;
        // The fallback host is "f-" plus the first 12 hex digits of the SHA-1 of the lower-cased
        // folder path. A folder therefore always gets the same host whatever its casing, and once
        // mapped, later files in it are matched by the loop above.
        string h2 = "f-" + Convert.ToHexStringLower(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(dir.ToLowerInvariant()))).Substring(0, 12)
                  + ".obnerel.local";
        MapRoots([(h2, dir)]);
        return "https://" + h2 + "/" + Uri.EscapeDataString(Path.GetFileName(full));
    }

    public void Post(object msg) => Channel.Post(msg);
    public void Reload() => Core?.Reload();
}
