using System;

namespace Belnozo.World.Farlands;

/// <summary>Where a far column sits: whether it lies past the line, and how far past it.</summary>
public readonly record struct FarSite(bool Located, float T)
{
    public static readonly FarSite None;
}

/// <summary>
/// The thawed far field, assembled: the view of the outer ring published by
/// <see cref="WorldRings"/>, the border that bends the line, and the plates past it.
/// </summary>
public sealed class FarlandsField
{
    readonly FarFault _fault;

    /// <summary>Null when there is no outer ring to transform - no plates after r4 either way.</summary>
    public static FarlandsField Of(int seed, RingsSnapshot rings, FarlandsDials? dials = null)
    {
        var view = FarlandsView.Of(rings, dials);
        // A null view means there is no outer ring; callers then get no field and must treat every
        // column as untouched.
        return view == null ? null : new FarlandsField(seed, view);
    }

    /// <summary>Internal: a field with the measurement rigs' fault switches.</summary>
    internal static FarlandsField Of(int seed, RingsSnapshot rings, FarFault fault)
    {
        var view = FarlandsView.Of(rings, null);
        return view == null ? null : new FarlandsField(seed, view, fault);
    }

    public FarlandsField(int seed, FarlandsView view) : this(seed, view, FarFault.None) { }

    /// <summary>Internal: the measurement rigs' mode (rigs only, never the shipped host).</summary>
    internal FarlandsField(int seed, FarlandsView view, FarFault fault)
    {
        // The border is built before the plates, which take it as an input.
        Seed = seed; View = view; _fault = fault;
        Border = new FarlandsBorder(view, seed);
        Plates = new FarlandsPlates(view, Border, seed, fault);
    }

    public int Seed { get; }
    public FarlandsView View { get; }

    /// <summary>The border that bends the line: where t is measured from.</summary>
    public FarlandsBorder Border { get; }

    /// <summary>The plates past the line, resolved per column by <see cref="Position"/>.</summary>
    public FarlandsPlates Plates { get; }

    /// <summary>
    /// The column's radius and how far past the line it lies. False inside the line.
    /// </summary>
    public bool Locate(int wx, int wz, out float r, out float t)
    {
        // Squared in double so coordinates near the world edge neither overflow nor lose
        // precision.
        double r2 = (double)wx * wx + (double)wz * wz;
        // Columns at or inside the view's low radius return early without paying for the square
        // root or the border.
        if (r2 <= View.Lo2) { r = t = 0; return false; }
        r = (float)Math.Sqrt(r2);
        t = Border.TAt(wx, wz, r);
        // A column past Lo2 can still lie inside the bent line, giving a negative t and false.
        return t >= 0;
    }

    /// <summary>
    /// The column's fate as a function of (wx, wz, r, t) alone. <paramref name="plate"/> is the
    /// plate under it (<see cref="FarlandsPlates.PlateAt"/>); <paramref name="extraEdge"/>, when
    /// smaller, caps the plate's edge.
    /// </summary>
    public Fate Position(int wx, int wz, float r, float t, out PlateHit plate,
        float extraEdge = float.PositiveInfinity)
    {
        plate = Plates.PlateAt(wx, wz, r, t);
        if (extraEdge < plate.Edge)
        {
            // The hit is copied, edited and reassigned, so the capped edge lands only in the out
            // value.
            var c = plate; c.Edge = extraEdge; plate = c;
        }

        // the rim bite: a depth the plate's edge and its fine edge must each clear for the
        // column to keep its ground
        float rim = Plates.RimBite(wx, wz);
        // The bite deepens from nothing at t 540 to the full rim depth at t 2520, so ground thins
        // with distance.
        float d = rim * FarMath.Smooth(540f, 2520f, t);
        // The NoFragBite fault swaps the plate's own fine amplitude for a fixed ramp over t 1320
        // to 2340.
        float fine = (_fault & FarFault.NoFragBite) != 0
            ? rim * FarMath.Smooth(1320f, 2340f, t)
            : rim * plate.FineAmp;
        // A dead plate voids the column whatever its edges; otherwise both edges must clear their
        // bites.
        return !plate.Dead && plate.Edge >= d && plate.FineEdge >= fine ? Fate.Keep : Fate.Void;
    }
}
