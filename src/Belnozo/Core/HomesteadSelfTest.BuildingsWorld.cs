using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Runs the homestead building checks in order and returns how many failed; each check stops at
    /// its first failing condition, and a check that fails returns through Say.
    /// </summary>
    private static int BuildingsWorld()
    {
        // Each BuildingsCheck adds to this count, so a zero result means every check below passed.
        int failed = 0;

        failed += BuildingsCheck("THE VALUE DIFF READS A HOUSE FOR ITSELF, SO A HOUSE NEEDS NO IDENTITY (HR30): every feature the planner lays for a record of houses is one the diff knows; a record planned twice is no change; a house moved a voxel is its footprint gone and its footprint come and the ground of its Bounds made again - not the homestead; a house turned, one of another plan, one taken down likewise; a drafted house planned from the same snapshot twice is no change", () =>
        {
            // One engine world serves every record planned in this check, so any difference
            // between two plans comes from the houses alone and not from the ground.
            var world = EngineWorld();
            var (sx, sz, flat, _) = SlopeSpot();
            var plan = KeptPlan("DIFFED", 8);
            var resolver = PlainResolver(null, plan);
            // Planned with defer off, so the features come back complete and can be diffed
            // straight away.
            var record = (params PlacedBuilding[] buildings) => HomesteadPlanner.Plan(
                LandRecord(sx, sz, buildings), world, resolver, heights: false);

            // One record one place; the plan's own house counted in it.
            var before = record(House("cottage_small", 0, 0, flat), House(plan.Id, 40, 0, 0));
            // Every feature the planner lays must be one FeatureSwap can read; a kind it does not
            // know would be missed by the diff, so the check stops at the first such kind.
            foreach (var wanted in before)
            {
                if (FeatureSwap.Knows(wanted)) continue;
                return Say($"    the diff cannot read a {wanted.GetType().Name} the planner lays for a record of houses");
            }

            // The second record leaves off the trailing argument that the first passes to the
            // drafted house, so this also shows that the two ways of writing that house plan to
            // the same features.
            if (FeatureSwap.Diff(before, record(House("cottage_small", 0, 0, flat), House(plan.Id, 40, 0))) is { Changes: true })
                return Say("    the same houses planned twice are a change");

            // The house moved a voxel: its footprint goes, its footprint
            // comes, and the ground of its Bounds is made again - the
            // parts it marks shift a square along, not the whole home.
            var cottage = before.OfType<StructureFeature>().First(f => f.Name == "cottage_small");
            // Moving the cottage one voxel along X should change that cottage alone: exactly one
            // footprint gone and one come, both matching the footprints the planner gives before
            // and after.
            var moved = FeatureSwap.Diff(before, record(House("cottage_small", 1, 0, flat), House(plan.Id, 40, 0)));
            // The moved record is planned again here, rather than read out of the diff, so the
            // expected footprint comes from the planner itself.
            var dented = record(House("cottage_small", 1, 0, flat), House(plan.Id, 40, 0))
                .OfType<StructureFeature>().First(f => f.Name == "cottage_small");
            if (!moved.Changes || moved.Gone.Count != 1 || moved.Came.Count != 1 ||
                moved.Gone[0] != cottage.Footprint || moved.Came[0] != dented.Footprint)
                return Say($"    a house moved a voxel: {moved.Gone.Count} footprints gone ({moved.Gone.FirstOrDefault()}), {moved.Came.Count} come ({moved.Came.FirstOrDefault()}) - want {cottage.Footprint} and {dented.Footprint}");
            // Span is used only in the failure message, to show how wide a square is next to the
            // area found.
            var span = HomesteadBook.Current.Span;
            // Diffing the two cottages by themselves gives the areas their Bounds alone would
            // remake; the full move must remake exactly these, in the same order.
            var bounds = FeatureSwap.Diff(
                new[] { cottage },
                new[] { dented }).Areas;
            // Each remade area may be no wider than twice the commit's ground margin plus two on
            // either axis. For example, a margin of 8 allows 18 voxels, which is the house's own
            // ground and not the whole homestead.
            if (moved.Areas.Count == 0 || moved.Areas.Any(a => a.MaxX - a.MinX + 1 > HomesteadWorks.GroundMargin * 2 + 2 || a.MaxZ - a.MinZ + 1 > HomesteadWorks.GroundMargin * 2 + 2))
                return Say($"    a house moved a voxel changes {moved.Areas.Count} areas wider than its own Bounds, e.g. {moved.Areas.FirstOrDefault()} (a square is {span} across)");
            // SequenceEqual compares order as well as content, so the diff must list its areas in
            // the same order whether or not the other houses are present.
            if (!moved.Areas.SequenceEqual(bounds))
                return Say("    the ground made again for a move is " + string.Join(" ", moved.Areas) + ", not the two Bounds " + string.Join(" ", bounds));

            // Turned in place, another plan, taken down - each of one
            // house, each a change of solid footprints, each shifting a
            // square or two along with its own Bounds, never the home.
            foreach (var (kind, after) in new[]
            {
                ("turned", record(House("cottage_small", 0, 0, flat + 1), House(plan.Id, 40, 0))),
                ("of another plan", record(House("cottage_wide", 0, 0, flat), House(plan.Id, 40, 0))),
                ("taken down", record(House(plan.Id, 40, 0))),
                ("a drawn one taken down", record(House("cottage_small", 0, 0, flat))),
            })
            {
                // Each kind of change is diffed against the same record as before, so each is a
                // single change of one house.
                var changed = FeatureSwap.Diff(before, after);
                if (!changed.Changes || changed.Gone.Count + changed.Came.Count == 0)
                    return Say($"    a house {kind} is no change of solid footprints ({changed.Gone.Count} gone, {changed.Came.Count} come)");
                // 140 is the upper limit used here for one house's remade area; anything wider is
                // taken to mean the homestead was remade rather than the house.
                if (changed.Areas.Any(a => a.MaxX - a.MinX + 1 > 140 || a.MaxZ - a.MinZ + 1 > 140))
                    return Say($"    a house {kind} makes {changed.Areas.First(a => a.MaxX - a.MinX + 1 > 140 || a.MaxZ - a.MinZ + 1 > 140)} again - the homestead, not the house");
            }
            // Reached only when every variant changed some footprint and none remade ground wider
            // than 140.
            return true;
        });

        // The whole of it, on real ground: laid once, then each single
        // change committed through the commit's own path, and the chunk
        // columns of all before and all after diffed.
        failed += BuildingsCheck("A COMMIT MAKES AGAIN ALL THE GROUND A HOUSE CHANGES AND NO MORE (HR30; K1's too-tight diff, now with houses): on ground laid before any chunk of it, a cottage put up, moved, turned, swapped for another plan and taken down - each through the commit's own path - changes no chunk column the commit does not make again, and each changes some; a house put up makes again exactly the columns its Bounds and a chunk reach; and the bodies to set down are the footprint grown by the doorstep's margin", HomesteadSelfTest.HR3_KeepOn_Blocks_ClearsAtSeven);

        // A mill on the homestead's plans turns, and its bench is there:
        // a homestead's mill is a structure feature with a rotor, its
        // sails are drawn the frame it is laid and turn once flax is on
        // its stretcher, its design's flax stretcher is found inside it
        // and is a bench of the small mill that is within reach of
        // standing at it, the mill's place is kept by where its stretcher
        // stands (the great windmill's is another place), and the bench's
        // heading names the homestead whose squares hold it, in capitals,
        // and nothing outside them.
        failed += BuildingsCheck("A MILL TURNS AND ITS STRETCHER OPENS (HR52): a windmill placed from the drafter's plans is a structure feature with a rotor, so the sails are drawn the frame it is laid and turn once flax is on its stretcher; its design's flax stretcher is found inside it and is a bench of the small mill that is within reach of standing at it; the mill's place is kept by where its stretcher stands (the great windmill's is another place); and the bench's heading names the homestead whose squares hold it, in capitals, and nothing outside them", () =>
        {
            // A fresh world keeps features laid by the earlier check out of what the windmills and
            // furniture find here.
            var world = FreshEngineWorld();
            var (sx, sz, _, _) = SlopeSpot();
            using var volume = new VoxelWorld(null, world);
            var record = LandRecord(sx, sz,
                House("farm_windmill", 0, 0), House("farm_windmill_great", 60, 0));
            // Set in mixed case on purpose, so the later NameAt check shows that the heading comes
            // back in capitals.
            record.Name = "Mill Acre";
            var planned = HomesteadPlanner.Plan(record, world, PlainResolver(), heights: false);
            // The layer is cleared at the end of the check; a failing early return leaves it in
            // place on this fresh world.
            world.Features.SetLayer(record.LayerKey, planned);

            var windmills = new Belnozo.Entities.Windmills(volume);
            // Standing at the small mill, two voxels above the ground, so both mills are within
            // reach when Update runs.
            var millAt = new System.Numerics.Vector3(sx + 0.5f, world.GetHeight(sx, sz) + 2f, sz + 0.5f);
            // A single frame with no flax positions must already draw both mills, which shows the
            // sails are drawn in the frame they are laid.
            windmills.Update(millAt, 0.016f, System.Array.Empty<System.Numerics.Vector3>());
            var small = windmills.Drawn.FirstOrDefault(m => m.Item1.Name == "farm_windmill").Item1;
            if (windmills.Drawn.Count != 2 || small == null)
                return Say($"    {windmills.Drawn.Count} mills turn the frame two are laid, want both");

            var templates = new Belnozo.Items.BuildingDatabase(Paths.Buildings);
            templates.Load();
            var furniture = new Belnozo.Entities.BuildingFurniture(volume, templates);
            var stretchers = furniture.Near(millAt, null, null)
                .Where(p => p.Item1.StartsWith("flax_stretcher", System.StringComparison.Ordinal)).ToList();
            // The small stretcher must lie inside the small mill itself, not just somewhere
            // nearby.
            var found = stretchers.FirstOrDefault(p => p.Item1 == "flax_stretcher_small" && Belnozo.Entities.Windmills.Inside(small, p.Item2));
            if (stretchers.Count != 2 || found.Item1 == null)
                return Say($"    the stretchers found are {string.Join(", ", stretchers.Select(p => p.Item1))} - want the small mill's inside the small mill and the great one's");

            // Flax on the stretcher inside the small mill turns its sails
            // a quarter of a turn a second while the rate eases in, and a
            // dozen seconds move them; the other mill's do not move.
            var before = windmills.Drawn.First(m => m.Item1.Name == "farm_windmill").Item2;
            // Twelve steps of 0.1 s make 1.2 s. The sails must turn by more than 0.05 rad and less
            // than 3 rad, which allows for a rate that eases in and still catches a runaway spin.
            for (int i = 0; i < 12; i++)
                windmills.Update(millAt, 0.1f, [found.Item2]);
            var after = windmills.Drawn.First(m => m.Item1.Name == "farm_windmill").Item2;
            if (after - before < 0.05f || after - before > 3f)
                return Say($"    the sails of a mill with flax on its stretcher have turned {after - before:0.000} radians in a dozen steps");
            // The great mill was given no flax position, so its angle must still be at its
            // starting value, within 0.0001.
            var without = windmills.Drawn.First(m => m.Item1.Name == "farm_windmill_great").Item2;
            if (System.MathF.Abs(without) > 0.0001f)
                return Say("    the sails of the OTHER mill turned for this mill's flax");

            // The stretcher is a bench of the place the mill stands on,
            // found by standing at it, open while the flax is on it.
            var keeper = new Belnozo.Entities.BenchKeeper(() =>
                furniture.Near(millAt, null, null).Select(p => (p.Item1, p.Item2, p.Item3, p.Item4)));
            // Standing at the stretcher must reach a SmallMill bench, and that bench kind must
            // report Ready.
            var stood = keeper.Reachable(found.Item2);
            if (stood == null || stood.Value.Item1 != Belnozo.Items.BenchKind.SmallMill || !Belnozo.Items.Benches.Ready(Belnozo.Items.BenchKind.SmallMill))
                return Say("    the stretcher in the small mill is not a bench of the small mill that opens");

            var great = stretchers.First(p => p.Item1 == "flax_stretcher");
            // The two stretchers must give different mill places, so the two mills' state is kept
            // apart.
            if (Game.MillPlace(found.Item2) == Game.MillPlace(great.Item2))
                return Say("    two mills of a homestead keep one place");

            var home = new[] { record };
            var span = HomesteadBook.Current.Span;
            // Casting the position to int truncates toward zero, which picks the floor cell for
            // the non-negative coordinates used here.
            if (HomesteadLand.NameAt(home, (int)found.Item2.X, (int)found.Item2.Z, span) != "MILL ACRE")
                return Say("    the mill's bench does not name the homestead it stands on");
            // FounderX - 1 is one cell west of the first square, and FounderX + span is one cell
            // past a square east of it; both lie outside the homestead and must give null.
            if (HomesteadLand.NameAt(home, record.FounderX - 1, record.FounderZ + 50, span) != null ||
                HomesteadLand.NameAt(home, record.FounderX + span, record.FounderZ + 50, span) != null)
                return Say("    the heading names a homestead for a place outside its squares");
            // A homestead with an empty name gives null, not an empty heading.
            var unnamed = new HomesteadRecord { Id = "hs_x", Name = "", FounderX = 0, FounderZ = 0, Squares = [new Lattice(0, 0)] };
            if (HomesteadLand.NameAt(new[] { unnamed }, 5, 5, span) != null)
                return Say("    a homestead with no name was named");

            world.Features.SetLayer(record.LayerKey, System.Array.Empty<WorldFeature>());
            return true;
        });

        // A drafted plan named like the windmill is not a windmill: the
        // mill and its stretcher are stood by the house's id (an hp_
        // string), never by its name - so a drawing the player calls
        // farm_windmill is no mill (its stretcher is not found, its sails
        // are not drawn), while the real windmill at the same place is -
        // and a town built without a windmill of its plans sets the real
        // one aside and not a drawing named so. (HR50)
        failed += BuildingsCheck("A DRAFTED PLAN NAMED LIKE THE WINDMILL IS NO WINDMILL (HR50): a drawing the player calls farm_windmill is stood by its id - the feature's name is the hp_ id, so the mill's flax stretcher is not found in it, its sails are not drawn, and a town built without a farm_windmill does not set it aside - while the real windmill at the same place has the stretcher and the sails and is the one set aside; and the structure library is as it was", () =>
        {
            // The plan's name is farm_windmill, while its Id is what the feature must be named
            // after.
            var (sx, sz, _, _) = SlopeSpot();
            var drawn = KeptPlan("farm_windmill", 8);
            // The library count is taken before anything is placed, so the end of the check can
            // show that the drafted plan added nothing to the library.
            var before = Belnozo.World.Features.StructureLibrary.All.Count;
            var templates = new Belnozo.Items.BuildingDatabase(Paths.Buildings);
            templates.Load();
            // Y is set to 150, assumed to be above the ground here, so the finders search from
            // above.
            var millAt = new System.Numerics.Vector3(sx + 0.5f, 150f, sz + 0.5f);

            var world = FreshEngineWorld();
            using (var volume = new VoxelWorld(null, world))
            {
                var record = LandRecord(sx, sz, House(drawn.Id, 0, 0));
                var planned = HomesteadPlanner.Plan(record, world, PlainResolver(null, drawn), heights: false);
                world.Features.SetLayer(record.LayerKey, planned);
                // Withholds farm_windmill within a radius of 300, which covers both the drawn
                // house and the real mill at the same spot.
                world.Features.WithholdBuilding(sx, sz, 300, "farm_windmill");
                var house = planned.OfType<StructureFeature>().Single();
                if (house.Name != drawn.Id)
                    return Say($"    the drawn house is named '{house.Name}', not by its id");

                var mine = new Belnozo.Entities.BuildingFurniture(volume, templates);
                if (mine.Near(millAt, null, null).Any(p => p.Item1.StartsWith("flax_stretcher", System.StringComparison.Ordinal)))
                    return Say("    a drawing named farm_windmill was given the mill's flax stretcher");
                var windmills = new Belnozo.Entities.Windmills(volume);
                windmills.Update(millAt, 0.016f, System.Array.Empty<System.Numerics.Vector3>());
                if (windmills.Drawn.Count != 0)
                    return Say("    a drawing named farm_windmill turns sails");
                var applied = new List<WorldFeature>();
                world.Features.Collect(house.Bounds, applied);
                // Collect is checked along with Withheld, so the drawn house has to still be
                // applied and not just left unflagged.
                if (world.Features.Withheld(house) || !applied.Contains(house))
                    return Say("    a drawing named farm_windmill is set aside with the windmill a town is built without");

                // The real windmill at the same place, on a world of its
                // own: its stretcher is found, its sails are drawn, and the
                // town's withholding reaches it.
                var libraryWorld = FreshEngineWorld();
                // The real mill is placed on its own world so that it does not overlap the drawn
                // house; the withholding is still looked up on the first world.
                using var libraryVolume = new VoxelWorld(null, libraryWorld);
                var beside = LandRecord(sx, sz, House("farm_windmill", 0, 0));
                var laid = HomesteadPlanner.Plan(beside, libraryWorld, PlainResolver(), heights: false);
                libraryWorld.Features.SetLayer(beside.LayerKey, laid);
                var real = laid.OfType<StructureFeature>().Single();
                var realFurniture = new Belnozo.Entities.BuildingFurniture(libraryVolume, templates);
                // The FLOOR checks show that the real mill passes where the drawing fails; without
                // them the drawing's failures above would prove nothing.
                if (!realFurniture.Near(millAt, null, null).Any(p => p.Item1 == "flax_stretcher_small"))
                    return Say("    FLOOR: the real windmill has no stretcher - the check proves nothing");
                var realWindmills = new Belnozo.Entities.Windmills(libraryVolume);
                realWindmills.Update(millAt, 0.016f, System.Array.Empty<System.Numerics.Vector3>());
                if (realWindmills.Drawn.Count != 1)
                    return Say("    FLOOR: the real windmill's sails are not drawn");
                if (!world.Features.Withheld(real))
                    return Say("    FLOOR: the town's withholding does not reach the real windmill - the check proves nothing");

                // Both layers are cleared before the library comparison; a failure above exits
                // before this and leaves them in place.
                world.Features.SetLayer(record.LayerKey, Array.Empty<WorldFeature>());
                libraryWorld.Features.SetLayer(beside.LayerKey, Array.Empty<WorldFeature>());
                // && binds tighter than ||, so Say runs, and returns its result, only when the
                // count changed or the drawn id was found in the library.
                return Belnozo.World.Features.StructureLibrary.All.Count == before &&
                       Belnozo.World.Features.StructureLibrary.Find(drawn.Id) == null ||
                       Say("    placing a drafted plan changed the structure library");
            }
        });

        // A placed house is a place, so the placed-building detail - its
        // door and its furniture - is found inside it (HR41/HR52): a
        // cottage laid by the planner has a front door region and
        // furniture, both found by their own finder the way a town's are.
        failed += BuildingsCheck("THE DETAIL, THE DOORS AND THE FURNITURE OF A PLACED HOUSE ARE FOUND (HR41, HR52): a cottage laid by the planner has its quarter detail found by the detail finder, its door found by the door registry at the cell its door region stands in, and its design's furniture found inside it; a drafted house has its detail and its door (a plan carries doors) and no furniture", () =>
        {
            // The drafted house is placed 60 voxels away from the cottage, so the cottage's
            // furniture and the house's cannot be mixed up.
            var world = FreshEngineWorld();
            var (sx, sz, flat, _) = SlopeSpot();
            using var volume = new VoxelWorld(null, world);
            var drawn = KeptPlan("DRAWN", 8);
            var record = LandRecord(sx, sz, House("cottage_small", 0, 0, flat), House(drawn.Id, 60, 0));
            var planned = HomesteadPlanner.Plan(record, world, PlainResolver(null, drawn), heights: false);
            world.Features.SetLayer(record.LayerKey, planned);
            var cottage = planned.OfType<StructureFeature>().First(f => f.Name == "cottage_small");
            var house = planned.OfType<StructureFeature>().First(f => f.Name == drawn.Id);
            // Stood near the door - the feet drawn to a target are drawn
            // to the cottage itself, clear of the doorstep footprint.
            var feet = new System.Numerics.Vector3(sx + 30, world.GetHeight(sx, sz) + 3, sz + 0.5f);

            if (!new Belnozo.Entities.BuildingDetail(volume).Near(feet).Contains(cottage))
                return Say("    the quarter detail of a placed cottage is not found");

            var doors = new Belnozo.Entities.BuildingDoorRegistry(volume);
            // Near is called for its effect on the registry; RegionAt below reads what this call
            // loaded.
            doors.Near(feet);
            foreach (var placed in new[] { cottage, house })
            {
                // Both houses must carry a door region, because a drafted plan also has doors.
                if (placed.Prefab is not Belnozo.World.Features.AuthoredPrefab plan ||
                    plan.Definition?.Doors is not { Count: > 0 })
                    return Say($"    FLOOR: {placed.Name} marks no door region");
                // Only the first door's first local cell is checked. Its Y is taken from one above
                // GroundY.
                var (lx, ly, lz) = Belnozo.World.Features.StructureDoorRegions.LocalCells(plan.Definition.Doors[0]).First();
                var (wx, wz) = placed.ToWorldCell(lx, lz);
                if (doors.RegionAt(wx, placed.GroundY + 1 + ly, wz) == null)
                    return Say($"    the door of {placed.Name} is not found by the registry at its cell ({wx}, {placed.GroundY + 1 + ly}, {wz})");
            }

            // Its design's furniture - the cottage's, which carries some;
            // a drawn plan carries none, so its house yields nothing.
            var templates = new Belnozo.Items.BuildingDatabase(Paths.Buildings);
            templates.Load();
            // Throws rather than fails, because a missing cottage design means the test setup is
            // broken.
            var design = templates.All.FirstOrDefault(d => d.Source == "cottage_small") ??
                throw new System.InvalidOperationException("the cottage has no design");
            if (design.Furniture.Count == 0)
                return Say("    FLOOR: the cottage's design carries no furniture to find");
            var landed = new Belnozo.Entities.BuildingFurniture(volume, templates).Near(feet);
            // Origin bounds are half-open, [Origin, Origin + WorldSize), on X and Z.
            var insideCottage = landed.Where(p => p.Item2.X >= cottage.OriginX && p.Item2.X < cottage.OriginX + cottage.WorldSizeX &&
                p.Item2.Z >= cottage.OriginZ && p.Item2.Z < cottage.OriginZ + cottage.WorldSizeZ).ToList();
            var insideHouse = landed.Where(p => p.Item2.X >= house.OriginX && p.Item2.X < house.OriginX + house.WorldSizeX &&
                p.Item2.Z >= house.OriginZ && p.Item2.Z < house.OriginZ + house.WorldSizeZ).ToList();

            // Put back before the volume above is disposed.
            world.Features.SetLayer(record.LayerKey, Array.Empty<WorldFeature>());

            if (insideCottage.Count == 0)
                return Say("    the furniture of a placed cottage is not found inside it");
            // The drafted plan carries no furniture, so nothing may land inside it.
            return insideHouse.Count == 0 || Say("    a drawn house is furnished");
        });

        // The total of failed checks; zero means every check passed.
        return failed;
    }
}
