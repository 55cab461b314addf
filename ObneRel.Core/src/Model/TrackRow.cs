/*
 * A flat record of one library track. Strings start empty and Kind starts as "local". Year,
 * TrackNo, DiscNo and Gain are nullable, so an absent value differs from zero.
 */
namespace ObneRel.Core.Model;

public sealed class TrackRow
{
	public long Id { get; set; }
	public string Path { get; set; } = "";
	public long FolderId { get; set; }
	public string Title { get; set; } = "";
	public string Artist { get; set; } = "";
	public string Album { get; set; } = "";
	public string AlbumArtist { get; set; } = "";
	public string Genre { get; set; } = "";
	/// <summary>
	/// Null here, unlike 0, lets code tell "not set" apart from a real zero value.
	/// </summary>
	public int? Year { get; set; }
	public int? TrackNo { get; set; }
	public int? DiscNo { get; set; }
	public double Dur { get; set; }
	public long Size { get; set; }
	public long Mtime { get; set; }
	public string? Cover { get; set; }
	public long AddedAt { get; set; }
	public string Kind { get; set; } = "local";
	public double? Gain { get; set; }
}
