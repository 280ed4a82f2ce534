/*
 * Four self-test checks cover saving and reloading during a dungeon boss fight. Each returns true
 * on a pass and prints a one-line report of what it measured. Each check makes its own temporary
 * library folder and builds a fight through helpers shared across the partial class. It then
 * saves, reads back and restores the game, and compares player position, health, staged bosses,
 * wolves and the shut slab-layer cells against what the fight should leave. A finally block closes
 * everything built before any early return, and several setup failures print a line starting
 * "FLOOR:" before returning false.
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
    /// A save taken mid-fight must not carry the fight's shut slab layer. The reload stands the player
    /// at the antechamber anchor, whole and with no boss staged, and a freshly generated chunk leaves
    /// the layer open. A fight whose doors close on all rooms cleared saves every shut layer cell once,
    /// as Air.
    /// </summary>
    internal static bool MidFightSaveKeepsSlabLayer()
    {
        // Formatting the GUID with "N" gives 32 hex digits and no hyphens, so every run writes
        // into its own folder and never reads a save left by an earlier or parallel run.
        string library = Path.Combine(Path.GetTempPath(), "belnozo-bossfight-lib-" + Guid.NewGuid().ToString("N"));
        // Both stay null until built, so the finally block receives exactly what was created
        // before any early return.
        ReloadedFight? reload = null;
        FightRig? clearRig = null;
        try
        {
            var (blueprint, rooms) = FightFixture("open", null);
            blueprint.Id = "bf_save_probe";
            // The site X of 15000 is checked below against the restored dungeon's SiteX to prove
            // the reload came back inside this dungeon.
            reload = ReloadMidFight(blueprint, rooms, 15000, library);
            if (reload == null)
            {
                return false;
            }

            // A set makes each saved block's membership check a hash lookup instead of a scan over
            // every layer cell.
            HashSet<(int, int, int)> slabSet = reload.SlabCells.ToHashSet();
            // Any saved block sitting on a shut layer cell means the fight's slab was written into
            // the save, so this count must be zero.
            int savedOnSlab = reload.Saved.Blocks.Count(block => slabSet.Contains((block.X, block.Y, block.Z)));
            // After reload no layer cell may carry a world override, or the slab would come back
            // shut.
            int overridden = reload.SlabCells.Count(cell => reload.After.World.Overrides.All.ContainsKey(cell));

            DungeonFeature? inside = reload.After.Keeper.Inside;
            int shutInFresh = 0;
            if (inside != null)
            {
                // Chunks are cached by chunk coordinate, so each chunk touched by the layer is
                // generated once however many cells fall in it.
                var chunks = new Dictionary<(int, int, int), Chunk>();
                foreach ((int, int, int) cell in reload.SlabCells)
                {
                    // FloorDiv by the 32-block chunk size rounds toward negative infinity, so x =
                    // -1 lands in chunk -1 rather than 0, and x = 15031 lands in chunk 469 (469 *
                    // 32 = 15008).
                    var key = (VoxelWorld.FloorDiv(cell.Item1, 32), VoxelWorld.FloorDiv(cell.Item2, 32), VoxelWorld.FloorDiv(cell.Item3, 32));
                    if (!chunks.TryGetValue(key, out Chunk? chunk))
                    {
                        chunk = new Chunk(new ChunkPos(key.Item1, key.Item2, key.Item3));
                        // Stone fill, then the dungeon stamp, then the restored overrides, in that
                        // order, so any override left on a layer cell would win over the carved
                        // room and be caught below.
                        Array.Fill(chunk.Raw, BlockType.Stone);
                        inside.Stamp(chunk);
                        reload.After.World.Overrides.ApplyTo(chunk);
                        chunks[key] = chunk;
                    }
                    // The world cell is turned into a chunk-local index by subtracting the chunk
                    // origin; anything but Air counts as shut.
                    if (chunk.Raw[Chunk.Index(cell.Item1 - chunk.OriginX, cell.Item2 - chunk.OriginY, cell.Item3 - chunk.OriginZ)] != BlockType.Air)
                    {
                        shutInFresh++;
                    }
                }
            }

            // With no dungeon restored the anchor falls back to the origin; the SiteX test below
            // fails that case anyway, because a null SiteX never equals 15000.
            Vector3Int anchor = inside?.AntechamberAnchor ?? default;
            var anchorCenter = new Vector3(anchor.X + 0.5f, anchor.Y + 0.5f, anchor.Z + 0.5f);
            Player player = reload.After.Player;
            float fromAnchor = Vector3.Distance(player.Position, anchorCenter);
            bool bossStaged = reload.After.Entities.Mobs.Any(m => m.IsBoss);
            Console.WriteLine($"    saved at {reload.HealthAtSave:0} health with {reload.SlabCells.Count} layer cells shut: {savedOnSlab} saved blocks at them; reloaded: {overridden} overridden, {shutInFresh} shut in a freshly generated chunk; inside site {inside?.SiteX}; feet {fromAnchor:0.00} from the antechamber anchor at {player.Health:0}/{player.MaxHealth:0} health; boss staged {bossStaged}");

            // Every condition must hold at once: nothing of the layer saved, overridden or shut,
            // the right site, feet within 0.01 of the anchor's block centre, and full health.
            bool broken = savedOnSlab != 0 || overridden != 0 || shutInFresh != 0
                || inside?.SiteX != 15000 || fromAnchor > 0.01f
                || player.Health != player.MaxHealth;
            if (broken || bossStaged)
            {
                return false;
            }

            // The second half uses an "allRoomsCleared" fixture on its own site, 15200, so its
            // overrides never mix with the reloaded world.
            var (clearBlueprint, clearRooms) = FightFixture("allRoomsCleared", null);
            clearRig = FightRigFor(clearBlueprint, clearRooms, 15200);
            if (!ShutInBossRoom(clearRig))
            {
                return false;
            }

            // Room 1 is the boss room throughout these checks; its slab layer is the set of cells
            // the shut fight closes.
            List<(int, int, int)> layer = FightSlabCells(clearRig.Feature, 1);
            // The live world must show DarkPlank on every layer cell first, or the save check
            // below would prove nothing about shut doors.
            if (CountOverride(clearRig, layer, BlockType.DarkPlank) != layer.Count)
            {
                Console.WriteLine("    FLOOR: the clear-all fight's doors are not dark in the live world");
                return false;
            }

            HashSet<(int, int, int)> clearSet = layer.ToHashSet();
            // Only the cleaned save entries for layer cells are kept, so entries elsewhere in the
            // world do not affect the counts.
            var saved = clearRig.Keeper.CleanForSave(clearRig.World.Overrides.All)
                .Where(p => clearSet.Contains(p.Key))
                .ToList();
            int asAir = saved.Count(p => p.Value == BlockType.Air);
            int distinct = saved.Select(p => p.Key).Distinct().Count();
            Console.WriteLine($"    clear all: {saved.Count} of {layer.Count} shut layer cells saved, {asAir} as Air, {distinct} distinct");
            // Equal counts mean every layer cell was saved, each as Air, and none was written
            // twice.
            return saved.Count == layer.Count && asAir == saved.Count && distinct == saved.Count;
        }
        finally
        {
            // Runs even after an early return, releasing the reload and deleting nothing it did
            // not create here.
            CloseReload(reload, library);
            CloseRigs([clearRig]);
        }
    }

    /// <summary>
    /// A mid-fight reload stands in the antechamber with no boss staged; walking into the boss room
    /// stages exactly one live boss and seals the room.
    /// </summary>
    internal static bool ReloadedFightRestagesBoss()
    {
        string library = Path.Combine(Path.GetTempPath(), "belnozo-bossfight-lib-" + Guid.NewGuid().ToString("N"));
        ReloadedFight? reload = null;
        try
        {
            var (blueprint, rooms) = FightFixture("open", null);
            blueprint.Id = "bf_restage_probe";
            reload = ReloadMidFight(blueprint, rooms, 15000, library);
            if (reload == null)
            {
                return false;
            }

            FightRig rig = reload.After;
            DungeonFeature? inside = rig.Keeper.Inside;
            if (inside == null)
            {
                Console.WriteLine("    FLOOR: the reload did not restore inside the dungeon");
                return false;
            }

            Vector3 position = rig.Player.Position;
            // RoomAtWorld returns 0 for the antechamber, so any other room index or an already
            // staged boss fails the precondition.
            if (inside.RoomAtWorld(position.X, position.Y, position.Z) != 0 || rig.Entities.Mobs.Any(m => m.IsBoss))
            {
                Console.WriteLine("    FLOOR: the reloaded player is not in the antechamber with no boss staged");
                return false;
            }

            // The point lies at local offsets 6.5, 0, 6.5 inside room 1, well past its doorway.
            rig.Player.TeleportTo(RoomPoint(inside, 1, 6.5f, 0f, 6.5f));
            rig.Keeper.Update(1f / 60f, rig.Player);
            rig.Keeper.Update(1f / 60f, rig.Player);
            // Only live bosses are counted, so exactly one proves the walk-in staged the boss once
            // and did not double it.
            int bosses = rig.Entities.Mobs.Count(m => m.IsBoss && m.IsAlive);
            Console.WriteLine($"    walking the reloaded player into the boss room: {bosses} boss, sealed {rig.Keeper.IsSealed(1)}");
            return bosses == 1 && rig.Keeper.IsSealed(1);
        }
        finally
        {
            CloseReload(reload, library);
        }
    }

    /// <summary>
    /// A save in the untouched doorway of the boss room reloads where it was taken, hurt as it was;
    /// a save in the pit of a shut fight reloads whole at the antechamber anchor with no boss staged.
    /// </summary>
    internal static bool ThresholdAndPitSaves()
    {
        string library = Path.Combine(Path.GetTempPath(), "belnozo-bossfight-lib-" + Guid.NewGuid().ToString("N"));
        FightRig? rig = null;
        FightRig? restored = null;

        // Writes the rig the way the game saves, then reads the file back; a null result means the
        // read failed, and each caller checks for it.
        SaveData? SaveAndReadBack(FightRig source, string name)
        {
            string path = Path.Combine(library, name);
            SaveSystem.Write(SaveLikeGame(source), path);
            return SaveSystem.Read(path);
        }

        try
        {
            var (blueprint, rooms) = FightFixture("open", null);
            blueprint.Id = "bf_threshold_probe";
            // Four Air cells at local x and z 2..3 and y -1 dig a 2 by 2 pit under room 1's floor;
            // the pit point used later, 2.5, -0.5, 2.5, lies inside it.
            for (int z = 2; z <= 3; z++)
            {
                for (int x = 2; x <= 3; x++)
                {
                    rooms[1].Cells.Add(new AssetCellData { X = x, Y = -1, Z = z, Block = BlockType.Air });
                }
            }

            DungeonFeature? feature = PlannedFeature(blueprint, rooms, 18000, library);
            if (feature == null)
            {
                return false;
            }

            Vector3Int anchor = feature.AntechamberAnchor;
            var anchorCenter = new Vector3(anchor.X + 0.5f, anchor.Y + 0.5f, anchor.Z + 0.5f);

            rig = FightRigOver(feature);
            rig.Keeper.Enter(feature, rig.Player);
            FightTicks(rig, 1, null, null);
            // The threshold point sits half a unit off the slab between room 1 and room 0, where
            // the checks below require it to be outside every room yet inside room 1's fight box.
            Vector3 threshold = AcrossSlab(SlabTowards(feature, 1, 0), -0.5f);
            rig.Player.TeleportTo(threshold);
            FightTicks(rig, 30, null, null);
            // Half health is removed so the restore can show whether health was kept, as at the
            // threshold, or reset to full, as in the pit.
            rig.Player.ApplyDamage(rig.Player.MaxHealth * 0.5f, Vector3.Zero, null);
            float healthAtThreshold = rig.Player.Health;
            // -1 means no room claims the point, and no live bosses and no held cells mean the
            // fight has not staged anything.
            if (feature.RoomAtWorld(threshold.X, threshold.Y, threshold.Z) != -1
                || !feature.InFightBox(1, threshold.X, threshold.Y, threshold.Z)
                || LiveBosses(rig).Count != 0
                || rig.Keeper.HeldCells.Count != 0
                || healthAtThreshold >= rig.Player.MaxHealth)
            {
                Console.WriteLine("    FLOOR: the player is not standing hurt in the boss room's threshold with nothing staged");
                return false;
            }

            SaveData? thresholdSave = SaveAndReadBack(rig, "threshold.json");
            if (thresholdSave == null)
            {
                Console.WriteLine("    FLOOR: the doorway save did not read back");
                return false;
            }

            restored = RestoreLikeGame(thresholdSave, feature);
            float fromThreshold = Vector3.Distance(restored.Player.Position, threshold);
            float healthAfterThreshold = restored.Player.Health;
            bool insideAfterThreshold = restored.Keeper.Inside?.SiteX == 18000;
            // Both rigs are closed and nulled so the finally block does not close them a second
            // time.
            CloseRigs([rig, restored]);
            restored = null;
            rig = null;

            // A fresh rig over the same planned feature makes the pit case start from an unstaged
            // fight.
            rig = FightRigOver(feature);
            if (!ShutInBossRoom(rig))
            {
                return false;
            }

            Vector3 pit = RoomPoint(feature, 1, 2.5f, -0.5f, 2.5f);
            rig.Player.TeleportTo(pit);
            FightTicks(rig, 1, null, null);
            rig.Player.ApplyDamage(rig.Player.MaxHealth * 0.5f, Vector3.Zero, null);
            // Here the fight must be sealed with one live boss, so the pit save is taken
            // mid-fight, unlike the doorway save.
            if (feature.RoomAtWorld(pit.X, pit.Y, pit.Z) != -1
                || !feature.InFightBox(1, pit.X, pit.Y, pit.Z)
                || !rig.Keeper.IsSealed(1)
                || LiveBosses(rig).Count != 1
                || rig.Player.Health >= rig.Player.MaxHealth)
            {
                Console.WriteLine("    FLOOR: the player is not hurt in the floor pit of a shut fight");
                return false;
            }

            SaveData? pitSave = SaveAndReadBack(rig, "pit.json");
            if (pitSave == null)
            {
                Console.WriteLine("    FLOOR: the pit save did not read back");
                return false;
            }

            restored = RestoreLikeGame(pitSave, feature);
            float fromAnchor = Vector3.Distance(restored.Player.Position, anchorCenter);
            bool whole = restored.Player.Health == restored.Player.MaxHealth;
            bool bossStaged = restored.Entities.Mobs.Any(m => m.IsBoss);
            Console.WriteLine($"    saved in the untouched doorway at {healthAtThreshold:0} health: reloaded {fromThreshold:0.00} from where it was taken at {healthAfterThreshold:0} health, inside {insideAfterThreshold}; saved in the pit of the shut fight: reloaded {fromAnchor:0.00} from the antechamber anchor, whole {whole}, boss staged {bossStaged}");
            // The doorway reload must keep the spot within 0.01 and health within 0.5, while the
            // pit reload must land on the anchor, whole, with no boss.
            return fromThreshold < 0.01f && MathF.Abs(healthAfterThreshold - healthAtThreshold) < 0.5f
                && insideAfterThreshold && fromAnchor < 0.01f && whole && !bossStaged;
        }
        finally
        {
            CloseRigs([rig, restored]);
            ClosePlanner(library);
        }
    }

    /// <summary>
    /// A save taken standing in a guarded hall reloads without waking its wolves on top of the player;
    /// walking out to the antechamber and back in wakes the hall's one wolf.
    /// </summary>
    internal static bool ReloadedHallStaysQuiet()
    {
        string library = Path.Combine(Path.GetTempPath(), "belnozo-bossfight-lib-" + Guid.NewGuid().ToString("N"));
        FightRig? rig = null;
        FightRig? restored = null;
        try
        {
            // Two 10 by 6 by 10 rooms whose north and south sockets at offset 5 face each other.
            DungeonRoomBlueprint ante = FightRoom("bf26_ante", 10, 6, 10, [("north", 5)]);
            DungeonRoomBlueprint hall = FightRoom("bf26_hall", 10, 6, 10, [("south", 5)]);
            // The single marker at the hall's centre is marker 0, which the spawner below points
            // at.
            hall.Markers.Add(new RoomMarker { Kind = "spawner", X = 5, Y = 1, Z = 5 });
            var blueprint = new DungeonBlueprint
            {
                Id = "bf_quiet_probe",
                Name = "Quiet Probe",
                BossDoor = "allRoomsCleared",
                Rooms =
                [
                    new DungeonRoomRef { Ref = ante.Id, Sockets = { ["north"] = 1 } },
                    new DungeonRoomRef { Ref = hall.Id },
                ],
                Spawners = [new DungeonSpawner { Room = 1, Marker = 0, Mob = "wolf", Count = 1 }],
            };

            DungeonFeature? feature = PlannedFeature(blueprint, [ante, hall], 17000, library);
            if (feature == null)
            {
                return false;
            }

            rig = FightRigOver(feature);
            rig.Keeper.Enter(feature, rig.Player);
            // Saving while standing at the hall's centre puts the spawner's marker right at the
            // player.
            WalkTo(rig, rig.Player, 1, 5, 0, 5);
            SaveData save = SaveLikeGame(rig);
            string path = Path.Combine(library, "quiet.json");
            SaveSystem.Write(save, path);
            SaveData? readBack = SaveSystem.Read(path);
            if (readBack == null)
            {
                Console.WriteLine("    FLOOR: the save did not read back");
                return false;
            }

            restored = RestoreLikeGame(readBack, feature);
            if (restored.Keeper.Inside == null)
            {
                Console.WriteLine("    FLOOR: the reload is not inside the dungeon");
                return false;
            }

            // One keeper tick after restore gives the hall its chance to wake; any live non-boss
            // mob here means it woke on top of the player.
            restored.Keeper.Update(1f / 60f, restored.Player);
            int wolvesOnReload = restored.Entities.Mobs.Count(m => !m.IsBoss && m.IsAlive);
            if (wolvesOnReload != 0)
            {
                Console.WriteLine($"    FLOOR: the hall woke {wolvesOnReload} wolves on top of the reloaded player");
                return false;
            }

            // Leaving to the antechamber and walking back, with a tick after each move, must wake
            // exactly the one wolf the spawner defines.
            WalkTo(restored, restored.Player, 0, 5, 0, 5);
            restored.Keeper.Update(1f / 60f, restored.Player);
            WalkTo(restored, restored.Player, 1, 5, 0, 5);
            restored.Keeper.Update(1f / 60f, restored.Player);
            int wolvesOnReturn = restored.Entities.Mobs.Count(m => !m.IsBoss && m.IsAlive);
            Console.WriteLine($"    reloaded standing in the hall: 0 wolves; out to the antechamber and back in: {wolvesOnReturn} wolf");
            return wolvesOnReturn == 1;
        }
        finally
        {
            // Closes both rigs and the planner's library folder whether the check passed or
            // returned early.
            CloseRigs([rig, restored]);
            ClosePlanner(library);
        }
    }
}
