using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

public sealed partial class PoiKeeper
{
    /// <summary>Put every remembered place back as <paramref name="before"/> had it, or empty where it had
    /// no record, then forget the visits.</summary>
    public void RevertMemory(IReadOnlyList<SavedPoi> before)
    {
        foreach (var mem in _memory.Values)
        {
            // Places are matched only by X and Z; the first match in before wins.
            var was = before.FirstOrDefault(b => b.X == mem.X && b.Z == mem.Z);
            // Copies are made so the memory and the snapshot in before never share a list or
            // dictionary; later edits to one leave the other alone.
            mem.ClearedPacks = (was?.ClearedPacks ?? new()).ToList();
            mem.KilledBosses = (was?.KilledBosses ?? new()).ToList();
            mem.Held = was?.Held ?? false;
            mem.Settled = was?.Settled ?? false;
            mem.HeldSeconds = was?.HeldSeconds ?? 0;
            mem.Rolls = was?.Rolls ?? 0;
            mem.People = (was?.People ?? new()).ToList();
            mem.Trader = was?.Trader ?? false;
            mem.Besieged = was?.Besieged ?? false;
            // A null saved remainder stays null, which means no siege has worn anything down; it
            // does not become an empty list.
            mem.SiegeLeft = was?.SiegeLeft?.ToList();
            mem.Standing = was?.Standing?.Clone();
            mem.Gear = was?.Gear.ToDictionary(g => g.Key, g => g.Value.ToList())
                ?? new Dictionary<int, List<string>>();
            mem.GearGivers = was?.GearGivers.ToDictionary(g => g.Key, g => new Dictionary<int, long>(g.Value))
                ?? new Dictionary<int, Dictionary<int, long>>();
        }
        // Visits are forgotten only after every record is reverted.
        ForgetTheVisits();
    }

    /// <summary>Copy every field, lists and dictionaries included, so the copy shares nothing with
    /// <paramref name="m"/>.</summary>
    private static SavedPoi Copy(SavedPoi m) => new()
    {
        X = m.X, Z = m.Z, Poi = m.Poi, OpenedChests = m.OpenedChests.ToList(),
        ClearedPacks = m.ClearedPacks.ToList(), KilledBosses = m.KilledBosses.ToList(),
        Held = m.Held, Settled = m.Settled, HeldSeconds = m.HeldSeconds,
        Rolls = m.Rolls, People = m.People.ToList(), Trader = m.Trader, Besieged = m.Besieged,
        SiegeLeft = m.SiegeLeft?.ToList(),
        Standing = m.Standing?.Clone(),
        Gear = m.Gear.ToDictionary(g => g.Key, g => g.Value.ToList()),
        GearGivers = m.GearGivers.ToDictionary(g => g.Key, g => new Dictionary<int, long>(g.Value)),
    };

    /// <summary>A spawner's mob, or null if the reference names no mob this build knows or names a world
    /// boss. A named mob wins over a species word; the overlay is applied to whichever is found, and the
    /// result comes back in <paramref name="print"/>.</summary>
    private MobKind ResolveMob(string reference, MobStatOverride overlay, out MobBlueprint print)
    {
        print = _mobs.Find(reference);
        // A world boss found by name is turned away before the species fallback, so its species
        // word never revives it.
        if (print is { IsWorldBoss: true })
        {
            // A world boss is never a place's pack, and not a fall-back to its species either.
            print = null;
            return null;
        }
        // The reference is either a named mob (which wins) or a species word.
        MobSpecies? species = null;
        if (print == null && Enum.TryParse(reference, true, out MobSpecies parsed))
        {
            species = parsed;
            print = _mobs.ForSpecies(parsed);
        }
        if (print == null) return null;
        // The overlay is applied to a named print and to a species print alike, and the print
        // handed back is the overridden one.
        var overridden = (overlay ?? new MobStatOverride()).Apply(print);
        print = overridden;
        return MobKind.FromBlueprint(overridden, species);
    }

    /// <summary>Place one of a spawner's creatures at the spot, tethered, with the spawner's loot and hop
    /// overrides and the blueprint's design.</summary>
    private Mob PlacePack(PoiSpawner spawner, MobKind kind, MobBlueprint print, Vector3 at, int tier)
    {
        var mob = _entities.SpawnAt(kind, at, tier, true);
        var table = spawner.Override.LootTable;
        // An empty loot table leaves the mob's own loot alone rather than clearing it.
        if (table != null && table.Count > 0) mob.LootTable = table;
        if (spawner.Override.Jumps == false) mob.NoHop = true;
        if (print != null) _entities.ApplyDesign(mob, print);
        return mob;
    }

    /// <summary>A siege fought with nobody near: the place's people are set against the siege by their
    /// strengths. Lost, the place falls to the mobs; held, some of its people may fall, the siege ends and
    /// the clock starts over.</summary>
    private void FightItOutAway(SavedPoi mem)
    {
        // With neither a feature source nor a generator, there are no places to find, so the siege
        // stays as it is.
        if (FeatureSource == null && _world?.Generator == null) return; // a game with no ground to stand on
        var feature = CollectNear(new Vector3(mem.X + 0.5f, 0, mem.Z + 0.5f))
            .FirstOrDefault(f => f.SiteX == mem.X && f.SiteZ == mem.Z
                                 && string.Equals(f.Blueprint.Id, mem.Poi, StringComparison.OrdinalIgnoreCase));
        if (feature == null) return;
        var key = (feature.SiteX, feature.SiteZ);
        // The place's hold is put down before the fight is settled.
        PutTheHoldDown(key);
        var rules = Rules;
        var (strength, defence) = PeopleStrength(feature, mem, rules);
        var (force, power) = SiegeStrength(feature, mem);
        var chance = AreaClearing.AwayHoldChance(strength, defence, force, power);
        var name = feature.Blueprint.Name;
        // A roll at or above the hold chance loses the siege, so a chance of 1 always holds and 0
        // always loses.
        if (_random.NextDouble() >= chance)
        {
            // Count people before Lose, because Lose may clear the list; the trader counts as one
            // more.
            var peopleLeft = mem.People.Count + (mem.Trader ? 1 : 0);
            Lose(feature, null, false);
            Console.WriteLine($"POI: {name}'s siege was fought with nobody near - LOST ({chance:P0} to hold): " +
                              $"{peopleLeft} fell, the place is the mobs' again.");
            return;
        }
        var fallChance = AreaClearing.AwayFallChance(strength, defence, force, power);
        var ofPeople = 0;
        // Loop over a copy, because people are removed from the list while it is walked.
        foreach (var person in mem.People.ToList())
        {
            // At least one person always stays in a held place, even if every roll would have
            // felled them.
            if (mem.People.Count <= 1) break; // whoever is holding it holds it
            if (_random.NextDouble() >= fallChance) continue;
            mem.People.Remove(person);
            LoseTheGifts(feature, mem, person);
            ofPeople++;
        }
        mem.Besieged = false;
        mem.SiegeLeft = null;
        mem.HeldSeconds = 0;
        mem.Rolls = 0;
        Console.WriteLine($"POI: {name}'s siege was fought with nobody near - HELD ({chance:P0} to hold): " +
                          $"{ofPeople} of its people fell, the clock starts over.");
    }

    /// <summary>What this place's people are worth in a fight away: their total health, with their gear,
    /// and their total damage per second. The trader counts too.</summary>
    private (float Health, float Dps) PeopleStrength(PoiFeature feature, SavedPoi mem, AreaClearingRules rules)
    {
        var health = 0f;
        var dps = 0f;
        var ring = WorldRings.MobScalesAt(feature.SiteX, feature.SiteZ);
        var feet = new Vector3(feature.SiteX + 0.5f, feature.GroundY + 1f, feature.SiteZ + 0.5f);

        void One(int index, bool trader)
        {
            // The trader is passed as index -1 so its look is picked apart from any settler's
            // index; trader gear is never read.
            var gender = LookOf(feature, index, null).Item2;
            var print = PersonPrint(trader ? "Trader" : "Settler", gender);
            if (print == null) return;
            var kind = MobKind.FromBlueprint(print, null);
            var person = new Mob(kind, feet, 1, _random, (ring.Item1 * rules.PeopleHealth, ring.Item2, 0f));
            var gear = new Equipment();
            if (!trader && mem.Gear.TryGetValue(index, out var ids))
            {
                foreach (var id in ids)
                {
                    var item = _items.Find(id);
                    if (item != null && SettlerGear.SlotFor(item).HasValue) gear.Equip(item.Clone());
                }
            }
            health += person.MaxHealth * SettlerGear.HealthFactor(gear);
            // Attack interval is floored at 0.3 seconds, so a very fast or zero interval cannot
            // make damage per second blow up. An interval of 0.1 is taken as 0.3.
            dps += rules.PeopleBlow * ring.Item2 * SettlerGear.BlowFactor(gear) / MathF.Max(0.3f, kind.AttackInterval);
        }

        foreach (var index in mem.People) One(index, false);
        if (mem.Trader) One(-1, true);
        return (health, dps);
    }

    /// <summary>What the siege still standing against this place is worth: the total health and damage
    /// per second of every hostile pack, counting what is left of each.</summary>
    private (float Health, float Dps) SiegeStrength(PoiFeature feature, SavedPoi mem)
    {
        var health = 0f;
        var dps = 0f;
        var tier = _entities.TierFor(feature.SiteX, feature.SiteZ);
        var feet = new Vector3(feature.SiteX + 0.5f, feature.GroundY + 1f, feature.SiteZ + 0.5f);
        foreach (var (index, spawner) in HostilePacks(feature))
        {
            var left = mem.SiegeLeft;
            // Use the saved remainder for a pack the siege has already worn down. A pack with no
            // entry, or an index past the list, counts at full size.
            var count = left != null && index < left.Count ? left[index] : PackSize(spawner);
            if (count <= 0) continue;
            var kind = ResolveMob(spawner.Mob, spawner.Override, out _);
            if (kind is null) continue;
            var mob = new Mob(kind, feet, tier, _random, null);
            health += mob.MaxHealth * count;
            dps += mob.Damage / MathF.Max(0.3f, kind.AttackInterval) * count;
        }
        return (health, dps);
    }

    /// <summary>Note when each player fell, forget the ones who are up again, and drop players who have
    /// left the party.</summary>
    private void NoteTheFallen(IReadOnlyList<Player> players)
    {
        foreach (var player in players)
        {
            // TryAdd keeps the first time a player fell. Calling this every frame while the player
            // is down does not push the two-minute clock back.
            if (player.IsAlive) _fellAt.Remove(player);
            else _fellAt.TryAdd(player, PartySeconds);
        }
        // The fall book can only hold more entries than the party when someone has left, so the
        // scan for leavers is skipped on most frames.
        if (_fellAt.Count > players.Count)
        {
            foreach (var gone in _fellAt.Keys.Where(k => !players.Contains(k)).ToList())
                _fellAt.Remove(gone);
        }
    }

    /// <summary>Keep a place held while a fallen player lies within sleep range of it.</summary>
    private bool HoldsForTheFallen((int, int) key)
    {
        if (NearestFallenWithin(key, SleepRange) == null) return false;
        _deathHold.Add(key);
        return true;
    }

    /// <summary>The nearest party member within <paramref name="range"/> of the place who fell less than
    /// two minutes ago, or null.</summary>
    private Player NearestFallenWithin((int, int) key, float range)
    {
        Player nearest = null;
        // Compare squared distances so no square root is needed. A player at exactly the range
        // still counts, because only d2 > best is skipped.
        var best = range * range;
        foreach (var player in _partyList)
        {
            // Only players who fell under 120 seconds of party time ago still hold a place. After
            // that they count as gone, even if they are still down.
            if (player.IsAlive || !_fellAt.TryGetValue(player, out var fellAt) || PartySeconds - fellAt >= 120d) continue;
            var d2 = FlatD2(key, player);
            if (d2 > best) continue;
            best = d2;
            nearest = player;
        }
        return nearest;
    }

    /// <summary>Take the standing of every awake place held for a fallen player.</summary>
    public void KeepTheHeldPlacesForStopping()
    {
        foreach (var key in _deathHold.ToList())
            if (_awakeFeatures.TryGetValue(key, out var feature)) TakeTheStanding(feature);
    }

    private void KeepWhatStood()
    {
        // No awake places is the usual case, so it returns early and skips the scan.
        if (_awake.Count == 0) return; // nothing awake is the common frame - no LINQ over a world's districts
        var near = Nearby(_playerAt);
        foreach (var key in _awake.Keys.ToList())
        {
            var feature = near.FirstOrDefault(f => f.SiteX == key.Item1 && f.SiteZ == key.Item2);
            if (feature != null) TakeTheStanding(feature);
        }
    }

    /// <summary>Save what stands in this place: its living pack creatures and bosses where they stand,
    /// and its owed, downed, hostile and felled books. Nothing is saved for a place a story owns, one that
    /// is not awake, or one with nothing left to save.</summary>
    private void TakeTheStanding(PoiFeature feature)
    {
        var key = (feature.SiteX, feature.SiteZ);
        var mem = Memory(feature);
        // Clear first so a place left with nothing, owned by a story or not awake keeps no stale
        // standing from before.
        mem.Standing = null; // taken afresh from what is really there

        if (StoryOwns(feature)) return;
        if (!_awake.TryGetValue(key, out var live)) return;

        var left = new SavedStanding();
        // Compare by reference so a boss already booked before settling is not added a second time
        // after.
        var booksBosses = new HashSet<Mob>(ReferenceEqualityComparer.Instance);
        foreach (var (index, mob) in live)
            if (mob.IsAlive) left.Packs.Add(Stander(index, mob));
        if (_bossesUp.TryGetValue(key, out var boss))
            foreach (var (index, mob) in boss)
                if (mob.IsAlive && booksBosses.Add(mob)) left.Bosses.Add(Stander(index, mob));
        // Settling may put up bosses that were not up before; those count too.
        SettlePacks(feature, live);
        SettleBosses(feature);
        if (_bossesUp.TryGetValue(key, out var bossNow))
            foreach (var (index, mob) in bossNow)
                if (mob.IsAlive && booksBosses.Add(mob)) left.Bosses.Add(Stander(index, mob));

        left.Owed = Ordered(_owed, key);
        left.Downed = Ordered(_downed, key);
        left.Hostile = Ordered(_hostileOwed, key);
        left.Felled = _felled.Where(f => f.Item1.Item1 == key.Item1 && f.Item1.Item2 == key.Item2)
                             .Select(f => f.Item2).OrderBy(i => i).ToList();
        // Downed and hostile books alone are not enough to save a standing.
        if (left.Packs.Count == 0 && left.Bosses.Count == 0 && left.Owed.Count == 0 && left.Felled.Count == 0) return;

        mem.Standing = left;
        Console.WriteLine($"POI: {feature.Blueprint.Name} is left as the fall found it - " +
                          $"{left.Packs.Count} of its packs' creatures and {left.Bosses.Count} boss(es) stand, " +
                          $"{left.Downed.Count} pack(s) down.");
    }

    private static List<int> Ordered(Dictionary<(int X, int Z), HashSet<int>> books, (int X, int Z) key)
        => books.TryGetValue(key, out var set) ? set.OrderBy(i => i).ToList() : new();

    private static SavedStander Stander(int index, Mob mob) => new()
    {
        Index = index, X = mob.Feet.X, Y = mob.Feet.Y, Z = mob.Feet.Z,
        Facing = mob.Facing,
        Health = Math.Clamp(mob.Health / Math.Max(0.001f, mob.MaxHealth), 0.001f, 1f),
    };

    /// <summary>Put back what <see cref="TakeTheStanding"/> put down: the books as they were left, and the
    /// standing pack creatures and bosses where they stood, with the health they had.</summary>
    private void StandAsLeft(PoiFeature feature, (int, int) key, SavedStanding left, List<(int Index, Mob Mob)> live)
    {
        var spawners = feature.Blueprint.Spawners;
        var bosses = feature.Blueprint.Bosses;
        // Indices that fall outside this blueprint's spawners or bosses are dropped, so a saved
        // standing does not index past a changed blueprint.
        foreach (var css in left.Owed)
            if (css >= 0 && css < spawners.Count) _owed[key].Add(css);
        foreach (var css in left.Downed)
            if (css >= 0 && css < spawners.Count) _downed[key].Add(css);
        foreach (var css in left.Hostile)
            if (css >= 0 && css < spawners.Count) _hostileOwed[key].Add(css);
        foreach (var css in left.Felled)
            if (css >= 0 && css < bosses.Count) _felled.Add((key, css));

        var prints = new Dictionary<int, (MobKind, MobBlueprint)>();
        foreach (var s in left.Packs)
        {
            if (s.Index < 0 || s.Index >= spawners.Count) continue;
            var spawner = spawners[s.Index];
            // Resolve each spawner's mob once and reuse it for every creature from that spawner,
            // including a null result that marks it unknown.
            if (!prints.TryGetValue(s.Index, out var p))
                prints[s.Index] = p = (ResolveMob(spawner.Mob, spawner.Override, out var printFromMob), printFromMob);
            if (p.Item1 == null) continue;
            var tier = _entities.TierFor((int)MathF.Floor(s.X), (int)MathF.Floor(s.Z));
            var mob = PlacePack(spawner, p.Item1, p.Item2, new Vector3(s.X, s.Y, s.Z), tier);
            mob.Facing = s.Facing;
            mob.SetHealthShare(s.Health);
            live.Add((s.Index, mob));
            PackWoke?.Invoke(feature, mob);
        }
        if (left.Bosses.Count == 0) return;
        if (!_bossesUp.TryGetValue(key, out var book))
            _bossesUp[key] = book = new List<(int, Mob)>();
        foreach (var s in left.Bosses)
        {
            if (s.Index < 0 || s.Index >= bosses.Count) continue;
            // A boss that is already up is not staged again, so restoring twice does not double
            // it.
            if (book.Any(e => e.Item1 == s.Index)) continue; // already up
            var mob = StageBoss(feature, bosses[s.Index], s);
            if (mob != null) book.Add((s.Index, mob));
        }
    }

    /// <summary>Who is in it.</summary>
    public IReadOnlyList<(int Index, Mob Mob)> PeopleOf(PoiFeature feature)
    {
        if (!_holds.TryGetValue((feature.SiteX, feature.SiteZ), out var hold)) return Array.Empty<(int, Mob)>();
        var alive = new List<(int, Mob)>();
        alive.AddRange(hold.People.Where(p => p.Item2.IsAlive && _entities.Mobs.Contains(p.Item2)));
        return alive;
    }

    /// <summary>Whether <paramref name="person"/> has been gathered out by <see cref="Gather"/>.</summary>
    public bool IsGathered(PoiFeature feature, Mob person)
        => _holds.TryGetValue((feature.SiteX, feature.SiteZ), out var hold) && hold.Gathered.ContainsKey(person);

    /// <summary>What the checks would take them for: where they were sent to stand and the spot they were
    /// gathered around.</summary>
    internal (Vector3 at, Vector3 post)? GatheredForChecks(PoiFeature feature, Mob person)
        => _holds.TryGetValue((feature.SiteX, feature.SiteZ), out var h) && h.Gathered.TryGetValue(person, out var g) ? g : null;

    /// <summary>Gather the living fighters among <paramref name="people"/> around a spot: any farther off
    /// than <paramref name="startMetres"/> are brought in to that distance, then each is given a stand in
    /// a fan around the spot and set resting. Returns how many were gathered.</summary>
    public int Gather(PoiFeature feature, IReadOnlyList<Mob> people, Vector3 around, float startMetres, float standMetres)
    {
        if (!_holds.TryGetValue((feature.SiteX, feature.SiteZ), out var hold)) return 0;
        var batch = people.Where(p => p.IsAlive && hold.Fighters.Contains(p)).ToList();
        var start = WorldScale.ToVoxels(startMetres);
        var stand = WorldScale.ToVoxels(standMetres);
        Vector3? away = null;
        for (var k = 0; k < batch.Count; k++)
        {
            var person = batch[k];
            // Back the way it came from the spot.
            var from = person.Feet - around; from.Y = 0;
            var len = from.Length();
            // A person standing on the spot has no bearing of its own, so it is given +X rather
            // than dividing by a near-zero length.
            var back = len < 0.001f ? Vector3.UnitX : from / len;
            // Only the first gathered person's bearing is kept; every later stand is fanned from
            // it, so the whole fan faces one way.
            away ??= back;
            if (len > start)
            {
                var x = around.X + back.X * start;
                var z = around.Z + back.Z * start;
                var generator = _world.Generator;
                var ground = generator != null
                    ? generator.GetHeight((int)MathF.Floor(x), (int)MathF.Floor(z)) + 1f
                    : around.Y;
                // Never set feet more than two voxels below the spot, so a low height sample
                // cannot drop a person into a pit.
                person.PlaceFeet(new Vector3(x, MathF.Max(ground, around.Y - 2f), z));
            }
            // Fan them out around the first one's bearing, centred on the middle of the batch.
            var turn = (k - (batch.Count - 1) * 0.5f) * 0.55f;
            var first = away.Value;
            var dir = new Vector3(first.X * MathF.Cos(turn) - first.Z * MathF.Sin(turn), 0f,
                                  first.X * MathF.Sin(turn) + first.Z * MathF.Cos(turn));
            // Each entry records the stand it was sent to and the spot it was gathered around, in
            // that order; the checks read back both values.
            hold.Gathered[person] = (around + dir * stand, around);
            // Drop the other states so a gathered person is only in the resting one; if it were
            // left bound, strolling or holding a foe, it could be pulled away from its stand.
            hold.Bound.Remove(person);
            hold.Strolling.Remove(person);
            hold.FoeOf.Remove(person);
            hold.Rest[person] = 0;
        }
        return batch.Count;
    }
}
