/*
 * Renders a PNG contact sheet of a serpent creature's body posed through one animation clip. Run
 * reads positional arguments, loads the creature designs, stops if "grid_serpent" is absent,
 * builds a kind with SerpentSelfTest.BossKind and hands it to Render. Render samples clip times
 * across a grid of cells; for each cell it poses the shared SerpentBody, lets it settle, then
 * draws a label, axes, range rings, the body pieces and the head. The body is reset once, so each
 * frame starts from the shape the previous frame left.
 */
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

internal static class SerpentSheet
{
    private static readonly Vector3 Paper = new(.12f, .13f, .15f);
    private static readonly Vector3 Grid = new(.4f, .44f, .52f);
    private static readonly Vector3 Ink = new(.88f, .9f, .94f);
    private static readonly Vector3 Hot = new(1, .3f, .22f);
    private static readonly Vector3 Cold = new(.25f, .55f, 1);

    /// <summary>
    /// Options are read by position, not by the key shown in the usage text, so a later option
    /// needs every earlier one present. Unparseable numbers fall back to their defaults. Returns 2
    /// on bad usage or a missing design, and 0 after writing.
    /// </summary>
    public static int Run(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Belnozo --serpentsheet out.png [clip=tailswipe-mob] [frames=12] [px=8] [layout=curl|straight] [from=0] [to=1]");
            return 2;
        }

        var inv = CultureInfo.InvariantCulture;
        string output = args[1];
        string clip = args.Length > 2 ? args[2] : "tailswipe-mob";
        int frames = args.Length > 3 && int.TryParse(args[3], out var fr) ? Math.Clamp(fr, 1, 30) : 12;
        float px = args.Length > 4 && float.TryParse(args[4], NumberStyles.Float, inv, out var pxv)
            ? Math.Clamp(pxv, 3f, 24f) : 8f;
        // Any layout word other than "straight" gives the curled layout.
        bool straight = args.Length > 5 && args[5] == "straight";
        float from = args.Length > 6 && float.TryParse(args[6], NumberStyles.Float, inv, out var fv) ? fv : 0;
        float to = args.Length > 7 && float.TryParse(args[7], NumberStyles.Float, inv, out var tv) ? tv : 1;

        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        if (mobs.Find("grid_serpent") == null)
        {
            Console.WriteLine("--serpentsheet: no creature design 'grid_serpent'");
            return 2;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)) ?? ".");
        var kind = SerpentSelfTest.BossKind(1.05f, mobs);
        Console.WriteLine(Render(output, kind, clip, frames, px, straight, from, to));
        return 0;
    }

    public static string Render(string output, MobKind kind, string clip, int frames,
        float px, bool straight, float from, float to)
    {
        var plan = kind.Serpent ?? throw new InvalidOperationException("no body plan");
        float length = plan.Scale;
        // Up to 4 frames fit one row; 5–12 use 4 columns and more use 6. For example, 13 frames
        // give 6 columns and (13+5)/6 = 3 rows.
        int cols = frames <= 4 ? frames : frames <= 12 ? 4 : 6;
        int rows = (frames + cols - 1) / cols;
        // Each cell spans 28 metres, so px=8 gives 224 pixels.
        int cell = (int)MathF.Ceiling(28f * px);
        int labelHeight = 14, pad = 6;
        var image = new SoftRaster(cols * (cell + pad) + pad, rows * (cell + labelHeight + pad) + pad);
        image.Fill(Paper);

        var body = new SerpentBody(plan, kind.StrideMetres);
        body.Reset(Vector3.Zero, 0f, length, straight);
        for (int frame = 0; frame < frames; frame++)
        {
            // With from=0, to=1 and 12 frames, frame 3 samples 3/11 ≈ 0.27. A single frame uses
            // from.
            float t = frames == 1 ? from : from + (to - from) * frame / (frames - 1f);
            var pose = SerpentMoves.PoseOf(new SerpentMoment(true, MobState.Chase,
                0f, 0f, 0, clip, t, 3.6f, 0f));
            // Twenty-four steps of 0.05 under one fixed pose let the chain settle before it is
            // drawn.
            for (int i = 0; i < 24; i++) body.Advance(Vector3.Zero, 0f, length, 0f, 0f, pose, 0.05f);
            int x0 = pad + frame % cols * (cell + pad), y0 = pad + frame / cols * (cell + labelHeight + pad) + labelHeight;
            image.Clip(x0, y0 - labelHeight, x0 + cell, y0 + cell);
            image.Rect(x0, y0, x0 + cell, y0 + cell, Paper * 1.15f, false);
            image.Text(x0 + 2, y0 - labelHeight + 3, $"T{t:0.00} D{pose.Swipe:0.00} L{pose.Sweep:0.00} C{pose.Coil:0.00}", 1, Ink);
            float cx = x0 + cell * .5f, cz = y0 + cell * .5f;
            image.Line(x0, cz, x0 + cell, cz, Grid, .25f);
            image.Line(cx, y0, cx, y0 + cell, Grid, .25f);
            // The rings mark 2.5 and 10 passed through WorldScale.ToVoxels, then drawn back in
            // metres.
            image.Ring(cx, cz, Metres(WorldScale.ToVoxels(2.5f)) * px, Grid, .8f);
            image.Ring(cx, cz, Metres(WorldScale.ToVoxels(10)) * px, Grid, .8f);
            // Pieces are drawn from last to first, so lower indices paint over higher ones. Colour
            // runs from Hot at index 0 to Cold at the last index.
            for (int index = body.Pieces.Count - 1; index >= 0; index--)
            {
                var piece = body.Pieces[index];
                float u = body.Pieces.Count <= 1 ? 0 : index / (body.Pieces.Count - 1f);
                // Feet height lightens the colour toward white by up to 55% at 2 metres. For
                // example, 2 voxels is 1 metre, which gives rise 0.5 and a 27.5% blend.
                float rise = Math.Clamp(Metres(piece.Feet.Y) / 2f, 0, 1);
                var color = Vector3.Lerp(Vector3.Lerp(Hot, Cold, u), Vector3.One, rise * .55f);
                float px1 = cx + Metres(piece.Feet.X) * px, pz1 = cz + Metres(piece.Feet.Z) * px;
                image.Disc(px1, pz1, MathF.Max(1.5f, Metres(piece.Radius) * px), color, .85f);
                image.Ring(px1, pz1, MathF.Max(1.5f, Metres(piece.Radius) * px), Paper, .6f);
            }
            // The head is drawn last, on top, with a tick 1.8 radii long along its heading.
            var head = body.Head;
            float hx = cx + Metres(head.Feet.X) * px, hz = cz + Metres(head.Feet.Z) * px;
            image.Disc(hx, hz, MathF.Max(2, Metres(head.Radius) * px), Hot, 1);
            image.Line(hx, hz, hx + MathF.Cos(head.Heading) * Metres(head.Radius) * px * 1.8f,
                hz + MathF.Sin(head.Heading) * Metres(head.Radius) * px * 1.8f, Ink, 1);
            image.ClipAll();
        }
        PngFile.Write(output, image.Width, image.Height, image.Rgb);
        return $"SERPENT SHEET  {clip}  {frames} frames, {px:0.#} px a metre, {(straight ? "laid straight" : "laid in the C of a placed snake")} -> {output}";
    }

    /// <summary>
    /// Halves a voxel count, so 10 voxels become 5 metres.
    /// </summary>
    private static float Metres(float voxels) => voxels * 0.5f;
}
