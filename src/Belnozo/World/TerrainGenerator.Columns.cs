using System.Buffers;
using System.Collections.Concurrent;
using Belnozo.World.Features;

namespace Belnozo.World;

public sealed partial class TerrainGenerator
{
    /// <summary>Columns shaped beyond a chunk's own on every side, so trees rooted next door reach in.</summary>
    internal const int PadMargin = 20;

    /// <summary>A pad's side: the chunk's 32 columns and the margin either side.</summary>
    internal const int PadSide = Chunk.Size + 2 * PadMargin;

    /// <summary>Blocks of the biome's filler under its surface.</summary>
    private const int FillerDepth = 3;

    /// <summary>Ground this high wears its biome's mantle whatever the climate.</summary>
    private const int SnowLine = 230;

    /// <summary>How many natural pads the chunk jobs keep, so a column's layers shape its ground once.</summary>
    private const int KeptPads = 48;

    private readonly ConcurrentDictionary<long, Lazy<NaturalShapes>> _pads = new();
    private readonly ConcurrentQueue<long> _padOrder = new();

    [ThreadStatic] private static List<WorldFeature>? _pointFeatures;

    /// <summary>
    /// Whether a claimed column wears a laid floor rather than its biome's own surface. A column
    /// left at the default (unset) surface counts as laid; an unclaimed column never does.
    /// </summary>
    public static bool Paved(in ColumnShape shape, BlockType natural) => shape.Claimed && shape.Surface != natural;

    /// <summary>
    /// One column as it will be laid: the natural ground, then every feature over it shaping it
    /// in turn. <paramref name="isleShape"/> is the sky isle's column over it, where the pad sits
    /// under an isle.
    /// </summary>
    internal void ShapeColumn(int wx, int wz, List<WorldFeature> features, RingsSnapshot rings, in IsleContext isle,
        out ColumnShape shape, out Biome biome, out ColumnShape isleShape)
    {
        NaturalColumn(wx, wz, rings, out shape, out biome);
        for (int i = 0; i < features.Count; i++)
        {
            var feature = features[i];
            var b = feature.Bounds;
            if (wx < b.MinX || wx > b.MaxX || wz < b.MinZ || wz > b.MaxZ) continue;
            feature.ShapeColumn(wx, wz, ref shape);
        }
        isleShape = default;
        if (isle.Present && Isles.Span(wx, wz, out int top, out int bottom))
        {
            isleShape = new ColumnShape
            {
                Height = top,
                Floor = bottom,
                Surface = isle.Sky.Surface,
                Filler = isle.Sky.Filler,
                WaterLevel = Sea,
            };
        }
    }

    /// <summary>The natural column, before any feature: ground, water, surface and what may grow.</summary>
    private void NaturalColumn(int wx, int wz, RingsSnapshot rings, out ColumnShape shape, out Biome biome)
    {
        var network = Network;
        int ground = CutHeight(network, wx, wz, rings);
        int chasm = ChasmCut(wx, wz, ground);
        int height = ground - chasm;
        int water = WaterSurface(network, wx, wz);
        bool lake = network != null && network.LakeLevel(wx, wz) >= 0;
        bool river = lake || (network != null && network.Sample(wx, wz).Clearance < 0f);
        int classed = height < Sea && river ? LandformHeight(wx, wz, rings) : ground;
        float temperature = GetTemperature(wx, wz), humidity = GetHumidity(wx, wz);
        biome = ClassifyBiome(classed, temperature, humidity, wx, wz);
        var info = Biomes.Get(biome);
        int level = water >= 0 ? water : Sea;
        bool wet = level > height;
        BlockType surface = info.Surface, filler = info.Filler;
        if (wet)
        {
            // Under water the ground is the stream's gravel, the sea's sand, or a lake's clay.
            surface = lake ? BlockType.Clay : river ? BlockType.Gravel : BlockType.Sand;
            filler = surface;
        }
        else if (biome == Biome.Beach)
        {
            surface = BlockType.Sand;
            filler = BlockType.Sand;
        }
        if (surface == BlockType.Air) surface = BlockType.Dirt;
        if (filler == BlockType.Air) filler = BlockType.Dirt;
        bool cold = biome is Biome.Tundra or Biome.Rimefall || temperature < -0.4f || height >= SnowLine;
        shape = new ColumnShape
        {
            Height = height,
            Surface = surface,
            Filler = filler,
            Mantle = cold && !wet ? info.Mantle : BlockType.Air,
            WaterLevel = level,
            River = river,
            Lake = lake,
            Chasm = chasm > 0,
            TreesBanned = wet || river,
            Strata = height >= MountainLine,
        };
        ShapeFarColumn(wx, wz, rings, ref shape);
        DressFarColumn(wx, wz, rings, in shape, ref biome);
    }

    /// <summary>Reshapes a column the far lands reach; left alone where they do not.</summary>
    partial void ShapeFarColumn(int wx, int wz, RingsSnapshot rings, ref ColumnShape shape);

    /// <summary>Plants a column of the far lands' plates as their dress says; left alone elsewhere.</summary>
    partial void DressFarColumn(int wx, int wz, RingsSnapshot rings, in ColumnShape shape, ref Biome biome);

    /// <summary>A column shaped by every planned feature over it.</summary>
    public ColumnShape ShapedColumn(int wx, int wz)
    {
        ShapedAt(wx, wz, out var shape, out _);
        return shape;
    }

    private void ShapedAt(int wx, int wz, out ColumnShape shape, out Biome biome)
    {
        var features = _pointFeatures ??= new List<WorldFeature>();
        features.Clear();
        features.AddRange(Features.At(wx, wz));
        var none = new IsleContext(false, default);
        ShapeColumn(wx, wz, features, WorldRings.Snapshot, in none, out shape, out biome, out _);
        features.Clear();
    }

    /// <summary>The ground as it will be laid, features and all: the top solid block's height.</summary>
    public int GetHeight(int wx, int wz) => ShapedColumn(wx, wz).Height;

    /// <summary>The biome the laid ground carries.</summary>
    public Biome GetBiome(int wx, int wz)
    {
        ShapedAt(wx, wz, out _, out var biome);
        return biome;
    }

    /// <summary>The top of the sky isle over a column, or -1 under open sky.</summary>
    public int IsleTop(int wx, int wz) => Isles.Span(wx, wz, out int top, out _) ? top : -1;

    /// <summary>
    /// Whether the column is broken open at a height: in a crevasse, under the crevasse's lip.
    /// Ground standing there would stand over nothing.
    /// </summary>
    public bool Breached(int wx, int wz, int y)
    {
        int ground = NaturalHeightNoChasm(wx, wz);
        int cut = ChasmCut(wx, wz, ground);
        return cut > 0 && y > ground - cut && y <= ground;
    }

    /// <summary>
    /// The shaped columns of an area and their biomes, as the generator lays them, for checks that
    /// read what a chunk would be made from.
    /// </summary>
    public sealed class ShapedArea
    {
        internal ShapedArea(RectI area, ColumnShape[] columns, Biome[] biomes)
        {
            Area = area;
            _columns = columns;
            _biomes = biomes;
        }

        private readonly ColumnShape[] _columns;
        private readonly Biome[] _biomes;

        public RectI Area { get; }

        private int Index(int wx, int wz) =>
            (wx - Area.MinX) + (wz - Area.MinZ) * (Area.MaxX - Area.MinX + 1);

        public ColumnShape ColumnAt(int wx, int wz) => _columns[Index(wx, wz)];

        public Biome BiomeAt(int wx, int wz) => _biomes[Index(wx, wz)];
    }

    /// <summary>Shapes every column of an area against the features planned over it.</summary>
    public ShapedArea DebugShapeArea(RectI area)
    {
        int width = area.MaxX - area.MinX + 1, depth = area.MaxZ - area.MinZ + 1;
        var columns = new ColumnShape[width * depth];
        var biomes = new Biome[width * depth];
        var features = new List<WorldFeature>();
        Features.Collect(area, features);
        RingsSnapshot rings = WorldRings.Snapshot;
        var none = new IsleContext(false, default);
        for (int z = 0; z < depth; z++)
            for (int x = 0; x < width; x++)
            {
                ShapeColumn(area.MinX + x, area.MinZ + z, features, rings, in none, out var shape, out var biome, out _);
                columns[x + z * width] = shape;
                biomes[x + z * width] = biome;
            }
        return new ShapedArea(area, columns, biomes);
    }

    /// <summary>
    /// Shapes the pad of the chunk column at (<paramref name="x0"/>, <paramref name="z0"/>): its
    /// 32 by 32 columns and <see cref="PadMargin"/> more on every side, from pooled arrays the
    /// caller gives back with <see cref="PadData.Return"/>.
    /// </summary>
    internal PadData ShapePad(int x0, int z0)
    {
        const int count = PadSide * PadSide;
        var natural = NaturalPad(x0, z0);
        var columns = ArrayPool<ColumnShape>.Shared.Rent(count);
        var biomes = ArrayPool<Biome>.Shared.Rent(count);
        Array.Copy(natural.Columns, columns, count);
        Array.Copy(natural.Biomes, biomes, count);
        var area = PadArea(x0, z0);
        var features = new List<WorldFeature>();
        Features.Collect(area, features);
        // Each feature shapes the columns under it, in the planner's order.
        foreach (var feature in features)
        {
            var b = feature.Bounds;
            int minX = Math.Max(b.MinX, area.MinX), maxX = Math.Min(b.MaxX, area.MaxX);
            int minZ = Math.Max(b.MinZ, area.MinZ), maxZ = Math.Min(b.MaxZ, area.MaxZ);
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                    feature.ShapeColumn(x, z, ref columns[(x - area.MinX) + (z - area.MinZ) * PadSide]);
        }
        var pad = new PadData { Columns = columns, Biomes = biomes, Overlapping = features };
        var isles = new List<SkyIsle>();
        Isles.Near(area, isles);
        if (isles.Count > 0)
        {
            var sky = Biomes.Get(Biome.FloatingIslands);
            pad.Isle = ArrayPool<ColumnShape>.Shared.Rent(count);
            pad.IsleBiomes = ArrayPool<Biome>.Shared.Rent(count);
            for (int lz = 0; lz < PadSide; lz++)
                for (int lx = 0; lx < PadSide; lx++)
                {
                    int i = lx + lz * PadSide;
                    pad.IsleBiomes[i] = Biome.FloatingIslands;
                    pad.Isle[i] = Isles.Span(area.MinX + lx, area.MinZ + lz, out int top, out int bottom)
                        ? new ColumnShape { Height = top, Floor = bottom, Surface = sky.Surface, Filler = sky.Filler, WaterLevel = Sea }
                        : default;
                }
        }
        return pad;
    }

    private static RectI PadArea(int x0, int z0) =>
        new(x0 - PadMargin, z0 - PadMargin, x0 + Chunk.Size + PadMargin - 1, z0 + Chunk.Size + PadMargin - 1);

    /// <summary>The natural columns of a pad, before any feature, shaped once for each column of chunks and kept.</summary>
    private sealed record NaturalShapes(RingsSnapshot Rings, ColumnShape[] Columns, Biome[] Biomes);

    private NaturalShapes NaturalPad(int x0, int z0)
    {
        RingsSnapshot rings = WorldRings.Snapshot;
        long key = (long)x0 << 32 ^ (uint)z0;
        if (_pads.TryGetValue(key, out var kept) && ReferenceEquals(kept.Value.Rings, rings)) return kept.Value;
        var fresh = new Lazy<NaturalShapes>(() =>
        {
            const int count = PadSide * PadSide;
            var columns = new ColumnShape[count];
            var biomes = new Biome[count];
            var area = PadArea(x0, z0);
            for (int lz = 0; lz < PadSide; lz++)
                for (int lx = 0; lx < PadSide; lx++)
                    NaturalColumn(area.MinX + lx, area.MinZ + lz, rings, out columns[lx + lz * PadSide], out biomes[lx + lz * PadSide]);
            return new NaturalShapes(rings, columns, biomes);
        });
        var stored = _pads.AddOrUpdate(key, fresh,
            (_, old) => old.IsValueCreated && ReferenceEquals(old.Value.Rings, rings) ? old : fresh);
        if (ReferenceEquals(stored, fresh))
        {
            _padOrder.Enqueue(key);
            // The oldest pads are let go once the store is full.
            while (_pads.Count > KeptPads && _padOrder.TryDequeue(out long old))
                if (old != key) _pads.TryRemove(old, out _);
        }
        var shapes = stored.Value;
        return ReferenceEquals(shapes.Rings, rings) ? shapes : fresh.Value;
    }

    /// <summary>Lays one chunk of the world.</summary>
    public void Generate(Chunk chunk)
    {
        var pad = ShapePad(chunk.OriginX, chunk.OriginZ);
        try
        {
            GenerateFromPad(chunk, pad);
        }
        finally
        {
            pad.Return();
        }
    }

    /// <summary>Lets go every shaped pad, after the ground under them has changed.</summary>
    private void ForgetShapes()
    {
        _pads.Clear();
        while (_padOrder.TryDequeue(out _)) { }
    }

    /// <summary>Lays one chunk from its column's shaped pad.</summary>
    internal void GenerateFromPad(Chunk chunk, PadData pad)
    {
        int oy = chunk.OriginY;
        for (int lz = 0; lz < Chunk.Size; lz++)
            for (int lx = 0; lx < Chunk.Size; lx++)
            {
                int i = (lx + PadMargin) + (lz + PadMargin) * PadSide;
                ref readonly ColumnShape column = ref pad.Columns[i];
                LayColumn(chunk, lx, lz, oy, in column, pad.Biomes[i]);
                if (pad.Isle != null && pad.Isle[i].Height > pad.Isle[i].Floor)
                    LayIsle(chunk, lx, lz, oy, in pad.Isle[i]);
            }
        GrowTrees(chunk, pad);
        var bounds = new RectI(chunk.OriginX, chunk.OriginZ, chunk.OriginX + Chunk.Size - 1, chunk.OriginZ + Chunk.Size - 1);
        foreach (var feature in pad.Overlapping)
            if (feature.Touches(bounds))
                feature.Stamp(chunk);
        chunk.MarkGenerated();
    }

    /// <summary>Lays one column of ground and water into a chunk.</summary>
    private void LayColumn(Chunk chunk, int lx, int lz, int oy, in ColumnShape column, Biome biome)
    {
        int height = column.Height;
        int water = Math.Max(column.WaterLevel, height);
        int top = Math.Min(oy + Chunk.Size - 1, water);
        if (top < oy) return;
        var info = Biomes.Get(biome);
        var blocks = chunk.Raw;
        int wx = chunk.OriginX + lx, wz = chunk.OriginZ + lz;
        bool mantle = column.Mantle != BlockType.Air && !Paved(in column, info.Surface);
        BlockType surface = column.Surface == BlockType.Air ? info.Surface : column.Surface;
        if (surface == BlockType.Air) surface = BlockType.Dirt;
        BlockType filler = column.Filler == BlockType.Air ? (info.Filler == BlockType.Air ? BlockType.Dirt : info.Filler) : column.Filler;
        int floor = Math.Max(oy, column.Floor > 0 ? column.Floor : 0);
        for (int y = floor; y <= top; y++)
        {
            BlockType block;
            if (y > height) block = BlockType.Water;
            else if (y == height) block = mantle ? column.Mantle : surface;
            else if (y > height - 1 - FillerDepth) block = filler;
            else if (y == 0) block = BlockType.Basalt;
            else block = Rock(wx, y, wz, column.Strata);
            blocks[Chunk.Index(lx, y - oy, lz)] = block;
        }
        int local = height - oy;
        if (local >= 0 && local < Chunk.Size && !column.Claimed && column.WaterLevel <= height && info.FloraDensity > 0f)
            chunk.MarkGrowable(lx, lz, local, column.River || column.Lake);
    }

    /// <summary>The rock under the soil: stone, banded in the mountains.</summary>
    private BlockType Rock(int wx, int y, int wz, bool strata)
    {
        if (!strata) return BlockType.Stone;
        int band = (int)MathF.Floor((y + 6f * _detail.Perlin2(wx / 96f, wz / 96f)) / 8f);
        return (band & 3) switch
        {
            1 => BlockType.Granite,
            3 => BlockType.Basalt,
            _ => BlockType.Stone,
        };
    }

    /// <summary>Lays the sky isle's span over one column.</summary>
    private static void LayIsle(Chunk chunk, int lx, int lz, int oy, in ColumnShape isle)
    {
        int from = Math.Max(oy, isle.Floor + 1), to = Math.Min(oy + Chunk.Size - 1, isle.Height);
        if (from > to) return;
        var blocks = chunk.Raw;
        BlockType surface = isle.Surface == BlockType.Air ? BlockType.Dirt : isle.Surface;
        BlockType filler = isle.Filler == BlockType.Air ? BlockType.Dirt : isle.Filler;
        for (int y = from; y <= to; y++)
            blocks[Chunk.Index(lx, y - oy, lz)] = y == isle.Height ? surface : y > isle.Height - 1 - FillerDepth ? filler : BlockType.Stone;
    }
}
