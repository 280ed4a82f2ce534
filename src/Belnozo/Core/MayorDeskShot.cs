using System;
using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World.Features;

namespace Belnozo.Core
{
    /// <summary>
    /// Pictures of the MAYOR'S DESK, taken the way the game draws it.
    /// </summary>
    static class MayorDeskShot
    {
        /// <summary>
        /// The order here is the order "all" writes them in; a name outside this list, unless it is
        /// "all", is read as a path instead.
        /// </summary>
        static readonly string[] Scenes =
        {
            "default",  // a town edited for the first time - the ledger in play
            "edit",     // a layout of his own: board and rail
            "refused",  // a plan The Seat weighs and turns away
            "remove",   // a building marked for the chop, asking once
            "select",   // a building picked up off the map
            "carry",    // the little block following the pointer across the ground
            "tier",     // the ladder: the tier tab open
            "short",    // the purse behind it, so the failed door is on the panel
            "small",    // the 1280 x 720 window itself, not half of 1920's
        };

        /// <summary>"mayor-desk [scene] [path]", or "mayor-desk all" to write every scene.</summary>
        public static int Run(string[] args)
        {
            // Only a known scene or "all" counts as a scene name; anything else in that slot is
            // taken as the output path for the default scene.
            var named = args.Length > 1 && (System.Array.IndexOf(Scenes, args[1]) >= 0 || args[1] == "all");
            var scene = named ? args[1] : "default";
            // The library is checked before any window is built, so a run from the wrong folder
            // fails with a message and exit code 1.
            if (MayorDeskFixture.Layout() == null)
            {
                System.Console.WriteLine("No layout called large--all-buildings in the library: run from the folder that holds content/.");
                return 1;
            }

            if (scene == "all")
            {
                // With no folder given, every file lands in the current folder as
                // mayor_<scene>.png.
                var dir = args.Length > 2 ? args[2] : ".";
                System.IO.Directory.CreateDirectory(dir);
                foreach (var s in Scenes) Write(s, System.IO.Path.Combine(dir, "mayor_" + s + ".png"));
                return 0;
            }

            var path = named
                ? (args.Length > 2 ? args[2] : "mayor_" + scene + ".png")
                : (args.Length > 1 ? args[1] : "mayor_default.png");
            Write(scene, path);
            return 0;
        }

        static void Write(string scene, string path)
        {
            // Build returns the bench already framed, so the quad count here is that of the last
            // frame before the shot.
            var bench = Build(scene, out var quads);
            try
            {
                UiShot.Write(bench.Ui, bench.Width, bench.Height, path);
                var shot = bench.State;
                System.Console.WriteLine($"Wrote {path} ({bench.Width} x {bench.Height}, {quads} quads): {scene} - mode {shot.Mode}, {(shot.Dirty ? "a plan" : "no plan")}, purse {shot.View.Purse}, line '{shot.Line}'.");
            }
            finally
            {
                // The null check covers a bench that Build never returned.
                bench?.Dispose();
            }
        }

        internal static DeskBench Build(string scene, out int quads)
        {
            var layout = MayorDeskFixture.Layout();
            // A purse the raise cannot be paid from, so the door that is short
            // is there to be looked at.
            var purse = scene == "short" ? 1200 : 20000;
            var host = FakeMayorHost.Of(layout, purse, 1, int.MaxValue, "Far Morwood", false);
            // A plan with its roads cleared away is refused; every other plan
            // is let stand.
            host.JudgeHook = plan => plan.Roads == null || plan.Roads.Count > 0
                ? null
                : MayorResult.No("A ROAD MUST REACH EVERY GATE", MayorOutcome.Refused);

            var bench = scene == "small"
                ? new DeskBench(host, 1280, 720, null)
                : new DeskBench(host, 1920, 1080, null);
            var shown = host.View.EffectiveLayout;
            if (scene == "edit" || scene == "refused" || scene == "small")
            {
                // A free spot is found before the row is picked, so the click lands where the
                // cottage fits.
                var (x, z) = bench.FreeSpot("cottage_small", 14);
                bench.PickRow("cottage_small");
                bench.ClickPlane(x, z);
                // And one removed, so the ledger carries a removal.
                var stall = MayorDeskFixture.IndexOf(shown, b => b.Structure.StartsWith("merchant_stall", System.StringComparison.Ordinal));
                bench.ClickBuilding(stall);
                bench.Press("remove");
                // Remove asks once; confirming it puts the removal into the ledger.
                bench.Press("ask_confirm");
            }
            if (scene == "refused")
            {
                // Now clear the roads: the plan the cottage opened is refused.
                bench.Press("rail_clear");
                bench.Press("ask_confirm");
            }
            if (scene == "select")
                bench.ClickBuilding(MayorDeskFixture.IndexOfStructure(shown, "blacksmith"));
            if (scene == "carry")
            {
                // The little block out in the air, following the pointer along
                // the ground: pick a row, throw it, and look.
                bench.PickRow("house_tall");
                bench.Frame();
                // The pointer is moved after a frame, so the screen position is read from a drawn
                // view.
                bench.Desk.OnPointerMove(bench.Desk.ScreenOfForChecks(-40, 90));
            }
            if (scene == "remove")
            {
                // The church, marked for the chop, so the remove line is the one
                // to picture.
                bench.ClickBuilding(MayorDeskFixture.IndexOfStructure(shown, "church"));
                bench.Press("remove");
            }
            if (scene == "tier")
                bench.Press("tab_tier");

            // Nobody is over the dialog in the picture.
            bench.Widgets.SetMouse(new Vector2(-1f, -1f));
            quads = bench.Frame();
            return bench;
        }
    }
}
