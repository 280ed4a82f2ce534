/*
 * Turns a mob blueprint into an RGB image of side-by-side views and saves it as a PNG. Load finds
 * the blueprint by file or by name. Write narrows and poses it from environment settings, then
 * Render paints a background gradient and gives each view an equal panel to DrawView. DrawView
 * projects every cell as a unit cube, skips faces hidden by a neighbouring cell or turned away,
 * fills the rest through FillQuad against a per-panel depth buffer, and then rings the weak
 * points. The pixel buffer holds three bytes per pixel, row by row, and is written only through
 * Put.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// Console posture for a bossshot PNG. Reads the source file or named mob from
/// the configured mobs directory, renders three deliberately stable camera
/// angles into one readable montage, and writes it to the requested path.
/// This keeps the camera/art loop robust without requiring OpenGL.
public static class BossShot
{
    /// `what` is a path to a blueprint JSON or, failing that, a name in the source mobs directory.
    public static MobBlueprint? Load(string what)
    {
        // An existing file wins; only otherwise is `what` taken as a name, and the whole mobs
        // database is loaded to look it up.
        if (File.Exists(what))
        {
            var print = JsonSerializer.Deserialize<MobBlueprint>(File.ReadAllText(what), Json);
            // Materialize runs only on a blueprint that deserialized to something; a JSON null
            // returns null.
            if (print != null) MobCellPacking.Materialize(print);
            return print;
        }
        var db = new MobDatabase(Paths.Mobs);
        db.Load();
        return db.Find(what);
    }

    /// <summary>
    /// Property names match in any case, and enums may be written as their names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public static void Write(MobBlueprint print, string path, int width = 1800, int height = 760)
    {
        // A window onto the print: only the cells fitting the box, only the weak points
        // among them. Filtered before framing, so `BW_BOSSSHOT_POSE` poses the part not the
        // whole boss.
        if (Environment.GetEnvironmentVariable("BW_BOSSSHOT_BOX") is { Length: > 0 } cropBox)
        {
            // Six inclusive bounds, in order min X, max X, min Y, max Y, min S, max S. Any entry
            // that is not an integer becomes int.MinValue, which rejects the whole box, as does
            // any count other than six. For example, 0,10,0,5,0,3 keeps cells with X from 0 to 10,
            // Y from 0 to 5 and S from 0 to 3.
            var b = cropBox.Split(',').Select(v => int.TryParse(v, out int n) ? n : int.MinValue).ToArray();
            if (b is { Length: 6 } && !b.Contains(int.MinValue))
            {
                // The filtered lists go onto the copy, and `print` then names the copy for posing
                // and rendering.
                var slice = print.ShallowCopy();
                slice.Cells = [.. print.Cells.Where(c => c.X >= b[0] && c.X <= b[1] && c.Y >= b[2]
                    && c.Y <= b[3] && c.S >= b[4] && c.S <= b[5])];
                slice.WeakPoints = [.. print.WeakPoints.Where(w => w.X >= b[0] && w.X <= b[1]
                    && w.Y >= b[2] && w.Y <= b[3] && w.S >= b[4] && w.S <= b[5])];
                print = slice;
            }
        }
        // And poseable, like the box: `BW_BOSSSHOT_POSE` is `angle` or `angle:bend`, posing
        // the tentacle chains at that angle; `bend` defaults to 1.
        Dictionary<(int, int, int), Matrix4x4>? pose = null;
        if (Environment.GetEnvironmentVariable("BW_BOSSSHOT_POSE") is { Length: > 0 } poseArg)
        {
            var v = poseArg.Split(':');
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Numbers parse with the invariant culture, so 30.5 reads the same in any locale. An
            // unreadable angle leaves the boss unposed, and an unreadable or missing bend falls
            // back to 1.
            if (float.TryParse(v[0], System.Globalization.NumberStyles.Float, inv, out float poseAngle))
            {
                float poseBend = v.Length > 1 && float.TryParse(v[1], System.Globalization.NumberStyles.Float, inv, out float bl) ? bl : 1f;
                // Chains are found on `print` after any crop, so only the tentacles inside the box
                // are posed.
                pose = TentacleChain.PoseCells(TentacleChain.Chains(print), poseAngle, poseBend, default);
            }
        }
        var rgb = Render(print, width, height, pose);
        PngFile.Write(path, width, height, rgb);
    }

    public static byte[] Render(MobBlueprint print, int width, int height, Dictionary<(int, int, int), Matrix4x4>? posed = null)
    {
        var rgb = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
        {
            // Blends from dark blue at the top row toward a lighter blue-grey at the bottom.
            float t = y / (float)height;
            var bg = Vector3.Lerp(new Vector3(.05f, .06f, .12f), new Vector3(.16f, .17f, .27f), t);
            for (int x = 0; x < width; x++) Put(rgb, width, x, y, bg);
        }
        // Each view is a yaw and a pitch in radians, plus a label.
        var views = new[] { (0f, .05f, "FRONT"), (.75f, .32f, "THREE-QUARTER"), (MathF.PI / 2f, .05f, "SIDE") };
        if (Environment.GetEnvironmentVariable("BW_BOSSSHOT_VIEWS") is { Length: > 0 } requested)
        {
            // Reads `yaw:pitch` pairs separated by commas. A pair without exactly one colon is
            // dropped, while an unparsable number makes float.Parse throw. If no pair survives,
            // the three default views stay.
            var parsed = requested.Split(",", StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Split(':')).Where(p => p.Length == 2)
                .Select(p => (float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
                              float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), "ASKED")).ToArray();
            if (parsed.Length > 0) views = parsed;
        }
        // Panels are equal and integer-wide: 1800 pixels over 3 views gives 600 each, and any
        // leftover columns on the right keep only the background.
        int panel = width / views.Length;
        for (int i = 0; i < views.Length; i++)
            DrawView(print, rgb, width, height, i * panel, panel, views[i].Item1, views[i].Item2, posed);
        return rgb;
    }

    private static void DrawView(MobBlueprint print, byte[] rgb, int width, int height, int left, int panel, float yaw, float pitch, Dictionary<(int, int, int), Matrix4x4>? posed)
    {
        // A blueprint without cells leaves its panel as background and draws no weak points.
        if (print.Cells.Count == 0) return;
        var cells = new HashSet<(int, int, int)>(print.Cells.Select(c => (c.X, c.Y, c.S)));
        // The max bounds add 1 because a cell fills the unit cube from its coordinate upward.
        float minX = print.Cells.Min(c => c.X), maxX = print.Cells.Max(c => c.X) + 1;
        float minY = print.Cells.Min(c => c.Y), maxY = print.Cells.Max(c => c.Y) + 1;
        float minS = print.Cells.Min(c => c.S), maxS = print.Cells.Max(c => c.S) + 1;
        var centre = new Vector3((minX + maxX) * .5f, (minY + maxY) * .5f, (minS + maxS) * .5f);
        float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw), cp = MathF.Cos(pitch), sp = MathF.Sin(pitch);
        // Moves a point relative to the centre, turns it by yaw about the vertical axis, then
        // tilts it by pitch. A larger z is nearer the viewer, as the depth test expects.
        Vector3 View(Vector3 p)
        {
            var r = p - centre;
            float rx = r.X * cy - r.Z * sy, rz = r.X * sy + r.Z * cy;
            float y = r.Y * cp - rz * sp, z = r.Y * sp + rz * cp;
            return new(rx, y, z);
        }
        // The largest extent plus an 8% margin is fitted to the smaller of the panel's width and
        // height. An extent of 50 gives a span of 54, and a 600-wide, 760-high panel then gives
        // about 11.1 pixels per unit.
        float span = MathF.Max(MathF.Max(maxX - minX, maxY - minY), maxS - minS) * 1.08f;
        float scale = MathF.Min(panel, height) / span;
        float ox = left + panel * .5f, oy = height * .5f;
        var depth = new float[panel * height];
        Array.Fill(depth, float.NegativeInfinity);
        var light = Vector3.Normalize(new Vector3(-.4f, .8f, .55f));
        // Each face pairs its outward normal with four corner indices. Bits 0, 1 and 2 of an index
        // pick +1 in X, Y and S, matching how the corner loop below builds the corners.
        var faces = new (Vector3 n, int[] v)[]
        {
            (new(1,0,0), [1,3,7,5]), (new(-1,0,0), [0,4,6,2]), (new(0,1,0), [2,6,7,3]),
            (new(0,-1,0), [0,1,5,4]), (new(0,0,1), [4,5,7,6]), (new(0,0,-1), [0,2,3,1]),
        };
        Span<Vector2> projected = stackalloc Vector2[8];
        Span<float> projectedDepth = stackalloc float[8];
        foreach (var cell in print.Cells)
        {
            var linear = Blocks.Palette[(byte)MobDesign.BlockOf(cell.Material)];
            // Materials that WorldBossRig.Lit reports get a flat 1.15 brightness instead of
            // shading.
            bool ignoreLight = WorldBossRig.Lit(cell.Material);
            Matrix4x4 xform = default;
            var had = posed != null && posed.TryGetValue((cell.X, cell.Y, cell.S), out xform);
            for (int i = 0; i < 8; i++)
            {
                var p = new Vector3(cell.X + (i & 1), cell.Y + ((i >> 1) & 1), cell.S + ((i >> 2) & 1));
                if (had) p = Vector3.Transform(p, xform);
                var q = View(p);
                projected[i] = new(ox + q.X * scale, oy - q.Y * scale);
                projectedDepth[i] = q.Z;
            }
            foreach (var (n, idx) in faces)
            {
                var off = new Vector3((int)n.X, (int)n.Y, (int)n.Z);
                // The neighbour test uses grid coordinates from before any pose is applied.
                if (cells.Contains((cell.X + (int)off.X, cell.Y + (int)off.Y, cell.S + (int)off.Z))) continue;
                var normal = had ? Vector3.TransformNormal(off, xform) : off;
                // Viewing centre + normal and subtracting the viewed centre rotates the normal
                // without the centre offset. A z at or below 0 means the face points away, so it
                // is skipped.
                var viewedNormal = View(centre + normal) - View(centre);
                if (viewedNormal.Z <= 0) continue;
                // Shaded faces range from 0.35, when facing away from the light, up to 1.0, when
                // facing it directly.
                float lit = ignoreLight ? 1.15f : .35f + .65f * MathF.Max(0, Vector3.Dot(Vector3.Normalize(viewedNormal), light));
                var colour = Vector3.Min(linear * lit, Vector3.One);
                // The whole face uses one depth, the mean of its four corners' depths.
                FillQuad(rgb, width, height, depth, left, panel,
                    projected[idx[0]], projected[idx[1]], projected[idx[2]], projected[idx[3]],
                    (projectedDepth[idx[0]] + projectedDepth[idx[1]] + projectedDepth[idx[2]] + projectedDepth[idx[3]]) * .25f, colour);
            }
        }
        foreach (var m in print.WeakPoints)
        {
            var p = View(new Vector3(m.X + .5f, m.Y + .5f, m.S + .5f));
            // Each weak point ring is 48 dots with a radius of 2.5 cells, and at least 4 pixels.
            // The rings are drawn over everything and clipped to the panel.
            float r = MathF.Max(4, scale * 2.5f);
            for (int i = 0; i < 48; i++)
            {
                float a = i * MathF.PI * 2 / 48;
                int px = (int)(ox + p.X * scale + MathF.Cos(a) * r), py = (int)(oy - p.Y * scale + MathF.Sin(a) * r);
                if (px >= left && px < left + panel && py >= 0 && py < height) Put(rgb, width, px, py, new Vector3(1, .2f, .9f));
            }
        }
    }

    /// Occlusion is important for readability even though this is a diagnostic
    /// view, otherwise interior articulation planes make the artwork look
    /// exploded.
    private static void FillQuad(byte[] rgb, int width, int height, float[] depth, int left, int panel,
        Vector2 a, Vector2 b, Vector2 c, Vector2 d, float z, Vector3 colour)
    {
        // The quad's bounding box is clamped to this panel's columns and to the image height, so a
        // quad never paints a neighbouring panel.
        int minX = Math.Max(left, (int)MathF.Floor(MathF.Min(MathF.Min(a.X, b.X), MathF.Min(c.X, d.X))));
        int maxX = Math.Min(left + panel - 1, (int)MathF.Ceiling(MathF.Max(MathF.Max(a.X, b.X), MathF.Max(c.X, d.X))));
        int minY = Math.Max(0, (int)MathF.Floor(MathF.Min(MathF.Min(a.Y, b.Y), MathF.Min(c.Y, d.Y))));
        int maxY = Math.Min(height - 1, (int)MathF.Ceiling(MathF.Max(MathF.Max(a.Y, b.Y), MathF.Max(c.Y, d.Y))));
        for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
        {
            if (!Inside(new(x + .5f, y + .5f), a, b, c, d)) continue;
            // Pixel centres are tested. The depth buffer is indexed within the panel, so x is
            // offset by the panel's left edge.
            int i = y * panel + (x - left);
            // A nearer fragment needs a strictly larger z, so on a tie the face drawn first stays.
            if (z <= depth[i]) continue;
            depth[i] = z;
            Put(rgb, width, x, y, colour);
        }
    }

    private static bool Inside(Vector2 p, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        // A point is inside when the four edge cross products never disagree in sign, so a convex
        // quad works with either winding. Points on an edge count as inside.
        float x0 = Cross(b - a, p - a), x1 = Cross(c - b, p - b), x2 = Cross(d - c, p - c), x3 = Cross(a - d, p - d);
        bool neg = x0 < 0 || x1 < 0 || x2 < 0 || x3 < 0;
        bool pos = x0 > 0 || x1 > 0 || x2 > 0 || x3 > 0;
        return !(neg && pos);
    }
    private static float Cross(Vector2 u, Vector2 v) => u.X * v.Y - u.Y * v.X;

    private static void Put(byte[] rgb, int width, int x, int y, Vector3 c)
    {
        // Three bytes per pixel, in row order. Channels clamp to 0–1 and are scaled by 255 with
        // truncation, so 0.5 gives 127.
        int i = (y * width + x) * 3;
        rgb[i] = (byte)(Math.Clamp(c.X, 0, 1) * 255);
        rgb[i + 1] = (byte)(Math.Clamp(c.Y, 0, 1) * 255);
        rgb[i + 2] = (byte)(Math.Clamp(c.Z, 0, 1) * 255);
    }
}
