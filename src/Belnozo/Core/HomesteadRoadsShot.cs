using System;
using System.Collections.Generic;
using System.Diagnostics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The roads proof: a claimed square, the editor opened onto it, the land surveyed once, and roads
/// marked with the road tool — a road out from the desk and round a corner, a thin one off it, a wide
/// one the other way, and a quarter-circle of road that makes a bend. The first shot is taken with the
/// pointer over the land and no gesture running, the second as a close look at a bend; the run says
/// what the advice said and what the land drew.
/// </summary>
internal static class HomesteadRoadsShot
{
    const int Width = 1920;
    const int Height = 1080;

    public static int Run(string[] args)
    {
        int seed = args.Length > 2 && int.TryParse(args[2], out int s) ? s : 4242;
        string outPath = args.Length > 3 ? args[3] : "homestead-roads.png";
        // Reset so this proof starts from the same ring state as the edit shot.
        WorldRings.Reset();
        var clock = Stopwatch.StartNew();
        var terrain = new TerrainGenerator(seed);
        terrain.PrepareRivers().Wait();
        Console.WriteLine($"Homestead roads shot: seed {seed}, rivers drawn in {clock.Elapsed.TotalSeconds:F1} s.");

        WildCensus.PrepareStory(terrain, seed, WildCensus.StoryMode.NewWorld, null,
            out var wild, out string camp);
        Console.WriteLine("The story's country: " + camp + ".");
        var rules = HomesteadBook.Current;
        var host = new HomesteadShot.ShotHost(terrain, rules, 3);
        SettlementSite? town = null;
        double nearest = double.MaxValue;
        // The same town search as the edit shot: the 7 by 7 cells around the origin, nearest by
        // squared distance in double.
        for (int gz = -3; gz <= 3; gz++)
            for (int gx = -3; gx <= 3; gx++)
                if (terrain.Settlements.In(gx, gz) is { } site &&
                    ((double)site.X * site.X + (double)site.Z * site.Z) is var d && d < nearest)
                { nearest = d; town = site; }
        if (town is not { } here) { Console.WriteLine("No town found."); return 1; }
        var door = WildCensus.DoorOf(terrain, here);
        if (!WildCensus.NearestValid(terrain, rules, door.X, door.Z, 16,
                out _, out _, out var square, out _, wild))
        { Console.WriteLine("No valid square found."); return 1; }
        host.StandAt(square.MinX + rules.Span / 2f + 2f, square.MinZ + rules.Span / 2f + 4f);
        var scene = WildScene.Build(terrain, WildScene.WindowAround((int)host.Feet.X, (int)host.Feet.Z, rules), wild, rules, 0);
        var claim = HomesteadOffice.Claim(host, scene, square);
        if (!claim.Ok) { Console.WriteLine("The claim was refused: " + claim.Line); return 1; }
        var record = host.Keeper.Get(claim.Record.Id);
        Console.WriteLine($"{here.Name}: a homestead of {record.Squares.Count} square at " +
                          $"({record.FounderX}, {record.FounderZ}), the desk at " +
                          $"({record.FounderX + record.Desk.X}, {record.FounderZ + record.Desk.Z}) " +
                          $"({clock.Elapsed.TotalSeconds:F1} s).");
        host.StandAt(record.FounderX + record.Desk.X + 0.5f, record.FounderZ + record.Desk.Z + 1.5f);

        var ui = new Rendering.UiRenderer();
        var widgets = new Rendering.Widgets(ui);
        var screen = new HomesteadScreen(widgets);
        screen.OpenEdit(new EditSession { Host = host, Id = record.Id,
            Arrange = (revision, plan) => HomesteadOffice.Arrange(host, record.Id, revision, plan) });
        screen.EditSurveyAndWaitForChecks(60000);
        if (!screen.EditSurveyedForChecks) { Console.WriteLine("The land was not surveyed in time."); return 1; }
        Console.WriteLine($"Surveyed in {clock.Elapsed.TotalSeconds:F1} s: {screen.EditPatchForChecks.Quads} quads of land.");
        // Three warm-up passes with the pointer off screen, so no hover leaks into the marks.
        void Frame() { for (int i = 0; i < 3; i++) { ui.Begin(Width, Height); widgets.BeginFrame(new System.Numerics.Vector2(-1, -1)); screen.Update(0.016f); screen.Draw(Width, Height); } }
        Frame();
        // The tool is chosen after a frame has run on the open editor, and another frame follows
        // before the first stroke.
        screen.SetToolForChecks(EditTool.Road);
        Frame();

        // The marks, each cell an offset from the desk kept inside the square: a road out from the
        // desk and round a corner, a thin one off it, a wide one the other way, then a quarter-circle
        // of road — the bend the advice should read.
        int deskX = record.FounderX + record.Desk.X, deskZ = record.FounderZ + record.Desk.Z;
        (int x, int z) at(int dx, int dz) => (Math.Clamp(deskX + dx, square.MinX + 6, square.MinX + rules.Span - 7),
            Math.Clamp(deskZ + dz, square.MinZ + 6, square.MinZ + rules.Span - 7));
        // A stroke is one gesture: press on the first cell, move through the rest with a frame
        // each, then release on the last. A stroke needs at least one cell.
        void Stroke(int brush, params (int x, int z)[] cells)
        {
            screen.RoadBrushForChecks = brush;
            screen.OnPointerMove(screen.ScreenOfEditForChecks(cells[0].x + 0.5f, cells[0].z + 0.5f, 0));
            screen.OnPointerDown(screen.ScreenOfEditForChecks(cells[0].x + 0.5f, cells[0].z + 0.5f, 0));
            Frame();
            for (int i = 1; i < cells.Length; i++)
            {
                screen.OnPointerMove(screen.ScreenOfEditForChecks(cells[i].x + 0.5f, cells[i].z + 0.5f, 0));
                Frame();
            }
            screen.OnPointerUp(screen.ScreenOfEditForChecks(cells[^1].x + 0.5f, cells[^1].z + 0.5f, 0));
            Frame();
        }
        Stroke(3, at(-4, 3), at(-20, 3), at(-44, 3), at(-44, 20), at(-44, 38));
        // This stroke starts at (-44, 24), which lies on the first road's second leg, so the thin
        // road branches off it.
        Stroke(1, at(-44, 24), at(-56, 24), at(-66, 24));
        Stroke(5, at(6, 2), at(30, -4), at(54, -10));
        var quarter = new List<(int x, int z)>();
        for (int i = 0; i <= 12; i++)
        {
            // The angle runs from 0 to π/2 in 12 steps. The offsets go from (10, 12) to (36, 38)
            // on a radius of 26, rounded to whole cells.
            double a = i * Math.PI / 2 / 12;
            quarter.Add(at((int)Math.Round(10 + 26 * Math.Sin(a)), (int)Math.Round(12 + 26 * (1 - Math.Cos(a)))));
        }
        Stroke(3, quarter.ToArray());
        Console.WriteLine($"Painted {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells in {screen.WorkForChecks.Roads.Count} runs; {screen.UndoDepthForChecks} gestures; banner '{screen.BannerForChecks}'.");

        // The advice read with no gesture running, then the first shot with the pointer over the land.
        var advice = screen.RoadAdviceAndWaitForChecks(20000);
        Console.WriteLine($"The advice: {advice.DeadEnds.Count} dead ends, {advice.Bends.Count} square bends" +
                          $"{(advice.TooBig ? ", too large to read" : "")}.");
        var over = at(18, -22);
        var overAt = screen.ScreenOfEditForChecks(over.x + 0.5f, over.z + 0.5f, 0);
        screen.OnPointerMove(overAt);
        Frame();
        ui.Begin(Width, Height);
        widgets.BeginFrame(overAt);
        screen.Update(0.016f);
        screen.Draw(Width, Height);
        UiShot.Write(ui, Width, Height, outPath, null);

        // A close look at the first bend the advice found, or at the corner when it found none.
        (int x, int z) bend = advice.Bends.Count > 0 ? advice.Bends[0] : at(-44, 3);
        screen.EditViewForChecks.SetCentre(new System.Numerics.Vector3(bend.x + 0.5f,
            screen.GroundForChecks(bend.x, bend.z) * 1.5f, bend.z + 0.5f));
        screen.EditViewForChecks.Zoomed(3.2f);
        screen.EditViewForChecks.Turn(0.6f, 1.05f);
        Frame();
        ui.Begin(Width, Height);
        // The pointer is off screen here, so the close shot shows the bend without hover.
        widgets.BeginFrame(new System.Numerics.Vector2(-1, -1));
        screen.Update(0.016f);
        screen.Draw(Width, Height);
        UiShot.Write(ui, Width, Height, Path.ChangeExtension(outPath, null) + "-close.png", null);

        Console.WriteLine($"Wrote {outPath}: {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells of road on the land, the land drew {screen.EditQuadsForChecks} quads of the {131072} the renderer holds; {ui.QuadsQueued} queued in all.");
        return 0;
    }
}
