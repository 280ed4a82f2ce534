/*
 * Renders one eye-level picture of the generated world and writes it as a PNG. It casts one ray
 * per subsample through voxels that are generated on demand, then averages, gamma-adjusts and
 * saves the pixels. Run parses the arguments, builds the generator and waits for its rivers, then
 * places the camera. The camera sits either above a column's ground or beside the nearest non-sea
 * river segment, and may be turned toward a target. Rows are traced in parallel: each row owns a
 * Cache, while one Scene shares generated chunks between them. Trace walks voxels, Shade adds sun
 * shadow and occlusion, and Finish blends in water and haze.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using Belnozo.World.Farlands;
using Belnozo.World.Rivers;

namespace Belnozo.World;

// --view: an eye-level picture of a place, traced straight from the terrain generator
// and written as a PNG.
public static class ViewReport
{
    private const string Usage =
        "Usage: Belnozo --view seed x z [yaw=deg] [pitch=deg] [fov=deg] " +
        "[up=voxels | eyey=y] " +
        "[target=x,z[,y]] [river=x,z [back=voxels] [side=voxels] [upstream=1]] " +
        "[w=1280] [h=720] [ss=2] [far=320] [trees=0|1] [cover=0|1] " +
        "[sun=azimuth,elevation] [file=out.png] [landform=legacy|terraced]";

    /// <summary>
    /// Returns 0 once the image is written, and 2 when the arguments are rejected or no usable
    /// river segment exists.
    /// </summary>
    public static int Run(string[] args)
    {
        Settings s;
        // Pins the formatting culture for this thread and the default for new threads, so the
        // printed numbers use a dot as the decimal separator.
        var culture = CultureInfo.GetCultureInfo("en-US");
        CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        if (!TryParse(args, out s, out string? problem))
        {
            Console.WriteLine("--view: " + problem);
            Console.WriteLine(Usage);
            return 2;
        }

        // With lodbefore set, the generator comes from WithFarlandsFault; otherwise it is built
        // from the seed and the chosen landform.
        var generator = s.LodBefore
            ? TerrainGenerator.WithFarlandsFault(s.Seed, Belnozo.World.Farlands.FarFault.LodOld)
            : new TerrainGenerator(s.Seed, s.Landform);
        var clock = Stopwatch.StartNew();
        // Blocks until the rivers are prepared, before any RiversFor, GetHeight or Generate call
        // below; that wait is reported as riverMs.
        generator.PrepareRivers().Wait();
        double riverMs = clock.Elapsed.TotalMilliseconds;
        float yaw = s.Yaw * MathF.PI / 180f, pitch = s.Pitch * MathF.PI / 180f;

        Vector3 eye;
        // Finds the segment nearest the river point, skipping sea reaches. It projects the point
        // onto each segment with t clamped to 0..1 and compares squared distances. Example: for a
        // segment from (0,0) to (10,0) and a point at (4,3), t is 0.4, the foot is (4,0) and d2 is
        // 9.
        if (s.River is { } mouth)
        {
            var rivers = generator.RiversFor(WorldRings.Snapshot);
            int segment = -1;
            float best = float.MaxValue;
            for (int i = 0; i < rivers.Segments.Length; i++)
            {
                ref readonly var s2 = ref rivers.Segments[i];
                if ((s2.Flags & SegmentFlags.SeaReach) != 0) continue;
                float ex = s2.BX - s2.AX, ez = s2.BZ - s2.AZ;
                // Segments whose squared length is below 1e-6 are measured from their A end only.
                float t = ex * ex + ez * ez < 1e-6f ? 0f
                    : Math.Clamp(((mouth.X - s2.AX) * ex + (mouth.Z - s2.AZ) * ez) / (ex * ex + ez * ez), 0f, 1f);
                float dx = s2.AX + ex * t - mouth.X, dz = s2.AZ + ez * t - mouth.Z;
                float d2 = dx * dx + dz * dz;
                if (d2 < best) { best = d2; segment = i; }
            }
            // Reached only when the list is empty or every segment is a sea reach.
            if (segment < 0) { Console.WriteLine("--view: no river segment found"); return 2; }

            var segmentRef = rivers.Segments[segment];
            float segmentLength = MathF.Sqrt((segmentRef.BX - segmentRef.AX) * (segmentRef.BX - segmentRef.AX)
                + (segmentRef.BZ - segmentRef.AZ) * (segmentRef.BZ - segmentRef.AZ));
            // along is the unit direction from A to B, and side is along turned a quarter turn.
            // The camera stands Back voxels behind the foot and Side voxels across. Example: with
            // along (1,0), foot (4,0), back 24 and side 0, aim is (-20,0).
            var along = new Vector2((segmentRef.BX - segmentRef.AX) / segmentLength,
                (segmentRef.BZ - segmentRef.AZ) / segmentLength);
            var point = new Vector2(mouth.X, mouth.Z);
            var foot = new Vector2(segmentRef.AX, segmentRef.AZ) + along * Math.Clamp(Vector2.Dot(
                point - new Vector2(segmentRef.AX, segmentRef.AZ), along), 0f, segmentLength);
            var side = new Vector2(-along.Y, along.X);
            var aim = foot - along * s.Back + side * s.Side;

            // Takes the water level as the mean of SA and SB, raised to the sampled surface at the
            // aim column when that is positive. Unless eyey is given, the eye goes one voxel plus
            // Up above the higher of water and ground.
            float surface = (segmentRef.SA + segmentRef.SB) * 0.5f;
            var waterAt = rivers.Sample((int)MathF.Floor(aim.X), (int)MathF.Floor(aim.Y));
            if (waterAt.Surface > 0) surface = MathF.Max(surface, waterAt.Surface);
            float ground = generator.GetHeight((int)MathF.Floor(aim.X), (int)MathF.Floor(aim.Y));
            float eyeY = s.EyeY ?? MathF.Max(surface, ground) + 1f + s.Up;
            // The 0.5 offsets put the eye in the middle of its column.
            eye = new Vector3(aim.X + 0.5f, eyeY, aim.Y + 0.5f);
            // Overwrites X and Z with the camera column, so the default file name names it; the
            // cast truncates toward zero.
            s.X = (int)aim.X;
            s.Z = (int)aim.Y;
            // Yaw follows the forward convention below, where forward is (sin yaw, 0, -cos yaw),
            // so Atan2(x, -z) faces along the segment. A target given later overrides this.
            if (!s.Target.HasValue)
            {
                // Downstream unless asked for upstream, slightly down.
                yaw = MathF.Atan2(along.X, -along.Y);
                if (s.Upstream) yaw += MathF.PI;
                if (!s.PitchGiven) pitch = -8f * MathF.PI / 180f;
            }
        }
        else
        {
            float eyeY = s.EyeY ?? generator.GetHeight(s.X, s.Z) + 1f + s.Up;
            eye = new Vector3(s.X + 0.5f, eyeY, s.Z + 0.5f);
        }

        // Aiming at a target replaces any yaw and pitch set before. The height defaults to one
        // voxel above the ground at the target column. Yaw comes from the horizontal offset, and
        // pitch from the rise over the horizontal distance.
        if (s.Target is { } aimed)
        {
            float height = aimed.Y ?? generator.GetHeight((int)aimed.X, (int)aimed.Z) + 1f;
            var delta = new Vector3(aimed.X + 0.5f - eye.X, height - eye.Y, aimed.Z + 0.5f - eye.Z);
            yaw = MathF.Atan2(delta.X, -delta.Z);
            pitch = MathF.Atan2(delta.Y, MathF.Sqrt(delta.X * delta.X + delta.Z * delta.Z));
        }

        // Yaw 0 looks toward -Z and yaw 90 degrees toward +X. right stays horizontal, and up =
        // right x forward is at right angles to both. Example: at yaw 0 and pitch 0 these are
        // (0,0,-1), (1,0,0) and (0,1,0).
        var forward = new Vector3(MathF.Sin(yaw) * MathF.Cos(pitch), MathF.Sin(pitch),
            -MathF.Cos(yaw) * MathF.Cos(pitch));
        var right = new Vector3(MathF.Cos(yaw), 0f, MathF.Sin(yaw));
        var up = Vector3.Cross(right, forward);

        // The sun direction uses the same convention, with azimuth as yaw and elevation as pitch.
        float azimuth = s.SunAzimuth * MathF.PI / 180f, elevation = s.SunElevation * MathF.PI / 180f;
        var sun = new Vector3(MathF.Sin(azimuth) * MathF.Cos(elevation), MathF.Sin(elevation),
            -MathF.Cos(azimuth) * MathF.Cos(elevation));

        // Far terrain is looked up only when lod is above 0. The camera's chunk is found with >>
        // 5, which floors negative values. A stride of 0 returns null, and Scene then falls back
        // to generated chunks.
        Func<int, int, int, BlockType?>? farBlock = null;
        if (s.LodDetail > 0)
        {
            var lodWorld = new FarlandsLodTools.LodScene(generator, s.LodQuick, s.Trees);
            int camX = (int)MathF.Floor(eye.X) >> 5, camZ = (int)MathF.Floor(eye.Z) >> 5;
            int detail = s.LodDetail;
            farBlock = (x, y, z) =>
            {
                int stride = FarlandsLodTools.StrideAt(x, z, camX, camZ, detail);
                return stride != 0 ? lodWorld.BlockAt(stride, x, y, z) : null;
            };
        }
        var world = new Scene(generator, s.Trees, s.Cover, farBlock);
        // The buffer holds Samples x Samples rays per output pixel; for example, 1280x720 at ss=2
        // gives 2560x1440 rays.
        int w = s.Width * s.Samples, h = s.Height * s.Samples;
        // tanY is the tangent of half the vertical field of view, and tanX widens it by the aspect
        // ratio. At fov 60 and 16:9, tanY is about 0.577 and tanX about 1.026.
        float tanY = MathF.Tan(s.Fov * MathF.PI / 360f), tanX = tanY * s.Width / s.Height;
        var colours = new Vector3[w * h];
        clock.Restart();
        // Each row makes its own Cache, because every lookup changes it. Rows write to separate
        // parts of colours.
        Parallel.For(0, h, row =>
        {
            var cache = new Cache();
            for (int col = 0; col < w; col++)
            {
                // Maps each pixel centre to -1..1, with y flipped so that row 0 is the top of the
                // image.
                float nx = (2f * (col + 0.5f) / w - 1f) * tanX;
                float ny = (1f - 2f * (row + 0.5f) / h) * tanY;
                var dir = Vector3.Normalize(forward + right * nx + up * ny);
                colours[row * w + col] = Trace(world, cache, eye, dir, sun, s.Far);
            }
        });
        double traceMs = clock.Elapsed.TotalMilliseconds;

        // Averages each block of subsamples, clamps the result to 0..1, and raises it to the power
        // 0.92, which lifts mid tones slightly. Adding 0.5 before the cast rounds to the nearest
        // byte.
        var rgb = new byte[s.Width * s.Height * 3];
        for (int row = 0; row < s.Height; row++)
        for (int col = 0; col < s.Width; col++)
        {
            var mean = Vector3.Zero;
            for (int r = 0; r < s.Samples; r++)
            for (int c = 0; c < s.Samples; c++)
                mean += colours[(row * s.Samples + r) * w + col * s.Samples + c];
            mean /= s.Samples * s.Samples;
            mean = Vector3.Clamp(mean, Vector3.Zero, Vector3.One);
            int o = (row * s.Width + col) * 3;
            rgb[o] = (byte)(MathF.Pow(mean.X, 0.92f) * 255f + 0.5f);
            rgb[o + 1] = (byte)(MathF.Pow(mean.Y, 0.92f) * 255f + 0.5f);
            rgb[o + 2] = (byte)(MathF.Pow(mean.Z, 0.92f) * 255f + 0.5f);
        }
        string path = s.File ?? $"view_{s.Seed}_{s.X}_{s.Z}.png";
        PngFile.Write(path, s.Width, s.Height, rgb);
        Console.WriteLine($"Seed {s.Seed}, eye ({eye.X:0.0}, {eye.Y:0.0}, {eye.Z:0.0}), yaw {yaw * 180 / MathF.PI:0.0}, pitch {pitch * 180 / MathF.PI:0.0}, " +
            $"fov {s.Fov:0}, {s.Width}x{s.Height} at {s.Samples}x{s.Samples}: {path}");
        Console.WriteLine($"rivers {riverMs:0} ms, {world.ChunksGenerated} chunks generated, trace {traceMs:0} ms");
        return 0;
    }

    /// <summary>
    /// args[0] is not read. Seed, x and z must be integers at positions 1 to 3. The key=value pairs
    /// after them have case-insensitive keys, a repeated key overwrites the earlier one, and the
    /// first bad pair stops parsing with a message.
    /// </summary>
    private static bool TryParse(string[] args, out Settings s, out string? error)
    {
        s = new Settings();
        error = null;
        if (args.Length < 4 || !int.TryParse(args[1], out s.Seed) || !int.TryParse(args[2], out s.X)
            || !int.TryParse(args[3], out s.Z))
        {
            error = "seed, x and z are needed";
            return false;
        }
        for (int i = 4; i < args.Length; i++)
        {
            int eq = args[i].IndexOf('=');
            // An index of 0 or less rejects both a missing '=' and an empty key.
            if (eq <= 0)
            {
                error = args[i] + ": expected key=value";
                return false;
            }
            string key = args[i].Substring(0, eq).ToLowerInvariant();
            string value = args[i].Substring(eq + 1);
            bool ok = true;
            switch (key)
            {
                case "yaw":
                    ok = TryFloat(value, out s.Yaw);
                    break;
                case "pitch":
                    ok = TryFloat(value, out s.Pitch);
                    // PitchGiven lets river mode keep an explicit pitch instead of its own -8
                    // degrees.
                    s.PitchGiven = true;
                    break;
                case "fov":
                    ok = TryFloat(value, out s.Fov) && s.Fov > 5f && s.Fov < 150f;
                    break;
                case "up":
                    ok = TryFloat(value, out s.Up);
                    break;
                case "eyey":
                    // An explicit eye height replaces both the ground or water lookup and the Up
                    // offset.
                    ok = TryFloat(value, out float eyeY);
                    s.EyeY = eyeY;
                    break;
                case "target":
                {
                    var parts = value.Split(',');
                    float tx = 0f, tz = 0f, ty = 0f;
                    ok = (parts.Length == 2 || parts.Length == 3) && TryFloat(parts[0], out tx)
                        && TryFloat(parts[1], out tz) && (parts.Length == 2 || TryFloat(parts[2], out ty));
                    // A missing third value leaves Y null, which aims one voxel above the ground
                    // at the target.
                    if (ok) s.Target = (tx, tz, parts.Length == 3 ? ty : null);
                    break;
                }
                case "river":
                {
                    var parts = value.Split(',');
                    float rx = 0f, rz = 0f;
                    ok = parts.Length == 2 && TryFloat(parts[0], out rx) && TryFloat(parts[1], out rz);
                    if (ok) s.River = (rx, rz);
                    break;
                }
                case "back":
                    ok = TryFloat(value, out s.Back);
                    break;
                case "side":
                    ok = TryFloat(value, out s.Side);
                    break;
                // upstream, trees, lodquick and lodbefore treat anything except "0" as true, but
                // cover turns on only for exactly "1".
                case "upstream":
                    s.Upstream = value != "0";
                    break;
                case "w":
                    ok = int.TryParse(value, out s.Width) && s.Width >= 16 && s.Width <= 4096;
                    break;
                case "h":
                    ok = int.TryParse(value, out s.Height) && s.Height >= 16 && s.Height <= 4096;
                    break;
                case "ss":
                    ok = int.TryParse(value, out s.Samples) && s.Samples >= 1 && s.Samples <= 4;
                    break;
                case "far":
                    ok = int.TryParse(value, out s.Far) && s.Far >= 16 && s.Far <= 8000;
                    break;
                case "trees":
                    s.Trees = value != "0";
                    break;
                case "cover":
                    s.Cover = value == "1";
                    break;
                // The haze value goes into the static Haze field that Finish reads, not into
                // Settings.
                case "haze":
                    ok = TryFloat(value, out float haze) && haze >= 50f && haze <= 20000f;
                    if (ok) Haze = haze;
                    break;
                case "lod":
                    // lod=0 turns far terrain off.
                    ok = int.TryParse(value, out s.LodDetail) && s.LodDetail >= 0 && s.LodDetail <= 64;
                    break;
                case "lodquick":
                    s.LodQuick = value != "0";
                    break;
                case "lodbefore":
                    s.LodBefore = value != "0";
                    break;
                case "sun":
                {
                    var parts = value.Split(',');
                    ok = parts.Length == 2 && TryFloat(parts[0], out s.SunAzimuth)
                        && TryFloat(parts[1], out s.SunElevation);
                    break;
                }
                case "landform":
                    // Accepts only a named member, ignoring case. The int check refuses numeric
                    // text that Enum.TryParse would accept, and IsDefined refuses values outside
                    // the defined members.
                    ok = Enum.TryParse(value, true, out LandformKind landform) && Enum.IsDefined(landform)
                        && !int.TryParse(value, out _);
                    if (ok) s.Landform = landform;
                    break;
                case "file":
                    s.File = value;
                    break;
                default:
                    error = "unknown key " + key;
                    return false;
            }
            if (!ok)
            {
                error = key + "=" + value + " is not a valid value";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Distance scale for fog in Finish; fog reaches about 63% at this distance.
    /// </summary>
    private static float Haze = 420f;

    /// <summary>
    /// Horizon is also the colour that fog blends toward.
    /// </summary>
    private static readonly Vector3 Horizon = new(0.80f, 0.88f, 0.96f);
    private static readonly Vector3 Zenith = new(0.30f, 0.52f, 0.92f);
    private static readonly Vector3 WaterTint = new(0.07f, 0.24f, 0.31f);

    internal static bool TryFloat(string text, out float value)
        => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private sealed class Settings
    {
        public int Seed;
        public int X, Z;
        public float Yaw;
        /// <summary>
        /// River mode keeps this default only when pitch is given explicitly; otherwise it uses -8
        /// degrees.
        /// </summary>
        public float Pitch = -10f;
        public float Fov = 60f;
        public float Up = 5f;
        public bool PitchGiven;
        public float? EyeY;
        public (float X, float Z, float? Y)? Target;
        public (float X, float Z)? River;
        public float Back = 24f, Side = 0f;
        public bool Upstream;
        public int Width = 1280, Height = 720, Samples = 2, Far = 320;
        public bool Trees = true, Cover;
        public int LodDetail;
        public bool LodQuick;
        public bool LodBefore;
        public float SunAzimuth = 235f, SunElevation = 52f;
        public LandformKind Landform = LandformKind.Terraced;
        public string? File;
    }

    // The chunk the current ray is in.
    private sealed class Cache
    {
        /// <summary>
        /// Chunk coordinates of the cached chunk, which have meaning only while Chunk is set.
        /// </summary>
        public int X, Y, Z;
        public Chunk? Chunk;
    }

    /// <summary>
    /// Block lookup shared by every row during a trace. It hides tree blocks when trees are off and
    /// decides what stops a ray.
    /// </summary>
    private sealed class Scene
    {
        private readonly TerrainGenerator _generator;
        private readonly bool _trees;
        private readonly bool _cover;
        // The far terrain, when LOD detail is asked for; null inside the detailed range.
        private readonly Func<int, int, int, BlockType?>? _farBlock;
        /// <summary>
        /// GetOrAdd may run its factory more than once when rows race, but only one Lazy is stored.
        /// With Lazy's default thread-safety, its Value runs Generate once, so _generated counts
        /// each chunk once.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<ChunkPos,
            Lazy<Chunk>> _chunks = new();
        private int _generated;

        public Scene(TerrainGenerator generator, bool trees, bool cover,
            Func<int, int, int, BlockType?>? farBlock = null)
        {
            _generator = generator;
            _trees = trees;
            _cover = cover;
            _farBlock = farBlock;
        }

        public int ChunksGenerated => Volatile.Read(ref _generated);
        public bool Cover => _cover;

        public BlockType Get(Cache cache, int x, int y, int z)
        {
            // Everything outside heights 0 to 511 reads as air.
            if (y < 0 || y >= 512) return BlockType.Air;
            // A far-terrain block, when present, wins over generated chunks and is filtered for
            // trees the same way.
            if (_farBlock is { } far && far(x, y, z) is { } lod)
                return _trees || !Blocks.IsTreePart(lod) ? lod : BlockType.Air;
            // Chunks are 32 voxels on a side. The shift and the mask by 31 floor negative
            // coordinates, so x = -1 falls in chunk -1 at local 31.
            int cx = x >> 5, cy = y >> 5, cz = z >> 5;
            if (cache.Chunk is null || cache.X != cx || cache.Y != cy || cache.Z != cz)
            {
                var pos = new ChunkPos(cx, cy, cz);
                cache.Chunk = _chunks.GetOrAdd(pos,
                    p => new Lazy<Chunk>(() =>
                    {
                        var chunk = new Chunk(p);
                        _generator.Generate(chunk);
                        Interlocked.Increment(ref _generated);
                        return chunk;
                    })).Value;
                cache.X = cx; cache.Y = cy; cache.Z = cz;
            }
            var block = cache.Chunk.Get(x & 31, y & 31, z & 31);
            return !_trees && Blocks.IsTreePart(block) ? BlockType.Air : block;
        }

        /// <summary>
        /// A ray stops on any drawn block except air and water. Ground cover stops it only when
        /// cover is on. Water is handled separately in Trace.
        /// </summary>
        public bool Stops(BlockType b) => b != BlockType.Air && b != BlockType.Water
            && Blocks.Draws(b) && (_cover || !Blocks.IsGroundCover(b));
    }

    /// <summary>
    /// dir.Y is clamped to 0..1, and the power of 0.6 moves colour toward the zenith quickly; at
    /// dir.Y 0.5, t is about 0.66.
    /// </summary>
    private static Vector3 Sky(Vector3 dir)
    {
        float t = MathF.Pow(Math.Clamp(dir.Y, 0f, 1f), 0.6f);
        return Vector3.Lerp(Horizon, Zenith, t);
    }

    /// <summary>
    /// Walks the voxel grid along dir using per-axis distances to the next boundary (tMax) and
    /// per-voxel steps (tDelta). It returns the shaded first stopping block, or sky, after Finish
    /// applies water and fog.
    /// </summary>
    private static Vector3 Trace(Scene world, Cache cache, Vector3 origin, Vector3 dir, Vector3 sun, int far)
    {
        int x = (int)MathF.Floor(origin.X), y = (int)MathF.Floor(origin.Y), z = (int)MathF.Floor(origin.Z);
        int stepX = dir.X > 0 ? 1 : -1, stepY = dir.Y > 0 ? 1 : -1, stepZ = dir.Z > 0 ? 1 : -1;
        float tDeltaX = dir.X == 0 ? float.PositiveInfinity : MathF.Abs(1f / dir.X);
        float tDeltaY = dir.Y == 0 ? float.PositiveInfinity : MathF.Abs(1f / dir.Y);
        float tDeltaZ = dir.Z == 0 ? float.PositiveInfinity : MathF.Abs(1f / dir.Z);
        float tMaxX = ((dir.X > 0 ? x + 1 - origin.X : origin.X - x) * tDeltaX);
        float tMaxY = ((dir.Y > 0 ? y + 1 - origin.Y : origin.Y - y) * tDeltaY);
        float tMaxZ = ((dir.Z > 0 ? z + 1 - origin.Z : origin.Z - z) * tDeltaZ);

        float distance = 0f;
        // face records which axis was crossed last, and the normal points against the step on that
        // axis. Before the first step it is -1, which gives an upward normal.
        int face = -1;
        bool inWater = false, crossedWater = false;
        float waterLength = 0f, waterStart = 0f, firstWater = 0f;
        var waterNormal = Vector3.UnitY;

        // For a unit direction, each unit of distance crosses at most about 1.73 boundaries, so
        // far * 3 + 64 bounds the loop.
        int guard = far * 3 + 64;
        while (distance <= far && guard-- > 0)
        {
            var block = world.Get(cache, x, y, z);
            // Each water span adds its length to waterLength when it ends. Only the first entry
            // records the surface normal and the distance later used for fog.
            if (block == BlockType.Water)
            {
                if (!inWater)
                {
                    inWater = true;
                    waterStart = distance;
                    if (!crossedWater)
                    {
                        crossedWater = true;
                        firstWater = distance;
                        waterNormal = face switch
                        {
                            0 => new Vector3(-stepX, 0, 0), 1 => new Vector3(0, -stepY, 0), 2 => new Vector3(0, 0, -stepZ),
                            _ => Vector3.UnitY
                        };
                    }
                }
            }
            else
            {
                if (inWater) { inWater = false; waterLength += distance - waterStart; }
                if (world.Stops(block))
                {
                    var normal = face switch
                    {
                        0 => new Vector3(-stepX, 0, 0),
                        1 => new Vector3(0, -stepY, 0),
                        2 => new Vector3(0, 0, -stepZ),
                        _ => Vector3.UnitY
                    };
                    // The point on the face through which the ray entered this voxel.
                    var hit = origin + dir * distance;
                    var lit = Shade(world, cache, block, x, y, z, normal, hit, sun);
                    return Finish(lit, dir, distance, crossedWater, waterLength, waterNormal, firstWater);
                }
            }
            // Steps along the axis whose next boundary is nearest. Ties fall through to Y, then to
            // Z.
            if (tMaxX < tMaxY && tMaxX < tMaxZ) { x += stepX; distance = tMaxX; tMaxX += tDeltaX; face = 0; }
            else if (tMaxY < tMaxZ) { y += stepY; distance = tMaxY; tMaxY += tDeltaY; face = 1; }
            else { z += stepZ; distance = tMaxZ; tMaxZ += tDeltaZ; face = 2; }
            // Once past the vertical range and still moving away, nothing more can be hit.
            if (y < 0 && stepY < 0 || y >= 512 && stepY > 0) break;
        }
        // Closes any water span still open. The sky gets infinite distance, so it is fogged only
        // through the water path.
        if (inWater) waterLength += Math.Max(0f, distance - waterStart);
        return Finish(Sky(dir), dir, float.PositiveInfinity, crossedWater, waterLength, waterNormal, firstWater);
    }

    /// <summary>
    /// Water dims the colour by exp(-0.16 per voxel), so 5 voxels leave about 0.45, and fills the
    /// rest with WaterTint. It adds sky reflection weighted by Schlick's Fresnel with 0.03 at
    /// normal incidence. Vertical water faces are lightened up to 22%, and fog is measured to the
    /// first water.
    /// </summary>
    private static Vector3 Finish(Vector3 colour, Vector3 dir, float distance, bool water,
        float waterLength, Vector3 entryNormal, float waterT)
    {
        if (water)
        {
            float absorb = MathF.Exp(-waterLength * 0.16f);
            float theta = Math.Clamp(MathF.Abs(Vector3.Dot(dir, entryNormal)), 0f, 1f);
            float fresnel = 0.03f + 0.97f * MathF.Pow(1f - theta, 5f);
            float face = 1f - MathF.Abs(entryNormal.Y);
            var transmitted = colour * absorb * (0.9f + 0.1f * MathF.Abs(entryNormal.Y)) + WaterTint * (1f - absorb);
            var reflected = Sky(Vector3.Reflect(dir, entryNormal));
            colour = Vector3.Lerp(transmitted, reflected, Math.Clamp(fresnel * 0.85f, 0f, 1f));
            colour = Vector3.Lerp(colour, new Vector3(0.78f, 0.88f, 0.92f), face * 0.22f);
            distance = waterT;
        }
        if (float.IsFinite(distance))
        {
            // Fog is 1 - exp(-(d / Haze)^1.35), capped at 0.92; at d = Haze it is about 0.63.
            float fog = 1f - MathF.Exp(-MathF.Pow(distance / Haze, 1.35f));
            colour = Vector3.Lerp(colour, Horizon, Math.Clamp(fog, 0f, 0.92f));
        }
        return colour;
    }

    /// <summary>
    /// The palette colour is lit by a flat term of 0.58 on top faces, 0.40 on sides and 0.22 below,
    /// scaled by occlusion. Unshadowed Lambert sunlight is added, partly dimmed by occlusion, and
    /// the total is clamped to 1.35.
    /// </summary>
    private static Vector3 Shade(Scene world, Cache cache, BlockType block, int x, int y, int z,
        Vector3 normal, Vector3 hit, Vector3 sun)
    {
        var colour = Blocks.Palette[(byte)block];
        float direct = MathF.Max(0f, Vector3.Dot(normal, sun));
        // The 0.02 offset along the normal starts the shadow ray outside the block that was hit.
        if (direct > 0f && Shadowed(world, cache, hit + normal * 0.02f, sun))
            direct = 0f;
        float occlusion = AmbientOcclusion(world, cache, x, y, z, normal, hit);
        float light = (0.40f + 0.18f * normal.Y) * occlusion + 0.62f * direct * (0.55f + 0.45f * occlusion);
        return colour * Math.Clamp(light, 0f, 1.35f);
    }

    /// <summary>
    /// Steps up to 96 voxels toward the sun. A stopping block means shadow. Passing the world top
    /// or running out of steps counts as lit.
    /// </summary>
    private static bool Shadowed(Scene world, Cache cache, Vector3 origin, Vector3 dir)
    {
        int x = (int)MathF.Floor(origin.X), y = (int)MathF.Floor(origin.Y), z = (int)MathF.Floor(origin.Z);
        int stepX = dir.X > 0 ? 1 : -1, stepY = dir.Y > 0 ? 1 : -1, stepZ = dir.Z > 0 ? 1 : -1;
        float tDeltaX = dir.X == 0 ? float.PositiveInfinity : MathF.Abs(1f / dir.X);
        float tDeltaY = dir.Y == 0 ? float.PositiveInfinity : MathF.Abs(1f / dir.Y);
        float tDeltaZ = dir.Z == 0 ? float.PositiveInfinity : MathF.Abs(1f / dir.Z);
        float tMaxX = (dir.X > 0 ? x + 1 - origin.X : origin.X - x) * tDeltaX;
        float tMaxY = (dir.Y > 0 ? y + 1 - origin.Y : origin.Y - y) * tDeltaY;
        float tMaxZ = (dir.Z > 0 ? z + 1 - origin.Z : origin.Z - z) * tDeltaZ;
        for (int i = 0; i < 96; i++)
        {
            if (world.Stops(world.Get(cache, x, y, z))) return true;
            if (tMaxX < tMaxY && tMaxX < tMaxZ) { x += stepX; tMaxX += tDeltaX; }
            else if (tMaxY < tMaxZ) { y += stepY; tMaxY += tDeltaY; }
            else { z += stepZ; tMaxZ += tDeltaZ; }
            if (y >= 512) return false;
        }
        return false;
    }

    // How exposed this face is, from the voxels in the layer the face looks into.
    private static float AmbientOcclusion(Scene world, Cache cache, int x, int y, int z,
        Vector3 normal, Vector3 hit)
    {
        // The voxel in front of the face; occlusion samples its neighbours in that layer.
        int nx = (int)normal.X, ny = (int)normal.Y, nz = (int)normal.Z;
        int cx = x + nx, cy = y + ny, cz = z + nz;
        // The two axes at right angles to the face; fraction across and along.
        var (t1x, t1y, t1z, t2x, t2y, t2z) = nx != 0 ? (0, 1, 0, 0, 0, 1)
            : ny != 0 ? (1, 0, 0, 0, 0, 1)
            : (1, 0, 0, 0, 1, 0);
        float fa, fb;
        if (nx != 0) { fa = hit.Y - y; fb = hit.Z - z; }
        else if (ny != 0) { fa = hit.X - x; fb = hit.Z - z; }
        else { fa = hit.X - x; fb = hit.Y - y; }
        // fa and fb place the hit within the face, for blending the four corner values.
        fa = Math.Clamp(fa, 0f, 1f);
        fb = Math.Clamp(fb, 0f, 1f);
        bool Solid(int a, int b, int c) => world.Stops(world.Get(cache, cx + a, cy + b, cz + c));
        // Vertex AO: two solid sides at a corner read as full shadow.
        float Vertex(int u, int v)
        {
            // Turns corner index 0 or 1 into the -1 or +1 side.
            int su = 2 * u - 1, sv = 2 * v - 1;
            bool s1 = Solid(t1x * su, t1y * su, t1z * su);
            bool s2 = Solid(t2x * sv, t2y * sv, t2z * sv);
            bool corner = Solid(t1x * su + t2x * sv, t1y * su + t2y * sv, t1z * su + t2z * sv);
            // Each solid neighbour darkens by 0.22, and two solid sides count as three whatever
            // the corner holds. So one side plus the corner gives 0.56, and both sides give 0.34.
            int solids = s1 && s2 ? 3 : (s1 ? 1 : 0) + (s2 ? 1 : 0) + (corner ? 1 : 0);
            return 1f - 0.22f * solids;
        }
        float v00 = Vertex(0, 0), v10 = Vertex(1, 0), v01 = Vertex(0, 1), v11 = Vertex(1, 1);
        // Bilinear blend of the four corners at the hit point.
        return (v00 * (1 - fa) + v10 * fa) * (1 - fb) + (v01 * (1 - fa) + v11 * fa) * fb;
    }
}
