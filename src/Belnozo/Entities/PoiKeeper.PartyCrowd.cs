using System.Numerics;
using System.Text.Json;
using System.Linq;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// Keeps the world's points of interest: wakes the sites near players,
/// puts them to sleep when nobody is near any more, grows their packs as
/// players come in, and scales their mobs to the party that is there.
/// </summary>
public sealed partial class PoiKeeper {
    internal float BlowFactorForChecks(PoiFeature feature, Mob person) {
        if (_holds.TryGetValue((feature.SiteX, feature.SiteZ), out var hold))
            return hold.BlowFactor.GetValueOrDefault(person, 1f);
        return 1f;
    }

    /// <summary>
    /// What this site's memory holds. For checks.
    /// </summary>
    internal SavedPoi MemoryForChecks(PoiFeature feature) => Memory(feature);

    /// <summary>
    /// Every mob a site's packs hold right now, alive or not. For checks.
    /// </summary>
    internal List<Mob> PacksForChecks(PoiFeature feature)
        => _awake.TryGetValue((feature.SiteX, feature.SiteZ), out var packs)
            ? packs.Select(p => p.Item2).ToList()
            : new List<Mob>();

    /// <summary>
    /// A site's pack mobs that are still alive, each with its pack index.
    /// For checks.
    /// </summary>
    internal List<(int Pack, Mob Mob)> LiveForChecks(PoiFeature feature)
        => _awake.TryGetValue((feature.SiteX, feature.SiteZ), out var packs)
            ? packs.Where(p => p.Item2.IsAlive).ToList()
            : new List<(int, Mob)>();

    public VillagerSpawner? NpcLibrary { get; set; }

    /// <summary>
    /// Whether this site keeps a named person. A trader keeps their stall
    /// day and night; a fisherman keeps their spot on the water.
    /// </summary>
    public static bool KeepsAPlace(string typeId)
        => string.Equals(typeId, TraderTypeId, StringComparison.OrdinalIgnoreCase)
        || string.Equals(typeId, FishermanTypeId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The library's version of a made NPC type, when the library knows
    /// one. A trading copy with no stock of its own takes the made type's
    /// stock.
    /// </summary>
    internal NpcTypeBlueprint Kept(NpcTypeBlueprint made) {
        var type = NpcLibrary?.TypeOf(made.Id);
        if (type == null) return made;
        var kept = type.Copy();
        // The library's type is copied so the library's own design stays untouched. The made
        // type's stock is copied into a new list.
        if (kept.Merchant.Trades && kept.Merchant.Stock.Count == 0)
            kept.Merchant.Stock = [.. made.Merchant.Stock];
        return kept;
    }

    /// <summary>
    /// The site's own person, built from the library's design. Null when
    /// there is no library or it has no design for the type.
    /// </summary>
    private Villager? FromTheLibrary(NpcTypeBlueprint type, PoiFeature feature, Vector3 feet, float facing)
    {
        var library = NpcLibrary;
        if (library == null || !library.HasDesign(type)) return null;
        // An enemy design stands nobody at the place: the person is drawn as the code draws him.
        if (_mobs?.ForVillager(type.Id) is { Hostile: true }) return null;
        return library.PersonFor(type, (feature.SiteX, feature.SiteZ), feature.Blueprint.Name, feet, facing);
    }

    /// <summary>
    /// How many of a base count a crowd of this many steps comes to: each
    /// step adds half the base, rounded half up.
    /// </summary>
    public static int ScaledCount(int baseCount, int steps)
        => (baseCount * (2 + Math.Max(0, steps)) + 1) / 2;

    /// <summary>
    /// Set once UpdateMany has run: the keeper serves several players at
    /// once rather than one.
    /// </summary>
    public bool IsPartyKeeper { get; private set; }

    /// <summary>
    /// Each player's group (their server-known party members), so a group
    /// of two standing in one site counts as one party. Null counts every
    /// player alone.
    /// </summary>
    public Func<Player, IReadOnlyList<Player>>? GroupOf { get; set; }

    /// <summary>
    /// Who a person on this server is, for keeping a count. Unset, the
    /// player instance itself is the identity.
    /// </summary>
    public Func<Player, object>? IdentityOf { get; set; }

    /// <summary>
    /// With no identity function, or when it returns null, the player instance stands as identity.
    /// </summary>
    private object Identity(Player player) => IdentityOf?.Invoke(player) ?? player;

    /// <summary>
    /// Every PoI in reach of a position. When set it answers instead of
    /// the generator's feature store, which the keeper otherwise asks
    /// itself.
    /// </summary>
    public Func<Vector3, IReadOnlyList<PoiFeature>>? FeatureSource { get; set; }

    /// <summary>
    /// The site being kept right now. Set while a site is visited in
    /// UpdateMany, so anything a site does to the world knows whose site
    /// it is working inside.
    /// </summary>
    public PoiFeature? CurrentSite { get; private set; }

    /// <summary>
    /// Seconds of keeping summed over UpdateMany calls; a crowd's counting
    /// times are read off this.
    /// </summary>
    public double PartySeconds { get; private set; }

    /// <summary>
    /// Keeps every PoI the party has near it, counting the party up as
    /// each one wakes.
    /// </summary>
    public void UpdateMany(float dt, IReadOnlyList<Player> players)
    {
        // This is never reset once set.
        IsPartyKeeper = true;
        _partyList = players;
        PartySeconds += dt;

        _alive.Clear();
        foreach (var player in players)
            if (player.IsAlive) _alive.Add(player);
        NoteTheFallen(players);

        // Holds are ticked before any site is put to sleep.
        TickHolds(dt);

        foreach (var key in _awake.Keys.ToList())
        {
            // Any living player within SleepRange keeps the site awake and lifts its hold for the
            // fallen. Without one, the site sleeps unless that hold still stands.
            if (AnyWithin(key, SleepRange)) _deathHold.Remove(key);
            else if (!HoldsForTheFallen(key)) SleepParty(key);
        }

        // A site advances at most 0.1 s per call, so one long frame cannot jump a site far ahead.
        float slice = MathF.Min(dt, 0.1f);
        _sites.Clear();
        _seen.Clear();
        // Each site is visited once per call even when several players' circles reach it.
        foreach (var player in _alive)
            foreach (var feature in NearbyFor(player))
                if (_seen.Add((feature.SiteX, feature.SiteZ)))
                    _sites.Add(feature);
        // Sites still awake stay in the list even when no living player's
        // circle reaches them.
        foreach (var awake in _awakeFeatures)
            if (_awake.ContainsKey(awake.Key) && _seen.Add(awake.Key))
                _sites.Add(awake.Value);
        // The cache is pruned only once it outgrows the party by more than eight, not on every
        // call.
        if (_playerNear.Count > players.Count + 8) PrunePlayers(players);

        foreach (var feature in _sites)
        {
            var key = (feature.SiteX, feature.SiteZ);
            _inside.Clear();
            Player? nearest = null;
            float best = float.MaxValue;
            foreach (var player in _alive)
            {
                float d = FlatD2(key, player);
                if (d < best)
                {
                    best = d;
                    nearest = player;
                }
                if (d <= WakeRange * WakeRange) _inside.Add(player);
            }
            // With no living player about, an awake site takes the nearest
            // fallen player within sleep range as its waking point. A site
            // that is asleep is never woken by the fallen.
            if (nearest == null && _awake.ContainsKey(key)) nearest = NearestFallenWithin(key, SleepRange);
            if (nearest != null)
            {
                // Players inside are ordered nearest first for the visit.
                _inside.Sort((a, b) => FlatD2(key, a).CompareTo(FlatD2(key, b)));
                _playerAt = nearest.Position;
                CurrentSite = feature;
                PollStrikers(key);
                // The site is woken only when someone living is inside WakeRange. A fallen player
                // as waking point only keeps it going.
                Visit(feature, _inside.Count > 0, slice);
                if (_awake.ContainsKey(key))
                {
                    // The stored feature is refreshed to the latest instance seen.
                    _awakeFeatures[key] = feature;
                    KeepTheCrowd(feature, key);
                }
                else _awakeFeatures.Remove(key);
                CurrentSite = null;
            }
        }
    }

    // Squared distance on the floor; height does not count.
    private float FlatD2((int X, int Z) key, Player p)
    {
        float dx = key.X - p.Position.X, dz = key.Z - p.Position.Z;
        return dx * dx + dz * dz;
    }

    private bool AnyWithin((int, int) key, float range)
    {
        foreach (var player in _alive)
            if (FlatD2(key, player) <= range * range) return true;
        return false;
    }

    /// <summary>
    /// Puts a site to sleep: a site held for the fallen first has its
    /// standing taken, its living pack mobs are dismissed, its bosses put
    /// down, and its crowd, strikers and feature are forgotten.
    /// </summary>
    private void SleepParty((int X, int Z) key)
    {
        // The standing is taken only when a hold for the fallen was actually removed. It needs the
        // feature, so this must run before _awakeFeatures is cleared below.
        if (_deathHold.Remove(key) && _awakeFeatures.TryGetValue(key, out var feature))
            TakeTheStanding(feature);
        if (_awake.Remove(key, out var packs))
            foreach (var pair in packs.Where(p => p.Item2.IsAlive)) { var (_, mob) = pair; _entities.Dismiss(mob); }
        PutTheBossesDown(key);
        _crowds.Remove(key);
        _strikers.Remove(key);
        _awakeFeatures.Remove(key);
    }

    private List<PoiFeature> NearbyFor(Player player)
    {
        var at = player.Position;
        // A set feature source is asked every time and bypasses the cache.
        if (FeatureSource != null) return FeatureSource(at).ToList();
        // A cached list is reused while the player has moved less than 32 blocks on the floor,
        // since 32 * 32 = 1024.
        if (_playerNear.TryGetValue(player, out var cached) &&
            (at.X - cached.Item1.X) * (at.X - cached.Item1.X) + (at.Z - cached.Item1.Z) * (at.Z - cached.Item1.Z) < 1024f)
            return cached.Item2;
        var sites = CollectNear(at);
        _playerNear[player] = (at, sites);
        return sites;
    }

    /// <summary>
    /// The PoIs in a 400 block square around a position, from the feature
    /// source when one is set and otherwise from the generator's feature
    /// store.
    /// </summary>
    private List<PoiFeature> CollectNear(Vector3 at)
    {
        if (FeatureSource != null) return FeatureSource(at).ToList();
        var found = new List<WorldFeature>();
        int cx = (int)at.X, cz = (int)at.Z;
        // This is a 400 by 400 block square, 200 blocks each way from the truncated position.
        _world.Generator.Features.Collect(new RectI(cx - 200, cz - 200, cx + 200, cz + 200), found);
        return found.OfType<PoiFeature>().ToList();
    }

    private void PrunePlayers(IReadOnlyList<Player> players)
    {
        foreach (var player in _playerNear.Keys.Where(k => !players.Contains(k)).ToList())
            _playerNear.Remove(player);
    }

    /// <summary>
    /// The players given to the latest UpdateMany call.
    /// </summary>
    public IReadOnlyList<Player> PartyNow => _partyList;

    private void KeepTheCrowd(PoiFeature feature, (int, int) key)
    {
        var packs = _awake[key];
        // The crowd belongs to one pack list. When the site was slept and woken, _awake holds a
        // new list, so the crowd starts fresh with no steps, mates or counts, and old strikers are
        // dropped with it.
        if (!_crowds.TryGetValue(key, out var crowd) || !ReferenceEquals(crowd.Live, packs))
        {
            crowd = _crowds[key] = new Crowd(packs);
            _strikers.Remove(key);
        }

        // A player not already inside is counted on entering, unless they
        // were counted here within the last ten minutes.
        foreach (var player in _inside)
        {
            var id = Identity(player);
            if (crowd.Inside.Contains(id)) continue;
            // PartySeconds is the clock here, so 600 is ten minutes of summed update time. A
            // player who leaves and comes back inside that window adds no step.
            if (crowd.Counted.TryGetValue(id, out var last) && PartySeconds - last < 600) continue;
            Count(crowd, player);
        }
        // Inside is rebuilt from this tick's players. Someone who stepped out is no longer
        // "inside" and can be counted again once the ten minutes have passed.
        crowd.Inside.Clear();
        foreach (var player in _inside) crowd.Inside.Add(Identity(player));
        if (crowd.Steps != crowd.Grown) GrowPacks(feature, key, crowd);
        HoldTheScale(key, crowd);
    }

    /// <summary>
    /// Counts a player's entry: the first one counted becomes the waker,
    /// every later one adds a step, and one in the waker's group joins
    /// the mates.
    /// </summary>
    private void Count(Crowd crowd, Player player)
    {
        var id = Identity(player);
        // The first entry only makes the waker and adds no step, so a lone player keeps packs at
        // their base size.
        bool first = crowd.Counted.Count == 0;
        crowd.Counted[id] = PartySeconds;
        if (first || crowd.Waker == null)
        {
            crowd.Waker = player;
            crowd.WakerId = id;
        }
        if (!first) crowd.Steps++;
        // Only members of the waker's group become mates. When GroupOf is unset, InGroup is always
        // false and nobody scales the mobs.
        if (!Equals(crowd.WakerId, id) && InGroup(crowd.Waker, player)) crowd.Mates.Add(id);
    }

    private bool InGroup(Player a, Player b)
    {
        var group = GroupOf?.Invoke(a);
        if (group == null) return false;
        foreach (var member in group)
            if (ReferenceEquals(member, b)) return true;
        return false;
    }

    public int Living(PoiFeature feature) => LivingOf((feature.SiteX, feature.SiteZ));

    /// <summary>
    /// Those of a site's people still alive and still in the world: the
    /// pack mobs, the bosses that are up, and the besiegers of its hold.
    /// </summary>
    private int LivingOf((int, int) key)
    {
        int living = 0;
        if (_awake.TryGetValue(key, out var packs))
            foreach (var pair in packs) { var (_, mob) = pair; if (mob.IsAlive && _entities.Mobs.Contains(mob)) living++; }
        if (_bossesUp.TryGetValue(key, out var up))
            foreach (var pair in up) { var (_, mob) = pair; if (mob.IsAlive && _entities.Mobs.Contains(mob)) living++; }
        if (_holds.TryGetValue(key, out var hold))
            foreach (var pair in hold.Besiegers) { var (_, mob) = pair; if (mob.IsAlive && _entities.Mobs.Contains(mob)) living++; }
        return living;
    }

    /// <summary>
    /// Stands the extra mobs a grown crowd is owed: for each owed pack that
    /// is not downed and still has someone alive, the difference between
    /// its scaled size at the new step count and at the old one, within
    /// the site's mob cap. Packs are served in turn, one mob each round.
    /// </summary>
    private void GrowPacks(PoiFeature feature, (int, int) key, Crowd crowd)
    {
        var packs = crowd.Live;
        int standingBefore = packs.Count;
        var spawners = feature.Blueprint.Spawners;
        _hostileOwed.TryGetValue(key, out var owed);
        _downed.TryGetValue(key, out var downed);
        var toStand = new int[spawners.Count];
        for (int i = 0; i < spawners.Count; i++)
        {
            // A pack is grown only if it is owed, not downed, and has at least one mob alive.
            if (owed == null || !owed.Contains(i) || (downed?.Contains(i) == true) ||
                !packs.Any(p => p.Item1 == i && p.Item2.IsAlive)) continue;
            int size = PackSize(spawners[i]);
            // The pack grows only by the difference between its scaled size at the new step count
            // and at the old one. For example, a pack of 3 with Grown 0 and Steps 2 is owed
            // ScaledCount(3, 2) - ScaledCount(3, 0) = 6 - 3 = 3 more mobs. Since ScaledCount
            // rounds half up, a pack of 1 at one step comes to (1*3+1)/2 = 2.
            toStand[i] = ScaledCount(size, crowd.Steps) - ScaledCount(size, crowd.Grown);
        }
        // Grown is set before anything is stood. Mobs lost to the cap or to an unresolved kind are
        // therefore never owed again for these steps.
        crowd.Grown = crowd.Steps;
        // Room can be zero or negative when the site is already at its cap. In that case the loop
        // below never runs.
        int room = MobCapPerPoi - LivingOf(key);
        // Packs are served round robin, one mob each per pass, so the cap is shared out rather
        // than filled by the first pack. A pack whose mob cannot be stood has its count zeroed so
        // the loop still ends.
        while (room > 0 && toStand.Any(w => w > 0))
            for (int i = 0; i < toStand.Length && room > 0; i++)
                if (toStand[i] > 0)
                {
                    toStand[i]--;
                    if (StandOne(feature, key, i, crowd)) room--;
                    else toStand[i] = 0;
                }
        // Whatever was stood is reported.
        if (packs.Count > standingBefore)
            PacksStood?.Invoke(feature, packs.Skip(standingBefore).Select(p => p.Item2).ToList());
    }

    /// <summary>
    /// Stands one mob of a pack at its spawner, a little off its centre.
    /// The kind is resolved once per pack and kept, so it does not change
    /// from one stand to the next. False when the kind cannot be resolved.
    /// </summary>
    private bool StandOne(PoiFeature feature, (int, int) key, int pack, Crowd crowd)
    {
        var spawner = feature.Blueprint.Spawners[pack];
        if (!_kinds.TryGetValue((key.Item1, key.Item2, pack), out var resolved))
        {
            // A failed resolution is cached as well, so a pack with no kind keeps failing without
            // resolving again.
            _kinds[(key.Item1, key.Item2, pack)] = resolved =
                (ResolveMob(spawner.Mob, spawner.Override, out var made), made);
        }
        var (kind, mobBlueprint) = resolved;
        if (kind == null) return false;
        var (wx, wy, wz) = feature.SpawnerWorld(spawner);
        // The tier comes from the spawner's own spot, before the jitter.
        int tier = _entities.TierFor((int)wx, (int)wz);
        // Each mob is placed up to 1.5 blocks off the spawner on both floor axes.
        float jx = (float)(_random.NextDouble() - 0.5) * 3;
        float jz = (float)(_random.NextDouble() - 0.5) * 3;
        var mob = PlacePack(spawner, kind, mobBlueprint, new Vector3(wx + jx, wy, wz + jz), tier);
        crowd.Live.Add((pack, mob));
        PackWoke?.Invoke(feature, mob);
        return true;
    }

    /// <summary>
    /// Holds a site's mobs to the party's scale. Each mate of the waker
    /// gives owed pack mobs 10% more health; bosses get the boss health
    /// rate per mate and 10% more damage per mate.
    /// </summary>
    private void HoldTheScale((int, int) key, Crowd crowd)
    {
        int mates = crowd.Mates.Count;
        // Each mate adds 10%. For example, with 3 mates pack health becomes 1.3 and boss damage
        // becomes 1.3.
        float packHealth = 1f + 0.1f * mates;
        float bossHealth = 1f + BossHealthPerMember * mates;
        float damage = 1f + 0.1f * mates;
        if (_hostileOwed.TryGetValue(key, out var owed))
            foreach (var (i, mob) in crowd.Live)
                if (mob.IsAlive && owed.Contains(i) &&
                    MathF.Abs(mob.PartyHealthScale - packHealth) > 1e-5f)
                    mob.SetPartyScale(packHealth, 1f);
        if (_bossesUp.TryGetValue(key, out var up))
            foreach (var (_, mob) in up)
                if (mob.IsAlive && (MathF.Abs(mob.PartyHealthScale - bossHealth) > 1e-5f ||
                    MathF.Abs(mob.PartyDamageScale - damage) > 1e-5f))
                    mob.SetPartyScale(bossHealth, damage);
    }

    /// <summary>
    /// A site's crowd: its steps, its mates and how many people it has
    /// counted; zeros when the site has no crowd.
    /// </summary>
    public (int Steps, int People, int Counted) CrowdOf(PoiFeature feature)
        => _crowds.TryGetValue((feature.SiteX, feature.SiteZ), out var crowd)
            ? (crowd.Steps, crowd.Mates.Count, crowd.Counted.Count) : (0, 0, 0);

    /// <summary>
    /// Notes every player who was last to strike one of this site's pack
    /// mobs or bosses.
    /// </summary>
    private void PollStrikers((int, int) key)
    {
        if (!_awake.TryGetValue(key, out var packs)) return;
        foreach (var (_, mob) in packs) Note(mob);
        if (_bossesUp.TryGetValue(key, out var up))
            foreach (var (_, mob) in up) Note(mob);
        void Note(Mob mob)
        {
            if (mob.LastAttacker is not Player player) return;
            if (!_strikers.TryGetValue(key, out var set))
                _strikers[key] = set = new HashSet<Player>(ReferenceEqualityComparer.Instance);
            set.Add(player);
        }
    }

    /// <summary>
    /// The players of the current party who struck at this site's mobs;
    /// the set is cleared, so a second call right after is empty again.
    /// </summary>
    public List<Player> TakePartners(PoiFeature feature)
    {
        var key = (feature.SiteX, feature.SiteZ);
        var partners = new List<Player>();
        // Remove takes the set out, which is what clears it for the next call.
        if (_strikers.Remove(key, out var set))
            foreach (var player in _partyList)
                if (set.Contains(player)) partners.Add(player);
        return partners;
    }

    /// <summary>
    /// The PoI near a position that a site key names, matched by its id
    /// and its place in the world.
    /// </summary>
    public PoiFeature? FeatureNear(Vector3 at, string siteKey)
    {
        if (!PoiChests.TryParseSiteKey(siteKey, out var id, out int x, out int z)) return null;
        return CollectNear(at).FirstOrDefault(f => f.SiteX == x && f.SiteZ == z &&
            string.Equals(f.Blueprint.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The nearest site holding an unopened chest for this player, if any.
    /// </summary>
    public (PoiFeature Feature, int Chest)? ChestToOpen(Player player) => NearestUnopenedChest(player);

    /// <summary>
    /// Puts a client's chest openings into the site memory, starting a
    /// fresh memory when the place has none for this PoI.
    /// </summary>
    public void ApplyOpened(string poiId, int x, int z, IEnumerable<int> opened)
    {
        if (!_memory.TryGetValue((x, z), out var mem) ||
            !string.Equals(mem.Poi, poiId, StringComparison.OrdinalIgnoreCase))
            _memory[(x, z)] = mem = new SavedPoi { X = x, Z = z, Poi = poiId };
        // Chest indices are added at most once.
        foreach (int i in opened)
            if (!mem.OpenedChests.Contains(i)) mem.OpenedChests.Add(i);
    }

    /// <summary>
    /// Forgets which chests were opened at every remembered site.
    /// </summary>
    public void ForgetOpened()
    {
        foreach (var memory in _memory.Values) memory.OpenedChests.Clear();
    }

    /// <summary>
    /// How near a player has to be for a site to wake.
    /// </summary>
    public static float WakeRangeVoxels => WakeRange;

    /// <summary>
    /// The nearest PoI with the given id within reach of a position, or
    /// null when there is none.
    /// </summary>
    public PoiFeature? NearestOf(string poiId, Vector3 at, float reach = 200f)
    {
        PoiFeature? best = null;
        // The reach is inclusive; a site exactly at reach can be returned.
        float bestD = reach * reach;
        foreach (var feature in CollectNear(at))
        {
            if (!string.Equals(feature.Blueprint.Id, poiId, StringComparison.OrdinalIgnoreCase)) continue;
            float dx = feature.SiteX - at.X, dz = feature.SiteZ - at.Z;
            float d = dx * dx + dz * dz;
            if (d > bestD) continue;
            best = feature;
            bestD = d;
        }
        return best;
    }

    /// <summary>
    /// Makes a site fresh: puts it to sleep, forgets its cleared packs,
    /// killed bosses, standing and hold, and returns how it stood before.
    /// </summary>
    public string Refill(PoiFeature feature)
    {
        var key = (feature.SiteX, feature.SiteZ);
        var mem = Memory(feature);
        // How the site stood is read before sleeping it, or "awake" could never be reported.
        string was = mem.Held
            ? mem.Besieged ? "held, besieged" : "held by its people"
            : mem.ClearedPacks.Count > 0 || mem.KilledBosses.Count > 0
                ? $"cleared ({mem.ClearedPacks.Count} packs, {mem.KilledBosses.Count} bosses down)"
                : _awake.ContainsKey(key) ? "awake" : "untouched";
        // The hold is dropped first so SleepParty does not take a standing that is cleared just
        // after.
        _deathHold.Remove(key);
        SleepParty(key);
        mem.ClearedPacks.Clear();
        mem.KilledBosses.Clear();
        mem.Standing = null;
        ForgetTheHold(mem);
        Console.WriteLine($"POI: the Gamemaker makes {feature.Blueprint.Name} at ({feature.SiteX}, {feature.SiteZ}) fresh (it was {was}).");
        return was;
    }

    /// <summary>
    /// Every site memory the keeper holds.
    /// </summary>
    public IReadOnlyCollection<SavedPoi> SharedState => _memory.Values;

    // A fingerprint of everything a site's memory holds, so a change in
    // any part of it can be told.
    public static int StampOf(SavedPoi mem)
    {
        // HashCode is seeded per process, so stamps only compare within one run and must not be
        // saved.
        var hash = new HashCode();
        hash.Add(mem.Held);
        hash.Add(mem.Settled);
        hash.Add(mem.Besieged);
        hash.Add(mem.Trader);
        hash.Add(mem.Rolls);
        hash.Add(mem.ClearedPacks.Count);
        foreach (var v in mem.ClearedPacks) hash.Add(v);
        hash.Add(mem.KilledBosses.Count);
        foreach (var v in mem.KilledBosses) hash.Add(v);
        hash.Add(mem.People.Count);
        foreach (var v in mem.People) hash.Add(v);
        // -1 marks a missing SiegeLeft, so it differs from an empty one.
        if (mem.SiegeLeft is { } left) foreach (var i in left) hash.Add(i); else hash.Add(-1);
        // Entries are ordered by key so dictionary order does not change the stamp.
        foreach (var (i, pair) in mem.Gear.OrderBy(g => g.Key))
        {
            hash.Add(i);
            foreach (string piece in pair) hash.Add(piece);
        }
        foreach (var (pack, gave) in mem.GearGivers.OrderBy(g => g.Key))
        {
            hash.Add(pack);
            foreach (var (slot, day) in gave.OrderBy(b => b.Key)) { hash.Add(slot); hash.Add(day); }
        }
        var standing = mem.Standing;
        if (standing == null)
        {
            // -2 marks no standing, so it differs from a standing with every count zero.
            hash.Add(-2);
        }
        else
        {
            // Only the standing's counts enter the stamp.
            hash.Add(standing.Packs.Count);
            hash.Add(standing.Bosses.Count);
            hash.Add(standing.Owed.Count);
            hash.Add(standing.Downed.Count);
            hash.Add(standing.Felled.Count);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Whether a site's memory holds anything the site has been through.
    /// </summary>
    public static bool HasStory(SavedPoi mem)
        => mem.ClearedPacks.Count > 0 || mem.KilledBosses.Count > 0 || mem.Held ||
            mem.Besieged || mem.Standing != null;
}
