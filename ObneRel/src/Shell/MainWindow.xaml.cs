/*
 * Keeps a borderless WPF window that holds two web views, a UI view and a YouTube Music view, and
 * keeps the music view placed and visible over a rectangle that callers give in device-independent
 * units. The music view either sits as a child of the YtmLayer canvas or, after UsePopupHost,
 * lives in its own YtmHostWindow that is moved in screen pixels whenever this window moves.
 * PlaceYtm and SetYtmReady store the wanted state, and ApplyYtmVisibility decides from it whether
 * to show the host or to show the child, raise it and cut its area out of the UI view's window
 * region. Close attempts are turned into CloseRequested unless AllowClose is set, and that flag is
 * forwarded to the host. The window also saves and restores its bounds and drives the taskbar's
 * thumb buttons, progress bar and description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shell;
using ObneRel.Core;
using ObneRel.Native;

namespace ObneRel.Shell;

public partial class MainWindow : Window
{
    bool _allowClose;
    YtmHostWindow? _host;
    /// <summary>
    /// The show flag last passed to the host's Place; WndProc only follows window moves while it is
    /// true.
    /// </summary>
    bool _hostShown;
    bool _ytmWanted;
    /// <summary>
    /// The YouTube Music area in this window's client coordinates, in device-independent units.
    /// </summary>
    Rect _ytmRect;
    (int Width, int Height) _hostSize;
    bool _ytmReady;
    public nint Hwnd { get; private set; }
    /// <summary>When false, a close attempt raises CloseRequested instead.</summary>
    public bool AllowClose
    {
        get => _allowClose;
        // Forwarded so the popup host gates its own close the same way.
        set { _allowClose = value; if (_host != null) _host.AllowClose = value; }
    }
    public bool PopupHost => _host != null;
    public event Action? CloseRequested;   // X button / close intent
    public event Action<bool>? MaximizedChanged;
    public event Action<string>? ThumbButton;   // toggle | next | prev

    public MainWindow()
    {
        InitializeComponent();
        UiView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(16, 17, 20);
        YtmView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(16, 17, 20);
        // Minimizing or restoring changes whether the music view may show, so visibility is
        // re-evaluated here.
        StateChanged += (_, _) => { OnStateChanged(); ApplyYtmVisibility(); };
        IsVisibleChanged += (_, _) => ApplyYtmVisibility();
        SetupThumbButtons();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        Hwnd = new WindowInteropHelper(this).Handle;
        Win32.DarkTitle(Hwnd, true);
        HwndSource.FromHwnd(Hwnd)?.AddHook(WndProc);
    }

    nint WndProc(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        // Returning 0 without setting handled lets WPF keep processing both messages.
        if (msg == Win32.WM_GETMINMAXINFO)
            Win32.FitMaximizedToWorkArea(hwnd, l);
        else if (msg == 0x0047 && _hostShown)   // WM_WINDOWPOSCHANGED
            PositionHost(true);
        return 0;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose)
        {
            // Cancels the close and leaves the decision to CloseRequested handlers, which can set
            // AllowClose and close again.
            e.Cancel = true;
            CloseRequested?.Invoke();
            return;
        }
        base.OnClosing(e);
    }

    void OnStateChanged()
    {
        bool max = WindowState == WindowState.Maximized;
        Root.Margin = new Thickness(0);
        MaximizedChanged?.Invoke(max);
    }

    public void BeginDrag() => Win32.DragWindow(Hwnd);
    public void BeginResize(string edge)
    {
        // Ignored when maximized, so a maximized window cannot be resized from its edges.
        if (WindowState != WindowState.Maximized) Win32.ResizeWindow(Hwnd, edge);
    }
    public void ToggleMaximize() => WindowState = WindowState == WindowState.Maximized
        ? WindowState.Normal : WindowState.Maximized;

    /// <summary>Bring this app up and make it the foreground window,
    /// so hotkeys target this app.</summary>
    public void ShowAndActivate()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost and then clearing it lifts the window to the top of the z-order without
        // leaving it pinned there.
        Topmost = true;
        Topmost = false;
        Win32.SetForegroundWindow(Hwnd);
        // Move the keyboard focus onto the UI view.
        UiView.Focus();
    }

    /// <summary>Move the embedded YouTube Music view out of the layer
    /// into its own window.</summary>
    public void UsePopupHost()
    {
        if (_host != null) return;
        // The view must leave the canvas before it can become the host window's content.
        YtmLayer.Children.Remove(YtmView);
        // NaN means Auto, so the view fills the host instead of keeping the size PlaceYtm gave it.
        YtmView.Width = double.NaN;
        YtmView.Height = double.NaN;
        // Clears any Hidden state left by the child-mode visibility logic.
        YtmView.Visibility = Visibility.Visible;
        _host = new YtmHostWindow(this, YtmView) { AllowClose = _allowClose };
        _host.CloseRequested += () => CloseRequested?.Invoke();
        _host.Show();
        // A zero-size hidden placement; the view only appears once ApplyYtmVisibility passes show
        // as true.
        _host.Place(0, 0, 0, 0, false);     // WebView2 inits on show; first real place shows it
        Log.Info("ytm view: own window");
    }

    /// <summary>Places the host window over the YouTube Music area, in screen pixels.</summary>
    void PositionHost(bool show)
    {
        // Does nothing before a host exists or before OnSourceInitialized has set Hwnd.
        if (_host == null || Hwnd == 0) return;
        var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        var origin = new Win32.POINT();
        Win32.ClientToScreen(Hwnd, ref origin);
        // Scales by the DPI transform and adds the client origin; at 150% (M11 = 1.5) an area at X
        // = 100 lands 150 pixels right of the client's left edge.
        int x = origin.X + (int)Math.Round(_ytmRect.X * m.M11);
        int y = origin.Y + (int)Math.Round(_ytmRect.Y * m.M22);
        int w = (int)Math.Round(_ytmRect.Width * m.M11);
        int h = (int)Math.Round(_ytmRect.Height * m.M22);
        _hostSize = (w, h);
        _host.Place(x, y, w, h, show);
        _hostShown = show;
    }

    public void SetYtmHoles(IEnumerable<Rect> rects)
    {
        if (_host == null) return;     // a regular child has nowhere to punch a hole
        var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        var holes = new List<Win32.RECT>();
        foreach (var r in rects)
        {
            // Holes are clipped to the music area and made relative to it; parts outside it, or
            // slivers under one unit, are dropped.
            var clip = Rect.Intersect(r, _ytmRect);
            if (clip.IsEmpty || clip.Width < 1 || clip.Height < 1) continue;
            holes.Add(new Win32.RECT
            {
                Left = (int)Math.Floor((clip.X - _ytmRect.X) * m.M11),
                Top = (int)Math.Floor((clip.Y - _ytmRect.Y) * m.M22),
                Right = (int)Math.Ceiling((clip.Right - _ytmRect.X) * m.M11),
                Bottom = (int)Math.Ceiling((clip.Bottom - _ytmRect.Y) * m.M22),
            });
        }
        _host.SetHoles(holes, _hostSize.Width, _hostSize.Height);
    }

    /// <summary>
    /// In host mode this reports the last placement's show flag, not the view's WPF visibility.
    /// </summary>
    public bool YtmShown => _host != null ? _hostShown : YtmView.Visibility == Visibility.Visible;

    public void PlaceYtm(Rect r, bool visible)
    {
        _ytmRect = r;
        _ytmWanted = visible;
        Canvas.SetLeft(YtmView, Math.Round(r.X));
        Canvas.SetTop(YtmView, Math.Round(r.Y));
        // Kept at least 1 unit wide and high even when the area collapses.
        YtmView.Width = Math.Max(1, Math.Round(r.Width));
        YtmView.Height = Math.Max(1, Math.Round(r.Height));
        ApplyYtmVisibility();
    }
    public void SetYtmReady(bool ready)
    {
        _ytmReady = ready;
        ApplyYtmVisibility();
    }
    void ApplyYtmVisibility()
    {
        if (_host != null)
        {
            // The host is also hidden when this window is invisible or minimized, because a
            // separate window would not hide with it. An area 2 units wide or narrower counts as
            // hidden.
            bool show = _ytmWanted && _ytmReady && _ytmRect.Width > 2 && IsVisible
                && WindowState != WindowState.Minimized;
            PositionHost(show);
            return;
        }
        var vis = _ytmWanted && _ytmReady && _ytmRect.Width > 2 ? Visibility.Visible : Visibility.Hidden;
        if (YtmView.Visibility != vis) YtmView.Visibility = vis;
        if (vis == Visibility.Visible)
        {
            RaiseYtm();
            _ = EnsureYtmShownAsync();
        }
        // With the music view visible, the UI view loses that area from its region so the music
        // view shows through.
        UpdateUiRegion(vis == Visibility.Visible);
    }

    /// <summary>Cuts the YouTube Music area out of the UI view's window region,
    /// or restores the full region.</summary>
    void UpdateUiRegion(bool hole)
    {
        nint h = UiView.Handle;
        if (h == 0) return;
        if (!hole)
        {
            // A zero region restores the whole window.
            Win32.SetWindowRgn(h, 0, true);
            return;
        }
        var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        int x1 = (int)Math.Round(_ytmRect.X * m.M11), y1 = (int)Math.Round(_ytmRect.Y * m.M22);
        int x2 = (int)Math.Round(_ytmRect.Right * m.M11), y2 = (int)Math.Round(_ytmRect.Bottom * m.M22);
        var full = Win32.CreateRectRgn(0, 0, 30000, 30000);
        var cut = Win32.CreateRectRgn(x1, y1, x2, y2);
        // RGN_DIFF leaves the fixed large rectangle minus the music area.
        Win32.CombineRgn(full, full, cut, Win32.RGN_DIFF);
        Win32.DeleteObject(cut);
        // After a successful SetWindowRgn the system owns the region, so it is deleted here only
        // when the call fails.
        if (Win32.SetWindowRgn(h, full, true) == 0) Win32.DeleteObject(full);
    }

    /// <summary>Shows the native YouTube Music window if it stayed hidden.</summary>
    async Task EnsureYtmShownAsync()
    {
        // The delay gives the native window time to appear. Visibility is checked again because it
        // may have changed meanwhile.
        await Task.Delay(400);
        if (YtmView.Visibility != Visibility.Visible) return;
        nint h = YtmView.Handle;
        if (h == 0 || Win32.IsWindowVisible(h)) return;
        Win32.ShowWindow(h, 4);  // SW_SHOWNOACTIVATE
        RaiseYtm();
        Log.Warn($"ytm view: had to show the native window, now {ZOrderInfo()} wpfVisible={YtmView.IsVisible}");
    }

    string ZOrderInfo()
    {
        nint h = YtmView.Handle, u = UiView.Handle;
        if (h == 0 || u == 0) return "hwnd=none";
        // below = the UI window was found above WebView2's window in stacking order
        bool sib = Win32.GetParent(h) == Win32.GetParent(u);
        bool below = false;
        // Walks the windows above the music view's window; finding the UI window there sets below
        // to true.
        for (nint w = Win32.GetWindow(h, 3u); w != 0; w = Win32.GetWindow(w, 3u))   // GW_HWNDPREV
            if (w == u) { below = true; break; }
        Win32.GetWindowRect(h, out var r);
        return $"siblings={sib} below={below} shown={Win32.IsWindowVisible(h)} wr={r.Left},{r.Top},{r.Width}x{r.Height}";
    }

    public void RaiseYtm()
    {
        // Only child mode needs this stacking: the music view's window on top and the UI window at
        // the bottom.
        if (_host != null) return;
        nint h = YtmView.Handle;
        if (h != 0) Win32.SetWindowPos(h, Win32.HWND_TOP, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
        nint u = UiView.Handle;
        if (u != 0) Win32.SetWindowPos(u, 1, 0, 0, 0, 0,   // HWND_BOTTOM
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
    }

    public async Task<string?> SnapshotYtm()
    {
        // Returns null when the web view has not initialized, is not shown, or the capture throws.
        // Otherwise it returns a JPEG data URI.
        if (YtmView.CoreWebView2 == null || !YtmShown) return null;
        try
        {
            using var ms = new System.IO.MemoryStream();
            await YtmView.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Jpeg, ms);
            return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception ex) { Log.Warn("snapshot: " + ex.Message); return null; }
    }

    public void ApplyBounds(WindowBounds? b)
    {
        if (b == null) { WindowStartupLocation = WindowStartupLocation.CenterScreen; return; }
        var monitors = Win32.Monitors();
        // The test point is the horizontal centre, 20 units below the top. With Left -1500 and
        // Width 1000, cx is -1000, and the window is centred unless some monitor's work area
        // contains that point.
        int cx = (int)(b.Left + b.Width / 2), cy = (int)(b.Top + 20);
        bool onScreen = monitors.Any(m => cx >= m.Work.Left && cx < m.Work.Right
                                       && cy >= m.Work.Top && cy < m.Work.Bottom);
        if (!onScreen)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Size is still restored, clamped to the minimums, when the saved position is dropped.
            Width = Math.Max(MinWidth, b.Width);
            Height = Math.Max(MinHeight, b.Height);
            return;
        }
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = b.Left; Top = b.Top;
        Width = Math.Max(MinWidth, b.Width);
        Height = Math.Max(MinHeight, b.Height);
        if (b.Maximized) WindowState = WindowState.Maximized;
    }

    public WindowBounds CurrentBounds()
    {
        // When maximized, Left/Top are unreliable; use restore bounds.
        Rect r = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        return new WindowBounds
        {
            Left = r.Left, Top = r.Top, Width = r.Width, Height = r.Height,
            Maximized = WindowState == WindowState.Maximized,
        };
    }

    // ---- taskbar thumb buttons: ⏮ ▶/⏸ ⏭ over the app button ----
    static readonly Geometry PrevG = Geometry.Parse("M6 5h2v14H6zM20 5v14L9 12z");
    static readonly Geometry NextG = Geometry.Parse("M16 5h2v14h-2zM4 5v14l11-7z");
    static readonly Geometry PlayG = Geometry.Parse("M7 4l13 8-13 8z");
    static readonly Geometry PauseG = Geometry.Parse("M6 5h4v14H6zM14 5h4v14h-4z");
    static ImageSource ThumbIcon(Geometry g)
    {
        var img = new DrawingImage(new GeometryDrawing(Brushes.White, null, g));
        // Frozen so the image is immutable and shareable. SetPlaying builds a new one on each
        // change.
        img.Freeze();
        return img;
    }

    ThumbButtonInfo? _playBtn;
    void SetupThumbButtons()
    {
        ThumbButtonInfo B(Geometry g, string tip, string action)
        {
            // DismissWhenClicked false keeps the thumbnail preview open after a click.
            var b = new ThumbButtonInfo { ImageSource = ThumbIcon(g), Description = tip, DismissWhenClicked = false };
            // Each button raises ThumbButton with its fixed action string.
            b.Click += (_, _) => ThumbButton?.Invoke(action);
            return b;
        }
        // Kept in a field so SetPlaying can swap its icon and tooltip later.
        _playBtn = B(PlayG, "Играть", "toggle");
        Taskbar.ThumbButtonInfos = new ThumbButtonInfoCollection
        {
            B(PrevG, "Назад", "prev"), _playBtn, B(NextG, "Далее", "next"),
        };
    }

    /// <summary>Player tells us which state it is in (only on change).</summary>
    public void SetPlaying(bool playing)
    {
        // Ignored if the thumb buttons were never set up.
        if (_playBtn == null) return;
        _playBtn.ImageSource = ThumbIcon(playing ? PauseG : PlayG);
        _playBtn.Description = playing ? "Пауза" : "Играть";
    }

    /// <summary>null hides the bar; 0..1 fills it.</summary>
    public void SetTaskbarProgress(double? value)
    {
        Taskbar.ProgressState = value == null ? TaskbarItemProgressState.None : TaskbarItemProgressState.Normal;
        // Out-of-range values are clamped, so 1.3 shows a full bar and -0.2 an empty one.
        if (value != null) Taskbar.ProgressValue = Math.Clamp(value.Value, 0, 1);
    }

    public void SetTitle(string text)
    {
        Title = text;
        // The taskbar description follows the window title.
        Taskbar.Description = text;
    }
}
