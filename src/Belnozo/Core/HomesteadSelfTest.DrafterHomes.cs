/*
 * Runs five self-test checks over the homes sold on the drafter's shelf and sums their Check
 * results into the method's return value. Each check's lambda returns Say's result at the first
 * rule it finds broken, or prints a one-line summary and returns true. In order, the checks cover
 * prices and shelf order, each home's structure file and how the world classifies it, its forge
 * design and plan copy, placement agreement between ghost and validator, and levelling on a slope.
 * The last check borrows the fixture world from EngineWorld, lays one layer at a time and always
 * clears it again. HomeSlopeSpot finds that check's slope for each home and caches it under
 * EngineGate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The leading 0 lets every Check call sit on its own line joined by a plus sign.
    /// </summary>
    private static int DrafterHomes()
        => 0 + Check("THE DRAFTER'S SHELF CARRIES THE HOMES OF PACKAGE HP (the Gamemaker: more home prefab pieces, in the village buildings' style): at least eight more houses than the four street houses and the two mills, cheapest first at prices that climb a LADDER from 1,000 to 2,500, the mills after them at the spec's prices - and the street houses and mills keep the prices the spec and HR51 gave them", () =>
        {
            // The shelf is the whole catalogue, mills included, while houses holds only what
            // HomesOnTheShelf returns; the floor of eight is counted on houses alone.
            IReadOnlyList<HomesteadPlans.Listing> shelf = HomesteadPlans.Catalogue;
            List<HomesteadPlans.Listing> houses = HomesOnTheShelf();
            if (houses.Count < 8)
                return Say($"    FLOOR: the shelf carries {houses.Count} homes beside the street houses; package HP was asked for at least eight");
            // Fixed prices for the four street houses and two mills; any of them missing from the
            // catalogue or priced differently fails.
            foreach ((string name, int price) in new (string Name, int Price)[]
            {
                ("cottage_small", 1000), ("cottage_wide", 1250), ("house_tall", 1750),
                ("house_gable", 2000), ("farm_windmill", 3000), ("farm_windmill_great", 4500),
            })
            {
                HomesteadPlans.Listing? plan = HomesteadPlans.Find(name);
                // Listing is a struct, so a missing plan is a null Nullable and the price is read
                // through Value; the message below looks the name up again and prints "not sold"
                // when it is missing.
                if (plan != null && plan.Value.Price == price) continue;
                return Say($"    {name} is {HomesteadPlans.Find(name)?.Price.ToString("N0") ?? "not sold"}, not the {price:N0} the spec and HR51 ruled");
            }
            // Every listing that is not a mill, street houses included, must cost between 1,000
            // and 2,500 inclusive: 2,500 passes, 2,501 fails.
            foreach (HomesteadPlans.Listing home in shelf.Where(l => !IsMillPlan(l.Structure)))
                if (home.Price is < 1000 or > 2500)
                    return Say($"    {home.Structure} costs {home.Price:N0}, outside the ladder of 1,000 to 2,500");
            // Prices may repeat but never fall, so the order is non-decreasing.
            for (int i = 1; i < shelf.Count; i++)
                if (shelf[i].Price < shelf[i - 1].Price)
                    return Say($"    {shelf[i].Structure} ({shelf[i].Price:N0}) is listed after {shelf[i - 1].Structure} ({shelf[i - 1].Price:N0}): the shelf is cheapest first");
            // SkipWhile drops the leading non-mill listings and stops at the first mill; anything
            // left that is not a mill is a house after a mill. For example, house, mill, house
            // leaves mill, house, and Any finds the house.
            if (shelf.SkipWhile(l => !IsMillPlan(l.Structure)).Any(l => !IsMillPlan(l.Structure)))
                return Say("    a house is listed after a mill: the houses come first");
            // Six distinct prices among the homes: eight homes priced at only three values fail.
            if (houses.Select(h => h.Price).Distinct().Count() < 6)
                return Say($"    the {houses.Count} homes have only {houses.Select(h => h.Price).Distinct().Count()} different prices - a ladder has rungs");
            // Min and Max cannot meet an empty list here, because the floor above already returned
            // unless there were at least eight homes.
            if (houses.Min(h => h.Price) != 1000 || houses.Max(h => h.Price) != 2500)
                return Say($"    the homes run from {houses.Min(h => h.Price):N0} to {houses.Max(h => h.Price):N0}; the Gamemaker's ladder is 1,000 to 2,500");
            // Pairs each non-mill listing with its library definition; a null definition is
            // rejected before any field of Def is read.
            var designs = shelf.Where(l => !IsMillPlan(l.Structure))
                .Select(l => (Home: l, Def: StructureLibrary.Find(l.Structure))).ToList();
            if (designs.Any(h => h.Def == null))
                return Say("    the library ships no structure '" + designs.First(h => h.Def == null).Home.Structure + "'");
            // Houses are grouped by bounding size. Any two with the same X, Y and Z are reported
            // as twins, and the first such group is named. The null-forgiving operator is sound
            // because the null check above has already returned.
            var twins = designs.GroupBy(h => (h.Def!.SizeX, h.Def.SizeY, h.Def.SizeZ)).FirstOrDefault(g => g.Count() > 1);
            if (twins != null)
                return Say($"    twin houses on the shelf: {string.Join(" and ", twins.Select(h => h.Home.Structure))} are both {twins.Key.Item1} x {twins.Key.Item2} x {twins.Key.Item3}");
            // Display names must be unique ignoring case across the whole shelf, so "Cottage" and
            // "cottage" clash.
            if (shelf.Select(l => l.Display).Distinct(StringComparer.OrdinalIgnoreCase).Count() != shelf.Count)
                return Say("    two plans share a name");
            // The two houses most alike seen from above: when they agree in
            // more of their columns than TwinFromAbove, the shelf carries one
            // house twice.
            var views = designs.Select(h => (Name: h.Home.Structure, Top: TopView(h.Def!))).ToList();
            // Closest starts at zero, so pair stays empty unless some pair scores above zero. The
            // strict comparison keeps the first pair found when two pairs tie.
            double closest = 0; string pair = "";
            // Each unordered pair is compared once: n homes give n(n-1)/2 comparisons, 28 for
            // eight homes.
            for (int i = 0; i < views.Count; i++)
                for (int j = i + 1; j < views.Count; j++)
                {
                    double match = SameFromAbove(views[i].Top, views[j].Top);
                    if (match > closest) { closest = match; pair = $"{views[i].Name} and {views[j].Name}"; }
                }
            // Only the single closest pair is tested against TwinFromAbove, which is enough
            // because it bounds every other pair.
            if (closest > TwinFromAbove)
                return Say($"    twin houses on the shelf: {pair} agree to within a voxel of height in {closest:P0} of the columns they cover seen from above (more than {TwinFromAbove:P0} is one house twice)");
            // The dearest house is taken from designs rather than the last shelf entry, because
            // the mills come last and cost more.
            Console.WriteLine($"    ({shelf.Count} plans: {designs.Count} houses ({houses.Count} homes of package HP) from {shelf[0].Price:N0} to {designs.Max(h => h.Home.Price):N0}, then the mills; the two most alike, {pair}, agree from above in {closest:P0} of their columns, and more than {TwinFromAbove:P0} is a twin)");
            return true;
        })
        + Check("EVERY HOME STANDS FILED FOR THE LAND AS A STREET HOUSE IS, AND WHAT A VILLAGE DOES WITH IT IS THE GAMEMAKER'S CHOICE (HP, the HARD RULE of CLAUDE.md; HR12, and his ruling that a value he sets is his - review HP m1): its front door - the lowest opening onto +X, the one the land is graded to - starts at the course the street houses' doors start at, every door it has is a door (DOOR blocks and a wall block either side of every course, the forge's own rule), a FLOOR stands under every column built on at the first course, it is inside the forge's grid and no special building; and the world agrees with its file - a street builds it exactly when its role says 'home' (HomeNames), and a mayor is offered it as a home exactly when a street builds it and it is priced, as nothing else - so as delivered (role empty, no price: a plan and not a village house) none is, and a role, a price, a villager, a board, a guard, sails, a second door or a third storey he sets in the forge is his, not a fault", () =>
        {
            // The second check walks the same home list, holding each home's file and world
            // classification to the rules below.
            List<HomesteadPlans.Listing> houses = HomesOnTheShelf();
            if (houses.Count == 0) return Say("    FLOOR: no homes on the shelf");
            // A street house missing from the library throws instead of returning Say, because it
            // breaks the check's own premise, not a home.
            var streets = StreetHouses.Select(n => StructureLibrary.Find(n) ?? throw new InvalidOperationException(n + " is not shipped")).ToList();
            // The reference course is the lowest door start of the first street house. The next
            // line requires every street house to agree and to sit at course 1 or above.
            int floor = streets[0].Doors.Min(d => d.Y0);
            if (streets.Any(h => h.Doors.Min(d => d.Y0) != floor || h.Doors.Min(d => d.Y0) < 1))
                return Say("    FLOOR: the street houses' doors do not start at one course above the floor - the rule this check holds the homes' doors to is gone");
            // The names a street may build, compared ordinally, so a difference of case counts as
            // a different home.
            var onStreets = SettlementSource.HomeNames().ToHashSet(StringComparer.Ordinal);
            int notes = 0;
            foreach (HomesteadPlans.Listing home in houses)
            {
                StructureDefinition def = StructureLibrary.Find(home.Structure) ?? throw new InvalidOperationException(home.Structure);
                bool onStreet = onStreets.Contains(home.Structure);
                // A home appears in HomeNames exactly when its role is "home", compared ignoring
                // case; either side without the other fails.
                if (onStreet != string.Equals(def.Role, "home", StringComparison.OrdinalIgnoreCase))
                    return Say($"    {home.Structure} has the role '{def.Role}' and a street {(onStreet ? "builds" : "does not build")} it: the role is what says which buildings a street may build (HomeNames)");
                VillageClass classified = VillageCatalogue.Classify(def);
                // The expected class is Home only when a street builds the home and ForSale
                // accepts it; in every other case it is NotOffered. A home with an empty role and
                // price 0 is expected as NotOffered.
                var should = onStreet && SettlementSource.ForSale(def) ? VillageClass.Home : VillageClass.NotOffered;
                if (classified != should)
                    return Say($"    {home.Structure} (role '{def.Role}', price {def.Price}) is offered to a mayor as a {classified}, not {should}: a home is offered only when a street builds it and it is priced, and a plan is no stall, trade or fixture");
                // Counts homes that are plans only, neither street-built nor priced; this count is
                // only reported, never checked.
                if (!onStreet && def.Price == 0) notes++;
                if (StructureLibrary.IsSpecial(def)) return Say($"    {home.Structure} is a special building (group '{def.Group}'): the forge cannot write one back");
                // FrontOf chooses the front door by each door's face; null means no door faces +X.
                var front = FreeBuilding.FrontOf(def.Doors, d => d.Face);
                if (front == null) return Say($"    {home.Structure} has no door on the +X face ({def.Doors.Count} door(s)): with none the land is graded to nothing and the house stands with no doorstep");
                // The front door must start on the same course as the street houses' doors.
                if (front.Y0 != floor) return Say($"    {home.Structure}: the front door starts at layer {front.Y0}, not at the street houses' layer {floor}");
                FreeBuilding building = FreeBuilding.FromStructure(def);
                foreach (StructureDoor door in building.Doors)
                {
                    // Any non-null reason from DoorProblem fails the home and is quoted in the
                    // message.
                    string? why = building.DoorProblem(door, door);
                    if (why != null) return Say("    the door of " + home.Structure + " is not a door: " + why);
                }
                if (building.FrontDoor == null) return Say("    " + home.Structure + " has no front door");
                // The grid bounds are inclusive: 48 by 64 by 48 passes, and 49 on either
                // horizontal axis fails.
                if (def.SizeX > 48 || def.SizeZ > 48 || def.SizeY > 64)
                    return Say($"    {home.Structure} is {def.SizeX} x {def.SizeY} x {def.SizeZ}: past the forge's grid");
                IReadOnlyDictionary<(int X, int Y, int Z), string> cells = StructureCells.Of(def).Blocks;
                // Every column built on at the first course has a floor block
                // under it.
                var nofloor = cells.Keys.Where(k => k.Y == 1 && !cells.ContainsKey((k.X, 0, k.Z))).Take(3).ToList();
                // Take(3) above caps the report at three bare columns, however many there are.
                if (nofloor.Count > 0) return Say("    " + home.Structure + " has columns built on with no floor under them: " + string.Join(", ", nofloor));
                // A home must declare at least one storey.
                if (def.Storeys < 1) return Say($"    {home.Structure} has {def.Storeys} storeys");
            }
            // The summary reports the plan-only count and the size of the street list alongside
            // the homes checked.
            Console.WriteLine($"    ({houses.Count} homes with their front door from layer {floor} like the {streets.Count} street houses'; the world agrees with their files - {notes} of them are plans and nothing else, no street builds them and no board sells them; the world's list of street homes holds {onStreets.Count})");
            return true;
        })
        + Check("EVERY HOME ON THE SHELF HAS ITS FORGE DESIGN, A SAVE OF IT WRITES THE VERY BUILDING THE WORLD BUILDS, AND ITS COPY IS A PLAN (HP, the HARD RULE of CLAUDE.md; HR49): a design whose Source is the home, which opens and saves back with no difference (blocks, detail, doors, size, storeys), a stone fireplace and wall lanterns like the street houses carry, and a copy at the drafting table - stripped - that the plan validator accepts, so a player who bought the plan can draw over it", () =>
        {
            // The third check covers the same homes, now through the forge designs loaded below.
            List<HomesteadPlans.Listing> houses = HomesOnTheShelf();
            // The designs are read from the buildings folder's files.
            var database = new BuildingDatabase(Paths.Buildings); database.Load();
            foreach (HomesteadPlans.Listing home in houses)
            {
                StructureDefinition structure = StructureLibrary.Find(home.Structure) ?? throw new InvalidOperationException(home.Structure);
                // A design belongs to a home when its Source equals the structure name ordinally;
                // the first such design is the one checked.
                BuildingBlueprint? design = database.All.FirstOrDefault(p => string.Equals(p.Source, home.Structure, StringComparison.Ordinal));
                if (design == null) return Say("    " + home.Structure + " has no forge design (no design in content/buildings has it as its Source)");
                if (!design.IsFreeForm) return Say("    the design of " + home.Structure + " is not free-form");
                // An empty difference list means saving the design writes back exactly the
                // building the library holds.
                var changed = DesignSync.Differences(design, structure);
                if (changed.Count > 0) return Say("    a SAVE of the design of " + home.Structure + " would change its building: " + string.Join("; ", changed));
                // Lanterns are counted by exact asset id; a design needs at least two of them and
                // at least one stone fireplace.
                int lanterns = design.Furniture.Count(f => f.AssetId == "wall_lantern_bracket");
                if (!design.Furniture.Any(f => f.AssetId == "fireplace_stone") || lanterns < 2)
                    return Say($"    the design of {home.Structure} is not furnished like a street house (a fireplace and lanterns): {design.Furniture.Count} pieces, {lanterns} lanterns");
                // What the drafting table opens, kept as a plan and opened again.
                FreeBuilding copy = PlayerPlans.Copy(design);
                string why;
                // Make reports its refusal through why, which the failure message quotes along
                // with the copy's block and detail counts.
                SavedPlan? saved = PlayerPlans.Make(copy, home.Display, 0, out why);
                if (saved == null) return Say($"    the copy of {home.Structure} cannot be kept as a plan: {why} ({copy.BlockCount:N0} blocks, {copy.QuarterCount:N0} detail)");
                FreeBuilding? back = PlayerPlans.Open(saved, out why);
                // The round trip is judged on block count alone; a null result or a different
                // count fails.
                if (back == null || back.BlockCount != copy.BlockCount) return Say("    the copy of " + home.Structure + " does not come back from the shelf: " + why);
            }
            Console.WriteLine($"    ({houses.Count} designs saved back to their buildings, each furnished, each copy kept as a plan)");
            return true;
        })
        + Check("EVERY HOME CAN BE PUT DOWN WHERE THE LAND ALLOWS IT, AND THE GHOST AND THE DOOR NEVER DISAGREE ABOUT IT (HP, HR37, the Gamemaker: they must PLACE well): on a clear dry square each home stands at every turn; and over a battery of placements of every home round a standing home of every other - and the props about them - the words the ghost of a candidate says are exactly the words the plan with it added is refused with", () =>
        {
            List<HomesteadPlans.Listing> houses = HomesOnTheShelf();
            // An owner with everything unlocked, so the placements below are judged on the land
            // and the pieces, not on what the owner may use.
            Player owner = new(); owner.ToggleUnlockAll();
            var resolver = PlainResolver(owner);
            // One context with an empty edit record serves both the lone placements and the
            // battery.
            var alone = HouseCtx(EditRec(), resolver);
            // Alone, on a clear square, every home stands at every turn.
            foreach (HomesteadPlans.Listing house in houses)
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    // Each home is put alone at (100, 150) at all four turns; Judge returning null
                    // means it stands.
                    PlacementFailure? why = Judge(alone, [House(house.Structure, 100, 150, rotation, false)]);
                    if (why != null) return Say($"    {house.Structure} turned {rotation} alone on a clear square is refused: {why.Words}");
                }
            // Round a standing home of each kind, with props about it,
            // candidates of every home at random spots and turns: the ghost's
            // words must be the words the plan with the candidate added is
            // refused with.  The battery must both stand and refuse enough
            // candidates, or it proves nothing.
            long seed = 9021;
            // A fixed seed makes the battery repeat the same candidates on every run.
            var rng = new Random((int)seed);
            int candidates = 0, stands = 0, refusals = 0;
            // Each home in turn stands at (60, 60) at a random turn, with four props set around it
            // at fixed spots.
            for (int outer = 0; outer < houses.Count; outer++)
            {
                var plan = new HomesteadPlan
                {
                    Buildings = [House(houses[outer].Structure, 60, 60, rng.Next(4), false)],
                    Props = [Prop("pp_chair", 28, 60, 0, false), Prop("pp_table", 92, 66, 0, false),
                        Prop("pp_bench", 60, 26, 0, false), Prop("pp_lamp", 84, 92, 0, false)],
                };
                // The standing setup must itself validate; if it does not, no candidate comparison
                // would mean anything.
                PlacementFailure? standing = HomesteadPlacement.Validate(alone, plan);
                if (standing != null) return Say($"    FLOOR: the standing {houses[outer].Structure} may not stand among the props: {standing.Kind} {standing.Index} '{standing.Words}'");
                // Runs 120 probes for each standing home, so eight homes give 960 candidates.
                for (int probes = 0; probes < 120; probes++)
                {
                    string home = houses[rng.Next(houses.Count)].Structure;
                    // Next(-50, 51) yields offsets from -50 to 50 inclusive, so each candidate's X
                    // and Z lie between 10 and 110.
                    PlacedBuilding candidate = House(home, 60 + rng.Next(-50, 51), 60 + rng.Next(-50, 51), rng.Next(4), false);
                    string ghost = CandidateWords(alone, plan, candidate);
                    HomesteadPlan added = new()
                    {
                        Buildings = new List<PlacedBuilding>(plan.Buildings.Select(b => b.Copy())) { candidate.Copy() },
                        Props = plan.Props.Select(p => p.Copy()).ToList(),
                    };
                    PlacementFailure? real = HomesteadPlacement.Validate(alone, added);
                    candidates++;
                    if (real == null) stands++;
                    else if (real.Kind == PieceKind.Building) refusals++;
                    // When the plan stands, real?.Words is null, so the ghost's words must be null
                    // too; otherwise the two strings must match exactly.
                    if (ghost != real?.Words)
                        return Say($"    {home} at ({candidate.X}, {candidate.Z}) turned {candidate.Rotation} beside the {houses[outer].Structure}: the ghost says '{ghost}', the door says '{real?.Words}'");
                }
            }
            // Both counts must reach 100, or the battery has too few stands or too few refusals to
            // prove agreement.
            if (stands < 100 || refusals < 100)
                return Say($"    FLOOR: the battery proves little - {candidates} candidates, {stands} stood, {refusals} refused for a house");
            Console.WriteLine($"    ({houses.Count} homes alone at four turns; {candidates} candidates compared, {stands} stand and {refusals} are refused for a house - the ghost and the door agree on every one)");
            return true;
        })
        + Check("EVERY HOME STANDS ON A SLOPE WITH ITS DOOR ON THE LAND AND EVERY COLUMN IT IS BUILT ON LEVEL (HP, HR28, the Gamemaker's land-wrap rule: no step up to the door and no step down): on a real slope of the fixture world each home's planner feature has its floor set from the highest ground under the doorstep, so once its layer is laid every column of the doorstep is one level at the threshold and every footing column - wall, post, porch, step, stack - is at its floor (a porch floor the doorstep runs over is at the threshold the doorstep is levelled to: the doorstep is asked first, and the floor course lies on that level too); and a home with a porch, a wing or a breast has no column hanging over a gap", () =>
        {
            // The fifth check lays each home on a slope of the fixture world from EngineWorld.
            TerrainGenerator world = EngineWorld();
            Player owner = new(); owner.ToggleUnlockAll();
            var resolver = PlainResolver(owner);
            int verified = 0;
            foreach (HomesteadPlans.Listing home in HomesOnTheShelf())
            {
                (int x, int z, int rotation, int drop) = HomeSlopeSpot(home.Structure);
                HomesteadRecord record = LandRecord(x, z, House(home.Structure, 0, 0, rotation, false));
                var features = HomesteadPlanner.Plan(record, world, resolver);
                // SingleOrDefault yields null when the planner laid no structure feature and
                // throws if it laid more than one.
                StructureFeature? laid = features.OfType<StructureFeature>().SingleOrDefault();
                if (laid == null) return Say("    the planner laid no " + home.Structure);
                RectI pad = laid.DoorPad ?? throw new InvalidOperationException(home.Structure + " has no doorstep");
                var floors = new List<int>();
                // The threshold must equal the highest natural ground under the doorstep: pad
                // heights of 100, 101 and 102 require a threshold of 102.
                for (int z2 = pad.MinZ; z2 <= pad.MaxZ; z2++)
                    for (int x2 = pad.MinX; x2 <= pad.MaxX; x2++)
                        floors.Add(world.NaturalHeight(x2, z2));
                if (laid.ThresholdY != floors.Max())
                    return Say($"    {home.Structure}: the threshold is {laid.ThresholdY}; the highest natural ground under the doorstep is {floors.Max()}");
                // The finally clears the layer on every return path, including the failures, so
                // the shared fixture world is left without this home's features.
                try
                {
                    // Setting the layer is what makes GetHeight below report the ground as the
                    // features shape it, rather than the natural height.
                    world.Features.SetLayer(record.LayerKey, features);
                    int offDoorstep = 0, offFooting = 0, footing = 0;
                    var shown = new List<string>();
                    // THE DOORSTEP: every column of it is one level - the
                    // threshold - whatever the ground under it does.
                    for (int z3 = pad.MinZ; z3 <= pad.MaxZ; z3++)
                        for (int x3 = pad.MinX; x3 <= pad.MaxX; x3++)
                            if (world.GetHeight(x3, z3) != laid.ThresholdY) offDoorstep++;
                    // EVERY COLUMN IT IS BUILT ON: at the threshold under the
                    // doorstep, at the ground floor everywhere else.
                    for (int z3 = laid.Footprint.MinZ; z3 <= laid.Footprint.MaxZ; z3++)
                        for (int x3 = laid.Footprint.MinX; x3 <= laid.Footprint.MaxX; x3++)
                        {
                            // Columns inside the footprint that the building does not stand on are
                            // neither counted nor checked.
                            if (!laid.StandsOn(x3, z3)) continue;
                            footing++;
                            // A column under the doorstep is held to the threshold, and every
                            // other footing column to the ground floor.
                            int floor = pad.Contains(x3, z3) ? laid.ThresholdY : laid.GroundY;
                            if (world.GetHeight(x3, z3) != floor)
                            {
                                offFooting++;
                                // At most six offending columns are named, each given relative to
                                // the house origin.
                                if (shown.Count < 6) shown.Add($"({x3 - laid.OriginX}, {z3 - laid.OriginZ}) is {world.GetHeight(x3, z3)} not {floor}");
                            }
                        }
                    if (offDoorstep > 0 || offFooting > 0)
                        return Say($"    {home.Structure} on the slope at ({x}, {z}) turned {rotation}: {offDoorstep} doorstep columns off the threshold and {offFooting} of {footing} footing columns off the floor (house origin ({laid.OriginX}, {laid.OriginZ}), pad {pad.MinX}..{pad.MaxX} x {pad.MinZ}..{pad.MaxZ}; from the origin: {string.Join("; ", shown)})");
                    // Fewer than 60 footing columns would make the levelling proof too thin.
                    if (footing < 60) return Say($"    FLOOR: {home.Structure} stands on only {footing} columns");
                    verified++;
                    // The drop comes from HomeSlopeSpot's search; the home counts as verified
                    // before this floor is tested.
                    if (drop < 2) return Say($"    FLOOR: the slope found for {home.Structure} falls only {drop} under its doorstep");
                }
                finally { world.Features.SetLayer(record.LayerKey, []); }
            }
            Console.WriteLine($"    ({verified} homes laid on slopes of the fixture world: every doorstep level at its threshold, every footing column at its floor)");
            return true;
        });

    // The slope found for each home, by its structure: the search is as costly as SlopeSpot's.
    private static readonly Dictionary<string, (int, int, int, int)> _homeSlopeSpots = new(StringComparer.Ordinal);

    /// <summary>The nearest spot to the origin of the fixture world where a home's doorstep lies
    /// on ground that falls at least two blocks, with the home and its doorstep on dry standable
    /// land and no feature within 90 blocks: (x, z, rotation, drop under the doorstep). Found once
    /// for each home and kept.</summary>
    private static (int, int, int, int) HomeSlopeSpot(string structure)
    {
        // Cached under EngineGate, as SlopeSpot is, so concurrent callers share one search.
        lock (EngineGate)
        {
            // The cache lookup sits inside the lock, so two callers asking for the same home never
            // both run the search.
            if (_homeSlopeSpots.TryGetValue(structure, out var kept)) return kept;
            TerrainGenerator world = EngineWorld();
            // An unknown structure throws, because no spot can be searched for a building the
            // library lacks.
            StructureDefinition home = StructureLibrary.Find(structure)
                ?? throw new InvalidOperationException(structure + " is not shipped");
            // The prefab is used only to ask SettlementSource where its doorstep falls; the Plains
            // style is a fixed choice.
            var prefab = new AuthoredPrefab(home, BuildStyle.ForBiome(Biome.Plains));
            // One standability test from the world is reused for every column scanned below.
            Func<int, int, bool> standable = HomesteadPlacement.StandableOn(world);
            var features = new List<WorldFeature>();
            // The same grid as SlopeSpot's, every 24 blocks from -2400 to 2400, nearest the origin
            // first.
            var candidates = new List<(int X, int Z)>();
            // From -2400 to 2400 in steps of 24 gives 201 points on each axis, 40,401 candidates
            // in all.
            for (int z = -2400; z <= 2400; z += 24)
                for (int x = -2400; x <= 2400; x += 24)
                    candidates.Add((x, z));
            // Candidates are ordered by squared distance from the origin. OrderBy is stable, so
            // points at equal distance keep their grid order, z first and then x.
            foreach ((int cx, int cz) in candidates.OrderBy(c => (long)c.X * c.X + (long)c.Z * c.Z))
            {
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    // A turn with no doorstep at this point is skipped.
                    if (SettlementSource.DoorstepOf(prefab, cx, cz, rotation) is not { } doorstep) continue;
                    // The drop is the spread of the natural ground under the doorstep itself, the
                    // ground the threshold is levelled from.
                    int lo = int.MaxValue, hi = int.MinValue;
                    // Drop is the highest minus the lowest natural height under the doorstep:
                    // heights from 98 to 100 give a drop of 2.
                    for (int wz = doorstep.MinZ; wz <= doorstep.MaxZ; wz++)
                        for (int wx = doorstep.MinX; wx <= doorstep.MaxX; wx++)
                        {
                            int h = world.NaturalHeight(wx, wz);
                            lo = Math.Min(lo, h);
                            hi = Math.Max(hi, h);
                        }
                    // A doorstep whose ground falls less than two blocks is no slope for this
                    // test.
                    if (hi - lo < 2) continue;

                    (int ax, int az, int sx, int sz) = StructureFeature.Anchor(cx, cz, home.SizeX, home.SizeZ, rotation);
                    RectI lot = RectI.FromSize(ax, az, sx, sz);
                    bool dry = true;
                    // Scans the bounding rectangle of the lot and the doorstep together. The &&
                    // dry in both loop conditions stops the scan at the first column that fails.
                    for (int wz = Math.Min(lot.MinZ, doorstep.MinZ); wz <= Math.Max(lot.MaxZ, doorstep.MaxZ) && dry; wz++)
                        for (int wx = Math.Min(lot.MinX, doorstep.MinX); wx <= Math.Max(lot.MaxX, doorstep.MaxX) && dry; wx++)
                            dry = standable(wx, wz) && world.NaturalHeight(wx, wz) > 95;
                    if (!dry) continue;

                    // The feature list is cleared and reused for each candidate, and Collect
                    // gathers any feature within 90 blocks of the lot.
                    features.Clear();
                    world.Features.Collect(lot.Expanded(90), features);
                    if (features.Count > 0) continue;

                    // Stores x, z, rotation and drop, and returns the stored tuple, so the first
                    // search and every later cached read give the same value.
                    _homeSlopeSpots[structure] = (cx, cz, rotation, hi - lo);
                    return _homeSlopeSpots[structure];
                }
            }
            // Reaching here means no grid point at any turn met every condition, which is an error
            // rather than a check failure.
            throw new InvalidOperationException("no open dry slope for " + structure + " near the origin of the fixture world");
        }
    }
}
