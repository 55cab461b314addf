using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using ObneRel.Core;
using ObneRel.Native;
using ObneRel.Services;
using ObneRel.Web;

namespace ObneRel.Setup;

/// <summary>
/// Установка и удаление БЕЗ отдельного установщика: этот же ObneRel.exe копирует себя
/// в %LOCALAPPDATA%\Programs\OBNEREL, регистрируется в «Программы и компоненты»,
/// создаёт ярлыки. Удаление — тот же файл с ключом --uninstall из реестра.
/// </summary>
public static class Installer
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ROG.Music";

    public static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "OBNEREL");
    public static string InstalledExe => Path.Combine(InstallDir, "ObneRel.exe");
    public static Version ThisVersion => UpdateService.Current;

    /// <summary>Версия уже установленной копии: null, если её нет; 0.0.0, если версия не читается.</summary>
    public static Version? InstalledVersion()
    {
        if (!File.Exists(InstalledExe))
        {
            return null;
        }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            if (key?.GetValue("DisplayVersion") is string s && Version.TryParse(s, out var v))
            {
                return v;
            }
        }
        catch { }
        try
        {
            return Version.TryParse(FileVersionInfo.GetVersionInfo(InstalledExe).FileVersion, out var v) ? v : new Version(0, 0, 0);
        }
        catch
        {
            return new Version(0, 0, 0);
        }
    }

    /// <summary>
    /// Both paths are made absolute and stripped of trailing backslashes before an ordinal,
    /// case-insensitive comparison. "...\OBNEREL\" then equals "...\OBNEREL".
    /// </summary>
    public static bool RunningFromInstallDir =>
        Path.GetFullPath(Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "").TrimEnd('\\')
            .Equals(Path.GetFullPath(InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Запуск файлом установщика или с ключом --install.</summary>
    public static bool ShouldRunInstaller(string[] args) =>
        args.Contains("--install") || Path.GetFileName(Environment.ProcessPath ?? "").StartsWith("ObneRel-Setup", StringComparison.OrdinalIgnoreCase);

    /// <summary>Экран установки/удаления вместо основного окна (одна программа = и плеер, и установщик).</summary>
    public static int RunInstallerUi(bool uninstall = false)
    {
        var app = new App();
        app.InitializeComponent();
        var win = new InstallerWindow(uninstall);
        app.MainWindow = win;
        app.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
        win.Show();
        return app.Run();
    }

    /// <summary>Закрыть другие запущенные копии программы.</summary>
    private static async Task CloseRunningAsync()
    {
        // The current process is excluded so the installer does not close itself when it runs
        // under the same name.
        var others = Process.GetProcessesByName("ObneRel").Where(p => p.Id != Environment.ProcessId).ToList();
        if (others.Count == 0)
        {
            return;
        }
        // Running copies are asked to quit first. Any copy still running after 6 s is killed, and
        // the pause of 300 ms gives the system time to release file locks.
        SingleInstance.TrySend("--quit");
        foreach (var p in others)
        {
            try
            {
                if (!await Task.Run(() => p.WaitForExit(6000)))
                {
                    p.Kill();
                }
            }
            catch { }
        }
        await Task.Delay(300);
    }

    public static async Task InstallAsync(IProgress<(int percent, string step)> progress, HttpClient http)
    {
        // This must be read before copying, because the copy creates InstalledExe and would make
        // every run look like an update.
        var fresh = InstalledVersion() == null; // первая установка: ярлык на рабочем столе и автозапуск
        progress.Report((5, "Закрываем запущенный OBNEREL…"));
        await CloseRunningAsync();

        progress.Report((15, "Копируем файлы программы…"));
        Directory.CreateDirectory(InstallDir);
        var src = Environment.ProcessPath!;
        // если рядом лежит ObneRel.dll — копируем весь пакет, иначе только сам exe
        var srcDir = Path.GetDirectoryName(src)!;
        var fromBundle = File.Exists(Path.Combine(srcDir, "ObneRel.dll"));
        var files = fromBundle ? Directory.GetFiles(srcDir, "*", SearchOption.AllDirectories) : [src];
        await Task.Run(() =>
        {
            foreach (var srcFile in files)
            {
                var rel = Path.GetRelativePath(srcDir, srcFile);
                // The running file is always stored as ObneRel.exe, whatever name it was launched
                // under, such as ObneRel-Setup.
                var dst = srcFile == src ? InstalledExe : Path.Combine(InstallDir, rel); // запущенный файл ставится как ObneRel.exe
                // When the installer runs from the install directory itself, copying a file onto
                // itself would fail on the locked exe.
                if (Path.GetFullPath(dst).Equals(Path.GetFullPath(srcFile), StringComparison.OrdinalIgnoreCase))
                {
                    continue; // уже установлено — не пишем в работающий файл
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                CopyWithRetry(srcFile, dst);
            }
        });

        progress.Report((50, "Проверяем компонент WebView2…"));
        if (!WebEnv.RuntimeInstalled(out _))
        {
            progress.Report((55, "Скачиваем Microsoft Edge WebView2…"));
            var setupExe = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            await using (var download = await http.GetStreamAsync("https://go.microsoft.com/fwlink/p/?LinkId=2124703"))
            await using (var fs = File.Create(setupExe))
            {
                await download.CopyToAsync(fs);
            }
            progress.Report((65, "Устанавливаем WebView2…"));
            using var p = Process.Start(new ProcessStartInfo(setupExe, "/silent /install") { UseShellExecute = true });
            if (p != null)
            {
                await p.WaitForExitAsync();
            }
        }

        progress.Report((80, "Создаём ярлыки…"));
        // обновление тихо меняет только то, что уже было: не плодит ярлыки, которые пользователь удалил
        ShellIntegration.EnsureShortcut(ShellIntegration.StartMenuShortcut, InstalledExe);
        if (fresh || File.Exists(ShellIntegration.DesktopShortcut))
        {
            ShellIntegration.EnsureShortcut(ShellIntegration.DesktopShortcut, InstalledExe);
        }

        progress.Report((90, "Регистрируем программу в Windows…"));
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            var ver = ThisVersion.ToString(3);
            key.SetValue("DisplayName", "OBNEREL");
            key.SetValue("DisplayVersion", ver);
            key.SetValue("Publisher", "ROG");
            key.SetValue("DisplayIcon", InstalledExe + ",0");
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            long size = 0;
            foreach (var f in Directory.EnumerateFiles(InstallDir, "*", SearchOption.AllDirectories))
            {
                size += new FileInfo(f).Length;
            }
            // EstimatedSize is given in KB as a DWORD. Sizes over about 2 TB would overflow the
            // int cast.
            key.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
        }
        // Autostart is switched on only for a first install, so an update does not switch it back
        // on after the user turned it off.
        if (fresh)
        {
            ShellIntegration.SetAutostart(true, InstalledExe);
        }
        progress.Report((100, "Почти готово…"));
    }

    public static async Task UninstallAsync(IProgress<(int percent, string step)> progress, bool wipeData)
    {
        progress.Report((10, "Закрываем OBNEREL…"));
        await CloseRunningAsync();

        progress.Report((35, "Убираем ярлыки и автозапуск…"));
        ShellIntegration.SetAutostart(false, InstalledExe);
        foreach (var lnk in new[] { ShellIntegration.StartMenuShortcut, ShellIntegration.DesktopShortcut })
        {
            try
            {
                File.Delete(lnk);
            }
            catch { }
        }
        try
        {
            // With false, a missing key is not an error, so running the uninstall twice is
            // harmless.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }
        catch { }

        if (wipeData) // личные данные: настройки, история и сохранённый вход Last.fm
        {
            progress.Report((55, "Удаляем ваши данные: настройки, историю, вход…"));
            await Task.Run(() =>
            {
                foreach (var dir in new[] { AppPaths.Roaming, AppPaths.Local })
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch { }
                }
            });
            try
            {
                SecretStore.Delete("lastfm-session");
                SecretStore.Delete("lastfm-secret");
            }
            catch { }
        }

        progress.Report((80, "Удаляем файлы программы…"));
        // The running exe is locked, so cmd is started only as this process exits, however long
        // the done screen stays open; it waits 2 s for the exit to finish and then deletes the
        // folder.
        if (RunningFromInstallDir) // свой exe нужно унести после выхода — отложенным cmd.
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak > nul & rmdir /s /q \"" + InstallDir + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
        }
        else
        {
            await Task.Run(() =>
            {
                // Up to 10 attempts, 500 ms apart, cover files still held by copies that are just
                // closing.
                for (var i = 0; i < 10 && Directory.Exists(InstallDir); i++)
                {
                    try
                    {
                        Directory.Delete(InstallDir, true);
                    }
                    catch
                    {
                        Thread.Sleep(500);
                    }
                }
            });
        }
        progress.Report((100, "Готово"));
    }

    private static void CopyWithRetry(string from, string to)
    {
        // IOException is retried 10 times, 500 ms apart, which is about 5 s. On the 11th failure
        // the filter no longer matches and the exception propagates.
        for (var i = 0; ; i++)
        {
            try
            {
                File.Copy(from, to, true);
                return;
            }
            catch (IOException) when (i < 10)
            {
                Thread.Sleep(500); // файл ещё занят закрывающимся процессом
            }
        }
    }

    /// <summary>Скрытое обновление: --wait &lt;pid&gt; — дождаться выхода старой копии.</summary>
    public static int RunUpdate(string[] args)
    {
        // "--wait <pid>" waits at most 20 s for the old copy to exit. A missing or unparsable pid
        // skips the wait, and a process that has already exited is ignored.
        var wait = Array.IndexOf(args, "--wait");
        if (wait >= 0 && wait + 1 < args.Length && int.TryParse(args[wait + 1], out var pid))
        {
            try
            {
                Process.GetProcessById(pid).WaitForExit(20000);
            }
            catch { }
        }
        try
        {
            Directory.CreateDirectory(InstallDir);
            CopyWithRetry(Environment.ProcessPath!, InstalledExe);
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
            {
                // Only DisplayVersion is updated. If the uninstall key does not exist, the copy
                // and restart still go ahead.
                key?.SetValue("DisplayVersion", ThisVersion.ToString(3));
            }
            Process.Start(new ProcessStartInfo(InstalledExe, "--restarted") { UseShellExecute = false });
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("update failed", ex);
            return 1;
        }
    }

    public static int RunUninstall()
    {
        return RunInstallerUi(true);
    }
}
