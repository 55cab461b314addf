/*
 * Wraps Win32 calls for a WPF app: a credential-vault secret store keyed by a fixed prefix, a
 * notification-area icon, a temporary low-level mouse hook, and window and monitor helpers.
 * TrayIcon owns a hidden HwndSource whose hook receives the icon's callback messages and raises
 * events for them. Hovering over the icon installs a LowLevelMouseHook, and a dispatcher timer
 * removes it once hovering stops. The hook's callback checks each wheel event against the icon's
 * rectangle, and only wheel events over the icon are raised and swallowed. Win32 supplies the
 * shared POINT and RECT structs and the helpers the other classes call.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ObneRel.Native;

/// <summary>
/// Secrets are stored as UTF-16 bytes, so Get can turn the blob back into a string by halving its
/// byte count.
/// </summary>
public static class SecretStore
{
    // Stored in the per-user Windows credential vault via CredWrite/CredRead
    // (advapi32, no dependency needed).
    private const int CRED_TYPE_GENERIC = 1, CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Field order and types must match the native credential layout, because CredWrite reads this
    /// struct by reference and Get copies it out of native memory with PtrToStructure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags, Type;
        public string TargetName, Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias, UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref CREDENTIAL c, int flags);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr cred);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, int type, int flags);
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr p);

    /// <summary>
    /// All entries share one prefix, e.g. "token" → "OBNEREL/token".
    /// </summary>
    private static string Target(string name) => "OBNEREL/" + name;

    public static void Set(string name, string secret)
    {
        // Encoding.Unicode gives two bytes per char, for example "abc" becomes 6 bytes; Get
        // depends on this when it divides the size by 2.
        var bytes = System.Text.Encoding.Unicode.GetBytes(secret);
        // The blob has to be an unmanaged pointer, so the bytes are copied into HGlobal memory,
        // which is freed in finally whether or not CredWrite succeeds.
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            var c = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Target(name),
                CredentialBlobSize = bytes.Length,
                CredentialBlob = ptr,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = Environment.UserName,
            };
            // A failed write only logs the Win32 error code; Set neither throws nor returns a
            // status.
            if (!CredWrite(ref c, 0)) Core.Log.Warn($"secret store: write failed {Marshal.GetLastWin32Error()}");
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    public static string? Get(string name)
    {
        // A missing entry and a failed read both return null, which callers can tell apart from a
        // stored empty string.
        if (!CredRead(Target(name), CRED_TYPE_GENERIC, 0, out var p)) return null;
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>(p);
            // A zero-size blob returns "" without touching the pointer; otherwise the char count
            // is bytes / 2, for example a 10-byte blob gives 5 chars.
            return c.CredentialBlobSize == 0
                ? ""
                : Marshal.PtrToStringUni(c.CredentialBlob, c.CredentialBlobSize / 2);
        }
        finally
        {
            // The buffer from CredRead is released only after PtrToStructure and PtrToStringUni
            // have copied everything needed out of it.
            CredFree(p);
        }
    }

    /// <summary>
    /// The CredDelete result is discarded, so deleting a name that was never stored has no visible
    /// effect.
    /// </summary>
    public static void Delete(string name) => CredDelete(Target(name), CRED_TYPE_GENERIC, 0);
}
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// The ByValTStr sizes are fixed inline buffers (tip 128, info 256, title 64); SetTip and
    /// ShowBalloon truncate so each text plus its terminator fits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NOTIFYICONIDENTIFIER
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uID;
        public Guid guidItem;
    }

    private const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    private const int NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10, NIF_SHOWTIP = 0x80;
    private const int NIIF_NONE = 0x0, NIIF_USER = 0x4, NIIF_NOSOUND = 0x10, NIIF_LARGE_ICON = 0x20;
    private const int NOTIFYICON_VERSION_4 = 4;
    private const int NIN_SELECT = 0x0400, NIN_KEYSELECT = 0x0401, NIN_BALLOONUSERCLICK = 0x0405, NIN_POPUPOPEN = 0x0406;
    /// <summary>
    /// The callback id is in the WM_APP range (0x8000 and up), so it cannot clash with system
    /// messages delivered to the hidden window.
    /// </summary>
    private const int CallbackMsg = 0x8000 + 'M';
    /// <summary>
    /// The same hWnd and uID pair identifies the icon in every Shell_NotifyIcon call and in
    /// IconRect.
    /// </summary>
    private const uint Id = 1;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int msg, ref NOTIFYICONDATAW data);
    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER id, out Win32.RECT rect);

    private readonly HwndSource _wnd;
    /// <summary>
    /// This id is compared in WndProc to re-add the icon after the taskbar is recreated.
    /// </summary>
    private readonly uint _taskbarCreated;
    private IntPtr _icon;
    private string _tip = "OBNEREL";
    /// <summary>
    /// Set from the NIM_ADD result; Dispose sends NIM_DELETE only when this is true.
    /// </summary>
    private bool _added;

    public event Action? LeftClick;
    public event Action? MiddleClick;
    /// <summary>
    /// Under notify-icon version 4 the coordinates come from wParam and are decoded in WndProc.
    /// </summary>
    public event Action<int, int>? RightClick; // screen x,y
    public event Action? DoubleClick;
    public event Action<int>? Wheel; // +1/-1
    public event Action? BalloonClicked;

    public TrayIcon(IntPtr icon, string tip)
    {
        _icon = icon; _tip = tip;
        // A zero-size tool window serves only as the message target for the icon's callbacks.
        var p = new HwndSourceParameters("ObneRelTray") { Width = 0, Height = 0, WindowStyle = 0, ExtendedWindowStyle = Win32.WS_EX_TOOLWINDOW };
        _wnd = new HwndSource(p);
        _wnd.AddHook(WndProc);
        // RegisterWindowMessage returns the same id for the same name in every process, which lets
        // the taskbar's broadcast be recognised.
        _taskbarCreated = Win32.RegisterWindowMessage("TaskbarCreated");
        // The timer ticks every 700 ms and removes the hook once the last hover is more than 2.5 s
        // old, so the hook outlives the last hover by about 2.5 to 3.2 s.
        _hoverTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _hoverTimer.Tick += (_, _) =>
        {
            if ((DateTime.UtcNow - _lastHover).TotalSeconds > 2.5) StopHook();
        };
        // Add runs last, so the window handle and the timer already exist when callbacks can start
        // arriving.
        Add();
    }

    /// <summary>
    /// A full struct is rebuilt on each call from the current _icon and _tip; uFlags tells the
    /// shell which fields to read, and cbSize tells it which struct size it is given.
    /// </summary>
    private NOTIFYICONDATAW Data(int flags) => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(),
        hWnd = _wnd.Handle,
        uID = Id,
        uFlags = flags,
        uCallbackMessage = CallbackMsg,
        hIcon = _icon,
        szTip = _tip,
        szInfo = "",
        szInfoTitle = "",
    };

    private void Add()
    {
        // Under version 4 the standard tooltip appears only when NIF_SHOWTIP is set.
        var d = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
        _added = Shell_NotifyIcon(NIM_ADD, ref d);
        // Version 4 changes the callback format: the low word of lParam carries the event and
        // wParam carries the x,y anchor, which is exactly how WndProc decodes it.
        d.uVersion = NOTIFYICON_VERSION_4;
        Shell_NotifyIcon(NIM_SETVERSION, ref d);
    }

    public void SetIcon(IntPtr icon)
    {
        // The new icon is stored so that later tip changes, balloons and re-adds after a taskbar
        // restart keep using it.
        _icon = icon;
        var d = Data(NIF_ICON);
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    public void SetTip(string tip)
    {
        // A blank tip falls back to the default, and a tip over 127 chars becomes 126 chars plus
        // an ellipsis, for example 200 chars become 127, which fits the 128-char buffer with its
        // terminator.
        tip = string.IsNullOrWhiteSpace(tip) ? "OBNEREL" : tip;
        if (tip.Length > 127) tip = tip[..126] + "…";
        // The comparison happens after normalisation, so setting an equivalent tip again skips the
        // shell call.
        if (tip == _tip) return;
        _tip = tip;
        var d = Data(NIF_TIP | NIF_SHOWTIP);
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    public void ShowBalloon(string title, string text, bool quiet = true)
    {
        var d = Data(NIF_INFO);
        // The title is cut to 63 and the text to 255 chars, leaving room for the terminator in the
        // 64- and 256-char buffers.
        d.szInfoTitle = title.Length > 63 ? title[..63] : title;
        d.szInfo = text.Length > 255 ? text[..255] : text;
        // NIIF_USER makes the balloon show hBalloonIcon, the app's own icon, in its large size;
        // quiet adds NIIF_NOSOUND.
        d.dwInfoFlags = NIIF_USER | NIIF_LARGE_ICON | (quiet ? NIIF_NOSOUND : 0);
        d.hBalloonIcon = _icon;
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    /// <summary>Screen rect of the tray icon, or null if it can't be determined.</summary>
    public Win32.RECT? IconRect()
    {
        var id = new NOTIFYICONIDENTIFIER { cbSize = Marshal.SizeOf<NOTIFYICONIDENTIFIER>(), hWnd = _wnd.Handle, uID = Id };
        // Shell_NotifyIconGetRect returns an HRESULT, and only 0 (S_OK) yields a rectangle.
        return Shell_NotifyIconGetRect(ref id, out var r) == 0 ? r : null;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // After an explorer restart the icon is gone, so it is added again and the version is set
        // again.
        if (msg == unchecked((int)_taskbarCreated)) { Add(); return IntPtr.Zero; }
        if (msg != CallbackMsg) return IntPtr.Zero;
        // Only the low word of lParam holds the event code in version-4 callbacks.
        var evt = (int)(lParam.ToInt64() & 0xFFFF);
        // Casting to short keeps the sign, so a monitor left of the primary gives 0xFFF6 → -10
        // rather than 65526.
        int x = unchecked((short)(wParam.ToInt64() & 0xFFFF));
        int y = unchecked((short)((wParam.ToInt64() >> 16) & 0xFFFF));
        switch (evt)
        {
            // NIN_SELECT comes from a mouse click and NIN_KEYSELECT from keyboard activation, and
            // both raise LeftClick.
            case NIN_SELECT: case NIN_KEYSELECT: LeftClick?.Invoke(); break;
            case 0x203 /* WM_LBUTTONDBLCLK */: DoubleClick?.Invoke(); break;
            case 0x208 /* WM_MBUTTONUP */: MiddleClick?.Invoke(); break;
            case 0x7B /* WM_CONTEXTMENU */: RightClick?.Invoke(x, y); break;
            case NIN_BALLOONUSERCLICK: BalloonClicked?.Invoke(); break;
            // Cursor hovering over the icon: arm the low-level hook so we can catch the wheel
            // over it, so no global hook sits around when the tray isn't being used.
            case 0x200 /* WM_MOUSEMOVE */: OnHover(); break;
        }
        // Every callback message is marked handled, including event codes without a case.
        handled = true;
        return IntPtr.Zero;
    }

    // ---- hover wheel detection via a temporary low-level hook --------------------------------
    private LowLevelMouseHook? _hook;
    private DateTime _lastHover;
    private readonly System.Windows.Threading.DispatcherTimer _hoverTimer;

    /// <summary>Called when the cursor is over the tray icon.</summary>
    private void OnHover()
    {
        // Each hover refreshes the timestamp that the timer checks, which keeps an armed hook
        // alive.
        _lastHover = DateTime.UtcNow;
        // At most one hook exists at a time, and none is installed while nobody subscribes to
        // Wheel.
        if (_hook != null || Wheel == null) return;
        _hook = new LowLevelMouseHook(OnLowLevelWheel);
        _hoverTimer.Start();
    }

    private bool OnLowLevelWheel(int x, int y, int delta)
    {
        // The rectangle is fetched for each wheel event, and Right and Bottom are exclusive in the
        // hit test.
        var r = IconRect();
        // Returning false lets the hook pass the wheel event on to other hooks and windows.
        if (r == null || x < r.Value.Left || x >= r.Value.Right || y < r.Value.Top || y >= r.Value.Bottom)
            return false;
        // Scrolling over the icon also counts as hovering, so continued scrolling keeps the hook
        // installed.
        _lastHover = DateTime.UtcNow;
        // The delta is reduced to its direction, for example 120 → +1 and -240 → -1.
        Wheel?.Invoke(delta > 0 ? 1 : -1);
        return true;
    }

    private void StopHook()
    {
        // StopHook is also called from Dispose; with no hook installed it just stops the timer.
        _hook?.Dispose();
        _hook = null;
        _hoverTimer.Stop();
    }

    public void Dispose()
    {
        StopHook();
        // For NIM_DELETE only hWnd and uID matter, so Data(0) is enough.
        if (_added) { var d = Data(0); Shell_NotifyIcon(NIM_DELETE, ref d); _added = false; }
        // The hidden window is destroyed after the icon has been removed from the shell.
        _wnd.Dispose();
    }
}

/// <summary>Low-level mouse hook that reports wheel events, so the tray icon can detect
/// the mouse-wheel over it. Installed only while hovering, removed shortly after.</summary>
internal sealed class LowLevelMouseHook : IDisposable
{
    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        /// <summary>
        /// The high word of mouseData holds the signed wheel delta.
        /// </summary>
        public Win32.POINT pt;
        public int mouseData;
        public int flags;
        public int time;
        public IntPtr extra;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr hMod, uint thread);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr h);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr wParam, IntPtr lParam);

    private readonly HookProc _proc;
    private readonly Func<int, int, int, bool> _onWheel;
    private IntPtr _hook;

    public LowLevelMouseHook(Func<int, int, int, bool> onWheel)
    {
        _onWheel = onWheel;
        _proc = Proc; // keep the delegate alive for the life of the hook
        // Hook id 14 with thread 0 installs a global low-level hook; its callbacks run on the
        // installing thread, here the one creating TrayIcon's hook.
        _hook = SetWindowsHookEx(14 /* WH_MOUSE_LL */, _proc, Win32.GetModuleHandle(null), 0);
    }

    private IntPtr Proc(int code, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes must go straight to CallNextHookEx, and only WM_MOUSEWHEEL is examined.
        if (code >= 0 && wParam.ToInt32() == 0x20A /* WM_MOUSEWHEEL */)
        {
            var s = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            // The high word is read as signed, for example 0xFF88 → -120.
            var delta = unchecked((short)((s.mouseData >> 16) & 0xFFFF));
            // Exceptions from the callback are caught so they never escape into the native
            // callback, and the event is then passed on.
            try
            {
                // A nonzero return stops the event from reaching later hooks and the window under
                // the cursor.
                if (_onWheel(s.pt.X, s.pt.Y, delta)) return new IntPtr(1); // swallow
            }
            catch { }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        // The handle is zeroed, so a second Dispose does nothing.
        if (_hook != IntPtr.Zero) { UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
    }
}

/// <summary>The user32/gdi32/dwmapi/shell32 calls the windows need, and small helpers over them.</summary>
public static class Win32
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// Width and Height come from the edges, for example Left 100 and Right 1380 give Width
        /// 1280.
        /// </summary>
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    /// <summary>One display: bounds and work area in physical pixels.</summary>
    public sealed record Monitor(nint Handle, string Device, RECT Bounds, RECT Work, bool Primary);

    public const int WM_HOTKEY = 0x0312, WM_GETMINMAXINFO = 0x0024;
    public const uint MOD_NOREPEAT = 0x4000;
    public const int WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000;
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    public const int RGN_DIFF = 4;
    public static readonly nint HWND_TOP = 0;
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;

    private const int GWL_EXSTYLE = -20, WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, MONITORINFOF_PRIMARY = 1;
    private const uint MONITOR_DEFAULTTONULL = 0, MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        /// <summary>
        /// cbSize must be set to this struct's size before GetMonitorInfo, so the extended version
        /// with szDevice is filled; both callers set it.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public int dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO { public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize; }

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref RECT rect, nint data);

    [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessage(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern int SetCurrentProcessExplicitAppUserModelID(string id);
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] public static extern nint GetParent(nint hwnd);
    [DllImport("user32.dll")] public static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] public static extern bool ClientToScreen(nint hwnd, ref POINT point);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern int SetWindowRgn(nint hwnd, nint rgn, bool redraw);
    [DllImport("gdi32.dll")] public static extern nint CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] public static extern int CombineRgn(nint dest, nint a, nint b, int mode);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hwnd, int msg, nint w, nint l);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT point, uint flags);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern nint GetDesktopWindow();
    [DllImport("user32.dll")] private static extern nint GetShellWindow();

    /// <summary>Adds and removes extended window style bits.</summary>
    public static void SetExStyle(nint hwnd, int add, int remove)
    {
        if (hwnd == 0) return;
        // The add bits are ORed in first and the remove bits cleared after, so a bit given in both
        // ends up cleared; hwnd 0 is ignored.
        SetWindowLong(hwnd, GWL_EXSTYLE, (GetWindowLong(hwnd, GWL_EXSTYLE) | add) & ~remove);
    }

    public static void DarkTitle(nint hwnd, bool on)
    {
        int v = on ? 1 : 0;
        // The value is passed as a 4-byte int: 1 turns the dark title bar on and 0 turns it off.
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, sizeof(int));
    }

    /// <summary>Starts a system move of a frameless window, as if its caption were dragged.</summary>
    public static void DragWindow(nint hwnd)
    {
        // Releasing the capture first, then sending WM_NCLBUTTONDOWN with HTCAPTION, starts the
        // system's own move loop as if the caption had been pressed.
        ReleaseCapture();
        SendMessage(hwnd, WM_NCLBUTTONDOWN, HTCAPTION, 0);
    }

    /// <summary>Starts a system resize from an edge: left, right, top, bottom, topleft, topright, bottomleft, bottomright.</summary>
    public static void ResizeWindow(nint hwnd, string edge)
    {
        // The strings map to the hit-test codes HTLEFT (10) through HTBOTTOMRIGHT (17), for
        // example "topright" → 14; any other string gives 0 and nothing happens.
        int hit = edge switch
        {
            "left" => 10, "right" => 11, "top" => 12, "topleft" => 13, "topright" => 14,
            "bottom" => 15, "bottomleft" => 16, "bottomright" => 17, _ => 0,
        };
        if (hit == 0) return;
        ReleaseCapture();
        SendMessage(hwnd, WM_NCLBUTTONDOWN, hit, 0);
    }

    /// <summary>WM_GETMINMAXINFO: a frameless window maximizes onto the work area, not over the taskbar.</summary>
    public static void FitMaximizedToWorkArea(nint hwnd, nint lParam)
    {
        // The nearest monitor is used, so a window partly off-screen still gets a result.
        var mon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        // If the monitor lookup fails, lParam is left unchanged and the default maximised size
        // applies.
        if (mon == 0 || !GetMonitorInfo(mon, ref info)) return;
        var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        // The position is relative to the monitor, the size is the work area's.
        mmi.ptMaxPosition = new POINT { X = info.rcWork.Left - info.rcMonitor.Left, Y = info.rcWork.Top - info.rcMonitor.Top };
        mmi.ptMaxSize = new POINT { X = info.rcWork.Width, Y = info.rcWork.Height };
        // The result is written back into the caller's struct, so lParam must be the
        // WM_GETMINMAXINFO pointer.
        Marshal.StructureToPtr(mmi, lParam, false);
    }

    public static List<Monitor> Monitors()
    {
        var list = new List<Monitor>();
        // The callback runs once per monitor during the call and returns true to continue;
        // monitors whose info cannot be read are skipped.
        EnumDisplayMonitors(0, 0, (nint m, nint _, ref RECT _, nint _) =>
        {
            if (Describe(m) is { } mon) list.Add(mon);
            return true;
        }, 0);
        return list;
    }

    /// <summary>The monitor that holds the physical-pixel point, or null when none does.</summary>
    public static Monitor? MonitorAt(int x, int y) => Describe(MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONULL));

    /// <summary>
    /// MonitorAt uses MONITOR_DEFAULTTONULL, so a point outside every monitor arrives here as
    /// handle 0 and gives null.
    /// </summary>
    private static Monitor? Describe(nint m)
    {
        var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        if (m == 0 || !GetMonitorInfo(m, ref info)) return null;
        return new Monitor(m, info.szDevice, info.rcMonitor, info.rcWork, (info.dwFlags & MONITORINFOF_PRIMARY) != 0);
    }

    /// <summary>True when the foreground window covers its whole monitor (a game or a video in full
    /// screen); the desktop and the shell do not count.</summary>
    public static bool IsFullscreenAppActive(out nint monitor)
    {
        monitor = 0;
        var fg = GetForegroundWindow();
        // The desktop and shell windows also span the screen, so they are excluded before the
        // bounds test.
        if (fg == 0 || fg == GetDesktopWindow() || fg == GetShellWindow() || !GetWindowRect(fg, out var r)) return false;
        var mon = Describe(MonitorFromWindow(fg, MONITOR_DEFAULTTONEAREST));
        if (mon is null) return false;
        monitor = mon.Handle;
        var b = mon.Bounds;
        // The window counts when its rectangle contains the monitor bounds, so a window larger
        // than its monitor also counts, for example -8,-8,1928,1088 on a 0,0,1920,1080 display.
        return r.Left <= b.Left && r.Top <= b.Top && r.Right >= b.Right && r.Bottom >= b.Bottom;
    }
}
