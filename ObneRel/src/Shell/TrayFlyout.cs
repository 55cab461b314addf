/*
 * Tray popup for the current track. Refresh copies the player snapshot and settings into the text,
 * icon and cover elements. Each button either forwards a command string to the player or flips a
 * setting and calls Refresh again. ShowAt refreshes, collapses the sleep menu, shows the window
 * and only then places it next to the given screen point. The window hides when it loses focus or
 * on Escape.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObneRel.Native;

namespace ObneRel.Shell;

/// <summary>Всплывающее окно в системном трее: текущий трек, управление и быстрые переключатели.</summary>
public partial class TrayFlyout : Window
{
    private readonly AppHost _app;
    /// <summary>
    /// Cover of the last refreshed track. Refresh reloads the image only when this changes, and
    /// drops a load that finishes after the track has changed.
    /// </summary>
    private string _coverKey = "";

    public TrayFlyout(AppHost app)
    {
        _app = app;
        InitializeComponent();
        Deactivated += (_, _) => Hide();
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Hide(); } };
        // Runs once the native handle exists, since it has no handle before SourceInitialized.
        SourceInitialized += (_, _) => Win32.SetExStyle(new System.Windows.Interop.WindowInteropHelper(this).Handle, Win32.WS_EX_TOOLWINDOW, Win32.WS_EX_APPWINDOW);
    }

    public void ShowAt(int x, int y)
    {
        Refresh();
        SleepOptions.Visibility = Visibility.Collapsed;
        Show();
        // позиция ставится ПОСЛЕ показа: иначе WPF сохраняет координаты в DIU (логические пиксели) и при масштабе ≠100% окно уезжает не туда
        UpdateLayout();
        // Device pixels per logical unit. At 150% scaling it is 1.5, so x = 1500 becomes cx =
        // 1000.
        var scale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        var mon = Win32.MonitorAt(x, y);
        var cx = x / scale;
        var cy = y / scale;
        var width = ActualWidth;
        var height = ActualHeight;
        // If no monitor is found, the area falls back to 0,0 to 1920×1080 device pixels before
        // scaling.
        var left = (mon?.Work.Left ?? 0) / scale;
        var top = (mon?.Work.Top ?? 0) / scale;
        var right = (mon?.Work.Right ?? 1920) / scale;
        var bottom = (mon?.Work.Bottom ?? 1080) / scale;
        // Centred on the point and kept 4 units inside the work area. With width 300 and cx 1000,
        // Left is 850.
        Left = Math.Clamp(cx - width / 2, left + 4, right - width - 4);
        // Placed above the point if that fits, otherwise below it but not past the bottom edge.
        // With cy 1000 and height 400, Top is 596 when the top edge is above 596.
        Top = cy - height - 4 < top ? Math.Min(cy + 4, bottom - height - 4) : cy - height - 4;
        Activate();
        Win32.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    public async void Refresh()
    {
        var s = _app.Player.Snap;
        TitleText.Text = s.Track?.Title ?? "Ничего не играет";
        ArtistText.Text = s.Track?.Artist ?? "OBNEREL";
        PlayBtn.Tag = Application.Current.Resources[s.Playing ? "IcPause" : "IcPlay"];
        // Only the exact string "LIKE" counts as liked.
        var liked = s.Liked == "LIKE";
        LikeBtn.Foreground = (Brush)Application.Current.Resources[liked ? "Red" : "Text3"];
        LikeBtn.BorderBrush = liked ? (Brush)Application.Current.Resources["Red"] : Brushes.Transparent;
        OverlayState.Text = _app.Settings.Current.Overlay.Enabled ? "вкл" : "выкл";
        OfflineState.Text = _app.Settings.Current.Net.OfflineOnly ? "вкл" : "выкл";
        SleepState.Text = _app.Sleep.Label ?? "выкл";
        MiniKey.Text = _app.Settings.Current.Hotkeys.GetValueOrDefault("mini", "");
        var key = s.Track?.Cover ?? "";
        if (key != _coverKey)
        {
            _coverKey = key;
            Cover.Background = CoverLoader.Placeholder(s.Track?.Title + s.Track?.Artist);
            var img = await CoverLoader.LoadAsync(s.Track?.Cover);
            // Checked again after the await, because another Refresh may have moved to a new cover
            // while this one was loading.
            if (img != null && key == _coverKey)
            {
                Cover.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
            }
        }
    }

    private void OnToggle(object s, RoutedEventArgs e) => _app.Player.Command("toggle");
    private void OnPrev(object s, RoutedEventArgs e) => _app.Player.Command("prev");
    private void OnNext(object s, RoutedEventArgs e) => _app.Player.Command("next");
    private void OnLike(object s, RoutedEventArgs e) => _app.Player.Command("like");
    private void OnMini(object s, RoutedEventArgs e) { Hide(); _app.ToggleMini(); }
    private void OnOverlay(object s, RoutedEventArgs e)
    {
        // Writes the negated current value, then refreshes so the on/off label matches it.
        _app.Settings.Set("overlay.enabled", JsonValue.Create(!_app.Settings.Current.Overlay.Enabled));
        Refresh();
    }
    private void OnOffline(object s, RoutedEventArgs e)
    {
        _app.Settings.Set("net.offlineOnly", JsonValue.Create(!_app.Settings.Current.Net.OfflineOnly));
        Refresh();
    }
    private void OnSleep(object s, RoutedEventArgs e) => SleepOptions.Visibility = SleepOptions.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    private void OnSleepPick(object s, RoutedEventArgs e)
    {
        // The Tag is "off", "track", or a number given to Sleep.Start.
        var tag = (string)((FrameworkElement)s).Tag;
        if (tag == "off")
        {
            _app.Sleep.Cancel(false);
        }
        else if (tag == "track")
        {
            _app.Sleep.StartTrack();
        }
        else
        {
            _app.Sleep.Start(int.Parse(tag));
        }
        Hide();
    }
    private void OnOpen(object s, RoutedEventArgs e) { Hide(); _app.ShowMain(); }
    private void OnExit(object s, RoutedEventArgs e) { Hide(); _app.Quit(); }
}
