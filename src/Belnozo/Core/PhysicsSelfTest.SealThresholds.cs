/*
 * Physics self-test checks for boss-room growth and for sealing a boss room's doors. Each seal
 * check builds a fight rig from a fixture blueprint, enters the dungeon, and moves the player, a
 * wolf or the boss to chosen offsets across a seal slab. It then runs ticks and reads the keeper's
 * sealed state, block overrides and body positions. Every check prints what it measured and
 * returns false with a FLOOR line when its setup is not as intended. Checks that build a rig
 * release it through CloseRigs in a finally block, even when they return early or throw.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    [Serializable]
    private sealed partial class FightChecks
    {
        /// <summary>
        /// Grows the boss room wider in steps of 6 toward a neighbouring room placed flush with it.
        /// It expects only the first step to be kept and every later step to be refused because of
        /// that neighbour. The kept size must leave no gap, the refused size must overlap, and
        /// upward growth must still be allowed.
        /// </summary>
        internal bool WideGrowthStopsAtNeighbour()
        {
            var scope = new dbt();
            var exposed = FightFixture("open", null);
            var bp = exposed.Item1;
            scope.rooms = exposed.Item2;
            // The boss room starts at an interior width of 11, so one step of 6 reaches 17.
            scope.rooms[1].InteriorX = 11;
            var spurTop = FightRoom("bf_touch", 10, 10, GroundY);
            // Ties the antechamber's east socket to room index 3, the spur room added just below,
            // so that the layout places it beside the boss room.
            bp.Rooms[0].Sockets["east"] = 3;
            bp.Rooms.Add(new DungeonRoomRef
                { Ref = spurTop.Id, ShiftLateral = 10, ShiftY = -2 });
            scope.rooms.Add(spurTop);
            // The boss is the same object as rooms[1]. Setting its width below therefore changes
            // what arfs returns to GrowthRefusal and Assemble.
            scope.boss = scope.rooms[1];
            var seen = new List<string>();
            var clicks = new List<int>();
            var problems = new List<string>();
            const int clicksWanted = 4;
            for (var made = 0; made < clicksWanted; made++)
            {
                // A null growth is recorded as "AT THE LIMIT" with the width unchanged. That entry
                // fails the wanted problem list below.
                var grown = RoomGrowth.Next(scope.boss, 6, 0, 0);
                if (grown == null)
                {
                    problems.Add("AT THE LIMIT");
                    clicks.Add(scope.boss.InteriorX);
                    continue;
                }
                var refusal = DungeonLayout.GrowthRefusal(bp, grown, scope.arfs, null);
                // Only an unrefused growth is applied. A refused one leaves the kept width for the
                // next step, so every step grows from the last accepted size.
                if (refusal == null) scope.boss.InteriorX = grown.InteriorX;
                // A null refusal is recorded as well, so problems[0] stays null when the first
                // step is kept.
                problems.Add(refusal);
                clicks.Add(scope.boss.InteriorX);
                seen.Add($"{grown.InteriorX}: {refusal ?? "grown"}");
            }
            // The size one step past the kept width, which arft uses to lay out the refused case.
            scope.overgrown = RoomGrowth.Next(scope.boss, 6, 0, 0);

            // Lays out with the boss at its refused size. An overlap there shows that the refusal
            // reflects a real collision.
            var overlapped = DungeonLayout.Assemble(bp, scope.arft).Problems.Any(
                p => p.Contains("overlap"));
            var laid = DungeonLayout.Assemble(bp, scope.arfs);
            // Distance from the boss room's far X face to the spur room's near X. With the widths
            // shown, 0 means the kept width of 17 ends exactly where the spur room begins.
            var gap = laid.Rooms[3].X - (laid.Rooms[1].X + laid.Rooms[1].Room.InteriorX);
            // Grows by 2 on the second axis from the kept size to show that the refusal applies
            // only to width.
            var tallGrew = RoomGrowth.Next(scope.boss, 0, 2, 0)
                is { } tall
                && DungeonLayout.GrowthRefusal(bp, tall, scope.arfs, null) == null;
            Console.WriteLine($"    WIDE clicks from 11: {string.Join("; ", seen)} - "
                + $"stood {gap} from the room beside it; TALL still grows: {tallGrew}");
            if (!overlapped || gap != 0 || !tallGrew)
            {
                Console.WriteLine($"    FLOOR: the refused size runs the rooms together: {overlapped}; "
                    + $"the kept size stands them {gap} apart");
                return false;
            }

            // Four steps from 11: the first is kept at 17, and steps two to four would reach the
            // spur room and are refused. The widths read 17, 17, 17, 17, and the three refusals
            // name BF_TOUCH.
            var metWant = clicks.SequenceEqual(new[] { 17, 17, 17, 17 })
                && problems[0] == null
                && problems.Skip(1).All(s => s == "IT WOULD RUN INTO BF_TOUCH");
            return metWant;
        }

        /// <summary>
        /// With feet 0.3 inside room 1 but the body still in the doorway, 20 ticks must stage one
        /// boss, put no dark plank into the body and leave the room unsealed. One tick after the
        /// player moves 2.3 in, the room must seal.
        /// </summary>
        internal bool DoorwayBodyDelaysSeal()
        {
            FightRig rig = null;
            try
            {
                var fixture = FightFixture("open", null);
                var bp = fixture.Item1;
                var rooms = fixture.Item2;
                rig = FightRigFor(bp, rooms, 13100);
                var feature = rig.Feature;
                // Room 1's seal slab on the doorway it shares with room 0. AcrossSlab offsets are
                // positive into room 1 and negative toward the corridor.
                var window = SlabTowards(feature, 1, 0);
                rig.Keeper.Enter(feature, rig.Player);
                FightTicks(rig, 1);

                var doorway = AcrossSlab(window, 0.3f);
                rig.Player.TeleportTo(doorway);
                // Guards the setup: the feet must be in room 1 while the body still touches the
                // slab.
                if (feature.RoomAtWorld(doorway.X, doorway.Y, doorway.Z) != 1
                    || !DungeonKeeper.Touches(window, doorway, Player.Width, Player.Height))
                {
                    Console.WriteLine("    FLOOR: feet 0.3 inside the south wall are not in the room with their body in the doorway");
                    return false;
                }
                var worst = 0;
                // Each tick records the most DarkPlank overrides found among the cells the
                // player's body covers.
                FightTicks(rig, 20, () => worst = Math.Max(worst,
                    CountOverride(rig, BodyCells(rig.Player.Position, Player.Width, Player.Height), BlockType.DarkPlank)));
                var bosses = LiveBosses(rig).Count;
                var sealedAfter = rig.Keeper.IsSealed(1);

                rig.Player.TeleportTo(AcrossSlab(window, 2.3f));
                FightTicks(rig, 1);
                var sealedShut = rig.Keeper.IsSealed(1);
                Console.WriteLine($"    20 ticks with a body in the doorway: "
                    + $"{bosses} boss staged, at most {worst} DarkPlank cells in the "
                    + $"collider, sealed {sealedAfter}; one tick after stepping 2 further in: sealed {sealedShut}");
                return bosses == 1 && worst == 0 && !sealedAfter && sealedShut;
            }
            finally
            {
                CloseRigs(rig);
            }
        }

        /// <summary>
        /// The player stands on the threshold, which is inside the fight box but outside any room.
        /// A wolf stands in the corridor touching the layer but outside the fight box. The doors
        /// must stay open through the 0.4 s grace and be shut by 0.6 s, with the player moved into
        /// the room, the wolf left outside and both clear of the slabs.
        /// </summary>
        internal bool ThresholdPlayerAndCorridorWolf()
        {
            FightRig rig = null;
            try
            {
                var fixture = FightFixture("open", null);
                var bp = fixture.Item1;
                var rooms = fixture.Item2;
                // Adds a wolf spawner to the antechamber so that a non-boss mob is staged on
                // entering.
                AddAnteWolf(bp, rooms);
                rig = FightRigFor(bp, rooms, 13200);
                var feature = rig.Feature;
                var slab = SlabTowards(feature, 1, 0);
                rig.Keeper.Enter(feature, rig.Player);
                FightTicks(rig, 1);
                var wolf = rig.Entities.Mobs.FirstOrDefault(m => !m.IsBoss && m.IsAlive);
                if (wolf == null)
                {
                    Console.WriteLine("    FLOOR: the antechamber spawner staged no wolf");
                    return false;
                }
                rig.Player.TeleportTo(AcrossSlab(slab, 0.3f));
                FightTicks(rig, 1);
                // Stepping 0.3 inside the room stages the boss. The list pattern requires exactly
                // one live boss.
                if (LiveBosses(rig) is not [var boss])
                {
                    Console.WriteLine("    FLOOR: walking in did not stage one boss");
                    return false;
                }

                var threshold = AcrossSlab(slab, -0.8f);
                rig.Player.TeleportTo(threshold);
                wolf.PlaceFeet(AcrossSlab(slab, -1.2f));
                // At -0.8 the player is in no room but still in room 1's fight box. At -1.2 the
                // wolf touches the slab but is outside the fight box. These offsets set up the two
                // different bodies in the doorway.
                if (feature.RoomAtWorld(threshold.X, threshold.Y, threshold.Z) != -1
                    || !feature.InFightBox(1, threshold.X, threshold.Y, threshold.Z)
                    || !DungeonKeeper.Touches(slab, wolf.Feet, wolf.Kind.Width, wolf.Kind.Height)
                    || feature.InFightBox(1, wolf.Feet.X, wolf.Feet.Y, wolf.Feet.Z))
                {
                    Console.WriteLine("    FLOOR: the player is not on the threshold or the wolf is not in the corridor reaching the layer");
                    return false;
                }
                // Stops one tick short of 0.4 s, so a seal at this point falls inside the grace.
                FightTicks(rig, Ticks(0.4f) - 1);
                if (rig.Keeper.IsSealed(1))
                {
                    Console.WriteLine("    FLOOR: the doors shut inside the grace with two bodies in the doorway");
                    return false;
                }
                // Brings the total since placement to two ticks past 0.6 s, counting the earlier
                // ticks of Ticks(0.4f) - 1.
                FightTicks(rig, Ticks(0.6f) - Ticks(0.4f) + 2);

                var feet = rig.Player.Position;
                var inRoom = feature.RoomAtWorld(feet.X, feet.Y, feet.Z) == 1;
                var playerClear = feature.SealSlabsOf(1).All(
                    s => !DungeonKeeper.Touches(s, feet, Player.Width, Player.Height));
                var wolfOut = !feature.InFightBox(1, wolf.Feet.X, wolf.Feet.Y, wolf.Feet.Z);
                var wolfClear = feature.SealSlabsOf(1).All(
                    s => !DungeonKeeper.Touches(s, wolf.Feet, wolf.Kind.Width, wolf.Kind.Height));
                var bossStanding = boss.IsAlive && rig.Entities.Mobs.Contains(boss);
                // The slab's Z0 face is the reference for the printed offsets. Smaller Z is the
                // corridor side, as the wolf check below also uses.
                var face = slab.Z0;
                Console.WriteLine($"    after 0.6 s: sealed {rig.Keeper.IsSealed(1)}; player feet {feet.Z - face:0.00} from the layer's corridor "
                    + $"face (room {feature.RoomAtWorld(feet.X, feet.Y, feet.Z)}, clear {playerClear}); wolf {wolf.Feet.Z - face:0.00} "
                    + $"(in the fight box {!wolfOut}, clear {wolfClear}); boss standing {bossStanding}");
                return rig.Keeper.IsSealed(1) && inRoom && playerClear && wolfOut && wolfClear && bossStanding;
            }
            finally
            {
                CloseRigs(rig);
            }
        }

        /// <summary>
        /// A wolf stands half a block onto the threshold inside the fight box, and stone fills the
        /// space just inward of it. Once the player reaches the boss and 0.6 s pass, the room must
        /// seal with the wolf moved out to the corridor side and no solid cell inside its body.
        /// </summary>
        internal bool WolfOnThresholdSealsOutward()
        {
            FightRig rig = null;
            try
            {
                var fixture = FightFixture("open", null);
                var bp = fixture.Item1;
                var rooms = fixture.Item2;
                AddAnteWolf(bp, rooms);
                rig = FightRigFor(bp, rooms, 13300);
                var feature = rig.Feature;
                var slab = SlabTowards(feature, 1, 0);
                rig.Keeper.Enter(feature, rig.Player);
                FightTicks(rig, 1);
                var wolf = rig.Entities.Mobs.FirstOrDefault(m => !m.IsBoss && m.IsAlive);
                if (wolf == null)
                {
                    Console.WriteLine("    FLOOR: the antechamber spawner staged no wolf");
                    return false;
                }
                var width = wolf.Kind.Width;
                var height = wolf.Kind.Height;
                wolf.PlaceFeet(AcrossSlab(slab, -0.5f));
                // Cells the wolf's body would cover if it were pushed inward just past the layer,
                // by half its width plus 0.1. Filling them with stone blocks that way out.
                var inward = BodyCells(AcrossSlab(slab, width * 0.5f + 0.1f), width, height);
                rig.World.SetBlocks(inward.Select(c => (c.Item1, c.Item2, c.Item3, BlockType.Stone)));
                // Guards the setup: the wolf is in the fight box touching the slab, and every
                // inward cell really holds a stone override.
                if (!feature.InFightBox(1, wolf.Feet.X, wolf.Feet.Y, wolf.Feet.Z)
                    || !DungeonKeeper.Touches(slab, wolf.Feet, width, height)
                    || inward.Count == 0
                    || CountOverride(rig, inward, BlockType.Stone) != inward.Count)
                {
                    Console.WriteLine("    FLOOR: the wolf is not on the threshold, or its inward space is not stone");
                    return false;
                }
                WalkToBossCentre(rig, rig.Player);
                FightTicks(rig, Ticks(0.6f) + 2);

                // Counts solid override cells inside the wolf's body after sealing. Zero means the
                // wolf was not sealed into a block.
                var solid = BodyCells(wolf.Feet, width, height).Count(
                    c => OverrideOf(rig, c) is { } block && Blocks.IsSolid(block));
                var corridorSide = wolf.Feet.Z < slab.Z0
                    && !feature.InFightBox(1, wolf.Feet.X, wolf.Feet.Y, wolf.Feet.Z);
                Console.WriteLine($"    {inward.Count} stone cells planted on the inward side; after 0.6 s: sealed {rig.Keeper.IsSealed(1)}, "
                    + $"wolf feet {wolf.Feet.Z - slab.Z0:0.00} from the layer (corridor side {corridorSide}), {solid} solid cells in its box");
                return rig.Keeper.IsSealed(1) && corridorSide && solid == 0;
            }
            finally
            {
                CloseRigs(rig);
            }
        }

        /// <summary>
        /// Uses the non-short-circuit &amp; so that the partner case still runs and prints when the
        /// alone case fails. Each arbs call closes the previous rig, and the finally block closes
        /// the one left by the last call.
        /// </summary>
        internal bool SealAloneAndWithPartner()
        {
            var scope = new czs();
            scope.rig = null;
            try
            {
                return scope.arbs("alone", false, 16200)
                    & scope.arbs("with a partner at the boss", true, 16250);
            }
            finally
            {
                CloseRigs(scope.rig);
            }
        }

        /// <summary>
        /// While the room is still arming, a boss moved into the antechamber must be back within 1
        /// block of its anchor, inside the fight box, after one tick, and the room must still be
        /// unsealed. After sealing, a boss moved into the corridor must also return within 1 block
        /// in one tick.
        /// </summary>
        internal bool BossReturnsToAnchor()
        {
            FightRig rig = null;
            try
            {
                var fixture = FightFixture("open", null);
                var bp = fixture.Item1;
                var rooms = fixture.Item2;
                rig = FightRigFor(bp, rooms, 13400);
                var feature = rig.Feature;
                var slab = SlabTowards(feature, 1, 0);
                // The feet position the boss is expected to return to.
                var anchor = BossAnchorFeet(feature, rooms[1]);
                rig.Keeper.Enter(feature, rig.Player);
                FightTicks(rig, 1);
                rig.Player.TeleportTo(AcrossSlab(slab, 0.3f));
                FightTicks(rig, 1);
                if (LiveBosses(rig) is not [var boss])
                {
                    Console.WriteLine("    FLOOR: walking in did not stage one boss");
                    return false;
                }

                // Room-local point (5.5, 0, 5.5) of room 0, the antechamber. The guard below
                // confirms it resolves to room 0.
                boss.PlaceFeet(RoomPoint(feature, 0, 5.5f, 0f, 5.5f));
                if (feature.RoomAtWorld(boss.Feet.X, boss.Feet.Y, boss.Feet.Z) != 0 || rig.Keeper.IsSealed(1))
                {
                    Console.WriteLine("    FLOOR: the boss is not standing in the antechamber, or the doors had already shut");
                    return false;
                }
                FightTicks(rig, 1);
                var fromAnte = Vector3.Distance(boss.Feet, anchor);
                var backHome = fromAnte <= 1f && feature.InFightBox(1, boss.Feet.X, boss.Feet.Y, boss.Feet.Z);
                var stillArming = !rig.Keeper.IsSealed(1);

                rig.Player.TeleportTo(AcrossSlab(slab, 2.3f));
                FightTicks(rig, 1);
                var shut = rig.Keeper.IsSealed(1);

                var corridor = AcrossSlab(slab, -3.6f);
                // The corridor point 3.6 outside the layer must pass feature.Holds with 0 and lie
                // outside the fight box, so that a return from it is measured from a genuine
                // corridor spot.
                if (!feature.Holds(corridor.X, corridor.Y, corridor.Z, 0)
                    || feature.InFightBox(1, corridor.X, corridor.Y, corridor.Z))
                {
                    Console.WriteLine("    FLOOR: the corridor point is not inside the dungeon, or is inside the fight box");
                    return false;
                }
                boss.PlaceFeet(corridor);
                FightTicks(rig, 1);
                var fromCorridor = Vector3.Distance(boss.Feet, anchor);
                Console.WriteLine($"    arming: from the antechamber back to {fromAnte:0.00} from its anchor (still arming {stillArming}); "
                    + $"shut {shut}: from the corridor back to {fromCorridor:0.00}");
                return backHome && stillArming && shut && fromCorridor <= 1f;
            }
            finally
            {
                CloseRigs(rig);
            }
        }

        /// <summary>
        /// Uses a blueprint whose boss door follows the allRoomsCleared rule. Clearing the hall
        /// mid-fight opens a door while room A's own layer on the A-B doorway must stay dark for 60
        /// ticks. It opens only after A's boss dies, with no cells left held.
        /// </summary>
        internal bool ClearAllRuleKeepsLayerShut()
        {
            var outer = new czu();
            outer.rig = null;
            try
            {
                var scope = new czv();
                scope.arcb = outer;
                // Antechamber with the north socket leading to room A (index 1) and the east
                // socket leading to the hall (index 2). Room A's north socket leads to room B
                // (index 3).
                var ante = FightRoom("bf7_ante", 10, 6, 10, ("north", 5), ("east", 5));
                var roomA = FightRoom("bf7_a", FlaxBlockSize, 16, FlaxBlockSize, ("south", 6), ("north", 6));
                roomA.Markers.Add(new RoomMarker { Kind = "bossAnchor", X = 6, Y = 1, Z = 6 });
                var hall = FightRoom("bf7_hall", 10, 6, 10, ("west", 5));
                hall.Markers.Add(new RoomMarker { Kind = "spawner", X = 5, Y = 1, Z = 5 });
                var roomB = FightRoom("bf7_b", FlaxBlockSize, 16, FlaxBlockSize, ("south", 6));
                roomB.Markers.Add(new RoomMarker { Kind = "bossAnchor", X = 6, Y = 1, Z = 6 });
                var bp = new DungeonBlueprint
                {
                    Id = "bf7_probe",
                    Name = "Clear All Probe",
                    BossDoor = "allRoomsCleared",
                    Rooms =
                    [
                        new DungeonRoomRef { Ref = ante.Id, Sockets = { ["north"] = 1, ["east"] = 2 } },
                        new DungeonRoomRef { Ref = roomA.Id, Sockets = { ["north"] = 3 } },
                        new DungeonRoomRef { Ref = hall.Id },
                        new DungeonRoomRef { Ref = roomB.Id },
                    ],
                    Spawners =
                    [
                        new DungeonSpawner { Room = 2, Marker = 0, Mob = "wolf", Count = 1 },
                    ],
                    Bosses =
                    [
                        new DungeonBoss { Room = 1, Mob = "brute", SizeMultiplier = 1f },
                        new DungeonBoss { Room = 3, Mob = "brute", SizeMultiplier = 1f },
                    ],
                };
                outer.rig = FightRigFor(bp, [ante, roomA, hall, roomB], 13500);
                var feature = outer.rig.Feature;
                // Index of the doorway from room A to room B in the layout, or -1 if there is
                // none.
                scope.ab = feature.Layout.Doorways.FindIndex(d => d.FromRoom == 1 && d.ToRoom == 3);
                // Single throws unless room A has exactly one seal slab on that doorway.
                var layer = feature.SealSlabsOf(1).Single(scope.arcc);
                scope.abSlab = layer.Cells().ToList();
                outer.rig.Keeper.Enter(feature, outer.rig.Player);
                FightTicks(outer.rig, 1);
                // Counts cells that carry any override or whose stamp is not DarkPlank. A clean
                // start needs zero.
                var notBare = scope.abSlab.Count(outer.arby);
                if (scope.abSlab.Count == 0 || notBare != 0)
                {
                    Console.WriteLine($"    FLOOR: {notBare} of A's {scope.abSlab.Count} layer cells on the A-B doorway are not the bare stamped dark plank");
                    return false;
                }

                // Walks to room 2, the hall, at its local (5, 0, 5), to trigger its wolf spawner.
                WalkTo(outer.rig, outer.rig.Player, 2, 5, 0, 5);
                FightTicks(outer.rig, 1);
                var wolf = outer.rig.Entities.Mobs.FirstOrDefault(m => !m.IsBoss && m.IsAlive);
                if (wolf == null)
                {
                    Console.WriteLine("    FLOOR: the hall staged no wolf");
                    return false;
                }
                WalkToBossCentre(outer.rig, outer.rig.Player);
                // Ticks until room 1 reports sealed, returning false if it never does.
                if (!TickUntilSealed(outer.rig, 1, null))
                {
                    Console.WriteLine("    FLOOR: room A never shut");
                    return false;
                }
                if (LiveBosses(outer.rig) is not [var boss])
                {
                    Console.WriteLine("    FLOOR: room A did not stage one boss");
                    return false;
                }

                KillMob(wolf);
                // Resets the open-tick count just before the 60 ticks it covers.
                scope.open = 0;
                // One tick for the clear-all rule to react to the wolf's death, counted by arcd.
                FightTicks(outer.rig, 1, scope.arcd);
                var memory = FightMemory(outer.rig);
                // The hall (2) must be cleared and 3 listed as opened while A's boss is still
                // alive, showing that the rule fired during the fight.
                if (!memory.ClearedRooms.Contains(2) || !memory.OpenedDoors.Contains(3) || !boss.IsAlive)
                {
                    Console.WriteLine($"    FLOOR: cleared [{string.Join(",", memory.ClearedRooms)}], opened [{string.Join(",", memory.OpenedDoors)}], "
                        + $"boss alive {boss.IsAlive} - the clear-all rule never fired mid-fight");
                    return false;
                }
                // The other 59 ticks of the 60 that the message reports.
                FightTicks(outer.rig, 59, scope.arce);
                KillMob(boss);
                FightTicks(outer.rig, 1);
                // After A's boss dies, every layer cell must read an Air override and the keeper
                // must hold no cells.
                var opened = CountOverride(outer.rig, scope.abSlab, BlockType.Air);
                var held = outer.rig.Keeper.HeldCells.Count;
                Console.WriteLine($"    the rule opened room B's door mid-fight; A's {scope.abSlab.Count}-cell layer on that doorway, dark and bare "
                    + $"before the fight, was open on {scope.open} of 60 ticks; after A's boss fell: {DescribeOverrides(outer.rig, scope.abSlab)}, {held} cells still held");
                return scope.open == 0 && opened == scope.abSlab.Count && held == 0;
            }
            finally
            {
                CloseRigs(outer.rig);
            }
        }
    }

    /// <summary>The locals of <see cref="FightChecks.WideGrowthStopsAtNeighbour"/>: the fixture's rooms, the boss room being grown, and the size its growth was refused at.</summary>
    private sealed class dbt
    {
        /// <summary>
        /// Fixture rooms, shared with the layout calls through arfs.
        /// </summary>
        public List<DungeonRoomBlueprint> rooms;
        public DungeonRoomBlueprint boss;
        /// <summary>
        /// Set only after the growth loop, so arft is called only once it is assigned.
        /// </summary>
        public DungeonRoomBlueprint overgrown;

        /// <summary>Each room reference as the fixture holds it, the boss room at its kept size.</summary>
        internal DungeonRoomBlueprint arfs(DungeonRoomRef r) => rooms.FirstOrDefault(x => x.Id == r.Ref);

        /// <summary>The same, with the boss room at the size its growth was refused at.</summary>
        internal DungeonRoomBlueprint arft(DungeonRoomRef r) => r.Ref == boss.Id ? overgrown : arfs(r);
    }

    /// <summary>The locals of <see cref="FightChecks.SealAloneAndWithPartner"/>: the rig of the case last run, closed by the caller.</summary>
    private sealed class czs
    {
        /// <summary>
        /// Replaced by each arbs call, so only the last case's rig is open when the caller's
        /// finally runs.
        /// </summary>
        public FightRig rig;

        /// <summary>
        /// One case: a fighter on the boss room's threshold, inside the fight, with stone filling
        /// the way in. Alone, the last fighter is left where they stand and that doorway waits
        /// for them; with a partner at the boss, they may be put out into the corridor, and the
        /// doors shut behind the partner.
        /// </summary>
        internal bool arbs(string label, bool partner, int site)
        {
            // Releases the previous case's rig before building a new one.
            CloseRigs(rig);
            var fixture = FightFixture("open", null);
            rig = FightRigFor(fixture.Item1, fixture.Item2, site);
            var feature = rig.Feature;
            var slab = SlabTowards(feature, 1, 0);
            var other = new Player();
            // In the partner case both players are passed to every tick. In the alone case only
            // the rig's player is passed.
            IReadOnlyList<Player> players = partner ? [rig.Player, other] : [rig.Player];
            rig.Keeper.Enter(feature, rig.Player);
            // The partner starts where the rig's player entered, then walks to the boss centre
            // alone.
            other.TeleportTo(rig.Player.Position);
            FightTicks(rig, 1, null, players);
            if (partner) WalkToBossCentre(rig, other);
            // Stepping 0.3 inside stages the boss before the threshold placement.
            rig.Player.TeleportTo(AcrossSlab(slab, 0.3f));
            FightTicks(rig, 1, null, players);
            if (LiveBosses(rig).Count != 1)
            {
                Console.WriteLine($"    FLOOR ({label}): walking in did not stage one boss");
                return false;
            }

            // On the corridor side of the layer but inside the fight box, with the spot a nudge
            // inward would put the body filled with stone.
            var threshold = AcrossSlab(slab, -0.8f);
            rig.Player.TeleportTo(threshold);
            // Body cells at half the player's width plus 0.1 inward of the layer, the spot an
            // inward nudge would move the player to.
            var wayIn = BodyCells(AcrossSlab(slab, Player.Width * 0.5f + 0.1f), Player.Width, Player.Height);
            rig.World.SetBlocks(wayIn.Select(c => (c.Item1, c.Item2, c.Item3, BlockType.Stone)));
            if (!feature.InFightBox(1, threshold.X, threshold.Y, threshold.Z)
                || !DungeonKeeper.Touches(slab, threshold, Player.Width, Player.Height)
                || CountOverride(rig, wayIn, BlockType.Stone) != wayIn.Count)
            {
                Console.WriteLine($"    FLOOR ({label}): the player is not on the threshold, or the way in is not stone");
                return false;
            }
            // Runs two ticks past the 0.6 s mark.
            FightTicks(rig, Ticks(0.6f) + 2, null, players);

            var feet = rig.Player.Position;
            var inFight = feature.InFightBox(1, feet.X, feet.Y, feet.Z);
            var onThreshold = DungeonKeeper.Touches(slab, feet, Player.Width, Player.Height);
            var shut = rig.Keeper.IsSealed(1);
            Console.WriteLine($"    {label}: after 0.6 s the threshold player is {(inFight ? "in" : "out of")} the fight, "
                + $"on the threshold {onThreshold}, {Vector3.Distance(feet, threshold):0.00} from where they stood; sealed {shut}");
            // With a partner: put out of the fight box and off the slab, and sealed. Alone: within
            // 0.01 of where they stood, still inside and on the threshold, and unsealed.
            return partner
                ? !inFight && !onThreshold && shut
                : inFight && onThreshold && !shut && Vector3.Distance(feet, threshold) < 0.01f;
        }
    }

    /// <summary>The locals of <see cref="FightChecks.ClearAllRuleKeepsLayerShut"/> that its finally reads: the rig.</summary>
    private sealed class czu
    {
        /// <summary>
        /// Created outside the try so that the finally can close the rig even if the check fails
        /// partway.
        /// </summary>
        public FightRig rig;

        /// <summary>Whether a cell is anything but the bare stamped dark plank.</summary>
        internal bool arby((int, int, int) c) => OverrideOf(rig, c).HasValue || StampAt(rig, c) != BlockType.DarkPlank;
    }

    /// <summary>The rest of its locals: the A-B doorway, room A's layer on it, and the ticks that layer read open.</summary>
    private sealed class czv
    {
        /// <summary>
        /// Gives arcd access to the rig through the outer object.
        /// </summary>
        public czu arcb;
        /// <summary>
        /// Doorway index from FindIndex; arcc compares slab doors against it.
        /// </summary>
        public int ab;
        /// <summary>
        /// Snapshot of room A's layer cells on the A-B doorway, taken before entering.
        /// </summary>
        public List<(int, int, int)> abSlab;
        /// <summary>
        /// Ticks counted by arcd since the reset before the rule fired.
        /// </summary>
        public int open;

        /// <summary>Whether a seal slab stands on the A-B doorway.</summary>
        internal bool arcc(DungeonFeature.SealSlab s) => s.Door == ab;

        /// <summary>Counts this tick when any cell of A's layer on that doorway reads open.</summary>
        internal void arcd()
        {
            // DoorAt reading Air on any single cell counts the whole tick once.
            if (abSlab.Any(c => DoorAt(arcb.rig, c) == BlockType.Air)) open++;
        }

        /// <summary>The same count, for the ticks after the rule fired.</summary>
        internal void arce() => arcd();
    }
}
