/*
 * Tests the local playback queue: loading from a start index, shuffle and unshuffle, the end of
 * the queue under each repeat mode, edits that keep the current track, restoring saved state, and
 * filtering. Loaded builds the queue 10, 20, 30, 40 with seed 7, so shuffled orders come out the
 * same on every run.
 */
using ObneRel.Core.Audio;

namespace ObneRel.Core.Tests;

public class LocalQueueTests
{
    private static LocalQueue Loaded(int start = 0, string repeat = "NONE")
    {
        var q = new LocalQueue(seed: 7) { Repeat = repeat };
        q.Load([10, 20, 30, 40], start);
        return q;
    }

    [Fact]
    public void LoadClampsStart()
    {
        // Start 9 clamps to the last track and -2 to the first. An empty queue has no current or
        // next track.
        Assert.Equal(40, Loaded(9).Current);
        Assert.Equal(10, Loaded(-2).Current);
        var empty = new LocalQueue();
        empty.Load([]);
        Assert.Null(empty.Current);
        Assert.Null(empty.Next());
    }

    [Fact]
    public void ShuffleKeepsCurrentFirstAndUnshuffleRestoresOrder()
    {
        // Shuffling with 30 playing moves 30 to position 0 and keeps the same four tracks.
        var q = Loaded(2);
        q.SetShuffle(true);
        var (ids, pos) = q.View();
        Assert.Equal((30L, 0), (ids[0], pos));
        Assert.Equal(new long[] { 10, 20, 30, 40 }, ids.Order());

        q.Next(userAction: true);
        var cur = q.Current;
        // Unshuffling restores the loaded order and keeps whichever track was playing.
        q.SetShuffle(false);
        Assert.Equal(cur, q.Current);
        Assert.Equal([10, 20, 30, 40], q.View().Ids);
    }

    [Fact]
    public void ShuffledLoadWithNoStartKeepsEveryTrack()
    {
        var q = new LocalQueue(seed: 7);
        // A start of -1 with shuffle still keeps all five tracks and begins at position 0.
        q.Load([10, 20, 30, 40, 50], -1, shuffle: true);
        var (ids, pos) = q.View();
        Assert.Equal(0, pos);
        Assert.Equal(new long[] { 10, 20, 30, 40, 50 }, ids.Order());
    }

    /// <summary>
    /// From the last track: NONE gives null for any advance, and ALL wraps to 10. ONE replays 40 on
    /// an automatic advance, but a user skip wraps to 10.
    /// </summary>
    [Theory]
    [InlineData("NONE", false, null)]
    [InlineData("NONE", true, null)]
    [InlineData("ALL", false, 10L)]
    [InlineData("ONE", false, 40L)]
    [InlineData("ONE", true, 10L)]
    public void NextAtTheEndFollowsRepeat(string repeat, bool user, long? expected)
    {
        var q = Loaded(3, repeat);
        Assert.Equal(expected, q.Next(user));
    }

    [Fact]
    public void NextPeekAndPrevInTheMiddle()
    {
        // Under ONE, PeekNext and automatic Next stay on 20, and only a user skip moves on to 30.
        var one = Loaded(1, "ONE");
        Assert.Equal(20, one.PeekNext());
        Assert.Equal(20, one.Next());
        Assert.Equal(30, one.Next(userAction: true));

        var none = Loaded(0);
        // At the first track, Prev stays on 10 under NONE. Under ALL it wraps to 40, and from 40
        // PeekNext wraps back to 10.
        Assert.Equal(10, none.Prev());
        var all = Loaded(0, "ALL");
        Assert.Equal(40, all.Prev());
        Assert.Equal(10, all.PeekNext());
    }

    [Fact]
    public void PlayNextRemoveAtAndMoveKeepTheCurrentTrack()
    {
        var q = Loaded(1);
        // PlayNext inserts 99 right after the current track (20 at position 1).
        q.PlayNext(99);
        Assert.Equal([10, 20, 99, 30, 40], q.View().Ids);

        // Removing a track before the current one shifts the position down, so 20 is now at
        // position 0.
        q.RemoveAt(0);
        Assert.Equal((20L, 0), (q.Current!.Value, q.View().Pos));
        q.Move(0, 3);
        Assert.Equal([99, 30, 40, 20], q.View().Ids);
        Assert.Equal((20L, 3), (q.Current!.Value, q.View().Pos));
        q.Move(0, 9);                                        // out of range: nothing moves
        Assert.Equal([99, 30, 40, 20], q.View().Ids);

        // Removing the current last track makes 40, the new last, current. ClearUpcoming then
        // leaves only 40 here.
        q.RemoveAt(3);
        Assert.Equal(40, q.Current);
        q.ClearUpcoming();
        Assert.Equal([40], q.View().Ids);
    }

    [Fact]
    public void RestoreIgnoresABadOrder()
    {
        var q = new LocalQueue();
        // Order 2, 2, 0 is not a permutation, so it is dropped. Ids keep their given order,
        // position 1 holds, and the shuffle flag is still set.
        q.Restore([1, 2, 3], [2, 2, 0], 1, shuffle: true);
        Assert.Equal([1, 2, 3], q.View().Ids);
        Assert.Equal(1, q.View().Pos);
        Assert.True(q.Shuffle);

        // A valid order is applied even with shuffle off, giving 3, 1, 2. Index 7 is past the end
        // and lands on the last track, 2.
        q.Restore([1, 2, 3], [2, 0, 1], 7, shuffle: false);
        Assert.Equal([3, 1, 2], q.View().Ids);
        Assert.Equal(2, q.Current);
    }

    [Fact]
    public void RetainDropsMissingTracks()
    {
        var q = Loaded(2);
        // Only 20 and 30 remain, and 30 stays current at its new position.
        q.Retain(id => id != 10 && id != 40);
        Assert.Equal([20, 30], q.View().Ids);
        Assert.Equal(30, q.Current);
    }
}
