using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using ObneRel.Core;
using ObneRel.Native;

namespace ObneRel.Shell;

/// <summary>
/// Google sign-in for YouTube Music in a WebView2 window.
///
/// The window opens Google's sign-in page and reports whether it ended up back
/// on music.youtube.com or Google refused the sign-in.
/// </summary>
public sealed class SignInWindow : Window
{
    /// <summary>
    /// Google sign-in for the youtube service; continue= leads back to
    /// music.youtube.com once signed in, which is taken as success.
    /// </summary>
    public const string SignInUrl = "https://accounts.google.com/ServiceLogin" +
        "?ltmpl=music&service=youtube&uilel=3&passive=true&hl=ru" +
        "&continue=https%3A%2F%2Fwww.youtube.com%2Fsignin%3Faction_handle_signin%3Dtrue" +
        "%26app%3Ddesktop%26hl%3Dru%26next%3Dhttps%253A%252F%252Fmusic.youtube.com%252F";

    public event Action? Succeeded;
    public event Action? Rejected;
    public event Action? Cancelled;
    public event Action<string>? LoadFailed;

    private bool _finished;
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 _view = new();

    /// <summary>
    /// The dark background on the window and on the view keeps the page from flashing white before
    /// it loads.
    /// </summary>
    public SignInWindow()
    {
        Title = "Вход в аккаунт Google — OBNEREL";
        Width = 520;
        Height = 720;
        MinWidth = 420; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(32, 33, 36));
        Content = _view;

        _view.DefaultBackgroundColor = Color.FromArgb(32, 33, 36);
        try
        {
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/app.ico"));
        }
        catch
        {
            // The icon is cosmetic; a missing resource must not strand sign-in.
        }

        // Dark title bar to match the page.
        SourceInitialized += (_, _) => Win32.DarkTitle(new WindowInteropHelper(this).Handle, true);
        // Closing by any route other than Finish counts as a cancel, raised exactly once.
        Closed += (_, _) =>
        {
            if (!_finished)
            {
                _finished = true;
                Cancelled?.Invoke();
            }
        };
    }

    public async Task StartAsync(CoreWebView2Environment env)
    {
        Show();
        Activate();
        // The core exists only after this; settings and handlers below need it, so the first
        // navigation comes last.
        await _view.EnsureCoreWebView2Async(env);

        var core = _view.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.AreDevToolsEnabled = false;
        // Credentials belong to Google, never to us — no form capture here.
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;

        core.NavigationStarting += (_, e) =>
        {
            // Reaching music.youtube.com means sign-in is done: that navigation
            // is cancelled and the window closes.
            Check(e.Uri, starting: true, cancel: () => e.Cancel = true);
        };
        core.SourceChanged += (_, _) => Check(core.Source, starting: false, cancel: null);
        // Popups are kept inside this window so their URLs still pass through Check.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            core.Navigate(e.Uri);
        };
        core.NavigationCompleted += (_, e) =>
        {
            // Once finished, later load errors are not reported.
            if (e.IsSuccess || _finished) return;
            // A cancelled or aborted load is usually our own cancel on the way
            // back to music.youtube.com, not a failure.
            if (e.WebErrorStatus is CoreWebView2WebErrorStatus.OperationCanceled
                or CoreWebView2WebErrorStatus.ConnectionAborted) return;
            Log.Warn("sign-in: Google page failed to load: " + e.WebErrorStatus);
            LoadFailed?.Invoke(e.WebErrorStatus.ToString());
        };

        // Google may show its refusal without the rejected URL; recognise the
        // text too.
        core.DOMContentLoaded += async (_, _) =>
        {
            try
            {
                // ExecuteScriptAsync returns JSON, so the text arrives as a quoted string;
                // substring checks still work on it.
                var body = await core.ExecuteScriptAsync("document.body ? document.body.innerText.slice(0, 4000) : ''");
                if (body.Contains("may not be secure", StringComparison.OrdinalIgnoreCase) ||
                    body.Contains("могут быть небезопасны", StringComparison.OrdinalIgnoreCase) ||
                    (body.Contains("небезопасн", StringComparison.OrdinalIgnoreCase) &&
                     body.Contains("браузер", StringComparison.OrdinalIgnoreCase)))
                    Finish(rejected: true);
            }
            catch
            {
                // The page may not expose its text yet; the URL signal still stands.
            }
        };

        core.Navigate(SignInUrl);
    }

    private void Check(string? url, bool starting, Action? cancel)
    {
        // A decided result is never changed by later navigations.
        if (_finished || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;

        // Host suffix match also takes subdomains such as accounts.google.com.
        if (uri.Host.EndsWith("google.com", StringComparison.OrdinalIgnoreCase) &&
            uri.AbsolutePath.Contains("/signin/rejected", StringComparison.OrdinalIgnoreCase))
        {
            Finish(rejected: true);
            return;
        }

        if (uri.Host.Equals("music.youtube.com", StringComparison.OrdinalIgnoreCase))
        {
            // Null when called from SourceChanged; the page has already been reached then.
            cancel?.Invoke();
            Finish(rejected: false);
        }
    }

    private void Finish(bool rejected)
    {
        if (_finished) return;
        _finished = true;
        Log.Info("sign-in: " + (rejected ? "rejected by Google" : "completed"));
        // Events are raised and the window closed asynchronously, so WebView2 handlers return
        // first.
        Dispatcher.InvokeAsync(() =>
        {
            if (rejected) Rejected?.Invoke();
            else Succeeded?.Invoke();
            Close();
        });
    }

    public void BringToFront()
    {
        // Minimized windows can't be activated.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}
