/*
 * Records playback history and answers listing and statistics queries over it. Start inserts a row
 * with played_ms 0 and returns the result of Insert, which callers pass as the id to SetPlayed and
 * DropIfShort. All times are Unix milliseconds from Database.Now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObneRel.Core.Model;

namespace ObneRel.Core.Storage;

public sealed record HistoryItem(string Title, string Artist, string Src, string Cover, long At, long PlayedMs);
public sealed record ArtistStat(string Name, long Ms);
public sealed record TrackStat(string Title, string Artist, int Plays);
public sealed record Stats(long TotalMs, int Plays, int Artists, int Tracks, List<ArtistStat> TopArtists, List<TrackStat> TopTracks);

public sealed class HistoryRepo
{
    readonly SqliteDb _db;
    public HistoryRepo(Database database) => _db = database.Db;

    /// <summary>
    /// An empty cover is stored as NULL and a localId of 0 or less as a NULL track_id; Dur is taken
    /// as seconds and truncated to milliseconds, so 215.7 becomes 215700.
    /// </summary>
    public long Start(TrackInfo t, long localId = 0) =>
        _db.Insert(
            "INSERT INTO history(key,src,title,artist,album,cover,track_id,started_at,played_ms,dur_ms) VALUES(?,?,?,?,?,?,?,?,0,?)",
            t.Key, t.Src, t.Title, t.Artist, t.Album, string.IsNullOrEmpty(t.Cover) ? null : t.Cover,
            localId > 0 ? localId : null, Database.Now(), (long)(t.Dur * 1000));

    public void SetPlayed(long id, long playedMs) =>
        _db.Execute("UPDATE history SET played_ms=? WHERE id=?", playedMs, id);

    /// <summary>
    /// The threshold is 5000 ms: a row at 4999 is deleted, one at 5000 is kept.
    /// </summary>
    public void DropIfShort(long id) => _db.Execute("DELETE FROM history WHERE id=? AND played_ms<5000", id);

    /// <summary>
    /// Column indexes follow the SELECT lists in List; the cover column is read as nullable.
    /// </summary>
    static HistoryItem Map(SqliteDb.Row r) => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetNullableString(3), r.GetLong(4), r.GetLong(5));

    public List<HistoryItem> List(string? q, int limit)
    {
        if (string.IsNullOrWhiteSpace(q))
            return _db.Query("SELECT title,artist,src,cover,started_at,played_ms FROM history ORDER BY started_at DESC LIMIT ?", Map, limit);
        // A search filters in memory over only the newest 5000 rows, so older matches are not
        // returned; both sides are lowercased and fold ё to е, so "Ёлка" matches "елка".
        var needle = q.Trim().ToLowerInvariant().Replace('ё', 'е');
        return _db.Query("SELECT title,artist,src,cover,started_at,played_ms FROM history ORDER BY started_at DESC LIMIT 5000", Map)
            .Where(h => (h.Title + " " + h.Artist).ToLowerInvariant().Replace('ё', 'е').Contains(needle))
            .Take(limit).ToList();
    }

    public Stats Stats(string period)
    {
        // The week value is 7 × 86,400,000 = 604,800,000 ms back; any period other than "week" or
        // "month" gives 0, which covers every row.
        long since = period switch
        {
            "week" => Database.Now() - 7L * 86400_000,
            "month" => Database.Now() - 30L * 86400_000,
            _ => 0L,
        };
        var total = _db.Scalar<long>("SELECT COALESCE(SUM(played_ms),0) FROM history WHERE started_at>=?", since);
        // Plays counts only rows with at least 30000 ms played, whereas the total above sums all
        // rows and the distinct-track count below ignores played_ms.
        var plays = (int)_db.Scalar<long>("SELECT COUNT(*) FROM history WHERE started_at>=? AND played_ms>=30000", since);
        var artists = (int)_db.Scalar<long>("SELECT COUNT(DISTINCT artist) FROM history WHERE started_at>=? AND artist<>''", since);
        var tracks = (int)_db.Scalar<long>("SELECT COUNT(DISTINCT key) FROM history WHERE started_at>=?", since);
        var topArtists = _db.Query("SELECT artist, SUM(played_ms) ms FROM history WHERE started_at>=? AND artist<>'' GROUP BY artist ORDER BY ms DESC LIMIT 10", r => new ArtistStat(r.GetString(0), r.GetLong(1)), since);
        // Groups by key, so title and artist come from one row of each group as SQLite picks it;
        // only plays of 30000 ms or more count.
        var topTracks = _db.Query("SELECT title, artist, COUNT(*) c FROM history WHERE started_at>=? AND played_ms>=30000 GROUP BY key ORDER BY c DESC LIMIT 10", r => new TrackStat(r.GetString(0), r.GetString(1), r.GetInt(2)), since);
        return new Stats(total, plays, artists, tracks, topArtists, topTracks);
    }

    public void Clear() => _db.Execute("DELETE FROM history");
}
