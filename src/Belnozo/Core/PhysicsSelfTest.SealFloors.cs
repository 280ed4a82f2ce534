/*
 * Self-checks for a sealed boss floor. Each method builds a fight rig from a blueprint, drives
 * entity and keeper ticks, then reads the keeper's seal state, the world's block overrides and the
 * entity list to judge how deaths, exits, levers and door settings behave. Each prints one
 * indented result line and returns true only when every condition holds. When its setup never
 * reaches the state under test, it prints a line starting with FLOOR and returns false early. Two
 * checks touch process-wide state: one clears the animation library and the other loads it, and
 * the first also briefly raises CombatTuning.Current.BossStunFraction.
 */
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    sealed partial class FloorChecks
    {
        /// Two players shut in with the boss: one dying keeps the doors shut and the boss standing;
        /// both dying opens the room and removes the boss.
        internal bool OneOfTwoDeadKeepsRoomSealed()
        {
            // Declared before the try so the finally can pass whatever was built to CloseRigs; it
            // is still null if building the fixture or rig throws.
            FightRig rig = null;
            try
            {
                var (blueprint, rooms) = FightFixture("open", null);
                rig = FightRigFor(blueprint, rooms, 15500);
                Player first = rig.Player;
                // The second player is never given to the keeper's Enter; it is only placed on the
                // first player's spot and passed with it to every tick, so both are simulated.
                Player second = new Player();
                Player[] players = { first, second };
                rig.Keeper.Enter(rig.Feature, first);
                second.TeleportTo(first.Position);
                FightTicks(rig, 1, null, players);
                WalkToBossCentre(rig, first);
                WalkToBossCentre(rig, second);
                // Room 1 is the room whose seal every check in this file reads; if the doors never
                // shut, the later death steps would measure nothing, so the check fails here.
                if (!TickUntilSealed(rig, 1, players))
                {
                    Console.WriteLine("    FLOOR: two players at the boss's feet never shut the doors");
                    return false;
                }
                // Single() throws unless exactly one live boss exists, so a missing or doubled
                // boss surfaces as an exception rather than a false result, and the finally still
                // closes the rig.
                Mob boss = LiveBosses(rig).Single();
                KillPlayer(first);
                // Sixty ticks, reported as 1 s, which matches the 1/60 s frames used further down.
                FightTicks(rig, 60, null, players);
                // Both facts are captured before the second death, because that death is expected
                // to open the room and remove the boss.
                bool sealedAfterOne = rig.Keeper.IsSealed(1);
                bool bossStanding = boss.IsAlive && rig.Entities.Mobs.Contains(boss);
                KillPlayer(second);
                FightTicks(rig, Ticks(0.3f), null, players);
                // Every cell of room 1's seal slabs must carry an Air override for the room to
                // count as opened.
                List<(int, int, int)> cells = FightSlabCells(rig.Feature, 1);
                int air = CountOverride(rig, cells, BlockType.Air);
                bool bossRemoved = !rig.Entities.Mobs.Contains(boss);
                Console.WriteLine($"    one of two dead for 1 s: sealed {sealedAfterOne}, boss standing {bossStanding}; both dead 0.3 s: {air} of {cells.Count} layer cells Air, boss removed {bossRemoved}");
                // The non-short-circuit & and the && give the same result here, because no operand
                // has side effects: all four conditions must hold.
                return (sealedAfterOne & bossStanding && air == cells.Count) & bossRemoved;
            }
            finally
            {
                CloseRigs([rig]);
            }
        }

        /// The player in the room dies while the partner waits alive in the antechamber: the
        /// room opens and the boss goes.
        internal bool PartnerOutsideDoesNotHoldSeal()
        {
            FightRig rig = null;
            try
            {
                var (blueprint, rooms) = FightFixture("open", null);
                rig = FightRigFor(blueprint, rooms, 15600);
                DungeonFeature feature = rig.Feature;
                Player inside = rig.Player;
                Player partner = new Player();
                Player[] players = { inside, partner };
                rig.Keeper.Enter(feature, inside);
                // Arguments are room, x, y, z, so the partner walks to cell 5,0,5 of room 0, the
                // antechamber that RoomAtWorld must report below.
                WalkTo(rig, partner, 0, 5, 0, 5);
                WalkToBossCentre(rig, inside);
                // Saved before sealing so the antechamber test uses where the partner actually
                // stood while the doors shut.
                Vector3 partnerAt = partner.Position;
                // All three preconditions must hold: doors shut, partner alive, and partner
                // outside the boss room. Otherwise a later opening could have another cause.
                if (!TickUntilSealed(rig, 1, players) || !partner.IsAlive || feature.RoomAtWorld(partnerAt.X, partnerAt.Y, partnerAt.Z) != 0)
                {
                    Console.WriteLine("    FLOOR: the doors did not shut with one player in the room and one alive in the antechamber");
                    return false;
                }
                Mob boss = LiveBosses(rig).Single();
                KillPlayer(inside);
                FightTicks(rig, Ticks(0.3f), null, players);
                List<(int, int, int)> cells = FightSlabCells(feature, 1);
                int air = CountOverride(rig, cells, BlockType.Air);
                bool bossRemoved = !rig.Entities.Mobs.Contains(boss);
                Console.WriteLine($"    the one in the room dead 0.3 s, the other alive in the antechamber: {air} of {cells.Count} layer cells Air, " + $"boss removed {bossRemoved}, partner alive {partner.IsAlive}");
                // The & binds tighter than &&, so this reads as (all cells Air & boss removed) &&
                // partner alive.
                return air == cells.Count & bossRemoved && partner.IsAlive;
            }
            finally
            {
                CloseRigs([rig]);
            }
        }

        /// A dead player can neither pull a lever nor leave through the portal, and sees no prompt for either.
        internal bool DeadPlayerCannotUseLeverOrPortal()
        {
            FightRig rig = null;
            try
            {
                // The antechamber is paired below with a far room: a 10 by 6 by 10 room with a
                // north socket on the antechamber and a south socket on the far room.
                DungeonRoomBlueprint ante = FightRoom("bf31_ante", 10, 6, 10, new (string, int)[] { ("north", 5) });
                // The exit portal sits at 2,1,2 in the antechamber; walking to 2,0,2 later brings
                // the player onto it.
                ante.Markers.Add(new RoomMarker { Kind = "exitPortal", X = 2, Y = 1, Z = 2 });
                DungeonRoomBlueprint far = FightRoom("bf31_far", 10, 6, 10, new (string, int)[] { ("south", 5) });
                var blueprint = new DungeonBlueprint { Id = "bf31_probe", Name = "Dead Hands", BossDoor = "open" };
                // Room 0's north socket links to room 1, making that link the door a lever can
                // open.
                blueprint.Rooms =
                [
                    new DungeonRoomRef { Ref = ante.Id, Sockets = { ["north"] = 1 } },
                    new DungeonRoomRef { Ref = far.Id },
                ];
                // The lever in room 0 at 7,0,7 is tied to door 1; a successful pull would put 1
                // into OpenedDoors, which the dead-player step requires to stay absent.
                blueprint.Levers =
                [
                    new DungeonLever { Room = 0, X = 7, Y = 0, Z = 7, Door = 1 },
                ];
                rig = FightRigFor(blueprint, [ante, far], 15700);
                DungeonFeature feature = rig.Feature;
                rig.Keeper.Enter(feature, rig.Player);
                FightTicks(rig, 1, null, null);
                WalkTo(rig, rig.Player, 0, 7, 0, 7);
                string leverPrompt = rig.Keeper.Prompt(rig.Player);
                WalkTo(rig, rig.Player, 0, 2, 0, 2);
                string portalPrompt = rig.Keeper.Prompt(rig.Player);
                // Prompts must match exactly, including the two spaces before E; the live baseline
                // proves both interactions are reachable before death is tested.
                if (leverPrompt != "PULL THE LEVER  E" || portalPrompt != "LEAVE THE DUNGEON  E")
                {
                    Console.WriteLine($"    FLOOR: alive, the lever offered '{leverPrompt}' and the portal '{portalPrompt}'");
                    return false;
                }
                KillPlayer(rig.Player);
                // The first attempt happens on the portal cell where the player already stands;
                // the lever is tried after walking back to 7,0,7.
                bool usedPortal = rig.Keeper.Interact(rig.Player);
                string deadPortalPrompt = rig.Keeper.Prompt(rig.Player);
                WalkTo(rig, rig.Player, 0, 7, 0, 7);
                bool usedLever = rig.Keeper.Interact(rig.Player);
                string deadLeverPrompt = rig.Keeper.Prompt(rig.Player);
                bool doorRemembered = FightMemory(rig).OpenedDoors.Contains(1);
                // Staying inside the same feature shows the portal did not take the dead player
                // out.
                bool stillInside = ReferenceEquals(rig.Keeper.Inside, feature);
                Console.WriteLine($"    dead: E at the portal {usedPortal}, E at the lever {usedLever}, still inside {stillInside}, " + $"door remembered open {doorRemembered}, prompts '{deadPortalPrompt ?? "none"}' / '{deadLeverPrompt ?? "none"}'");
                // Dead prompts must be null, not just different text.
                return !usedPortal && !usedLever && stillInside && !doorRemembered && deadPortalPrompt == null && deadLeverPrompt == null;
            }
            finally
            {
                CloseRigs([rig]);
            }
        }

        /// A boss door written "Open" reads as always open: nothing is stamped shut and entering adds no overrides.
        internal bool CapitalisedOpenNeverSeals()
        {
            FightRig rig = null;
            try
            {
                var (blueprint, rooms) = FightFixture("Open", null);
                rig = FightRigFor(blueprint, rooms, 15800);
                DungeonFeature feature = rig.Feature;
                // The static reading of the blueprint is checked first; the remaining steps only
                // mean something if "Open" is taken as always open.
                if (!DungeonFeature.BossDoorAlwaysOpen(blueprint))
                {
                    Console.WriteLine("    FLOOR: \"Open\" does not read as always open");
                    return false;
                }
                List<(int, int, int)> doorway = feature.DoorwayCellsInto(1);
                // Counts doorway cells into room 1 whose stamped block is anything but Air.
                int stamped = doorway.Count(c => StampAt(rig, c) != BlockType.Air);
                rig.Keeper.Enter(feature, rig.Player);
                FightTicks(rig, 5, null, null);
                // Counts every override in the world, not just the doorway, after five ticks
                // inside.
                int overrides = rig.World.Overrides.Count;
                Console.WriteLine($"    BossDoor \"Open\": {stamped} of {doorway.Count} boss doorway cells stamped shut; {overrides} overrides after entering");
                // Requiring a non-empty doorway stops the check from passing vacuously on zero
                // cells.
                return doorway.Count > 0 && stamped == 0 && overrides == 0;
            }
            finally
            {
                CloseRigs([rig]);
            }
        }

        /// With no summon clip loaded the hurt boss still calls its kin, and they go with it when the player walks out.
        internal bool KinWithoutClipLeaveWithBoss()
        {
            FightRig rig = null;
            // Non-null only while the stun fraction is changed, so the finally knows whether to
            // restore it.
            float? savedStun = null;
            try
            {
                // Clearing the library removes any summon clip, so kin can only come from the
                // boss's kin print; the clip lookup below confirms this.
                AnimationLibrary.Clear();
                var (blueprint, rooms) = FightFixture("open", null);
                blueprint.Bosses[0].Abilities.Add("SummonKin");
                rig = FightRigFor(blueprint, rooms, 16500);
                DungeonFeature feature = rig.Feature;
                // The slab between room 1 and room 0, used at the end to step the player out.
                DungeonFeature.SealSlab slab = SlabTowards(feature, 1, 0);
                if (!ShutInBossRoom(rig))
                    return false;
                Mob boss = LiveBosses(rig).Single();
                float reach = boss.Kind.AttackRange * CombatTuning.Current.MobAttackRangeScale;
                DungeonRoomBlueprint room = feature.Layout.Rooms[1].Room;
                Vector3? clearSpot = null;
                // The four corner cells of room 1's interior, with +0.5 aiming at each cell
                // centre.
                foreach (var (x, z) in new (int, int)[] { (0, 0), (room.InteriorX - 1, 0), (0, room.InteriorZ - 1), (room.InteriorX - 1, room.InteriorZ - 1) })
                {
                    Vector3 spot = RoomPoint(feature, 1, x + 0.5f, 0f, z + 0.5f);
                    // Corners whose player-sized box touches a seal slab are skipped, so the
                    // player is never placed inside a door.
                    if (feature.SealSlabsOf(1).Any(s => DungeonKeeper.Touches(s, spot, Player.Width, Player.Height)))
                        continue;
                    rig.Player.TeleportTo(spot);
                    // The first corner out of the boss's scaled attack reach is kept and the
                    // player is left there; if none qualifies, clearSpot stays null and the check
                    // fails below.
                    if (boss.ReachTo(((ICombatTarget)rig.Player).Position) > reach)
                    {
                        clearSpot = spot;
                        break;
                    }
                }
                savedStun = CombatTuning.Current.BossStunFraction;
                // A stun fraction of 2 is used only for this hit and restored at once. The 40% hit
                // leaves the boss at 60% of its maximum health, under the 70% bound checked below.
                CombatTuning.Current.BossStunFraction = 2f;
                boss.ApplyDamage(boss.MaxHealth * 0.4f, Vector3.Zero, null);
                CombatTuning.Current.BossStunFraction = savedStun.Value;
                // Cleared so the finally does not restore a second time.
                savedStun = null;
                bool noClip = SpecialMoves.CreatureClipFor(MobSpecialAttack.SummonKin, false) is null;
                int others = rig.Entities.Mobs.Count(m => m != boss);
                // Before any ticks, there must be no other creature, the boss must be chasing and
                // below 70% health, and the doors must be shut.
                if (!clearSpot.HasValue || !noClip || boss.KinPrint == null || others != 0 || boss.State != MobState.Chase || boss.Health >= boss.MaxHealth * 0.7f || !rig.Keeper.IsSealed(1))
                {
                    Console.WriteLine($"    FLOOR: no clear spot out of reach {!clearSpot.HasValue}, a summon clip loaded {!noClip}, kin print {boss.KinPrint != null}, {others} other creatures, boss {boss.State} at {boss.Health / boss.MaxHealth:P0}, doors shut {rig.Keeper.IsSealed(1)}");
                    return false;
                }
                var kin = new List<Mob>();
                // Up to 120 frames, two seconds at 1/60 s, stopping as soon as two live non-boss
                // mobs exist.
                for (int frame = 0; frame < 120 && kin.Count < 2; frame++)
                {
                    rig.Entities.Update(1f / 60f, rig.Player);
                    rig.Keeper.Update(1f / 60f, rig.Player);
                    kin = rig.Entities.Mobs.Where(m => m != boss && m.IsAlive).ToList();
                }
                // None of the kin may be flagged Summoned, which shows they came through the kin
                // print rather than a clip; the boss must also still stand and the doors stay
                // shut.
                if (kin.Count != 2 || kin.Any(m => m.Summoned) || !boss.IsAlive || !rig.Entities.Mobs.Contains(boss) || !rig.Keeper.IsSealed(1))
                {
                    Console.WriteLine($"    FLOOR: the driver called {kin.Count} kin ({kin.Count(m => m.Summoned)} through a clip) with the boss alive {boss.IsAlive} " + $"and the doors shut {rig.Keeper.IsSealed(1)}");
                    return false;
                }
                // A Summoned wolf in the antechamber with a 15 s life that the boss did not call;
                // it must survive the boss's removal.
                var stranger = new Mob(MobKind.Wolf, RoomPoint(feature, 0, 5.5f, 0f, 5.5f), 1, new Random(3), null) { Summoned = true, LifeSeconds = 15f };
                rig.Entities.AddMobForChecks(stranger);
                // Puts the player on room 0's side of the boss slab, which the check reports as
                // walking out.
                rig.Player.TeleportTo(AcrossSlab(slab, -4f));
                FightTicks(rig, Ticks(0.3f), null, null);
                bool bossRemoved = !rig.Entities.Mobs.Contains(boss);
                // The kin list was fixed before stepping out, so kin already taken away still
                // count as not hunting.
                int hunting = kin.Count(m => m.IsAlive && rig.Entities.Mobs.Contains(m));
                bool strangerStanding = rig.Entities.Mobs.Contains(stranger);
                Console.WriteLine($"    no summon clip loaded: the hurt boss called {kin.Count} kin through its kin print; 0.3 s after the player walked out: " + $"boss removed {bossRemoved}, {hunting} of its kin still hunting, another summon still standing {strangerStanding}");
                return (bossRemoved && hunting == 0) & strangerStanding;
            }
            finally
            {
                // Reached with a value only if an exception struck between raising and restoring
                // the stun fraction.
                if (savedStun.HasValue)
                    CombatTuning.Current.BossStunFraction = savedStun.GetValueOrDefault();
                CloseRigs([rig]);
            }
        }

        /// Kin called by the boss's summon cast go with the boss when the player walks out; another summon stays.
        internal bool CastKinLeaveWithBoss()
        {
            FightRig rig = null;
            try
            {
                // Loads the animation clips from the content root, undoing the earlier clear, so a
                // summon clip can be cast.
                AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
                var (blueprint, rooms) = FightFixture("open", null);
                rig = FightRigFor(blueprint, rooms, 16400);
                DungeonFeature feature = rig.Feature;
                DungeonFeature.SealSlab slab = SlabTowards(feature, 1, 0);
                if (!ShutInBossRoom(rig))
                    return false;
                Mob boss = LiveBosses(rig).Single();
                // TryStart returning false is treated as no summon clip being available.
                if (!SpecialMoves.TryStart(boss, MobSpecialAttack.SummonKin, rig.Player))
                {
                    Console.WriteLine("    FLOOR: the boss has no summon clip to cast");
                    return false;
                }
                var kin = new List<Mob>();
                // Up to 240 frames, four seconds at 1/60 s, to let the cast finish and produce two
                // kin.
                for (int frame = 0; frame < 240 && kin.Count < 2; frame++)
                {
                    rig.Entities.Update(1f / 60f, rig.Player);
                    rig.Keeper.Update(1f / 60f, rig.Player);
                    // Here kin are picked by the Summoned flag, unlike the clipless check, which
                    // requires that flag to be unset.
                    kin = rig.Entities.Mobs.Where(m => m.Summoned && m.IsAlive).ToList();
                }
                if (kin.Count != 2 || !boss.IsAlive || !rig.Entities.Mobs.Contains(boss) || !rig.Keeper.IsSealed(1))
                {
                    Console.WriteLine($"    FLOOR: the cast called {kin.Count} kin with the boss alive {boss.IsAlive} and the doors shut {rig.Keeper.IsSealed(1)}");
                    return false;
                }
                var stranger = new Mob(MobKind.Wolf, RoomPoint(feature, 0, 5.5f, 0f, 5.5f), 1, new Random(3), null) { Summoned = true, LifeSeconds = 15f };
                rig.Entities.AddMobForChecks(stranger);
                rig.Player.TeleportTo(AcrossSlab(slab, -4f));
                FightTicks(rig, Ticks(0.3f), null, null);
                bool bossRemoved = !rig.Entities.Mobs.Contains(boss);
                int hunting = kin.Count(m => m.IsAlive && rig.Entities.Mobs.Contains(m));
                bool strangerStanding = rig.Entities.Mobs.Contains(stranger);
                Console.WriteLine($"    the boss called {kin.Count} kin; 0.3 s after the player walked out: boss removed {bossRemoved}, {hunting} of its kin still hunting, another summon still standing {strangerStanding}");
                return (bossRemoved && hunting == 0) & strangerStanding;
            }
            finally
            {
                CloseRigs([rig]);
            }
        }
    }
}
