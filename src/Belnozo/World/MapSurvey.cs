using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The country round a point read for the map, one cell every <see cref="Stride"/> voxels: each
/// cell's natural height in layers over the lowest ground, its cover block (the sea's own blue
/// where it is under water) and whether a tree stands there; the villages and places in it; and
/// the regions its biomes make, to be named.
/// </summary>
public sealed class MapSurvey
{
    private readonly TerrainGenerator _generator;
    private readonly int[] _top;
    private readonly BlockType[] _cover;
    private readonly bool[] _tree;
    private readonly Biome[] _biome;

    /// <summary>The block the map paints the sea in.</summary>
    public const BlockType SeaCover = BlockType.WoolBlue;

    public MapSurvey(TerrainGenerator generator, int centreX, int centreZ, int span, int stride)
    {
        _generator = generator;
        Cells = Math.Max(1, span);
        Stride = Math.Max(1, stride);
        CentreX = centreX;
        CentreZ = centreZ;
        OriginX = centreX - Cells * Stride / 2;
        OriginZ = centreZ - Cells * Stride / 2;
        // A coarse survey climbs in coarse steps too, so a mountain does not tower over the plate.
        VerticalStride = Math.Max(1, Stride / 4);

        int count = Cells * Cells;
        var heights = new int[count];
        var inks = new CellInk[count];
        _biome = new Biome[count];
        _tree = new bool[count];
        Parallel.For(0, Cells, cz =>
        {
            for (int cx = 0; cx < Cells; cx++)
            {
                int wx = OriginX + cx * Stride, wz = OriginZ + cz * Stride;
                int i = cx + cz * Cells;
                heights[i] = generator.NaturalHeight(wx, wz);
                _biome[i] = generator.GetBiome(wx, wz);
                inks[i] = InkCell(generator, wx, wz, Stride);
                _tree[i] = !inks[i].Sea && !inks[i].Lake && inks[i].Cover != RoadCover
                    && TreeChance(_biome[i]) > Noise(wx, wz);
            }
        });
        int sea = generator.SeaLevel;
        BaseY = Math.Min(sea, heights.Min());
        int highest = Math.Max(sea, inks.Max(ink => ink.Shown));
        Layers = (highest - BaseY) / VerticalStride + 1;
        _top = new int[count];
        _cover = new BlockType[count];
        for (int i = 0; i < count; i++)
        {
            _top[i] = (inks[i].Shown - BaseY) / VerticalStride;
            _cover[i] = inks[i].Cover;
            if (inks[i].Lake) RiverCells++;
            else if (inks[i].Cover == RoadCover) RoadCells++;
        }
        Villages = FindVillages();
        Pois = FindPlaces();
        BiomeRegions = FindRegions();
        Buildings = Stride <= CloseStride ? FindBuildings() : [];
    }

    /// <summary>The coarsest stride the buildings are read at; a wider one steps over them.</summary>
    public const int CloseStride = 4;

    /// <summary>Cells across, on each side.</summary>
    public int Cells { get; }

    /// <summary>Voxels from one cell to the next.</summary>
    public int Stride { get; }

    /// <summary>The world column of cell (0, 0).</summary>
    public int OriginX { get; }
    public int OriginZ { get; }

    /// <summary>The world column the survey was taken round.</summary>
    public int CentreX { get; }
    public int CentreZ { get; }

    /// <summary>Cells inked as fresh water, rivers and lakes alike.</summary>
    public int RiverCells { get; }

    /// <summary>Cells inked as road.</summary>
    public int RoadCells { get; }

    /// <summary>The world height of layer 0.</summary>
    public int BaseY { get; }

    /// <summary>Voxels of height a layer stands for.</summary>
    public int VerticalStride { get; }

    /// <summary>Layers from the lowest ground to the highest.</summary>
    public int Layers { get; }

    /// <summary>The villages in the survey: their cell, their tier and their name.</summary>
    public IReadOnlyList<(int X, int Z, int Tier, string Name)> Villages { get; }

    /// <summary>The places in the survey: their cell, name and mark, what is gathered there and which creatures live there, and their tier.</summary>
    public IReadOnlyList<(int X, int Z, string Name, PoiIcon Icon, IReadOnlyList<ResourceKind> Resources, IReadOnlyList<string> Creatures, int Tier)> Pois { get; }

    /// <summary>
    /// The buildings in a close survey (<see cref="CloseStride"/> or finer), a column a cell: the
    /// world column, how high its roof stands and what the roof is built of. Empty in a coarser one.
    /// </summary>
    public IReadOnlyList<(int Wx, int Wz, int Height, BlockType Block)> Buildings { get; }

    /// <summary>The lens islands that hang over the survey.</summary>
    public int IslandCount
    {
        get
        {
            var isles = new List<SkyIsle>();
            _generator.Isles.Near(new RectI(OriginX, OriginZ, OriginX + Cells * Stride - 1, OriginZ + Cells * Stride - 1), isles);
            return isles.Count;
        }
    }

    /// <summary>Whether a lens island hangs over the cell, and its top and underside.</summary>
    public bool IsleAt(int cx, int cz, out int top, out int bottom)
    {
        top = bottom = -1;
        var (wx, wz) = WorldOf(cx, cz);
        return Inside(cx, cz) && _generator.Isles.Span(wx, wz, out top, out bottom);
    }

    /// <summary>The regions the biomes make, each named over its middle cell.</summary>
    public IReadOnlyList<(string Name, int X, int Z)> BiomeRegions { get; }

    private bool Inside(int cx, int cz) => cx >= 0 && cz >= 0 && cx < Cells && cz < Cells;

    /// <summary>The cell's top in layers over <see cref="BaseY"/>; the sea's surface where it is under water.</summary>
    public int TopAt(int cx, int cz) => Inside(cx, cz) ? _top[cx + cz * Cells] : 0;

    /// <summary>The block the cell's top is painted in.</summary>
    public BlockType CoverAt(int cx, int cz) => Inside(cx, cz) ? _cover[cx + cz * Cells] : BlockType.Air;

    /// <summary>Whether a tree stands on the cell.</summary>
    public bool TreeAt(int cx, int cz) => Inside(cx, cz) && _tree[cx + cz * Cells];

    /// <summary>The cell's biome.</summary>
    public Biome BiomeOfCell(int cx, int cz) => Inside(cx, cz) ? _biome[cx + cz * Cells] : Biome.Ocean;

    /// <summary>The world column a cell stands for.</summary>
    public (int X, int Z) WorldOf(int cx, int cz) => (OriginX + cx * Stride, OriginZ + cz * Stride);

    private (int X, int Z) CellOf(int wx, int wz) =>
        (VoxelWorld.FloorDiv(wx - OriginX, Stride), VoxelWorld.FloorDiv(wz - OriginZ, Stride));

    // The villages whose sites fall in the survey.
    private List<(int X, int Z, int Tier, string Name)> FindVillages()
    {
        var sites = new List<SettlementSite>();
        int reach = (int)Math.Ceiling(Cells * Stride / 2.0 / SettlementSites.CellSize) + 1;
        _generator.Settlements.Collect(FeaturePlanner.CellOf(CentreX), FeaturePlanner.CellOf(CentreZ), reach, sites);
        var villages = new List<(int X, int Z, int Tier, string Name)>();
        foreach (var site in sites)
        {
            var (cx, cz) = CellOf(site.X, site.Z);
            if (!Inside(cx, cz)) continue;
            villages.Add((cx, cz, WorldRings.Count == 0 ? 1 : WorldRings.TierAt(site.X, site.Z), site.Name));
        }
        return villages;
    }

    // The places the planner puts in the survey, with what they yield.
    private List<(int X, int Z, string Name, PoiIcon Icon, IReadOnlyList<ResourceKind> Resources, IReadOnlyList<string> Creatures, int Tier)> FindPlaces()
    {
        var features = new List<WorldFeature>();
        _generator.Features.Collect(new RectI(OriginX, OriginZ, OriginX + Cells * Stride - 1, OriginZ + Cells * Stride - 1), features);
        var places = new List<(int, int, string, PoiIcon, IReadOnlyList<ResourceKind>, IReadOnlyList<string>, int)>();
        foreach (var poi in features.OfType<PoiFeature>())
        {
            var (cx, cz) = CellOf(poi.SiteX, poi.SiteZ);
            if (!Inside(cx, cz)) continue;
            var creatures = poi.Blueprint.Spawners.Select(s => s.Mob).Distinct().ToList();
            places.Add((cx, cz, poi.Name, poi.Blueprint.Icon, ResourcesOf(poi.Blueprint, poi.SiteX, poi.SiteZ), creatures, poi.Tier));
        }
        return places;
    }

    // The roofs of the buildings planned in the survey: each building stamped into scratch chunks
    // and every survey column over its footprint read from the top down.
    private List<(int Wx, int Wz, int Height, BlockType Block)> FindBuildings()
    {
        var features = new List<WorldFeature>();
        _generator.Features.Collect(new RectI(OriginX, OriginZ, OriginX + Cells * Stride - 1, OriginZ + Cells * Stride - 1), features);
        var roofs = new List<(int, int, int, BlockType)>();
        foreach (var building in features.OfType<StructureFeature>().Distinct())
        {
            var area = building.Footprint;
            int y0 = Math.Max(0, building.GroundY - 2), y1 = Math.Min(VoxelWorld.Height - 1, building.GroundY + building.Prefab.SizeY + 2);
            var chunks = new Dictionary<(int, int, int), Chunk>();
            Chunk ChunkAt(int cx, int cy, int cz)
            {
                if (chunks.TryGetValue((cx, cy, cz), out var chunk)) return chunk;
                chunk = new Chunk(new ChunkPos(cx, cy, cz));
                building.Stamp(chunk);
                return chunks[(cx, cy, cz)] = chunk;
            }
            for (int cz = 0; cz < Cells; cz++)
                for (int cx = 0; cx < Cells; cx++)
                {
                    var (wx, wz) = WorldOf(cx, cz);
                    if (!area.Contains(wx, wz)) continue;
                    for (int y = y1; y >= y0; y--)
                    {
                        var chunk = ChunkAt(VoxelWorld.FloorDiv(wx, Chunk.Size), y / Chunk.Size, VoxelWorld.FloorDiv(wz, Chunk.Size));
                        var block = chunk.Get(wx - chunk.OriginX, y - chunk.OriginY, wz - chunk.OriginZ);
                        if (block == BlockType.Air || !Blocks.IsOpaque(block)) continue;
                        roofs.Add((wx, wz, y, block));
                        break;
                    }
                }
        }
        return roofs;
    }

    /// <summary>
    /// What is gathered at a place of this blueprint standing at (<paramref name="x"/>, <paramref name="z"/>):
    /// each kind once, in the kinds' own order; a ring pit yields the ore of the ring it stands in.
    /// </summary>
    public static IReadOnlyList<ResourceKind> ResourcesOf(PoiBlueprint blueprint, int x = 0, int z = 0)
    {
        var kinds = new SortedSet<ResourceKind>();
        foreach (var node in blueprint.Resources)
            kinds.Add(node.KindAt(x + node.X, z + node.Z));
        return [.. kinds];
    }

    /// <summary>
    /// What a biome gives up round (<paramref name="x"/>, <paramref name="z"/>): logs where its
    /// trees are wood, flax where wild flax grows, and the goods of every place that may stand
    /// there; each kind once, in the kinds' own order.
    /// </summary>
    public static IReadOnlyList<ResourceKind> BiomeResources(Biome biome, int x, int z, PoiDatabase pois)
    {
        var kinds = new SortedSet<ResourceKind>();
        var info = Biomes.Get(biome);
        if (info.TreeDensity > 0f && info.Shape != TreeShape.None && info.Trunk is BlockType.Wood or BlockType.PineWood)
            kinds.Add(ResourceKind.Wood);
        if (Entities.WildFlax.Grows(biome, biome))
            kinds.Add(ResourceKind.Flax);
        foreach (var place in PoiPlacementSource.CanStand(pois, x, z, biome))
            kinds.UnionWith(ResourcesOf(place, x, z));
        return [.. kinds];
    }

    // The biomes' connected regions, each named over the cell nearest its middle.
    private List<(string Name, int X, int Z)> FindRegions()
    {
        var regions = new List<(string, int, int)>();
        var seen = new bool[Cells * Cells];
        // A region smaller than this many cells is a patch, not a place with a name.
        int least = Math.Max(4, Cells * Cells / 400);
        var queue = new Queue<(int, int)>();
        var members = new List<(int X, int Z)>();
        for (int start = 0; start < seen.Length; start++)
        {
            if (seen[start]) continue;
            var biome = _biome[start];
            members.Clear();
            queue.Enqueue((start % Cells, start / Cells));
            seen[start] = true;
            while (queue.Count > 0)
            {
                var (cx, cz) = queue.Dequeue();
                members.Add((cx, cz));
                foreach (var (nx, nz) in new[] { (cx + 1, cz), (cx - 1, cz), (cx, cz + 1), (cx, cz - 1) })
                {
                    if (!Inside(nx, nz) || seen[nx + nz * Cells] || _biome[nx + nz * Cells] != biome) continue;
                    seen[nx + nz * Cells] = true;
                    queue.Enqueue((nx, nz));
                }
            }
            if (members.Count < least || biome == Biome.Ocean) continue;
            double mx = members.Average(m => m.X), mz = members.Average(m => m.Z);
            var middle = members.MinBy(m => (m.X - mx) * (m.X - mx) + (m.Z - mz) * (m.Z - mz));
            regions.Add((NameOf(biome), middle.X, middle.Z));
        }
        return regions;
    }

    private static string NameOf(Biome biome) => biome switch
    {
        Biome.MegaMountains => "The High Mountains",
        Biome.WickedPlains => "The Wicked Plains",
        Biome.FloatingIslands => "The Floating Isles",
        _ => "The " + biome,
    };

    // The ground's cover by biome and height: snow on the peaks, sand on the shore.
    private static BlockType CoverOf(Biome biome, int height) => biome switch
    {
        Biome.Beach or Biome.Shallows => BlockType.Sand,
        Biome.Desert or Biome.Whitepan => BlockType.Sand,
        Biome.Glasswaste => BlockType.RedSand,
        Biome.Forest or Biome.Sporewood or Biome.Hollows => BlockType.GrassForest,
        Biome.Tundra or Biome.Rimefall => BlockType.Snow,
        Biome.Mountains or Biome.MegaMountains or Biome.Stormcrown => height > TerrainGenerator.Sea + 90 ? BlockType.Snow : BlockType.Stone,
        Biome.Ashpeaks => BlockType.Basalt,
        Biome.Scourlands or Biome.WickedPlains => BlockType.GrassPlainsDry,
        Biome.Ocean => SeaCover,
        _ => BlockType.GrassPlains,
    };

    /// <summary>
    /// What the map inks for one cell: its cover block, the height it is drawn at in voxels, and
    /// whether it is inked as the sea or as fresh water (a river or a lake).
    /// </summary>
    public readonly record struct CellInk(BlockType Cover, int Shown, bool Sea, bool Lake);

    /// <summary>The block the map paints fresh water in, rivers and lakes alike.</summary>
    public const BlockType FreshCover = BlockType.ClothBolt;

    /// <summary>The block the map paints a road in.</summary>
    public const BlockType RoadCover = BlockType.Cobble;

    /// <summary>
    /// The map's ink for the cell of <paramref name="stride"/> voxels round (<paramref name="x"/>,
    /// <paramref name="z"/>): fresh water where any river or lake lies in the cell, drawn at its
    /// surface and never under the sea's; else the sea where the ground is under it; else a road
    /// where one crosses the cell; else the biome's ground, drawn at its natural height.
    /// </summary>
    public static CellInk InkCell(TerrainGenerator generator, int x, int z, int stride)
    {
        int height = generator.NaturalHeight(x, z);
        if (IsWaterCell(generator, x, z, stride, out bool sea, out bool lake, out int surface))
        {
            return lake
                ? new CellInk(FreshCover, Math.Max(surface, generator.SeaLevel), false, true)
                : new CellInk(SeaCover, generator.SeaLevel, true, false);
        }
        if (generator.Plans && generator.Roads.RoadWithin(x + 0.5f, z + 0.5f, Math.Max(1, stride) / 2f))
            return new CellInk(RoadCover, height, false, false);
        return new CellInk(CoverOf(generator.GetBiome(x, z), height), height, false, false);
    }

    /// <summary>
    /// Whether the map inks the cell of <paramref name="stride"/> voxels round (<paramref name="x"/>,
    /// <paramref name="z"/>) as water: <paramref name="lake"/> where a river's or a lake's water
    /// lies anywhere in it, <paramref name="sea"/> where there is none and the ground at the
    /// point is under the sea. Fresh water wins, so a lake whose bed is under the sea is a lake.
    /// </summary>
    public static bool IsWaterCell(TerrainGenerator generator, int x, int z, int stride, out bool sea, out bool lake)
        => IsWaterCell(generator, x, z, stride, out sea, out lake, out _);

    private static bool IsWaterCell(TerrainGenerator generator, int x, int z, int stride, out bool sea, out bool lake, out int surface)
    {
        int half = Math.Max(1, stride) / 2;
        surface = -1;
        lake = false;
        if (generator.RiversIfReady() is { } network)
        {
            // The lake at the point itself gives the surface; else any lake cell in the square
            // does. Lake cells are 4 voxels wide, so a sample every 4 voxels meets each of them.
            int level = network.LakeLevel(x, z);
            for (int dz = -half; level < 0 && dz <= half; dz += 4)
                for (int dx = -half; level < 0 && dx <= half; dx += 4)
                    level = network.LakeLevel(x + dx, z + dz);
            if (level >= 0)
            {
                surface = level;
                lake = true;
            }
            else
            {
                // The grid lists a channel up to GridReach past its edge, so the square is read
                // in pieces whose corners lie within that reach of their middle: a channel's
                // edge nearer the middle than its corner is in the piece.
                int piece = Math.Min(Math.Max(1, stride), 32);
                float corner = piece / 2 * MathF.Sqrt(2f);
                for (int pz = -half + piece / 2; !lake && pz <= half; pz += piece)
                    for (int px = -half + piece / 2; !lake && px <= half; px += piece)
                    {
                        var sample = network.Sample(x + px, z + pz);
                        if (sample.Clearance >= 0f && sample.Clearance > corner) continue;
                        lake = true;
                        surface = sample.Surface;
                    }
            }
        }
        sea = !lake && generator.NaturalHeight(x, z) < generator.SeaLevel;
        return lake || sea;
    }

    private static float TreeChance(Biome biome) => biome switch
    {
        Biome.Forest or Biome.Sporewood => 0.45f,
        Biome.Plains or Biome.Hollows => 0.06f,
        Biome.Tundra or Biome.Mountains => 0.04f,
        _ => 0f,
    };

    // A steady hash of a column, 0 to 1.
    private static float Noise(int wx, int wz)
    {
        unchecked
        {
            uint h = (uint)wx * 0x27D4EB2Du ^ (uint)wz * 0x165667B1u;
            h ^= h >> 15;
            h *= 0x2C1B3C6Du;
            h ^= h >> 12;
            return (h & 0xFFFFFF) / (float)0x1000000;
        }
    }
}
