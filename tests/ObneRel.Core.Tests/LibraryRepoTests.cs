/*
 * Exercises the library repository against real SQLite. It covers path-keyed upserts, text search,
 * sorting and paging, lookups by many ids, folder removal, history-driven smart lists,
 * similar-track picks and playlists. xUnit builds a new instance for each test, so every test gets
 * its own database with "/music" registered as a folder, and Dispose closes it. Add puts every
 * track at /music/<title>.mp3.
 */
using ObneRel.Core.Model;
using ObneRel.Core.Storage;

namespace ObneRel.Core.Tests;

public class LibraryRepoTests : IDisposable
{
    /// <summary>
    /// NewDatabase gives each instance its own file in a new folder, so rows never leak between
    /// tests.
    /// </summary>
    private readonly Database _db = TestRoot.NewDatabase();
    private readonly LibraryRepo _lib;
    private readonly long _folder;

    public LibraryRepoTests()
    {
        _lib = new LibraryRepo(_db);
        _folder = _lib.AddFolder("/music");
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// The path comes from the title, so two Adds with the same title would upsert onto one row.
    /// </summary>
    private long Add(string title, string artist = "", string genre = "", string kind = "local", long addedAt = 0, double dur = 100) =>
        _lib.Upsert(new TrackRow { Path = $"/music/{title}.mp3", FolderId = _folder, Title = title, Artist = artist, Genre = genre, Kind = kind, AddedAt = addedAt, Dur = dur });

    [Fact]
    public void UpsertKeepsIdAddedAtAndCover()
    {
        // Both upserts use the same path, so the second one updates the first row instead of
        // inserting.
        var id = _lib.Upsert(new TrackRow { Path = "/music/a.mp3", FolderId = _folder, Title = "Old", AddedAt = 1000, Cover = "c.jpg" });
        var again = _lib.Upsert(new TrackRow { Path = "/music/a.mp3", FolderId = _folder, Title = "New", AddedAt = 5000 });

        Assert.Equal(id, again);
        var row = _lib.Get(id)!;
        // The title is replaced, but the first AddedAt (1000, not 5000) and the cover are kept,
        // because the second row leaves the cover unset.
        Assert.Equal(("New", 1000L, "c.jpg"), (row.Title, row.AddedAt, row.Cover));
        Assert.Equal(1, _lib.Count());
        // Adding a folder path that already exists returns its existing id.
        Assert.Equal(_folder, _lib.AddFolder("/music"));
    }

    [Fact]
    public void SearchFoldsYoAndMatchesWildcardsLiterally()
    {
        // "елка" and the upper-case "ЁЛКА" must both find "Ёлка", so search folds ё to е and
        // ignores case. "100%" and "a_b" must not match "100 Pure" or "axb", so % and _ are
        // matched literally.
        var yolka = Add("Ёлка");
        var pct = Add("100% Pure");
        Add("100 Pure");
        var under = Add("a_b");
        Add("axb");

        Assert.Equal([yolka], _lib.Query("елка", "artist", "asc", 0, 50).Rows.Select(r => r.Id));
        Assert.Equal([yolka], _lib.Query("ЁЛКА", "artist", "asc", 0, 50).Rows.Select(r => r.Id));
        Assert.Equal([pct], _lib.Query("100%", "artist", "asc", 0, 50).Rows.Select(r => r.Id));
        Assert.Equal([under], _lib.Query("a_b", "artist", "asc", 0, 50).Rows.Select(r => r.Id));
        // Words are ANDed, in any order.
        Assert.Equal([pct], _lib.Query("pure 100%", "artist", "asc", 0, 50).Rows.Select(r => r.Id));
    }

    [Fact]
    public void QuerySortsAndClampsLimitAndOffset()
    {
        Add("b", dur: 30); Add("c", dur: 10); Add("a", dur: 20);

        // Offset -5 and limit 0 still report all 3 rows as the total. They return exactly one row,
        // the first in title-descending order.
        var (total, rows) = _lib.Query(null, "title", "desc", -5, 0);
        Assert.Equal(3, total);
        Assert.Equal(["c"], rows.Select(r => r.Title));
        // Durations 30, 10 and 20 put c, a and b in ascending order.
        Assert.Equal(["c", "a", "b"], _lib.Query(null, "dur", "asc", 0, 10).Rows.Select(r => r.Title));
        // An unknown sort falls back to artist order, never into the SQL.
        Assert.Equal(3, _lib.Query(null, "title; DROP TABLE tracks", "x", 0, 10).Rows.Count);
        // In title order a, b, c, offset 1 with limit 1 picks "b".
        Assert.Equal(["b"], _lib.Query(null, "title", "asc", 1, 1).Rows.Select(r => r.Title));
    }

    [Fact]
    public void GetManyKeepsCallerOrderAndRepeats()
    {
        var a = Add("a"); var b = Add("b");
        // The missing id 999 is dropped. Ids asked for twice come back twice, in the order they
        // were asked for.
        Assert.Equal([b, a, b], _lib.GetMany([b, a, 999, b]).Select(r => r.Id));
    }

    [Fact]
    public void RemoveFolderDropsOnlyLocalTracks()
    {
        // The podcast track sits under /music too, but it must survive RemoveFolder while the
        // local track goes.
        Add("song");
        var pod = Add("episode", kind: "podcast");
        _lib.RemoveFolder("/music");

        Assert.Empty(_lib.Folders());
        Assert.Equal([pod], _lib.Query(null, "artist", "asc", 0, 10).Rows.Select(r => r.Id));
    }

    [Fact]
    public void SmartListsFollowHistoryAndAddedDate()
    {
        // 86,400,000 ms is one day. The forgotten track was added 100 days ago and last played 95
        // days ago, and the old track was added 40 days ago.
        var now = Database.Now();
        var often = Add("often");
        var forgotten = Add("forgotten", addedAt: now - 100L * 86400000);
        var old = Add("old", addedAt: now - 40L * 86400000);
        var history = new HistoryRepo(_db);
        for (var i = 0; i < 2; i++)
        {
            var h = history.Start(new TrackInfo { Src = "local", LocalId = often, Title = "often" }, often);
            history.SetPlayed(h, 40_000);
        }
        // Inserted by hand so that started_at can lie 95 days in the past.
        _db.Db.Execute("INSERT INTO history(key,src,title,track_id,started_at,played_ms) VALUES('local:x','local','forgotten',?,?,40000)",
            forgotten, now - 95L * 86400000);

        // "often" holds only the track played twice. "recent" leaves out the one added 40 days
        // ago. An unknown list name gives an empty result.
        Assert.Equal([often], _lib.Smart("often").Select(t => t.Id));
        Assert.Equal([forgotten], _lib.Smart("forgotten").Select(t => t.Id));
        Assert.DoesNotContain(old, _lib.Smart("recent").Select(t => t.Id));
        Assert.Contains(often, _lib.Smart("recent").Select(t => t.Id));
        Assert.Empty(_lib.Smart("unknown"));
    }

    [Fact]
    public void SimilarPrefersArtistThenGenreAndSkipsExcluded()
    {
        // The seed is artist A and jazz. Limit 2 takes the two A tracks, and limit 3 adds the jazz
        // track by B.
        var seed = Add("seed", artist: "A", genre: "jazz");
        var a1 = Add("a1", artist: "A");
        var a2 = Add("a2", artist: "A");
        var g = Add("g", artist: "B", genre: "jazz");
        Add("other", artist: "C", genre: "rock");
        var row = _lib.Get(seed)!;

        Assert.Equal(new[] { a1, a2 }.Order(), _lib.Similar(row, 2, new HashSet<long> { seed }).Order());
        Assert.Equal(new[] { a1, a2, g }.Order(), _lib.Similar(row, 3, new HashSet<long> { seed }).Order());
        // With seed and a1 excluded and room for 10, the result is a2, g and the unrelated
        // "other". Once same-artist and same-genre tracks run out, the rest is filled from other
        // tracks.
        var all = _lib.Similar(row, 10, new HashSet<long> { seed, a1 });
        Assert.Equal(3, all.Count);
        Assert.DoesNotContain(a1, all);
    }

    [Fact]
    public void PlaylistsKeepOrderAndLoseDeletedTracks()
    {
        var a = Add("a"); var b = Add("b");
        // The playlist starts as b, a and then gets b again. Repeats are kept in insertion order.
        var pl = _lib.CreatePlaylist("Mix", [b, a]);
        _lib.AddToPlaylist(pl, b);
        _lib.CreatePlaylist("another", []);

        Assert.Equal([b, a, b], _lib.PlaylistTracks(pl));
        // "another" comes before "Mix", which a plain ordinal comparison would reverse.
        Assert.Equal(["another", "Mix"], _lib.Playlists().Select(p => p.Name));
        // playlist_items cascade once the track row goes.
        _lib.RemovePaths(["/music/b.mp3", "/music/none.mp3"]);
        Assert.Equal([a], _lib.PlaylistTracks(pl));
        Assert.Equal(1, _lib.Playlists().Single(p => p.Id == pl).Count);
    }
}
