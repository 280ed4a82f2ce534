/*
 * Runs the homestead balloon-station checks, each a lambda handed to BalloonCheck, and sums the
 * int each call returns into one failure count. Most checks build a yard with NewYard, call its
 * Update with far and near player positions, and read the balloons, pilots and stops the travel
 * keeper produces. The others build a TravelKeeper by hand over BalloonWorld, with an NPC type
 * folder under the temp path. A check passes by returning true; on failure it returns through Say,
 * whose message carries the values it saw.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The balloon the land flies, tested lead-free in four halves:
/// - the STATION YARD: the land's balloon is moored at the basket's cell in the host world. The
///   pilot stands three east of it, is planned round the planner's cells and not before, and is
///   there again when moved and gone when forgotten.
/// - the FLIGHT LIST: the owner's Known gains the station in the homestead kind after the
///   villages, and gains nobody else's land. KnownTowns keeps the villages alone.
/// - the LANDING beside the basket: three east and three up on the bare land's height.
/// - the SAVE: the station is held nowhere, and a stop of one land is told from a village's
///   line. A homestead's stop is derived and stays derived across the union with the server's
///   stops.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Runs the nine checks in order and returns how many failed. Each check builds its own yard or
    /// keeper, so one check's balloons and pilots are not carried into the next.
    /// </summary>
    private static int BalloonKeeper()
    {
        // Each BalloonCheck call adds its own count to this total.
        int failures = 0;

        // One yard is driven far, then near, near three more times, near after a cull, and far
        // again. The first balloon is kept and later compared by reference, so a rebuilt balloon
        // shows up as a different object.
        failures += BalloonCheck("THE BALLOON AND ITS PILOT STAND AT THE STATION ON EVERY MACHINE (HR57): within the range villages are staffed in, the travel keeper moors ONE scenery balloon at the basket and stands ONE balloonist three east of it, from the record alone - the balloon cannot be climbed into, the pilot is a balloonist of the land (his name, his land, his site the basket's cell) and not a town's; nothing is built far away; asking again builds nothing more; a pilot the spawner culled is stood again and the balloon is not moored twice; the frame plans no cold country for it (the yard's cells are all made here - the case with cold neighbours is the last check of this file)", () => WithParityAssets(() =>
        {
            // mine: true makes the yard's keeper the land owner's. The flight-list check passes
            // false for a visitor.
            var yard = NewYard(mine: true);
            var (bx, bz) = yard.Cell;
            // Snapshot of the frame's cold-plan counter. The last step compares against it to show
            // the station asked the planner for no cold cell.
            int coldPlans = yard.World.Features.ColdPlans;

            // From yard.Far nothing may exist yet, because the station is built only within range.
            yard.Update(yard.Far);
            if (yard.Balloons.Count != 0 || yard.Pilots.Count != 0)
                return Say($"    a station was built from four kilometres away: {yard.Balloons.Count} balloons, {yard.Pilots.Count} pilots");

            yard.Update(yard.Near);
            if (yard.Balloons.Count != 1 || yard.Pilots.Count != 1)
                return Say($"    near the station: {yard.Balloons.Count} balloons and {yard.Pilots.Count} pilots, want one of each");

            // Safe to index: the count check just above guarantees exactly one of each.
            var balloon = yard.Balloons[0];
            var pilot = yard.Pilots[0];

            var record = yard.Record;
            // Both must hold: a scenery flag with the wrong kind fails, and so does a balloon that
            // is not scenery.
            if (!balloon.Scenery || balloon.Kind != VehicleKind.Balloon)
                return Say("    the homestead's balloon is not a scenery balloon");
            // Reachable returns non-null when something at that spot can be boarded. The station's
            // balloon must answer null there.
            if (yard.Vehicles.Reachable(balloon.Position) != null)
                return Say("    the homestead's balloon could be climbed into: a free balloon, not a service");
            // The mooring point is the cell centre (+0.5 on X and Z), one voxel above GetHeight.
            // For a basket at (10, 20) on ground 64 that is (10.5, 65, 20.5), to within 0.01.
            if (MathF.Abs(balloon.Position.X - (bx + 0.5f)) > 0.01f
                || MathF.Abs(balloon.Position.Z - (bz + 0.5f)) > 0.01f
                || MathF.Abs(balloon.Position.Y - (yard.World.GetHeight(bx, bz) + 1f)) > 0.01f)
                return Say($"    the balloon is moored at {balloon.Position}, want the basket's cell ({bx}, {bz}) on its ground");

            // IsPilot true while IsVillagePilot is false separates a homestead's balloonist from a
            // village's. TypeId pins the NPC type.
            if (!TravelKeeper.IsPilot(pilot) || TravelKeeper.IsVillagePilot(pilot) || pilot.TypeId != "balloonist")
                return Say("    the pilot is not a balloonist of the land");
            // Site is the basket's cell, Village carries the land's name, and Name is that name
            // plus " Balloonist".
            if (pilot.Site != (bx, bz) || pilot.Village != record.Name || pilot.Name != record.Name + " Balloonist")
                return Say($"    the pilot: site {pilot.Site}, village '{pilot.Village}', name '{pilot.Name}'");
            // Three east means the centre of the cell three east, bx + 3.5, on the basket's own Z
            // row. Height is left to the next check.
            if (MathF.Abs(pilot.Feet.X - (bx + 3.5f)) > 0.01f || MathF.Abs(pilot.Feet.Z - (bz + 0.5f)) > 0.01f)
                return Say($"    the pilot stands at {pilot.Feet}, want three east of the basket ({bx + 3.5f}, {bz + 0.5f})");

            // Asking again builds NOTHING more - one balloon, one pilot, the same pair.
            for (int pass = 0; pass < 3; pass++)
                yard.Update(yard.Near);
            // After three more near updates the counts must still be one each.
            if (yard.Balloons.Count != 1 || yard.Pilots.Count != 1)
                return Say($"    asking again built {yard.Balloons.Count} balloons and {yard.Pilots.Count} pilots");
            // Kept so the cull and the walk away can be compared against the same balloon object.
            var balloon0 = yard.Balloons[0];

            // The spawner cull removes the pilot; the keeper stands HIM again and the balloon
            // is not moored twice.
            yard.Villagers.RemoveAll(TravelKeeper.IsHomesteadPilot);
            // Only the pilot was removed, so this update must stand a pilot again and reuse
            // balloon0 rather than moor a second balloon.
            yard.Update(yard.Near);
            if (yard.Pilots.Count != 1 || yard.Balloons.Count != 1 || yard.Balloons[0] != balloon0)
                return Say($"    a culled pilot: {yard.Pilots.Count} pilots, {yard.Balloons.Count} balloons, the balloon {(yard.Balloons.FirstOrDefault() == balloon0 ? "the same" : "ANOTHER")}");

            // Walking away leaves the balloon moored and plans nothing cold for the station.
            yard.Update(yard.Far);
            // Leaving range does not remove the station. The balloon must still be the same
            // object.
            if (yard.Balloons.Count != 1 || yard.Balloons[0] != balloon0)
                return Say("    walking away took the balloon down");
            // The || runs Say only when the cold-plan counter has moved.
            return yard.World.Features.ColdPlans == coldPlans
                || Say($"    the frame planned {yard.World.Features.ColdPlans - coldPlans} cold cells for the station");
        }));

        // The raise layer lifts both columns by known amounts. A pilot placed on NaturalHeight
        // would then sit below the surface that GetHeight reports.
        failures += BalloonCheck("THE PILOT IS NOT BURIED (HR57): he stands on the ground the finished world has under him (GetHeight), not on the bare land - over ground a feature raised four voxels at his column he stands four voxels up, never chest-deep in it; the balloon stands on its own column's ground; and a station whose ground has not been planned is not built at all (nobody is stood on a guess)", () => WithParityAssets(() =>
        {
            var yard = NewYard(mine: true, seed: 1);
            var (bx, bz) = yard.Cell;
            // The pilot's column, three east of the basket on the same Z.
            int px = bx + 3;
            var world = yard.World;
            // A four-voxel hill over the pilot's cell and a three-voxel lump over the
            // basket's own - the layer is torn out again in the finally below.
            world.Features.SetLayer("b1-raise",
            [
                new RaiseFeature(new RectI(px - 1, bz - 1, px + 1, bz + 1), 4),
                new RaiseFeature(new RectI(bx - 1, bz - 1, bx + 1, bz + 1), 3),
            ]);
            // The try/finally clears the layer even when a check returns early from inside the
            // try.
            try
            {
                // Messages starting with FLOOR mean the setup did not take hold, not that the
                // behaviour under test failed.
                int beneath = world.NaturalHeight(px, bz);
                int raised = world.GetHeight(px, bz);
                // With bare land at 60, the raise makes GetHeight 64 here.
                if (raised != beneath + 4)
                    return Say($"    FLOOR: the raised ground is {raised}, the bare land {beneath}");
                int beneathBalloon = world.NaturalHeight(bx, bz);
                int raisedBalloon = world.GetHeight(bx, bz);
                if (raisedBalloon != beneathBalloon + 3)
                    return Say($"    FLOOR: the basket's raised ground is {raisedBalloon}, the bare land {beneathBalloon}");

                // Both columns are planned and raised, so the station must be built this time.
                yard.Update(yard.Near);
                if (yard.Pilots.Count != 1 || yard.Balloons.Count != 1)
                    return Say("    FLOOR: the station was not built");

                float feet = yard.Pilots[0].Feet.Y;
                // Feet must equal raised + 1 to within 0.01. With raised 64 that is 65, and 64
                // would be the buried case.
                if (feet < raised + 1f - 0.01f)
                    return Say($"    the balloonist stands at {feet}, buried in ground that rises to {raised}");
                if (feet > raised + 1f + 0.01f)
                    return Say($"    the balloonist stands at {feet}, above the ground that rises to {raised}");
                float rest = yard.Balloons[0].Position.Y;
                // The balloon is read against its own raised column (three up), not against the
                // pilot's four.
                return MathF.Abs(rest - (raisedBalloon + 1f)) <= 0.01f
                    || Say($"    the balloon stands at {rest}, want its own column's ground {raisedBalloon + 1} (the bare land is {beneathBalloon + 1})");
            }
            finally
            {
                // An empty layer under the same name removes both raise features.
                world.Features.SetLayer("b1-raise", []);
            }
        }));

        // Built by hand, with no yard, so the station can sit far from any planned ground.
        failures += BalloonCheck("A STATION ON GROUND THAT IS NOT PLANNED YET IS NOT BUILT, AND ASKS NOTHING OF THE WORLD (HR31, HR57): a station far from anything the planner has made is not moored or staffed when the player comes within range, and the frame plans no cold cell for it; the landing at it is worked out from the bare land alone, planning nothing", () =>
        {
            var world = BalloonWorld();
            var library = new VehicleDatabase(Paths.Vehicles);
            // The vehicle library is loaded before the keeper is given it.
            library.Load();
            var keeper = new VehicleKeeper(library);
            var villagers = new List<Villager>();
            // A Guid in the folder name gives each keeper its own NPC type database path.
            var travel = new TravelKeeper(world, new NpcTypeDatabase(Path.Combine(Path.GetTempPath(), "belnozo_npc_" + Guid.NewGuid())));

            const int stationX = 200000, stationZ = -200000; // never around the spawn
            // CellOf maps a block coordinate to its planning cell. If that cell is already
            // planned, the setup cannot test the unplanned case.
            if (world.Features.IsPlanned(FeaturePlanner.CellOf(stationX), FeaturePlanner.CellOf(stationZ)))
                return Say("    FLOOR: the far cell was planned already");

            var playerFar = new Vector3(stationX + 0.5f, 100, stationZ + 0.5f);
            // This update runs before Homesteads is set, and the cold-plan snapshot comes after
            // it. Only the update with the station present is measured.
            travel.Update(playerFar, keeper, villagers);
            // Homesteads is a delegate the keeper calls for its station list. Here it returns one
            // station at the far coordinates.
            travel.Homesteads = () => [new HomesteadStation("hs_farfarfar000", "FARHOLM", stationX, stationZ, 0, true)];
            int coldPlans = world.Features.ColdPlans;
            travel.Update(playerFar, keeper, villagers);

            if (keeper.All.Any(TravelKeeper.IsHomesteadBalloon) || villagers.Any(TravelKeeper.IsHomesteadPilot))
                return Say("    a station on unplanned ground was built");
            // Landing returns a nullable Vector3; the is not pattern also fails on null. The
            // expected point is (x + 3.5, NaturalHeight + 3, z + 0.5), worked from bare land, so
            // no planning is needed.
            if (travel.Landing(stationX, stationZ) is not Vector3 landing
                || MathF.Abs(landing.X - (stationX + 3.5f)) > 0.01f
                || MathF.Abs(landing.Z - (stationZ + 0.5f)) > 0.01f
                || MathF.Abs(landing.Y - (world.NaturalHeight(stationX, stationZ) + 3)) > 0.01f)
                return Say($"    the landing at the far station is {travel.Landing(stationX, stationZ)}, want beside the basket, three up, on the bare land");
            // && binds tighter than ||, so Say runs unless the counter is unchanged and the far
            // cell is still unplanned.
            return world.Features.ColdPlans == coldPlans
                && !world.Features.IsPlanned(FeaturePlanner.CellOf(stationX), FeaturePlanner.CellOf(stationZ))
                || Say("    the frame or the landing planned the far cell");
        });

        failures += BalloonCheck("A STATION MOVED OR GONE IS MOORED AGAIN OR TAKEN AWAY (HR57): the record is the truth and nothing remembers a station - moved, the old balloon leaves the world and the pilot who worked it, and one balloon and one pilot stand at the new place; the hire gone (a land given up) takes both away; two homesteads' stations are two balloons and two pilots, each its own", () => WithParityAssets(() =>
        {
            // A different seed gives this yard its own land and cell.
            var yard = NewYard(mine: true, seed: 2);
            var (bx, bz) = yard.Cell;
            yard.Update(yard.Near);
            if (yard.Balloons.Count != 1 || yard.Pilots.Count != 1) return Say("    FLOOR: the station was not built");
            var rig = yard.Rig;
            var oldBalloon = yard.Balloons[0];

            // AnotherSpot may return null; the empty-property pattern catches that case.
            if (AnotherSpot(rig, rig.Record.Station) is not { } moved)
                return Say("    FLOOR: nowhere to move the station to");
            // The move goes through the office against the record's current revision, and the
            // check needs Ok to be true.
            if (!HomesteadOffice.MoveStation(rig.Host, rig.Id, rig.Record.Revision, moved).Ok)
                return Say("    FLOOR: the station was not moved");

            // The new cell's ground is planned - exactly as the player standing there has it.
            var (nx, nz) = yard.Cell;
            // Warms X from nx-16 to nx+24 and Z from nz-16 to nz+16, wide enough that GetHeight
            // has planned neighbours round the basket and the pilot.
            yard.World.Features.Warm(new RectI(nx - 16, nz - 16, nx + 24, nz + 16));
            yard.Update(new Vector3(nx + 0.5f, 120, nz + 0.5f));
            // The old balloon must be gone from the vehicle keeper's whole list, not only from the
            // station balloons.
            if (yard.Balloons.Count != 1 || yard.Pilots.Count != 1 || yard.Vehicles.All.Contains(oldBalloon))
                return Say($"    a moved station: {yard.Balloons.Count} balloons, {yard.Pilots.Count} pilots, the old balloon {(yard.Vehicles.All.Contains(oldBalloon) ? "STILL STANDS" : "gone")}");
            if (MathF.Abs(yard.Balloons[0].Position.X - (nx + 0.5f)) > 0.01f || yard.Pilots[0].Site != (nx, nz))
                return Say("    the balloon or the pilot is not at the new cell");
            // A second update at the same spot must moor nothing new.
            yard.Update(new Vector3(nx + 0.5f, 120, nz + 0.5f));
            if (yard.Balloons.Count != 1 || yard.Pilots.Count != 1)
                return Say("    an unmoved station was moored again");

            // Two homesteads: two balloons, two pilots, each at its own place.
            var second = new HomesteadStation("hs_secondland001", "SECOND", nx + 40, nz + 6, 0, true);
            yard.World.Features.Warm(new RectI(second.X - 16, second.Z - 16, second.X + 24, second.Z + 16));
            // The Homesteads delegate is called on each Update. Flipping this flag therefore
            // changes the stations the keeper sees without assigning the delegate again.
            bool both = true;
            yard.Keeper.Homesteads = () => both
                ? [yard.Rig.Host.Keeper.Get(yard.Rig.Id) is { Station: { } station } first ? HomesteadStation.Of(first, station, true) : default!, second]
                : [second];
            // The player stands midway between the two stations, nx and nx + 40, so both are in
            // range.
            yard.Update(new Vector3(nx + 20, 120, nz + 3));
            // Two distinct pilot sites rule out two pilots both placed at one station.
            if (yard.Balloons.Count != 2 || yard.Pilots.Count != 2 || yard.Pilots.Select(p => p.Site).Distinct().Count() != 2)
                return Say($"    two lands: {yard.Balloons.Count} balloons, {yard.Pilots.Count} pilots");

            both = false; // the first land forgotten (given up)
            yard.Update(new Vector3(nx + 20, 120, nz + 3));
            // Only the second land's pilot may remain, standing at its own coordinates.
            if (yard.Balloons.Count != 1 || yard.Pilots.Count != 1 || yard.Pilots.Single().Site != (second.X, second.Z))
                return Say($"    the first land's hire gone: {yard.Balloons.Count} balloons, {yard.Pilots.Count} pilots");

            // An empty list must take every station balloon and pilot away.
            yard.Keeper.Homesteads = () => [];
            yard.Update(new Vector3(nx + 20, 120, nz + 3));
            return yard.Balloons.Count == 0 && yard.Pilots.Count == 0
                || Say($"    no land: {yard.Balloons.Count} balloons, {yard.Pilots.Count} pilots stand");
        }));

        failures += BalloonCheck("THE FLIGHT LIST IS THE OWNER'S (HR57, owner-only destination): the owner's Known gains a stop for the land at the basket's cell, named for the land and (YOUR LAND), of the homestead kind with the land's id - after the villages, and never among KnownTowns; a visitor's keeper (the land is not theirs) moors the same balloon and stands the same pilot - anyone at the basket may depart - and lists no stop for it", () => WithParityAssets(() =>
        {
            var yard = NewYard(mine: true, seed: 3);
            var (bx, bz) = yard.Cell;
            // One village reached, given by the server as (x, z, name).
            yard.Keeper.AdoptServerStops([(1000, 2000, "THORNFIELD")]);

            var known = yard.Keeper.Known.ToList();
            // The order matters: the town first, then the land's stop.
            if (known.Count != 2 || known[0].Kind != TravelStopKind.Town || known[1].Kind != TravelStopKind.Homestead)
                return Say($"    the owner's flight list: {string.Join(" | ", known.Select(p => $"{p.Name} {p.Kind}"))}");
            var stop = known[1];
            // The stop carries the land's id and the record's name with " (YOUR LAND)" appended.
            if (stop.X != bx || stop.Z != bz || stop.Homestead != yard.Record.Id || stop.Name != yard.Record.Name + " (YOUR LAND)")
                return Say($"    the stop: {stop.Name} at {stop.X}, {stop.Z}, land {stop.Homestead}");
            // KnownTowns must hold the one village and nothing of another kind.
            if (yard.Keeper.KnownTowns.Any(p => p.Kind != TravelStopKind.Town) || yard.Keeper.KnownTowns.Count() != 1)
                return Say("    the land's stop is among the towns the story reads");
            // Knows is exact to the cell: the basket's cell is a stop, and the cell one east is
            // not.
            if (!yard.Keeper.Knows(bx, bz) || yard.Keeper.Knows(bx + 1, bz))
                return Say("    Knows does not say the basket's cell and no other");

            // A visitor's keeper: the land is not theirs - there is no stop for it and the
            // balloon is everyone's to step into.
            var visit = NewYard(mine: false, seed: 3);
            visit.Update(visit.Near);
            if (visit.Balloons.Count != 1 || visit.Pilots.Count != 1)
                return Say($"    a visitor's keeper moors {visit.Balloons.Count} balloons and {visit.Pilots.Count} pilots, want the same one of each");
            if (visit.Keeper.Known.Any() || visit.Keeper.Knows(visit.Cell.X, visit.Cell.Z))
                return Say("    somebody else's land is a stop in a visitor's flight list");
            var buyer = new Player { Position = Vector3.Zero };
            // Spending all coins zeroes the buyer. With 20 given, a fare of 10 leaves 10, which is
            // what the return expects.
            buyer.TrySpend(buyer.Coins);
            buyer.GiveCoins(20);
            return visit.Keeper.Pay(buyer) && buyer.Coins == 10
                || Say("    the fare was not taken from a visitor at the basket");
        }));

        failures += BalloonCheck("THE LANDING AT A HOMESTEAD IS BESIDE THE BASKET (HR57): three east of the basket and three up on the bare land's height, as a village's is beside its balloon (three east, two up from a station standing a voxel above ground); a place that is no station has none; a village's landing is as it was", () =>
        {
            var world = BalloonWorld();
            var travel = new TravelKeeper(world, new NpcTypeDatabase(Path.Combine(Path.GetTempPath(), "belnozo_npc_" + Guid.NewGuid())));
            // Arbitrary coordinates; the station exists only through the Homesteads delegate
            // below.
            var (sx, sz) = (520, -340);
            travel.Homesteads = () => [new HomesteadStation("hs_landing00001", "LANDHOLM", sx, sz, 0, true)];

            // Expected (sx + 3.5, NaturalHeight + 3, sz + 0.5), the same rule as the far station
            // in the unplanned-ground check.
            if (travel.Landing(sx, sz) is not Vector3 at
                || MathF.Abs(at.X - (sx + 3.5f)) > 0.01f || MathF.Abs(at.Z - (sz + 0.5f)) > 0.01f
                || MathF.Abs(at.Y - (world.NaturalHeight(sx, sz) + 3)) > 0.01f)
                return Say($"    the landing at the station is {travel.Landing(sx, sz)}, want ({sx + 3.5f}, {world.NaturalHeight(sx, sz) + 3}, {sz + 0.5f})");
            // The landing is tied to the exact cell: one east or one north of it gives none.
            if (travel.Landing(sx + 1, sz) is not null || travel.Landing(sx, sz - 1) is not null)
                return Say("    a cell beside the station has a landing");

            var villages = new List<SettlementSite>();
            // Rings around (0, 0) grow from 1 to 29, and the loop stops at the first ring that
            // yields any settlement.
            for (int ring = 1; ring < 30 && villages.Count == 0; ring++)
                world.Settlements.Collect(0, 0, ring, villages);
            if (villages.Count == 0)
                return Say("    FLOOR: no village to land at");
            var town = villages[0];
            // A village's landing is its station point from StationAt plus (3, 2, 0).
            if (travel.Landing(town.X, town.Z) is not { } beside
                || beside != TravelKeeper.StationAt(world, town) + new Vector3(3, 2, 0))
                return Say($"    a village's landing moved: {travel.Landing(town.X, town.Z)}");
            return true;
        });

        failures += BalloonCheck("A HOMESTEAD'S STOP IS NEVER SAVED (HR57): the save holds the villages and nothing of the land - the stop is worked out from the record each time - and a stop that says it is a homestead's, handed back by an old save or a union, is let go; a village's saved line is written exactly as before (no kind, no land); a stop of the land round-trips its kind and id through the save's own JSON", () =>
        {
            var world = BalloonWorld();
            var travel = new TravelKeeper(world, new NpcTypeDatabase(Path.Combine(Path.GetTempPath(), "belnozo_npc_" + Guid.NewGuid())));
            // The keeper has one land's station and, after the next line, one server village.
            travel.Homesteads = () => [new HomesteadStation("hs_saved0000001", "SAVEHOLM", 700, 800, 0, true)];
            travel.AdoptServerStops([(1, 2, "ALDER")]);

            var captured = new List<SavedTravelPoint>();
            // CaptureTo fills the list with what the save would hold. Only the village may appear.
            travel.CaptureTo(captured);
            if (captured.Count != 1 || captured[0].Kind != TravelStopKind.Town || captured[0].Name != "ALDER")
                return Say($"    the save holds {captured.Count} points: {string.Join(" | ", captured.Select(w => $"{w.Name} {w.Kind}"))}");
            var villageSaved = JsonSerializer.Serialize(captured[0], SaveSystem.JsonOptions);
            // The case-insensitive search would catch a key or a value naming a kind or a land in
            // the village's JSON.
            if (villageSaved.Contains("kind", StringComparison.OrdinalIgnoreCase) || villageSaved.Contains("homestead", StringComparison.OrdinalIgnoreCase))
                return Say("    a village's saved line carries the land's keys: " + villageSaved);

            // Last is the land's stop, since Known lists it after the villages.
            var homesteadSaved = JsonSerializer.Serialize(travel.Known.Last(), SaveSystem.JsonOptions);
            var back = JsonSerializer.Deserialize<SavedTravelPoint>(homesteadSaved, SaveSystem.JsonOptions);
            if (back == null || back.Kind != TravelStopKind.Homestead || back.Homestead != "hs_saved0000001")
                return Say("    a stop of the land did not round-trip: " + homesteadSaved);

            // A save from before the land reads as a village; a stop that says it is the
            // land's is let go on restore.
            var oldSave = JsonSerializer.Deserialize<SavedTravelPoint>("{\"x\":5,\"z\":6,\"name\":\"OLD\"}", SaveSystem.JsonOptions);
            if (oldSave == null || oldSave.Kind != TravelStopKind.Town || oldSave.Homestead != null)
                return Say("    a save from before the land does not read as a village");
            var restored = new TravelKeeper(world, new NpcTypeDatabase(Path.Combine(Path.GetTempPath(), "belnozo_npc_" + Guid.NewGuid())));
            // The restored keeper has no Homesteads set, so only the line read as a Town may
            // survive.
            restored.RestoreFrom([oldSave, back]);
            return restored.KnownTowns.Count() == 1 && restored.KnownTowns.First().Name == "OLD"
                || Say($"    a restore kept {restored.KnownTowns.Count()} points, want the village alone");
        });

        failures += BalloonCheck("THE UNION WITH THE SERVER'S STOPS KEEPS A HOMESTEAD'S STOP A HOMESTEAD'S (HR57, Core/GameOnlineHomes.cs): the villages the server says were reached join the villages already found (the server's name wins at the same place), the land's stop is derived and stays derived - so it never comes back as a village; the old way (the whole list through RestoreFrom) let it go too; and the stop of one land next to a village is not mistaken for it", () =>
        {
            var travel = new TravelKeeper(BalloonWorld(), new NpcTypeDatabase(Path.Combine(Path.GetTempPath(), "belnozo_npc_" + Guid.NewGuid())));
            travel.Homesteads = () => [new HomesteadStation("hs_union0000001", "UNIONHOLM", 400, 500, 0, true)];
            // The second call renames the stop at (10, 20) and adds one at (30, 40). The result
            // must be a union, not a replacement.
            travel.AdoptServerStops([(10, 20, "FIRST")]);
            travel.AdoptServerStops([(10, 20, "FIRST, RENAMED"), (30, 40, "SECOND")]);
            // Ordering by X makes FIRST, RENAMED come before SECOND.
            var towns = travel.KnownTowns.OrderBy(p => p.X).ToList();
            if (towns.Count != 2 || towns[0].Name != "FIRST, RENAMED" || towns[1].Name != "SECOND" || towns.Any(t => t.Kind != TravelStopKind.Town))
                return Say("    the union of villages: " + string.Join(" | ", towns.Select(t => t.Name)));

            var known = travel.Known.ToList();
            // Three stops: the two villages and the land's one derived stop.
            if (known.Count != 3 || known.Count(p => p.Kind == TravelStopKind.Homestead) != 1)
                return Say($"    the flight list after the union: {known.Count} stops");

            // The OLD way: the whole list - derived stop included - handed back wholesale.
            var dict = known.ToDictionary(p => (p.X, p.Z));
            travel.RestoreFrom(dict.Values);
            // No town may remain at the land's cell after the wholesale restore.
            if (travel.KnownTowns.Any(p => p.X == 400 && p.Z == 500))
                return Say("    the land's stop came back as a village");
            // The derived stop comes from Homesteads again, so exactly one homestead stop with
            // this id must remain.
            return travel.Known.Count(p => p.Kind == TravelStopKind.Homestead && p.Homestead == "hs_union0000001") == 1
                || Say("    the land's stop was lost with its list");
        });

        failures += BalloonCheck("A STATION WHOSE NEIGHBOURING COUNTRY IS STILL COLD IS NOT BUILT, AND THE FRAME PLANS NOTHING FOR IT (HR31, HR57; review B1, M1): the ground under the basket and under the pilot is GetHeight, which reads the 3 x 3 planning cells round each column - not its own cell alone - so with the basket's own cell planned (a player standing in the next cell east planned it) and the cells west of it cold, the keeper moors and staffs nobody and plans no cell; so too with the balloonist standing in the next cell east of the basket, whichever of the two the planned cells reach; once the rest are planned the pair stands, and building it plans nothing", () =>
        {
            // The case object holds its world and library in fields that Run reads.
            var rig = new ColdFloorCase
            {
                world = BalloonWorld(),
                library = new VehicleDatabase(Paths.Vehicles),
            };
            rig.library.Load();
            // 293 shifted left ten bits with 512 ORed in, which is 300544.
            rig.midZ = (293 << 10) | 512;

            // Pass 1: the cells west of the station cold.
            string leak = rig.Run("the cells west of a station are cold", 293, (293 << 10) | 512, (294 << 10) | 512, rig.midZ, 292);
            if (leak != null) return Say("    " + leak);

            // Pass 2: the cells east of the balloonist cold.
            int balloonCell = 305150;
            int planCell = 309246;
            // The same call shape as pass 1, with other cells.
            string held = rig.Run("the balloonist's cells east are cold", 297, balloonCell, balloonCell, rig.midZ, 299);
            if (held != null) return Say("    " + held);

            // Pass 3: the cells west of the basket cold.
            string planned = rig.Run("the basket's cells west are cold", 301, planCell, planCell + 3, rig.midZ, 300);
            // The last pass's null result passes the check; any message goes through Say.
            return planned == null || Say("    " + planned);
        });

        // The nine checks' counts summed.
        return failures;
    }
}
