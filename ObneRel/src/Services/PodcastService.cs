/*
 * Keeps podcast feeds and their episodes in the SQLite database and passes episode audio to the
 * shared download queue. AddAsync and RefreshAsync fetch and parse a feed, then upsert its rows
 * through Store, and List reads them back as JSON with live download progress merged in. Download
 * and Play put a file in the queue. The constructor's handlers then set or clear the episode's
 * file column when the queue reports a completed or removed download, and start the library
 * scanner. Play depends on that scan, because it plays a local file only once the library knows
 * its path.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using ObneRel.Core;
using ObneRel.Core.Net;
using ObneRel.Core.Storage;

namespace ObneRel.Services;

/// <summary>Podcasts: subscribe by RSS, cache episodes, download any of them.</summary>
public sealed class PodcastService
{
    private readonly AppHost _app;
    private SqliteDb Db => _app.Database.Db;

    public PodcastService(AppHost app)
    {
        _app = app;
        // The database write runs on whatever thread raises the event, while the scanner start and
        // the toast are posted to the WPF dispatcher.
        app.Downloads.Completed += d =>
        {
            // The queue is shared with other kinds, and only "podcast" entries carry an episode id
            // in RefId.
            if (d.Kind != "podcast") return;
            Db.Execute("UPDATE episodes SET file=? WHERE id=?", d.File, d.RefId);
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _app.Scanner.Start();
                _app.Toast("Скачано: " + d.Title);
            });
        };
        app.Downloads.Removed += d =>
        {
            if (d.Kind == "podcast") Db.Execute("UPDATE episodes SET file=NULL WHERE id=?", d.RefId);
        };
    }

    public async Task<bool> AddAsync(string url)
    {
        var body = await _app.Http.GetStringAsync(url);
        var feed = Rss.Parse(body);
        // The upsert is keyed on url, so adding a feed twice refreshes its metadata instead of
        // failing. The id is then read back by url because the update path creates no new row.
        Db.Execute("""
            INSERT INTO podcasts(url,title,author,cover,updated_at) VALUES(?,?,?,?,?)
            ON CONFLICT(url) DO UPDATE SET title=excluded.title,author=excluded.author,cover=excluded.cover,updated_at=excluded.updated_at
            """, url, feed.Title, feed.Author, feed.Cover, Database.Now());
        var id = Db.Scalar<long>("SELECT id FROM podcasts WHERE url=?", url);
        Store(id, feed);
        return true;
    }

    private void Store(long pid, RssFeed feed)
    {
        Db.Transaction(() =>
        {
            // At most the first 200 parsed episodes are stored, all in one transaction. On
            // conflict, published_at and size keep their stored values, and the file column is not
            // touched.
            foreach (var e in feed.Episodes.Take(200))
                Db.Execute("""
                    INSERT INTO episodes(podcast_id,guid,title,url,published_at,dur,size) VALUES(?,?,?,?,?,?,?)
                    ON CONFLICT(podcast_id,guid) DO UPDATE SET title=excluded.title,url=excluded.url,dur=excluded.dur
                    """, pid, e.Guid, e.Title, e.Url, e.Published?.ToUnixTimeMilliseconds(), e.Dur, e.Size);
        });
    }

    public async Task RefreshAsync(long id)
    {
        var url = Db.Scalar<string?>("SELECT url FROM podcasts WHERE id=?", id);
        if (url is null) return;
        try
        {
            // Failures are only logged, so RefreshAllAsync goes on to the next feed. updated_at
            // moves only on success, so a failing feed stays stale and is retried.
            var xml = await _app.Http.GetStringAsync(url);
            Store(id, Rss.Parse(xml));
            Db.Execute("UPDATE podcasts SET updated_at=? WHERE id=?", Database.Now(), id);
        }
        catch (Exception ex) { Log.Warn("podcast refresh: " + ex.Message); }
    }

    public async Task RefreshAllAsync(bool force = false)
    {
        // Stale means not updated for six hours (21,600,000 ms). A null updated_at counts as 0, so
        // it is always stale; force counts every feed as stale.
        var stale = Db.Query("SELECT id FROM podcasts WHERE COALESCE(updated_at,0) < ?",
            r => r.GetLong(0), force ? long.MaxValue : Database.Now() - 6 * 3600 * 1000L);
        // Feeds are refreshed one after another, not in parallel.
        foreach (var id in stale) await RefreshAsync(id);
    }

    public void Remove(long id)
    {
        // Downloaded files are deleted before the podcast row, and a file that cannot be deleted
        // is skipped silently.
        foreach (var f in Db.Query<string?>("SELECT file FROM episodes WHERE podcast_id=? AND file IS NOT NULL",
                     r => r.GetString(0), id))
            try { File.Delete(f!); } catch { }
        Db.Execute("DELETE FROM podcasts WHERE id=?", id);
        _app.Scanner.Start();
    }

    public JsonArray List()
    {
        var arr = new JsonArray();
        var pods = Db.Query("SELECT id,url,title,author,cover FROM podcasts ORDER BY title COLLATE NOCASE",
            r => (Id: r.GetLong(0), Url: r.GetString(1), Title: r.GetString(2), Author: r.GetString(3), Cover: r.GetNullableString(4)));
        foreach (var (pid, url, title, author, cover) in pods)
        {
            var eps = new JsonArray();
            // Each podcast lists its 30 newest episodes. A null published_at reads as 0, which
            // gives an empty date string.
            foreach (var (id, t, u, pub, dur, file) in Db.Query("""
                SELECT id,title,url,published_at,dur,file FROM episodes WHERE podcast_id=? ORDER BY published_at DESC LIMIT 30
                """, r => (Id: r.GetLong(0), T: r.GetString(1), U: r.GetNullableString(2), Pub: r.Null(3) ? 0 : r.GetLong(3), Dur: r.GetDouble(4), File: r.GetNullableString(5)), pid))
            {
                var dl = _app.Downloads.Items().FirstOrDefault(d => d.Kind == "podcast" && d.RefId == id);
                // progress is Done/Total, so 25 of 100 bytes gives 0.25. It is null when there is
                // no queue entry or the total is unknown.
                eps.Add(new JsonObject
                {
                    ["id"] = id, ["title"] = t, ["url"] = u, ["dur"] = dur,
                    ["date"] = pub > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(pub).ToLocalTime()
                        .ToString("d MMM yyyy", new System.Globalization.CultureInfo("ru-RU")) : "",
                    ["downloaded"] = file is not null && File.Exists(file),
                    ["progress"] = dl is { Total: > 0 } ? (double)dl.Done / dl.Total : null
                });
            }
            arr.Add(new JsonObject { ["id"] = pid, ["url"] = url, ["title"] = title, ["author"] = author, ["cover"] = cover, ["episodes"] = eps });
        }
        return arr;
    }

    public void Download(long episodeId, bool playWhenReady = false)
    {
        var e = Db.Query("SELECT e.id,e.title,e.url,p.title FROM episodes e JOIN podcasts p ON p.id=e.podcast_id WHERE e.id=?",
            r => (Id: r.GetLong(0), T: r.GetString(1), U: r.GetNullableString(2), P: r.GetString(3)), episodeId).FirstOrDefault();
        // With no matching row, FirstOrDefault gives a default tuple whose U is null, so a missing
        // episode also ends here.
        if (e.U is null) { _app.Toast("Автор не выложил этот выпуск для скачивания"); return; }
        // Only the URL path counts, so ".../ep12.m4a?x=1" gives ".m4a". A missing extension, or
        // one longer than 5 characters such as ".download", becomes ".mp3".
        var ext = Path.GetExtension(new Uri(e.U).AbsolutePath);
        if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ".mp3";
        var path = Path.Combine(_app.Settings.Current.Downloads.Folder, "Подкасты", Safe(e.P), Safe(e.T) + ext);
        _app.Downloads.Enqueue("podcast", e.Id, e.U, path, e.T, e.P);
        _app.Toast(playWhenReady ? "Скачиваем выпуск — включите его, когда загрузится" : "Выпуск в очереди загрузок");
    }

    /// <summary>Play an episode: plays the local file if it is already downloaded and indexed, else downloads it.</summary>
    public void Play(long episodeId)
    {
        var file = Db.Scalar<string?>("SELECT file FROM episodes WHERE id=?", episodeId);
        if (file is not null && File.Exists(file))
        {
            // Play it only if the library has already indexed the file.
            var track = _app.Library.ByPath(file);
            if (track is not null) { _app.Local.PlayOne(track.Id); return; }
        }
        // playWhenReady changes only the toast text, and playback still waits for the user.
        Download(episodeId, playWhenReady: true);
    }

    private static string Safe(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        s = s.Trim().TrimEnd('.');
        // "Q&A?..." becomes "Q&A_" once invalid characters are replaced and trailing dots trimmed.
        // An empty result becomes "_", and longer names are cut to 80 characters.
        return s.Length is 0 ? "_" : s.Length > 80 ? s[..80] : s;
    }
}
