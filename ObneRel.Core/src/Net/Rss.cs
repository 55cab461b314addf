/*
 * Parses podcast feed XML into an RssFeed of episodes. An Atom root goes to ParseAtom; any other
 * root must have an RSS channel. Channel title, author and cover are read with fallbacks, then
 * each item yields its enclosure URL and size, an ID, a date and a duration. Dates try a general
 * parse, then ParseRfc822. Missing text becomes an empty string, and titles and author are
 * trimmed.
 */
using System.Globalization;
using System.Xml.Linq;

namespace ObneRel.Core.Net;

public sealed record RssFeed(string Title, string Author, string? Cover, List<RssEpisode> Episodes);

public sealed record RssEpisode(string Guid, string Title, string Url, long? Size, DateTimeOffset? Published, double Dur);

public static class Rss
{
	static readonly XNamespace Itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";
	static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";

	public static RssFeed Parse(string xml)
	{
		XDocument doc = XDocument.Parse(xml);
		XElement root = doc.Root ?? throw new FormatException("empty feed");
		if (root.Name == Atom + "feed") return ParseAtom(root);
		XElement ch = root.Element("channel") ?? throw new FormatException("no channel");
		string title = (string?)ch.Element("title") ?? "";
		// Author prefers itunes:author and falls back to managingEditor. Cover prefers the
		// itunes:image href, then the RSS image/url.
		string author = (string?)ch.Element(Itunes + "author") ?? (string?)ch.Element("managingEditor") ?? "";
		string? cover = (string?)ch.Element(Itunes + "image")?.Attribute("href") ?? (string?)ch.Element("image")?.Element("url");
		List<RssEpisode> eps = [];
		foreach (XElement it in ch.Elements("item"))
		{
			XElement? enc = it.Element("enclosure");
			string? url = (string?)enc?.Attribute("url");
			// Only positive lengths count, so "0" or a non-number becomes null.
			long? size = long.TryParse((string?)enc?.Attribute("length"), out long sz) && sz > 0 ? sz : null;
			// The ID falls back from guid to the enclosure URL, then the title, then a new random
			// GUID, which differs on every parse.
			string guid = (string?)it.Element("guid") ?? url ?? (string?)it.Element("title") ?? Guid.NewGuid().ToString();
			DateTimeOffset? pub = DateTimeOffset.TryParse((string?)it.Element("pubDate"), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTimeOffset d) ? d : ParseRfc822((string?)it.Element("pubDate"));
			eps.Add(new RssEpisode(guid, ((string?)it.Element("title") ?? "").Trim(), url!, size, pub, ParseDuration((string?)it.Element(Itunes + "duration"))));
		}
		return new RssFeed(title.Trim(), author.Trim(), cover, eps);
	}

	static RssFeed ParseAtom(XElement feed)
	{
		List<RssEpisode> eps = feed.Elements(Atom + "entry")
			.Select(e =>
			{
				XElement? enc = e.Elements(Atom + "link").FirstOrDefault(l => (string?)l.Attribute("rel") == "enclosure");
				// The date comes from published, or from updated if published is missing. Atom
				// entries get duration 0 because no duration element is read.
				DateTimeOffset? pub = DateTimeOffset.TryParse((string?)e.Element(Atom + "published") ?? (string?)e.Element(Atom + "updated"), out DateTimeOffset d) ? d : default(DateTimeOffset?);
				string guid = (string?)e.Element(Atom + "id") ?? Guid.NewGuid().ToString();
				string title = ((string?)e.Element(Atom + "title") ?? "").Trim();
				string? url = (string?)enc?.Attribute("href");     // Atom enclosure is <link rel="enclosure" href="" length="" type="">
				long? size = long.TryParse((string?)enc?.Attribute("length"), out long len) ? len : null;
				return new RssEpisode(guid, title, url!, size, pub, 0);
			})
			.ToList();
		return new RssFeed(((string?)feed.Element(Atom + "title") ?? "").Trim(), ((string?)feed.Element(Atom + "author")?.Element(Atom + "name") ?? "").Trim(), (string?)feed.Element(Atom + "logo"), eps);
	}

	/// <summary>itunes:duration is seconds or HH:MM:SS/MM:SS.</summary>
	public static double ParseDuration(string? s)
	{
		if (string.IsNullOrWhiteSpace(s)) return 0;
		string[] parts = s.Trim().Split(':');
		double total = 0;
		// Each colon part shifts the total by 60. For example, "1:02:03" gives (1*60+2)*60+3 =
		// 3723. Any unparsable part returns 0 for the whole value.
		foreach (string p in parts) { if (!double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return 0; total = total * 60 + v; }
		return total;
	}

	// RSS 2.0 pubDate is RFC 822 ("Thu, 05 Jan 2012 15:00:00 +0000"); DateTimeOffset.TryParse
	// doesn't reliably handle day-name or non-GMT zone abbreviations, so parse those formats.
	static DateTimeOffset? ParseRfc822(string? s)
	{
		if (string.IsNullOrWhiteSpace(s)) return null;
		string t = s.Trim();
		int comma = t.IndexOf(',');
		// Removes the leading day name up to the comma, since none of the formats below include
		// one.
		if (comma >= 0) t = t[(comma + 1)..].Trim();
		t = t.Replace(" GMT", " +0000").Replace(" UTC", " +0000").Replace(" EST", " -0500").Replace(" PST", " -0800");
		string[] fmts = ["d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm zzz", "d MMM yyyy HH:mm:ss"];
		// Zone abbreviations are first mapped to numeric offsets above, then given colons here so
		// the zzz pattern can read them. Offsets not in this list stay without colons.
		t = t.Replace("+0000", "+00:00").Replace("-0500", "-05:00").Replace("-0800", "-08:00");
		// Formats are tried in order: with seconds and a zone, then without seconds, then with no
		// zone.
		foreach (string f in fmts)
			if (DateTimeOffset.TryParseExact(t, f, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTimeOffset d)) return d;
		return null;
	}
}
