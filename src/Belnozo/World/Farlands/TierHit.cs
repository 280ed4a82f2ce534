namespace Belnozo.World.Farlands;

/// <summary>
/// One tier's two nearest cells at a column and their distances, with optional
/// per-cell values.
/// </summary>
public readonly record struct TierHit(int Cu, int Cv, float D1, float D2, float Du = 0, float Dv = 0)
{
	/// <summary>Hash identifying the pair of cells.</summary>
	public int Id => FarMath.HashId(Cu, Cv);

	/// <summary>Distance to the boundary between the two cells, (D2 - D1)/2.</summary>
	public float Bisector => (D2 - D1) * 0.5f;
}
