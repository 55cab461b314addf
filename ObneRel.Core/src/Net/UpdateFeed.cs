using System.Text.Json;

namespace ObneRel.Core.Net;

public sealed record UpdateInfo(Version Version, string Url, string Sha256, string Notes);

public static class UpdateFeed
{
	/// <summary>Strict parse: returns null unless it has a version (any "a.b.c.d") plus an https url and a 64-character sha256.</summary>
	public static UpdateInfo? Parse(string json)
	{
		using JsonDocument j = JsonDocument.Parse(json);
		JsonElement r = j.RootElement;
		if (!r.TryGetProperty("version", out JsonElement vEl) || !Version.TryParse(vEl.GetString(), out Version? version)) return null;
		string url = r.TryGetProperty("url", out JsonElement uEl) ? uEl.GetString() ?? "" : "";
		// The scheme check ignores case.
		if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;     // no plaintext downloads
		// The checksum is lower-cased so comparisons against lower-case hex digests match; only
		// its length is checked, not that it is hex.
		string sha = (r.TryGetProperty("sha256", out JsonElement sEl) ? sEl.GetString() ?? "" : "").ToLowerInvariant();
		if (sha.Length != 64) return null;
		return new UpdateInfo(version, url, sha, r.TryGetProperty("notes", out JsonElement nEl) ? nEl.GetString() ?? "" : "");
	}

	/// <summary>
	/// Version compares component by component, so 1.10 is newer than 1.9.
	/// </summary>
	public static bool IsNewer(UpdateInfo info, Version current) => info.Version > current;
}
