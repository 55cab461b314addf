using System.Text.Json.Serialization;

namespace ObneRel.Core.Model;

/// <summary>A single track returned to the UI.</summary>
public sealed class TrackInfo
{
    /// <summary>
    /// An empty Id makes Key fall back to title and artist, so two untitled-id tracks with equal
    /// title and artist count as the same track.
    /// </summary>
    [JsonPropertyName("id")]     public string Id { get; set; } = "";
    [JsonPropertyName("title")]  public string Title { get; set; } = "";
    [JsonPropertyName("artist")] public string Artist { get; set; } = "";
    [JsonPropertyName("album")]  public string Album { get; set; } = "";
    [JsonPropertyName("cover")]  public string Cover { get; set; } = "";
    [JsonPropertyName("url")]    public string Url { get; set; } = "";
    [JsonPropertyName("dur")]    public double Dur { get; set; }
    [JsonPropertyName("list")]   public string List { get; set; } = "";

    /// <summary>ytm | local — what kind of track this is.</summary>
    [JsonPropertyName("src")]    public string Src { get; set; } = "ytm";
    /// <summary>
    /// Only local tracks are expected to carry a path; catalogue tracks leave it null.
    /// </summary>
    [JsonPropertyName("path")]   public string? Path { get; set; }
    /// <summary>
    /// Key uses this instead of Id when Src is "local", so local tracks with equal LocalId are the
    /// same track.
    /// </summary>
    [JsonPropertyName("localId")]public long LocalId { get; set; }

    /// <summary>The identity of a track: "local:123" or "ytm:Id", falling back to title|artist.</summary>
    [JsonIgnore]
    public string Key => Src == "local" ? "local:" + LocalId
                       : "ytm:" + (Id.Length > 0 ? Id : Title + "|" + Artist);

    /// <summary>Same identity as Key.</summary>
    public bool SameAs(TrackInfo? o) => o is not null && Key == o.Key;
}

/// <summary>A row of the local playback queue.</summary>
public sealed class QueueEntry
{
    [JsonPropertyName("id")]     public long Id { get; set; }
    [JsonPropertyName("path")]   public string? Path { get; set; }
    [JsonPropertyName("title")]  public string Title { get; set; } = "";
    [JsonPropertyName("artist")] public string Artist { get; set; } = "";
    [JsonPropertyName("album")]  public string? Album { get; set; }
    /// <summary>
    /// Typed as object so any JSON value (number or string) can be held as received.
    /// </summary>
    [JsonPropertyName("dur")]    public object? Dur { get; set; }
    [JsonPropertyName("cover")]  public string? Cover { get; set; }
    /// <summary>
    /// Marks the row that the queue's position points at.
    /// </summary>
    [JsonPropertyName("current")]public bool Current { get; set; }
}
