/*
 * Tests of Database: a new file gets its schema and a working key-value store, a corrupt file is
 * moved aside and restored from a backup or started empty, SQL failures surface as SqliteException
 * with SQLite's result code, and a failing Transaction rolls back. Each test opens its own
 * database through TestRoot.
 */
using ObneRel.Core.Storage;

namespace ObneRel.Core.Tests;

public class DatabaseTests
{
    [Fact]
    public void NewFileMigratesAndKeepsKeyValues()
    {
        using var db = TestRoot.NewDatabase();
        // A new file ends with user_version 1 after the migration.
        Assert.Equal(1L, db.Db.Scalar<long>("PRAGMA user_version"));
        // Counts the eight expected tables by name, so a missing or renamed table brings the count
        // below 8.
        Assert.Equal(8L, db.Db.Scalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('folders','tracks','playlists','playlist_items','history','podcasts','episodes','downloads')"));
        Assert.Null(db.Get("volume"));
        db.Put("volume", "40");
        // A second Put on the same key replaces the value, so Get returns the later one.
        db.Put("volume", "55");
        Assert.Equal("55", db.Get("volume"));
    }

    [Fact]
    public void CorruptFileIsKeptAsideAndRestoredFromBackup()
    {
        var path = TestRoot.NewDbPath();
        using (var db = new Database(path))
        {
            db.Put("k", "saved");
            // The backup is taken before the file is overwritten, so it holds "saved".
            db.TryBackup(force: true);
        }
        // 8192 bytes of 'x' do not start with the SQLite file header, so the next open sees a
        // corrupt file.
        File.WriteAllText(path, new string('x', 8192));

        using (var db = new Database(path))
            Assert.Equal("saved", db.Get("k"));
        // The glob expects the database file to be named library.db, with exactly one corrupt copy
        // kept beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "library.db.corrupt-*"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CorruptFileWithoutGoodBackupStartsEmpty(bool badBackup)
    {
        var path = TestRoot.NewDbPath();
        File.WriteAllText(path, new string('x', 8192));
        // A backup that is itself corrupt is dropped, not reopened.
        if (badBackup) File.WriteAllText(path + ".bak", new string('x', 8192));

        using var db = new Database(path);
        // Without a readable backup the database opens empty and still takes writes.
        Assert.Null(db.Get("k"));
        db.Put("k", "v");
        Assert.Equal("v", db.Get("k"));
        Assert.NotEmpty(Directory.GetFiles(Path.GetDirectoryName(path)!, "library.db.corrupt-*"));
    }

    [Fact]
    public void BadSqlThrowsWithItsCode()
    {
        using var db = TestRoot.NewDatabase();
        // Code 1 is SQLITE_ERROR, which SQLite returns for a syntax error.
        Assert.Equal(1, Assert.Throws<SqliteException>(() => db.Db.Execute("SELEKT 1")).Code);
        db.Db.Execute("INSERT INTO folders(path) VALUES(?)", "/m");
        // SQLITE_CONSTRAINT: the UNIQUE path.
        Assert.Equal(19, Assert.Throws<SqliteException>(() => db.Db.Execute("INSERT INTO folders(path) VALUES(?)", "/m")).Code);
    }

    [Fact]
    public void FailedTransactionRollsBack()
    {
        using var db = TestRoot.NewDatabase();
        Assert.Throws<InvalidOperationException>(() => db.Db.Transaction(() =>
        {
            db.Db.Execute("INSERT INTO folders(path) VALUES(?)", "/a");
            throw new InvalidOperationException("stop");
        }));
        // A count of 0 shows the insert of "/a" was undone when the lambda threw.
        Assert.Equal(0L, db.Db.Scalar<long>("SELECT COUNT(*) FROM folders"));
        // The connection is usable again after the rollback.
        db.Db.Transaction(() => db.Db.Execute("INSERT INTO folders(path) VALUES(?)", "/b"));
        Assert.Equal("/b", db.Db.Scalar<string>("SELECT path FROM folders"));
    }
}
