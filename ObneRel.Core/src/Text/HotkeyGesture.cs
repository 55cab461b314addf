namespace ObneRel.Core.Text;

/// <summary>
/// A global hotkey as Windows takes it: MOD_* flags (Alt 1, Ctrl 2, Shift 4, Win 8) and a
/// virtual-key code. Parsed from settings text such as "Ctrl+Alt+P" or "MediaPlayPause".
/// </summary>
public readonly record struct HotkeyGesture(uint Modifiers, uint Vk)
{
    private static readonly Dictionary<string, uint> Mods = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Alt"] = 1, ["Ctrl"] = 2, ["Control"] = 2, ["Shift"] = 4, ["Win"] = 8,
    };

    private static readonly Dictionary<string, uint> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Backspace"] = 0x08, ["Tab"] = 0x09, ["Enter"] = 0x0D, ["Pause"] = 0x13, ["Escape"] = 0x1B, ["Esc"] = 0x1B,
        ["Space"] = 0x20, ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["End"] = 0x23, ["Home"] = 0x24,
        ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28, ["Insert"] = 0x2D, ["Delete"] = 0x2E,
        ["VolumeMute"] = 0xAD, ["VolumeDown"] = 0xAE, ["VolumeUp"] = 0xAF,
        ["MediaNextTrack"] = 0xB0, ["MediaPreviousTrack"] = 0xB1, ["MediaPrevTrack"] = 0xB1, ["MediaStop"] = 0xB2, ["MediaPlayPause"] = 0xB3,
        ["Multiply"] = 0x6A, ["Add"] = 0x6B, ["Subtract"] = 0x6D, ["Divide"] = 0x6F,
        ["Plus"] = 0xBB, ["Comma"] = 0xBC, ["Minus"] = 0xBD, ["Period"] = 0xBE,
    };

    /// <summary>False for "" or a name it does not know, and when there is no key or more than one.</summary>
    public static bool TryParse(string text, out HotkeyGesture gesture)
    {
        gesture = default;
        uint mods = 0, vk = 0;
        foreach (var raw in (text ?? "").Split('+'))
        {
            var part = raw.Trim();
            if (Mods.TryGetValue(part, out var m)) { mods |= m; continue; }
            // One key only: a second one ("Ctrl+A+B") makes the gesture invalid.
            if (vk != 0 || !TryKey(part, out vk)) return false;
        }
        if (vk == 0) return false;
        gesture = new HotkeyGesture(mods, vk);
        return true;
    }

    private static bool TryKey(string name, out uint vk)
    {
        vk = 0;
        if (Keys.TryGetValue(name, out vk)) return true;
        // A..Z and 0..9 are their own ASCII codes; "D5" is the digit 5 as WPF names it.
        if (name.Length == 2 && char.ToUpperInvariant(name[0]) == 'D' && char.IsAsciiDigit(name[1])) name = name[1..];
        if (name.Length == 1 && (char.IsAsciiLetter(name[0]) || char.IsAsciiDigit(name[0]))) { vk = char.ToUpperInvariant(name[0]); return true; }
        // F1..F24 follow 0x70; NumPad0..9 follow 0x60.
        if (name.Length is 2 or 3 && char.ToUpperInvariant(name[0]) == 'F' && int.TryParse(name[1..], out var f) && f is >= 1 and <= 24) { vk = (uint)(0x6F + f); return true; }
        if (name.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) && name.Length == 7 && char.IsAsciiDigit(name[6])) { vk = (uint)(0x60 + name[6] - '0'); return true; }
        return false;
    }
}
