namespace Belnozo.World.Features;

using System.Numerics;
using Belnozo;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World.Farlands;

/// <summary>
/// A hand-built set-piece standing in the wild, placed as real blocks exactly where its blueprint says
/// (see <see cref="PoiBlueprint"/>), on ground shaped to meet it: the ground is blended to the base of
/// its structures (<see cref="HeightAt"/>) and written to the heightfield (<see cref="ShapeColumn"/>).
///
/// The ground itself is <see cref="PoiGround"/>. This feature adds the planted trees, the blocks, the
/// glow of its props' flames, and the props, chests, spawners, bosses and resources it places.
/// </summary>
public sealed class PoiFeature : WorldFeature, IIslandFeature
{
    /// <summary>
    /// Width of the band past the content reach over which the shaped ground eases back to the
    /// land; it widens the ground's extent passed to PoiGround.
    /// </summary>
    private const int TaperBand = 22;
    /// <summary>
    /// Caps the climb in StandsAt, so a column stacked with the site's blocks returns at most this
    /// many cells above its floor.
    /// </summary>
    private const int MaxStand = 64;
    private readonly ITerrainSampler _terrain;
    private readonly RectI _bounds;
    private readonly HashSet<(int, int)> _trees;
    private readonly HashSet<(int, int)> _blockFootprint;
    private readonly PoiGround _ground;
    /// <summary>
    /// World cells of the blueprint's non-air blocks, offset one above GroundY as Stamp writes
    /// them; StandsAt climbs through these.
    /// </summary>
    private readonly HashSet<(int, int, int)> _blocks;
    /// <summary>
    /// Lifted buildings stand on their own base, so FloorAt skips them and falls back to the shaped
    /// ground under them.
    /// </summary>
    private readonly List<(RectI Area, int Base, bool Lifted)> _buildingFloors;

    public PoiBlueprint Blueprint { get; }
    public int SiteX { get; }
    public int SiteZ { get; }
    /// <summary>
    /// The site never ranks below the ring it stands in: a tier 1 blueprint placed in a tier 3 ring
    /// reports 3.
    /// </summary>
    public int Tier => Math.Max(Blueprint.Tier, WorldRings.TierAt(SiteX, SiteZ));

    public int GroundY { get; }

    /// <summary>
    /// The buildings planted on this site, each standing on its own base; null until the site is
    /// planted into the world.
    /// </summary>
    public List<StructureFeature>? StructureBase { get; internal set; }

    public bool DrewItsLine => _ground.Loop != null;
    public int ContentReach { get; }

    /// <summary>
    /// Whether the blueprint covers this column: one of its blocks, or the footprint of one of its buildings.
    /// </summary>
    public bool Built(int wx, int wz) =>
        _blockFootprint.Contains((wx, wz)) || _buildingFloors.Any(b => b.Area.Contains(wx, wz));

    /// <summary>The ground this site is shaped to.</summary>
    internal PoiGround Ground => _ground;
    internal int SeaLevel => _terrain.SeaLevel;

    public PoiFeature(PoiBlueprint blueprint, int siteX, int siteZ, int groundY, ITerrainSampler terrain,
        int? buildingLevel = null, bool smooth = false, (int X, int Z)? openSide = null)
    {
        Blueprint = blueprint;
        SiteX = siteX;
        SiteZ = siteZ;
        GroundY = groundY;
        _terrain = terrain;
        ContentReach = blueprint.Reach();
        
        // Trees keep only their column; a tree column overrides the tree ban in ShapeColumn.
        _trees = blueprint.Trees.Select(c => (SiteX + c.X, SiteZ + c.Z)).ToHashSet();
        // Includes air cells, so an authored air block still pins its column to GroundY and counts
        // as built.
        _blockFootprint = blueprint.Blocks.Select(c => (siteX + c.X, siteZ + c.Z)).ToHashSet();
        _blocks = [];
        foreach (var c in blueprint.Blocks)
            if (c.Block != BlockType.Air)
                _blocks.Add((SiteX + c.X, groundY + 1 + c.Y, SiteZ + c.Z));

        var biome = terrain.NaturalBiome(SiteX, SiteZ);
        var style = BuildStyle.ForBiome(biome);
        // The ground reaches TaperBand past the content, so the site's bounds are the ground's
        // extent, not the blueprint's reach.
        _ground = new PoiGround(blueprint, SiteX, SiteZ, groundY, terrain, style, ContentReach + TaperBand, buildingLevel,
            smooth, openSide);
        _bounds = _ground.Extent;

        // Each building's footprint, with the level it stands on and whether it is lifted onto its own base.
        _buildingFloors = [];
        foreach (var b in blueprint.Buildings)
        {
            var prefab = StructureLibrary.Prefab(b.Structure, style);
            if (prefab == null)
                continue;

            var wx = SiteX + b.X;
            var wz = SiteZ + b.Z;
            var (minX, minZ, sizeX, sizeZ) = StructureFeature.Anchor(wx, wz, prefab.SizeX, prefab.SizeZ, b.Rotation);
            // A building with Lift of zero or null counts as grounded, and FloorAt then lets it
            // set the floor inside its footprint.
            _buildingFloors.Add((new RectI(minX, minZ, minX + sizeX - 1, minZ + sizeZ - 1), BuildingBase(b), Lifted: b.Lift is > 0));
        }
    }

    /// <summary>
    /// A building's base: lifted, it stands that far above the site's ground; otherwise it stands on the
    /// shaped ground at its column.
    /// </summary>
    public int BuildingBase(PoiBuilding building) =>
        building.Lift is { } lift ? GroundY + lift : HeightAt(SiteX + building.X, SiteZ + building.Z);

    public override RectI Bounds => _bounds;
    public override string Name => Blueprint.Name.Length > 0 ? Blueprint.Name : "Point of Interest";

    /// <summary>
    /// The authored ground a column stands on: the site's ground laid over the land's natural height.
    /// </summary>
    public int HeightAt(int wx, int wz) => _ground.HeightAt(wx, wz, _terrain.NaturalHeight(wx, wz));

    /// <summary>
    /// The first open cell above this column's floor, climbing past the site's own blocks (at most
    /// <see cref="MaxStand"/> of them).
    /// </summary>
    public int StandsAt(int wx, int wz)
    {
        var floor = FloorAt(wx, wz) + 1;
        // Empty-bodied loop: steps up while the cell is one of the site's blocks, stopping after
        // MaxStand cells even if blocks continue.
        for (var n = floor + MaxStand; floor < n && _blocks.Contains((wx, floor, wz)); floor++) ;
        return floor;
    }

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (!_bounds.Contains(wx, wz))
            return false;
        // A claimed or river column is left as it was shaped.
        if (shape.Claimed || shape.River)
            return false;
        // Shaping stops at or below sea level so the site never raises ground out of the water.
        if (shape.Height <= _terrain.SeaLevel)
            return false; // at or below the sea: left as it is

        var tree = _trees.Contains((wx, wz));
        // Squared distance in long: with a reach of 50 this compares against 2500 without the
        // product overflowing int.
        var contentReach = Distance2ToSite(wx, wz) <= (long)ContentReach * ContentReach;
        if (tree)
        {
            // a tree the blueprint plants here
            shape.TreesBanned = false;
            shape.PlantTree = true;
        }
        else if (contentReach || _blockFootprint.Contains((wx, wz)) || _ground.OnWallGround(wx, wz))
        {
            shape.TreesBanned = true;
        }
        
        // Rise/descend to meet the authored ground, cut or fill: leave it as is if nothing to change.
        var height = _blockFootprint.Contains((wx, wz))
            ? Math.Max(GroundY, _terrain.SeaLevel + 1)
            : Math.Max(_ground.HeightAt(wx, wz, shape.Height), _terrain.SeaLevel + 1);
        var terrainChanged = height != shape.Height;
        shape.Height = height;

        // A column counts as shaped when a tree is planted, it lies within the content reach, or
        // its height moved, even if nothing else changed.
        return tree || contentReach || terrainChanged;
    }

    private long Distance2ToSite(int wx, int wz) =>
        (long)(wx - SiteX) * (wx - SiteX) + (long)(wz - SiteZ) * (wz - SiteZ);

    /// <summary>What this site's buildings stand on (<c>ShapeColumn</c> above), and where the open skirt falls to the land.</summary>
    internal const int JoinedFloorY0 = 1;

    /// <summary>Writes the blueprint's blocks into the chunk, then a glow into every open cell where one
    /// of its props' flames burns (<see cref="Flames"/>).</summary>
    public override void Stamp(Chunk chunk)
    {
        // 32 is the chunk edge; these two tests skip chunks wholly outside the site's bounds on X
        // and Z.
        if (chunk.OriginX > _bounds.MaxX || chunk.OriginX + 32 <= _bounds.MinX)
            return;
        if (chunk.OriginZ > _bounds.MaxZ || chunk.OriginZ + 32 <= _bounds.MinZ)
            return;

        foreach (var b in Blueprint.Blocks)
        {
            var wx = SiteX + b.X;
            var wy = GroundY + 1 + b.Y;
            var wz = SiteZ + b.Z;
            var lx = wx - chunk.OriginX;
            var ly = wy - chunk.OriginY;
            var lz = wz - chunk.OriginZ;
            // The uint cast folds negative offsets into large values, so one comparison rejects
            // cells on either side of the chunk.
            if ((uint)lx >= 32 || (uint)ly >= 32 || (uint)lz >= 32)
                continue;
            // Air is written too, carving the blueprint's open cells out of whatever the terrain
            // put there.
            chunk.Raw[Chunk.Index(lx, ly, lz)] = b.Block == BlockType.Air ? BlockType.Air : b.Block;
        }

        foreach (var (fx, fy, fz) in Flames())
        {
            var lx = fx - chunk.OriginX;
            var ly = fy - chunk.OriginY;
            var lz = fz - chunk.OriginZ;
            if ((uint)lx >= 32 || (uint)ly >= 32 || (uint)lz >= 32)
                continue;
            var index = Chunk.Index(lx, ly, lz);
            // Glow only fills open cells, so a flame never replaces a block the site or terrain
            // placed.
            if (chunk.Raw[index] == BlockType.Air)
                chunk.Raw[index] = BlockType.Glow;
        }
    }

    private (int, int, int)[]? _flames;

    /// <summary>The solid a column stands on: the site's ground under its blocks, a grounded building's
    /// floor inside its footprint, otherwise the shaped ground.</summary>
    private int FloorAt(int wx, int wz)
    {
        if (_blockFootprint.Contains((wx, wz)))
            return GroundY;
        foreach (var (area, lift, lifted) in _buildingFloors)
            if (!lifted && area.Contains(wx, wz))
                return lift;
        return HeightAt(wx, wz);
    }

    /// <summary>The cells where this site's props glow in the open air (<see cref="DungeonFeature.OpenAirGlow"/>).</summary>
    public IReadOnlyList<(int, int, int)> Flames()
    {
        // Flames are cached on first call; the list depends only on the blueprint and the shaped
        // ground.
        if (_flames != null)
            return _flames;
        var flames = new List<(int, int, int)>();
        foreach (var p in Blueprint.Props)
        {
            var glow = DungeonFeature.OpenAirGlow(p.AssetId, p.Rotation);
            if (glow.Count == 0)
                continue;
            var wx = SiteX + p.X;
            var wz = SiteZ + p.Z;
            // Flames sit relative to the prop's standing cell, so a prop on a block stack glows
            // above the stack.
            var baseY = StandsAt(wx, wz);
            foreach (var (dx, dy, dz) in glow)
                flames.Add((wx + dx, baseY + dy, wz + dz));
        }
        return _flames = flames.ToArray();
    }

    /// <summary>
    /// The props, free-standing chests and growing resources this site places.
    /// </summary>
    public List<DungeonFeature.DungeonProp> Props()
    {
        var list = new List<DungeonFeature.DungeonProp>();
        foreach (var p in Blueprint.Props)
            list.Add(new(p.AssetId, SiteX + p.X + 0.5f, StandsAt(SiteX + p.X, SiteZ + p.Z), SiteZ + p.Z + 0.5f,
                -1, p.Rotation, ResourceIndex: -1));
        for (var i = 0; i < Blueprint.Chests.Count; i++)
        {
            var ch = Blueprint.Chests[i];
            // A chest inside a building is not placed as a free-standing prop.
            if (ch.InteriorBuilding != null)
                continue;
            list.Add(new(ch.Asset.Length > 0 ? ch.Asset : "loot_chest_common",
                SiteX + ch.X + 0.5f, StandsAt(SiteX + ch.X, SiteZ + ch.Z), SiteZ + ch.Z + 0.5f, i,
                ch.Rotation, ResourceIndex: -1));
        }
        // A gathering spot is placed only where it grows, and carries its index as its spot.
        for (var i = 0; i < Blueprint.Resources.Count; i++)
        {
            var s = Blueprint.Resources[i];
            if (Grows(s))
            {
                var p = ResourceWorld(s);
                // A flax stalk takes its rotation from its column; everything else faces the default way.
                var rotation = s.Kind == ResourceKind.Flax && !s.RingOre ? (SiteX + s.X) * 7 + (SiteZ + s.Z) * 13 & 3 : 0;
                list.Add(new(s.AssetFor(SiteX, SiteZ), p.X, p.Y, p.Z, -1, Rotation: rotation, ResourceIndex: i));
            }
        }
        return list;
    }

    /// <summary>Where one of this site's spawners stands in the world.</summary>
    public (float X, float Y, float Z) SpawnerWorld(PoiSpawner spawner) =>
        new(SiteX + spawner.X + 0.5f, StandsAt(SiteX + spawner.X, SiteZ + spawner.Z) + spawner.Rise, SiteZ + spawner.Z + 0.5f);

    /// <summary>
    /// Where an authored boss stands: two and a half blocks from its building's door, raised by that
    /// building's lift, or at its own column when it has no door (<see cref="BossDoor"/>).
    /// </summary>
    public Vector3 BossWorld(PoiBoss boss)
    {
        if (BossDoor(boss) is { } door)
        {
            var (pad, sign) = door;
            var x = pad.X + sign.X * 2.5f;
            var z = pad.Z + sign.Z * 2.5f;
            // An out-of-range or negative building index, or a negative lift, adds no height.
            var lift = boss.Building is { } i && i >= 0 && i < Blueprint.Buildings.Count
                ? Math.Max(0, Blueprint.Buildings[i].Lift ?? 0)
                : 0;
            // The standing cell is taken at the floored column under the point 2.5 blocks out from
            // the door.
            return new(x, StandsAt((int)MathF.Floor(x), (int)MathF.Floor(z)) + lift, z);
        }
        return new(SiteX + boss.X + 0.5f, StandsAt(SiteX + boss.X, SiteZ + boss.Z) + boss.Rise, SiteZ + boss.Z + 0.5f);
    }

    /// <summary>The door of a boss's building (see <see cref="BossWorld"/>); null for a boss with no building.</summary>
    public (Vector3 pad, Vector3 sign)? BossDoor(PoiBoss boss) =>
        boss.Building is { } i ? BuildingDoor(Blueprint, i, SiteX, SiteZ, BuildStyle.ForBiome(_terrain.NaturalBiome(SiteX, SiteZ))) : null;

    /// <summary>
    /// The centre of a blueprint building's door cell and the direction it faces; null when the index is
    /// out of range, the building has no prefab, or the prefab has no door.
    /// </summary>
    public static (Vector3 pad, Vector3 sign)? BuildingDoor(PoiBlueprint blueprint, int index, int siteX, int siteZ, BuildStyle style)
    {
        if (index < 0 || index >= blueprint.Buildings.Count)
            return null;
        var building = blueprint.Buildings[index];
        var prefab = StructureLibrary.Prefab(building.Structure, style);
        if (prefab == null)
            return null;
        var (minX, minZ, _, _) = StructureFeature.Anchor(siteX + building.X, siteZ + building.Z, prefab.SizeX, prefab.SizeZ, building.Rotation);
        if (StructureFeature.DoorWorld(prefab, minX, minZ, building.Rotation) is not { } door)
            return null;
        // The door's Y is zero here; callers supply the height, as BossWorld does through
        // StandsAt.
        return (new Vector3(door.Item1 + 0.5f, 0f, door.Item2 + 0.5f), new Vector3(door.Item3, 0f, door.Item4));
    }

    /// <summary>
    /// Where a chest stands: on its furniture cell when it sits inside a building, otherwise at its column.
    /// </summary>
    public (float X, float Y, float Z) ChestWorld(PoiChest chest)
    {
        // Falls through to the open-column placement when the index is out of range or the
        // furniture cell is not found.
        if (chest.InteriorBuilding is { } bi && bi >= 0 && bi < Blueprint.Buildings.Count)
        {
            var building = Blueprint.Buildings[bi];
            if (Belnozo.Items.BuildingDesign.ResolveDesign(building.Structure) is { } plan
                && chest.InteriorLocalX is { } lx && chest.InteriorLocalZ is { } lz
                && building.Furniture.FirstOrDefault(f => f.X == lx && f.Z == lz) is { } cell)
                return (SiteX + chest.X + 0.5f, BuildingBase(building) + 1 + Belnozo.Entities.BuildingFurniture.StandY(plan, cell),
                    SiteZ + chest.Z + 0.5f);
        }
        return (SiteX + chest.X + 0.5f, StandsAt(SiteX + chest.X, SiteZ + chest.Z), SiteZ + chest.Z + 0.5f);
    }

    /// <summary>
    /// Where a resource spot stands: on the first open cell above the site's ground at its column.
    /// </summary>
    public Vector3 ResourceWorld(PoiResource spot) => new(SiteX + spot.X + 0.5f, StandsAt(SiteX + spot.X, SiteZ + spot.Z), SiteZ + spot.Z + 0.5f);

    /// <summary>
    /// Whether this spot's prop stands: flax (not ring ore) only away from rivers and above the sea;
    /// every other spot always.
    /// </summary>
    public bool Grows(PoiResource spot) => spot.Kind != ResourceKind.Flax || spot.RingOre
        || _grows.GetOrAdd(spot, static (s, self) =>
        {
            var (wx, wz) = (self.SiteX + s.X, self.SiteZ + s.Z);
            return !self._terrain.RiverWithin(wx, wz, 1.5f) && self._terrain.NaturalHeight(wx, wz) > self._terrain.SeaLevel;
        }, this);

    /// <summary>
    /// Concurrent because Grows can be asked from several threads at once.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<PoiResource, bool> _grows = new(ReferenceEqualityComparer.Instance);
}
