using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Self-tests for THE HOMESTEAD.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>THE OFFICE TURNS, OR THERE IS NO WAY TO PUT IT SIDEWAYS ON A LOT: the mayor still stands the OFFICE his book names
    /// at every quarter turn, where his rules find a spot for it,
    /// the footprint is the structure turned (the definition's own at turn 0 and 2, its sides swapped at 1 and 3), the drafter's
    /// marked spot is inside the turned footprint and the same distance from the turned front door whichever way round the office
    /// stands, and the door faces out of the building at every turn.
    /// The rule's answer is taken from the placement check and the planner's own trial swap: at each turn the first spot the
    /// placement check allows and the trial stands is taken, and the office and the spot his mark asked for are read off the
    /// swap's own standing buildings (BELNOZO.md pin 19)</summary>
    private static int SpecialTurns() => 0 + SpecialCheck(
        "THE OFFICE STANDS AT EVERY TURN A MAYOR CAN GIVE IT, AND THE DRAFTER'S SPOT AND THE DOOR TURN WITH IT (decisions R19; the planner's trial): for "
            + "each of the four quarter turns the mayor's rules find a spot in the village and the planner's trial stands the office there turned (19 x 23, or "
            + "23 x 19), the drafter's marked spot is inside the footprint and the same distance from the front door at every turn, and the door faces out "
            + "of the building",
        () =>
        {
            SpecialTown town = SpecialRig();
            if (town == null) return Say("    FLOOR: " + _specialProblem);
            string office = SpecialOffice;
            StructureDefinition definition = StructureLibrary.Find(office);
            SettlementLayout start = town.Base;
            long? distance = null;

            // every lot of the grid, nearest the village's middle first, so the first spot that is clear is the mayor's choice
            List<(int X, int Z)> lots = new();
            // The grid runs every 6 voxels from -140 to 136 on each axis, which is 47 values and
            // so 47 x 47 = 2209 lots. The same list is reused for all four turns.
            for (int x = -140; x <= 140; x += 6)
                for (int z = -140; z <= 140; z += 6) lots.Add((x, z));
            // The lots go nearest the middle first by squared distance, so (6,0) and (0,6), both
            // at 36, tie; OrderBy is stable, so a tie keeps the order the loops added the lots in,
            // and the mayor's choice is the same on every run.
            lots = lots.OrderBy(p => p.X * p.X + p.Z * p.Z).ToList();

            for (int turn = 0; turn < 4; turn++)
            {
                StructureFeature standing = null;
                int tried = 0;
                foreach ((int x, int z) in lots)
                {
                    if (standing != null) break;

                    // the mayor's and the planner's own answer, on the village's land as his straight line stands it
                    if (tried >= 12) break;                                  // a planner trial stands the spot's foundation: a dozen at most
                    // CanAdd answers null when the spot is allowed; any other answer is the
                    // refusal line, and that lot is skipped without a trial.
                    if (VillagePlacement.CanAdd(town.Site, start, start, town.Tier, office, x, z, turn, town.Generator) != null) continue;
                    VillageEdit edit = VillageEdit.Against(start, town.X, town.Z, 0);
                    edit.Added = new List<SettlementLayoutBuilding> { SpecialB(office, x, z, turn) };
                    tried++;

                    // the verdict is the planner's own trial swap (Features.PlanTrial, no footprint re-write, BELNOZO.md pin 19)
                    VillageSwap trial = town.Generator.Features.PlanTrial(town.X, town.Z, edit);
                    // The trial must bring exactly one building. With none or more than one,
                    // Came[0] would not name the office's footprint.
                    if (trial?.Came is not { Count: 1 }) continue;
                    // The office is matched on both its name and the footprint the swap brought,
                    // so another standing building of the same name is never taken for it.
                    standing = trial.Standing.OfType<StructureFeature>().FirstOrDefault(s => s.Name == office && s.Footprint == trial.Came[0]);
                }
                if (standing == null) return Say($"    turn {turn}: the planner's trial stands no office anywhere the rules take one ({tried} spots tried)");

                // the footprint is the structure turned, which is the pin
                bool swapped = (turn & 1) == 1;
                // Rotation & 3 keeps only the quarter turn, so a rotation of 5 reads as turn 1.
                if ((standing.Rotation & 3) != turn || standing.WorldSizeX != (swapped ? definition.SizeZ : definition.SizeX)
                                                       || standing.WorldSizeZ != (swapped ? definition.SizeX : definition.SizeZ))
                    return Say($"    turn {turn}: the office stands turned {standing.Rotation & 3} and {standing.WorldSizeX} x {standing.WorldSizeZ}, "
                               + $"not {(swapped ? definition.SizeZ : definition.SizeX)} x {(swapped ? definition.SizeX : definition.SizeZ)}");

                // the drafter's marked spot is inside the turned footprint, and the same distance from the turned front door at every turn
                var mark = standing.NpcSpawnWorld();
                if (mark == null || !standing.Footprint.Contains(mark.Value.X, mark.Value.Z))
                    return Say($"    turn {turn}: the drafter's marked spot {standing.NpcSpawnWorld()} is not inside the office {standing.Footprint}");
                if (standing.DoorWorld() is not { } door) return Say($"    turn {turn}: the turned office has no front door");
                // With integer normals, StepX² + StepZ² == 1 allows only the four axis directions. The
                // dot product of (door - centre) with the normal must be positive for the door to
                // face out. For example, centre (10,10), door (10,21) and normal (0,1) give 11 >
                // 0. A door on the centre line with a sideways normal gives 0 and is refused.
                if (door.StepX * door.StepX + door.StepZ * door.StepZ != 1
                    || (door.X - standing.Footprint.CentreX) * door.StepX + (door.Z - standing.Footprint.CentreZ) * door.StepZ <= 0)
                    return Say($"    turn {turn}: the door at ({door.X},{door.Z}) faces ({door.StepX},{door.StepZ}), not out of the office {standing.Footprint}");
                // The squared distance is worked in long so the products cannot overflow int, and
                // it is compared exactly, with no square-root rounding between turns.
                long d = (long)(mark.Value.X - door.X) * (mark.Value.X - door.X) + (long)(mark.Value.Z - door.Z) * (mark.Value.Z - door.Z);
                // The first turn to get this far sets the distance, and every later turn must
                // match it exactly.
                if (distance is { } was && d != was)
                    return Say($"    turn {turn}: the drafter's spot is {d} (squared) from the door, at turn 0 it is {was}: the spot did not turn with the building");
                // The ??= leaves the first turn's value in place; later turns only compare against
                // it.
                distance ??= d;
            }
            // The square root is taken for the printed line only; the check itself stays on the
            // squared values.
            Console.WriteLine($"    (the office stood at all four turns; the drafter's spot is {System.Math.Sqrt(distance.Value):0.0} voxels from the front door at each)");
            return true;
        });

    /// <summary>THE DRAFTING TABLE is in the office the mayor bought (HR46, HR48, HR80): it is found INSIDE the footprint the
    /// planner stands, and is a bench of the DRAFTING kind with its own prompt, its own question and its own lock. E asks for the
    /// drafting table, and the table is SHUT until the drafter has been paid the lesson - the shut table says how to learn - and
    /// opens once he has, for exactly his price and at most once. Online the drafting table is shut while the overworld's land
    /// office is (PlayerPlans.ShutOnline), and at no other time</summary>
    private static int SpecialTable() => 0 + SpecialCheck(
        "THE DRAFTING TABLE IS IN THE OFFICE A MAYOR BOUGHT, AND E OPENS IT FOR THE LESSON (HR46, HR48, HR80): the office's design "
            + "furniture is found inside the planned building, the table is a bench of the DRAFTING kind within reach of standing at "
            + "it with the prompt DRAW A PLAN, E asks for the drafting table, it stays shut - SPEAK WITH A DRAFTER TO LEARN TO DRAFT - "
            + "until the drafter has been paid his lesson (exactly its price, once), opens after it; and online it is shut while the "
            + "land office is (PlayerPlans.ShutOnline)",
        () =>
        {
            SpecialTown town = SpecialRig();
            if (town == null) return Say("    FLOOR: " + _specialProblem);
            {
                string owned = town.EnsureBought();
                // EnsureBought answers null or empty when the office is bought; any other text is
                // why it could not be, and the test stops as a floor failure.
                if (owned != null && owned.Length > 0) return Say("    FLOOR: " + owned);
            }
            StructureFeature office = town.OfficeFeature();
            if (office == null) return Say("    the planner stands no office");

            BuildingDatabase db = new(Paths.Buildings);
            db.Load();
            BuildingFurniture furniture = new(town.World, db);
            // The point sits at the middle of the footprint's centre voxel (+0.5) and 2 above the
            // office's ground, and the furniture is searched around it.
            Vector3 around = new(office.Footprint.CentreX + 0.5f, office.GroundY + 2f, office.Footprint.CentreZ + 0.5f);
            var near = furniture.Near(around);
            var draftingTables = near.Where(p => Benches.KindOf(p.Asset) == BenchKind.Drafting
                                                  && office.Footprint.Contains((int)MathF.Floor(p.Position.X), (int)MathF.Floor(p.Position.Z))).ToList();
            // Exactly one drafting table must be inside the footprint. Tables near the office but
            // outside its lot do not count, and neither none nor two pass.
            if (draftingTables.Count != 1)
                return Say($"    {draftingTables.Count} drafting tables stand inside the office ({near.Count} pieces of furniture near it)");
            if (!Benches.Ready(BenchKind.Drafting)) return Say("    the drafting table does not open yet (Benches.Ready)");
            var table = draftingTables[0];

            // the table is in reach of the spot it stands on, and the keeper wraps BenchKind.Drafting the way he wraps any bench
            Player player = new() { Position = table.Position };
            // The keeper reads the same furniture search as above, so it sees the table the test
            // found.
            BenchKeeper keeper = new(() => furniture.Near(around).Select(p => (p.Asset, p.Position, p.Surface, p.Rotation)));
            if (keeper.Reachable(table.Position) is not ({ } reached, _) || reached != BenchKind.Drafting)
                return Say("    the table inside the office is not a bench of the drafting kind within reach");
            // The prompt is the bench's verb followed by two spaces and E.
            if (keeper.Prompt(player) != Benches.Verb(BenchKind.Drafting) + "  E")
                return Say("    the prompt at the table reads '" + keeper.Prompt(player) + "'");
            List<BenchKind> asked = new();
            // Every kind the keeper asks to open is recorded, so a single E must ask exactly once
            // and for Drafting alone.
            keeper.OpenRequested += asked.Add;
            if (!keeper.Interact(player) || asked.Count != 1 || asked[0] != BenchKind.Drafting)
                return Say("    E at the table does not ask for the drafting table");

            // the lesson, paid through the one counter the NPC dialogue uses, once
            if (Trainings.BenchOpen(BenchKind.Drafting, player))
                return Say("    the table opens for a player who was never taught to draft");
            if (Trainings.ShutMessage(BenchKind.Drafting) != "SPEAK WITH A DRAFTER TO LEARN TO DRAFT")
                return Say("    the shut table says '" + Trainings.ShutMessage(BenchKind.Drafting) + "'");
            TrainingOffer lesson = Trainings.OfferedBy("drafter", town.Tier).FirstOrDefault(o => o.Id == "learn_draft");
            if (lesson == null || lesson.Price != 2500) return Say("    the drafter of the village teaches no drafting lesson at its price");
            // The player is given exactly the price first, so a lesson that costs its price leaves
            // the purse at the count taken before the gift.
            int coins = player.Coins; player.GiveCoins(lesson.Price);
            if (Trainings.Teach(player, lesson, town.Tier) != Lesson.Taught || player.Coins != coins)
                return Say($"    the lesson was not bought for exactly {lesson.Price} ({player.Coins} left of {coins + lesson.Price})");
            if (!Trainings.BenchOpen(BenchKind.Drafting, player)) return Say("    the table stays shut for a player who has bought the lesson");
            // A second Teach must answer AlreadyKnown; Taught here would mean the lesson was sold
            // twice.
            if (Trainings.Teach(player, lesson, town.Tier) != Lesson.AlreadyKnown)
                return Say("    the lesson was sold twice");

            // online the table waits on the overworld's land office
            if (PlayerPlans.ShutOnline(true, false) is null || PlayerPlans.ShutOnline(true, true) is not null || PlayerPlans.ShutOnline(false, false) is not null)
                return Say("    the online table is not shut exactly while the land office is");

            Console.WriteLine($"    the table stands at {table.Position.X:0.0},{table.Position.Z:0.0}; the lesson costs {lesson.Price}");
            return true;
        });

    /// <summary>A SECOND OFFICE IS REFUSED, and no rule sells one (decisions R17, the placement order): a village that has one - its
    /// purchase on the book, or hand-placed by the Gamemaker in its layout - is told THE VILLAGE HAS ONE ALREADY by the Offices'
    /// catalogue, by the structure's placement rules at a spot where their geometry is fine, and by the
    /// village's own edit - Judge and Commit both: a refusal, no coin, nothing filed, the world not told it moved</summary>
    private static int SpecialSecond() => 0 + SpecialCheck(
        "A SECOND OFFICE IS REFUSED (decisions R17): a village that has one - bought, or hand-placed by the Gamemaker in its layout - is "
            + "told THE VILLAGE HAS ONE ALREADY by the catalogue, by the placement rules at a spot where the geometry is fine, and by the door "
            + "(Judge and Commit both), which takes no coin, files nothing and tells the world nothing",
        () =>
        {
            SpecialTown town = SpecialRig();
            if (town == null) return Say("    FLOOR: " + _specialProblem);
            {
                string owned = town.EnsureBought();
                if (owned != null && owned.Length > 0) return Say("    FLOOR: " + owned);
            }
            string office = SpecialOffice;
            // The second office's spot comes from the one already bought, so the two do not
            // overlap and only the one-per-village rule can refuse it.
            SettlementLayoutBuilding second = SpecialSecondSpot(town, town.Bought);
            if (second == null) return Say("    FLOOR: no spot for a second office that the first does not take");
            OfferedBuilding row = VillageCatalogue.Offered(town.Site, town.Tier, town.Effective).First(r => r.Structure == office);
            if (row.Buyable || row.Reason != "THE VILLAGE HAS ONE ALREADY")
                return Say($"    the desk's row for a second office reads '{row.Reason ?? "live"}'");
            // CanAdd runs against the effective layout, so the bought office counts towards the
            // limit.
            if (VillagePlacement.CanAdd(town.Site, town.Effective, town.Base, town.Tier, office, second.X, second.Z, second.Rotation, town.Generator) != "THE VILLAGE HAS ONE ALREADY")
                return Say($"    a second office at a legal spot is refused with '{VillagePlacement.CanAdd(town.Site, town.Effective, town.Base, town.Tier, office, second.X, second.Z, second.Rotation, town.Generator)}'");

            VillageEdit draft = town.Plan(l => l.Buildings.Add(second));
            // The snapshot is taken before both Judge and Commit, so a change made by either one
            // shows against it.
            string moved = town.Snapshot();
            MayorResult judged = town.Office.Judge(town.X, town.Z, draft);
            // Commit is given the current revision, so the refusal cannot come from a stale
            // revision. The line must still be the one-office refusal.
            MayorResult committed = town.Office.Commit(town.X, town.Z, draft, town.Revision);
            if (judged.Ok || judged.Outcome != MayorOutcome.Refused || judged.Line != "THE VILLAGE HAS ONE ALREADY")
                return Say($"    judged a second office: {judged.Outcome} '{judged.Line}'");
            if (committed.Ok || committed.Outcome != MayorOutcome.Refused || committed.Line != "THE VILLAGE HAS ONE ALREADY" || committed.Spent != 0)
                return Say($"    committed a second office: {committed.Outcome} '{committed.Line}' {committed.Spent} coin");
            if (town.Snapshot() != moved) return Say("    a refused second office moved the purse, the town, the standing or the world");

            // a hand-placed office the purchases book does not know of: the layout alone holds the village
            SettlementLayout hand = town.Base.Copy();
            // The office is added to the copy only and never to the purchases book, so any refusal
            // below must come from the layout alone.
            hand.Buildings.Add(SpecialB(office, 0, 0, 0));
            OfferedBuilding held = VillageCatalogue.Offered(town.Site, town.Tier, hand).First(r => r.Structure == office);
            if (held.Reason != "THE VILLAGE HAS ONE ALREADY") return Say("    a layout that lists an office offers another");
            // DryLand stands in for the town's generator here, so the refusal does not rest on the
            // village's own land.
            return VillagePlacement.CanAdd(town.Site, hand, hand, town.Tier, office, second.X, second.Z, second.Rotation, new MayorIntegrationSelfTest.DryLand()) == "THE VILLAGE HAS ONE ALREADY"
                || Say("    the placement rules sell a second office to a village whose layout lists one");
        });

    /// <summary>TAKING THE OFFICE THE MAYOR BOUGHT DOWN TAKES ITS PEOPLE AWAY WITH IT, and answers for it: the removal is
    /// judged at nothing and filed as the next revision, and the high-water mark is not lowered; the village is exactly as it was
    /// drawn - the engine's plan of it unchanged from the one before the purchase, the file empty, the swap the one
    /// state->state transaction with one building gone and nothing come or moved - no drafter is stood again with the rest of
    /// the spawn set and the table is not in the lot where the office stood; the building tax counts what it counted before
    /// the purchase; and putting the same office up again pays the office's own price once more, comes up with its table and
    /// its drafter again, and only the price is charged - no reputation a second time (decisions R18, R20, R53)</summary>
    private static int SpecialRemoval() => 0 + SpecialCheck(
        "TAKING THE OFFICE THE MAYOR BOUGHT DOWN TAKES THE DRAFTER AND THE TABLE AWAY, FREE, WITH NO REFUND AND NO REPUTATION - AND PUTTING IT BACK COSTS THE "
            + "PRICE AGAIN AND EARNS NOTHING (decisions R18, R20, R53): the commit is judged at nothing, files the next revision with the high-water mark where "
            + "it was and nothing left of the edit, the village is exactly as it was drawn (the engine's plan equals the one before the purchase), no drafter "
            + "stands in the village stood again, no drafting table is found where it was, the tax counts the buildings it counted before the purchase - and "
            + "the same office put up again pays the special price a second time, the table and the drafter come back, and the reputation is not paid twice",
        () =>
        {
            SpecialTown town = SpecialRig();
            if (town == null) return Say("    FLOOR: " + _specialProblem);
            {
                string bought = town.EnsureBought();
                if (bought != null && bought.Length > 0) return Say("    FLOOR: " + bought);
            }
            _ = SpecialOffice;
            MayorBook off = MayorBook.Current;
            var bought0 = town.Bought;
            StructureFeature feature = town.OfficeFeature();
            if (feature == null) return Say("    FLOOR: the planner stands no office to take down");
            var were = feature.Footprint;
            int groundY = feature.GroundY;
            if (!SpecialTableStands(town, were, groundY)) return Say("    FLOOR: the table does not stand in the office before it is taken down");
            int coins = town.Player.Coins;
            int standing = town.Boards.ReputationAt(town.X, town.Z);
            int committed = town.Revision;
            // The mark is copied before the removal, so the checks after the removal and after the
            // put-back compare against the value from before.
            TownHighWater buried = town.Keeper.Town(town.X, town.Z).HighWater.Copy();

            // the purchase walked away: the same answer the mayor's desk gives for a standing office at nothing, and commit takes it
            MayorResult judged = town.Office.Judge(town.X, town.Z, town.Plan(l => SpecialWithoutOffice(l, bought0)));
            if (!judged.Ok || judged.Spent != 0 || judged.Reputation != 0)
                return Say($"    taking the office down is judged {judged.Outcome} '{judged.Line}' at {judged.Spent} coin and +{judged.Reputation}");
            // Heard is emptied so that it holds only what this commit tells.
            town.Heard.Clear();
            // The revision read before the removal is passed in, and the filed revision must be
            // exactly one past it.
            MayorResult done = town.Office.Commit(town.X, town.Z, town.Plan(l => SpecialWithoutOffice(l, bought0)), committed);
            if (!done.Ok || done.Spent != 0 || done.Reputation != 0 || done.Revision != committed + 1)
                return Say($"    taking the office down: {done.Outcome} '{done.Line}' {done.Spent} coin, +{done.Reputation}, revision {done.Revision}");
            if (town.Player.Coins != coins || town.Boards.ReputationAt(town.X, town.Z) != standing)
                return Say($"    taking the office down moved the purse ({coins} -> {town.Player.Coins}) or the standing ({standing} -> {town.Boards.ReputationAt(town.X, town.Z)})");
            if (!TownHighWater.Same(town.Keeper.Town(town.X, town.Z).HighWater, buried))
                return Say("    taking the office down lowered the high-water mark");

            // the village that was drawn: the office is gone, and the engine's plan of it is the one the Well's layout is
            if (town.Stands(bought0) || town.OfficeFeature() != null)
                return Say("    the planner still stands the office");
            VillageSwap swap = town.LastSwap;
            // The removal must be a single swap with one building gone and nothing come or moved.
            if (swap == null || swap.Gone.Count != 1 || swap.Came.Count != 0 || swap.Moved.Count != 0)
                return Say($"    the engine's swap: {town.LastSwap?.Gone.Count} gone, {town.LastSwap?.Came.Count} come, {town.LastSwap?.Moved.Count} moved");
            // A null edit means the village is exactly the layout it was drawn with.
            if (town.Keeper.Town(town.X, town.Z).Edit != null)
                return Say("    the edit filed after the office went is not empty: the village is not as it was drawn");
            if (town.Buildings() != town.BuildingsBeforeBuy)
                return Say("    the engine's plan of the village is not the one it stood before the purchase");

            // the people of it are the people of its layout: the drafter is gone, and the spawn set does not bring him back
            if (town.Spawner.For(town.Site).Any(v => v.TypeId == "drafter"))
                return Say("    a drafter stands in a village with no office");
            // The villagers are cleared before Populate, so a drafter from before the removal
            // cannot survive into the recount.
            town.Villagers.Clear();
            town.Spawner.Populate(town.Well, town.Villagers);
            if (SpecialHas(town, "drafter")) return Say("    the village stood again after the office went still has its drafter");
            if (SpecialTableStands(town, were, groundY)) return Say("    the drafting table stands in the lot the office left");
            if (VillageBuildings.Count(town.Effective, town.Tier) != town.CountBeforeBuy)
                return Say($"    the tax counts {VillageBuildings.Count(town.Effective, town.Tier)} buildings after the office went, {town.CountBeforeBuy} before it came");

            // put it back: the price again, the mark and the standing untouched
            coins = town.Player.Coins;
            // The put-back commits against the revision filed by the removal.
            MayorResult restored = town.Office.Commit(town.X, town.Z, town.Plan(l => SpecialPutBack(l, bought0)), town.Revision);
            // The line must not mention REPUTATION, so a reward shown to the player counts as a
            // fault even when Reputation reads 0.
            if (!restored.Ok || restored.Spent != off.SpecialPrice || restored.Reputation != 0 || restored.Line.Contains("REPUTATION", StringComparison.Ordinal))
                return Say($"    putting the office back: {restored.Outcome} '{restored.Line}' {restored.Spent} coin, +{restored.Reputation}");
            if (town.Player.Coins != coins - off.SpecialPrice || town.Boards.ReputationAt(town.X, town.Z) != standing)
                return Say("    the put-back was not paid for, or paid a reward");
            if (!TownHighWater.Same(town.Keeper.Town(town.X, town.Z).HighWater, buried))
                return Say("    the mark moved when the office was put back");
            if (!town.Stands(bought0) || town.OfficeFeature() == null || !SpecialTableStands(town, were, groundY))
                return Say("    the office put back does not stand again with its table");
            // The villagers are cleared and stood again, so the drafter has to come from the
            // restored office.
            town.Villagers.Clear();
            town.Spawner.Populate(town.Well, town.Villagers);
            return SpecialHas(town, "drafter") || Say("    the drafter did not come back with the office");
        });

    /// <summary>The layout with the office the mayor bought taken out of it: every building of its
    /// structure standing on its spot.</summary>
    private static void SpecialWithoutOffice(SettlementLayout layout, SettlementLayoutBuilding bought) =>
        layout.Buildings.RemoveAll(b => b.Structure == bought.Structure && b.X == bought.X && b.Z == bought.Z);

    /// <summary>The layout with the office the mayor bought put back on its spot, turned as it was.</summary>
    private static void SpecialPutBack(SettlementLayout layout, SettlementLayoutBuilding bought) =>
        layout.Buildings.Add(bought.Copy());
}
