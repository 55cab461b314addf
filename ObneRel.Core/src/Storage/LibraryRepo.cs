/*
 * Stores and reads the music library in SQLite: watched folders, tracks, history-based picks and
 * playlists. Every method goes through the one SqliteDb taken from Database, and values are bound
 * as "?" parameters; only fixed SQL fragments and numeric ids are built into query text. Tracks
 * are keyed by path, so re-saving a file with Upsert keeps its id. Rows flagged missing stay
 * stored but drop out of Count, Query, Smart and Similar. Search uses the search column that
 * Upsert fills through SearchKey, and Query passes its terms through SearchKey too, so both sides
 * match.
 */
using ObneRel.Core.Model;

namespace ObneRel.Core.Storage;

public sealed class LibraryRepo
{
    private readonly SqliteDb _db;
    public LibraryRepo(Database database) => _db = database.Db;

    /// <summary>
    /// Column order must match the indexes read in Map; Smart prefixes each name with "t." for its
    /// joins.
    /// </summary>
    const string Cols = "id,path,folder_id,title,artist,album,album_artist,genre,year,track_no,disc_no,dur,size,mtime,cover,kind,added_at,gain";
    /// <summary>
    /// NULL year, track, disc and gain become null rather than 0, NULL text becomes "", and only
    /// Cover keeps a NULL as null.
    /// </summary>
    static TrackRow Map(SqliteDb.Row r) => new()
    {
        Id = r.GetLong(0), Path = r.GetString(1), FolderId = r.GetLong(2), Title = r.GetString(3), Artist = r.GetString(4), Album = r.GetString(5),
        AlbumArtist = r.GetString(6), Genre = r.GetString(7), Year = r.Null(8) ? null : r.GetInt(8), TrackNo = r.Null(9) ? null : r.GetInt(9),
        DiscNo = r.Null(10) ? null : r.GetInt(10), Dur = r.GetDouble(11), Size = r.GetLong(12), Mtime = r.GetLong(13), Cover = r.GetNullableString(14),
        Kind = r.GetString(15), AddedAt = r.GetLong(16), Gain = r.Null(17) ? null : r.GetDouble(17),
    };

    /// <summary>
    /// Empty parts are skipped, the rest are joined with spaces and lowercased, then 'ё' becomes
    /// 'е' so both spellings match; e.g. ("Ёж", "", "Hits") gives "еж hits".
    /// </summary>
    public static string SearchKey(params string[] parts) =>
        string.Join(' ', parts.Where(p => !string.IsNullOrEmpty(p))).ToLowerInvariant().Replace('ё', 'е');

    // ---- folders ----
    public long AddFolder(string path)
    {
        // OR IGNORE makes a repeat call a no-op, and the select below returns the id whether the
        // row is new or old.
        _db.Execute("INSERT OR IGNORE INTO folders(path, added_at) VALUES(?, ?)", path, Database.Now());
        return _db.Scalar<long>("SELECT id FROM folders WHERE path=?", path);
    }
    public void RemoveFolder(string path)
    {
        // An unknown path yields 0, so both deletes match nothing; only local tracks go, inside
        // one transaction with the folder row.
        var id = _db.Scalar<long>("SELECT id FROM folders WHERE path=?", path);
        _db.Transaction(() =>
        {
            _db.Execute("DELETE FROM tracks WHERE folder_id=? AND kind='local'", id);
            _db.Execute("DELETE FROM folders WHERE id=?", id);
        });
    }
    public List<(long Id, string Path)> Folders() =>
        _db.Query("SELECT id, path FROM folders ORDER BY path", r => (r.GetLong(0), r.GetString(1)));

    // ---- tracks ----
    public long Upsert(TrackRow t)
    {
        // The file name is included so untagged files can still be found by name.
        var key = SearchKey(t.Title, t.Artist, t.Album, t.AlbumArtist, Path.GetFileNameWithoutExtension(t.Path));
        // On a path conflict added_at is left as stored, a NULL new cover keeps the old one, and
        // missing is cleared; AddedAt of 0 or less becomes now.
        _db.Execute("""
            INSERT INTO tracks(path,folder_id,title,artist,album,album_artist,genre,year,track_no,disc_no,dur,size,mtime,cover,kind,added_at,search,missing,gain)
            VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,0,?)
            ON CONFLICT(path) DO UPDATE SET folder_id=excluded.folder_id,title=excluded.title,artist=excluded.artist,album=excluded.album,
              album_artist=excluded.album_artist,genre=excluded.genre,year=excluded.year,track_no=excluded.track_no,disc_no=excluded.disc_no,
              dur=excluded.dur,size=excluded.size,mtime=excluded.mtime,cover=COALESCE(excluded.cover,tracks.cover),kind=excluded.kind,
              search=excluded.search,missing=0,gain=excluded.gain
            """, t.Path, t.FolderId, t.Title, t.Artist, t.Album, t.AlbumArtist, t.Genre, t.Year, t.TrackNo,
            t.DiscNo, t.Dur, t.Size, t.Mtime, t.Cover, t.Kind, t.AddedAt > 0 ? t.AddedAt : Database.Now(), key, t.Gain);
        // Reading back by path gives the id in both the insert and the update case.
        return _db.Scalar<long>("SELECT id FROM tracks WHERE path=?", t.Path);
    }

    /// <summary>
    /// Path-to-mtime map for one folder, matched case-insensitively, so callers can tell unchanged
    /// files from edited ones.
    /// </summary>
    public Dictionary<string, long> KnownFiles(long folderId) =>
        _db.Query("SELECT path, mtime FROM tracks WHERE folder_id=?", r => (r.GetString(0), r.GetLong(1)), folderId)
           .ToDictionary(x => x.Item1, x => x.Item2, StringComparer.OrdinalIgnoreCase);

    public int RemovePaths(IEnumerable<string> paths)
    {
        var n = 0;
        // One transaction around all deletes; n sums the rows each path removed, unknown paths
        // adding 0.
        _db.Transaction(() => { foreach (var p in paths) n += _db.Execute("DELETE FROM tracks WHERE path=?", p); });
        return n;
    }
    public void SetCover(long id, string cover) => _db.Execute("UPDATE tracks SET cover=? WHERE id=?", cover, id);

    public TrackRow? Get(long id) => _db.Query($"SELECT {Cols} FROM tracks WHERE id=?", Map, id).FirstOrDefault();
    public TrackRow? ByPath(string path) => _db.Query($"SELECT {Cols} FROM tracks WHERE path=?", Map, path).FirstOrDefault();

    /// <summary>
    /// Rows come back in input order, repeated ids repeat, and ids with no row are dropped; missing
    /// rows are not filtered here.
    /// </summary>
    public List<TrackRow> GetMany(IReadOnlyList<long> ids)
    {
        if (ids.Count == 0) return new();
        var map = new Dictionary<long, TrackRow>();
        // At most 400 distinct ids go into each IN list; they are longs, so inlining them keeps
        // the text numeric.
        foreach (var chunk in ids.Distinct().Chunk(400))
            foreach (var t in _db.Query($"SELECT {Cols} FROM tracks WHERE id IN ({string.Join(',', chunk)})", Map))
                map[t.Id] = t;
        return ids.Where(map.ContainsKey).Select(i => map[i]).ToList();
    }

    public int Count() => (int)_db.Scalar<long>("SELECT COUNT(*) FROM tracks WHERE missing=0");

    /// <summary>
    /// Only these fixed fragments reach the SQL; any dir other than "desc" is ascending and applies
    /// to the first key only, and an unknown sort orders by artist.
    /// </summary>
    static string OrderBy(string sort, string dir)
    {
        var d = dir == "desc" ? "DESC" : "ASC";
        return sort switch
        {
            "title" => $"title COLLATE NOCASE {d}",
            "album" => $"album COLLATE NOCASE {d}, disc_no, track_no",
            "dur" => $"dur {d}",
            "added" => $"added_at {d}",
            _ => $"artist COLLATE NOCASE {d}, album COLLATE NOCASE, disc_no, track_no, title COLLATE NOCASE",
        };
    }

    public (int Total, List<TrackRow> Rows) Query(string? q, string sort, string dir, int offset, int limit, string? kind = null)
    {
        var where = "missing=0";
        var args = new List<object?>();
        if (!string.IsNullOrWhiteSpace(q))
        {
            // весь запрос — AND слов; LIKE по подстроке
            var terms = SearchKey(q).Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6);
            foreach (var t in terms)
            {
                where += " AND search LIKE ? ESCAPE '\\'";
                // Backslash is escaped first so the escapes added for % and _ are not doubled;
                // "5%_a" becomes "%5\%\_a%".
                args.Add("%" + t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
            }
        }
        if (kind != null) { where += " AND kind=?"; args.Add(kind); }
        // Total counts every match before paging, using only the filter arguments.
        var total = (int)_db.Scalar<long>("SELECT COUNT(*) FROM tracks WHERE " + where, args.ToArray());
        // Limit and offset go after the filter arguments to line up with the trailing
        // placeholders; limit is held to 1..1000, offset to 0 or more.
        args.Add(Math.Clamp(limit, 1, 1000));
        args.Add(Math.Max(0, offset));
        var rows = _db.Query($"SELECT {Cols} FROM tracks WHERE {where} ORDER BY {OrderBy(sort, dir)} LIMIT ? OFFSET ?", Map, args.ToArray());
        return (total, rows);
    }

    /// <summary>
    /// Returns at most the first 1000 matching ids.
    /// </summary>
    public List<long> QueryIds(string? q, string sort, string dir) =>
        Query(q, sort, dir, 0, 1000).Rows.Select(t => t.Id).ToList();

    public List<TrackRow> Smart(string kind, int limit = 100)
    {
        // Times are in milliseconds; 86400000 is one day.
        var now = Database.Now();
        return kind switch
        {
            "often" => _db.Query($"""
                SELECT {string.Join(',', Cols.Split(',').Select(c=>"t."+c))} FROM tracks t
                JOIN (SELECT track_id, COUNT(*) c FROM history WHERE src='local' AND played_ms>=30000 AND started_at>? GROUP BY track_id) h ON h.track_id=t.id
                WHERE t.missing=0 ORDER BY h.c DESC LIMIT ?
                """, Map, now - 90L * 86400000, limit),
            "forgotten" => _db.Query($"""
                SELECT {string.Join(',', Cols.Split(',').Select(c=>"t."+c))} FROM tracks t
                JOIN (SELECT track_id, MAX(started_at) last FROM history WHERE src='local' GROUP BY track_id) h ON h.track_id=t.id
                WHERE t.missing=0 AND h.last < ? ORDER BY h.last ASC LIMIT ?
                """, Map, now - 60L * 86400000, limit),
            "recent" => _db.Query($"SELECT {Cols} FROM tracks WHERE missing=0 AND added_at>? ORDER BY added_at DESC LIMIT ?",
                Map, now - 30L * 86400000, limit),
            _ => new List<TrackRow>(),
        };
    }

    // ---- похожее: тот же исполнитель/жанр, рандом среди остального ----
    public List<long> Similar(TrackRow seed, int limit, IReadOnlySet<long> exclude)
    {
        // Each stage draws twice the limit at random, drops excluded ids and, after the first, ids
        // already taken; with limit 10, 20 same-artist ids minus 4 excluded leaves 16, and the
        // first 10 are kept.
        var ids = _db.Query("SELECT id FROM tracks WHERE missing=0 AND (artist=? OR album_artist=?) ORDER BY RANDOM() LIMIT ?",
                r => r.GetLong(0), seed.Artist, seed.Artist, limit * 2)
            .Where(i => !exclude.Contains(i)).ToList();
        // Same-genre tracks fill the gap only when the seed has a genre.
        if (ids.Count < limit && seed.Genre.Length > 0)
            ids.AddRange(_db.Query("SELECT id FROM tracks WHERE missing=0 AND genre=? ORDER BY RANDOM() LIMIT ?",
                    r => r.GetLong(0), seed.Genre, limit * 2)
                .Where(i => !exclude.Contains(i) && !ids.Contains(i)));
        // Any other track fills whatever is still short.
        if (ids.Count < limit)
            ids.AddRange(_db.Query("SELECT id FROM tracks WHERE missing=0 ORDER BY RANDOM() LIMIT ?",
                    r => r.GetLong(0), limit * 2)
                .Where(i => !exclude.Contains(i) && !ids.Contains(i)));
        return ids.Take(limit).ToList();
    }

    // ---- плейлисты ----
    public long CreatePlaylist(string name, IEnumerable<long> trackIds)
    {
        long id = 0;
        // Playlist and items are written together; items get positions 0, 1, 2… in enumeration
        // order.
        _db.Transaction(() =>
        {
            id = _db.Insert("INSERT INTO playlists(name, created_at) VALUES(?, ?)", name, Database.Now());
            var pos = 0;
            foreach (var tid in trackIds)
                _db.Execute("INSERT INTO playlist_items(playlist_id,pos,track_id) VALUES(?,?,?)", id, pos++, tid);
        });
        return id;
    }
    /// <summary>
    /// The subquery counts items per playlist, so an empty playlist shows 0.
    /// </summary>
    public List<(long Id, string Name, int Count)> Playlists() =>
        _db.Query("SELECT p.id, p.name, (SELECT COUNT(*) FROM playlist_items i WHERE i.playlist_id=p.id) FROM playlists p ORDER BY p.name COLLATE NOCASE",
            r => (r.GetLong(0), r.GetString(1), r.GetInt(2)));
    public List<long> PlaylistTracks(long id) =>
        _db.Query("SELECT track_id FROM playlist_items WHERE playlist_id=? ORDER BY pos", r => r.GetLong(0), id);
    public void AddToPlaylist(long playlistId, long trackId)
    {
        // Appends after the highest position, or at 0 on an empty playlist.
        var pos = _db.Scalar<long>("SELECT COALESCE(MAX(pos)+1,0) FROM playlist_items WHERE playlist_id=?", playlistId);
        _db.Execute("INSERT INTO playlist_items(playlist_id,pos,track_id) VALUES(?,?,?)", playlistId, pos, trackId);
    }
}
