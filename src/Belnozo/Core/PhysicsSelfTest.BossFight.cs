using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Writes the dungeon's stamp over a chunk of stone, the chunk kept in
    /// <paramref name="cache"/>, and answers the cell <paramref name="c"/> of it.
    /// </summary>
    static BlockType StampedCell(DungeonFeature feature,
        Dictionary<(int X, int Y, int Z), Chunk> cache, (int X, int Y, int Z) c)
    {
        // Cells are grouped into 32-wide chunks with floor division, so negative coordinates land
        // in the right chunk. For example, X = -1 falls in chunk -1, not 0, and X = 33 falls in
        // chunk 1.
        var key = (VoxelWorld.FloorDiv(c.X, 32), VoxelWorld.FloorDiv(c.Y, 32),
            VoxelWorld.FloorDiv(c.Z, 32));
        if (!cache.TryGetValue(key, out var chunk))
        {
            chunk = new Chunk(new ChunkPos(key.Item1, key.Item2, key.Item3));
            // The chunk is filled with stone before the stamp. Any cell the dungeon does not carve
            // reads as solid, as in the real ground.
            Array.Fill(chunk.Raw, BlockType.Stone);
            feature.Stamp(chunk);
            // Each chunk is stamped once and then reused from the cache. Repeated lookups in one
            // rig cost one stamp per chunk.
            cache[key] = chunk;
        }

        // The index is taken relative to the chunk origin, so each component falls between 0 and
        // 31.
        return chunk.Raw[Chunk.Index(c.X - chunk.OriginX, c.Y - chunk.OriginY, c.Z - chunk.OriginZ)];
    }

    /// <summary>
    /// The dungeon's stamp — the floor it shipped, ignoring what the dungeon has
    /// become since. Every check of what the world holds NOW reads
    /// <see cref="DoorAt"/> instead.
    /// </summary>
    static BlockType StampAt(FightRig rig, (int X, int Y, int Z) c)
        => StampedCell(rig.Feature, rig.Stamped, c);

    /// <summary>
    /// The block written over the world at <paramref name="c"/>, or null where
    /// nothing has been written there.
    /// </summary>
    static BlockType? OverrideOf(FightRig rig, (int X, int Y, int Z) c)
        => rig.World.OverrideAt(c.X, c.Y, c.Z);

    /// <summary>
    /// What the world holds at <paramref name="c"/> now — the block written there
    /// where there is one, the stamp elsewhere.
    /// </summary>
    static BlockType DoorAt(FightRig rig, (int X, int Y, int Z) c)
        => OverrideOf(rig, c) ?? StampAt(rig, c);

    /// <summary>
    /// This counts the cells whose override equals block. Passing null counts the cells with
    /// nothing written over them.
    /// </summary>
    static int CountOverride(FightRig rig,
        IEnumerable<(int X, int Y, int Z)> cells, BlockType? block)
        => cells.Count(c => OverrideOf(rig, c) == block);

    /// <summary>
    /// Cells are grouped by their override, with "none" for unwritten cells. This gives failure
    /// text such as "12 DarkPlank, 2 none".
    /// </summary>
    static string DescribeOverrides(FightRig rig,
        IEnumerable<(int X, int Y, int Z)> cells)
        => string.Join(", ", cells.GroupBy(c => OverrideOf(rig, c)?.ToString() ?? "none")
            .Select(g => $"{g.Count()} {g.Key}"));

    /// <summary>
    /// Seconds are turned into 60 Hz ticks, rounded to the nearest. For example, 0.25 s gives 15
    /// ticks and 3 s gives 180.
    /// </summary>
    static int Ticks(float seconds) => (int)MathF.Round(seconds * 60f);

    /// <summary>The fixed step each fight tick advances the keeper by.</summary>
    const float SimDt = 1f / 60f;

    static void FightTicks(FightRig rig, int ticks, Action? each = null,
        IReadOnlyList<Player>? party = null)
    {
        for (var i = 0; i < ticks; i++)
        {
            // A solo rig passes its one player. Co-op checks pass the whole party so the keeper
            // sees every body.
            if (party is null) rig.Keeper.Update(SimDt, rig.Player);
            else rig.Keeper.Update(SimDt, party);
            // The callback runs after each tick's update, so it sees the state that tick produced.
            each?.Invoke();
        }
    }

    /// <summary>Up to 60 ticks for a room to seal; whether it did.</summary>
    static bool TickUntilSealed(FightRig rig, int room,
        IReadOnlyList<Player>? party = null)
    {
        // The room is checked before each tick, so a room already sealed costs no ticks. The wait
        // stops at 60 ticks, one simulated second.
        for (var i = 0; i < 60 && !rig.Keeper.IsSealed(room); i++) FightTicks(rig, 1, party: party);
        return rig.Keeper.IsSealed(room);
    }

    /// <summary>
    /// A rig standing inside boss 1's room, with the fight already shut.
    /// True when the room closed; a false means it already said why.
    /// </summary>
    static bool ShutInBossRoom(FightRig rig)
    {
        rig.Keeper.Enter(rig.Feature, rig.Player);
        // One tick lets the keeper act on the entry before the player is walked in.
        FightTicks(rig, 1);
        return ShutInBossRoomFromInside(rig);
    }

    /// <summary>
    /// The same, walking the player to the boss's own feet and waiting for the
    /// doors to shut.
    /// </summary>
    static bool ShutInBossRoomFromInside(FightRig rig)
    {
        WalkToBossCentre(rig, rig.Player);
        if (TickUntilSealed(rig, 1)) return true;
        Console.WriteLine("    FLOOR: walking to the boss's own feet never shut the doors");
        return false;
    }

    /// <summary>Take the whole of the player's health in one hit.</summary>
    static void KillPlayer(Player player)
    {
        // Timers are advanced half a second first. This is presumably to get past any
        // invulnerability window, so the lethal hit lands.
        player.TickTimers(0.5f);
        // Ten times the maximum health guarantees the hit kills, whatever the current health is.
        player.ApplyDamage(player.MaxHealth * 10f, Vector3.Zero);
    }

    static void KillMob(Mob mob)
        => mob.ApplyDamage(mob.MaxHealth * 4f, Vector3.Zero, null);

    /// <summary>
    /// A death end to end: the player falls, the fight ticks on while the body
    /// waits, then the player respawns at the keeper's anchor and the creatures
    /// are cleared.
    /// </summary>
    static void DieLikeGame(FightRig rig)
    {
        KillPlayer(rig.Player);
        // 180 ticks is three seconds of the fight running while the body waits. This covers the
        // quarter-second door reopening and any late boss death.
        FightTicks(rig, 180);
        // The value is forced with !. A keeper with no anchor here throws, and that ends the check
        // loudly.
        rig.Player.Respawn(rig.Keeper.RespawnAnchor()!.Value);
        // Creatures are cleared after the respawn, as the game does on death.
        rig.Entities.ClearMobs();
    }

    static List<Mob> LiveBosses(FightRig rig)
        => rig.Entities.Mobs.Where(m => m.IsBoss && m.IsAlive).ToList();

    /// <summary>This rig's remembered fight, the way a world save writes it down.</summary>
    static SavedDungeon FightMemory(FightRig rig)
    {
        var blocks = new List<SavedDungeon>();
        rig.Keeper.CaptureTo(blocks);
        // An empty SavedDungeon stands in when this site has no memory, so callers can read fields
        // without a null check.
        return blocks.FirstOrDefault(m => m.X == rig.Feature.SiteX && m.Z == rig.Feature.SiteZ) ?? new SavedDungeon();
    }

    static Vector3 BossAnchorFeet(DungeonFeature f, DungeonRoomBlueprint bossRoom)
    {
        var anchor = bossRoom.MarkersOf("bossAnchor").First();
        var q = f.MarkerWorld(1, anchor);
        // The boss stands at the centre of the anchor cell, so half a block is added on X and Z. Y
        // stays at the floor.
        return new Vector3(q.X + 0.5f, q.Y, q.Z + 0.5f);
    }

    public static int RunBossFightChecks()
    {
        var failed = 0;
        var fight = new FightChecks();
        var leaving = new DungeonFightChecks();
        var floor = new FloorChecks();
        var probes = new ckf();
        failed += Check("a fight door is the boss room's own wall layer, one voxel thick, on every side", DoorwaySealsAreOneLayer);
        failed += Check("a boss fight shuts every doorway of its room with dark plank, and nothing else", BossRoomSealsBehindThePlayer);
        failed += Check("a room set against the boss room's wall gets a door through it, and the fight shuts that door with the rest", WallHeights);
        failed += Check("a room grows up to the click that sets it against another, and every click past that is refused with the reason", fight.WideGrowthStopsAtNeighbour);
        failed += Check("a door waits for the body in it and shuts the tick it steps clear", fight.DoorwayBodyDelaysSeal);
        failed += Check("anyone left in a doorway after the grace is nudged by where their feet stand: a lingering player goes in, a creature in the corridor goes out", fight.ThresholdPlayerAndCorridorWolf);
        failed += Check("a nudge never puts a body into a block", fight.WolfOnThresholdSealsOutward);
        failed += Check("the last fighter on a threshold whose way in is blocked is left in the fight, not put out of it", fight.SealAloneAndWithPartner);
        failed += Check("a staged boss that leaves its room is put back, before the doors shut and while they are shut", fight.BossReturnsToAnchor);
        failed += Check("a boss-door rule met mid-fight waits for the fight to end", fight.ClearAllRuleKeepsLayerShut);
        failed += Check("a lever pulled inside the fight opens its door when the fight ends, not before", FightDoorStillShuts);
        failed += Check("ending a fight writes every door back exactly as it stood", FightEndRestoresDoors);
        failed += Check("the doors open and the boss goes a quarter second after the last player in the room dies", FightDeathEndsFight);
        failed += Check("a boss that falls a moment after the player still counts as a kill", FightBossFallsAfterPlayer);
        failed += Check("a body lying in the boss room wakes nothing while it waits to respawn", DeadBodyWakesNothing);
        failed += Check("a player killed standing in a doorway is never sealed over", DoorwayDeathNeverSealed);
        failed += Check("dying in the boss fight never asks for the clear-all twice", FightClearedHallStaysCleared);
        failed += Check("with DEATH set to BEFORE BOSS a captain who reached the room before the boss and dies to it wakes by the boss's door in that room - on its floor, clear of the fight - one who has not wakes in the antechamber, and AT THE START always does; START BOSS FIGHT stands the Gamemaker just inside the boss room by its door; and a party member wakes at their own checkpoint", CheckpointProbe);
        failed += Check("a dungeon's creatures hunt whoever stands in their room - its boss too - however far off and out of sight, and go back to their own notice when the room is empty", CloserFightProbe);
        failed += Check("a brawler's charge ends in its fist: the player is hurled on along the charge and up, the boom sounds and a ring of dust is thrown out - and a charge with no fists in it shoves as it always did", ForemanChargeProbe);
        failed += Check("stepping back out before the doors shut calls the fight off", CorridorStepOutProbe);
        failed += Check("a floor pit and the room's own threshold are still the room", FloorPitProbe);
        failed += Check("falling out of the room ends the fight", UnderFloorProbe);
        failed += Check("a reset basin inside a shut fight sends the fighter back into the room", ResetBasinProbe);
        failed += Check("leaving by the boss room's own exit portal ends the fight like a death", leaving.PortalLeavesFight);
        failed += Check("leaving by any other road ends the fight the same", leaving.TeleportAwayPutsDungeonDown);
        failed += Check("a save taken after a teleport out of the dungeon, before the world ticks again, carries the forfeit", leaving.SaveAndQuitForfeitsFight);
        failed += Check("starting another dungeon from inside a fight puts the first one down", leaving.StartInstanceFromInsideAnother);
        failed += Check("only a boss actually staged shuts a room: an unresolvable creature or a beaten boss leaves it open", leaving.VaultAndBeatenBossRoom);
        failed += Check("two bosses in one room: the doors, the card and the credit wait for the last to fall", leaving.TwoBossRoomGoesDownOnce);
        failed += Check("a boss already felled pays nothing when a lost fight stages it again", leaving.TwoBossRoomPaidOnce);
        failed += Check("a save taken mid-fight carries no shut door and loads as a death", MidFightSaveKeepsSlabLayer);
        failed += Check("after that reload the boss room still stages its fight", ReloadedFightRestagesBoss);
        failed += Check("a save in a boss doorway nobody went through loads where it was taken; one down the room's floor pit mid-fight loads as a death", ThresholdAndPitSaves);
        failed += Check("a room reloaded into is held quiet only until the player steps out of it", ReloadedHallStaysQuiet);
        failed += Check("torn ground never writes a dungeon doorway", probes.angd);
        failed += Check("a winner standing on a floor hatch is not dropped through it", probes.angf);
        failed += Check("a winner saved standing on a held floor hatch reloads standing on it, and it opens to what it was once they step off", probes.angg);
        failed += Check("co-op: the doors wait for the last living player in the room", floor.OneOfTwoDeadKeepsRoomSealed);
        failed += Check("co-op: a living player outside the room neither holds the doors shut nor keeps the fight alive", floor.PartnerOutsideDoesNotHoldSeal);
        failed += Check("a dead player cannot leave, loot or pull a lever", floor.DeadPlayerCannotUseLeverOrPortal);
        failed += Check("the stamp and the keeper read the boss-door setting the same way", floor.CapitalisedOpenNeverSeals);
        failed += Check("a boss with no summon clip still takes the kin it called away with it when the fight is lost", floor.KinWithoutClipLeaveWithBoss);
        failed += Check("a lost fight takes what its boss summoned away with it", floor.CastKinLeaveWithBoss);
        failed += Check("a dungeon's creatures wake wearing the stars their cards earned - a dealt pack, a plain pack, a sized boss - and staging never writes into the blueprint", probes.angq);
        failed += Check("kin are born at their summoner's tier, trim and stars, not the ground's they climb out of", probes.angw);
        failed += Check("a lost fight takes what the room's own creatures summoned away with it, whether the caller still stands or has fallen", probes.angy);
        Console.WriteLine(failed == 0
            ? "All boss fight door checks passed."
            : $"{failed} boss fight door check(s) FAILED.");
        return failed;
    }

    /// <summary>
    /// Saves the rooms and the dungeon into a scratch library, pins the dungeon at
    /// (<paramref name="site"/>, <paramref name="site"/>) and asks the planner for
    /// it; null, with the reason written, when the planner stood nothing there.
    /// </summary>
    static DungeonFeature? PlannedFeature(DungeonBlueprint dungeon,
        IReadOnlyList<DungeonRoomBlueprint> rooms, int site, string library)
    {
        var roomDb = new DungeonRoomDatabase(Path.Combine(library, "rooms"));
        roomDb.Load();
        foreach (var room in rooms) roomDb.Save(room);
        var dungeonDb = new DungeonDatabase(Path.Combine(library, "dungeons"));
        dungeonDb.Load();
        dungeonDb.Save(dungeon);
        DungeonLibrary.UseOverride(roomDb, dungeonDb);
        // The manual placement pins the dungeon at (site, site). The collect rectangle spans 8
        // blocks either side of it.
        DungeonPlacementSource.Manual.Add((site, site, dungeon.Id));
        // A fixed seed of 6 keeps the planned terrain the same on every run.
        var generator = new TerrainGenerator(6);
        var found = new List<WorldFeature>();
        generator.Features.Collect(new RectI(site - 8, site - 8, site + 8, site + 8), found);
        var feature = found.OfType<DungeonFeature>().FirstOrDefault(f => f.SiteX == site && f.SiteZ == site);
        if (feature is not null) return feature;
        Console.WriteLine($"    FLOOR: the planner did not stand '{dungeon.Id}' at ({site},{site})");
        return null;
    }

    /// <summary>Undoes <see cref="PlannedFeature"/> and removes its scratch library.</summary>
    static void ClosePlanner(string library)
    {
        DungeonPlacementSource.Manual.Clear();
        DungeonLibrary.UseOverride(null, null);
        // Clearing the sound override here too means a check that replaced Sfx leaves no trace for
        // the next one.
        Sfx.Override = null;
        if (Directory.Exists(library))
        {
            try
            {
                // An IOException while deleting is ignored, so a locked scratch file cannot fail a
                // check that has already passed.
                Directory.Delete(library, true);
            }
            catch (IOException)
            {
            }
        }
    }

    static void CloseReload(ReloadedFight? reload, string library)
    {
        if (reload is not null) CloseRigs(new[] { reload.Before, reload.After });
        ClosePlanner(library);
    }

    /// <summary>A save of this rig, written down the way the game writes one.</summary>
    static SaveData SaveLikeGame(FightRig rig)
    {
        // Settling before the capture means a player who has already left the room is saved as out
        // of the fight, not as shut in.
        rig.Keeper.SettleIfLeft(rig.Player);
        var save = SaveSystem.Capture(rig.Player, 0f, 0f, 6, 1f, "Boss Fight",
            Array.Empty<(ItemDefinition, Vector3)>(), null, 16);
        // Blocks pass through CleanForSave first, so a save taken mid-fight carries no shut door.
        // A reload then finds the doorways as the stamp left them.
        foreach (var ((x, y, z), block) in rig.Keeper.CleanForSave(rig.World.Overrides.All))
            save.Blocks.Add(new SavedBlock { X = x, Y = y, Z = z, Block = block });
        rig.Keeper.CaptureTo(save.Dungeons);
        return save;
    }

    /// <summary>A save of this rig written to <paramref name="path"/> the way the game writes one, and read back as a reload finds it.</summary>
    static SaveData? SaveLikeGame(FightRig rig, string path)
    {
        SaveSystem.Write(SaveLikeGame(rig), path);
        return SaveSystem.Read(path);
    }

    /// <summary>A fresh rig over <paramref name="planned"/>, loaded from <paramref name="back"/>.</summary>
    static FightRig RestoreLikeGame(SaveData back, DungeonFeature planned)
    {
        var rig = FightRigOver(planned);
        // Only the vitals kept in the save are restored. Stamina and the remaining arguments start
        // from fixed values.
        rig.Player.RestoreVitals(back.Player.Level, back.Player.Experience, back.Player.Health,
            back.Player.Stamina, 0, null);
        rig.Player.TeleportTo(new Vector3(back.Player.X, back.Player.Y, back.Player.Z));
        foreach (var block in back.Blocks)
            rig.World.Overrides.Set(block.X, block.Y, block.Z, block.Block, null);
        // The keeper restores after the blocks and the position are in place, so it judges the
        // player where they were saved.
        rig.Keeper.RestoreFrom(back.Dungeons, rig.Player);
        return rig;
    }

    /// <summary>
    /// Shuts a player in the boss fight, hurts them, saves to disk, reads the save
    /// back and restores it into a second rig; null, with the reason written, when
    /// any step fails.
    /// </summary>
    static ReloadedFight? ReloadMidFight(DungeonBlueprint dungeon,
        IReadOnlyList<DungeonRoomBlueprint> rooms, int site, string library)
    {
        var planned = PlannedFeature(dungeon, rooms, site, library);
        if (planned is null) return null;
        FightRig? before = FightRigOver(planned);
        FightRig? after = null;
        try
        {
            if (!ShutInBossRoom(before)) return null;
            var slab = FightSlabCells(planned, 1);
            // Every slab cell must hold dark plank in the live world, or the reload has no shut
            // doors to lose. A partial count fails the same as none.
            if (CountOverride(before, slab, BlockType.DarkPlank) != slab.Count)
            {
                Console.WriteLine("    FLOOR: the live world does not hold the shut doors");
                return null;
            }

            var p = before.Player.Position;
            var nearby = new List<WorldFeature>();
            before.World.Generator.Features.Collect(
                new RectI((int)p.X - 64, (int)p.Z - 64, (int)p.X + 64, (int)p.Z + 64), nearby);
            // The player must stand in exactly one planned dungeon. With none, there is no fight
            // for the save to carry. With two, it cannot be known which memory the reload
            // restores.
            var holding = nearby.OfType<DungeonFeature>().Count(f => f.Holds(p.X, p.Y, p.Z, 0));
            if (holding != 1)
            {
                Console.WriteLine($"    FLOOR: {holding} planned dungeons hold the player, not exactly one");
                return null;
            }

            // For example, a MaxHealth of 20 leaves 10. Later checks compare against this to tell
            // a respawn from a plain restore.
            before.Player.ApplyDamage(before.Player.MaxHealth * 0.5f, Vector3.Zero);
            var healthAtSave = before.Player.Health;
            var save = SaveLikeGame(before);
            var path = Path.Combine(library, "midfight.json");
            SaveSystem.Write(save, path);
            var back = SaveSystem.Read(path);
            // The read must succeed and must carry this site's dungeon memory. Otherwise the
            // reload would test nothing.
            if (back is null || !back.Dungeons.Any(m => m.X == site && m.Z == site))
            {
                Console.WriteLine("    FLOOR: the save did not read back with this dungeon's memory in it");
                return null;
            }

            // The player was hurt to half before saving. A save at full health would look the same
            // as a respawn, so restored health could not show whether the load counted as a death.
            if (back.Player.Health >= before.Player.MaxHealth)
            {
                Console.WriteLine("    FLOOR: the save carries full health, so a respawn could not be seen");
                return null;
            }

            after = RestoreLikeGame(back, planned);
            var reload = new ReloadedFight
            {
                Before = before,
                After = after,
                Saved = back,
                SlabCells = slab,
                HealthAtSave = healthAtSave,
            };
            // Ownership of both rigs passes to the returned ReloadedFight here; nulling the locals
            // keeps the finally block from closing rigs the caller still holds.
            before = null;
            after = null;
            return reload;
        }
        finally
        {
            // Any early return above leaves one or both rigs still live, so they are closed here.
            // CloseRigs is handed the pair as it stands, and either entry may be null.
            if (before is not null || after is not null) CloseRigs(new[] { before, after });
        }
    }

    /// <summary>
    /// Every cell of the boss room's doorway layers reads after the fight what it read before it:
    /// the open doorways open again, and a cell built over before the fight stays what was built.
    /// </summary>
    static bool FightEndRestoresDoors()
    {
        FightRig? rig = null;
        try
        {
            var (blueprint, rooms) = FightFixture("open");
            rig = FightRigFor(blueprint, rooms, 14400);
            var layer = FightSlabCells(rig.Feature, 1);
            // One cell of the far doorway's layer is built over with cobble before the fight.
            var built = SlabTowards(rig.Feature, 1, 2).Cells().First();
            rig.World.SetBlocks(new[] { (built.Item1, built.Item2, built.Item3, BlockType.Cobble) });
            var before = layer.ToDictionary(c => c, c => DoorAt(rig, c));
            if (!ShutInBossRoom(rig))
                return false;
            var shut = layer.Count(c => DoorAt(rig, c) == BlockType.DarkPlank);
            KillMob(LiveBosses(rig).Single());
            FightTicks(rig, 1);
            var changed = layer.Where(c => DoorAt(rig, c) != before[c]).ToList();
            Console.WriteLine($"    shut: {shut} of {layer.Count} layer cells dark plank; the boss falls: {changed.Count} cells not as they stood " +
                              $"({DescribeOverrides(rig, changed)}), the built cell {DoorAt(rig, built)}");
            return shut == layer.Count && changed.Count == 0 && DoorAt(rig, built) == BlockType.Cobble;
        }
        finally
        {
            CloseRigs(rig);
        }
    }

    /// <summary>
    /// The player dies in the shut boss room. Once the lost fight has closed, the body lying there
    /// for the rest of the wait stages no boss, shuts no door and wakes no creature.
    /// </summary>
    static bool DeadBodyWakesNothing()
    {
        FightRig? rig = null;
        try
        {
            var (blueprint, rooms) = FightFixture("open");
            rig = FightRigFor(blueprint, rooms, 14500);
            var feature = rig.Feature;
            if (!ShutInBossRoom(rig))
                return false;
            KillPlayer(rig.Player);
            var body = rig.Player.Position;
            if (rig.Player.IsAlive || feature.RoomAtWorld(body.X, body.Y, body.Z) != 1)
            {
                Console.WriteLine("    FLOOR: the player is not lying dead in the boss room");
                return false;
            }
            // The lost fight closes a quarter second after the death; the watch starts after it.
            FightTicks(rig, Ticks(0.3f));
            int bossed = 0, shut = 0, woken = 0;
            FightTicks(rig, Ticks(2.7f), () =>
            {
                if (LiveBosses(rig).Count > 0) bossed++;
                if (rig.Keeper.IsSealed(1)) shut++;
                if (rig.Entities.Mobs.Any(m => m.IsAlive && !m.IsBoss)) woken++;
            });
            Console.WriteLine($"    the body lay in the boss room {Ticks(2.7f)} ticks after the lost fight closed: a boss on {bossed}, " +
                              $"the doors shut on {shut}, a creature awake on {woken}");
            return bossed == 0 && shut == 0 && woken == 0;
        }
        finally
        {
            CloseRigs(rig);
        }
    }

    /// <summary>
    /// The player is killed with their feet in the boss room and their body in its doorway. No
    /// tick after that writes dark plank into the body, and the doorway ends open.
    /// </summary>
    static bool DoorwayDeathNeverSealed()
    {
        FightRig? rig = null;
        try
        {
            var (blueprint, rooms) = FightFixture("open");
            rig = FightRigFor(blueprint, rooms, 14600);
            var feature = rig.Feature;
            var window = SlabTowards(feature, 1, 0);
            rig.Keeper.Enter(feature, rig.Player);
            FightTicks(rig, 1);
            var doorway = AcrossSlab(window, 0.3f);
            rig.Player.TeleportTo(doorway);
            FightTicks(rig, 1);
            if (LiveBosses(rig).Count != 1 || feature.RoomAtWorld(doorway.X, doorway.Y, doorway.Z) != 1
                || !DungeonKeeper.Touches(window, doorway, Player.Width, Player.Height))
            {
                Console.WriteLine("    FLOOR: the player is not standing in the doorway of a staged fight");
                return false;
            }
            KillPlayer(rig.Player);
            var cells = BodyCells(rig.Player.Position, Player.Width, Player.Height);
            var worst = 0;
            FightTicks(rig, Ticks(1f), () => worst = Math.Max(worst, CountOverride(rig, cells, BlockType.DarkPlank)));
            var windowCells = window.Cells().ToList();
            var open = windowCells.Count(c => DoorAt(rig, c) == BlockType.Air);
            Console.WriteLine($"    killed in the doorway: at most {worst} dark plank cells in the body over 1 s; " +
                              $"{open} of {windowCells.Count} doorway layer cells open after it");
            return worst == 0 && open == windowCells.Count;
        }
        finally
        {
            CloseRigs(rig);
        }
    }
}
