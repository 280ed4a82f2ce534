using System;
using System.IO;
using System.Linq;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Farlands;
using Vector2 = System.Numerics.Vector2;

namespace Belnozo.Core;

/// <summary>
/// Drives the POI Forge with no user input, then writes one frame of it to a picture, so that a
/// change can be *seen* without clicking through the GUI.
/// </summary>
internal static class PoiForgeShot
{
    public static int Run(string[] args)
    {
        string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "choose";
        if (mode is not ("choose" or "list" or "sky" or "bad" or "island" or "island2" or "island3" or "islet" or "keep" or "islandbad"))
        {
            System.Console.WriteLine("usage: Belnozo --poiforgeshot [choose|list|sky|bad|island|island2|island3|islet|keep|islandbad] [file]");
            // A mode that is not known ends the run with exit code 2 before any folder is made.
            return 2;
        }
        string? file = args.Length > 2 ? args[2] : "poiforge_" + mode + ".png";
        // The temporary library lives under a per-process folder, so two runs at once do not write
        // over each other; the finally block deletes it even when a step throws.
        string temporary = Path.Combine(Path.GetTempPath(), "bw_poiforgeshot_" + Environment.ProcessId);
        try
        {
            // Open the database first, so that the places already on disk can be copied into the
            // temporary library.
            var preexisting = new PoiDatabase(Paths.Pois);
            preexisting.Load();

            // Write clears a folder left by an earlier run with the same process id first.
            var db = FarlandsProbeLibrary.Write(temporary, PoiHabitat.Sky, fallenWatch: true, cairn: true, shrine: true);
            // Places already on disk are saved after the probes, so one with the same name as a
            // probe takes the place of the probe.
            foreach (PoiBlueprint b in preexisting.All)
            {
                db.Save(b);
            }

            // The ordinary island, the islet and the keep are planners, not probes over a cairn.
            db.Save(FarlandsProbeLibrary.HangingHamlet(IslandStyle.None));
            db.Save(FarlandsProbeLibrary.LookoutIslet());
            db.Save(FarlandsProbeLibrary.IslandKeep());

            var ui = new UiRenderer();
            var w = new Widgets(ui);
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            var items = new ItemDatabase(Paths.Items, true);
            items.Load();
            var assets = new AssetDatabase(Paths.AssetDesigns);
            assets.Load();
            var dungeons = new DungeonDatabase(Path.Combine(temporary, "dungeons"));
            var forge = new PoiForgeScreen(w, db, dungeons, mobs, items, assets);
            forge.OpenedFromPortal();

            string? note = null;
            if (mode == "choose")
            {
                forge.ChooseKindForChecks();
            }
            switch (mode)
            {
                case "sky":
                    forge.EditForChecks(db.Find("probe_skystone_cairn")!);
                    break;
                case "bad":
                {
                    // As if a hand had saved an unsatisfiable recipe.
                    PoiBlueprint bad = FarlandsProbeLibrary.SkystoneCairn(PoiHabitat.Sky);
                    bad.Resources[0].RingOre = false;
                    bad.Resources[0].Kind = ResourceKind.Iron;
                    forge.EditForChecks(bad);
                    // A save that goes through here is reported as a fault, since this recipe must
                    // be refused.
                    note = forge.SaveForChecks() ? "SAVE WAS NOT REFUSED (A FAULT)" : null;
                    break;
                }
                case "island":
                case "island2":
                case "island3":
                    forge.EditForChecks(db.Find("probe_hanging_hamlet")!);
                    // The sample island the ghost is drawn from.
                    forge.SetGhostSampleForChecks(mode == "island" ? 1 : mode == "island2" ? 2 : 3);
                    break;
                case "islet":
                    forge.EditForChecks(db.Find("probe_lookout_islet")!);
                    break;
                case "keep":
                    forge.EditForChecks(db.Find("probe_island_keep")!);
                    break;
                case "islandbad":
                {
                    // As if a hand had added a stray gate: the save must be refused.
                    PoiBlueprint iv = FarlandsProbeLibrary.HangingHamlet(IslandStyle.None);
                    iv.Gates.Add(new PoiCell { X = 30, Z = 0 });
                    forge.EditForChecks(iv);
                    note = forge.SaveForChecks() ? "SAVE WAS NOT REFUSED (A FAULT)" : null;
                    break;
                }
            }
            // So that a run can choose the view the forge is drawn from: yaw and pitch in degrees, then distance.
            string? forgeView = System.Environment.GetEnvironmentVariable("BW_FORGEVIEW");
            if (forgeView != null)
            {
                string[] np = forgeView.Split(',');
                // The invariant culture is used so that "12.5" is read the same on a machine whose
                // culture writes a decimal comma.
                if (np.Length == 3
                    && float.TryParse(np[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float fy)
                    && float.TryParse(np[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float fp)
                    && float.TryParse(np[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float fd))
                {
                    // The view takes radians; degrees from the variable are turned over here, so
                    // "90,30,40" gives a yaw of about 1.571 and a pitch of about 0.524 at distance
                    // 40. A value with other than three parts, or one that does not parse, is
                    // ignored and the forge keeps its own view.
                    forge.SetViewForChecks(fy * (float)System.Math.PI / 180f, fp * (float)System.Math.PI / 180f, fd);
                }
            }

            // With no tip delay, a tip can show in the single shot without waiting on real time.
            Widgets.TipDelay = 0;
            // Two frames are drawn before the shot, since the first frame may have set up state
            // that the second draws from.
            for (int i = 0; i < 2; i++)
            {
                GmTools.Layout(1920, 1080);
                ui.Begin(1920, 1080);
                // The pointer is placed off the screen, so nothing is hovered.
                w.BeginFrame(new Vector2(-1, -1));
                forge.Update(0.016f);
                forge.Draw(1920, 1080);
                w.DrawTip(1920, 1080);
            }
            UiShot.Write(ui, 1920, 1080, file);
            System.Console.WriteLine($"Wrote {file} ({mode}); {db.All.Count} places in the temporary library, {db.SkyAll.Count()} of the sky, {db.IslandAll.Count()} of the islands.{(note == null ? "" : " " + note)}");
            IslandGhost? dump = forge.GhostForChecks;
            if (dump != null && System.Environment.GetEnvironmentVariable("BW_GHOSTDUMP") == "1")
            {
                // The ghost is read as an 88 by 88 grid, one row in two printed. The low two bits
                // of a cell pick '#' for 1 and 'o' for 2; otherwise bit 4 gives '.', and anything
                // else a space.
                for (int gz = 0; gz < 88; gz += 2)
                {
                    System.Console.WriteLine(new string(System.Linq.Enumerable.Range(0, 88).Select(gx =>
                        (dump.Cells[(gz * 88) + gx] & 3) == 1 ? '#'
                            : (dump.Cells[(gz * 88) + gx] & 3) == 2 ? 'o'
                            : (dump.Cells[(gz * 88) + gx] & 4) != 0 ? '.' : ' ').ToArray()));
                }
            }
            IslandGhost? gh = forge.GhostForChecks;
            if (gh != null)
            {
                System.Console.WriteLine($"ghost island: sample {gh.Sample}, HULL R {gh.HullR} / PAD R {gh.PadR}, ISLAND ~{gh.AcrossMin}-{gh.AcrossMax} across ({gh.Across} this one), family {gh.Record.Family}");
            }
            return 0;
        }
        finally
        {
            if (Directory.Exists(temporary))
            {
                Directory.Delete(temporary, true);
            }
        }
    }
}
