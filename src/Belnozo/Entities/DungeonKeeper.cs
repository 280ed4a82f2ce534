/*
 * Keeps the state of one dungeon visit and applies it to the world and the entity manager. Enter,
 * BeginInstance, EnterMirror or RestoreFrom set Inside. After that, each Update wakes the rooms
 * players stand in, folds dead mobs and bosses into the site's SavedDungeon, runs boss fights that
 * wall off doorways with seal blocks, opens boss doors and steps the traps, in that fixed order.
 * Every sealed cell remembers the block it replaced, so ending a fight, leaving and saving can put
 * it back. Party mode keeps checkpoints and cooldowns per member and scales spawns and bosses by
 * head count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// Runs the dungeon a player is inside: wakes each room as it is entered,
/// stands up the bosses and spawner mobs its blueprint names, seals a boss's
/// room while the fight runs, and keeps count of cleared rooms, felled bosses,
/// opened chests and doors, checkpoints, resource pits and traps. Everything
/// the designer decided - which mob, where, what it drops - lives in the
/// blueprint and is followed here; this class only reads it and keeps count.
///
/// A dungeon left with bosses still standing is forgotten on the way out; the
/// rest is kept and written to the save.
///
/// In a party instance the same keeper scales spawns and bosses to the head
/// count and keeps checkpoints per member.
/// </summary>
public sealed class DungeonKeeper(VoxelWorld world, EntityManager entities, ItemDatabase items, MobDatabase mobs, int seed)
{
    /// <summary>
    /// Seeded from the constructor's seed. With the same seed and the same sequence of calls, the
    /// scatter of spawned mobs, the chest loot rolls and each member's boss loot come out the same.
    /// </summary>
    private readonly System.Random _random = new(seed ^ 213);

    /// <summary>
    /// Keyed by the site's (SiteX, SiteZ). Memory replaces a record whose blueprint id differs from
    /// the dungeon now at that site, so a site carries only one dungeon's progress. Entries are
    /// removed when a dungeon is left with bosses standing, and when the mirror enters or leaves.
    /// </summary>
    private readonly Dictionary<(int, int), SavedDungeon> _memory = [];
    /// <summary>
    /// Rooms woken on this visit. WakeRoom's Add doubles as its guard, so a room spawns once.
    /// Removing a room from this set (unwon fight, ResetRoom, quiet room re-armed) is what lets it
    /// wake again the next time a player stands inside it.
    /// </summary>
    private readonly HashSet<int> _populated = [];
    /// <summary>
    /// Spawner mobs per woken room. SettleRooms drops a room from here once none of its mobs is
    /// alive, and that is the moment the room counts as cleared.
    /// </summary>
    private readonly Dictionary<int, List<Mob>> _roomMobs = [];
    /// <summary>
    /// Each standing boss with its room and its index in the blueprint's boss list. FelledBosses
    /// stores that index per boss, while KilledBosses stores the room only once every boss of that
    /// room is down.
    /// </summary>
    private readonly List<(Mob Mob, int Room, int Index)> _bossMobs = [];
    /// <summary>
    /// The solo respawn point, and the fallback for a party member who has no checkpoint of their
    /// own.
    /// </summary>
    private Vector3 _checkpoint;
    /// <summary>
    /// The solo reset-basin cooldown in seconds. It is counted down at the start of every Update,
    /// even while the keeper is outside a dungeon.
    /// </summary>
    private float _basinCooldown;

    /// <summary>
    /// A fight's first seal waits up to this long for bodies to leave its doorways. After that,
    /// blockers are nudged and the clear slabs shut.
    /// </summary>
    internal const float ArmGraceSeconds = 0.5f;
    /// <summary>
    /// A fight ends unwon once no living player has stood in its fight box for this long since it
    /// was last held. At 60 frames a second that is about 15 empty frames in a row.
    /// </summary>
    internal const float EmptyGraceSeconds = 0.25f;
    /// <summary>
    /// Padding added around a body's box when testing contact with a slab, so a body that only
    /// grazes a doorway still counts as in it.
    /// </summary>
    private const float TouchMargin = 0.05f;
    /// <summary>
    /// The gap left between a nudged body and the slab it was moved off, so the moved body no
    /// longer touches that slab.
    /// </summary>
    private const float NudgeMargin = 0.1f;

    /// <summary>
    /// Running boss fights, keyed by the boss room. A fight exists from the moment its boss wakes
    /// until EndFight, whether or not any doorway has shut yet.
    /// </summary>
    private readonly Dictionary<int, BossFight> _fights = [];
    /// <summary>
    /// Every world cell currently walled off, keyed by its coordinates. A cell can be held by more
    /// than one fight at once through a shared doorway. It is written back only when its last
    /// holder lets go.
    /// </summary>
    private readonly Dictionary<(int, int, int), SealCell> _seals = [];
    /// <summary>
    /// Floor hatches left shut after their fight ended because a player stood on them. ReleaseStood
    /// opens each one once nobody is over it.
    /// </summary>
    private readonly List<HatchHold> _holds = [];
    /// <summary>
    /// The room a restored save stood in. It is marked as populated without spawning, so loading
    /// does not drop mobs around the player. RearmQuietRoom clears the mark once everyone is out of
    /// that room.
    /// </summary>
    private int? _quietRoom;
    /// <summary>
    /// A one-slot list reused by the single-player overloads, so they can call the list versions
    /// without allocating a new list every frame.
    /// </summary>
    private readonly Player[] _solo = new Player[1];
    /// <summary>
    /// Set after a solo death, so WakeRoom keeps cleared rooms cleared even when the blueprint
    /// repopulates on re-entry. Entering a dungeon resets it to false.
    /// </summary>
    private bool _deathKeepsCleared;
    /// <summary>
    /// The room whose pre-boss checkpoint the solo player reached. Party members each have their
    /// own entry in _checkpointRooms, keyed by reference so that Player's own equality plays no
    /// part.
    /// </summary>
    private int? _checkpointRoom;
    private readonly Dictionary<Player, int> _checkpointRooms = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Rooms that hold at least one living player on the current tick. Update rebuilds it, and
    /// HuntWhereStood reads it.
    /// </summary>
    private readonly HashSet<int> _occupied = [];

    /// <summary>
    /// The amount every pit gives each time it is worked, whatever its kind.
    /// </summary>
    public const int PitYield = 3;
    /// <summary>
    /// The horizontal reach from a player to a pit's position. PitWithin widens it by its slack.
    /// </summary>
    public const float PitReach = 3.4f;

    /// <summary>
    /// Caches for VisibleProps. _propsFor is the dungeon _propsCache was read from, and
    /// _visibleOpenCount is the (opened chests, worked pits) pair the visible list was built for.
    /// The pair (-1, -1) matches no real count, so it forces a rebuild.
    /// </summary>
    private DungeonFeature _propsFor;
    private List<DungeonFeature.DungeonProp> _propsCache;
    private List<(string AssetId, Vector3 At, bool Spent, int Rotation)> _visibleCache;
    private (int, int) _visibleOpenCount = (-1, -1);
    /// <summary>
    /// Refilled together with the visible list, holding each unspent chest and pit and the height
    /// of its art. LootSpots hands it out.
    /// </summary>
    private readonly List<(Vector3, float)> _lootCache = [];

    /// <summary>
    /// Each extra member adds 65% of a spawner's base count, and ScaledCount rounds up. With a base
    /// of 4 and three members: (4 × 230 + 99) / 100 = 10 mobs.
    /// </summary>
    public const int PercentMoreMobsPerMember = 65;
    /// <summary>
    /// Boss health and damage grow linearly with each extra member. With four members, health
    /// scales by 1.15 and damage by 1.3.
    /// </summary>
    public const float BossHealthPerMember = 0.05f;
    public const float BossDamagePerMember = 0.1f;

    /// <summary>
    /// The party list from the latest party tick. It starts empty and goes back to empty on Close.
    /// </summary>
    private IReadOnlyList<Player> _members = NoPlayers;
    /// <summary>
    /// The sum of party-tick dt. Per-member basin cooldowns are deadlines measured on this clock.
    /// </summary>
    private float _partyClock;
    /// <summary>
    /// How many mobs each (room, spawner index) has put down. TopUpRooms compares against it when
    /// the party grows, and ForgetSpawned drops a room's entries before the room respawns.
    /// </summary>
    private readonly Dictionary<(int, int), int> _spawned = [];
    private readonly Dictionary<Player, Vector3> _checkpoints = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Player, float> _basinUntil = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The resolved mob kind and blueprint per spawner index, cached for party mode. Failed lookups
    /// are cached too, stored as null.
    /// </summary>
    private readonly Dictionary<int, (MobKind kind, MobBlueprint print)> _spawnerKinds = [];
    /// <summary>
    /// The head count each party boss was scaled for, read by HeadsCountedFor.
    /// </summary>
    private readonly Dictionary<Mob, int> _bossHeads = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The last fight state reported through FightChanged, so the event fires only when the state
    /// changes.
    /// </summary>
    private bool _fightWasLive;

    /// <summary>
    /// Seconds of trap ticking since entering. It is the trap clock when none is supplied, and the
    /// time base for trap latches and their purge.
    /// </summary>
    private double _trapSeconds;
    /// <summary>
    /// Built lazily by the Traps property and rebuilt when the inside dungeon changes.
    /// </summary>
    private DungeonTraps _traps;
    /// <summary>
    /// A trap is simulated only while some living player is within this distance of its sweep box.
    /// </summary>
    public const float ReachVoxels = 24f;
    /// <summary>
    /// The target length of one trap sub-step. A frame's dt is cut into ceil(dt / 0.02) steps,
    /// clamped to 1..10, so a 0.05-second frame gives 3 steps.
    /// </summary>
    public const float TrapStepSeconds = 0.02f;
    public const float GeyserTossUp = 9f;
    public const float GeyserTossOut = 4f;
    public const float GeyserBurnSeconds = 0.4f;
    public const float AxeThrow = 16f;
    public const float AxeLift = 6f;
    /// <summary>
    /// How long an axe waits before it can throw the same body again.
    /// </summary>
    public const float AxeLatchSeconds = 0.8f;
    public const float CrusherThrow = 20f;
    public const float CrusherLift = 7f;
    public const float CrushSeconds = 0.5f;
    public const float CrushScale = 1.5f;
    /// <summary>
    /// Contact state per trap and per body, keyed by the trap and the player or mob object itself.
    /// Entries not touched for 10 seconds are purged.
    /// </summary>
    private readonly Dictionary<(PlacedTrap, object), TrapLatch> _trapLatches = [];
    private double _trapPurgeAt;

    /// <summary>The dungeon the keeper is in, or <c>null</c> outside.</summary>
    public DungeonFeature Inside { get; private set; }

    /// <summary>
    /// The game's reason for refusing a save while someone is inside a dungeon
    /// outside the mirror.
    /// </summary>
    public const string SavingDisabled = "SAVING DISABLED";

    /// <summary>The game's reason, or <c>null</c> when saving is allowed.</summary>
    public string SaveRefusal => Inside != null && !Mirror ? SavingDisabled : null;

    /// <summary>Settles a player who has wandered out, then gives the reason a save is refused, if any.</summary>
    public string RefuseSave(Player player)
    {
        // Settling first clears Inside for a player who walked out of the dungeon's bounds without
        // using the door. The refusal below then no longer applies to them.
        SettleIfLeft(player);
        return SaveRefusal;
    }

    /// <summary>Whether a boss is standing here or, relayed, somewhere else.</summary>
    public bool BossActive => RemoteBossActive || _bossMobs.Any(b => b.Mob.IsAlive);

    /// <summary>Whether every doorway of a boss's room is sealed.</summary>
    public bool IsSealed(int room) =>
        _fights.TryGetValue(room, out BossFight fight) && fight.Slabs.Count > 0 && fight.Sealed.Count == fight.Slabs.Count;

    /// <summary>
    /// Includes hatch cells kept shut after their fight ended, not only cells held by running
    /// fights.
    /// </summary>
    internal IReadOnlyCollection<(int, int, int)> HeldCells => _seals.Keys;

    /// <summary>
    /// True once the player's first clear spot inside the fight room has been recorded. The reset
    /// basin can send them back to that spot.
    /// </summary>
    internal bool EntryRecorded(int room, Player player) =>
        _fights.TryGetValue(room, out BossFight fight) && fight.Entry.ContainsKey(player);

    public event Action<string> Announce;
    public event Action<string> Card;
    public event Action<DungeonBlueprint, DungeonBoss, Player> BossFelled;
    public event Action<DungeonBlueprint, Player> Completed;
    public event Action<DungeonFeature> Entering;

    /// <summary>Everything remembered about the dungeons visited.</summary>
    public IEnumerable<SavedDungeon> Memories => _memory.Values;

    /// <summary>A dungeon is done when every boss is down, or, without bosses, when every spawner's room is cleared.</summary>
    public static bool IsComplete(DungeonBlueprint dungeon, SavedDungeon memory)
    {
        // With bosses, only the bosses count: every boss room must be in KilledBosses. Without
        // bosses, every spawner room must be cleared, so a blueprint with neither is never
        // complete. Example: spawners in rooms 2 and 3 with ClearedRooms {2} gives false until
        // room 3 clears.
        if (dungeon.Bosses.Count > 0) return dungeon.Bosses.All(b => memory.KilledBosses.Contains(b.Room));
        return dungeon.Spawners.Count > 0 && dungeon.Spawners.All(s => memory.ClearedRooms.Contains(s.Room));
    }

    /// <summary>
    /// Fetches or creates the record for the site. An existing record whose dungeon id differs,
    /// compared ignoring case, is replaced by a fresh one, so progress from another blueprint at
    /// the same site is dropped.
    /// </summary>
    private SavedDungeon Memory(DungeonFeature feature)
    {
        if (!_memory.TryGetValue((feature.SiteX, feature.SiteZ), out SavedDungeon mem)
            || !string.Equals(mem.Dungeon, feature.Blueprint.Id, StringComparison.OrdinalIgnoreCase))
        {
            mem = new SavedDungeon { X = feature.SiteX, Z = feature.SiteZ, Dungeon = feature.Blueprint.Id };
            _memory[(feature.SiteX, feature.SiteZ)] = mem;
        }
        return mem;
    }

    /// <summary>The dungeon whose entrance a position stands at, or <c>null</c>.</summary>
    public DungeonFeature EntranceNear(Vector3 position) => EntranceAt(world, position);

    /// <summary>
    /// Returns the first non-copy dungeon near the position whose entrance stand is within reach
    /// horizontally and less than 6 voxels above or below. The default reach of 4.5 is compared
    /// squared, as 20.25. The order follows the feature collection.
    /// </summary>
    public static DungeonFeature EntranceAt(VoxelWorld world, Vector3 position, float reach = 4.5f)
    {
        foreach (DungeonFeature feature in NearbyIn(world, position))
        {
            Vector3Int stand = feature.EntranceStand;
            float dx = position.X - stand.X;
            float dy = position.Y - stand.Y;
            float dz = position.Z - stand.Z;
            if (dx * dx + dz * dz <= reach * reach && MathF.Abs(dy) < 6f) return feature;
        }
        return null;
    }

    private List<DungeonFeature> Nearby(Vector3 position) => NearbyIn(world, position);

    /// <summary>
    /// Collects the features in a 128-voxel square centred on the truncated position and keeps the
    /// dungeons that are not copies.
    /// </summary>
    private static List<DungeonFeature> NearbyIn(VoxelWorld world, Vector3 position)
    {
        List<WorldFeature> found = [];
        int x = (int)position.X;
        int z = (int)position.Z;
        world.Generator.Features.Collect(new RectI(x - 64, z - 64, x + 64, z + 64), found);
        return found.OfType<DungeonFeature>().Where(f => !f.IsCopy).ToList();
    }

    /// <summary>Walks a player into a dungeon's antechamber, settling any dungeon they were in first.</summary>
    public void Enter(DungeonFeature feature, Player player)
    {
        // Clears the death flag and the solo checkpoint room before anything else, so neither
        // carries over from a previous visit or dungeon.
        _deathKeepsCleared = false;
        _checkpointRoom = null;
        // Raised only when coming in from outside, not when switching straight from one dungeon to
        // another.
        if (Inside == null) Entering?.Invoke(feature);
        DungeonFeature previous = Inside;
        // Settling the previous dungeon ends its fights, forgets it if bosses still stand, and
        // dismisses its mobs. It also switches wild spawns back on, which is why suppression is
        // set again after it.
        if (previous != null) SettleLeaving(previous);
        Inside = feature;
        entities.SuppressWildSpawns = true;
        _populated.Clear();
        _roomMobs.Clear();
        _bossMobs.Clear();
        _quietRoom = null;
        _trapSeconds = 0;
        _trapLatches.Clear();
        // The lock reads Inside each time it is asked, so after leaving it answers false without
        // having to be detached.
        entities.LockedCell = (x, y, z) =>
        {
            DungeonFeature d = Inside;
            return d != null && d.InDoorway(x, y, z);
        };
        Vector3Int anchor = feature.AntechamberAnchor;
        _checkpoint = new Vector3(anchor.X + 0.5f, anchor.Y + 0.5f, anchor.Z + 0.5f);
        player.TeleportTo(_checkpoint);
        // Doors opened on earlier visits are written as air again, since the world's blocks for
        // them may be back in place.
        ApplyRememberedDoors(feature);
        Announce?.Invoke(feature.Blueprint.Name.ToUpperInvariant());
        Ding("door_open", 0.8f);
    }

    /// <summary>The block light to use: the inside dungeon's theme, or the configured one.</summary>
    public static Vector3 BlockLightFor(DungeonKeeper keeper, Vector3 configured) =>
        DungeonTheme.BlockLight(keeper?.Inside?.Theme, configured);

    /// <summary>Walks a player out to the entrance.</summary>
    public void Leave(Player player)
    {
        DungeonFeature feature = Inside;
        if (feature == null) return;
        // The player is moved out before settling, so the settle's dismissals happen with nobody
        // inside.
        Vector3Int stand = feature.EntranceStand;
        player.TeleportTo(new Vector3(stand.X + 0.5f, stand.Y + 0.5f, stand.Z + 0.5f));
        SettleLeaving(feature);
        Inside = null;
        Ding("door_close", 0.8f);
    }

    private bool BossesCleared(DungeonFeature feature)
    {
        // A dungeon without bosses counts as cleared here, so leaving it keeps its memory.
        if (feature.Blueprint.Bosses.Count == 0) return true;
        SavedDungeon mem = Memory(feature);
        return feature.Blueprint.Bosses.All(b => mem.KilledBosses.Contains(b.Room));
    }

    private void SettleLeaving(DungeonFeature feature)
    {
        // The release is forced, so no hatch is held for anyone and no door sounds play. Every
        // seal cell is written back.
        EndAllFights(feature, forced: true);
        _checkpointRoom = null;
        // Progress in a dungeon left with a boss still standing is thrown away, and the next visit
        // starts fresh.
        if (!BossesCleared(feature)) _memory.Remove((feature.SiteX, feature.SiteZ));
        entities.SuppressWildSpawns = false;
        DismissSpawned();
    }

    /// <summary>
    /// Where a fallen player wakes: before the boss they reached, or the
    /// antechamber. Every fight ends and the rooms wake again, but what was
    /// cleared stays cleared.
    /// </summary>
    public Vector3? RespawnAnchor()
    {
        // Acts only inside a dungeon. Ending the fights and clearing the populated set makes each
        // room spawn again when next entered. The death flag stops rooms already cleared from
        // being repopulated by an onReEntry blueprint.
        DungeonFeature feature = Inside;
        if (feature == null) return null;
        EndAllFights(feature, forced: true);
        _populated.Clear();
        _roomMobs.Clear();
        _bossMobs.Clear();
        _quietRoom = null;
        _deathKeepsCleared = true;
        // A reached pre-boss checkpoint wins over the antechamber. Either way, the result also
        // becomes the new _checkpoint.
        if (WakeBeforeBoss(feature, _checkpointRoom) is Vector3 wake) return _checkpoint = wake;
        Vector3Int anchor = feature.AntechamberAnchor;
        _checkpoint = new Vector3(anchor.X + 0.5f, anchor.Y + 0.5f, anchor.Z + 0.5f);
        return _checkpoint;
    }

    /// <summary>Aggressive mobs and bosses hunt only while someone stands in their room.</summary>
    private void HuntWhereStood()
    {
        // Only aggressive mobs have Hunts switched; all others keep the value they had. Bosses
        // hunt while their room is occupied, whatever their temper.
        foreach ((int room, List<Mob> roster) in _roomMobs)
        {
            bool occupied = _occupied.Contains(room);
            foreach (Mob mob in roster)
                if (mob.IsAlive && mob.Kind.Temper == MobTemper.Aggressive) mob.Hunts = occupied;
        }
        foreach ((Mob boss, int room, _) in _bossMobs)
            if (boss.IsAlive) boss.Hunts = _occupied.Contains(room);
    }

    private void ReachCheckpoint(DungeonFeature feature, int room, Player player)
    {
        // Needs a blueprint that respawns before bosses and a checkpoint entry for the room stood
        // in. The entry's own room is what gets stored. The announcement plays only when that
        // stored room changes, so it does not repeat every tick.
        if (!DungeonFeature.RespawnsBeforeBoss(feature.Blueprint) || !feature.Checkpoints.TryGetValue(room, out (int Room, Vector3 At) point)) return;
        if (PartyMode)
        {
            if (_checkpointRooms.TryGetValue(player, out int held) && held == point.Room) return;
            _checkpointRooms[player] = point.Room;
        }
        else
        {
            if (_checkpointRoom == point.Room) return;
            _checkpointRoom = point.Room;
        }
        SayTo(player, "CHECKPOINT REACHED");
        DingTo(player, "ui_confirm", 0.6f);
    }

    /// <summary>
    /// Gives the checkpoint position for a reached room. It returns null when no room was reached,
    /// when the blueprint does not respawn before bosses, or when the room has no checkpoint.
    /// </summary>
    private static Vector3? WakeBeforeBoss(DungeonFeature feature, int? room)
    {
        if (room is int reached && DungeonFeature.RespawnsBeforeBoss(feature.Blueprint)
            && feature.Checkpoints.TryGetValue(reached, out (int Room, Vector3 At) point))
            return point.At;
        return null;
    }

    internal int? CheckpointRoomOf(Player player)
    {
        // In solo mode the player is ignored and the shared value is returned.
        if (!PartyMode) return _checkpointRoom;
        return _checkpointRooms.TryGetValue(player, out int room) ? room : null;
    }

    /// <summary>Puts a player at the last boss's door, with its checkpoint already reached.</summary>
    public bool StartAtBoss(Player player)
    {
        // Only the last boss in the blueprint's list is used. Its 'before' entry, when there is
        // one, becomes the player's checkpoint room, so a death wakes them at that boss's door
        // rather than at the antechamber.
        DungeonFeature feature = Inside;
        if (feature == null || feature.Blueprint.Bosses.Count == 0) return false;
        int room = feature.Blueprint.Bosses[^1].Room;
        if (feature.BossDoorStand(room) is not Vector3 stand) return false;
        if (feature.BeforeBoss(room) is { } before)
        {
            if (PartyMode) _checkpointRooms[player] = before.Item1;
            else _checkpointRoom = before.Item1;
        }
        Place(player, stand);
        return true;
    }

    /// <summary>
    /// Dismisses every living spawner mob and boss this keeper stood up, and forgets all rooms as
    /// woken. Dead ones are left to the entity manager.
    /// </summary>
    private void DismissSpawned()
    {
        foreach (List<Mob> roster in _roomMobs.Values)
            foreach (Mob mob in roster.Where(m => m.IsAlive)) entities.Dismiss(mob);
        foreach ((Mob boss, _, _) in _bossMobs.Where(b => b.Mob.IsAlive)) entities.Dismiss(boss);
        _roomMobs.Clear();
        _bossMobs.Clear();
        _populated.Clear();
        _quietRoom = null;
    }

    public void Update(float dt, Player player)
    {
        // Reuses the one-slot array, so the list overload sees the same shape of input in solo and
        // party play.
        _solo[0] = player;
        Update(dt, _solo);
    }

    public void Update(float dt, IReadOnlyList<Player> players)
    {
        // The cooldown ticks even outside a dungeon.
        _basinCooldown = MathF.Max(0f, _basinCooldown - dt);
        DungeonFeature feature = Inside;
        if (feature == null) return;
        // A solo keeper settles as soon as every player is outside the bounds and then stops for
        // the tick. A party instance stays up until Close.
        if (!PartyMode && SettleIfLeft(players)) return;
        SavedDungeon mem = Memory(feature);
        // A party tick records the member list first, because waking rooms and scaling both read
        // it.
        if (PartyMode) BeginPartyTick(dt, feature, players);
        // The quiet room is re-armed and stood-on hatches are released before rooms wake, so both
        // see this tick's positions.
        RearmQuietRoom(feature, players);
        ReleaseStood(players);
        // Rebuilt from scratch each tick, before HuntWhereStood reads it.
        _occupied.Clear();
        foreach (Player player in players)
        {
            if (!player.IsAlive) continue;
            int room = feature.RoomAtWorld(player.Position.X, player.Position.Y, player.Position.Z);
            // A result of -1 means the player stands in no room. Such a player wakes nothing and
            // occupies nothing.
            if (room < 0) continue;
            WakeRoom(feature, mem, room, player);
            TouchMarkers(feature, room, player);
            ReachCheckpoint(feature, room, player);
            _occupied.Add(room);
        }
        HuntWhereStood();
        // Rooms and bosses settle before fights, so a boss killed this tick is already in
        // KilledBosses when SettleFights decides whether its fight was won. Boss doors open only
        // after rooms have been counted clear.
        SettleRooms(feature, mem, players);
        SettleFights(dt, feature, mem, players);
        OpenReadyBossDoors(feature, mem);
        TickTraps(dt, players);
    }

    public bool SettleIfLeft(Player player)
    {
        _solo[0] = player;
        return SettleIfLeft(_solo);
    }

    /// <summary>Everyone has walked out of the dungeon's bounds: settle it as if they had left by the door.</summary>
    public bool SettleIfLeft(IReadOnlyList<Player> players)
    {
        DungeonFeature feature = Inside;
        // With an empty list, All is true, so the dungeon is settled. The bounds test passes a
        // margin argument of 6.
        if (feature == null || !players.All(p => OutsideBounds(feature, p.Position))) return false;
        SettleLeaving(feature);
        Inside = null;
        return true;
    }

    private static bool OutsideBounds(DungeonFeature feature, Vector3 position) =>
        !feature.Holds(position.X, position.Y, position.Z, 6);

    private void WakeRoom(DungeonFeature feature, SavedDungeon mem, int room, Player player)
    {
        // The room was already woken on this visit, so there is nothing to do.
        if (!_populated.Add(room)) return;

        bool wasCleared = mem.ClearedRooms.Contains(room);
        // A cleared room stays cleared in party mode, after a death, or when the blueprint's
        // Repopulate is anything other than onReEntry (ignoring case). Otherwise the mark is
        // removed and the room must be cleared again, as on a solo re-entry into an onReEntry
        // dungeon.
        bool staysCleared = wasCleared
            && (PartyMode || _deathKeepsCleared || !string.Equals(feature.Blueprint.Repopulate, "onReEntry", StringComparison.OrdinalIgnoreCase));
        if (wasCleared && !staysCleared) mem.ClearedRooms.Remove(room);

        DungeonRoomBlueprint blueprint = feature.Layout.Rooms[room].Room;
        // The boss stands on the room's first bossAnchor marker. Lacking one, it stands at the
        // interior's centre, one block up.
        RoomMarker anchorMarker = blueprint.MarkersOf("bossAnchor").FirstOrDefault()
            ?? new RoomMarker { X = blueprint.InteriorX / 2, Y = 1, Z = blueprint.InteriorZ / 2 };
        Vector3Int anchorCell = feature.MarkerWorld(room, anchorMarker);
        // The anchor is centred in the cell horizontally but sits on the cell's floor vertically.
        Vector3 anchor = new(anchorCell.X + 0.5f, anchorCell.Y, anchorCell.Z + 0.5f);

        List<Mob> bosses = [];
        for (int index = 0; index < feature.Blueprint.Bosses.Count; index++)
        {
            DungeonBoss boss = feature.Blueprint.Bosses[index];
            // Bosses whose room is already in KilledBosses never come back.
            if (boss.Room != room || mem.KilledBosses.Contains(room)) continue;
            // The override is cloned so that filling in SizeMultiplier does not write into the
            // blueprint.
            MobStatOverride overlay = boss.Override.Clone();
            overlay.SizeMultiplier ??= boss.SizeMultiplier;
            MobKind kind = ResolveMob(boss.Mob, overlay, out MobBlueprint print);
            // An unresolvable reference, or a world boss, yields no kind, and the boss is skipped.
            if (kind is null) continue;
            MobKind sized = MobKind.PersonSized(kind, overlay.SizeMultiplier ?? boss.SizeMultiplier);
            Mob mob = entities.SpawnAt(sized, anchor, feature.Tier, true, feature.MobScales);
            mob.LootTable = boss.Loot.Count > 0 ? boss.Loot : null;
            mob.KinPrint = print;
            mob.IsBoss = true;
            if (print != null) entities.ApplyDesign(mob, print);
            // A boss already felled, with its index in FelledBosses, while the room's other bosses
            // lived is marked Reaped.
            if (mem.FelledBosses.Contains(index)) mob.Reaped = true;
            foreach (string ability in boss.Abilities) mob.Abilities.Add(ability);
            foreach ((string name, AbilityTuning tuning) in boss.AbilityTuning) mob.BossTuning[name] = tuning;
            boss.ArmTheGunslinger(mob);
            // In a party, the boss's stats scale to the head count and its loot table is emptied.
            // PayTheBoss pays the loot per member instead.
            if (PartyMode) PrepareBossForParty(mob);
            _bossMobs.Add((mob, room, index));
            bosses.Add(mob);
            Announce?.Invoke(sized.Name.ToUpperInvariant());
            DingAt(sized.Voice, mob.Position, 1f, 0.05f);
        }

        BossFight fight = null;
        if (bosses.Count > 0)
        {
            // A fight starts only when a boss stood up in this room. Its slabs are the doorways
            // the fight may seal.
            fight = new BossFight { Room = room, Anchor = anchor, Bosses = bosses, Slabs = feature.SealSlabsOf(room) };
            _fights[room] = fight;
            // Members standing elsewhere are brought into the room beside the one who woke the
            // boss.
            if (PartyMode) PullTheParty(feature, room, player);
        }
        // Bosses still wake in a cleared room, but its spawners do not.
        if (staysCleared) return;

        List<RoomMarker> spawnerMarkers = blueprint.MarkersOf("spawner").ToList();
        List<Mob> roster = [];
        // A room about to respawn forgets its old tallies, so TopUpRooms counts from this spawn.
        if (PartyMode) ForgetSpawned(room);
        for (int index = 0; index < feature.Blueprint.Spawners.Count; index++)
        {
            DungeonSpawner spawner = feature.Blueprint.Spawners[index];
            // spawner.Marker indexes only the room's spawner markers, not all of its markers. An
            // index out of range skips the spawner.
            if (spawner.Room != room || spawner.Marker < 0 || spawner.Marker >= spawnerMarkers.Count) continue;
            // A spawner marked never does not refill a room that had been cleared before.
            if (wasCleared && string.Equals(spawner.Respawn, "never", StringComparison.OrdinalIgnoreCase)) continue;
            MobBlueprint print;
            MobKind kind = PartyMode ? ResolveSpawner(index, spawner, out print) : ResolveMob(spawner.Mob, spawner.Override, out print);
            if (kind is null) continue;
            Vector3Int at = feature.MarkerWorld(room, spawnerMarkers[spawner.Marker]);
            int count = System.Math.Clamp(spawner.Count, 1, 8);
            // The scaled count is stored per (room, spawner) for TopUpRooms. Example: Count 2 with
            // two members gives (2 × 165 + 99) / 100 = 4.
            if (PartyMode) _spawned[(room, index)] = count = ScaledCount(count, _members.Count);
            for (int i = 0; i < count; i++) roster.Add(StandOne(feature, kind, print, spawner, at));
        }

        // The fight's roster lets EndFight dismiss summons raised by the room's ordinary mobs as
        // well as those raised by its bosses.
        fight?.Roster.AddRange(roster);
        if (roster.Count > 0)
        {
            _roomMobs[room] = roster;
            return;
        }
        // A room that spawned nothing counts as cleared at once, unless one of its bosses still
        // lives. Such a room is not announced as cleared.
        if (!BossAliveIn(room) && !mem.ClearedRooms.Contains(room)) mem.ClearedRooms.Add(room);
    }

    private bool BossAliveIn(int room) => _bossMobs.Any(b => b.Room == room && b.Mob.IsAlive);

    private void TouchMarkers(DungeonFeature feature, int room, Player player)
    {
        // Marker kinds are compared in lower case. Distances are measured from the cell's centre
        // horizontally and from its floor vertically.
        foreach (RoomMarker marker in feature.Layout.Rooms[room].Room.Markers)
        {
            Vector3Int cell = feature.MarkerWorld(room, marker);
            float dx = player.Position.X - (cell.X + 0.5f);
            float dy = player.Position.Y - cell.Y;
            float dz = player.Position.Z - (cell.Z + 0.5f);
            switch (marker.Kind.ToLowerInvariant())
            {
                case "checkpoint":
                    // A checkpoint takes effect within 1.5 voxels horizontally (2.25 squared) and
                    // less than 2 voxels vertically.
                    if (dx * dx + dz * dz > 2.25f || MathF.Abs(dy) >= 2f) break;
                    Vector3 spot = new(cell.X + 0.5f, cell.Y + 0.5f, cell.Z + 0.5f);
                    // A spot within about 0.32 of the current checkpoint (0.1 squared) is already
                    // set, so standing on it does not play the sound again each tick.
                    if (Vector3.DistanceSquared(spot, CheckpointOf(player)) <= 0.1f) break;
                    SetCheckpoint(player, spot);
                    DingTo(player, "ui_click", 0.5f);
                    break;

                case "resetbasin":
                    // The basin works within 3 voxels horizontally (9 squared), from 1.5 below to
                    // 2 above, and only once its cooldown has run out.
                    if (!BasinReady(player) || dx * dx + dz * dz > 9f || dy <= -1.5f || dy >= 2f) break;
                    ArmBasin(player);
                    Vector3 back = CheckpointOf(player);
                    // A checkpoint outside a running fight would let the basin carry the player out of it.
                    if (_fights.TryGetValue(room, out BossFight fight) && !feature.InFightBox(room, back.X, back.Y, back.Z)
                        && fight.Entry.TryGetValue(player, out Vector3 entry))
                        back = entry;
                    Place(player, back);
                    DingTo(player, "ui_deny", 0.6f);
                    break;
            }
        }
    }

    private void SettleRooms(DungeonFeature feature, SavedDungeon mem, IReadOnlyList<Player> players)
    {
        // Completion is read both before and after settling, so Completed fires only on the tick
        // the dungeon becomes complete.
        bool wasComplete = IsComplete(feature.Blueprint, mem);
        IReadOnlyList<Player> credited = players;

        foreach ((int room, List<Mob> roster) in _roomMobs.ToList())
        {
            // Mobs the entity manager no longer knows are dropped from the roster. A roster with
            // no living mob left clears the room.
            roster.RemoveAll(m => !entities.Mobs.Contains(m));
            if (roster.Any(m => m.IsAlive)) continue;
            _roomMobs.Remove(room);
            // A room already cleared is not announced again.
            if (mem.ClearedRooms.Contains(room)) continue;
            mem.ClearedRooms.Add(room);
            Announce?.Invoke("ROOM CLEARED");
            Ding("level_up", 0.5f);
        }

        // Walked backwards so that RemoveAt does not skip entries.
        for (int i = _bossMobs.Count - 1; i >= 0; i--)
        {
            (Mob boss, int room, int index) = _bossMobs[i];
            // Bosses that are still alive and still present are left standing.
            if (boss.IsAlive && entities.Mobs.Contains(boss)) continue;
            _bossMobs.RemoveAt(i);
            _fights.TryGetValue(room, out BossFight fight);
            // A boss removed while alive, whether dismissed or lost, marks its fight as vanished.
            // The room is then not recorded as killed.
            if (boss.IsAlive)
            {
                // Gone without dying: the fight ends unwon.
                if (fight != null) fight.Vanished = true;
                continue;
            }
            // In a party, loot is paid before the index is recorded, so each boss pays out once.
            if (PartyMode && !mem.FelledBosses.Contains(index)) PayTheBoss(feature, room, index, boss, players);
            if (!mem.FelledBosses.Contains(index)) mem.FelledBosses.Add(index);
            // The room counts as killed only when no other boss of that room remains in _bossMobs.
            if (_bossMobs.Any(b => b.Room == room)) continue;
            if (fight is { Vanished: true } || mem.KilledBosses.Contains(room)) continue;

            mem.KilledBosses.Add(room);
            if (!mem.ClearedRooms.Contains(room)) mem.ClearedRooms.Add(room);
            Card?.Invoke("BOSS FELLED");
            Announce?.Invoke("THE " + feature.Blueprint.Name.ToUpperInvariant() + " FALLS SILENT");
            if (IsComplete(feature.Blueprint, mem)) Ding("dungeon_done", 1f);
            else Ding("level_up", 0.9f);

            // Credit goes to the players inside the fight box, or to every player given if none
            // are inside. The last credited group is also the one that Completed reports.
            List<Player> present = [.. players.Where(p => feature.InFightBox(room, p.Position.X, p.Position.Y, p.Position.Z))];
            credited = present.Count > 0 ? present : players;
            Teach(feature, room, credited);
            foreach (DungeonBoss felled in feature.Blueprint.Bosses)
            {
                if (felled.Room != room) continue;
                foreach (Player member in credited) BossFelled?.Invoke(feature.Blueprint, felled, member);
            }
        }

        if (!wasComplete && IsComplete(feature.Blueprint, mem))
            foreach (Player member in credited) Completed?.Invoke(feature.Blueprint, member);
    }

    private void Teach(DungeonFeature feature, int room, IEnumerable<Player> taught)
    {
        // Only the room's first boss is read for Teaches, and a blank value teaches nothing.
        DungeonBoss boss = feature.Blueprint.Bosses.FirstOrDefault(b => b.Room == room);
        if (boss == null) return;
        string ability = boss.Teaches;
        if (string.IsNullOrEmpty(ability)) return;
        string name = AbilityTiers.NameOf(ability);
        foreach (Player player in taught)
        {
            // Nothing means the ability was already known, and Raised means it went up to tier 1.
            // Any other result is reported as newly learned.
            switch (player.TeachAbility(ability, 1))
            {
                case Player.AbilityLesson.Nothing:
                    SayTo(player, "YOU ALREADY KNEW " + name + " - OFFER A RELIC AT AN ALTAR TO RAISE IT");
                    break;
                case Player.AbilityLesson.Raised:
                    CardTo(player, $"{name} TIER 1");
                    SayTo(player, $"{name} RAISED TO TIER 1");
                    DingTo(player, "ability_unlock", 1f);
                    break;
                default:
                    CardTo(player, "LEARNED " + name);
                    SayTo(player, "YOU HAVE LEARNED " + name);
                    DingTo(player, "ability_unlock", 1f);
                    break;
            }
        }
    }

    /// <summary>Once every spawner's room is cleared, the boss doors no lever holds grind open.</summary>
    private void OpenReadyBossDoors(DungeonFeature feature, SavedDungeon mem)
    {
        // When boss doors stand open from the start there is nothing to open. Otherwise, a single
        // uncleared spawner room keeps every boss door shut.
        if (DungeonFeature.BossDoorAlwaysOpen(feature.Blueprint)) return;
        foreach (DungeonSpawner spawner in feature.Blueprint.Spawners)
            if (!mem.ClearedRooms.Contains(spawner.Room)) return;
        foreach (DungeonBoss boss in feature.Blueprint.Bosses)
        {
            // The door key is the boss's room. Doors already opened, and doors a lever controls,
            // are skipped.
            if (mem.OpenedDoors.Contains(boss.Room) || feature.LeveredDoor(boss.Room)) continue;
            mem.OpenedDoors.Add(boss.Room);
            // The door counts as opened even when a seal holds its cells. The air then waits in
            // the seal's PriorOverride, and the grinding announcement is skipped.
            if (WriteDoorways(feature.DoorwayCellsInto(boss.Room), BlockType.Air)) continue;
            Announce?.Invoke("THE BOSS DOOR GRINDS OPEN");
            Ding("door_open", 1f);
        }
    }

    private void ApplyRememberedDoors(DungeonFeature feature)
    {
        // Each remembered door is written as air. Cells under a seal take the air when the seal is
        // released.
        foreach (int door in Memory(feature).OpenedDoors)
            WriteDoorways(feature.DoorwayCellsInto(door), BlockType.Air);
    }

    /// <summary>Writes doorway cells; a cell under a seal takes the block when the seal lifts. True when any cell was held.</summary>
    private bool WriteDoorways(IEnumerable<(int, int, int)> cells, BlockType block)
    {
        // Returns true when any cell was under a seal. The writes for all other cells go out in
        // one batch.
        bool held = false;
        List<(int, int, int, BlockType)> writes = [];
        foreach ((int x, int y, int z) in cells)
        {
            if (_seals.TryGetValue((x, y, z), out SealCell seal))
            {
                // Recording the block as the seal's prior override means both the seal's release
                // and a save see the door as open.
                seal.PriorOverride = block;
                held = true;
            }
            else writes.Add((x, y, z, block));
        }
        if (writes.Count > 0) world.SetBlocks(writes);
        return held;
    }

    private void SettleFights(float dt, DungeonFeature feature, SavedDungeon mem, IReadOnlyList<Player> players)
    {
        if (_fights.Count == 0) return;
        // Copied to a list because EndFight removes entries from _fights.
        foreach (BossFight fight in _fights.Values.ToList())
        {
            int room = fight.Room;
            // When no boss of the room is left standing, the fight ends. It counts as won only
            // when the room is in KilledBosses and no boss vanished.
            if (!_bossMobs.Any(b => b.Room == room))
            {
                EndFight(feature, fight, won: !fight.Vanished && mem.KilledBosses.Contains(room), forced: false, players);
                continue;
            }
            bool held = players.Any(p => p.IsAlive && feature.InFightBox(room, p.Position.X, p.Position.Y, p.Position.Z));
            // The empty time restarts whenever someone is inside and builds up with dt otherwise.
            // A vanished boss, or 0.25 seconds with nobody inside, ends the fight unwon.
            fight.Empty = held ? 0f : fight.Empty + dt;
            if (fight.Vanished || fight.Empty >= EmptyGraceSeconds)
            {
                EndFight(feature, fight, won: false, forced: false, players);
                continue;
            }
            Leash(feature, fight);
            RecordEntries(feature, fight, players);
            // Sealing is attempted only while someone is inside and some slab is still open.
            if (held && fight.Sealed.Count < fight.Slabs.Count) TrySeal(feature, fight, players, dt);
        }
    }

    /// <summary>A boss that wandered out of its fight is put back at its anchor.</summary>
    private void Leash(DungeonFeature feature, BossFight fight)
    {
        // Measured at the boss's feet. Only bosses still alive and still in the entity manager are
        // moved.
        foreach (Mob boss in fight.Bosses)
            if (boss.IsAlive && entities.Mobs.Contains(boss) && !feature.InFightBox(fight.Room, boss.Feet.X, boss.Feet.Y, boss.Feet.Z))
                boss.PlaceFeet(fight.Anchor);
    }

    /// <summary>Where each player first stood inside the fight's room, clear of its doorways.</summary>
    private static void RecordEntries(DungeonFeature feature, BossFight fight, IReadOnlyList<Player> players)
    {
        foreach (Player player in players)
        {
            // Only the first spot is kept; a player already recorded keeps theirs.
            if (!player.IsAlive || fight.Entry.ContainsKey(player)) continue;
            Vector3 at = player.Position;
            if (feature.RoomAtWorld(at.X, at.Y, at.Z) != fight.Room) continue;
            // Positions touching a doorway slab are skipped, so a player standing in the doorway
            // is recorded later, once fully inside.
            if (fight.Slabs.Any(s => Touches(s, at, Player.Width, Player.Height))) continue;
            fight.Entry[player] = at;
        }
    }

    private void TrySeal(DungeonFeature feature, BossFight fight, IReadOnlyList<Player> players, float dt)
    {
        // Armed builds up only on ticks with someone inside, since SettleFights calls this method
        // only then.
        fight.Armed += dt;
        List<int> open = [];
        for (int i = 0; i < fight.Slabs.Count; i++)
            if (!fight.Sealed.Contains(i)) open.Add(i);

        // The first slam waits a moment for anyone still in a doorway.
        if (fight.Sealed.Count == 0 && fight.Armed < ArmGraceSeconds && open.Any(s => Blocked(fight.Slabs[s], players))) return;
        // After the grace period, blocked slabs are cleared by nudging. Slabs still blocked
        // afterwards stay open and are retried next tick. Example: two slabs, one blocked, at 0.2
        // seconds means nothing seals; at 0.5 seconds the blocker is nudged and any clear slab
        // shuts.
        if (fight.Armed >= ArmGraceSeconds)
            foreach (int slab in open)
                if (Blocked(fight.Slabs[slab], players)) Nudge(feature, fight, fight.Slabs[slab], players);
        Seal(feature, fight, [.. open.Where(s => !Blocked(fight.Slabs[s], players))]);
    }

    private bool Blocked(DungeonFeature.SealSlab slab, IReadOnlyList<Player> players)
    {
        // Any living player in a slab blocks it.
        foreach (Player player in players)
            if (player.IsAlive && Touches(slab, player.Position, Player.Width, Player.Height)) return true;
        // Axis 1 slabs are floor hatches, and mobs do not hold those open.
        if (slab.Axis == 1) return false;
        foreach (Mob mob in entities.Mobs)
            if (mob.IsAlive && Touches(slab, mob.Feet, mob.Kind.Width, mob.Kind.Height)) return true;
        return false;
    }

    internal static bool Touches(DungeonFeature.SealSlab slab, Vector3 feet, float width, float height)
    {
        // Tests axis-aligned overlap between the body's box and the slab's cells. Slab bounds are
        // inclusive cell indices, hence the +1 on the far side, and the margin widens the body
        // sideways and above its head but not under its feet. Example: X0 = X1 = 10 with width 0.6
        // touches for feet X from 9.65 to just under 11.35.
        float half = width * 0.5f;
        return feet.X + half + TouchMargin >= slab.X0 && feet.X - half - TouchMargin < slab.X1 + 1
            && feet.Z + half + TouchMargin >= slab.Z0 && feet.Z - half - TouchMargin < slab.Z1 + 1
            && feet.Y + height + TouchMargin >= slab.Y0 && feet.Y < slab.Y1 + 1;
    }

    /// <summary>Moves whoever stands in a doorway off it, so it can seal.</summary>
    private void Nudge(DungeonFeature feature, BossFight fight, DungeonFeature.SealSlab slab, IReadOnlyList<Player> players)
    {
        // Every living player touching the slab is moved to the spot NudgeTarget picks.
        foreach (Player player in players)
        {
            if (!player.IsAlive || !Touches(slab, player.Position, Player.Width, Player.Height)) continue;
            // Someone else is already inside to fight, so this one may be left outside.
            bool othersInside = players.Any(other => !ReferenceEquals(other, player) && other.IsAlive
                && feature.InFightBox(fight.Room, other.Position.X, other.Position.Y, other.Position.Z));
            // A player is sent out of the room only when someone else is already inside to fight.
            // A player who would be alone inside can only be pushed inward.
            if (NudgeTarget(feature, fight.Room, slab, player.Position, Player.Width, Player.Height, othersInside) is Vector3 to)
                Place(player, to);
        }
        // Mobs do not block hatches, so they are not moved off them.
        if (slab.Axis == 1) return;
        // Mobs may be moved to either side. A boss with no clear spot is put back on its anchor,
        // while other mobs stay where they are.
        foreach (Mob mob in entities.Mobs.ToList())
        {
            if (!mob.IsAlive || !Touches(slab, mob.Feet, mob.Kind.Width, mob.Kind.Height)) continue;
            if (NudgeTarget(feature, fight.Room, slab, mob.Feet, mob.Kind.Width, mob.Kind.Height, mayLeave: true) is Vector3 to)
                mob.PlaceFeet(to);
            else if (fight.Bosses.Contains(mob))
                mob.PlaceFeet(fight.Anchor);
        }
    }

    /// <summary>A clear spot on the side of the doorway the body came from, or the other side when it may leave.</summary>
    private Vector3? NudgeTarget(DungeonFeature feature, int room, DungeonFeature.SealSlab slab, Vector3 feet, float width, float height, bool mayLeave)
    {
        // The two candidate spots lie just past each side of the slab. For a wall slab on axis 0
        // at X0 = 10 with width 0.6, past = 10 + 1 + 0.3 + 0.1 = 11.4 and before = 10 - 0.3 - 0.1
        // = 9.6. Inward > 0 makes past the inward side.
        float half = width * 0.5f;
        Vector3 inward;
        Vector3 outward;
        if (slab.Axis == 1)
        {
            // For a hatch, the body is moved to stand on top of it or to hang just beneath it,
            // with its feet placed its height plus the margin below.
            float y = slab.Y0;
            Vector3 above = feet with { Y = y + 1.001f };
            Vector3 below = feet with { Y = y - height - NudgeMargin };
            (inward, outward) = slab.Inward > 0 ? (above, below) : (below, above);
        }
        else
        {
            float plane = slab.Axis == 0 ? slab.X0 : slab.Z0;
            float past = plane + 1f + half + NudgeMargin;
            float before = plane - half - NudgeMargin;
            float toward = slab.Inward > 0 ? past : before;
            float away = slab.Inward > 0 ? before : past;
            inward = slab.Axis != 0 ? feet with { Z = toward } : feet with { X = toward };
            outward = slab.Axis != 0 ? feet with { Z = away } : feet with { X = away };
        }
        // The first try keeps the body on the side it is on now, judged by the fight box. The
        // other side is tried only for a body that may leave or that is already outside.
        bool inside = feature.InFightBox(room, feet.X, feet.Y, feet.Z);
        Vector3 first = inside ? inward : outward;
        Vector3 second = inside ? outward : inward;
        if (Clear(first, width, height)) return first;
        if ((mayLeave || !inside) && Clear(second, width, height)) return second;
        return null;
    }

    private bool Clear(Vector3 feet, float width, float height)
    {
        // Tests every cell the body's box covers, including the cell its head top falls in. A
        // world override, when present, takes the place of the live block.
        float half = width * 0.5f;
        int x0 = (int)MathF.Floor(feet.X - half);
        int x1 = (int)MathF.Floor(feet.X + half);
        int y0 = (int)MathF.Floor(feet.Y);
        int y1 = (int)MathF.Floor(feet.Y + height);
        int z0 = (int)MathF.Floor(feet.Z - half);
        int z1 = (int)MathF.Floor(feet.Z + half);
        for (int y = y0; y <= y1; y++)
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    BlockType? over = world.OverrideAt(x, y, z);
                    if (Blocks.IsSolid(over ?? world.GetBlock(x, y, z))) return false;
                }
        return true;
    }

    private void Seal(DungeonFeature feature, BossFight fight, List<int> indices)
    {
        // An empty list does nothing.
        if (indices.Count == 0) return;
        List<(int, int, int, BlockType)> writes = [];
        List<DungeonFeature.SealSlab> slammed = [];
        foreach (int index in indices)
        {
            DungeonFeature.SealSlab slab = fight.Slabs[index];
            bool wrote = false;
            foreach ((int x, int y, int z) in slab.Cells())
            {
                // The first fight to seal a cell records what was there: the current override and
                // the live block. When the chunk is not loaded, the block the dungeon stamps into
                // that doorway is recorded instead.
                if (!_seals.TryGetValue((x, y, z), out SealCell cell))
                {
                    cell = new SealCell
                    {
                        PriorOverride = world.OverrideAt(x, y, z),
                        PriorLive = world.IsLoaded(x, y, z) ? world.GetBlock(x, y, z) : feature.StampedDoorBlock(feature.Layout.Doorways[slab.Door]),
                        Seal = feature.Theme.Seal,
                    };
                    // A cell that already holds the seal block is not written, and WriteBack then
                    // leaves it alone.
                    cell.Written = cell.Prior != cell.Seal;
                    if (cell.Written)
                    {
                        writes.Add((x, y, z, cell.Seal));
                        wrote = true;
                    }
                    _seals[(x, y, z)] = cell;
                }
                else cell.Standing = null;
                // An existing cell, such as a hatch kept shut for someone standing on it, loses
                // that hold and gains this room as a holder. It then stays shut until every holder
                // lets go.
                cell.Holders.Add(fight.Room);
            }
            // The slab counts as sealed even when all of its cells already matched the seal block.
            fight.Sealed.Add(index);
            if (wrote) slammed.Add(slab);
        }
        // Without writes there is no sound and no announcement.
        if (writes.Count == 0) return;
        world.SetBlocks(writes);
        foreach (DungeonFeature.SealSlab slab in slammed) DingAt("slam_boom", slab.Centre, 0.9f, 0.05f);
        Ding("door_close", 1f);
        // The slam is announced once per fight, however many slabs shut later.
        if (fight.Announced) return;
        fight.Announced = true;
        Announce?.Invoke("THE DOORS SLAM SHUT");
    }

    /// <summary>Ends a fight. Unwon, its bosses, their summons and the room's mobs leave and the room wakes again on the next visit.</summary>
    private void EndFight(DungeonFeature feature, BossFight fight, bool won, bool forced, IReadOnlyList<Player> players)
    {
        // A won fight only lifts its seals. An unwon fight also dismisses the surviving bosses,
        // every summon traced back to a boss or a roster mob, and the room's spawner mobs. It then
        // removes the room from _populated so the room wakes again.
        int room = fight.Room;
        if (!won)
        {
            foreach (Mob boss in fight.Bosses)
                if (boss.IsAlive && entities.Mobs.Contains(boss)) entities.Dismiss(boss);
            // A copy of the mob list is walked because dismissing changes it.
            foreach (Mob mob in entities.Mobs.ToList())
                if (mob.IsAlive && (SummonedByAny(mob, fight.Bosses) || SummonedByAny(mob, fight.Roster))) entities.Dismiss(mob);
            _bossMobs.RemoveAll(b => b.Room == room);
            if (_roomMobs.Remove(room, out List<Mob> roster))
                foreach (Mob mob in roster)
                    if (mob.IsAlive) entities.Dismiss(mob);
            _populated.Remove(room);
        }
        Release(feature, fight, forced, players);
        _fights.Remove(room);
    }

    private static bool SummonedByAny(Mob mob, List<Mob> casters)
    {
        // Follows the SummonedBy chain upward, so a summon of a summon also counts.
        for (Mob caster = mob.SummonedBy; caster != null; caster = caster.SummonedBy)
            if (casters.Contains(caster)) return true;
        return false;
    }

    /// <summary>Lifts a fight's seals. A floor hatch someone stands on stays until they step off it.</summary>
    private void Release(DungeonFeature feature, BossFight fight, bool forced, IReadOnlyList<Player> players)
    {
        // Forced releases skip hatch holds and door sounds.
        List<(int, int, int, BlockType)> writes = [];
        List<DungeonFeature.SealSlab> opened = [];
        foreach (int index in fight.Sealed)
        {
            DungeonFeature.SealSlab slab = fight.Slabs[index];
            bool wrote = false;
            HatchHold hold = null;
            // A hatch is kept shut only in an unforced release, and only when a living player
            // stands over it.
            if (!forced && slab.Axis == 1)
            {
                HatchHold candidate = new(fight.Room, slab, HatchTop(feature, fight.Room, slab));
                if (OverHatch(candidate, players)) hold = candidate;
            }
            foreach ((int x, int y, int z) in slab.Cells())
            {
                if (!_seals.TryGetValue((x, y, z), out SealCell cell)) continue;
                // Cells still held by another fight stay sealed.
                cell.Holders.Remove(fight.Room);
                if (cell.Holders.Count > 0) continue;
                if (hold is not null)
                {
                    cell.Standing = hold;
                    if (!_holds.Contains(hold)) _holds.Add(hold);
                }
                else
                {
                    // Restoring writes back the recorded block and drops the cell. Cells that need
                    // no write are still dropped.
                    if (WriteBack(cell) is BlockType back)
                    {
                        writes.Add((x, y, z, back));
                        wrote = true;
                    }
                    _seals.Remove((x, y, z));
                }
            }
            if (wrote) opened.Add(slab);
        }
        if (writes.Count == 0) return;
        world.SetBlocks(writes);
        if (forced) return;
        foreach (DungeonFeature.SealSlab slab in opened) DingAt("door_open", slab.Centre, 1f, 0.05f);
    }

    private static BlockType? WriteBack(SealCell cell)
    {
        // There is nothing to write when the cell was never changed and its prior still equals the
        // seal. If a door opened while the cell was sealed, PriorOverride became air, so the prior
        // now differs and air is written even for an unwritten cell.
        if (!cell.Written && cell.Prior == cell.Seal) return null;
        return cell.Prior;
    }

    private static int HatchTop(DungeonFeature feature, int room, DungeonFeature.SealSlab slab)
    {
        // The top is the ceiling of the room above the hatch. That room is the fight's own room
        // when the slab's Inward is positive, and otherwise the doorway's other room. It limits
        // how high a player can be and still count as standing on the hatch.
        PlacedDoorway doorway = feature.Layout.Doorways[slab.Door];
        int above = slab.Inward > 0 ? room : doorway.FromRoom == room ? doorway.ToRoom : doorway.FromRoom;
        PlacedRoom placed = feature.Layout.Rooms[above];
        return feature.FloorY + placed.Y + placed.Room.InteriorY + 1;
    }

    private static bool OverHatch(HatchHold hold, IReadOnlyList<Player> players)
    {
        // A living player is over the hatch when their feet are at or above its top face, less the
        // margin, and below the top of the room above. Their footprint must also overlap the hatch
        // horizontally.
        DungeonFeature.SealSlab slab = hold.Slab;
        float half = Player.Width * 0.5f + TouchMargin;
        foreach (Player player in players)
        {
            if (!player.IsAlive) continue;
            Vector3 at = player.Position;
            if (at.Y < slab.Y1 + 1f - TouchMargin || at.Y >= hold.Top) continue;
            if (at.X + half <= slab.X0 || at.X - half >= slab.X1 + 1f) continue;
            if (at.Z + half <= slab.Z0 || at.Z - half >= slab.Z1 + 1f) continue;
            return true;
        }
        return false;
    }

    private void ReleaseStood(IReadOnlyList<Player> players)
    {
        // Each hold whose hatch nobody stands on is opened. Only cells still pointing at this hold
        // are written back, since a fight that resealed a cell owns it now.
        if (_holds.Count == 0) return;
        List<(int, int, int, BlockType)> writes = null;
        for (int i = _holds.Count - 1; i >= 0; i--)
        {
            HatchHold hold = _holds[i];
            if (OverHatch(hold, players)) continue;
            foreach ((int x, int y, int z) in hold.Slab.Cells())
            {
                if (!_seals.TryGetValue((x, y, z), out SealCell cell) || cell.Standing != hold) continue;
                if (WriteBack(cell) is BlockType back)
                {
                    writes ??= [];
                    writes.Add((x, y, z, back));
                }
                _seals.Remove((x, y, z));
            }
            _holds.RemoveAt(i);
        }
        if (writes != null) world.SetBlocks(writes);
    }

    private void EndAllFights(DungeonFeature feature, bool forced)
    {
        // Each fight ends unwon with no players, so no hatch is held. Then every remaining seal,
        // held hatches included, is written back and forgotten.
        foreach (BossFight fight in _fights.Values.ToList()) EndFight(feature, fight, false, forced, NoPlayers);
        _holds.Clear();
        if (_seals.Count == 0) return;
        List<(int, int, int, BlockType)> writes = [];
        foreach (((int x, int y, int z), SealCell cell) in _seals)
            if (WriteBack(cell) is BlockType back) writes.Add((x, y, z, back));
        _seals.Clear();
        if (writes.Count > 0) world.SetBlocks(writes);
    }

    /// <summary>The room a loaded save stood in stays quiet until everyone has left it.</summary>
    private void RearmQuietRoom(DungeonFeature feature, IReadOnlyList<Player> players)
    {
        // Waits until no living player is in the quiet room. The room is then unmarked, so
        // entering it again spawns its mobs.
        if (_quietRoom is not int quiet) return;
        if (players.Any(p => p.IsAlive && feature.RoomAtWorld(p.Position.X, p.Position.Y, p.Position.Z) == quiet)) return;
        _populated.Remove(quiet);
        _quietRoom = null;
    }

    private int? SavedFightRoomAt(DungeonFeature feature, SavedDungeon mem, Vector3 position, List<int> fought)
    {
        // Finds an unkilled, resolvable boss whose fight box holds the position, when the player
        // stands in that boss's room or the save listed the room among running fights. RestoreFrom
        // then wakes the player at the antechamber.
        int standing = feature.RoomAtWorld(position.X, position.Y, position.Z);
        foreach (DungeonBoss boss in feature.Blueprint.Bosses)
        {
            if (boss.Room < 0 || boss.Room >= feature.Layout.Rooms.Count || mem.KilledBosses.Contains(boss.Room)) continue;
            if (ResolveMob(boss.Mob, boss.Override) is null) continue;
            if (!feature.InFightBox(boss.Room, position.X, position.Y, position.Z)) continue;
            if (standing != boss.Room && fought?.Contains(boss.Room) != true) continue;
            return boss.Room;
        }
        return null;
    }

    /// <summary>The world's overrides as they stand without the keeper's seals.</summary>
    public IEnumerable<KeyValuePair<(int, int, int), BlockType>> CleanForSave(IEnumerable<KeyValuePair<(int, int, int), BlockType>> overrides)
    {
        // Lazily yields the overrides except sealed cells, then each sealed cell's prior override.
        // Sealed cells with no prior override are left out, so seal blocks never reach the save.
        foreach (KeyValuePair<(int, int, int), BlockType> entry in overrides)
            if (!_seals.ContainsKey(entry.Key)) yield return entry;
        foreach (((int, int, int) cell, SealCell seal) in _seals)
            if (seal.PriorOverride is BlockType prior) yield return new KeyValuePair<(int, int, int), BlockType>(cell, prior);
    }

    /// <summary>The prompt for what 'E' would do here, or <c>null</c>.</summary>
    public string Prompt(Player player)
    {
        // Checked in the same order Interact acts in: exit, then chest, then lever, then pit. That
        // way the prompt names what E will do.
        if (!player.IsAlive) return null;
        if (Inside == null)
        {
            DungeonFeature entrance = EntranceNear(player.Position);
            return entrance == null ? null : "ENTER " + entrance.Blueprint.Name.ToUpperInvariant() + "  E";
        }
        if (NearExit(player)) return "LEAVE THE DUNGEON  E";
        if (NearestUnopenedChest(player).HasValue) return "OPEN CHEST  E";
        if (NearestLever(player) != null) return "PULL THE LEVER  E";
        return PitPrompt(player);
    }

    /// <summary>Does what the prompt offers.</summary>
    public bool Interact(Player player)
    {
        // Dead players do nothing. Outside, an entrance within reach is entered; inside, the first
        // available of exit, chest, lever and pit is used.
        if (!player.IsAlive) return false;
        if (Inside == null)
        {
            DungeonFeature entrance = EntranceNear(player.Position);
            if (entrance == null) return false;
            Enter(entrance, player);
            return true;
        }
        if (NearExit(player))
        {
            Leave(player);
            return true;
        }
        if (NearestUnopenedChest(player) is { } chest)
        {
            OpenChest(chest.Index, chest.Chest, player);
            return true;
        }
        DungeonLever lever = NearestLever(player);
        if (lever != null)
        {
            PullLever(lever, player);
            return true;
        }
        return WorkPit(player);
    }

    private DungeonLever NearestLever(Player player)
    {
        DungeonFeature feature = Inside;
        if (feature == null) return null;
        SavedDungeon mem = Memory(feature);
        foreach (DungeonLever lever in feature.Blueprint.Levers)
        {
            // Levers without a door, levers whose door is open, and levers in rooms outside the
            // layout are skipped.
            if (lever.Door < 0 || mem.OpenedDoors.Contains(lever.Door) || lever.Room < 0 || lever.Room >= feature.Layout.Rooms.Count) continue;
            PlacedRoom placed = feature.Layout.Rooms[lever.Room];
            (int x, int y, int z) = feature.LocalToWorld(placed.X + lever.X, placed.Y + lever.Y, placed.Z + lever.Z);
            float dx = player.Position.X - (x + 0.5f);
            float dz = player.Position.Z - (z + 0.5f);
            // Lever coordinates are offsets from their room's corner. The first lever in blueprint
            // order that lies within 3 voxels horizontally and less than 4 vertically is returned.
            if (dx * dx + dz * dz <= 9f && MathF.Abs(player.Position.Y - y) < 4f) return lever;
        }
        return null;
    }

    private void PullLever(DungeonLever lever, Player player)
    {
        DungeonFeature feature = Inside;
        if (feature == null) return;
        SavedDungeon mem = Memory(feature);
        // A door already opened is not pulled twice.
        if (mem.OpenedDoors.Contains(lever.Door)) return;
        mem.OpenedDoors.Add(lever.Door);
        WriteDoorways(feature.DoorwayCellsInto(lever.Door), BlockType.Air);
        // lever.Door is used both as the door key and as the index of the room whose name is
        // announced. An index out of range names SOMETHING.
        string opens = lever.Door >= 0 && lever.Door < feature.Layout.Rooms.Count
            ? feature.Layout.Rooms[lever.Door].Room.Name.ToUpperInvariant()
            : "SOMETHING";
        Announce?.Invoke("THE LEVER GRINDS - " + opens + " OPENS");
        Ding("door_open", 1f);
    }

    private bool NearExit(Player player)
    {
        DungeonFeature feature = Inside;
        if (feature == null) return false;
        // Scans every room's exitPortal markers. Being within 2.5 voxels horizontally (6.25
        // squared) and less than 3 vertically counts as near.
        for (int room = 0; room < feature.Layout.Rooms.Count; room++)
        {
            foreach (RoomMarker marker in feature.Layout.Rooms[room].Room.MarkersOf("exitPortal"))
            {
                Vector3Int cell = feature.MarkerWorld(room, marker);
                float dx = player.Position.X - (cell.X + 0.5f);
                float dz = player.Position.Z - (cell.Z + 0.5f);
                if (dx * dx + dz * dz <= 6.25f && MathF.Abs(player.Position.Y - cell.Y) < 3f) return true;
            }
        }
        return false;
    }

    /// <summary>The ledger of worked resource pits.</summary>
    public ResourceKeeper Resources { private get; set; }

    /// <summary>
    /// Without a tier, the largest tier is used.
    /// </summary>
    public static (ResourceKind Kind, int Yield, float Wait) PitTerms(DungeonResource spot) => PitTerms(spot, int.MaxValue);

    /// <summary>What a pit gives at a tier, how much, and how long it takes to come back.</summary>
    public static (ResourceKind Kind, int Yield, float Wait) PitTerms(DungeonResource spot, int tier)
    {
        // The resource kind depends on the spot's kind, the tier, and the spot's room and marker.
        // The wait falls back to the kind's default when the spot gives none.
        ResourceKind kind = ResourceSpots.ForRing(spot.Kind, tier, spot.Room, spot.Marker);
        return (kind, PitYield, spot.RespawnSeconds > 0f ? spot.RespawnSeconds : ResourceSpots.DefaultRespawnSeconds(kind));
    }

    public (ResourceKind Kind, int Yield, float Wait) PitTermsHere(DungeonResource spot) => PitTerms(spot, Inside?.Tier ?? int.MaxValue);

    /// <summary>The nearest unworked pit within reach, or <c>null</c>.</summary>
    public (int Index, DungeonResource Spot, Vector3 At)? PitWithin(Player player, Func<Vector3, bool> worked, float slack = 0f)
    {
        // Picks the closest unworked pit by horizontal distance. With slack 0 the reach is 3.4
        // (11.56 squared) and the vertical window runs from -2 to 4; slack widens both. Equal
        // distances keep the earlier pit.
        DungeonFeature feature = Inside;
        if (feature == null) return null;
        (int, DungeonResource, Vector3)? best = null;
        float bestDistance = float.MaxValue;
        float reach = PitReach + slack;
        for (int i = 0; i < feature.Blueprint.Resources.Count; i++)
        {
            DungeonResource spot = feature.Blueprint.Resources[i];
            if (feature.ResourceWorld(spot) is not Vector3 at || worked(at)) continue;
            float dx = player.Position.X - at.X;
            float dz = player.Position.Z - at.Z;
            float dy = player.Position.Y - at.Y;
            float distance = dx * dx + dz * dz;
            if (distance > reach * reach || dy <= -2f - slack || dy >= 4f + slack || distance >= bestDistance) continue;
            bestDistance = distance;
            best = (i, spot, at);
        }
        return best;
    }

    private (DungeonResource Spot, Vector3 At)? NearestFullPit(Player player)
    {
        ResourceKeeper ledger = Resources;
        // Without a ledger, nothing counts as a pit.
        if (ledger == null) return null;
        if (PitWithin(player, ledger.IsWorked) is not { } pit) return null;
        return (pit.Spot, pit.At);
    }

    private bool WorkPit(Player player)
    {
        // Hands the ledger the pit's wait at its floored cell. Mine then decides how the working
        // happens and runs the ledger's WorkPit through the callback.
        if (NearestFullPit(player) is not { } pit || Resources == null) return false;
        (ResourceKind kind, int amount, float wait) = PitTermsHere(pit.Spot);
        Resources.SetPatience((int)MathF.Floor(pit.At.X), (int)MathF.Floor(pit.At.Y), (int)MathF.Floor(pit.At.Z), wait);
        ResourceKeeper ledger = Resources;
        return ledger.Mine(kind, pit.At, () => ledger.WorkPit(player, kind, pit.At, wait, amount));
    }

    private string PitPrompt(Player player)
    {
        if (NearestFullPit(player) is not { } pit) return null;
        ResourceKind kind = PitTermsHere(pit.Spot).Kind;
        ResourceKeeper ledger = Resources;
        // Mineable kinds use the ledger's mining prompt, and all others are gathered.
        if (ResourceSpots.CanBeMined(kind) && ledger != null) return ledger.MinePrompt(kind);
        return "GATHER " + ResourceSpots.Display(kind) + "  E";
    }

    private (int Index, DungeonChest Chest)? NearestUnopenedChest(Player player)
    {
        DungeonFeature feature = Inside;
        if (feature == null) return null;
        SavedDungeon mem = Memory(feature);
        // Which chests are opened is read from the site's memory.
        return NearestChest(feature, player, i => mem.OpenedChests.Contains(i));
    }

    private static (int Index, DungeonChest Chest)? NearestChest(DungeonFeature feature, Player player, Func<int, bool> opened)
    {
        // Returns the first chest in blueprint order that is unopened, sits in a valid room and
        // marker, and lies within 3.4 horizontally (11.56 squared) with dy between -2 and 4. That
        // chest is not necessarily the closest.
        for (int i = 0; i < feature.Blueprint.Chests.Count; i++)
        {
            if (opened(i)) continue;
            DungeonChest chest = feature.Blueprint.Chests[i];
            if (chest.Room < 0 || chest.Room >= feature.Layout.Rooms.Count) continue;
            DungeonRoomBlueprint room = feature.Layout.Rooms[chest.Room].Room;
            if (chest.Marker < 0 || chest.Marker >= room.Markers.Count) continue;
            Vector3Int cell = feature.MarkerWorld(chest.Room, room.Markers[chest.Marker]);
            float dx = player.Position.X - (cell.X + 0.5f);
            float dz = player.Position.Z - (cell.Z + 0.5f);
            float dy = player.Position.Y - cell.Y;
            if (dx * dx + dz * dz <= 11.56f && dy > -2f && dy < 4f) return (i, chest);
        }
        return null;
    }

    private void OpenChest(int index, DungeonChest chest, Player player)
    {
        DungeonFeature feature = Inside;
        if (feature == null) return;
        // The chest is marked opened before the roll, so it cannot be opened again whatever the
        // roll gives.
        Memory(feature).OpenedChests.Add(index);
        List<ItemDefinition> loot = LootTable.Roll(chest.Loot, items, feature.Tier, _random);
        DungeonFeature.DungeonProp? prop = null;
        foreach (DungeonFeature.DungeonProp candidate in feature.Props())
        {
            if (candidate.ChestIndex != index) continue;
            prop = candidate;
            break;
        }
        // A chest with a prop drops its loot from the prop. Otherwise each item drops loose at the
        // player.
        if (prop is { } found)
            entities.DropFromChest(new Vector3(found.X, found.Y, found.Z), found.AssetId, loot, null, null);
        else
            foreach (ItemDefinition item in loot) entities.DropLoose(player, item);
        Announce?.Invoke("THE CHEST YIELDS");
        Ding("pickup", 0.9f);
        Ding("door_open", 0.5f);
    }

    /// <summary>The inside dungeon's props as drawn: which asset, where, whether spent, and its rotation.</summary>
    public List<(string AssetId, Vector3 At, bool Spent, int Rotation)> VisibleProps()
    {
        DungeonFeature feature = Inside;
        if (feature == null) return [];
        SavedDungeon mem = Memory(feature);
        // Props are read again only when the dungeon changes.
        if (!ReferenceEquals(_propsFor, feature))
        {
            _propsFor = feature;
            _propsCache = feature.Props();
            _visibleCache = null;
        }
        int worked = Resources?.WorkedCount ?? 0;
        // The visible list is rebuilt only when the count of opened chests or worked pits changes.
        if (_visibleCache != null && _visibleOpenCount == (mem.OpenedChests.Count, worked)) return _visibleCache;

        _visibleOpenCount = (mem.OpenedChests.Count, worked);
        _visibleCache = new(_propsCache.Count);
        _lootCache.Clear();
        foreach (DungeonFeature.DungeonProp prop in _propsCache)
        {
            Vector3 at = new(prop.X, prop.Y, prop.Z);
            // A chest prop is spent once opened, and a resource prop once the ledger marks it
            // worked. Other props are never spent.
            bool spent = prop.ChestIndex >= 0
                ? mem.OpenedChests.Contains(prop.ChestIndex)
                : prop.ResourceIndex >= 0 && Resources != null && Resources.IsWorked(at);
            _visibleCache.Add((prop.AssetId, at, spent, prop.Rotation));
            if (!spent && (prop.ChestIndex >= 0 || prop.ResourceIndex >= 0)) _lootCache.Add((at, ArtTop(prop.AssetId)));
        }
        return _visibleCache;
    }

    /// <summary>Unopened chests and unworked pits, with the height of their art.</summary>
    public IReadOnlyList<(Vector3, float)> LootSpots
    {
        get
        {
            // Refreshes the caches before handing out the loot list. Outside a dungeon, a new
            // empty list is returned instead.
            VisibleProps();
            return Inside != null ? _lootCache : new List<(Vector3, float)>();
        }
    }

    private static float ArtTop(string assetId)
    {
        // Asset cells are a quarter voxel tall, so a highest cell Y of 5 gives (5 + 1) × 0.25 =
        // 1.5. Missing or empty art also falls back to 1.5.
        AssetBlueprint asset = BuildingDesign.ResolveAsset(assetId);
        if (asset?.Cells is not { Count: > 0 } cells) return 1.5f;
        return (cells.Max(c => c.Y) + 1) * 0.25f;
    }

    private MobKind ResolveMob(string reference, MobStatOverride overlay) => ResolveMob(reference, overlay, out _);

    private MobKind ResolveMob(string reference, MobStatOverride overlay, out MobBlueprint print)
    {
        // The reference is first looked up as a blueprint, and world bosses are refused. Failing
        // that, it is parsed as a species name, ignoring case, and that species' blueprint is
        // used.
        print = mobs.Find(reference);
        if (print != null && print.IsWorldBoss)
        {
            print = null;
            return null;
        }
        MobSpecies? species = null;
        if (print == null && Enum.TryParse(reference, true, out MobSpecies parsed))
        {
            species = parsed;
            print = mobs.ForSpecies(parsed);
        }
        if (print == null) return null;
        MobBlueprint found = print;
        // A missing overlay acts as an empty one. Place builds the kind and may swap the blueprint
        // handed back.
        return (overlay ?? new MobStatOverride()).Place(found, species, out print);
    }

    /// <summary>Writes what is worth keeping into the save's list.</summary>
    public void CaptureTo(List<SavedDungeon> into)
    {
        // Fight rooms and held hatches belong only to the moment of saving. They are cleared on
        // every record before the inside dungeon's values are filled in.
        foreach (SavedDungeon mem in _memory.Values)
        {
            mem.FightRooms = null;
            mem.HeldHatches = null;
        }
        DungeonFeature feature = Inside;
        if (feature != null)
        {
            SavedDungeon current = Memory(feature);
            // The current dungeon's record gets the checkpoint, which also makes sure that record
            // is written out below.
            current.CheckpointX = _checkpoint.X;
            current.CheckpointY = _checkpoint.Y;
            current.CheckpointZ = _checkpoint.Z;
            if (_fights.Count > 0) current.FightRooms = [.. _fights.Keys.Order()];
            // Only holds that still have a cell standing for them are saved, as [room, door]
            // pairs.
            List<int[]> held = [.. _holds
                .Where(h => h.Slab.Cells().Any(c => _seals.TryGetValue(c, out SealCell cell) && cell.Standing == h))
                .Select(h => new[] { h.Room, h.Slab.Door })];
            if (held.Count > 0) current.HeldHatches = held;
        }
        // The list is replaced. Records with no progress and no checkpoint are left out.
        into.Clear();
        foreach (SavedDungeon mem in _memory.Values)
        {
            if (mem.ClearedRooms.Count > 0 || mem.OpenedChests.Count > 0 || mem.KilledBosses.Count > 0
                || mem.OpenedDoors.Count > 0 || mem.CheckpointX.HasValue)
                into.Add(mem);
        }
    }

    /// <summary>
    /// Loads what the save remembered and, if the player stands inside a
    /// dungeon, takes it up again. A save made inside a running fight wakes
    /// at the antechamber.
    /// </summary>
    public void RestoreFrom(IEnumerable<SavedDungeon> saved, Player player)
    {
        // Replaces all memory with the save's; when two records share a site, the later one wins.
        _memory.Clear();
        foreach (SavedDungeon mem in saved) _memory[(mem.X, mem.Z)] = mem;
        foreach (DungeonFeature feature in Nearby(player.Position))
        {
            // The first nearby dungeon whose bounds hold the player, tested with a margin of 0,
            // becomes the inside one, and the loop returns after it.
            if (!feature.Holds(player.Position.X, player.Position.Y, player.Position.Z, 0)) continue;
            Inside = feature;
            entities.SuppressWildSpawns = true;
            entities.LockedCell = (x, y, z) =>
            {
                DungeonFeature d = Inside;
                return d != null && d.InDoorway(x, y, z);
            };
            SavedDungeon mem = Memory(feature);
            Vector3Int anchor = feature.AntechamberAnchor;
            // A saved checkpoint is used when its X is present, taking Y and Z from the anchor if
            // they are missing. Otherwise the antechamber is used.
            _checkpoint = mem.CheckpointX is float savedX
                ? new Vector3(savedX, mem.CheckpointY ?? anchor.Y + 0.5f, mem.CheckpointZ ?? anchor.Z + 0.5f)
                : new Vector3(anchor.X + 0.5f, anchor.Y + 0.5f, anchor.Z + 0.5f);
            List<int> fought = mem.FightRooms;
            mem.FightRooms = null;
            List<int[]> held = mem.HeldHatches;
            mem.HeldHatches = null;
            // If the player stood in a fight's box when the save was made, they respawn at the
            // antechamber and no hatches are restored. Otherwise the room they stand in is kept
            // quiet and the saved hatch holds are rebuilt.
            if (SavedFightRoomAt(feature, mem, player.Position, fought).HasValue)
            {
                _checkpoint = new Vector3(anchor.X + 0.5f, anchor.Y + 0.5f, anchor.Z + 0.5f);
                player.Respawn(_checkpoint);
            }
            else
            {
                int room = feature.RoomAtWorld(player.Position.X, player.Position.Y, player.Position.Z);
                if (room >= 0)
                {
                    _populated.Add(room);
                    _quietRoom = room;
                }
                RestoreHolds(feature, held, player);
            }
            ApplyRememberedDoors(feature);
            return;
        }
    }

    private void RestoreHolds(DungeonFeature feature, List<int[]> held, Player player)
    {
        // Each saved [room, door] pair rebuilds that door's hatch slab in that room, but only if
        // the player stands over it, and cells already sealed are not claimed again. Malformed
        // pairs and rooms out of range are skipped.
        if (held == null) return;
        _solo[0] = player;
        List<(int, int, int, BlockType)> writes = [];
        foreach (int[] pair in held)
        {
            if (pair == null || pair.Length != 2) continue;
            int room = pair[0];
            int door = pair[1];
            if (room < 0 || room >= feature.Layout.Rooms.Count) continue;
            foreach (DungeonFeature.SealSlab slab in feature.SealSlabsOf(room))
            {
                if (slab.Door != door || slab.Axis != 1) continue;
                HatchHold hold = new(room, slab, HatchTop(feature, room, slab));
                if (!OverHatch(hold, _solo)) continue;
                bool claimed = false;
                foreach ((int x, int y, int z) in slab.Cells())
                {
                    if (_seals.ContainsKey((x, y, z))) continue;
                    SealCell cell = new()
                    {
                        PriorOverride = world.OverrideAt(x, y, z),
                        PriorLive = world.IsLoaded(x, y, z) ? world.GetBlock(x, y, z) : feature.StampedDoorBlock(feature.Layout.Doorways[slab.Door]),
                        Standing = hold,
                        Seal = feature.Theme.Seal,
                    };
                    cell.Written = cell.Prior != cell.Seal;
                    if (cell.Written) writes.Add((x, y, z, cell.Seal));
                    _seals[(x, y, z)] = cell;
                    claimed = true;
                }
                if (claimed) _holds.Add(hold);
            }
        }
        if (writes.Count > 0) world.SetBlocks(writes);
    }

    /// <summary>A spawner's count for a party of this size, rounded up.</summary>
    public static int ScaledCount(int baseCount, int heads) =>
        (System.Math.Max(0, baseCount) * (100 + PercentMoreMobsPerMember * (System.Math.Max(1, heads) - 1)) + 99) / 100;

    /// <summary>
    /// Each extra member adds 0.05 to health and 0.1 to damage. Three heads give 1.1 and 1.2, and 0
    /// or 1 head gives 1.
    /// </summary>
    public static float BossHealthScale(int heads) => 1f + BossHealthPerMember * (System.Math.Max(1, heads) - 1);

    public static float BossDamageScale(int heads) => 1f + BossDamagePerMember * (System.Math.Max(1, heads) - 1);

    /// <summary>Whether this keeper runs a party instance.</summary>
    public bool PartyMode { get; private set; }

    /// <summary>
    /// The tactics preview: a dungeon walked as its keeper authored it, no
    /// party, with saving left alone and its memory forgotten on the way out.
    /// </summary>
    public bool Mirror { get; private set; }

    /// <summary>Whether a boss is fighting elsewhere, as relayed to the mirror.</summary>
    public bool RemoteBossActive { get; set; }

    /// <summary>A line meant for one member, shown on their screen alone.</summary>
    public event System.Action<Player, string> SaidTo;
    /// <summary>A card meant for one member, shown on their screen alone.</summary>
    public event System.Action<Player, string> CardedTo;
    /// <summary>A party member was moved by something that was not their own net (a killed body recovered, a sealed pull).</summary>
    public event System.Action<Player, Vector3> Moved;
    /// <summary>Whether any boss fight is running changed, either way.</summary>
    public event System.Action<bool> FightChanged;
    /// <summary>
    /// A boss fell: each member's share of its loot, dropped where the boss
    /// died.
    /// </summary>
    public event System.Action<Player, int, IReadOnlyList<ItemDefinition>, Vector3> BossLoot;
    /// <summary>A boss woke for one member, and this many of the others were pulled into its room.</summary>
    public event System.Action<Player, int> Pulled;
    /// <summary>The party wiped: every fight ended unwon and the checkpoints are back at the antechamber.</summary>
    public event System.Action Wiped;

    /// <summary>A party instance's dungeon, ready to be walked into and played by many people.</summary>
    public void BeginInstance(DungeonFeature feature)
    {
        // Switches on party mode and resets the visit state. Site memory is left as it is.
        PartyMode = true;
        Inside = feature;
        _populated.Clear();
        _roomMobs.Clear();
        _bossMobs.Clear();
        _spawned.Clear();
        _checkpoints.Clear();
        _checkpointRooms.Clear();
        _quietRoom = null;
        _trapSeconds = 0;
        _trapLatches.Clear();
        entities.SuppressWildSpawns = true;
        entities.LockedCell = (x, y, z) =>
        {
            DungeonFeature d = Inside;
            return d != null && d.InDoorway(x, y, z);
        };
        // Party members without their own checkpoint fall back to this spot.
        _checkpoint = AntechamberSpot;
    }

    /// <summary>Where a member who has beaten nothing yet is returned to: the antechamber's standing spot.</summary>
    public Vector3 AntechamberSpot
    {
        get
        {
            // Throws when the keeper is outside a dungeon.
            DungeonFeature feature = Inside ?? throw new System.InvalidOperationException("the keeper is not inside a dungeon");
            Vector3Int anchor = feature.AntechamberAnchor;
            return new Vector3(anchor.X + 0.5f, anchor.Y + 0.5f, anchor.Z + 0.5f);
        }
    }

    /// <summary>The instance is over: whoever remains is cleared out before the next one opens.</summary>
    public void Close()
    {
        // Ends all fights with a forced release, dismisses every spawned mob and empties the
        // member list. Site memory is kept.
        DungeonFeature feature = Inside;
        if (feature == null) return;
        EndAllFights(feature, forced: true);
        DismissSpawned();
        _spawned.Clear();
        _members = NoPlayers;
        Inside = null;
    }

    /// <summary>
    /// The party wiped: every fight ends unwon, the spawned mobs leave and
    /// every checkpoint is back at the antechamber.
    /// </summary>
    public void Wipe()
    {
        // Also drops every member's own checkpoint and resets the shared one to the antechamber.
        DungeonFeature feature = Inside;
        if (feature == null) return;
        EndAllFights(feature, forced: true);
        DismissSpawned();
        _spawned.Clear();
        _checkpoints.Clear();
        _checkpoint = AntechamberSpot;
        Wiped?.Invoke();
    }

    /// <summary>
    /// Puts a room that is not cleared back as it was: its fight ends unwon,
    /// its enemies leave, and it wakes again on the next visit.
    /// </summary>
    public void ResetRoom(int room)
    {
        DungeonFeature feature = Inside;
        if (feature == null) return;
        // Cleared rooms are left alone. Otherwise the room's fight ends unwon with a forced
        // release, its mobs go, and its tallies are dropped so it wakes from scratch.
        if (Memory(feature).ClearedRooms.Contains(room)) return;
        if (_fights.TryGetValue(room, out BossFight fight)) EndFight(feature, fight, won: false, forced: true, NoPlayers);
        if (_roomMobs.Remove(room, out List<Mob> mobs))
        {
            foreach (Mob mob in mobs)
                if (mob.IsAlive) entities.Dismiss(mob);
        }
        _bossMobs.RemoveAll(b => b.Room == room);
        _populated.Remove(room);
        ForgetSpawned(room);
    }

    /// <summary>The room a position stands in within the inside dungeon, or -1.</summary>
    public int RoomAt(Vector3 at)
    {
        DungeonFeature feature = Inside;
        return feature == null ? -1 : feature.RoomAtWorld(at.X, at.Y, at.Z);
    }

    /// <summary>How far a position is from a room's walls - 0 inside the room.</summary>
    public float DistanceToRoom(int room, Vector3 at)
    {
        // Takes, per axis, the distance outside the room's box, which is 0 inside. Example: a box
        // spanning X 10 to 20 with at.X = 23 gives dx = 3, and with dy and dz at 0 the result is
        // 3. Rooms outside the layout give float.MaxValue.
        DungeonFeature feature = Inside;
        if (feature == null || room < 0 || room >= feature.Layout.Rooms.Count) return float.MaxValue;
        PlacedRoom placed = feature.Layout.Rooms[room];
        (int rx, int ry, int rz) = feature.LocalToWorld(placed.X, placed.Y, placed.Z);
        float dx = MathF.Max(MathF.Max(rx - at.X, at.X - (rx + placed.Room.InteriorX)), 0f);
        float dy = MathF.Max(MathF.Max(ry - at.Y, at.Y - (ry + placed.Room.InteriorY)), 0f);
        float dz = MathF.Max(MathF.Max(rz - at.Z, at.Z - (rz + placed.Room.InteriorZ)), 0f);
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private void BeginPartyTick(float dt, DungeonFeature feature, IReadOnlyList<Player> players)
    {
        _members = players;
        _partyClock += dt;
        // Top-ups run before rooms wake, against this tick's head count.
        TopUpRooms(feature, players.Count);

        // The fight state is read before this tick's fights settle, so a change shows up on the
        // following tick.
        bool live = _fights.Count > 0;
        if (live != _fightWasLive)
        {
            _fightWasLive = live;
            FightChanged?.Invoke(live);
        }
    }

    /// <summary>The party members seen on the latest tick.</summary>
    public IReadOnlyList<Player> Members => _members;

    /// <summary>Whether any boss fight is running.</summary>
    public bool FightLive => _fights.Count > 0;

    /// <summary>The dungeon's living bosses, for the party screen's readout.</summary>
    public IReadOnlyList<Mob> BossesStanding
    {
        get
        {
            List<Mob> bosses = [];
            // Lists only living bosses still in the entity manager, as a new list on each read.
            bosses.AddRange(_bossMobs.Where(b => b.Mob.IsAlive && entities.Mobs.Contains(b.Mob)).Select(b => b.Mob));
            return bosses;
        }
    }

    /// <summary>Rooms whose fight is running - the rooms a grave marker must not read as occupied.</summary>
    public IReadOnlyCollection<int> FightRooms => _fights.Keys;

    /// <summary>
    /// Tops up rooms still standing when the party has grown - and only those.
    /// An emptied room is left alone, and a room whose fight is running is not
    /// reinforced.
    /// </summary>
    private void TopUpRooms(DungeonFeature feature, int heads)
    {
        // Skips rooms with a running fight, emptied rooms, and spawners without a tally. Counts
        // only grow: for a spawner of 2 and a party going from one member to two, want = (2 × 165
        // + 99) / 100 = 4, so 2 more stand up. A shrinking party removes nothing.
        if (_roomMobs.Count == 0) return;
        foreach (int room in _roomMobs.Keys.ToList())
        {
            if (_fights.ContainsKey(room)) continue;
            List<Mob> living = _roomMobs[room];
            living.RemoveAll(m => !entities.Mobs.Contains(m));
            if (living.Count == 0 || !living.Any(m => m.IsAlive)) continue;

            List<RoomMarker> spawnerMarkers = feature.Layout.Rooms[room].Room.MarkersOf("spawner").ToList();
            for (int index = 0; index < feature.Blueprint.Spawners.Count; index++)
            {
                DungeonSpawner spawner = feature.Blueprint.Spawners[index];
                if (spawner.Room != room || spawner.Marker < 0 || spawner.Marker >= spawnerMarkers.Count) continue;
                if (!_spawned.TryGetValue((room, index), out int emitted)) continue;
                int want = ScaledCount(System.Math.Clamp(spawner.Count, 1, 8), heads);
                if (want <= emitted) continue;

                MobKind kind = ResolveSpawner(index, spawner, out MobBlueprint print);
                if (kind == null) continue;
                Vector3Int at = feature.MarkerWorld(room, spawnerMarkers[spawner.Marker]);
                for (int i = emitted; i < want; i++) living.Add(StandOne(feature, kind, print, spawner, at));
                _spawned[(room, index)] = want;
            }
        }
    }

    private Mob StandOne(DungeonFeature feature, MobKind kind, MobBlueprint print, DungeonSpawner spawner, Vector3Int at)
    {
        // Each mob lands up to 1.5 voxels off the marker's centre in X and in Z.
        Vector3 scatter = new((float)(_random.NextDouble() * 3.0 - 1.5), 0f, (float)(_random.NextDouble() * 3.0 - 1.5));
        Mob mob = entities.SpawnAt(kind, new Vector3(at.X + 0.5f, at.Y, at.Z + 0.5f) + scatter, feature.Tier, true, feature.MobScales);
        List<LootEntry> overriddenLoot = spawner.Override.LootTable;
        // The spawner's own loot table replaces the mob's only when it has entries.
        if (overriddenLoot != null && overriddenLoot.Count > 0) mob.LootTable = overriddenLoot;
        if (print != null) entities.ApplyDesign(mob, print);
        return mob;
    }

    private MobKind ResolveSpawner(int index, DungeonSpawner spawner, out MobBlueprint print)
    {
        // Resolved once per spawner index, including a null result, so later lookups return the
        // same answer.
        if (!_spawnerKinds.TryGetValue(index, out (MobKind kind, MobBlueprint print) hit))
        {
            MobKind kind = ResolveMob(spawner.Mob, spawner.Override, out MobBlueprint bound);
            _spawnerKinds[index] = hit = (kind, bound);
        }
        print = hit.print;
        return hit.kind;
    }

    private void ForgetSpawned(int room)
    {
        // Drops every tally for the room.
        foreach ((int otherRoom, int index) in _spawned.Keys.Where(k => k.Item1 == room).ToList()) _spawned.Remove((otherRoom, index));
    }

    /// <summary>The dungeon's current tally of what its spawners have put down - for the party screen's head count.</summary>
    public IReadOnlyDictionary<(int, int), int> SpawnedLedger => _spawned;

    /// <summary>The creatures each standing room has in it - the party screen's head count reads the rosters.</summary>
    public IReadOnlyDictionary<int, List<Mob>> RoomCreatures => _roomMobs;

    /// <summary>Rooms cleared in the inside dungeon.</summary>
    public IReadOnlyList<int> ClearedRoomsNow => Inside == null ? new List<int>() : Memory(Inside).ClearedRooms;

    private void PrepareBossForParty(Mob boss)
    {
        // Counts at least one head, so an empty member list scales the boss like a solo one.
        int heads = System.Math.Max(1, _members.Count);
        boss.SetPartyScale(BossHealthScale(heads), BossDamageScale(heads));
        _bossHeads[boss] = heads;

        // The boss's loot is per member, paid out on the kill, not one pile at its feet.
        List<LootEntry> loot = boss.LootTable;
        // The table is emptied so nothing drops at the boss's feet. PayTheBoss rolls from the
        // blueprint instead.
        if (loot != null && loot.Count > 0) boss.LootTable = [];
    }

    /// <summary>The head count a boss's stats were scaled for: 0 for a boss that was never scaled.</summary>
    public int HeadsCountedFor(Mob boss) => _bossHeads.TryGetValue(boss, out int heads) ? heads : 0;

    /// <summary>
    /// A boss woke for the party member who walked into its room: everyone
    /// else alive is brought in beside them, clear of the doorways and of each
    /// other.
    /// </summary>
    private void PullTheParty(DungeonFeature feature, int room, Player trigger)
    {
        // The trigger's own position counts as taken.
        List<Vector3> placed = [trigger.Position];
        List<DungeonFeature.SealSlab> slabs = feature.SealSlabsOf(room);
        int pulled = 0;
        foreach (Player member in _members)
        {
            if (member == trigger || !member.IsAlive) continue;
            Vector3 at = member.Position;
            if (feature.RoomAtWorld(at.X, at.Y, at.Z) == room) continue; // already with the door behind it

            // With no free spot, the member lands on the trigger's position.
            Vector3 spot = SpotBeside(feature, room, trigger.Position, slabs, placed) ?? trigger.Position;
            placed.Add(spot);
            Place(member, spot);
            pulled++;
        }
        if (pulled > 0) Announce?.Invoke("THE PARTY IS PULLED IN");
        // Pulled fires even when nobody was moved, with a count of 0.
        Pulled?.Invoke(trigger, pulled);
    }

    /// <summary>A standing spot inside the boss's room, not on a slab and not on anyone already placed.</summary>
    private Vector3? SpotBeside(DungeonFeature feature, int room, Vector3 around, List<DungeonFeature.SealSlab> slabs, List<Vector3> used)
    {
        // Tries 60 spots: five rings from 1.6 to 5 voxels out, each in twelve directions 30°
        // apart. A spot must lie in the room, be clear for a player's body, be off every slab, be
        // at least 1.2 from each used spot, and have a solid block 0.2 below its feet.
        foreach (float ring in new[] { 1.6f, 2.4f, 3.2f, 4.0f, 5.0f })
            for (int step = 0; step < 12; step++)
            {
                float angle = step * MathF.Tau / 12f;
                Vector3 spot = around + new Vector3(MathF.Cos(angle) * ring, 0f, MathF.Sin(angle) * ring);
                if (feature.RoomAtWorld(spot.X, spot.Y, spot.Z) != room) continue;
                if (!Clear(spot, Player.Width, Player.Height)) continue;
                if (slabs.Any(s => Touches(s, spot, Player.Width, Player.Height))) continue;
                if (used.Any(u => Vector3.DistanceSquared(u, spot) < 1.2f * 1.2f)) continue;
                Vector3 underfoot = spot + new Vector3(0f, -0.2f, 0f);
                BlockType? stands = world.OverrideAt((int)MathF.Floor(underfoot.X), (int)MathF.Floor(underfoot.Y), (int)MathF.Floor(underfoot.Z));
                if (!Blocks.IsSolid(stands ?? world.GetBlock((int)MathF.Floor(underfoot.X), (int)MathF.Floor(underfoot.Y), (int)MathF.Floor(underfoot.Z)))) continue;
                return spot;
            }
        return null;
    }

    private void PayTheBoss(DungeonFeature feature, int room, int index, Mob boss, IReadOnlyList<Player> players)
    {
        List<LootEntry> table = feature.Blueprint.Bosses[index].Loot;
        // A boss with an empty loot table pays nothing.
        if (table.Count == 0) return;

        List<Player> present = [.. players.Where(p => feature.InFightBox(room, p.Position.X, p.Position.Y, p.Position.Z))];
        // When nobody is in the fight box, every player given is paid.
        if (present.Count == 0) present = [.. players];
        foreach (Player member in present)
        {
            // Each member rolls their own share.
            List<ItemDefinition> drop = LootTable.Roll(table, items, feature.Tier, _random);
            BossLoot?.Invoke(member, index, drop, boss.Feet);
        }
    }

    /// <summary>
    /// In party mode this is a member's own checkpoint when they have one, and otherwise the shared
    /// one.
    /// </summary>
    private Vector3 CheckpointOf(Player player) => PartyMode && _checkpoints.TryGetValue(player, out Vector3 own) ? own : _checkpoint;

    private void SetCheckpoint(Player player, Vector3 at)
    {
        if (PartyMode) _checkpoints[player] = at;
        else _checkpoint = at;
    }

    /// <summary>
    /// Solo uses a countdown that Update reduces. Party mode uses a per-member deadline on the
    /// party clock, and ArmBasin sets both to the same length.
    /// </summary>
    private bool BasinReady(Player player) => !PartyMode
        ? _basinCooldown <= 0f
        : !_basinUntil.TryGetValue(player, out float until) || _partyClock >= until;

    private void ArmBasin(Player player)
    {
        if (PartyMode) _basinUntil[player] = _partyClock + CrushScale;
        else _basinCooldown = CrushScale;
    }

    /// <summary>Where a party member comes back to: before the boss they reached, or the antechamber.</summary>
    public Vector3 RespawnFor(Player player)
    {
        // The member's own checkpoint is dropped on respawn. A reached pre-boss checkpoint becomes
        // the new one; otherwise the member returns to the antechamber.
        _checkpoints.Remove(player);
        DungeonFeature feature = Inside;
        if (feature != null)
        {
            int? room = _checkpointRooms.TryGetValue(player, out int reached) ? reached : null;
            if (WakeBeforeBoss(feature, room) is Vector3 wake)
            {
                _checkpoints[player] = wake;
                return wake;
            }
        }
        return AntechamberSpot;
    }

    /// <summary>Left the instance: their bookkeeping goes with them.</summary>
    public void Forget(Player player)
    {
        _checkpoints.Remove(player);
        _basinUntil.Remove(player);
        _checkpointRooms.Remove(player);
    }

    /// <summary>A move that is not the player's own net: tell everyone it happened.</summary>
    private void Place(Player player, Vector3 to)
    {
        // Every forced move is reported through Moved, so others can follow it.
        player.TeleportTo(to);
        Moved?.Invoke(player, to);
    }

    /// <summary>One member's line: theirs alone in a party, the broadcast otherwise.</summary>
    private void SayTo(Player player, string line)
    {
        // In a party only that member sees the line; solo, it goes out as the shared announcement.
        if (PartyMode) SaidTo?.Invoke(player, line);
        else Announce?.Invoke(line);
    }

    /// <summary>One member's card.</summary>
    private void CardTo(Player player, string line)
    {
        if (PartyMode) CardedTo?.Invoke(player, line);
        else Card?.Invoke(line);
    }

    /// <summary>A sound for everyone in a party instance; alone, it plays locally.</summary>
    private void Ding(string name, float volume)
    {
        // In a party each member gets the sound; solo, it plays locally.
        if (!PartyMode) { Sfx.Play(name, volume); return; }
        foreach (Player member in _members) entities.SoundFor(member, name, volume, 1f, 0f);
    }

    private void DingAt(string name, Vector3 at, float volume, float spread)
    {
        if (!PartyMode) { Sfx.PlayVariedAt(name, at, volume, spread); return; }
        entities.FxSound(name, at, volume, spread);
    }

    private void DingTo(Player player, string name, float volume)
    {
        if (!PartyMode) { Sfx.Play(name, volume); return; }
        entities.SoundFor(player, name, volume);
    }

    /// <summary>The chest this player may open right now - the host's prompt and its open share one reading.</summary>
    public (int Index, DungeonChest Chest)? ChestWithin(Player player, System.Func<int, bool> opened)
    {
        // Lets the host test with its own record of which chests are opened.
        DungeonFeature feature = Inside;
        return feature == null ? null : NearestChest(feature, player, opened);
    }

    /// <summary>Whether this player is standing at the exit.</summary>
    public bool AtExit(Player player) => NearExit(player);

    /// <summary>Whether this player is standing at a lever.</summary>
    public bool LeverWithin(Player player) => NearestLever(player) != null;

    /// <summary>
    /// Throws the nearest lever - 'E' on its prompt.
    /// </summary>
    public bool PullLeverNear(Player player)
    {
        if (!player.IsAlive) return false;
        DungeonLever lever = NearestLever(player);
        if (lever == null) return false;
        PullLever(lever, player);
        return true;
    }

    // ------------------------------------------------------------------
    // The tactics preview: a looking-glass dungeon
    // ------------------------------------------------------------------

    /// <summary>Doors opened in the inside dungeon.</summary>
    public IReadOnlyList<int> OpenedDoorsNow => Inside == null ? new List<int>() : Memory(Inside).OpenedDoors;

    /// <summary>Rooms whose bosses are down.</summary>
    public IReadOnlyList<int> KilledBossRooms => Inside == null ? new List<int>() : Memory(Inside).KilledBosses;

    /// <summary>
    /// Walks into a building as its keeper authored it: no party, nothing
    /// remembered against them later - the looking-glass starts fresh and
    /// forgets on the way out.
    /// </summary>
    public void EnterMirror(DungeonFeature feature)
    {
        // The site's memory is dropped and recreated empty, and the prop caches are reset so the
        // mirror reads everything fresh.
        Mirror = true;
        Inside = feature;
        _memory.Remove((feature.SiteX, feature.SiteZ));
        Memory(feature);
        _checkpoint = AntechamberSpot;
        _propsFor = null;
        _visibleCache = null;
        _visibleOpenCount = (-1, -1);
        RemoteBossActive = false;
    }

    public void LeaveMirror()
    {
        DungeonFeature feature = Inside;
        // Memory gathered while in the mirror is forgotten.
        if (feature != null) _memory.Remove((feature.SiteX, feature.SiteZ));
        Inside = null;
        Mirror = false;
        RemoteBossActive = false;
        _propsFor = null;
        _visibleCache = null;
        _visibleOpenCount = (-1, -1);
    }

    /// <summary>What the mirror knows is opened, so its chests read the same as the main world's.</summary>
    public void MirrorOpened(IEnumerable<int> chests)
    {
        DungeonFeature feature = Inside;
        if (feature == null) return;
        SavedDungeon mem = Memory(feature);
        // Adds chests not yet recorded and skips duplicates.
        foreach (int chest in chests) if (!mem.OpenedChests.Contains(chest)) mem.OpenedChests.Add(chest);
    }

    public void MirrorForgetOpened()
    {
        DungeonFeature feature = Inside;
        if (feature != null) Memory(feature).OpenedChests.Clear();
    }

    /// <summary>A keeper's lever the bridge relayed: the mirror opens that door too.</summary>
    public void MirrorDoorOpened(int door)
    {
        DungeonFeature feature = Inside;
        if (feature == null) return;
        SavedDungeon mem = Memory(feature);
        if (!mem.OpenedDoors.Contains(door)) mem.OpenedDoors.Add(door);
    }

    // ------------------------------------------------------------------
    // Traps
    // ------------------------------------------------------------------

    /// <summary>The mirror's trap clock: the keeper's world time when there is one, the mirror's own otherwise.</summary>
    public System.Func<double> TrapClock { get; set; }

    /// <summary>The mirror's day: the keeper's configured length, or the game's.</summary>
    public System.Func<float> TrapDayLength { get; set; }

    /// <summary>Trap-clock seconds: the supplied clock when there is one, our own otherwise.</summary>
    public double TrapSeconds => TrapClock?.Invoke() ?? _trapSeconds;

    /// <summary>
    /// The day length traps run by: the supplied one when it is positive, the
    /// configured day otherwise.
    /// </summary>
    public float TrapDay
    {
        get
        {
            // A supplied day length counts only when it is positive.
            float? day = TrapDayLength?.Invoke();
            return day is > 0f ? day.Value : GraphicsTuning.Current.DayLengthSeconds;
        }
    }

    /// <summary>The inside dungeon's traps, built once per dungeon.</summary>
    public DungeonTraps Traps
    {
        get
        {
            DungeonFeature feature = Inside;
            if (feature == null) { _traps = null; return null; }
            // Built on first use, and rebuilt when the inside dungeon differs from the one it was
            // built for.
            _traps ??= DungeonTraps.Build(feature);
            if (_traps.Feature != feature) _traps = DungeonTraps.Build(feature);
            return _traps;
        }
    }

    /// <summary>One contact per cycle and body: a body caught twice in a sweep is struck once.</summary>
    private TrapLatch LatchFor(PlacedTrap trap, object body)
    {
        // Each read stamps the current trap time, which the purge in TickTraps checks.
        if (!_trapLatches.TryGetValue((trap, body), out TrapLatch latch)) _trapLatches[(trap, body)] = latch = new TrapLatch();
        latch.Touched = _trapSeconds;
        return latch;
    }

    private void TickTraps(float dt, IReadOnlyList<Player> players)
    {
        // The keeper's own trap clock advances even when there are no traps.
        _trapSeconds += dt;
        DungeonTraps traps = Traps;
        if (traps == null || !traps.Any) return;

        double now = TrapSeconds;
        float day = TrapDay;
        for (int t = 0; t < traps.All.Count; t++)
        {
            PlacedTrap trap = traps.All[t];
            // Traps far from every living player are not stepped at all.
            if (!PlayerNear(trap, players)) continue;

            // Step through the span this frame crossed rather than read it once
            // at the end, so a short hit window is not skipped.
            int steps = System.Math.Clamp((int)MathF.Ceiling(dt / TrapStepSeconds), 1, 10);
            for (int step = 1; step <= steps; step++)
            {
                // Sub-steps land evenly up to now. With dt = 0.05 and 3 steps, the tested instants
                // are now - 0.033, now - 0.017 and now.
                double instant = now - dt * (steps - step) / steps;
                double c = TrapLaw.Cycle(trap, instant, day);
                long cycle = TrapLaw.CycleNumber(trap, instant, day);

                foreach (Player player in players)
                {
                    // Untouchable players, bosses and spared mobs are never struck. A body must be
                    // within 6 of the sweep, probed 2 voxels above its feet.
                    if (!player.IsAlive || player.Untouchable || !Reaches(trap, player.Position)) continue;
                    TrapMeets(traps, trap, new TrapBody(player, null), c, cycle, day);
                }
                IReadOnlyList<Mob> mobs = entities.Mobs;
                for (int i = 0; i < mobs.Count; i++)
                {
                    Mob mob = mobs[i];
                    if (!mob.IsAlive || mob.IsBoss || mob.Spared || !Reaches(trap, mob.Feet)) continue;
                    TrapMeets(traps, trap, new TrapBody(null, mob), c, cycle, day);
                }
            }
        }

        // Every 5 seconds, latches untouched for 10 seconds are dropped.
        if (_trapSeconds >= _trapPurgeAt)
        {
            _trapPurgeAt = _trapSeconds + 5;
            foreach ((PlacedTrap trap, object key) in _trapLatches.Where(p => p.Value.Touched < _trapSeconds - 10).Select(p => p.Key).ToList())
                _trapLatches.Remove((trap, key));
        }
    }

    private static bool PlayerNear(PlacedTrap trap, IReadOnlyList<Player> players)
    {
        foreach (Player player in players)
            if (player.IsAlive && DistanceToSweep(trap, player.Position) <= ReachVoxels) return true;
        return false;
    }

    /// <summary>
    /// Clamping the point into the sweep box gives the box's nearest point, so the distance is 0
    /// inside it.
    /// </summary>
    private static float DistanceToSweep(PlacedTrap trap, Vector3 point) => Vector3.Distance(Vector3.Clamp(point, trap.SweepMin, trap.SweepMax), point);

    /// <summary>Whether a body stands close enough to the trap's sweep to be met by it.</summary>
    private static bool Reaches(PlacedTrap trap, Vector3 feet) => DistanceToSweep(trap, feet + new Vector3(0f, 2f, 0f)) <= 6f;

    private void TrapMeets(DungeonTraps traps, PlacedTrap trap, TrapBody body, double c, long cycle, float day)
    {
        (Vector3 lo, Vector3 hi) = TrapLaw.BodyBox(body.Feet, body.Width, body.Height);
        TrapKind kind = trap.Kind;
        switch (kind)
        {
            case TrapKind.Geyser:
                // The first contact in a cycle throws the body away from the vent and upward.
                // Staying in the plume burns the body again every 0.4 seconds.
                if (!TrapLaw.GeyserHits(trap, c, lo, hi)) break;
                TrapLatch burn = LatchFor(trap, body.Key);
                float geyserDamage = traps.DamageOf(trap);
                if (burn.Cycle != cycle)
                {
                    burn.Cycle = cycle;
                    burn.NextBurn = _trapSeconds + GeyserBurnSeconds;
                    Vector3 fromVent = new(body.Feet.X - trap.Anchor.X, 0f, body.Feet.Z - trap.Anchor.Z);
                    // A body within 0.05 of the vent's axis (0.0025 squared) is thrown along +X.
                    Vector3 away = fromVent.LengthSquared() > 0.0025f ? Vector3.Normalize(fromVent) : Vector3.UnitX;
                    Strike(body, geyserDamage, away * WorldScale.ToVoxels(4f) + Vector3.UnitY * WorldScale.ToVoxels(9f));
                    entities.FxSound("balloon_ignite", body.Middle, 0.9f, 0.06f);
                    Burst(body.Feet, fire: true, 14);
                }
                else if (_trapSeconds >= burn.NextBurn)
                {
                    burn.NextBurn = _trapSeconds + GeyserBurnSeconds;
                    Strike(body, geyserDamage, null);
                    entities.FxSound("acid_hiss", body.Middle, 0.7f, 0.1f);
                    Burst(body.Feet, fire: true, 6);
                }
                break;

            case TrapKind.Axe:
                if (!TrapLaw.AxeHits(trap, c, lo, hi)) break;
                TrapLatch throwB = LatchFor(trap, body.Key);
                // One throw per pass, however long the body stays in the blade's path.
                if (_trapSeconds < throwB.Until) break;
                throwB.Until = _trapSeconds + AxeLatchSeconds;
                // The blade's motion at this point in its cycle gives the direction of the throw.
                Vector3 driven = TrapLaw.AxeMotion(trap, c);
                if (driven == Vector3.Zero)
                {
                    // A standing blade strikes both ways: away from the side struck.
                    float off = trap.AlongX ? body.Feet.X - trap.Anchor.X : body.Feet.Z - trap.Anchor.Z;
                    driven = (trap.AlongX ? Vector3.UnitX : Vector3.UnitZ) * (off >= 0f ? 1f : -1f);
                }
                Strike(body, traps.DamageOf(trap), driven * WorldScale.ToVoxels(AxeThrow) + Vector3.UnitY * WorldScale.ToVoxels(6f));
                entities.FxSound("hit_hard", body.Middle, 1f, 0.06f);
                entities.FxSound("forge_hammer", body.Middle, 0.8f, 0.08f);
                Burst(body.Middle, fire: false, 12, sparks: true);
                break;

            default:
            {
                // A body in the crusher's path is shoved clear where there is
                // room; one with nowhere to go is crushed.
                float extent = TrapLaw.CrusherExtension(c);
                // The crusher's reach at this point in its cycle decides whether it overlaps the
                // body.
                if (!TrapLaw.CrusherOverlaps(trap, extent, lo, hi)) break;
                TrapLatch crusher = LatchFor(trap, body.Key);
                (int dx, int dz) = trap.Slam;
                Vector3 shove = TrapLaw.CrusherShove(trap, extent, lo, hi);
                Vector3 shoved = body.Feet + shove;
                // A shove is applied only when the shoved spot is clear for the body.
                bool clear = Clear(shoved, body.Width, body.Height);
                if (clear && shove != Vector3.Zero) Shove(body, shoved);
                // The slam strikes once per cycle. A body with no room to be shoved is instead
                // crushed for 1.5× damage every 0.5 seconds.
                if (TrapLaw.CrusherSlamming(c) && crusher.Cycle != cycle)
                {
                    crusher.Cycle = cycle;
                    Vector3 throwing = new(dx, 0f, dz);
                    Strike(body, traps.DamageOf(trap), throwing * WorldScale.ToVoxels(CrusherThrow) + Vector3.UnitY * WorldScale.ToVoxels(7f));
                    Vector3 cry = body.Middle;
                    entities.FxSound("slam_boom", cry, 1f, 0.06f);
                    entities.FxSound("smash_thud", cry, 0.9f, 0.06f);
                    entities.Puff(cry, 28, new Vector3(0.62f, 0.62f, 0.66f), 7f, 0.9f, 0.09f, true);
                    entities.Kick(cry, 0.05f);
                }
                else if (!clear && _trapSeconds >= crusher.NextCrush)
                {
                    crusher.NextCrush = _trapSeconds + 0.5;
                    Strike(body, traps.DamageOf(trap) * CrushScale, null);
                    entities.FxSound("smash_thud", body.Middle, 1f, 0.06f);
                    entities.FxDust(body.Middle, 8);
                }
                break;
            }
        }
    }

    private static void Strike(TrapBody body, float damage, Vector3? throwing)
    {
        // Players take the damage with the throw as knockback, and are hurled unless unmovable.
        // Mobs take plain damage and are then flung.
        if (body.Player is Player player)
        {
            // No guard turns a trap, and its throw is the blow's push.
            player.ApplyDamage(damage, throwing ?? Vector3.Zero, null, true, true);
            if (throwing is { } throws && !player.Unmovable) player.Hurl(throws);
            return;
        }
        if (body.Mob is Mob mob)
        {
            mob.ApplyDamage(damage, Vector3.Zero, null);
            if (throwing is { } sends) mob.Fling(sends);
        }
    }

    /// <summary>Moves a body the trap pushed; a player's move is reported unless it is too small to matter.</summary>
    private void Shove(TrapBody body, Vector3 to)
    {
        // The player's move is reported only when it is longer than 0.02.
        if (body.Player is Player player)
        {
            float probed = Vector3.Distance(player.Position, to);
            player.ShoveTo(to);
            if (probed > TrapStepSeconds) Moved?.Invoke(player, to);
            return;
        }
        if (body.Mob is Mob mob) mob.PlaceFeet(to);
    }

    private void Burst(Vector3 at, bool fire, int count, bool sparks = false)
    {
        // Fire is orange and rises slowly, sparks are yellow, and plain dust is grey.
        Vector3 tint = fire ? new Vector3(1f, 0.55f, 0.12f)
            : sparks ? new Vector3(1f, 0.85f, 0.4f)
            : new Vector3(0.62f, 0.62f, 0.66f);
        entities.Puff(at, count, tint, fire ? 5f : 6f, fire ? -0.2f : 0.7f, fire ? 0.07f : 0.05f, false);
    }

    /// <summary>
    /// A shared empty list, used where no players should be considered, as in forced fight endings.
    /// </summary>
    private static readonly Player[] NoPlayers = System.Array.Empty<Player>();

    /// <summary>
    /// One boss room's fight. Armed and Empty are seconds, Sealed holds indices into Slabs, Entry
    /// keeps each player's first clear spot inside, and Roster holds the room's spawner mobs for
    /// EndFight.
    /// </summary>
    private sealed class BossFight
    {
        public int Room;
        public Vector3 Anchor;
        public float Armed;
        public float Empty;
        public bool Vanished;
        public bool Announced;
        public List<Mob> Bosses = [];
        public readonly List<Mob> Roster = [];
        public List<DungeonFeature.SealSlab> Slabs = [];
        public readonly HashSet<int> Sealed = [];
        public readonly Dictionary<Player, Vector3> Entry = [];
    }

    /// <summary>
    /// One walled-off cell. It holds the override and the live block from before the seal, whether
    /// the seal was actually written, the hatch hold keeping it, and the fight rooms holding it.
    /// Prior prefers the override.
    /// </summary>
    private sealed class SealCell
    {
        public BlockType? PriorOverride;
        public BlockType PriorLive;
        public bool Written;
        public HatchHold Standing;
        public BlockType Prior => PriorOverride ?? PriorLive;
        public BlockType Seal = BlockType.DarkPlank;
        public readonly HashSet<int> Holders = [];
    }

    /// <summary>
    /// Being a record, two holds compare equal when their room, slab and top are equal.
    /// </summary>
    private sealed record HatchHold(int Room, DungeonFeature.SealSlab Slab, int Top);

    private sealed class TrapLatch
    {
        public double Until;
        public double NextBurn;
        public double NextCrush;
        public double Touched;
        /// <summary>
        /// Starts at long.MinValue, so a first contact counts as a new cycle.
        /// </summary>
        public long Cycle = long.MinValue;
    }

    private readonly struct TrapBody(Player player, Mob mob)
    {
        public readonly Player Player = player;
        public readonly Mob Mob = mob;
        /// <summary>
        /// The player or mob object itself keys the trap latches.
        /// </summary>
        public object Key => (object)Player ?? Mob;
        public Vector3 Feet => Player != null ? Player.Position : Mob.Feet;
        public float Width => Player != null ? Player.Width : Mob.Kind.Width;
        public float Height => Player != null ? Player.Height : Mob.Height;
        public Vector3 Middle => Feet + new Vector3(0f, Height * 0.5f, 0f);
    }
}
