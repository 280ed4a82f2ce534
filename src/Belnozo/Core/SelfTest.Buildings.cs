using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    // The Buildings (review E2).
    //   The WIRING: the game's plan seam is read where it acts (HR50, HR52, HR76) - the subscription, the
    //   resolver, the keeper's source of snapshots, the single-player guards and the keeper's filing order.
    //   A CEILING on the game's plan partials reaching their one file (HR28, HR37): each hook has a body in a
    //   file of this package; the drafted plan is never written to the structure library; the planner lays a
    //   building as a StructureFeature the diff knows; the engine's plan interfaces are declared once.
    //   A FLOOR the drive gives the GAME, not the keeper (the mill's bench names the square its point stands on
    //   and names none outside it; a plan kept at the table is in the keeper the moment it is kept, and in the
    //   keeper only when the player has land; the shelf is read into the keeper and read AGAIN when a drawing is
    //   added or taken away; the print of the folder changes with every file that comes or goes).

    private static int BuildingsWiring() =>
        BuildingsCheck("THE GAME IS WIRED TO THE PLANS WHERE IT MUST BE (HR50, HR52, HR76): a plan kept at a drafting " +
                       "table is snapshotted into the keeper the same moment (so a house outlives its draft); a mill's " +
                       "bench names the homestead it stands on and says THE WILDS for no homestead; the engine's plan seam " +
                       "builds the resolver for THIS player and this host's account, and gives the keeper its source of " +
                       "snapshots; the shelf is synchronised in single player only and never for a mirror; the host names " +
                       "an asset a player drew; the keeper takes a house's snapshots BEFORE it files the record",
                       () =>
        {
            // All four files are read as text from the source tree, not from the running build.
            // The checks therefore follow the source even if the build is stale.
            string gameSharp        = CodeOf("Core", "Game.cs");
            string buildingsSharp   = CodeOf("Core", "GameHomesteads.Buildings.cs");
            string claimSharp       = CodeOf("Core", "GameHomesteads.Claim.cs");
            string keeperSharp      = CodeOf("Entities", "HomesteadKeeper.cs");

            // Game.cs must still name the homestead a mill stands on (HR52: a building outlives its draft).
            // Its PLAN-TAKING subscription lives in the plan seam, not here.
            if (!Pins(gameSharp, ("HomesteadNameAt(at) ?? \"THE WILDS\"", "a mill's bench does not name the homestead it stands on")))
                return false;
            // A second subscription here, besides the one in the plan seam, would make every kept
            // plan be snapshotted twice.
            if (gameSharp.Contains("PlanKept += HomesteadPlanKept", StringComparison.Ordinal))
                return Say("    Game.cs subscribes to a kept plan itself (the subscription lives in the plan seam; two "
                         + "would snapshot every plan twice)");

            // The plan seam: hook, binder, attach, resolver, snapshots, sync.
            if (!Pins(buildingsSharp,
                ("partial void HomesteadPlansFound(ref IPlanResolver plans)",
                    "the engine's plan seam has no body"),
                ("Interlocked.Exchange(ref _homesteadPlanKeptWired, 1) == 0",
                    "the plan seam does not subscribe once"),
                ("_buildingForge.PlanKept += HomesteadPlanKept;",
                    "a plan kept at the table is not snapshotted into the keeper (a house would not outlive its draft)"),
                ("_homesteads.PlanSource = HomesteadPlanOnTheShelf;",
                    "the keeper is not given its source of snapshots"),
                ("new HomesteadPlanResolver(_player, HomesteadHostNow.Account,",
                    "the resolver is not built for this player and this host's account"),
                ("HomesteadSky.KeelOver(_world.Generator, area)",
                    "the resolver does not know the sky over the land"),
                ("HomesteadPlanSync.Sync(_homesteads, HomesteadShelfNow().All);",
                    "the shelf is not brought into the keeper"),
                ("HomesteadPlanSync.Sync(_homesteads, HomesteadShelfNow().All, plan);",
                    "the plan just kept is not brought into the keeper")))
                return false;

            // ORDER AND SCOPE, PER HANDLER: every new assertion is about the handler that ACTS, inside its own
            // method - never a split of the whole file, where a token moved out of its handler still passes.
            string synchroniseBody = Between(buildingsSharp, "private void SyncHomesteadPlans()",
                                             "private void HomesteadPlanKept");
            // Each body runs from its signature to the next method's signature. If the methods are
            // reordered in the file, the slice changes and can take in, or lose, another handler's
            // code.
            string keptBody        = Between(buildingsSharp, "private void HomesteadPlanKept(SavedPlan plan)", "private string? HomesteadNameAt");

            // the shelf is READ INTO THE KEEPER ONLY IN SINGLE PLAYER (HR50): the guard precedes the sync.
            if (!Ordered(synchroniseBody, "if (Online || !_homesteads.Authoritative) return;",
                                          "HomesteadPlanSync.Sync(", "the shelf is synchronised before the single-player guard"))
                return false;
            // the shelf's PRINT leads the keeping, and the keeping is single-player only (HR50): the print clear
            // precedes the guard, and the guard precedes the snapshot.
            if (!Ordered(keptBody, "_homesteadShelfPrint = \"\";",
                                   "if (Online || !_homesteads.Authoritative || _homesteads.Count == 0) return;",
                                   "the shelf's print is not cleared before the guard (a plan kept would be read "
                                 + "from the old shelf)"))
                return false;
            if (!Ordered(keptBody, "if (Online || !_homesteads.Authoritative || _homesteads.Count == 0) return;",
                                   "HomesteadPlanSync.Sync(", "a plan is snapshotted before the single-player and "
                                                            + "has-land guard"))
                return false;

            // the host names an asset the player drew by its OWN id: the claim asks the player's own drawings
            // after the game's shelf.
            string assetName = claimSharp.Split('\n').FirstOrDefault(line =>
                line.Contains("public string AssetName(string assetId)", StringComparison.Ordinal)) ?? "";
            // Only the single line holding the AssetName signature is searched. The ResolveAsset
            // call must sit on that same line, so an expression body wrapped onto the next line
            // fails here.
            if (!assetName.Contains("BuildingDesign.ResolveAsset(assetId)", StringComparison.Ordinal))
                return Say("    the host names an asset a player drew by its id (AssetName must ask the player's own "
                         + "drawings, BuildingDesign.ResolveAsset, after the game's shelf)");

            // the keeper takes its snapshot BEFORE it files the record, and a mirror files none (HR50).
            string filing = Between(keeperSharp, "public bool Upsert(HomesteadRecord record)",
                                    "public Func<string, SavedPlan?>? PlanSource");
            return Ordered(filing, "TakePlansOf(record);", "return Keep(record);",
                       "the keeper files a record before it has taken the snapshots the record names")
                && Pins(filing, ("if (!Authoritative) return false;", "a mirror may file a record"));
        })
      // The ceiling: each partial the game's declaration files hold empty is filled in a file of this package,
      // and the engine's plan interfaces are declared once.
      + BuildingsCheck("THE HOOKS AND SEAMS OTHER PACKAGES DECLARED ARE FILLED, ONCE, AND NOTHING IS REDECLARED "
                     + "(HR28, HR37): the tool's five hooks, the planner's building hook, the placement's building "
                     + "hook and the plan seam each have a body in a file of this package; the engine's plan "
                     + "interface and the shipped plans are declared once, in K1's file; a drafted plan is never "
                     + "written into the structure library; the planner lays a building as a StructureFeature the "
                     + "diff knows natively (no Identify)",
                       () =>
        {
            // the tool's five hooks (HR52)
            if (!Pins(CodeOf("Core", "HomesteadScreen.Tools.Building.cs"),
                ("partial void BuildingAvailable(ref bool available) =", "the BUILDING tool's availability hook has no body"),
                ("partial void BuildingPanel(EditPanel panel)", "the BUILDING tool's panel hook has no body"),
                ("partial void BuildingDraw()", "the BUILDING tool's draw hook has no body"),
                ("partial void BuildingGhost()", "the BUILDING tool's ghost hook has no body"),
                ("partial void BuildingPointer(in EditPointer pointer, ref bool handled)",
                    "the BUILDING tool's pointer hook has no body")))
                return false;

            string plannerSharp = CodeOf("World", "Homesteads", "HomesteadPlanner.Buildings.cs");
            string placementSharp = CodeOf("World", "Homesteads", "HomesteadPlacement.Buildings.cs");

            // the planner's and the placement's building hooks (HR52)
            if (!Pins(plannerSharp,
                ("static partial void PlanBuildings(HomesteadPlanContext context, List<WorldFeature> into)",
                    "the planner's building hook has no body"),
                ("SettlementSource.FloorOver(prefab, cx, cz, rotation, generator.NaturalHeight)",
                    "a building's floor is not the land at its door (the village's own arithmetic over the natural "
                  + "ground)"),
                ("new AuthoredPrefab(definition, BuildStyle.ForBiome(generator.NaturalBiome(cx, cz)))",
                    "a building is not stood as an authored prefab in its biome's style (a drafted plan must never "
                  + "be looked up by name)"),
                // the YARD: a building alone gets the planner's own, among neighbours it is shrunk
                ("BuildingFeature(context, building, BuildingApron)", "a building alone in the open has not the "
                  + "yard of a place's own"),
                ("Apron = yard,", "a building has no yard (the planner's, shrunk among neighbours)"),
                ("BuildingFeature(context, standing[i].Building, YardOf(i, ground))",
                    "the planner does not stop a yard short of its neighbours' walls and doorsteps"),
                ("TreeClearance = BuildingTreeClearance,", "a building keeps no trees off"),
                ("PlatformSurface = BlockType.Dirt,", "a building's platform is not dirt"),
                ("PlatformFiller = BlockType.Stone,", "a building's platform is not stone under dirt"),
                ("(ulong)(cx * 31 + cz) | 1UL", "a building's seed is not a function of its centre alone"),
                ("!b.Suspended", "a set-aside building is laid"),
                (".OrderBy(b => b.X).ThenBy(b => b.Z).ThenBy(b => b.Plan, StringComparer.Ordinal)"
               + ".ThenBy(b => b.Rotation & 3)", "the planner does not lay houses in the canonical order")))
                return false;

            // A feature the diff knows natively: the planner writes no identity (no Identify) and no
            // library entry (HR76).
            if (plannerSharp.Contains("FeatureSwap.Identify", StringComparison.Ordinal))
                return Say("    the planner identifies a building to the diff, which reads a structure for itself");
            // This is a text search, so a mention in a comment or string also fails the check.
            if (plannerSharp.Contains("StructureLibrary.Save", StringComparison.Ordinal)
             || plannerSharp.Contains("StructureLibrary.Add", StringComparison.Ordinal))
                return Say("    the planner writes a structure into the library");

            if (!Pins(placementSharp,
                ("static partial void ValidateBuildings(PlacementIndex index, HomesteadPlan plan, "
               + "ref PlacementFailure? failure)", "the placement's building hook has no body")))
                return false;

            // The resolver: ownership by the ONE rule (HR29), the prefab spelling shared with the library, and
            // the drafting table's one definition of a drafted plan.
            string resolverSharp = CodeOf("World", "Homesteads", "PlanResolver.cs");
            if (!Pins(resolverSharp,
                ("HomesteadPlans.Owns(player, plan, owner, plans())",
                    "the resolver does not ask the one ownership rule"),
                ("string.Equals(listing.Structure, plan, StringComparison.Ordinal)",
                    "a prefab plan resolves in a spelling other than the library's"),
                ("PlayerPlans.Definition(saved, out why)",
                    "a drafted plan does not stand as the definition the drafting table makes")))
                return false;
            if (resolverSharp.Contains("StructureLibrary.Save", StringComparison.Ordinal)
             || resolverSharp.Contains("StructureLibrary.Add", StringComparison.Ordinal))
                return Say("    the resolver writes a drafted plan into the structure library");

            // THE ENGINE'S PLANS: the interfaces and the shipped set are declared ONCE in the whole source.
            string root = SourceRoot();
            // The name filter only skips files cheaply; the regex decides. Its \b bounds stop a
            // longer name such as IPlanResolverEx from counting. The patterns in this file hold a
            // literal \s+, not whitespace, so they do not count themselves.
            if (CountDeclarations("IPlanResolver", @"\binterface\s+IPlanResolver\b") != 1)
                return Say("    IPlanResolver is not declared exactly once");
            if (CountDeclarations("ShippedPlans", @"\bclass\s+ShippedPlans\b") != 1)
                return Say("    ShippedPlans is not declared exactly once");
            return CountDeclarations("IPlanHost", @"\binterface\s+IPlanHost\b") == 1
                || Say("    IPlanHost is not declared exactly once");

            int CountDeclarations(string name, string pattern) =>
                Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories)
                    .Select(File.ReadAllText)
                    .Where(text => text.Contains(name, StringComparison.Ordinal))
                    .Sum(text => Regex.Matches(text, pattern).Count);
        })
      // The floor: the game's own plan partials, driven on a game that was never started - only its keeper set.
      + BuildingsCheck("THE GAME'S PLAN PARTIALS DO WHAT THEY SAY (HR52, HR76; review E2, MINOR-5): driven on a game "
                     + "that was never started - only its keeper set - the mill's heading names the homestead whose "
                     + "squares hold the point and nothing outside them; a plan kept at the table is in the keeper the "
                     + "moment it is kept when the player has land, and is not when they have none; the shelf is read "
                     + "into the keeper, read AGAIN when a drawing is added, and a drawing taken away that no house "
                     + "names is let go; the print of the shelf's folder changes with every file that comes or goes",
                       () => WithShelf(folder =>
        {
            // The handlers and the _homesteads field are private instance members of Game, reached
            // only through reflection.
            var instance = BindingFlags.Instance | BindingFlags.NonPublic;
            Type type = typeof(Game);

            var keeper = new HomesteadKeeper();
            // A fresh keeper must accept the fixture; Upsert returns false from a mirror, and
            // every check below would then pass or fail for the wrong reason.
            if (!keeper.Upsert(EditRec(Array.Empty<Lattice>())))
                return Say("    FLOOR: the fixture homestead was not filed");
            object landed = Unstarted();
            GiveKeeper(landed, keeper);
            // The two points differ only in x, so the edge of the fixture's squares between 3990
            // and 4050 decides both answers.
            if (Call<string>(landed, "HomesteadNameAt", new Vector3(4050f, 100f, -1950f)) != "TESTHOLM")
                return Say("    the mill's bench does not name the homestead it stands on");
            if (Call<string>(landed, "HomesteadNameAt", new Vector3(3990f, 100f, -1950f)) != null)
                return Say("    the mill's bench names a homestead for a place outside its squares");

            object landless = Unstarted();
            GiveKeeper(landless, new HomesteadKeeper());
            // Same point as the first query, so only the empty keeper can explain a null here.
            if (Call<string>(landless, "HomesteadNameAt", new Vector3(4050f, 100f, -1950f)) != null)
                return Say("    the mill's bench names a homestead when the player has none");

            // a plan kept by a player with no land stays out of the keeper; one kept with land is in it at once
            var shelf = new PlanShelf(folder, 0L);
            // A shelf that cannot save is a broken fixture, not a failed check, so it throws
            // instead of reporting through Say.
            SavedPlan kept = shelf.Save(TableCottage(8), "MY HOUSE", null, out string why)
                             ?? throw new InvalidOperationException("the plan was not kept: " + why);
            // The landless keeper is empty, so the Count == 0 part of the guard must return before
            // any snapshot is taken.
            Call<object>(landless, "HomesteadPlanKept", kept);
            if (((HomesteadKeeper)type.GetField("_homesteads", instance)!.GetValue(landless)!).Snapshot.Plan(kept.Id) != null)
                return Say("    a plan kept by a player with no land was snapshotted");
            Call<object>(landed, "HomesteadPlanKept", kept);
            SavedPlan? snapshot = keeper.Snapshot.Plan(kept.Id);
            // Packed contents are compared as well as presence, so a stale or different snapshot
            // under the same id also fails.
            if (snapshot == null || snapshot.Packed != kept.Packed)
                return Say("    a plan kept at the table is not in the keeper the moment it is kept (a house made of "
                         + "it would not outlive its draft)");

            // the shelf is read again when a drawing comes, and one taken away that no house names is let go
            SavedPlan second = shelf.Save(TableCottage(9), "SECOND", null, out why)
                               ?? throw new InvalidOperationException("the second plan was not kept: " + why);
            // Sync is called directly, the way the game would call it when a drawing comes, since
            // an unstarted game runs no loop of its own.
            Call<object>(landed, "SyncHomesteadPlans");
            if (keeper.Snapshot.Plan(second.Id) == null)
                return Say("    a drawing added to the shelf was not brought into the keeper (the shelf was not read again)");
            shelf.Delete(second.Id);
            Call<object>(landed, "SyncHomesteadPlans");
            if (keeper.Snapshot.Plan(second.Id) != null)
                return Say("    a drawing taken from the shelf that no house names was kept for ever");
            // The first plan is still on the shelf, so letting go of the deleted one must not take
            // it with it.
            if (keeper.Snapshot.Plan(kept.Id) == null)
                return Say("    the shelf kept in step let go of a drawing the player still holds");

            // the print of the folder changes with every file that comes or goes
            string nowhere = Path.Combine(folder, "nowhere");
            // The three prints are taken straight from the folder, around one save and one delete.
            string before = HomesteadPlanSync.ShelfPrint(folder);
            SavedPlan third = shelf.Save(TableCottage(10), "THIRD", null, out why)
                              ?? throw new InvalidOperationException("the third plan was not kept: " + why);
            string added = HomesteadPlanSync.ShelfPrint(folder);
            shelf.Delete(third.Id);
            string removed = HomesteadPlanSync.ShelfPrint(folder);
            // nowhere is never created. Its print must be empty, while a folder with plans in it
            // must give a non-empty print.
            if (HomesteadPlanSync.ShelfPrint(nowhere).Length != 0 || before.Length == 0)
                return Say("    the shelf's print is not empty for a folder that is not there and something for a "
                         + "folder of plans");
            // before == removed means the print depends only on the files present now, not on the
            // history of adds and deletes.
            return before != added && added != removed && before == removed
                || Say("    the shelf's print does not change with every plan that comes or goes");

            // No constructor runs, so every field but the one set by GiveKeeper stays default. A
            // handler that reaches any other field fails inside Invoke.
            object Unstarted() => RuntimeHelpers.GetUninitializedObject(type);

            void GiveKeeper(object game, HomesteadKeeper homesteads) =>
                type.GetField("_homesteads", instance)!.SetValue(game, homesteads);

            // Invoke wraps a handler's exception in TargetInvocationException. A misspelled method
            // name fails on the null-forgiving operator before any Say is reached.
            T? Call<T>(object game, string method, params object[] arguments) =>
                (T?)type.GetMethod(method, instance)!.Invoke(game, arguments);
        }));

    // The chunk columns over a region, and the chunk layers from a little under its lowest sampled ground to
    // well over its highest.
    private static (List<(int Cx, int Cz)> Columns, int Cy0, int Cy1) GroundRegion(TerrainGenerator g, RectI region)
    {
        // Starting from the extreme ints means the first sample always sets both bounds. A region
        // with no samples would leave them there, and low - 16 would overflow.
        int low = int.MaxValue, high = int.MinValue;
        // Ground is sampled only every 8 blocks, so a peak or pit between samples can be missed.
        // The -16 and +70 margins below absorb that.
        for (int z = region.MinZ; z <= region.MaxZ; z += 8)
            for (int x = region.MinX; x <= region.MaxX; x += 8)
            {
                int h = g.GetHeight(x, z);
                low = Math.Min(low, h);
                high = Math.Max(high, h);
            }

        var columns = new List<(int, int)>();
        // FloorDiv rounds towards minus infinity, so x = -1 falls in chunk -1, not 0. Plain
        // division would drop the westmost or northmost column of a region with negative
        // coordinates.
        for (int cz = VoxelWorld.FloorDiv(region.MinZ, 32); cz <= VoxelWorld.FloorDiv(region.MaxZ, 32); cz++)
            for (int cx = VoxelWorld.FloorDiv(region.MinX, 32); cx <= VoxelWorld.FloorDiv(region.MaxX, 32); cx++)
                columns.Add((cx, cz));
        // Example of the clamped layer range: lowest ground 40 gives FloorDiv(24, 32) = 0, and
        // highest ground 100 gives FloorDiv(170, 32) = 5, so layers 0..5 are generated. The clamp
        // to 0..15 keeps the range within sixteen layers, however deep or tall the samples are.
        return (columns, Math.Max(0, VoxelWorld.FloorDiv(low - 16, 32)),
                       Math.Min(15, VoxelWorld.FloorDiv(high + 70, 32)));
    }

    // One digest per chunk column of freshly generated ground, over the layers cy0..cy1.
    private static Dictionary<(int Cx, int Cz), ulong> GroundDigests(TerrainGenerator g,
                                                                     List<(int Cx, int Cz)> keys, int cy0, int cy1)
    {
        var digests = new ulong[keys.Count];
        // Each iteration writes only its own slot of digests, so the parallel loop needs no lock.
        // The dictionary is built afterwards from the finished array.
        Parallel.For(0, keys.Count, k =>
        {
            // The digest starts from a fixed value, so equal ground yields an equal digest across
            // runs and machines.
            ulong d = 14695981039346656037UL;
            for (int cy = cy0; cy <= cy1; cy++)
            {
                // Every layer is a new chunk generated from nothing, so the digest reflects the
                // generator alone and never edits already in a world.
                var made = new Chunk(new ChunkPos(keys[k].Cx, cy, keys[k].Cz));
                g.Generate(made);
                // Each layer is folded in after the running value, so the digest depends on the
                // order of the layers as well as their content. Layers are always visited from cy0
                // upwards.
                d = (d ^ ChunkDigest(made)) * 1099511628211UL;
            }
            digests[k] = d;
        });
        return keys.Select((key, i) => (key, i)).ToDictionary(p => p.key, p => digests[p.i]);
    }
}
