using System.IO;
using Microsoft.Win32;

namespace ObneRel.Setup;

/// <summary>Start menu and desktop shortcuts, and the per-user autostart entry.</summary>
public static class ShellIntegration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "OBNEREL";

    public static string StartMenuShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "OBNEREL.lnk");
    public static string DesktopShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "OBNEREL.lnk");

    /// <summary>Creates the shortcut, or points an existing one at the exe again.</summary>
    public static void EnsureShortcut(string lnk, string exe)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
        // The shell's own automation object writes .lnk files; no interop definitions needed.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic link = shell.CreateShortcut(lnk);
        link.TargetPath = exe;
        link.WorkingDirectory = Path.GetDirectoryName(exe);
        link.IconLocation = exe + ",0";
        link.Description = "OBNEREL";
        link.Save();
    }

    /// <summary>Starts the app hidden in the tray when the user signs in.</summary>
    public static void SetAutostart(bool on, string exe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(RunValue, "\"" + exe + "\" --tray");
        else key.DeleteValue(RunValue, false);
    }
}
