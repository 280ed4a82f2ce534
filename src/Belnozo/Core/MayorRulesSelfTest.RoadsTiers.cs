/*
 * Self-checks for the mayor's rules: road drawings judged by VillagePlacement.RoadsOk, and the
 * tier-buying checks, with small builders the checks share. RunRoads and RunTiers each start from
 * 0 and add up the results of Check over named scenarios. Each road scenario is a lambda that
 * returns true when every case matches, or returns what Say gives back, with the failing case as
 * its message. Most cases build a fresh Hamlet layout or a hand-made SettlementLayout, turn cells
 * into runs with VillageEdit.RunsOf, and compare the reason RoadsOk returns (null meaning
 * accepted) against an expected reason string through Is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class MayorRulesSelfTest
{
    /// <summary>
    /// Keeps the layout's road cells for which cut is false and regroups them into runs, so a check
    /// can redraw a layout with a gap or a missing arm.
    /// </summary>
    private static List<RoadRun> RunsWithout(SettlementLayout layout, Func<SettlementLayoutCell, bool> cut)
        => VillageEdit.RunsOf(layout.Roads.Where(c => !cut(c)));

    /// <summary>
    /// The four road checks are summed in order; each Check call receives its description and its
    /// lambda.
    /// </summary>
    private static int RunRoads() => 0
        + Check("RoadsOk passes the Gamemaker's own roads: the roads of every shipped layout, drawn again exactly as they are (as row spans, with the layout's own buildings or none given), are accepted - nobody re-judges the drawing - and 'unchanged' (null) is never judged; but a drawing of NO road is refused where a gate was joined to the well", () =>
        {
            // bare counts layouts whose empty drawing is refused, and judged counts the layouts
            // looked at; they feed the FLOOR guard after the loop.
            var bare = 0; var judged = 0;
            foreach (var layout in SettlementLayouts.All)
            {
                judged++;
                var runs = VillageEdit.RunsOf(layout.Roads);
                // The layout's own cells regrouped as runs must pass, first with the layout's
                // buildings and then with null buildings.
                var asDrawn = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), layout, runs, layout.Buildings);
                if (asDrawn != null) return Say($"    {layout.Id}: its own roads, as drawn: {asDrawn}");
                var noBuildings = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), layout, runs, null);
                if (noBuildings != null) return Say($"    {layout.Id}: its own roads, buildings left to the base: {noBuildings}");
                // A null run list stands for 'unchanged' and must come back null.
                var unchanged = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), layout, null, null);
                if (unchanged != null) return Say($"    {layout.Id}: 'unchanged' was judged: {unchanged}");
                // An empty run array is a drawing of no road; the only refusal allowed here is the
                // gate reason, and that refusal is counted in bare.
                var none = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), layout, Array.Empty<RoadRun>(), null);
                if (none != null && none != "A ROAD MUST REACH EVERY GATE") return Say($"    {layout.Id}: no road at all: {none}");
                if (none != null) bare++;
                Console.WriteLine($"    {layout.Id}: {layout.Roads.Count} cells as {runs.Count} runs - accepted as drawn; no road at all {(none == null ? "accepted (no gate was joined to the well)" : "refused")}");
            }
            // If layouts were judged but none refused the empty drawing, the gate rule was never
            // exercised by shipped data, so the check fails.
            if (judged > 0 && bare == 0) return Say("    FLOOR: not one shipped layout minds having no road at all");

            var island = Hamlet();
            // Adds an island of 11 cells at z 100, x 80 to 90, not joined to the hamlet's cross;
            // redrawn whole, it must still pass.
            island.Roads.AddRange(Enumerable.Range(80, 11).Select(x => C(x, 100)));
            var islandReason = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), island, VillageEdit.RunsOf(island.Roads), island.Buildings);
            if (islandReason != null) return Say($"    the Gamemaker's own island of road, drawn again whole: {islandReason}");
            // Dropping the cells with x above 84 leaves x 80 to 84, which must be refused as going
            // nowhere.
            if (!Is(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), island, RunsWithout(island, c => c.Z == 100 && c.X > 84), island.Buildings),
                    "A ROAD GOES NOWHERE")) return Say("    half of the Gamemaker's island, left standing");
            // The predicate cuts nothing, so this is the whole island plus a run at z 110, x 80 to
            // 84, a second island ten away.
            var second = RunsWithout(island, _ => false).Concat([new RoadRun(110, 80, 5)]).ToList();
            if (!Is(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), island, second, island.Buildings), "A ROAD GOES NOWHERE"))
                return Say("    a second island beside the Gamemaker's");
            return true;
        })
        + Check("RoadsOk keeps every gate that was reached REACHED (R8: 'A ROAD MUST REACH EVERY GATE'): a stub by the well, no road, the east arm cut in two, a drawing that stops short of the well's square - all refused; the cross redrawn whole stands; and a gate the Gamemaker's own roads never joined (one stands nine voxels off its road) is not asked for", () =>
        {
            // Runs are (z, starting x, length), as the spur cases below show: (0, 30, 69) covers x
            // 30 to 98.
            var layout = Hamlet();
            var runs = VillageEdit.RunsOf(layout.Roads);
            var crossReason = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), layout, runs, layout.Buildings);
            if (crossReason != null) return Say($"    the cross redrawn whole: {crossReason}");
            (string Name, List<RoadRun> Roads)[] unreached =
            [
                ("a stub by the well", [new RoadRun(0, -5, 11)]),
                ("no road", []),
                ("the east arm cut in two", RunsWithout(layout, c => c.X is >= 60 and <= 62 && c.Z is >= -1 and <= 1)),
                ("the west arm gone", RunsWithout(layout, c => c.X < -5 && c.Z is >= -1 and <= 1)),
                ("the north arm gone", RunsWithout(layout, c => c.Z > 5 && c.X is >= -1 and <= 1)),
            ];
            // Each drawing loses a gate the base roads reached and must be refused with the gate
            // reason; the call is repeated only to put the reason into the message.
            foreach (var (name, given) in unreached)
            {
                if (!Is(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), layout, given, layout.Buildings), "A ROAD MUST REACH EVERY GATE"))
                    return Say($"    {name}: {Said(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), layout, given, layout.Buildings))}");
            }
            // The gate is at x 100 on z 0 and the road covers x 30 to 100, so it starts exactly at
            // the plaza radius checked on the next line.
            var spur = new SettlementLayout { Id = "spur", Gates = [C(100, 0)], Roads = Enumerable.Range(30, 71).Select(x => C(x, 0)).ToList() };
            // The numbers below assume a plaza radius of 30; any other radius would make the near
            // and short cases test something else.
            if (SettlementSites.PlazaRadiusFor(SiteAt(0, 0, Radius)) != 30) return Say($"    FLOOR: the square reaches {SettlementSites.PlazaRadiusFor(SiteAt(0, 0, Radius))}");
            var tooShort = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), spur, VillageEdit.RunsOf(spur.Roads), null);      // 30..100 along x 0
            if (tooShort != null) return Say($"    a road that stops 30 from the well's middle: {tooShort}");
            // Starting at x 31, one past the plaza edge, must be refused, so the road has to touch
            // the well's square.
            if (!Is(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), spur, [new RoadRun(0, 31, 70)], null), "A ROAD MUST REACH EVERY GATE"))
                return Say($"    a road that stops 31 from the well's middle: {Said(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), spur, [new RoadRun(0, 31, 70)], null))}");
            var touching = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), spur, [new RoadRun(0, 30, 69)], null);
            if (touching != null) return Say($"    a road that stops 2 short of the gate (x 98): {touching}");
            if (!Is(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), spur, [new RoadRun(0, 30, 68)], null), "A ROAD MUST REACH EVERY GATE"))
                return Say($"    a road that stops 3 short of the gate (x 97): {Said(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), spur, [new RoadRun(0, 30, 68)], null))}");
            var extraGate = Hamlet();
            extraGate.Gates.Add(C(60, -120));   // nobody roaded it
            // The base runs are reused unchanged, so the added gate at x 60, z -120 was never
            // joined and must not be demanded.
            var reasonG = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), extraGate, runs, extraGate.Buildings);
            return reasonG == null || Say($"    a gate the base never joined was asked for: {reasonG}");
        })
        + Check("RoadsOk refuses a road that GOES NOWHERE (the house rule: a road ends at a gate, a door or another road): an island of road in a field is refused, one that runs to a building (within 3 of its footprint) or on to a gate stands, three is near enough and four is not, and the buildings that count are the village's as it will be", () =>
        {
            var layout = Hamlet();
            var cross = VillageEdit.RunsOf(layout.Roads);
            // Adds the given runs to the full cross and expects the nowhere reason, judged against
            // the given buildings.
            bool Ends(IEnumerable<SettlementLayoutBuilding> build, params RoadRun[] runs) => Is(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), layout,
                cross.Concat(runs).ToList(), build), "A ROAD GOES NOWHERE");
            // Eleven cells at z 100 away from everything.
            if (!Ends(layout.Buildings, new RoadRun(100, 80, 11))) return Say("    an island in a field");
            // A path at z 20, x 71 to 73, three from the cottage, must pass; the same path moved
            // one to x 72 to 74 is four away and must be refused.
            var near = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), layout, cross.Concat([new RoadRun(20, 71, 3)]).ToList(), layout.Buildings);
            if (near != null) return Say($"    a path three from the cottage: {near}");
            if (!Ends(layout.Buildings, new RoadRun(20, 72, 3))) return Say($"    a path four from the cottage: {Said(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), layout, cross.Concat([new RoadRun(20, 72, 3)]).ToList(), layout.Buildings))}");
            // a building the village no longer has is no wall
            var noBuildings = layout.Buildings.Where(b => b.Structure != "cottage_small").ToList();
            // With cottage_small removed from the buildings passed in, the same three-away path
            // must be refused.
            if (!Ends(noBuildings, new RoadRun(20, 71, 3))) return Say("    a path to a cottage the village no longer has");
            if (!Ends(Array.Empty<SettlementLayoutBuilding>(), new RoadRun(20, 71, 3))) return Say("    a path to nothing when no building is given");
            var withPost = layout.Copy();
            withPost.Buildings.Add(B("lamp_post", 100, 60, 0));
            // A path at z 60, x 102 to 104 beside the added lamp post must still be refused, so a
            // lamp post does not count as a place a road may end.
            if (!Is(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), withPost, cross.Concat([new RoadRun(60, 102, 3)]).ToList(), withPost.Buildings), "A ROAD GOES NOWHERE"))
                return Say($"    a path to a lamp post: {Said(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), withPost, cross.Concat([new RoadRun(60, 102, 3)]).ToList(), withPost.Buildings))}");
            // and a road into a gate stands whatever else it is near
            var withGate = Hamlet();
            withGate.Gates.Add(C(60, -120));
            // The run at z -120 covers x 59 to 61 and so passes through the new gate at x 60; it
            // must pass even though it is short.
            var asked = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), withGate, cross.Concat([new RoadRun(-120, 59, 3)]).ToList(), withGate.Buildings);
            return asked == null || Say($"    a short road at a gate: {asked}");
        })
        + Check("RoadsOk reads a road as a brush leaves it: cells touching at a side OR A CORNER are one road (a diagonal line of single cells is joined to its gate, and is cut by a missing cell), and it can be asked about anything - no run, negative or enormous length, cells beyond the reach, thousands of runs, more cells than the record allows, a null village - without throwing", () =>
        {
            // The gate sits on the diagonal at (100, 100).
            var diagonal = new SettlementLayout { Id = "diagonal", Gates = [C(100, 100)] };
            // 221 single cells from (-110, -110) to (110, 110), touching only at corners; it must
            // be read as one road.
            diagonal.Roads = Enumerable.Range(-110, 221).Select(i => C(i, i)).ToList();
            var joined = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), diagonal, VillageEdit.RunsOf(diagonal.Roads), null);
            if (joined != null) return Say($"    a diagonal line of cells: {joined}");
            // Removing the cell at (50, 50) splits the line, so the gate end no longer joins the
            // rest and must be refused with the gate reason.
            var cut = VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), diagonal, VillageEdit.RunsOf(diagonal.Roads.Where(c => c.X != 50)), null);
            if (!Is(cut, "A ROAD MUST REACH EVERY GATE")) return Say("    a diagonal line with a cell missing");

            var village = Hamlet();
            // Each entry must be refused as 'THAT ROAD IS NOT ONE': zero and negative lengths, far
            // coordinates, int extremes, 2049 one-cell runs, and 100 runs of 513 cells each at z
            // -100 to -1.
            RoadRun[][] hostile =
            [
                [new(0, 0, 0)],
                [new(0, 0, -5)],
                [new(0, 300, 5)],
                [new(0, -256, 514)],
                [new(999, 0, 3)],
                [new(int.MaxValue, int.MaxValue, int.MaxValue)],
                [new(int.MinValue, int.MinValue, int.MinValue)],
                [new(0, int.MaxValue - 1, 5)],
                Enumerable.Range(0, 2049).Select(i => new RoadRun(i % 200, 0, 1)).ToArray(),
                Enumerable.Range(-100, 100).Select(z => new RoadRun(z, -256, 513)).ToArray(),
            ];
            foreach (var runs in hostile)
            {
                if (!Is(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), village, runs, village.Buildings), "THAT ROAD IS NOT ONE"))
                    return Say($"    hostile runs ({runs.Length}, the first {(runs.Length > 0 ? runs[0].ToString() : "-")}): {Said(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), village, runs, village.Buildings))}");
            }
            // A null layout must also be refused with the same reason rather than throw.
            if (!Is(VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), null, [new RoadRun(0, 0, 3)], null), "THAT ROAD IS NOT ONE")) return Say("    a null village was judged");
            // A single run at z 0 of 513 cells (x -256 to 256) is not held to the 'not one'
            // reason, unlike the 514-cell run above; with a one-cell speck at z 5 it must be
            // refused for some reason, or the check fails.
            return VillagePlacement.RoadsOk(SiteAt(0, 0, Radius), village,
                [new RoadRun(0, -256, 513), new RoadRun(5, 0, 1)], village.Buildings) != null
                || Say("    a drawing of one long road and a speck was accepted (it loses the north gate)");
        });

    /// <summary>
    /// The five tier checks are summed the same way, but each passes a named method to Check
    /// instead of a lambda.
    /// </summary>
    private static int RunTiers() => 0
        + Check("BUYTIER climbs the ladder one rung at a time at the book's price - 10,000, 12,500, 15,000, 17,500 - taking exactly that, storing the tier ABSOLUTELY, counting the town's revision up, telling the keeper's listeners once and asking the settle hook once BEFORE the tier changes (with the old tier and revision), until the village is at MAX and the next press is refused and free; and the village's edit goes through it untouched", VillageClimbsTheTiers)
        + Check("THE TIER IS THE TOWN'S AND ABSOLUTE: a ring-3 village's first climb is 3 to 4 (15,000) and stores 4, a ring-5 village is at MAX at once, a stored tier above the ladder is taken down to its top (and is MAX, free), a stored tier below the ring's changes nothing (the climb is from the ring's), another mayor of the same town finds the tier the last one bought, and one coin short is refused and takes nothing", TierIsTheTownsAndAbsolute)
        + Check("BUYTIER on a LADDER WITH A GAP (a ring book of tiers 1, 2 and 4, the third ring switched off): the climb from 2 is to 4 - at the price of the climb from 2 - and a 3 is never stored or traded at; the climb from a tier the book has no price for (a custom ladder past 5) is refused and takes nothing", BuyTierOnALadderWithAGap)
        + Check("BUYTIER REFUSES, changing nothing and never asking the hook: the story town, a non-mayor, a mirror keeper, a scripted fight, a dead player, a stale revision, a purse a coin short, a request with a null in it", BuyTierRefuses)
        + Check("THE SHARED DOOR IS THE ONLY WAY COIN MOVES and it is gated: MayorRequests spends through ONE TrySpend and pays back (only if the keeper refuses what it said it would keep) through ONE GiveCoins, asks Player.FightHolds before it looks at a purse, and takes no price, cost or tier from a request; the heading is registered; and nothing in it is hashed per process", SharedDoorIsTheOnlyWayCoinMoves);

    /// <summary>
    /// Expected figures per layout name: counts of wells, gates and buildings, and a Hash string
    /// that is compared as given.
    /// </summary>
    private static readonly (string Name, int Wells, int Gates, int Buildings, string Hash)[] ShippedCounts =
    [
        ("large--all-buildings", 22, 17, 17, "971a5bf77c4ba803"),
        ("small--blacksmith--weap-mer--copy", 18, 10, 7, "f6c050b035597c8c"),
        ("small--blacksmith--weap-mer", 12, 7, 7, "0a3eb3872f76fc3b"),
        ("village-layout-1-2", 32, 24, 19, "0a09ce078d054453"),
        ("village-layout-1-3", 3, 3, 2, "86612e43b4cac7bf"),
        ("village-layout-1", 16, 12, 12, "b12c8b14dc3520c0")
    ];

    /// <summary>
    /// Single throws unless exactly one row has the structure name, so a missing or doubled offer
    /// stops the check.
    /// </summary>
    private static string ReasonOf(string name, IEnumerable<OfferedBuilding> rows)
        => rows.Single(r => r.Structure == name).Reason;

    internal static RectI Rect(int x0, int z0, int x1, int z1) => new RectI(x0, z0, x1, z1);

    /// <summary>
    /// Builds a Body named "x" around a reserved rectangle, passing the reserved rectangle expanded
    /// by -2 and itself; when no plot is given, the reserved rectangle expanded by 4 is used.
    /// </summary>
    internal static VillagePlacement.Body BodyAt(RectI reserved, RectI? pad, bool owned = false, RectI? plot = null)
        => new VillagePlacement.Body("x", default, 0, 0, reserved.Expanded(-2), reserved, plot ?? reserved.Expanded(4), pad, owned);

    /// <summary>
    /// When no layout is given, the hamlet is both the layout being edited and the base; terrain
    /// defaults to Flat(100, 0).
    /// </summary>
    private static string BalloonReason(SettlementSite site, SettlementLayout hamlet, int x, int z, SettlementLayout? layout = null, ITerrainSampler? terrain = null)
        => VillagePlacement.CanMoveBalloon(site, layout ?? hamlet, hamlet, x, z, terrain ?? new Flat(100, 0));

    /// <summary>
    /// Asks about moving the balloon to (-100, -40) in a hamlet whose only plot is at (px, pz),
    /// with the same layout as both the edited and the base village.
    /// </summary>
    private static string PlotBalloonReason(SettlementSite site, int px, int pz)
    {
        var village = Hamlet();
        village.Plots = [C(px, pz)];
        return VillagePlacement.CanMoveBalloon(site, village, village, -100, -40, new Flat(100, 0));
    }
}
