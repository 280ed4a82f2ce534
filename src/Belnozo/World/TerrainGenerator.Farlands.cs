using Belnozo.World.Farlands;
using Belnozo.World.Features;

namespace Belnozo.World;

public sealed partial class TerrainGenerator
{
    /// <summary>The far lands' field and height map, built for one ring snapshot.</summary>
    private sealed record FarLayer(RingsSnapshot Rings, FarlandsField Field, FarlandsHeight Height)
    {
        /// <summary>The plates' dress, on the field's own seed as the far ground's is.</summary>
        public FarlandsDress Dress { get; } = new(Field.Seed);
    }

    private FarLayer? _far;

    /// <summary>
    /// A plate's column is planted as the dress reads it, the climate bending the row to desert or
    /// tundra where it says so (unless a rig's fault takes the climate's say back).
    /// </summary>
    partial void DressFarColumn(int wx, int wz, RingsSnapshot rings, in ColumnShape shape, ref Biome biome)
    {
        if (shape.Height < 0 || !shape.Strata || FarFor(rings) is not { } far || !far.Field.Locate(wx, wz, out _, out float t)) return;
        var row = far.Dress.At(wx, wz, t);
        if ((FarlandsFault & FarFault.NoClimateDress) == 0)
            row = far.Dress.WithClimate(row, wx, wz, GetTemperature(wx, wz), GetHumidity(wx, wz));
        biome = FarlandsDress.BiomeOf(row);
    }

    /// <summary>The far lands under the given rings, or null where they are off or the rings have no outer ring.</summary>
    private FarLayer? FarFor(RingsSnapshot rings)
    {
        if (!FarlandsOn) return null;
        var far = Volatile.Read(ref _far);
        if (far != null && ReferenceEquals(far.Rings, rings)) return far;
        var field = FarlandsField.Of(Seed, rings, FarlandsFault);
        if (field == null) return null;
        far = new FarLayer(rings, field, new FarlandsHeight(field, FarlandsFault));
        Volatile.Write(ref _far, far);
        return far;
    }

    private FarGround? _farGround;

    /// <summary>
    /// Everything the far lands paint under the given rings, bound together: the field and height
    /// map, their dressing and the islands that hang over the belt. Null where the far lands are
    /// off or the rings have no outer ring.
    /// </summary>
    internal FarGround? FarGroundFor(RingsSnapshot rings)
    {
        if (FarFor(rings) is not { } far) return null;
        var ground = Volatile.Read(ref _farGround);
        if (ground != null && ReferenceEquals(ground.Rings, rings)) return ground;
        (int Dx, int Dz)[] copies = [];
        var islands = new FarIslandBook(far.Field, far.Height, copies, Isles.CouldHang, null,
            new PoiIslandOccupants(FarlandsRules.FarSeed(far.Field.Seed), FarlandsFault), FarlandsFault);
        ground = new FarGround(rings, far.Field, far.Height, new FarlandsSites(), copies, islands);
        Volatile.Write(ref _farGround, ground);
        return ground;
    }

    /// <summary>The island the far lands hang in a 1024-block cell, or null.</summary>
    public IslandRecord FarlandsIslandAt(int cellX, int cellZ) =>
        FarGroundFor(WorldRings.Snapshot)?.Islands.In(cellX, cellZ)!;

    // How far outside a sky site its plate must still carry solid deck, and how close an island
    // may hang to it, in voxels; how thin a deck may be under it and how far its deck may rise and
    // fall across it.
    private const int SkyRim = 16;
    private const int SkyIslandClear = 32;
    private const int SkyThinnest = 8;
    private const int SkyRelief = 8;

    /// <summary>
    /// Whether a sky place may stand on the rectangle: its middle past the far lands' line and
    /// clear of the inner view, every point of it on one live plate's deck (not natural ground),
    /// the deck thick enough, over the sea and near level, solid a little way past its edge, and no
    /// island hanging close. The first test it fails is the refusal.
    /// </summary>
    public SkyVerdict FarlandsSkySite(int minX, int minZ, int maxX, int maxZ)
    {
        var rings = WorldRings.Snapshot;
        if (FarGroundFor(rings) is not { } ground) return SkyVerdict.NoLayer;
        int midX = (minX + maxX) / 2, midZ = (minZ + maxZ) / 2;
        if (!ground.Field.Locate(midX, midZ, out _, out _)) return new SkyVerdict(false, SkyRefusal.NotLocated);
        if ((double)midX * midX + (double)midZ * midZ <= ground.Field.View.Lo2) return new SkyVerdict(false, SkyRefusal.TooNear);

        FarColumn? ColumnAt(int x, int z)
        {
            if (!ground.Field.Locate(x, z, out float r, out float t)) return null;
            NaturalColumn(x, z, rings, out var shape, out _);
            return ground.Height.At(x, z, r, t, new FarNature(shape.Height, shape.WaterLevel, shape.River, shape.Lake));
        }

        if (ColumnAt(midX, midZ) is not { } middle) return new SkyVerdict(false, SkyRefusal.NotLocated);
        int low = int.MaxValue, high = int.MinValue;
        foreach (int x in new[] { minX, midX, maxX })
            foreach (int z in new[] { minZ, midZ, maxZ })
            {
                if (ColumnAt(x, z) is not { } column) return new SkyVerdict(false, SkyRefusal.NotLocated);
                if (column.Void) return new SkyVerdict(false, SkyRefusal.Void);
                if (column.PlateId != middle.PlateId) return new SkyVerdict(false, SkyRefusal.OtherPlate);
                if (column.Kind != FarKind.Plate) return new SkyVerdict(false, SkyRefusal.NotHost);
                if (column.Hangs && column.Top - column.Floor < SkyThinnest) return new SkyVerdict(false, SkyRefusal.Thin);
                if (column.Top <= Sea) return new SkyVerdict(false, SkyRefusal.Sunk);
                low = Math.Min(low, column.Top);
                high = Math.Max(high, column.Top);
            }
        if (high - low > SkyRelief) return new SkyVerdict(false, SkyRefusal.Relief);
        foreach (int x in new[] { minX - SkyRim, midX, maxX + SkyRim })
            foreach (int z in new[] { minZ - SkyRim, midZ, maxZ + SkyRim })
            {
                if (x == midX && z == midZ) continue;
                if (ColumnAt(x, z) is not { } rim || rim.Void || rim.PlateId != middle.PlateId)
                    return new SkyVerdict(false, SkyRefusal.Rim);
            }
        foreach (int x in new[] { minX, midX, maxX })
            foreach (int z in new[] { minZ, midZ, maxZ })
                if (ground.Islands.Near(x, z).Clearance < SkyIslandClear) return new SkyVerdict(false, SkyRefusal.Island);
        foreach (var (dx, dz) in ground.Copies)
            if (Math.Abs(midX - dx) <= 1024 && Math.Abs(midZ - dz) <= 1024) return new SkyVerdict(false, SkyRefusal.Copy);
        return new SkyVerdict(true, SkyRefusal.None);
    }

    /// <summary>
    /// What the map reads at a column of the far lands: natural ground where the layer leaves it
    /// alone, an island's top where one hangs, a plate's deck, or the void (past the world's edge
    /// too); with its height, its biome (the dressing's, when <paramref name="dressed"/>) and
    /// whether it stands dry.
    /// </summary>
    internal FarMapColumn FarlandsGroundAt(int wx, int wz, RingsSnapshot rings, bool dressed)
    {
        NaturalColumn(wx, wz, rings, out var natural, out var biome);
        var nature = new FarMapColumn(FarMapKind.Nature, natural.Height, biome, false, natural.WaterLevel <= natural.Height);
        if (FarGroundFor(rings) is not { } ground || !ground.Field.Locate(wx, wz, out float r, out float t)) return nature;
        if (rings.HasEdge && r > ground.Field.View.Outer && (FarlandsFault & FarFault.NoWorldEdge) == 0)
            return new FarMapColumn(FarMapKind.Void, -1, biome, false, true);
        var island = ground.Islands.Near(wx, wz);
        if (island.Solid) return new FarMapColumn(FarMapKind.Island, island.Top, Biome.FloatingIslands, dressed, true);
        var column = ground.Height.At(wx, wz, r, t, new FarNature(natural.Height, natural.WaterLevel, natural.River, natural.Lake));
        if (column.Kind == FarKind.Natural) return nature;
        if (!column.Solid) return new FarMapColumn(FarMapKind.Void, -1, biome, false, true);
        var plateBiome = dressed
            ? FarlandsDress.BiomeOf(ground.Dress.WithClimate(ground.Dress.At(wx, wz, t), wx, wz, GetTemperature(wx, wz), GetHumidity(wx, wz)))
            : biome;
        return new FarMapColumn(FarMapKind.Plate, column.Top, plateBiome, dressed, column.Water <= column.Top);
    }

    /// <summary>The column lies past the far lands' ragged line.</summary>
    public bool InTheFarlands(int wx, int wz) =>
        FarFor(WorldRings.Snapshot) is { } far && far.Field.Locate(wx, wz, out _, out _);

    /// <summary>Where a column sits in the far lands: whether past the line, and how far past it.</summary>
    public FarSite FarlandsAt(int wx, int wz) =>
        FarFor(WorldRings.Snapshot) is { } far && far.Field.Locate(wx, wz, out _, out float t)
            ? new FarSite(true, t)
            : FarSite.None;

    /// <summary>
    /// Past the ring 4/5 line the ground is the far lands' plates: a deck lifted over air, or open
    /// sky where the plate is dead, cut or too thin; past the world's edge, open sky.
    /// </summary>
    partial void ShapeFarColumn(int wx, int wz, RingsSnapshot rings, ref ColumnShape shape)
    {
        if (FarFor(rings) is not { } far || !far.Field.Locate(wx, wz, out float r, out float t)) return;
        FarColumn column;
        if (rings.HasEdge && r > far.Field.View.Outer && (FarlandsFault & FarFault.NoWorldEdge) == 0)
            column = new FarColumn(FarKind.Sky, r, t, shape.Height, -1, 0, 0, -1, true, true, true, -1, -1);
        else
            column = far.Height.At(wx, wz, r, t, new FarNature(shape.Height, shape.WaterLevel, shape.River, shape.Lake));
        if (column.Kind == FarKind.Natural) return;
        shape.River = false;
        shape.Lake = false;
        shape.Chasm = false;
        shape.FreeWater = column.FreeWater;
        shape.Strata = column.Strata;
        shape.NoKarst = column.NoKarst;
        if (column.Solid)
        {
            shape.Height = column.Top;
            shape.Floor = column.Floor;
            shape.Lift = column.Lift;
            shape.WaterLevel = column.Water >= 0 ? column.Water : column.Top;
            return;
        }
        // Open sky: nothing stands here, and nothing may grow.
        shape.Height = -1;
        shape.Floor = 0;
        shape.Lift = 0;
        shape.WaterLevel = -1;
        shape.TreesBanned = true;
        shape.Mantle = BlockType.Air;
    }
}
