/*
 * Runs the settler checks against a throwaway library: each check builds its own item and mob
 * databases under a fresh temp directory, wakes a probe camp, has the player kill its raiders so
 * settlers move in, and then drives the keeper through its check hooks. Each check is a lambda
 * handed to Check, which catches any exception, prints pass or FAIL and counts 1 per failure; Run
 * adds these up. Fixture must come first, then Clear, then any number of Frame calls, which each
 * settle once and hold the fight for one sixtieth of a second. Say prints a reason and returns
 * false, so it can close a boolean chain.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Checks for settlers wearing what the place's library trades for.
/// </summary>
public static class SettlerGearSelfTest
{
    /// <summary>The checks, printed one by one; returns how many failed.</summary>
    public static int Run()
    {
        // Each Check call below adds 0 on a pass and 1 on a fail, so the total is the number of
        // failed checks.
        var failures = 0;

        // The meter keeps whole points in Reputation and the fraction in ReputationRemainder. Five
        // banks of 0.5 make 2.5, read as 2 plus 0.5; the sixth makes 3.0, read as 3 plus 0.
        failures += Check(
            "half a point a creature: the town's meter counts whole points and carries the half " +
            "- five creatures bank 2 and keep a half, the sixth makes 3",
            () =>
            {
                var board = new SavedTownBoard();
                for (var step = 0; step < 5; step++)
                    TownBoardKeeper.Bank(board, 0.5f);
                // The remainder is a float, so it is compared within 0.0001 rather than exactly.
                if (board.Reputation != 2 || MathF.Abs(board.ReputationRemainder - 0.5f) > 0.0001f)
                    return Say($"    5 creatures: {board.Reputation} points + {board.ReputationRemainder}");
                TownBoardKeeper.Bank(board, 0.5f);
                if (board.Reputation != 3 || board.ReputationRemainder > 0.0001f)
                    return Say($"    6 creatures: {board.Reputation} points + {board.ReputationRemainder}");
                // The && pair binds tighter than ||, so Say runs only when either line is off.
                // Both forms are covered: a fraction prints as "+2.5" and a whole number as "+3",
                // each with the place name in capitals.
                return AreaClearing.ReputationLine(2.5f, "Far Morford") == "+2.5 REPUTATION - FAR MORFORD"
                    && AreaClearing.ReputationLine(3, "Ashgrove") == "+3 REPUTATION - ASHGROVE"
                    || Say("    the clear's reputation line reads wrong");
            });

        // Only SettlerGear.SlotFor is exercised here, with bare pieces; no world or keeper is
        // built.
        failures += Check(
            "the settlers' gift rules: armour goes in its own square, a blade in the hand, and a " +
            "bow, a gun, a spear, a shield, food and a mount are not theirs to use",
            () =>
            {
                // A null wanted square means the piece must be refused. Armour keeps its own
                // square except a Mount piece, and a MainHand weapon is taken only for the default
                // Sword and for Axe; Bow, Musket, Spear and Shield shapes and food are refused,
                // even in MainHand.
                if (!Said(Gear("h", ItemCategory.Armour, EquipSlot.Head), EquipSlot.Head)
                    || !Said(Gear("b", ItemCategory.Armour, EquipSlot.Feet), EquipSlot.Feet)
                    || !Said(Gear("m", ItemCategory.Armour, EquipSlot.Mount), null)
                    || !Said(Gear("s", ItemCategory.Weapon, EquipSlot.MainHand), EquipSlot.MainHand)
                    || !Said(Gear("a", ItemCategory.Weapon, EquipSlot.MainHand, Archetype.Axe), EquipSlot.MainHand)
                    || !Said(Gear("bow", ItemCategory.Weapon, EquipSlot.MainHand, Archetype.Bow), null)
                    || !Said(Gear("gun", ItemCategory.Weapon, EquipSlot.MainHand, Archetype.Musket), null)
                    || !Said(Gear("sp", ItemCategory.Weapon, EquipSlot.MainHand, Archetype.Spear), null)
                    || !Said(Gear("sh", ItemCategory.Weapon, EquipSlot.MainHand, Archetype.Shield), null)
                    || !Said(Gear("pie", ItemCategory.Food, EquipSlot.MainHand), null))
                    return Say("    a gift went to the wrong square, or a useless one was taken");
                return true;
            });

        // This check does a full round trip: move in, give, compare stats, swap, sleep and wake,
        // then take back.
        failures += Check(
            "a settler is a plain townsperson (the design's trade outfit stripped), wears what " +
            "they are given, is tougher and hits harder for it, gives back what a better piece " +
            "displaces, keeps it through a sleep, and never takes a bow",
            () =>
            {
                // The "N" format gives the Guid as 32 hex digits with no hyphens, so every run
                // gets its own directory; the finally block deletes it whether the check passes,
                // fails or throws.
                var directory = Path.Combine(Path.GetTempPath(), "belnozo-settlergear-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var (items, feature, entities, keeper) = Fixture(directory);

                    var player = new Player();
                    // Clear kills every living probe_raider and steps two frames, which is what
                    // leaves the place held; the check expects three people after that.
                    Clear(keeper, feature, entities, player);
                    var people = keeper.HoldOfForChecks(feature).People;
                    if (people.Count != 3)
                        return Say($"    {people.Count} people moved in");
                    // The carpenter blueprint lists probe_trade_hat as armour, so a worn outfit
                    // here would mean the design's kit was carried over to a settler.
                    if (people.Any(p => p.Outfit != null && p.Outfit.Worn.Any()))
                        return Say("    a settler stood in the carpenter's trade outfit, not as plain townsfolk");
                    if (people.Any(p => !VillagerBodies.IsFolk(p.FolkLook)))
                        return Say("    a settler without a townsperson's look");

                    var person = people[0];
                    // The base health is read before any gift, so the later scale is measured
                    // against the bare settler.
                    var before = person.MaxHealth;

                    // Each probe piece carries one stat: helm 20 Armour, the finer helm 30, blade
                    // 15 Damage, bow 9 Damage.
                    var helm = Piece("probe_helm", ItemCategory.Armour, EquipSlot.Head, Archetype.Sword, "Armour", 20f);
                    var finer = Piece("probe_helm2", ItemCategory.Armour, EquipSlot.Head, Archetype.Sword, "Armour", 30f);
                    var blade = Piece("probe_blade", ItemCategory.Weapon, EquipSlot.MainHand, Archetype.Sword, "Damage", 15f);
                    var bow = Piece("probe_bow", ItemCategory.Weapon, EquipSlot.MainHand, Archetype.Bow, "Damage", 9f);
                    // The pieces are saved to the library before they are given; later the wake
                    // must bring the worn ids back.
                    foreach (var piece in new[] { helm, finer, blade, bow })
                        items.Save(piece);

                    // The bow is given first, so a refusal is seen before the settler holds
                    // anything in the hand.
                    keeper.Give(person, bow, out var tookBow);
                    if (tookBow)
                        return Say("    a settler took a bow");
                    keeper.Give(person, helm, out var tookHelm);
                    keeper.Give(person, blade, out var tookBlade);
                    if (!tookHelm || !tookBlade)
                        return Say("    a helm or a blade was refused");
                    if (person.Outfit?.Get(EquipSlot.Head)?.Id != "probe_helm" || person.Outfit?.MainHand?.Id != "probe_blade")
                        return Say("    the gifts are not worn");
                    // Health must come out at 1.5 times the bare value, within 1%; from 30 that is
                    // 45, give or take 0.45.
                    var wanted = before * 1.5f;
                    if (MathF.Abs(person.MaxHealth - wanted) > wanted * 0.01f)
                        return Say($"    health {person.MaxHealth:F1}, wanted {wanted:F1} (was {before:F1})");
                    // The 15-damage blade must give a blow factor of 2 within 0.01, and a settler
                    // with no gift must stay at exactly 1.
                    var blow = keeper.BlowFactorForChecks(feature, person);
                    if (MathF.Abs(blow - 2f) > 0.01f)
                        return Say($"    the blow factor is {blow:F2}, wanted 2 for a 15-damage blade");
                    if (keeper.BlowFactorForChecks(feature, people[1]) != 1f)
                        return Say("    another settler hit harder for one's blade");

                    // A better piece takes the place of the one given and hands that one back:
                    // the square holds one piece either way.
                    var back = keeper.Give(person, finer, out var tookFiner);
                    // The square holds one piece, so giving the 30-armour helm returns the
                    // 20-armour one as back.
                    if (!tookFiner || back?.Id != "probe_helm")
                        return Say("    a better helm gave back " + (back?.Id ?? "nothing"));

                    // Clearing the mobs and respawning the player puts the place to sleep; the
                    // wake then rebuilds the people from the place's memory, so the list is read
                    // again.
                    entities.ClearMobs();
                    keeper.OnPlayerRespawn();
                    keeper.WakeForChecks(feature);
                    Frame(keeper, feature);
                    people = keeper.HoldOfForChecks(feature).People;
                    // The settler holding the blade must also wear the finer helm, which shows
                    // that both gifts were stored under the same square.
                    var kept = people.FirstOrDefault(p => p.Outfit?.MainHand?.Id == "probe_blade");
                    if (kept == null || kept.Outfit?.Get(EquipSlot.Head)?.Id != "probe_helm2")
                        return Say("    a settler woke without what they were given");
                    if (people.Count(p => p.Outfit != null && p.Outfit.Worn.Any()) != 1)
                        return Say("    gifts went to a settler they were not given to");
                    // A piece asked back is handed over, and the place's record lets go of it.
                    var taken = keeper.TakeBack(kept, EquipSlot.Head);
                    // memory.Gear maps a settler's square to its worn ids; after TakeBack, no list
                    // may still name probe_helm2.
                    var memory = keeper.MemoryForChecks(feature);
                    if (taken?.Id != "probe_helm2" || memory.Gear.Values.Any(ids => ids.Contains("probe_helm2")))
                        return Say("    a piece asked back was not handed over and forgotten");
                    return true;
                }
                finally
                {
                    // The delete is recursive because the databases write files into
                    // subdirectories.
                    if (Directory.Exists(directory))
                        Directory.Delete(directory, true);
                }
            });

        failures += Check(
            "the people stay home: something lingering outside the place is not their foe (they " +
            "wait for it to come in), what stands inside is, and a person past the edge drops " +
            "the chase",
            () =>
            {
                var directory = Path.Combine(Path.GetTempPath(), "belnozo-settlerleash-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var (items, feature, entities, keeper) = Fixture(directory);

                    var player = new Player();
                    Clear(keeper, feature, entities, player);
                    var people = keeper.HoldOfForChecks(feature).People;
                    var reach = feature.ContentReach;
                    // Middle is the centre of the site's block, one up from the ground; every
                    // settler is stood there so that distance to the edge is measured from a known
                    // point.
                    var middle = new System.Numerics.Vector3(feature.SiteX + 0.5f, feature.GroundY + 1f, feature.SiteZ + 0.5f);
                    foreach (var person in people)
                        person.PlaceFeet(middle);

                    var raider = MobKind.FromBlueprint(new MobBlueprint
                    { Id = "probe_raider", Name = "Raider", IsNpc = true, Hostile = true, HealthPoints = 400f, DamagePoints = 6f });
                    // The lurker starts twelve units past ContentReach, east of the site. Ten
                    // holds of one sixtieth of a second come to a sixth of a second of fight.
                    var lurker = entities.SpawnAt(raider, new System.Numerics.Vector3(feature.SiteX + reach + 12f, feature.GroundY + 1f, feature.SiteZ), 1, true);
                    for (var frame = 0; frame < 10; frame++)
                        keeper.HoldForChecks(feature, 1f / 60f);
                    if (people.Any(p => keeper.FoeOfForChecks(feature, p) != null))
                        return Say("    a settler went after a creature outside the place");

                    // Moved to six units inside the reach, the same creature must become the foe
                    // of at least one settler.
                    lurker.PlaceFeet(new System.Numerics.Vector3(feature.SiteX + reach - 6f, feature.GroundY + 1f, feature.SiteZ));
                    for (var frame = 0; frame < 10; frame++)
                        keeper.HoldForChecks(feature, 1f / 60f);
                    if (people.All(p => keeper.FoeOfForChecks(feature, p) != lurker))
                        return Say("    a creature inside the place was left alone");

                    // With a settler moved fifteen units past the reach, that settler alone must
                    // drop their foe.
                    people[0].PlaceFeet(new System.Numerics.Vector3(feature.SiteX + reach + 15f, feature.GroundY + 1f, feature.SiteZ));
                    for (var frame = 0; frame < 10; frame++)
                        keeper.HoldForChecks(feature, 1f / 60f);
                    return keeper.FoeOfForChecks(feature, people[0]) == null
                        || Say("    a settler out past the edge kept a foe");
                }
                finally
                {
                    if (Directory.Exists(directory))
                        Directory.Delete(directory, true);
                }
            });

        failures += Check(
            "a settler killed takes their gear with them (the Gamemaker, 2026-10-12): the place " +
            "forgets it at once, the living keep theirs through a sleep, an older save's stale " +
            "gear is swept, and when every one has fallen and the place is beaten again the new " +
            "people come in bare",
            () =>
            {
                // These are declared outside the try so the deconstructing assignment inside it
                // can fill them.
                ItemDatabase items;
                PoiFeature feature;
                EntityManager entities;
                PoiKeeper keeper;
                var directory = Path.Combine(Path.GetTempPath(), "belnozo-settlerdeath-" + Guid.NewGuid().ToString("N"));
                try
                {
                    (items, feature, entities, keeper) = Fixture(directory);

                    var player = new Player();
                    Clear(keeper, feature, entities, player);
                    var memory = keeper.MemoryForChecks(feature);
                    var people = keeper.HoldOfForChecks(feature).People;
                    if (people.Count != 3)
                        return Say($"    {people.Count} people moved in");
                    var helm = Piece("probe_helm", ItemCategory.Armour, EquipSlot.Head, Archetype.Sword, "Armour", 20f);
                    var blade = Piece("probe_blade", ItemCategory.Weapon, EquipSlot.MainHand, Archetype.Sword, "Damage", 15f);
                    items.Save(helm);
                    items.Save(blade);

                    var woman = people[0];
                    var man = people[1];
                    // SettlerOf returns a nullable pair, and its second item is the settler's
                    // square. If it is null, .Value throws, and Check reports that as a failure.
                    var (_, womanSquare) = keeper.SettlerOf(woman)!.Value;
                    var (_, manSquare) = keeper.SettlerOf(man)!.Value;
                    // GiveFrom records a giver id (7 for her, 8 for him) in GearGivers under the
                    // settler's square, alongside the ids in Gear.
                    keeper.GiveFrom(woman, helm, 7L, out var tookHelm, out _);
                    keeper.GiveFrom(man, blade, 8L, out var tookBlade, out _);
                    if (!tookHelm || !tookBlade || !memory.Gear.ContainsKey(womanSquare) || !memory.GearGivers.ContainsKey(womanSquare))
                        return Say("    the gifts were not remembered");

                    // The raider's blow fells her.
                    var raider = MobKind.FromBlueprint(new MobBlueprint
                    { Id = "probe_raider", Name = "Raider", IsNpc = true, Hostile = true, HealthPoints = 400f, DamagePoints = 6f });
                    // The spawned raider is only the source of the blow; the damage is far above
                    // any health here, so she dies in one hit.
                    var blow = entities.SpawnAt(raider, new System.Numerics.Vector3(feature.SiteX + 2f, feature.GroundY + 1f, feature.SiteZ), 1, true);
                    woman.ApplyDamage(1_000_000f, System.Numerics.Vector3.Zero, blow);
                    Frame(keeper, feature);
                    // One Frame after the death must drop her square from People and clear both
                    // gear maps for it, while the man's entries stay.
                    if (memory.People.Contains(womanSquare))
                        return Say("    a killed settler is still one of the people");
                    // What was given to her is no one's now.
                    if (memory.Gear.ContainsKey(womanSquare) || memory.GearGivers.ContainsKey(womanSquare))
                        return Say("    a killed settler's gear was kept by the place");
                    if (!memory.Gear.ContainsKey(manSquare) || !memory.GearGivers.ContainsKey(manSquare))
                        return Say("    a living settler lost their gear when another fell");

                    // Gear left under the dead settler's square, as an older save may hold it:
                    // waking the place sweeps it.
                    memory.Gear[womanSquare] = new List<string> { "probe_helm" };
                    // Old entries are put back by hand under her square, a giver 7 in slot 1, to
                    // check that the next wake removes them.
                    memory.GearGivers[womanSquare] = new Dictionary<int, long> { [1] = 7L };

                    entities.ClearMobs();
                    keeper.OnPlayerRespawn();
                    keeper.WakeForChecks(feature);
                    Frame(keeper, feature);
                    people = keeper.HoldOfForChecks(feature).People;
                    // Two people must wake, and exactly one of them holds the blade; her helm must
                    // not come back.
                    var survivors = people.Count(p => p.Outfit?.MainHand?.Id == "probe_blade");
                    if (people.Count != 2 || survivors != 1)
                        return Say($"    {people.Count} people woke, {survivors} with the blade");
                    if (memory.Gear.ContainsKey(womanSquare) || memory.GearGivers.ContainsKey(womanSquare))
                        return Say("    the stale gear of a dead settler survived the place waking");

                    // The rest of them fall too: the place is lost, and when it is beaten again
                    // the new people do not inherit what their dead predecessors had.
                    var killer = entities.SpawnAt(raider, new System.Numerics.Vector3(feature.SiteX + 2f, feature.GroundY + 1f, feature.SiteZ), 1, true);
                    // The loop runs over a copy, so deaths that change the live list cannot break
                    // the enumeration.
                    foreach (var person in people.ToList())
                        person.ApplyDamage(1_000_000f, System.Numerics.Vector3.Zero, killer);
                    Frame(keeper, feature);
                    // With everyone dead the place must no longer be held, with no people and no
                    // gift records left.
                    if (memory.Held || memory.People.Count != 0)
                        return Say($"    every settler killed and the place still held ({memory.People.Count} people)");
                    if (memory.Gear.Count != 0 || memory.GearGivers.Count != 0)
                        return Say("    a lost place still remembers gifts");

                    // Gifts are put under squares 0 and 1 before the place is taken again, to
                    // prove that the new people come in bare whatever the memory holds.
                    memory.Gear[0] = new List<string> { "probe_helm" };
                    memory.Gear[1] = new List<string> { "probe_blade" };
                    memory.GearGivers[0] = new Dictionary<int, long> { [1] = 7L };

                    entities.ClearMobs();
                    keeper.OnPlayerRespawn();
                    keeper.WakeForChecks(feature);
                    // This Clear wakes the place, kills its raiders again and settles, just as the
                    // first capture did.
                    Clear(keeper, feature, entities, player);

                    people = keeper.HoldOfForChecks(feature).People;
                    if (people.Count != 3)
                        return Say($"    {people.Count} people moved in the second time");
                    if (people.Any(p => p.Outfit != null && p.Outfit.Worn.Any()))
                        return Say("    the new people came in wearing the gear of the old");
                    return memory.Gear.Count == 0 && memory.GearGivers.Count == 0
                        || Say("    the new people's place still remembers gifts");
                }
                finally
                {
                    if (Directory.Exists(directory))
                        Directory.Delete(directory, true);
                }
            });

        failures += Check(
            "a siege that comes up with nobody near is fought out at once (the Gamemaker, " +
            "2026-10-14): strong people hold - the clock starts over, at least one stands - and " +
            "weak ones lose the place - nobody left, no gifts, its packs owed again - and the " +
            "place never wakes for it",
            () =>
            {
                // The same scenario runs twice, strong and then weak, each in its own directory; a
                // failure in either ends the check.
                foreach (var strong in new[] { true, false })
                {
                    var label = strong ? "strong" : "weak";
                    var directory = Path.Combine(Path.GetTempPath(), "belnozo-awaysiege-" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        // FeatureSource is pinned to the probe feature and RulesSource sets people
                        // health and blow factors of 20 and 200 for strong, 1 and 0.01 for weak,
                        // with no traders.
                        var (items, feature, entities, keeper) = Fixture(directory);
                        // A chosen feature, nothing generated.
                        keeper.FeatureSource = _ => new[] { feature };
                        // The strength of the people lives in the rules.
                        keeper.RulesSource = () => new AreaClearingRules { TraderChance = 0, PeopleHealth = strong ? 20f : 1f, PeopleBlow = strong ? 200f : 0.01f };

                        var player = new Player();
                        Clear(keeper, feature, entities, player);
                        var memory = keeper.MemoryForChecks(feature);
                        var people = keeper.HoldOfForChecks(feature).People;
                        if (!memory.Held || people.Count != 3)
                            return Say($"    ({label}) the clear left held {memory.Held} with {people.Count} people");

                        // One may be holding a gift, which an away siege hands over, as a siege does.
                        var helm = Piece("probe_helm", ItemCategory.Armour, EquipSlot.Head, Archetype.Sword, "Armour", 20f);
                        items.Save(helm);
                        // The helm is given so that the weak case can show the gift records are
                        // cleared along with the people.
                        keeper.Give(people[0], helm, out var gave);
                        if (!gave)
                            return Say("    (" + label + ") the helm was not taken");

                        // Leave the place out of reach, then a clock past the siege.
                        entities.ClearMobs();
                        keeper.OnPlayerRespawn();
                        // Mobs are cleared and the player respawned so nobody is near; the clock
                        // then runs past the siege, which must be fought out without a wake.
                        keeper.ClockForChecks(3_700f);
                        if (memory.Besieged)
                            return Say("    (" + label + ") the siege is still owed with nobody near");
                        // No mob may be marked as besieging or settling, which would mean the
                        // place woke for the siege.
                        if (entities.Mobs.Any(m => m.Besieges || m.Settles))
                            return Say("    (" + label + ") the place woke for its siege with nobody near");
                        if (strong)
                        {
                            // Strong people must keep the place with one to three of them left and
                            // Rolls back at 0; weak ones must leave it empty, with no gifts and no
                            // cleared packs.
                            if (!memory.Held || memory.People.Count is < 1 or > 3 || memory.Rolls != 0)
                                return Say($"    (strong) held {memory.Held} with {memory.People.Count} people, roll {memory.Rolls}");
                        }
                        else if (memory.Held || memory.People.Count != 0 || memory.Gear.Count != 0 || memory.GearGivers.Count != 0 || memory.ClearedPacks.Count != 0)
                            return Say($"    (weak) held {memory.Held} with {memory.People.Count} people, {memory.Gear.Count} gifts, packs cleared [{string.Join(',', memory.ClearedPacks)}]");
                    }
                    finally
                    {
                        if (Directory.Exists(directory))
                            Directory.Delete(directory, true);
                    }
                }
                // Reached only when both runs passed, since any failure in the loop returns false
                // at once.
                return true;
            });

        // The total is the number of checks that failed, between 0 and 6.
        return failures;
    }

    /// <summary>A piece of kit that bonuses one stat, the way an authored piece does.</summary>
    private static ItemDefinition Piece(string id, ItemCategory category, EquipSlot slot, Archetype shape, string stat, float value)
    {
        // One stat entry is enough for the checks that compare health and blow factor against a
        // known value.
        var piece = new ItemDefinition
        {
            Id = id,
            Name = id,
            Category = category,
            Slot = slot,
            Archetype = shape,
            Stats = new Dictionary<string, float> { [stat] = value },
        };
        // Resolve is called here but not in Gear, since the slot rules read only category, slot
        // and shape.
        piece.Resolve();
        return piece;
    }

    /// <summary>A bare piece for the gift rules.</summary>
    internal static ItemDefinition Gear(string id, ItemCategory category, EquipSlot slot, Archetype shape = Archetype.Sword)
        => new ItemDefinition { Id = id, Name = id, Category = category, Slot = slot, Archetype = shape };

    /// <summary>Whether the settlers' rules put the piece in the wanted square (none for a refused one).</summary>
    internal static bool Said(ItemDefinition item, EquipSlot? want) => SettlerGear.SlotFor(item) == want;

    /// <summary>Wakes the place and has the player fell its raiders.</summary>
    private static void Clear(PoiKeeper keeper, PoiFeature feature, EntityManager entities, Player player)
    {
        // The kill list is a snapshot, so deaths that change Mobs cannot break the loop. Two
        // frames follow so the clear and the move-in both settle.
        keeper.WakeForChecks(feature);
        foreach (var raider in entities.Mobs.Where(m => m.IsAlive && m.Kind.DesignId == "probe_raider").ToList())
            raider.ApplyDamage(1_000_000f, System.Numerics.Vector3.Zero, player);
        Frame(keeper, feature);
        Frame(keeper, feature);
    }

    /// <summary>One settling frame and one hold of the fight.</summary>
    private static void Frame(PoiKeeper keeper, PoiFeature feature)
    {
        // Settle comes before the hold, so a change in people is in place before the fight step
        // reads it.
        keeper.SettleForChecks(feature);
        keeper.HoldForChecks(feature, 1f / 60f);
    }

    /// <summary>The library: a raider with no armour to offer, and a carpenter whose design wears a trade hat.</summary>
    private static (ItemDatabase Items, PoiFeature Feature, EntityManager Entities, PoiKeeper Keeper) Fixture(string directory)
    {
        // Loading creates the library in the given directory; the trade hat is then added so the
        // carpenter's armour id resolves.
        var items = new ItemDatabase(Path.Combine(directory, "items"));
        items.Load();
        items.Save(Piece("probe_trade_hat", ItemCategory.Armour, EquipSlot.Head, Archetype.Sword, "Armour", 1f));

        var blueprints = new MobDatabase(Path.Combine(directory, "mobs"));
        blueprints.Load();
        // The fixture raider has 40 health and 6 damage; the carpenter has 30 health and wears the
        // trade hat by design.
        blueprints.Save(new MobBlueprint { Id = "probe_raider", Name = "Raider", IsNpc = true, Hostile = true, HealthPoints = 40f, DamagePoints = 6f });
        blueprints.Save(new MobBlueprint { Id = "carpenter", Name = "Carpenter", IsNpc = true, HealthPoints = 30f, DamagePoints = 6f, ArmourItemIds = ["probe_trade_hat"] });

        var world = new VoxelWorld(null!, 6);
        var generator = new TerrainGenerator(12);
        var blueprint = new PoiBlueprint
        {
            Id = "probe_gear_camp", Name = "Probe Gear Camp",
            Spawners = [new PoiSpawner { X = 10, Z = 10, Mob = "probe_raider", Count = 3 }],
        };
        // The camp sits at 3500, 3500 on the generator's natural height, with one spawner of three
        // raiders ten units into the site.
        var feature = new PoiFeature(blueprint, 3500, 3500, generator.NaturalHeight(3500, 3500), generator);

        // Wild spawns are off, so the only mobs are the camp's and those the checks spawn, which
        // the checks that count Mobs rely on.
        var entities = new EntityManager(world, items, 3, blueprints) { SuppressWildSpawns = true };
        // With TraderChance 0 no trader is rolled, so the number of people does not change from
        // run to run.
        var keeper = new PoiKeeper(world, entities, items, blueprints, 1) { RulesSource = () => new AreaClearingRules { TraderChance = 0 } };
        return (items, feature, entities, keeper);
    }

    /// <summary>
    /// Say always returns false, so "ok || Say(...)" reads as pass-or-report.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// An exception in a check counts as a failure rather than ending the run, so later checks
    /// still print.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception error)
        {
            Console.WriteLine("    threw " + error.GetType().Name + ": " + error.Message);
            // Only the first stack frame is printed; Trim strips the indentation and any carriage
            // return left by the split.
            Console.WriteLine(error.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
            ok = false;
        }
        // The result line comes after any reasons printed by Say, which are indented two spaces
        // deeper.
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
