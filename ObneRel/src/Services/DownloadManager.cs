using System.IO;
using System.Net.Http;
using ObneRel.Core;
using ObneRel.Core.Storage;

namespace ObneRel.Services;

/// <summary>One row of the downloads table, with the live progress of the running one.</summary>
public sealed record DownloadItem(long Id, string Kind, long RefId, string Url, string File, string Title, string Sub,
    string State, long Done, long Total, string? Error);

/// <summary>
/// Downloads one file at a time into "file.part", then moves it into place. Rows left queued or
/// running by the last exit start again on <see cref="Start"/>.
/// </summary>
public sealed class DownloadManager : IDisposable
{
    private const string Cols = "id,kind,ref_id,url,file,title,sub,state,done,total,error";

    private readonly AppHost _app;
    private readonly SemaphoreSlim _wake = new(0);
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private long _runningId;
    private CancellationTokenSource? _runningCts;
    private long _liveDone, _liveTotal;

    /// <summary>Raised on the worker thread once the file is in place.</summary>
    public event Action<DownloadItem>? Completed;
    public event Action<DownloadItem>? Removed;
    /// <summary>Any row changed: added, moved on, progressed (about once a second), finished or removed.</summary>
    public event Action? Changed;

    public DownloadManager(AppHost app) => _app = app;

    private SqliteDb Db => _app.Database.Db;

    private static DownloadItem Map(SqliteDb.Row r) => new(r.GetLong(0), r.GetString(1), r.GetLong(2), r.GetString(3), r.GetString(4),
        r.GetString(5), r.GetString(6), r.GetString(7), r.GetLong(8), r.GetLong(9), r.GetNullableString(10));

    public void Start()
    {
        // A row still "running" was cut off by the last exit; the .part file is written again.
        Db.Execute("UPDATE downloads SET state='queued' WHERE state='running'");
        _ = Task.Run(WorkAsync);
    }

    public void Enqueue(string kind, long refId, string url, string file, string title, string sub)
    {
        Db.Execute("INSERT INTO downloads(kind,ref_id,url,file,title,sub,state,created_at) VALUES(?,?,?,?,?,?,'queued',?)",
            kind, refId, url, file, title, sub, Database.Now());
        _wake.Release();
        Changed?.Invoke();
    }

    public List<DownloadItem> Items()
    {
        var items = Db.Query($"SELECT {Cols} FROM downloads ORDER BY id DESC", Map);
        lock (_lock)
            return items.Select(d => d.Id == _runningId ? d with { Done = _liveDone, Total = _liveTotal } : d).ToList();
    }

    /// <summary>Stops the item if it is running, deletes its row and its file.</summary>
    public void Remove(long id)
    {
        var item = Db.Query($"SELECT {Cols} FROM downloads WHERE id=?", Map, id).FirstOrDefault();
        if (item is null) return;
        lock (_lock) if (_runningId == id) _runningCts?.Cancel();
        Db.Execute("DELETE FROM downloads WHERE id=?", id);
        foreach (var f in new[] { item.File, item.File + ".part" })
            try { File.Delete(f); } catch (Exception e) { Log.Warn("download remove: " + e.Message); }
        Removed?.Invoke(item);
        Changed?.Invoke();
    }

    private async Task WorkAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var next = Db.Query($"SELECT {Cols} FROM downloads WHERE state='queued' ORDER BY id LIMIT 1", Map).FirstOrDefault();
                if (next is null) await _wake.WaitAsync(_stop.Token);
                else await RunAsync(next);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                // The database went away (shutdown) or a row could not be written: wait and look again.
                Log.Warn("downloads: " + e.Message);
                try { await Task.Delay(2000, _stop.Token); } catch (OperationCanceledException) { return; }
            }
        }
    }

    private async Task RunAsync(DownloadItem item)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        lock (_lock) { _runningId = item.Id; _runningCts = cts; _liveDone = 0; _liveTotal = 0; }
        var part = item.File + ".part";
        try
        {
            Db.Execute("UPDATE downloads SET state='running', error=NULL WHERE id=?", item.Id);
            Changed?.Invoke();
            Directory.CreateDirectory(Path.GetDirectoryName(item.File)!);
            using var resp = await _app.Http.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? 0, done = 0;
            lock (_lock) _liveTotal = total;
            var reported = DateTime.UtcNow;
            await using (var src = await resp.Content.ReadAsStreamAsync(cts.Token))
            await using (var dst = File.Create(part))
            {
                var buf = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buf, cts.Token)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), cts.Token);
                    done += n;
                    lock (_lock) _liveDone = done;
                    if (DateTime.UtcNow - reported < TimeSpan.FromSeconds(1)) continue;
                    reported = DateTime.UtcNow;
                    Db.Execute("UPDATE downloads SET done=?, total=? WHERE id=?", done, total, item.Id);
                    Changed?.Invoke();
                }
            }
            File.Move(part, item.File, true);
            Db.Execute("UPDATE downloads SET state='done', done=?, total=?, finished_at=? WHERE id=?", done, Math.Max(total, done), Database.Now(), item.Id);
            Completed?.Invoke(item with { State = "done", Done = done, Total = Math.Max(total, done) });
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Removed by the user, or the app is closing (the row stays "running" and resumes next start).
            TryDelete(part);
        }
        catch (Exception e)
        {
            Log.Warn($"download {item.Url}: {e.Message}");
            TryDelete(part);
            Db.Execute("UPDATE downloads SET state='error', error=? WHERE id=?", e.Message, item.Id);
        }
        finally
        {
            lock (_lock) { _runningId = 0; _runningCts = null; }
            Changed?.Invoke();
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    public void Dispose() => _stop.Cancel();
}
