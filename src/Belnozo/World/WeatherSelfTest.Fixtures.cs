using Belnozo.Core;
using Belnozo.Rendering;

namespace Belnozo.World;

/// <summary>
/// The shelters the weather checks stand a head in, built on the checks' own flat ground at 63, and
/// the small readings of the shelter disc and the weather clock those checks share.
/// </summary>
public static partial class WeatherSelfTest
{
    /// <summary>A roof of <paramref name="block"/> with nothing under it, <paramref name="halfSize"/>
    /// either side of the centre and <paramref name="ceilingY"/> over <paramref name="floorY"/>: a
    /// bandstand, a barn with open sides, a lid at the top of the reach.</summary>
    private static Ground Lid(int groundLevel, int floorY, int halfSize, int ceilingY, BlockType block = BlockType.Plank)
    {
        var ground = new Ground(groundLevel);
        for (var z = -halfSize; z <= halfSize; z++)
            for (var x = -halfSize; x <= halfSize; x++)
                ground.Put(x, floorY + ceilingY, z, block);
        return ground;
    }

    /// <summary>
    /// A plank roof <paramref name="halfSize"/> over <paramref name="floorY"/> and
    /// <paramref name="ceilingY"/> either side of the centre, laid only along the eight spokes out of
    /// the centre: a walk along any of the eight directions meets roof all the way, and most of the
    /// sky between the spokes is open.
    /// </summary>
    private static Ground LaceRoof(int groundLevel, int floorY, int halfSize, int ceilingY)
    {
        var ground = new Ground(groundLevel);
        for (var z = -ceilingY; z <= ceilingY; z++)
            for (var x = -ceilingY; x <= ceilingY; x++)
                if (x == 0 || z == 0 || Math.Abs(x) == Math.Abs(z))
                    ground.Put(x, floorY + halfSize, z, BlockType.Plank);
        return ground;
    }

    /// <summary>A shut shed: plank walls round a square <paramref name="half"/> either side of the
    /// centre, from the floor up, and a whole plank roof <paramref name="height"/> over the floor.</summary>
    private static Ground Shed(int groundLevel, int floorY, int height, int half)
    {
        var ground = new Ground(groundLevel);
        for (var y = groundLevel + 1; y < floorY + height; y++)
            for (var d = -half; d <= half; d++)
            {
                ground.Put(d, y, -half, BlockType.Plank);
                ground.Put(d, y, half, BlockType.Plank);
                ground.Put(-half, y, d, BlockType.Plank);
                ground.Put(half, y, d, BlockType.Plank);
            }
        for (var z = -half; z <= half; z++)
            for (var x = -half; x <= half; x++)
                ground.Put(x, floorY + height, z, BlockType.Plank);
        return ground;
    }

    /// <summary>
    /// A room: <paramref name="wall"/> walls round a square <paramref name="halfSize"/> either side of
    /// the centre from <paramref name="floorY"/> up, under a <paramref name="roof"/> at
    /// <paramref name="ceilingY"/>. With <paramref name="doorOpen"/> the south wall has a doorway a
    /// block wide and two high in its middle.
    /// </summary>
    private static Ground Hut(int groundLevel, int floorY, int halfSize, int ceilingY, bool doorOpen,
        BlockType roof = BlockType.ShingleDark, BlockType wall = BlockType.Plaster)
    {
        var ground = new Ground(groundLevel);
        for (var y = floorY; y < ceilingY; y++)
            for (var d = -halfSize; d <= halfSize; d++)
            {
                ground.Put(d, y, -halfSize, wall);
                ground.Put(d, y, halfSize, wall);
                ground.Put(-halfSize, y, d, wall);
                ground.Put(halfSize, y, d, wall);
            }
        for (var z = -halfSize; z <= halfSize; z++)
            for (var x = -halfSize; x <= halfSize; x++)
                ground.Put(x, ceilingY, z, roof);
        if (doorOpen)
            for (var y = floorY; y < Math.Min(ceilingY, floorY + 2); y++)
                ground.Put(0, y, -halfSize, BlockType.Air);
        return ground;
    }

    /// <summary>A lean-to: a roof at <paramref name="ceilingY"/> over a square
    /// <paramref name="halfSize"/> either side of the centre, held up by one wall along its north
    /// edge and open on the other three sides.</summary>
    private static Ground LeanTo(int groundLevel, int floorY, int halfSize, int ceilingY)
    {
        var ground = new Ground(groundLevel);
        for (var y = floorY; y < ceilingY; y++)
            for (var d = -halfSize; d <= halfSize; d++)
                ground.Put(d, y, halfSize, BlockType.Plaster);
        for (var z = -halfSize; z <= halfSize; z++)
            for (var x = -halfSize; x <= halfSize; x++)
                ground.Put(x, ceilingY, z, BlockType.ShingleDark);
        return ground;
    }

    /// <summary>The whole weight of the shelter disc, every column's added.</summary>
    private static float DiscWeight()
    {
        var weight = 0f;
        for (var i = 0; i < SkyCover.ShelterColumns; i++) weight += SkyCover.ColumnWeight(i);
        return weight;
    }

    /// <summary>How loud rain in the column at an offset from the head is: the weight the disc's own
    /// table gives it, nothing off the disc.</summary>
    private static float Loudness(int dx, int dz)
    {
        var column = DiscColumnAt(dx, dz);
        return column < 0 ? 0f : SkyCover.ColumnWeight(column);
    }

    /// <summary>The columns the straight line from the head's column to one at an offset passes
    /// over, neither end included.</summary>
    private static IEnumerable<(int, int)> SightLine(int dx, int dz)
    {
        var steps = Math.Max(Math.Abs(dx), Math.Abs(dz));
        (int, int) last = (0, 0);
        for (var s = 1; s < steps; s++)
        {
            var at = ((int)MathF.Round(dx * (float)s / steps), (int)MathF.Round(dz * (float)s / steps));
            if (at == last || at == (dx, dz)) continue;
            last = at;
            yield return at;
        }
    }

    /// <summary>What one missing tile over the head leaves a shut room <paramref name="half"/> either
    /// side of the centre reading, by the disc's own table: the walls keep everything past them
    /// unheard, the roof keeps every column inside dry but the head's own.</summary>
    private static float ExpectedHoleShelter(int half)
    {
        var heard = 0f;
        for (var i = 0; i < SkyCover.ShelterColumns; i++)
        {
            var (dx, dz) = SkyCover.ColumnOffset(i);
            if (Math.Abs(dx) <= half && Math.Abs(dz) <= half) heard += SkyCover.ColumnWeight(i);
        }
        return heard > 0f ? 1f - SkyCover.ColumnWeight(0) / heard : 0f;
    }

    /// <summary>A place for the weather clock to roll over: a biome at a height, the severity of
    /// its ring and the country's dial, and a weight for each condition - the biome's own list when
    /// none is given.</summary>
    private static WeatherSite Site(Biome biome, int height, float severity, int dial, Func<WeatherKind, int>? weights)
        => new(0, biome, height, severity, dial, weights ?? (k => WeatherRules.Multiplicity(biome, k)));

    /// <summary>The next condition the clock rolls: whatever it runs is run out, and its calm is
    /// stepped half a second past so it rolls at once.</summary>
    private static WeatherKind NextRoll(WeatherClock clock, WeatherSite site)
    {
        while (clock.Current != WeatherKind.Clear) clock.Update(100000f, site);
        // A fresh clock spends its first update drawing its calm; on a running one this is no step.
        clock.Update(0f, site);
        clock.Update(clock.Calm + 0.5f, site);
        return clock.Current;
    }

    /// <summary>The shelter walk's scratch verdicts, reused across the scenes a guess is tried on.</summary>
    private struct GuessScratch
    {
        public ColumnVerdict[] seen;
    }

    /// <summary>The square wall round a walled yard, <see cref="wall"/> either side of the head.</summary>
    private struct WallRing
    {
        public int wall;
    }

    /// <summary>How far the rain bed's grade may move in one stride: the 3 grade units a second it
    /// travels, over the fade a stride takes.</summary>
    private const float StrideAllowance = 3f * FadeSeconds;

    /// <summary>How long one jump from flat ground holds the feet a voxel or more over where they
    /// left it.</summary>
    private static float JumpSecondsAboveAVoxel()
    {
        var ground = new Ground(63);
        var player = new Player { Position = new System.Numerics.Vector3(0.5f, 64f, 0.5f) };
        // Settled first, so the jump leaves from standing.
        Simulate(player, ground, System.Numerics.Vector3.Zero, 0.5f);
        var start = player.Position.Y;
        var above = 0f;
        for (var i = 0; i < 180; i++)
        {
            // The jump is pressed on the first frame only.
            player.Update(ground, 1f / 60f, System.Numerics.Vector3.Zero, i == 0, false, false, null);
            if (player.Position.Y >= start + 1f) above += 1f / 60f;
        }
        return above;
    }

    /// <summary>How high the roof of <see cref="RoofedGround"/> stands.</summary>
    private const int RoofedLid = 72;

    /// <summary>A player standing on the checks' ground at a column, after one still tick has let
    /// the body read the water round it.</summary>
    private static Player AcidPlayer(int x, int z, Ground ground)
    {
        var player = new Player { Position = new System.Numerics.Vector3(x + 0.5f, 64f, z + 0.5f) };
        player.Update(ground, 1f / 60f, System.Numerics.Vector3.Zero, false, false, false, null);
        return player;
    }

    /// <summary>A block laid on the head's own column, four over the ears; Air takes it away.</summary>
    private static void PlaceOnHead(BlockType block, ref Ground ground) => ground.Put(0, 70, 0, block);

    /// <summary>Walls of <paramref name="block"/> round the edge of the hall's 5x5 roof at 72, from the
    /// ground up to under it.</summary>
    private static void PlaceHallWalls(BlockType block, ref Ground ground)
    {
        for (var y = 64; y < 72; y++)
            for (var d = -2; d <= 2; d++)
            {
                ground.Put(d, y, -2, block);
                ground.Put(d, y, 2, block);
                ground.Put(-2, y, d, block);
                ground.Put(2, y, d, block);
            }
    }

    /// <summary>A roof of <paramref name="block"/> at <see cref="RoofedLid"/> over the square the drops
    /// are counted in, walled round from the ground when <paramref name="walled"/>.</summary>
    private static Ground RoofedGround(BlockType block, bool walled)
    {
        var ground = new Ground(63);
        for (var z = -13; z <= 13; z++)
            for (var x = -13; x <= 13; x++)
                ground.Put(x, RoofedLid, z, block);
        if (walled)
            for (var y = 64; y < RoofedLid; y++)
                for (var d = -13; d <= 13; d++)
                {
                    ground.Put(d, y, -13, block);
                    ground.Put(d, y, 13, block);
                    ground.Put(-13, y, d, block);
                    ground.Put(13, y, d, block);
                }
        return ground;
    }

    /// <summary>One frame of a storm's rain seen from <paramref name="eye"/>: the drops that land in
    /// the open cells under the roof of <see cref="RoofedGround"/>.</summary>
    private static int DropsIndoors(Ground room, RoofCache roofs, List<DrawnDrop> drops, float time, WeatherConfig cfg,
        System.Numerics.Vector3 eye)
    {
        drops.Clear();
        return StrayDropsBelow(room, roofs, drops, time, RoofedLid, new Camera { Position = eye }, cfg);
    }

    /// <summary>A plate of <paramref name="block"/> over the hall's footprint at the top of
    /// <see cref="WallPlate"/>'s walls; Air takes it away.</summary>
    private static void SetRoof(BlockType block, Ground ground, int head)
    {
        for (var u = -8; u <= 8; u++)
            for (var v = -8; v <= 8; v++)
                ground.Put(v, head + 6, u, block);
    }

    /// <summary>The dials of an atmosphere that carry a negative sentinel when nothing sets them,
    /// by name.</summary>
    private static IEnumerable<(string name, float value)> Dials(BiomeAtmosphere at) => new[]
    {
        ("the interior floor", at.InteriorFloor),
        ("where the haze starts", at.HazeStartMetres),
        ("where the haze ends", at.HazeEndMetres),
        ("the fog's density", at.FogDensity),
        ("the fog's coverage", at.FogCoverage),
        ("the fog's floor", at.FogBaseMetres),
        ("the fog's fade", at.FogFadeMetres),
        ("the fog's cloud size", at.FogCloudSizeMetres),
        ("the fog's drift", at.FogDriftSpeed),
        ("how far the fog reaches", at.FogMaxDistanceMetres),
    };

    /// <summary>How many of the rays meet a star at the given tuning's density.</summary>
    private static int Lit(System.Numerics.Vector3[] rays, WeatherConfig cfg)
    {
        var lit = 0;
        foreach (var ray in rays)
            if (StarField.Magnitude(ray, cfg) > 0f) lit++;
        return lit;
    }

    /// <summary>A roof of <paramref name="block"/> 17 wide four over the head, centred on the
    /// player's column; Air takes it away.</summary>
    private static void CoverHead(Ground ground, Player player, int head, BlockType block)
    {
        var px = (int)MathF.Floor(player.Position.X);
        var pz = (int)MathF.Floor(player.Position.Z);
        for (var u = -8; u <= 8; u++)
            for (var v = -8; v <= 8; v++)
                ground.Put(px + v, head + 4, pz + u, block);
    }

    /// <summary>The shipped deck's plan, its finest cell and the boxes last built on it.</summary>
    private sealed class TestPlan
    {
        public CloudPlan plan;
        public int cell;
        public List<CloudBox> boxes;

        /// <summary>How many cells the deck lays at a cover on a level, with no drift.</summary>
        public int Cells(float cover, int level)
        {
            CloudField.Boxes(0f, cover, in plan, level, 0f, 0f, boxes);
            var cells = 0;
            foreach (var box in boxes) cells += box.LengthCells;
            return cells;
        }

        /// <summary>Whether a box lies in the deck's finest ring.</summary>
        public bool Near(CloudBox box) => box.CellVoxels == cell;
    }

    /// <summary>A box of one build, matched against the boxes of another.</summary>
    private sealed class DriftPair
    {
        public TestPlan outer;
        public CloudBox box;

        /// <summary>Whether another box stands on the same cells at the same size.</summary>
        public bool Counterpart(CloudBox other) =>
            other.CellX == box.CellX && other.CellZ == box.CellZ
            && other.LengthCells == box.LengthCells && other.CellVoxels == box.CellVoxels;
    }

    /// <summary>A ground reader that counts how often it is asked, over <see cref="RelaySurface"/>.</summary>
    private sealed class CountingGround
    {
        public int calls;

        public int Read(int x, int z)
        {
            calls++;
            return (int)RelaySurface(x, z);
        }
    }

    /// <summary>The ground haze as an eye sees it: the frame it is laid by, the eye, and for the cliff
    /// the measured grid and the frame that reads its height under the eye.</summary>
    private sealed class HazeProbe
    {
        public FogFrame frame;
        public System.Numerics.Vector3 eye;
        public GroundHazeGrid grid;
        public FogFrame cliffFrame;

        /// <summary>The haze a point takes over ground at <paramref name="under"/>, under an open sky
        /// and no lamp.</summary>
        public float Weigh(System.Numerics.Vector3 point, float under)
            => FogLaw.GroundHazeWeight(in frame, point, eye, under, 1f, 0f);

        /// <summary>A point up a wall standing on the haze plane.</summary>
        public float UpWall(System.Numerics.Vector3 point) => Weigh(point, 100f);

        /// <summary>A point out across the ground of the haze plane.</summary>
        public float AcrossGround(System.Numerics.Vector3 point) => Weigh(point, 100f);

        /// <summary>A point over the cliff, over the ground the grid measured under it.</summary>
        public float OverCliff(System.Numerics.Vector3 point)
            => FogLaw.GroundHazeWeight(in cliffFrame, point, eye, grid.HeightAt(point.X, point.Z), 1f, 0f);
    }
}
