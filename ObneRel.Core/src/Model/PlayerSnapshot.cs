/*
 * A mutable record of one player state update. Copy gives a shallow copy, so the copy and the
 * original share the same Track instance.
 */
namespace ObneRel.Core.Model;

/// <summary>One player state update.</summary>
public sealed class PlayerSnapshot
{
	public string? Src { get; set; }
	public TrackInfo? Track { get; set; }
	public bool Playing { get; set; }
	public double Pos { get; set; }
	public double Dur { get; set; }
	public int Vol { get; set; } = 70;
	public bool Muted { get; set; }
	public bool Shuffle { get; set; }
	public string Liked { get; set; } = "INDIFFERENT";
	public string Repeat { get; set; } = "NONE";
	public double Rate { get; set; } = 1.0;
	public bool Ad { get; set; }
	public bool AdSkippable { get; set; }
	public bool Buffering { get; set; }

	/// <summary>
	/// MemberwiseClone copies each property value, so editing the copy's Track object also changes
	/// the original's.
	/// </summary>
	public PlayerSnapshot Copy() => (PlayerSnapshot)MemberwiseClone();
}
