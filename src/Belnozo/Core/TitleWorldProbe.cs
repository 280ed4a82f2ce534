/*
 * Renders and logs probes of the title's scenes. Scan prepares the bridge and village scenes, plus
 * a mountain, for a range of seeds and writes one line of figures per seed. Run prepares each
 * chosen scene and logs its subject and shot. It snapshots the ground round the scene once into a
 * HeightField, which both the ray-marched View and the plan Map read. It then times how the first
 * showable scene's detail ring streams. AdoptContent must run before any scene is built, so both
 * entry points call it first.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using Belnozo;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Probes the title's scenes: prepares each one, logs its figures, draws a view
/// and a plan map of it, and times how the first showable scene streams its ground.
/// </summary>
public static class TitleWorldProbe
{
    /// <summary>
    /// Prepares the bridge and the village scenes for every seed in the range, with the
    /// mountain found alongside them, and writes each seed's figures as one line on the log.
    /// </summary>
    public static int Scan(int first, int count, TextWriter log)
    {
        // The biome and ring tables are adopted before any scene is built, because the scenes read
        // them while preparing.
        AdoptContent();
        for (var seed = first; seed < first + count; seed++)
        {
            var bridge = new TitleScene(TitleSceneKind.Bridge, seed, 1);
            var village = new TitleScene(TitleSceneKind.Village, seed, 1);
            // The clock starts before the parallel work, so the logged milliseconds cover the
            // slowest of the three preparations.
            var clock = Stopwatch.StartNew();

            // The two scenes and the mountain are prepared side by side.
            VistaSubject? peak = null;
            // Each lambda works on its own object, and peak is only read after Invoke has returned
            // and joined all three.
            Parallel.Invoke(
                () => bridge.Prepare(),
                () => village.Prepare(),
                () =>
                {
                    var (world, _) = TitleWorld.Land(seed);
                    // The fence callback on this separate world returns false for every cell
                    // before the mountain search runs on it.
                    world.Features.Fence = (_, _) => false;
                    peak = VistaScenes.FindMountain(world);
                });
            var bridgeLine = bridge.Bridge is { } br
                ? $"bridge {Vector2.Distance(br.Near, br.Far):0} across, {bridge.Subject!.Shots[0].StandOff:0} out, score {bridge.Subject.Score:F1}"
                : "no bridge";
            // The figure after the site name is the site's straight distance from the origin, the
            // square root of x² + z².
            var village_ = village.Village is { } vg
                ? $"village {vg.Site.Name} {MathF.Sqrt(vg.Site.X * vg.Site.X + vg.Site.Z * vg.Site.Z):0} out, peaks {vg.LeftElevation:F0}/{vg.RightElevation:F0} deg, gap {vg.GapElevation:F0}, woods {vg.Woods:P0}, score {vg.Score:F1}, "
                    + (village.Subject is { } vs ? $"FRAMED {vs.Score:F1}" : "not framed (" + string.Join(", ", (village.StageMisses ?? new Dictionary<string, int>())
                        .OrderByDescending(m => m.Value).Select(m => $"{m.Value} {m.Key}")) + ")")
                : "no village";
            log.WriteLine($"seed {seed,6}: {clock.Elapsed.TotalMilliseconds,5:F0} ms | {bridgeLine} | "
                + $"mountain up {peak!.ElevationDegrees:F0} deg fills {peak.SpanDegrees:F0}, score {peak.Score:F1} | {village_}");
        }
        return 0;
    }

    /// <summary>
    /// This lets other probes in the assembly load the same content without repeating the database
    /// steps.
    /// </summary>
    internal static void AdoptContentForProbes() => AdoptContent();

    private static void AdoptContent()
    {
        var biomes = new BiomeDatabase(Paths.Biomes);
        biomes.Load();
        BiomeRules.Adopt(biomes);
        var rings = new RingDatabase(Paths.Rings);
        rings.Load();
        WorldRings.Adopt(rings);
    }

    /// <summary>
    /// The name is lowercased, and every character that is not a letter or digit becomes an
    /// underscore. For example, "Old Mill 2" gives "old_mill_2".
    /// </summary>
    private static string Slug(string name) => new(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    /// <summary>
    /// The eye is placed on a circle of radius StandOff round the anchor, at the given angle. It
    /// sits EyeLift above the ground height of the floored column. The 70° and 16:9 passed to Aim
    /// match the field of view and the 640×360 frame that View uses.
    /// </summary>
    private static (Vector3 Position, float Facing, float Elevation) Camera(TerrainGenerator world, VistaSubject subject, VistaShot shot, float angle)
    {
        var x = subject.Anchor.X + MathF.Cos(angle) * shot.StandOff;
        var z = subject.Anchor.Z + MathF.Sin(angle) * shot.StandOff;
        var eye = new Vector3(x, world.GetHeight((int)MathF.Floor(x), (int)MathF.Floor(z)) + shot.EyeLift, z);
        var (facing, elevation) = VistaFraming.Aim(eye, subject.Anchor, shot.FrameX, shot.FrameY, 70f, 16f / 9f);
        return (eye, facing, elevation);
    }

    public static int Run(string folder, TextWriter log, int? seed = null)
    {
        Directory.CreateDirectory(folder);
        AdoptContent();
        // With no seed, the scenes come from the title's own plan, in its order, and that order
        // gives each file its index.
        var titles = seed is { } given
            // The scan's, without its loop: the seed is chosen, the scene kinds are not.
            ? new List<TitleScene> { new(TitleSceneKind.Bridge, given, 1), new(TitleSceneKind.Village, given, 1) }
            : TitleWorld.Plan().Scenes.ToList();
        log.WriteLine($"== title worlds: {(seed is { } s ? $"every scene on seed {s}" : "the title's own scenes")}, "
            + $"rivers over +-{4096} voxels, {Environment.ProcessorCount} logical processors");

        for (var i = 0; i < titles.Count; i++)
        {
            var title = titles[i];
            // Prepare returns whether the scene found its subject. Unfound scenes are logged and
            // skipped, so Subject is only read after a find.
            var found = title.Prepare();
            log.WriteLine($"-- scene {i}: {title.Kind} on seed {title.Seed}, prepared in {title.PreparedMs:F0} ms"
                + (found ? $", {title.Generator.Features.OpenPlans} open cell(s) planned" : " - NOT FOUND"));
            if (!found) continue;

            var world = title.Generator;
            var subject = title.Subject!;
            var shot = subject.Shots[0];
            if (title.Village is { } v)
                log.WriteLine(
                    $"   {v.Site.Name} at ({v.Site.X}, {v.Site.Z}), radius {v.Site.Radius}, peaks {v.LeftElevation:F0}/{v.RightElevation:F0} deg "
                    + $"over a gap at {v.GapElevation:F0}, woods toward them {v.Woods:P0}; the fence opens cell {v.Cell}");
            if (title.Bridge is { } br)
                log.WriteLine($"   bridge {Vector2.Distance(br.Near, br.Far):0} voxels across at deck {br.Deck}, lane {br.Lane.Count} points");
            log.WriteLine(
                $"   {shot.Name}: anchor ({subject.Anchor.X:0}, {subject.Anchor.Y:0}, {subject.Anchor.Z:0}), foot ({subject.Foot.X:0}, {subject.Foot.Y:0}, {subject.Foot.Z:0}), "
                + $"focus ({subject.Focus.X:0}, {subject.Focus.Y:0}, {subject.Focus.Z:0}), score {subject.Score:F1}");
            log.WriteLine(
                $"   {shot.StandOff:0} voxels out on bearing {float.RadiansToDegrees(shot.Bearing):0} deg, eye {shot.EyeLift:0} up, "
                + $"framed at ({shot.FrameX:F2}, {shot.FrameY:F2}), looks {subject.ElevationDegrees:F1} deg up, "
                + $"drift +-{float.RadiansToDegrees(shot.SweepRadians):F1} deg ({shot.StandOff * shot.SweepRadians:0} voxels each way)");

            // The view and the map are centred halfway between the anchor and the foot on the
            // ground plane.
            var centre = (new Vector2(subject.Anchor.X, subject.Anchor.Z) + new Vector2(subject.Foot.X, subject.Foot.Z)) * 0.5f;
            // The features round the scene, collected once, so the view and the map test the same bridges, buildings and roads.
            var placed = new List<WorldFeature>();
            // The square spans 1200 voxels each way from the centre, 2400 across, which is wide
            // enough for the 1400-voxel map.
            world.Features.Collect(new RectI((int)centre.X - 1200, (int)centre.Y - 1200, (int)centre.X + 1200, (int)centre.Y + 1200), placed);
            var eye = Camera(world, subject, shot, shot.Bearing);
            // The snapshot covers 2400 voxels round the foot at stride 2. The eye is passed in so
            // that trees are grown only near where the view starts.
            var field = HeightField.Around(world, (int)subject.Foot.X, (int)subject.Foot.Z, 2400, 2, placed, eye.Position);
            var stem = Path.Combine(folder, $"titleworld_{i}_{Slug(shot.Name)}");
            View(world, field, subject, shot, shot.Bearing, 640, 360, stem + "_view.png");
            Map(world, field, subject, shot, placed, stem + "_map.png");
            log.WriteLine($"   wrote {stem}_view.png and _map.png");
        }

        // Stream the first showable scene's ground.
        var showable = titles.FirstOrDefault(s => s.Showable);
        if (showable != null)
            Stream(showable, log);
        return 0;
    }

    private sealed class HeightField
    {
        /// <summary>
        /// All four grids are Side × Side and indexed row * Side + column. Cell (0,0) sits at
        /// (MinX, MinZ), and cells lie Stride voxels apart.
        /// </summary>
        public required int MinX, MinZ, Stride, Side;
        /// <summary>
        /// In Water, Built and Tree, -1 means nothing is there. TreeFoot starts at short.MaxValue.
        /// </summary>
        public required short[] Ground, Water, Built, Tree;
        public required short[] TreeFoot;

        /// <summary>How far round the eye the trees are grown.</summary>
        private const int TreeWatch = 720;

        /// <summary>
        /// Snapshots the ground, the water, the built parts and the trees round a
        /// point, once, on a grid of the given stride.
        /// </summary>
        public static HeightField Around(TerrainGenerator world, int cx, int cz, int radius, int stride,
            List<WorldFeature> features, Vector3 eye)
        {
            // The grid has an odd side so that the centre falls on a cell. Radius 2400 at stride 2
            // gives 2 * 2400 / 2 + 1 = 2401 cells per row.
            var side = 2 * radius / stride + 1;
            var ground = new short[side * side];
            var water = new short[side * side];
            var built = new short[side * side];
            var minX = cx - radius;
            var minZ = cz - radius;
            // Distinct drops repeated entries from the collected list, so each bridge and building
            // is tested only once per cell.
            var bridges = features.OfType<BridgeFeature>().Distinct().ToList();
            var buildings = features.OfType<StructureFeature>().Distinct().ToList();
            // Rows are filled in parallel. Each row writes only its own slice of the arrays, so no
            // locking is needed.
            Parallel.For(0, side, row =>
            {
                var z = minZ + row * stride;
                for (var i = 0; i < side; i++)
                {
                    var x = minX + i * stride;
                    var g = world.NaturalHeight(x, z);
                    var pool = world.WaterSurface(x, z);
                    // Ground below 92 counts as water up to 92, even where WaterSurface reports
                    // none. The higher of the two levels is kept.
                    var w = Math.Max(pool, g < 92 ? 92 : -1);
                    var b = -1;
                    foreach (var bridge in bridges)
                        if (bridge.CarriesDeck(x, z)) b = Math.Max(b, bridge.DeckAt(x, z) + 1);
                    foreach (var s in buildings)
                    {
                        // The footprint bounds are inclusive. A building's top is its ground level
                        // plus the prefab's height.
                        if (x >= s.Footprint.MinX && x <= s.Footprint.MaxX && z >= s.Footprint.MinZ && z <= s.Footprint.MaxZ)
                            b = Math.Max(b, s.GroundY + s.Prefab.SizeY);
                    }
                    ground[row * side + i] = (short)g;
                    water[row * side + i] = (short)w;
                    built[row * side + i] = (short)b;
                }
            });
            // The trees: each cell keeps the highest crown top and the lowest
            // crown foot of the crowns that pass over it.
            var treeTop = new short[side * side];
            var treeFoot = new short[side * side];
            // These start values let the first crown over a cell set both the top and the foot
            // through Max and Min.
            Array.Fill(treeTop, (short)-1);
            Array.Fill(treeFoot, short.MaxValue);
            var field = new HeightField
            {
                MinX = minX, MinZ = minZ, Stride = stride, Side = side,
                Ground = ground, Water = water, Built = built, Tree = treeTop, TreeFoot = treeFoot,
            };
            field.PlantTrees(world, eye);
            return field;
        }

        private void PlantTrees(TerrainGenerator world, Vector3 eye)
        {
            // There are sixteen strips, each with its own list, so the parallel growth never
            // shares a list.
            var strips = new List<TerrainGenerator.GrownTree>[16];
            var minX = (int)eye.X - TreeWatch;
            var minZ = (int)eye.Z - TreeWatch;
            var span = 2 * TreeWatch + 1;
            Parallel.For(0, 16, i =>
            {
                strips[i] = [];
                // Each strip spans span * i / 16 to span * (i + 1) / 16 - 1, so the strips meet
                // without gaps or overlap. With span 1441, strip 0 covers rows 0 to 89 and strip 1
                // covers rows 90 to 179.
                world.GrownTrees(new RectI(minX, minZ + span * i / 16, minX + span - 1, minZ + span * (i + 1) / 16 - 1), strips[i], true);
            });
            foreach (var tree in strips.SelectMany(s => s))
            {
                var (foot, top, radius) = TitleSight.CrownOf(tree);
                var span_ = (int)MathF.Ceiling(radius);
                // Each crown is stamped as a disc, stepping by Stride across the square round the
                // trunk. Only offsets inside the radius are used, and offsets that fall off the
                // grid are dropped.
                for (var z = -span_; z <= span_; z += Stride)
                    for (var x = -span_; x <= span_; x += Stride)
                        if (x * x + z * z <= radius * radius && Index(tree.X + x, tree.Z + z, out var i))
                        {
                            Tree[i] = (short)Math.Max(Tree[i], top);
                            TreeFoot[i] = (short)Math.Min(TreeFoot[i], foot);
                        }
            }
        }

        public bool Index(float x, float z, out int index)
        {
            // A position snaps to the nearest cell. With stride 2, x = MinX + 4.6 gives 2.3, which
            // rounds to column 2.
            var column = (int)MathF.Round((x - MinX) / Stride);
            var row = (int)MathF.Round((z - MinZ) / Stride);
            // The index is computed even when it is out of range, so callers must use it only when
            // this returns true.
            index = row * Side + column;
            return column >= 0 && row >= 0 && column < Side && row < Side;
        }
    }

    private static void View(TerrainGenerator world, HeightField field, VistaSubject subject, VistaShot shot,
        float angle, int width, int height, string path)
    {
        var (eye, facing, elevation) = Camera(world, subject, shot, angle);
        var forward = new Vector3(
            MathF.Cos(facing) * MathF.Cos(elevation), MathF.Sin(elevation),
            MathF.Sin(facing) * MathF.Cos(elevation));
        // Right is built from the horizontal facing, so it stays level. Up then comes from right ×
        // forward, so it tilts with the pitch.
        var right = Vector3.Normalize(Vector3.Cross(new Vector3(MathF.Cos(facing), 0, MathF.Sin(facing)), Vector3.UnitY));
        var up = Vector3.Cross(right, forward);
        var tanHalf = MathF.Tan(float.DegreesToRadians(70f) * 0.5f);
        var aspect = (float)width / height;
        var rgb = new byte[width * height * 3];
        var sun = Vector3.Normalize(new Vector3(-0.5f, 0.8f, -0.3f));
        Parallel.For(0, height, j =>
        {
            for (var i = 0; i < width; i++)
            {
                // Each ray goes through the pixel's centre. ny is flipped so that row 0 is the top
                // of the image.
                var nx = (2 * (i + 0.5f) / width - 1) * aspect * tanHalf;
                var ny = (1 - 2 * (j + 0.5f) / height) * tanHalf;
                var dir = Vector3.Normalize(forward + nx * right + ny * up);
                var colour = Sky(dir);
                // The step grows with distance, as the larger of 0.5 and t * 0.004. At t = 1000
                // the step is 4 voxels. The march stops at 4200 or when the ray leaves the field.
                for (var t = 1f; t < 4200f; t += MathF.Max(0.5f, t * 0.004f))
                {
                    var sample = eye + dir * t;
                    if (!field.Index(sample.X, sample.Z, out var at)) break;
                    var g = field.Ground[at];
                    var w = field.Water[at];
                    var b = field.Built[at];
                    var tree = field.Tree[at];
                    var foot = field.TreeFoot[at];
                    // The tests run in order: buildings, then trees, then water, then ground. The
                    // first hit wins. On a building, the top three voxels take the first colour
                    // and the part below takes the second.
                    if (b >= 0 && sample.Y <= b && sample.Y >= Math.Min(b - 3, g))
                    {
                        colour = Fog(sample.Y >= b - 3 ? new Vector3(0.52f, 0.24f, 0.18f) : new Vector3(0.8f, 0.72f, 0.58f), t);
                        break;
                    }
                    else if (tree >= 0 && sample.Y <= tree && sample.Y >= foot)
                    {
                        colour = Fog(new Vector3(0.14f, 0.30f, 0.12f), t);
                        break;
                    }
                    else if (w >= 0 && sample.Y <= w && w >= g)
                    {
                        colour = Fog(new Vector3(0.22f, 0.42f, 0.62f), t);
                        break;
                    }
                    else if (sample.Y <= g)
                    {
                        colour = Fog(Surface(field, at, g, sun), t);
                        break;
                    }
                }
                var pixel = (j * width + i) * 3;
                rgb[pixel] = (byte)Math.Clamp(colour.X * 255f, 0, 255);
                rgb[pixel + 1] = (byte)Math.Clamp(colour.Y * 255f, 0, 255);
                rgb[pixel + 2] = (byte)Math.Clamp(colour.Z * 255f, 0, 255);
            }
        });
        // Rectangles are drawn after the render, so they lie on top of the finished picture.
        Outline(rgb, width, height, 0f, 0.57f, 0.23f, 1f);
        Outline(rgb, width, height, 0.75f, 0.10f, 0.97f, 0.57f);
        PngFile.Write(path, width, height, rgb);
    }

    /// <summary>Draws a rectangle, in fractions of the frame, of a picture that has already been made.</summary>
    private static void Outline(byte[] rgb, int width, int height, float x0, float y0, float x1, float y1)
    {
        void Put(int x, int y)
        {
            var at = (y * width + x) * 3;
            rgb[at] = 255; rgb[at + 1] = 240; rgb[at + 2] = 60;
        }
        // A fraction of 1 maps to the last pixel, limit - 1, so the edges stay inside the image.
        int Pixel(float fraction, int limit) => (int)(fraction * (limit - 1));
        var left = Pixel(x0, width); var right = Pixel(x1, width);
        var top = Pixel(y0, height); var bottom = Pixel(y1, height);
        // Nothing is drawn if a start fraction is larger than its end fraction.
        for (var x = left; x <= right; x++) { Put(x, top); Put(x, bottom); }
        for (var y = top; y <= bottom; y++) { Put(left, y); Put(right, y); }
    }

    private static Vector3 Sky(Vector3 dir) =>
        Vector3.Lerp(new(0.78f, 0.86f, 0.95f), new Vector3(0.36f, 0.56f, 0.86f), Math.Clamp(dir.Y * 2f, 0f, 1f));

    private static Vector3 Fog(Vector3 colour, float distance) =>
        Vector3.Lerp(colour, new Vector3(0.78f, 0.86f, 0.95f), Math.Clamp(distance / 5000f, 0f, 0.85f));

    private static Vector3 Surface(HeightField field, int at, int g, Vector3 sun)
    {
        // Slopes come from the next cell along x and along z. Past the end of the array, g itself
        // is used, which makes that side flat.
        var dx = at + 1 < field.Ground.Length ? field.Ground[at + 1] : g;
        var dz = at + field.Side < field.Ground.Length ? field.Ground[at + field.Side] : g;
        var normal = Vector3.Normalize(new Vector3(g - dx, field.Stride, g - dz));
        var steep = 1 - normal.Y;
        // Height ≥ 186 is tested first, then steepness above 0.35, then height ≤ 95. Anything else
        // takes the last colour.
        var colour = g >= 186
            ? new Vector3(0.94f, 0.95f, 0.97f)
            : steep > 0.35f ? new Vector3(0.48f, 0.46f, 0.44f)
            : g <= 95 ? new Vector3(0.82f, 0.76f, 0.56f)
            : new Vector3(0.36f, 0.58f, 0.26f);
        // The lighting is 0.45 ambient plus up to 0.55 from the sun. A face square to the sun gets
        // 1.0, and one facing away gets 0.45.
        var light = 0.45f + 0.55f * MathF.Max(0, Vector3.Dot(normal, sun));
        return colour * light;
    }

    /// <summary>
    /// The plan view: the ground, the water and what is built, with the trees,
    /// the roads, the line of sight and the eye's sweep drawn on.
    /// </summary>
    private static void Map(TerrainGenerator world, HeightField field, VistaSubject subject, VistaShot shot,
        List<WorldFeature> features, string path)
    {
        const int side = 700;
        const int span = side * 2;
        var rgb = new byte[side * side * 3];
        // The map is 700 pixels over 1400 voxels, centred on the anchor–foot midpoint, so each
        // pixel covers 2 voxels.
        var minX = (int)((subject.Anchor.X + subject.Foot.X) * 0.5f) - side;
        var minZ = (int)((subject.Anchor.Z + subject.Foot.Z) * 0.5f) - side;
        var sun = Vector3.Normalize(new Vector3(-0.5f, 0.8f, -0.3f));

        void Draw(int row)
        {
            for (var i = 0; i < side; i++)
            {
                // Column i samples voxel minX + 2i. Pixels outside the field stay black.
                var wx = minX + i * span / side;
                var wz = minZ + row * span / side;
                var colour = new Vector3(0f, 0f, 0f);
                if (field.Index(wx, wz, out var at))
                {
                    var g = field.Ground[at];
                    var w = field.Water[at];
                    var b = field.Built[at];
                    bool hasWater = w >= 0 && !(w < g);
                    colour = b >= 0 ? new Vector3(0.55f, 0.40f, 0.26f)
                        : hasWater ? new Vector3(0.22f, 0.42f, 0.62f)
                        : Surface(field, at, g, sun);
                    // The flowers tint the open ground where the bloom is.
                    var bloom = world.BloomAt(wx, wz);
                    // Flowers tint only open dry ground. The tint weight is min(0.6, bloom × 12),
                    // so bloom 0.05 already reaches the 0.6 cap.
                    if (b < 0 && !hasWater && bloom > 0.02f)
                        colour = Vector3.Lerp(colour, new Vector3(0.85f, 0.45f, 0.7f), MathF.Min(0.6f, bloom * 12f));
                }
                var pixel = (row * side + i) * 3;
                rgb[pixel] = (byte)(colour.X * 255);
                rgb[pixel + 1] = (byte)(colour.Y * 255);
                rgb[pixel + 2] = (byte)(colour.Z * 255);
            }
        }
        // The ground rows are drawn first, in parallel. The marks below are drawn in order
        // afterwards, each over the last, so the base ends on top.
        Parallel.For(0, side, Draw);

        // The trees, one mark for every 12-voxel cell that has any.
        for (var z = minZ; z < minZ + span; z += 12)
            for (var x = minX; x < minX + span; x += 12)
                if (world.HasTrees(new RectI(x, z, x + 12 - 1, z + 12 - 1)))
                    Mark(x + 6, z + 6, 20, 70, 20, 1);

        // Every road, along its centreline.
        foreach (var road in features.OfType<RoadFeature>().Distinct())
        {
            // The centreline points are 2D, and their Y is the world Z.
            var points = road.Centreline;
            for (var i = 1; i < points.Count; i++)
                for (var t = 0f; t <= 1f; t += 0.05f)
                    Mark(float.Lerp(points[i - 1].X, points[i].X, t), float.Lerp(points[i - 1].Y, points[i].Y, t), 150, 150, 140, 1);
        }

        // The sight line from the base to the subject, then the eye's sweep.
        for (var t = 0f; t <= 1f; t += 0.002f)
            Mark(float.Lerp(subject.Foot.X, subject.Anchor.X, t), float.Lerp(subject.Foot.Z, subject.Anchor.Z, t), 255, 255, 255, 0);
        // The sweep marks the eye's positions across the shot's drift, from one end at
        // -SweepRadians to the other at +SweepRadians round the bearing.
        for (var k = -1f; k <= 1f; k += 0.02f)
        {
            var a0 = shot.Bearing + k * shot.SweepRadians;
            Mark(subject.Anchor.X + MathF.Cos(a0) * shot.StandOff, subject.Anchor.Z + MathF.Sin(a0) * shot.StandOff, 255, 150, 0, 1);
        }
        Mark(subject.Anchor.X, subject.Anchor.Z, 230, 30, 30, 4);  // the subject
        Mark(subject.Foot.X, subject.Foot.Z, 255, 230, 0, 4);      // the base

        PngFile.Write(path, side, side, rgb);

        void Mark(float wx, float wz, byte r, byte g, byte b, int size)
        {
            // span / side is integer division, 1400 / 700 = 2, so a mark at wx = minX + 10 lands
            // on pixel 5.
            var px = (int)((wx - minX) / (span / side));
            var pz = (int)((wz - minZ) / (span / side));
            // A size of 0 marks one pixel, 1 marks a 3×3 square, and 4 marks a 9×9 square. Pixels
            // off the image are skipped.
            for (var dz = -size; dz <= size; dz++)
                for (var dx = -size; dx <= size; dx++)
                {
                    var x = px + dx; var z = pz + dz;
                    if (x < 0 || z < 0 || x >= side || z >= side) continue;
                    var at = (z * side + x) * 3;
                    rgb[at] = r; rgb[at + 1] = g; rgb[at + 2] = b;
                }
        }
    }

    /// <summary>
    /// Times how long the scene's detail ring takes to stream round its eye,
    /// logging when a quarter, a half, nine tenths and all of it are ready,
    /// for at most two minutes.
    /// </summary>
    private static void Stream(TitleScene scene, TextWriter log)
    {
        var world = scene.Generator;
        var eye = TitleShow.EyeFor(world, scene.Subject);
        // Uploads go to a no-op, so only chunk generation is timed.
        var voxelWorld = new VoxelWorld(null!, world, Game.TitleDetailChunksForTests) { UploadEmulator = (_, _) => { } };
        var radius = voxelWorld.RenderRadius;
        var need = StreamProbe.DiscChunks(radius);
        var clock = Stopwatch.StartNew();
        int[] thresholds = [25, 50, 90, 100];
        var next = 0;

        log.WriteLine($"-- streaming the {scene.Kind} scene's detail ring: radius {radius} chunks round the eye, {need} chunks, {voxelWorld.MaxPendingJobs} jobs");
        // The loop ends when every threshold has been reached or after 120 seconds, whichever
        // comes first.
        while (next < thresholds.Length && clock.Elapsed.TotalSeconds < 120)
        {
            voxelWorld.Update(eye);
            var loaded = voxelWorld.ReadyWithin(radius);
            // Integer products avoid division. With need 400, 25% is reached at 100 chunks. One
            // update can cross several thresholds, and each is logged.
            while (next < thresholds.Length && loaded * 100 >= need * thresholds[next])
                log.WriteLine($"   {thresholds[next++]}% at {clock.Elapsed.TotalSeconds:F2} s");
            // Yielding between updates leaves the worker threads time to finish chunks.
            Thread.Yield();
        }
        log.WriteLine($"   {world.Features.OpenPlans} open cell(s) planned by the end");
    }
}
