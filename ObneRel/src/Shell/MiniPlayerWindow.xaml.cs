/*
 * Shows a player snapshot in a compact window with two layouts, a wide strip and a square. Title,
 * artist, play and like state, progress, cover and four level bars are written to both layouts,
 * and ApplySettings decides which one is visible, along with size, topmost and opacity. Buttons
 * and the Space key send text commands to the player. After a drag the window can snap to the
 * screen edges. Its position is then saved in the session under a key made from the monitor and
 * the layout, and PlaceRemembered reads that key back when the window is shown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.Json.Nodes;
using ObneRel.Core;
using ObneRel.Core.Model;
using ObneRel.Native;

namespace ObneRel.Shell
{
    /// <summary>Компактный режим. Два размера: полоска и квадрат. Пробел — пауза/воспроизведение. Позиция запоминается для каждого монитора.</summary>
    public partial class MiniPlayerWindow
    {
        readonly AppHost _app;
        bool _square;
        double _baseOpacity = 1.0;
        bool _fadeIdle;
        /// <summary>
        /// Both arrays hold the same four bars, one set per layout. _lv keeps each bar's smoothed
        /// level as a fraction of 255 between frames.
        /// </summary>
        readonly Rectangle[] _barsS, _barsQ;
        readonly float[] _lv = new float[4];

        public MiniPlayerWindow(AppHost app)
        {
            _app = app;
            InitializeComponent();
            _barsS = MakeBars(BarsS); _barsQ = MakeBars(BarsQ);
            MouseLeftButtonDown += OnMouseDown;
            MouseEnter += (_, _) => { if (_fadeIdle) Opacity = 1; };
            MouseLeave += (_, _) => { if (_fadeIdle) Opacity = _baseOpacity; };
            // The window handle exists only once the source is initialized, so the extended style
            // is changed here rather than in the constructor.
            SourceInitialized += (_, _) => Win32.SetExStyle(new WindowInteropHelper(this).Handle, Win32.WS_EX_TOOLWINDOW, Win32.WS_EX_APPWINDOW);
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Space) { _app.Player.Command("toggle"); e.Handled = true; }
            };
        }

        /// <summary>
        /// Builds four bars 2.5 wide, placed 3.6 apart and anchored to the canvas bottom. When
        /// Bands changes a bar's Height, the bar grows upward.
        /// </summary>
        static Rectangle[] MakeBars(System.Windows.Controls.Canvas c)
        {
            var b = new Rectangle[4];
            for (int i = 0; i < 4; i++)
            {
                b[i] = new Rectangle { Width = 2.5, Height = 3, Fill = (Brush)Application.Current.Resources["Amber"], RadiusX = 1, RadiusY = 1 };
                System.Windows.Controls.Canvas.SetLeft(b[i], i * 3.6);
                System.Windows.Controls.Canvas.SetBottom(b[i], 0);
                c.Children.Add(b[i]);
            }
            return b;
        }

        public void ApplySettings(MiniSettings s)
        {
            bool want = s.Size == "square";
            // The !IsLoaded check makes the first call apply a layout even when the setting
            // matches the default of false, which means strip.
            if (want != _square || !IsLoaded)
            {
                _square = want;
                Strip.Visibility = ProgTrackS.Visibility = _square ? Visibility.Collapsed : Visibility.Visible;
                Square.Visibility = _square ? Visibility.Visible : Visibility.Collapsed;
                Width  = _square ? 240 : 360;
                Height = _square ? 300 : 72;
                MenuSize.Header = _square ? "Полоска" : "Крупная обложка";   // это действие, не текущий режим
                if (IsVisible) PlaceRemembered();
            }
            Topmost = s.Topmost;
            // The setting is a percentage, so a value of 25 becomes 0.25 and is raised to 0.40.
            _baseOpacity = Math.Clamp(s.Opacity / 100.0, 0.40, 1.0);
            _fadeIdle = s.FadeWhenIdle;
            // With fading on, the window is at full opacity while the mouse is over it and at base
            // opacity otherwise. With fading off, it always uses base opacity.
            Opacity = _fadeIdle && !IsMouseOver ? _baseOpacity : (_fadeIdle ? 1 : _baseOpacity);
        }

        public new void Show()
        {
            // Placement runs after base.Show because the DPI scale comes from the
            // PresentationSource, which exists only once the window is shown.
            if (!IsVisible) { base.Show(); PlaceRemembered(); }
            else Activate();
        }

        double _dur = 1;
        string _coverKey = "";

        public async void Update(PlayerSnapshot s)
        {
            var t = s.Track;
            TitleS.Text = TitleQ.Text = t?.Title ?? "Ничего не играет";
            ArtistS.Text = ArtistQ.Text = t?.Artist ?? "OBNEREL";
            PlayS.Tag = PlayQ.Tag = Application.Current.Resources[s.Playing ? "IcPause" : "IcPlay"];
            bool liked = s.Liked == "LIKE";
            foreach (var b in new[] { LikeS, LikeQ })
            {
                b.Foreground = (Brush)Application.Current.Resources[liked ? "Red" : "Text3"];
                b.BorderBrush = liked ? (Brush)Application.Current.Resources["Red"] : Brushes.Transparent;
            }
            // The floor of 1 keeps Position from dividing by zero.
            _dur = Math.Max(1, s.Dur);
            Position(s.Pos, s.Dur);
            // When paused, the bars drop to their rest height of 3.
            if (!s.Playing) foreach (var r in _barsS.Concat(_barsQ)) r.Height = 3;

            var key = t?.Cover ?? "";
            // The cover is reloaded only when its key changes, and the placeholder appears at
            // once.
            if (key != _coverKey)
            {
                _coverKey = key;
                CoverS.Background = CoverQ.Background = CoverLoader.Placeholder(t?.Title + t?.Artist);
                var img = await CoverLoader.LoadAsync(t?.Cover);
                // If another update changed the cover while this load was awaited, the key no
                // longer matches and the late image is dropped.
                if (img != null && key == _coverKey)
                    CoverS.Background = CoverQ.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
            }
        }

        public void Position(double pos, double dur)
        {
            // A duration of zero or less keeps the previous _dur.
            if (dur > 0) _dur = dur;
            double f = Math.Clamp(pos / _dur, 0, 1);
            // Before the track has been measured, fixed widths of 334 and 212 are used.
            ProgS.Width = Math.Max(0, (ProgTrackS.ActualWidth > 0 ? ProgTrackS.ActualWidth : 334) * f);
            var bq = ProgQ.Parent as System.Windows.Controls.Border;
            ProgQ.Width = Math.Max(0, (bq != null && bq.ActualWidth > 0 ? bq.ActualWidth : 212) * f);
        }

        public void Bands(JsonArray b)
        {
            if (!IsVisible || b.Count == 0) return;
            int[] idx = { 2, 6, 12, 20 };
            for (int i = 0; i < 4; i++)
            {
                // Band indices are scaled to a 36-band layout and capped at the last band. With 10
                // bands, the four indices become 0, 1, 3 and 5.
                double v = b[Math.Min(b.Count - 1, idx[i] * b.Count / 36)]?.GetValue<double>() ?? 0;
                float nv = (float)(v / 255.0);
                // A bar rises at once but falls slowly. Going from 0.5 to silence gives 0.4, then
                // 0.32.
                _lv[i] = nv > _lv[i] ? nv : _lv[i] * 0.8f + nv * 0.2f;
                // Height goes from 3 to 12 when the level is at most 1.
                double h = 3 + 9 * _lv[i];
                _barsS[i].Height = h; _barsQ[i].Height = h;
            }
        }

        // controls
        void OnToggle(object s, RoutedEventArgs e) => _app.Player.Command("toggle");
        void OnPrev(object s, RoutedEventArgs e)   => _app.Player.Command("prev");
        void OnNext(object s, RoutedEventArgs e)   => _app.Player.Command("next");
        void OnLike(object s, RoutedEventArgs e)   => _app.Player.Command("like");
        void OnOpenMain(object s, RoutedEventArgs e) { _app.ShowMain(); _app.HideMini(); }
        void OnCloseMini(object s, RoutedEventArgs e) => _app.HideMini();
        /// <summary>
        /// Only flips the stored setting between strip and square.
        /// </summary>
        void OnToggleSize(object s, RoutedEventArgs e) => _app.Settings.Set("mini.size", _square ? "strip" : "square");

        void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press inside a button is left to the button and does not start a drag.
            if (e.OriginalSource is DependencyObject d && FindParent<System.Windows.Controls.Button>(d) != null) return;
            if (e.ClickCount == 2) { _app.ShowMain(); return; }
            // DragMove blocks until the button is released, so snapping and saving use the dropped
            // position. Any exception it throws is swallowed.
            try { DragMove(); } catch { }
            if (_app.Settings.Current.Mini.Snap) SnapToEdges();
            Remember();
        }

        /// <summary>The nearest element of type T at or above d in the visual tree (content
        /// elements such as a Run walk up their logical parent).</summary>
        static T? FindParent<T>(DependencyObject d) where T : DependencyObject
        {
            for (DependencyObject? p = d; p != null; p = p is Visual ? VisualTreeHelper.GetParent(p) : LogicalTreeHelper.GetParent(p))
                if (p is T found) return found;
            return null;
        }

        (Win32.Monitor mon, double scale) CurrentMonitor()
        {
            var src = PresentationSource.FromVisual(this);
            // M11 is the device-pixel scale, for example 1.5 at 150%. The window centre is
            // multiplied by it to find the monitor.
            double s = src?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            var m = Win32.MonitorAt((int)((Left + Width / 2) * s), (int)((Top + Height / 2) * s));
            return (m, s);
        }

        // Перетащили к краю экрана — прилипает.
        void SnapToEdges()
        {
            var (m, s) = CurrentMonitor();
            if (m == null) return;
            // The work area is converted back to DIPs. Any edge closer than 36 is pulled to a 12
            // margin, so Left 20 with L 0 becomes 12.
            double L = m.Work.Left / s, T = m.Work.Top / s, R = m.Work.Right / s, B = m.Work.Bottom / s, near = 36;
            if (Math.Abs(Left - L) < near) Left = L + 12;
            if (Math.Abs(Left + Width - R) < near) Left = R - Width - 12;
            if (Math.Abs(Top - T) < near) Top = T + 12;
            if (Math.Abs(Top + Height - B) < near) Top = B - Height - 12;
            // Clamping keeps the window inside the work area even when no edge snapped.
            Left = Math.Clamp(Left, L, R - Width);
            Top = Math.Clamp(Top, T, B - Height);
        }

        /// <summary>
        /// Including the layout in the key keeps strip and square positions separate for each
        /// monitor and resolution.
        /// </summary>
        string MonitorKey(Win32.Monitor m) => $"{m.Device}:{m.Bounds.Width}x{m.Bounds.Height}:{(_square ? "q" : "s")}";

        void Remember()
        {
            var (m, _) = CurrentMonitor();
            if (m == null) return;
            _app.Session.State.MiniPositions[MonitorKey(m)] = new MiniPos { X = Left, Y = Top, Size = _square ? "square" : "strip" };
            _app.Session.Save();
        }

        void PlaceRemembered()
        {
            Win32.GetCursorPos(out var p);
            var mons = Win32.Monitors();
            // If there is no monitor under the cursor, the primary monitor is used.
            var m = Win32.MonitorAt(p.X, p.Y) ?? mons.FirstOrDefault(x => x.Primary);
            if (m == null) return;
            var src = PresentationSource.FromVisual(this);
            double s = src?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            if (_app.Session.State.MiniPositions.TryGetValue(MonitorKey(m), out var pos))
            { Left = pos.X; Top = pos.Y; }
            else
            { Left = m.Work.Right / s - Width - 16; Top = m.Work.Bottom / s - Height - 16; }
            // Snapping also clamps a remembered position that is now outside the work area.
            SnapToEdges();
        }
    }
}
