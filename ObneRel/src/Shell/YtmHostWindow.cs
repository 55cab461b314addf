using System.Windows;
using System.Windows.Media;
using ObneRel.Native;

namespace ObneRel.Shell;

/// <summary>
/// Окно-хозяин страницы YouTube Music. WebView2 — дочернее окно ЭТОГО окна и следует за ним само.
/// Здесь — только: показать/спрятать/разместить/вырезать дырки под оверлей.
/// </summary>
public sealed class YtmHostWindow : Window
{
    /// <summary>Попытка закрыть окно, пока закрытие не разрешено.</summary>
    public event Action? CloseRequested;
    public bool AllowClose { get; set; }
    public nint Hwnd { get; private set; }

    public YtmHostWindow(Window owner, UIElement content)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        AllowsTransparency = false;
        UseLayoutRounding = true;
        Background = new SolidColorBrush(Color.FromRgb(16, 17, 20));
        Title = "OBNEREL — YouTube Music";
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The window starts off-screen and tiny. Place later sets its real bounds in device pixels
        // through SetWindowPos.
        Left = -32000;
        Top = -32000;
        Width = 16;
        Height = 16;
        Content = content;
        // The handle exists only from SourceInitialized on. Until then Hwnd stays 0 and Place and
        // SetHoles do nothing.
        SourceInitialized += (_, _) =>
        {
            Hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Win32.SetExStyle(Hwnd, Win32.WS_EX_TOOLWINDOW, Win32.WS_EX_APPWINDOW);
            // углы без скругления (DWMWCP_DONOTROUND) и без системной рамки
            int round = 1;
            // A value of 1 asks DWM for square corners. The rounded corners of Windows 11 would
            // otherwise clip the page edges.
            Win32.DwmSetWindowAttribute(Hwnd, Win32.DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));
            int noBorder = -2; // DWMWA_COLOR_NONE
            Win32.DwmSetWindowAttribute(Hwnd, 34, ref noBorder, sizeof(int)); // DWMWA_BORDER_COLOR
        };
        // закрытие без разрешения отменяется и передаётся наверх
        Closing += (_, e) => { if (!AllowClose) { e.Cancel = true; CloseRequested?.Invoke(); } };
    }

    /// <summary>Разместить/спрятать страницу по виртуальным экранным координатам (абсолютно).</summary>
    public void Place(int x, int y, int w, int h, bool show)
    {
        if (Hwnd == 0)
        {
            return;
        }
        if (!show)
        {
            if (Win32.IsWindowVisible(Hwnd))
            {
                Win32.ShowWindow(Hwnd, 0); // SW_HIDE
            }
            return;
        }
        // Width and height are kept at 1 or more. A zero or negative size from the layout still
        // yields a valid, visible window.
        Win32.SetWindowPos(Hwnd, 0, x, y, Math.Max(1, w), Math.Max(1, h), Win32.SWP_NOACTIVATE | Win32.SWP_NOZORDER | Win32.SWP_SHOWWINDOW);
    }

    /// <summary>Вырезать дырки (координаты относительно окна) — под оверлей.</summary>
    public void SetHoles(IReadOnlyList<Win32.RECT> holes, int w, int h)
    {
        if (Hwnd == 0)
        {
            return;
        }
        if (holes.Count == 0)
        {
            // An empty hole list removes the region, so the whole window is visible again.
            Win32.SetWindowRgn(Hwnd, 0, true);
            return;
        }
        // The region starts as the full w×h window and each hole is subtracted. Each hole's own
        // region is freed at once after it is combined.
        var rgn = Win32.CreateRectRgn(0, 0, w, h);
        foreach (var r in holes)
        {
            var hole = Win32.CreateRectRgn(r.Left, r.Top, r.Right, r.Bottom);
            Win32.CombineRgn(rgn, rgn, hole, Win32.RGN_DIFF);
            Win32.DeleteObject(hole);
        }
        // Once SetWindowRgn succeeds, the system owns the region and it must not be deleted. It is
        // freed here only on failure.
        if (Win32.SetWindowRgn(Hwnd, rgn, true) == 0)
        {
            Win32.DeleteObject(rgn);
        }
    }
}
