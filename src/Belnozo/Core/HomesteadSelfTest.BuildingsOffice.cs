using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    private static int BuildingsOffice() => 0
        // A HOUSE COSTS ITS PLAN, AND THE PLAN IS HELD (HR38, HR50): a player who does not hold the
        // plan of a building he names is refused at the door with nothing filed or spent; bought, the
        // house is filed with a free bill, and the same plan again is another house. A case variant
        // names no plan, and UNLOCK ALL opens a plan nobody bought. Switched off again, a standing
        // house is not asked for its plan, but a new house of an unbought plan is refused - set aside
        // or not (review E2, MAJOR-2).
        + BuildingsCheck("A HOUSE COSTS ONLY ITS PLAN, AND THE PLAN IS HELD (HR38, HR50): at the door a cottage is refused YOU DO NOT HOLD THAT PLAN until its plan is bought, with nothing filed or spent; bought, it is filed with the revision counted and a FREE bill (the bag, the purse and the wall stone untouched); the same plan again is another house (buy once, place many); a case variant is nobody's; UNLOCK ALL opens a plan nobody bought - and switched off again, the standing houses are not asked for their plans (an edit of the land still goes through) but a new house of an unbought plan is refused - and a new house filed SET ASIDE dodges nothing, a cottage of an unbought plan or a town hall alike (review E2, MAJOR-2)", () => WithParityAssets(() =>
        {
            var rig = NewEditRig(2, 0, 0);
            // One list is handed to both spot searches, so the wide cottages are sought with the
            // small cottages' rectangles already in it.
            var hold = new List<RectI>();
            var smallSpots = HouseSpots(rig, "cottage_small", 3, 0, 4, hold);
            var wideSpots = HouseSpots(rig, "cottage_wide", 3, 0, 4, hold);
            // If the land is too small, the check ends here with a FLOOR line, so a cramped rig
            // reads as a broken fixture and not as a passed or failed rule.
            if (smallSpots.Count < 3 || wideSpots.Count < 2) return Say($"    FLOOR: the rig's land has room for {smallSpots.Count} cottages and {wideSpots.Count} wide ones");
            // The record's JSON and the chair count are the baseline. A refusal must leave both
            // byte for byte and count for count the same.
            var recordAtStart = rig.Record.ToJson();
            int chairsAtStart = rig.Count("pp_chair");

            // UNBOUGHT - nothing arrives, nothing is taken, and the state is the same state again.
            var unbought = rig.Plan();
            unbought.Buildings.Add(House("cottage_small", smallSpots[0].X, smallSpots[0].Z));
            var refused = rig.Arrange(unbought, extras: RigExtras(rig, null));
            // The failure must point at building index 0, the only house in the request, so the
            // refusal is pinned to the house and not to some other piece of the edit.
            if (refused.Ok || refused.Line != "YOU DO NOT HOLD THAT PLAN" || refused.Failure is not { Kind: PieceKind.Building, Index: 0 }) return Say($"    an unbought plan: ok {refused.Ok}, '{refused.Line}', {refused.Failure}");
            if (rig.Record.ToJson() != recordAtStart || rig.Count("pp_chair") != chairsAtStart) return Say("    a refusal changed the land or the bag");

            // BOUGHT - filed with the revision counted, a free bill, the bag untouched.
            rig.Host.Player.Learn("plan_cottage_small");
            int revisionAtPlacing = rig.Record.Revision;
            // The very request that was refused is sent again once the plan is learned. Only
            // holding the plan differs, so this success shows the refusal rested on that alone.
            var arranged = rig.Arrange(unbought, extras: RigExtras(rig, null));
            // A single accepted edit moves the revision by exactly one. For example, revision 7
            // before placing must read 8 after.
            if (!arranged.Ok || !arranged.Changed || rig.Record.Revision != revisionAtPlacing + 1 || arranged.Bill is not { IsFree: true } || rig.Record.Plan.Buildings.Count != 1) return Say($"    a bought plan: ok {arranged.Ok}, changed {arranged.Changed}, free {arranged.Bill?.IsFree}, revision {rig.Record.Revision} of {revisionAtPlacing + 1}, {rig.Record.Plan.Buildings.Count} houses ('{arranged.Line}')");
            // Owed must stay empty. A free bill that still queued a debt with the keeper would
            // pass the IsFree test but fail here.
            if (rig.Count("pp_chair") != chairsAtStart || !rig.Host.Keeper.Owed.IsEmpty || rig.Record.Plan.Buildings[0].Plan != "cottage_small") return Say("    a house took something from the bag or filed another plan");

            // THE PLAN AGAIN IS ANOTHER HOUSE - buy once, place many.
            var twins = rig.Plan();
            // A fresh Plan() still carries the first cottage, so success leaves two houses filed,
            // both of the same bought plan.
            twins.Buildings.Add(House("cottage_small", smallSpots[1].X, smallSpots[1].Z));
            if (!rig.Arrange(twins, extras: RigExtras(rig, null)).Ok || rig.Record.Plan.Buildings.Count != 2) return Say("    a second house of a bought plan was refused");

            // A CASE VARIANT IS NOBODY'S - an edit that keeps every other house.
            var variant = rig.Plan();
            // The plan name is matched with case counted. An upper-case spelling is not taken as
            // the bought plan and is not known at all, which is a different line from "not held".
            variant.Buildings.Add(House("COTTAGE_SMALL", smallSpots[2].X, smallSpots[2].Z));
            var refusedVariant = rig.Arrange(variant, extras: RigExtras(rig, null));
            if (refusedVariant == null || refusedVariant.Ok || refusedVariant.Line != "THAT PLAN IS NOT KNOWN HERE") return Say("    a case variant of a bought plan was filed");

            // ONE PLAN AT A TIME - buying the small cottage does not open the wide one.
            var wide = rig.Plan();
            // Reading from the foot of the code, this same request is sent again later under
            // UNLOCK ALL, so its houses must stay as they are here.
            wide.Buildings.Add(House("cottage_wide", wideSpots[0].X, wideSpots[0].Z));
            var soloRefusal = rig.Arrange(wide, extras: RigExtras(rig, null));
            if (soloRefusal == null || soloRefusal.Ok || soloRefusal.Line != "YOU DO NOT HOLD THAT PLAN") return Say("    buying one plan opened another");

            // A NEW HOUSE SET ASIDE DODGES NOTHING - a cottage of an unbought plan and a town hall
            // are refused set aside alike, and nothing is filed by them (review E2, MAJOR-2).
            string recordBeforeFloating = rig.Record.ToJson();
            var floating = rig.Plan();
            // The spot is the wide cottage's first spot, still empty because the refusal above
            // filed nothing. Setting the house aside must not skip the plan check.
            floating.Buildings.Add(House("cottage_wide", wideSpots[0].X, wideSpots[0].Z, rotation: 0, suspended: true));
            var floatingRefusal = rig.Arrange(floating, extras: RigExtras(rig, null));
            if (floatingRefusal == null || floatingRefusal.Ok || floatingRefusal.Line != "YOU DO NOT HOLD THAT PLAN" || floatingRefusal.Failure is not { Kind: PieceKind.Building }) return Say("    a new house of an unbought plan was filed by arriving set aside");
            var hallFloating = rig.Plan();
            // A town hall sent as a new set-aside house gets the same line as a name that is not
            // known, the same as an unknown plan.
            hallFloating.Buildings.Add(House("town_hall", wideSpots[0].X, wideSpots[0].Z, rotation: 0, suspended: true));
            var hallRefusal = rig.Arrange(hallFloating, extras: RigExtras(rig, null));
            if (hallRefusal == null || hallRefusal.Ok || hallRefusal.Line != "THAT PLAN IS NOT KNOWN HERE") return Say("    a house of the town hall was filed by arriving set aside");
            if (rig.Record.ToJson() != recordBeforeFloating) return Say("    a refused set-aside house changed the land");

            // UNLOCK ALL opens a plan nobody bought - and switched off again the standing houses
            // (the wide cottage included) are not made to account for their plans while an edit of
            // the land goes through, but a NEW cottage of an unbought plan is still refused.
            rig.Host.Player.ToggleUnlockAll();
            // This resends the earlier wide request, so the wide cottage is filed at wideSpots[0]
            // while every plan is open.
            if (!rig.Arrange(wide, extras: RigExtras(rig, null)).Ok) return Say("    UNLOCK ALL did not open the plan");
            // Toggling a second time turns UNLOCK ALL off. The wide cottage now stands on a plan
            // the player does not hold.
            rig.Host.Player.ToggleUnlockAll();
            var kept = rig.Plan();
            // The last house is the wide cottage filed above. Replacing it at another spot moves a
            // standing house, and that move must go through even though its plan is no longer
            // held.
            kept.Buildings[^1] = House("cottage_wide", wideSpots[1].X, wideSpots[1].Z);
            if (!rig.Arrange(kept, extras: RigExtras(rig, null)).Ok) return Say("    a standing house whose plan is no longer held could not be moved");
            var newWhile = rig.Plan();
            // wideSpots[0] is empty again after the move, so the only reason left to refuse this
            // house is the unheld plan.
            newWhile.Buildings.Add(House("cottage_wide", wideSpots[0].X, wideSpots[0].Z));
            var kindRefusal = rig.Arrange(newWhile, extras: RigExtras(rig, null));
            // && binds tighter than ||, so Say runs and reports only when the expected refusal did
            // not come.
            return kindRefusal != null && !kindRefusal.Ok && kindRefusal.Line == "YOU DO NOT HOLD THAT PLAN" || Say("    a second wide cottage was put down on a plan UNLOCK ALL no longer holds");
        }))

            // THE DOOR JUDGES THE GROUND A HOUSE IS GIVEN (HR37): a grave three off a cottage's wall or
            // a machine three beyond its doorstep, the desk's reserve, the edge of the land and another
            // cottage are refused in the office's own words with nothing filed; a grave four off the
            // wall stands, and a record over the book's caps is refused whole.
        + BuildingsCheck("THE DOOR JUDGES THE GROUND OF A HOUSE, AND THE GRAVES AND MACHINES ARE ASKED OF THE HOST FOR THE FIRST TIME (HR37): a grave or a parked machine three off a cottage's wall is refused SOMETHING LIES HERE at the door with nothing filed or spent, four off it stands; one by the doorstep counts; a cottage over the desk, across the edge of the land or on another's cottage is refused in the office's own words; a record over the book's caps is refused whole", () => WithParityAssets(() =>
        {
            // The plan is learned before anything is placed, so every refusal below comes from the
            // ground and never from the plan check.
            var site = new DoorSite { rig = NewEditRig(0, 0, 0) };
            site.rig.Host.Player.Learn("plan_cottage_small");
            var spots = HouseSpots(site.rig, "cottage_small", 2, 0, 4);
            if (spots.Count < 2) return Say("    FLOOR: the rig's land has no room for two cottages");
            (site.x, site.z, _) = spots[0];
            var plan = StructureLibrary.Find("cottage_small")!;
            // wallMinX and wallMinZ are the world corner of the cottage's walls for kind 0.
            // longSide / 2 puts a test obstacle halfway along that side.
            var (wallMinX, wallMinZ, _, longSide) = StructureFeature.Anchor(site.rig.Record.FounderX + site.x, site.rig.Record.FounderZ + site.z, plan.SizeX, plan.SizeZ, rotation: 0);
            var recordAtStart = site.rig.Record.ToJson();
            // The grave sits three cells west of the wall. For example, with wallMinX 40 a grave
            // at 37 refuses the cottage, and one at 36 (four off) lets it stand.
            site.rig.Host.Obstacles.Add(new Obstacle(wallMinX - 3, wallMinZ + longSide / 2, ObstacleKind.Grave));
            var near = site.PutCottage(site.x, site.z);
            if (near is not { Ok: false, Line: "SOMETHING LIES HERE - A GRAVE", Failure.Kind: PieceKind.Building }) return Say($"    a grave three off the wall did not refuse the cottage at the door");
            if (site.rig.Record.ToJson() != recordAtStart) return Say("    a refused house changed the land");
            // Obstacles are cleared before each case, so only one grave or machine is ever judged
            // at a time.
            site.rig.Host.Obstacles.Clear();
            site.rig.Host.Obstacles.Add(new Obstacle(wallMinX - 4, wallMinZ + longSide / 2, ObstacleKind.Grave));
            if (!site.PutCottage(site.x, site.z).Ok) return Say("    a grave four off the wall refused the cottage");
            var lift = site.rig.Plan();
            lift.Buildings.Clear();
            // The cottage is lifted again before the doorstep case. If it were still standing, the
            // next placement would fail as "A BUILDING STANDS THERE" and hide the machine's line.
            if (!site.rig.Arrange(lift, extras: RigExtras(site.rig, null)).Ok || site.rig.Record.Plan.Buildings.Count != 0) return Say("    FLOOR: the cottage was not lifted");
            // The doorstep is measured from the same plan, plains style and founder-based spot as
            // the cottage. The machine is set three past its MaxX edge, at its middle Z.
            var doorstep = SettlementSource.DoorstepOf(new AuthoredPrefab(plan, BuildStyle.ForBiome(Biome.Plains)), site.rig.Record.FounderX + site.x, site.rig.Record.FounderZ + site.z, 0).Value;
            site.rig.Host.Obstacles.Clear();
            site.rig.Host.Obstacles.Add(new Obstacle(doorstep.MaxX + 3, (doorstep.MinZ + doorstep.MaxZ) / 2, ObstacleKind.Machine));
            if (site.PutCottage(site.x, site.z) is not { Ok: false, Line: "SOMETHING LIES HERE - A MACHINE" }) return Say("    a machine three beyond the doorstep did not refuse the cottage");
            site.rig.Host.Obstacles.Clear();
            var desk = NearTheDesk(site.rig, "cottage_small");
            // A missing desk spot throws instead of returning Say, so it cannot be mistaken for an
            // ordinary failed expectation.
            if (desk == null) throw new InvalidOperationException("no dry spot beside the desk to hold a cottage to");
            var onDesk = site.PutCottage(desk.Value.X, desk.Value.Z);
            if (onDesk is not { Ok: false, Line: "THE PROPERTY DESK STANDS THERE" }) return Say($"    a cottage at ({desk.Value.X}, {desk.Value.Z}) over the desk's reserve: ok {onDesk.Ok}, '{onDesk.Line}'");
            var offLand = site.PutCottage(2, 100); // clear of the desk's reserve - only the land refuses it
            if (offLand is not { Ok: false, Line: "IT MUST STAND ON YOUR LAND" }) return Say($"    a cottage across the edge of the land: ok {offLand.Ok}, '{offLand.Line}'");
            // A cottage is put down here on purpose, so the next one, three cells over, lands on a
            // standing cottage.
            if (!site.PutCottage(site.x, site.z).Ok) return Say("    FLOOR: the cottage was not put down where it should stand");
            var onCottage = site.PutCottage(site.x + 3, site.z);
            if (onCottage is not { Ok: false, Line: "A BUILDING STANDS THERE" }) return Say("    a cottage on another cottage was filed");
            var more = site.rig.Plan();
            // This asks for one house past ClaimBook.MaxBuildings. The whole record must be
            // refused, not cut down to the cap.
            more.Buildings = Enumerable.Range(0, ClaimBook.MaxBuildings + 1).Select(site.CottageInRow).ToList();
            var many = site.rig.Arrange(more, extras: RigExtras(site.rig, null));
            return many is { Ok: false, Line: "THIS LAND HOLDS AS MUCH AS IT MAY" } || Say("    more houses than a homestead may hold were not refused whole");
        }))

            // THE PLAN THAT DOES NOT READ IS NO PLAN (HR50): a snapshot whose pack carries a furniture
            // list, or was damaged, resolves to NOTHING, so a house of it is refused with the words a
            // plan not held here is refused in, and nothing is filed or spent. A good snapshot beside
            // the bad ones is placed: the refusal is the file's, not the shelf's.
        + BuildingsCheck("A PLAN THAT CARRIES FURNITURE, OR DOES NOT READ, IS NO PLAN AT THE DOOR (HR50): a snapshot whose pack carries a furniture list (a hand-made file, a hostile save) or was damaged in transit resolves to nothing, so a house of it is refused THAT PLAN IS NOT KNOWN HERE at the door with nothing filed or spent - the drawing the player makes at the table is refused earlier, at Make - and a good snapshot beside them is placed", () =>
        {
            // The furnished snapshot is hand-packed to a shape the player's own table refuses: this
            // file is no plan to anyone.
            var rig = NewEditRig(0, 0, 0);
            var spots = HouseSpots(rig, "cottage_small", 1, 0, 4);
            if (spots.Count < 1) return Say("    FLOOR: no room on the rig's land");
            var spot = spots[0];
            var good = KeptPlan("GOOD", 8);
            // The canonical text has its closing brace trimmed and a furniture list spliced in, so
            // the pack reads as JSON but carries a field the table would refuse.
            string furnishedText = PlayerPlans.Canonical(TableCottage(8)).TrimEnd('}') + ",\"furniture\":[{\"asset\":\"bookshelf_tall\"}]}";
            // The id is derived from the furnished text itself. It must look like a drafted id, or
            // a refusal could come from the id and not from the content (this is checked just
            // below).
            var furnished = new SavedPlan { Id = PlayerPlans.IdOf(furnishedText), Name = "FURNISHED", Owner = 0, Packed = PlayerPlans.PackText(furnishedText) ?? "" };
            // Damaged in transit: the last four characters of a good pack overwritten.
            var damaged = new SavedPlan { Id = "hp_0123456789abcdef", Name = "DAMAGED", Owner = 0, Packed = good.Packed[..^4] + "AAAA" };
            var resolver = new HomesteadPlanResolver(rig.Host.Player, 0, () => new List<SavedPlan> { furnished, damaged, good });
            if (furnished.Packed.Length == 0 || !HomesteadPlans.IsDraftedId(furnished.Id)) return Say("    FLOOR: the furnished fixture did not pack to a plan");
            // The good snapshot sits on the same shelf. If it did not resolve, the refusals of the
            // bad ones would prove nothing.
            if (resolver.Structure(good.Id) == null) return Say("    FLOOR: the good snapshot does not resolve");
            string recordBefore = rig.Record.ToJson();

            // Both bad snapshots try the same spot. Because a refusal files nothing, the spot is
            // still free for the next attempt and for the good plan.
            foreach (var (label, snapshot) in new[] { ("a furnished plan", furnished), ("a damaged pack", damaged) })
            {
                var refused = rig.Plan();
                refused.Buildings.Add(House(snapshot.Id, spot.X, spot.Z));
                var arrived = rig.Arrange(refused, extras: RigExtras(rig, resolver));
                if (arrived is not { Ok: false, Line: "THAT PLAN IS NOT KNOWN HERE", Failure.Kind: PieceKind.Building, Failure.Index: 0 }) return Say($"    {label}: ok {arrived.Ok}, '{arrived.Line}', {arrived.Failure}");
                if (rig.Record.ToJson() != recordBefore) return Say("    " + label + " was refused and still changed the land");
            }

            var placed = rig.Plan();
            placed.Buildings.Add(House(good.Id, spot.X, spot.Z));
            // The good plan goes to the very spot the bad ones were refused at, so the difference
            // lies in the file and not in the ground.
            return rig.Arrange(placed, extras: RigExtras(rig, resolver)).Ok && rig.Record.Plan.Buildings.Count == 1
                || Say("    a good snapshot beside the bad ones was not placed");
        })
        // THE KEEPER KEEPS EVERY PLAN A HOUSE NAMES (HR76): AddPlan takes only a drafted plan with
        // something packed, keeps a copy, and the first of an id stands - kept again it may be renamed,
        // nothing else. Filing a record that names a plan the keeper lacks asks the host's source and
        // keeps what it finds before the record is visible; pruning lets go only of what the player no
        // longer holds and no house names.
        + BuildingsCheck("THE KEEPER KEEPS A SNAPSHOT OF EVERY DRAFTED PLAN A HOUSE NAMES (HR76): AddPlan keeps a copy and the first of an id stands - kept again it may be renamed and no more; it refuses a mirror, an id that is no drafted plan's, a plan with nothing packed and one past the cap; filing a record that names a plan the keeper holds none of asks the host's source and keeps what it finds BEFORE the record is visible; an answer to another id is ignored; a record is filed all the same when the source has nothing; PrunePlans lets go only of what the player no longer holds AND no house names", () =>
        {
            var keeper = new HomesteadKeeper();
            var plan = KeptPlan("FIRST", 8);
            if (!keeper.AddPlan(plan)) return Say("    a drafted plan was not kept");
            if (keeper.Snapshot.Plan(plan.Id) is not { Name: "FIRST" } kept || kept.Packed != plan.Packed) return Say("    a drafted plan was not kept");
            // The keeper must hold its own copy. A shared object would let the caller's later
            // edits change what a house is drawn from.
            if (ReferenceEquals(keeper.Snapshot.Plan(plan.Id), plan)) return Say("    the keeper holds the very object it was handed");
            if (keeper.AddPlan(plan)) return Say("    the same plan again counted as new");
            // Kept once, saved again: the name may follow the player forward, the packed text may not
            // change under an id - the text is what draws, the id is what a house is judged by.
            if (!keeper.AddPlan(new SavedPlan { Id = plan.Id, Name = "RENAMED", Owner = 0, Packed = "TAMPERED" })
                || keeper.Snapshot.Plan(plan.Id) is not { Name: "RENAMED", Packed: var packed } || packed != plan.Packed)
                return Say("    a plan kept again was not renamed, or its content changed under its id");

            // What is no plan is refused: nothing, an id that is no drafted plan's, an empty pack, a
            // pack past the cap, and any plan handed to a mirror.
            if (keeper.AddPlan(null) || keeper.AddPlan(new SavedPlan { Id = "cottage_small", Packed = "A" })
                || keeper.AddPlan(new SavedPlan { Id = "hp_0123456789abcdef", Packed = "" })) return Say("    the keeper kept a plan that is none");
            // The pack is twice PlayerPlans.MaxPackedBytes long, comfortably past the cap. The id
            // differs from the previous line's so that a duplicate id is not what refuses it.
            if (keeper.AddPlan(new SavedPlan { Id = "hp_0123456789abcdee", Packed = new('A', PlayerPlans.MaxPackedBytes * 2) })) return Say("    the keeper kept a plan packed past the book's cap");
            // A keeper with Authoritative false is a mirror and must refuse even a good plan.
            if (new HomesteadKeeper { Authoritative = false }.AddPlan(plan)) return Say("    a mirror kept a plan");

            // THE CAP - a fresh keeper handed five plans past it holds exactly the cap.
            var full = new HomesteadKeeper();
            // 1029 is 1024 plus five. The x16 format gives 1029 distinct drafted-style ids, so
            // only the cap can stop the last five.
            for (int i = 0; i < 1029; i++) full.AddPlan(new SavedPlan { Id = $"hp_{i:x16}", Name = "N", Packed = "AAAA" });
            if (full.Snapshot.Plans.Count != 1024) return Say($"    the keeper holds {full.Snapshot.Plans.Count} plans, not the cap 1024");

            // FILING A RECORD THAT NAMES A PLAN THE KEEPER LACKS KEEPS THE PLAN, BEFORE THE RECORD
            // IS VISIBLE (HR76) - asking the host's source, and observed inside Changed.
            var other = KeptPlan("SECOND", 9);
            var board = new Dictionary<string, SavedPlan> { [other.Id] = other };
            var asked = new List<string>();
            // The source records every id it is asked for, so the test can count how often it was
            // asked and make sure built-in names were never asked for.
            var filing = new HomesteadKeeper { PlanSource = id => { asked.Add(id); return board.GetValueOrDefault(id); } };
            bool seenWhenFiled = false;
            // The handler reads the snapshot while Changed is being raised. If the plan were kept
            // after the event, this flag would stay false.
            filing.Changed += _ => seenWhenFiled = filing.Snapshot.Plan(other.Id) != null;
            var record = EditRec();
            record.Plan.Buildings.Add(House(other.Id, 50, 50));
            // The second house repeats the first plan. The source may be asked for it only once.
            record.Plan.Buildings.Add(House(other.Id, 90, 50)); // the same plan twice: the source is asked once
            record.Plan.Buildings.Add(House("cottage_small", 150, 50)); // built in - never asked
            // No board entry exists for this id. The record must still be filed, with no snapshot
            // made up for it.
            record.Plan.Buildings.Add(House("hp_00000000000000ff", 150, 150)); // a plan the source never held
            if (!filing.Upsert(record) || filing.Snapshot.Plan(other.Id) == null) return Say("    filing a record did not keep the snapshot of the plan it names");
            if (!seenWhenFiled) return Say("    the record was visible before the snapshot of its plan");
            if (asked.Count(a => a == other.Id) != 1 || asked.Contains("cottage_small")) return Say("    the source was asked for " + string.Join(", ", asked));
            if (filing.Snapshot.Find(record.Id) == null || filing.Snapshot.Plan("hp_00000000000000ff") != null) return Say("    a record naming a plan nobody can find was not filed all the same, or a snapshot appeared from nowhere");

            // PRUNED AGAINST WHAT THE PLAYER HOLDS AND WHAT THE HOMES NAME: a plan nobody wants any
            // more is let go; what the player still holds and what a home names stay.
            var draft = KeptPlan("THIRD", 10);
            filing.AddPlan(draft);
            // An empty held set means the player holds nothing. Only plans a filed house names may
            // survive, so the lone THIRD draft is the single one dropped.
            int dropped = filing.PrunePlans(new HashSet<string>(StringComparer.Ordinal));
            if (dropped != 1 || filing.Snapshot.Plan(draft.Id) != null || filing.Snapshot.Plan(other.Id) == null) return Say($"    pruning dropped {dropped}: a plan a house names was let go, or a plan nothing needs was kept");
            filing.AddPlan(draft);
            // Once the player holds THIRD again, pruning must keep it even though no house names
            // it.
            if (filing.PrunePlans(new HashSet<string>(new[] { draft.Id }, StringComparer.Ordinal)) != 0 || filing.Snapshot.Plan(draft.Id) == null) return Say("    a plan the player still holds was let go");
            // With its only house removed, SECOND is held by nothing, so the next prune must drop
            // exactly that one.
            filing.Remove(record.Id); // the house that named the second plan is lifted
            return filing.PrunePlans(new HashSet<string>(new[] { draft.Id }, StringComparer.Ordinal)) == 1 && filing.Snapshot.Plan(other.Id) == null
                   || Say("    a plan its last house left was kept for ever");
        })
        // DELETING THE DRAFT LEAVES THE HOUSE (HR76, the row's gate): a drafted house placed out of
        // the player's shelf takes a snapshot of its plan into the keeper; the draft is then deleted
        // from the shelf and the shelf kept in step - the snapshot stays, the house is still planned
        // from it as the same building, and a fresh resolver that has never seen the shelf still finds
        // it. A draft no house names and the player has deleted is let go, and the snapshots ride the
        // save beside the records.
        + BuildingsCheck("DELETING THE DRAFT LEAVES THE HOUSE (HR76, the row's gate): a drafted house placed at the door takes a snapshot of its plan into the keeper from the player's shelf; the draft is then deleted from the shelf and the shelf kept in step - the snapshot stays, the house is still planned from it, stands as the same building, and is still found by a fresh resolver that has never seen the shelf; a draft no house names and the player has deleted is let go; the snapshots ride the save", () =>
            WithParityAssets(() => WithShelf(folder =>
            {
                var rig = NewEditRig(0, 0, 0);
                var spots = HouseSpots(rig, "cottage_small", 1, 0, 4);
                if (spots.Count < 1) return Say("    FLOOR: no room on the rig's land");
                var spot = spots[0];
                var shelf = new PlanShelf(folder);
                var kept = shelf.Save(TableCottage(8), "MY HOUSE", null, out var error) ?? throw new InvalidOperationException("the plan was not kept: " + error);
                var spare = shelf.Save(TableCottage(9), "SPARE", null, out error) ?? throw new InvalidOperationException("the spare plan was not kept: " + error);
                // The host's keeper asks the player's shelf for a plan a house names.
                rig.Host.Keeper.PlanSource = id => shelf.Find(id);
                var resolver = new HomesteadPlanResolver(rig.Host.Player, 0, () => shelf.All);

                // 1. THE PLACEMENT COPIES THE DRAFT: the arrival takes a snapshot of the plan, from
                //    the player's own shelf, into the host's keeper - before the draft is deleted.
                var plan = rig.Plan();
                plan.Buildings.Add(House(kept.Id, spot.X, spot.Z));
                // Before placing, the keeper must not hold the plan already, or the copy taken
                // during placement could not be told apart.
                if (rig.Host.Keeper.Snapshot.Plan(kept.Id) != null) return Say("    FLOOR: the keeper held the snapshot before any house named it");
                var placed = rig.Arrange(plan, extras: RigExtras(rig, resolver));
                if (!placed.Ok) return Say("    the drafted house was refused: " + placed.Line);
                if (rig.Host.Keeper.Snapshot.Plan(kept.Id) is not { } copied || copied.Packed != kept.Packed) return Say("    placing a drafted house took no snapshot of its plan");

                // 2. THE PLAN IS DELETED FROM THE SHELF - and the shelf is kept in step: the standing
                //    house's snapshot stays, and the plan still on the shelf still lands in the keeper.
                shelf.Delete(kept.Id);
                // Reloading makes sure shelf.All reflects the deletion on disk before the sync
                // reads it.
                shelf.Load();
                if (shelf.Find(kept.Id) != null) return Say("    FLOOR: the draft is still on the shelf");
                var synced = HomesteadPlanSync.Sync(rig.Host.Keeper, shelf.All);
                // The synced value is shown only in the failure line. The check itself looks at
                // the keeper's snapshot.
                if (rig.Host.Keeper.Snapshot.Plan(kept.Id) == null) return Say($"    the shelf kept in step let go of the plan of a standing house ({synced})");
                if (rig.Host.Keeper.Snapshot.Plan(spare.Id) == null) return Say("    the shelf kept in step did not take the plan still on the shelf");

                // 3. THE HOUSE IS STILL BUILDABLE - planned from the snapshot alone, resolved by a
                //    resolver that has never been shown the shelf, and the same building as before.
                var shelfGone = new HomesteadPlanResolver(rig.Host.Player, 0, () => rig.Host.Keeper.Snapshot.Plans);
                // The resolver reads only the keeper's plans. Any house planned here was drawn
                // from the snapshot alone.
                var houses = HomesteadPlanner.Plan(rig.Record, rig.World, shelfGone).OfType<StructureFeature>().ToList();
                var stands = houses.SingleOrDefault();
                if (stands == null || stands.Name != kept.Id) return Say("    with the draft deleted the house is no longer planned");
                // The same record is planned from the original draft object. Equal structure keys
                // show that the snapshot draws the same building as the draft did.
                var fromShelf = HomesteadPlanner.Plan(rig.Record, rig.World, new HomesteadPlanResolver(rig.Host.Player, 0, () => new[] { kept })).OfType<StructureFeature>().Single();
                if (FeatureSwap.StructureKey(stands) != FeatureSwap.StructureKey(fromShelf)) return Say("    the house planned from the snapshot is not the building it was when the draft was there");

                // 4. NOTHING HOLDS A PLAN FOR EVER - deleted on the shelf, and no house names it, the
                //    keeper lets it go; and the snapshots ride the save.
                shelf.Delete(spare.Id);
                shelf.Load();
                HomesteadPlanSync.Sync(rig.Host.Keeper, shelf.All);
                if (rig.Host.Keeper.Snapshot.Plan(spare.Id) != null) return Say("    a deleted draft no house names was kept for ever");
                var carried = new List<HomesteadRecord>();
                var copies = new List<SavedPlan>();
                // Owed and waiting are captured together with the records and plans, and all four
                // are handed back on restore.
                rig.Host.Keeper.CaptureTo(carried, copies, out var owed, out int waiting);
                if (copies.All(p => p.Id != kept.Id)) return Say("    the save carries no snapshot of the plan a house is made from");

                // 5. A KEEPER RESTORED FROM THE SAVE PLANS THE SAME HOUSE.
                var restored = new HomesteadKeeper();
                restored.RestoreFrom(carried, copies, owed, waiting);
                var resolverOf = new HomesteadPlanResolver(rig.Host.Player, 0, () => restored.Snapshot.Plans);
                // The restored keeper plans the rig's record by id. Its house must carry the
                // structure key of the one planned before the save.
                var reborn = HomesteadPlanner.Plan(restored.Get(rig.Id), rig.World, resolverOf).OfType<StructureFeature>().SingleOrDefault();
                return reborn != null && FeatureSwap.StructureKey(reborn) == FeatureSwap.StructureKey(stands) || Say("    a keeper restored from the save does not plan the same house");
            })));

    /// <summary>
    /// The door check's rig and the cottage spot it found: a cottage is put down by adding it to
    /// the plan as it stands and handing the whole plan to the door.
    /// </summary>
    private sealed class DoorSite
    {
        public EditRig rig;
        public int x, z;

        /// <summary>The plan as it stands with one more small cottage at (cx, cz), judged at the door.</summary>
        public HomesteadOffice.ArrangeResult PutCottage(int cx, int cz)
        {
            var plan = rig.Plan();
            plan.Buildings.Add(House("cottage_small", cx, cz));
            return rig.Arrange(plan, extras: RigExtras(rig, null));
        }

        /// <summary>The i-th small cottage of a row running east from the spot, one footprint and a gap apart.</summary>
        public PlacedBuilding CottageInRow(int i) =>
            House("cottage_small", x + i * (StructureLibrary.Find("cottage_small")!.SizeX + 4), z);
    }
}
