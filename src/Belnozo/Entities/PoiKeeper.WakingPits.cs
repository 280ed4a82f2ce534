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

/// Keeps the state of dungeon sites: wakes their mobs when a player comes near,
/// remembers opened chests, cleared packs and felled bosses in SavedPoi, and hands
/// out the resource pits and chests they hold.
public sealed partial class PoiKeeper
{
    /// Walks outward from the door to the first cell with a floor under it and room
    /// for the mob's body.
    Vector3 ClearOfTheDoor(Vector3 at, Vector3 outward, MobKind kind)
    {
        // For a width of 3, Ceiling(1.5) - 1 = 1, so the body check covers a 3 by 3 column; widths
        // up to 2 check one column.
        int half = Math.Max(0, (int)MathF.Ceiling(kind.Width * 0.5f) - 1);
        // For a height of 1.8, Ceiling gives 2 and one more makes 3 cells of headroom.
        int tall = (int)MathF.Ceiling(kind.Height) + 1;
        for (int step = 0; step <= 18; step++)
        {
            Vector3 cell = at + outward * step;
            int cx = (int)MathF.Floor(cell.X), cz = (int)MathF.Floor(cell.Z);
            int? floor = null;
            // The floor is looked for from 3 above the door down to 6 below; the first solid block
            // going down sets the floor one cell above it.
            for (int y = (int)MathF.Floor(at.Y) + 3; y >= (int)MathF.Floor(at.Y) - 6; y--)
                if (Blocks.IsSolid(_world.GetBlock(cx, y, cz))) { floor = y + 1; break; }
            if (floor is not int fy) continue;
            bool clear = true;
            for (int dz = -half; dz <= half && clear; dz++)
                for (int dx = -half; dx <= half && clear; dx++)
                    for (int dy = 0; dy < tall && clear; dy++)
                        if (Blocks.IsSolid(_world.GetBlock(cx + dx, fy + dy, cz + dz))) clear = false;
            if (clear) return new Vector3(cell.X, fy, cell.Z);
        }
        // If none of the 19 steps has both a floor and room, the mob stands at the door itself.
        return at;
    }

    /// The name this set piece is wearing.
    public string BossName(PoiBoss boss) =>
        boss.Card.Override.Name is { Length: > 0 } name ? name
        : _mobs.Find(boss.Card.Mob)?.Name ?? boss.Card.Mob;

    internal void WakeForChecks(PoiFeature feature) => WakeSite(feature);
    internal void SettleForChecks(PoiFeature feature)
    {
        if (!_awake.TryGetValue((feature.SiteX, feature.SiteZ), out List<(int prop, Mob mob)>? alive)) return;
        SettlePacks(feature, alive);
        SettleBosses(feature);
    }

    void WakeSite(PoiFeature feature)
    {
        SavedPoi mem = Memory(feature);
        List<(int prop, Mob mob)> placed = new List<(int, Mob)>();
        // The per-site sets are replaced, not merged, so waking a site twice forgets what the
        // first wake placed and owed.
        _awake[(feature.SiteX, feature.SiteZ)] = placed;
        _owed[(feature.SiteX, feature.SiteZ)] = new HashSet<int>();
        _downed[(feature.SiteX, feature.SiteZ)] = new HashSet<int>();
        HashSet<int> hostile = _hostileOwed[(feature.SiteX, feature.SiteZ)] = new HashSet<int>();

        SavedStanding? standing = mem.Standing;
        // The saved standing is taken once and cleared from memory, so it is used on this wake
        // only; a later wake spawns from the blueprint unless a new standing is saved.
        mem.Standing = null;
        if (standing is not null && StoryOwns(feature)) standing = null;
        // This returns after the per-site sets are reset, so a held-down site is still tracked as
        // awake but has no mobs and owes nothing.
        if (HoldsThePacksDown?.Invoke(feature) == true) return;
        bool home = mem.Held;
        if (standing is not null) StandAsLeft(feature, (feature.SiteX, feature.SiteZ), standing, placed);
        // When a standing was restored, the blueprint spawners are skipped entirely; the standing
        // replaces them.
        for (int i = 0; standing is null && i < feature.Blueprint.Spawners.Count; i++)
        {
            PoiSpawner spawner = feature.Blueprint.Spawners[i];
            if (mem.ClearedPacks.Contains(i) &&
                string.Equals(spawner.Respawn, "never", StringComparison.OrdinalIgnoreCase)) continue;

            MobKind? kind = ResolveMob(spawner.Mob, spawner.Override, out MobBlueprint? wearing);
            (float wx, float wy, float wz) = feature.SpawnerWorld(spawner);
            if (kind is not null && !MobKind.SpawnsIn(kind.Species,
                    _world.Generator.GetBiome((int)MathF.Floor(wx), (int)MathF.Floor(wz))))
            {
                // Not a creature that lives here. Standing by a forest camp with
                // nothing to kill and no way to finish is what a stuck point is.
                if (!mem.ClearedPacks.Contains(i)) mem.ClearedPacks.Add(i);
                continue;
            }
            // In a held home, aggressive packs are neither spawned nor owed, so they never block
            // the site.
            if (home && kind is not null && kind.Aggressive) continue;
            // Owed is recorded before the null-kind check, so a spawner whose mob doesn't resolve
            // is still owed, with nothing placed.
            _owed[(feature.SiteX, feature.SiteZ)].Add(i);
            if (kind is not null && kind.Aggressive) hostile.Add(i);

            if (kind is null) continue;
            // A count of 0 or less still places one mob, and more than 8 places 8.
            int count = Math.Clamp(spawner.Count, 1, 8);
            int tier = _entities.TierFor((int)wx, (int)wz);
            for (int n = 0; n < count; n++)
            {
                // Each member lands up to 1.5 blocks off the spawner on X and Z, so a pack doesn't
                // stack in one cell.
                float fanX = (float)(_random.NextDouble() - 0.5) * 3f;
                float fanZ = (float)(_random.NextDouble() - 0.5) * 3f;
                Mob mob = PlacePack(spawner, kind, wearing, new Vector3(wx + fanX, wy, wz + fanZ), tier);
                placed.Add((i, mob));
                PackWoke?.Invoke(feature, mob);
            }
        }
        if (placed.Count > 0)
            PacksStood?.Invoke(feature, placed.Select(p => p.mob).ToList());
        if (home) { StandTheHold(feature, false); return; }

        // StoryOwns is compared with false, so this runs only when it returns a plain false.
        if (hostile.Count == 0 && StoryOwns(feature) == false)
        {
            // Every spawner is gone or passive and no boss waits here: there is nothing
            // left for this entry to end, so mark it done. Otherwise a ruin camp that
            // only stocked prey sits at unfinished forever.
            List<(int index, PoiSpawner spawner)>? all = HostilePacks(feature).ToList();
            // Every hostile pack must be cleared for good (respawn "never") and no boss may be
            // owed; with no hostile packs at all this stays false, so TakeTheClear is not called.
            if (all != null && all.Count > 0 && all.All(p =>
                    mem.ClearedPacks.Contains(p.index) &&
                    string.Equals(p.spawner.Respawn, "never", StringComparison.OrdinalIgnoreCase)) &&
                Enumerable.Range(0, feature.Blueprint.Bosses.Count).All(b => !BossOwed(feature, b)))
                TakeTheClear(feature, false);
        }
    }

    void SettlePacks(PoiFeature feature, List<(int prop, Mob mob)> live)
    {
        SavedPoi mem = Memory(feature);
        foreach (int pack in live.Select(p => p.prop).Distinct().ToList())
        {
            List<(int prop, Mob mob)> members = live.Where(p => p.prop == pack).ToList();
            // A pack counts as alive only if a living member is still in the mob list; members
            // that are alive but gone from the list count as not alive.
            bool anyAlive = members.Any(p => p.mob.IsAlive && _entities.Mobs.Contains(p.mob));
            bool fallen  = members.All(p => !p.mob.IsAlive);
            if (anyAlive) continue;
            // The pack stops being watched as soon as no member is alive in the world, whether it
            // fell or was removed some other way.
            live.RemoveAll(p => p.prop == pack);
            // Only a pack whose every member died is recorded as cleared; one that was dismissed
            // or despawned while alive is dropped without a mark, so it can stand again at the
            // next wake.
            if (!fallen) continue;
            (int x, int z) key = (feature.SiteX, feature.SiteZ);
            if (_downed.TryGetValue(key, out HashSet<int>? packs)) packs.Add(pack);
            if (!mem.ClearedPacks.Contains(pack)) mem.ClearedPacks.Add(pack);
            Announce?.Invoke("THE CAMP FALLS QUIET");
            // ClearedPacks counts every cleared index, including packs marked cleared at wake
            // because they can't live in the biome, so this fires once the count reaches the
            // spawner count, not only after fights.
            if (mem.ClearedPacks.Count >= feature.Blueprint.Spawners.Count)
                SiteCleared?.Invoke(feature.SiteX, feature.SiteZ);
        }
    }

    /// Every pack of this site has been cleared. (siteX, siteZ)
    public event Action<int, int>? SiteCleared;

    public void OnPlayerRespawn()
    {
        KeepWhatStood();
        ForgetTheVisits();
    }

    void ForgetTheVisits()
    {
        // Trespassers slip past, and a dungeon is not staked out: it wakes when woken.
        foreach ((int x, int z) in _awake.Keys.ToList()) PutTheBossesDown((x, z));
        _awake.Clear();
    }

    /// The story has resolved elsewhere. Put what it raised back down and stop
    /// counting.
    public void LetGo(int x, int z)
    {
        (int, int) key = (x, z);
        if (_awake.TryGetValue(key, out List<(int prop, Mob mob)>? alive))
            foreach ((int prop, Mob mob) in alive.Where(p => p.mob.IsAlive))
                _entities.Dismiss(mob);
        PutTheBossesDown(key);
        _awake.Remove(key);
    }

    void PutTheBossesDown((int x, int z) key)
    {
        if (_bossesUp.TryGetValue(key, out List<(int boss, Mob mob)>? bosses))
            foreach ((int boss, Mob mob) in bosses.Where(u => u.mob.IsAlive))
                _entities.Dismiss(mob);
        _bossesUp.Remove(key);
        _owed.Remove(key);
        _downed.Remove(key);
        _hostileOwed.Remove(key);
        PutTheHoldDown(key);
        PutTheResidentDown(key);
        // Felled entries are keyed by site, so only this site's bosses are forgotten.
        _felled.RemoveWhere(f => f.Item1 == key);
    }

    public ResourceKeeper? Resources { private get; set; }

    /// The resource pit nearest the player within reach: pit, resource, ground, kind.
    (PoiFeature feature, PoiResource spot, Vector3 at, ResourceKind kind)? NearestFullPit(
        Player player, (int x, int y, int z)? only = null, float slack = 0f)
    {
        if (Resources == null) return null;
        (PoiFeature, PoiResource, Vector3, ResourceKind)? best = null;
        // The search starts at the squared reach, and each hit shrinks it, so the closest pit in
        // the flat plane wins; height is only a filter.
        float dist = (PitReach + slack) * (PitReach + slack);
        foreach (PoiFeature feature in Nearby(player.Position))
        {
            foreach (PoiResource spot in feature.Blueprint.Resources)
            {
                float dx = player.Position.X - (feature.SiteX + spot.X + 0.5f);
                float dz = player.Position.Z - (feature.SiteZ + spot.Z + 0.5f);
                float d2 = dx * dx + dz * dz;
                if (d2 > dist || !feature.Grows(spot)) continue;
                Vector3 at = feature.ResourceWorld(spot);
                float rise = player.Position.Y - at.Y;
                // The pit must sit between 2 below and 4 above the player's feet, widened by the
                // slack on both sides.
                if (rise <= -2f - slack || rise >= 4f + slack) continue;
                if (Resources.IsWorked(at)) continue;  // being cut, or waiting to regrow
                // When a cell is given, only the pit whose floored world position is that cell can
                // match.
                if (only is (int ox, int oy, int oz) &&
                    ((int)MathF.Floor(at.X) != ox || (int)MathF.Floor(at.Y) != oy ||
                     (int)MathF.Floor(at.Z) != oz)) continue;
                dist = d2;
                best = (feature, spot, at, spot.KindAt(feature.SiteX, feature.SiteZ));
            }
        }
        return best;
    }

    /// Work one full pit: set its regrowth time and hand it to the resource keeper.
    bool WorkPit(Player player, PoiResource spot, Vector3 at, ResourceKind kind)
    {
        // The regrowth follows the blueprint, falling back on the kind's default.
        float regrow = spot.RespawnSeconds > 0 ? spot.RespawnSeconds
                                               : ResourceSpots.DefaultRespawnSeconds(kind);
        // The regrowth time is set before the pit is worked, so the keeper already knows how long
        // it stays empty when the pit is marked worked.
        Resources!.SetPatience(
            (int)MathF.Floor(at.X), (int)MathF.Floor(at.Y), (int)MathF.Floor(at.Z), regrow);
        return Resources.WorkPit(player, kind, at, regrow, 3);
    }

    /// Nearest full pit of a kind within radius: where the idle chopper starts.
    public Vector3? NearestFullPitOf(Vector3 from, float radius, ResourceKind kind,
                                     Func<Vector3, bool>? skip = null)
    {
        if (Resources == null) return null;
        Vector3? best = null;
        float dist = radius * radius;
        foreach (PoiFeature feature in Nearby(from))
        foreach (PoiResource spot in feature.Blueprint.Resources)
        {
            if (spot.KindAt(feature.SiteX, feature.SiteZ) != kind) continue;
            float dx = from.X - (feature.SiteX + spot.X + 0.5f);
            float dz = from.Z - (feature.SiteZ + spot.Z + 0.5f);
            float d2 = dx * dx + dz * dz;
            if (d2 > dist || !feature.Grows(spot)) continue;
            Vector3 at = feature.ResourceWorld(spot);
            if (Resources.IsWorked(at) || (skip != null && skip(at))) continue;
            dist = d2;
            best = at;
        }
        return best;
    }

    public Vector3? FullPitNear(Player player)
        => NearestFullPit(player)?.at;

    public (Vector3 at, ResourceKind kind)? FullPitTermsNear(Player player)
        => NearestFullPit(player) is var p && p != null ? (p.Value.at, p.Value.kind) : null;

    /// Whether the cell holds a full pit within reach, and of what kind.
    public bool TryPitAt(Player player, int x, int y, int z, float slack, out ResourceKind kind)
    {
        (PoiFeature f, PoiResource s, Vector3 at, ResourceKind k)? pit
            = NearestFullPit(player, (x, y, z), slack: slack);
        // Wood is a placeholder kind when no pit is found; callers go by the return value.
        kind = pit?.k ?? ResourceKind.Wood;
        return pit != null;
    }

    /// Use a full pit directly: as its kind's resource, so its yield lands in your
    /// storage. False = not ours.
    public bool WorkPitAt(Player player, int x, int y, int z, float slack)
    {
        (PoiFeature f, PoiResource s, Vector3 at, ResourceKind k)? pit
            = NearestFullPit(player, (x, y, z), slack: slack);
        return pit != null && WorkPit(player, pit.Value.s, pit.Value.at, pit.Value.k);
    }

    public string? Prompt(Player player)
    {
        // An unopened chest within reach takes the prompt ahead of any pit, the same order
        // Interact follows.
        if (NearestUnopenedChest(player) != null) return "OPEN CHEST  E";
        (PoiFeature feature, PoiResource spot, Vector3 at, ResourceKind kind)? pit
            = NearestFullPit(player);
        if (pit == null) return null;
        if (ResourceSpots.CanBeMined(pit.Value.kind) && Resources != null)
            return Resources.MinePrompt(pit.Value.kind);
        return "GATHER " + ResourceSpots.Display(pit.Value.kind) + "  E";
    }

    /// Open the nearest unopened chest and drop its contents.
    public bool Interact(Player player)
    {
        // With no chest in reach, a full pit is worked instead.
        if (NearestUnopenedChest(player) is null &&
            NearestFullPit(player) is var pit && pit != null &&
            Resources != null)
            return Resources.Mine(pit.Value.kind, pit.Value.at,
                                  () => WorkPit(player, pit.Value.spot,
                                                pit.Value.at, pit.Value.kind));
        (PoiFeature feature, int chestIndex)? chest = NearestUnopenedChest(player);
        if (chest == null) return false;
        SavedPoi mem = Memory(chest.Value.feature);
        // The chest is marked opened before the loot is rolled, so it can't be opened a second
        // time.
        mem.OpenedChests.Add(chest.Value.chestIndex);
        PoiChest def = chest.Value.feature.Blueprint.Chests[chest.Value.chestIndex];
        // Rich sites loot rich; shallow ruins stay shallow, whatever the table says.
        var items = LootTable.Roll(def.Loot, _items, chest.Value.feature.Tier, _random);
        (float cx, float cy, float cz) = chest.Value.feature.ChestWorld(def);
        _entities.DropFromChest(new Vector3(cx, cy, cz),
                          def.Asset.Length > 0 ? def.Asset : "loot_chest_common", items, null, null);
        Announce?.Invoke("THE CHEST YIELDS");
        Sfx.Play("door_open", 0.6f, 1.0f);
        return true;
    }

    /// Props that should be in the world: a chest, until it's opened, fixtures always.
    /// (asset, world position, opened?, rotation). The list is written into a cached
    /// buffer and rebuilt only when the state stamp moves: the nearby sites, opened
    /// chests, worked pits, or sites hiding their chests.
    public List<(string asset, Vector3 at, bool opened, int rotation)> VisibleProps(Vector3 position)
    {
        List<PoiFeature> near = Nearby(position);
        int opened = 0;
        foreach (PoiFeature feature in near) opened += Memory(feature).OpenedChests.Count;
        int worked = Resources?.WorkedCount ?? 0;
        int uncovered = 0;
        foreach (PoiFeature feature in near)
            if (HidesChests?.Invoke(feature) == true) uncovered++;

        // The stamp holds counts, not sets, so two changes that cancel out in count leave the
        // cached list in place. The returned list is the shared buffer and is refilled on the next
        // change.
        if (_nearVersion == _visibleStamp.Item1 && opened == _visibleStamp.Item2
            && worked == _visibleStamp.Item3 && uncovered == _visibleStamp.Item4)
            return _visible;
        _visibleStamp = (_nearVersion, opened, worked, uncovered);

        _visible.Clear();
        foreach (PoiFeature feature in near)
        {
            SavedPoi mem = Memory(feature);
            // Hidden chests are left out; the furniture and the minerals stay.
            bool hideChests = HidesChests?.Invoke(feature) == true;
            foreach (var prop in feature.Props())
            {
                if (hideChests && prop.ChestIndex >= 0) continue;
                // A chest is empty once opened; a resource prop is empty while its pit is worked;
                // fixtures are never empty.
                bool empty = prop.ChestIndex >= 0
                    ? mem.OpenedChests.Contains(prop.ChestIndex)
                    : prop.ResourceIndex >= 0 && Resources is { } res
                        && res.IsWorked(new Vector3(prop.X, prop.Y, prop.Z));
                _visible.Add((prop.AssetId, new Vector3(prop.X, prop.Y, prop.Z), empty, prop.Rotation));
            }
        }
        return _visible;
    }

    /// The cells of every opened chest that stands in an interior building.
    public HashSet<(int, int)> OpenInteriorChestCells(Vector3 position)
    {
        HashSet<(int, int)> cells = new();
        foreach (PoiFeature feature in Nearby(position))
        {
            SavedPoi mem = Memory(feature);
            if (mem.OpenedChests.Count == 0) continue;
            foreach (int i in mem.OpenedChests)
            {
                // Saved indices outside the blueprint's chest list are skipped, so a memory that
                // no longer matches its blueprint doesn't throw.
                if (i < 0 || i >= feature.Blueprint.Chests.Count) continue;
                PoiChest def = feature.Blueprint.Chests[i];
                if (def.InteriorBuilding == null) continue;
                (float cx, _, float cz) = feature.ChestWorld(def);
                cells.Add(((int)MathF.Floor(cx), (int)MathF.Floor(cz)));
            }
        }
        return cells;
    }

    /// Fill a persistence list in place with the sites that have anything to remember.
    public void CaptureTo(List<SavedPoi> into)
    {
        into.Clear();
        // The list holds the live memory objects, not copies; SnapshotMemory gives copies.
        foreach (SavedPoi mem in _memory.Values)
            if (mem.OpenedChests.Count > 0 || mem.ClearedPacks.Count > 0
                || mem.KilledBosses.Count > 0 || mem.Held || mem.Standing != null)
                into.Add(mem);
    }

    public void RestoreFrom(IEnumerable<SavedPoi> saved)
    {
        // Restoring replaces all memory; a later entry with the same site overwrites an earlier
        // one.
        _memory.Clear();
        foreach (SavedPoi mem in saved) _memory[(mem.X, mem.Z)] = mem;
    }

    /// A value copy of every site's memory.
    public List<SavedPoi> SnapshotMemory() => _memory.Values.Select(Copy).ToList();
}
