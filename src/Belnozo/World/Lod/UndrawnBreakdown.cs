namespace Belnozo.World.Lod;

/// <summary>One frame's "became undrawn" transitions, by cause:
///     UnderD    -- displayed covering coarse under a served chunk got downgraded: a finer tile
///                    came in (or loaded) on top of it, so it becomes dead cover (the intended dance).
///     L1/L2/L3  -- no servable coverage at that band existed, so an uncovered tile there fell
///                    to unbuilt ground: a real hole.
///     L4/L5     -- same as L1/L2/L3, but for the two farthest bands.
///     Doubled   -- a displayed tile lost its slot because its chunk was also displayed elsewhere
///                    (cross-band dedupe). Almost always a projective-sliver artifact, not terrain.</summary>
public readonly record struct UndrawnBreakdown(int UnderD, int L1, int L2, int L3, int Doubled, int L4 = 0, int L5 = 0)
{
    /// <summary>
    /// Doubled is left out of the sum: a doubled tile lost its slot to the same chunk drawn
    /// elsewhere, so it leaves no hole and counts as an artifact, not a real undrawn cause.
    /// </summary>
    public int Total => UnderD + L1 + L2 + L3 + L4 + L5;
}
