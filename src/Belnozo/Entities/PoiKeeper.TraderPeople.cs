/*
 * Runs the trader and the defenders of a place the player has taken back. A trader villager sits
 * at the hold's first spot; during a siege it is swapped for a standing mob, and it is seated
 * again once the siege is held. StandTheSiege spawns the remembered hostile packs at the rim of
 * the place and records them as besiegers, and HoldOut resets only the siege counters. Lose and
 * Forfeit wipe the saved hold and return or dismiss the place's pack mobs. DriveThePeople uses
 * FoesOf, AssignFoes, Strike and Stroll to steer the defenders between the spots that SpotsOf
 * builds, and EdgePoint, RawEdge and GroundAt look for standing ground on the rim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Maths;

namespace Belnozo.Entities;

public sealed partial class PoiKeeper
{
    /// <summary>
    /// Takes the first entry of the hold's spot list, so an empty list throws here.
    /// </summary>
    private static Vector3 TraderSpot(Hold hold)
    {
        return hold.Spots[0];
    }

    /// <summary>
    /// Without a Villagers list no trader is built and null comes back, so callers end up storing
    /// null in hold.Trader.
    /// </summary>
    private Villager SeatTheTrader(PoiFeature feature, Vector3 feet)
    {
        if (Villagers == null)
        {
            return null;
        }
        Villager trader = MakeTheTrader(feature, feet);
        Villagers.Add(trader);
        return trader;
    }

    private Villager MakeTheTrader(PoiFeature feature, Vector3 feet)
    {
        var (look, gender) = LookOf(feature, -1, null);
        // The seed depends only on the site, so the same place always gives the same name. The
        // uint casts turn negative coordinates into large positive values. Example: SiteX 2 and
        // SiteZ 1 give 62 + 1000003 + 32429 = 1032494, and the name below uses 1032495 after the
        // low bit is set.
        ulong seed = (uint)feature.SiteX * 31ul + (uint)feature.SiteZ * 1000003ul + 32429ul;
        NpcTypeBlueprint type = Kept(TraderType(feature));
        Vector3 at = feet + Vector3.UnitY * 0.5f;
        // AwayAngle points from the player toward the site, so adding half a turn points from the
        // site back toward the player's position.
        float facing = AwayAngle(feature) + MathF.PI;
        // When FromTheLibrary gives null, the villager is built by hand with the seeded name and
        // the site as its home.
        return FromTheLibrary(type, feature, at, facing)
            ?? new Villager(type, TraderTypeId, PersonNames.From(seed | 1ul, gender), feature.Blueprint.Name,
                (feature.SiteX, feature.SiteZ), at, facing, look, gender, null);
    }

    /// <summary>
    /// The blueprint is built fresh on each call, so its stock always reflects the feature's
    /// current resources and loot through TradeGoods.
    /// </summary>
    internal NpcTypeBlueprint TraderType(PoiFeature feature)
    {
        return new NpcTypeBlueprint
        {
            Id = TraderTypeId,
            Name = "Trader",
            Dialogue =
            [
                "THIS PLACE IS OURS NOW, THANKS TO YOU. EVERYTHING ON MY TABLE CAME OUT OF THESE PARTS.",
                "WHAT THIS GROUND GIVES, I SELL. FAIR PRICES, THIS FAR OUT.",
                "WHILE THE MOBS STAY AWAY, I TRADE. WHEN THEY COME BACK, I FIGHT.",
                "TAKE A LOOK. YOU WON'T FIND IT FRESHER ANYWHERE ELSE.",
            ],
            Merchant = new MerchantSpec { Kind = MerchantKind.Anything, Stock = TradeGoods(feature) },
        };
    }

    /// <summary>
    /// Fills goods in order: first the resource materials at the site, then the material items
    /// found in the spawner and chest loot, and wood and stone only when neither source gave
    /// anything.
    /// </summary>
    internal List<string> TradeGoods(PoiFeature feature)
    {
        var goods = new List<string>();
        foreach (PoiResource resource in feature.Blueprint.Resources)
        {
            AddGood(goods, ItemDefinition.MaterialId(ResourceSpots.Material(resource.KindAt(feature.SiteX, feature.SiteZ))));
        }

        var loot = new List<LootEntry>();
        foreach (PoiSpawner spawner in feature.Blueprint.Spawners)
        {
            // A spawner's override table, its resolved kind's loot and its design's loot are all
            // gathered; the override table does not replace the other two here.
            List<LootEntry> table = spawner.Override.LootTable;
            if (table != null && table.Count > 0)
            {
                loot.AddRange(table);
            }
            // ResolveMob can give a null kind and a null design independently, so each one is
            // checked on its own.
            MobKind kind = ResolveMob(spawner.Mob, spawner.Override, out MobBlueprint design);
            if (kind is not null)
            {
                loot.AddRange(kind.Loot);
            }
            if (design != null)
            {
                loot.AddRange(design.Loot);
            }
        }
        foreach (PoiChest chest in feature.Blueprint.Chests)
        {
            loot.AddRange(chest.Loot);
        }
        foreach (LootEntry entry in loot)
        {
            // Zero-chance entries, wildcard items and anything that is not a forge material (coin,
            // gear) are left out, so only the place's own materials are sold.
            if (entry.Chance > 0f && LootTable.Wildcard(entry.ItemId) == null
                && _items.Find(entry.ItemId) is { Category: ItemCategory.Material } item
                && Enum.TryParse(item.Material, true, out ForgeMaterial _))
            {
                AddGood(goods, entry.ItemId);
            }
        }

        if (goods.Count == 0)
        {
            AddGood(goods, ItemDefinition.MaterialId(ForgeMaterial.Wood));
            AddGood(goods, ItemDefinition.MaterialId(ForgeMaterial.Stone));
        }
        return goods;
    }

    /// <summary>
    /// Swaps the seated villager for a mob at the same feet position. The villager leaves Villagers
    /// before hold.Trader is cleared. Nothing happens when no trader is seated.
    /// </summary>
    private void CallTheTraderOut(PoiFeature feature, Hold hold)
    {
        Villager trader = hold.Trader;
        if (trader == null)
        {
            return;
        }
        Villagers?.Remove(trader);
        hold.Trader = null;
        hold.TraderMob = StandPerson(feature, -1, trader.Feet, true);
    }

    /// <summary>
    /// Undoes CallTheTraderOut. The mob is forgotten by the hold, dismissed only if it is still
    /// alive, and a new villager is seated at the first spot.
    /// </summary>
    private void SendTheTraderHome(PoiFeature feature, Hold hold)
    {
        Mob trader = hold.TraderMob;
        if (trader == null)
        {
            return;
        }
        hold.TraderMob = null;
        Forget(hold, trader);
        if (trader.IsAlive)
        {
            _entities.Dismiss(trader);
        }
        hold.Trader = SeatTheTrader(feature, TraderSpot(hold));
    }

    /// <summary>
    /// SiegeLeft holds one remaining count per spawner index and is filled only when it is missing
    /// from memory, so a siege that resumes from saved state keeps its counts. Spawners that are
    /// not hostile packs stay at zero.
    /// </summary>
    private void StandTheSiege(PoiFeature feature, Hold hold)
    {
        SavedPoi memory = Memory(feature);
        hold.SiegeStood = true;
        if (memory.SiegeLeft == null)
        {
            memory.SiegeLeft = Enumerable.Repeat(0, feature.Blueprint.Spawners.Count).ToList();
            foreach (var (index, pack) in HostilePacks(feature))
            {
                memory.SiegeLeft[index] = PackSize(pack);
            }
        }

        CallTheTraderOut(feature, hold);
        int coming = memory.SiegeLeft.Sum();
        // Told makes the warning fire once per siege, and only for a place already settled.
        if (coming > 0 && memory.Settled && !hold.Told)
        {
            hold.Told = true;
            Announce?.Invoke("THE AREA IS UNDER ATTACK");
        }

        // The first gate is a quarter turn off the away direction. Each further pack turns about
        // 2.4 radians more, so packs 0, 1 and 2 come from firstAngle, +2.4 and +4.8.
        float firstAngle = AwayAngle(feature) + MathF.PI / 2f;
        int wave = 0;
        for (int i = 0; i < memory.SiegeLeft.Count; i++)
        {
            if (memory.SiegeLeft[i] <= 0)
            {
                continue;
            }
            PoiSpawner spawner = feature.Blueprint.Spawners[i];
            MobKind kind = ResolveMob(spawner.Mob, spawner.Override, out MobBlueprint design);
            // A pack whose mob cannot be resolved is zeroed in memory, so it is never tried again
            // in this siege.
            if (kind is null)
            {
                memory.SiegeLeft[i] = 0;
                continue;
            }

            float angle = firstAngle + wave++ * 2.3999631f;
            // RawEdge is used only when no standable rim point is found.
            Vector3 gate = EdgePoint(feature, angle) ?? RawEdge(feature, angle);
            int tier = _entities.TierFor((int)gate.X, (int)gate.Z);
            for (int n = 0; n < memory.SiegeLeft[i]; n++)
            {
                // Members are scattered up to 1.5 units either way on X and Z around the gate.
                Vector3 at = gate + new Vector3((float)(_random.NextDouble() - 0.5) * 3f, 0f, (float)(_random.NextDouble() - 0.5) * 3f);
                Mob mob = _entities.SpawnAt(kind, at, tier, true, null);
                // A non-empty override table replaces the spawned mob's own loot table.
                List<LootEntry> table = spawner.Override.LootTable;
                if (table != null && table.Count > 0)
                {
                    mob.LootTable = table;
                }
                if (design != null)
                {
                    _entities.ApplyDesign(mob, design);
                }
                mob.Besieges = true;
                mob.Hunts = true;
                // Each besieger starts facing the site coordinates.
                mob.Facing = MathF.Atan2(feature.SiteZ - at.Z, feature.SiteX - at.X);
                // The spawner index is kept with each besieger so that Lose can return survivors
                // to their pack.
                hold.Besiegers.Add((i, mob));
            }
        }

        Console.WriteLine($"POI: {coming} come back for {feature.Blueprint.Name} - {hold.Fighters.Count(f => f.IsAlive)} of its people stand.");
    }

    /// <summary>
    /// Ends a siege the people won. Held and Settled stay as they are, so the place remains theirs.
    /// Rolls and HeldSeconds start again from zero, and the trader is seated again.
    /// </summary>
    private void HoldOut(PoiFeature feature, Hold hold)
    {
        SavedPoi memory = Memory(feature);
        memory.Besieged = false;
        memory.SiegeLeft = null;
        memory.HeldSeconds = 0f;
        memory.Rolls = 0;
        hold.SiegeStood = false;
        hold.Told = false;
        hold.FoeOf.Clear();
        SendTheTraderHome(feature, hold);
        Announce?.Invoke("AREA DEFENDED");
        Console.WriteLine($"POI: {feature.Blueprint.Name} held - {hold.Fighters.Count(f => f.IsAlive)} of its people stand; the clock starts over.");
    }

    /// <summary>
    /// Hands the place back to the mobs. Its hostile packs are marked uncleared, and the saved hold
    /// is wiped. Surviving besiegers rejoin the awake packs as owed and no longer downed. Passing
    /// tell as false suppresses the announcement.
    /// </summary>
    private void Lose(PoiFeature feature, Hold hold, bool tell = true)
    {
        var site = (feature.SiteX, feature.SiteZ);
        SavedPoi memory = Memory(feature);
        foreach (var (index, _) in HostilePacks(feature))
        {
            memory.ClearedPacks.Remove(index);
        }
        // Settled has to be read before ForgetTheHold resets it, or the loss would never be
        // announced.
        bool wasSettled = memory.Settled;
        ForgetTheHold(memory);

        if (hold != null)
        {
            Villager trader = hold.Trader;
            if (trader != null)
            {
                Villagers?.Remove(trader);
            }
            hold.Trader = null;

            // Survivors are handed back only when the site has an awake pack list. Besiegers are
            // cleared and the hold is dropped in either case.
            if (_awake.TryGetValue(site, out List<(int, Mob)> awake))
            {
                if (!_hostileOwed.TryGetValue(site, out HashSet<int> returning))
                {
                    returning = _hostileOwed[site] = new HashSet<int>();
                }
                // The returning set is emptied first, so it lists only the packs sent back by this
                // loss.
                returning.Clear();
                foreach (var (pack, mob) in hold.Besiegers.Where(b => b.Item2.IsAlive))
                {
                    mob.Besieges = false;
                    mob.Hunts = false;
                    awake.Add((pack, mob));
                    _owed[site].Add(pack);
                    _downed[site].Remove(pack);
                    returning.Add(pack);
                }
            }
            hold.Besiegers.Clear();
            _holds.Remove(site);
        }

        if (wasSettled && tell)
        {
            Announce?.Invoke("AREA LOST");
        }
        Console.WriteLine("POI: " + feature.Blueprint.Name + " is the mobs' again.");
    }

    /// <summary>
    /// Resets every saved hold field; People gets a new empty list rather than a cleared one.
    /// </summary>
    private static void ForgetTheHold(SavedPoi mem)
    {
        mem.Held = false;
        mem.Settled = false;
        mem.People = new List<int>();
        ForgetAllGifts(mem);
        mem.Trader = false;
        mem.Besieged = false;
        mem.SiegeLeft = null;
        mem.HeldSeconds = 0f;
        mem.Rolls = 0;
    }

    /// <summary>
    /// Takes the place back without a fight. Its packs are marked uncleared, the saved hold is
    /// wiped, and any live awake pack mobs are dismissed. Bosses are put down only when the site
    /// had an awake list.
    /// </summary>
    private void Forfeit(PoiFeature feature)
    {
        var site = (feature.SiteX, feature.SiteZ);
        SavedPoi memory = Memory(feature);
        foreach (var (index, _) in HostilePacks(feature))
        {
            memory.ClearedPacks.Remove(index);
        }
        ForgetTheHold(memory);
        if (_awake.Remove(site, out List<(int, Mob)> awake))
        {
            foreach (var (_, mob) in awake.Where(p => p.Item2.IsAlive))
            {
                _entities.Dismiss(mob);
            }
            PutTheBossesDown(site);
        }
        Console.WriteLine("POI: a story takes " + feature.Blueprint.Name + " back from its people.");
    }

    /// <summary>
    /// Each living fighter is in one of three modes: walking to a gathering point, returning
    /// because it is outside home, or fighting and strolling at home. Nothing runs when no fighter
    /// is alive.
    /// </summary>
    private void DriveThePeople(PoiFeature feature, Hold hold, float dt)
    {
        List<Mob> fighters = hold.Fighters.Where(f => f.IsAlive).ToList();
        if (fighters.Count == 0)
        {
            return;
        }

        // A foe counts if it is inside home or within 1.4 times some fighter's reach. A 2 m reach,
        // for example, admits foes up to 2.8 m away.
        List<Mob> foes = FoesOf(feature, hold)
            .Where(f => InsideHome(feature, f.Feet)
                || fighters.Any(p => WolfPack.FlatMetres(p.Feet, f.Feet) <= Vigil.ReachMetres(p.Kind) * 1.4f))
            .ToList();
        Dictionary<Mob, Mob> targets = AssignFoes(hold, fighters, foes);
        AreaClearingRules rules = Rules;
        var scales = WorldRings.MobScalesAt(feature.SiteX, feature.SiteZ);
        float blow = rules.PeopleBlow * scales.Item2;

        foreach (Mob person in fighters)
        {
            // Rest counts down on every call and may go below zero; new swings and strolls wait
            // until it is at or below zero.
            float rest = hold.Rest.GetValueOrDefault(person) - dt;
            hold.Rest[person] = rest;

            // A gathering order overrides everything else: the fighter drops its foe, walks until
            // it is within GatherArrivedVoxels on the flat, then turns toward the gathering's
            // facing point.
            if (hold.Gathered.TryGetValue(person, out var gathered))
            {
                hold.FoeOf.Remove(person);
                person.SprintBlend = 0f;
                Vector3 toward = gathered.Item1 - person.Feet;
                toward.Y = 0f;
                if (toward.Length() > GatherArrivedVoxels)
                {
                    person.Stalk(_world, gathered.Item1, WorldScale.ToVoxels(1.5f), dt);
                }
                else
                {
                    person.Halt();
                    person.TurnToward(gathered.Item2, dt, 6f);
                }
            }
            else if (!InsideHome(feature, person.Feet))
            {
                hold.FoeOf.Remove(person);
                if (hold.Bound.ContainsKey(person))
                {
                    Stroll(hold, person, rest, dt);
                }
                else
                {
                    Vector3 nearest = hold.Spots.MinBy(s => Vector3.DistanceSquared(s, person.Feet));
                    person.SprintBlend = 1f;
                    person.Stalk(_world, nearest, WorldScale.ToVoxels(3.2f), dt);
                }
            }
            else
            {
                Mob foe = targets.GetValueOrDefault(person);
                float reach = Vigil.ReachMetres(person.Kind);
                float strength = blow * hold.BlowFactor.GetValueOrDefault(person, 1f);

                // While a scripted swing plays, the fighter stands still. The hit lands only when
                // SwingScripted reports true and the foe is still within 1.4 times reach, and then
                // rest restarts at the kind's attack interval.
                if (person.SwingingScripted)
                {
                    person.Halt();
                    if (foe != null)
                    {
                        person.TurnToward(foe.Position, dt, 10f);
                    }
                    if (person.SwingScripted(dt) && foe != null && WolfPack.FlatMetres(person.Feet, foe.Feet) <= reach * 1.4f)
                    {
                        hold.Rest[person] = person.Kind.AttackInterval;
                        Strike(person, foe, strength);
                    }
                }
                else if (foe != null)
                {
                    // Engaging a foe drops any stroll target.
                    hold.Bound.Remove(person);
                    if (WolfPack.FlatMetres(person.Feet, foe.Feet) > reach)
                    {
                        // A foe out of reach and outside home is not chased. The fighter lets go
                        // of it in FoeOf and just watches it.
                        if (!InsideHome(feature, foe.Feet))
                        {
                            hold.FoeOf.Remove(person);
                            person.SprintBlend = 0f;
                            person.Halt();
                            person.TurnToward(foe.Position, dt, 6f);
                        }
                        else
                        {
                            person.SprintBlend = 1f;
                            person.Stalk(_world, foe.Feet, WorldScale.ToVoxels(3.2f), dt);
                        }
                    }
                    else
                    {
                        person.SprintBlend = 0f;
                        person.Halt();
                        person.TurnToward(foe.Position, dt, 10f);
                        // In reach, a new swing starts only after rest has run down to zero.
                        if (rest <= 0f)
                        {
                            person.BeginScriptedSwing();
                        }
                    }
                }
                else
                {
                    Stroll(hold, person, rest, dt);
                }
            }
        }
    }

    /// <summary>
    /// Has two states. With a target, the person walks until within 1.5 units on the flat or until
    /// StrollMost seconds have passed, then rests for 5 to 14 seconds. Without a target, it stands
    /// until rest runs out and then picks a random spot.
    /// </summary>
    private void Stroll(Hold hold, Mob person, float rest, float dt)
    {
        person.SprintBlend = 0f;
        if (hold.Bound.TryGetValue(person, out Vector3 bound))
        {
            float walked = hold.Strolling.GetValueOrDefault(person) + dt;
            hold.Strolling[person] = walked;
            Vector3 toward = bound - person.Feet;
            toward.Y = 0f;
            if (toward.Length() > 1.5f && walked < StrollMost)
            {
                person.Stalk(_world, bound, WorldScale.ToVoxels(1.5f), dt);
                return;
            }
            hold.Bound.Remove(person);
            hold.Strolling.Remove(person);
            hold.Rest[person] = 5f + (float)_random.NextDouble() * 9f;
            person.Halt();
            return;
        }

        person.Halt();
        if (rest > 0f)
        {
            return;
        }
        Vector3 spot = hold.Spots[_random.Next(hold.Spots.Count)];
        hold.Bound[person] = Jitter(spot, _random.Next(1000));
        hold.Strolling[person] = 0f;
    }

    /// <summary>
    /// Takes aggressive mobs, plus any besieger even of a calm kind, whose flat distance from the
    /// site is at most ContentReach plus LeashBeyond. Mobs exactly on that edge are included.
    /// </summary>
    private List<Mob> FoesOf(PoiFeature feature, Hold hold)
    {
        float reach = feature.ContentReach + LeashBeyond;
        var foes = new List<Mob>();
        foreach (Mob mob in _entities.Mobs)
        {
            if (!mob.IsAlive || mob.Settles || mob.Ally || mob.Defends || mob.Spared || mob.Scripted || mob.Unseen)
            {
                continue;
            }
            if (!mob.Besieges && !mob.Kind.Aggressive)
            {
                continue;
            }
            float dx = mob.Feet.X - feature.SiteX;
            float dz = mob.Feet.Z - feature.SiteZ;
            if (!(dx * dx + dz * dz > reach * reach))
            {
                foes.Add(mob);
            }
        }
        return foes;
    }

    /// <summary>
    /// Spreads fighters over foes, with at most cap fighters per foe. Example: 5 fighters and 2
    /// foes give a cap of ceil(2.5) = 3. Cap times the foe count is never below the fighter count,
    /// so every fighter gets a foe when any foe exists.
    /// </summary>
    private static Dictionary<Mob, Mob> AssignFoes(Hold hold, List<Mob> fighters, List<Mob> foes)
    {
        var assigned = new Dictionary<Mob, Mob>();
        if (foes.Count == 0)
        {
            hold.FoeOf.Clear();
            return assigned;
        }

        int cap = Math.Max(1, (int)MathF.Ceiling((float)fighters.Count / foes.Count));
        Dictionary<Mob, int> load = foes.ToDictionary(f => f, f => 0);

        // A fighter keeps its previous foe if that foe is still listed and has room. Targets that
        // left the list are released.
        foreach (Mob fighter in fighters.Where(f => hold.FoeOf.TryGetValue(f, out Mob current) && load.ContainsKey(current)))
        {
            Mob foe = hold.FoeOf[fighter];
            if (load[foe] < cap)
            {
                assigned[fighter] = foe;
                load[foe]++;
            }
        }

        foreach (Mob fighter in fighters.Where(f => !assigned.ContainsKey(f)))
        {
            Mob nearest = foes.Where(f => load[f] < cap).MinBy(f => Vector3.DistanceSquared(f.Feet, fighter.Feet));
            if (nearest != null)
            {
                assigned[fighter] = nearest;
                load[nearest]++;
            }
        }

        // FoeOf is rebuilt from this round's assignments alone.
        hold.FoeOf.Clear();
        foreach (var (fighter, foe) in assigned)
        {
            hold.FoeOf[fighter] = foe;
        }
        return assigned;
    }

    /// <summary>
    /// The knockback is a flat push away from the attacker, normalized unless the two stand almost
    /// on top of each other. The damage shown is the health actually lost.
    /// </summary>
    private void Strike(Mob person, Mob foe, float blow)
    {
        float before = foe.Health;
        Vector3 push = foe.Feet - person.Feet;
        push.Y = 0f;
        if (push.LengthSquared() > 0.0001f)
        {
            push = Vector3.Normalize(push);
        }
        foe.ApplyDamage(blow, push * WorldScale.ToVoxels(2.5f), person);
        _entities.ShowDamageTaken(foe, foe.Position, before - foe.Health);
        _entities.FxSoundPitched("hit_flesh", foe.Position, 0.8f, 1f);
    }

    /// <summary>
    /// Puts one spot at each spawner. With fewer than 3, it adds the centre and four ring points at
    /// 0.4 rad plus quarter turns, with radius max(6, 0.3 × ContentReach); a ContentReach of 40
    /// gives 12. The list is sorted nearest the centre first.
    /// </summary>
    private List<Vector3> SpotsOf(PoiFeature feature)
    {
        var centre = new Vector3(feature.SiteX + 0.5f, feature.StandsAt(feature.SiteX, feature.SiteZ), feature.SiteZ + 0.5f);
        var spots = new List<Vector3>();
        foreach (PoiSpawner spawner in feature.Blueprint.Spawners)
        {
            var (x, y, z) = feature.SpawnerWorld(spawner);
            AddSpot(spots, new Vector3(x, y, z));
        }

        if (spots.Count < 3)
        {
            AddSpot(spots, centre);
            float radius = MathF.Max(6f, feature.ContentReach * 0.3f);
            for (int i = 0; i < 4; i++)
            {
                float angle = i * MathF.PI * 0.5f + 0.4f;
                int x = (int)MathF.Floor(feature.SiteX + MathF.Cos(angle) * radius);
                int z = (int)MathF.Floor(feature.SiteZ + MathF.Sin(angle) * radius);
                AddSpot(spots, new Vector3(x + 0.5f, feature.StandsAt(x, z), z + 0.5f));
            }
        }

        return spots.OrderBy(s => Vector3.DistanceSquared(s, centre)).ToList();
    }

    /// <summary>
    /// Each index turns about 2.4 rad. The radius cycles 1, 1.8, 2.6 by index % 3; index 4, for
    /// example, gives 1.8.
    /// </summary>
    private static Vector3 Jitter(Vector3 spot, int index)
    {
        float angle = index * 2.3999631f;
        float radius = 1f + index % 3 * 0.8f;
        return spot + new Vector3(MathF.Cos(angle) * radius, 0f, MathF.Sin(angle) * radius);
    }

    private float AwayAngle(PoiFeature feature)
    {
        return MathF.Atan2(feature.SiteZ - _playerAt.Z, feature.SiteX - _playerAt.X);
    }

    /// <summary>
    /// Tries the given angle first, then alternates 10° steps to either side, reaching ±180° at
    /// steps 35 and 36. At each angle it tests distances from reach inward by 3 down to 0.75 ×
    /// reach; a reach of 40 tests 40, 37, 34 and 31.
    /// </summary>
    private Vector3? EdgePoint(PoiFeature feature, float angle)
    {
        float reach = feature.ContentReach + EdgeBeyond;
        for (int step = 0; step <= 36; step++)
        {
            float tried = angle + (step % 2 == 0 ? 1f : -1f) * ((step + 1) / 2) * 0.17453294f;
            for (float distance = reach; distance >= reach * 0.75f; distance -= 3f)
            {
                float x = feature.SiteX + MathF.Cos(tried) * distance;
                float z = feature.SiteZ + MathF.Sin(tried) * distance;
                if (GroundAt(x, z, feature.GroundY) is float y)
                {
                    return new Vector3(x, y, z);
                }
            }
        }
        return null;
    }

    private Vector3 RawEdge(PoiFeature feature, float angle)
    {
        float reach = feature.ContentReach + EdgeBeyond;
        float x = feature.SiteX + MathF.Cos(angle) * reach;
        float z = feature.SiteZ + MathF.Sin(angle) * reach;
        // Uses the generator height plus one without looking at loaded blocks, so the point can
        // sit inside something built.
        return new Vector3(x, _world.Generator.GetHeight((int)MathF.Floor(x), (int)MathF.Floor(z)) + 1f, z);
    }

    /// <summary>
    /// An unloaded column is accepted only when its generator height is above 92. A loaded column
    /// is scanned downward from 16 above the higher of near and height to 16 below the lower. The
    /// first solid block that is not part of a tree decides the result: water above it, or any
    /// solid block in the three above it, gives null instead of scanning further.
    /// </summary>
    private float? GroundAt(float x, float z, int near)
    {
        int bx = (int)MathF.Floor(x);
        int bz = (int)MathF.Floor(z);
        int height = _world.Generator.GetHeight(bx, bz);
        if (!_world.IsLoaded(bx, near, bz))
        {
            if (height > 92)
            {
                return height + 1f;
            }
            return null;
        }

        for (int y = Math.Max(near, height) + 16; y >= Math.Min(near, height) - 16; y--)
        {
            BlockType block = _world.GetBlock(bx, y, bz);
            if (!Blocks.IsSolid(block) || Blocks.IsTreePart(block))
            {
                continue;
            }
            if (_world.GetBlock(bx, y + 1, bz) == BlockType.Water)
            {
                return null;
            }
            for (int up = 1; up <= 3; up++)
            {
                if (Blocks.IsSolid(_world.GetBlock(bx, y + up, bz)))
                {
                    return null;
                }
            }
            return y + 1f;
        }
        return null;
    }

    internal void HoldForChecks(PoiFeature feature, float dt)
    {
        SettleHold(feature, dt);
    }

    internal void ClockForChecks(float dt)
    {
        TickHolds(dt);
    }

    /// <summary>
    /// With no hold at the site, this gives empty lists and null for both traders.
    /// </summary>
    internal (List<Mob> People, Mob TraderMob, Villager Trader, List<Mob> Besiegers) HoldOfForChecks(PoiFeature feature)
    {
        if (!_holds.TryGetValue((feature.SiteX, feature.SiteZ), out Hold hold))
        {
            return (new List<Mob>(), null, null, new List<Mob>());
        }
        return (hold.People.Select(p => p.Item2).ToList(), hold.TraderMob, hold.Trader, hold.Besiegers.Select(b => b.Item2).ToList());
    }

    internal Mob FoeOfForChecks(PoiFeature feature, Mob person)
    {
        if (!_holds.TryGetValue((feature.SiteX, feature.SiteZ), out Hold hold))
        {
            return null;
        }
        return hold.FoeOf.GetValueOrDefault(person);
    }
}
