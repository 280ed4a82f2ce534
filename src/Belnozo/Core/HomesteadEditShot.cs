using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The editor's proof, with no model in the loop. A homestead is claimed on the valid square nearest
/// the door of the town closest to the world's origin, the editor opens on it and the land is surveyed
/// once. Pieces of the drawn stock are put down by the pointer around the desk, the way a click of that
/// likeness at the equipment drawer chooses them, and one more is held over the land. The session's own
/// drawing under the pointer is shot, then a close look from the level. The run says what the land
/// drew and how many quads were queued.
/// </summary>
internal static class HomesteadEditShot
{
    const int Width = 1920;
    const int Height = 1080;

    /// <summary>
    /// The same pass against the real game: the game runs with a homestead shot request that writes
    /// into the given folder. The run returns the game's exit for the shots, or 1 when the game faulted.
    /// </summary>
    public static int RunReal(string[] args)
    {
        // The seed comes from the third argument; a missing or unparsable one falls back to 4242,
        // so unattended runs shoot the same world.
        int seed = args.Length > 2 && int.TryParse(args[2], out int s) ? s : 4242;
        string outDir = args.Length > 3 ? args[3] : "homestead-edit-shots";
        // GetFullPath reports where a relative folder resolves against the working directory, so
        // the shots can be found afterwards.
        Console.WriteLine($"Homestead edit shots: seed {seed}, into {Path.GetFullPath(outDir)}. The real game starts; a window opens (on the hidden desktop when run through rq.sh).");
        Directory.CreateDirectory(outDir);
        HitchLog.FromEnvironment();
        using var game = new Game(seed, null) {
            HomeShot = new HomesteadShotRequest(outDir)
        };
        game.Run();
        // A fault wins over any shot exit: the run returns 1 even when some shots were written
        // first.
        if (game.Faulted is { } failure) {
            Console.WriteLine($"The game faulted: {failure}");
            return 1;
        }
        return game.HomeShotExit;
    }

    public static int Run(string[] args)
    {
        int seed = args.Length > 2 && int.TryParse(args[2], out int s) ? s : 4242;
        string outPath = args.Length > 3 ? args[3] : "homestead-edit.png";
        // The rings are reset before the terrain is built, so a run inside a longer process starts
        // from the same state as a fresh one.
        WorldRings.Reset();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var terrain = new TerrainGenerator(seed);
        // The rivers are drawn before the census and the town search, which read the finished
        // terrain.
        terrain.PrepareRivers().Wait();
        Console.WriteLine($"Homestead edit shot: seed {seed}, rivers drawn in {clock.Elapsed.TotalSeconds:F1} s.");

        WildCensus.PrepareStory(terrain, seed, WildCensus.StoryMode.NewWorld, null,
            out var wild, out string camp);
        Console.WriteLine("The story's country: " + camp + ".");
        var rules = HomesteadBook.Current;
        var host = new HomesteadShot.ShotHost(terrain, rules, 3);

        SettlementSite? town = null;
        double nearest = double.MaxValue;
        // Only settlements in the 7 by 7 cells around the origin are searched; the squared
        // distance is taken in double so that large coordinates cannot overflow int. On a tie the
        // first cell found in this order stays.
        for (int gz = -3; gz <= 3; gz++)
            for (int gx = -3; gx <= 3; gx++)
                if (terrain.Settlements.In(gx, gz) is { } site &&
                    ((double)site.X * site.X + (double)site.Z * site.Z) is var d && d < nearest)
                { nearest = d; town = site; }
        if (town is not { } here) { Console.WriteLine("No town found."); return 1; }
        var door = WildCensus.DoorOf(terrain, here);
        // The search for a valid square starts at the town's door; the wild from the story is
        // passed in so the story's places are never claimed.
        if (!WildCensus.NearestValid(terrain, rules, door.X, door.Z, 16,
                out _, out _, out var square, out _, wild))
        { Console.WriteLine("No valid square found."); return 1; }
        // Standing near the square's middle, offset by 2 and 4, centres the scene window built
        // next on the square.
        host.StandAt(square.MinX + rules.Span / 2f + 2f, square.MinZ + rules.Span / 2f + 4f);
        var scene = WildScene.Build(terrain, WildScene.WindowAround((int)host.Feet.X, (int)host.Feet.Z, rules), wild, rules, 0);

        // The same claim the founding makes — the editor needs a homestead.
        var claim = HomesteadOffice.Claim(host, scene, square);
        if (!claim.Ok) { Console.WriteLine("The claim was refused: " + claim.Line); return 1; }
        var record = host.Keeper.Get(claim.Record.Id);
        Console.WriteLine($"{here.Name}: a homestead of {record.Squares.Count} square at " +
                          $"({record.FounderX}, {record.FounderZ}), the desk at " +
                          $"({record.FounderX + record.Desk.X}, {record.FounderZ + record.Desk.Z}) " +
                          $"({clock.Elapsed.TotalSeconds:F1} s).");

        // The designs loaded from their folder and used to resolve assets while the shot runs, so the
        // shot and the game consult the same designs.
        var assets = new AssetDatabase(Paths.AssetDesigns);
        assets.Load();
        // The resolver is swapped for the folder lookup and put back in the finally block, so a
        // failed run still leaves the static resolver as it found it.
        var resolve = BuildingDesign.ResolveAsset;
        BuildingDesign.ResolveAsset = assets.Find;
        try
        {
            // The pieces laid from the library: each of the drawn stock, a count of it in the satchel for
            // the putting-down to take. Before the editor is open, so the equipment drawer has a folder
            // to open on.
            string[] stock = ["chair_plain", "chair_carved", "stool_low", "table_small", "table_long",
                "bench_backed", "bookshelf_low", "candle_stand", "statue_small", "rug_woven",
                "bed_single", "crate_stack", "table_lamp"];
            // Names the folder lacks are skipped, so the satchel holds only what can be resolved;
            // each kind gets 4, enough for the at most two spots that share a name.
            foreach (string stamp in stock)
            {
                var asset = assets.Find(stamp);
                if (asset is not null)
                {
                    var got = ItemDefinition.NewAsset(stamp, asset.Name);
                    got.Count = 4;
                    host.Player.Inventory.TryAdd(got);
                }
            }
            // One cell past the desk on x by half and on z by one and a half, so the player stands
            // beside the desk rather than on it.
            host.StandAt(record.FounderX + record.Desk.X + 0.5f, record.FounderZ + record.Desk.Z + 1.5f);
            var ui = new Rendering.UiRenderer();
            var widgets = new Rendering.Widgets(ui);
            var screen = new HomesteadScreen(widgets);
            // Three passes let the screen settle across frames. The pointer at (-1, -1) is off
            // screen, so these frames never hover anything.
            void Frame() { for (int i = 0; i < 3; i++) { ui.Begin(Width, Height); widgets.BeginFrame(new Vector2(-1, -1)); screen.Update(0.016f); screen.Draw(Width, Height); } }

            var session = new EditSession {
                Host = host,
                Id = record.Id,
                Arrange = (revision, plan) => HomesteadOffice.Arrange(host, record.Id, revision, plan)
            };
            screen.OpenEdit(session);
            // This waits up to 60000 ms; afterwards the surveyed flag, not the call, tells whether
            // the land is ready.
            screen.EditSurveyAndWaitForChecks(60000);
            if (!screen.EditSurveyedForChecks) { Console.WriteLine("The land was not surveyed in time."); return 1; }
            Console.WriteLine($"Surveyed in {clock.Elapsed.TotalSeconds:F1} s: {screen.EditPatchForChecks.Quads} quads of land.");
            Frame();

            // Pieces put down by the pointer around the desk, each chosen from the stock the way a
            // click of that likeness at the equipment drawer chooses it.
            int fx = record.FounderX + record.Desk.X, fz = record.FounderZ + record.Desk.Z;
            (int dx, int dz)[] spots =
            [
                (-9, -6), (-9, -2), (-9, 2), (-5, -8), (-1, -9), (3, -8), (8, -5), (9, 0),
                (7, 5), (-4, 8), (1, 9), (-8, 7), (12, -9), (13, -3)
            ];
            int planted = 0;
            for (int i = 0; i < spots.Length; i++)
            {
                // There are 14 spots and 13 names, so the fourteenth spot takes the first name
                // again.
                string stamp = stock[i % stock.Length];
                // A skipped name leaves its spot empty and is not counted as planted.
                if (assets.Find(stamp) is null) continue;
                screen.ChooseForChecks(stamp);
                var at = screen.ScreenOfEditForChecks(fx + spots[i].dx + 0.5f, fz + spots[i].dz + 0.5f, 0);
                screen.OnPointerMove(at);
                screen.OnPointerDown(at);
                screen.OnPointerUp(at);
                Frame();
                // This counts attempts; the props count printed next shows how many the editor
                // accepted, since a piece can be refused.
                planted++;
            }
            Console.WriteLine($"Put down {screen.WorkForChecks.Props.Count} of {planted} pieces by the pointer.");
            // One more chosen and held over the land, not put down.
            screen.ChooseForChecks("table_long");
            var over = screen.ScreenOfEditForChecks(fx + 10.5f, fz + 14.5f, 0);
            screen.OnPointerMove(over);
            Frame();

            // The session's own picture — what a player sees while the pointer is over the land.
            ui.Begin(Width, Height);
            // The last frame gets the real pointer so the hover and ghost are drawn into the shot;
            // the warm-up frames did not.
            widgets.BeginFrame(over);
            screen.Update(0.016f);
            screen.Draw(Width, Height);
            UiShot.Write(ui, Width, Height, outPath, null);

            // A close look from the level, the pointer over the land nearer the desk.
            screen.EditViewForChecks.Zoomed(3.2f);
            screen.EditViewForChecks.Turn(0.6f, 1.05f);
            over = screen.ScreenOfEditForChecks(fx + 4.5f, fz + 7.5f, 0);
            screen.OnPointerMove(over);
            Frame();
            ui.Begin(Width, Height);
            widgets.BeginFrame(over);
            screen.Update(0.016f);
            screen.Draw(Width, Height);
            UiShot.Write(ui, Width, Height,
                Path.ChangeExtension(outPath, null) + "-close.png", null);

            // 131072 is the renderer's quad capacity, printed beside the counts for comparison.
            Console.WriteLine($"Wrote {outPath}: {screen.WorkForChecks.Props.Count} pieces on the land, the land drew {screen.EditQuadsForChecks} quads and the pieces {screen.EditFacetsForChecks} facets of {131072} quads " +
                              $"({ui.QuadsQueued} queued in all); the ghost {(screen.GhostReasonForChecks is { } r ? "is refused: " + r : "may stand")}.");
            return 0;
        }
        finally { BuildingDesign.ResolveAsset = resolve; }
    }
}
