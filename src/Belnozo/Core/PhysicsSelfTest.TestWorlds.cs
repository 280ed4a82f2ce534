using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>Headless invariants for the fixed physics step and its resting contact.</summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Records only the sound name from either method, dropping position, volume and pitch, so a
    /// test can check which sounds fired and in what order.
    /// </summary>
    private sealed class PlayedNames : Belnozo.Audio.ISoundSink
    {
        public readonly List<string> Names = new();

        public void Play(string name, float volume = 1f, float pitch = 1f) => Names.Add(name);

        public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f) => Names.Add(name);
    }

    /// <summary>
    /// Counts facets and tracks the extent of the points it is given, measured before rotation.
    /// </summary>
    private sealed class FacetCounter : PoiPieces.IView
    {
        public int Count;
        /// <summary>
        /// The bounds start at opposite extremes so the first point sets all three; if ToView is
        /// never called they keep these sentinel values.
        /// </summary>
        public float MaxY = float.MinValue;
        public float MinX = float.MaxValue;
        public float MaxX = float.MinValue;

        /// <summary>
        /// Bounds are updated from the incoming point, not from the rotated result.
        /// </summary>
        public Vector3 ToView(Vector3 point)
        {
            MaxY = MathF.Max(MaxY, point.Y);
            MinX = MathF.Min(MinX, point.X);
            MaxX = MathF.Max(MaxX, point.X);
            return SettlementForgeScreen.Rotate(point, 0.8f, 1f);
        }

        public Vector3 RotateDir(Vector3 direction) => SettlementForgeScreen.Rotate(direction, 0.8f, 1f);

        /// <summary>
        /// Negates Y so the projected 2D point has y growing downward.
        /// </summary>
        public Vector2 Project(Vector3 view) => new(view.X, -view.Y);

        public void Add(PoiPieces.Facet facet) => Count++;
    }

    /// <summary>
    /// Keeps the name with its volume so a test can check loudness as well as which sound played.
    /// </summary>
    private sealed class BlockSounds : Belnozo.Audio.ISoundSink
    {
        public readonly List<(string Name, float Volume)> Played = new();

        public void Play(string name, float volume = 1f, float pitch = 1f) => Played.Add((name, volume));

        public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f) => Played.Add((name, volume));
    }

    /// <summary>
    /// Rows below 64 are stone, so y = 63 is the top solid layer and y = 64 is the first free one.
    /// </summary>
    private sealed class FlatGround : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz) => wy < 64 ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// Level ground topped at y = 63, plus a one-block-thick wall of the chosen block across the
    /// whole z range at x = 20.
    /// </summary>
    private sealed class WallGround : IVoxelSource
    {
        public const int WallX = 20;
        private readonly BlockType _wall;

        public WallGround(BlockType wall) => _wall = wall;

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy >= 64)
            {
                // The wall covers rows 64 through 73, ten blocks above the ground.
                return wx == WallX && wy < 74 ? _wall : BlockType.Air;
            }
            return BlockType.Stone;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// A world that is empty except for one stone cell at the given coordinates.
    /// </summary>
    private sealed class OneBlock : IVoxelSource
    {
        private readonly int _x;
        private readonly int _y;
        private readonly int _z;

        public OneBlock(int x, int y, int z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        public BlockType GetBlock(int wx, int wy, int wz) => wx == _x && wy == _y && wz == _z ? BlockType.Stone : BlockType.Air;

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// A combat target that only counts hits and lowers health.
    /// </summary>
    private sealed class Dummy : ICombatTarget
    {
        public Vector3 Position { get; set; }
        public float Health { get; private set; } = 100f;
        public float MaxHealth => 100f;
        public bool IsAlive => Health > 0f;
        public int Blows { get; private set; }

        /// <summary>
        /// Knockback and source are ignored. Health can drop below zero, and IsAlive turns false
        /// once it reaches zero or less.
        /// </summary>
        public void ApplyDamage(float amount, Vector3 knockback, ICombatTarget source)
        {
            Blows++;
            Health -= amount;
        }

        /// <summary>
        /// Healing and status effects do nothing, so Health changes only through ApplyDamage.
        /// </summary>
        public void Heal(float amount)
        {
        }

        public void AddStatus(StatusKind kind, float magnitude, float duration)
        {
        }
    }

    /// <summary>Ground below and a tall wall at <c>x = 20</c>, <c>y &lt;= 46</c>, with a gap at <c>z in [9, 11]</c>.</summary>
    private sealed class WalledYard : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Rows below zero are air rather than stone, so the stone only reaches from 0 up to
            // GroundY.
            if (wy < 0)
            {
                return BlockType.Air;
            }
            if (wy <= GroundY)
            {
                return BlockType.Stone;
            }
            if (wx == 20 && (wz < 9 || wz > 11) && wy <= 46)
            {
                return BlockType.Stone;
            }
            return BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// A 64 by 64 hall whose floor sits 40 rows above world zero, enclosed by stone outside its
    /// footprint and capped at Roof.
    /// </summary>
    private sealed class BossHall : IVoxelSource
    {
        public const int Size = 64;

        /// <summary>West ledge height above the floor.</summary>
        public const int Ledge = 8;

        /// <summary>Gallery height above the floor.</summary>
        public const int Gallery = 24;

        public const int Roof = Gallery + 16;

        public const int NookEnd = 5;

        public const int NookClear = 4;

        /// <summary>The interior surface top (blocks above the floor).</summary>
        public static int Top(int x, int z)
        {
            // Checks run in order, so x >= 51 (the gallery) wins over every z band, and x <= 20
            // (the ledge) wins over the ramps.
            if (x >= 51)
            {
                return Gallery;
            }
            if (x <= 20)
            {
                return Ledge;
            }
            // North ramp: x = 21 gives 8 + 1 = 9 and x = 50 gives 8 + 15 = 23, ending one below
            // the gallery that starts at x = 51.
            if (z >= 52)
            {
                return Ledge + (x - 19) / 2;
            }
            // West ramp for z 24 to 31: x = 21 gives 8, matching the ledge, and height falls by
            // one per column to 1 at x = 28.
            if (z >= Gallery && z <= 31 && x <= 28)
            {
                return 29 - x;
            }
            return 0;
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy < 0)
            {
                return BlockType.Air;
            }
            // Local y is height above the hall floor, which lies at world y = 40.
            int y = wy - 40;
            // Outside the footprint the world is solid up to the roof height, which closes the
            // hall's sides.
            if (wx < 0 || wx >= Size || wz < 0 || wz >= Size)
            {
                return y <= Roof ? BlockType.Stone : BlockType.Air;
            }
            if (y >= Roof)
            {
                return BlockType.Stone;
            }
            int top = Top(wx, wz);
            // Gallery and north-ramp columns are hollow: only local floor y <= 0 and the top two
            // layers are stone. For example, x = 55 gives top 24, with stone at 0, 23 and 24 and
            // air from 1 to 22.
            bool accretion = wx >= 51 || (wz >= 52 && wx > 20);
            if (y <= top && (!accretion || y >= top - 1 || y <= 0))
            {
                return BlockType.Stone;
            }
            // Above the gallery at z <= 5, stone fills from y = 29 to the roof, leaving a nook
            // open for y 25 to 28, which is four blocks.
            if (wx >= 51 && wz <= NookEnd && y > 28)
            {
                return BlockType.Stone;
            }
            return BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// A 72 by 72 hall with a Roof of 48 local rows, corner pillars, and decks and ramps climbing
    /// around it.
    /// </summary>
    private sealed class SpiralHall : IVoxelSource
    {
        public const int Size = 72;
        public const int Roof = 48;

        /// <summary>
        /// Solid works in local coordinates: anything out of the footprint or out of [0, Roof)
        /// counts as solid, which forms the walls, floor and ceiling.
        /// </summary>
        public static bool Solid(int x, int y, int z)
        {
            if (x < 0 || z < 0 || x >= Size || z >= Size || y < 0 || y >= Roof)
            {
                return true;
            }
            // A pillar needs both x and z inside one of the two five-wide bands, giving four 5 by
            // 5 columns.
            bool pillar = x is (>= 16 and <= 20) or (>= 51 and <= 55);
            if (pillar)
            {
                pillar = z is (>= 16 and <= 20) or (>= 51 and <= 55);
            }
            if (pillar)
            {
                return true;
            }
            // Columns x <= 9 hold only a one-block slab at y = 10, with air beneath it.
            if (x <= 9)
            {
                return y == 10;
            }
            if (x == 10)
            {
                return y <= (z >= 60 ? 11 : 10);
            }
            // For z 28 to 39, x = 11 gives a top of 9 and x = 20 gives 0, a ramp down to the
            // floor.
            if (z >= 28 && z <= 39 && x <= 20)
            {
                return y <= 20 - x;
            }
            // North band: a two-thick slab rises one row per two columns. x = 60 gives pos 25,
            // filling 35 and 36, which meets the y = 36 deck from x = 62.
            if (z >= 60)
            {
                if (x >= 62)
                {
                    return y == 36;
                }
                int pos = (x - 10) / 2;
                return y == 10 + pos || y == 11 + pos;
            }
            if (z <= FlaxBlockSize)
            {
                if (x >= 60)
                {
                    return y == 36;
                }
                if (x == 58)
                {
                    return y == OuterHandX;
                }
                if (x == 59)
                {
                    return y is 36 or 37;
                }
                // Stepped rungs: 41 - post gives 41 for x = 50 and 51, down to 38 for x = 56 and
                // 57.
                if (x >= 50)
                {
                    int post = (x - 50) / 2;
                    return y == GroundY - post
                        || y == 41 - post
                        || (z == FlaxBlockSize && x <= 51 && y == 42);
                }
                // From x = 29 onward the deck lies at y = 41, with a one-block lip at 42 along x =
                // 29 and along z == FlaxBlockSize.
                return x >= 29 && (y == 41 || (y == 42 && (x == 29 || z == FlaxBlockSize)));
            }
            // In the remaining z range only the y = 36 deck at x >= 60 and one cell at x = 59, z =
            // 13 are solid.
            return y == 36 && (x >= 60 || (x == 59 && z == 13));
        }

        /// <summary>
        /// Local y = 0 is world GroundY + 1.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => Solid(wx, wy - GroundY - 1, wz) ? BlockType.Stone : BlockType.Air;

        public bool IsLoaded(int wx, int wy, int wz) => true;

        /// <summary>Feet on a deck surface; <paramref name="y"/> is blocks above the floor.</summary>
        public static Vector3 Feet(float x, int y, float z) => new(x, 41 + y, z);
    }

    /// <summary>
    /// Level ground at GroundY with a band of columns sunk by the given depth.
    /// </summary>
    private sealed class Dip : IVoxelSource
    {
        private readonly int _dipX;
        private readonly int _width;
        private readonly int _depth;

        public Dip(int dipX, int width, int depth)
        {
            _dipX = dipX;
            _width = width;
            _depth = depth;
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy < 0)
            {
                return BlockType.Air;
            }
            // For example, dipX 10, width 3 and depth 2 lower columns x 10 to 12 to a top of
            // GroundY - 2; the end is exclusive.
            int surface = wx >= _dipX && wx < _dipX + _width ? GroundY - _depth : GroundY;
            return wy <= surface ? BlockType.Stone : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>Ground with one <c>gapWidth</c>-wide run of air cut out over the whole width (a pit).</summary>
    private sealed class Pit : IVoxelSource
    {
        private readonly int _gapX;
        private readonly int _gapWidth;

        public Pit(int gapX, int gapWidth)
        {
            _gapX = gapX;
            _gapWidth = gapWidth;
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Pit columns are air at every height, including below zero, so a body falling in
            // never lands.
            if (wx >= _gapX && wx < _gapX + _gapWidth)
            {
                return BlockType.Air;
            }
            return wy <= GroundY && wy >= 0 ? BlockType.Stone : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// Like Dip, but the trench floor can be a chosen block, and an Air floor leaves the trench
    /// bottomless.
    /// </summary>
    private sealed class Trench : IVoxelSource
    {
        private readonly int _trenchX;
        private readonly int _width;
        private readonly int _depth;
        private readonly BlockType _bottom;

        public Trench(int trenchX, int width, int depth, BlockType bottom)
        {
            _trenchX = trenchX;
            _width = width;
            _depth = depth;
            _bottom = bottom;
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy < 0)
            {
                return BlockType.Air;
            }
            if (wx < _trenchX || wx >= _trenchX + _width)
            {
                return wy <= GroundY ? BlockType.Stone : BlockType.Air;
            }
            // Inside the trench everything above GroundY - depth is open.
            if (wy > GroundY - _depth)
            {
                return BlockType.Air;
            }
            if (wy == GroundY - _depth)
            {
                return _bottom;
            }
            // Below the floor the cells are stone, unless the floor is Air, in which case the
            // whole column is empty.
            return _bottom != BlockType.Air ? BlockType.Stone : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// A platform six rows high for x &lt;= 19, a descending stair for z &gt;= StairZ, and a lava
    /// floor elsewhere up to LavaEnd; the floor is at world y = 40.
    /// </summary>
    private sealed class LavaGallery : IVoxelSource
    {
        public const int Height = 6;
        public const int LavaEnd = 31;
        public const int StairZ = 8;
        public const int MinZ = -12;
        public const int MaxZ = 19;
        public const int MaxX = 40;

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy < 0)
            {
                return BlockType.Air;
            }
            // Local y is height above the world y = 40 floor; outside the box the world is solid
            // up to local 16.
            int y = wy - 40;
            if (wx < 0 || wx > MaxX || wz < MinZ || wz > MaxZ)
            {
                return y <= 16 ? BlockType.Stone : BlockType.Air;
            }
            // The stair descends from 5 at x = 20 to 0 at x = 25, but only when z >= StairZ; every
            // other column with x > 19 has top 0.
            int top = wx <= 19 ? Height : wz >= StairZ && wx <= 25 ? Height - (wx - 19) : 0;
            if (y > top)
            {
                return BlockType.Air;
            }
            // Lava appears only in the floor layer where top is 0, x <= LavaEnd and z < StairZ,
            // which means x 20 to 31 south of the stair.
            if (y != 0 || top != 0 || wx > LavaEnd || wz >= StairZ)
            {
                return BlockType.Stone;
            }
            return BlockType.Lava;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private sealed class SlottedStair : IVoxelSource
    {
        public const int SlotX = 20;
        public const int High = 10;

        /// <summary>
        /// x &lt; 10 gives High. Then the top drops one row per two columns, from 10 at x = 10 down
        /// to 1 at x = 29, and is 0 from x = 30 on.
        /// </summary>
        public static int Top(int x)
        {
            if (x >= 10)
            {
                return x < 30 ? High - (x - 10) / 2 : 0;
            }
            return High;
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Column SlotX is air at every height, cutting a one-block slot through the stair
            // where Top would otherwise be 5.
            if (wy < 0 || wx == SlotX)
            {
                return BlockType.Air;
            }
            return wy - GroundY > Top(wx) ? BlockType.Air : BlockType.Stone;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private sealed class TallPost : IVoxelSource
    {
        private readonly int _postX;
        private readonly int _postZ;
        private readonly int _radius;
        private readonly int _height;

        public TallPost(int postX, int postZ, int radius, int height)
        {
            _postX = postX;
            _postZ = postZ;
            _radius = radius;
            _height = height;
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy < 0)
            {
                return BlockType.Air;
            }
            if (wy <= GroundY)
            {
                return BlockType.Stone;
            }
            // The post is a wooden square of side 2 * radius + 1 that rises height rows above
            // GroundY.
            if (wy > GroundY + _height || Math.Abs(wx - _postX) > _radius || Math.Abs(wz - _postZ) > _radius)
            {
                return BlockType.Air;
            }
            return BlockType.Wood;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private sealed class TestTerrain : IVoxelSource
    {
        private readonly int _ledgeX;
        private readonly int _ledgeHeight;

        public TestTerrain(int ledgeX, int ledgeHeight)
        {
            _ledgeX = ledgeX;
            _ledgeHeight = ledgeHeight;
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Columns at x >= ledgeX rise ledgeHeight rows higher, a single step up; below zero is
            // air.
            if (wy > GroundY + (wx >= _ledgeX ? _ledgeHeight : 0))
            {
                return BlockType.Air;
            }
            return wy >= 0 ? BlockType.Stone : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private sealed class BenchStairs : IVoxelSource
    {
        public const int Steps = 8;
        public const int FirstZ = 10;
        private readonly int _floorY;
        private readonly HashSet<(int X, int Y, int Z)> _cells = new();

        public BenchStairs(int floorY)
        {
            _floorY = floorY;
            // The non-air stair cells are offset by -3 in x, by floorY in y and by FirstZ in z,
            // putting the stair at world positions.
            foreach (ShapeCell c in DungeonShapes.Cells(GeomShape.Stairs, 6, Steps, Steps))
            {
                if (!c.Air)
                {
                    _cells.Add((c.X - 3, c.Y + floorY, c.Z + FirstZ));
                }
            }
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy < _floorY)
            {
                return BlockType.Stone;
            }
            // Behind the last step, z >= FirstZ + Steps, the rows up to floorY + Steps - 1 are
            // solid, forming a landing level with the stair's top.
            if (wz >= FirstZ + Steps && wy < _floorY + Steps)
            {
                return BlockType.Stone;
            }
            return _cells.Contains((wx, wy, wz)) ? BlockType.Stone : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private sealed class Staircase : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Integer division truncates toward zero, so x 5 to 11 all give step 1 and x <= 4
            // gives 0. After that, each four columns raise the step by one, reaching the clamp of
            // 6 at x = 28; each step is two blocks tall.
            int step = Math.Clamp((wx - 8) / 4 + 1, 0, 6);
            return wy <= GroundY + step * 2 && wy >= 0 ? BlockType.Stone : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private sealed class CliffAndKerb : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy < 0)
            {
                return BlockType.Air;
            }
            if (wy <= GroundY)
            {
                return BlockType.Stone;
            }
            // A cliff fills everything at x >= 8 up to y = 80.
            if (wx >= 8 && wy <= 80)
            {
                return BlockType.Stone;
            }
            // For z >= 3 a lower kerb is solid up to y = 41.
            return wz >= 3 && wy <= 41 ? BlockType.Stone : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A body of water resting on the yard, surface at a fixed height.</summary>
    private sealed class Lake : IVoxelSource
    {
        private readonly int _surfaceY;

        public Lake(int surfaceY) => _surfaceY = surfaceY;

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy <= GroundY)
            {
                return BlockType.Stone;
            }
            // Water fills GroundY + 1 through surfaceY; a surfaceY at or below GroundY leaves no
            // water.
            return wy <= _surfaceY ? BlockType.Water : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private sealed class Slope : ITerrainSampler
    {
        private readonly int _baseHeight;
        private readonly int _perVoxel;

        public Slope(int baseHeight, int perVoxel)
        {
            _baseHeight = baseHeight;
            _perVoxel = perVoxel;
        }

        /// <summary>
        /// Height rises linearly with x only; for example, base 60 and perVoxel 2 give 66 at wx =
        /// 3.
        /// </summary>
        public int NaturalHeight(int wx, int wz) => _baseHeight + wx * _perVoxel;

        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;

        public bool IsRiver(int wx, int wz) => false;

        public int SeaLevel => 0;
    }

    private sealed class LevelGround : ITerrainSampler
    {
        private readonly int _height;

        public LevelGround(int height) => _height = height;

        public int NaturalHeight(int wx, int wz) => _height;

        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;

        public bool IsRiver(int wx, int wz) => false;

        public int SeaLevel => 0;
    }

    private sealed class BandedHousePrefab : IPrefab
    {
        private readonly BuildStyle _style;
        private readonly bool _band;

        public BandedHousePrefab(BuildStyle style, bool band)
        {
            _style = style;
            _band = band;
        }

        public string Name => "banded_house_test";
        public int SizeX => 11;
        public int SizeY => 8;
        public int SizeZ => 11;

        /// <summary>
        /// Argument pairs read as x, y and z ranges in prefab space: a floor at y = 0, walls from 1
        /// to 4, and roof rings at y = 5 on the outer and inner edges.
        /// </summary>
        public void Build(StructureWriter w)
        {
            const int size = 11;
            w.Box(1, size - 2, 0, 0, 1, size - 2, _style.Floor);
            w.WallRing(1, size - 2, 1, 4, 1, size - 2, _style.Wall);
            w.WallRing(0, size - 1, 5, 5, 0, size - 1, _style.Roof);
            w.WallRing(1, size - 2, 5, 5, 1, size - 2, _style.Roof);
            // The band writes the wall block over the same inner y = 5 ring the roof ring just
            // covered.
            if (_band)
            {
                w.WallRing(1, size - 2, 5, 5, 1, size - 2, _style.Wall);
            }
        }
    }

    private sealed class PrefabWorld : IVoxelSource
    {
        private readonly Chunk _chunk;
        private readonly int _groundY;
        private readonly Dictionary<(int, int, int), BlockType> _replaced = new();

        public PrefabWorld(IPrefab prefab, int groundY)
        {
            _chunk = new Chunk(new ChunkPos(0, 0, 0));
            _groundY = groundY;
            // Places the prefab at (2, groundY + 1, 2) inside one chunk. The random source has a
            // fixed seed of 1, so repeated builds produce the same blocks.
            var writer = new StructureWriter(_chunk, prefab, 2, groundY + 1, 2, 0, new StructureRandom(1));
            prefab.Build(writer);
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // The ground layer is cobble at every x and z, even outside the chunk, and it hides
            // whatever the prefab wrote at that height.
            if (wy == _groundY)
            {
                return BlockType.Cobble;
            }
            if (wx < 0 || wy < 0 || wz < 0 || wx >= 32 || wy >= 32 || wz >= 32)
            {
                return BlockType.Air;
            }
            return _chunk.Get(wx, wy, wz);
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;

        /// <summary>
        /// The previous block is read through GetBlock before writing straight into the chunk's raw
        /// array. Each call overwrites the record, so WasDoor only reflects the block present
        /// before the latest replacement at that cell.
        /// </summary>
        public void Replace(int wx, int wy, int wz, BlockType b)
        {
            _replaced[(wx, wy, wz)] = GetBlock(wx, wy, wz);
            _chunk.Raw[Chunk.Index(wx, wy, wz)] = b;
        }

        public bool WasDoor(int wx, int wy, int wz) =>
            _replaced.TryGetValue((wx, wy, wz), out BlockType b) && b == BlockType.Door;

        /// <summary>Every cell holding the given block, over the whole (32-sized) test chunk.</summary>
        public List<(int X, int Y, int Z)> CellsOf(BlockType block)
        {
            // Reads the chunk directly, bypassing the cobble ground override, over 32 * 32 * 32
            // cells.
            var cells = new List<(int X, int Y, int Z)>();
            for (int x = 0; x < 32; x++)
            {
                for (int y = 0; y < 32; y++)
                {
                    for (int z = 0; z < 32; z++)
                    {
                        if (_chunk.Get(x, y, z) == block)
                        {
                            cells.Add((x, y, z));
                        }
                    }
                }
            }
            return cells;
        }
    }

    private sealed class DoorWall : IVoxelSource
    {
        private readonly Dictionary<(int X, int Y, int Z), BlockType> _blocks = new();
        private readonly Dictionary<(int X, int Y, int Z), BlockType> _replaced = new();

        /// <summary>
        /// Plank floor at y = 0 from x = 8 to FlaxBlockSize, with a plaster wall at x = 10 rising
        /// five blocks.
        /// </summary>
        public DoorWall()
        {
            for (int z = 0; z <= FlaxBlockSize; z++)
            {
                for (int x = 8; x <= FlaxBlockSize; x++)
                {
                    _blocks[(x, 0, z)] = BlockType.Plank;
                }
            }
            for (int z = 0; z <= FlaxBlockSize; z++)
            {
                for (int h = 1; h <= 5; h++)
                {
                    // The door fills z 5 to 6 for heights 1 to 3, an opening two blocks wide and
                    // three tall.
                    _blocks[(10, h, z)] = z is >= 5 and <= 6 && h <= 3 ? BlockType.Door : BlockType.Plaster;
                }
            }
        }

        public BlockType GetBlock(int wx, int wy, int wz) =>
            _blocks.TryGetValue((wx, wy, wz), out BlockType b) ? b : BlockType.Air;

        public bool IsLoaded(int wx, int wy, int wz) => true;

        public void Set(int wx, int wy, int wz, BlockType b) => _blocks[(wx, wy, wz)] = b;

        /// <summary>
        /// Records the prior block, then sets the new one; replacing a cell twice loses the
        /// original door.
        /// </summary>
        public void Replace(int wx, int wy, int wz, BlockType b)
        {
            _replaced[(wx, wy, wz)] = GetBlock(wx, wy, wz);
            Set(wx, wy, wz, b);
        }

        public bool WasDoor(int wx, int wy, int wz) =>
            _replaced.TryGetValue((wx, wy, wz), out BlockType b) && b == BlockType.Door;
    }

    /// <summary>
    /// Inside the record, GroundY is its own parameter. Unlike the other worlds, GroundY here is
    /// the first air row, and stone lies strictly below it.
    /// </summary>
    private sealed record FloorAt(int GroundY) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz) => wy >= GroundY ? BlockType.Air : BlockType.Stone;

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private readonly partial record struct CreatureShot(Vector3? Ball, Vector3 Muzzle, Vector3 Eye, Vector3 Target, MobState State = MobState.Idle);
}
