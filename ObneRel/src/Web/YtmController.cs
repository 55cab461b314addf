using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ObneRel.Core;
using ObneRel.Shell;

namespace ObneRel.Web;

/// <summary>
/// The YouTube Music page in <see cref="MainWindow.YtmView"/>: our scripts injected, its messages
/// to the player, Google sign-in in its own window, every other site to the browser.
/// </summary>
public sealed class YtmController(AppHost app, WebView2 view)
{
    private CoreWebView2Environment? _env;
    private SignInWindow? _signIn;
    private bool _loaded;

    public PageChannel Channel { get; } = new("ytm", "ytm.cmd", "ytm.res");

    /// <summary>True once the player page has loaded; false after a failed load or a crash.</summary>
    public bool Loaded
    {
        get => _loaded;
        private set
        {
            _loaded = value;
            app.Main.SetYtmReady(value);
            // A freshly loaded page starts with its spectrum off.
            if (value) app.UpdateVisualizer();
        }
    }

    public async Task InitAsync(CoreWebView2Environment env)
    {
        _env = env;
        await view.EnsureCoreWebView2Async(env);
        var core = view.CoreWebView2;
        core.Settings.AreDevToolsEnabled = Debugger.IsAttached || Environment.GetEnvironmentVariable("OBNEREL_DEVTOOLS") == "1";
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        await core.AddScriptToExecuteOnDocumentCreatedAsync(WebEnv.BuildYtmScript(new { }));

        core.NavigationStarting += (_, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) || Allowed(u)) return;
            e.Cancel = true;
            if (u.Host.Equals("accounts.google.com", StringComparison.OrdinalIgnoreCase)) _ = SignInAsync();
            else OpenExternal(u);
        };
        core.NewWindowRequested += (_, e) => { e.Handled = true; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) OpenExternal(u); };
        core.NavigationCompleted += (_, e) =>
        {
            Loaded = e.IsSuccess && core.Source.StartsWith(WebEnv.YtmUrl, StringComparison.OrdinalIgnoreCase);
            if (!e.IsSuccess) Log.Warn("ytm: load failed: " + e.WebErrorStatus);
        };
        core.ProcessFailed += (_, e) =>
        {
            Log.Warn("ytm: process failed: " + e.ProcessFailedKind);
            Loaded = false;
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited) core.Reload();
        };

        Channel.Message += app.Player.OnYtm;
        Channel.Attach(core);
        core.Navigate(WebEnv.YtmUrl);
    }

    /// <summary>The player itself and the cookie-consent pages stay in the view.</summary>
    private static bool Allowed(Uri u) =>
        u.Host.Equals("music.youtube.com", StringComparison.OrdinalIgnoreCase)
        || u.Host.StartsWith("consent.", StringComparison.OrdinalIgnoreCase);

    /// <summary>Google sign-in in its own window; the player reloads signed in on success.</summary>
    public async Task SignInAsync()
    {
        if (_env is null) return;
        if (_signIn is not null) { _signIn.BringToFront(); return; }
        var w = _signIn = new SignInWindow { Owner = app.Main.IsVisible ? app.Main : null };
        w.Succeeded += () => view.CoreWebView2?.Navigate(WebEnv.YtmUrl);
        w.Rejected += () => app.Toast("Google не разрешил вход в этом окне. Попробуйте ещё раз позже.");
        w.LoadFailed += status => app.Toast("Страница входа Google не загрузилась: " + status);
        w.Closed += (_, _) => _signIn = null;
        await w.StartAsync(_env);
    }

    /// <summary>Opens an http(s) link in the user's browser; other schemes are ignored.</summary>
    public static void OpenExternal(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception e) { Log.Warn("open link: " + e.Message); }
    }
}
