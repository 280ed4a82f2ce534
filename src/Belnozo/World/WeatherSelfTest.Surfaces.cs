/*
 * Provides the helpers for a weather self-test: scenes built in an in-memory ground, measures of
 * how sharply a value changes along sampled paths, per-frame limits on sampled eye values, and
 * shelter weighing over a disc of columns. Line builds the paths that LargestJump and
 * Discontinuity score. HeldRun records the frames that WitnessedSwing and FrameStepHeld judge.
 * StepSlack, OpenShare, RainingBeside and WeighUnheard read scratch arrays and tallies from a
 * DiscScope passed by ref, so their results build up across calls.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Belnozo.Core;

namespace Belnozo.World;

public static partial class WeatherSelfTest
{
    /// <summary>
    /// Lays a 17 by 17 slab four above the head and four walls at x or z of -8 and 8, running from
    /// the player's floored Y up to that slab, so the player stands in a closed box around the
    /// origin.
    /// </summary>
    private static void FlashlightBeam(BlockType block, ref BoxScope a)
    {
        for (var u = -8; u <= 8; u++)
        for (var v = -8; v <= 8; v++)
            a.ground.Put(v, a.head + 4, u, block);
        for (var y = (int)MathF.Floor(a.player.Position.Y); y <= a.head + 4; y++)
        for (var u = -8; u <= 8; u++)
        {
            a.ground.Put(u, y, -8, block);
            a.ground.Put(u, y, 8, block);
            a.ground.Put(-8, y, u, block);
            a.ground.Put(8, y, u, block);
        }
    }

    /// <summary>
    /// The shifts round toward negative infinity, so (5, 9) gives 60 + 1 + 1 = 62 and (-1, 0) gives
    /// 59.
    /// </summary>
    internal static float RelaySurface(int x, int z) => 60f + (x >> 2) + (z >> 3);

    /// <summary>
    /// RisingPath climbs from Y 100 to 108, so it crosses this one step of 0.16.
    /// </summary>
    internal static float SteppedLaw(Vector3 at) => at.Y < 102.4f ? 0.16f : 0f;

    /// <summary>The largest change of <paramref name="law"/> between two neighbouring points of the path.</summary>
    internal static float LargestJump(IEnumerable<Vector3> path, Func<Vector3, float> law, out Vector3 @where)
    {
        // Starting at zero means a constant law, or a path of fewer than two points, returns 0 and
        // leaves @where at its default.
        var largest = 0f;
        @where = default;
        float? last = null;
        foreach (var at in path)
        {
            var value = law(at);
            // The first point has no previous value; the strict comparison keeps the earlier of
            // equal jumps, and @where names the later point of the pair.
            if (last is { } previous && MathF.Abs(value - previous) > largest)
            {
                largest = MathF.Abs(value - previous);
                @where = at;
            }

            last = value;
        }

        return largest;
    }

    /// <summary>The part of the largest jump that does not shrink when the path is sampled twice as finely.</summary>
    internal static float Discontinuity(Func<float, IEnumerable<Vector3>> path, Func<Vector3, float> law,
        out Vector3 @where, out float jump)
    {
        // A smooth law's largest jump roughly halves when the spacing halves, so 2 * fine - jump
        // is near zero; a true step jumps the same at both spacings. A slope s gives 0.02s and
        // 0.01s, so the result is 0; SteppedLaw on RisingPath gives 0.16 both times, so the result
        // is 0.16.
        jump = LargestJump(path(0.02f), law, out @where);
        var fine = LargestJump(path(0.01f), law, out _);
        return MathF.Max(0f, 2f * fine - jump);
    }

    internal static IEnumerable<Vector3> Line(Vector3 from, Vector3 to, float spacing)
    {
        // Rounding up keeps each step at most spacing and yields n + 1 points, both ends included;
        // 8 units at 0.02 gives about 400 steps.
        var n = (int)MathF.Ceiling(Vector3.Distance(from, to) / spacing);
        for (var i = 0; i <= n; i++)
            yield return Vector3.Lerp(from, to, (float)i / n);
    }

    internal static IEnumerable<Vector3> RisingPath(float spacing)
        => Line(new Vector3(40.5f, 100f, 0.5f), new Vector3(40.5f, 108f, 0.5f), spacing);

    internal static IEnumerable<Vector3> FlatPath(float spacing)
        => Line(new Vector3(1.5f, 100f, 0.5f), new Vector3(152.70001f, 100f, 0.5f), spacing);

    /// <summary>
    /// The surface is 99 below x 60 and 105 from x 60 on.
    /// </summary>
    internal static int StepSurface(int x, int z) => x >= 60 ? 105 : 99;

    /// <summary>
    /// Walks flat to x 60, climbs to 106 and walks on to x 80; each join repeats its corner point,
    /// which adds a zero jump.
    /// </summary>
    internal static IEnumerable<Vector3> StepPath(float spacing)
        => Line(new Vector3(40f, 100f, 0.5f), new Vector3(60f, 100f, 0.5f), spacing)
            .Concat(Line(new Vector3(60f, 100f, 0.5f), new Vector3(60f, 106f, 0.5f), spacing))
            .Concat(Line(new Vector3(60f, 106f, 0.5f), new Vector3(80f, 106f, 0.5f), spacing));

    /// <summary>
    /// Gives, for each eye index, the spread between its smallest and largest value over all
    /// frames.
    /// </summary>
    private static float[] WitnessedSwing(List<float[]> frames, ref EyeRun a)
    {
        var swing = new float[a.n];
        for (var k = 0; k < a.n; k++)
        {
            var least = float.PositiveInfinity;
            var greatest = float.NegativeInfinity;
            foreach (var frame in frames)
            {
                least = MathF.Min(least, frame[k]);
                greatest = MathF.Max(greatest, frame[k]);
            }

            swing[k] = greatest - least;
        }

        return swing;
    }

    /// <summary>
    /// Compares each frame with the one before it and stops at the first jump over its limit,
    /// printing why and returning false. Drift and Floor use fixed allowances; other rules first
    /// pass any jump within EyeSeen[k]; Look then uses lookAllowance as is, and the rest scale it
    /// by the index's swing.
    /// </summary>
    private static bool FrameStepHeld(string what, List<float[]> frames, float[] swing, ref EyeRun a)
    {
        for (var t = 1; t < frames.Count; t++)
        for (var k = 0; k < a.n; k++)
        {
            var jump = MathF.Abs(frames[t][k] - frames[t - 1][k]);
            if (EyeRules[k] == EyeRule.Drift)
            {
                if (jump <= a.driftAllowance) continue;
                Console.WriteLine(
                    $"    {what}: the fog's finest octave cycled " +
                    $"{WeatherSafety.CyclesPerSecond(jump / (1f / 60f)):0.##} times a second at frame " +
                    $"{t} ({frames[t - 1][k]:0.###} -> {frames[t][k]:0.###} cloud widths); " +
                    $"{1.5f:0.##} a second is the most that cannot read as a flash");
                return false;
            }

            if (EyeRules[k] == EyeRule.Floor)
            {
                // The message turns voxels per frame into metres per second: a jump of 0.1 gives
                // 0.1 * 0.5 * 60 = 3.
                if (jump <= a.floorAllowance) continue;
                Console.WriteLine(
                    $"    {what}: the fog floor moved {jump * 0.5f / (1f / 60f):0.##} metres a " +
                    $"second at frame {t} ({frames[t - 1][k]:0.##} -> {frames[t][k]:0.##} voxels); " +
                    $"{30f:0.##} a second is the most the whole field may slide");
                return false;
            }

            if (jump <= EyeSeen[k]) continue;

            var rule = EyeRules[k];
            if (rule == EyeRule.Look)
            {
                if (jump <= a.lookAllowance) continue;
                Console.WriteLine(
                    $"    {what}: {EyeNames[k]} moved {jump / (1f / 60f):0.###} a second at frame {t} " +
                    $"({frames[t - 1][k]:0.####} -> {frames[t][k]:0.####}); " +
                    $"{0.25f:0.##} a second is the most that cannot read as a flash");
                return false;
            }

            // Here the limit is a share of the whole ramp, so an index with a swing of 2 may move
            // 2 * lookAllowance in a frame; the 1e-6 floor below only keeps the printed ratio
            // finite.
            if (jump <= swing[k] * a.lookAllowance) continue;
            Console.WriteLine(
                $"    {what}: {EyeNames[k]} crossed " +
                $"{jump / MathF.Max(1e-6f, swing[k]) / (1f / 60f):0.###} of its whole ramp in a " +
                $"second at frame {t} ({frames[t - 1][k]:0.####} -> {frames[t][k]:0.####}, swing " +
                $"{swing[k]:0.####}); {0.25f:0.##} a second is the most that cannot " +
                "read as a flash");
            return false;
        }

        return true;
    }

    /// <summary>A storm summoned 60 frames in, optionally cleared at frame 240, run for 1800 frames with
    /// every eye read at each of them.</summary>
    private static List<float[]> HeldRun(bool clearedEarly, ref EyeRun a, ref ChargeScope b, ref HourScope c)
    {
        // With PendingJobs 0 below the default MaxPendingJobs of 4, the ground is never Streaming;
        // the fixed seed 11 repeats the same run.
        var keeper = new WeatherKeeper(new Ground(64) { PendingJobs = 0 }, new Random(11),
            WeatherTerrain.Level(Biome.Plains, 64));
        // The player stands one block above the grass at floor 64.
        var player = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };
        var day = new DayCycle(c.hour);
        var eye = new EyeState();
        var frames = new List<float[]>();
        // 1800 frames at 1/60 s is 30 seconds; each frame updates the keeper first and then
        // samples the eye, giving one array per frame.
        for (var i = 0; i < 1800; i++)
        {
            if (i == 60)
                keeper.Summon(b.kind, player.Position, Vector3.UnitX);
            if (clearedEarly && i == 240)
                keeper.Summon(WeatherKind.Clear, player.Position, Vector3.UnitX);
            keeper.Update(1f / 60f, player, null, false, player.Position);
            frames.Add(eye.Sample(keeper, day, a.g, a.farVoxels, 1f / 60f, a.cfg));
        }

        return frames;
    }

    /// <summary>The most entries of <paramref name="at"/> that fall inside any window of <paramref name="span"/>.</summary>
    internal static int MostWithin(List<int> at, int span)
    {
        // Expects at sorted ascending, since the inner loop stops at the first entry span or more
        // past at[i]; [0, 5, 9, 20] with span 10 gives 3.
        var most = 0;
        for (var i = 0; i < at.Count; i++)
        {
            var count = 0;
            for (var j = i; j < at.Count && at[j] - at[i] < span; j++)
                count++;
            most = Math.Max(most, count);
        }

        return most;
    }

    /// <summary>
    /// First throws when no pair carries the biome asked for.
    /// </summary>
    private static BiomeAtmosphere AirAt(int x, ref AirScope a)
    {
        if (x >= 0)
            return a.airs.First(p => p.Item1 == Biome.Rimefall).Item2;
        return a.airs.First(p => p.Item1 == Biome.WickedPlains).Item2;
    }

    /// <summary>
    /// Counts a weighing, fills the shelter verdicts at both cells, then adds up the weight of
    /// columns whose verdict differs or whose world position falls outside the other cell's disc;
    /// the result is moved minus that changed share of the disc weight.
    /// </summary>
    private static float StepSlack(IVoxelSource yard, int ax, int ay, int az, int bx, int by, int bz, float moved,
        ref DiscScope a)
    {
        a.weighed++;
        // The returned cover is not used; only the verdicts written into the scope's here and
        // there arrays are, and those arrays are reused between calls.
        SkyCover.ShelterDetail(yard, ax, ay, az, a.here, null);
        SkyCover.ShelterDetail(yard, bx, by, bz, a.there, null);
        var changed = 0f;
        for (var k = 0; k < SkyCover.ShelterColumns; k++)
        {
            var (dx, dz) = SkyCover.ColumnOffset(k);
            // A negative index is taken to mean the world column lies outside b's disc, so its
            // whole weight counts as changed.
            var other = DiscColumnAt(ax + dx - bx, az + dz - bz);
            if (other < 0)
                changed += SkyCover.ColumnWeight(k);
            else if (a.here[k] != a.there[other])
                changed += MathF.Max(SkyCover.ColumnWeight(k), SkyCover.ColumnWeight(other));
        }

        // Counts b's columns that have no place in a's disc, which the first loop cannot see.
        for (var k = 0; k < SkyCover.ShelterColumns; k++)
        {
            var (dx, dz) = SkyCover.ColumnOffset(k);
            if (DiscColumnAt(bx + dx - ax, bz + dz - az) < 0)
                changed += SkyCover.ColumnWeight(k);
        }

        return moved - changed / a.discWeight;
    }

    private static (float, float) OpenShare(IVoxelSource yard, int x, int y, int z, ref DiscScope a)
    {
        var cover = SkyCover.ShelterDetail(yard, x, y, z, a.verdicts, null);
        var dry = 0f;
        for (var k = 0; k < SkyCover.ShelterColumns; k++)
            if (a.verdicts[k] == ColumnVerdict.Dry)
                dry += SkyCover.ColumnWeight(k);
        dry /= a.discWeight;
        // Rescales cover over the columns that are not dry: cover 0.6 with dry 0.2 gives 0.4 / 0.8
        // = 0.5; a fully dry disc gives 0.
        return (dry >= 1f ? 0f : MathF.Max(0f, (cover - dry) / (1f - dry)), dry);
    }

    private static bool OpenSky(int x, int y, int z, ref YardScope a)
    {
        if (SkyCover.Roofed(a.yard, x, y, z))
            return false;
        for (var k = 0; k < SkyCover.ShelterColumns; k++)
        {
            var (dx, dz) = SkyCover.ColumnOffset(k);
            // Only non-solid neighbours within a radius of 3 at the same height can make the cell
            // count as sheltered.
            if (dx * dx + dz * dz <= 9 && !Blocks.IsSolid(a.yard.GetBlock(x + dx, y, z + dz)) &&
                SkyCover.Roofed(a.yard, x + dx, y, z + dz))
                return false;
        }

        return true;
    }

    private static float RainingBeside(int x, int y, int z, ref DiscScope a, ref YardScope b)
    {
        var open = 0f;
        foreach (var (dx, dz, weight, screens) in a.nearColumns)
        {
            // A column counts only if it is loaded, is not a roof block itself and has no roof
            // over it.
            if (b.yard.IsLoaded(x + dx, y, z + dz) && !SkyCover.IsRoof(b.yard.GetBlock(x + dx, y, z + dz)) &&
                !SkyCover.Roofed(b.yard, x + dx, y, z + dz))
            {
                var through = 1f;
                foreach (var (sx, sz) in screens)
                    through *= 1f - Screening(b.yard, x + sx, y, z + sz);
                open += weight * through;
            }
        }

        return open;
    }

    private static void WeighUnheard(int x, int y, int z, float grade, string @where, ref DiscScope a,
        ref YardScope b)
    {
        if (grade < a.worthAsking)
            return;
        var open = RainingBeside(x, y, z, ref a, ref b);
        if (open <= 0f)
            return;
        // Counts every cell that clears worthAsking and has some open weight beside it, whether or
        // not it sets a new worst.
        a.owing++;
        // The gap is how far the grade exceeds the shelter its open neighbours allow: grade 0.9
        // with 0.4 open gives 0.9 - 0.6 = 0.3.
        var gap = grade - (1f - open / a.discWeight);
        if (gap <= a.worstUnheard)
            return;
        a.worstUnheard = gap;
        a.unheardAt =
            $"{@where} reads {grade:0.000} sheltered with {open / a.discWeight:0.000} of the disc's weight raining wide open beside it";
    }

    /// <summary>
    /// Both NextDouble and the protected Sample return 0.999999, just under 1, pinning every double
    /// drawn through them near the top of the range.
    /// </summary>
    private sealed class AlwaysClear : Random
    {
        protected override double Sample() => 0.999999;

        public override double NextDouble() => 0.999999;
    }

    /// <summary>
    /// In-memory world: cells set by Put or SetBlocks win, and otherwise each column is basalt at y
    /// 0, stone up to the grass at floorY, and air above it or below 0. WorldCalls counts GetBlock
    /// and IsLoaded reads.
    /// </summary>
    private sealed class Ground : IWeatherGround, IVoxelSource
    {
        private int _floorY;
        private readonly Dictionary<(int, int, int), BlockType> _cells = new();

        public readonly Dictionary<(int, int, int), BlockType> Overrides = new();
        public readonly HashSet<(int, int)> Claimed = new();
        public readonly HashSet<(int, int)> Unloaded = new();
        public bool LoadsAfterForget;
        public int SetBlocksCalls;
        public List<(int x, int y, int z, BlockType)> LastBatch = new();
        public int WorldCalls;

        public Ground(int floorY)
        {
            _floorY = floorY;
            MaxPendingJobs = 4;
        }

        public int PendingJobs { get; set; }
        public int MaxPendingJobs { get; set; }
        /// <summary>
        /// Streaming turns on once PendingJobs reaches MaxPendingJobs, which the constructor sets
        /// to 4.
        /// </summary>
        public bool Streaming => PendingJobs >= MaxPendingJobs;
        public IEnumerable<KeyValuePair<(int x, int y, int z), BlockType>> All => Overrides;

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            WorldCalls++;
            if (_cells.TryGetValue((wx, wy, wz), out var b)) return b;
            // Basalt is checked before grass, so a floor of 0 makes y 0 basalt.
            if (wy < 0 || wy > _floorY) return BlockType.Air;
            if (wy == 0) return BlockType.Basalt;
            return wy == _floorY ? BlockType.GrassPlains : BlockType.Stone;
        }

        public bool IsLoaded(int wx, int wy, int wz)
        {
            WorldCalls++;
            // Loading is tracked per column, so y plays no part.
            return !Unloaded.Contains((wx, wz));
        }

        /// <summary>
        /// Writes the cell alone, unlike SetBlocks, so Put blocks never appear in Overrides or All.
        /// </summary>
        public void Put(int wx, int wy, int wz, BlockType block) => _cells[(wx, wy, wz)] = block;

        public void SetBlocks(IEnumerable<(int, int, int, BlockType)> blocks)
        {
            SetBlocksCalls++;
            // Materialising once reads the input a single time and keeps this exact batch in
            // LastBatch.
            LastBatch = blocks.ToList();
            foreach (var (wx, wy, wz, block) in LastBatch)
            {
                Overrides[(wx, wy, wz)] = block;
                _cells[(wx, wy, wz)] = block;
            }
        }

        public BlockType? OverrideAt(int wx, int wy, int wz)
            => Overrides.TryGetValue((wx, wy, wz), out var b) ? b : null;

        public void ForgetOverride(int wx, int wy, int wz)
        {
            // The cell keeps the forgotten block; only the override record goes, and with
            // LoadsAfterForget the column reads as loaded again.
            Overrides.Remove((wx, wy, wz));
            if (LoadsAfterForget) Unloaded.Remove((wx, wz));
        }

        public bool FeatureAt(int wx, int wz) => Claimed.Contains((wx, wz));
    }

    private sealed partial record Walked(
        float WorstFlat, string FlatAt, float WorstStep, string StepAt, float WorstUp, string UpAt,
        float WorstGate, string GateAt, int Weighed, int EarsAbove, int ClearAbove, float LoudestOpenCell,
        string OpenCellAt, float LoudestJumpedInto, string JumpedIntoAt, float WorstRiseIntoRain,
        string RiseIntoRainAt, int Cells, int Roofed, int Steps, int Jumps, int Buildings, int Sites,
        int Rooms, float LoudestRoomCell, string RoomCellAt, float WorstUnheard, string UnheardAt, int Owing);
}
