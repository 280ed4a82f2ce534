namespace Belnozo.World.Farlands;

/// <summary>
/// One resolved belt column, re-derived per call from the fate, the plate record and the point. Everything the shape ladder reads, and
/// nothing the authority's debug panel pays for - no channel depth, no valley depth, no lift breakdown: a spot inspector for the merge
/// opens with four questions (what is standing here, what is under my feet, how far to the sky, who is here), so the payload is those
/// four and a way to test whether the point is mine at all.
/// </summary>
public readonly record struct FarColumn(
    FarKind Kind, float R, float T,
    // What the air said first, and what stands here before the air.
    int Nature, int Top, int Floor, int Lift,
    int Water, bool FreeWater, bool Strata,
    // The catch name, fixed the day it was caught: the merge's carving answer (step 4) reads it.
    bool NoKarst,
    // The plate's identity: enough to tell my deck from yours, and to find whose natural this void stood over.
    int PlateId, int FineId)
{
    /// <summary>Whether the column has ground at all - the ground and a plate's deck are the two solid kinds.</summary>
    public bool Solid => Kind is FarKind.Natural or FarKind.Plate;
    /// <summary>Whether the column is open air - the mirror of Solid, for the reading that wants the negative.</summary>
    public bool Void => Kind is not (FarKind.Natural or FarKind.Plate);

    /// <summary>Whether the column is a plate's deck hanging over air - a deck whose floor lies above the bottom of the world.</summary>
    public bool Hangs => Kind == FarKind.Plate && Floor > 0;

    /// <summary>The deck's depth at the point, or 0 for a point with no deck.</summary>
    public int Thickness => Solid ? Top - Floor : 0;

    /// <summary>Whether water stands over the column.</summary>
    public bool Wet => Water > 0;
}
