/*
 * Calls Last.fm's 2.0 web service. Each public method builds a parameter dictionary and hands it
 * to Call, which adds the API key, a signature from Sign and the JSON format flag, sends a GET or
 * a form POST, parses the reply and throws if it carries an error. Auth takes two calls: BeginAuth
 * returns a token and approval URL, then FinishAuth trades that token for a session key and user
 * name. NowPlaying and Scrobble take that session key.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObneRel.Core.Net;

/// <summary>Thin Last.fm 2.0 client: desktop-app auth + track.scrobble + nowPlaying.</summary>
public sealed class LastFmClient
{
	private const string Api = "https://ws.audioscrobbler.com/2.0/";

	HttpClient http;
	string apiKey, apiSecret;

	public LastFmClient(HttpClient http, string apiKey, string apiSecret)
	{ this.http = http; this.apiKey = apiKey; this.apiSecret = apiSecret; }

	/// <summary>
	/// Drops format and callback, sorts the rest by key with ordinal comparison, joins each key and
	/// value, appends the secret and returns the lowercase hex MD5. For example, {method=a,
	/// api_key=b} signs "api_keybmethoda" followed by the secret.
	/// </summary>
	public static string Sign(IDictionary<string, string> p, string secret)
	{
		var sb = new StringBuilder();
		foreach (var kv in p.Where(kv => kv.Key is not ("format" or "callback")).OrderBy(kv => kv.Key, StringComparer.Ordinal))
			sb.Append(kv.Key).Append(kv.Value);
		sb.Append(secret);
		return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
	}

	/// <summary>
	/// Writes into the caller's dictionary, so the same dictionary must not be reused across calls.
	/// A network failure or a non-JSON body throws.
	/// </summary>
	async Task<JsonDocument> Call(Dictionary<string, string> p, bool post, CancellationToken ct = default)
	{
		p["api_key"] = apiKey;
		// api_key is set before signing so it is covered by the signature. format is added
		// afterward, and Sign skips it either way.
		p["api_sig"] = Sign(p, apiSecret);
		p["format"] = "json";
		HttpResponseMessage r = post
			? await http.PostAsync(Api, new FormUrlEncodedContent(p), ct)
			: await http.GetAsync(Api + "?" + string.Join('&', p.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value))), ct);
		var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
		// Any reply with an "error" property throws, so callers only ever get success documents.
		if (doc.RootElement.TryGetProperty("error", out var err))
			throw new InvalidOperationException("Last.fm: " + err.ToString() + " " + (doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : ""));
		return doc;
	}

	/// <summary>Step 1 of desktop auth: get a request token; the user opens the URL and approves; then FinishAuth(token) -> session key.</summary>
	public async Task<(string token, string url)> BeginAuth()
	{
		using var j = await Call(new() { ["method"] = "auth.getToken" }, false);
		string token = j.RootElement.GetProperty("token").GetString()!;
		return (token, $"https://www.last.fm/api/auth/?api_key={apiKey}&token={token}");
	}

	public async Task<(string sk, string user)> FinishAuth(string token)
	{
		using var j = await Call(new() { ["method"] = "auth.getSession", ["token"] = token }, false);
		var s = j.RootElement.GetProperty("session");
		return (s.GetProperty("key").GetString()!, s.GetProperty("name").GetString()!);
	}

	public async Task NowPlaying(string sk, string artist, string track, string? album, double dur)
	{
		var p = new Dictionary<string, string> { ["method"] = "track.updateNowPlaying", ["sk"] = sk, ["artist"] = artist, ["track"] = track };
		if (!string.IsNullOrEmpty(album)) p["album"] = album;
		// The cast truncates, so 215.9 seconds is sent as "215". Zero or negative durations leave
		// the parameter out.
		if (dur > 0) p["duration"] = ((int)dur).ToString();
		(await Call(p, true)).Dispose();
	}

	public async Task Scrobble(string sk, string artist, string track, string? album, double dur, DateTimeOffset startedAt)
	{
		// The "[0]" suffixes send this as the first entry of a batch scrobble. The timestamp is
		// the play start time in Unix seconds, not the time of the call.
		var p = new Dictionary<string, string> { ["method"] = "track.scrobble", ["sk"] = sk, ["artist[0]"] = artist, ["track[0]"] = track, ["timestamp[0]"] = startedAt.ToUnixTimeSeconds().ToString() };
		if (!string.IsNullOrEmpty(album)) p["album[0]"] = album;
		if (dur > 0) p["duration[0]"] = ((int)dur).ToString();
		(await Call(p, true)).Dispose();
	}

	/// <summary>Last.fm's rule: played ≥ min(4 min, half the track), and track longer than 30s.</summary>
	public static bool ShouldScrobble(double durSec, double playedSec) => durSec > 30 && playedSec >= Math.Min(240, durSec / 2);
}
