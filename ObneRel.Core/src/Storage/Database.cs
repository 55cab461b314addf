using System;
using System.IO;
using ObneRel.Core.Model;

namespace ObneRel.Core.Storage;

/// SQLite holder: discovery view of the disk (folders + tracks) with soft deletion; user data
/// references it by track_id; history keeps denormalized copies.
public sealed class Database : IDisposable
{
    private readonly string _path;
    private const int SchemaVersion = 1;

    public SqliteDb Db { get; private set; }

    public Database(string path)
    {
        _path = path;
        // Migrate needs the open handle, and TryBackup(false) returns early when the existing .bak
        // is less than 24 hours old.
        Db = OpenChecked(path);
        Migrate();
        TryBackup(false);
    }

    /// Open with an integrity check; if the file is broken or corrupt - restore from backup
    /// or start empty and keep the corrupt file as a side copy.
    static SqliteDb OpenChecked(string path)
    {
        SqliteDb? db = null;
        try
        {
            db = new SqliteDb(path);
            var ok = db.Scalar<string>("PRAGMA quick_check");
            if (ok == "ok") return db;
            db.Dispose();
            Log.Warn($"db: integrity check failed: {ok}");
        }
        catch (SqliteException e) { db?.Dispose(); Log.Warn($"db: open failed: {e.Message}"); }
        // Reached when the open threw or quick_check returned anything but "ok"; the broken handle
        // is disposed on both paths, so the file can be moved aside.
        return Recover(path);
    }

    static SqliteDb Recover(string path)
    {
        // Local time at one-second resolution, so two recoveries within the same second produce
        // the same name, and the overwrite flag on Move replaces the earlier copy.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The -wal and -shm sidecars move with the main file so the new database does not start
        // beside the old log; move failures are swallowed and that file stays where it was.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            if (File.Exists(path + suffix))
                try { File.Move(path + suffix, path + ".corrupt-" + stamp + suffix, true); }
                catch { }
        // Restoring copies the backup over the original path, which is now free after the move
        // above.
        var bak = path + ".bak";
        if (File.Exists(bak))
        {
            SqliteDb? db = null;
            try
            {
                // The backup must pass the same quick_check. If it fails or throws, the copy is
                // deleted so the fallback opens a fresh file rather than the bad backup.
                File.Copy(bak, path, true);
                db = new SqliteDb(path);
                if (db.Scalar<string>("PRAGMA quick_check") == "ok")
                {
                    Log.Warn("db: restored from backup");
                    return db;
                }
                db.Dispose();
                File.Delete(path);
            }
            catch (Exception e)
            {
                db?.Dispose();
                Log.Error("db: backup restore failed", e);
                try { File.Delete(path); } catch { }
            }
        }
        // Reached when there is no backup, the backup failed quick_check, or restoring it threw.
        Log.Warn("db: starting with an empty database");
        return new SqliteDb(path);
    }

    void Migrate()
    {
        // A new SQLite file has user_version 0, so a fresh or recovered-empty database takes the
        // ver < 1 branch.
        var ver = (int)Db.Scalar<long>("PRAGMA user_version");
        if (ver >= SchemaVersion) return;
        Db.Transaction(() =>
        {
            if (ver < 1)
            {
                // IF NOT EXISTS lets the script run over a partly created schema. Tracks carry a
                // missing flag instead of being deleted; playlist_items cascade on track deletion,
                // while history has a nullable track_id with no reference plus its own title,
                // artist, album and cover, so history rows outlive tracks.
                Db.Exec("CREATE TABLE IF NOT EXISTS folders(id INTEGER PRIMARY KEY, path TEXT UNIQUE NOT NULL, added_at INTEGER);\n" +
"CREATE TABLE IF NOT EXISTS tracks(\n" +
"  id INTEGER PRIMARY KEY, path TEXT UNIQUE NOT NULL, folder_id INTEGER,\n" +
"  title TEXT NOT NULL, artist TEXT NOT NULL DEFAULT '', album TEXT NOT NULL DEFAULT '', album_artist TEXT NOT NULL DEFAULT '',\n" +
"  genre TEXT NOT NULL DEFAULT '', year INTEGER, track_no INTEGER, disc_no INTEGER,\n" +
"  dur REAL NOT NULL DEFAULT 0, size INTEGER, mtime INTEGER, cover TEXT, kind TEXT NOT NULL DEFAULT 'local',\n" +
"  added_at INTEGER, search TEXT NOT NULL DEFAULT '', missing INTEGER NOT NULL DEFAULT 0, gain REAL);\n" +
"CREATE INDEX IF NOT EXISTS ix_tracks_artist ON tracks(artist COLLATE NOCASE, album COLLATE NOCASE, disc_no, track_no);\n" +
"CREATE INDEX IF NOT EXISTS ix_tracks_added ON tracks(added_at);\n" +
"CREATE INDEX IF NOT EXISTS ix_tracks_folder ON tracks(folder_id);\n" +
"CREATE TABLE IF NOT EXISTS playlists(id INTEGER PRIMARY KEY, name TEXT NOT NULL, created_at INTEGER);\n" +
"CREATE TABLE IF NOT EXISTS playlist_items(playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE, pos INTEGER NOT NULL, track_id INTEGER NOT NULL REFERENCES tracks(id) ON DELETE CASCADE, PRIMARY KEY(playlist_id, pos));\n" +
"CREATE TABLE IF NOT EXISTS history(id INTEGER PRIMARY KEY, key TEXT NOT NULL, src TEXT NOT NULL, title TEXT NOT NULL, artist TEXT NOT NULL DEFAULT '', album TEXT NOT NULL DEFAULT '', cover TEXT, track_id INTEGER, started_at INTEGER NOT NULL, played_ms INTEGER NOT NULL DEFAULT 0, dur_ms INTEGER NOT NULL DEFAULT 0);\n" +
"CREATE INDEX IF NOT EXISTS ix_history_time ON history(started_at);\n" +
"CREATE INDEX IF NOT EXISTS ix_history_key ON history(key);\n" +
"CREATE TABLE IF NOT EXISTS podcasts(id INTEGER PRIMARY KEY, url TEXT UNIQUE NOT NULL, title TEXT NOT NULL DEFAULT '', author TEXT NOT NULL DEFAULT '', cover TEXT, updated_at INTEGER);\n" +
"CREATE TABLE IF NOT EXISTS episodes(id INTEGER PRIMARY KEY, podcast_id INTEGER NOT NULL REFERENCES podcasts(id) ON DELETE CASCADE, guid TEXT NOT NULL, title TEXT NOT NULL, url TEXT, published_at INTEGER, dur REAL, size INTEGER, file TEXT, UNIQUE(podcast_id, guid));\n" +
"CREATE TABLE IF NOT EXISTS downloads(id INTEGER PRIMARY KEY, kind TEXT NOT NULL, ref_id INTEGER, url TEXT NOT NULL, file TEXT NOT NULL, title TEXT NOT NULL, sub TEXT NOT NULL DEFAULT '', state TEXT NOT NULL, done INTEGER NOT NULL DEFAULT 0, total INTEGER NOT NULL DEFAULT 0, error TEXT, created_at INTEGER, finished_at INTEGER);\n" +
"CREATE TABLE IF NOT EXISTS kv(k TEXT PRIMARY KEY, v TEXT);");
            }
            // Stamped inside the same transaction call as the table creation.
            Db.Exec($"PRAGMA user_version={SchemaVersion}");
        });
    }

    /// Copy DB next to it (daily): .bak protects against corruption after power loss / wipe.
    public void TryBackup(bool force = false)
    {
        try
        {
            var bak = _path + ".bak";
            // Age is measured from the backup's last write: one written 23 hours ago returns here,
            // one written 25 hours ago is replaced; force skips the check.
            if (!force && File.Exists(bak) && DateTime.UtcNow - File.GetLastWriteTimeUtc(bak) < TimeSpan.FromHours(24)) return;
            lock (Db.Gate)
            {
                // TRUNCATE moves the WAL contents into the main file, so copying only the main
                // file captures committed data; Db.Gate is held across the checkpoint and the
                // copy.
                Db.Exec("PRAGMA wal_checkpoint(TRUNCATE)");
                var tmp = bak + ".tmp";
                // Copying to .tmp and then moving means an interrupted copy never replaces an
                // existing good .bak.
                File.Copy(_path, tmp, true);
                File.Move(tmp, bak, true);
            }
        }
        catch (Exception e) { Log.Warn($"db: backup skipped: {e.Message}"); }
    }

    public string? Get(string key) => Db.Scalar<string>("SELECT v FROM kv WHERE k=?", key);
    /// <summary>
    /// Upsert: a new key is inserted and an existing key has its value replaced; the v column is
    /// nullable, so null is stored as given.
    /// </summary>
    public void Put(string key, string? value) => Db.Execute("INSERT INTO kv(k,v) VALUES(?,?) ON CONFLICT(k) DO UPDATE SET v=excluded.v", key, value);

    /// <summary>
    /// Unix milliseconds in UTC, used for stored timestamps such as history.started_at.
    /// </summary>
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public void Dispose() => Db.Dispose();
}
