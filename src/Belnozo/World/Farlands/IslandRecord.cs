using System;
using Belnozo.Items;

namespace Belnozo.World.Farlands;

/// <summary>One rotated elliptical top lobe — centre fold-local u/v, semi-axes a / b, the two trig values the
/// world-to-local rotation uses, and the inverse powers the ellipse test divides by — precomputed once so the per-block
/// hit test is a couple of multiplies.</summary>
internal readonly struct IslandLobe
{
    public readonly float Cu, Cv, A, B;
    public readonly float Cos, Sin;
    public readonly float InvA2, InvB2, InvA4, InvB4;

    public IslandLobe(float cu, float cv, float a, float b, float cos, float sin)
    {
        Cu = cu; Cv = cv; A = a; B = b; Cos = cos; Sin = sin;
        // Each lobe keeps its inverse powers so the ellipse test multiplies instead of dividing; a
        // zero semi-axis would make them infinite.
        InvA2 = 1f / (a * a); InvB2 = 1f / (b * b);
        InvA4 = 1f / (a * a * a * a); InvB4 = 1f / (b * b * b * b);
    }

    /// <summary>Conservative horizontal reach of this lobe from its own centre — centre distance plus the larger semi-axis.</summary>
    public float Extent => MathF.Sqrt(Cu * Cu + Cv * Cv) + MathF.Max(A, B);

    /// <summary>A copy with every length field (<see cref="Cu"/>/<see cref="Cv"/>/<see cref="A"/>/<see cref="B"/>) scaled by
    /// <paramref name="f"/>, leaving orientation (<see cref="Cos"/>/<see cref="Sin"/>) untouched.</summary>
    public IslandLobe Scaled(float f) => new(Cu * f, Cv * f, A * f, B * f, Cos, Sin);
}

/// <summary>One carve bay — centre fold-local u/v and a radius.</summary>
internal readonly struct IslandBay
{
    public readonly float Cu, Cv, R;
    public IslandBay(float cu, float cv, float r) { Cu = cu; Cv = cv; R = r; }
}

/// <summary>One rock — local offset from its mount's centre, its radius, and its own floor drop (<see cref="Dy"/>).</summary>
internal readonly struct IslandRock
{
    public readonly float Du, Dv, R;
    public readonly int Dy;
    /// <summary>This rock's own structure-hash key for its shading bands.</summary>
    public readonly int Id;
    public IslandRock(float du, float dv, float r, int dy, int id) { Du = du; Dv = dv; R = r; Dy = dy; Id = id; }

    /// <summary>Conservative reach of this rock: its radius with 18% room for wobble.</summary>
    public float Bound => R * 1.18f;
}

/// <summary>The per-block hit-test result — a struct, so the per-block test allocates nothing.</summary>
public readonly struct IslandHit
{
    internal IslandHit(IslandRecord record, bool solid, bool rock, float clearance, int top, int floor, bool patch)
    {
        Record = record;
        Solid = solid;
        Rock = rock;
        Clearance = clearance;
        Top = top;
        Floor = floor;
        Patch = patch;
    }

    /// <summary>The island this column belongs to, or <c>null</c> for <see cref="None"/>.</summary>
    public IslandRecord Record { get; }
    public bool Solid { get; }
    public bool Rock { get; }
    public float Clearance { get; }
    public int Top { get; }
    public int Floor { get; }
    public bool Patch { get; }

    /// <summary>The "no island here" result: <c>Solid == false</c>, infinite clearance.</summary>
    public static IslandHit None => new(null!, false, false, float.PositiveInfinity, 0, 0, false);
}

/// <summary>
/// One island's derived record — its cell and centre, its <see cref="Spec"/>, family and pad height, the occupant and
/// place it hosts, and the fold-local shape parameters (<see cref="HullNodes"/>, <see cref="Lobes"/>, <see cref="Bays"/>,
/// <see cref="Rocks"/> and the noise settings) that <see cref="IslandBody"/> builds and reads.
/// </summary>
public sealed class IslandRecord
{
    internal IslandRecord(IslandBody body, int cellX, int cellZ, int cx, int cz,
        IslandSpec spec, IslandFamily family, int padY)
    {
        Body = body; CellX = cellX; CellZ = cellZ; CentreX = cx; CentreZ = cz;
        Spec = spec; Family = family; PadY = padY;
    }

    internal IslandBody Body { get; }
    public int CellX { get; }
    public int CellZ { get; }

    /// <summary>The island's centre on the far plane.</summary>
    public int CentreX { get; }
    /// <summary>See <see cref="CentreX"/>.</summary>
    public int CentreZ { get; }

    /// <summary>The island's own settings — hull, pad margin, style, altitude/depth constraints, satellite/debris bias,
    /// micro flag; <see cref="IslandSpec"/> itself documents them.</summary>
    public IslandSpec Spec { get; }

    public IslandOccupant Occupant { get; internal set; }

    /// <summary>The POI blueprint this island hosts, or null.</summary>
    public PoiBlueprint? Place { get; internal set; }

    public IslandFamily Family { get; }
    public int PadY { get; }

    /// <summary>IS-5 (doc §7.5.4): the region's vertical lift under this island.</summary>
    public short StrataLift { get; internal set; }

    /// <summary>IS-7 (doc §7.5.4): this island's underside keel.</summary>
    public IslandKeel Keel { get; internal set; }

    /// <summary>Total primary-rock count.</summary>
    public int RockCount => Rocks.Length;

    /// <summary>The island's horizontal reach from its centre.</summary>
    public float Extent { get; internal set; }

    /// <summary>Pad collar beyond the hull.</summary>
    internal float PadMargin;

    internal float Blend;

    // ---- Orientation and plan-view hull -----------------------------------------------------------
    internal float CosPhi, SinPhi;
    internal float[] HullNodes = Array.Empty<float>();

    // ---- Top-lobe geometry ----------------------------------------------------------------------
    internal IslandLobe[] Lobes = Array.Empty<IslandLobe>();
    internal IslandBay[] Bays = Array.Empty<IslandBay>();

    // ---- Sides: surface noise, roll and bevel ---------------------------------------------------
    internal float Nb;
    internal float NbScale, NbOffX, NbOffZ;
    internal float Roll;
    internal float RollScale, RollOffX, RollOffZ;
    internal float Bevel, BevelW;

    // ---- Underside ------------------------------------------------------------------------------
    internal float SFull;
    internal float Hc;

    // ---- Rocks ----------------------------------------------------------------------------------
    internal float SpikeP, SpikeMax;
    internal float RidgeOffX, RidgeOffZ;
    internal float PatchOffX, PatchOffZ;
    internal int SpikeI, SpikeJ;

    /// <summary>This island's own primary-rock layout.</summary>
    internal IslandRock[] Rocks = Array.Empty<IslandRock>();

    /// <summary>The pad circle's outer radius — the largest hull extent plus the pad margin.</summary>
    public float PadRadiusMax => Spec.MaxHull + PadMargin;
}
