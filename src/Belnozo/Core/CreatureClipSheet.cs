/*
 * Renders a PNG strip of one creature posed at evenly spaced sample times, either under a
 * catalogued animation clip or under its walk cycle. The two command-line entry points parse
 * positional arguments, load the creature database and hand a time-to-state function to one shared
 * drawing loop. That loop bakes the body and each limb into voxel meshes once, builds
 * ground-relative trunk and limb matrices for every sample, then sizes each view row from the
 * bounds of all samples, so every cell in a row shares one scale and origin. Each cell gets a
 * ground grid, an axis marker, the tinted meshes and a time label.
 */
namespace Belnozo.Core;

using System.Numerics;
using Belnozo.Animation;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

/// <summary>
/// <b>dev:</b> one strip of a <i>catalogued</i> animation on one creature (<c>--clipsheet</c>), or of its walk
/// (<c>--walksheet</c>).  This draws <c>frames</c> samples across the chosen projections with the ground grid and a
/// <c>0.00 S</c> label per cell, so a seam at the loop wrap or a limb knocked the wrong way of the body is visible.
///
/// <para>Clip samples go through <see cref="ClipSampler.Sample"/> → <see cref="ChannelValues.ForCreature"/> into a
/// <see cref="CreatureHold.ShooterState"/>, and the trunk and per-limb matrices come from <see cref="CreatureHold"/> at the
/// hip taken from the print's leg pivots.</para>
/// </summary>
internal static class CreatureClipSheet
{
    /// <summary>
    /// Fixed sheet colours: background, grid lines and text, then the tints that set the body, arms
    /// and legs apart.
    /// </summary>
    private static readonly Vector3 Paper = new(0.13f, 0.14f, 0.16f);
    private static readonly Vector3 Grid = new(0.55f, 0.6f, 0.68f);
    private static readonly Vector3 Ink = new(0.88f, 0.9f, 0.94f);
    private static readonly Vector3 BodyTint = new(0.78f, 0.78f, 0.82f);
    private static readonly Vector3 ArmTint = new(0.98f, 0.42f, 0.2f);
    private static readonly Vector3 LegTint = new(0.3f, 0.48f, 0.98f);

    /// <summary>Entry point; returns the process exit code.</summary>
    public static int Run(string[] args)
    {
        // args[0] is the switch itself, so output, mob id and clip id need at least four entries;
        // fewer prints usage and exits with code 2.
        if (args.Length < 4)
        {
            Console.WriteLine("usage: Belnozo --clipsheet out.png <mob id> <clip id> [frames=10] [px=0.6] [views=side,three] [from=0] [to=1]");
            return 2;
        }
        var output = args[1];
        var mobId = args[2];
        var clipId = args[3];
        // An unparsable count falls back to 10; parsed counts are clamped to 1..24, so "0" gives
        // one frame and "100" gives 24.
        var frames = args.Length > 4 && int.TryParse(args[4], out var n) ? Math.Clamp(n, 1, 24) : 10;
        // Parsed with the invariant culture so "0.6" reads the same on any locale, then clamped to
        // 0.25..2.
        var px = args.Length > 5 && float.TryParse(args[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p)
            ? Math.Clamp(p, 0.25f, 2f) : 0.6f;
        var views = args.Length > 6 ? args[6].Split(',') : ["side", "three"];
        // from and to are fractions of the clip, not seconds, and are neither clamped nor ordered;
        // a to below from samples backwards.
        var from = args.Length > 7 && float.TryParse(args[7], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var a0) ? a0 : 0f;
        var to = args.Length > 8 && float.TryParse(args[8], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var a1) ? a1 : 1f;

        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"));

        var print = mobs.Find(mobId);
        if (print is null)
        {
            Console.WriteLine($"--clipsheet: no creature design '{mobId}'");
            return 2;
        }
        var clip = AnimationLibrary.TryGet(clipId);
        if (clip is null)
        {
            Console.WriteLine($"--clipsheet: no clip '{clipId}'");
            return 2;
        }

        // GetFullPath gives a bare file name a parent folder, so the directory call always has a
        // path to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)) ?? ".");
        Console.WriteLine(Render(output, print, clip, frames, px, views, from, to));
        return 0;
    }

    /// <summary>
    /// <b>dev:</b> <c>--clipsheet</c> on a <i>walk</i> instead of a keyed clip — the in-game locomotion at a paced
    /// intensity; <c>upright</c> drops the creature's gait so it walks upright.
    /// </summary>
    public static int RunWalk(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("usage: Belnozo --walksheet out.png <mob id> [frames=8] [px=0.6] [views=side,three] [intensity=1] [upright]");
            return 2;
        }
        var output = args[1];
        var mobId = args[2];
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var frames = args.Length > 3 && int.TryParse(args[3], out var n) ? Math.Clamp(n, 1, 24) : 8;
        var px = args.Length > 4 && float.TryParse(args[4], System.Globalization.NumberStyles.Float, ci, out var p)
            ? Math.Clamp(p, 0.25f, 2f) : 0.6f;
        var views = args.Length > 5 ? args[5].Split(',') : ["side", "three"];
        var intensity = args.Length > 6 && float.TryParse(args[6], System.Globalization.NumberStyles.Float, ci, out var iv) ? iv : 1f;
        // A bare "upright" anywhere sets the flag, but numbered slots are still read by position;
        // an "upright" in slot six just fails to parse, leaving intensity at 1.
        var upright = args.Contains("upright");

        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        var print = mobs.Find(mobId);
        if (print is null)
        {
            Console.WriteLine($"--walksheet: no creature design '{mobId}'");
            return 2;
        }
        if (upright)
        {
            // Gait is cleared on the copy returned by ShallowCopy, not on the print returned by
            // the database lookup.
            print = print.ShallowCopy();
            print.Gait = null;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)) ?? ".");
        Console.WriteLine(RenderWalk(output, print, frames, px, views, intensity));
        return 0;
    }

    /// <summary>Write the gait strip; returns a one-line report.</summary>
    public static string RenderWalk(string output, MobBlueprint print, int frames, float px, string[] views, float intensity)
    {
        // kind.AllFours drives the report and the all-fours share, while the heading's gait text
        // comes from print.WalksOnAllFours.
        var kind = Belnozo.Entities.MobKind.FromBlueprint(print);
        var parts = MobParts.Split(print);
        var gait = print.WalksOnAllFours ? AllFoursGait.For(parts) : null;
        var what = gait?.Describe() ?? "upright";
        // Duration is 1, so each label shows the raw fraction t, and t times Tau is the walk
        // phase. The strip stops one step short of the wrap: 8 frames give t = 0, 1/8, …, 7/8,
        // since t = 1 would repeat frame 0. One frame gives to = 0.
        return RenderStates(output, print, $"WALK SHEET  {print.Id}  INTENSITY {intensity:0.0}  {what}", 1f,
            $"walk of {print.Id} ({(kind.AllFours ? "all fours" : "upright")})",
            t => new CreatureHold.ShooterState(0, 1f,
                t * MathF.Tau, intensity,
                false, null, false,
                0f, 0f, 0f,
                default,
                0f, false, false, 0f,
                SwingStyle.Stab, null, 0f, null, 0f, default, 1f,
                kind.Fists, CreatureHold.AllFoursShare(kind.AllFours, intensity, false, false, 0f)),
            frames, px, views, from: 0f, to: frames == 1 ? 0f : (frames - 1f) / frames);
    }

    /// <summary>Write the strip; returns a one-line report.</summary>
    public static string Render(string output, MobBlueprint print, AnimationClip clip, int frames, float px,
                                string[] views, float from = 0f, float to = 1f)
    {
        var kind = Belnozo.Entities.MobKind.FromBlueprint(print);
        var hasLegs = false;
        var hasArms = false;
        // Records which limb kinds exist so ForCreature can shape the sampled channels to this
        // creature.
        foreach (var part in MobParts.Split(print))
        {
            hasLegs |= part.Kind == MobPartKind.Leg;
            hasArms |= part.Kind == MobPartKind.Arm;
        }

        return RenderStates(output, print,
            $"CLIP SHEET  {print.Id}  {clip.Id}  {clip.Duration:0.00} S", clip.Duration, $"{clip.Id} on {print.Id}",
            t =>
            {
                var sample = ClipSampler.Sample(clip, t);
                var animation = sample.ForCreature(hasLegs, hasArms);
                // Walk phase, intensity and the all-fours share stay zero, so only the sampled
                // clip poses the creature; the walk strip sets those instead.
                return new CreatureHold.ShooterState(0, 1f, 0f, 0f,
                    false, null, false,
                    0f, 0f, 0f,
                    animation, 1f, true, false, 0f,
                    default(SwingStyle), null, 0f, null, 0f, default, 1f,
                    kind.Fists, 0f);
            },
            frames, px, views, from, to);
    }

    /// <summary>The drawing loop shared by every strip flavour: state in, one row per view out.</summary>
    private static string RenderStates(string output, MobBlueprint print, string heading, float duration, string what,
        Func<float, CreatureHold.ShooterState> stateAt,
        int frames, float px, string[] views, float from, float to)
    {
        // Metrics feed both the baking size and the scale applied to trunk and limb matrices
        // below.
        var metrics = CreatureHold.MeasureBody(print);
        var parts = MobParts.Split(print);
        var chunks = MobDesign.ModelChunks(print.Detail);

        // Maps each part's cells into chunk cells and palette blocks, bakes them at the design's
        // chunk size, then wraps the result with the creature's unit and world heights.
        VoxelModel Bake(MobPart part) => VoxelModel.Headless(VoxelModel.Bake(canvas =>
        {
            foreach (var cell in part.Cells)
            {
                var (cx, cy, cz) = MobDesign.ChunkCellOf(cell.X, cell.Y, cell.S);
                canvas.Set(cx, cy, cz, MobDesign.BlockOf(cell.Material));
            }
        }, chunks.Item1, chunks.Item2, chunks.Item3, false, false, null), metrics.UnitsTall, metrics.WorldHeight);

        // parts[0] is taken as the body and the rest as limbs. The order of this list is the order
        // of every Frame.Limbs, which the sizing pass and DrawCell index in step.
        var body = Bake(parts[0]);
        var limbs = new List<(VoxelModel Model, MobPartKind Kind, Vector3 Pivot, int Order, float Drop)>();
        for (var i = 1; i < parts.Count; i++)
        {
            limbs.Add((Bake(parts[i]), parts[i].Kind, CreatureHold.CellCentre(parts[i].PivotX, parts[i].PivotY, parts[i].PivotS), parts[i].Order, CreatureHold.HangOf(parts, i)));
        }
        var grip = MobArms.GripFrom(print, parts);
        // From the print's leg pivots, not the rendered model — see CreatureHold.HipOf.
        var hip = CreatureHold.HipOf(limbs.Where(l => l.Kind == MobPartKind.Leg).Select(l => l.Pivot));
        // Null for upright creatures; the trunk and limb helpers receive it as is.
        var fours = print.WalksOnAllFours ? AllFoursGait.For(parts) : null;

        Frame AnimateAt(float t)
        {
            var state = stateAt(t);

            var scale = metrics.Scale;
            var (extraYaw, extraPitch) = CreatureHold.TrunkTurn(state, grip, fours);
            var walkLurch = 0f;
            var frame = new Frame { Seconds = t * duration };
            var worldOverlay = state.Clip;
            // walkLurch is zero, so the shared root only lifts the whole creature by the clip's
            // bob.
            var composedRoot = Matrix4x4.CreateTranslation(walkLurch, PoseOverlay.BobVoxels(worldOverlay, 1f), 0f);
            var trunkBow = CreatureHold.BowAbout(state, hip, fours);
            // With no extra yaw or pitch the body's plain transform is used; otherwise the trunk
            // is built bowed about the hip.
            frame.Trunk = (extraYaw == 0f && extraPitch == 0f
                ? body.Transform(0f, 1f)
                : CreatureHold.TrunkMatrix(body.LocalPivot, trunkBow, extraYaw, extraPitch, scale, 0f)) * composedRoot;
            foreach (var (model, kind, pivot, order, drop) in limbs)
            {
                // Every limb gets the same root as the trunk, so bob moves the whole figure
                // together.
                frame.Limbs.Add(CreatureHold.LimbMatrixFor(pivot, kind, order, grip, state, metrics, scale,
                    null, drop * scale, trunkBow, fours) * composedRoot);
            }
            return frame;
        }

        // Samples include both ends: 5 frames from 0 to 1 give t = 0, 0.25, 0.5, 0.75, 1. A single
        // frame lands on to.
        var frameSets = Enumerable.Range(0, frames).Select(i => AnimateAt(
            from + ((to - from) * (frames == 1 ? 1f : i / (float)(frames - 1)))))
            .ToList();

        var viewList = views.Select(PoseSheet.ViewFor).ToArray();
        // Pixels per world unit; the default 0.6 gives 24.
        var ppv = 40f * px;
        // Height reserved for the time label: 24 px up to px 1.11, then growing, e.g. px 2 gives
        // 43.
        var labelBand = (int)(24f * Math.Max(1f, px * 0.9f));
        const float pad = 2.0f;
        var sized = new (float Left, float Top, int W, int H)[viewList.Length];
        for (var v = 0; v < viewList.Length; v++)
        {
            // Bounds start inverted so the first Extend call sets them.
            var u0 = float.MaxValue;
            var u1 = float.MinValue;
            var v0 = float.MaxValue;
            var v1 = float.MinValue;
            void Extend(Vector3 point)
            {
                var u = viewList[v].U(point);
                var vv = viewList[v].V(point);
                u0 = MathF.Min(u0, u);
                u1 = MathF.Max(u1, u);
                v0 = MathF.Min(v0, vv);
                v1 = MathF.Max(v1, vv);
            }
            // The ground square of ±1.8 units and the origin are always included, so a small
            // creature still gets room for the grid.
            foreach (var corner in new[] { new Vector3(-0.9f, 0f, -0.9f), new Vector3(0.9f, 0f, 0.9f), Vector3.Zero })
            {
                Extend(corner * pad);
            }
            foreach (var frame in frameSets)
            {
                void Add(VoxelModel.Baked mesh, Matrix4x4 m)
                {
                    // An empty mesh adds no corners to the bounds.
                    if (!mesh.Any)
                    {
                        return;
                    }
                    // Bits 0, 1 and 2 of c pick the low or high X, Y and Z, giving the box's eight
                    // corners; transforming them for every sample makes one fixed frame for the
                    // row, so the creature never jumps between cells.
                    for (var c = 0; c < 8; c++)
                    {
                        Extend(Vector3.Transform(new Vector3(
                            (c & 1) == 0 ? mesh.Low.X : mesh.High.X,
                            (c & 2) == 0 ? mesh.Low.Y : mesh.High.Y,
                            (c & 4) == 0 ? mesh.Low.Z : mesh.High.Z), m));
                    }
                }
                Add(body.Mesh, frame.Trunk);
                for (var i = 0; i < limbs.Count; i++)
                {
                    Add(limbs[i].Model.Mesh, frame.Limbs[i]);
                }
            }
            // Adds 0.28 units on each side.
            var margin = 0.14f * pad;
            u0 -= margin;
            u1 += margin;
            v0 -= margin;
            v1 += margin;
            // The stored top is v1 because pixel rows grow downward; a 4-unit span at 24 px per
            // unit gives 96 px plus the label band.
            sized[v] = (u0, v1, (int)MathF.Ceiling((u1 - u0) * ppv), (int)MathF.Ceiling((v1 - v0) * ppv) + labelBand);
        }
        heading = heading.ToUpperInvariant();
        // Twelve pixels of margin plus each cell at the widest view's width with 3 px gaps, but
        // never narrower than the heading plus 28 px.
        var cols = Math.Max(12 + (frames * (sized.Max(c => c.W) + 3)) - 3, 12 + SoftRaster.TextWidth(heading, 1) + 16);
        // A 20 px heading band, then per view a 22 px title bar, the cell height and a 6 px gap,
        // plus 6 at the bottom.
        var rows = 20 + sized.Sum(c => 22 + c.H + 6) + 6;
        var raster = new SoftRaster(cols, rows);
        raster.Fill(Paper);
        raster.Text(6, 6, heading, 1, Ink);

        var cursor = 20;
        for (var v = 0; v < viewList.Length; v++)
        {
            var (left, top, sw, sh) = sized[v];
            var view = viewList[v];
            // Clears any cell clip so the title bar spans the full width.
            raster.ClipAll();
            raster.Rect(6, cursor, cols - 6, cursor + 22 - 2, new Vector3(0.2f, 0.22f, 0.27f), false);
            raster.Text(10, cursor + 4, view.Name.ToUpperInvariant(), 2, Ink);
            var rowTop = cursor + 22;
            for (var col = 0; col < frameSets.Count; col++)
            {
                DrawCell(raster, view, frameSets[col], body, limbs,
                    6 + (col * (sw + 3)), rowTop, sw, sh, labelBand, left, top, ppv,
                    $"{frameSets[col].Seconds:0.00} S");
            }
            // Advances by the same 22 + height + 6 that the row count reserved.
            cursor += 22 + sh + 6;
        }

        PngFile.Write(output, raster.Width, raster.Height, raster.Rgb);
        return $"{output}: {what}, {frames} frames x {viewList.Length} views ({raster.Width} x {raster.Height})";
    }

    /// <summary>One sample's <i>ground-relative</i> matrices: the trunk, each limb, and the time it was sampled at.</summary>
    private sealed class Frame
    {
        /// <summary>
        /// Limbs holds one matrix per limb, in the same order as the limb list.
        /// </summary>
        public Matrix4x4 Trunk;
        public float Seconds;
        public readonly List<Matrix4x4> Limbs = new();
    }

    /// <summary>One cell of the strip: the creature at one sample, labelled with its own time.</summary>
    private static void DrawCell(SoftRaster r, PoseSheet.View view, Frame frame, VoxelModel body,
        List<(VoxelModel Model, MobPartKind Kind, Vector3 Pivot, int Order, float Drop)> limbs,
        int x0, int y0, int w, int h, int labelBand, float uMin, float vMax, float ppv, string label)
    {
        // Clipping keeps grid lines and meshes inside this cell.
        r.Clip(x0, y0, x0 + w, y0 + h);
        r.Rect(x0, y0, x0 + w, y0 + h, new Vector3(0.1f, 0.11f, 0.13f), true);

        // Maps a world point to pixels: U offset from the row's left edge, V flipped down from its
        // top and shifted by half the label band; depth is kept for mesh ordering.
        Vector3 Place(Vector3 p) => new(x0 + ((view.U(p) - uMin) * ppv), y0 + (labelBand / 2f) + ((vMax - view.V(p)) * ppv), view.Depth(p));
        // Grid lines fall every 0.5 × 2 = 1 world unit.
        const float CreatureUnit = 2f;
        // Side and front views draw upright lines along the view's right and up axes, with the
        // ground line highlighted; other views draw a 13 × 13 grid on the ground plane.
        if (view.Name is "side" or "front")
        {
            for (var u = -8; u <= 8; u++)
            {
                var top = Place(view.Right * (u * 0.5f * CreatureUnit));
                r.Line(top.X, y0, top.X, y0 + h, Grid, u == 0 ? 0.3f : 0.12f);
            }
            for (var v = -2; v <= 10; v++)
            {
                var left = Place(view.Up * (v * 0.5f * CreatureUnit));
                r.Line(x0, left.Y, x0 + w, left.Y, v == 0 ? new Vector3(0.9f, 0.85f, 0.6f) : Grid, v == 0 ? 0.85f : 0.12f);
            }
        }
        else
        {
            for (var i = -6; i <= 6; i++)
            {
                var a = Place(new Vector3(-3f * CreatureUnit, 0f, i * 0.5f * CreatureUnit));
                var b = Place(new Vector3(3f * CreatureUnit, 0f, i * 0.5f * CreatureUnit));
                r.Line(a.X, a.Y, b.X, b.Y, Grid, i == 0 ? 0.3f : 0.14f);
                a = Place(new Vector3(i * 0.5f * CreatureUnit, 0f, -3f * CreatureUnit));
                b = Place(new Vector3(i * 0.5f * CreatureUnit, 0f, 3f * CreatureUnit));
                r.Line(a.X, a.Y, b.X, b.Y, Grid, i == 0 ? 0.3f : 0.14f);
            }
        }
        var axisO = Place(Vector3.Zero);
        // A 0.9-unit marker along world +X, ending in a dot, shows which way X points in each
        // view.
        var axisE = Place(new Vector3(0.45f * CreatureUnit, 0f, 0f));
        r.Line(axisO.X, axisO.Y, axisE.X, axisE.Y, new Vector3(0.95f, 0.35f, 0.3f), 0.9f);
        r.Disc(axisE.X, axisE.Y, 2f, new Vector3(0.95f, 0.35f, 0.3f), 0.9f);

        var toEye = -view.Dir;
        Vector3 PaletteColour(int block) => Blocks.Palette[block];
        // The body gets a grey tint; in the loop below arms are tinted orange and every other limb
        // kind blue.
        r.Mesh(body.Mesh, frame.Trunk, Vector3.Zero, Place, toEye, PaletteColour, BodyTint, 0.3f);
        for (var i = 0; i < limbs.Count; i++)
        {
            r.Mesh(limbs[i].Model.Mesh, frame.Limbs[i], Vector3.Zero, Place, toEye, PaletteColour,
                limbs[i].Kind == MobPartKind.Arm ? ArmTint : LegTint, 0.5f);
        }
        // The label is drawn last so it sits on top of the mesh.
        r.Text(x0 + 3, y0 + 3, label, 2, Ink);
        r.ClipAll();
    }
}
