using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities
{
    public sealed partial class PoiKeeper
    {
        public void Disperse(PoiFeature feature)
        {
            PoiKeeper.Hold h;
            if (!_holds.TryGetValue((feature.SiteX, feature.SiteZ), out h) || h.Gathered.Count == 0) return;
            // Every gathered mob is released and rests between 5 and 14 seconds, so they do not
            // all move again on the same tick. ToList copies the keys first because the loop
            // removes from Gathered while walking it.
            foreach (Mob mob in h.Gathered.Keys.ToList()) { h.Gathered.Remove(mob); h.Rest[mob] = 5f + (float)_random.NextDouble() * 9f; }
            return;
        }
    }
}
namespace Belnozo.Entities
{
    public sealed partial class PoiKeeper
    {
        static bool InsideHome(PoiFeature feature, Vector3 at)
        {
            float dx = at.X - feature.SiteX, dz = at.Z - feature.SiteZ;
            // Compares squared distances, so no square root is taken. With a reach of 10, a point
            // 6 across and 8 along gives 36 + 64 = 100 and still counts as inside. The reach is
            // cast to float before squaring, so the product never runs through int arithmetic.
            return dx * dx + dz * dz <= (float)feature.ContentReach * feature.ContentReach;
        }
    }
}
namespace Belnozo.Entities
{
    public sealed partial class PoiKeeper
    {
        public (PoiFeature feature, int person)? SettlerOf(Mob mob)
        {
            if (!mob.Settles) return null;
            foreach (PoiKeeper.Hold hold in _holds.Values)
                foreach (var (person, body) in hold.People)
                    if (ReferenceEquals(body, mob) && hold.Feature is { } feature) return (feature, person);
            return null;
        }

        /// <summary>What a settler is wearing, or an empty outfit when it wears nothing.</summary>
        public static Equipment GearOf(Mob settler) => settler.Outfit ?? new Equipment();

        /// <summary>Stamps the gift list the keeper's memory holds for a person onto its body, laying it over whatever it already wore.</summary>
        void WearTheGifts(PoiFeature feature, PoiKeeper.Hold hold, int index, Mob person)
        {
            // the health it has now is the base the gifts build on
            hold.BaseHealth[person] = person.MaxHealth;
            // The blow factor is reset before the gifts are worn, so Rework starts from a clean
            // value.
            hold.BlowFactor[person] = 1f;
            Equipment gear = person.Outfit ??= new Equipment();
            if (Memory(feature).Gear.TryGetValue(index, out var ids))
                foreach (string id in ids)
                {
                    var item = _items.Find(id);
                    // Ids that no longer resolve, or that have no settler slot, are skipped. Each
                    // remembered item is cloned onto the body.
                    if (item != null && SettlerGear.SlotFor(item) is not null) gear.Equip(item.Clone());
                }

            // Rework scales health against the base recorded just above. If that base were
            // missing, the health would stay as it is.
            Rework(hold, person);
        }

        /// <summary>Sets a settler's hit points and blows for what it is wearing now: the health bonus is taken against the base recorded in <see cref="Hold.BaseHealth"/>, so swapping gear replaces the bonus instead of adding onto the last.</summary>
        static void Rework(PoiKeeper.Hold hold, Mob person)
        {
            var gear = person.Outfit ?? new Equipment();
            // With no recorded base, health is left as it is and only the blow factor is updated.
            if (hold.BaseHealth.TryGetValue(person, out float baseHealth))
                person.RescaleMaxHealth(baseHealth * SettlerGear.HealthFactor(gear));
            hold.BlowFactor[person] = SettlerGear.BlowFactor(gear);
        }

        /// <summary>Puts a gift on a settler with no recorded giver and returns whatever it displaced; taken reports whether the settler took it.</summary>
        public ItemDefinition? Give(Mob settler, ItemDefinition gift, out bool taken) => GiveFrom(settler, gift, default, out taken, out _);

        /// <summary>Could this settler take this gift: true when its slot for the gift is free, when the giver is the one who gave what it wears there, or when the gift is worth more than what it wears.</summary>
        public bool MayGive(Mob settler, ItemDefinition gift, long giver)
        {
            // Anything that is not a settler, or a gift with no settler slot, is refused outright.
            if (SettlerOf(settler) is not var (feature, index) || SettlerGear.SlotFor(gift) is not { } slot) return false;
            var held = GearOf(settler).Get(slot);
            if (held is null) return true;
            long? holder = GiverOf(feature, index, slot);
            if (holder == giver) return true;
            // A stranger can only displace another giver's gift with something of strictly greater
            // worth. Equal worth is refused.
            float worth = SettlerGear.Worth(gift), had = SettlerGear.Worth(held);
            return worth > had;
        }

        /// <summary>Could this account take back what the settler wears in the slot: only when it is remembered as that account's gift.</summary>
        public bool MayTakeBack(Mob settler, EquipSlot slot, long taker) =>
            SettlerOf(settler) is var (feature, index) && GiverOf(feature, index, slot) == taker;

        long? GiverOf(PoiFeature feature, int index, EquipSlot slot) =>
            Memory(feature).GearGivers.TryGetValue(index, out var givers) && givers.TryGetValue((int)slot, out long who) ? who : null;

        public ItemDefinition? GiveFrom(Mob settler, ItemDefinition gift, long? giver, out bool taken, out ItemDefinition? destroyed)
        {
            taken = false;
            destroyed = null;
            if (SettlerOf(settler) is not var (feature, index) || SettlerGear.SlotFor(gift) is not { } slot) return null;
            var hold = _holds[(feature.SiteX, feature.SiteZ)];
            var gear = settler.Outfit ??= new Equipment();
            // The gift is cloned and set to a count of 1, so only one item is worn and the
            // caller's stack is left untouched.
            var equipped = gift.Clone();
            equipped.Count = 1;
            var displaced = gear.Equip(equipped);
            // The earlier giver is looked up before SetGiver overwrites it. A gift with no giver
            // (null) always gets the displaced item back.
            long? wearer = displaced is not null ? GiverOf(feature, index, slot) : null;
            if (giver is not null && displaced is not null && wearer != giver)
            {
                // what the settler wore was not this giver's gift, so it is not handed back to them
                destroyed = displaced;
                displaced = null;
            }
            taken = true;
            // A null giver removes any recorded giver for the slot. The old giver can then no
            // longer take it back.
            SetGiver(feature, index, slot, giver);
            Remember(feature, index, gear);
            Rework(hold, settler);
            return displaced;
        }

        /// <summary>Takes a slot back off a settler: returns whatever it wore there and forgets who gave it.</summary>
        public ItemDefinition? TakeBack(Mob settler, EquipSlot slot)
        {
            if (SettlerOf(settler) is not var (feature, index) || Array.IndexOf(SettlerGear.Slots, slot) < 0) return null;
            var gear = settler.Outfit ??= new Equipment();
            var back = gear.Unequip(slot);
            if (back is null) return null;
            SetGiver(feature, index, slot, null);
            Remember(feature, index, gear);
            Rework(_holds[(feature.SiteX, feature.SiteZ)], settler);
            return back;
        }

        void SetGiver(PoiFeature feature, int index, EquipSlot slot, long? giver)
        {
            var map = Memory(feature).GearGivers;
            if (giver is { } who)
            {
                if (!map.TryGetValue(index, out var givers)) map[index] = givers = new Dictionary<int, long>();
                givers[(int)slot] = who;
            }
            else if (map.TryGetValue(index, out var givers))
            {
                givers.Remove((int)slot);
                // A person with no recorded givers left is dropped from the map, so it holds no
                // empty entries.
                if (givers.Count == 0) map.Remove(index);
            }
        }

        void Remember(PoiFeature feature, int index, Equipment worn)
        {
            var list = SettlerGear.IdsOf(worn);
            var mem = Memory(feature);
            // An empty outfit is removed rather than stored as an empty list.
            if (list.Count == 0) mem.Gear.Remove(index);
            else mem.Gear[index] = list;
            Changed?.Invoke(feature);
        }
    }
}
namespace Belnozo.Entities
{
    public sealed partial class PoiKeeper
    {
        static void LoseTheGifts(PoiFeature feature, SavedPoi mem, int index)
        {
            // Both maps are cleared before the early return, so the givers are forgotten even when
            // nothing was worn.
            bool worn = mem.Gear.Remove(index, out var ids);
            bool given = mem.GearGivers.Remove(index, out var givers);
            if (!worn) return;
            string from = given && givers is { Count: > 0 } ? $", given by account {string.Join(" and ", givers.Values.Distinct())}" : "";
            Console.WriteLine($"POI: a settler of {feature?.Blueprint.Name} fell wearing {ids.Count} gift(s){from} - gone with them (a mail system may one day send them back).");
        }

        /// <summary>Forgets every gift the feature's settlers wore and who gave them.</summary>
        static void ForgetAllGifts(SavedPoi mem)
        {
            mem.Gear.Clear();
            mem.GearGivers.Clear();
        }

        /// <summary>Drops the gifts and givers of people no longer on the feature's list.</summary>
        static void ForgetTheGiftsOfTheGone(SavedPoi mem)
        {
            // The keys are copied with ToList because the loop removes from the same dictionary.
            foreach (int is_ in mem.Gear.Keys.Where(k => !mem.People.Contains(k)).ToList())
                mem.Gear.Remove(is_);
            foreach (int is_ in mem.GearGivers.Keys.Where(k => !mem.People.Contains(k)).ToList())
                mem.GearGivers.Remove(is_);
        }
    }
}
namespace Belnozo.Entities
{
    public sealed partial class PoiKeeper
    {
        /// <summary>Fires when a feature's remembered gifts change.</summary>
        public event Action<PoiFeature>? Changed;

        /// <summary>Where the clearing rules come from; null reads as the default rules.</summary>
        public System.Func<AreaClearingRules>? RulesSource { get; set; }
        /// <summary>
        /// RulesSource is called on every read, so a changed source takes effect straight away.
        /// </summary>
        AreaClearingRules Rules => RulesSource?.Invoke() ?? DefaultRules;

        /// <summary>The host's villager list; a seated trader is added to it and removed when its hold is taken down. Optional.</summary>
        public List<Villager>? Villagers { get; set; }
    }
}
namespace Belnozo.Entities {
    public sealed partial class PoiKeeper
    {
        /// <summary>Fires when a hold is won and paid for.</summary>
        public event System.Action<PoiFeature>? AreaCleared;

        /// <summary>How many mobs the feature's last clearing counted, bosses felled there included; 0 when nothing is recorded.</summary>
        public int MobsCleared(PoiFeature feature) => _lastClear.GetValueOrDefault((feature.SiteX, feature.SiteZ));

        /// <summary>True while the feature is settled and somebody lives there.</summary>
        public bool SettlersComing(PoiFeature feature) =>
            Memory(feature) is { } mem && mem.Settled && mem.People is not null && mem.People.Count > 0;

        /// <summary>The sites the keeper currently holds, copied out.</summary>
        public List<(int x, int z)> HeldSites() =>
            _memory.Values.Where(m => m.Held).Select(m => (m.X, m.Z)).ToList();

        /// <summary>True when the story owns the feature: its packs are held down, it wakes early or its bosses come back.</summary>
        bool StoryOwns(PoiFeature feature) =>
            (HoldsThePacksDown?.Invoke(feature) ?? false) ||
            (WakesEarly?.Invoke(feature) ?? false) ||
            (BringsTheBossesBack?.Invoke(feature) ?? false);

        /// <summary>Whether the feature is held.</summary>
        public bool Held(PoiFeature feature) => Memory(feature).Held;

        /// <summary>The feature's hostile spawners whose mob may spawn in the biome it stands in.</summary>
        IEnumerable<(int index, PoiSpawner spawner)> HostilePacks(PoiFeature feature)
        {
            for (int i = 0; i < feature.Blueprint.Spawners.Count; i++)
            {
                var spawner = feature.Blueprint.Spawners[i];
                var kind = ResolveMob(spawner.Mob, spawner.Override, out _);
                if (kind is null || !kind.Aggressive) continue;
                var (x, _, z) = feature.SpawnerWorld(spawner);
                if (MobKind.SpawnsIn(kind.Species, _world.Generator.GetBiome((int)MathF.Floor(x), (int)MathF.Floor(z))))
                    yield return (i, spawner);
            }
        }

        /// <summary>
        /// Pack sizes count between 1 and 8, whatever the spawner says.
        /// </summary>
        static int PackSize(PoiSpawner spawner) => Math.Clamp(spawner.Count, 1, 8);

        /// <summary>Whether a boss still has to fall before the feature counts as cleared: a once-only boss already killed does not, nor does a world boss.</summary>
        bool BossOwed(PoiFeature feature, int index)
        {
            var boss = feature.Blueprint.Bosses[index];
            if (boss.OnceOnly && Memory(feature).KilledBosses.Contains(index)) return false;
            var print = _mobs.Find(boss.Card.Mob);
            // A boss is owed when its design is found and is not a world boss, or when its mob
            // name parses as a species.
            return print is { IsWorldBoss: false } || Enum.TryParse<MobSpecies>(boss.Card.Mob, true, out _);
        }
    }
}
namespace Belnozo.Entities
{
    public sealed partial class PoiKeeper
    {
        void TickHolds(float dt)
        {
            // The rules are read once per tick, so every hold in this pass uses the same values.
            var rules = Rules;
            foreach (var mem in _memory.Values.ToList())
            {
                if (!mem.Held) continue;
                if (mem.Besieged)
                {
                    // A siege with no recorded remainder at a site out of view is settled without
                    // fighting. A site in view is left for SettleHold to stand up.
                    if (mem.SiegeLeft is null && !_awake.ContainsKey((mem.X, mem.Z))) FightItOutAway(mem);
                    continue;
                }
                mem.HeldSeconds += dt;
                // A single long dt can pass more than one roll time, so this loops until the next
                // roll lies in the future. It stops at the first roll that brings a siege.
                while (mem.HeldSeconds >= AreaClearing.SecondsOfRoll(mem.Rolls + 1, rules))
                {
                    mem.Rolls++;
                    if (_random.Next(100) < AreaClearing.ChanceOnRoll(mem.Rolls, rules))
                    {
                        mem.Besieged = true;
                        mem.SiegeLeft = null;
                        Console.WriteLine($"POI: the mobs come back for the place at ({mem.X}, {mem.Z}) - roll {mem.Rolls}, {AreaClearing.ChanceOnRoll(mem.Rolls, rules)}%.");
                        // a site in view fights its siege out on the spot
                        if (_awake.ContainsKey((mem.X, mem.Z))) break;
                        FightItOutAway(mem);
                        break;
                    }
                }
            }
        }
    }
}
namespace Belnozo.Entities
{
    public sealed partial class PoiKeeper
    {
        void SettleHold(PoiFeature feature, float dt)
        {
            var key = (feature.SiteX, feature.SiteZ);
            var mem = Memory(feature);
            if (!mem.Held)
            {
                // A clear won in play is paid, which fires AreaCleared and brings the people in
                // from the edge.
                if (ClearedNow(feature)) TakeTheClear(feature, paid: true);
                return;
            }
            if (!_holds.TryGetValue(key, out var hold)) return;
            CountTheFallen(mem, hold);
            if (mem.Besieged && !hold.SiegeStood) StandTheSiege(feature, hold);

            bool anyAlive = hold.Fighters.Any(m => m.IsAlive);
            if (mem.Besieged)
            {
                // A besieged hold is lost only when no fighter lives, nobody is on the list and
                // there is no trader.
                if (!anyAlive && mem.People.Count == 0 && !mem.Trader)
                {
                    Lose(feature, hold, tell: true);
                    return;
                }
                if (hold.SiegeStood && hold.Besiegers.Count == 0)
                {
                    // The siege only ends when every pack count left has reached zero. Otherwise
                    // SiegeStood is cleared so the next tick stands the remaining besiegers up.
                    if ((mem.SiegeLeft?.Sum() ?? 0) == 0) HoldOut(feature, hold);
                    else hold.SiegeStood = false;
                }
            }
            else if (mem.Settled && mem.People.Count == 0 && !mem.Trader)
            {
                Lose(feature, hold, tell: true);
                return;
            }

            DriveThePeople(feature, hold, dt);
        }

        /// <summary>True when a feature in view that the story does not own has all its owed hostile packs downed and all its owed bosses felled.</summary>
        bool ClearedNow(PoiFeature feature)
        {
            var key = (feature.SiteX, feature.SiteZ);
            if (!_awake.ContainsKey(key) || StoryOwns(feature)) return false;
            if (!_hostileOwed.TryGetValue(key, out var owed) || owed.Count == 0) return false;
            // Every owed pack must be in the downed set. A site that owes no packs never counts as
            // cleared here.
            if (!_downed.TryGetValue(key, out var downed) || !owed.IsSubsetOf(downed)) return false;
            return AllBossesDown(feature);
        }

        bool AllBossesDown(PoiFeature feature)
        {
            var key = (feature.SiteX, feature.SiteZ);
            // A boss still up blocks the clear only while it is alive and still in the world's mob
            // list.
            if (_bossesUp.TryGetValue(key, out var up) && up.Any(u => u.Item2.IsAlive && _entities.Mobs.Contains(u.Item2))) return false;
            for (int i = 0; i < feature.Blueprint.Bosses.Count; i++)
                if (BossOwed(feature, i) && !_felled.Contains((key, i))) return false;
            return true;
        }
    }
}
namespace Belnozo.Entities
{
    public sealed partial class PoiKeeper
    {
        void TakeTheClear(PoiFeature feature, bool paid)
        {
            var rules = Rules;
            var mem = Memory(feature);
            bool ruins = AreaClearing.HasRuins(feature.Blueprint);
            int mobs = HostilePacks(feature).Sum(p => PackSize(p.spawner));
            // bosses felled here count toward the clearing too
            _lastClear[(feature.SiteX, feature.SiteZ)] = mobs
                + Enumerable.Range(0, feature.Blueprint.Bosses.Count).Count(i => _felled.Contains(((feature.SiteX, feature.SiteZ), i)));
            mem.Held = true;
            mem.HeldSeconds = 0f;
            mem.Rolls = 0;
            mem.Besieged = false;
            mem.SiegeLeft = null;
            mem.Settled = !ruins;
            // Person indices start again from 0 on every clear. Old gifts are wiped first so a new
            // settler does not inherit the gifts of an earlier one with the same index.
            ForgetAllGifts(mem);
            // People are numbered 0 to n-1. A ruin gets nobody.
            mem.People = ruins ? new List<int>() : Enumerable.Range(0, AreaClearing.PeopleFor(mobs, rules)).ToList();
            mem.Trader = !ruins && _random.Next(100) < rules.TraderChance;
            Console.WriteLine($"POI: {feature.Blueprint.Name} cleared - {(ruins ? "a ruin, nobody moves in" : $"{mem.People.Count} people move in{(mem.Trader ? ", a trader among them" : "")}")}.");
            if (paid) AreaCleared?.Invoke(feature);
            StandTheHold(feature, arrivingInAction: paid);
        }

        /// <summary>Puts the hold up at its site: the people stand at their spots (or, when arriving, come in from the edge and head for them), wear their remembered gifts, the trader stands or is seated, and a running siege is stood up.</summary>
        void StandTheHold(PoiFeature feature, bool arrivingInAction)
        {
            var key = (feature.SiteX, feature.SiteZ);
            var mem = Memory(feature);
            // Gifts belonging to people no longer listed are dropped before any body wears its
            // remembered gifts.
            ForgetTheGiftsOfTheGone(mem);
            // Any hold already standing at this key is taken down first, so its mobs are dismissed
            // rather than left behind when the entry is replaced.
            PutTheHoldDown(key);
            var hold = new Hold { Spots = SpotsOf(feature), Feature = feature };
            _holds[key] = hold;
            float away = AwayAngle(feature);
            foreach (int person in mem.People)
            {
                // Spots are reused once people outnumber them. With 3 spots, person 4 takes spot
                // 1.
                var spot = hold.Spots[person % hold.Spots.Count];
                var feet = arrivingInAction
                    ? (EdgePoint(feature, away + ((float)person - mem.People.Count * 0.5f) * 0.18f) ?? spot)
                    : Jitter(spot, person);
                var body = StandPerson(feature, person, feet, isTrader: false);
                if (body is null) continue;
                hold.People.Add((person, body));
                WearTheGifts(feature, hold, person, body);
                // Arrivals move at once. Settlers standing in place start their rests staggered,
                // so person 2 waits 2.4 seconds.
                hold.Rest[body] = arrivingInAction ? 0f : 1f + (float)person * 0.7f;
                if (arrivingInAction) hold.Bound[body] = Jitter(spot, person);
            }
            if (mem.Trader)
            {
                // During a siege the trader stands as a mob, which CountTheFallen can then lose.
                // Otherwise it is seated as a villager.
                if (mem.Besieged)
                    hold.TraderMob = StandPerson(feature, -1, TraderSpot(hold), isTrader: true);
                else hold.Trader = SeatTheTrader(feature, TraderSpot(hold));
            }
            if (mem.Besieged) StandTheSiege(feature, hold);
        }

        /// <summary>Takes a standing hold down: its living fighters and besiegers are dismissed and its trader leaves the villager list.</summary>
        void PutTheHoldDown((int, int) key)
        {
            if (!_holds.Remove(key, out var hold)) return;
            foreach (Mob mob in hold.Fighters.Concat(hold.Besiegers.Select(b => b.Item2)))
                if (mob.IsAlive) _entities.Dismiss(mob);
            if (hold.Trader is { } tv) Villagers?.Remove(tv);
        }
    }
}
namespace Belnozo.Entities
{
    public sealed partial class PoiKeeper
    {
        void CountTheFallen(SavedPoi mem, PoiKeeper.Hold hold)
        {
            foreach (var (person, body) in hold.People.ToList())
            {
                // A body that is alive but gone from the world leaves the hold but keeps its place
                // on the People list. Only a death removes the person and their gifts.
                if (body.IsAlive && _entities.Mobs.Contains(body)) continue;
                hold.People.Remove((person, body));
                Forget(hold, body);
                if (!body.IsAlive) { mem.People.Remove(person); LoseTheGifts(hold.Feature, mem, person); }
            }
            if (hold.TraderMob is { } trader && (!trader.IsAlive || !_entities.Mobs.Contains(trader)))
            {
                hold.TraderMob = null;
                Forget(hold, trader);
                if (!trader.IsAlive) mem.Trader = false;
            }
            foreach (var (person, body) in hold.Besiegers.ToList())
            {
                if (body.IsAlive && _entities.Mobs.Contains(body)) continue;
                hold.Besiegers.Remove((person, body));
                // Only a besieger that died counts against its pack. The index is checked against
                // SiegeLeft, and a count already at zero is never pushed below it.
                if (!body.IsAlive && mem.SiegeLeft is { } left && person >= 0 && person < left.Count && left[person] > 0) left[person]--;
            }
        }
        static void Forget(PoiKeeper.Hold hold, Mob mob)
        {
            hold.Bound.Remove(mob);
            hold.Rest.Remove(mob);
            hold.Strolling.Remove(mob);
            hold.FoeOf.Remove(mob);
            hold.Gathered.Remove(mob);
        }
    }
}
namespace Belnozo.Entities {
    public sealed partial class PoiKeeper
    {
        /// <summary>Spawns a settler or trader at the feet given: a scripted, defending, settling mob with no loot, its look picked from the site and index.</summary>
        Mob? StandPerson(PoiFeature feature, int index, Vector3 feet, bool isTrader)
        {
            // The trader's gender comes from MakeTheTrader, so the spawned body matches it.
            var (name, gender) = LookOf(feature, index, isTrader ? MakeTheTrader(feature, feet).Gender : null);
            var design = PersonPrint(isTrader ? "Trader" : "Settler", gender);
            if (design is null) return null;
            var rules = Rules;
            var spec = MobKind.FromBlueprint(design);
            var scales = WorldRings.MobScalesAt((int)feet.X, (int)feet.Z);
            var body = _entities.SpawnAt(spec, feet + Vector3.UnitY * 0.05f, tier: 1, persistent: true, scales: (scales.Item1 * rules.PeopleHealth, scales.Item2, 0f));
            _entities.ApplyDesign(body, design);
            body.Scripted = true;
            body.Defends = true;
            body.Settles = true;
            // An empty loot table means a fallen settler drops nothing.
            body.LootTable = new List<LootEntry>();
            body.FolkLook = name;
            body.Facing = (float)(_random.NextDouble() * MathF.PI * 2.0);
            return body;
        }

        Belnozo.Items.MobBlueprint? PersonPrint(string name, Gender gender)
        {
            // The first listed design that is a non-hostile NPC is used. Failing that, any
            // non-hostile NPC that is not a world boss is used, and with neither, nobody is
            // spawned.
            var images = PersonDesigns.Select(n => _mobs.Find(n)).FirstOrDefault(p => p is { IsNpc: true, Hostile: false });
            images ??= _mobs.All.FirstOrDefault(p => p is { IsNpc: true, Hostile: false, IsWorldBoss: false });
            if (images is null) return null;
            var print = new MobStatOverride { Name = name }.Apply(images);
            print.Gender = gender;
            // The design's own gear is cleared, so a person only ever wears what it was given.
            print.ArmourItemIds = new List<string>();
            print.WeaponItemId = "";
            print.OffHandItemId = "";
            return print;
        }

        internal static (string key, Belnozo.Items.Gender gender) LookOf(PoiFeature feature, int index, Gender? forced = null)
        {
            // This hash is fixed by site and index alone, so a settler always comes back with the
            // same look. The trader uses index -1, which the +2 turns into 1, so its multiplier
            // term is never zero.
            ulong h = ((ulong)(uint)feature.SiteX * 0x9E3779B97F4A7C15UL) ^ ((ulong)(uint)feature.SiteZ * 0xC2B2AE3D27D4EB4FUL)
                    ^ 42474UL ^ ((ulong)(index + 2) * 0xBF58476D1CE4E5B9UL);
            // These shifts and the multiply spread the bits. The lowest bit then picks the gender
            // and the bits above the eighth pick the look, so the two choices do not share bits.
            h ^= h >> 31; h *= 0x94D049BB133111EBUL; h ^= h >> 29;
            var gender = forced ?? ((h & 1) == 0 ? Gender.Male : Gender.Female);
            return (VillagerBodies.FolkKey(h >> 8, gender), gender);
        }
    }
}
