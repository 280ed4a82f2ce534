using System;
using System.Linq;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

/// <summary>IS-6: the seam through which places settle the islands — occupy one as the bedrock body is built, and name the blueprint the occupant wears.</summary>
public static class IslandHulls
{
    /// <summary>How much margin a child building's anchor rectangle is inflated by in the hull.</summary>
    public const int BuildingMargin = 18;

    /// <summary>The plan-view hull of <paramref name="place"/>: the furthest extent of everything it occupies, in 32 sectors of the body's plan angle (`docs/gen_terrain_composition.md §7.2.5`). Every `StructureLibrary` child building contributes its rectangle, inflated by <see cref="BuildingMargin"/>; roads, trees, plots and blocks contribute their cell at a 4-block margin, and the features (props, spawners, chests, bosses, resources, walls) at looser margins of their own. By construction the resulting hull contains everything the place occupies, because each occupied cell or rectangle corner is a point whose distance the sector it sits in records.</summary>
    public static float[] Hull(PoiBlueprint place)
    {
        // One bin per sector, starting at zero, so a sector nothing reaches holds only the footing
        // floor applied at the end.
        float[] bins = new float[IslandSpec.Bins];
        void Add(float x, float z)
        {
            // The exact centre has no plan angle to bin by, and its distance of zero could never
            // raise a bin anyway.
            if (x == 0f && z == 0f) return;
            // The mask wraps the index into 0..31, which works only because Bins is a power of
            // two; a Diamond value of exactly 1 lands back in bin 0 instead of overrunning.
            int bin = (int)MathF.Floor(IslandBody.Diamond(x, z) * IslandSpec.Bins) & (IslandSpec.Bins - 1);
            // The hull records true Euclidean distance even though the sector comes from the
            // diamond angle, so the stored extent stays a real radius.
            float distance = MathF.Sqrt(x * x + z * z);
            if (distance > bins[bin]) bins[bin] = distance;
        }
        // Every corner of the rectangle plus every cell along its edges, so the sector each boundary point falls in
        // actually gets that point's distance — a rectangle whose sides cross several sectors must not only publish its
        // corners.
        void Box(float x0, float z0, float x1, float z1)
        {
            for (float x = x0; x <= x1; x += 1f) { Add(x, z0); Add(x, z1); }
            for (float z = z0; z <= z1; z += 1f) { Add(x0, z); Add(x1, z); }
            // The unit-step loops can stop short of a fractional far edge, so the far corners are
            // published explicitly.
            Add(x1, z1);
            Add(x0, z1);
        }
        // The four corners and the four edge midpoints of the square, so a square whose corners fall in other sectors
        // than its edges still reaches every sector it touches.
        void Square(float cx, float cz, float half)
        {
            Add(cx - half, cz - half);
            Add(cx + half, cz - half);
            Add(cx - half, cz + half);
            Add(cx + half, cz + half);
            Add(cx, cz - half);
            Add(cx, cz + half);
            Add(cx - half, cz);
            Add(cx + half, cz);
        }
        // A cell is centred on its block, so cell (3, 5) with a 4-block margin is a square from
        // 2.5-4 to 3.5+4 on each axis, a half-width of 4.5.
        void Cell(int bx, int bz, float margin) => Square(bx + 0.5f, bz + 0.5f, 0.5f + margin);
        foreach (PoiBuilding building in place.Buildings)
        {
            StructureDefinition definition = StructureLibrary.Find(building.Structure);
            if (definition == null) continue;
            // The anchor turns the structure by its rotation first, so the box uses the turned
            // size rather than the raw SizeX and SizeZ.
            var (x0, z0, sx, sz) = StructureFeature.Anchor(building.X, building.Z, definition.SizeX, definition.SizeZ, building.Rotation);
            Box(x0 - BuildingMargin, z0 - BuildingMargin, x0 + sx + BuildingMargin, z0 + sz + BuildingMargin);
        }
        foreach (PoiCell c in place.Roads) Cell(c.X, c.Z, 4f);
        foreach (PoiCell c in place.Trees) Cell(c.X, c.Z, 4f);
        foreach (PoiCell c in place.Plots) Cell(c.X, c.Z, 4f);
        foreach (var c in place.Blocks) Cell(c.X, c.Z, 4f);
        // Features with their own footprint get a looser margin than plain cells — the footing around them is part of
        // what the player stands on.
        foreach (PoiProp p in place.Props) Cell(p.X, p.Z, 6f);
        foreach (PoiSpawner s in place.Spawners) Cell(s.X, s.Z, 6f);
        foreach (PoiChest c in place.Chests) Cell(c.X, c.Z, 6f);
        foreach (PoiBoss b in place.Bosses) Cell(b.X, b.Z, 6f);
        foreach (PoiResource r in place.Resources) Cell(r.X, r.Z, 7f);
        // Walls get the loosest margin, so the hull keeps the whole ring of them with ground outside.
        foreach (PoiCell c in place.Walls) Cell(c.X, c.Z, 9f);
        // No sector may fall below the footing, so a place with nothing in some direction still
        // stands on at least that much ground.
        for (int i = 0; i < bins.Length; i++) bins[i] = MathF.Max(bins[i], place.Footing);
        return bins;
    }

    /// <summary>Largest hull extent in the plan view, for the range and depth classification.</summary>
    public static float MaxExtent(PoiBlueprint place)
    {
        float max = 0f;
        foreach (float extent in Hull(place)) max = MathF.Max(max, extent);
        return max;
    }

    /// <summary>Everything an occupied helmet mesa gets over the wild one, in whole blocks: a 32-block base collar plus
    /// the blueprint's own pad nudge, clamped to 0..16.</summary>
    public static int PadMargin(PoiBlueprint place) => 32 + System.Math.Clamp(place.IslandNudges.Pad, 0, 16);

    /// <summary>Whether the place fits the build reach: no hull extent beyond 224 blocks, and the largest extent rounded
    /// up to whole 16-block steps, plus the pad margin and a 36-block span, stays within 312 blocks.</summary>
    public static bool Fits(PoiBlueprint place)
    {
        float extent = MaxExtent(place);
        if (extent > 224f) return false;
        // Example: an extent of 130 rounds up to 144; with a pad of 32+16=48 and the 36-block span
        // the total is 228, which fits within 312.
        return (int)MathF.Ceiling(extent / 16f) * 16 + PadMargin(place) + 36 <= 312;
    }

    /// <summary>§7.5.3: the <see cref="IslandSpec"/> a per-POI handler produces for this place — its hull from
    /// <see cref="Hull"/>, its pad margin from <see cref="PadMargin"/>, its style/altitude/depth, debris level and
    /// satellite bias straight from its <see cref="PoiIsland"/> nudges. The one place that bridge lives;
    /// <see cref="PoiIslandOccupants"/> is its only caller.</summary>
    public static IslandSpec Spec(PoiBlueprint place)
    {
        PoiIsland island = place.IslandNudges;
        // Any debris value other than None or Many, including the default, counts as normal.
        int debris = island.Debris switch
        {
            PoiIslandDebris.None => 0,
            PoiIslandDebris.Many => 2,
            _ => 1,
        };
        return new IslandSpec(Hull(place), PadMargin(place), island.Style, island.Altitude, island.Depth,
            island.Satellites != false, debris, place.IsMicro);
    }
}

/// <summary>
/// IS-6: settles places from the loaded POI database onto islands. A candidate that no place occupies stays wild and
/// gets the body's own wild spec.
/// </summary>
internal sealed class PoiIslandOccupants : IIslandOccupants
{
    private readonly int _farSeed;
    private readonly FarFault _fault;

    public PoiIslandOccupants(int farSeed, FarFault fault = FarFault.None)
    {
        _farSeed = farSeed;
        _fault = fault;
    }

    /// <summary>
    /// Occupancy here is decided only through the rarity gate and the depth gate, so no cell is
    /// ever forced.
    /// </summary>
    public bool Forces(int cellX, int cellZ) => false;

    public IslandSpec Occupy(IslandBody body, int cellX, int cellZ, int centreX, int centreZ, float t, out IslandOccupant occupant)
    {
        if (Choose(cellX, cellZ, centreX, centreZ, t) is { } chosen)
        {
            occupant = IslandOccupant.Poi;
            // Under the no-hull fault the place keeps its style and micro flag but gets a minimal
            // 16-block circle with no pad.
            return (_fault & FarFault.IslandPoiNoHull) == 0
                ? chosen.Spec
                : IslandSpec.Circle(16f, 0, chosen.Spec.Style, IslandBand.Any, IslandDepth.Any, true, 1, chosen.Spec.Micro);
        }
        occupant = IslandOccupant.Wild;
        return body.WildSpec(cellX, cellZ);
    }

    /// <summary>The <see cref="PoiBlueprint"/> the occupying handler places, turned as it stands; null when nothing
    /// occupies the candidate. <see cref="Occupy"/> reads only the <see cref="IslandSpec"/> of the same choice, so the
    /// blueprint never reaches the spine.</summary>
    public PoiBlueprint PlaceOf(int cellX, int cellZ, int centreX, int centreZ, float t) =>
        Choose(cellX, cellZ, centreX, centreZ, t) is { } chosen ? chosen.Placed : null;

    /// <summary>The blueprint, the turned copy that is placed, and its <see cref="IslandSpec"/> for this candidate, or
    /// null when nothing occupies it (no POIs loaded, the rarity gate declined, or no POI passes the depth gate) — the
    /// single place <see cref="Occupy"/> and <see cref="PlaceOf"/> agree on a blueprint from. The spec comes from the
    /// turned blueprint before any misturn fault is applied.</summary>
    internal (PoiBlueprint Found, PoiBlueprint Placed, IslandSpec Spec)? Choose(int cellX, int cellZ, int centreX, int centreZ, float t)
    {
        PoiDatabase pois = PoiPlacementSource.Pois;
        if (!pois.Island.Any()) return null;
        // The rarity gate, folded into the occupant choice: declined candidates stay bare land.
        if (Noise.Hash2(cellX * 131, cellZ * 131, _farSeed + 71) < 0.3f) return null;
        // The depth filter runs inside the choice, so a blueprint of the wrong ring is skipped
        // rather than ending the choice with nothing.
        PoiBlueprint found = PoiPlacementSource.ChoosePoi(pois, centreX, centreZ, Biome.FloatingIslands, PoiStanding.Island,
            p => DepthFits(p.IslandNudges.Depth, t));
        if (found == null) return null;
        int turns = found.IslandNudges.Facing == PoiIslandFacing.Turned
            ? (int)(Noise.Hash2(cellX * 131 + 1, cellZ * 131, _farSeed + 71) * 4f) & 3
            : 0;
        PoiBlueprint spun = found.Turned(turns);
        // Clearing cliffs on the turned copy keeps them out of the hull and out of the placed
        // blueprint.
        spun.Cliffs.Clear();
        // The spec is taken before the misturn fault, so under that fault the hull and the placed
        // blueprint disagree on purpose.
        IslandSpec spec = IslandHulls.Spec(spun);
        PoiBlueprint placed = (_fault & FarFault.IslandPoiMisturned) != 0 ? spun.Turned(1) : spun;
        return (found, placed, spec);
    }

    /// <summary>Whether <paramref name="depth"/>'s ring admits the candidate at range <paramref name="t"/> from spawn.</summary>
    private static bool DepthFits(IslandDepth depth, float t) => depth switch
    {
        IslandDepth.Frontier => t < 2600f,
        IslandDepth.Deep => t >= 2600f,
        _ => true,
    };
}

/// <summary>
/// One island, occupied — its record (<see cref="Island"/>) and the ground a place builds on (<see cref="Ground"/>).
/// <see cref="PadY"/> delegates to the record.
/// </summary>
internal sealed class IslandSeat
{
    public IslandSeat(IslandRecord record, Belnozo.World.Features.ITerrainSampler nature)
    {
        Island = record;
        Ground = new IslandGroundSampler(nature, record);
    }

    public IslandRecord Island { get; }
    public int PadY => Island.PadY;
    public Belnozo.World.Features.ITerrainSampler Ground { get; }
}

/// <summary>
/// The ground beneath an occupied island: no rivers or lakes, only the nature's sea level, and the island's own body —
/// its top where the body is solid ground, <see cref="IslandRecord.PadY"/> wherever it is air or rock.
/// </summary>
internal sealed class IslandGroundSampler : Belnozo.World.Features.ITerrainSampler
{
    private readonly Belnozo.World.Features.ITerrainSampler _nature;
    private readonly IslandRecord _record;

    public IslandGroundSampler(Belnozo.World.Features.ITerrainSampler nature, IslandRecord record)
    {
        _nature = nature;
        _record = record;
    }

    public int NaturalHeight(int wx, int wz)
    {
        var hit = _record.Body.Sample(_record, wx, wz);
        // Air and rock both report the pad height, so places never build on a rock top or in open
        // air.
        if (!hit.Solid || hit.Rock) return _record.PadY;
        return hit.Top;
    }

    public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
    public bool IsRiver(int wx, int wz) => false;
    public bool IsLake(int wx, int wz) => false;
    public bool RiverWithin(int wx, int wz, float radius) => false;
    public int WaterSurface(int wx, int wz) => -1;
    /// <summary>
    /// Water reads come only from the nature's sea level; the island itself reports no river, lake
    /// or water surface.
    /// </summary>
    public int SeaLevel => _nature.SeaLevel;
}
