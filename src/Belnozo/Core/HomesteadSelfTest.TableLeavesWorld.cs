namespace Belnozo.Core;

using System;
using System.IO;
using System.Linq;
using Belnozo.Items;

/// <summary>
/// The homestead self-test: the checks that the building table, where players draw their own
/// plans, never writes anything to the world's structures, buildings or design library.
/// </summary>
internal static partial class HomesteadSelfTest
{
    // ------------------------------------- the table never touches the world's buildings (HR50) --

    /// <summary>
    /// Drawing at the table isn't a player rule the way everything else here is: it is the one place
    /// in the program that SAVES what it composes, so the promise that nothing done there reaches
    /// the world is a promise about where that data goes.  All three save lines are pinned:
    /// <c>SavePlan()</c> is the table's file shelf, the library's Save/Delete and Publish are the
    /// world's shared library, and SyncFromWorld is the Gamemaker's way in and nothing else's -
    /// the table is OpenedAtTable and never syncs.
    /// </summary>
    private static int TableNothingReachesTheWorld()
    {
        return 0
            + Check("NOTHING a player does at the table reaches the world's buildings (HR50): SaveDesign " +
                "hands a player's save to SavePlan before any line that publishes, the table's and " +
                "the plan store's code name no Publish, Save or Sync of the world and no file but the " +
                "shelf's, and the forge's only world-writing lines are the Gamemaker's three, each " +
                "behind its own door", () => {
                string screen = TableCode(Read("Core", "BuildingForgeScreen.cs"));
                string tools = TableCode(Read("Core", "BuildingForgeTools.cs"));
                string table = TableCode(Read("Core", "BuildingForgeTable.cs"));
                string store = TableCode(Read("Items", "PlayerPlans.cs"));

                // SaveDesign is where a save is the question at all - check it first, and that the
                // player's branch comes before any publish or save.
                string save = Between(screen, "private void SaveDesign()", "private void DiscardDesign()");
                // An empty slice means the method's markers were not found, not that the method is
                // harmless. This is reported as a floor failure instead of letting every later
                // search pass vacuously on an empty string.
                if (save.Length == 0) return Say("    FLOOR: SaveDesign could not be found, which proves nothing about it");
                if (!Pins(save, ("if (PlayerMode) { SavePlan(); return; }",
                    "SaveDesign does not hand a player's save to SavePlan"))) return false;
                // Both Ordered checks use the same guard text, so the early return for PlayerMode
                // must textually precede each world-writing call. A guard placed after either call
                // would let a player's save reach the world first.
                if (!Ordered(save, "if (PlayerMode) { SavePlan(); return; }", "BuildingExport.Publish(",
                    "the player's guard comes after the publish")) return false;
                if (!Ordered(save, "if (PlayerMode) { SavePlan(); return; }", "_database.Save(",
                    "the player's guard comes after the world's library save")) return false;

                // And therefore nowhere else: not the table's own file, not the plan store, and
                // nothing that writes the world by any name of its own naming.
                foreach (string world in new[] {
                    "BuildingExport.Publish", "StructureLibrary.Save", "StructureLibrary.Delete",
                    "VillageBuildingImport", "SyncFromWorld", "OpenedFromPortal",
                    "_database.Save", "_database.Delete", "Paths.Structures", "Paths.Buildings"
                }) {
                    if (table.Contains(world, StringComparison.Ordinal))
                        return Say("    the table's code names " + world);
                    if (store.Contains(world, StringComparison.Ordinal))
                        return Say("    the plan store's code names " + world);
                }
                // Any File. or Directory. text in the table counts, even as part of a longer name.
                // The table has to go through the shelf for all disk access.
                if (table.Contains("File.", StringComparison.Ordinal) || table.Contains("Directory.", StringComparison.Ordinal))
                    return Say("    the table touches files itself (it has the shelf for that)");
                if (!Pins(store, ("File.WriteAllText(Path.Combine(directory, plan.Id + \".json\")",
                    "the shelf does not write into its own folder, by the plan's id"))) return false;
                // Exactly one WriteAllText call may appear in the plan store. Splitting on the
                // call text yields one more piece than there are occurrences, so the count is
                // pieces minus one; a second write anywhere in the store fails the check.
                if (store.Split("File.WriteAllText(").Length - 1 != 1)
                    return Say("    the plan store writes a file somewhere other than its shelf");

                // The forge's world-writing lines each appear exactly once: the publish and the
                // library save in SaveDesign, the import in OpenedFromPortal.
                string drawing = screen + "\n" + tools;
                // Screen and tools are joined so a publish moved from SaveDesign into the tools
                // file still counts. The required count is exactly one; zero would mean the
                // guarded publish itself was removed or renamed.
                if (drawing.Split("BuildingExport.Publish(").Length - 1 != 1)
                    return Say("    the forge publishes from somewhere other than SaveDesign");
                if (drawing.Split("_database.Save(").Length - 1 != 1)
                    return Say("    the forge saves into the world's library from somewhere other than SaveDesign");
                // The import and the sync are each counted separately. Either one appearing twice,
                // or going missing, fails the check, because the Pins below only proves that
                // OpenedFromPortal holds one of them.
                if (drawing.Split("VillageBuildingImport.Sync(").Length - 1 != 1 ||
                    drawing.Split("SyncFromWorld();").Length - 1 != 1)
                    return Say("    the forge imports the world from somewhere other than OpenedFromPortal");
                if (!Pins(Between(screen, "public void OpenedFromPortal()", "private void ReturnToMenu()"),
                    ("SyncFromWorld();", "the Gamemaker's way in does not sync"))) return false;

                // And OpenedAtTable never syncs: a sync there would import the Gamemaker's WORLD,
                // not the table's.
                string opening = Between(table, "public void OpenedAtTable()", "private void Close()");
                if (opening.Length == 0) return Say("    FLOOR: OpenedAtTable could not be found, which proves nothing about it");
                // The && chain fails if a sync is found, if a portal call is found, or if no shelf
                // load is found. Any of these falls through to the single message after the ||.
                return !opening.Contains("SyncFromWorld", StringComparison.Ordinal) &&
                    !opening.Contains("OpenedFromPortal", StringComparison.Ordinal) &&
                    Pins(opening, ("Shelf.Load();", "the table does not read the player's shelf when it opens"))
                    || Say("    OpenedAtTable takes the Gamemaker's way in");
            })

            + Check("a whole session at the table writes nothing to the world (HR50): drawing, naming," +
                " keeping, redrawing, copying and deleting leave the structures, the buildings and the" +
                " world's design library exactly as they were - the plans are files on the shelf and" +
                " nowhere else", () => {
                // Both listings are snapshotted before the rig exists. That way even the rig's own
                // setup is compared against the real structures and buildings folders.
                var structuresBefore = TableListing(new[] { Paths.Structures });
                var buildingsBefore = TableListing(new[] { Paths.Buildings });
                using var fixture = new TableRig(true);

                // The shipped structures are stocked first, as the world's library keeps them; the
                // session then must not change what that library holds.
                TableStockWorld(fixture);
                // The world library's listing is taken after stocking, so the baseline already
                // contains the stocked files. Only changes made during the session show up as
                // differences.
                string worldBefore = TableListing(new[] { Path.Combine(fixture.Dir, "world") });
                fixture.Who.ToggleUnlockAll();   // a copy rides on every open, so the session has one to save
                fixture.Forge.OpenedAtTable();
                fixture.Forge.NewPlanForChecks();
                FreeBuilding drawn = fixture.Forge.DesignForChecks;
                fixture.Forge.MaterialForChecks("FLOOR");
                fixture.Forge.StrokeForChecks("block", (10, 0, 10), (17, 0, 15));
                fixture.Forge.MaterialForChecks("WALL");
                fixture.Forge.StrokeForChecks("block", (10, 1, 10), (17, 3, 10));

                // Kept, re-drawn, kept again; a copy and that copy revised; then one deleted.
                fixture.Forge.StartNamingForChecks();
                foreach (char c in "Session")
                    fixture.Forge.OnCharacter(c);
                fixture.Forge.PressKeyForChecks(Silk.NET.Input.Key.Enter);
                fixture.Forge.SaveForChecks();
                // If the first save did not land, nothing later in the session proves anything, so
                // this is reported as a floor failure and not as a pass.
                if (fixture.Shelf.All.Count != 1)
                    return Say($"    FLOOR: the session's first plan was not kept ({fixture.Shelf.All.Count}); the check proves nothing");
                fixture.Forge.OpenRowForChecks(0);
                fixture.Forge.DesignForChecks.SetBlock(30, 0, 30, "FLOOR");
                fixture.Forge.SaveForChecks();
                // The copy row is found by its COPY OF label, not by position. This only works
                // because UnlockAll was switched on before opening.
                int copy = fixture.Forge.LibraryForChecks.ToList().FindIndex(r => r.Item1.StartsWith("COPY OF", StringComparison.Ordinal));
                if (copy < 0) return Say("    FLOOR: UNLOCK ALL lists no copies, so the session copied nothing");
                fixture.Forge.OpenRowForChecks(copy);
                fixture.Forge.SaveForChecks();
                fixture.Forge.OpenRowForChecks(0);
                fixture.Forge.DeletePlanForChecks();
                // The session makes three saves (the first, the redraw and the copy), so fewer
                // than three kept plans means part of the session did nothing.
                if (fixture.Kept.Count < 3) return Say($"    FLOOR: only {fixture.Kept.Count} plans were kept in the session");

                if (TableListing(new[] { Paths.Structures }) != structuresBefore)
                    return Say("    a session at the table changed the world's structures");
                if (TableListing(new[] { Paths.Buildings }) != buildingsBefore)
                    return Say("    a session at the table changed the world's buildings");
                if (TableListing(new[] { Path.Combine(fixture.Dir, "world") }) != worldBefore)
                    return Say("    a session at the table changed the world's design library");
                // The database should still hold exactly one entry per catalogue listing. Note
                // that a catalogue listing with no matching building stocks nothing, so this count
                // assumes every listing was matched.
                if (fixture.Database.All.Count != HomesteadPlans.Catalogue.Count)
                    return Say("    a session at the table changed what the world's library holds");
                // The shelf's hp_*.json files on disk must equal the shelf's own count, so a
                // deleted plan whose file lingered, or a stray write, fails the check.
                return drawn != null && Directory.GetFiles(Path.Combine(fixture.Dir, "shelf"), "hp_*.json").Length == fixture.Shelf.All.Count
                     || Say("    the shelf's files are not the plans the shelf lists");
            });
    }

    /// <summary>
    /// Stocks the rig's library with every building the world's buildings hold for a structure in
    /// the homestead plans' catalogue, matched by source; a catalogue entry with no such building
    /// stocks nothing.
    /// </summary>
    private static void TableStockWorld(TableRig rig)
    {
        var world = new BuildingDatabase(Paths.Buildings);
        world.Load();
        foreach (HomesteadPlans.Listing listing in HomesteadPlans.Catalogue)
        {
            string source = listing.Structure;
            // The match is case-insensitive, and only the first matching building per listing is
            // stocked.
            BuildingBlueprint? file = world.All.FirstOrDefault(
                b => string.Equals(b.Source, source, StringComparison.OrdinalIgnoreCase));
            if (file != null)
                rig.Database.Save(file);
        }
    }
}
