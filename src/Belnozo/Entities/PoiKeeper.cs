using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Belnozo.Entities;

/// <summary>
/// Keeps the points of interest about the player: wakes their defenders and bosses within range, puts them down when
/// the player walks away, and remembers which bosses were killed and which chests were opened.
/// </summary>
public sealed partial class PoiKeeper
{
    private VoxelWorld _world;
    private EntityManager _entities;
    private ItemDatabase _items;
    private MobDatabase _mobs;
    private readonly Random _random;
    private readonly Dictionary<(int X, int Z), SavedPoi> _memory = new Dictionary<(int, int), SavedPoi>();
    private readonly Dictionary<(int X, int Z), List<(int RosterIndex, Mob Mob)>> _awake = new Dictionary<(int, int), List<(int, Mob)>>();
    private readonly List<WorldFeature> _scratch = new List<WorldFeature>();
    private List<PoiFeature> _near = new List<PoiFeature>();
    private Vector3 _nearAt = new Vector3(float.MinValue, 0f, float.MinValue);
    private int _nearVersion;
    private int _nearPlanned = -1;

    private readonly Dictionary<(int X, int Z), HashSet<int>> _owed = new Dictionary<(int, int), HashSet<int>>();
    private readonly Dictionary<(int X, int Z), HashSet<int>> _downed = new Dictionary<(int, int), HashSet<int>>();
    /// <summary>
    /// The bosses standing at each POI, by roster index.
    /// </summary>
    private readonly Dictionary<(int X, int Z), List<(int Index, Mob Mob)>> _bossesUp = new Dictionary<(int, int), List<(int, Mob)>>();
    private readonly HashSet<((int X, int Z) Site, int Index)> _felled = new HashSet<((int, int), int)>();

    public const float PitReach = 3.4f;
    private readonly List<(string Role, Vector3 Position, bool FacingNorth, int RosterIndex)> _visible = new List<(string, Vector3, bool, int)>();
    private (int BaseX, int BaseZ, int Poi, int Devotion) _visibleStamp = (-1, -1, -1, -1);

    public const int PitYield = 3;
    public const float DeathHoldSeconds = 2f * 60f;
    private readonly HashSet<(int X, int Z)> _deathHold = new HashSet<(int, int)>();
    private readonly Dictionary<Player, double> _fellAt = new Dictionary<Player, double>(ReferenceEqualityComparer.Instance);
    /// <summary>The entity trader the settlements carry, by what it is called in the data.</summary>
    public const string TraderTypeId = "poi_trader";

    /// How far past the wake range a man will follow a guest before the order gives out and he goes back.
    private const float LeashBeyond = 20f;
    private const float EdgeBeyond = 24f;
    /// Seconds of rest between trips, a range drawn per guest.
    private const float RestLeast = 5f;
    private const float RestMost = 14f;
    /// How far each outing roams from the standing place, chosen per guest among the places it can reach.
    private const float StrollMost = 40f;
    private readonly Dictionary<(int X, int Z), Hold> _holds = new Dictionary<(int, int), Hold>();
    private readonly Dictionary<(int X, int Z), int> _lastClear = new Dictionary<(int, int), int>();
    private readonly Dictionary<(int X, int Z), HashSet<int>> _hostileOwed = new Dictionary<(int, int), HashSet<int>>();

    /// <summary>What the last Update read of the player's position.</summary>
    private Vector3 _playerAt;
    /// <summary>The most mobs one POI keeps awake at once.</summary>
    public const int MobCapPerPoi = 50;
    /// <summary>
    /// Time away before the player counts as someone new.
    /// </summary>
    public const float JoinerResetSeconds = 10f * 60f;
    public const float StepShare = 0.5f;
    /// <summary>Extra mob health per group member.</summary>
    public const float GroupHealthPerMember = 0.1f;
    /// <summary>Extra boss health per group member.</summary>
    public const float BossHealthPerMember = 0.05f;
    /// <summary>Extra boss damage per group member.</summary>
    public const float BossDamagePerMember = 0.1f;
    private readonly Dictionary<(int X, int Z), Crowd> _crowds = new Dictionary<(int, int), Crowd>();
    private readonly Dictionary<(int X, int Z), HashSet<Player>> _strikers = new Dictionary<(int, int), HashSet<Player>>();
    private readonly Dictionary<(int X, int Z), PoiFeature> _awakeFeatures = new Dictionary<(int, int), PoiFeature>();

    /// <summary>The player set the loop works against this frame - server or solo host - not everyone awake.</summary>
    private IReadOnlyList<Player> _partyList = Array.Empty<Player>();
    private readonly List<Player> _alive = new List<Player>();

    private readonly List<PoiFeature> _sites = new List<PoiFeature>();

    private readonly HashSet<(int SiteX, int SiteZ)> _seen = new HashSet<(int, int)>();
    private readonly List<Player> _inside = new List<Player>();
    private readonly Dictionary<Player, (Vector3 At, List<PoiFeature> Sites)> _playerNear = new Dictionary<Player, (Vector3, List<PoiFeature>)>(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<(int, int, int), (MobKind Kind, MobBlueprint Print)> _kinds = new Dictionary<(int, int, int), (MobKind, MobBlueprint)>();

    public const float StartReachVoxels = 200f;

    /// <summary>The fisherman's entity type, by what it is called in the data.</summary>
    public const string FishermanTypeId = "poi_fisherman";
    /// <summary>The fisherman's save key.</summary>
    public const string Fisherman = "fisherman";

    /// <summary>The residents seated at each POI.</summary>
    private readonly Dictionary<(int X, int Z), Villager> _residents = new Dictionary<(int, int), Villager>();

    public PoiKeeper(VoxelWorld world, EntityManager entities, ItemDatabase items, MobDatabase mobs, int seed)
    {
        _world = world;
        _entities = entities;
        _items = items;
        _mobs = mobs;
        _random = new Random(seed ^ 2327);
    }

    /// <summary>Announcements for the player, such as a boss falling.</summary>
    public event Action<string> Announce;

    private SavedPoi Memory(PoiFeature feature)
    {
        // The entry is rebuilt when the site now holds a different POI than the one remembered, so
        // kills and opened chests from the old POI never carry over to the new one.
        if (!_memory.TryGetValue((feature.SiteX, feature.SiteZ), out SavedPoi saved) || !string.Equals(saved.Poi, feature.Blueprint.Id, StringComparison.OrdinalIgnoreCase))
        {
            _memory[(feature.SiteX, feature.SiteZ)] = saved = new SavedPoi { X = feature.SiteX, Z = feature.SiteZ, Poi = feature.Blueprint.Id };
        }
        return saved;
    }

    /// <summary>
    /// The POIs about the player: the feature source's list where one is set, otherwise a look-around 200 voxels
    /// each way that is refreshed only once the player has walked 32 voxels or the feature plan has changed.
    /// </summary>
    private List<PoiFeature> Nearby(Vector3 position)
    {
        if (FeatureSource != null)
        {
            _near = FeatureSource(position).ToList();
            return _near;
        }
        float dx = position.X - _nearAt.X, dz = position.Z - _nearAt.Z;
        int planned = _world.Generator.Features.Version;
        // The cached list is kept while the player stays within 32 voxels of the last look-around
        // and the feature plan version is unchanged; moving 31 voxels reuses it, moving 33
        // rebuilds it.
        if (dx * dx + dz * dz < 32f * 32f && planned == _nearPlanned)
        {
            return _near;
        }
        _nearAt = position;
        _nearPlanned = planned;
        // Bumped on every rebuild so readers can tell a fresh list from a reused one.
        _nearVersion++;
        int x = (int)position.X, z = (int)position.Z;
        // The rectangle reaches 200 voxels each way, so at (1000, 500) it spans x 800 to 1200 and
        // z 300 to 700.
        _world.Generator.Features.Collect(new RectI(x - 200, z - 200, x + 200, z + 200), _scratch);
        _near = _scratch.OfType<PoiFeature>().ToList();
        return _near;
    }

    /// <summary>
    /// Put down the POIs the player has left behind and visit every POI nearby, waking those within wake range.
    /// Underground, every awake POI is put down.
    /// </summary>
    public void Update(float dt, Player player, bool underground = false)
    {
        _playerAt = player.Position;
        // Holds tick before the underground check, so they keep running while the player is below
        // ground.
        TickHolds(dt);

        if (underground)
        {
            // Only living mobs are dismissed; dead ones are left as they lie.
            foreach (List<(int, Mob)> ups in _awake.Values)
            {
                foreach ((int _, Mob up) in ups.Where(p => p.Item2.IsAlive))
                {
                    _entities.Dismiss(up);
                }
            }
            // The keys are copied first because PutTheBossesDown may change the collections being
            // walked.
            foreach ((int X, int Z) key in _awake.Keys.ToList())
            {
                PutTheBossesDown(key);
            }
            _awake.Clear();
            return;
        }

        List<PoiFeature> near = Nearby(player.Position);

        // The key list is copied because awake sites are removed inside the loop.
        foreach ((int X, int Z) key in _awake.Keys.ToList())
        {
            PoiFeature feature = near.FirstOrDefault(f => f.SiteX == key.X && f.SiteZ == key.Z);
            float dx = key.X - player.Position.X, dz = key.Z - player.Position.Z;
            // A site falls asleep when it has dropped out of the nearby list or lies beyond sleep
            // range, which is measured separately from wake range.
            if (feature == null || dx * dx + dz * dz > SleepRange * SleepRange)
            {
                foreach ((int Index, Mob Mob) in _awake[key].Where(p => p.Mob.IsAlive))
                {
                    _entities.Dismiss(Mob);
                }
                PutTheBossesDown(key);
                _awake.Remove(key);
            }
        }

        foreach (PoiFeature feature in near)
        {
            float dx = feature.SiteX - player.Position.X, dz = feature.SiteZ - player.Position.Z;
            Visit(feature, dx * dx + dz * dz <= WakeRange * WakeRange, dt);
        }
    }

    private void Visit(PoiFeature feature, bool inRange, float dt)
    {
        (int X, int Z) key = (feature.SiteX, feature.SiteZ);
        // A held POI that the story now owns is given up before any waking happens.
        if (Memory(feature).Held && StoryOwns(feature))
        {
            Forfeit(feature);
        }
        // A site wakes when in range or when WakesEarly says so, but WaitsToWake returning true
        // always holds it back; a null WaitsToWake never blocks.
        if (!_awake.ContainsKey(key) && (inRange || (WakesEarly?.Invoke(feature) ?? false)) && WaitsToWake?.Invoke(feature) != true)
        {
            WakeSite(feature);
        }
        // Checked again rather than using the earlier test, since WakeSite above may have just
        // added the key.
        if (_awake.TryGetValue(key, out _))
        {
            SeatResident(feature);
            SettlePacks(feature, _awake[key]);
            SettleBosses(feature);
            SettleHold(feature, dt);
        }
    }

    /// <summary>
    /// Visits a POI as if the player were within wake range, for tests.
    /// </summary>
    internal void VisitForChecks(PoiFeature feature, float dt) => Visit(feature, true, dt);

    public System.Func<PoiFeature, bool> HoldsThePacksDown { get; set; }

    /// <summary>
    /// Whether a once-only boss that was killed at this POI rises again.
    /// </summary>
    public Func<PoiFeature, bool> BringsTheBossesBack { get; set; }
    /// <summary>
    /// Whether a POI wakes before a player comes within wake range.
    /// </summary>
    public Func<PoiFeature, bool> WakesEarly { get; set; }
    /// <summary>
    /// Whether a POI that would wake must still wait.
    /// </summary>
    public Func<PoiFeature, bool> WaitsToWake { get; set; }

    /// <summary>
    /// Whether a POI's interior chests are hidden right now.
    /// </summary>
    public Func<PoiFeature, bool> HidesChests { get; set; }

    /// <summary>
    /// The floor cells of the interior chests of every nearby POI whose chests are hidden.
    /// </summary>
    public HashSet<(int, int)> HiddenInteriorChestCells(Vector3 position)
    {
        HashSet<(int, int)> hidden = new HashSet<(int, int)>();
        // The delegate is read once into a local so one call sees the same gate throughout.
        Func<PoiFeature, bool> gate = HidesChests;
        if (gate == null)
        {
            return hidden;
        }
        foreach (PoiFeature feature in Nearby(position))
        {
            if (gate(feature))
            {
                foreach (PoiChest chest in feature.Blueprint.Chests)
                {
                    if (chest.InteriorBuilding.HasValue)
                    {
                        (float X, _, float Z) = feature.ChestWorld(chest);
                        // Cells are floored, not truncated, so a chest at x = -0.5 falls in cell
                        // -1 rather than 0.
                        hidden.Add(((int)MathF.Floor(X), (int)MathF.Floor(Z)));
                    }
                }
            }
        }
        return hidden;
    }

    public Action<PoiFeature, Mob> PackWoke { get; set; }

    public Action<PoiFeature, IReadOnlyList<Mob>> PacksStood { get; set; }

    /// <summary>A boss was staged (fresh, or back).</summary>
    public event Action<PoiFeature, PoiBoss, Mob> BossStaged;

    /// <summary>
    /// A boss standing at a POI was killed. Not fired when a boss is dismissed.
    /// </summary>
    public event Action<PoiFeature, PoiBoss, Mob> BossFelled;

    /// <summary>Each live boss at the POIs about the player right now.</summary>
    public IEnumerable<(PoiFeature Feature, PoiBoss Boss, Mob Mob)> BossesUp
    {
        get
        {
            // Only sites in the last computed nearby list are reported, so a boss at a site
            // outside it is left out even while still listed as up.
            foreach (PoiFeature feature in _near)
            {
                if (_bossesUp.TryGetValue((feature.SiteX, feature.SiteZ), out List<(int Index, Mob Mob)> ups))
                {
                    foreach ((int index, Mob mob) in ups)
                    {
                        // Indices outside the current roster are skipped, which guards against a
                        // blueprint whose boss list has shrunk.
                        if (index >= 0 && index < feature.Blueprint.Bosses.Count)
                        {
                            yield return (feature, feature.Blueprint.Bosses[index], mob);
                        }
                    }
                }
            }
        }
    }

    /// <summary>Whether a POI is awake and everything owed there has come down.</summary>
    public bool Cleared(PoiFeature feature)
    {
        (int X, int Z) key = (feature.SiteX, feature.SiteZ);
        // With nothing owed, or an empty owed set, an awake site counts as cleared at once; a
        // sleeping site is never cleared.
        return _awake.ContainsKey(key) && (!_owed.TryGetValue(key, out HashSet<int> owed) || owed.Count == 0 || (_downed.TryGetValue(key, out HashSet<int> down) && owed.IsSubsetOf(down)));
    }

    /// <summary>How many of a feature's men are standing right now, or -1 while the site is dismissed.</summary>
    public int Standing(PoiFeature feature)
    {
        // A mob must be both alive and still held by the entity manager to count as standing.
        return _awake.TryGetValue((feature.SiteX, feature.SiteZ), out List<(int, Mob)> pairs) ? pairs.Count(p => p.Item2.IsAlive && _entities.Mobs.Contains(p.Item2)) : -1;
    }

    /// <summary>Every living mob kept at this POI right now.</summary>
    public IEnumerable<Mob> PacksOf(PoiFeature feature)
    {
        return _awake.TryGetValue((feature.SiteX, feature.SiteZ), out List<(int, Mob)> pairs)
            ? pairs.Where(p => p.Item2.IsAlive && _entities.Mobs.Contains(p.Item2)).Select(p => p.Item2)
            : Array.Empty<Mob>();
    }

    public bool Keeps(Mob mob)
    {
        // Bosses and hold fighters or besiegers count as kept too, not only pack mobs.
        return _awake.Values.Any(live => live.Any(p => ReferenceEquals(p.Item2, mob)))
            || _bossesUp.Values.Any(up => up.Any(u => ReferenceEquals(u.Item2, mob)))
            || _holds.Values.Any(hold => hold.Fighters.Contains(mob) || hold.Besiegers.Any(b => ReferenceEquals(b.Item2, mob)));
    }

    /// <summary>Whether the boss at this roster index has been killed here for good.</summary>
    public bool BossKilled(PoiFeature feature, int index)
    {
        return Memory(feature).KilledBosses.Contains(index);
    }

    /// <summary>Whether the chest at this roster index has been opened here.</summary>
    public bool ChestOpened(PoiFeature feature, int index)
    {
        return _memory.TryGetValue((feature.SiteX, feature.SiteZ), out SavedPoi saved)
            && string.Equals(saved.Poi, feature.Blueprint.Id, StringComparison.OrdinalIgnoreCase) && saved.OpenedChests.Contains(index);
    }

    /// <summary>
    /// Keep the POI's bosses standing. A dead boss is taken off the list, remembered if he comes only once, and
    /// announced; every boss not standing rises at his spawn unless he was killed for good and is not brought back,
    /// was felled this run, or waits for the POI to be cleared first.
    /// </summary>
    private void SettleBosses(PoiFeature feature)
    {
        List<PoiBoss> bosses = feature.Blueprint.Bosses;
        if (bosses.Count == 0)
        {
            return;
        }

        (int X, int Z) key = (feature.SiteX, feature.SiteZ);
        SavedPoi saved = Memory(feature);

        // A held POI stages no bosses and does not record deaths until the hold ends.
        if (saved.Held)
        {
            return;
        }

        if (!_bossesUp.TryGetValue(key, out List<(int Index, Mob Mob)> up))
        {
            _bossesUp[key] = up = new List<(int, Mob)>();
        }

        // A killed boss is remembered; a dismissed one is simply taken off the list.
        foreach ((int Index, Mob Mob) entry in up.ToList())
        {
            // A mob that left the entity manager while alive was dismissed, not killed, so only
            // the dead branch below records the kill.
            if (!entry.Mob.IsAlive || !_entities.Mobs.Contains(entry.Mob))
            {
                up.Remove(entry);
                if (!entry.Mob.IsAlive && entry.Index >= 0 && entry.Index < bosses.Count)
                {
                    PoiBoss boss = bosses[entry.Index];
                    // The contains check keeps the killed list free of duplicates.
                    if (boss.OnceOnly && !saved.KilledBosses.Contains(entry.Index))
                    {
                        saved.KilledBosses.Add(entry.Index);
                    }
                    // The felled set is kept in memory only, so within this run any killed boss
                    // stays down even if BringsTheBossesBack allows a once-only boss to rise.
                    _felled.Add((key, entry.Index));
                    BossFelled?.Invoke(feature, boss, entry.Mob);
                    Announce?.Invoke(BossName(boss).ToUpperInvariant() + " FALLS");
                }
            }
        }

        for (int index = 0; index < bosses.Count; index++)
        {
            PoiBoss boss = bosses[index];
            if (up.Any(u => u.Index == index))
            {
                continue;
            }
            // Only a true result brings a once-only boss back; a null delegate or false leaves him
            // dead.
            if (boss.OnceOnly && saved.KilledBosses.Contains(index) && BringsTheBossesBack?.Invoke(feature) != true)
            {
                continue;
            }
            // Felled this run: he does not rise again.
            if (_felled.Contains((key, index)))
            {
                continue;
            }
            // Such a boss rises only after Cleared holds, which also needs the site to be awake.
            if (boss.WaitsForTheClear && !Cleared(feature))
            {
                continue;
            }

            Mob resurrected = StageBoss(feature, boss);
            // A boss whose mob cannot be resolved is not listed, so staging is tried again on
            // later visits.
            if (resurrected != null)
            {
                up.Add((index, resurrected));
            }
        }
    }

    private Mob StageBoss(PoiFeature feature, PoiBoss boss, SavedStander left = null)
    {
        DungeonBoss card = boss.Card;
        // The override is cloned so that filling in the size below never writes back into the
        // shared card.
        MobStatOverride body = card.Override.Clone();
        // The card's size fills in only when the override leaves it unset.
        body.SizeMultiplier ??= card.SizeMultiplier;
        MobKind kind = ResolveMob(card.Mob, body, out MobBlueprint print);
        if (kind == null)
        {
            return null;
        }
        MobKind sized = MobKind.PersonSized(kind, body.SizeMultiplier ?? card.SizeMultiplier);
        // At his spawn, moved clear of his door when he has one.
        Vector3 position = feature.BossWorld(boss);
        // A saved stander comes back where he was left.
        if (left != null)
        {
            position = new Vector3(left.X, left.Y, left.Z);
        }
        else if (feature.BossDoor(boss) is (Vector3 at, Vector3 dir))
        {
            // Moving clear of the door is skipped for a saved stander, who keeps his exact saved
            // place.
            position = ClearOfTheDoor(position, dir, sized);
        }
        // The tier is taken from where the boss actually stands, after any door or saved-position
        // move.
        int tier = _entities.TierFor((int)position.X, (int)position.Z);
        Mob resurrected = _entities.SpawnAt(sized, position, tier, persistent: true);
        // An empty loot list becomes null rather than an empty table.
        resurrected.LootTable = card.Loot.Count > 0 ? card.Loot : null;
        resurrected.KinPrint = print;
        resurrected.IsBoss = true;
        if (print != null)
        {
            _entities.ApplyDesign(resurrected, print);
        }
        foreach (string ability in card.Abilities)
        {
            resurrected.Abilities.Add(ability);
        }
        foreach (var (key, tuning) in card.AbilityTuning)
        {
            resurrected.BossTuning[key] = tuning;
        }
        card.ArmTheGunslinger(resurrected);
        // The home box spans the blueprint's block footprint in world space; the max side gets +1
        // so the box covers the whole far block. For blocks from x 0 to 9 at site 100, it runs
        // from 100 to 110.
        if (resurrected.KeepsAwayMetres > 0f && feature.Blueprint.Blocks.Count > 0)
        {
            resurrected.HomeBox = new Vector4(
                feature.SiteX + feature.Blueprint.Blocks.Min(c => c.X),
                feature.SiteZ + feature.Blueprint.Blocks.Min(c => c.Z),
                feature.SiteX + feature.Blueprint.Blocks.Max(c => c.X) + 1,
                feature.SiteZ + feature.Blueprint.Blocks.Max(c => c.Z) + 1);
        }
        // Facing comes first from the saved stander, then from the door direction, and otherwise
        // from the rotation's low two bits as quarter turns; rotation 3 gives 1.5 pi.
        resurrected.Facing = left != null
            ? left.Facing
            : feature.BossDoor(boss) is (_, Vector3 dir2) ? MathF.Atan2(dir2.Z, dir2.X) : (boss.Rotation & 3) * MathF.PI * 0.5f;
        if (left != null)
        {
            // Saved health is restored after ApplyDesign and the abilities are set, so those steps
            // cannot overwrite it.
            resurrected.SetHealthShare(left.Health);
        }
        BossStaged?.Invoke(feature, boss, resurrected);
        Console.WriteLine($"POI: {BossName(boss)} stands at {feature.Blueprint.Name} ({position.X:F0}, {position.Z:F0}).");
        return resurrected;
    }

    /// <summary>Whether a body standing at a point can open a chest: within
    /// <see cref="PitReach"/> across, and from two below the chest to four above it.</summary>
    public static bool ChestInReach(Vector3 at, PoiFeature feature, PoiChest chest)
    {
        (float cx, float cy, float cz) = feature.ChestWorld(chest);
        float dx = at.X - cx, dz = at.Z - cz, dy = at.Y - cy;
        return dx * dx + dz * dz <= PitReach * PitReach && dy > -2f && dy < 4f;
    }

    /// <summary>The nearest unopened chest a player can open, of the sites about them that show
    /// their chests; null when none is in reach.</summary>
    private (PoiFeature feature, int chestIndex)? NearestUnopenedChest(Player player)
    {
        (PoiFeature, int)? best = null;
        float bestDistance = float.MaxValue;
        foreach (PoiFeature feature in Nearby(player.Position))
        {
            if (HidesChests?.Invoke(feature) == true) continue;
            SavedPoi mem = Memory(feature);
            for (int i = 0; i < feature.Blueprint.Chests.Count; i++)
            {
                PoiChest chest = feature.Blueprint.Chests[i];
                if (mem.OpenedChests.Contains(i) || !ChestInReach(player.Position, feature, chest)) continue;
                (float cx, _, float cz) = feature.ChestWorld(chest);
                float distance = (player.Position.X - cx) * (player.Position.X - cx) + (player.Position.Z - cz) * (player.Position.Z - cz);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = (feature, i);
            }
        }
        return best;
    }

    /// <summary>Puts an item on a trader's table once.</summary>
    private static void AddGood(List<string> goods, string itemId)
    {
        if (!goods.Contains(itemId)) goods.Add(itemId);
    }

    /// <summary>Adds a standing spot unless one already stands within a block of it.</summary>
    private static void AddSpot(List<Vector3> spots, Vector3 at)
    {
        if (!spots.Any(s => Vector3.DistanceSquared(s, at) < 1f)) spots.Add(at);
    }
}
