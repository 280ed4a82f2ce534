using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private static partial class FarmStair
    {
        // A source made of the listed cells: clip cells and everything below ground are solid, a listed
        // cell is solid when its segment is, and unlisted cells are stone at ground level and air above.
        private sealed partial class Standing : IVoxelSource
        {
            // The listed cells, each with the segment that stands there, and the clip cells.
            private readonly IReadOnlyDictionary<(int X, int Y, int Z), string> cjsc;
            private readonly HashSet<(int X, int Y, int Z)> _clip;

            public Standing(IReadOnlyDictionary<(int X, int Y, int Z), string> cells,
                IReadOnlyCollection<(int X, int Y, int Z)> clip)
            {
                cjsc = cells;
                // The clip cells are copied into a set, which gives fast lookups and collapses
                // duplicates.
                var set = new HashSet<(int X, int Y, int Z)>();
                foreach (var cell in clip)
                {
                    set.Add(cell);
                }

                _clip = set;
            }

            public BlockType GetBlock(int x, int y, int z)
            {
                // Everything below ground and every clip cell is solid, whatever the cell map
                // lists.
                if (y < 0 || _clip.Contains((x, y, z)))
                {
                    return BlockType.Stone;
                }

                if (!cjsc.TryGetValue((x, y, z), out var segment))
                {
                    // An unlisted cell is stone at ground level and air above it.
                    return y == 0 ? BlockType.Stone : BlockType.Air;
                }

                // A door cell is always open.
                return segment == "DOOR"
                    ? BlockType.Air
                    : BuildingPalette.IsSolid(segment) ? BlockType.Stone : BlockType.Air;
            }

            public bool IsLoaded(int x, int y, int z) => true;
        }
    }

    /// <summary>
    /// Records only the names of sounds played, with or without a position, so a check can assert
    /// which sounds were played and in what order.
    /// </summary>
    private sealed class StoryEars : ISoundSink
    {
        public readonly List<string> Played = new();

        public void Play(string name, float volume = 1, float pitch = 1)
        {
            Played.Add(name);
        }

        public void PlayAt(string name, Vector3 position, float volume = 1, float pitch = 1)
        {
            Played.Add(name);
        }
    }

    private sealed class FlatSampler : ITerrainSampler
    {
        public int NaturalHeight(int wx, int wz) => 70;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public bool IsRiver(int wx, int wz) => false;
        /// <summary>
        /// The sea level of 92 sits above the natural height of 70, so this flat land is below sea
        /// level.
        /// </summary>
        public int SeaLevel => 92;
    }

    private sealed class NothingSource : IFeatureSource
    {
        public int StreamId => 32343;
        public void Plan(PlanContext context, List<WorldFeature> into)
        {
        }
    }

    private sealed class WildPlaceSource : IFeatureSource
    {
        public int StreamId => 32344;

        public void Plan(PlanContext context, List<WorldFeature> into)
        {
            foreach (var site in new[] { (X: 200, Z: 0), (X: 3100, Z: 0) })
            {
                // Each site is planned only by the cell it falls in, so a site is never added
                // twice when several cells are planned.
                if (FeaturePlanner.CellOf(site.X) != context.CellX || FeaturePlanner.CellOf(site.Z) != context.CellZ)
                {
                    continue;
                }

                // Both marks share one WildPoiSite instance, so they describe the same place.
                var wild = new WildPoiSite(site.X, site.Z, 60);
                into.Add(new MarkFeature(new RectI(site.X - GroundY, site.Z - GroundY, site.X + GroundY, site.Z + GroundY))
                {
                    WildPoi = wild
                });
                into.Add(new MarkFeature(new RectI(site.X + 10, site.Z + 10, site.X + 20, site.Z + 20)) { WildPoi = wild });
            }
        }
    }

    private sealed class MarkFeature(RectI bounds) : WorldFeature
    {
        public override RectI Bounds => bounds;
        public override string Name => "Mark";
        public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape) => false;
    }

    // Ground rising one block per two from shoreX, up to the given number of rises above ground level,
    // with water up to surfaceY and air above.
    private sealed class Beach(int surfaceY, int shoreX, int rises) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // With shoreX at 10, x = 15 gives one rise above GroundY, because (15 - 10) / 2 = 2
            // truncated to 1... wait: 5 / 2 = 2, so two rises. Columns left of shoreX clamp to
            // zero rises, and the slope stops rising once it reaches the given number of rises.
            var surface = GroundY + Math.Clamp((wx - shoreX) / 2, 0, rises);
            if (wy <= surface)
            {
                return BlockType.Stone;
            }

            return wy <= surfaceY ? BlockType.Water : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    // Flat ground whose top is set to the listed height from each cut-off: ordered (fromX, height)
    // pairs, last match wins. Water up to surfaceY, air above.
    private sealed class Steps(int surfaceY, params (int FromX, int Rise)[] steps) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            var surface = GroundY;
            // Every entry is checked, so a later matching entry overrides an earlier one. Cut-offs
            // listed in ascending order therefore give a rising staircase.
            foreach (var (fromX, rise) in steps)
            {
                if (wx >= fromX)
                {
                    surface = rise;
                }
            }

            if (wy <= surface)
            {
                return BlockType.Stone;
            }

            return wy <= surfaceY ? BlockType.Water : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// Real generated terrain, behind a memo keyed by chunk column, so each column is generated once.
    /// </summary>
    private sealed class FlaxGround(TerrainGenerator generator) : IVoxelSource
    {
        private readonly Dictionary<(int, int), (int MinChunkY, Chunk[] ByChunkY)> _columns = new();
        private readonly Dictionary<(int X, int Y, int Z), BlockType> _edits = new();

        /// <summary>Every answer the terrain gave, memo or fresh.</summary>
        public long Reads { get; private set; }

        /// <summary>Every residency ask.</summary>
        public long Probes { get; private set; }

        /// <summary>Optional residency test; without one every column counts as loaded.</summary>
        public Func<int, int, bool>? Streamed { get; set; }

        public void Edit(int x, int y, int z, BlockType block) => _edits[(x, y, z)] = block;

        public void Restore() => _edits.Clear();

        public bool IsLoaded(int wx, int wy, int wz)
        {
            // Every residency ask is counted, including those answered without a residency test.
            Probes++;
            return Streamed?.Invoke(wx, wz) ?? true;
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Every call is counted, including out-of-range and edited cells.
            Reads++;
            // Heights outside 0..511 answer air without touching the memo, and this range matches
            // the 16 chunk slots of 32 blocks each that a column holds.
            if (wy is < 0 or >= 512)
            {
                return BlockType.Air;
            }

            // Edits win over generated terrain and last until Restore, so a check can change a
            // cell and put it back without regenerating anything.
            if (_edits.TryGetValue((wx, wy, wz), out var edit))
            {
                return edit;
            }

            var (minY, byCy) = Column(VoxelWorld.FloorDiv(wx, 32), VoxelWorld.FloorDiv(wz, 32));
            // wy is never negative here, so plain division matches floor division.
            var by = wy / 32;
            // Below the lowest generated chunk the column is solid. Above the highest, the slot
            // stays null and answers air.
            if (by < minY)
            {
                return BlockType.Stone;
            }

            var chunk = byCy[by];
            return chunk == null ? BlockType.Air : chunk.Get(wx & 31, wy & 31, wz & 31);
        }

        /// <summary>
        /// Builds each chunk column at most once. A column is cached only after it has generated
        /// without error.
        /// </summary>
        private (int MinChunkY, Chunk[] ByChunkY) Column(int cx, int cz)
        {
            if (_columns.TryGetValue((cx, cz), out var cached))
            {
                return cached;
            }

            // The pad's height extremes pick the chunk range worth generating; below it the column
            // answers stone, above it air.
            var pad = generator.ShapePad(cx * 32, cz * 32);
            // The pad goes back in the finally block even when generation throws, so a failed
            // column never keeps it.
            try
            {
                int minH = int.MaxValue, maxH = int.MinValue;
                for (var i = 0; i < 5184; i++)
                {
                    minH = Math.Min(minH, pad.Columns[i].Height);
                    maxH = Math.Max(maxH, pad.Columns[i].Height);
                }

                // Say the lowest height is 70 and the highest is 150: chunks 2 through 7 are
                // generated, since (150 + 100) / 32 = 7.
                var minY = minH / 32;
                // The 100 blocks of headroom above the highest column are capped at WallRise.
                var maxY = Math.Min(WallRise, (maxH + 100) / 32);
                var byCy = new Chunk[16];
                for (var cy = minY; cy <= maxY; cy++)
                {
                    var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                    generator.GenerateFromPad(chunk, pad);
                    byCy[cy] = chunk;
                }

                return _columns[(cx, cz)] = (minY, byCy);
            }
            finally
            {
                pad.Return();
            }
        }
    }

    private sealed class FlaxWorlds
    {
        private readonly Dictionary<int, TerrainGenerator> _open = new();
        private readonly Dictionary<int, FlaxGround> _openGround = new();
        private readonly Dictionary<(int Seed, string Country), FlaxBlock> _blocks = new();

        public TerrainGenerator? Planned { get; private set; }
        public FlaxGround? PlannedGround { get; private set; }
        public (int X, int Z)? Spawn { get; private set; }

        /// <summary>
        /// An unplanned terrain generator per seed, created once and reused.
        /// </summary>
        public TerrainGenerator Open(int seed)
        {
            if (!_open.TryGetValue(seed, out var generator))
            {
                _open[seed] = generator = TerrainGenerator.Unplanned(seed);
            }

            return generator;
        }

        /// <summary>One shared ground per <see cref="Open"/> generator.</summary>
        public FlaxGround OpenGround(int seed)
        {
            if (!_openGround.TryGetValue(seed, out var ground))
            {
                _openGround[seed] = ground = new FlaxGround(Open(seed));
            }

            return ground;
        }

        /// <summary>
        /// Plans the world once: a planned generator, its ground and its road spawn.
        /// </summary>
        public void Plan(int seed)
        {
            // Only the first seed planned is kept, and calls with any other seed are ignored.
            if (Planned != null)
            {
                return;
            }

            Planned = new TerrainGenerator(seed);
            PlannedGround = new FlaxGround(Planned);
            Spawn = Planned.FindRoadSpawn();
        }

        /// <summary>
        /// The flax block of one country at one seed, surveyed once and remembered; null where the
        /// country has no site.
        /// </summary>
        public FlaxBlock? Block(int seed, string country)
        {
            if (_blocks.TryGetValue((seed, country), out var block))
            {
                return block;
            }

            var generator = Open(seed);
            var seat = FlaxSite(generator, country);
            // A country with no site is cached as null too, so it is never surveyed again.
            return _blocks[(seed, country)] = seat == null
                ? null
                : FlaxSurvey($"{country} at {seed}", generator, OpenGround(seed), seat.Value, WildFlax.Gates.Road);
        }
    }

    /// <summary>
    /// One country's wild flax: the cells surveyed, the stands with flax and the plants found.
    /// </summary>
    private sealed class FlaxBlock
    {
        public string Name = "";
        public (int X, int Z) Site;
        public int CellX, CellZ;
        public int Cells;
        /// <summary>
        /// Each cell is 24 by 24 blocks, so 100 cells come to 100 × 576 / 1,000,000 = 0.0576 km2.
        /// </summary>
        public double Km2 => Cells * Math.Pow(24d, 2) / 1_000_000;
        public int Stands;
        public List<WildFlax.Plant> Plants = new();
        /// <summary>
        /// With zero cells this divides by zero area and gives NaN or infinity, not a number of
        /// plants per km2.
        /// </summary>
        public double PerKm2 => Plants.Count / Km2;

        public override string ToString() =>
            $"{Name}: {Cells} cells, {Stands} with flax, {Plants.Count} plants = {PerKm2:0} per km2";
    }

    /// <summary>
    /// Everything one country's survey keeps, handed back whole rather than held in fields across calls.
    /// </summary>
    private sealed record FlaxRig(WildFlax Keeper, ResourceKeeper Resources, FlaxGround Ground,
        Vector3 Here, List<WildFlax.Plant> Plants);
}
