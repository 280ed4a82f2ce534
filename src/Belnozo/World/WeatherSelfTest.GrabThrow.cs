/*
 * Runs windowless checks of tornado scars, grabs, throws and rides by driving the weather, vehicle
 * and player code against test grounds (Ground, Flat) and reading back their write counters,
 * override stores, positions and health. Each check builds its own fixtures, so no state passes
 * from one check to the next. On the first broken expectation a check prints an indented reason
 * and returns false; otherwise it returns true. Scar checks run TornadoBite.Cells into
 * WeatherScars.Tear and then Update. Player checks step Player.Update at 1/60 s, and the checks
 * divide voxel spans by two wherever they report or charge in metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.World;

/// <summary>
/// Checks of the weather's promises that need no window: the tornado's bite and its healing, the
/// grab and its carry, the throw and the fall it costs.
/// </summary>
public static partial class WeatherSelfTest
{
    /// <summary>The weather checks, each returning whether its promise holds.</summary>
    private sealed partial class Checks
    {
        /// <summary>
        /// A scar in a column that is not loaded is dropped from the store and left out of the heal's
        /// batch; when the column streams back in holding the hole, the next update restores it.
        /// </summary>
        internal bool UnloadedColumnIsHealedWhenItLoads()
        {
            // A fresh test ground, so the override store and the SetBlocks counter start empty and
            // every count below belongs to this check alone.
            var ground = new Ground(63);
            // The repair delay is read from the live tuning, and every update below is timed
            // relative to it, so the check holds for any tuned value.
            var repair = Belnozo.Core.WeatherTuning.Current.TornadoRepairSeconds;
            // The cap of 4500 is far above the five cells torn here, so the cap never limits this
            // check.
            var scars = new WeatherScars(ground, 4500);

            // Both predicates answer false everywhere, and the seeded Random(3) makes the bite
            // repeatable, so took[2] is the same cell on every run.
            var took = TornadoBite.Cells(ground, (x, y, z) => false, (x, z) => false, 16, 16, 63,
                6, 500, 2, new Random(3)).Take(5).ToList();
            scars.Tear(took, repair);
            // The third bitten cell becomes the hole whose column goes unloaded; its prior block
            // is not needed on this ground.
            var (ux, uy, uz, _) = took[2];
            ground.Unloaded.Add((ux, uz));
            // The counter is snapshotted so that only the heal's writes are counted.
            var before = ground.SetBlocksCalls;
            // Passing the due time by one second makes every torn cell come due in this single
            // update.
            scars.Update(repair + 1f);   // the heal comes due

            // The unloaded hole's override must leave the store even though no block was written
            // for it.
            if (ground.Overrides.ContainsKey((ux, uy, uz)))
            {
                Console.WriteLine("    the unloaded hole's override is still in the store after the heal");
                return false;
            }
            // Exactly one batch is due, holding the four loaded cells, and the unloaded cell must
            // not appear in it.
            if (ground.SetBlocksCalls != before + 1 || ground.LastBatch.Any(c => c.x == ux && c.y == uy && c.z == uz))
            {
                Console.WriteLine($"    the heal made {ground.SetBlocksCalls - before} write(s) and {(ground.LastBatch.Any(c => c.x == ux && c.z == uz) ? "wrote into the unloaded column" : "left it alone")}");
                return false;
            }

            // A zero-length update only lets pending work run; on this ground nothing may stay
            // owed for the unloaded hole.
            scars.Update(0);
            if (scars.Count != 0 || ground.Overrides.Count != 0)
            {
                Console.WriteLine($"    a frame on, the ledger holds {scars.Count} cell(s) and the store {ground.Overrides.Count} override(s)");
                return false;
            }

            // When the chunk lands, it lands holding the hole, which the next update takes back.
            var column = new Ground(63) { LoadsAfterForget = true };
            // The second ledger runs against the ground that reloads a column after it is
            // forgotten, so the hole comes back holding the torn state.
            var kept = new WeatherScars(column, 4500);
            // With the same seed and Take(1), this ledger owns exactly one cell.
            var took2 = TornadoBite.Cells(column, (x, y, z) => false, (x, z) => false, 16, 16, 63,
                6, 500, 2, new Random(3)).Take(1).ToList();
            kept.Tear(took2, repair);
            // was is the block the cell held before the bite, which the late restore must bring
            // back.
            var (wx, wy, wz, was) = took2[0];
            column.Unloaded.Add((wx, wz));
            before = column.SetBlocksCalls;
            // On the due frame the column is unloaded, so no batch may be written and the override
            // must go. Unlike the first ground, the ledger must still hold its one cell, which is
            // checked as kept.Count == 1.
            kept.Update(repair + 1f);
            if (column.SetBlocksCalls != before || column.Overrides.ContainsKey((wx, wy, wz)) || kept.Count != 1)
            {
                Console.WriteLine($"    on the frame of the forget the ledger wrote {column.SetBlocksCalls - before} batch(es), the store holds {column.Overrides.Count} and the ledger {kept.Count}");
                return false;
            }

            // The next update finds the reloaded column holding the hole and writes was back into
            // it.
            kept.Update(0);
            var landed = column.GetBlock(wx, wy, wz);
            if (landed != was)
            {
                Console.WriteLine($"    the chunk landed holding the hole and the re-read left it: ({wx},{wy},{wz}) reads {column.GetBlock(wx, wy, wz)}, not {was}");
                return false;
            }
            // After the late restore, neither the store nor the ledger may keep anything for the
            // cell.
            if (column.Overrides.Count != 0 || kept.Count != 0)
            {
                Console.WriteLine($"    after the late restore the store holds {column.Overrides.Count} override(s) and the ledger {kept.Count}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A full ledger takes no more cells: it owns exactly what it took up to its cap, none past it,
        /// and writes nothing back before the repair time has passed.
        /// </summary>
        internal bool FullLedgerRefusesNewCells()
        {
            var ground = new Ground(63);
            var repair = Belnozo.Core.WeatherTuning.Current.TornadoRepairSeconds;
            // A cap of 50 sits between the first batch of forty and the eighty offered in total.
            var scars = new WeatherScars(ground, 50);

            // The same seeded bite is used; eighty cells are needed so that two batches of forty
            // overrun the cap.
            var took = TornadoBite.Cells(ground, (x, y, z) => false, (x, z) => false, 16, 16, 63,
                6, 500, 2, new Random(3));
            if (took.Count < 80)
            {
                Console.WriteLine($"    the floor gave only {took.Count} cells; eighty were needed");
                return false;
            }

            // Tear returns how many cells it accepted. The first forty fit under fifty, and the
            // second batch can add only ten, bringing the ledger to exactly 50.
            int a = scars.Tear(took.Take(40).ToList(), repair);
            int b = scars.Tear(took.Skip(40).Take(40).ToList(), repair);
            if (a != 40 || b != 10 || scars.Count != scars.Cap)
            {
                Console.WriteLine($"    a ledger of {scars.Cap} took {a} then {b} and holds {scars.Count}");
                return false;
            }
            // The first fifty cells offered are the ones the ledger took, so each must be owned.
            foreach (var (x, y, z, _) in took.Take(50))
                if (!scars.Owns(x, y, z))
                {
                    Console.WriteLine($"    the ledger took ({x},{y},{z}) and does not own it");
                    return false;
                }
            // Cells from index 50 on, whether refused by the full ledger or never offered, must
            // not be owned.
            foreach (var (x, y, z, _) in took.Skip(50))
                if (scars.Owns(x, y, z))
                {
                    Console.WriteLine($"    the full ledger owns ({x},{y},{z}), a cell past its cap of {scars.Cap}");
                    return false;
                }

            var before = ground.SetBlocksCalls;
            // One second short of the repair time, no batch may be written and all fifty cells
            // stay owed.
            scars.Update(repair - 1);
            if (ground.SetBlocksCalls != before || scars.Count != 50)
            {
                Console.WriteLine($"    a second before its time the ledger wrote {ground.SetBlocksCalls - before} batch(es) and holds {scars.Count}");
                return false;
            }
            // Each owned cell must still read Air, the torn state, until its heal comes due.
            foreach (var (x, y, z, _) in took.Take(50))
                if (ground.GetBlock(x, y, z) != BlockType.Air)
                {
                    Console.WriteLine($"    ({x},{y},{z}) was healed to {ground.GetBlock(x, y, z)} before its time");
                    return false;
                }
            return true;
        }

        /// <summary>
        /// The save leaves out the cells the ledger still owes and keeps every other override.
        /// </summary>
        internal bool CleanSaveDropsTheScars()
        {
            var ground = new Ground(63);
            var scars = new WeatherScars(ground, 4500);
            // Three adjacent dirt cells are torn, so the ledger owes three overrides.
            scars.Tear(new[] { (10, 63, 10, BlockType.Dirt), (11, 63, 10, BlockType.Dirt), (12, 63, 10, BlockType.Dirt) },
                Belnozo.Core.WeatherTuning.Current.TornadoRepairSeconds);
            ground.Overrides[(40, 65, 40)] = BlockType.Air;     // unrelated, predates the storm

            // CleanForSave filters the ground's full override set; only the override the ledger
            // does not owe may survive.
            var persisted = scars.CleanForSave(ground.All).ToList();
            if (persisted.Count != 1 || persisted[0].Key != (40, 65, 40))
            {
                Console.WriteLine($"    the save carries {persisted.Count} override(s): {string.Join(", ", persisted.Select(p => $"({p.Key.Item1},{p.Key.Item2},{p.Key.Item3}) {p.Value}"))}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A thrown player lands within eight seconds, pays the documented fall cost within ten per
        /// cent, drifts at least five metres sideways, and stops sliding a second after landing.
        /// </summary>
        internal bool ThrowCostsTheFallAndSteeringReturns()
        {
            // Flat ground with nothing on it, so the landing height is the same wherever the throw
            // ends.
            var flat = new Flat();
            var player = new Player { Position = new Vector3(0.5f, 41, 0.5f) };
            // Half a second lets the player come to rest, which the OnGround check below requires
            // before the throw.
            Simulate(player, flat, Vector3.Zero, 0.5f, false);
            if (!player.OnGround)
            {
                Console.WriteLine("    the player never settled on the flat ground, so the check proves nothing");
                return false;
            }
            float startX = player.Position.X;
            // peak starts at the resting height and is raised frame by frame to the throw's
            // highest point.
            float peak = player.Position.Y;

            // A throw of 30 up and 6 sideways, given in metres and converted to voxel units before
            // Hurl.
            float launchY = WorldScale.ToVoxels(30f);
            float launchX = WorldScale.ToVoxels(6f);
            player.Hurl(new Vector3(launchX, launchY, 0));
            // 479 steps of 1/60 s fall just short of eight seconds.
            for (int i = 0; i < 479; i++)
            {
                player.Update(flat, 1f / 60, Vector3.Zero, false, false, false);
                peak = MathF.Max(peak, player.Position.Y);
            }
            if (!player.OnGround)
            {
                Console.WriteLine($"    eight seconds on the player is still in the air at y = {player.Position.Y:0.0}");
                return false;
            }

            // The drop from the apex to the landing, halved into metres for FallCost. For example,
            // an apex 40 voxels above the ground gives a 20 m fall.
            float voxelsDown = (peak - player.Position.Y) / 2f;
            // FallCost gives a fraction of full health, so it is scaled by MaxHealth to compare
            // with the health actually lost.
            float fallCostFor = Player.FallCost(voxelsDown) * player.MaxHealth;
            float cost = player.MaxHealth - player.Health;
            // A zero cost means the apex stayed inside the safe fall, and the charge would go
            // unmeasured.
            if (fallCostFor <= 0f)
            {
                Console.WriteLine($"    the throw peaked only {voxelsDown:0.0} m up, inside the safe fall, so the charge went untested");
                return false;
            }
            // The tolerance is ten per cent of the due cost: a due cost of 40 accepts any loss
            // from 36 to 44.
            if (MathF.Abs(cost - fallCostFor) > 0.1f * fallCostFor)
            {
                Console.WriteLine($"    the landing from {voxelsDown:0.0} m cost {cost:0.0} health; {fallCostFor:0.0} was due");
                return false;
            }
            // Sideways travel from the resting X, in metres; the player must cover at least five.
            float drifted = MathF.Abs(player.Position.X - startX) / 2f;
            if (drifted < 5f)
            {
                Console.WriteLine($"    the throw carried the player only {drifted:0.0} m sideways; the steering ate it");
                return false;
            }

            // One more second with no keys held; the horizontal speed must fall below one metre
            // per second in voxel units.
            Simulate(player, flat, Vector3.Zero, 1f, false);
            if (MathF.Abs(player.Velocity.X) >= WorldScale.ToVoxels(1f))
            {
                Console.WriteLine($"    a second after landing with no keys held the player still slides at {player.Velocity.X / 2f:0.0} m/s; the steering never came back");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The strongest armour of each slot, read from the item files, still does not save a player
        /// from the top carry, while the mildest carry is survivable bare.
        /// </summary>
        internal bool TopCarryKillsThroughArmourAndFootIsSurvivable()
        {
            ItemDatabase items = new(Paths.Items, true);
            items.Load();

            float armour = 0;
            var wearing = new List<string>();
            // Across the four slots, the piece with the highest armour stat in each is summed into
            // the best full set; a slot with no piece fails the check.
            foreach (var slot in new[] { EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet })
            {
                var piece = items.Armour.Where(i => i.Slot == slot).MaxBy(i => i.Stat(StatKind.Armour));
                if (piece == null)
                {
                    Console.WriteLine($"    the item files hold no armour for the {slot} slot");
                    return false;
                }
                armour += piece.Stat(StatKind.Armour);
                wearing.Add($"{piece.Id} {piece.Stat(StatKind.Armour):0}");
            }

            var config = WeatherTuning.Current;
            // Clamping the constant to at least 1 keeps the ratio constant / (constant + armour)
            // defined when both are zero. For example, with a constant of 100 and 300 armour, a
            // quarter of the cost gets through.
            float constant = MathF.Max(1, CombatTuning.Current.ArmourConstant);
            // The top carry's fall cost after armour must still reach 1, meaning all health.
            float cost = TornadoLaunch.FallCostOf(config.TornadoCarryMaxMetres, config.TornadoThrowUpMetresPerSecond)
                * constant / (constant + armour);
            // The mildest carry is costed with no armour at all.
            float bare = TornadoLaunch.FallCostOf(config.TornadoCarryMinMetres, config.TornadoThrowUpMetresPerSecond);
            if (cost < 1f)
            {
                // The hint inverts the cost formula for the drop that would kill through this
                // armour. For example, with armour equal to the constant, 6 + 2 / 0.08 gives 31 m.
                float killingDrop = 6f + (1 + armour / constant) / 0.08f;
                Console.WriteLine($"    the {config.TornadoCarryMaxMetres} m top costs {cost:P0} through the shipped set ({string.Join(", ", wearing)} = {armour:0}); " +
                                  $"killing it needs a drop of {killingDrop:0.0} m - raise tornadoCarryMaxMetres or armourConstant");
                return false;
            }

            // A bare cost of 1 or more would make even the mildest throw fatal.
            if (bare >= 1f)
            {
                Console.WriteLine($"    the {config.TornadoCarryMinMetres} m foot costs {bare:P0} bare; the mildest throw should be survivable - lower tornadoCarryMinMetres");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A grab high up is clamped so its apex stays under the lid's margin, while one from low
        /// ground gets the full carry.
        /// </summary>
        internal bool GrabCarryStaysUnderTheLid()
        {
            var config = new WeatherConfig();
            // The infinite ceiling is an open sky; the site is at intensity 1 with the feet 500
            // voxels up, and 508 is the lid's margin used below.
            var high = new GrabSite(true, false, false, false, float.PositiveInfinity, 0f, false, 0f, 1f, 500f);
            var decision = TornadoGrab.Decide(high, config);
            // If the full carry from 500 voxels already stays under 508, the clamp is never
            // reached and the check proves nothing.
            if (500f + WorldScale.ToVoxels(TornadoLaunch.CarryFor(1f, config)) <= 508f)
            {
                Console.WriteLine("    the full carry from 500 voxels stays under the lid on its own, so the clamp went untested");
                return false;
            }
            if (decision.Verdict != GrabVerdict.Grab || decision.CarryMetres <= 0f)
            {
                Console.WriteLine($"    from 500 voxels under an open sky the grab was {decision.Verdict} with a carry of {decision.CarryMetres} m");
                return false;
            }
            // The clamped carry, converted to voxels and added to the feet height, must not pass
            // the margin.
            float apex = 500f + WorldScale.ToVoxels(decision.CarryMetres);
            if (apex > 508f)
            {
                Console.WriteLine($"    the apex from 500 voxels is {apex:0.0}, above the lid's margin at {508}");
                return false;
            }

            // The same site with the feet at 100 voxels must get the full TornadoCarryMaxMetres,
            // which is what intensity 1 carries when nothing clamps it.
            var low = TornadoGrab.Decide(high with { FeetYVoxels = 100f }, config);
            if (low.Verdict != GrabVerdict.Grab || MathF.Abs(low.CarryMetres - config.TornadoCarryMaxMetres) > 0.001f)
            {
                Console.WriteLine($"    from 100 voxels the carry is {low.CarryMetres} m, not the full {config.TornadoCarryMaxMetres}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The grab's carry follows the ceiling over the player, and each refusal holds on its own;
        /// every row uses an intensity that carries thirty metres under an open sky.
        /// </summary>
        internal bool GrabRowsRefuseForTheirReasons()
        {
            var config = new WeatherConfig();
            // This inverts a carry that rises linearly from the minimum at intensity 0.2 to the
            // maximum at 1.0. For example, with a minimum of 10 and a maximum of 50, 0.2 + 0.8 ×
            // 20 / 40 gives 0.6; the next line confirms the assumption.
            float intensity = 0.2f + 0.8f * (30f - config.TornadoCarryMinMetres) / (config.TornadoCarryMaxMetres - config.TornadoCarryMinMetres);
            if (MathF.Abs(TornadoLaunch.CarryFor(intensity, config) - 30f) > 0.001f)
            {
                Console.WriteLine($"    intensity {intensity:0.000} carries {TornadoLaunch.CarryFor(intensity, config)} m, not the 30 the rows below assume");
                return false;
            }

            // The base row is an open sky 100 voxels up at the thirty-metre intensity; each row
            // below changes one field.
            var open = new GrabSite(true, false, false, false, float.PositiveInfinity, 1f, false, 0f, intensity, 100f);
            // The 12 m roof row expects a carry of 10 m, two metres under the ceiling. A ceiling
            // of zero stands for a column that is still streaming.
            var rows = new (string Under, GrabSite Site, GrabVerdict Verdict, float Carry)[]
            {
                ("a 4 m roof", open with { CeilingMetres = 4f }, GrabVerdict.Skip, 0f),
                ("a 12 m roof", open with { CeilingMetres = 12f }, GrabVerdict.Grab, 10f),
                ("an open sky", open, GrabVerdict.Grab, 30f),
                ("a column still streaming", open with { CeilingMetres = 0f }, GrabVerdict.Skip, 0f),
                ("a balloon", open with { Riding = true, Flies = true }, GrabVerdict.Skip, 0f),
                ("a car", open with { Riding = true, Flies = false }, GrabVerdict.EjectThenGrab, 30f),
                ("noclip", open with { FlyMode = true }, GrabVerdict.Skip, 0f),
                ("a dead player", open with { Alive = false }, GrabVerdict.Skip, 0f),
                ("out of reach", open with { DistanceToAxisMetres = config.TornadoGrabRadiusMetres + 1f }, GrabVerdict.Skip, 0f),
                ("already held", open with { AlreadyHeld = true }, GrabVerdict.Skip, 0f),
                ("cooling down", open with { Cooldown = 1f }, GrabVerdict.Skip, 0f),
            };

            foreach (var (under, site, due, carry) in rows)
            {
                var decision = TornadoGrab.Decide(site, config);
                // && binds tighter than ||, so the carry is compared only for rows whose due
                // verdict is not Skip.
                if (decision.Verdict != due || due != GrabVerdict.Skip && MathF.Abs(decision.CarryMetres - carry) > 0.001f)
                {
                    Console.WriteLine($"    under {under} the grab was {decision.Verdict} carrying {decision.CarryMetres} m; {due} carrying {carry} m was due");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A player climbs into a car from a metre away and, ejected three metres up, leaves the car
        /// where it stood and keeps none of the ride's settings.
        /// </summary>
        internal bool EjectLeavesCarAndRideFieldsClear()
        {
            VehicleDatabase library = new(Paths.Vehicles);
            library.Load();
            var keeper = new VehicleKeeper(library);
            Vector3 spot = new(10, 41, 10);
            // The car is placed on the spot it must still occupy after the eject.
            var car = keeper.Place(VehicleKind.Car, spot, 0f, false);
            if (car == null) { Console.WriteLine("    the library has no car to place"); return false; }
            // The player stands one metre, in voxels, along X from the car, the distance the climb
            // must accept.
            var player = new Player { Position = spot + new Vector3(WorldScale.ToVoxels(1f), 0, 0) };
            var heard = new System.Collections.Generic.List<string>();
            // Announcements are collected so that a failure can print what the keeper said.
            keeper.Announce += heard.Add;
            bool climbed = keeper.Interact(player, true);
            if (!climbed || keeper.Riding != car || !car.Ridden)
            {
                Console.WriteLine($"    the player could not climb in from a metre away: {string.Join(" / ", heard)}");
                return false;
            }
            // Raising the player three metres makes the eject happen in the air, where a LAND
            // FIRST refusal would show up in heard.
            player.Position += new Vector3(0, WorldScale.ToVoxels(3f), 0);
            keeper.Eject(player, true);
            if (keeper.Riding != null || player.Riding || car.Ridden)
            {
                Console.WriteLine($"    after the eject the keeper says {(keeper.Riding == null ? "nobody" : "somebody")} is riding, the player says {player.Riding}, the car says {car.Ridden}: {string.Join(" / ", heard)}");
                return false;
            }
            if (heard.Contains("LAND FIRST")) { Console.WriteLine("    the eject was refused with LAND FIRST"); return false; }
            // The car may move at most one voxel from where it was placed.
            if (Vector3.Distance(car.Position, spot) > 1f)
            {
                Console.WriteLine($"    the car moved from {spot} to {car.Position}");
                return false;
            }
            // The ejected player's ride fields must be back at their idle values: speed 1, climb 0
            // and no lift.
            if (player.RideSpeed == 1f && player.RideClimb == 0f && player.RideLift == null) return true;
            Console.WriteLine("    the ride fields were left set on the ejected player");
            return false;
        }

        /// <summary>
        /// A ridden flight sixty metres up and back down leaves the player whole, while stepping out
        /// at the top of the same climb costs health.
        /// </summary>
        internal bool RiddenFlightIsFreeButSteppingOutIsNot()
        {
            var flat = new Flat();
            var player = new Player { Position = new Vector3(0.5f, 41, 0.5f) };
            Simulate(player, flat, Vector3.Zero, 1f / 2, false);
            float top = player.Position.Y;
            // The roof is sixty metres above the resting height; the guard below requires that
            // falling the full climb would cost all health.
            float roof = top + WorldScale.ToVoxels(60f);
            if (Player.FallCost((roof - top) / 2f) < 1f)
            {
                Console.WriteLine("    the climb is not high enough to have killed anybody, so nothing is proved");
                return false;
            }

            // While riding, the position is forced each frame along the climb. Over 120 frames of
            // 1/60 s, i / 119 reaches both ends exactly.
            player.Riding = true;
            for (int i = 0; i < 120; i++)
            {
                player.Position = new Vector3(0.5f, float.Lerp(top, roof, i / 119f), 0.5f);
                player.Update(flat, 1f / 60, Vector3.Zero, false, false, false);
            }
            for (int i = 0; i < 120; i++)
            {
                player.Position = new Vector3(0.5f, float.Lerp(roof, top, i / 119f), 0.5f);
                player.Update(flat, 1f / 60, Vector3.Zero, false, false, false);
            }
            player.Riding = false;
            // After dismounting at the bottom, a second of settling lets any pending landing
            // charge apply before health is read.
            Simulate(player, flat, Vector3.Zero, 1f, false);
            if (player.Health < player.MaxHealth - 0.001f)
            {
                Console.WriteLine($"    a flight up and back down cost {player.MaxHealth - player.Health:0.#} " +
                                  $"of {player.MaxHealth:0.#} health");
                return false;
            }

            // The same climb, stepped out of at sixty metres, is not free.
            var walker = new Player { Position = new Vector3(0.5f, 41, 0.5f) };
            // The walker starts and settles like the first player, so it reuses top and roof from
            // that player.
            Simulate(walker, flat, Vector3.Zero, 1f / 2, false);
            walker.Riding = true;
            for (int i = 0; i < 120; i++)
            {
                walker.Position = new Vector3(0.5f, float.Lerp(top, roof, i / 119f), 0.5f);
                walker.Update(flat, 1f / 60, Vector3.Zero, false, false, false);
            }
            walker.Riding = false;
            // Released at the roof, the walker falls for up to 1199 frames, about twenty seconds,
            // or until it dies.
            for (int i = 0; i < 1199 && walker.IsAlive; i++) walker.Update(flat, 1f / 60, Vector3.Zero, false, false, false);
            if (walker.Health >= walker.MaxHealth - 0.001f)
            {
                Console.WriteLine("    stepping out at sixty metres cost nothing at all");
                return false;
            }
            // A passing run also prints the cost of stepping out, so the margin can be seen.
            Console.WriteLine($"    a sixty-metre flight up and down costs nothing; stepping out of it " +
                              $"costs {walker.MaxHealth - walker.Health:0.#}");
            return true;
        }

        /// <summary>
        /// A thrown player who comes down in two metres of water takes no fall damage, though the
        /// throw peaks above the safe fall.
        /// </summary>
        internal bool DeepWaterForgivesTheFall()
        {
            // The water depth is two metres, rounded to whole voxels.
            var pool = new Flat { WaterDepthVoxels = WorldScale.ToVoxelsInt(2f) };
            var player = new Player { Position = new Vector3(0.5f, 41, 0.5f) };
            Simulate(player, pool, Vector3.Zero, 1f / 2, false);
            // The resting height in the pool is the baseline from which the apex is measured.
            float bed = player.Position.Y;
            float peak = bed;

            player.Hurl(new Vector3(WorldScale.ToVoxels(6f), WorldScale.ToVoxels(30f), 0));
            for (int i = 0; i < 479; i++)
            {
                player.Update(pool, 1f / 60, Vector3.Zero, false, false, false);
                peak = MathF.Max(peak, player.Position.Y);
            }
            // Although it is named in voxels, the value is halved into metres before FallCost is
            // asked about it.
            float voxelsUp = (peak - bed) / 2f;
            if (Player.FallCost(voxelsUp) <= 0f)
            {
                Console.WriteLine($"    the throw peaked only {voxelsUp:0.0} m over the pool, inside the safe fall, so the forgiveness went untested");
                return false;
            }
            // The check counts 55 per cent submersion or more as landing in deep water.
            if (player.Submersion < 0.55f)
            {
                Console.WriteLine($"    the player came down {player.Submersion:P0} submerged, not in deep water");
                return false;
            }
            // Health is compared exactly, so even a fraction of fall damage fails the check.
            if (player.Health != player.MaxHealth)
            {
                Console.WriteLine($"    a {voxelsUp:0.0} m fall into two metres of water cost {player.MaxHealth - player.Health:0.0} health");
                return false;
            }
            return true;
        }
    }
}
