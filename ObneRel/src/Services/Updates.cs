/*
 * Checks a configured feed for a newer build, downloads it under AppPaths.Updates, verifies its
 * SHA256 and records it in pending.json. At the next start, TryApplyPending consumes that record
 * and launches the new executable. CheckAsync stores its user-facing result in Status on every
 * path and returns it. A separate static helper reports whether a given external app is installed
 * or running.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using ObneRel.Core;
using ObneRel.Core.Net;
using ObneRel.Core.Storage;

namespace ObneRel.Services;

/// <summary>Без автообновления. Кнопка «Проверить» качает под AppData/Updates, проверяет SHA256
/// и откладывает установку до следующего запуска.</summary>
public sealed class UpdateService(AppHost app)
{
    public string Status { get; private set; } = "";

    /// <summary>
    /// Falls back to 0.1.0 when the assembly has no version, and ToString(3) shows
    /// major.minor.build.
    /// </summary>
    public static Version Current => typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 1, 0);
    private static string PendingFile => Path.Combine(AppPaths.Updates, "pending.json");

    public async Task<string> CheckAsync(bool userAsked)
    {
        var feed = app.Settings.Current.Updates.FeedUrl;
        if (string.IsNullOrWhiteSpace(feed))
            return Status = "Источник обновлений не настроен. Установлена версия " + Current.ToString(3) + ".";

        try
        {
            var raw = await app.Http.GetStringAsync(feed);
            var info = UpdateFeed.Parse(raw);
            if (info is null) return Status = "Не удалось прочитать информацию об обновлении.";
            if (!UpdateFeed.IsNewer(info, Current))
                return Status = "Установлена последняя версия " + Current.ToString(3) + ".";

            var target = Path.Combine(AppPaths.Updates, $"ObneRel-{info.Version}.exe");
            // A previously downloaded file is reused when its hash still matches, so repeat checks
            // skip the download.
            if (!File.Exists(target) || !Verify(target, info.Sha256))
            {
                Status = "Скачиваем версию " + info.Version + "…";
                // Downloading to .part and moving only after verification keeps a partial or
                // corrupt file from ever sitting at the target name.
                var tmp = target + ".part";
                await using (var s = await app.Http.GetStreamAsync(info.Url))
                await using (var f = File.Create(tmp))
                    await s.CopyToAsync(f);
                if (!Verify(tmp, info.Sha256)) { File.Delete(tmp); return Status = "Обновление повреждено при загрузке, попробуем позже."; }
                File.Move(tmp, target, overwrite: true);
            }
            // Written atomically so that TryApplyPending never reads a half-written record.
            AtomicFile.WriteAllText(PendingFile, Json.Serialize(new { file = target, version = info.Version.ToString(), notes = info.Notes }, indented: false));
            return Status = $"Версия {info.Version} готова — установится при следующем запуске.";
        }
        catch (Exception ex)
        {
            Log.Warn("update: " + ex.Message);
            return Status = "Не удалось проверить обновления.";
        }
    }

    private static bool Verify(string file, string sha)
    {
        using var f = File.OpenRead(file);
        // The comparison is exact on lowercase hex, so the feed's hash must be lowercase to match.
        return Convert.ToHexStringLower(SHA256.HashData(f)) == sha;
    }

    /// <summary>Вызывать самым первым в Main: если лежит pending, запускаем новую версию.</summary>
    public static bool TryApplyPending()
    {
        try
        {
            if (!File.Exists(PendingFile)) return false;
            var doc = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(PendingFile))!;
            File.Delete(PendingFile);               // удаляем всегда, иначе цикл перезапусков
            var file = Json.Str(doc, "file");
            // The pending build must exist and be strictly newer than the running one, and an
            // equal or older version is dropped without launching.
            if (file is null || !File.Exists(file)
                || !Version.TryParse(Json.Str(doc, "version"), out var v) || v <= Current) return false;
            // notes дальше читает новый процесс
            File.WriteAllText(Path.Combine(AppPaths.Updates, "notes.txt"), Json.Str(doc, "notes") ?? "");
            // The new process receives this process id after --wait, and returning true tells the
            // caller that an update was launched.
            Process.Start(new ProcessStartInfo(file, $"--update --wait {Environment.ProcessId}") { UseShellExecute = false });
            return true;
        }
        catch (Exception ex) { Log.Warn("apply update: " + ex.Message); return false; }
    }
}

/// <summary>ROG VOICE — внешнее приложение. Проверяем наличие по реестру и запущенным процессам.</summary>
public static class RogVoice
{
    /// <summary>
    /// Looks for an Uninstall entry whose DisplayName contains the name, first under the current
    /// user and then under the machine. Failing that, any running process whose name contains
    /// either spelling counts, and any exception reports false.
    /// </summary>
    public static bool Installed()
    {
        try
        {
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                using var uk = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uk is null) continue;
                foreach (var sub in uk.GetSubKeyNames())
                {
                    using var k = uk.OpenSubKey(sub);
                    if ((k?.GetValue("DisplayName") as string)?.Contains("ROG VOICE", StringComparison.OrdinalIgnoreCase) == true)
                        return true;
                }
            }
            return Process.GetProcesses().Any(p =>
                p.ProcessName.Contains("RogVoice", StringComparison.OrdinalIgnoreCase) ||
                p.ProcessName.Contains("ROG VOICE", StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }
}
