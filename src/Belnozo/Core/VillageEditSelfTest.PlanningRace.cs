/*
 * Self-test checks for village edits, each an internal method that returns true when the check
 * holds and otherwise returns what Say gives for its message. One check races an edit against the
 * planning of the village's cell and compares the result with a world planned with the edit from
 * the start. Others check the retell countdown, the balloon pilot's footing after a moved station,
 * door holds after a building is taken down, and whether the game and server sources hold key
 * lines in order. Per-check state lives in small objects whose methods serve as task bodies,
 * filters and callbacks.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;
using T = Belnozo.World.BlockType;
using System.Numerics;
using System.Threading.Tasks;

namespace Belnozo.Core;

public static partial class VillageEditSelfTest
{
    private sealed partial class isi
    {
        internal bool cgtc()
        {
            // Both standings come from the same seed, 4242: the raced one takes the edit while its
            // cell is being planned, and the intact one takes it afterwards as the reference.
            ith state = new ith(); state.raced = VillageEditHarness.Stand(4242, Pinned);
            VillageEditHarness.Standing
                intact = VillageEditHarness.Stand(4242, Pinned);
            // If either world has no village there, nothing can be compared, so the check ends
            // with the message.
            if (state.raced == null || intact == null) return Say("    no village");
            state.site = SiteOf(state.raced);
            Belnozo.World.Features.SettlementLayout sl =
                Belnozo.World.Features.SettlementLayouts.BaseLayoutOf(state.site);
            // The edit takes one wing of the village out.
            Belnozo.World.Features.SettlementLayoutBuilding wing =
                sl.Buildings.First(b => b.Structure == "cottage_wide");
            // The edit is built against the base layout and removes only the first building whose
            // structure is "cottage_wide".
            Belnozo.World.Features.VillageEdit change =
                Belnozo.World.Features.VillageEdit.Against(sl, state.site.X, state.site.Z);
            change.Removed = [Building(wing.Structure, wing.X, wing.Z, wing.Rotation)];

            // f and g are the planner cells holding the site, and the region spans each cell's
            // 1024 blocks on both axes; for example, f = 2 gives X from 2048 through 3071.
            int
                f = Belnozo.World.Features.FeaturePlanner.CellOf(state.site.X),
                g = Belnozo.World.Features.FeaturePlanner.CellOf(state.site.Z);
            var region = new Belnozo.World.Features.RectI(
                f * 1024, g * 1024,
                (f + 1) * 1024 - 1, (g + 1) * 1024 - 1);
            using var entered = new ManualResetEventSlim();
            state.gate = new ManualResetEventSlim();
            using (state.gate)
            {
                // The registered HoldsCell gets the cell coordinates and both events; the test
                // then waits for entered and releases gate only in the finally block.
                state.raced.Generator.Features.Register(new HoldsCell(f, g, entered, state.gate));
                var village = Task.Run<System.Collections.Generic.List<Belnozo.World.Features.WorldFeature>>(state.cgxz);
                try
                {
                    // A two-minute bound keeps the test from hanging when planning never reaches
                    // the held cell.
                    if (!entered.Wait(System.TimeSpan.FromSeconds(120)))
                        return Say("    the village's cell was never planned");
                    // If the cell is already planned here, the race did not happen, so the result
                    // would prove nothing and is reported as a floor.
                    if (state.raced.Generator.Features.IsPlanned(f, g))
                        return Say("    FLOOR: the cell is not being planned when the edit is set");
                    var apply = Task.Run(new System.Func<Task>(state.cgya));
                    // The swap is prepared and made while the other task is still blocked on the
                    // gate, and it must list exactly the one removed building under Gone.
                    var swap = VillageWorks.Prepare(state.raced.Generator, state.site.X, state.site.Z, change);
                    if (swap == null || swap.Gone.Count != 1)
                        return Say("    the edit set while the cell was being planned found nothing to swap ("
                            + (swap == null ? "no swap" : $"{swap.Gone.Count} gone") + ") - lost: the planner keeps the old village");
                    if (state.raced.Generator.Features.ReplaceVillage(swap) is null)
                        return Say("    the swap was not made");
                    // Both tasks must finish before collecting, or the comparison could see a
                    // half-planned cell.
                    apply.Wait();
                    village.Wait();
                    // The reference world gets the same edit by SetEdit, with no race.
                    SetEdit(intact, change);
                    var after = new System.Collections.Generic.List<Belnozo.World.Features.WorldFeature>();
                    var alone = new System.Collections.Generic.List<Belnozo.World.Features.WorldFeature>();
                    state.raced.Generator.Features.Collect(region, after);
                    intact.Generator.Features.Collect(region, alone);
                    // Both feature lists pass the same filter before their signatures are compared
                    // in order, so the two worlds are measured alike.
                    var seen = Signatures(after.Where(state.cgyb));
                    var wanted = Signatures(alone.Where(state.cgyb));
                    // On a mismatch, up to three signatures missing from each side are shown, with
                    // the raced extras first.
                    return seen.SequenceEqual(wanted) || Say("    the raced village is not the village planned with the edit: "
                        + string.Join(" ; ", seen.Except(wanted).Take(3)) + " | "
                        + string.Join(" ; ", wanted.Except(seen).Take(3)));
                }
                finally { state.gate.Set(); village.Wait(System.TimeSpan.FromSeconds(120)); }
            }
        }

        /// <summary>
        /// Each change is told again once its own three seconds have passed. one reaches 2.5 s
        /// after the first two ticks and 3.5 s after the third, so only it is told then; two, added
        /// at 1.0 s, reaches 3.5 s one tick later.
        /// </summary>
        internal bool cgte()
        {
            VillageRetells retells = new VillageRetells();
            var told = new System.Collections.Generic.List<Belnozo.World.Features.RectI>();
            Belnozo.World.Features.RectI one = new Belnozo.World.Features.RectI(0, 0, 10, 10),
                two = new Belnozo.World.Features.RectI(500, 500, 520, 520);
            retells.Add(one, 3);
            retells.Tick(1.0f, told.Add);
            // A change a second after the first gets the full window of its own.
            retells.Add(two, 3);
            retells.Tick(1.5f, told.Add);
            if (told.Count != 0) return Say("    a change was told again before its moment");
            retells.Tick(1.0f, told.Add);
            if (told.Count != 1 || told[0] != one)
                return Say($"    at 3.5 s the first change is not the one told again ({told.Count})");
            retells.Tick(1.0f, told.Add);
            // A long tick must tell nothing new and leave nothing waiting, so the list must end as
            // exactly one then two.
            retells.Tick(30.0f, told.Add);
            return told.SequenceEqual([one, two]) && retells.Waiting == 0
                || Say($"    told [{string.Join(", ", told)}], {retells.Waiting} still waiting");
        }

        internal bool cgtf()
        {
            // A separate seed gives a village whose balloon station can be moved within the place.
            VillageEditHarness.Standing standing = VillageEditHarness.Stand(20260821, Pinned);
            if (standing == null) return Say("    no village");
            SettlementSite
                site = SiteOf(standing);
            Belnozo.World.Features.SettlementLayout sl =
                Belnozo.World.Features.SettlementLayouts.BaseLayoutOf(site);
            // The NPC type and vehicle databases must be loaded before the travel and vehicle
            // keepers use them.
            var npcTypes = new Belnozo.Items.NpcTypeDatabase(Paths.NpcTypes);
            npcTypes.Load();
            var vehicles = new Belnozo.Items.VehicleDatabase(Paths.Vehicles);
            vehicles.Load();

            // Before the edit, the pilot's stand at the layout's own station must sit one block
            // above the bare land, which gives the check its baseline.
            Vector3 stand = TravelKeeper.PilotStandAt(standing.Generator, site);
            int f = (int)System.MathF.Floor(stand.X), g = (int)System.MathF.Floor(stand.Z);
            if (stand.Y != standing.Generator.NaturalHeight(f, g) + 1)
                return Say("    the pilot of the layout's own station does not stand on the bare land");

            // The balloon moves to another corner of the place.
            VillageEdit
                change = VillageEdit.Against(sl, site.X, site.Z);
            // Only the balloon's position changes, and the prepared swap must then be accepted by
            // ReplaceVillage.
            change.Balloon = Cell(-30, 40);
            VillageSwap moved = VillageWorks.Prepare(standing.Generator, site.X, site.Z, change);
            if (moved == null || standing.Generator.Features.ReplaceVillage(moved) is null)
                return Say("    the balloon station was not moved");

            var travel = new TravelKeeper(standing.Generator, npcTypes);
            var vehicleKeeper = new VehicleKeeper(vehicles);
            var arrived = new System.Collections.Generic.List<Villager>();
            // An update from a point two blocks above the site's ground lets the travel keeper
            // staff the station, and the first pilot among the arrivals is the one checked.
            travel.Update(new Vector3(site.X, site.GroundY + 2, site.Z), vehicleKeeper, arrived);
            Villager pilot = arrived.FirstOrDefault(TravelKeeper.IsPilot);
            if (pilot == null) return Say("    the moved station is not staffed");

            // The village's ground must differ from the bare land at the pilot's column,
            // or standing on one cannot be told from standing on the other.
            int px = (int)System.MathF.Floor(pilot.Feet.X), pz = (int)System.MathF.Floor(pilot.Feet.Z);
            int villageGround = standing.Generator.GetHeight(px, pz), naturalGround = standing.Generator.NaturalHeight(px, pz);
            // The offsets are printed relative to the site centre so that a failure can be placed
            // in the layout.
            System.Console.WriteLine($"    (the pilot at {px - site.X},{pz - site.Z} from the well: feet {pilot.Feet.Y}, the village ground {villageGround}, the bare land {naturalGround})");
            if (villageGround == naturalGround)
                return Say("    FLOOR: the village ground is the bare land at the pilot's column - the check cannot tell");
            // The pilot must stand one block above the village's ground; for example, with a
            // village ground of 70 the feet must be at 71.
            return pilot.Feet.Y == villageGround + 1
                || Say($"    the pilot stands at {pilot.Feet.Y}, not on the village's ground ({villageGround + 1})");
        }

        internal bool cgtg()
        {
            // The door check uses seed 4242 and keeps its plan, site and world on the shared state
            // object.
            iti state = new iti(); VillageEditHarness.Standing village = VillageEditHarness.Stand(4242, Pinned);
            if (village == null) return Say("    no village");
            state.site = SiteOf(village);

            state.plain = PlanOf(village);
            Belnozo.World.Features.SettlementLayout sl =
                Belnozo.World.Features.SettlementLayouts.BaseLayoutOf(state.site);
            // A voxel world with range 3 over the village generator is disposed when the using
            // block ends.
            state.world = new Belnozo.World.VoxelWorld(null!, village.Generator, 3);
            using (state.world)
            {
                // The ledger's door-body source is a delegate cached in cgpo, created once, that
                // returns an empty sequence.
                var ledger = new
                    NpcDoorLedger(state.world, state.cgyc, cgpo ?? (cgpo = new System.Func<System.Collections.Generic.IEnumerable<Belnozo.Entities.DoorBody>>(cgok.cgth)));
                var bought = new System.Collections.Generic
                    .List<(Belnozo.World.Features.SettlementLayoutBuilding, Belnozo.World.Features.StructureFeature, NpcDoorLeaf)>();
                // Collect is called only for its effect on the planner; the list it fills is
                // thrown away.
                village.Generator.Features.Collect(
                    new Belnozo.World.Features.RectI(state.site.X - 200, state.site.Z - 200, state.site.X + 200, state.site.Z + 200),
                    new System.Collections.Generic.List<Belnozo.World.Features.WorldFeature>());
                // Buildings other than the town hall are tried nearest to the layout origin first,
                // by squared distance, until two doors have been opened.
                foreach (var b in sl.Buildings
                    .Where(b => b.Structure != "town_hall")
                    .OrderBy(b => b.X * b.X + b.Z * b.Z))
                {
                    // The lot object carries the state and the current building for the predicate
                    // that finds its structure feature in the plan.
                    var lot = new itj();
                    lot.cgyg = state;
                    lot.b = b;
                    if (bought.Count == 2) break;
                    var sf = state.plain.OfType<Belnozo.World.Features.StructureFeature>()
                        .FirstOrDefault(lot.cgyh);
                    if (sf == null) continue;
                    Belnozo.World.Features.RectI r = sf.Footprint;
                    var near = new Vector3(r.CentreX + 0.5f, sf.GroundY + 4, r.CentreZ + 0.5f);
                    // The ground around the footprint's centre must be loaded before doors can be
                    // found or opened there.
                    if (!Pump(state.world, near)) return Say("    the ground never came in");
                    var registry = new Belnozo.Entities.BuildingDoorRegistry(state.world);
                    registry.Near(near);
                    // The first closed leaf inside the building's footprint.
                    Belnozo.World.DoorLeaf picked = null;
                    // The scan runs from one to five blocks above the building's ground, layer by
                    // layer, and stops at the first closed leaf.
                    for (var y = sf.GroundY + 1; y <= sf.GroundY + 5 && picked == null; y++)
                    for (var z = r.MinZ; z <= r.MaxZ && picked == null; z++)
                    for (var x = r.MinX; x <= r.MaxX && picked == null; x++)
                    {
                        var leaf = Doors.LeafAt(state.world, x, y, z,
                            state.world.Overrides.WasDoor, registry.RegionAt);
                        if (leaf != null && !leaf.IsOpen) picked = leaf;
                    }
                    if (picked == null) continue;
                    var body = new NpcDoorLeaf(picked);
                    // The engineer stands three blocks toward smaller Z from the leaf's lowest
                    // corner.
                    var engineer = new Vector3(body.MinX + 0.5f, body.MinY, body.MinZ - 3);
                    // A door counts only when the ledger reports Opened and the world shows it
                    // open; each hold gets a new owner object.
                    if (ledger.Hold(body, new object(), engineer, true, 0.0)
                        == NpcDoorLedger.Grant.Opened
                        && body.IsOpenIn(state.world))
                        bought.Add((b, sf, body));
                }
                if (bought.Count < 2)
                    return Say($"    FLOOR: {bought.Count} doors were opened by the ledger, not two");
                // The first opened door belongs to the building that is taken down, and the second
                // belongs to the building that stays.
                var (taken, sfTaken, leafTaken) = bought[0];
                NpcDoorLeaf leafKept = bought[1].Item3;

                // The first building with an opened door is taken down.
                VillageEdit
                    change = VillageEdit.Against(sl, state.site.X, state.site.Z);
                change.Removed = [Building(taken.Structure, taken.X, taken.Z, taken.Rotation)];
                VillageSwap swap = VillageWorks.Prepare(village.Generator, state.site.X, state.site.Z, change);
                if (swap == null || swap.Gone.Count != 1)
                    return Say("    taking the building down is not a swap of one building gone");
                // The commit is handed the ledger, so it can let go of holds on doors inside the
                // changed footprint.
                VillageWorks.Commit(state.world, swap, doors: ledger);

                // The ground where the removed building stood is pumped in again before the ledger
                // is checked.
                var keptAt = new Vector3(sfTaken.Footprint.CentreX + 0.5f, sfTaken.GroundY + 4, sfTaken.Footprint.CentreZ + 0.5f);
                if (!Pump(state.world, keptAt))
                    return Say("    the ground never came back in after the building came down");

                // The door of the building taken down is let go; the door of the building
                // that stays is still held.
                if (ledger.IsOurs(leafTaken))
                    return Say("    the ledger still holds the door of the building taken down");
                if (!ledger.IsOurs(leafKept))
                    return Say("    the ledger let go of a door in a building that stays");
                // The doorway's cells are recorded before the ledger ticks, so any change the
                // ticks make can be counted afterwards.
                state.lotCells = leafTaken.Voxels.Select(state.cgyd).ToList();
                // Ticks at times 20 and 21 run the ledger's holds out.
                ledger.Tick(20);
                ledger.Tick(21);
                // Neither count may be above zero: none of the old doorway's cells may change and
                // none may become overrides a save would keep.
                int leftShut = leafTaken.Voxels.Count(state.cgye),
                    stale = leafTaken.Voxels.Where(state.cgyf).Count();
                return stale == 0 && leftShut == 0 || Say($"    after the holds ran out: {stale} cells of the old doorway changed"
                    + $" and {leftShut} are overrides a save keeps - a door was shut into the lot");
            }
        }

        /// <summary>
        /// Supplies the ledger's door-body source with an empty array.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<Belnozo.Entities.DoorBody> cgth()
        {
            return System
                .Array.Empty<Belnozo.Entities.DoorBody>();
        }

        /// <summary>
        /// Returns the same test as the building filter inside cgtg.
        /// </summary>
        internal bool cgti(Belnozo.World.Features.SettlementLayoutBuilding b)
        {
            return b.Structure != "town_hall";
        }

        /// <summary>
        /// Returns the squared distance from the layout origin, the same key that cgtg's ordering
        /// uses.
        /// </summary>
        internal int cgtj(Belnozo.World.Features.SettlementLayoutBuilding b)
        {
            return b.X * b.X + b.Z * b.Z;
        }

        internal bool cgtk()
        {
            // With no source tree the check prints a skip and passes.
            string? root = SourceRoot();
            if (root == null)
            {
                System.Console.WriteLine("  skip  no source tree to read");
                return true;
            }
            // The server file is reached by going one directory up from the source root.
            var self = Source(root, ["Core", "GameVillageEdits.cs"]);
            var server = Source(root, ["..", "Belnozo.Server", "ServerVillageEdits.cs"]);

            // The game's player must be set down from the changing footprints before the commit,
            // and the commit must be handed the NPC door ledger.
            if (!InOrder(self, ["var changing = VillageWorks.Changing(swap);",
                    "if (!Online && VillageWorks.InsideAny(_player.Position, changing))",
                    "if (VillageWorks.SetDownSpot(_world, _player.Position, Player.Width, Player.Height, changing) is { } spot) _player.TeleportTo(spot);",
                    "var done = VillageWorks.Commit(_world, swap, doors: _npcDoorLedger);"]))
                return Say("    the game does not set its player down from the changing footprints before the commit, or does not hand the commit its door ledger");
            // The retell line must be present, and the tick method must match its exact text under
            // ordinal comparison.
            if (!InOrder(self, ["_villageRetells.Add(area, VillageRetellSeconds);"])
                || !self.Contains("private void TickVillageEdits(float dt) => _villageRetells.Tick(dt, again => _lodField?.InvalidateArea(again));", System.StringComparison.Ordinal))
                return Say("    the game does not keep every change's far-country retell");
            // The server must move every body standing inside the changing footprints before the
            // commit, and must pass the commit both forget and doors.
            return InOrder(server, ["var changing = VillageWorks.Changing(swap);",
                    "if (!VillageWorks.InsideAny(feet, changing)) continue;",
                    "if (VillageWorks.SetDownSpot(voxels, feet, Player.Width, Player.Height, changing) is { } spot) body.PutAt(spot);",
                    "var done = VillageWorks.Commit(voxels, swap, forget, doors);"])
                || Say("    the server does not set every body down before the commit, or does not hand the commit its stored-edit sweep and its door ledger");
        }
    }
}
