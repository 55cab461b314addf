using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using ObneRel.Core;
using ObneRel.Core.Model;
using ObneRel.Native;

namespace ObneRel.Shell;

/// <summary>
/// Round now-playing panel floating over the game. Passive by default (and
/// click-through when set so), but it can rise into a small control surface
/// that takes the keyboard for volume and queue search.
/// </summary>
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Extended window style bits passed to Win32.SetExStyle; each constant is one flag, so they
    /// can be OR-ed together.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_APPWINDOW = 0x40000;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private readonly AppHost _app;
    private readonly System.Windows.Threading.DispatcherTimer _hide = new();
    private readonly System.Windows.Shapes.Rectangle[] _bars = new System.Windows.Shapes.Rectangle[4];
    /// <summary>
    /// Smoothed level per bar, 0..1, carried between Bands calls so bars fall back gradually.
    /// </summary>
    private readonly float[] _lv = new float[4];
    private readonly System.Windows.Threading.DispatcherTimer _gameWatch = new() { Interval = TimeSpan.FromSeconds(2) };
    private nint _hwnd;
    private bool _control;
    private bool _shown;
    /// <summary>Set by a manual show: the panel then stays up after its timer
    /// runs out, until it is hidden again.</summary>
    private bool _pinned;
    private bool _updatingVolume;
    /// <summary>
    /// Kept at least 1 so the progress ratio never divides by zero.
    /// </summary>
    private double _dur = 1;
    /// <summary>
    /// Cover of the last track drawn; a cover load that finishes after the key has moved on is
    /// dropped.
    /// </summary>
    private string _coverKey = "";

    private OverlaySettings S => _app.Settings.Current.Overlay;
    /// <summary>On by the settings switch, or forced on for the session by the modes.</summary>
    private bool Enabled => S.Enabled || _app.Modes.OverlayForced;

    public OverlayWindow(AppHost app)
    {
        _app = app;
        InitializeComponent();
        for (var i = 0; i < 4; i++)
        {
            var b = _bars[i] = new System.Windows.Shapes.Rectangle
            {
                Width = 2.5,
                Height = 3,
                Fill = (System.Windows.Media.Brush)Application.Current.Resources["Amber"],
                RadiusX = 1,
                RadiusY = 1,
            };
            System.Windows.Controls.Canvas.SetLeft(b, i * 3.8);
            System.Windows.Controls.Canvas.SetBottom(b, 0);
            Bars.Children.Add(b);
        }

        _hide.Tick += (_, _) =>
        {
            _hide.Stop();
            // A timed flash fades out; a pinned panel stays up, and control mode only falls back
            // to passive.
            if (!_control && !_pinned) { FadeOut(); return; }
            // Control mode left to sit still: drop out of it (the overlay stays
            // visible, just back to passive).
            if (_control && !IsMouseOver && !Search.IsKeyboardFocusWithin) ExitControl(fadeOut: false);
        };

        SourceInitialized += (_, _) =>
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // No activation, layered, and a tool window with the app-window bit removed, so the
            // panel never takes focus or shows in the taskbar or Alt+Tab.
            Win32.SetExStyle(_hwnd, WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TOOLWINDOW, WS_EX_APPWINDOW);
            ApplyClickThrough();
        };

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { ExitControl(); e.Handled = true; }
        };
        // Any mouse movement over the control surface pushes the auto-exit back to ten seconds.
        MouseMove += (_, _) => { if (_control) Restart(10); };
    }

    public void ApplySettings()
    {
        // "s" and "l" scale the panel; any other value keeps it at full size.
        var scale = S.Size switch { "s" => 0.85, "l" => 1.25, _ => 1.0 };
        Scale.ScaleX = Scale.ScaleY = scale;
        // Opacity comes in percent and is held at 40% or more, so 20 becomes 0.4 and the card
        // never fades to nothing.
        Card.Opacity = Math.Clamp(S.Opacity / 100.0, 0.4, 1.0);
        ApplyClickThrough();
        if (_shown) Place();
        if (!Enabled && _shown) FadeOut();
    }

    private void ApplyClickThrough()
    {
        // Before SourceInitialized there is no handle; the style is applied then instead.
        if (_hwnd == nint.Zero) return;
        if (_control)
        {
            // Interactive: take the clicks and allow activation so the search
            // box can get the keyboard.
            Win32.SetExStyle(_hwnd, 0, WS_EX_NOACTIVATE | WS_EX_TRANSPARENT);
            return;
        }
        // Passive mode is never activatable; click-through only adds or removes the transparent
        // bit.
        var ct = S.ClickThrough;
        Win32.SetExStyle(_hwnd, WS_EX_NOACTIVATE | (ct ? WS_EX_TRANSPARENT : 0),
                         ct ? 0 : WS_EX_TRANSPARENT);
    }

    /// <summary>Flash the panel for a few seconds on a real track change.</summary>
    public void OnTrackChanged()
    {
        if (!Enabled || !S.ShowOnChange) return;
        // With the games-only option, a track change outside a fullscreen app shows nothing.
        if (S.OnlyInGames && !Win32.IsFullscreenAppActive(out _)) return;
        ShowFor(4);
    }

    /// <summary>Pop the panel and keep it. A second call hides it again.</summary>
    public void Toggle()
    {
        if (!Enabled)
        {
            _app.Toast("Оверлей выключен в настройках");
            return;
        }
        // A visible passive panel is hidden; in control mode the call pins the panel instead of
        // hiding it.
        if (_shown && !_control)
        {
            _pinned = false;
            FadeOut();
            return;
        }
        _pinned = true;
        ShowFor(8);
    }

    /// <summary>Rise into the interactive mini player, or leave it.</summary>
    public void ToggleControl()
    {
        if (!Enabled)
        {
            _app.Toast("Оверлей выключен в настройках");
            return;
        }
        if (_control) { ExitControl(); return; }
        _control = true;
        Controls.Visibility = Visibility.Visible;
        ApplyClickThrough();
        ShowFor(10);  // a generous count while the player is in use, re-armed per action
        FillResults("");
    }

    public void Preview() => ShowFor(4);

    private void ExitControl(bool fadeOut = true)
    {
        _control = false;
        Controls.Visibility = Visibility.Collapsed;
        Search.Text = "";
        ApplyClickThrough();
        if (fadeOut) FadeOut();
    }

    private void ShowFor(int seconds)
    {
        Place();
        // A first show starts from zero opacity so the fade-in below has something to animate.
        if (!IsVisible) { Root.Opacity = 0; Show(); }
        // Only control mode takes activation, so the search box can get the keyboard.
        if (_control) Activate();
        _shown = true;
        Root.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                                1, TimeSpan.FromMilliseconds(Reduced ? 0 : 140)));
        Restart(seconds);
        // Stopped on each show; nothing shown here restarts it.
        _gameWatch.Stop();
    }

    private void Restart(int seconds)
    {
        _hide.Stop();
        _hide.Interval = TimeSpan.FromSeconds(seconds);
        _hide.Start();
    }

    private static bool Reduced => !SystemParameters.ClientAreaAnimation;

    private void FadeOut()
    {
        // Repeated fades are ignored; the flag also makes a fade that is interrupted by a new show
        // keep the window open.
        if (!_shown) return;
        _shown = false;
        _pinned = false;
        var a = new System.Windows.Media.Animation.DoubleAnimation(
            0, TimeSpan.FromMilliseconds(Reduced ? 0 : 260));
        // Hide only if no show came in during the fade.
        a.Completed += (_, _) => { if (!_shown) Hide(); };
        Root.BeginAnimation(OpacityProperty, a);
    }

    /// <summary>
    /// Place on the monitor chosen in settings; failing that, on the monitor a
    /// fullscreen app is running on, then on the primary one.
    /// </summary>
    private void Place()
    {
        var all = Win32.Monitors();
        Win32.Monitor? m = null;
        if (S.Monitor != "primary")
        {
            m = all.FirstOrDefault(x => x.Device == S.Monitor);
        }

        if (m is null && Win32.IsFullscreenAppActive(out var gameMon))
            m = all.FirstOrDefault(x => x.Handle == gameMon);

        m ??= all.FirstOrDefault(x => x.Primary) ?? all.FirstOrDefault();
        if (m is null) return;
        // Over a fullscreen app the whole monitor is used; otherwise the work area, leaving the
        // taskbar clear.
        var area = Win32.IsFullscreenAppActive(out _) ? m.Bounds : m.Work;

        // Win32.Monitors reports physical pixels, and WPF sizes are in DIPs — on a
        // scaled display the two differ, which put the panel well off its corner.
        UpdateLayout();
        var dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        // Before the first layout pass the size is still zero, so the card's nominal size is used.
        var w = ActualWidth > 0 ? ActualWidth : 360;
        var h = ActualHeight > 0 ? ActualHeight : 100;
        var mg = S.Margin;
        var wl = area.Left / dpi;
        var wt = area.Top / dpi;
        var wr = area.Right / dpi;
        var wb = area.Bottom / dpi;

        // Corner codes read as top/bottom then left/right: "tl" is top-left; anything not ending
        // in 'l' goes right.
        Left = S.Corner.EndsWith('l') ? wl + mg : wr - w - mg;
        Top = S.Corner.StartsWith('t') ? wt + mg : wb - h - mg;
    }

    public async void Update(PlayerSnapshot s)
    {
        var t = s.Track;
        TitleText.Text = t?.Title ?? "Ничего не играет";
        ArtistText.Text = t?.Artist ?? "OBNEREL";
        Kicker.Text = s.Ad ? "Реклама" : (s.Playing ? "Сейчас играет" : "Пауза");
        PlayBtn.Tag = Application.Current.Resources[s.Playing ? "IcPause" : "IcPlay"];

        var liked = s.Liked == "LIKE";
        LikeBtn.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[liked ? "Red" : "Text3"];
        LikeBtn.BorderBrush = liked ? (System.Windows.Media.Brush)Application.Current.Resources["Red"]
                                    : System.Windows.Media.Brushes.Transparent;

        // Setting the slider from a snapshot must not echo a "vol" command back to the player.
        _updatingVolume = true;
        Volume.Value = s.Vol;
        _updatingVolume = false;

        _dur = Math.Max(1, s.Dur);
        Position(s.Pos, s.Dur);

        var key = t?.Cover ?? "";
        if (key != _coverKey)
        {
            _coverKey = key;
            Cover.Background = CoverLoader.Placeholder(t?.Title + t?.Artist);
            var img = await CoverLoader.LoadAsync(t?.Cover);
            // The load is awaited, so the track may have changed meanwhile; only the current key
            // may set the image.
            if (img is not null && key == _coverKey)
                Cover.Background = new System.Windows.Media.ImageBrush(img) { Stretch = System.Windows.Media.Stretch.UniformToFill };
        }

        // Keep the queue list in step with the track changes above.
        if (_control) FillResults(Search.Text);
    }

    public void Position(double pos, double dur)
    {
        if (!_shown) return;
        if (dur > 0) _dur = dur;
        // Width is in DIPs; 318 is the card's 360 less 2×12 padding, for use before layout.
        // Example: pos 30 of dur 120 fills a quarter, 79.5.
        Prog.Width = Math.Max(0, (ProgTrack.ActualWidth > 0 ? ProgTrack.ActualWidth : 318) * Math.Clamp(pos / _dur, 0, 1));
    }

    /// <summary>
    /// Drive the four bars from the analyzer spectrum: each watches one band
    /// (2/6/12/20, scaled to the array length), jumps up at once and falls back
    /// smoothly.
    /// </summary>
    public void Bands(JsonArray b)
    {
        // The analyzer values are taken as bytes, 0..255.
        if (!_shown || b.Count == 0) return;
        var picks = new[] { 2, 6, 12, 20 };
        for (var i = 0; i < 4; i++)
        {
            // Bands are picked on a 36-bin scale: with 64 bins, band 12 maps to index 21; the
            // index is clamped to the last bin.
            var idx = Math.Min(b.Count - 1, picks[i] * b.Count / 36);
            var v = (float)((b[idx]?.GetValue<double>() ?? 0) / 255);
            // A rise is taken at once; a fall keeps 80% of the old level each call.
            _lv[i] = v > _lv[i] ? v : _lv[i] * 0.8f + v * 0.2f;
            _bars[i].Height = 3 + 9 * _lv[i];
        }
    }

    /// <summary>Spectrum data is only wanted while the panel is up.</summary>
    public bool NeedsSpectrum => _shown;

    // ---- control surface ----

    private void OnToggle(object s, RoutedEventArgs e) { _app.Player.Command("toggle"); Restart(10); }
    private void OnPrev(object s, RoutedEventArgs e) { _app.Player.Command("prev"); Restart(10); }
    private void OnNext(object s, RoutedEventArgs e) { _app.Player.Command("next"); Restart(10); }
    private void OnLike(object s, RoutedEventArgs e) { _app.Player.Command("like"); Restart(10); }

    private void OnVolume(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingVolume) return;
        _app.Player.Command("vol", JsonValue.Create(e.NewValue));
        Restart(10);
    }

    private void OnSearch(object s, System.Windows.Controls.TextChangedEventArgs e)
    {
        SearchHint.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        FillResults(Search.Text);
        Restart(15);
    }

    private void FillResults(string q)
    {
        var queue = _app.Player.QueueItems;
        var cur = _app.Player.QueueIndex;
        Results.Items.Clear();
        for (var i = 0; i < queue.Count; i++)
        {
            // An empty query lists only tracks after the current one; a search covers the whole
            // queue.
            if (i <= cur && q.Length == 0) continue;
            var t = queue[i];
            if (q.Length > 0 && !(t.Title + " " + t.Artist).Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
            Results.Items.Add(new System.Windows.Controls.ListBoxItem
            {
                Content = t.Title + " — " + t.Artist,
                Tag = i,
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Text"],
            });
            // The list stops at 30 entries.
            if (Results.Items.Count >= 30) break;
        }
    }

    private void OnSearchKey(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Down && Results.Items.Count > 0)
        {
            Results.SelectedIndex = 0;
            (Results.ItemContainerGenerator.ContainerFromIndex(0) as System.Windows.Controls.ListBoxItem)?.Focus();
            e.Handled = true;
        }
        // Enter in the search box plays the top match without needing a selection.
        if (e.Key == Key.Enter && Results.Items.Count > 0) { Pick(Results.Items[0] as System.Windows.Controls.ListBoxItem); e.Handled = true; }
    }

    private void OnResultKey(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Pick(Results.SelectedItem as System.Windows.Controls.ListBoxItem);
    }

    private void OnPickResult(object s, MouseButtonEventArgs e)
    {
        Pick(Results.SelectedItem as System.Windows.Controls.ListBoxItem);
    }

    private void Pick(System.Windows.Controls.ListBoxItem? item)
    {
        // Tag holds the queue index set in FillResults.
        if (item?.Tag is not int i) return;
        // A local source takes queue commands through its own channel.
        if (_app.Player.Active == "local") _app.Local.QueueCommand("playAt", JsonValue.Create(i));
        else _app.Player.Command("playQueue", JsonValue.Create(i));
        Restart(6);
    }

}
