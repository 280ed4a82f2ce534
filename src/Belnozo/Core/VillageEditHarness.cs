using System.Text;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// A village stood for the village-edit and mayor checks: a world generated from a seed, one of
/// the villages nearest its origin with a layout pinned on it (a library layout by its id, or one
/// handed in), and the ways to read it back - its ground, its blocks, the list of the buildings it
/// stands - and to compare and hash what was read.
/// </summary>
public static class VillageEditHarness
{
    /// <summary>How many planner cells round the origin the villages are sought in.</summary>
    private const int SearchCells = 6;

    /// <summary>The key prefix that keeps the harness's pinned layouts apart from the library's and the title's.</summary>
    private const string PinPrefix = "harness:";

    /// <summary>One village stood: the world it stands in and its site as the world hands it.</summary>
    public sealed class Standing
    {
        public required TerrainGenerator Generator { get; init; }
        public required SettlementSite Site { get; init; }

        /// <summary>The key the village's layout is pinned under; null where the world drew it itself.</summary>
        public string? PinnedKey { get; init; }
    }

    /// <summary>
    /// Stands the <paramref name="commerce"/>-th village nearest the origin of a world of this seed
    /// (the nearest first), with the library layout named <paramref name="rules"/> pinned on it, or
    /// the layout handed in; with neither, the world draws the village itself. A
    /// <paramref name="banner"/> is the name the village stands under in place of its own. Null
    /// where the world has no such village or the library no such layout.
    /// </summary>
    public static Standing? Stand(int seed, string? rules = null, int commerce = 0, SettlementLayout? layout = null,
        string? banner = null)
    {
        if (commerce < 0) return null;
        var generator = new TerrainGenerator(seed);
        var near = new List<SettlementSite>();
        generator.Settlements.Collect(0, 0, SearchCells, near);
        var ground = near.Where(s => !s.IsSky)
            .DistinctBy(s => (s.X, s.Z))
            .OrderBy(s => (long)s.X * s.X + (long)s.Z * s.Z)
            .ThenBy(s => s.X).ThenBy(s => s.Z)
            .ToList();
        if (commerce >= ground.Count) return null;
        SettlementSite site = ground[commerce];

        SettlementLayout? pinned = layout
            ?? (rules is null ? null : SettlementLayouts.All.FirstOrDefault(l => string.Equals(l.Id, rules, StringComparison.Ordinal)));
        if (rules is not null && pinned is null) return null;
        if (pinned is not null)
        {
            string key = PinPrefix + pinned.Id;
            SettlementLayouts.RegisterPinned(key, pinned);
            // Within one column: only this village takes the layout.
            generator.Settlements.PinLayout(site.X, site.Z, 1, key);
            site = generator.Settlements.Handed(site);
        }
        if (banner is not null) site = site with { Name = banner };
        return new Standing { Generator = generator, Site = site, PinnedKey = pinned is null ? null : PinPrefix + pinned.Id };
    }

    /// <summary>The columns the village's own features cover: its ground, streets, walls and buildings.</summary>
    public static RectI GroundOf(TerrainGenerator generator, SettlementSite site)
    {
        int reach = float.IsFinite(site.KeepOut) ? (int)MathF.Ceiling(site.KeepOut) : site.Radius * 2;
        var found = new List<WorldFeature>();
        generator.Features.Collect(new RectI(site.X - reach, site.Z - reach, site.X + reach, site.Z + reach), found);
        RectI ground = new(site.X, site.Z, site.X, site.Z);
        foreach (var feature in found)
        {
            if (feature.Village != (site.X, site.Z)) continue;
            RectI b = feature.Bounds;
            if (b.MinX > b.MaxX || b.MinZ > b.MaxZ) continue;
            ground = new RectI(Math.Min(ground.MinX, b.MinX), Math.Min(ground.MinZ, b.MinZ),
                Math.Max(ground.MaxX, b.MaxX), Math.Max(ground.MaxZ, b.MaxZ));
        }
        return ground;
    }

    /// <summary>
    /// Every building planned on the ground, one line each - its structure, its origin corner,
    /// its turn and its floor - in a fixed order, so two worlds' villages compare as text.
    /// </summary>
    public static string Buildings(TerrainGenerator generator, SettlementSite site, RectI ground)
    {
        var found = new List<WorldFeature>();
        generator.Features.Collect(ground, found);
        var lines = found.OfType<StructureFeature>()
            .Distinct()
            .Select(b => $"{b.Name}@{b.OriginX},{b.OriginZ} r{b.Rotation & 3} y{b.GroundY}")
            .Order(StringComparer.Ordinal);
        return string.Join('\n', lines);
    }

    /// <summary>The generated blocks of every chunk over the area between two heights, by chunk.</summary>
    public static Dictionary<ChunkPos, BlockType[]> Read(TerrainGenerator generator, RectI area, int floor, int ceiling)
    {
        var blocks = new Dictionary<ChunkPos, BlockType[]>();
        for (int cz = VoxelWorld.FloorDiv(area.MinZ, Chunk.Size); cz <= VoxelWorld.FloorDiv(area.MaxZ, Chunk.Size); cz++)
            for (int cx = VoxelWorld.FloorDiv(area.MinX, Chunk.Size); cx <= VoxelWorld.FloorDiv(area.MaxX, Chunk.Size); cx++)
                for (int cy = VoxelWorld.FloorDiv(floor, Chunk.Size); cy <= VoxelWorld.FloorDiv(ceiling, Chunk.Size); cy++)
                {
                    var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                    generator.Generate(chunk);
                    blocks[chunk.Pos] = (BlockType[])chunk.Raw.Clone();
                }
        return blocks;
    }

    /// <summary>How many voxels, and which columns, differ between two reads; a chunk one read lacks is air.</summary>
    public static (int Voxels, HashSet<(int X, int Z)> Columns) Diff(Dictionary<ChunkPos, BlockType[]> a, Dictionary<ChunkPos, BlockType[]> b)
    {
        int voxels = 0;
        var columns = new HashSet<(int X, int Z)>();
        foreach (var pos in a.Keys.Union(b.Keys))
        {
            a.TryGetValue(pos, out var left);
            b.TryGetValue(pos, out var right);
            for (int i = 0; i < Chunk.Volume; i++)
            {
                BlockType l = left?[i] ?? BlockType.Air, r = right?[i] ?? BlockType.Air;
                if (l == r) continue;
                voxels++;
                int x = i % Chunk.Size, z = i / Chunk.Size % Chunk.Size;
                columns.Add((pos.X * Chunk.Size + x, pos.Z * Chunk.Size + z));
            }
        }
        return (voxels, columns);
    }

    /// <summary>A read's fingerprint: FNV-1a over its chunks in order and every block in them.</summary>
    public static ulong Hash(Dictionary<ChunkPos, BlockType[]> blocks)
    {
        ulong h = 0xCBF29CE484222325UL;
        foreach (var (pos, data) in blocks.OrderBy(p => p.Key.X).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.Z))
        {
            foreach (int v in new[] { pos.X, pos.Y, pos.Z })
                h = Mix(h, (ulong)(uint)v);
            foreach (BlockType block in data)
                h = Mix(h, (ulong)block);
        }
        return h;
    }

    /// <summary>A text's fingerprint: FNV-1a over its UTF-8 bytes.</summary>
    public static ulong HashText(string text)
    {
        ulong h = 0xCBF29CE484222325UL;
        foreach (byte b in Encoding.UTF8.GetBytes(text))
            h = Mix(h, b);
        return h;
    }

    private static ulong Mix(ulong h, ulong value)
    {
        h ^= value;
        return h * 0x00000100000001B3UL;
    }
}
