using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>
/// What a scripted story step does to the hand - what it takes out of it, what it
/// teaches - captured once so the problem-solving (<see cref="Quests"/>) and the
/// talk-solving (<see cref="Story"/>) paths cannot disagree, and neither can the
/// client and the server. `dev/intro-quest.md` wrote the list; this is the table.
///
/// <para>These were written in both places. Adding the quest engine was the moment
/// to make them agree - <c>Teach</c> alone had been fixed twice already, once per
/// copy - so a quest that teaches something off the server side now does it.</para>
/// </summary>
public static class StoryGoods
{
    /// <summary>What a step asks of the hand - folded off it on the way out. Nothing
    /// tells you what a parley costs, and the world already gave. <i>Needs.md</i>.</summary>
    public static IReadOnlyList<(ForgeMaterial Material, int N)> Takes(StoryKind kind, string objective)
    {
        // Only Step kinds take materials; any other kind, or an unlisted objective, takes nothing.
        if (kind != StoryKind.Step) return Array.Empty<(ForgeMaterial, int)>();
        return objective switch
        {
            "bring_wren_the_linen" => new[] { (ForgeMaterial.LinenCream, 40) },
            "bring_the_armorer_the_cloth" => new[] { (ForgeMaterial.LinenCream, 120), (ForgeMaterial.FeltBlack, 50) },
            _ => Array.Empty<(ForgeMaterial, int)>(),
        };
    }

    /// <summary>What a step teaches - applied where the talk is spoken on the way
    /// out. Take-mark reading is not here: the fold court points it, and that one
    /// teaches nothing. <i>Gear.md</i>, <i>Tiers.md</i>.</summary>
    public static List<string> Teach(Player player, StoryKind kind, string objective, Func<IEnumerable<ItemDefinition>> theSet)
    {
        List<string> told = new();
        if (kind != StoryKind.Step) return told;
        switch (objective)
        {
            case "see_the_armorer":
                // The level is granted only when the gear curve says the current level rises.
                if (Gear.LevelsUp(player.Level)) told.Add(player.GrantLevel());
                break;
            case "learn_to_wear_leather":
                LearnIfNew(GearUse.Wear, 1); break;
            case "learn_to_wield_stone":
                LearnIfNew(GearUse.Wield, 1); break;
            case "bring_the_armorer_the_cloth":
                var wear = Gear.WearRung(theSet());
                // Learns every wear tier from 1 up to the set's rung, so a rung of 3 learns tiers
                // 1, 2 and 3; a rung of zero or less learns nothing.
                for (int t = 1; t <= wear; t++) LearnIfNew(GearUse.Wear, t);
                break;
        }
        return told;

        void LearnIfNew(GearUse use, int tier)
        {
            // Known tiers are skipped and not reported, so a repeated call adds no message.
            if (GearTier.Knows(player, use, tier)) return;
            player.Learn(GearTier.LearnId(use, tier));
            told.Add("LEARNT TO " + GearTier.Display(use, tier));
        }
    }

    /// <summary>The sendable row a step's own scene resolves as - rebuilt from
    /// blueprints on both ends, per <c>serverplan.md</c>. <c>null</c> is no scene.</summary>
    public static SpawnKind? SpawnKindFor(StoryKind kind, string objective) => (kind, objective) switch
    {
        (StoryKind.Step, "sleep_in_the_big_bed") => SpawnKind.Wren,
        (StoryKind.Give, "report_the_incident") => SpawnKind.Wagon,
        _ => null,
    };

    /// <summary>What a step's own scene pays out when its fight is cleared - built
    /// from the shared blueprints, both ends can build the same list. Empty for a
    /// step with no scene.</summary>
    public static List<ItemDefinition> SceneLoot(
        StoryKind kind, string objective,
        PoiDatabase pois, MobDatabase mobs, ItemDatabase items,
        int tier, Random random)
    {
        var loot = new List<ItemDefinition>();
        if (kind != StoryKind.Step) return loot;
        switch (objective)
        {
            case "survive_the_ambush":
                // The bandits through the Wayhouse door carry what bandits do - matches
                // each spawn's armor_leather rung, so the puller set-counts the same.
                var helm = items.Find("bandit_helm");
                // The helm is cloned so the loot list never hands out the database's own
                // definition; a missing helm pays nothing.
                if (helm != null) loot.Add(helm.Clone());
                break;
            case "defeat_the_gunslinger":
                var hold = pois.Find("poi_blackstake_hold");
                if (hold != null)
                {
                    // The Shotgun's own fixture is a static spawner - same with_loot
                    // table as any bandit inside.
                    foreach (var spawner in hold.Spawners)
                    {
                        var baseMob = mobs.Find(spawner.Mob);
                        // A spawner naming a mob the database lacks adds nothing rather than
                        // failing the whole scene.
                        if (baseMob == null) continue;
                        var mob = spawner.Override.Apply(baseMob);
                        // An override's own non-empty loot table wins over the mob's; an empty or
                        // missing one falls back to the mob's table after the override is applied.
                        var table = spawner.Override.LootTable is { Count: > 0 } ot ? ot : mob.Loot;
                        // Each spawner rolls between one and eight times: a count of zero or less
                        // still rolls once, and anything above eight is held to eight.
                        for (int n = 0, count = Math.Clamp(spawner.Count, 1, 8); n < count; n++)
                        {
                            // A spawner with no table at all rolls one generic drop per spawn,
                            // gated by the mob's drop chance, and adds it only when the roll
                            // yields an item.
                            if (table is { Count: > 0 })
                                loot.AddRange(LootTable.Roll(table, items, tier, random));
                            else if (random.NextDouble() <= mob.DropChance)
                            {
                                var drop = LootGenerator.Roll(items, tier, random);
                                if (drop != null) loot.Add(drop);
                            }
                        }
                    }
                    // And the boss's own card.
                    foreach (var boss in hold.Bosses)
                        if (boss.Card.Loot.Count > 0)
                            loot.AddRange(LootTable.Roll(boss.Card.Loot, items, tier, random));
                }
                break;
        }
        return loot;
    }

    /// <summary>Adapter for the client: pays <see cref="SceneLoot"/> in by hand,
    /// through a ground catcher for what you cannot carry - the same as any other
    /// opened thing - and reads back what each landed as. Empty for a step with no
    /// scene. <i>serverplan.md</i>: the loot comes off the same blueprints.</summary>
    public static List<string> HandSceneLoot(
        Player player, StoryKind kind, string objective,
        PoiDatabase pois, MobDatabase mobs, ItemDatabase items,
        int tier, Random random, Action<ItemDefinition> ground)
    {
        var told = new List<string>();
        // The caller's ground catcher replaces the player's only for this call; the finally
        // restores the prior one even if a give throws, so later overflow does not land in this
        // scene's catcher.
        var prior = player.Ground;
        if (ground != null) player.Ground = ground;
        try
        {
            foreach (var loot in SceneLoot(kind, objective, pois, mobs, items, tier, random))
            {
                player.GiveOrDrop(loot);
                told.Add(loot.Count > 1 ? $"+ {loot.Count} {loot.Name.ToUpperInvariant()}" : $"+ {loot.Name.ToUpperInvariant()}");
            }
        }
        finally
        {
            player.Ground = prior;
        }
        return told;
    }

    /// <summary>The quest engine's own read of "is this step past" - true for a
    /// keeper who finished the quest, and for the step the keeper has already
    /// reached, so a cue fired ahead of the advance does not pay twice.</summary>
    public static bool StepDone(QuestKeeper keeper, Quest quest, string objective)
    {
        if (keeper.Finished(quest.Id)) return true;
        // A keeper on another quest, or none, has not done this one's steps.
        if (keeper.Active?.Id != quest.Id) return false;
        // Finds the objective's index in the active quest: the step is past when the keeper's step
        // has moved beyond it. An id not in the quest reads as not done.
        for (int i = 0; i < quest.Objectives.Count; i++)
            if (quest.Objectives[i].Id == objective) return keeper.Step > i;
        return false;
    }

    /// <summary>Teaching is idempotent - <see cref="Teach"/> holds back what the
    /// hand already knows, a level you already hold is not granted again - so on a
    /// returning day this re-applies what the day before paid and grants what it
    /// never did. The client's <c>IntroQuests.CatchUp</c> seam. <i>Live.md</i><br/>
    /// The jacket's chain also pays in items - the cloth brought back, then the
    /// jacket whose coming needed it in hand. <c>library</c> is what makes it run;
    /// left out the lesson stays quiet, for a caller with no item database at hand.
    /// <i>backonyourfeet.md</i></summary>
    public static List<string> CatchUp(Player player, QuestKeeper keeper, Func<IEnumerable<ItemDefinition>> theSet, ItemDatabase? library = null, Action<ItemDefinition>? ground = null)
    {
        var told = new List<string>();
        (Quest quest, string objective)[] lessons =
        {
            (Quests.AFullSetOfGear, "see_the_armorer"),
            (Quests.AFullSetOfGear, "bring_the_armorer_the_cloth"),
            (Quests.LeatherAndStone, "learn_to_wear_leather"),
            (Quests.LeatherAndStone, "learn_to_wield_stone"),
        };
        // Teach skips lessons already known and grants a level only when one is due, so running
        // every past lesson again is harmless.
        foreach (var (quest, objective) in lessons)
            if (StepDone(keeper, quest, objective))
                told.AddRange(Teach(player, StoryKind.Step, objective, theSet));
        // With no library the jacket catch-up is skipped entirely.
        if (library != null) told.AddRange(CatchUpTheJacket(player, keeper, library, ground));
        return told;
    }

    /// <summary>The jacket's own back half, paid on a returning day - the cloth
    /// across the room the day before and the jacket now in the next room is one
    /// fetching line, so a night between them used to put Back On Your Feet in a
    /// corner the cloth had already beaten (<i>backonyourfeet.md</i>), and even one
    /// walked through both rooms in a day used to lose the back half to the rested
    /// quest hand-back - that beat is now paid here, in the one engine both paths
    /// read. Pays in the jacket itself when the quest is still working and the hand
    /// takes it - marking the step paid either way, so a full hand does not re-offer
    /// it beside the keeper - and stains the jacket worn once the quest is won, the
    /// shape the day would have had. One-shot by the snapshot's own check, like
    /// <see cref="CatchUp"/>'s.</summary>
    public static List<string> CatchUpTheJacket(Player player, QuestKeeper keeper, ItemDatabase library, Action<ItemDefinition>? ground = null)
    {
        var told = new List<string>();
        // Returns empty when the wagon step is not yet past or was already paid, which keeps a
        // returning day from paying the jacket twice.
        if (!StepDone(keeper, Quests.BackOnYourFeet, "board_the_wagon") || keeper.StepPaid("back_on_your_feet", "board_the_wagon")) return told;
        // A player who already has the jacket, or a library without one, still gets the step
        // marked paid, so the check does not repeat each day.
        if (Journey.HasTheJacket(player) || library.Find("linen_jacket") is not { } jacket)
        {
            keeper.MarkStepPaid("back_on_your_feet", "board_the_wagon");
            return told;
        }
        var quest = keeper.Finished("back_on_your_feet");
        // When the quest is won and the chest slot is filled, the jacket goes to the inventory
        // unworn, so nothing already worn is taken off.
        if (quest && player.Equipment.Get(EquipSlot.Chest) != null)
        {
            // The quest was won and the doubt still holds the chest the old jacket
            // left - the back half stayed half-paid, so: not taken off again, the
            // jacket goes into the hand (bar, then inventory) and is not worn back.
            var loose = jacket.Clone();
            loose.Count = 1;
            // Falls back to the clean clone when staining yields null.
            loose = JacketBlood.Stained(loose) ?? loose;
            // The step is marked paid only if the inventory took the jacket; a full hand leaves it
            // unpaid, so a later day tries again.
            if (player.Inventory.TryAdd(loose))
            {
                keeper.MarkStepPaid("back_on_your_feet", "board_the_wagon");
                told.Add($"+ {loose.Name.ToUpperInvariant()}");
            }
            return told;
        }
        // Marked paid before handing over, so the step counts as paid even when a full hand sends
        // the jacket to the ground.
        keeper.MarkStepPaid("back_on_your_feet", "board_the_wagon");
        var prior = player.Ground;
        if (ground != null) player.Ground = ground;
        try
        {
            Journey.HandTheJacket(player, jacket);
            // Only a won quest stains the jacket, matching what the ambush step would have done on
            // the day.
            if (quest) Journey.StainTheWornJacket(player);
        }
        finally
        {
            player.Ground = prior;
        }
        told.Add($"+ {jacket.Name.ToUpperInvariant()}");
        return told;
    }

    /// <summary>Pays once per step, then never again - the rest is in the hand.
    /// Everything else repeats its seed only while the step is current, which is
    /// how it does not pay twice.</summary>
    public static bool PaysOnce(StoryKind kind, string objective)
        => kind switch
        {
            StoryKind.Step => objective is "loot_the_chest" or "board_the_wagon" or "survive_the_ambush" or "defeat_the_gunslinger",
            StoryKind.Give => objective == "gather_wood",
            _ => false,
        };

    /// <summary>The step that stains the worn jacket - the ambush. Nothing else
    /// does.</summary>
    public static bool Stains(StoryKind kind, string objective)
        => kind == StoryKind.Step && objective == "survive_the_ambush";

    /// <summary>What has already paid - every step lower in the current quest,
    /// plus this one if it is already resolved - as the save's reading. Client
    /// and server both answer with it, which is why the server's closing list
    /// is honest rather than a shorter echo of the client's. <i>gathering.md</i></summary>
    public static List<string> PaidBy(QuestKeeper keeper)
    {
        var quest = keeper.Active;
        var paid = new List<string>();
        if (quest == null) return paid;
        for (int i = 0; i < quest.Objectives.Count; i++)
        {
            var objective = quest.Objectives[i].Id;
            var before = i < keeper.Step;
            // The current step counts as resolved only when the keeper is not waiting on it; steps
            // after the current one are never listed.
            var resolved = before || (i == keeper.Step && !keeper.Waiting);
            // Steps before the current one count if they pay once as either kind; the current step
            // counts only as a resolved Give.
            if (before ? PaysOnce(StoryKind.Step, objective) || PaysOnce(StoryKind.Give, objective)
                       : resolved && PaysOnce(StoryKind.Give, objective))
                paid.Add(QuestKeeper.StepKey(quest.Id, objective));
        }
        return paid;
    }

    /// <summary>The step that pays in food - one held cooked filling in the hand,
    /// eaten for the fill and not the restore, which is what makes eating
    /// whatever is handy while standing here pay for the bigger one in the
    /// satchel. <i>supperandasoup.md</i>.</summary>
    public static bool Eats(StoryKind kind, string objective)
        => kind == StoryKind.Step && objective == "eat_something";

    /// <summary>The step that swaps the hand twice without losing the quarterstaff
    /// in it - to the satchel and back, so the roll can sit in the off hand and the
    /// pair remember there what the wield remembered alone. What a catch-up on a
    /// returning day calls too. <i>dev/intro-gear.md</i>, <i>intro.md</i></summary>
    public static bool Pairs(StoryKind kind, string objective)
        => kind == StoryKind.Step && objective == "pair_the_shield";

    /// <summary>What the hand holds that will keep - the bar's first, the bag's
    /// next - the seed <see cref="Eats"/> eats; null when it holds nothing a
    /// person takes in, and the keeper's grader turns the bare hand away by
    /// itself.</summary>
    public static ItemDefinition? MealIn(Player player)
    {
        int onBar = MealLesson.FoodOnTheBar(player);
        // The bar slot is used only when the index is valid, the slot is filled and the item is
        // edible; otherwise the first edible inventory item is taken, or null.
        if (onBar >= 0 && player.Hotbar[onBar] is { } onHand && MealLesson.Edible(onHand)) return onHand;
        return player.Inventory.Items.FirstOrDefault(MealLesson.Edible);
    }

    /// <summary>True when the hand holds every take the answer asks for - what a
    /// give gate checks before it lets the step go. Empty take lists pass, so a
    /// step nothing asks of reads ready.</summary>
    public static bool Has(Player player, IReadOnlyList<(ForgeMaterial Material, int N)> takes)
    {
        // A material with too little fails the check at once; an empty list returns true.
        foreach (var (material, n) in takes)
            if (player.MaterialCount(material) < n) return false;
        return true;
    }

    /// <summary>Applies what was taken up off <see cref="Takes"/> and
    /// <see cref="Teach"/> to the hand, through <c>ground</c> for what you cannot
    /// carry, and reads back what each reward landed as - the loot a ruined
    /// wagon's chest holds for its seeds, what the armorer's visit grants by the
    /// hall's own curve. Empty for a step with nothing of the kind. Client-side,
    /// where loot and leveling are granted directly; the server pushes the same
    /// rolls in packets.</summary>
    public static List<string> Hand(Player player, StoryKind kind, string objective, ItemDatabase items, Action<ItemDefinition> ground, bool rewards = true)
    {
        var told = new List<string>();
        foreach (var (material, n) in Takes(kind, objective))
            player.TrySpendMaterial(material, n);
        if (Eats(kind, objective) && MealIn(player) is { } meal)
        {
            // Held in the hand - not carried off to eat: the box the lesson opens
            // with is still there, with the steak where it was set, and the one
            // you have been scared to touch is the salad. So eat where it stands,
            // the fill and not the restore, and take exactly the one.
            player.Eat(meal, content: true);
            player.ConsumeOne(meal);
        }
        if (Pairs(kind, objective)) ShieldLesson.PairIn(player);
        var prior = player.Ground;
        if (ground != null) player.Ground = ground;
        try
        {
            // When rewards are off, the takes, meal and pairing above still apply; only the loot
            // and level below are skipped.
            if (!rewards) { /* resumed - already paid */ }
            else if (kind == StoryKind.Step && objective == "loot_the_chest")
            {
                foreach (var loot in WreckChest.Contents(items))
                {
                    player.GiveOrDrop(loot);
                    told.Add(loot.Count > 1 ? $"+ {loot.Count} {loot.Name.ToUpperInvariant()}" : $"+ {loot.Name.ToUpperInvariant()}");
                    // Here from his cold hand - the hall's own reason for a bar in
                    // the world at all - and the captain calls it for the one it is.
                    if (loot.Id == "forged_sword_3" && player.Inventory.IndexOf(loot) >= 0) player.TakeUpInHand(loot);
                }
            }
            else if (kind == StoryKind.Step && objective == "see_the_armorer" && Gear.LevelsUp(player.Level))
                told.Add(player.GrantLevel());
            else if (kind == StoryKind.Give && objective == "gather_wood" && items.Find(Supper.RawId) is { } tinder)
            {
                // The supper's own mouthful of good kindling handed over on the
                // first walk back - left on the spot it would not be fed for dawn.
                var seed = tinder.Clone(); seed.Count = 2;
                player.GiveOrDrop(seed);
                told.Add($"+ {2} {tinder.Name.ToUpperInvariant()}");
            }
            else if (kind == StoryKind.Step && objective == "board_the_wagon" && items.Find("linen_jacket") is { } jacket)
            {
                // The jacket he had parts with off a boy's back at Maren's - one
                // coin and the work of an evening, paid then, put on in the wagon
                // now that he has gone into it. A full hand lays it by his feet,
                // same meeting as everywhere else. Firsthand.md.
                var brought = Journey.HandTheJacket(player, jacket);
                // Only the "given" and "the captain's own put on" outcomes are reported; any other
                // result adds no line.
                if (brought is "given" or "the captain's own put on")
                    told.Add($"+ {jacket.Name.ToUpperInvariant()}");
            }
            // ...and the one that brought him to it: his wealth on his back, worn
            // like every other piece of it, coming off once all the way through.
            else if (Stains(kind, objective) && Journey.StainTheWornJacket(player) is { } worn)
                told.Add($"{worn.Name.ToUpperInvariant()}: HER BLOOD ON IT");
        }
        finally { player.Ground = prior; }
        return told;
    }
}
