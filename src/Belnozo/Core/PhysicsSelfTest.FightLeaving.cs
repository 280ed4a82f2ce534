/*
 * Self-checks for leaving a dungeon fight in different ways. Each check builds a fight fixture and
 * a rig, drives the player through the keeper's Enter, Interact, Leave and teleport paths, and
 * advances ticks. It then reads the overrides on the slab layer, the live mobs, the held cells and
 * the dungeon's memory. A summary line is printed and the check returns true only when every
 * measured value matches. When a setup step does not reach the state the check needs, a FLOOR line
 * is printed and the check fails. Rigs are closed in finally blocks, so an early return or a
 * thrown exception still releases them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Each check method stands alone: it builds its own fixtures and rigs and closes them before
    /// returning, so the checks can run in any order.
    /// </summary>
    private sealed class DungeonFightChecks
    {
        /// <summary>
        /// Stepping through the exit portal while the boss still stands leaves the fight: the
        /// slab layer goes back to air, the boss is removed and no cells stay held. Coming back
        /// in stages one boss and seals the room again.
        /// </summary>
        internal bool PortalLeavesFight()
        {
            // Declared outside the try so that the finally block can close the rig even when
            // FightRigFor or a guard exits early.
            FightRig? rig = null;
            try
            {
                var (bp, rooms) = FightFixture("open", null);
                // Room 1 is the boss room throughout these checks (IsSealed(1),
                // KilledBosses.Contains(1)); the exit portal is placed there so the player can
                // leave mid-fight.
                rooms[1].Markers.Add(new RoomMarker { Kind = "exitPortal", X = 10, Y = 1, Z = 10 });
                rig = FightRigFor(bp, rooms, 14700);
                var feat = rig.Feature;
                // If the player cannot be shut in with the boss, there is no standing fight to
                // leave, so the check fails here.
                if (!ShutInBossRoom(rig)) return false;
                var bosses = LiveBosses(rig);
                // Single throws unless exactly one boss is live; the exception passes through the
                // finally block, which still closes the rig.
                var boss = bosses.Single();
                WalkTo(rig, rig.Player, 1, 10, 0, 10);
                // The boss must still be alive and the exact leave prompt must show, otherwise the
                // interaction below would not test leaving a fight that is still standing.
                if (!boss.IsAlive || rig.Keeper.Prompt(rig.Player) != "LEAVE THE DUNGEON  E")
                {
                    Console.WriteLine("    FLOOR: at the portal the prompt was '" + rig.Keeper.Prompt(rig.Player) + "'");
                    return false;
                }
                rig.Keeper.Interact(rig.Player);
                // All four measurements are taken right after Interact and before re-entry,
                // because entering again restages the room and would hide the result.
                var sealed1 = FightSlabCells(feat, 1);
                var left = rig.Keeper.Inside == null;
                // Leaving counts only if every layer cell is overridden to Air; for example, 3 of
                // 4 cells Air fails the check.
                var dark = CountOverride(rig, sealed1, BlockType.Air);
                var bossGone = !rig.Entities.Mobs.Contains(boss);
                var handed = rig.Keeper.HeldCells.Count;
                // The second half re-enters, ticks once, walks to the boss centre and waits for
                // the seal, to show that leaving did not leave the room stuck open or
                // double-staged.
                rig.Keeper.Enter(feat, rig.Player);
                FightTicks(rig, 1);
                WalkToBossCentre(rig, rig.Player);
                var sealedAgain = TickUntilSealed(rig, 1);
                var bossesAfter = LiveBosses(rig).Count;
                Console.WriteLine($"    through the portal: left {left}, {dark} of {sealed1.Count} layer cells Air, boss removed {bossGone}, {handed} cells held; " +
                                  $"back in: {bossesAfter} boss, sealed {sealedAgain}");
                // A boss count of 2 after re-entry would mean the removed boss was not cleared
                // before restaging.
                return left && dark == sealed1.Count && bossGone && handed == 0
                    && bossesAfter == 1 && sealedAgain;
            }
            finally { CloseRigs(rig); }
        }

        /// <summary>
        /// A teleport to a position outside the dungeon puts the dungeon down within one tick.
        /// </summary>
        internal bool TeleportAwayPutsDungeonDown()
        {
            FightRig? rig = null;
            try
            {
                var (bp, rooms) = FightFixture("open", null);
                rig = FightRigFor(bp, rooms, 14800);
                var feat = rig.Feature;
                if (!ShutInBossRoom(rig)) return false;
                var boss = LiveBosses(rig).Single();
                // The target is the player's current position shifted 5000 along X, with Y and Z
                // unchanged.
                var away = rig.Player.Position + new Vector3(5000f, 0f, 0f);
                // The feature's own Holds test must place the target outside; otherwise the
                // teleport would not be "away" and the check would prove nothing.
                if (feat.Holds(away.X, away.Y, away.Z, 6))
                {
                    Console.WriteLine("    FLOOR: five thousand voxels away is still inside the dungeon");
                    return false;
                }
                rig.Player.TeleportTo(away);
                // Exactly one tick is run, so the check fails if putting the dungeon down takes
                // any longer.
                FightTicks(rig, 1);
                var sealed1 = FightSlabCells(feat, 1);
                var dark = CountOverride(rig, sealed1, BlockType.Air);
                var bossGone = !rig.Entities.Mobs.Contains(boss);
                Console.WriteLine($"    one tick after a teleport away: left {rig.Keeper.Inside == null}, {dark} of {sealed1.Count} layer cells Air, boss removed {bossGone}");
                return rig.Keeper.Inside == null && dark == sealed1.Count && bossGone;
            }
            finally { CloseRigs(rig); }
        }

        /// <summary>
        /// With a chest opened and the boss room sealed, the pause menu's save-and-quit leaves
        /// the dungeon: the boss is removed, no cells stay held, the save neither remembers the
        /// dungeon nor keeps dark door blocks, and the save loads outside with the chest
        /// openable again.
        /// </summary>
        internal bool SaveAndQuitForfeitsFight()
        {
            FightRig? rig = null;
            // The restored rig is tracked separately so that the finally block closes both it and
            // the original.
            FightRig? loaded = null;
            try
            {
                var (bp, rooms) = FightFixture("open", null);
                // The new marker is appended to room 0, so its index is Count - 1; if room 0
                // already held two markers, the chest refers to marker 2.
                rooms[0].Markers.Add(new RoomMarker { Kind = "chest", X = 7, Y = 0, Z = 2 });
                bp.Chests.Add(new DungeonChest { Room = 0, Marker = rooms[0].Markers.Count - 1 });
                rig = FightRigFor(bp, rooms, 16100);
                var feat = rig.Feature;
                // The player enters directly rather than through ShutInBossRoom, because the chest
                // must be opened before the boss room is sealed from inside.
                rig.Keeper.Enter(feat, rig.Player);
                FightTicks(rig, 1);
                WalkTo(rig, rig.Player, 0, 7, 0, 2);
                if (rig.Keeper.Prompt(rig.Player) != "OPEN CHEST  E" || !rig.Keeper.Interact(rig.Player))
                {
                    Console.WriteLine("    FLOOR: at the chest the prompt was '" + rig.Keeper.Prompt(rig.Player) + "'");
                    return false;
                }
                if (!ShutInBossRoomFromInside(rig)) return false;
                var boss = LiveBosses(rig).Single();
                // Without the opened chest in the dungeon's memory, the later reopenable-chest
                // result would pass trivially.
                if (!FightMemory(rig).OpenedChests.Contains(0))
                {
                    Console.WriteLine("    FLOOR: the opened chest is not in the dungeon's memory, so there is nothing to forfeit");
                    return false;
                }
                // No tick follows this teleport, so the keeper has not yet noticed; the guard
                // below confirms the fight is still standing, as it would be with the pause menu
                // open.
                rig.Player.TeleportTo(rig.Player.Position + new Vector3(5000f, 0f, 0f));
                if (!ReferenceEquals(rig.Keeper.Inside, feat) || !rig.Keeper.IsSealed(1)
                    || !rig.Entities.Mobs.Contains(boss))
                {
                    Console.WriteLine("    FLOOR: something put the dungeon down before the save, so the case is not the one the pause menu makes");
                    return false;
                }

                // SaveLikeGame runs while the fight is still standing, so any putting-down that
                // the save expects must happen inside it.
                var paused = SaveLikeGame(rig);
                var saveFile = Path.Combine(rig.Dir, "left.json");
                SaveSystem.Write(paused, saveFile);
                var read = SaveSystem.Read(saveFile);
                if (read == null)
                {
                    Console.WriteLine("    FLOOR: the save did not read back");
                    return false;
                }
                // A set of (X, Y, Z) tuples gives a constant-time membership test for each saved
                // block.
                var slabSet = FightSlabCells(feat, 1).ToHashSet();
                // The dungeon's memory entry is matched by its site X and Z; any match means the
                // save still remembers it.
                var inSave = read.Dungeons.Any(m => m.X == feat.SiteX && m.Z == feat.SiteZ);
                // Only DarkPlank blocks on the boss room's layer count; other saved blocks there
                // are ignored.
                var darkInSave = read.Blocks.Count(b => slabSet.Contains((b.X, b.Y, b.Z)) && b.Block == BlockType.DarkPlank);
                // These three are read from the live rig after saving, so they show what the save
                // path did to the running game.
                var leftOut = rig.Keeper.Inside == null;
                var bossNotStanding = !rig.Entities.Mobs.Contains(boss);
                var handed = rig.Keeper.HeldCells.Count;

                // A second rig is rebuilt from the save that was read back, using the same
                // feature.
                loaded = RestoreLikeGame(read, feat);
                var loadedOut = loaded.Keeper.Inside == null;
                loaded.Keeper.Enter(feat, loaded.Player);
                WalkTo(loaded, loaded.Player, 0, 7, 0, 2);
                // Getting the open prompt again shows that the opened chest was forfeited along
                // with the rest of the dungeon's memory.
                var loadedPrompt = loaded.Keeper.Prompt(loaded.Player);
                Console.WriteLine($"    saved with the pause menu still up: left {leftOut}, boss removed {bossNotStanding}, {handed} cells held, " +
                                  $"dungeon remembered in the save {inSave}, {darkInSave} dark door blocks saved; " +
                                  $"loaded outside {loadedOut}, back in at the chest: '{loadedPrompt}'");
                return leftOut && bossNotStanding && handed == 0
                    && !inSave && darkInSave == 0
                    && loadedOut && loadedPrompt == "OPEN CHEST  E";
            }
            finally { CloseRigs(rig, loaded); }
        }

        /// <summary>
        /// START INSTANCE run from inside a sealed dungeon: the first dungeon is put down, its
        /// boss removed and its slab layer cleared, and the second one is entered with no cells held.
        /// </summary>
        internal bool StartInstanceFromInsideAnother()
        {
            FightRig? rig = null;
            try
            {
                var (bp, rooms) = FightFixture("open", null);
                rig = FightRigFor(bp, rooms, 13000);
                var feat = rig.Feature;
                // A second dungeon built from the same blueprint at another site, so the keeper
                // can be switched to it while still inside the first.
                var other = new DungeonFeature(bp, AssembleFight(bp, rooms), 14000, 14000, 120, false, false, null, null);
                if (!ShutInBossRoom(rig)) return false;
                var boss = LiveBosses(rig).Single();
                // Both the boss and the seal must be in place, or switching dungeons would not be
                // tested against a live fight.
                if (!rig.Entities.Mobs.Contains(boss) || !rig.Keeper.IsSealed(1))
                {
                    Console.WriteLine("    FLOOR: dungeon A's fight is not standing");
                    return false;
                }
                // No Leave comes first, so putting A down has to happen inside Enter itself.
                rig.Keeper.Enter(other, rig.Player);
                var layer = FightSlabCells(feat, 1);
                // Despite the name, this counts the layer cells of A that went back to Air, and
                // success needs all of them.
                var stray = CountOverride(rig, layer, BlockType.Air);
                var bossGone = !rig.Entities.Mobs.Contains(boss);
                Console.WriteLine($"    START INSTANCE from inside A: inside B {ReferenceEquals(rig.Keeper.Inside, other)}, " +
                                  $"A's boss removed {bossGone}, {stray} of {layer.Count} of A's layer cells Air, {rig.Keeper.HeldCells.Count} held, " +
                                  $"wild spawns suppressed {rig.Entities.SuppressWildSpawns}");
                // Wild spawns must stay suppressed, because the player is still inside a dungeon
                // (B).
                return ReferenceEquals(rig.Keeper.Inside, other) && bossGone && stray == layer.Count
                    && rig.Keeper.HeldCells.Count == 0 && rig.Entities.SuppressWildSpawns;
            }
            finally { CloseRigs(rig); }
        }

        /// <summary>
        /// Walking into the vault seals it. A boss room whose boss will not resolve stays open,
        /// dark-free and empty for a second, and so does the room of a boss already beaten and
        /// remembered through leaving.
        /// </summary>
        internal bool VaultAndBeatenBossRoom()
        {
            FightRig? rig = null;
            try
            {
                // Room 1's boss never resolves, while room 2 (the vault) has a brute, so a fight
                // can start in the vault.
                var (bp, rooms) = UnresolvedBossFixture();
                rig = FightRigFor(bp, rooms, 14900);
                rig.Keeper.Enter(rig.Feature, rig.Player);
                FightTicks(rig, 1);
                WalkTo(rig, rig.Player, 2, 5, 0, 5);
                var vaults = FightSlabCells(rig.Feature, 2);
                // A vault counts as shut only when it is sealed and every one of its slab cells is
                // Stone; the count runs only after a successful seal.
                var tripped = TickUntilSealed(rig, 2) && CountOverride(rig, vaults, BlockType.Stone) == vaults.Count;
                if (!tripped)
                {
                    Console.WriteLine("    FLOOR: walking into the vault did not shut it");
                    return false;
                }
                // Each phase reassigns rig, and the finally block sees only the last one, so
                // earlier rigs are closed here by hand.
                CloseRigs(rig);
                (bp, rooms) = UnresolvedBossFixture();
                rig = FightRigFor(bp, rooms, 14950);
                // The layer cells are read before entering, so the same list is checked on every
                // tick below.
                var slab = FightSlabCells(rig.Feature, 1);
                rig.Keeper.Enter(rig.Feature, rig.Player);
                FightTicks(rig, 1);
                WalkToBossCentre(rig, rig.Player);
                // Each counter counts ticks, not cells: one tick with any dark cell adds one to
                // dark.
                int dark = 0, bosses = 0, sealed1 = 0;
                // 60 ticks make up the one second that the summary and the method comment
                // describe.
                FightTicks(rig, 60, () =>
                {
                    if (CountOverride(rig, slab, BlockType.DarkPlank) > 0) dark++;
                    if (LiveBosses(rig).Count > 0) bosses++;
                    if (rig.Keeper.IsSealed(1)) sealed1++;
                });
                CloseRigs(rig);
                (bp, rooms) = FightFixture("open", null);
                rig = FightRigFor(bp, rooms, 13050);
                var slab2 = FightSlabCells(rig.Feature, 1);
                if (!ShutInBossRoom(rig)) return false;
                // The tick after the kill lets the fight register the death before Leave stores
                // the memory.
                KillMob(LiveBosses(rig).Single());
                FightTicks(rig, 1);
                rig.Keeper.Leave(rig.Player);
                // The memory must keep the beaten boss through leaving, or the re-entry below
                // would restage the boss for another reason.
                if (!FightMemory(rig).KilledBosses.Contains(1))
                {
                    Console.WriteLine("    FLOOR: the beaten boss was not remembered through leaving");
                    return false;
                }
                rig.Keeper.Enter(rig.Feature, rig.Player);
                FightTicks(rig, 1);
                WalkToBossCentre(rig, rig.Player);
                int dark2 = 0, bosses2 = 0;
                // Only dark cells and bosses are counted here; no seal counter is kept for the
                // beaten room.
                FightTicks(rig, 60, () =>
                {
                    if (CountOverride(rig, slab2, BlockType.DarkPlank) > 0) dark2++;
                    if (LiveBosses(rig).Count > 0) bosses2++;
                });
                Console.WriteLine($"    1 s in a room whose boss will not resolve: dark on {dark}, a boss on {bosses}, sealed on {sealed1} ticks; " +
                                  $"1 s in a beaten boss's room: dark on {dark2}, a boss on {bosses2} ticks");
                // Every counter must stay at zero: a single tick with a dark cell, a boss or a
                // seal fails the check.
                return dark == 0 && bosses == 0 && sealed1 == 0 && dark2 == 0 && bosses2 == 0;
            }
            finally { CloseRigs(rig); }
        }

        /// <summary>
        /// A room with two bosses: with one down the room stays sealed, uncredited and without
        /// the card; with both down the layer opens, the room is credited and the card shows.
        /// One down and then a death restages both.
        /// </summary>
        internal bool TwoBossRoomGoesDownOnce()
        {
            FightRig? rig = null;
            try
            {
                var (bp, rooms) = FightFixture("open", new[] { "brute", "brute" });
                rig = FightRigFor(bp, rooms, 15100);
                var slab = FightSlabCells(rig.Feature, 1);
                if (!ShutInBossRoom(rig)) return false;
                var starting = LiveBosses(rig);
                // The list pattern matches only exactly two bosses and binds them in order.
                if (starting is not [var first, var second])
                {
                    Console.WriteLine($"    FLOOR: {LiveBosses(rig).Count} bosses staged, not 2");
                    return false;
                }
                // One kill plus one tick gives the state in the middle of the fight, read before
                // the second kill.
                KillMob(first);
                FightTicks(rig, 1);
                var sealedMid = rig.Keeper.IsSealed(1);
                var creditedMid = FightMemory(rig).KilledBosses.Contains(1);
                var cardMid = rig.Cards.Contains("BOSS FELLED");
                KillMob(second);
                FightTicks(rig, 1);
                // Named dark2 but counts Air: with both bosses down, every layer cell must have
                // opened.
                var dark2 = CountOverride(rig, slab, BlockType.Air);
                var credited2 = FightMemory(rig).KilledBosses.Contains(1);
                var card2 = rig.Cards.Contains("BOSS FELLED");
                // The death case needs a fresh rig, so this one is closed before the fixture is
                // rebuilt.
                CloseRigs(rig);

                (bp, rooms) = FightFixture("open", new[] { "brute", "brute" });
                rig = FightRigFor(bp, rooms, 15150);
                if (!ShutInBossRoom(rig)) return false;
                var heldInstanceEnds = LiveBosses(rig)[0];
                KillMob(heldInstanceEnds);
                FightTicks(rig, 1);
                // The player dies with one of two bosses down and the room still sealed, then
                // walks back in.
                DieLikeGame(rig);
                WalkToBossCentre(rig, rig.Player);
                // The result is ignored; the restaged boss count below is what the check uses.
                TickUntilSealed(rig, 1);
                var bossesAfterDying = LiveBosses(rig).Count;
                Console.WriteLine($"    one of two down: sealed {sealedMid}, credited {creditedMid}, card {cardMid}; " +
                                  $"both down: {dark2} of {slab.Count} layer cells Air, credited {credited2}, card {card2}; " +
                                  $"one down then a death: {bossesAfterDying} bosses restaged");
                // The middle state must show none of the outcomes of the finished fight, and the
                // end state must show all of them.
                return sealedMid && !creditedMid && !cardMid
                    && dark2 == slab.Count && credited2 && card2
                    && bossesAfterDying == 2;
            }
            finally { CloseRigs(rig); }
        }

        /// <summary>
        /// A room with two bosses where one is killed, then the player dies and both are staged
        /// again: killing the two of them afterwards pays out once, and the room ends credited
        /// with the card shown.
        /// </summary>
        internal bool TwoBossRoomPaidOnce()
        {
            FightRig? rig = null;
            try
            {
                var (bp, rooms) = FightFixture("open", new[] { "brute", "brute" });
                rig = FightRigFor(bp, rooms, 16300);
                var paidFor = new List<Mob>();
                // Every mob reported by the mob-killed event is added to paidFor, which becomes
                // the record of payouts.
                rig.Entities.MobKilled += paidFor.Add;
                if (!ShutInBossRoom(rig)) return false;
                var starting = LiveBosses(rig);
                if (starting is not [var first, var second])
                {
                    Console.WriteLine($"    FLOOR: {LiveBosses(rig).Count} bosses staged, not 2");
                    return false;
                }
                // The first kill must be paid; otherwise a later double payout could not be told
                // apart from no payout at all.
                if (!TryKillAndBeat(first, ref rig, ref paidFor))
                {
                    Console.WriteLine("    FLOOR: the first boss's kill paid nothing in this rig, so a second payout could not be seen");
                    return false;
                }
                var credited = FightMemory(rig).KilledBosses.Contains(1);
                // A live second boss, a sealed room and no credit confirm the fight is still
                // standing with one boss left.
                if (!second.IsAlive || !rig.Keeper.IsSealed(1) || credited)
                {
                    Console.WriteLine($"    FLOOR: one of two down, the second boss alive {second.IsAlive}, sealed {rig.Keeper.IsSealed(1)}, " +
                                      $"room credited {credited} - the fight is not still standing with one boss left");
                    return false;
                }
                // Dying and shutting in again from inside restages the room; both bosses, the one
                // already paid for included, must stand again.
                DieLikeGame(rig);
                if (!ShutInBossRoomFromInside(rig)) return false;
                var bodies = LiveBosses(rig);
                if (bodies.Count != 2)
                {
                    Console.WriteLine($"    FLOOR: after the death {bodies.Count} bosses stood again, not both");
                    return false;
                }
                int paidTwice = 0;
                // Each restaged body is killed in turn and counted when its kill is paid; if the
                // restaged copy of the first boss paid again, paidTwice would be 2.
                foreach (var body in bodies)
                    if (TryKillAndBeat(body, ref rig, ref paidFor)) paidTwice++;
                var creditedFinal = FightMemory(rig).KilledBosses.Contains(1);
                Console.WriteLine($"    first boss killed, then a death: both staged again; killing the two of them paid out {paidTwice} time(s); " +
                                  $"room credited {creditedFinal}, cards [{string.Join(" / ", rig.Cards)}]");
                // Exactly one payout across the two kills, plus credit and the card, means the
                // room pays out once overall.
                return paidTwice == 1 && creditedFinal && rig.Cards.Contains("BOSS FELLED");
            }
            finally { CloseRigs(rig); }
        }
    }

    /// <summary>
    /// The fight fixture with a boss room whose boss names no creature the library holds, so it
    /// never resolves, and a brute standing in the vault past it, so walking into the vault
    /// still starts a fight there.
    /// </summary>
    private static (DungeonBlueprint, List<DungeonRoomBlueprint>) UnresolvedBossFixture()
    {
        // The single boss name given to the fixture names no creature the library holds, so room
        // 1's boss never resolves.
        var (bp, rooms) = FightFixture("open", ["no_such_creature"]);
        // A normal-size brute is added as room 2's boss, so the vault has a fight to seal for.
        bp.Bosses.Add(new DungeonBoss { Room = 2, Mob = "brute", SizeMultiplier = 1f });
        return (bp, rooms);
    }

    /// <summary>Kills a boss and ticks the fight once; whether that kill was paid for, as the mob-killed event records it.</summary>
    private static bool TryKillAndBeat(Mob boss, ref FightRig rig, ref List<Mob> paidFor)
    {
        // The count before the kill marks where new entries begin, so earlier payouts are not
        // counted again.
        int before = paidFor.Count;
        KillMob(boss);
        FightTicks(rig, 1);
        // Only entries added during this kill and tick are searched; with before = 1, paidFor[0]
        // is skipped and the kill counts only if the boss appears after it.
        return paidFor.Skip(before).Contains(boss);
    }
}
