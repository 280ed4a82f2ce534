/*
 * Checks the area-clearing feature end to end and returns how many of its checks failed. Run hands
 * each private predicate to Check, which turns a thrown exception into a failure, prints pass or
 * FAIL after any reason the predicate printed, and yields 0 or 1 for Run to add up. Most
 * predicates build their own world, libraries, keeper or bench over a fresh temporary folder,
 * drive the real classes through their ForChecks hooks, and delete the folder in finally. A
 * predicate fails by returning Say's false. WiredIn reads the game's own source files under the
 * root that SourceRoot finds and looks for exact lines in them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static class AreaClearingSelfTest
{
    /// <summary>
    /// Every Check is called left to right, whatever the earlier ones returned, so one failure
    /// never hides the next. The sum is the number of failures: 0 when all eleven pass, 11 when
    /// none do.
    /// </summary>
    public static int Run()
    {
        // Found once, before any check runs, and captured by the last lambda.
        var root = SourceRoot();
        return Check("the rules are the Gamemaker's words: 25 XP for a clear, ten minutes of peace, then 2% more on each minute's roll - 2% on minute 11, 100% on minute 60 - a trader one time in five, and as many people as mobs stood there, three at the fewest",
                RulesHoldTheSettledValues)
            + Check("a siege fought away (the Gamemaker, 2026-10-14: the mobs take places back with nobody near): even sides hold half the time, a side that would last twice as long four times in five, nobody to hold it never does, nothing coming always holds - and the share that falls in a held siege shrinks as the people grow stronger",
                SiegeRuleRuns)
            + Check("a held place's clock: none of 400 places is attacked inside its peace or before the first minute past it, every one is by minute 60, half by about minute 18 - and an attacked place's clock stands still",
                ClockRuns)
            + Check("no one moves into a ruin: a building is a ruin by its library group or its name - the ruined church, the cathedral and the ruined farms are; the camps, the mine and the working farms are not",
                RuinSparesRun)
            + Check("the AREA CLEARING book keeps the rules set by hand, reads its file back, holds a hand-edited file to sense, and is the defaults with no file",
                BookRuns)
            + Check("what comes to take a place back goes for its people, past a player standing nearer - until the player strikes it, and never for a person's blow; a wild creature does too once one of them is inside its notice; the people choose no quarry; they take a creature's blow and never the player's; and their fight is not the player's",
                CombatChoiceRuns)
            + Check("a place's whole life: cleared once every raider is down (its flock not needed) - AREA CLEARED paid once - people move in with a trader at his table and the raiders stand no more; the clock runs out and as many come back from the edge, the trader called out; the people win and the clock starts over; then they lose, and the place is the mobs' again with what came as its packs, its chest still opened - and cleared once more",
                PlaceLifeRuns)
            + Check("THE TRADER IS THE PORTAL'S PERSON: with poi_trader in the NPC library the held place's trader is made from it - its name, words and counter rules, drawn from its design - over the place's own materials, which the library's type never takes in; an enemy design leaves him as the code draws him",
                TraderNpcRuns)
            + Check("a place a story owns is never held: a clear there pays nothing and moves nobody in, and a held place a story takes is given up to it with its packs owed again",
                StoryPlaceRuns)
            + Check("the AREA CLEARING page on the QUEST bench: the fourth switch over the library, the rule in steps and its chart, the pay held until SAVE and written to the book",
                BenchPageRuns)
            + Check("wired in: the game loads the rules and hands them to the keeper and the bench, pays AREA CLEARED, stands the trader among its people, posts no held camp on a board; a besieger's ranged fire and moves wait on the player's blow; a settler is drawn in a townsperson's look under a friend's bar",
                () => WiredIn(root));
    }

    /// <summary>
    /// What a clear PAYS: 25 XP, and NOTHING else - "no items, nothing else".
    /// The Gamemaker, 2026-10-20: XP ONLY, not "XP and coins".
    /// </summary>
    private static bool RulesHoldTheSettledValues()
    {
        // Every figure below comes from the shipped defaults, so a change to
        // AreaClearingRules.Default shows up here first.
        var rules = AreaClearingRules.Default;
        // The reward must be experience alone, with coins at zero and an empty item list. Here and
        // below, a failing comparison prints what was found through Say and returns its false.
        if (rules.Reward.Experience != 25 || rules.Reward.Coins != 0
            || rules.Reward.Items.Count != 0)
            return Say("    a clear pays " + rules.Reward.Line());
        if (rules.SafeMinutes != 10 || rules.ChancePerMinute != 2 || rules.TraderChance != 20)
            return Say($"    {rules.SafeMinutes} min peace, +{rules.ChancePerMinute}%, {rules.TraderChance}% trader");
        // The expected chances are 2% a roll, clipped at 100. Roll 1 gives 2, roll 25 gives 50 and
        // roll 49 gives 98. Rolls 50, 51 and 90 all give 100, and roll 0, before the first, gives
        // 0.
        var chances = new[] { 0, 1, 2, 25, 49, 50, 51, 90 }
            .Select(r => AreaClearing.ChanceOnRoll(r, rules)).ToArray();
        if (!chances.SequenceEqual(new[] { 0, 2, 4, 50, 98, 100, 100, 100 }))
            return Say("    the rolls' chances are " + string.Join(", ", chances));
        // Roll n falls at SafeMinutes + n minutes. Roll 1 is at 10 + 1 = 11 minutes, 660 s, and
        // roll 50 is at 60 minutes, 3600 s. The comparison is exact on floats, which whole seconds
        // allow.
        if (AreaClearing.SecondsOfRoll(1, rules) != 11 * 60f
            || AreaClearing.SecondsOfRoll(50, rules) != 60 * 60f)
            return Say($"    the first roll falls at {AreaClearing.SecondsOfRoll(1, rules)} s, the fiftieth at {AreaClearing.SecondsOfRoll(50, rules)} s");
        // The certain roll is the first whose chance reaches 100: 100 / 2 = 50. That is the same
        // roll that lands at minute 60 above.
        if (AreaClearing.CertainRoll(rules) != 50)
            return Say($"    certain on roll {AreaClearing.CertainRoll(rules)}");
        // The raid is one person per mob: 3 at the fewest however few stand
        // there, 8 at the most.
        var raid = new[] { 0, 1, 3, 5, 6, 30 }.Select(n => AreaClearing.PeopleFor(n, rules)).ToArray();
        // Traced through the expected list: 0 and 1 mobs are raised to 3, 3 stays at 3, 5 and 6
        // pass as they stand, and 30 is cut to 8.
        return raid.SequenceEqual(new[] { 3, 3, 3, 5, 6, 8 })
            || Say("    people for 0/1/3/5/6/30 mobs: " + string.Join(", ", raid));
    }

    /// <summary>
    /// THE SIEGE RULE (the Gamemaker, 2026-10-14: the mobs take places back,
    /// people already in the place and nobody near). RATIOS, never sizes.
    /// </summary>
    private static bool SiegeRuleRuns()
    {
        // Only the first and third arguments change across these three calls, and the second and
        // fourth stay at 10. So only their ratio moves the chance: 1:1 gives 0.5, 2:1 gives 0.8
        // and 1:2 gives 0.2. The last two mirror each other and add up to 1.
        var evenHold = AreaClearing.AwayHoldChance(100, 10, 100, 10);
        var twiceHold = AreaClearing.AwayHoldChance(200, 10, 100, 10);
        var halfHold = AreaClearing.AwayHoldChance(100, 10, 200, 10);
        if (!Near(evenHold, 0.5) || !Near(twiceHold, 0.8) || !Near(halfHold, 0.2))
            return Say($"    even {evenHold:F3}, twice {twiceHold:F3}, half {halfHold:F3}");
        // A zero in either of the first two arguments means nobody holds the place. The chance
        // must then be exactly 0, not merely near it.
        if (AreaClearing.AwayHoldChance(0, 10, 100, 10) != 0
            || AreaClearing.AwayHoldChance(100, 0, 100, 10) != 0)
            return Say("    a place with nobody to hold it held");
        // Zeros in the last two arguments mean nothing is coming, and that must give exactly 1.
        if (AreaClearing.AwayHoldChance(100, 10, 0, 0) != 1)
            return Say("    a place with nothing coming for it did not hold");
        // The share that falls weighs how strong the PEOPLE are: even sides lose
        // 1 in 2, a stronger side 1 in 8, and a side the raiders outdo 9 in 10.
        var even = AreaClearing.AwayFallChance(100, 10, 100, 10);
        var stronger = AreaClearing.AwayFallChance(400, 10, 100, 10);
        var weaker = AreaClearing.AwayFallChance(100, 10, 400, 10);
        return Near(even, 0.5) && Near(stronger, 0.125) && Near(weaker, 0.9)
            || Say($"    falls {even:F3} even, {stronger:F3} strong, {weaker:F3} weak");
    }

    /// <summary>
    /// THE CLOCK: 400 held places ticked a second at a time for an hour and
    /// more - none of them is attacked inside its peace or before the first
    /// minute past it, every one is by minute 60, half by about minute 18 -
    /// and an attacked place's clock stands still.
    /// </summary>
    private static bool ClockRuns()
    {
        // Only the clock is exercised here, so the keeper gets no world, entities, items or mobs,
        // only a seed.
        var keeper = new PoiKeeper(null, null, null, null, 3);
        // Each place sits 1000 further along X, so X alone keys attackedAt. Every place starts
        // held and not besieged.
        var places = Enumerable.Range(0, 400)
            .Select(i => new SavedPoi { X = i * 1000, Z = 0, Poi = "probe", Held = true })
            .ToList();
        // The loop reads Besieged and HeldSeconds off these same SavedPoi objects. It therefore
        // relies on the keeper working on the instances it is handed.
        keeper.RestoreFrom(places);
        var attackedAt = new Dictionary<int, float>();
        // One-second ticks run for 3700 s, an hour and 100 s more, so a place attacked on the
        // certain roll at 3600 s is still recorded. Only the first second at which a place shows
        // Besieged is kept.
        for (var second = 1; second <= 60 * 60 + 100; second++)
        {
            keeper.ClockForChecks(1f);
            foreach (var place in places)
                if (place.Besieged && !attackedAt.ContainsKey(place.X))
                    attackedAt[place.X] = second;
        }
        // Every place must have been attacked. A count short of 400 means some place outlived the
        // certain roll.
        if (attackedAt.Count != places.Count)
            return Say($"    {places.Count - attackedAt.Count} of {places.Count} were never attacked in an hour");
        // The attack seconds are sorted. Index 0 is the earliest, index 200 is the median of 400,
        // and ^1 is the latest.
        var gaps = attackedAt.Values.Order().ToList();
        Console.WriteLine($"    first attacked at {gaps[0] / 60f:F1} min, half by {gaps[gaps.Count / 2] / 60f:F1}, the last at {gaps[^1] / 60f:F1}");
        // Nothing may fall before the first roll at 660 s.
        if (gaps[0] < 11 * 60f)
            return Say("    attacked inside the peace");
        if (gaps[^1] > 60 * 60f)
            return Say("    a place outlived the certain roll");
        var half = gaps[gaps.Count / 2];
        // The median must lie between 900 and 1320 s. At the default chances, the odds of lasting
        // seven rolls are 0.98 × 0.96 × … × 0.86 ≈ 0.55, and of lasting eight ≈ 0.47. If each roll
        // is drawn on its own, half the places fall by the eighth roll, which is minute 18.
        if (half < 15 * 60f || half > 22 * 60f)
            return Say("    the half-way minute is far from the curve's 18");
        // Place 0 is besieged by now. A further 100 s tick must leave its held seconds exactly
        // where they were.
        float before = places[0].HeldSeconds;
        keeper.ClockForChecks(100f);
        return places[0].HeldSeconds == before || Say("    an attacked place's clock ran on");
    }

    /// <summary>
    /// No one moves into a RUIN - the library's own query, told apart both
    /// ways over the places the life pass can hold.
    /// </summary>
    private static bool RuinSparesRun()
    {
        // IsRuin judges a library design id by its name alone, and it is checked both ways round.
        if (!AreaClearing.IsRuin("ruined_barn") || !AreaClearing.IsRuin("hollowbell_cathedral")
            || !AreaClearing.IsRuin("collapsed_cloth_stall"))
            return Say("    a shipped ruin is not known for one");
        if (AreaClearing.IsRuin("cottage_wide") || AreaClearing.IsRuin("bandit_tent")
            || AreaClearing.IsRuin("farm_windmill"))
            return Say("    a standing building is taken for a ruin");
        // The shipped place library is read from its usual path, so this check depends on the
        // installed data rather than a temporary folder.
        var pois = new PoiDatabase(Paths.Pois);
        pois.Load();
        (string Id, bool Ruin)[] probes =
        {
            // A hold and a lair and a mine and the working farms: not ruins.
            ("poi_redfang_camp", false),
            ("poi_blackstake_hold", false),
            ("poi_hollowdeep_mine", false),
            ("poi_ironbark_camp", false),
            ("poi_thornfield_farm", false),
            ("poi_ashgrove_farm", false),
            // The ruins: the ruined church, the cathedral and the ruined farm.
            ("poi_new_point_of_interest_2", true),
            ("poi_hollowbell_cathedral", true),
            ("poi_greywater_farm", true),
        };
        // An id missing from the library is skipped rather than failed. The count of places
        // actually looked at guards against the check passing on too few.
        var looked = 0;
        foreach (var (id, ruin) in probes)
        {
            var blueprint = pois.Find(id);
            if (blueprint == null) continue;
            looked++;
            // HasRuins judges a whole place blueprint rather than a single design id.
            if (AreaClearing.HasRuins(blueprint) != ruin)
                return Say($"    {blueprint.Name} {(ruin ? "is not taken for" : "is taken for")} a ruin");
        }
        // At least six of the nine probes must be found. With fewer, the check proved too little
        // and fails with a FLOOR note.
        return looked >= 6 || Say($"    FLOOR: only {looked} of the shipped places to look at");
    }

    /// <summary>
    /// THE BOOK: the rules set by hand, read back, an edited or hand-broken file
    /// held to sense - and the defaults when there is none.
    /// </summary>
    private static bool BookRuns()
    {
        // A fresh folder for each run, named with a dash-free GUID, so no earlier book file can
        // leak in. Finally deletes it whether the check passes, fails or throws.
        var dir = Path.Combine(Path.GetTempPath(),
            "belnozo-areaclear-" + Guid.NewGuid().ToString("N"));
        try
        {
            var book = AreaClearingBook.In(dir);
            // With no file, Load must leave IsSet false and the rules equal to the defaults by
            // SameAs.
            book.Load();
            if (book.IsSet || !book.Rules.SameAs(AreaClearingRules.Default))
                return Say("    no file is not the defaults");
            // The peace, the chance, the trader share and the whole reward all differ from the
            // defaults. SameAs after the reread therefore shows that those fields made the trip to
            // disk and back.
            var rules = new AreaClearingRules
            {
                SafeMinutes = 5,
                ChancePerMinute = 3,
                TraderChance = 50,
                MostPeople = 8,
                PeopleHealth = 2.5f,
                PeopleBlow = 20f,
            };
            rules.Reward.Experience = 40;
            rules.Reward.Coins = 15;
            rules.Reward.Items.Add(new QuestRewardItem { ItemId = "material_wood", Count = 4 });
            book.Set(rules);
            book.Save();
            // A second book over the same folder can only read what Save put on disk.
            var reread = AreaClearingBook.In(dir);
            reread.Load();
            if (!reread.Rules.SameAs(rules))
                return Say($"    read back as {reread.Rules.Reward.Line()}, {reread.Rules.SafeMinutes} min, +{reread.Rules.ChancePerMinute}%");
            // The file is overwritten by hand with out-of-range values under camel-case keys. The
            // fields it leaves out are not checked.
            File.WriteAllText(Path.Combine(dir, "area-clearing.json"),
                "{ \"safeMinutes\": -4, \"chancePerMinute\": 0, \"traderChance\": 400, "
                + "\"mostPeople\": 99, \"peopleHealth\": 0, \"reward\": { \"experience\": -10 } }");
            // Calling Load again on the same book must pick up the new file.
            reread.Load();
            var clamped = reread.Rules;
            // The expected clamps: peace −4 becomes 0, chance 0 becomes 1, trader 400 becomes 100,
            // people 99 becomes 12, experience −10 becomes 0, and a zero health is raised to at
            // least 0.5.
            var sane = clamped.SafeMinutes == 0 && clamped.ChancePerMinute == 1
                && clamped.TraderChance == 100 && clamped.MostPeople == 12
                && clamped.Reward.Experience == 0 && clamped.PeopleHealth >= 0.5f;
            return sane || Say($"    a junk file reads {clamped.SafeMinutes} min, +{clamped.ChancePerMinute}%, "
                + $"{clamped.TraderChance}% trader, {clamped.MostPeople} people, {clamped.Reward.Experience} XP");
        }
        finally
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// THE FIGHT: what comes to take a place back goes for its people, past a
    /// player standing nearer - until the player strikes it, and never for a
    /// person's blow; a wild creature does too once one of them is inside its
    /// notice; the people choose no quarry; they take a creature's blow and
    /// never the player's; and their fight is not the player's either.
    /// </summary>
    private static bool CombatChoiceRuns()
    {
        // All mobs are placed along +X from one middle point, converted from metres by
        // WorldScale.ToVoxels, so every distance below is a plain difference in metres.
        var middle = new Vector3(2000f, 200f, 2000f);
        // A fixed seed for the mobs' Random and for the world keeps the spawns the same on every
        // run.
        var rng = new Random(5);
        var world = new VoxelWorld(null!, seed: 4242);
        var dir = Path.Combine(Path.GetTempPath(),
            "belnozo_areaclear_" + Guid.NewGuid());
        var items = new ItemDatabase(dir);
        // Wild spawning is off, so only the mobs added by hand take part.
        var entities = new EntityManager(world, items, seed: 7)
        {
            SuppressWildSpawns = true
        };
        var player = new Player();
        // The player stands 3 m out, nearer the middle than the people at 30 and 31 m.
        player.TeleportTo(middle + new Vector3(WorldScale.ToVoxels(3f), 0f, 0f));
        Mob Spawn(MobKind kind, float metres) =>
            new(kind, middle + new Vector3(WorldScale.ToVoxels(metres), 0f, 0f), 1, rng);
        // The place's two people, stood over it.
        var villagerA = Spawn(MobKind.Skeleton, 30f);
        var villagerB = Spawn(MobKind.Skeleton, 31f);
        // The people are ordinary mobs of any kind. The three flags set here are what the quarry
        // and damage checks below turn on.
        foreach (var villager in new[] { villagerA, villagerB })
        {
            villager.Defends = true;
            villager.Settles = true;
            villager.Scripted = true;
        }
        // Distances to the player at 3 m and to villagerA at 30 m: besieger 3 and 30, wildNear 2
        // and 29, besiegerB 4 and 31, wildFar 25 and 2. BesiegerB besieges but is not flagged
        // Hunts.
        var besieger = Spawn(MobKind.Wolf, 0f);
        besieger.Besieges = true;
        besieger.Hunts = true;
        var wildNear = Spawn(MobKind.Wolf, 1f);
        var besiegerB = Spawn(MobKind.Wolf, -1f);
        besiegerB.Besieges = true;
        var wildFar = Spawn(MobKind.Wolf, 28f);
        // AddMobForChecks puts each mob into the manager's list, so QuarryForChecks can weigh them
        // against one another.
        foreach (var mob in new[] { villagerA, villagerB, besieger, wildNear, besiegerB, wildFar })
            entities.AddMobForChecks(mob);

        // QuarryForChecks gives the target the manager would pick for a mob, with this player
        // passed in, and ReferenceEquals pins the exact object. The besieger at 0 m must pass over
        // the player 3 m away and take villagerA 30 m away.
        if (!ReferenceEquals(entities.QuarryForChecks(besieger, player), villagerA))
            return Say("    a besieger went for the player standing nearer than the place's people");
        // WildNear has the player 2 m off and the people 29 m off, which the message counts as
        // past its notice, so it must keep the player.
        if (!ReferenceEquals(entities.QuarryForChecks(wildNear, player), player))
            return Say("    a wild wolf left the player beside it for a person past its notice");
        // WildFar has villagerA 2 m off and the player 25 m off. It must pick villagerA, the
        // nearer of the two people.
        if (!ReferenceEquals(entities.QuarryForChecks(wildFar, player), villagerA))
            return Say("    a wild wolf with one of the people inside its notice went for the player instead");
        // A 1-point blow from the player must turn wildFar onto him.
        wildFar.ApplyDamage(1f, Vector3.Zero, player);
        if (!ReferenceEquals(entities.QuarryForChecks(wildFar, player), player))
            return Say("    a wild wolf the player struck stayed on the people");
        // Asked about villagerA, the manager must return the player passed in rather than
        // villagerB.
        if (!ReferenceEquals(entities.QuarryForChecks(villagerA, player), player))
            return Say("    one of the people took one of their own for a quarry");
        // A blow from villagerA, one of the people, must leave besiegerB on the people.
        besiegerB.ApplyDamage(1f, Vector3.Zero, villagerA);
        if (!ReferenceEquals(entities.QuarryForChecks(besiegerB, player), villagerA))
            return Say("    a person's blow turned a besieger from the people");
        // A blow from the player must turn even a besieger off the people and onto him.
        besieger.ApplyDamage(1f, Vector3.Zero, player);
        if (!ReferenceEquals(entities.QuarryForChecks(besieger, player), player))
            return Say("    a besieger the player struck went on after the people");
        // The player's 5-point blow must leave health exactly as it was, while the same blow from
        // besiegerB must lower it.
        var healthA = villagerA.Health;
        villagerA.ApplyDamage(5f, Vector3.Zero, player);
        if (villagerA.Health != healthA)
            return Say("    the player's blow hurt one of the people");
        villagerA.ApplyDamage(5f, Vector3.Zero, besiegerB);
        if (villagerA.Health >= healthA)
            return Say("    a creature's blow passed through one of the people");

        // And their fight is not the player's: charging one brings no combat.
        var beater = Spawn(MobKind.Wolf, 2f);
        // Beater is a fresh besieger 2 m out, put straight into Chase below.
        beater.Besieges = true;
        beater.Hunts = true;
        entities.AddMobForChecks(beater);
        // Every mob that could fairly fight the player is killed first: the besieger he struck and
        // both wild wolves. After that, only a besieger's chase after the people is left to put
        // him in combat.
        besieger.ApplyDamage(1e6f, Vector3.Zero, player);
        wildNear.ApplyDamage(1e6f, Vector3.Zero, player);
        wildFar.ApplyDamage(1e6f, Vector3.Zero, player);
        EntityManager.SetStateForChecks(beater, MobState.Chase);
        // Two frames of a sixtieth of a second let the chase run before PlayerInCombat is read,
        // and it must stay false.
        entities.Update(1f / 60f, player);
        entities.Update(1f / 60f, player);
        return !entities.PlayerInCombat
            || Say("    a besieger after the people holds the player in combat");
    }

    /// <summary>
    /// THE WHOLE LIFE, end to end: a camp cleared once every raider is down
    /// (its flock not needed) with the pay counted, people and a trader in,
    /// the raiders gone, the trader's table the place's materials; the clock
    /// running out and as many as stood there back from the search's edge with
    /// the trader called out; the people's win sending the trader back and
    /// starting the clock again; and their loss leaving it the mobs' again with
    /// what came as its packs, the chest still opened - and cleared once more.
    /// </summary>
    private static bool PlaceLifeRuns()
    {
        // Every library lives in a fresh folder, so the saves below never touch shipped data.
        // Finally removes it.
        var dir = Path.Combine(Path.GetTempPath(),
            "belnozo-areaclear-life-" + Guid.NewGuid().ToString("N"));
        try
        {
            var items = new ItemDatabase(Path.Combine(dir, "items"));
            items.Load();
            var mobs = new MobDatabase(Path.Combine(dir, "mobs"));
            mobs.Load();
            // Probe_raider is a hostile NPC design whose three mobs decide the clear. Probe_lamb
            // is not aggressive and is the flock the clear must neither wait for nor harm.
            mobs.Save(new MobBlueprint
            {
                Id = "probe_raider",
                Name = "Raider",
                IsNpc = true,
                Hostile = true,
                HealthPoints = 40f,
                DamagePoints = 6f
            });
            mobs.Save(new MobBlueprint { Id = "probe_lamb", Name = "Lamb", Aggressive = false, HealthPoints = 10f });
            // A friendly carpenter, if the fresh library holds none that will do.
            var merchant = mobs.Find("carpenter");
            // A friendly NPC design called carpenter is made sure of. One is saved only when the
            // freshly loaded library has none, or only a hostile or non-NPC one.
            if (merchant == null || !merchant.IsNpc || merchant.Hostile)
                mobs.Save(new MobBlueprint
                    { Id = "carpenter", Name = "Carpenter", IsNpc = true, HealthPoints = 30f, DamagePoints = 6f });
            var world = new VoxelWorld(null!, seed: 6);
            var generator = new TerrainGenerator(12);
            // Three raiders from two spawners, two lambs, and one chest whose loot lists coin at
            // 100% and iron at 40%. The trader's table is checked against this loot.
            var blueprint = new PoiBlueprint
            {
                Id = "probe_camp", Name = "Probe Camp",
                Spawners =
                [
                    new PoiSpawner { X = 10, Z = 10, Mob = "probe_raider", Count = 2 },
                    new PoiSpawner { X = -12, Z = 6, Mob = "probe_raider", Count = 1 },
                    new PoiSpawner { X = 4, Z = -14, Mob = "probe_lamb", Count = 2 }
                ],
                Chests =
                [
                    new PoiChest { X = 0, Z = 3, Loot = [ new LootEntry { ItemId = "coin", Chance = 100f },
                        new LootEntry { ItemId = "material_iron", Chance = 40f } ] }
                ]
            };
            // The place stands at 3000, 3000, on the generator's natural height there.
            var feature = new PoiFeature(blueprint, 3000, 3000,
                generator.NaturalHeight(3000, 3000), generator);
            var entities = new EntityManager(world, items, seed: 3, mobs)
            {
                SuppressWildSpawns = true
            };
            var keeper = new PoiKeeper(world, entities, items, mobs, seed: 1);
            // One minute of peace, a 100% chance on every roll and a certain trader make each
            // stage of the life come on cue. With SafeMinutes 1, the first roll falls at minute 2,
            // 120 s.
            var rules = new AreaClearingRules { SafeMinutes = 1, ChancePerMinute = 100, TraderChance = 100 };
            // The keeper reads its rules through this delegate, so it uses this object rather than
            // the defaults.
            keeper.RulesSource = () => rules;
            var villagers = new List<Villager>();
            // The keeper stands its trader in this list, and TraderCount reads it.
            keeper.Villagers = villagers;
            var cleared = 0;
            // Counts AREA CLEARED events, so each stage can pin how many clears were paid.
            keeper.AreaCleared += _ => cleared++;
            var player = new Player();

            // One pass of the place's life: SettleForChecks, then one HoldForChecks frame of a
            // sixtieth of a second. The stages below need one or two of these passes to show their
            // effect.
            void Settle()
            {
                keeper.SettleForChecks(feature);
                keeper.HoldForChecks(feature, 1f / 60f);
            }
            // The live mobs built from one design id.
            List<Mob> Standing(string design) =>
                entities.Mobs.Where(m => m.IsAlive && m.Kind.DesignId == design).ToList();

            // Waking the place stands its spawners. Chest 0 is marked opened now, so the end of
            // the check can show that a lost place keeps it opened.
            keeper.WakeForChecks(feature);
            var memory = keeper.MemoryForChecks(feature);
            memory.OpenedChests.Add(0);
            // The floor: the camp must stand exactly its 3 raiders and 2 lambs, or nothing after
            // this proves anything.
            var stood = Standing("probe_raider");
            if (stood.Count != 3 || Standing("probe_lamb").Count != 2)
                return Say($"    FLOOR: the camp stood {stood.Count} raiders and {Standing("probe_lamb").Count} lambs");

            // Nothing posted until every raider is down, the flock not needed.
            stood[0].ApplyDamage(1e6f, Vector3.Zero, player);
            stood[1].ApplyDamage(1e6f, Vector3.Zero, player);
            // With two of the three raiders down, a pass must neither pay a clear nor hold the
            // place.
            Settle();
            if (cleared != 0 || memory.Held)
                return Say("    cleared with a raider standing");
            // The last raider goes down. Two passes run and the count must be exactly one, so the
            // second pass pays nothing more.
            stood[2].ApplyDamage(1e6f, Vector3.Zero, player);
            Settle();
            Settle();
            if (cleared != 1)
                return Say($"    AREA CLEARED was paid {cleared} time(s)");
            // The place must be held, with three people, as many as the raiders who stood, and a
            // trader.
            if (!memory.Held || memory.People.Count != 3 || !memory.Trader)
                return Say($"    held {memory.Held}, {memory.People.Count} people, trader {memory.Trader}");
            if (Standing("probe_lamb").Count != 2)
                return Say("    the flock was harmed");
            // The tuple is the people, solace, the trader and the packs. In the checks below,
            // solace is set only during a siege, when the trader is off his table, and it counts
            // among the people. Each person must carry all three flags, be alive, wear a look
            // VillagerBodies.IsFolk accepts, and be of the Settler kind.
            var (folk, solace, trader, packs) = keeper.HoldOfForChecks(feature);
            // A person of the place, each in a TOWNSPERSON's look - never a
            // raider's, never a bandit's.
            if (folk.Count != 3 || folk.Any(p => !p.Settles || !p.Defends || !p.Scripted || !p.IsAlive
                    || !VillagerBodies.IsFolk(p.FolkLook)
                    || p.Kind.Name != "Settler"))
                return Say($"    {folk.Count} people stood, not all of them the place's own in a townsperson's look");
            // Stock is read null-safely, so a missing trader, a missing type and an empty table
            // all fail.
            var table = trader?.Type?.Merchant.Stock;
            if (trader == null || TraderCount() != 1 || !trader.Trades || table is not { Count: > 0 })
                return Say("    no trader at his table, or a table with nothing on it");
            // NotAMaterial rejects coin, so the table may hold only forge materials. Iron is
            // listed at only 40% in the chest's loot yet must be there, so the table is expected
            // from the loot list itself rather than from a roll of it.
            if (table.Any(NotAMaterial)
                || !table.Contains("material_iron"))
                return Say("    the trader's table is not the place's materials (its chest's iron, never coin): " + string.Join(", ", table));

            // LEAVE AND WAKE: the raiders stand no more at a held place, the
            // flock does, and the people and the trader are made again.
            entities.ClearMobs();
            // Clearing the mobs and a player respawn send the place to sleep, and its trader must
            // leave the villager list with it.
            keeper.OnPlayerRespawn();
            if (TraderCount() != 0)
                return Say("    the trader stayed at a place gone to sleep");
            // Woken again while held, the place must stand no raiders and the two lambs, with the
            // three people and one trader made anew.
            keeper.WakeForChecks(feature);
            Settle();
            if (Standing("probe_raider").Count != 0)
                return Say("    the raiders stood again at a held place");
            if (Standing("probe_lamb").Count != 2)
                return Say("    the flock did not stand at a held place");
            (folk, _, _, _) = keeper.HoldOfForChecks(feature);
            if (folk.Count != 3 || TraderCount() != 1)
                return Say($"    woke to {folk.Count} people and {TraderCount()} traders");

            // THE CLOCK: a minute of peace, then a certain roll on the next
            // minute - everybody held is back within the search's reach, the
            // trader called out.
            keeper.ClockForChecks(2f * 60f - 1f);
            // The clock has just run 119 s, one second short of the first roll at 120 s, so this
            // pass must find no siege. The next two seconds pass that roll, and at 100% it must
            // bring one.
            Settle();
            if (memory.Besieged)
                return Say("    they came back inside the peace");
            keeper.ClockForChecks(2f);
            Settle();
            if (!memory.Besieged)
                return Say("    the certain roll came up empty");
            (folk, solace, trader, packs) = keeper.HoldOfForChecks(feature);
            // As many come back as raiders stood, three. Each must be a probe_raider flagged
            // Besieges and Hunts.
            if (packs.Count != 3 || packs.Any(p => !p.Besieges || !p.Hunts || p.Kind.DesignId != "probe_raider"))
                return Say($"    {packs.Count} came back for a place three raiders stood in");
            // During the siege the trader leaves his table and the villager list, and stands as
            // solace with the Settles flag.
            if (trader != null || TraderCount() != 0 || solace == null || !solace.Settles)
                return Say("    the trader stayed at his table through the siege");
            // They come in from the search's edge, not from beside the people.
            var nearest = packs.Min(p => DistanceOf(p));
            Console.WriteLine($"    the siege came in {nearest:F0} voxels out (the place reaches {feature.ContentReach})");
            // Distance is measured in X and Z from the site's centre. The floor is three quarters
            // of ContentReach + 24, less 2. A reach of 40 voxels, for example, puts it at 64 ×
            // 0.75 − 2 = 46.
            if (nearest < (feature.ContentReach + 24f) * 0.75f - 2f)
                return Say("    they did not come in from the edge");

            // THE PEOPLE'S WIN: every last one beaten sends the trader back and
            // starts the clock again.
            foreach (var pack in packs)
                pack.ApplyDamage(1e6f, Vector3.Zero, folk[0]);
            // Each pack was killed with folk[0] as the source, so the win counts as the people's,
            // not the player's.
            Settle();
            // The win resets the place: no siege, held seconds back to 0, and no rolls counted.
            if (memory.Besieged || memory.HeldSeconds != 0f || memory.Rolls != 0)
                return Say($"    the siege beaten left besieged {memory.Besieged}, {memory.HeldSeconds:F0} s held, {memory.Rolls} rolls");
            // Item2 is solace. It must be gone now, with the trader back in the list.
            if (TraderCount() != 1 || keeper.HoldOfForChecks(feature).Item2 != null)
                return Say("    the trader did not go back to his table");
            // Beating a siege is not a clear, so the count stays at one.
            if (cleared != 1)
                return Say("    a siege beaten paid a clear");

            // THE RAIDERS' WIN: the second siege lands, every person dies, and
            // the place is the mobs' again - what came stays as its packs; the
            // chest, left opened, stays opened.
            keeper.ClockForChecks(2f * 60f + 1f);
            // Another 121 s after the reset passes the next certain roll at 120 s.
            Settle();
            var (folkB, solaceB, _, packsB) = keeper.HoldOfForChecks(feature);
            if (!memory.Besieged || packsB.Count != 3 || solaceB == null)
                return Say("    the second siege did not come");
            // One raider falls to the people, leaving packsB[1] and packsB[2] alive. Then every
            // person, and solace, falls to packsB[1].
            packsB[0].ApplyDamage(1e6f, Vector3.Zero, folkB[0]);
            foreach (var folkDead in folkB.Append(solaceB))
                folkDead.ApplyDamage(1e6f, Vector3.Zero, packsB[1]);
            Settle();
            // Losing drops every trace of the hold: not held, no people, no trader and no siege.
            if (memory.Held || memory.People.Count != 0 || memory.Trader || memory.Besieged)
                return Say("    every person killed and the place still held");
            // Chest 0 was opened before the first clear and must still be in OpenedChests.
            if (!memory.OpenedChests.Contains(0))
                return Say("    the chest closed again");
            if (TraderCount() != 0)
                return Say("    the trader outlived his place");
            // The two surviving raiders must now be the place's own packs, with their Besieges and
            // Hunts flags dropped.
            var packsC = keeper.PacksForChecks(feature);
            if (!packsC.Contains(packsB[1]) || !packsC.Contains(packsB[2])
                || packsB[1].Besieges || packsB[2].Hunts)
                return Say("    what came for the place did not become its own packs");
            // Killing those two with the player clears the place once more: a second paid clear,
            // and held again.
            packsB[1].ApplyDamage(1e6f, Vector3.Zero, player);
            packsB[2].ApplyDamage(1e6f, Vector3.Zero, player);
            Settle();
            return cleared == 2 && memory.Held
                || Say($"    the place lost could not be cleared again ({cleared} clears, held {memory.Held})");

            // These local functions come after the return, but C# keeps them in scope for the
            // whole method body.
            int TraderCount() => villagers.Count(v => v.TypeId == "poi_trader");
            // True when the id is unknown, when the item is outside the Material category, or when
            // its Material text names no ForgeMaterial, compared without regard to case.
            bool NotAMaterial(string id)
            {
                var it = items.Find(id);
                return it == null || it.Category != ItemCategory.Material
                    || !Enum.TryParse(it.Material, true, out ForgeMaterial _);
            }
            // Uses X and Z only, so a mob's height makes no difference.
            float DistanceOf(Mob b) =>
                MathF.Sqrt((b.Feet.X - feature.SiteX) * (b.Feet.X - feature.SiteX)
                    + (b.Feet.Z - feature.SiteZ) * (b.Feet.Z - feature.SiteZ));
        }
        finally
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// THE TRADER IS THE PORTAL'S PERSON: with poi_trader in the library the
    /// trader at a held place is made from the library's own type - its name,
    /// its words, its counter rules - laid over the place's own materials.
    /// Without one the trader is the code's own; an enemy design stands him in
    /// a folk look.
    /// </summary>
    private static bool TraderNpcRuns()
    {
        // A fresh folder for the libraries, named with a dash-free GUID.
        var dir = Path.Combine(Path.GetTempPath(),
            "belnozo-areaclear-portal-" + Guid.NewGuid().ToString("N"));
        try
        {
            var items = new ItemDatabase(Path.Combine(dir, "items"));
            items.Load();
            var mobs = new MobDatabase(Path.Combine(dir, "mobs"));
            mobs.Load();
            mobs.Save(new MobBlueprint
            {
                Id = "probe_raider",
                Name = "Raider",
                IsNpc = true,
                Hostile = true,
                HealthPoints = 40f,
                DamagePoints = 6f
            });
            // An NPC type library beside the mob library. The keeper reaches it through the
            // VillagerSpawner built below.
            var types = new NpcTypeDatabase(Path.Combine(dir, "types"));
            types.Load();
            // The library's trader, with his own word at the door.
            var traderType = new NpcTypeBlueprint
            {
                Id = "poi_trader", Name = "Hill Trader",
                Dialogue = ["MIND THE MOSS."],
                Merchant = new MerchantSpec { Kind = MerchantKind.Anything, Rotates = true }
            };
            // The library's poi_trader type carries a name, one line of dialogue and rotating
            // any-goods merchant rules, but no stock of its own.
            types.Save(traderType);
            // A trader's design built on the creature library's merchant.
            var merchantBlueprint = mobs.ForVillager("merchant");
            // The trader's design is copied from the library's merchant design, and the check
            // floors out when there is none.
            if (merchantBlueprint == null)
                return Say("    FLOOR: the fresh creature library holds no merchant to copy a design from");
            // The merchant is deep-copied by serializing it and reading it back with enum names as
            // strings, so none of the edits below can reach merchantBlueprint.
            var json = new System.Text.Json.JsonSerializerOptions
            {
                Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
            };
            var traderDesign = System.Text.Json.JsonSerializer
                .Deserialize<MobBlueprint>(MobDatabase.Serialize(merchantBlueprint), json)!;
            MobCellPacking.Materialize(traderDesign);
            // The copy is renamed poi_trader and tied to the NPC type of the same id. Its source,
            // person name and hair style are emptied, and it is set as a friendly NPC.
            traderDesign.Id = "poi_trader";
            traderDesign.Name = "Trader";
            traderDesign.NpcType = "poi_trader";
            traderDesign.Source = "";
            traderDesign.PersonName = "";
            traderDesign.HairStyle = "";
            traderDesign.IsNpc = true;
            traderDesign.Hostile = false;
            mobs.Save(traderDesign);

            var world = new VoxelWorld(null!, seed: 6);
            var generator = new TerrainGenerator(12);
            // A one-raider camp whose chest lists only iron, at 40%.
            var blueprint = new PoiBlueprint
            {
                Id = "probe_camp_portal", Name = "Probe Camp",
                Spawners = [new PoiSpawner { X = 10, Z = 10, Mob = "probe_raider", Count = 1 }],
                Chests = [new PoiChest { X = 0, Z = 3, Loot = [new LootEntry { ItemId = "material_iron", Chance = 40f }] }]
            };
            var feature = new PoiFeature(blueprint, 3000, 3000,
                generator.NaturalHeight(3000, 3000), generator);
            // The same cue rules as the whole-life check: the first roll at 120 s, certain, and a
            // trader every time.
            var rules = new AreaClearingRules { SafeMinutes = 1, ChancePerMinute = 100, TraderChance = 100 };
            var player = new Player();
            // The spawner serves as the NPC library for the keepers below that are to build the
            // trader from the library type.
            var spawner = new VillagerSpawner(generator, items, mobs, types);

            // The place cleared and settled; the trader who stands at its table.
            Villager? StoodAtTheTable(bool library)
            {
                // Each call builds a new manager, keeper and villager list, so nothing from an
                // earlier call carries over. The library flag decides whether the keeper gets the
                // spawner.
                var entities = new EntityManager(world, items, seed: 3, mobs) { SuppressWildSpawns = true };
                var keeper = new PoiKeeper(world, entities, items, mobs, seed: 1)
                {
                    RulesSource = () => rules,
                    NpcLibrary = library ? spawner : null
                };
                var villagers = new List<Villager>();
                keeper.Villagers = villagers;
                keeper.WakeForChecks(feature);
                keeper.MemoryForChecks(feature).OpenedChests.Add(0);
                // ToList takes the raiders before any blow lands, so the loop walks a fixed list.
                foreach (var raider in entities.Mobs.Where(m => m.IsAlive && m.Kind.DesignId == "probe_raider").ToList())
                    raider.ApplyDamage(1e6f, Vector3.Zero, player);
                // Two passes of settle and hold, as in the whole-life check, move the people and
                // the trader in.
                keeper.SettleForChecks(feature);
                keeper.HoldForChecks(feature, 1f / 60f);
                keeper.SettleForChecks(feature);
                keeper.HoldForChecks(feature, 1f / 60f);
                // SingleOrDefault gives null when no trader stands and throws when two do, and
                // Check counts the throw as a failure.
                return villagers.SingleOrDefault(v => v.TypeId == "poi_trader");
            }

            var trader = StoodAtTheTable(library: true);
            if (trader == null)
                return Say("    no trader stood at the cleared place");
            // The trader's type must be the library's: its name, its one dialogue line and its
            // rotating stock.
            if (trader.Type.Name != "Hill Trader" || trader.Type.Dialogue.Count != 1
                || !trader.Type.Merchant.Rotates)
                return Say($"    the trader is '{trader.Type.Name}' with {trader.Type.Dialogue.Count} line(s), rotating {trader.Type.Merchant.Rotates} - the library's type was not laid over him");
            // With the library naming no goods, the table must be the place's own materials,
            // including the chest's iron.
            if (trader.Type.Merchant.Stock.Count == 0
                || !trader.Type.Merchant.Stock.Contains("material_iron"))
                return Say("    the library named no goods and the trader's table is ["
                    + string.Join(", ", trader.Type.Merchant.Stock) + "], not the place's materials");
            // The library's type was laid over a COPY, not written into.
            if (traderType.Merchant.Stock.Count != 0
                || types.Find("poi_trader")!.Merchant.Stock.Count != 0)
                return Say("    the place's materials were written into the LIBRARY's type");
            // The avatar must come from the poi_trader design rather than a folk look, and the
            // trader must trade.
            if (!trader.AvatarKey.StartsWith("npc:poi_trader", StringComparison.Ordinal)
                || !trader.Trades)
                return Say($"    the trader is drawn as '{trader.AvatarKey}' and trades {trader.Trades}, not from his design");
            // The library's named goods override the place's.
            traderType.Merchant.Stock = new List<string> { "material_iron" };
            // Goods named in the library type win, so with iron alone named, the table must be
            // exactly iron. The stock is emptied again afterwards, so later calls start as before.
            types.Save(traderType);
            if (!StoodAtTheTable(library: true)!.Type.Merchant.Stock.SequenceEqual(new[] { "material_iron" }))
                return Say("    the library named iron alone and the table holds more");
            traderType.Merchant.Stock = new List<string>();
            types.Save(traderType);
            // An ENEMY design keeps the library's type but stands in a folk look.
            traderDesign.Hostile = true;
            // With a hostile design, the type must still be the library's, but the avatar key must
            // be a folk look. Hostile is set back before going on.
            mobs.Save(traderDesign);
            var bandit = StoodAtTheTable(library: true);
            if (bandit == null || bandit.Type.Name != "Hill Trader" || !VillagerBodies.IsFolk(bandit.AvatarKey))
                return Say("    an enemy design stood at the table as the trader, or the type was lost with it");
            traderDesign.Hostile = false;
            mobs.Save(traderDesign);

            // THE SEX FOLLOWS THE TRADER: the fighter the siege calls out wears
            // the trader's sex - proved over places whose trader differs from
            // the code's own look.
            var bothSexes = 0;
            // BothSexes counts places whose trader's sex differs from the one PoiKeeper.LookOf
            // gives for the site. Two such places are needed, and the loop stops as soon as it has
            // them or after 40 sites.
            for (var i = 0; i < 40 && bothSexes < 2; i++)
            {
                // Each step moves the site by 97 on X and 53 on Z, so every step stands at a new
                // place.
                var siteX = 3000 + i * 97;
                var siteZ = 3000 + i * 53;
                var site = new PoiFeature(blueprint, siteX, siteZ,
                    generator.NaturalHeight(siteX, siteZ), generator);
                // A fresh manager and keeper for each site, always with the library.
                var siteEntities = new EntityManager(world, items, seed: 3, mobs)
                    { SuppressWildSpawns = true };
                var siegeKeeper = new PoiKeeper(world, siteEntities, items, mobs, seed: 1)
                {
                    RulesSource = () => rules, NpcLibrary = spawner
                };
                var siteVillagers = new List<Villager>();
                siegeKeeper.Villagers = siteVillagers;
                // The same cue as before: wake, mark chest 0 opened, kill the raiders and run two
                // passes to move the trader in.
                siegeKeeper.WakeForChecks(site);
                siegeKeeper.MemoryForChecks(site).OpenedChests.Add(0);
                void Beat()
                {
                    siegeKeeper.SettleForChecks(site);
                    siegeKeeper.HoldForChecks(site, 1f / 60f);
                }
                foreach (var raider in siteEntities.Mobs.Where(
                    m => m.IsAlive && m.Kind.DesignId == "probe_raider").ToList())
                    raider.ApplyDamage(1e6f, Vector3.Zero, player);
                Beat();
                Beat();
                var standing = siteVillagers.SingleOrDefault(v => v.TypeId == "poi_trader");
                if (standing == null)
                    return Say($"    no trader at the place {i} for the sex check");
                // The siege calls the trader out as a fighter.
                siegeKeeper.ClockForChecks(2f * 60f + 1f);
                // The clock has just run 121 s, past the certain siege at 120 s, which must call
                // the trader out as solace.
                Beat();
                var (_, solace, _, _) = siegeKeeper.HoldOfForChecks(site);
                if (solace == null)
                    return Say($"    the siege did not call the trader out at the place {i}");
                // The fighter's FolkLook must start with folk:f for a female trader, and with
                // folk:m otherwise.
                var sexLetter = standing.Gender == Gender.Female ? "f" : "m";
                if (!solace.FolkLook.StartsWith("folk:" + sexLetter, StringComparison.Ordinal))
                    return Say($"    the trader at his table is a {standing.Gender} and the fighter he became wears '{solace.FolkLook}'");
                // Item2 of LookOf is compared with the trader's Gender. Only a place where the two
                // differ shows that the fighter's sex came from the trader.
                if (standing.Gender != PoiKeeper.LookOf(site, -1, null).Item2)
                    bothSexes++;
            }
            // Without two such places, every match above could have come from the look alone, so
            // the check floors out.
            if (bothSexes < 2)
                return Say("    FLOOR: no two of forty places gave a trader whose sex differs from the code's own look - the sex check proved nothing");

            // And with no library the trader is the code's own.
            var plain = StoodAtTheTable(library: false);
            // Without the library the keeper's own trader stands, named Trader, with a stock that
            // does not rotate.
            return plain is { Type.Name: "Trader", Type.Merchant: { Rotates: false } }
                || Say("    a keeper with no library no longer stands the code's own trader");
        }
        finally
        {
            // Deleting is best effort. IOException, which also covers a folder that is already
            // gone, and UnauthorizedAccessException are swallowed, so cleanup never turns a pass
            // into a failure.
            try { Directory.Delete(dir, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// A PLACE A STORY OWNS IS NEVER HELD: while the story's it a clear there
    /// pays nothing and nobody moves in - and when a STORY takes a place that
    /// was held it is given straight back to it, the packs owed again.
    /// </summary>
    private static bool StoryPlaceRuns()
    {
        // A fresh folder for the libraries. Finally removes it.
        var dir = Path.Combine(Path.GetTempPath(),
            "belnozo-areaclear-story-" + Guid.NewGuid().ToString("N"));
        try
        {
            var items = new ItemDatabase(Path.Combine(dir, "items"));
            items.Load();
            var mobs = new MobDatabase(Path.Combine(dir, "mobs"));
            mobs.Load();
            mobs.Save(new MobBlueprint
            {
                Id = "probe_raider", Name = "Raider", IsNpc = true, Hostile = true,
                HealthPoints = 40f, DamagePoints = 6f
            });
            var world = new VoxelWorld(null!, seed: 6);
            var generator = new TerrainGenerator(12);
            // A two-raider camp with no chest.
            var blueprint = new PoiBlueprint
            {
                Id = "probe_story_camp", Name = "Story Camp",
                Spawners = [new PoiSpawner { X = 6, Z = 6, Mob = "probe_raider", Count = 2 }]
            };
            var feature = new PoiFeature(blueprint, 5000, 5000,
                generator.NaturalHeight(5000, 5000), generator);
            var entities = new EntityManager(world, items, seed: 3, mobs) { SuppressWildSpawns = true };
            var keeper = new PoiKeeper(world, entities, items, mobs, seed: 1);
            var cleared = 0;
            keeper.AreaCleared += _ => cleared++;
            // The lambda closes over story, so flipping the local changes what the keeper is told
            // from then on.
            var story = true;
            keeper.BringsTheBossesBack = _ => story;
            var player = new Player();

            // A story owns the place from the start: cleared, pays nothing, and
            // nobody moves in.
            keeper.WakeForChecks(feature);
            // With the story on, killing every mob and running a pass must pay nothing and leave
            // the place unheld.
            foreach (var raider in entities.Mobs.ToList())
                raider.ApplyDamage(1e6f, Vector3.Zero, player);
            keeper.SettleForChecks(feature);
            keeper.HoldForChecks(feature, 1f / 60f);
            if (cleared != 0 || keeper.Held(feature))
                return Say("    a story's place was cleared and held");

            // Once the story lets go, a clear pays and the place is held.
            story = false;
            // Sleeping and waking restarts the place, so it can be cleared afresh with the story
            // off.
            entities.ClearMobs();
            keeper.OnPlayerRespawn();
            keeper.WakeForChecks(feature);
            foreach (var raider in entities.Mobs.ToList())
                raider.ApplyDamage(1e6f, Vector3.Zero, player);
            keeper.SettleForChecks(feature);
            keeper.HoldForChecks(feature, 1f / 60f);
            if (cleared != 1 || !keeper.Held(feature))
                return Say("    the place was not cleared once the story let go");
            // A story takes the held place back: the people gone, the raiders
            // standing again.
            story = true;
            // With the story on again, two visit frames must give the place up: not held, both
            // raiders standing again, and no living settler.
            keeper.VisitForChecks(feature, 1f / 60f);
            keeper.VisitForChecks(feature, 1f / 60f);
            var packs = entities.Mobs.Count(m => m.IsAlive && m.Kind.DesignId == "probe_raider");
            if (keeper.Held(feature) || packs != 2
                || entities.Mobs.Any(m => m.Settles && m.IsAlive))
                return Say($"    the story took the place back: held {keeper.Held(feature)}, {packs} raiders, {entities.Mobs.Count(m => m.Settles && m.IsAlive)} people");
            return true;
        }
        finally
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// THE BENCH PAGE: the CLEARING switch, the page's headings, a press on
    /// the pay held until SAVE, and SAVE writing it to the book.
    /// </summary>
    private static bool BenchPageRuns()
    {
        // TownNeedsOverride is static, so it is pointed at a fresh folder here and set back to
        // null in finally, before any later check runs.
        Paths.TownNeedsOverride = Path.Combine(Path.GetTempPath(),
            "belnozo-areaclear-bench-" + Guid.NewGuid().ToString("N"));
        var dir = Paths.TownNeedsOverride!;
        try
        {
            // Every book the bench takes is loaded from that folder, so the clearing book starts
            // at the defaults, 25 XP.
            var needs = new TownNeedDatabase(Path.Combine(dir, "needs"));
            needs.Load();
            var achievements = AchievementBook.In(dir);
            achievements.Load();
            var rewards = QuestRewardBook.In(dir);
            rewards.Load();
            var book = AreaClearingBook.In(dir);
            book.Load();
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            // ClearingBook hands the bench the book the page edits. Open must run before the first
            // frame is drawn.
            var bench = new QuestForgeScreen(widgets, needs, achievements, rewards, null) { ClearingBook = book };
            bench.Open();

            // Draws one 1920 × 1080 frame with the pointer at −1, −1, off the screen, and reads
            // back every text that was written, each with its position.
            List<PhysicsSelfTest.Written> Drawn()
            {
                ui.Begin(1920, 1080);
                widgets.BeginFrame(new Vector2(-1f, -1f));
                bench.Draw(1920, 1080);
                return PhysicsSelfTest.ReadBack(ui);
            }

            // The switch must be drawn before the press below can land on it.
            if (!Drawn().Any(w => w.Text == "CLEARING"))
                return Say("    the bench has no CLEARING switch");
            // Tabs are 99 wide with 8 between them. The fourth tab's centre is therefore LibX + 3
            // × 107 + 49.5 = LibX + 370.5, and the press lands 12 below SearchY.
            const float tab = 99f;
            widgets.Click(new Vector2(GmTools.LibX + 3f * (tab + 8f) + tab * 0.5f, GmTools.SearchY + 12f), false);
            var page = Drawn();
            // The page must show its heading, both event names and the default pay as +25 XP.
            foreach (var wanted in new[] { "WHEN THE MOBS COME BACK", "AREA CLEARED", "PLACE LOST", "+25 XP" })
                if (!page.Any(w => w.Text == wanted))
                    return Say("    the page says no '" + wanted + "'");
            // The EXPERIENCE label is picked by its x, within a pixel of FormX + 12, so the same
            // text elsewhere on the page is ignored. The cast to a nullable lets FirstOrDefault
            // give null when there is no such label.
            var row = page
                .Where(w => w.Text == "EXPERIENCE" && MathF.Abs(w.X - (GmTools.FormX + 12f)) < 1f)
                .Select(w => (PhysicsSelfTest.Written?)w)
                .FirstOrDefault();
            if (row is not { } experience)
                return Say("    the form has no EXPERIENCE row");
            // The press lands 252 to the right of the label and 4 below its y. The reread at the
            // end expects 30, which is 5 more than the default 25.
            widgets.Click(new Vector2(experience.X + 150f + 102f, experience.Y - 10f + 4f + 10f), false);
            var pressed = Drawn();
            // Before SAVE there must be nothing on disk, the book must still hold 25, and the page
            // must show UNSAVED instead.
            if (File.Exists(Path.Combine(dir, "area-clearing.json")) || book.Rules.Reward.Experience != 25)
                return Say("    the pay was written before SAVE");
            if (!pressed.Any(w => w.Text == "UNSAVED"))
                return Say("    a press left nothing unsaved");
            // TrySaveWork writes the page, and a fresh book over the same folder must then read
            // 30.
            bench.TrySaveWork();
            var reread = AreaClearingBook.In(dir);
            reread.Load();
            return reread.Rules.Reward.Experience == 30
                || Say($"    SAVE wrote {reread.Rules.Reward.Experience} XP");
        }
        finally
        {
            Paths.TownNeedsOverride = null;
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// WIRED IN: the lines in the game's own sources that hand the rules on,
    /// pay the clear and draw the people.
    /// </summary>
    private static bool WiredIn(string root)
    {
        // Reads a source file under the root with carriage-return line endings turned into plain
        // newlines, so the pins match whichever endings the checkout has.
        string Source(params string[] parts) =>
            File.ReadAllText(Path.Combine(parts.Prepend(root).ToArray())).Replace("\r\n", "\n");

        // Each Pins call looks for exact lines in one file. The && chain stops at the first file
        // with a missing line, so only one reason is printed, and a file that cannot be read
        // throws into Check.
        return Pins(Source("Core", "Game.cs"),
                ("private readonly AreaClearingBook _areaClearing = AreaClearingBook.In(Paths.TownNeeds);", "the rules are not kept in the town needs' folder"),
                ("_areaClearing.Load();", "the rules are never loaded"),
                ("_questForge.ClearingBook = _areaClearing;", "the bench is not handed the rules"),
                ("_pois.RulesSource = () => _areaClearing.Rules;", "the keeper reads the defaults whatever the bench says"),
                ("_pois.Villagers = _villagers;", "the trader has nowhere to stand"),
                ("_pois.AreaCleared += OnAreaCleared;", "AREA CLEARED is never said or paid"),
                ("_boards.Holds = _pois.Held;", "a board posts a held camp to be cleared"))
            && Pins(Source("Entities", "TownBoardKeeper.cs"),
                (".Where(p => p.Blueprint.Spawners.Count > 0 && Holds?.Invoke(p) != true)", "a board's camps are not asked whether they are held"))
            && Pins(Source("Core", "GameAreaClearing.cs"),
                ("_questCards.AreaCleared(feature.Blueprint.Name, lines);", "AREA CLEARED is not shown - on the quest card, with its pay listed under it as a quest's is"),
                ("_player.GainExperience(reward.Experience);", "the clear pays no experience"))
            && Pins(Source("Entities", "EntityManager.cs"),
                ("if (!mob.Ally && quarry is not Mob { Settles: true })", "a creature after the people shoots at the player"))
            && Pins(Source("Rendering", "SceneRenderer.cs"),
                ("if (mob.Kind.IsNpc && VillagerBodies.IsFolk(mob.FolkLook))", "the people are drawn in their design's look"))
            && Pins(Source("Core", "Hud.cs"),
                (": mob.Settles ? new Vector4(0.35f, 0.8f, 0.4f, alpha)", "the people wear a foe's red bar"));
    }

    private static bool Pins(string source, params (string Pin, string Why)[] pins)
    {
        // An ordinal, exact-text search, with each pin's own line endings normalised the same way.
        // The first missing pin is reported with its reason, and the rest are not tried.
        foreach (var (pin, why) in pins)
            if (!source.Contains(pin.Replace("\r\n", "\n"), StringComparison.Ordinal))
                return Say($"    {why} (missing: {pin})");
        return true;
    }

    /// <summary>
    /// Walks up from the build output to the first folder holding the solution file, .slnx or .sln,
    /// and returns its src/Belnozo. If none is found it returns an empty string. WiredIn then
    /// reads relative paths, and a missing file throws, which Check records as a failure.
    /// </summary>
    private static string SourceRoot()
    {
        // The walk stops at the filesystem root, where Parent is null.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))
            && !File.Exists(Path.Combine(dir.FullName, "Belnozo.sln")))
            dir = dir.Parent;
        return dir != null ? Path.Combine(dir.FullName, "src", "Belnozo") : "";
    }

    /// <summary>
    /// Prints a reason, indented under the check name that Check prints next, and returns false so
    /// a predicate can end in a test || Say(...).
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// Runs one predicate and turns it into 0 for a pass or 1 for a failure, the count Run adds up.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            // Any exception counts as a failure rather than stopping the run.
            passed = test();
        }
        catch (Exception ex)
        {
            Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message);
            // Only the first stack frame line is printed. Trim removes the carriage return that
            // splitting on newlines leaves behind.
            Console.WriteLine(ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
            passed = false;
        }
        // The pass or FAIL line comes after the predicate's own output, so each reason sits just
        // above the name it belongs to.
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// An absolute tolerance of one millionth, fine for the chances and shares in 0 to 1 that it
    /// compares.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) < 1e-6;
}
