/*
 * Checks the village placement rules as pure questions about rectangles, gates and layouts, with
 * no terrain involved. RunPlacement passes hand-built hamlets, copies of them and every shipped
 * SettlementLayout to VillagePlacement.CanAdd, Conflict, PushesRim, CanRemove and CanMoveBalloon.
 * It compares each answer with the exact refusal string the rule should give, or with null for
 * acceptance. Each rule is one Check whose lambda returns true when every case agrees, or what Say
 * gives back at the first mismatch. Each lambda builds its own Hamlet() and makes variations on
 * Copy(), so the untouched layout can still be passed as the base when a building is put back.
 */
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Body = Belnozo.World.Features.VillagePlacement.Body;
namespace Belnozo.Core;

/// <summary>
/// THE MAYOR'S RULES, checked without a terrain. Village placement is a pure question about footprint rectangles and
/// gates (VillagePlacement), so its rules can be asked of the Gamemaker's own layouts and of hand-made hamlets: every
/// building of every shipped layout can be put back, a stall is refused once the village has one, and the walls and
/// roads of the base layout are honoured to the voxel.
/// </summary>
public static partial class MayorRulesSelfTest
{
    /// <summary>
    /// Adds up what Check returns for each rule into f and returns the total, so the caller gets
    /// one number for the whole placement suite.
    /// </summary>
    private static int RunPlacement()
    {
        int f = 0;
        f += Check("CanAdd ACCEPTS what the planner will stand: a home, a church, a trade and a stall set down in free ground - each of the four street homes and each building the desk offers can be put somewhere in the hamlet, and a clean spot answers yes for the garage and the wright's stall at the tier that has a wright", () =>
        {
            // WrightTier and the tier-gated specials read global ring and tier state. Resetting it
            // here, and again in the finally, keeps this check's answers from depending on, or
            // leaking into, any other check.
            WorldRings.Reset(); VillageTiers.Clear();
            try
            {
                var hamlet = Hamlet();
                // The loop never adds an accepted building to hamlet, so each one is judged
                // against the same untouched layout. That is why the church and the cooking stall
                // can share (-30,85), and why the armorer can reuse the small cottage's spot
                // turned once.
                foreach (var (structure, x, z, rot) in new (string, int, int, int)[]{("cottage_small",-75,-80,0),("cottage_wide",85,70,0),("house_tall",-90,70,0),
                    ("house_gable",30,100,0),("church",-30,85,0),("carpenter",85,-70,0),("armorer",-75,-80,1),
                    ("merchant_stall_munitions",85,-80,0),("merchant_stall_cooking",-30,85,0)})
                {
                    var why = Add(hamlet, structure, x, z, rot);
                    if (why is not null) return Say($"    {structure} at ({x},{z}) turned {rot}: {why}");
                }
                // WrightTier falls back to 3 when the catalogue gives none. The specials are the
                // SpecialNames that NeedsAWright plus merchant_stall_vehicles. Each is asked for
                // at one fixed spot at exactly that tier, where it must be accepted.
                int tier = VillageCatalogue.WrightTier() ?? 3;
                foreach (string special in VillageCatalogue.SpecialNames.Where(VillageCatalogue.NeedsAWright).Append("merchant_stall_vehicles"))
                {
                    var why = Add(hamlet, special, -40, 95, 0, tier);
                    if (why is not null) return Say($"    {special} at tier {tier}: {why}");
                }
                // Every building the mayor may be asked for, put somewhere in the hamlet by hand.
                foreach (var offered in VillageCatalogue.Offered(SiteAt(0, 0, Radius), 5, hamlet).Where(r => r.Buyable))
                {
                    bool fits = false;
                    // The search covers a 13 by 13 grid from -120 to 120 in steps of 20, with all
                    // four turns, which is up to 676 tries per building. The !fits in every loop
                    // condition stops all three loops at the first acceptance.
                    for (int x = -120; x <= 120 && !fits; x += 20) for (int z = -120; z <= 120 && !fits; z += 20)
                        for (int turn = 0; turn < 4 && !fits; turn++)
                            fits = Add(hamlet, offered.Structure, x, z, turn, 5) is null;
                    if (!fits) return Say($"    {offered.Structure} fits nowhere in the hamlet");
                }
                return true;
            }
            finally { WorldRings.Reset(); VillageTiers.Clear(); }
        });
        f += Check("CanAdd REFUSES what is not for sale: a name the library has not got, the hall, scenery (a lamp post, the well, a tower, the armoury, a farm piece), a point of interest (a ruin, a bandit's watchtower, a mine's headframe), the farmstead's farmhouse (a farm piece, priced or not) - and a turn that is not a quarter turn, whatever the number", () =>
        {
            var hamlet = Hamlet();
            // Names are matched exactly. The empty string, an upper-case spelling and a name with
            // a leading space must all answer NO SUCH BUILDING, just like an unknown name. Add is
            // called a second time only to word the failure message.
            foreach (var name in new[] { "no_such_building_here", "", "COTTAGE_SMALL", " cottage_small" })
                if (!Is(Add(hamlet, name, -75, -80, 0), "NO SUCH BUILDING"))
                    return Say($"    '{name}': {Said(Add(hamlet, name, -75, -80, 0))}");
            // A missing name, village, base or ground must each come back as NO SUCH BUILDING
            // rather than throwing. The direct CanAdd calls put the null in the village, base and
            // ground argument slots in turn.
            if (!Is(Add(hamlet, null, -75, -80, 0), "NO SUCH BUILDING")) return Say("    a null name is something");
            if (!Is(VillagePlacement.CanAdd(SiteAt(0, 0, Radius), null, hamlet, 1, "cottage_small", 0, 0, 0, new Flat(100, 0), null), "NO SUCH BUILDING")) return Say("    a null village is something");
            if (!Is(VillagePlacement.CanAdd(SiteAt(0, 0, Radius), hamlet, null, 1, "cottage_small", 0, 0, 0, new Flat(100, 0), null), "NO SUCH BUILDING")) return Say("    a null base is something");
            if (!Is(VillagePlacement.CanAdd(SiteAt(0, 0, Radius), hamlet, hamlet, 1, "cottage_small", 0, 0, 0, null, null), "NO SUCH BUILDING")) return Say("    no ground is something");
            // The hamlet already has its hall, so town_hall must get its own refusal and not the
            // one-of-a-kind answer.
            if (!Is(Add(hamlet, "town_hall", -75, -80, 0), "THE TOWN HALL CANNOT BE ADDED")) return Say("    a second hall: " + Said(Add(hamlet, "town_hall", -75, -80, 0)));
            // Scenery and point-of-interest names are tested only when StructureLibrary has them.
            // A library without one of these skips that name instead of failing on NO SUCH
            // BUILDING.
            foreach (var scenery in new[] { "lamp_post","well","corner_tower","armoury","farm_windmill","farm_lantern_post","castle_wall_tower","brazier" })
                if (StructureLibrary.Find(scenery) is not null && !Is(Add(hamlet, scenery, -75, -80, 0), "THAT BUILDING IS NOT FOR SALE"))
                    return Say($"    {scenery}: {Said(Add(hamlet, scenery, -75, -80, 0))}");
            foreach (var poi in new[] { "ruined_church","bandit_watchtower","mine_headframe","abandoned_barracks","poi_fisher_hut","logging_sawmill" })
                if (StructureLibrary.Find(poi) is not null && !Is(Add(hamlet, poi, -75, -80, 0), "THAT BUILDING IS NOT FOR SALE"))
                    return Say($"    {poi}: {Said(Add(hamlet, poi, -75, -80, 0))}");
            if (StructureLibrary.Find("farm_farmhouse") is not null
                && !Is(Add(hamlet, "farm_farmhouse", -75, -80, 0), "THAT BUILDING IS NOT FOR SALE"))
                return Say("    the farmhouse: " + Said(Add(hamlet, "farm_farmhouse", -75, -80, 0)));
            // Only 0 to 3 count as turns. The value 4 is refused, as are 5, -1 and both int
            // extremes. This shows the turn is not reduced modulo four before it is judged.
            foreach (int turn in new[] { -1, 4, 5, 100, int.MinValue, int.MaxValue })
                if (!Is(Add(hamlet, "cottage_small", -75, -80, turn), "THAT TURN IS NOT ONE"))
                    return Say($"    turn {turn}: {Said(Add(hamlet, "cottage_small", -75, -80, turn))}");
            // Positions far out on either axis, up to int.MinValue and int.MaxValue - 3, must give
            // TOO FAR FROM THE WELL. Footprint arithmetic near the int limits must therefore still
            // land on that answer and on no other.
            foreach (int x in new[] { 300, -300, int.MaxValue, int.MinValue, int.MaxValue - 3 })
            {
                if (!Is(Add(hamlet, "cottage_small", x, 0, 0), "TOO FAR FROM THE WELL"))
                    return Say($"    x = {x}: {Said(Add(hamlet, "cottage_small", x, 0, 0))}");
                if (!Is(Add(hamlet, "cottage_small", 0, x, 0), "TOO FAR FROM THE WELL"))
                    return Say($"    z = {x}: {Said(Add(hamlet, "cottage_small", 0, x, 0))}");
            }
            return true;
        });
        f += Check("CanAdd keeps a stall or a trade to ONE: a second of a kind the village has is refused (a trade put up in the same request is counted too), put up after the first is taken away it is allowed, homes can be bought again and again; and the garage and the wright's stall are refused below the tier a wright appears at (the planner drops the garage there, the stall would stand empty) and allowed from it", () =>
        {
            WorldRings.Reset(); VillageTiers.Clear();
            try
            {
                var hamlet = Hamlet();
                int tier = VillageCatalogue.WrightTier() ?? 3;
                // The hamlet already holds a blacksmith and a weapons stall, so a second of either
                // must be refused wherever it is put.
                foreach (var one in new[] { "blacksmith", "merchant_stall_weapons" })
                    if (!Is(Add(hamlet, one, -75, -80, 0), "THE VILLAGE HAS ONE ALREADY"))
                        return Say($"    a second {one}: {Said(Add(hamlet, one, -75, -80, 0))}");
                // taken drops the blacksmith while hamlet is passed as the base. The one-of-a-kind
                // count therefore follows the village as it stands now, and a blacksmith at a new
                // spot, (85,-70), is allowed once the old one is gone.
                var taken = hamlet.Copy();
                taken.Buildings.RemoveAll(b => b.Structure == "blacksmith");
                if (Add(taken, "blacksmith", 85, -70, 0, 1, null, null, null, hamlet) is { } both)
                    return Say($"    a blacksmith put up after the old one was taken away: {both}");
                // church holds a church added by hand to the copy, so a second church elsewhere
                // must be refused. Buildings added in the same request count toward the kind.
                var church = hamlet.Copy(); church.Buildings.Add(B("church",-30,85,0));
                if (!Is(Add(church, "church", 85, -80, 0), "THE VILLAGE HAS ONE ALREADY"))
                    return Say("    a second church is allowed");
                // Homes are not one of a kind. Each cottage_wide is added to many after it passes,
                // so the later ones are judged with the earlier ones standing. The three spots are
                // at least 140 apart, well past the 40-voxel twin distance.
                var many = hamlet.Copy();
                foreach (var (x, z) in new[] { (85, 70), (-85, 70), (85, -70) })
                {
                    if (Add(many, "cottage_wide", x, z, 0) is { } h)
                        return Say($"    a home bought again at ({x},{z}): {h}");
                    many.Buildings.Add(B("cottage_wide",x,z,0));
                }
                // For each tier from 1 to 5, RingGear.WrightAppears(t) picks the expectation.
                // Where a wright appears, the special must be accepted; elsewhere it must be
                // refused with NEEDS VILLAGE TIER naming the tier WrightTier gave, or 3.
                for (int t = 1; t <= 5; t++)
                    foreach (var special in VillageCatalogue.SpecialNames.Where(VillageCatalogue.NeedsAWright).Append("merchant_stall_vehicles"))
                    {
                        var why = Add(hamlet, special, -40, 95, 0, t);
                        var wright = Belnozo.Items.RingGear.WrightAppears(t);
                        if (wright ? why is not null : !Is(why, $"NEEDS VILLAGE TIER {tier}"))
                            return Say($"    {special} at tier {t}: {Said(why)} (a wright appears at tier {tier})");
                    }
                return true;
            }
            finally { WorldRings.Reset(); VillageTiers.Clear(); }
        });
        f += Check("CanAdd refuses what the planner would DROP: a building whose footprint touches water - a river a single column wide that the planner's nine samples would slip between (stride one), the sea - and not one beside the water; a building taken away and put back in water is refused too, being the planner's own refusal", () =>
        {
            var hamlet = Hamlet();
            // Streams marks water by a predicate on (x, z). Here the water is the single column x
            // = -78, which runs under a cottage_small at (-75,-80). The refusal expected here
            // means every column the footprint covers must be looked at, not a handful of samples.
            var river = new Streams((x, _) => x == -78);
            if (!Is(Add(hamlet, "cottage_small", -75, -80, 0, 1, river), "THERE IS WATER IN THE WAY"))
                return Say("    a river a column wide: " + Said(Add(hamlet, "cottage_small", -75, -80, 0, 1, river)));
            // Water at x = -84 and at x = -66, just outside the footprint on both sides, must not
            // refuse it. Together with the far-corner case below, this pins the footprint's last
            // column of larger x at -67 and its other edge east of -84.
            var beside = new Streams((x, _) => x == -84 || x == -66);
            if (Add(hamlet, "cottage_small", -75, -80, 0, 1, beside) is { } dry)
                return Say("    a river beside the footprint: " + dry);
            // The test expects Flat(5, 10) to read as sea, so the whole placement is refused for
            // water.
            if (!Is(Add(hamlet, "cottage_small", -75, -80, 0, 1, new Flat(5, 10)), "THERE IS WATER IN THE WAY"))
                return Say("    the sea is not water");
            var corner = new Streams((x, z) => x == -67 && z == -69);
            if (!Is(Add(hamlet, "cottage_small", -75, -80, 0, 1, corner), "THERE IS WATER IN THE WAY"))
                return Say("    a river on the footprint's far corner is not water");
            // A building already WHERE it is may stand (the mayor put it back); the same building in the water is refused.
            var wet = new Streams((x, _) => x == -70);
            var without = hamlet.Copy(); without.Buildings.RemoveAll(b => b.Structure == "house_tall");
            if (!Is(Add(without, "house_tall", -60, 25, 2, 1, wet, null, null, hamlet), "THERE IS WATER IN THE WAY"))
                return Say("    a house put back in the river: " + Said(Add(without, "house_tall", -60, 25, 2, 1, wet, null, null, hamlet)));
            if (Add(without, "house_tall", -60, 25, 2, 1, null, null, null, hamlet) is { } putBack)
                return Say("    the same house put back on dry ground: " + putBack);
            return true;
        });
        f += Check("CanAdd KEEPS CLEAR of what stands: the elbow room (footprint and two) of every other building and of the well, the doorstep and its landing columns round every other building's door (a neighbour's floor is set from the land at its door), its own doorstep clear of the others - to the voxel - and a building stacked on one the base drew is no put-back", () =>
        {
            var hamlet = Hamlet(); var site = SiteAt(0, 0, Radius);
            // The elbow room: the footprint and two.
            if (!Is(Add(hamlet, "cottage_wide", 60, 20, 0), "TOO CLOSE TO ANOTHER BUILDING"))
                return Say("    on top of the cottage: " + Said(Add(hamlet, "cottage_wide", 60, 20, 0)));
            if (!Is(Add(hamlet, "cottage_small", 60, 20, 0), "TOO CLOSE TO ANOTHER BUILDING"))
                return Say("    a second cottage_small on the first: " + Said(Add(hamlet, "cottage_small", 60, 20, 0)));
            // At x 80 the gable's elbow room touches a neighbour's without overlapping, and it
            // stands. At 79 it overlaps by one column and is refused, which pins the elbow-room
            // rule to the voxel.
            if (Add(hamlet, "house_gable", 80, -35, 0) is { } close)
                return Say("    elbow room touching, not overlapping: " + close);
            if (!Is(Add(hamlet, "house_gable", 79, -35, 0), "TOO CLOSE TO ANOTHER BUILDING"))
                return Say("    elbow room overlapping by a column: " + Said(Add(hamlet, "house_gable", 79, -35, 0)));
            // The well's elbow room is measured to its edge too.
            var bare = hamlet.Copy(); bare.Buildings.RemoveAll(b => b.Structure == "lamp_post"); bare.Roads.RemoveAll(c => c.Z > 1);
            if (!Is(Add(bare, "cottage_small", 0, 14, 0), "TOO CLOSE TO ANOTHER BUILDING"))
                return Say("    on the well's elbow room: " + Said(Add(bare, "cottage_small", 0, 14, 0)));
            if (Add(bare, "cottage_small", 0, 24, 0) is { } past)
                return Say("    clear of the well: " + past);
            // The doorstep and the ground it grades: a room on the graded ground blocks the doorway.
            var rectsOf = Rects(site, "cottage_small", 60, 20, 0);
            if (rectsOf.Doorstep is not { } doorstep)
                return Say("    FLOOR: the cottage has no front door");
            if (doorstep != new RectI(68, 18, 70, 20))
                return Say($"    the cottage's doorstep is ({doorstep.MinX},{doorstep.MinZ})..({doorstep.MaxX},{doorstep.MaxZ}), not (68,18)..(70,20)");
            var turnedDoorstep = Rects(site, "cottage_small", 60, 20, 1).Doorstep;
            if (turnedDoorstep is not { } turned || turned != new RectI(60, 28, 62, 30))
                return Say($"    the cottage turned a quarter has its doorstep at {turnedDoorstep}, not (60,28)..(62,30)");
            // A stall has no door, so its Doorstep must be null and it never grades any ground.
            if (Rects(site, "merchant_stall_weapons", 0, 0, 0).Doorstep is not null)
                return Say("    a stall has a doorstep");
            // The graded ground is the doorstep grown by six on each side: x 68..70 becomes
            // 62..76, and z 18..20 becomes 12..26.
            var grading = doorstep.Expanded(6);
            int overDoor = 0, overlap = 0, empty = 0;
            // The walk moves a house_gable one column at a time from x 70 to 125 on z 20 and
            // predicts each answer from the rectangles alone. A room over the cottage's room means
            // crowded; otherwise a room over the graded ground means a blocked doorway. Otherwise
            // neither reason may appear, though other reasons such as a gate are tolerated.
            for (int offset = 70; offset <= 125; offset++)
            {
                var moved = Rects(site, "house_gable", offset, 20, 0);
                var why = Add(hamlet, "house_gable", offset, 20, 0);
                var expected = moved.Room.Overlaps(rectsOf.Room) ? "TOO CLOSE TO ANOTHER BUILDING"
                    : moved.Room.Overlaps(grading) ? "THAT WOULD BLOCK A DOORWAY" : null;
                if (expected is not null ? !Is(why, expected) : why is "TOO CLOSE TO ANOTHER BUILDING" or "THAT WOULD BLOCK A DOORWAY")
                    return Say($"    a house at ({offset},20): {Said(why)}, expected {Said(expected)} (its room x {moved.Room.MinX}..{moved.Room.MaxX}, the cottage's doorstep x {doorstep.MinX}..{doorstep.MaxX}, the ground it grades x {grading.MinX}..{grading.MaxX})");
                if (why == "TOO CLOSE TO ANOTHER BUILDING") overlap++;
                else if (why == "THAT WOULD BLOCK A DOORWAY") overDoor++;
                else if (why is null) empty++;
            }
            // The walk must meet all three outcomes at least once. If the geometry shifted so that
            // one never happened, the comparison above would be testing nothing, and this floor
            // reports it.
            if (overDoor == 0 || overlap == 0 || empty == 0)
                return Say($"    FLOOR: the walk east of the cottage met {overlap} crowded, {overDoor} blocked doorways, {empty} free");
            // At x 36 the gable's room ends at x 49 and the cottage's room begins at x 50, edge to
            // edge. That placement must be accepted, so rooms that meet without sharing a column
            // do not conflict.
            var turned_ = Rects(site, "house_gable", 36, 20, 0);
            if (turned_.Room.MaxX != 49 || rectsOf.Room.MinX != 50)
                return Say($"    FLOOR: the geometry moved (room to {turned_.Room.MaxX}, the cottage's room from {rectsOf.Room.MinX})");
            var touching = Add(hamlet, "house_gable", 36, 20, 0);
            return touching == null || Say("    a house with its room touching the cottage's back: " + touching);
        });
        f += Check("The ELBOW ROOM RULES one by one, with the rectangles set by hand (every shipped house sets its door back from its wall, so its doorstep lies inside its own room and the walk above meets only the room rules; a door flush with its wall - a future design's - puts the doorstep a column past the room): rooms overlapping; a room on the ground a doorstep grades; a doorstep run into a neighbour's room; the ground it grades on a neighbour's landing; and a deeded neighbour's yard, which answers OWNED", () =>
        {
            // The neighbours: a home with its doorstep out east, and the same home deeded, its yard round it.
            var existing = new Body { Room = new RectI(-2, -2, 12, 12), Doorstep = new RectI(13, 4, 15, 6), Deeded = false, Yard = null };
            var deeded = new Body { Room = new RectI(-2, -2, 12, 12), Doorstep = null, Deeded = true, Yard = new RectI(-6, -6, 25, 16) };
            // Worked through the table: a room at x 22..40 begins one past 21 and passes, while
            // one at 16..30 lands on the graded ground. A doorstep at x 12..14 meets the room
            // ending at 12, but one at 13..15 does not. A doorstep at 21..23 grades 15..29, which
            // reaches the landing at 15; one at 22..24 grades 16..30 and misses it. In the deeded
            // yard, a room or graded ground gives the OWNED reason, and the same yard unowned
            // gives none.
            foreach (var (what, make, other, want) in new (string What, Body Make, Body Other, string? Want)[]{
                ("rooms overlapping", new Body { Room = new RectI(10, 0, 30, 10) }, existing, "TOO CLOSE TO ANOTHER BUILDING"),
                ("a room one column past the ground the doorstep grades", new Body { Room = new RectI(22, -2, 40, 12) }, existing, null),
                ("a room on the ground the neighbour's doorstep grades (x 7..21)", new Body { Room = new RectI(16, -2, 30, 12) }, existing, "THAT WOULD BLOCK A DOORWAY"),
                ("a doorstep run into the neighbour's room", new Body { Room = new RectI(30, -2, 50, 12), Doorstep = new RectI(12, 3, 14, 5) }, new Body { Room = new RectI(-2, -2, 12, 12) }, "THAT WOULD BLOCK A DOORWAY"),
                ("a doorstep a column short of the neighbour's room", new Body { Room = new RectI(30, -2, 50, 12), Doorstep = new RectI(13, 3, 15, 5) }, new Body { Room = new RectI(-2, -2, 12, 12) }, null),
                ("the ground its doorstep grades on a neighbour's landing", new Body { Room = new RectI(22, -2, 40, 12), Doorstep = new RectI(21, 4, 23, 6) }, new Body { Room = new RectI(-2, -2, 12, 12), Doorstep = new RectI(13, 4, 15, 6) }, "THAT WOULD BLOCK A DOORWAY"),
                ("the ground its doorstep grades a column short of the landing", new Body { Room = new RectI(22, -2, 40, 12), Doorstep = new RectI(22, 4, 24, 6) }, new Body { Room = new RectI(-2, -2, 12, 12), Doorstep = new RectI(13, 4, 15, 6) }, null),
                ("a room in a deeded neighbour's yard", new Body { Room = new RectI(13, 0, 30, 10) }, deeded, "TOO CLOSE TO A HOME SOMEONE OWNS"),
                ("a room in the same yard of a neighbour nobody owns", new Body { Room = new RectI(13, 0, 30, 10) }, new Body { Room = new RectI(-2, -2, 12, 12), Doorstep = null, Deeded = false, Yard = new RectI(-6, -6, 25, 16) }, null),
                ("the ground its doorstep grades in a deeded neighbour's yard", new Body { Room = new RectI(30, -2, 50, 12), Doorstep = new RectI(28, 0, 30, 2) }, deeded, "TOO CLOSE TO A HOME SOMEONE OWNS"),
                ("a deeded neighbour's room overlapped", new Body { Room = new RectI(10, 0, 30, 10) }, deeded, "TOO CLOSE TO A HOME SOMEONE OWNS"),
                ("a room clear of a deeded neighbour", new Body { Room = new RectI(40, -2, 60, 12) }, deeded, null)})
            {
                // Conflict takes the new body first and the standing one second. The answer is
                // compared by string equality, so an expected null must come back as exactly null.
                var got = VillagePlacement.Conflict(make, other);
                if (got != want)
                    return Say($"    {what}: {Said(got)}, not {Said(want)}");
            }
            return true;
        });
        f += Check("CanAdd keeps SIXTEEN voxels from a gate and EIGHT from the balloon, a castle wall and its towers, and off the farm plots - each to the voxel (the gap from its elbow room: 16 stands, 15 does not; 8 stands, 7 does not)", () =>
        {
            var hamlet = Hamlet();
            // The gateways: sixteen from a gate stands, fifteen does not.
            if (Add(hamlet, "cottage_small", 111, 10, 1) is { } sixteen)
                return Say("    sixteen from the gate: " + sixteen);
            if (!Is(Add(hamlet, "cottage_small", 112, 10, 1), "TOO CLOSE TO A GATE"))
                return Say("    fifteen from the gate: " + Said(Add(hamlet, "cottage_small", 112, 10, 1)));
            if (!Is(Add(hamlet, "cottage_small", 115, 0, 0), "TOO CLOSE TO A GATE"))
                return Say("    fifteen from the gate, on its road: " + Said(Add(hamlet, "cottage_small", 115, 0, 0)));
            if (!Is(Add(hamlet, "cottage_small", 122, 0, 0), "TOO CLOSE TO A GATE"))
                return Say("    beside the gate");
            // The balloon: eight stands, seven does not.
            if (Add(hamlet, "cottage_small", -100, 61, 0) is { } eight)
                return Say("    eight from the balloon: " + eight);
            if (!Is(Add(hamlet, "cottage_small", -100, 60, 0), "TOO CLOSE TO THE BALLOON"))
                return Say("    seven from the balloon: " + Said(Add(hamlet, "cottage_small", -100, 60, 0)));
            // The castle wall: eight stands, seven does not.
            var walled = hamlet.Copy();
            walled.Walls = Enumerable.Range(-60, 121).Select(x => C(x, 120)).ToList();
            if (Add(walled, "cottage_small", 40, 99, 0) is { } nine)
                return Say("    eight from the wall: " + nine);
            if (!Is(Add(walled, "cottage_small", 40, 100, 0), "TOO CLOSE TO THE WALL"))
                return Say("    seven from the wall: " + Said(Add(walled, "cottage_small", 40, 100, 0)));
            // A wall gate is kept clear of like the wall itself.
            var loose = hamlet.Copy();
            // loose has no wall cells, only one wall gate at (40,120). It must refuse the same z
            // 100 cottage with the wall's own reason.
            loose.WallGates = new() { C(40, 120) };
            if (!Is(Add(loose, "cottage_small", 40, 100, 0), "TOO CLOSE TO THE WALL"))
                return Say("    a wall gate is not a wall");
            // The farm plots: footprint cells and the ring beside them.
            var farmed = hamlet.Copy();
            // A plot at (-85,-85) lies under the cottage at (-75,-80) and refuses it. Moved one
            // column to x -86, the plot leaves the cottage standing.
            farmed.Plots = new() { C(-85, -85) };
            if (!Is(Add(farmed, "cottage_small", -75, -80, 0), "FARM PLOTS ARE IN THE WAY"))
                return Say("    on a farm plot: " + Said(Add(farmed, "cottage_small", -75, -80, 0)));
            farmed.Plots = new() { C(-86, -85) };
            if (Add(farmed, "cottage_small", -75, -80, 0) is { } beside)
                return Say("    beside a farm plot: " + beside);
            // The road: a house over it is refused.
            if (!Is(Add(hamlet, "house_gable", 0, 100, 0), "THAT WOULD STAND ON A ROAD"))
                return Say("    a house over the road: " + Said(Add(hamlet, "house_gable", 0, 100, 0)));
            // The same house stands once the road is drawn round it.
            var atGate = hamlet.Copy();
            // The road cells at x -1..1 between z 80 and 120 are removed, and a three-wide road is
            // laid at x -22..-20 over z 80 to 120 (Range(80,41)). The same house at (0,100) then
            // has no road under it and must stand.
            atGate.Roads.RemoveAll(c => c.Z >= 80 && c.Z <= 120 && c.X >= -1 && c.X <= 1);
            atGate.Roads.AddRange(Enumerable.Range(80, 41).SelectMany(z => new[] { C(-20, z), C(-21, z), C(-22, z) }));
            if (Add(atGate, "house_gable", 0, 100, 0) is not null)
                return Say("    a house where the road was drawn round it: " + Said(Add(atGate, "house_gable", 0, 100, 0)));
            return true;
        });
        f += Check("CanAdd holds the FROZEN ENVELOPE: a building's yard inside the plane the desk is drawn on (160 from the well), and inside the BASE layout's cliff line - a building that would push the base's rim out is refused whether the push is by a drawn cliff or by the site's radius, and what the mayor has already built does not move it", () =>
        {
            var hamlet = Hamlet();
            // The base's own rim stops the spread: a cottage past it is refused, one inside it is let through.
            if (!Is(Add(hamlet, "cottage_small", -100, -90, 0), "THAT IS BEYOND THE CLIFF LINE"))
                return Say("    beyond the rim: " + Said(Add(hamlet, "cottage_small", -100, -90, 0)));
            if (Add(hamlet, "cottage_small", -75, -80, 0) is { } inRim)
                return Say("    inside the rim: " + inRim);
            // A site of radius 400 keeps the site radius from deciding, so only the 160-column
            // plane applies. A cottage at x -146 keeps its yard on the plane, while at -147 its
            // yard reaches past 160 from the well. The same limit is tried along z at 147.
            var site = SiteAt(0, 0, 400);
            // The plane the desk is drawn on: a building whose yard reaches past 160 columns of the well.
            if (Add(hamlet, "cottage_small", -146, -100, 0, 1, null, null, site) is { } onThePlane)
                return Say("    on the edge of the plane: " + onThePlane);
            if (!Is(Add(hamlet, "cottage_small", -147, -100, 0, 1, null, null, site), "TOO FAR FROM THE WELL"))
                return Say("    past the plane: " + Said(Add(hamlet, "cottage_small", -147, -100, 0, 1, null, null, site)));
            if (!Is(Add(hamlet, "cottage_small", 100, 147, 0, 1, null, null, site), "TOO FAR FROM THE WELL"))
                return Say("    past the plane in z");
            // A drawn cliff line: outside it is refused, inside it stands.
            var cliffed = Hamlet();
            // cliffed draws 180 cells on a circle of radius 120 around the well, one every two
            // degrees, since i times pi over 90 radians is 2i degrees. (-75,-80) is about 110 out
            // and is expected beyond that line, while (-60,-60), about 85 out, stands.
            cliffed.Cliffs = Enumerable.Range(0, 180).Select(i => C((int)Math.Round(120 * Math.Cos(i * Math.PI / 90)), (int)Math.Round(120 * Math.Sin(i * Math.PI / 90)))).ToList();
            if (!Is(Add(cliffed, "cottage_small", -75, -80, 0), "THAT IS BEYOND THE CLIFF LINE"))
                return Say("    past a drawn cliff line: " + Said(Add(cliffed, "cottage_small", -75, -80, 0)));
            if (Add(cliffed, "cottage_small", -60, -60, 0) is { } inCliff)
                return Say("    within a drawn cliff line: " + inCliff);
            // What the mayor built does not move the base's rim: a cottage past it is still refused.
            var grown = hamlet.Copy(); grown.Buildings.Add(B("hollowbell_cathedral", 110, -100, 0));
            if (!Is(Add(grown, "cottage_small", 92, -92, 0, 1, null, null, null, hamlet), "THAT IS BEYOND THE CLIFF LINE"))
                return Say("    the rim followed what the village grew: " + Said(Add(grown, "cottage_small", 92, -92, 0, 1, null, null, null, hamlet)));
            // PushesRim is what the server asks for the confirmation line - the same rim the placement is refused for.
            return Belnozo.World.Features.VillagePlacement.PushesRim(SiteAt(0, 0, Radius), hamlet, B("cottage_small",-100,-90,0))
                && !Belnozo.World.Features.VillagePlacement.PushesRim(SiteAt(0, 0, Radius), hamlet, B("cottage_small",-75,-80,0))
                || Say("    PushesRim does not agree with CanAdd");
        });
        f += Check("CanAdd keeps NO TWIN HOUSES: a home may not stand within forty voxels (centre to centre) of a home of its own design - thirty-nine is refused, forty stands, another design stands beside it - the distance is under every pair of alike homes the Gamemaker drew, and a four-design village can still grow", () =>
        {
            var hamlet = Hamlet();
            // Centre to centre, in plan: the cottage stands at (60, 20), so a twin is a cottage 35 east, 39 east, 40 east.
            if (!Is(Add(hamlet, "cottage_small", 95, 20, 0), "THE SAME HOUSE STANDS NEARBY"))
                return Say("    a twin 35 away: " + Said(Add(hamlet, "cottage_small", 95, 20, 0)));
            if (!Is(Add(hamlet, "cottage_small", 99, 20, 0), "THE SAME HOUSE STANDS NEARBY"))
                return Say("    a twin 39 away: " + Said(Add(hamlet, "cottage_small", 99, 20, 0)));
            if (Add(hamlet, "cottage_small", 100, 20, 0) is { } fortyAway)
                return Say("    a twin 40 away: " + fortyAway);
            // Another design stands where a twin is refused: the rule is on the design, not the building.
            if (Add(hamlet, "cottage_wide", 95, 20, 0) is { } other)
                return Say("    another design beside the cottage: " + other);
            // On the diagonal - 30 in x and 30 in z is 42.4 away and clear.
            if (Add(hamlet, "cottage_small", 90, 50, 0) is { } diagonal
                && diagonal == "THE SAME HOUSE STANDS NEARBY")
                return Say("    a twin 42 away on the diagonal is refused");
            // The distance is under every pair of alike homes the Gamemaker's own layouts draw.
            double nearest = double.MaxValue; string nearestPair = "";
            foreach (var layout in SettlementLayouts.All)
            {
                var homes = layout.Buildings.Where(b => VillageCatalogue.Classify(b.Structure) == VillageClass.Home).ToList();
                for (int i = 0; i < homes.Count; i++) for (int j = i + 1; j < homes.Count; j++)
                    if (homes[i].Structure == homes[j].Structure)
                    {
                        double away = Math.Sqrt(Math.Pow(homes[i].X - homes[j].X, 2) + Math.Pow(homes[i].Z - homes[j].Z, 2));
                        if (away < nearest) { nearest = away; nearestPair = homes[i].Structure + " in " + layout.Id; }
                    }
            }
            Console.WriteLine($"    the nearest two alike homes the Gamemaker drew: {nearest:0.0} apart ({nearestPair}); the rule: {40}");
            if (nearest != double.MaxValue && 40d > nearest)
                return Say("    the no-twin distance is past the Gamemaker's own pairs");
            // A four-design village can still grow: a fifth home of any design finds ground with all four standing.
            var full = hamlet.Copy();
            // full adds cottage_wide and house_gable to the hamlet's cottage_small and house_tall,
            // so all four designs stand. A 25 by 25 grid in steps of 10, unturned, must still hold
            // a fifth home of each design.
            full.Buildings.Add(B("cottage_wide", 85, 80, 0)); full.Buildings.Add(B("house_gable", 30, 100, 0));
            foreach (var design in new[] { "cottage_small", "cottage_wide", "house_tall", "house_gable" })
            {
                bool fits = false;
                for (int x = -120; x <= 120 && !fits; x += 10) for (int z = -120; z <= 120 && !fits; z += 10)
                    fits = Add(full, design, x, z, 0) is null;
                if (!fits) return Say($"    a fifth home of design {design} finds no ground in a village of all four");
            }
            // A trade or the church has no twins to avoid
            return Add(hamlet, "church", -30, 85, 0) is null
                || Say("    a church was judged as a twin");
        });
        f += Check("EXISTING BUILDINGS ARE NEVER RE-JUDGED: a building the base drew on top of another, beside a gate, on the doorstep of a neighbour can be taken away and put BACK (the Gamemaker's drawing returning - judged only by water and a garage's ring); the same building anywhere new is judged in full; and every building of every shipped layout can be put back", () =>
        {
            // Two cottages drawn crowded together: the one taken away may be put back where it stood, not a column over.
            var hamlet = Hamlet();
            // The two cottages are drawn five columns apart. gone removes only the small one,
            // matched by name and x. Put back with hamlet as base at its exact spot it passes. At
            // -69 it is judged as new and crowded, and asked of the full hamlet it would be a
            // second cottage on the first.
            hamlet.Buildings.Add(B("cottage_wide", -75, -80, 0));
            hamlet.Buildings.Add(B("cottage_small", -70, -80, 0));
            var gone = hamlet.Copy();
            gone.Buildings.RemoveAll(b => b.Structure == "cottage_small" && b.X == -70);
            if (Add(gone, "cottage_small", -70, -80, 0, 1, null, null, null, hamlet) is { } put)
                return Say("    the crowded cottage put back: " + put);
            if (!Is(Add(gone, "cottage_small", -69, -80, 0, 1, null, null, null, hamlet), "TOO CLOSE TO ANOTHER BUILDING"))
                return Say("    the same cottage a column over: " + Said(Add(gone, "cottage_small", -69, -80, 0, 1, null, null, null, hamlet)));
            if (!Is(Add(hamlet, "cottage_small", -70, -80, 0, 1, null, null, null, hamlet), "TOO CLOSE TO ANOTHER BUILDING"))
                return Say("    a second one stacked on the first was let through");
            // A building beside a gate is put back too; a voxel off the drawing it is judged as new.
            var atGate = Hamlet(); atGate.Buildings.Add(B("carpenter",118,0,0));
            var carpenterGone = atGate.Copy(); carpenterGone.Buildings.RemoveAll(b => b.Structure == "carpenter");
            if (Add(carpenterGone, "carpenter", 118, 0, 0, 1, null, null, null, atGate) is { } stillAGate)
                return Say("    the carpenter beside the gate put back: " + stillAGate);
            if (!Is(Add(carpenterGone, "carpenter", 118, 1, 0, 1, null, null, null, atGate), "TOO CLOSE TO A GATE"))
                return Say("    the carpenter a voxel off the drawing: " + Said(Add(carpenterGone, "carpenter", 118, 1, 0, 1, null, null, null, atGate)));
            // Every building the shipped layouts draw that a mayor can buy puts back; those that would be refused as new
            // are counted and reported.
            int examined = 0, refusedAsNew = 0;
            // Each for-sale building of every shipped layout is removed from a copy, found with
            // VillageEdit.SameBuilding, and asked back twice at tier 5 on a site of radius 180.
            // With the layout itself as base it must pass. With the stripped copy as both village
            // and base, no put-back allowance applies, and those refusals are only counted and
            // printed.
            foreach (var layout in SettlementLayouts.All)
            {
                var site = SiteAt(0, 0, 180);
                foreach (var building in layout.Buildings.Where(b => VillageCatalogue.IsForSale(VillageCatalogue.Classify(b.Structure))).ToList())
                {
                    examined++;
                    var bare = layout.Copy(); bare.Buildings.RemoveAt(bare.Buildings.FindIndex(b => VillageEdit.SameBuilding(b, building)));
                    var fresh = bare.Copy();
                    var refused = VillagePlacement.CanAdd(site, bare, layout, 5, building.Structure, building.X, building.Z, building.Rotation, new Flat(100, 0), null);
                    var asNew = VillagePlacement.CanAdd(site, fresh, fresh, 5, building.Structure, building.X, building.Z, building.Rotation, new Flat(100, 0), null);
                    if (refused is not null)
                        return Say($"    {layout.Id}: {building.Structure} at ({building.X},{building.Z}) cannot be put back: {refused}");
                    if (asNew is not null)
                        refusedAsNew++;
                }
            }
            Console.WriteLine($"    of {examined} buildings the shipped layouts draw that a mayor can buy, {refusedAsNew} would be refused if they were new");
            return true;
        });
        f += Check("CanAdd protects a DEEDED home's neighbourhood: a building whose room reaches the plot (footprint and yard) of a home somebody owns is refused - OWNED, where the same building beside an unowned home stands - and the question is asked of the deed's own origin corner", () =>
        {
            var hamlet = Hamlet();
            hamlet.Buildings.RemoveAll(b => b.Structure == "lamp_post");
            var site = SiteAt(0, 0, Radius);
            var cottage = Rects(site, "cottage_small", 60, 20, 0);
            var asked = new List<(int, int)>();
            // Owned records every corner it is asked about. It reports a deed only for the MinX
            // and MinZ of the first rectangle Rects gives for the cottage at (60,20). The check
            // below then requires that this exact corner was asked, so deeds are looked up by that
            // origin corner.
            bool Owned(int x, int z)
            {
                asked.Add((x, z));
                return x == cottage.Item1.MinX && z == cottage.Item1.MinZ;
            }
            // Nobody owns anything yet: the house beside the cottage stands.
            if (Add(hamlet, "house_gable", 35, 20, 0) is { } empty)
                return Say("    FLOOR: nobody owns anything and the house is refused: " + empty);
            if (!Is(Add(hamlet, "house_gable", 35, 20, 0, 1, null, Owned), "TOO CLOSE TO A HOME SOMEONE OWNS"))
                return Say("    beside an owned home: " + Said(Add(hamlet, "house_gable", 35, 20, 0, 1, null, Owned)));
            if (!asked.Contains((cottage.Item1.MinX, cottage.Item1.MinZ)))
                return Say("    the deed's origin corner was never asked about");
            if (Add(hamlet, "house_gable", 25, 20, 0, 1, null, Owned) is { } clear)
                return Say("    clear of an owned home's yard: " + clear);
            if (Add(hamlet, "house_gable", 35, 20, 2) is { } nobody)
                return Say("    FLOOR: a house turned away from nobody's home is refused: " + nobody);
            if (!Is(Add(hamlet, "house_gable", 35, 20, 2, 1, null, Owned), "TOO CLOSE TO A HOME SOMEONE OWNS"))
                return Say("    a room in an owned home's yard: " + Said(Add(hamlet, "house_gable", 35, 20, 2, 1, null, Owned)));
            return Add(hamlet, "cottage_wide", 85, 70, 0, 1, null, Owned) is null
                || Say("    a building far from an owned home was refused");
        });
        f += Check("CanRemove: the hall stays, scenery stays, a home with a deed stays until it is sold, the LAST home stays (of two, one may go and the other may not), a name that is not in the village is no building, the only trader of a kind may go - and a hostile request never throws", () =>
        {
            var hamlet = Hamlet();
            var site = SiteAt(0, 0, Radius);
            // The owner checks match the first rectangle of the blacksmith at (50,-35) turned 3
            // and of house_tall at (-60,25) turned 2, keyed by the same corner rule as Owned
            // above.
            var smithy = Rects(site, "blacksmith", 50, -35, 3);
            var tall = Rects(site, "house_tall", -60, 25, 2);
            bool TallOwned(int x, int z) => x == tall.Item1.MinX && z == tall.Item1.MinZ;
            bool SmithyOwned(int x, int z) => x == smithy.Item1.MinX && z == smithy.Item1.MinZ;
            if (!Is(VillagePlacement.CanRemove(site, hamlet, B("town_hall", 0, -60, 1), null, true), "THE TOWN HALL CANNOT BE REMOVED"))
                return Say("    the hall can be removed");
            if (!Is(VillagePlacement.CanRemove(site, hamlet, B("lamp_post", 12, 12, 0), null, true), "THAT CANNOT BE REMOVED"))
                return Say("    a lamp post can be removed");
            if (VillagePlacement.CanRemove(site, hamlet, B("blacksmith", 50, -35, 3), null, true) is { } stays)
                return Say("    the only blacksmith cannot go: " + stays);
            if (VillagePlacement.CanRemove(site, hamlet, B("merchant_stall_weapons", -45, -30, 1), null, true) is { } stall)
                return Say("    the only stall cannot go: " + stall);
            // A building is matched on name, position and turn together. A cottage where none
            // stands, the blacksmith turned 0 instead of 3 or moved one column over, and empty or
            // null names are all NO SUCH BUILDING.
            foreach (var missed in new[] { B("cottage_wide", 5, 5, 0), B("blacksmith", 50, -35, 0), B("blacksmith", 51, -35, 3), B("", 0, 0, 0), B(null!, 0, 0, 0) })
                if (!Is(VillagePlacement.CanRemove(site, hamlet, missed, null, true), "NO SUCH BUILDING"))
                    return Say("    a building that is not there (" + missed.Structure + "): " + Said(VillagePlacement.CanRemove(site, hamlet, missed, null, true)));
            if (!Is(VillagePlacement.CanRemove(site, hamlet, null!, null, true), "NO SUCH BUILDING") || !Is(VillagePlacement.CanRemove(site, null!, B("blacksmith", 50, -35, 3), null, true), "NO SUCH BUILDING"))
                return Say("    nothing is something");
            // With one home left, a trade and a stall may still go.
            var second = hamlet.Copy(); second.Buildings.RemoveAll(b => b.Structure == "cottage_small");
            if (VillagePlacement.CanRemove(site, second, B("blacksmith", 50, -35, 3), null, true) is { } alone)
                return Say("    a trade cannot go because one home stands: " + alone);
            if (VillagePlacement.CanRemove(site, second, B("merchant_stall_weapons", -45, -30, 1), null, true) is { } alone2)
                return Say("    a stall cannot go because one home stands: " + alone2);
            if (VillagePlacement.CanRemove(site, hamlet, B("cottage_small", 60, 20, 0), null, true) is { } first)
                return Say("    of two homes, the first cannot go: " + first);
            var one = hamlet.Copy(); one.Buildings.RemoveAll(b => b.Structure == "cottage_small");
            if (!Is(VillagePlacement.CanRemove(site, one, B("house_tall", -60, 25, 2), null, true), "THE VILLAGE MUST KEEP ONE HOME"))
                return Say("    the last home: " + Said(VillagePlacement.CanRemove(site, one, B("house_tall", -60, 25, 2), null, true)));
            // Ownership is judged per building. The deeded house_tall must be sold first, and the
            // unowned cottage beside it may go. A trade whose corner matches a deed must get some
            // refusal; the check asks only for a non-null answer.
            if (!Is(VillagePlacement.CanRemove(site, hamlet, B("house_tall", -60, 25, 2), TallOwned, true), "SOMEONE OWNS THAT HOME - IT MUST BE SOLD FIRST"))
                return Say("    a deeded home: " + Said(VillagePlacement.CanRemove(site, hamlet, B("house_tall", -60, 25, 2), TallOwned, true)));
            if (VillagePlacement.CanRemove(site, hamlet, B("cottage_small", 60, 20, 0), TallOwned, true) is { } owned)
                return Say("    a home nobody owns beside a deeded one: " + owned);
            if (VillagePlacement.CanRemove(site, hamlet, B("blacksmith", 50, -35, 3), SmithyOwned, true) is null)
                return Say("    a trade with an owner (a deed) can be removed");
            // A building the library has not got stays standing.
            var ghost = hamlet.Copy(); ghost.Buildings.Add(B("ghost_house", 5, 5, 0));
            if (!Is(VillagePlacement.CanRemove(site, ghost, B("ghost_house", 5, 5, 0), null, true), "THAT CANNOT BE REMOVED"))
                return Say("    a building the library has not got can be removed");
            // The farmstead's farmhouse cannot be removed either, and does not count as a home; judged only where the
            // library has it.
            var farm = hamlet.Copy();
            // With cottage_small gone, house_tall is the one home. If the farmhouse counted as a
            // home, removing house_tall would pass, and the second check would fail.
            farm.Buildings.RemoveAll(b => b.Structure == "cottage_small");   // one home stands, so the rule above holds
            farm.Buildings.Add(B("farm_farmhouse", -75, -80, 0));
            if (StructureLibrary.Find("farm_farmhouse") is not null)
            {
                if (!Is(VillagePlacement.CanRemove(site, farm, B("farm_farmhouse", -75, -80, 0), null, true), "THAT CANNOT BE REMOVED"))
                    return Say("    the farmhouse: " + Said(VillagePlacement.CanRemove(site, farm, B("farm_farmhouse", -75, -80, 0), null, true)));
                if (!Is(VillagePlacement.CanRemove(site, farm, B("house_tall", -60, 25, 2), null, true), "THE VILLAGE MUST KEEP ONE HOME"))
                    return Say("    a farmhouse keeps the last home company");
            }
            return true;
        });
        f += Check("CanMoveBalloon: a station may be set anywhere inside the plane and inside the base's rim that is dry, off the roads, clear of every building's room and sixteen from a gate and eight from a wall - and anywhere else it is refused with why", () =>
        {
            var hamlet = Hamlet();
            var site = SiteAt(0, 0, Radius);
            // Move asks CanMoveBalloon with hamlet as base. The village defaults to hamlet and the
            // ground to Flat(100, 0), the same ground used for acceptances throughout this file.
            string? Move(int x, int z, SettlementLayout? village, Streams? ground) =>
                ground is null
                    ? VillagePlacement.CanMoveBalloon(site, village ?? hamlet, hamlet, x, z, new Flat(100, 0))
                    : VillagePlacement.CanMoveBalloon(site, village ?? hamlet, hamlet, x, z, ground);
            if (Move(-100, -40, null, null) is { } free)
                return Say("    a free spot: " + free);
            if (Move(-100, 40, null, null) is { } stays)
                return Say("    where it stands now: " + stays);
            // Each row names a spot and the single reason expected. The road cases cover z 0 and 3
            // off x -100, with z 4 clear below. The room cases cover the cottage, the hall and the
            // well, and the rim is tried at points such as (140,60). The plane is tried at 170 and
            // -161 from the well, plus the int extremes, and a gate at (-130,10).
            foreach (var (x, z, want) in new[] { (-100, 0, "THE BALLOON WOULD BLOCK A ROAD"),
                (-100, 3, "THE BALLOON WOULD BLOCK A ROAD"),
                (0, 90, "THE BALLOON WOULD BLOCK A ROAD"),
                (60, 20, "TOO CLOSE TO ANOTHER BUILDING"),                 // on the cottage
                (0, -60, "TOO CLOSE TO ANOTHER BUILDING"),                 // on the hall
                (0, 0, "TOO CLOSE TO ANOTHER BUILDING"),                   // on the well
                (140, 60, "THAT IS BEYOND THE CLIFF LINE"), (110, 100, "THAT IS BEYOND THE CLIFF LINE"),
                (170, 0, "TOO FAR FROM THE WELL"),
                (0, -161, "TOO FAR FROM THE WELL"),
                (int.MaxValue, 0, "TOO FAR FROM THE WELL"), (0, int.MinValue, "TOO FAR FROM THE WELL"),
                (-130, 10, "TOO CLOSE TO A GATE")})
                if (!Is(Move(x, z, null, null), want))
                    return Say($"    ({x},{z}): {Said(Move(x, z, null, null))}, not '{want}'");
            if (Move(100, 100, null, null) is { } inside)
                return Say("    eight short of the rim: " + inside);
            if (Move(-100, 4, null, null) is { } offRoad)
                return Say("    off the road by 3: " + offRoad);
            var roaded = hamlet.Copy();
            // roaded replaces every road with cells on x -100 from z -80 to -41: Range(-60,40)
            // gives -60..-21, shifted by -20. That line runs up to the station's free spot at
            // (-100,-40), which must now be refused.
            roaded.Roads = Enumerable.Range(-60, 40).Select(x => C(-100, x - 20)).ToList();   // a road through the new spot
            if (!Is(Move(-100, -40, roaded, null), "THE BALLOON WOULD BLOCK A ROAD"))
                return Say("    a road drawn through the station's new spot is no road");
            var walled = hamlet.Copy();
            walled.Walls = Enumerable.Range(-60, 121).Select(x => C(x, 120)).ToList();
            // The balloon's own gap to the wall is eight: z 113 is refused and z 112 stands. This
            // differs from the cottage's z 99 and 100 because the distance is measured from each
            // thing's own extent.
            if (!Is(Move(40, 113, walled, null), "TOO CLOSE TO THE WALL"))
                return Say("    the balloon seven from a wall: " + Said(Move(40, 113, walled, null)));
            if (Move(40, 112, walled, null) is { } eightFromWall)
                return Say("    the balloon eight from a wall: " + eightFromWall);
            if (!Is(Move(-100, -40, null, new Streams((x, _) => x == -101)), "THERE IS WATER IN THE WAY"))
                return Say("    the balloon in a river");
            // A null village must get THE BALLOON CANNOT STAND THERE rather than an exception or a
            // yes.
            return VillagePlacement.CanMoveBalloon(site, null, hamlet, 0, 0, new Flat(100, 0)) == "THE BALLOON CANNOT STAND THERE" || Say("    a null village answers yes");
        });
        // f is the sum of every Check result above and is returned to the caller as the outcome of
        // the placement suite.
        return f;
    }
}
