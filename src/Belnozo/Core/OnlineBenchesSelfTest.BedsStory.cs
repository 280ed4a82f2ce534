/*
 * Self-checks for sleeping spots, story lessons, quest catch-up, story spawns and the salvage
 * panel. Each builds its own fixture (an asset library loaded from disk, fresh players and quest
 * keepers, a hand-forged sword) and compares what the game code returns with fixed expectations.
 * On the first mismatch a check returns through Say with a line describing what was seen;
 * otherwise it returns true. Messages starting with FLOOR report that the fixture or shipped data
 * lacks what the check needs, rather than a broken rule.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class OnlineBenchesSelfTest
{
    // ---- beds --------------------------------------------------------------------

    public static bool BedOrCradleExcludesAgain()
    {
        // The bed checks depend on the shipped design library, so they need assets loaded from
        // Paths.AssetDesigns before anything is filtered.
        AssetDatabase library = new(Paths.AssetDesigns); library.Load();
        var napping = library.All.Where(Beds.IsNapping).ToList();
        var cradles = library.All.Where(a => AssetCatalogue.CategoryOf(a) == "BEDS").ToList();
        // At least three napping beds are needed for the placements below, and the BEDS category
        // must hold more assets than napping beds; equal counts are read as the rule turning
        // nothing away.
        if (napping.Count < 3 || cradles.Count == napping.Count)
            return Say($"    FLOOR: {napping.Count} napping beds of {cradles.Count}: the library has no bed to nap in, or none the rule turns away");
        // Whatever the napping rule is, no asset whose id mentions a cradle or bedding may pass
        // it.
        if (napping.Any(b => b.Id.Contains("cradle", StringComparison.OrdinalIgnoreCase)
                             || b.Id.Contains("bedding", StringComparison.OrdinalIgnoreCase)))
            return Say("    a cradle or a stall's bedding is a bed to nap in");
        // The exclusion is only exercised if such a cradle or bedding actually sits in the BEDS
        // category.
        if (!cradles.Any(b => b.Id.Contains("cradle", StringComparison.OrdinalIgnoreCase)
                              || b.Id.Contains("bedding", StringComparison.OrdinalIgnoreCase)))
            return Say("    FLOOR: the library has no cradle or straw bedding to be turned away");

        // With at least three napping beds, angled is always the second one and differs from bed.
        AssetBlueprint bed = napping[0], angled = napping.Count > 1 ? napping[1] : bed;
        Vector3 stood = new(100f, 50f, 100f);
        const float reachUnits = 2.4f;
        Func<string, AssetBlueprint?> find = library.Find;
        // offsetVox is 0.8 of the reach in voxels, so the placements below sit at 0.9 reach
        // (angled, yaw 2), 0.4 reach (yaw 1), 2.4 reach (outside) and one raised by 1.5 units. A
        // gravestone and a non-napping cradle are placed almost on the standing point.
        float offsetVox = WorldScale.ToVoxels(reachUnits) * 0.8f;
        (string Id, Vector3 At, bool Sleeping, int UnitYaw)[] entries =
        {
            Placed(angled.Id, stood + new Vector3(WorldScale.ToVoxels(reachUnits) * 0.9f, 0f, 0f), 2),
            Placed(bed.Id, stood + new Vector3(0f, 0f, offsetVox * 0.5f), 1),
            Placed(bed.Id, stood + new Vector3(0f, 0f, offsetVox * 3f), 0),
            Placed(bed.Id, stood + new Vector3(1f, WorldScale.ToVoxels(1.5f), 0f), 0),
            Placed("gravestone_large", stood + new Vector3(0.1f, 0f, 0.1f), 0),
            Placed(cradles.First(b => !Beds.IsNapping(b)).Id, stood + new Vector3(0.2f, 0f, 0.2f), 0),
        };
        // The 0.4-reach bed must win even though the gravestone and cradle are closer, because
        // neither is a napping bed. Def, Yaw and Cell must all be that entry's own id, turn and
        // exact placed position.
        var delta = Beds.Nearest(entries, stood, find, reachUnits);
        if (delta == null || delta.Value.Def != bed.Id || delta.Value.Yaw != 1
            || delta.Value.Cell != stood + new Vector3(0f, 0f, offsetVox * 0.5f))
            return Say($"    the nearest bed was {delta}");
        // A standing point 5000 voxels from every entry must find nothing.
        if (Beds.Nearest(entries, stood + new Vector3(5000f, 0f, 0f), find, reachUnits) != null)
            return Say("    a bed was found 5000 voxels off");
        // One bed just past the reach: found with the margin, not without it.
        var widened = Beds.Nearest(new[] { Placed(bed.Id, stood + new Vector3(WorldScale.ToVoxels(reachUnits + 1f), 0f, 0f), 0) },
            stood, find, reachUnits + 1.5f);
        // The same lone bed, one unit past the 2.4 reach, is searched with a reach of 3.9 above
        // and 2.4 here; only the wider one may find it.
        var plain = Beds.Nearest(new[] { Placed(bed.Id, stood + new Vector3(WorldScale.ToVoxels(reachUnits + 1f), 0f, 0f), 0) },
            stood, find, reachUnits);
        return widened != null && plain == null || Say("    the margin does not widen the reach");
    }

    // ---- lessons -----------------------------------------------------------------

    public static bool StoryStepsTeachGearOnce()
    {
        // A chest piece with a single copper cell is the smallest armour the wear-rung rule can
        // rate, and it is expected to sit on rung 2.
        ItemDefinition set = ItemDefinition.NewArmour(EquipSlot.Chest);
        set.ArmourForge = new ArmourBlueprint { Kind = ArmourPieceKind.Chest };
        set.ArmourForge.Cells.Add(new ArmourCellData { X = 0, Y = 0, Z = 0, Material = ForgeMaterial.Copper });
        int rung = Gear.WearRung([set]);
        if (rung != 2)
            return Say($"    FLOOR: a copper piece is worn on rung {rung}, not 2");
        Func<IEnumerable<ItemDefinition>> withCopper = () => [set];
        // withNothing hands Teach one null item rather than an empty list, so Teach must cope with
        // a null entry.
        Func<IEnumerable<ItemDefinition>> withNothing = () => [null!];

        Player asker = new Player();
        if (asker.Level != 1 || asker.Attributes.Unspent != 0)
            return Say($"    FLOOR: a new captain is level {asker.Level} with {asker.Attributes.Unspent} points");
        // A new level-1 player asking the armorer must reach level 2 with exactly the points for
        // reaching 2, reported as one line.
        List<string> lines = StoryGoods.Teach(asker, StoryKind.Step, "see_the_armorer", withNothing);
        if (asker.Level != 2 || asker.Attributes.Unspent != PlayerAttributes.PointsForReaching(2) || lines.Count != 1)
            return Say($"    the asking brought the captain to level {asker.Level} with {asker.Attributes.Unspent} points");
        // Repeating the step must not grant a second level.
        StoryGoods.Teach(asker, StoryKind.Step, "see_the_armorer", withNothing);
        if (asker.Level != 2)
            return Say("    the first level was granted twice");

        // After three GrantLevel calls this player is past level 1, and the same step must leave
        // the level unchanged.
        Player seasoned = new Player();
        seasoned.GrantLevel();
        seasoned.GrantLevel();
        seasoned.GrantLevel();
        int level = seasoned.Level;
        StoryGoods.Teach(seasoned, StoryKind.Step, "see_the_armorer", withNothing);
        if (seasoned.Level != level)
            return Say("    a captain past the first level was given another");

        // Wear and wield are taught separately: leather gives wear rung 1 but no wield rung.
        if (StoryGoods.Teach(asker, StoryKind.Step, "learn_to_wear_leather", withNothing).Count != 1
            || !GearTier.Knows(asker, GearUse.Wear, 1) || GearTier.Knows(asker, GearUse.Wield, 1))
            return Say("    wear leather was not taught alone");
        if (StoryGoods.Teach(asker, StoryKind.Step, "learn_to_wield_stone", withNothing).Count != 1
            || !GearTier.Knows(asker, GearUse.Wield, 1))
            return Say("    wield stone was not taught");
        // Once a lesson is known, teaching it again returns no lines.
        if (StoryGoods.Teach(asker, StoryKind.Step, "learn_to_wear_leather", withNothing).Count != 0
            || StoryGoods.Teach(asker, StoryKind.Step, "learn_to_wield_stone", withNothing).Count != 0)
            return Say("    a lesson known was taught again");

        // Taught rungs follow the gear supplied. With only a null item nothing is taught; with the
        // copper chest (rung 2), wear rungs 1 and 2 are both taught, two lines, and rung 3 is not.
        Player clothier = new Player();
        if (StoryGoods.Teach(clothier, StoryKind.Step, "bring_the_armorer_the_cloth", withNothing).Count != 0)
            return Say("    the linen and felt set (the free stuff) taught a rung");
        List<string> taught = StoryGoods.Teach(clothier, StoryKind.Step, "bring_the_armorer_the_cloth", withCopper);
        if (taught.Count != 2 || !GearTier.Knows(clothier, GearUse.Wear, 1) || !GearTier.Knows(clothier, GearUse.Wear, 2)
            || GearTier.Knows(clothier, GearUse.Wear, 3))
            return Say($"    the cloth taught {taught.Count} rungs, wear 1 {GearTier.Knows(clothier, GearUse.Wear, 1)} wear 2 {GearTier.Knows(clothier, GearUse.Wear, 2)}");

        // Only StoryKind.Step teaches; the same four objectives under Start, Give or Finish must
        // return no lines even with copper held.
        Player bystander = new Player();
        foreach (StoryKind kind in new[] { StoryKind.Start, StoryKind.Give, StoryKind.Finish })
        {
            foreach (string step in new[] { "see_the_armorer", "learn_to_wear_leather", "learn_to_wield_stone", "bring_the_armorer_the_cloth" })
            {
                if (StoryGoods.Teach(bystander, kind, step, withCopper).Count != 0)
                    return Say($"    a {kind} of {step} taught");
            }
        }
        // An objective with no lesson leaves a fresh player at level 1 and without wear rung 1.
        return StoryGoods.Teach(bystander, StoryKind.Step, "loot_the_chest", withCopper).Count == 0 && bystander.Level == 1
            && !bystander.KnowsTraining(GearTier.LearnId(GearUse.Wear, 1))
            || Say("    a step that teaches nothing taught");
    }

    public static bool FinishedQuestsAreCaughtUp()
    {
        Func<IEnumerable<ItemDefinition>> withNothing = () => [null!];

        // Both quests are restored as finished and paid (step -1), which should replay everything
        // they teach: level 2 plus wear and wield rung 1.
        QuestKeeper finished = new QuestKeeper();
        finished.RestoreFrom([
            new SavedQuest { Id = "a_full_set_of_gear", Step = -1, Paid = true },
            new SavedQuest { Id = "leather_and_stone", Step = -1, Paid = true }]);
        Player finisher = new Player();
        int lines = StoryGoods.CatchUp(finisher, finished, withNothing, null, null).Count;
        bool caughtUp = finisher.Level == 2 && GearTier.Knows(finisher, GearUse.Wear, 1) && GearTier.Knows(finisher, GearUse.Wield, 1);

        // With the second quest restored part way (step 2), catch-up is expected to grant the
        // leather lesson but not the stone one.
        QuestKeeper midway = new QuestKeeper();
        midway.RestoreFrom([
            new SavedQuest { Id = "a_full_set_of_gear", Step = -1, Paid = true },
            new SavedQuest { Id = "leather_and_stone", Step = 2 }]);
        Player halfway = new Player();
        StoryGoods.CatchUp(halfway, midway, withNothing, null, null);
        bool leatherOnly = GearTier.Knows(halfway, GearUse.Wear, 1) && !GearTier.Knows(halfway, GearUse.Wield, 1);

        // A quest with no lessons must produce no lines and leave the player at level 1.
        QuestKeeper newcomer = new QuestKeeper();
        newcomer.RestoreFrom([new SavedQuest { Id = "shipwrecked", Step = 2 }]);
        Player stranger = new Player();
        bool untouched = StoryGoods.CatchUp(stranger, newcomer, withNothing, null, null).Count == 0 && stranger.Level == 1;

        return lines > 0 && caughtUp && leatherOnly && untouched
            || Say($"    finished: {lines} lines, level {finisher.Level}, wear {GearTier.Knows(finisher, GearUse.Wear, 1)}, wield {GearTier.Knows(finisher, GearUse.Wield, 1)}; midway leather only {leatherOnly}; newcomer untouched {untouched}");
    }

    public static bool StorySpawnsAreTheirSteps()
    {
        // Only the two steps set a spawn, each under its own kind: the same objective under any
        // other kind, and any other objective under any kind, sets none.
        var bad = new List<string>();
        // Each of the two spawning objectives must name its own spawn kind, not just any kind.
        if (StoryGoods.SpawnKindFor(StoryKind.Step, "sleep_in_the_big_bed") != SpawnKind.Wren)
            bad.Add($"SLEEP done sets {StoryGoods.SpawnKindFor(StoryKind.Step, "sleep_in_the_big_bed")}");
        if (StoryGoods.SpawnKindFor(StoryKind.Give, "report_the_incident") != SpawnKind.Wagon)
            bad.Add($"REPORT THE INCIDENT given sets {StoryGoods.SpawnKindFor(StoryKind.Give, "report_the_incident")}");
        // Every StoryKind value is crossed with spawning and non-spawning objectives, so a spawn
        // leaking to another kind is caught too.
        foreach (StoryKind kind in Enum.GetValues<StoryKind>())
        {
            foreach (string step in new[] { "sleep_in_the_big_bed", "report_the_incident", "see_the_armorer", "learn_to_wear_leather", "loot_the_chest" })
            {
                bool sets = (kind, step) is (StoryKind.Step, "sleep_in_the_big_bed") or (StoryKind.Give, "report_the_incident");
                if (!sets && StoryGoods.SpawnKindFor(kind, step) is { } spawn)
                    bad.Add($"a {kind} of {step} sets {spawn}");
            }
        }
        // Every mismatch is printed before the result, not only the first.
        foreach (string line in bad) Console.WriteLine("    " + line);
        return bad.Count == 0;
    }

    // ---- salvage -----------------------------------------------------------------

    public static bool SalvagePanelMatchesTheRule()
    {
        // The panel is compared with the rule at several forging levels from 0 to 99, and each
        // pass uses a fresh smith.
        foreach (int forging in new[] { 0, 30, 50, 75, 99 })
        {
            Player smith = Smith(forging, Array.Empty<string>());
            ItemDefinition probe = ItemDefinition.NewWeapon(Archetype.Sword);
            probe.Id = "panel_probe";
            probe.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            (ForgeMaterial Material, int Count)[] layers =
            {
                (ForgeMaterial.Iron, 14),
                (ForgeMaterial.Copper, 7),
                (ForgeMaterial.Wood, 5),
                (ForgeMaterial.Steel, 1),
                (ForgeMaterial.Stone, 1),
            };
            // Each material gets its own row of cells: 14 iron, 7 copper, 5 wood, 1 steel and 1
            // stone, 28 cells in all.
            int row = 0;
            foreach (var (material, count) in layers)
            {
                for (int x = 0; x < count; x++)
                    probe.Forge.Cells.Add(new ForgeCellData { X = x, Y = row, Material = material });
                row++;
            }
            // The probe is placed in inventory slot 4, so the panel reads it from the smith's
            // inventory.
            smith.Inventory.Place(4, probe);

            // The screen's rows must match Salvage.Rows entry for entry and in the same order.
            List<Salvage.Row> shown = SalvageScreen.ReturnRows(smith, probe);
            List<Salvage.Row> rule = Salvage.Rows(probe, forging);
            if (!shown.SequenceEqual(rule))
                return Say($"    Forging {forging}: the panel shows {string.Join(", ", shown)}, the rule {string.Join(", ", rule)}");
            // With integer halving, a one-block material has Cost / 2 of 0, so it must return
            // nothing.
            if (shown.Any(r => r.Back > r.Cost / 2 || r.Back >= r.Cost))
                return Say($"    Forging {forging}: a material comes back as more than half its bill ({string.Join(", ", shown)})");
            // One row per material is expected; steel, used once, must show a cost of 1 and
            // nothing back.
            if (shown.Count != layers.Length
                || shown.FirstOrDefault(r => r.Material == ForgeMaterial.Steel) is not { Cost: 1, Back: 0 })
                return Say($"    Forging {forging}: the one-block steel is not listed as a bill of one and nothing back ({string.Join(", ", shown)})");

            // Material counts are snapshotted across every ForgeMaterial before and after Break,
            // so each material's gain can be checked against its row.
            Dictionary<ForgeMaterial, int> before = Enum.GetValues<ForgeMaterial>().ToDictionary(m => m, smith.MaterialCount);
            (int kept, int rest) = Salvage.Break(smith, probe);
            Dictionary<ForgeMaterial, int> after = Enum.GetValues<ForgeMaterial>().ToDictionary(m => m, smith.MaterialCount);
            // Both kept and rest count as paid; their sum and each material's actual gain must
            // equal what the panel promised.
            if (kept + rest != shown.Sum(r => r.Back)
                || shown.Any(r => after[r.Material] - before[r.Material] != r.Back))
                return Say($"    Forging {forging}: the hold paid {kept + rest}, the panel promised {shown.Sum(r => r.Back)}");
        }
        // The headline wording is checked for divisors 2, 4 and 1, and the current tuning must use
        // 2 blocks per block, which reads as half.
        return SalvageScreen.RateHeadline(2) == "HALF OF WHAT IT COST COMES BACK"
               && SalvageScreen.RateHeadline(4) == "ONE IN 4 OF WHAT IT COST COMES BACK"
               && SalvageScreen.RateHeadline(1) == "ALL OF WHAT IT COST COMES BACK"
               && CombatTuning.Current.SalvageBlocksPerBlock == 2
            || Say($"    the rate box says '{SalvageScreen.RateHeadline(CombatTuning.Current.SalvageBlocksPerBlock)}' at a divisor of {CombatTuning.Current.SalvageBlocksPerBlock} (the shipped file must say 2)");
    }
}
