/*
 * Tests of HistoryRepo: short plays are dropped, search ignores case and Ё, and Stats counts only
 * plays inside the week, month or all-time window. xUnit makes a new instance for each test, so
 * each test gets a new database and disposes it afterwards.
 */
using ObneRel.Core.Model;
using ObneRel.Core.Storage;

namespace ObneRel.Core.Tests;

public class HistoryRepoTests : IDisposable
{
    private readonly Database _db = TestRoot.NewDatabase();
    private readonly HistoryRepo _history;

    public HistoryRepoTests() => _history = new HistoryRepo(_db);

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Records one play. The title doubles as the track id, so repeated titles count as one track.
    /// startedAt is in milliseconds, like Database.Now().
    /// </summary>
    private long Play(string title, string artist, long playedMs, long? startedAt = null)
    {
        var id = _history.Start(new TrackInfo { Id = title, Title = title, Artist = artist, Dur = 200 });
        _history.SetPlayed(id, playedMs);
        // Writing started_at directly moves the play back into an older window.
        if (startedAt is { } at) _db.Db.Execute("UPDATE history SET started_at=? WHERE id=?", at, id);
        return id;
    }

    [Fact]
    public void ShortPlaysAreDropped()
    {
        var shortPlay = Play("skip", "A", 4_999);
        // 4,999 ms is dropped and 5,000 ms is kept, so the cutoff is 5,000 ms.
        var kept = Play("kept", "A", 5_000);
        _history.DropIfShort(shortPlay);
        _history.DropIfShort(kept);

        Assert.Equal(["kept"], _history.List(null, 10).Select(h => h.Title));
    }

    [Fact]
    public void SearchIgnoresCaseAndYo()
    {
        Play("Ёлочка", "Хор", 60_000);
        Play("Other", "Band", 60_000);

        // The two words match across title and artist, and "е" matches "Ё".
        Assert.Equal(["Ёлочка"], _history.List("елочка хор", 10).Select(h => h.Title));
        Assert.Equal(["Ёлочка"], _history.List("ЁЛОЧКА", 10).Select(h => h.Title));
        // A query of only spaces acts as no filter.
        Assert.Equal(2, _history.List("  ", 10).Count);
    }

    [Fact]
    public void StatsCountOnlyTheirWindow()
    {
        var day = 86_400_000L;
        var now = Database.Now();
        Play("recent", "A", 60_000, now - 2 * day);
        Play("recent", "A", 10_000, now - 3 * day);          // time counts, the play does not
        Play("midmonth", "B", 40_000, now - 10 * day);
        Play("ancient", "C", 50_000, now - 40 * day);
        Play("ancient", "C", 50_000, now - 45 * day);

        var week = _history.Stats("week");
        // Week: 60,000 + 10,000 = 70,000 ms, but only the 60-second play counts as a play.
        Assert.Equal((70_000L, 1, 1, 1), (week.TotalMs, week.Plays, week.Artists, week.Tracks));
        var month = _history.Stats("month");
        // Month adds the 40-second play 10 days back: 110,000 ms, 2 plays, 2 artists.
        Assert.Equal((110_000L, 2, 2), (month.TotalMs, month.Plays, month.Artists));
        Assert.Equal(["A", "B"], month.TopArtists.Select(a => a.Name));
        var all = _history.Stats("all");
        // All time adds 2 × 50,000 ms to reach 210,000 ms, with 4 plays because the 10-second one
        // is not counted.
        Assert.Equal((210_000L, 4, 3, 3), (all.TotalMs, all.Plays, all.Artists, all.Tracks));
        Assert.Equal(("ancient", 2), (all.TopTracks[0].Title, all.TopTracks[0].Plays));

        _history.Clear();
        Assert.Equal(0, _history.Stats("all").Tracks);
    }
}
