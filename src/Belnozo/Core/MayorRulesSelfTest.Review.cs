/*
 * Runs a set of regression cases for the mayor rules and returns how many of them failed. Each
 * case goes to Check as a title and a lambda that returns true, or returns Say's result with the
 * message it prints. Most cases build layouts from Hamlet() and ask a VillagePlacement validator
 * for a refusal line, where null means allowed. Many cases then send the same plan through
 * MayorRequests using a Rig, take a Snapshot before the commit and compare it after, so a refused
 * plan must leave the standing layout and the wallet exactly as they were. Some cases reset or
 * install static state (MayorBook, WorldRings, VillageTiers), so later cases see whatever an
 * earlier one left installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class MayorRulesSelfTest
{
    /// <summary>The review's regression checks. Every negative case runs through the
    /// validator and through the door (<see cref="MayorRequests"/>) and checks that the
    /// standing layout and the wallet came out unchanged. Returns the number of failures.</summary>
    private static int RunReview()
    {
        // Each Check call adds its result to this running total, and the method returns the total
        // when every case has run.
        int failures = 0;

        // ---- F1 ------------------------------------------------------------
        failures += Check("A BUILDING PUT BACK IS JUDGED AGAINST WHAT CAME SINCE (review F1): the Gamemaker's own building returning is not judged against what the base drew round it - but a building a mayor put up on its ground, a home somebody owns (one a mayor built, or one the base drew), the balloon moved beside it, a road a mayor drew under it and a mayor's home of its design each refuse it, through the validator and through the door; with none of those in the way it goes back, free", () =>
        {
            // fx carries the hamlet plus the rectangles and ownership callbacks that several steps
            // below share. fx.wide and fx.baseWide are assigned before the callbacks that go with
            // them are handed in.
            var fx = new Fix { hamlet = Hamlet() };
            SettlementSite site = SiteAt(0, 0);

            // (a) floor: the hamlet without its cottage; the base's own cottage goes back over exactly its ground.
            var few = fx.hamlet.Copy();
            // RemoveAll drops every cottage_small, and the hamlet's own one stands at (60,20), so
            // the spot it leaves is the one every later step puts it back on.
            few.Buildings.RemoveAll((b) => b.Structure == "cottage_small");
            // This is the floor case: the base's own cottage returning onto its bare ground must
            // come back null. If it did not, every refusal below would prove nothing.
            string failure = fx.From(few);
            if (failure != null) return Say($"    FLOOR: the cottage put back where nothing came since: {failure}");

            // (b) a mayor's building on its ground refuses it
            var church = few.Copy();
            // The church takes exactly the cottage's centre. Because it is in the standing layout
            // but not in the base, it is a mayor's building and refuses the cottage.
            church.Buildings.Add(B("church", 60, 20));
            if (!Is(fx.From(church), "TOO CLOSE TO ANOTHER BUILDING")) return Say($"    put back into a mayor's church: {Said(fx.From(church))}");

            // (c) an owned home refuses it (SOMEONE OWNS THAT HOME)
            var owned = few.Copy();
            // With no owner callback this wide cottage would only refuse as another building.
            // Passing fx.OwnsWide must turn the refusal into the owned-home line.
            owned.Buildings.Add(B("cottage_wide", 60, 20));
            // The rectangles for the wide cottage at (60,20) are kept in fx.wide. The door checks
            // further down reuse the same fx.OwnsWide as the rig's owners.
            fx.wide = Rects(site, "cottage_wide", 60, 20);
            if (!Is(fx.From(owned, null, fx.OwnsWide), "TOO CLOSE TO A HOME SOMEONE OWNS")) return Say($"    put back into an owned home: {Said(fx.From(owned, null, fx.OwnsWide))}");

            // (d) a home the base drew beside it, owned by somebody, refuses a cottage put back crowded against it;
            //     with nobody owning it the cottage goes back.
            var wide = Hamlet(); wide.Buildings.Add(B("cottage_wide", -75, -80)); wide.Buildings.Add(B("cottage_small", -70, -80));
            // The filter on X == -70 removes only the crowded cottage and keeps the hamlet's own
            // cottage_small at (60,20).
            var crowded = wide.Copy(); crowded.Buildings.RemoveAll((b) => b.Structure == "cottage_small" && b.X == -70);
            fx.baseWide = Rects(site, "cottage_wide", -75, -80);
            // With nobody owning the base's wide cottage, the base's own crowding is not held
            // against the returning cottage, so the answer is null. The last argument passes
            // `wide` as the base.
            string r0 = Add(crowded, "cottage_small", -70, -80, 0, 1, null, null, null, wide); if (r0 != null) return Say($"    FLOOR: the crowded cottage put back beside nobody's home: {r0}");
            // This is the same call with fx.OwnsBaseWide as owner: ownership still refuses, even
            // though the base drew both houses that close.
            string r1 = Add(crowded, "cottage_small", -70, -80, 0, 1, null, fx.OwnsBaseWide, null, wide); if (!Is(r1, "TOO CLOSE TO A HOME SOMEONE OWNS")) return Say("    put back half on top of a home the base drew that somebody owns");

            // (e) the balloon moved beside it refuses it (TOO CLOSE TO THE BALLOON)
            var moved = few.Copy(); moved.BalloonStation = C(75, 20);
            if (!Is(fx.From(moved), "TOO CLOSE TO THE BALLOON")) return Say($"    put back beside the moved balloon: {Said(fx.From(moved))}");

            // (e2) the Gamemaker's own station standing right by it is the base's, and the cottage goes back
            var ownStation = Hamlet(); ownStation.BalloonStation = C(73, 20);
            var ownFew = ownStation.Copy(); ownFew.Buildings.RemoveAll((b) => b.Structure == "cottage_small");
            // ownStation goes in as the second argument, and this case expects the station to
            // count as the base's, so the cottage comes back with no refusal.
            failure = fx.From(ownFew, ownStation);
            if (failure != null) return Say($"    put back beside the station the base drew beside it: {failure}");

            // (f) a road a mayor drew under it refuses it; the base's own road under it does not
            var roaded = few.Copy(); roaded.Roads.AddRange(Enumerable.Range(2, 39).Select(z => C(60, z)));
            if (!Is(fx.From(roaded), "THAT WOULD STAND ON A ROAD")) return Say($"    put back over a mayor's road: {Said(fx.From(roaded))}");
            // The same road is drawn into the base this time, so the cottage going back over it
            // meets the base's own road and must pass.
            var hamletRoaded = Hamlet(); hamletRoaded.Roads.AddRange(Enumerable.Range(2, 39).Select(z => C(60, z)));
            var hamletFew = hamletRoaded.Copy(); hamletFew.Buildings.RemoveAll((b) => b.Structure == "cottage_small");
            string r2 = fx.From(hamletFew, hamletRoaded);
            if (r2 != null) return Say($"    put back over the base's own road: {r2}");
            // (g) a mayor's cottage of its design nearby refuses it; the base's own does not
            var doorroaded = few.Copy(); doorroaded.Buildings.Add(B("cottage_small", 95, 20));
            if (!Is(fx.From(doorroaded), "THE SAME HOUSE STANDS NEARBY")) return Say($"    put back 35 from a mayor's cottage of its design: {Said(fx.From(doorroaded))}");
            var hamletDoor = Hamlet(); hamletDoor.Buildings.Add(B("cottage_small", 95, 20));
            // Both filters are needed. Filtering on X == 60 removes only the cottage being put
            // back and keeps the base's other copy at x 95, which must not refuse it.
            var hamletDoorFew = hamletDoor.Copy(); hamletDoorFew.Buildings.RemoveAll((b) => b.Structure == "cottage_small" && b.X == 60);
            string r3 = fx.From(hamletDoorFew, hamletDoor);
            if (r3 != null) return Say($"    put back 35 from the base's own cottage of its design: {r3}");

            // …through the door, with nothing spent and nothing changed
            using (var rig = new Rig(100_000))
            {
                // The removal and the church go through as two separate commits. The church
                // therefore sits in the standing layout as a mayor's building before the cottage
                // is tried.
                if (!rig.Commit(rig.Plan((l) => l.Buildings.RemoveAll((b) => b.Structure == "cottage_small")), true).Done) return Say("    FLOOR: the cottage could not be taken away");
                if (!rig.Commit(rig.Plan((l) => l.Buildings.Add(B("church", 60, 20))), true).Done) return Say("    FLOOR: the church could not be put up");
                // This snapshot is taken after both setup commits, so the comparison below only
                // catches changes made by the refused plan.
                string atChurch = rig.Snapshot();
                var v6 = rig.Commit(rig.Plan((l) => l.Buildings.Add(B("cottage_small", 60, 20))), true);
                // The check passes only if the plan is refused with exactly this line and the
                // snapshot is unchanged, which shows nothing was charged and nothing was built.
                if (v6.Done || v6.Line != "TOO CLOSE TO ANOTHER BUILDING" || rig.Snapshot() != atChurch)
                    return Say($"    the door put the cottage back into the church: {v6.Outcome} '{v6.Line}'");
            }
            using (var rig = new Rig(100_000))
            {
                if (!rig.Commit(rig.Plan((l) => l.Buildings.RemoveAll((b) => b.Structure == "cottage_small")), true).Done) return Say("    FLOOR: the cottage could not be taken away");
                if (!rig.Commit(rig.Plan((l) => l.Buildings.Add(B("cottage_wide", 60, 20))), true).Done) return Say("    FLOOR: the wide cottage could not be put up");
                // Owners is set only after the wide cottage is built, so the setup commits are
                // judged without an owner. It is cleared again before the rig is disposed.
                rig.Owners = fx.OwnsWide;
                string atCottage = rig.Snapshot();
                var v7 = rig.Commit(rig.Plan((l) => l.Buildings.Add(B("cottage_small", 60, 20))), true);
                if (v7.Done || v7.Line != "TOO CLOSE TO A HOME SOMEONE OWNS" || rig.Snapshot() != atCottage)
                    return Say($"    the door put the cottage back inside a home somebody owns: {v7.Outcome} '{v7.Line}'");
                rig.Owners = null;
            }

            return true;
        });

        // ---- F2 ------------------------------------------------------------
        failures += Check("THE BALLOON STANDS CLEAR AFTER EVERY PLAN (review F2): a station moved away, its old spot built on, and moved back is refused; a road drawn through the unmoved station is refused; a road drawn later through a station a mayor moved is refused; the base's own station beside the base's own road is the Gamemaker's and stands", () =>
        {
            SettlementSite site = SiteAt(0, 0);
            // (a) a station the base drew beside its own road stands; a mayor's move there does not
            var located = Hamlet(); located.BalloonStation = C(-100, 3);
            // BalloonStands returns null when the station may stay where it is. The base's own
            // station beside its own road has to stand.
            string stands = VillagePlacement.BalloonStands(site, located, located, new Flat(100));
            if (stands != null) return Say($"    the station the base drew beside its road: {stands}");
            // The same spot, with the plain Hamlet() as the other layout, counts as a move, and
            // the move is refused for blocking the road.
            if (!Is(VillagePlacement.CanMoveBalloon(site, located, Hamlet(), -100, 3, new Flat(100)), "THE BALLOON WOULD BLOCK A ROAD"))
                return Say("    FLOOR: a move beside the road is not refused");

            // a move away and back — through the door: refused, wallet and layout intact
            using (var rig = new Rig(100_000))
            {
                // The station moves from its base spot at (-100,40) to (-100,-40). This frees the
                // old spot so a cottage can be built there in the next commit.
                if (!rig.Commit(rig.Plan((l) => l.BalloonStation = C(-100, -40)), true).Done) return Say("    FLOOR: the balloon could not be moved");
                if (!rig.Commit(rig.Plan((l) => l.Buildings.Add(B("cottage_wide", -100, 40))), true).Done) return Say("    FLOOR: the cottage on the old spot could not be put up");
                string then = rig.Snapshot();
                // Moving back to (-100,40) now lands on the wide cottage, and the move must be
                // refused as too close to another building.
                var v8 = rig.Commit(rig.Plan((l) => l.BalloonStation = C(-100, 40)), true);
                if (v8.Done || v8.Line != "TOO CLOSE TO ANOTHER BUILDING" || rig.Snapshot() != then)
                    return Say($"    the balloon moved back into the cottage: {v8.Outcome} '{v8.Line}'");
            }
            // a road drawn through the unmoved station, and a road drawn later through a moved station
            using (var rig = new Rig(100_000))
            {
                string then = rig.Snapshot();
                // Range(2, 39) draws x -100 from z 2 to 40, which runs into the base station at
                // (-100,40). The station blocks the road, so the plan is refused.
                var v9 = rig.Commit(rig.Plan((l) => l.Roads.AddRange(Enumerable.Range(2, 39).Select(z => C(-100, z)))), true);
                if (v9.Done || v9.Line != "THE BALLOON WOULD BLOCK A ROAD" || rig.Snapshot() != then)
                    return Say($"    a road through the unmoved station: {v9.Outcome} '{v9.Line}'");
                // a road stopping three short of the station is clear
                var v9b = rig.Commit(rig.Plan((l) => l.Roads.AddRange(Enumerable.Range(2, 35).Select(z => C(-100, z)))), true);
                if (!v9b.Done) return Say($"    a road stopping three short of the station: {v9b.Outcome} '{v9b.Line}'");
            }
            using (var rig = new Rig(100_000))
            {
                if (!rig.Commit(rig.Plan((l) => l.BalloonStation = C(-100, -40)), true).Done) return Say("    FLOOR: the balloon could not be moved");
                string moved = rig.Snapshot();
                // Range(-45, 44) covers z -45 through -2 at x -100, which passes over the station
                // moved to (-100,-40) in the commit before.
                var v10 = rig.Commit(rig.Plan((l) => l.Roads.AddRange(Enumerable.Range(-45, 44).Select(z => C(-100, z)))), true);
                if (v10.Done || v10.Line != "THE BALLOON WOULD BLOCK A ROAD" || rig.Snapshot() != moved)
                    return Say($"    a road drawn later through the moved station: {v10.Outcome} '{v10.Line}'");
            }

            // A null standing village must get the general refusal line, not null, when it is
            // asked whether a balloon stands.
            return VillagePlacement.BalloonStands(site, null, Hamlet(), new Flat(100)) == "THE BALLOON CANNOT STAND THERE"
                || Say("    a null village answers yes");
        });

        // ---- F9 + F10 -------------------------------------------------------
        failures += Check("THE BALLOON KEEPS EIGHT FROM A BUILDING, as a building keeps eight from the balloon (review F9), and OFF THE FARM PLOTS AND THE PROPS under its basket and its pilot (review F10): at every gap from 0 to 10 the station and a building agree, the balloonist three east of the station is part of its ground", () =>
        {
            var hamlet = Hamlet();
            SettlementSite site = SiteAt(0, 0);
            // Only the middle rectangle, `room`, is used. Its MaxX is the edge the gap below is
            // measured from.
            var (_, room, _) = Rects(site, "cottage_small", 60, 20);
            for (int gap = 0; gap <= 10; gap++)
            {
                // The station moves east one column at a time, from the room's edge (gap 0) to ten
                // columns past it.
                int x = room.MaxX + gap;
                string failure1 = VillagePlacement.CanMoveBalloon(site, hamlet, hamlet, x, 20, new Flat(100));
                // `<` binds tighter than `!=`, so this reads (gap < 8) != Is(...). Gaps 0 through
                // 7 must be refused and 8 through 10 must not. For example, gap 7 is refused and
                // gap 8 is free.
                if (gap < 8 != Is(failure1, "TOO CLOSE TO ANOTHER BUILDING"))
                    return Say($"    the station {gap} from the cottage's room: {Said(failure1)}");
                // The same from the other side: the cottage put back beside the moved station
                var nearer = hamlet.Copy();
                nearer.Buildings.RemoveAll((b) => b.Structure == "cottage_small");
                nearer.BalloonStation = C(x, 20);
                // `nearer` is passed as the base, and it has the station at x but no cottage. The
                // cottage is therefore a new building, and the same eight-column rule applies from
                // its side.
                string r4 = Add(nearer, "cottage_small", 60, 20, 0, 1, null, null, null, nearer); if (gap < 8 != Is(r4, "TOO CLOSE TO THE BALLOON"))
                    return Say($"    a cottage whose room is {gap} from the station: {Said(r4)}");
            }

            // the farm plots — under the basket and at the balloonist's feet
            string basket = Fix.Stations(-100, -40);
            if (!Is(basket, "FARM PLOTS ARE IN THE WAY")) return Say($"    a farm plot under the basket: {Said(basket)}");
            // The call is repeated inside the message, so a failure prints the actual answer.
            if (!Is(Fix.Stations(-97, -40), "FARM PLOTS ARE IN THE WAY")) return Say($"    a farm plot at the balloonist's feet: {Said(Fix.Stations(-97, -40))}");
            // a column past the balloonist is refused, two past him is free
            if (!Is(Fix.Stations(-96, -40), "FARM PLOTS ARE IN THE WAY")) return Say($"    a farm plot a column past the balloonist: {Said(Fix.Stations(-96, -40))}");
            string failure = Fix.Stations(-95, -40);
            if (failure != null) return Say($"    a farm plot two past the balloonist: {failure}");
            failure = Fix.Stations(-100, -43);
            if (failure != null) return Say($"    a farm plot three off the basket: {failure}");

            // the props: a cart at the balloonist's feet refuses the station, two past him does not
            var withProp = Hamlet();
            // A collection expression replaces all the hamlet's props with one cart at (-97,-40),
            // three east of the station placed at (-100,-40).
            withProp.Props = [new SettlementLayoutProp { AssetId = "cart", X = -97, Z = -40 }];
            if (!Is(VillagePlacement.CanMoveBalloon(site, withProp, withProp, -100, -40, new Flat(100)), "A PROP IS IN THE WAY")) return Say("    a cart at the balloonist's feet");
            // Moving the existing prop to x -95 puts it two columns past the balloonist. At that
            // position the station must move in with no refusal.
            withProp.Props[0].X = -95;
            return VillagePlacement.CanMoveBalloon(site, withProp, withProp, -100, -40, new Flat(100)) == null || Say("    a cart two past the balloonist");
        });

        // ---- F3 ------------------------------------------------------------
        failures += Check("A ROAD LEAVES THE VILLAGE ONLY AT A GATE (review F3): a road a mayor draws out past the BASE cliff line at a bearing with no gate is refused (the review's road along z = 100 to x = 249), as is one past the plane; past the line within sixteen of a gate it stands (a gate's road runs on past the line), seventeen does not; and the base's own cells are never asked", () =>
        {
            // fx.cross holds the hamlet's own roads as runs. The runs each fx.Roads call passes
            // are checked against these.
            var fx = new Fix { hamlet = Hamlet() }; fx.cross = VillageEdit.RunsOf(fx.hamlet.Roads);
            // RoadRun(100, 0, 250) is row z 100 from x 0, 250 cells long, so it ends at x 249.
            if (!Is(fx.Roads([new RoadRun(100, 0, 250)]), "A ROAD CAN LEAVE THE VILLAGE ONLY AT A GATE")) return Say($"    the review's road to x 249: {Said(fx.Roads([new RoadRun(100, 0, 250)]))}");
            if (!Is(fx.Roads([new RoadRun(100, 0, 121)]), "A ROAD CAN LEAVE THE VILLAGE ONLY AT A GATE")) return Say($"    a road to x 120 at z 100 (past the rim of 150, no gate): {Said(fx.Roads([new RoadRun(100, 0, 121)]))}");
            // A run of 111 cells ends at x 110 and must pass, while the run of 121 above ends at x
            // 120 and is refused. The line for this row falls between those two ends.
            string failure = fx.Roads([new RoadRun(100, 0, 111)]);
            if (failure != null) return Say($"    a road to x 110 at z 100 (inside the rim): {failure}");
            // On the east row z 0, a run from x 141 of length 16 ends at x 156 and stands. Length
            // 17 ends at x 157 and is refused, which marks the sixteen-column limit.
            failure = fx.Roads([new RoadRun(0, 141, 16)]);
            if (failure != null) return Say($"    the east road run on to x 156: {failure}");
            if (!Is(fx.Roads([new RoadRun(0, 141, 17)]), "A ROAD CAN LEAVE THE VILLAGE ONLY AT A GATE")) return Say($"    the east road run on to x 157: {Said(fx.Roads([new RoadRun(0, 141, 17)]))}");
            // a road that reaches its gate: x 0..160 within sixteen of the gate at x 155 (z 0)
            var gated = new SettlementLayout { Id = "far" }; gated.Gates = [C(155, 0)];
            gated.Roads = Enumerable.Range(0, 156).Select(x => C(x, 0)).ToList();
            // A run of 161 cells ends at x 160, five past the gate, and must pass.
            string g = VillagePlacement.RoadsOk(SiteAt(0, 0), gated, [new RoadRun(0, 0, 161)]);
            if (g != null) return Say($"    a road to x 160 by a gate: {g}");
            // One more cell, ending at x 161, gets a different refusal, the distance from the
            // well, so the plane limit is checked on its own and not through the gate rule.
            if (!Is(VillagePlacement.RoadsOk(SiteAt(0, 0), gated, [new RoadRun(0, 0, 162)]), "TOO FAR FROM THE WELL")) return Say($"    a road to x 161, past the plane: {Said(VillagePlacement.RoadsOk(SiteAt(0, 0), gated, [new RoadRun(0, 0, 162)]))}");
            // the base's own: the road east out past the line is the Gamemaker's, stands, and asks nothing
            var hamletFar = Hamlet();
            // The base here already has row z 100 from x 2 to 159, past the line. Passing those
            // same runs against that base must not be refused, since the cells are the base's own.
            hamletFar.Roads.AddRange(Enumerable.Range(2, 158).Select(x => C(x, 100)));
            string base2 = VillagePlacement.RoadsOk(SiteAt(0, 0), hamletFar, VillageEdit.RunsOf(hamletFar.Roads), hamletFar.Buildings);
            if (base2 != null) return Say($"    the base's own road past the line, drawn again: {base2}");
            using var v = new Rig(100_000);
            string before = v.Snapshot();
            // Through the door, x 0 to 249 along z 100 is added to the rig's layout. The refusal
            // must name the gate rule and leave the snapshot as it was.
            var verdict = v.Commit(v.Plan((l) => l.Roads.AddRange(Enumerable.Range(0, 250).Select(x => C(x, 100)))), true);
            return verdict.Done == false && verdict.Line == "A ROAD CAN LEAVE THE VILLAGE ONLY AT A GATE" && v.Snapshot() == before
                || Say($"    through the door: {verdict.Outcome} '{verdict.Line}'");
        });

        // ---- F4 ------------------------------------------------------------
        failures += Check("A NEW BUILDING NEVER STANDS ON A ROAD, A NEW ROAD NEVER RUNS INTO A BUILDING (review F4): the review's church across the east gate's only road is refused; the same church with the road drawn round it in the same plan is built; a road a mayor draws through a standing house is refused, past a lamp post (no building) it is not; the base's own roads under its own buildings are never asked", () =>
        {
            var hamlet = Hamlet();
            SettlementSite site = SiteAt(0, 0);
            // (a) a church across the east road: building refused
            string a = Add(hamlet, "church", 100, 0, 1, 1); if (!Is(a, "THAT WOULD STAND ON A ROAD")) return Say($"    the church across the east road: {Said(Add(hamlet, "church", 100, 0, 1, 1))}");
            // …the road drawn round it in the same plan: built
            var (church, _, _) = Rects(site, "church", 100, 0, 1);
            // This pins the church's footprint at x 91 to 109 and z -21 to 21, so the road at z 0
            // runs through its middle.
            if (church != new RectI(91, -21, 109, 21)) return Say($"    FLOOR: the church stands at {church}");
            // LayRigRoads lays the road around the church into a copy. Adding the church to that
            // copy must then pass, since nothing of the road is under it any more.
            var road = hamlet.Copy(); LayRigRoads(road);
            string b = Add(road, "church", 100, 0, 1, 1); if (b != null) return Say($"    the church with the road drawn round it: {b}");
            // The collection expression combines the copy's buildings with the new church, so the
            // road runs are judged against the layout as it would stand after the plan.
            string round = VillagePlacement.RoadsOk(site, hamlet, VillageEdit.RunsOf(road.Roads), [.. road.Buildings, B("church", 100, 0, 1)]);
            if (round != null) return Say($"    the road drawn round the church: {round}");
            // (c) a road a mayor draws through the cottage is refused, one past the lamp post is not
            var runs = VillageEdit.RunsOf(hamlet.Roads);
            // Each RoadRun(z, 60, 1) is a single cell at x 60. Together, z 2 to 40 make a column
            // through the cottage at (60,20), added to the base's own runs.
            string c = VillagePlacement.RoadsOk(site, hamlet,
                [.. runs, .. Enumerable.Range(2, 39).Select((z) => new RoadRun(z, 60, 1))], hamlet.Buildings);
            if (!Is(c, "A ROAD RUNS INTO A BUILDING")) return Say($"    a road through the cottage: {Said(c)}");
            // A column at x 12 from z 2 to 13 runs past the lamp post. Because a lamp post is not
            // a building, the answer must be null.
            var dUp = VillagePlacement.RoadsOk(site, hamlet,
                [.. runs, .. Enumerable.Range(2, 12).Select((z) => new RoadRun(z, 12, 1))], hamlet.Buildings);
            if (dUp != null) return Say($"    a road past the lamp post: {dUp}");
            // …and the base's own road under its own town hall is never asked
            var hall = Rects(site, "town_hall", 0, -60, 1);
            if (!hall.Item1.Contains(0, -60) || VillagePlacement.RoadsOk(site, hamlet, runs, hamlet.Buildings) != null)
                return Say("    the base's own road under its own hall was refused");
            using var v = new Rig(100_000);
            var before = v.Snapshot();
            var verdict = v.Commit(v.Plan((l) => l.Buildings.Add(B("church", 100, 0, 1))), true);
            if (verdict.Done || verdict.Line != "THAT WOULD STAND ON A ROAD" || v.Snapshot() != before)
                return Say($"    the church across the road, through the door: {verdict.Outcome} '{verdict.Line}'");
            // The refused plan above left the rig unchanged, so this plan starts from the same
            // layout. It lays the road around the church and adds the church in one commit, and
            // the commit must charge 5000.
            var verdict2 = v.Commit(v.Plan((l) => { LayRigRoads(l); l.Buildings.Add(B("church", 100, 0, 1)); }), true);
            return verdict2.Done && verdict2.Paid == 5000 || Say($"    the church and the road round it, in one plan: {verdict2.Outcome} '{verdict2.Line}'");
        });

        // ---- F5 ------------------------------------------------------------
        failures += Check("PROPS STAY WHERE THE GAMEMAKER SET THEM (review F5, decisions R7): a building over a cart is refused, a prop on its doorstep too, one beside its walls (the Gamemaker's own style, the log counts his) stands; a building put back as the base drew it beside its props is the base's; the shipped layouts' own buildings and props are counted in the log", () =>
        {
            SettlementSite site = SiteAt(0, 0);
            var cottage = Rects(site, "cottage_small", -75, -80);
            // The footprint must be x -83 to -67 and z -91 to -69, and the doorstep x -67 to -65
            // and z -82 to -80. The table below is built from these edges.
            if (cottage.Item1 != new RectI(-83, -91, -67, -69) || cottage.Item3 != new RectI(-67, -82, -65, -80))
                return Say($"    FLOOR: the cottage stands at {cottage.Item1}, its doorstep {cottage.Item3}");

            // a cart in the footprint or on the doorstep refuses the cottage; one against its walls does not
            (int x, int z, bool refused, string what)[] carts =
            [
                (-75, -80, true, "the review's cart under the cottage"),
                (-83, -80, true, "a cart in the footprint's west column"),
                (-84, -80, false, "a cart against the west wall"),
                (-75, -91, true, "a cart in the footprint's south row"),
                (-75, -92, false, "a cart against the south wall"),
                (-75, -68, false, "a cart against the north wall"),
                (-66, -81, true, "a cart on the doorstep"),
                (-64, -81, true, "a cart a column past the doorstep"),
                (-63, -81, false, "a cart two past the doorstep"),
                (-64, -84, false, "a cart a column off the doorstep's corner")
            ];
            foreach ((int x, int z, bool refused, string what) in carts)
            {
                // For every row, WithCart's answer must be the prop refusal exactly when the row
                // says refused.
                if (refused != Is(WithCart(x, z, "cottage_small", -75, -80), "A PROP IS IN THE WAY"))
                    return Say($"    {what} ({x},{z}): {Said(WithCart(x, z, "cottage_small", -75, -80))}");
            }

            // the base's cottage put back beside the base's barrel is the base's; a column over, on the barrel, is not
            var withBarrel = Hamlet();
            // The barrel at (69,20) sits beside the base's cottage at (60,20). With the footprint
            // shifted by the same offsets as at (-75,-80), it ends at x 68.
            withBarrel.Props = [new SettlementLayoutProp { AssetId = "barrel", X = 69, Z = 20 }];
            var cleared = withBarrel.Copy();
            cleared.Buildings.RemoveAll((b) => b.Structure == "cottage_small");
            // The cottage goes back at the spot the base drew, with withBarrel as the base, and
            // must pass even though the barrel is close.
            string putBack = Add(cleared, "cottage_small", 60, 20, 0, 1, null, null, null, withBarrel);
            if (putBack != null) return Say($"    the cottage put back beside the base's barrel: {putBack}");
            // One column east, at x 61, the footprint reaches x 69 and covers the barrel, so the
            // prop refusal must appear.
            if (!Is(Add(cleared, "cottage_small", 61, 20, 0, 1, null, null, null, withBarrel), "A PROP IS IN THE WAY"))
                return Say("    the cottage a column over, on the barrel");

            // This survey only prints counts. It asserts nothing, so a layout with a prop inside a
            // footprint shows up in the log but does not fail the case.
            int buildings = 0, beside = 0, inside = 0;
            foreach (var layout in SettlementLayouts.All)
            foreach (var b in layout.Buildings.Where((b) => VillageCatalogue.IsForSale(VillageCatalogue.Classify(b.Structure))))
                {
                    buildings++;
                    var rects = Rects(site, b.Structure, b.X, b.Z, b.Rotation);
                    // Prop coordinates are relative to the well, so site.X and site.Z are added to
                    // compare them with the world rectangles. At this site both are zero.
                    if (layout.Props.Any((p) => rects.Item2.Contains(site.X + p.X, site.Z + p.Z))) beside++;
                    if (layout.Props.Any((p) => rects.Item1.Contains(site.X + p.X, site.Z + p.Z))) inside++;
                }
            Console.WriteLine($"    the shipped layouts: {buildings} buildings a mayor can buy, {beside} with one of the Gamemaker's props within two of their walls, {inside} with one inside the footprint (props stand beside walls, never inside: a NEW building keeps its footprint and doorstep clear of them, and a lot cleared of a building keeps that building's props)");

            using (var v = new Rig(100_000))
            {
                // The rig's base is replaced before the snapshot, so the cart is part of what the
                // layout is judged against from the start.
                v.Base = Hamlet();
                v.Base.Props = [new SettlementLayoutProp { AssetId = "cart", X = -75, Z = -80 }];
                var before = v.Snapshot();
                var verdict = v.Commit(v.Plan((l) => l.Buildings.Add(B("cottage_small", -75, -80))), true);
                return !verdict.Done && verdict.Line == "A PROP IS IN THE WAY" && v.Snapshot() == before
                    || Say($"    over a cart, through the door: {verdict.Outcome} '{verdict.Line}'");
            }
        });

        // ---- F11 -----------------------------------------------------------
        failures += Check("A ROAD TO A BUILDING TAKEN AWAY GOES NOWHERE (review F11): the roads are judged after every plan, not only a plan of roads - a mayor's road to a church is stranded when the church goes, and so is the base's own road to a house taken away; taken away with its road, either goes; the Gamemaker's own road that went nowhere in the base still is not asked", () =>
        {
            using (var rig = new Rig(100_000))
            {
                // The church and its road go in as one plan. The road runs along z 74 from x -60
                // to -50 (Range(-60, 11)).
                var built = rig.Commit(rig.Plan((l) => { l.Buildings.Add(B("church", -60, 85)); l.Roads.AddRange(Enumerable.Range(-60, 11).Select((x) => C(x, 74))); }), true);
                if (!built.Done) return Say($"    FLOOR: the church and its road: {built.Outcome} '{built.Line}'");
                string before = rig.Snapshot();
                // Removing only the church leaves that road stranded, and the plan must be refused
                // with no change.
                var stranded = rig.Commit(rig.Plan((l) => l.Buildings.RemoveAll((b) => b.Structure == "church")), true);
                if (stranded.Done || stranded.Line != "A ROAD GOES NOWHERE" || rig.Snapshot() != before)
                    return Say($"    the church taken away, its road left: {stranded.Outcome} '{stranded.Line}'");
                var both = rig.Commit(rig.Plan((l) =>
                {
                    l.Buildings.RemoveAll((b) => b.Structure == "church");
                    // This filter matches exactly the eleven cells laid with the church, so
                    // removing church and road together leaves no stranded road.
                    l.Roads.RemoveAll((c) => c.Z == 74 && c.X >= -60 && c.X <= -50);
                }), true);
                if (!both.Done) return Say($"    the church taken away with its road: {both.Outcome} '{both.Line}'");
            }
            using (var rig = new Rig(100_000))
            {
                // The base gets a path from x 71 to 73 at z 20, leading up to the cottage at
                // (60,20). It is added before the snapshot, so it is part of the base for every
                // commit below.
                rig.Base.Roads.AddRange(Enumerable.Range(71, 3).Select((x) => C(x, 20)));
                string before = rig.Snapshot();
                var stranded = rig.Commit(rig.Plan((l) => l.Buildings.RemoveAll((b) => b.Structure == "cottage_small")), true);
                if (stranded.Done || stranded.Line != "A ROAD GOES NOWHERE" || rig.Snapshot() != before)
                    return Say($"    the cottage taken away, the base's path to it left: {stranded.Outcome} '{stranded.Line}'");
                var both = rig.Commit(rig.Plan((l) =>
                {
                    l.Buildings.RemoveAll((b) => b.Structure == "cottage_small");
                    // Removing the cottage together with those three path cells is allowed.
                    l.Roads.RemoveAll((c) => c.Z == 20 && c.X >= 71 && c.X <= 73);
                }), true);
                if (!both.Done) return Say($"    the cottage taken away with its path: {both.Outcome} '{both.Line}'");
            }
            using (var rig = new Rig(100_000))
            {
                // Here the base gets a road x 80 to 90 along z 100 that leads to nothing. An
                // unrelated removal must still be done, because the base's own island is not
                // judged.
                rig.Base.Roads.AddRange(Enumerable.Range(80, 11).Select((x) => C(x, 100)));
                var island = rig.Commit(rig.Plan((l) => l.Buildings.RemoveAll((b) => b.Structure == "blacksmith")), true);
                return island.Done || Say($"    a removal in a village whose base has an island of road: {island.Outcome} '{island.Line}'");
            }
        });

        // ---- F13 -----------------------------------------------------------
        failures += Check("THE WELL'S SQUARE IS THE HUB (review F13): a road reaches the well on the square's paving - a third of the village's radius, 18 to 30 (PlazaRadiusFor) - so every road of the hamlet cut back to stop 25 out still reaches its gates, cut to 31 they do not; a small village's square is 18", () =>
        {
            var hamlet = Hamlet();
            // RunsFrom cuts every road of the hamlet back so it stops 25 from the well. On the
            // hamlet's square of 30 they all still reach their gates.
            string near = VillagePlacement.RoadsOk(SiteAt(0, 0), hamlet, RunsFrom(25, hamlet), hamlet.Buildings);
            if (near != null) return Say($"    every road stopping 25 out, on the square of 30: {near}");
            // Cut back to 31, one past the square, the roads no longer connect, and the gate
            // refusal must appear.
            if (!Is(VillagePlacement.RoadsOk(SiteAt(0, 0), hamlet, RunsFrom(31, hamlet), hamlet.Buildings), "A ROAD MUST REACH EVERY GATE"))
                return Say($"    every road stopping 31 out: {Said(VillagePlacement.RoadsOk(SiteAt(0, 0), hamlet, RunsFrom(31, hamlet), hamlet.Buildings))}");
            // A site of radius 54 must have a square of 18, which is 54 divided by 3.
            SettlementSite small = SiteAt(0, 0, 54);
            if (SettlementSites.PlazaRadiusFor(small) != 18)
                return Say($"    FLOOR: a village of radius 54 has a square of {SettlementSites.PlazaRadiusFor(small)}");
            var spur = new SettlementLayout { Id = "spur" }; spur.Gates = [C(50, 0)];
            // Range(18, 33) lays x 18 through 50 along z 0, from the edge of the 18 square to the
            // gate at (50,0).
            spur.Roads = Enumerable.Range(18, 33).Select((x) => C(x, 0)).ToList();
            string onSquare = VillagePlacement.RoadsOk(small, spur, VillageEdit.RunsOf(spur.Roads), null);
            if (onSquare != null) return Say($"    a road stopping 18 out, on a square of 18: {onSquare}");
            // RoadRun(0, 19, 32) covers x 19 to 50. Starting one past the square, it must fail the
            // gate rule. Null buildings are passed because the spur layout has none.
            return Is(VillagePlacement.RoadsOk(small, spur, [new RoadRun(0, 19, 32)], null), "A ROAD MUST REACH EVERY GATE")
                || Say("    a road stopping 19 out reaches a square of 18");
        });

        // ---- F12 -----------------------------------------------------------
        failures += Check("A HOME SWAPPED FOR ANOTHER KEEPS A HOME (review F12): the village's one home taken away and another put up in the same plan is done; the one home taken away with nothing put up is refused (THE VILLAGE MUST KEEP ONE HOME); KeepsAHome judges a village by what it is left with", () =>
        {
            using var rig = new Rig(100_000);
            // The hamlet starts with two homes, cottage_small and house_tall. After this commit
            // house_tall is the only one left.
            if (!rig.Commit(rig.Plan((l) => l.Buildings.RemoveAll((b) => b.Structure == "cottage_small")), true).Done)
                return Say("    FLOOR: the first home could not be taken away");
            string before = rig.Snapshot();
            var last = rig.Commit(rig.Plan((l) => l.Buildings.RemoveAll((b) => b.Structure == "house_tall")), true);
            if (last.Done || last.Line != "THE VILLAGE MUST KEEP ONE HOME" || rig.Snapshot() != before)
                return Say($"    the last home taken away: {last.Outcome} '{last.Line}'");
            // The removal is refused above and the snapshot is unchanged, so this plan starts from
            // a village with house_tall as its only home. It swaps that home for a wide cottage
            // and must be charged 2000.
            var swapped = rig.Commit(rig.Plan((l) =>
            {
                l.Buildings.RemoveAll((b) => b.Structure == "house_tall");
                l.Buildings.Add(B("cottage_wide", 85, 70));
            }), true);
            if (!swapped.Done || swapped.Paid != 2000) return Say($"    the last home swapped for another: {swapped.Outcome} '{swapped.Line}'");
            var homes = Hamlet();
            var none = homes.Copy();
            // This removes every building that classifies as Home, leaving a copy with no home at
            // all.
            none.Buildings.RemoveAll((b) => VillageCatalogue.Classify(b.Structure) == VillageClass.Home);
            var stillNone = none.Copy();
            // KeepsAHome only refuses when the village goes from having a home to having none. A
            // village that already had none, or that keeps its homes, passes.
            return VillagePlacement.KeepsAHome(homes, none) == "THE VILLAGE MUST KEEP ONE HOME"
                && VillagePlacement.KeepsAHome(none, stillNone) == null
                && VillagePlacement.KeepsAHome(homes, homes) == null
                || Say("    KeepsAHome does not judge by what the village is left with");
        });

        // ---- F6 ------------------------------------------------------------
        failures += Check("SUSPENDED CHANGES ARE NEVER THROWN AWAY (review F6, decisions R6): when the Gamemaker redraws a village's layout under its mayor's paid changes, a new plan is refused (SUSPENDED) and the town's record is untouched - the paid church still in it; a tier can still be bought, the edit carried; and when the base matches again the village is changed as before", () =>
        {
            using var rig = new Rig(100_000);
            if (!rig.Commit(rig.Plan((l) => l.Buildings.Add(B("church", -30, 85))), true).Done) return Say("    FLOOR: the church could not be bought");
            var oldBase = rig.Base;
            // The stored edit's JSON is kept so later checks can compare it text for text.
            string paid = rig.Keeper.Town(0, 0).Edit.ToJson();
            // Adding a lamp post makes a new base that differs from the one the church was bought
            // against. Making it the rig's base stands for the village being redrawn.
            var v3 = oldBase.Copy(); v3.Buildings.Add(B("lamp_post", 100, 100));
            rig.Base = v3; // the redrawn base
            // This floor check must find that the stored edit no longer matches v3. Otherwise the
            // suspension below would not be tested.
            if (rig.Keeper.Town(0, 0).Edit.Matches(v3)) return Say("    FLOOR: the stored edit still matches the redrawn base");
            var v4 = v3.Copy(); v4.Roads.AddRange(Enumerable.Range(2, 29).Select((z) => C(30, z)));
            // This plan is made by calling Propose directly with v3 as its base, not through
            // rig.Plan. It is the plan a mayor would send against the redrawn village.
            VillageEdit plan = MayorRequests.Propose(v3, v4, 0, 0, 0);
            string before = rig.Snapshot();
            var verdict = rig.Commit(plan, true);
            // The check needs the Suspended outcome, the exact line and an unchanged snapshot.
            if (verdict.Done || verdict.Outcome != MayorOutcome.Suspended || verdict.Line != "THIS VILLAGE WAS REDRAWN BY THE GAMEMAKER - CHANGES SUSPENDED" || rig.Snapshot() != before)
                return Say($"    a plan over suspended changes: {verdict.Outcome} '{verdict.Line}'");
            if (rig.Keeper.Town(0, 0).Edit.ToJson() != paid) return Say("    the suspended edit was changed");
            // the tier is not suspended — only the individual selections are
            var tier = rig.Tier(true);
            // The tier climb must be done and must leave the edit's JSON exactly as it was paid.
            if (!tier.Done || rig.Keeper.Town(0, 0).Edit.ToJson() != paid)
                return Say($"    a tier bought while suspended: {tier.Outcome} '{tier.Line}', the edit {(rig.Keeper.Town(0, 0).Edit.ToJson() == paid ? "kept" : "lost")}");
            // …and when the base matches again the village is changed as before
            rig.Base = oldBase;
            var again = rig.Commit(rig.Plan((l) => l.Buildings.Add(B("cottage_small", -75, -80))), true);
            if (!again.Done || !rig.Standing.Buildings.Any((b) => b.Structure == "church")) return Say($"    the base matching again: {again.Outcome} '{again.Line}'");
            return true;
        });

        // ---- F7 ------------------------------------------------------------
        failures += Check("ONLINE: ONE TIER BEYOND THE REGION, ONCE (review F7, decisions R10b): with the online cap (MayorBook.OnlineTierSteps = 1) a ring-1 village climbs to 2 for 10,000 and no further (ADVANCED ONE TIER BEYOND THIS REGION, free); a ring-3 village to 4 for 15,000; a ring-5 village not at all; a stored tier past the cap is read down to it (VillageTiers.Use with the cap) and buys nothing; single player (Unlimited) keeps the whole ladder; Ceiling is the ring climbed so many rungs", () =>
        {
            // The five cases pin Ceiling: ring plus steps, never above 5. Ceiling(1,2) is 3 and
            // Ceiling(5,1) stays 5. Ceiling(3, int.MaxValue) must come out 5, so the sum must be
            // capped without wrapping.
            if (VillageTiers.Ceiling(1, 1) != 2 || VillageTiers.Ceiling(5, 1) != 5 || VillageTiers.Ceiling(3, int.MaxValue) != 5 || VillageTiers.Ceiling(2, 0) != 2 || VillageTiers.Ceiling(1, 2) != 3)
                return Say($"    Ceiling: (1,1) {VillageTiers.Ceiling(1, 1)}, (5,1) {VillageTiers.Ceiling(5, 1)}, (3,all) {VillageTiers.Ceiling(3, int.MaxValue)}, (2,0) {VillageTiers.Ceiling(2, 0)}, (1,2) {VillageTiers.Ceiling(1, 2)}");
            int cap = 1; // the online cap, pinned
            // online, ring 1: one rung up for 10,000, then the wall says so, then nothing
            using (var rig = new Rig(100_000))
            {
                // Each rig installs the tier reading with the cap before it climbs, because
                // VillageTiers is read through static state.
                VillageTiers.Use(rig.Keeper.StoredTier, cap);
                // The village at the origin is on ring 1. The first climb must cost 10,000 and
                // bring it to tier 2.
                var up = rig.Tier(online: true, unlimited: false, cap: cap);
                if (!up.Done || up.Paid != 10_000 || VillageTiers.Of(0, 0) != 2) return Say($"    online, ring 1, the first climb: {up.Outcome} '{up.Line}' paid {up.Paid}, trades at {VillageTiers.Of(0, 0)}");
                string before = rig.Snapshot();
                var again = rig.Tier(online: true, unlimited: false, cap: cap);
                // The second climb hits the cap and is refused with Max. It keeps the snapshot
                // unchanged, and its line is different from the one for the top tier.
                if (again.Outcome != MayorOutcome.Max || again.Line != "ADVANCED ONE TIER BEYOND THIS REGION - THE MOST THIS VILLAGE CAN BE" || rig.Snapshot() != before)
                    return Say($"    online, ring 1, the second climb: {again.Outcome} '{again.Line}'");
                // a village filed before the cap (a stored 5 at ring 1): reads as 2, climbs no further
                rig.Keeper.SetTown(new VillageTownRecord { X = 0, Z = 0, Tier = 5, Revision = rig.Revision });
                if (VillageTiers.Of(0, 0) != 2) return Say($"    online, a stored 5 at ring 1 trades at {VillageTiers.Of(0, 0)}");
                string before2 = rig.Snapshot();
                var climb = rig.Tier(online: true, unlimited: false, cap: cap);
                if (climb.Outcome != MayorOutcome.Max || rig.Snapshot() != before2)
                    return Say($"    online, a stored 5 at ring 1, a climb: {climb.Outcome} '{climb.Line}'");
                // The reading is reinstalled without a cap. The next climb checks that the cap
                // passed to Tier is enough on its own to stop the climb.
                VillageTiers.Use(rig.Keeper.StoredTier); // the uncapped reading
                // the cap handed to the climb is what binds
                string before3 = rig.Snapshot();
                var climb2 = rig.Tier(online: true, unlimited: false, cap: cap);
                if (climb2.Outcome != MayorOutcome.Max || climb2.Line != "ADVANCED ONE TIER BEYOND THIS REGION - THE MOST THIS VILLAGE CAN BE" || rig.Snapshot() != before3)
                    return Say($"    online, the tiers installed without the cap, a stored 5 at ring 1: {climb2.Outcome} '{climb2.Line}'");
                // single player has no cap: 2 climbs further
                rig.Keeper.SetTown(new VillageTownRecord { X = 0, Z = 0, Tier = 2, Revision = rig.Revision });
                var free = rig.Tier(online: true, unlimited: false);
                if (!free.Done || free.Paid != 12_500 || VillageTiers.Of(0, 0) != 3) return Say($"    single player, 2 to 3: {free.Outcome} '{free.Line}' paid {free.Paid}");
            }
            // online, ring 3 and ring 5
            WorldRings.Reset();
            (int x, int z)? three = FindTier(3), five = FindTier(5);
            // If either ring is missing, the case prints a note and counts as passed rather than
            // failed.
            if (three == null || five == null) { Console.WriteLine("    (the rings have no third or fifth tier: the ring-3 and ring-5 cases skipped)"); return true; }
            using (var rig = new Rig(100_000, three.Value.x, three.Value.z))
            {
                VillageTiers.Use(rig.Keeper.StoredTier, cap);
                var up = rig.Tier(online: true, unlimited: false, cap: cap);
                // On ring 3, one climb must cost 15,000 and reach tier 4. A second climb must get
                // the cap line.
                if (!up.Done || up.Paid != 15_000 || VillageTiers.Of(three.Value.x, three.Value.z) != 4) return Say($"    online, ring 3: {up.Outcome} '{up.Line}' paid {up.Paid}");
                if (rig.Tier(online: true, unlimited: false, cap: cap).Line != "ADVANCED ONE TIER BEYOND THIS REGION - THE MOST THIS VILLAGE CAN BE") return Say("    online, ring 3, a second climb");
            }
            using (var rig = new Rig(100_000, five.Value.x, five.Value.z))
            {
                VillageTiers.Use(rig.Keeper.StoredTier, cap);
                string before = rig.Snapshot();
                var verdict = rig.Tier(online: true, unlimited: false, cap: cap);
                // Ring 5 is already at the top, so the refusal is the highest-tier line, not the
                // cap line.
                return verdict.Outcome == MayorOutcome.Max && verdict.Line == "ALREADY THE HIGHEST TIER" && rig.Snapshot() == before
                    ? true : Say($"    online, ring 5: {verdict.Outcome} '{verdict.Line}'");
            }
        });

        // ---- F8 ------------------------------------------------------------
        failures += Check("REPUTATION FOR EXPANDING THE TOWN (review F8, decisions R51-R54): MayorRewards.For pays 10 a home, 15 a special building, 20 a stall past the town's HIGH-WATER MARK (from the base's counts) and raises the mark; a removal pays nothing and lowers nothing; the tier climbs pay 25, 30, 35, 40", () =>
        {
            // The book is reset so the default values checked next are not changed by an earlier
            // case.
            MayorBook.Reset();
            MayorBook book = MayorBook.Default;
            var gm = Hamlet();
            if (book.RepHome != 10 || book.RepSpecial != 15 || book.RepStall != 20) return Say($"    the book pays {book.RepHome}, {book.RepSpecial}, {book.RepStall}");
            // RepForTier must give 25, 30, 35 and 40 for climbs 1 to 4 (20 plus 5 per climb) and 0
            // for climb 0.
            if (book.RepForTier(1) != 25 || book.RepForTier(2) != 30 || book.RepForTier(3) != 35 || book.RepForTier(4) != 40 || book.RepForTier(0) != 0)
                return Say("    the tier climbs do not pay 25, 30, 35, 40");

            (string label, Action<SettlementLayout> with, TownHighWater mark, int points, int homes, int specials, int stalls)[] cases =
            [
                ("a home", (l) => l.Buildings.Add(B("cottage_small", -75, -80)), null, 10, 3, 1, 1),
                ("a church", (l) => l.Buildings.Add(B("church", -30, 85)), null, 15, 2, 2, 1),
                ("a stall", (l) => l.Buildings.Add(B("merchant_stall_munitions", 85, -80)), null, 20, 2, 1, 2),
                // a home, a special and a stall at once: each pays
                ("a home, a church and a stall", (l) => { l.Buildings.Add(B("cottage_small", -75, -80)); l.Buildings.Add(B("church", -30, 85)); l.Buildings.Add(B("merchant_stall_munitions", 85, -80)); }, null, 45, 3, 2, 2),
                // removals pay nothing
                ("a home taken away", (l) => l.Buildings.RemoveAll((b) => b.Structure == "cottage_small"), null, 0, 2, 1, 1),
                // a town whose mark is above the base's: the first back pays nothing
                ("a home back to the mark", (l) => l.Buildings.Add(B("cottage_small", -75, -80)), new TownHighWater { Homes = 3, Specials = 1, Stalls = 1 }, 0, 3, 1, 1),
                // …and a new home past the mark pays
                ("two homes, one past the mark", (l) => { l.Buildings.Add(B("cottage_small", -75, -80)); l.Buildings.Add(B("cottage_wide", 85, 80)); }, new TownHighWater { Homes = 3, Specials = 1, Stalls = 1 }, 10, 4, 1, 1),
                // fixtures are nothing: the lamp post is not a classified building, so 0 points and no mark
                ("a lamp post", (l) => l.Buildings.Add(B("lamp_post", 30, 30)), null, 0, 2, 1, 1)
            ];
            foreach ((string label, Action<SettlementLayout> with, TownHighWater mark, int points, int homes, int specials, int stalls) in cases)
            {
                // Each row starts from a fresh copy of the base, so no row sees another row's
                // changes.
                var updated = gm.Copy(); with(updated);
                MayorReward reward = MayorRewards.For(book, gm, updated, mark);
                if (reward.Points != points || reward.HighWater.Homes != homes || reward.HighWater.Specials != specials || reward.HighWater.Stalls != stalls)
                    return Say($"    {label}: {reward.Points} points, mark {reward.HighWater.Homes}/{reward.HighWater.Specials}/{reward.HighWater.Stalls}, not {points}, {homes}/{specials}/{stalls}");
            }
            // the book handed in is what is read, never Default
            var custom = book with { RepHome = 100 };
            var plus = gm.Copy(); plus.Buildings.Add(B("cottage_small", -75, -80));
            return MayorRewards.For(custom, gm, plus, null).Points == 100 || Say("    the book handed in does not price it");
        });

        // ---- F8 (through the door) -------------------------------------------
        failures += Check("REPUTATION THROUGH THE DOOR (review F8, R52-R54): a home bought pays its mayor 10 through the award hook - once the town is filed with its new revision and BEFORE the keeper tells the world - and says so ('+10 REPUTATION'); taking it away and building it again, or a successor rebuilding it, pays nothing; a new home past the mark pays; a tier climbed pays 25; a refused plan pays nothing; no hook, no points (the mark still rises); a hook that throws leaves the change done and the world told", () =>
        {
            using var rig = new Rig(200_000);

            // the hook records the town's revision when it is asked and how often the world was told by then
            var given = new List<(int, int, int, int, int)>();
            // Each call to the hook records x, z and points, the town's revision at that moment
            // (or -1 if there is no town), and how many times the world had been told by then.
            var award = new MayorRequests.AwardReputation((x, z, points) => given.Add((x, z, points, rig.Keeper.Town(x, z)?.Revision ?? -1, rig.Told.Count)));

            // a home: +10, said, the mark filed — and the hook ran before the world was told
            var v1 = rig.Commit(rig.Plan((l) => l.Buildings.Add(B("cottage_small", -75, -80))), true, award: award);
            if (!v1.Done || v1.Reputation != 10 || !v1.Line.EndsWith("+10 REPUTATION", StringComparison.Ordinal)) return Say($"    a home: {v1.Outcome} '{v1.Line}' reputation {v1.Reputation}");
            // The hook must have been called once, with the town already at revision 1 and nobody
            // told yet. This shows the filing comes before the hook and the hook comes before
            // telling.
            if (given.Count != 1 || given[0] != (0, 0, 10, 1, 0)) return Say($"    the hook was asked {string.Join(", ", given)} (want once, (0,0) 10 points, the town at revision 1, nobody told yet)");
            if (rig.Told.Count != 1) return Say($"    the world was told {rig.Told.Count} times");
            var mark = rig.Keeper.Town(0, 0).HighWater;
            // After one added home the filed mark must be 3/1/1, the base's 2/1/1 plus the
            // cottage.
            if (mark == null || mark.Homes != 3 || mark.Specials != 1 || mark.Stalls != 1) return Say("    the town's high-water mark is not filed");

            // the cottage taken away: for nothing
            var v2 = rig.Commit(rig.Plan((l) => l.Buildings.RemoveAll((b) => b.Structure == "cottage_small" && b.X == -75)), true, award: award);
            // The removal must be done without calling the hook, so the count of calls stays at 1.
            if (!v2.Done || given.Count != 1) return Say("    a removal paid something");
            // built again: nothing
            var v3 = rig.Commit(rig.Plan((l) => l.Buildings.Add(B("cottage_small", -75, -80))), true, award: award);
            // The rebuilt cottage brings homes back to 3, which does not pass the mark, so there
            // are no points and no reputation text in the line.
            if (!v3.Done || v3.Reputation != 0 || given.Count != 1 || v3.Line.Contains("REPUTATION"))
                return Say($"    the home built again: {v3.Outcome} '{v3.Line}' reputation {v3.Reputation}");

            // a successor rebuilding it pays nothing either
            rig.Commit(rig.Plan((l) => l.Buildings.RemoveAll((b) => b.Structure == "cottage_small" && b.X == -75)), true, award: award);
            // TrySpend(funded.Coins) empties whatever a new Player starts with. GiveCoins then
            // leaves exactly 10,000 for this other player.
            var funded = new Player(); funded.TrySpend(funded.Coins); funded.GiveCoins(10_000);
            // The player argument sends this commit in as the funded player. The rebuild still
            // must not pay, because the mark belongs to the town and not to a mayor.
            var v4 = rig.Commit(rig.Plan((l) => l.Buildings.Add(B("cottage_small", -75, -80))), true, player: funded, award: award);
            if (!v4.Done || v4.Reputation != 0 || given.Count != 1) return Say($"    a successor rebuilding it: {v4.Outcome} reputation {v4.Reputation}");

            // a home past the mark: +10
            var v5 = rig.Commit(rig.Plan((l) => l.Buildings.Add(B("cottage_wide", 85, 70))), true, award: award);
            if (!v5.Done || v5.Reputation != 10 || given.Count != 2) return Say($"    a home past the mark: {v5.Outcome} reputation {v5.Reputation}");

            // a refused plan pays nothing
            var refused = rig.Commit(rig.Plan((l) => l.Buildings.Add(B("church", 0, -60))), true, award: award);
            if (refused.Done || given.Count != 2) return Say("    a refused plan paid something");

            // a tier climbed: +25, the hook asked at the new revision before the world was told
            int told = rig.Told.Count;
            int revision = rig.Revision;
            var v6 = rig.Tier(true, award: award);
            // The tier climb must call the hook with 25 points at the revision after the one
            // recorded before the climb, while the Told count is still the same as before.
            if (!v6.Done || v6.Reputation != 25 || !v6.Line.EndsWith("+25 REPUTATION", StringComparison.Ordinal) || given.Count != 3 || given[2] != (0, 0, 25, revision + 1, told))
                return Say($"    a tier: {v6.Outcome} '{v6.Line}' reputation {v6.Reputation}, the hook {string.Join(", ", given)}");
            mark = rig.Keeper.Town(0, 0).HighWater;
            // The tier commit must keep the mark of 4 homes set by the last purchase.
            if (mark == null || mark.Homes != 4) return Say("    the tier lost the town's high-water mark");

            // a home bought without a hook: no points, the mark still rises
            var v7 = rig.Commit(rig.Plan((l) => l.Buildings.Add(B("house_gable", 30, 100))), true);
            // Without a hook the home pays 0, but the mark still has to rise to 5.
            if (!v7.Done || v7.Reputation != 0 || rig.Keeper.Town(0, 0).HighWater is not { Homes: 5 })
                return Say($"    no hook: reputation {v7.Reputation}, mark {rig.Keeper.Town(0, 0).HighWater?.Homes}");

            // a hook that throws leaves the change done and the world told
            var told2 = rig.Told.Count;
            // The hook throws on every call. The church must still be built and the world told
            // exactly once more.
            var v8 = rig.Commit(rig.Plan((l) => l.Buildings.Add(B("church", -30, 85))), true,
                award: (_, _, _) => throw new InvalidOperationException("the board is gone"));
            if (!v8.Done || rig.Told.Count != told2 + 1 || !rig.Standing.Buildings.Any((b) => b.Structure == "church"))
                return Say($"    a hook that throws: {v8.Outcome} '{v8.Line}', told {rig.Told.Count - told2}");
            return true;
        });

        // ---- F14 -----------------------------------------------------------
        failures += Check("A SEEDED STATION IS NO MOVE (review F14, decisions R9): for a layout with no station, a plan built with Propose and the desk's seed (TravelKeeper.StationAt, at the village's edge) files no balloon and is done; the same plan without the seed would file the seed as a move, which is refused (beyond the cliff line); the seed moved inward is a move, filed and judged", () =>
        {
            using var rig = new Rig(100_000);
            // The base loses its station, so any station in a plan must be either the seed or a
            // move.
            rig.Base = Hamlet(); rig.Base.BalloonStation = null; // a village with no station yet
            // The seed is at x equal to the site's radius, the village's edge, with z 14.
            var seed = C(rig.Site.Radius, 14);
            var standing = rig.Base.Copy(); standing.BalloonStation = C(seed.X, seed.Z); standing.Buildings.Add(B("cottage_small", -75, -80));
            // When the seed is passed to Propose, a standing station on the seed's cell is not
            // filed, so Balloon must be null.
            VillageEdit withSeed = MayorRequests.Propose(rig.Base, standing, 0, 0, 0, seed);
            if (withSeed.Balloon != null) return Say($"    the seed was filed as a move to ({withSeed.Balloon.X},{withSeed.Balloon.Z})");
            VillageEdit without = MayorRequests.Propose(rig.Base, standing, 0, 0, 0);
            string before = rig.Snapshot();
            // Without the seed the same station is filed as a move. That move is beyond the cliff
            // line, so the plan is refused with nothing changed.
            var v11 = rig.Commit(without, true);
            if (v11.Done || v11.Line != "THAT IS BEYOND THE CLIFF LINE" || rig.Snapshot() != before)
                return Say($"    FLOOR: the seed sent as a move: {v11.Outcome} '{v11.Line}'");
            var v12 = rig.Commit(withSeed, true);
            if (!v12.Done || rig.Keeper.Town(0, 0).Edit.Balloon != null) return Say($"    the plan with the seed: {v12.Outcome} '{v12.Line}'");
            // …and a station moved inward of the seed is a move — filed, and judged
            var hamlet = rig.Standing; hamlet.BalloonStation = C(-100, -40);
            VillageEdit moved = MayorRequests.Propose(rig.Base, hamlet, 0, 0, 0, seed);
            if (moved.Balloon == null || moved.Balloon.X != -100 || moved.Balloon.Z != -40) return Say("    the seed moved inward is not filed as a move");
            var v13 = rig.Commit(moved, true);
            // The filed move must be done and stored at exactly (-100,-40).
            if (!v13.Done || rig.Keeper.Town(0, 0).Edit.Balloon is not { } s || s.X != -100 || s.Z != -40) return Say($"    the seed moved inward: {v13.Outcome} '{v13.Line}'");
            return true;
        });

        // ---- F15 -----------------------------------------------------------
        failures += Check("THE SITE IS WHERE THE WELL IS (review F15): at a village far from the origin every world question is asked in world columns - a deeded home's removal (its deed's world origin corner), a deeded neighbour's yard, the balloon onto a building and into a river, water under a new building - through the validators and through the door; asked at the well-relative corner instead, nobody owns anything", () =>
        {
            var fx = new Fix();
            SettlementSite site = SiteAt(37_000, -12_000);
            var hamlet = Hamlet();
            // The lamp post is removed from this hamlet before the checks below.
            hamlet.Buildings.RemoveAll((b) => b.Structure == "lamp_post");
            fx.tall = Rects(site, "house_tall", -60, 25, 2);
            fx.cottage = Rects(site, "cottage_small", 60, 20);
            // The house's world footprint must begin between x 36,900 and 37,000, just west of the
            // well at x 37,000.
            if (fx.tall.Item1.MinX < 36_900 || fx.tall.Item1.MinX > 37_000) return Say($"    FLOOR: the house is not in the world at the site ({fx.tall.Item1})");

            // a deeded home's removal: the deed's world rectangle is found by its origin corner
            fx.asked = [];
            if (!Is(VillagePlacement.CanRemove(site, hamlet, B("house_tall", -60, 25, 2), fx.Deeded, true), "SOMEONE OWNS THAT HOME - IT MUST BE SOLD FIRST"))
                return Say($"    the deeded house far from the origin: {Said(VillagePlacement.CanRemove(site, hamlet, B("house_tall", -60, 25, 2), fx.Deeded, true))}");
            // Any corner asked with |x| under 1000 could only be measured from the well and not in
            // the world, and that fails the case.
            if (fx.asked.Any((a) => Math.Abs(a.Item1) < 1000)) return Say($"    a deed was asked at a well-relative corner ({string.Join(", ", fx.asked)})");

            // a deeded neighbour's yard
            string r0 = Add(hamlet, "house_gable", 35, 20, 2, 1, null, fx.Deeded, site, null); if (!Is(r0, "TOO CLOSE TO A HOME SOMEONE OWNS")) return Say($"    a room in an owned home's yard far from the origin: {Said(Add(hamlet, "house_gable", 35, 20, 2, 1, null, fx.Deeded, site, null))}");
            string r1 = Add(hamlet, "house_gable", 35, 20, 2, 1, null, null, site, null); if (r1 != null) return Say($"    FLOOR: the same, nobody owning anything: {r1}");

            // the balloon onto a building, and into a river — far from the origin
            if (!Is(VillagePlacement.CanMoveBalloon(site, hamlet, hamlet, 60, 20, new Flat(100)), "TOO CLOSE TO ANOTHER BUILDING"))
                return Say($"    the balloon onto the cottage far from the origin: {Said(VillagePlacement.CanMoveBalloon(site, hamlet, hamlet, 60, 20, new Flat(100)))}");
            string r3 = VillagePlacement.CanMoveBalloon(site, hamlet, hamlet, -100, -40, new Flat(100)); if (r3 != null) return Say($"    FLOOR: a free spot far from the origin: {r3}");
            // Column 36,899 is x -101 from the well, one west of the station at -100. Water there
            // must refuse the move.
            if (!Is(VillagePlacement.CanMoveBalloon(site, hamlet, hamlet, -100, -40, new Streams((x, _) => x == 36_899)), "THERE IS WATER IN THE WAY"))
                return Say("    the balloon into a river far from the origin");
            // water under a new building
            if (!Is(Add(hamlet, "cottage_small", -75, -80, 0, 1, new Streams((x, _) => x == 36_922), null, site, null), "THERE IS WATER IN THE WAY"))
                return Say("    a cottage over a river far from the origin");

            // The rig is placed at the same far site, so the door uses world coordinates too.
            using var rig = new Rig(100_000, 37_000, -12_000);
            rig.Owners = fx.Deeded;
            // through the door: a plan removing the deeded house far from the origin is refused, wallet and layout intact
            var before = rig.Snapshot();
            var verdict = rig.Commit(rig.Plan((l) => l.Buildings.RemoveAll((b) => b.Structure == "house_tall")), true);
            if (verdict.Done || verdict.Line != "SOMEONE OWNS THAT HOME - IT MUST BE SOLD FIRST" || rig.Snapshot() != before)
                return Say($"    the deeded house through the door far from the origin: {verdict.Outcome} '{verdict.Line}'");
            // and the balloon onto the cottage far from the origin is refused through the door too
            rig.Owners = null;
            var verdict2 = rig.Commit(rig.Plan((l) => l.BalloonStation = C(60, 20)), true);
            return verdict2.Done == false && verdict2.Line == "TOO CLOSE TO ANOTHER BUILDING" || Say($"    the balloon onto the cottage through the door far from the origin: {verdict2.Outcome} '{verdict2.Line}'");
        });

        // ---- F16 -----------------------------------------------------------
        failures += Check("THE DESK'S LIST IS EXACTLY WHAT IS FOR SALE (review F16, decisions R16): every structure the catalogue sells is a row of the desk's list and nothing else is - so the host can never sell what the desk does not show; a price alone makes nothing a home (a priced point of interest is not for sale, the farmhouse is a farm piece), a priced street home is", () =>
        {
            var library = StructureLibrary.All;
            // The for-sale set covers every structure in the library whose class is for sale,
            // compared by ordinal name.
            var sold = library.Keys.Where((n) => VillageCatalogue.IsForSale(VillageCatalogue.Classify(n))).ToHashSet(StringComparer.Ordinal);
            var listed = VillageCatalogue.Offered(SiteAt(0, 0), 5, new SettlementLayout()).Select((r) => r.Structure).ToHashSet(StringComparer.Ordinal);
            // SetEquals fails in either direction, and the message lists both differences.
            if (!sold.SetEquals(listed))
                return Say($"    sold and not listed: {string.Join(", ", sold.Except(listed))}; listed and not sold: {string.Join(", ", listed.Except(sold))}");
            // a price alone makes nothing a home: a priced point of interest stays out of the first classes, and the farmhouse is a fixture
            var pricedPoi = new StructureDefinition { Name = "poi_priced_probe", Price = 500, SizeX = 21, SizeZ = 21 };
            if (VillageCatalogue.Classify(pricedPoi) is VillageClass.Home or VillageClass.Stall or VillageClass.Special)
                return Say($"    a priced point of interest is {VillageCatalogue.Classify(pricedPoi)}");
            if (library.TryGetValue("cottage_small", out var priced) && VillageCatalogue.Classify(priced) != VillageClass.Home)
                return Say("    a priced street home is not a home");
            if (library.TryGetValue("farm_farmhouse", out var farmhouse))
            {
                // A farmhouse with no price only prints a note. The Fixture check below applies
                // either way.
                if (!SettlementSource.ForSale(farmhouse)) Console.WriteLine("    (the farmhouse has no price in this library)");
                if (VillageCatalogue.Classify(farmhouse) != VillageClass.Fixture) return Say($"    the farmhouse is {VillageCatalogue.Classify(farmhouse)}");
            }
            return true;
        });

        // The total is the number of failed cases across every Check above.
        return failures;
    } // RunReview
}
