/*
 * Registers a set of named global hotkeys on a hidden message-only window and calls back with the
 * action name when one fires. Apply replaces the whole set each time: it unregisters everything,
 * parses each gesture, flags duplicates, registers the rest and records a status per action.
 * Suspend flips a flag and re-runs Apply with the last map, so assignments survive while nothing
 * is registered. WndProc maps the WM_HOTKEY id back to its action through _byId.
 */
using System.Windows.Interop;
using ObneRel.Core.Text;

namespace ObneRel.Native;

/// <summary>Глобальные хоткеи: MOD_NOREPEAT, полный список действий, выключить всё. Конфликтующие
/// комбинации собираем здесь же, чтобы в настройках показать «занято».</summary>
public sealed class HotkeyManager : IDisposable
{
    private readonly HwndSource _wnd;
    private readonly Action<string> _onAction;
    private readonly Dictionary<int, string> _byId = [];
    /// <summary>
    /// Ids only grow across Apply calls, starting at 0x5100, and each registration takes a fresh
    /// one.
    /// </summary>
    private int _nextId = 0x5100;
    private bool _suspended;
    public bool Suspended => _suspended;

    public Dictionary<string, string> Status { get; } = [];   // действие → "ok" | "taken" | "dup" | "none"

    public HotkeyManager(Action<string> onAction)
    {
        _onAction = onAction;
        _wnd = new HwndSource(new HwndSourceParameters("ObneRelHotkeys")
        {
            Width = 0, Height = 0, WindowStyle = 0, ParentWindow = new IntPtr(-3),  // HWND_MESSAGE невидим
        });
        _wnd.AddHook(WndProc);
    }

    private Dictionary<string, string> _last = [];

    public void Apply(Dictionary<string, string> map)
    {
        // Copied so that Suspend can re-apply the same map even if the caller later changes its
        // dictionary.
        _last = new(map);
        UnregisterAll();
        Status.Clear();
        if (_suspended) { foreach (var k in map.Keys) Status[k] = "none"; return; }

        var used = new Dictionary<HotkeyGesture, string>();
        foreach (var (action, gesture) in map)
        {
            if (!HotkeyGesture.TryParse(gesture, out var g)) { Status[action] = gesture == "" ? "none" : "taken"; continue; }
            // Both actions that share one gesture are marked dup, not only the later one.
            if (used.TryGetValue(g, out var other)) { Status[action] = "dup"; Status[other] = "dup"; continue; }
            used[g] = action;
            var id = _nextId++;
            if (Win32.RegisterHotKey(_wnd.Handle, id, g.Modifiers | Win32.MOD_NOREPEAT, g.Vk))
            {
                _byId[id] = action;
                Status[action] = "ok";
            }
            else Status[action] = "taken";
        }
    }

    /// <summary>«выключить все глобальные»: тумблер без потери назначений.</summary>
    public void Suspend(bool on)
    {
        _suspended = on;
        Apply(_last);
    }

    private void UnregisterAll()
    {
        foreach (var id in _byId.Keys) Win32.UnregisterHotKey(_wnd.Handle, id);
        _byId.Clear();
    }

    public void Dispose()
    {
        UnregisterAll();
        _wnd.Dispose();
    }

    private IntPtr WndProc(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        // RegisterHotKey delivers the id as wParam, and ids not in _byId are left unhandled.
        if (msg == Win32.WM_HOTKEY && _byId.TryGetValue((int)w, out var action))
        {
            handled = true;
            _onAction(action);
        }
        return IntPtr.Zero;
    }
}
