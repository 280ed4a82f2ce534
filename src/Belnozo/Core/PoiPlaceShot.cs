using System.Globalization;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>Opens the forge on one place and pictures it, to check the work with.</summary>
internal static class PoiPlaceShot
{
    /// <summary>
    /// Exit codes: 0 once the picture is written, 2 when the place id is not among the loaded
    /// places; an exception leaves after the scratch folder is removed.
    /// </summary>
    public static int Run(string[] args)
    {
        string id = args.Length > 1 ? args[1] : "poi_great_elderbough";
        string picture = args.Length > 2 ? args[2] : $"poiplace_{id}.png";
        // The process id keeps two checks running at once from sharing, and deleting, one scratch
        // folder.
        string scratch = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"bw_poiplaceshot_{Environment.ProcessId}");
        try
        {
            var pois = new PoiDatabase(Paths.Pois);
            pois.Load();
            if (pois.Find(id) == null) { Console.WriteLine($"no place called {id} in content/pois"); return 2; }
            // Saving every place into the scratch copy lets the forge edit and write without
            // touching the content folder.
            var check = new PoiDatabase(System.IO.Path.Combine(scratch, "pois"));   // a copy, never the shipped content
            foreach (var poi in pois.All) check.Save(poi);
            var ui = new UiRenderer();
            var gui = new Widgets(ui);
            var mobs = new MobDatabase(Paths.Mobs); mobs.Load();
            var items = new ItemDatabase(Paths.Items, true); items.Load();
            var assets = new AssetDatabase(Paths.AssetDesigns); assets.Load();
            var dungeons = new DungeonDatabase(System.IO.Path.Combine(scratch, "dungeons"));
            var forge = new PoiForgeScreen(gui, check, dungeons, mobs, items, assets);
            forge.OpenedFromPortal();
            forge.EditForChecks(check.Find(id)!);

            // BW_FORGEVIEW=yaw,pitch,distance (angles in degrees) sets the camera, so the
            // picture can show the place from the way the editor looks.
            var view = Environment.GetEnvironmentVariable("BW_FORGEVIEW")?.Split(',');
            if (view != null && view.Length == 3 && float.TryParse(view[0], CultureInfo.InvariantCulture, out float yawDeg)
                && float.TryParse(view[1], CultureInfo.InvariantCulture, out float pitchDeg)
                && float.TryParse(view[2], CultureInfo.InvariantCulture, out float distance))
                forge.SetViewForPicture(yawDeg * MathF.PI / 180f, pitchDeg * MathF.PI / 180f, distance);

            // A check may hover over widgets; with no delay their tips show at once,
            // since a few frames would never outlast it.
            Widgets.TipDelay = 0;
            var watch = new System.Diagnostics.Stopwatch();
            double cost = 0;
            // Three frames rather than one, so the reported cost is the last frame's, after
            // first-frame setup has been paid.
            for (int frame = 0; frame < 3; frame++)
            {
                watch.Restart();
                GmTools.Layout(1920, 1080);
                ui.Begin(1920, 1080);
                // A pointer at -1,-1 lies off every widget, so nothing is hovered or pressed by
                // the check itself.
                gui.BeginFrame(new System.Numerics.Vector2(-1, -1));
                forge.Update(0.016f);
                forge.Draw(1920, 1080);
                gui.DrawTip(1920, 1080);
                watch.Stop();
                cost = watch.Elapsed.TotalMilliseconds;
            }
            // A full frame drops its quads silently; the count shows how near the limit
            // the scene came, so a scene can tell full near its edge from overflowed.
            string note = ui.QuadsQueued >= 131072 - 8 ? " - THE FRAME IS FULL: the rest was dropped" : "";
            Console.WriteLine($"{id}: last frame {cost:0.0} ms, {ui.QuadsQueued} of 131072 quads queued{note}");
            UiShot.Write(ui, 1920, 1080, picture);
            Console.WriteLine($"Wrote {picture}");
            return 0;
        }
        finally
        {
            // Runs on every exit, including the early return 2 and exceptions.
            if (System.IO.Directory.Exists(scratch)) System.IO.Directory.Delete(scratch, true);
        }
    }
}
