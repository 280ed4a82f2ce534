using System.Collections.Generic;
using System.Linq;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// the near caches that see a layer swapped without the player moving (HR32): the props, the mills and
    /// the plots are each asked the frame a homestead's layer is set down and the frame it is lifted, on a
    /// world that owns no OpenGL frame.
    /// </summary>
    private static int EngineCaches() => 0
        + EngineCheck("the near caches see a layer swapped without the player moving (HR32): the props a homestead sets down are drawn at once, and gone at once when lifted; the ground a homestead's props carry is the ground they stand on, and a village's own are asked of the generator; a mill placed turns its sails the same frame; a plot painted takes a seed the same frame", () =>
        {
            TerrainGenerator generator = FreshEngineWorld();
            Belnozo.World.Homesteads.HomesteadRecord record = EngineRecord(15, 1, 6);
            using VoxelWorld world = new(null!, generator, 1);
            // The eye sits 100.5 blocks from the founder on both axes, level with the mill and
            // plot placed at +100.
            System.Numerics.Vector3 eye = new(record.FounderX + 100.5f, 150f, record.FounderZ + 100.5f);
            Entities.VillageProps props = new(world);

            // FLOOR: nothing is set down, so nothing is drawn, and the set-down-again check is real.
            int before = props.Near(eye).Count;
            // Without this floor, the later "gone when lifted" checks could pass on a world that
            // never drew anything.
            if (before != 0)
                return Say($"    FLOOR: {before} props stand on the open country before anything is laid");

            // a homestead set down, the planner given its layer the way a near chunk is made:
            // its props stand around its desk, the same frame.
            List<WorldFeature> homestead = World.Homesteads.HomesteadPlanner.Plan(
                record, generator, World.Homesteads.ShippedPlans.Instance, false);
            generator.Features.SetLayer(record.LayerKey, homestead);
            IReadOnlyList<(string Asset, System.Numerics.Vector3 Standing, bool OnWater, int Lamp)> seen = props.Near(eye);
            // Seven is the office desk plus six other props the shipped plans place around it.
            if (seen.Count != 7 /* the desk and six */
                || !seen.Any(p => p.Asset == Items.Benches.AssetOf(Items.BenchKind.Office)))
                return Say($"    {seen.Count} props are drawn the frame a homestead is laid, want its desk and six");

            // lifted: the drawn set goes the same frame.
            generator.Features.SetLayer(record.LayerKey, []);
            if (props.Near(eye).Count != 0)
                return Say("    the props of a homestead taken away are still drawn");

            // the ground a homestead's prop carries IS the ground it stands on: a placed prop with its ground,
            // a prop with none stands on the generator's ground.
            World.Features.VillagePropFeature own = World.Homesteads.HomesteadPlanner.Plan(
                    record, generator, World.Homesteads.ShippedPlans.Instance, false)
                .OfType<World.Features.VillagePropFeature>().Single();
            // One height per prop, so the array length always matches the props and WithHeights
            // has a value for each.
            int[] height = Enumerable.Repeat(300, own.Props.Count).ToArray();
            World.Features.VillagePropFeature carried =
                own.WithHeights(height) ?? throw new System.InvalidOperationException("no heights");
            // SetLayer replaces the whole layer, so only the carried props are present.
            generator.Features.SetLayer(record.LayerKey, [carried]);
            IReadOnlyList<(string Asset, System.Numerics.Vector3 Standing, bool OnWater, int Lamp)> held = props.Near(eye);
            // A prop stands one block above its ground, so ground 300 gives y 301 for every prop.
            if (held.Count != own.Props.Count || held.Any(p => p.Standing.Y != 300 + 1))
                return Say($"    props given the ground 300 stand at y {string.Join(",", held.Select(p => p.Standing.Y).Distinct())}, want 301");
            // The same props with no carried heights fall back to the generator's ground.
            generator.Features.SetLayer(record.LayerKey, [own]);
            held = props.Near(eye);
            // The expected y is the generator's height at the first prop plus one, the same
            // one-block offset as above.
            int ground = generator.GetHeight(own.Props[0].X, own.Props[0].Z) + 1;
            if (held.Count != own.Props.Count || held[0].Standing.Y != ground)
                return Say($"    a prop given no ground stands at y {held[0].Standing.Y}, the generator's is {ground}");
            // Lifting the layer restores the empty floor before the mill checks start.
            generator.Features.SetLayer(record.LayerKey, []);

            // a mill placed turns the frame it lands, and stops the frame it is lifted.
            Entities.Windmills mills = new(world);
            World.Features.StructureFeature mill = Cottage(
                generator, record.FounderX + 100, record.FounderZ + 100, 120, 0, "farm_windmill");
            // Each update uses a 0.016 step and an empty position list; only the layer changes
            // between frames.
            mills.Update(eye, 0.016f, System.Array.Empty<System.Numerics.Vector3>());
            if (mills.Drawn.Count != 0)
                return Say($"    FLOOR: {mills.Drawn.Count} mills turn on the open country");
            // The mill is placed through the same layer key, replacing whatever was there.
            generator.Features.SetLayer(record.LayerKey, [mill]);
            mills.Update(eye, 0.016f, System.Array.Empty<System.Numerics.Vector3>());
            if (mills.Drawn.Count != 1)
                return Say($"    {mills.Drawn.Count} mills turn the frame one is placed, want 1");
            generator.Features.SetLayer(record.LayerKey, []);
            mills.Update(eye, 0.016f, System.Array.Empty<System.Numerics.Vector3>());
            if (mills.Drawn.Count != 0)
                return Say("    a mill taken away still turns");

            // a plot painted is a plot the frame it is laid, and open country again the frame it is lifted.
            Items.ItemDatabase items = new(Paths.Items, true);
            items.Load();
            Entities.FarmKeeper farms = new(world, generator.Features, items);
            // RefreshPlots is not public, so it is reached by reflection. A rename or signature
            // change throws here instead of silently passing.
            System.Reflection.MethodInfo refresh = typeof(Entities.FarmKeeper).GetMethod("RefreshPlots",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?? throw new System.InvalidOperationException("RefreshPlots is not where the check expects it");
            int plotX = record.FounderX + 100;
            int plotZ = record.FounderZ + 100;
            // The same eye and flag are used for all three refreshes, so only the layer differs
            // between them.
            refresh.Invoke(farms, new object[] { eye, false });
            if (farms.IsPlot(plotX, plotZ))
                return Say("    FLOOR: open country is a plot");
            generator.Features.SetLayer(record.LayerKey,
                [new World.Features.FarmPlotFeature([(plotX, plotZ), (plotX + 1, plotZ)], null)]);
            refresh.Invoke(farms, new object[] { eye, false });
            if (!farms.IsPlot(plotX, plotZ))
                return Say("    a plot painted is not a plot the frame it is laid");
            // Lifting with an empty list must clear the plot on the very next refresh.
            generator.Features.SetLayer(record.LayerKey, []);
            refresh.Invoke(farms, new object[] { eye, false });
            // When the plot still stands, Say's result becomes the check's answer.
            return !farms.IsPlot(plotX, plotZ) || Say("    a plot taken away is still a plot");
        });

    /// <summary>The source with its comment lines dropped, so a pin never matches prose.</summary>
    private static string WithoutComments(string source) => string.Join('\n', source.Split('\n')
        .Where(line => !line.TrimStart().StartsWith("//", System.StringComparison.Ordinal)
            && !line.TrimStart().StartsWith("///", System.StringComparison.Ordinal)));

    /// <summary>
    /// the seams the engine is wired through, pinned in the source since the doctor's own proof needs no
    /// engine: the arrival installs the snapshot's records through Install, the frame tells the far country
    /// again, the commit keeps the order of its steps, Install asks the world no ground, and the near caches
    /// key on the planner's version.
    /// </summary>
    private static int EngineWiring() => 0
        + EngineCheck("the engine is wired where it must be (HR27-HR33): the arrival's seam installs the snapshot's records through the one door, off the frame; the frame's seam tells the far country again; the commit orders its steps (doors, forgotten edits, layer, squares, ground made again); Install asks the world for no ground; the planner's hooks are declared once with the props never given a null ground; the audit is asked and never run; the near caches key on the planner's version",
            () =>
        {
            // These checks read the shipped source text, so they depend on the source tree being
            // present beside the build.
            string game = Read("Core", "GameHomesteads.Engine.cs");
            string work = Read("Core", "HomesteadWorks.cs");
            string planner = Read("World", "Homesteads", "HomesteadPlanner.cs");
            string parts = Read("World", "Features", "FeaturePlanner.cs");
            // Each pin is an exact substring, so any reformatting of these lines fails the check
            // just as a real rewiring would.
            if (!Pins(game,
                ("partial void InstallHomesteads(VoxelWorld world)", "the arrival's seam has no body"),
                ("HomesteadWorks.Install(world.Generator, _homesteads.Snapshot.Records, ResolverForHomesteads())",
                    "the seam does not install the snapshot's records through the one door"),
                ("partial void TickHomesteadWorks(float dt) => _homesteadRetells.Tick(dt, again => _lodField?.InvalidateArea(again));",
                    "the frame's seam does not tell the far country again"),
                ("HomesteadWorks.Commit(_world, prepared, farCountry: area => _lodField?.InvalidateArea(area));",
                    "the apply does not tell the far country now"),
                ("_homesteadRetells.Add(done.Ground);", "the apply does not queue the retell")))
                return false;
            // The two pinned lines in the game's engine seam are checked for order; the message
            // names the failure.
            if (!Ordered(game, "SetDownTheBodiesIn(HomesteadWorks.Changing(prepared.Swap));",
                "HomesteadWorks.Commit(_world, prepared", "the bodies are set down AFTER the commit made the ground"))
                return false;
            // ... and the bodies wait until the change is worked out against what is laid.
            if (!Ordered(game, "if (HomesteadWorks.Rebased(_world.Generator, prepared, out string? refused) is not { } current)",
                "SetDownTheBodiesIn(HomesteadWorks.Changing(prepared.Swap));",
                "the bodies are set down for a change before it is worked out against what is laid (the stale base)"))
                return false;
            // The slice runs from Commit up to GroundMade. All later Ordered checks see only this
            // text, so renaming or moving GroundMade changes what is searched.
            string commit = Between(work, "public static Done Commit(", "public static bool GroundMade(");
            // Rebasing must come before the doors are let go; a refused rebase returns before
            // anything is laid.
            if (!Ordered(commit, "if (Rebased(world.Generator, prepared, out string? refused) is not { } current) return new Done([], 0, 0, false, refused);",
                "letGoDoors?.Invoke(wentOrCame);", "the commit lays a change before it is worked out against what is laid (the stale base)"))
                return false;
            if (!Ordered(commit, "planner.SetClearSquares(prepared.Key",
                "MarkLaid(planner, prepared.Key, prepared.Revision);", "the commit does not keep the revision it laid"))
                return false;
            if (!Ordered(commit, "letGoDoors?.Invoke(wentOrCame);", "forget(footprint)",
                "the door ledger is told after the edits are forgotten"))
                return false;
            if (!Ordered(commit, "forget(footprint)", "planner.SetLayer(prepared.Key",
                "the layer is swapped before the edits in the footprints are forgotten"))
                return false;
            if (!Ordered(commit, "planner.SetLayer(prepared.Key", "planner.SetClearSquares(prepared.Key",
                "the squares are kept before the layer is laid"))
                return false;
            if (!Ordered(commit, "planner.SetClearSquares(prepared.Key", "world.Regenerate(rect)",
                "the ground is made again before the squares are kept"))
                return false;
            // The regenerated rectangles must come from the swap's own GroundRects with the
            // regenerate margin.
            if (!Pins(commit, ("prepared.Swap.GroundRects(RegenerateMargin, out int columns)", "the ground made again is not the diff's own tight rectangles")))
                return false;
            // Either token means the regenerated area comes from old and new bounds merged, not
            // from the diff's own rectangles. Either one fails the check.
            if (commit.Contains("Expanded(", System.StringComparison.Ordinal)
                || commit.Contains("SetLayer(prepared.Key, prepared.Features) is", System.StringComparison.Ordinal))
                return Say("    the commit regenerates from SetLayer's union of old and new bounds");

            // the arrival's hook: Install asks the world for no ground and runs no audit.
            string install = WithoutComments(Between(work, "public static Installed Install(", "public static void LayLand("));
            // These are matched as plain substrings in the comment-stripped body, so a comment
            // naming them cannot fail the check, but any identifier containing them will.
            foreach (string forbidden in new[] { "Collect(", "GetHeight", "Warm(", "PlanAhead", "NaturalHeight", "TryCollect" })
                if (install.Contains(forbidden, System.StringComparison.Ordinal))
                    return Say($"    Install asks the world for ground ({forbidden})");
            if (!Pins(install,
                ("records.OrderBy(r => r.Id, StringComparer.Ordinal)", "Install does not lay in Id order"),
                ("HomesteadAudit.Due(record)", "Install does not ask the audit")))
                return false;
            // Install may ask whether an audit is due, but must never run one.
            if (install.Contains("HomesteadAudit.Run", System.StringComparison.Ordinal))
                return Say("    Install runs an audit");

            // the hooks into the planner, pinned in its base and double-declared nowhere else (HR23).
            string plan = WithoutComments(Between(planner, "public static List<WorldFeature> Plan(HomesteadPlanContext context",
                "private static VillagePropFeature Props("));
            // The plan slice is stripped of comments, so only code asking for ground fails it.
            if (plan.Contains("GetHeight", System.StringComparison.Ordinal)
                || plan.Contains("Collect(", System.StringComparison.Ordinal))
                return Say("    the plan itself asks the world for ground");
            // the props carry the generator's ground: without it a homestead's lamps never light.
            if (!Pins(planner,
                ("new VillagePropFeature(placed, context.WorldX(record.Desk.X), context.WorldZ(record.Desk.Z), context.Generator.GetHeight)",
                    "the props are not given the generator's GetHeight (a null ground lights no lamp)"),
                ("static partial void PlanBuildings(HomesteadPlanContext context, List<WorldFeature> into);", "the buildings' hook"),
                ("static partial void PlanRoads(HomesteadPlanContext context, List<WorldFeature> into);", "the roads' hook"),
                ("static partial void PlanPlots(HomesteadPlanContext context, List<WorldFeature> into);", "the plots' hook"),
                ("static partial void PlanWalls(HomesteadPlanContext context, List<WorldFeature> into);", "the walls' hook"),
                ("static partial void PlanStation(HomesteadPlanContext context, List<VillagePropFeature.Placed> into);", "the balloon station's hook")))
                return false;
            // Each pair is checked on its own, so the chain forces buildings, roads, plots, walls,
            // then props.
            if (!Ordered(plan, "PlanBuildings(context, features);", "PlanRoads(context, features);", "the buildings are not planned before the roads")
                || !Ordered(plan, "PlanRoads(context, features);", "PlanPlots(context, features);", "the roads are not planned before the plots")
                || !Ordered(plan, "PlanPlots(context, features);", "PlanWalls(context, features);", "the plots are not planned before the walls")
                || !Ordered(plan, "PlanWalls(context, features);", "features.Add(Props(context));", "the props are not planned last"))
                return false;
            // Counts restart at zero for each hook, so two different hooks each having one body
            // still pass.
            foreach (string hook in new[] { "PlanBuildings", "PlanRoads", "PlanPlots", "PlanWalls", "PlanStation" })
            {
                int bodies = 0;
                // Every .cs file under the source root is scanned. One pattern counts block bodies
                // and the other counts expression bodies. A declaration ending in ';' matches
                // neither, so only implementations are counted, and more than one fails.
                foreach (string file in System.IO.Directory.EnumerateFiles(SourceRoot(), "*.cs", System.IO.SearchOption.AllDirectories))
                    bodies += System.Text.RegularExpressions.Regex.Matches(System.IO.File.ReadAllText(file),
                        $@"static\s+partial\s+void\s+{hook}\s*\([^)]*\)\s*\{{").Count
                        + System.Text.RegularExpressions.Regex.Matches(System.IO.File.ReadAllText(file),
                            $@"static\s+partial\s+void\s+{hook}\s*\([^)]*\)\s*=>").Count;
                // A count of zero passes, so a hook with no body anywhere is allowed.
                if (bodies > 1) return Say($"    {hook} has {bodies} bodies");
            }

            // the audit's question is here to ask and the audit is the shipped stub (K1)
            if (!Pins(Read("World", "Homesteads", "HomesteadAudit.cs"),
                ("public static bool Due(HomesteadRecord record) => false;", "K1's audit question is not the stub that answers no")))
                return false;

            // the feature map's own lines, then the near caches key on the planner's version (K5)
            if (!Pins(parts, ("if (bounds is { } hull && !hull.Overlaps(area)) continue;", "Collect does not skip a layer whose bounds miss the area"),
                ("if (feature is StructureFeature building && Withheld(building)) continue;", "the withheld-building line moved"),
                ("if (feature.WildPoi is { } wild && Withheld(wild)) continue;", "the wild-place line moved"),
                ("return Volatile.Read(ref _squares).Withholds(site);", "the wild places are not withheld by the squares"),
                ("Volatile.Write(ref _squares, next);", "the squares are not swapped whole")))
                return false;
            // All three near caches must read the planner's version; a cache that did not would
            // keep its old set after a layer swap.
            return Pins(Read("Entities", "VillageProps.cs"), ("world.Generator.Features.Version", "VillageProps.Near does not read the planner's version"),
                    ("village.PropHeights", "VillageProps.Near does not use the ground a homestead's props carry"))
                && Pins(Read("Entities", "Windmills.cs"), ("world.Generator.Features.Version", "Windmills.Find does not read the planner's version"))
                && Pins(Read("Entities", "FarmKeeper.cs"), ("planner.Version", "FarmKeeper.RefreshPlots does not read the planner's version"));
        });

    /// <summary>the houses the world's own streets set down, as SettlementSource names them</summary>
    private static IReadOnlyList<string> StreetHouses => Belnozo.World.Features.SettlementSource.StreetHomes;

    /// <summary>
    /// Any structure whose name starts with "farm_" is treated as a mill, including the
    /// "farm_windmill" placed above.
    /// </summary>
    private static bool IsMillPlan(string structure) => structure.StartsWith("farm_", System.StringComparison.Ordinal);

    /// <summary>the shelf's listings minus every mill and every street house</summary>
    private static List<Belnozo.Items.HomesteadPlans.Listing> HomesOnTheShelf()
        => Belnozo.Items.HomesteadPlans.Catalogue
            .Where(l => !IsMillPlan(l.Structure) && !StreetHouses.Contains(l.Structure))
            .ToList();

    /// <summary>the highest block per column, the cells of its top view</summary>
    private static System.Collections.Generic.Dictionary<(int X, int Z), int> TopView(Belnozo.World.Features.StructureDefinition definition)
    {
        System.Collections.Generic.Dictionary<(int X, int Z), int> view = new();
        foreach ((int lx, int y, int lz) in Belnozo.World.Features.StructureCells.Of(definition).Blocks.Keys)
            if (!view.TryGetValue((lx, lz), out int highest) || y > highest) view[(lx, lz)] = y;
        return view;
    }

    /// <summary>the share of the columns either view has where both agree, a cell off by one being agreement</summary>
    private static double SameFromAbove(System.Collections.Generic.Dictionary<(int X, int Z), int> shown,
        System.Collections.Generic.Dictionary<(int X, int Z), int> measured)
    {
        // The denominator is the union of columns in both views: every shown column plus each
        // measured column that shown lacks. With 10 shown columns, 2 more only measured and 9
        // agreeing, this gives 9 / 12 = 0.75.
        int cells = shown.Count + measured.Keys.Count(column => !shown.ContainsKey(column));
        // Only columns present in both views can agree. A height difference of 0 or ±1 counts, so
        // a top view one block off still matches.
        int agreed = shown.Count(p => measured.TryGetValue(p.Key, out int height) && System.Math.Abs(height - p.Value) <= 1);
        // Two empty views have no columns, and this answers 0 rather than dividing by zero.
        return cells > 0 ? (double)agreed / cells : 0;
    }
}
