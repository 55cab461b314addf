/*
 * Tests of the feed parsers. Rss.Parse reads RSS with iTunes tags and Atom into a title, author,
 * cover and episodes, falling back when fields are missing or malformed, and throws on a document
 * without a channel. UpdateFeed.Parse accepts only a complete feed with an https URL, a
 * 64-character hash and a numeric version, returning null otherwise.
 */
using ObneRel.Core.Net;

namespace ObneRel.Core.Tests;

public class FeedTests
{
    [Fact]
    public void RssReadsEpisodesWithFallbacks()
    {
        var feed = Rss.Parse("""
            <rss xmlns:itunes="http://www.itunes.com/dtds/podcast-1.0.dtd"><channel>
              <title> Show </title><itunes:author>Host</itunes:author><itunes:image href="https://x/cover.jpg"/>
              <item><title>One</title><guid>g1</guid><enclosure url="https://x/1.mp3" length="123"/>
                <pubDate>Thu, 05 Jan 2012 15:00:00 EST</pubDate><itunes:duration>1:02:03</itunes:duration></item>
              <item><title>Two</title><enclosure url="https://x/2.mp3" length="0"/><itunes:duration>90</itunes:duration></item>
              <item><title>Three</title><pubDate>not a date</pubDate><itunes:duration>1:xx</itunes:duration></item>
            </channel></rss>
            """);

        // The channel title " Show " comes back trimmed.
        Assert.Equal(("Show", "Host", "https://x/cover.jpg"), (feed.Title, feed.Author, feed.Cover));
        // Episodes come back in document order. The second item's length of 0 is read as no size,
        // not as zero.
        var (one, two, three) = (feed.Episodes[0], feed.Episodes[1], feed.Episodes[2]);
        // "1:02:03" becomes 3600 + 120 + 3 = 3723 seconds, and the enclosure length 123 becomes
        // Size.
        Assert.Equal(("g1", 3723d, 123L), (one.Guid, one.Dur, one.Size!.Value));
        // EST is UTC−5, so 15:00 EST becomes 20:00 UTC.
        Assert.Equal(new DateTimeOffset(2012, 1, 5, 20, 0, 0, TimeSpan.Zero), one.Published!.Value.ToUniversalTime());
        // No guid: the enclosure URL, then the title, stands in.
        Assert.Equal(("https://x/2.mp3", 90d, (long?)null), (two.Guid, two.Dur, two.Size));
        // With neither guid nor enclosure the title is the guid. "1:xx" gives a duration of 0 and
        // "not a date" gives no date, without throwing.
        Assert.Equal(("Three", 0d, (DateTimeOffset?)null), (three.Guid, three.Dur, three.Published));
    }

    [Theory]
    [InlineData("Thu, 05 Jan 2012 15:00:00 +0000", 15)]
    [InlineData("5 Jan 2012 07:00 PST", 15)]
    [InlineData("Thu, 05 Jan 2012 15:00:00 GMT", 15)]
    public void RssDatesInRfc822(string pubDate, int utcHour)
    {
        // PST is UTC−8, so 07:00 PST is 15:00 UTC, the same hour as the +0000 and GMT forms.
        var feed = Rss.Parse($"<rss><channel><item><title>t</title><pubDate>{pubDate}</pubDate></item></channel></rss>");
        Assert.Equal(utcHour, feed.Episodes[0].Published!.Value.UtcDateTime.Hour);
    }

    [Fact]
    public void AtomReadsEntriesAndRejectsAFeedWithoutChannel()
    {
        var feed = Rss.Parse("""
            <feed xmlns="http://www.w3.org/2005/Atom"><title>A</title><author><name>Me</name></author>
              <entry><id>e1</id><title>Ep</title><updated>2020-02-03T04:05:06Z</updated>
                <link rel="enclosure" href="https://x/e.mp3" length="77"/></entry>
            </feed>
            """);
        var e = feed.Episodes.Single();
        Assert.Equal(("A", "Me"), (feed.Title, feed.Author));
        // In Atom, id is the guid, and the link with rel="enclosure" supplies the URL and size.
        Assert.Equal(("e1", "https://x/e.mp3", 77L, 2020), (e.Guid, e.Url, e.Size!.Value, e.Published!.Value.Year));
        // "<rss/>" has no channel, so parsing throws instead of returning an empty feed.
        Assert.Throws<FormatException>(() => Rss.Parse("<rss/>"));
    }

    [Fact]
    public void UpdateFeedIsStrict()
    {
        var sha = new string('A', 64);
        // The upper-case "HTTPS" scheme is accepted, and the upper-case hash is stored in lower
        // case.
        var ok = UpdateFeed.Parse($$"""{"version":"1.10.0","url":"HTTPS://x/app.exe","sha256":"{{sha}}","notes":"n"}""")!;
        Assert.Equal((new Version(1, 10, 0), new string('a', 64), "n"), (ok.Version, ok.Sha256, ok.Notes));
        // Versions compare numerically: minor 10 beats minor 9, so 1.10.0 is newer than 1.9.5.
        Assert.True(UpdateFeed.IsNewer(ok, new Version(1, 9, 5)));
        Assert.False(UpdateFeed.IsNewer(ok, new Version(1, 10, 0)));

        // Each of these is rejected with null: an http URL, a short hash, a non-numeric version,
        // or missing fields.
        Assert.Null(UpdateFeed.Parse($$"""{"version":"1.2","url":"http://x/a.exe","sha256":"{{sha}}"}"""));
        Assert.Null(UpdateFeed.Parse($$"""{"version":"1.2","url":"https://x/a.exe","sha256":"abc"}"""));
        Assert.Null(UpdateFeed.Parse($$"""{"version":"latest","url":"https://x/a.exe","sha256":"{{sha}}"}"""));
        Assert.Null(UpdateFeed.Parse("""{"url":"https://x/a.exe"}"""));
    }
}
