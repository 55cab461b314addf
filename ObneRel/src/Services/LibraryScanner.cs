using System.IO;
using System.Security.Cryptography;
using System.Windows;
using ObneRel.Core;
using ObneRel.Core.Model;
using ObneRel.Web;

namespace ObneRel.Services;

/// <summary>
/// Keeps the library in step with the music folders: new and changed files are read with
/// TagLib, files gone from a folder are dropped. One pass at a time; a Start during a pass
/// runs one more after it.
/// </summary>
public sealed class LibraryScanner(AppHost app)
{
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".flac", ".m4a", ".aac", ".ogg", ".oga", ".opus", ".wav", ".webm" };

    private readonly object _lock = new();
    private bool _running, _again;

    public void Start()
    {
        lock (_lock)
        {
            if (_running) { _again = true; return; }
            _running = true;
        }
        _ = Task.Run(Loop);
    }

    private void Loop()
    {
        while (true)
        {
            try { Pass(); }
            catch (Exception e) { Log.Error("scan", e); }
            Application.Current?.Dispatcher.InvokeAsync(Finished);
            lock (_lock)
            {
                if (!_again) { _running = false; return; }
                _again = false;
            }
        }
    }

    private void Pass()
    {
        // Downloaded episodes land in the downloads folder, so it is always one of the roots.
        var downloads = app.Settings.Current.Downloads.Folder;
        if (!string.IsNullOrEmpty(downloads) && Directory.Exists(downloads)) app.Library.AddFolder(downloads);

        foreach (var (folderId, root) in app.Library.Folders())
        {
            // A folder that is not there (a drive unplugged) keeps its tracks until it comes back.
            if (!Directory.Exists(root)) continue;
            var known = app.Library.KnownFiles(folderId);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Where(f => AudioExtensions.Contains(Path.GetExtension(f)));
            foreach (var file in files)
            {
                seen.Add(file);
                var info = new FileInfo(file);
                var mtime = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();
                if (known.TryGetValue(file, out var m) && m == mtime) continue;
                try { app.Library.Upsert(Read(file, folderId, info, mtime)); }
                catch (Exception e) { Log.Warn($"scan: skipped {file}: {e.Message}"); }
            }
            var gone = known.Keys.Where(k => !seen.Contains(k)).ToList();
            if (gone.Count > 0) app.Library.RemovePaths(gone);
        }
    }

    private static TrackRow Read(string path, long folderId, FileInfo info, long mtime)
    {
        using var f = TagLib.File.Create(path);
        var tag = f.Tag;
        return new TrackRow
        {
            Path = path, FolderId = folderId,
            Title = string.IsNullOrWhiteSpace(tag.Title) ? Path.GetFileNameWithoutExtension(path) : tag.Title.Trim(),
            Artist = tag.FirstPerformer ?? "", Album = tag.Album ?? "", AlbumArtist = tag.FirstAlbumArtist ?? "",
            Genre = tag.FirstGenre ?? "",
            Year = tag.Year > 0 ? (int)tag.Year : null,
            TrackNo = tag.Track > 0 ? (int)tag.Track : null,
            DiscNo = tag.Disc > 0 ? (int)tag.Disc : null,
            Dur = f.Properties?.Duration.TotalSeconds ?? 0,
            Size = info.Length, Mtime = mtime,
            Gain = double.IsNaN(tag.ReplayGainTrackGain) ? null : tag.ReplayGainTrackGain,
            Cover = SaveCover(tag.Pictures.FirstOrDefault()),
        };
    }

    /// <summary>Embedded art is saved once under its content hash and served from the covers host.</summary>
    private static string? SaveCover(TagLib.IPicture? pic)
    {
        if (pic?.Data?.Data is not { Length: > 0 } bytes) return null;
        var ext = pic.MimeType?.Contains("png", StringComparison.OrdinalIgnoreCase) == true ? ".png" : ".jpg";
        var name = Convert.ToHexStringLower(SHA1.HashData(bytes))[..16] + ext;
        var file = Path.Combine(AppPaths.Covers, name);
        if (!File.Exists(file)) File.WriteAllBytes(file, bytes);
        return $"https://{WebEnv.CoversHost}/{name}";
    }

    private void Finished()
    {
        app.Ui.MapRoots(app.Library.Folders().Select(f => (WebEnv.LibHost(f.Id), f.Path)));
        app.Local.OnLibraryChanged();
        app.Ui.Post(new { type = "libChanged" });
    }
}
