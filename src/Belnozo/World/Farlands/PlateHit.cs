namespace Belnozo.World.Farlands;

/// <summary>
/// One column's standing in a plate's style geometry: the plate and fine cell
/// claims and their edges, and whether either claim was lost (the damage check).
/// </summary>
public record struct PlateHit(
	/// <summary>The plate claim at the cell anchor.</summary>
	int Id,
	/// <summary>The fine cell claim at the cell anchor.</summary>
	int FineId,
	/// <summary>The plate style surface elevation.</summary>
	float Edge,
	/// <summary>The fine cell's surface elevation.</summary>
	float FineEdge,
	/// <summary>Half width of the antialiasing band in surface elevation.</summary>
	float HalfWidth,
	/// <summary>The plate claim was lost to a rival.</summary>
	bool Dead,
	/// <summary>Same, for the fine cell layer.</summary>
	bool FineDead,
	/// <summary>The drawn fragmentation noise at this column.</summary>
	float Frag,
	/// <summary>The drawn lift bump at this column.</summary>
	float Lift,
	/// <summary>Surface elevation added by the directional tilt.</summary>
	float Tilt = 0f,
	/// <summary>The multiplicative thickness scale. Default 1.</summary>
	float ThickScale = 1f,
	/// <summary>The fine cell's strength inside its plate. Default 0.</summary>
	float FineAmp = 0f,
	/// <summary>The column's plate country.</summary>
	PlateKind Kind = PlateKind.Normal)
{
	/// <summary>True on a Host column.</summary>
	public bool Host => Kind == PlateKind.Host;

	/// <summary>The lower of the plate and fine cell edges.</summary>
	public float NearestEdge => MathF.Min(Edge, FineEdge);

	/// <summary>The plate edge, or the fine cell edge raised by 40 times its missing
	/// strength, whichever is lower.</summary>
	public float LensEdge => MathF.Min(Edge, FineEdge + 40f * (1f - FineAmp));
}
