using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ObneRel.Native;

public static class SecretStore
{
    // Stored in the per-user Windows credential vault via CredWrite/CredRead
    // (advapi32, no dependency needed).
    private const int CRED_TYPE_GENERIC = 1, CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Field order and sizes must match the native CREDENTIAL. LastWritten stands in for the 8-byte
    /// FILETIME.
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
        var bytes = System.Text.Encoding.Unicode.GetBytes(secret);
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
            // A write failure is only logged. Callers get no error.
            if (!CredWrite(ref c, 0)) Core.Log.Warn($"secret store: write failed {Marshal.GetLastWin32Error()}");
        }
        finally
        {
            // Freed only after CredWrite has returned.
            Marshal.FreeHGlobal(ptr);
        }
    }

    public static string? Get(string name)
    {
        // Any read failure, including a missing entry, yields null.
        if (!CredRead(Target(name), CRED_TYPE_GENERIC, 0, out var p)) return null;
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>(p);
            // An empty stored secret returns "", which stays distinct from null for a missing one.
            return c.CredentialBlobSize == 0
                ? ""
                : Marshal.PtrToStringUni(c.CredentialBlob, c.CredentialBlobSize / 2);
        }
        finally
        {
            // The string is copied out before the native buffer is freed.
            CredFree(p);
        }
    }

    public static void Delete(string name) => CredDelete(Target(name), CRED_TYPE_GENERIC, 0);
}
public sealed class TrayIcon : IDisposable
{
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
    /// WM_APP plus 'M', so it cannot clash with system messages.
    /// </summary>
    private const int CallbackMsg = 0x8000 + 'M';
    private const uint Id = 1;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int msg, ref NOTIFYICONDATAW data);
    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER id, out Win32.RECT rect);

    private readonly HwndSource _wnd;
    private readonly uint _taskbarCreated;
    private IntPtr _icon;
    private string _tip = "OBNEREL";
    private bool _added;

    public event Action? LeftClick;
    public event Action? MiddleClick;
    public event Action<int, int>? RightClick; // screen x,y
    public event Action? DoubleClick;
    public event Action<int>? Wheel; // +1/-1
    public event Action? BalloonClicked;

    public TrayIcon(IntPtr icon, string tip)
    {
        _icon = icon; _tip = tip;
        var p = new HwndSourceParameters("ObneRelTray") { Width = 0, Height = 0, WindowStyle = 0, ExtendedWindowStyle = NIF_SHOWTIP };
        _wnd = new HwndSource(p);
        _wnd.AddHook(WndProc);
        _taskbarCreated = Win32.RegisterWindowMessage("TaskbarCreated");
        _hoverTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _hoverTimer.Tick += (_, _) =>
        {
            // Ticks every 700 ms. The hook is removed 2.5–3.2 s after the last hover or wheel over
            // the icon.
            if ((DateTime.UtcNow - _lastHover).TotalSeconds > 2.5) StopHook();
        };
        Add();
    }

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
        var d = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
        _added = Shell_NotifyIcon(NIM_ADD, ref d);
        d.uVersion = NOTIFYICON_VERSION_4;
        // Version 4 changes the callback format: lParam's low word carries the event, and wParam
        // carries the cursor's screen x/y. WndProc decodes it that way.
        Shell_NotifyIcon(NIM_SETVERSION, ref d);
    }

    public void SetIcon(IntPtr icon)
    {
        _icon = icon;
        var d = Data(NIF_ICON);
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    public void SetTip(string tip)
    {
        tip = string.IsNullOrWhiteSpace(tip) ? "OBNEREL" : tip;
        // szTip holds 128 UTF-16 chars including the terminator, so 127 is the limit. A 200-char
        // tip becomes its first 126 chars plus "…", 127 in all.
        if (tip.Length > 127) tip = tip[..126] + "…";
        // When the tip is unchanged, the shell call is skipped.
        if (tip == _tip) return;
        _tip = tip;
        var d = Data(NIF_TIP | NIF_SHOWTIP);
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    public void ShowBalloon(string title, string text, bool quiet = true)
    {
        var d = Data(NIF_INFO);
        // Both limits leave room for the terminator: 64 chars for the title, 256 for the text.
        d.szInfoTitle = title.Length > 63 ? title[..63] : title;
        d.szInfo = text.Length > 255 ? text[..255] : text;
        d.dwInfoFlags = NIIF_USER | NIIF_LARGE_ICON | (quiet ? NIIF_NOSOUND : 0);
        d.hBalloonIcon = _icon;
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    /// <summary>Screen rect of the tray icon, or null if it can't be determined.</summary>
    public Win32.RECT? IconRect()
    {
        var id = new NOTIFYICONIDENTIFIER { cbSize = Marshal.SizeOf<NOTIFYICONIDENTIFIER>(), hWnd = _wnd.Handle, uID = Id };
        return Shell_NotifyIconGetRect(ref id, out var r) == 0 ? r : null;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The shell broadcasts TaskbarCreated after it restarts, and icons added before that are
        // gone, so the icon is added again.
        if (msg == unchecked((int)_taskbarCreated)) { Add(); return IntPtr.Zero; }
        if (msg != CallbackMsg) return IntPtr.Zero;
        var evt = (int)(lParam.ToInt64() & 0xFFFF);
        // Cast through short to keep the sign. Monitors left of or above the primary give negative
        // coordinates, e.g. 0xFFF6 becomes -10.
        int x = unchecked((short)(wParam.ToInt64() & 0xFFFF));
        int y = unchecked((short)((wParam.ToInt64() >> 16) & 0xFFFF));
        switch (evt)
        {
            case NIN_SELECT: case NIN_KEYSELECT: LeftClick?.Invoke(); break;
            case 0x203 /* WM_LBUTTONDBLCLK */: DoubleClick?.Invoke(); break;
            case 0x208 /* WM_MBUTTONUP */: MiddleClick?.Invoke(); break;
            case 0x7B /* WM_CONTEXTMENU */: RightClick?.Invoke(x, y); break;
            case NIN_BALLOONUSERCLICK: BalloonClicked?.Invoke(); break;
            // Cursor hovering over the icon: arm the low-level hook so we can catch the wheel
            // over it, so no global hook sits around when the tray isn't being used.
            case 0x200 /* WM_MOUSEMOVE */: OnHover(); break;
        }
        // Only the icon's own messages are marked handled. Others pass through.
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
        _lastHover = DateTime.UtcNow;
        // No hook is installed twice, and none while nobody listens to Wheel.
        if (_hook != null || Wheel == null) return;
        _hook = new LowLevelMouseHook(OnLowLevelWheel);
        _hoverTimer.Start();
    }

    private bool OnLowLevelWheel(int x, int y, int delta)
    {
        var r = IconRect();
        // IconRect is fetched on every wheel event, so a moved icon is followed. Right and bottom
        // edges are exclusive. With no rect, the wheel is not claimed.
        if (r == null || x < r.Value.Left || x >= r.Value.Right || y < r.Value.Top || y >= r.Value.Bottom)
            return false;
        // Scrolling over the icon counts as hover, so the hook stays while the wheel keeps
        // turning.
        _lastHover = DateTime.UtcNow;
        // Only the sign is kept, so a delta of 240 still gives a single +1 step.
        Wheel?.Invoke(delta > 0 ? 1 : -1);
        return true;
    }

    private void StopHook()
    {
        _hook?.Dispose();
        _hook = null;
        _hoverTimer.Stop();
    }

    public void Dispose()
    {
        StopHook();
        // The icon is identified by hWnd and uID, so it must be deleted before the window goes.
        if (_added) { var d = Data(0); Shell_NotifyIcon(NIM_DELETE, ref d); _added = false; }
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
        // Thread 0 makes this a desktop-wide hook, which is why it lives only while hovering.
        _hook = SetWindowsHookEx(14 /* WH_MOUSE_LL */, _proc, Win32.GetModuleHandle(null), 0);
    }

    private IntPtr Proc(int code, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes must go straight to CallNextHookEx.
        if (code >= 0 && wParam.ToInt32() == 0x20A /* WM_MOUSEWHEEL */)
        {
            var s = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            // The high word of mouseData is the signed wheel delta, e.g. -120 for one notch toward
            // the user.
            var delta = unchecked((short)((s.mouseData >> 16) & 0xFFFF));
            try
            {
                // A non-zero return swallows the wheel event, so windows under the icon never see
                // it. This happens only when the callback claims it.
                if (_onWheel(s.pt.X, s.pt.Y, delta)) return new IntPtr(1); // swallow
            }
            catch { }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hook != IntPtr.Zero) { UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
    }
}
