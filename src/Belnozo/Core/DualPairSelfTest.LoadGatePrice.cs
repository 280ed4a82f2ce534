using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Two weapons in one hand. A pair is one item, two blades: its lines are derived
/// from the halves'.
///
/// P6: on load the halves' lines are repaired against their drawing and the pair's
/// lines are derived again from the repaired halves. P7: the gear gate reads both
/// halves. P8: the ask is the two blades' sum and the buy-back half of it. A pair is
/// not a job's pattern and not salvageable, and every bench that lists what is
/// carried says the same thing.
/// </summary>
public static partial class DualPairSelfTest
{
    private static bool P6LoadTimeRules()
    {
        var failures = new System.Collections.Generic.List<string>();
        float right = Drawn(ForgeMaterial.Wood, StatKind.Damage);
        float left = Drawn(ForgeMaterial.Iron, StatKind.Damage);
        float rightSpeed = Drawn(ForgeMaterial.Wood, StatKind.AttackSpeed);
        var right2 = MicroSword("tamper_r", "Tamper Right", ForgeMaterial.Wood);
        var left2 = MicroSword("tamper_l", "Tamper Left", ForgeMaterial.Iron);
        // Tampered on the disk: the drawing holds a wood damage that is no geometry,
        // and the pair is derived from the tampered halves.
        right2.Stats[StatKind.Damage.ToString()] = 400f;
        right2.Resolve();
        var tampered = DualPairs.Make(right2, left2);
        // The pair's damage is the arithmetic mean of its halves, so staging is checked before the
        // save: a wrong value here means Make/Resolve failed, not the load.
        if (!Near(tampered.Stat(StatKind.Damage), (400f + left) * 0.5f))
            failures.Add("the tampered pair was not derived from its tampered half (the staging itself)");
        // ...the read hands the right half its reading, resolves the pair, and
        // refreshes the pair's lines off its repaired halves.
        var wearer = Wearer().Player;
        wearer.Inventory.Place(2, tampered);
        var file = TempFile("tamper");
        try
        {
            SaveSystem.Write(SaveSystem.Capture(wearer, 0, 0, 1, 1f, "tamper",
                System.Array.Empty<(ItemDefinition, Vector3)>()), file);
            var save = SaveSystem.Read(file);
            // Only the first inventory entry is looked at; the pair was the only item placed, so a
            // null here means it was lost or no longer reads as a pair.
            var inPack = save?.Inventory.FirstOrDefault()?.Pair;
            if (save == null || inPack == null)
                failures.Add("the tampered pair did not come back from the file");
            else
            {
                // The right half must come back at its drawn wood damage, not the 400 written into
                // it before the save.
                if (!Near(inPack.Right.Stat(StatKind.Damage), right))
                    failures.Add($"the right half kept the tampered {inPack.Right.Stat(StatKind.Damage):0.#} damage, its drawing says {right:0.##}");
                // The honest truth after the read: the mean of the two repaired blades.
                // Not the damage the pair was soaked under - the left half was soaked
                // as well, and must be measured against its own geometry, not kept.
                float truth = (right + left) * 0.5f;
                // Reads the pair's own line, not a half's: a read that repairs the blades but
                // keeps the pair's stored lines would still carry the tampered 400 here.
                float soaked = save.Inventory[0].Stat(StatKind.Damage);
                if (!Near(soaked, truth))
                    failures.Add($"the pair's damage is {soaked:0.##} after the read, its repaired blades' mean is {truth:0.##} - the tampered half's is still in it");
            }
        }
        finally { System.IO.File.Delete(file); }
        // RefreshDrawn on a pair: a pair has no drawing, but its blades do, and the
        // pair's lines follow its refreshed blades.
        var right3 = MicroSword("refresh_r", "Refresh Right", ForgeMaterial.Wood);
        var left3 = MicroSword("refresh_l", "Refresh Left", ForgeMaterial.Wood);
        var dagger = DualPairs.Make(right3, left3);
        // The left blade is tampered only after Make, and the pair is resolved again, so the pair
        // starts off carrying the tampered value that RefreshDrawn must clear.
        left3.Stats[StatKind.Damage.ToString()] = 400f;
        dagger.Resolve();
        ItemDatabase.RefreshDrawn(dagger);
        // Both halves are wood, so after the refresh each half, and their mean, must equal the
        // drawn wood damage held in right.
        if (!Near(left3.Stat(StatKind.Damage), right))
            failures.Add($"RefreshDrawn(pair) left the left half's damage at {left3.Stat(StatKind.Damage):0.#}: a pair has no drawing, but its blades do");
        if (!Near(dagger.Stat(StatKind.Damage), right))
            failures.Add($"RefreshDrawn(pair) left the pair's damage at {dagger.Stat(StatKind.Damage):0.##}, not its refreshed blades' {right:0.##}");
        // A pair staged over a library blade takes the library's speed when the save
        // follows the library.
        string scratch = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnozo_pairlib_" + System.Guid.NewGuid().ToString("N"));
        try
        {
            var library = new ItemDatabase(scratch, seedDerived: false);
            var libraryRight = MicroSword("lib_dagger", "Library Dagger", ForgeMaterial.Wood);
            // The copy is taken before the library blade is pinned, so the staged half still
            // carries the drawn wood speed and FollowLibrary has something to change.
            var staged = libraryRight.Clone();
            libraryRight.Override(StatKind.AttackSpeed, 1f);
            library.Save(libraryRight);
            var rightLeft = MicroSword("other_dagger", "Other Dagger", ForgeMaterial.Iron);
            var pair = DualPairs.Make(staged, rightLeft);
            if (!staged.IsCopyOf(libraryRight)) failures.Add("the staged copy is not a copy of the library's blade (the staging itself)");
            // Attack speed combines as the harmonic mean of the halves, not the arithmetic one.
            if (!Near(pair.Stat(StatKind.AttackSpeed), Harmonic(rightSpeed, rightLeft.Stat(StatKind.AttackSpeed))))
                failures.Add("the staged pair did not start at its blades' pace (the staging itself)");
            var wearer3 = Wearer().Player;
            wearer3.Inventory.Place(6, pair);
            var followed = SaveSystem.FollowLibrary(
                SaveSystem.Capture(wearer3, 0, 0, 1, 1f, "follow", System.Array.Empty<(ItemDefinition, Vector3)>()), library);
            // followed counts the items brought in line with the library; zero means the pair's
            // half was never matched to its library blade.
            if (followed < 1 || !Near(staged.Stat(StatKind.AttackSpeed), 1f))
                failures.Add($"FollowLibrary left the paired copy at Attack Speed {staged.Stat(StatKind.AttackSpeed):0.###}, not the Gamemaker's pinned 1.0 ({followed} followed)");
            // The pair's speed must be derived again from the followed half, not just the half
            // changed in place.
            float truePace = Harmonic(1f, rightLeft.Stat(StatKind.AttackSpeed));
            if (!Near(pair.Stat(StatKind.AttackSpeed), truePace))
                failures.Add($"the pair's speed did not follow its half: {pair.Stat(StatKind.AttackSpeed):0.###}, the harmonic mean of the followed pace is {truePace:0.###}");
        }
        finally { try { System.IO.Directory.Delete(scratch, true); } catch (System.IO.IOException) { } }
        // ...and the resolution itself: the pair's lines follow its halves.
        var ra = MicroSword("resolve_r", "Resolve Right", ForgeMaterial.Wood);
        var la = MicroSword("resolve_l", "Resolve Left", ForgeMaterial.Iron);
        var kept = DualPairs.Make(ra, la);
        // Stats are written straight into the half, so nothing changes on the pair until Resolve
        // runs.
        ra.Stats[StatKind.AttackSpeed.ToString()] = 0.9f;
        ra.Stats[StatKind.Reach.ToString()] = 1.1f;
        kept.Resolve();
        float keptSpeed = Harmonic(0.9f, la.Stat(StatKind.AttackSpeed));
        if (!Near(kept.Stat(StatKind.AttackSpeed), keptSpeed))
            failures.Add($"the pair's speed did not follow its half: {kept.Stat(StatKind.AttackSpeed):0.###}, not {keptSpeed:0.###}");
        // Reach combines as the smaller of the two halves, unlike speed.
        if (!Near(kept.Stat(StatKind.Reach), System.MathF.Min(1.1f, la.Stat(StatKind.Reach))))
            failures.Add("the pair's reach did not follow its half");
        return Report(failures);
    }

    private static bool P7GearGate()
    {
        var failures = new System.Collections.Generic.List<string>();
        // The gate is switched on for this test only; the previous tuning is put back in finally
        // even if a check throws.
        var saved = CombatTuning.Swap(new CombatConfig { EquipTierGate = true });
        try
        {
            var iron = MicroSword("iron_dagger", "Iron Dagger", ForgeMaterial.Iron);
            var wood = MicroSword("wood_dagger", "Wood Dagger", ForgeMaterial.Wood);
            var copper = MicroSword("copper_dagger", "Copper Dagger", ForgeMaterial.Copper);
            var irondouble = DualPairs.Make(iron, wood);
            if (GearTier.Demands(wood) != null) failures.Add("a wooden dagger demands something");
            // Wood demands nothing and iron demands Wield 3, which sets the expected tier for
            // every pair below.
            if (GearTier.Demands(iron) != (GearUse.Wield, 3)) failures.Add($"an iron dagger demands {GearTier.Demands(iron)}, not Wield 3");
            if (GearTier.Demands(irondouble) != (GearUse.Wield, 3))
                failures.Add($"an iron dagger with a wooden one demands {GearTier.Demands(irondouble)?.ToString() ?? "nothing"}, not Wield 3");
            // A blade is demanded whichever hand it is in.
            if (GearTier.Demands(DualPairs.Make(wood, iron))?.Tier != 3) failures.Add("an iron dagger as the LEFT blade is not demanded");
            // The higher of the two, not the mean.
            if (GearTier.Demands(DualPairs.Make(copper, iron))?.Tier != 3)
                failures.Add("copper with iron does not demand the higher of the two (Wield 3)");
            if (GearTier.Demands(DualPairs.Make(wood, MicroSword("wood_two", "Wood Two", ForgeMaterial.Wood))) != null)
                failures.Add("a pair of wooden daggers demands something");
            // The bar.
            var wearer = Wearer().Player;
            Belnozo.Items.ItemDefinition? refused = null;
            // Records the last item refused; it is cleared before each use so an earlier refusal
            // is not counted.
            wearer.Refused += item => refused = item;
            wearer.Inventory.Place(Cell(0), irondouble);
            wearer.Inventory.Place(Cell(1), wood);
            wearer.UseHotbarSlot(0);
            if (refused == null || !ReferenceEquals(refused, irondouble))
                failures.Add("an untaught captain's UseHotbarSlot on the pair raised no Refused for it");
            if (wearer.Equipment.MainHand != null) failures.Add("an untaught captain wields a pair with an iron blade (" + wearer.Equipment.MainHand.Name + ")");
            refused = null;
            // The lone wooden half goes in the hand first, so the next refused use shows whether a
            // refusal empties the hand or leaves the old weapon.
            wearer.UseHotbarSlot(1);
            if (refused != null || !ReferenceEquals(wearer.Equipment.MainHand, wood))
                failures.Add("the wooden half alone was refused, or did not go in the hand");
            wearer.UseHotbarSlot(0);
            if (wearer.Equipment.MainHand != null) failures.Add("a refused pair left the previous weapon in the hand: the bar's refusal leaves the hand empty");
            // Teaching the tier the pair demands must lift the bar on the same hotbar slot.
            wearer.Learn(GearTier.LearnId(GearUse.Wield, 3));
            refused = null;
            wearer.UseHotbarSlot(0);
            if (refused != null || !ReferenceEquals(wearer.Equipment.MainHand, irondouble))
                failures.Add("a captain taught Wield 3 could not wield the pair");
            // The refusal is the iron blade's sentence, word for word.
            if (GearTier.Refusal(irondouble) != GearTier.Refusal(iron))
                failures.Add($"the pair's refusal reads '{GearTier.Refusal(irondouble)}', not the iron blade's '{GearTier.Refusal(iron)}'");
        }
        finally { CombatTuning.Swap(saved); }
        return Report(failures);
    }

    /// <summary>
    /// One pair per sale: the item with exactly two blades. Its ask is its blades' own,
    /// its buy-back half of that, and both halves leave in the same sale whether the
    /// pair was held or lay in a bag square.
    /// </summary>
    private static bool P8PriceAndBenches()
    {
        var failures = new System.Collections.Generic.List<string>();
        // The ask is the blades', and the buy-back is its half - here against the masters.
        var dear = MicroSword("dear_dagger", "Dear Dagger", ForgeMaterial.Wood); dear.Price = 100;
        var cheap = MicroSword("cheap_dagger", "Cheap Dagger", ForgeMaterial.Wood); cheap.Price = 40;
        var duo = DualPairs.Make(dear, cheap);
        if (TradeScreen.PriceOf(duo) != 140) failures.Add($"a pair of a 100c and a 40c blade asks {TradeScreen.PriceOf(duo)}c, not their sum 140c");
        // The buy-back is half the ask, 140 / 2 = 70 here.
        if (TradeScreen.BuybackOf(duo) != 70) failures.Add($"a pair of a 100c and a 40c blade is bought back at {TradeScreen.BuybackOf(duo)}c, not half their sum, 70c");
        // And two forged daggers, against their own prices.
        var iron = MicroSword("iron_dagger", "Iron Dagger", ForgeMaterial.Iron);
        var woodD = MicroSword("wood_dagger", "Wood Dagger", ForgeMaterial.Wood);
        var pair = DualPairs.Make(iron, woodD);
        int irons = TradeScreen.PriceOf(iron) + TradeScreen.PriceOf(woodD);
        if (TradeScreen.PriceOf(pair) != irons)
            failures.Add($"an iron and a wooden dagger ask {TradeScreen.PriceOf(pair)}c as a pair, {irons}c as two");
        // Matches a floor of one coin on the buy-back: with an ask of 1c, 1 / 2 is 0 and the
        // expected value is 1.
        if (TradeScreen.BuybackOf(pair) != System.Math.Max(1, irons / 2))
            failures.Add($"the pair's buy-back is {TradeScreen.BuybackOf(pair)}c, not half of {irons}c");
        if (!TradeScreen.Sellable(pair)) failures.Add("a merchant will not take a pair");

        // Both halves leave, in the hand and in the bag.
        foreach (bool twoHeld in new[] { false, true })
        {
            var (who, ground) = Wearer();
            // When held, both blades are wood so the pair passes the gate and can be put in the
            // hand; from the bag an iron blade is fine.
            var mainIron = MicroSword("sold_iron", "Sold Iron", twoHeld ? ForgeMaterial.Wood : ForgeMaterial.Iron);
            var off = MicroSword("sold_wood", "Sold Wood", ForgeMaterial.Wood);
            var sold = DualPairs.Make(off, mainIron);
            if (twoHeld) Hold(who, 2, sold); else who.Inventory.Place(7, sold);
            if (twoHeld && !ReferenceEquals(who.Equipment.MainHand, sold))
                failures.Add("the staging did not put the pair in the hand");
            else
            {
                int before = who.Coins;
                // The buy-back is read before the sale, while the pair is still carried.
                int wage = TradeScreen.BuybackOf(sold);
                // One item, one buy-back, whether it was sold from the hand or from
                // a bag square.
                int count = TradeScreen.Sell(who, sold, 1);
                string from = twoHeld ? "from the hand" : "from a bag square";
                if (count != 1) failures.Add($"a pair sold {from} sold {count}, not 1");
                if (who.Coins != before + wage) failures.Add($"a pair sold {from} paid {who.Coins - before}c, not its buy-back {wage}c");
                // HomesOf lists every place the item sits; it and the hand must be empty after the
                // sale.
                if (who.HomesOf(sold).Count != 0 || who.Equipment.MainHand != null)
                    failures.Add($"a pair sold {from} is still in [{string.Join(", ", who.HomesOf(sold))}], hand {who.Equipment.MainHand?.Name ?? "-"}");
                if (who.HomesOf(mainIron).Count != 0 || who.HomesOf(off).Count != 0)
                    failures.Add($"a pair sold {from} left a blade behind in the bag");
                // A sale from the hand must not push anything to the ground or to Stranded.
                if (ground.Count != 0 || who.Stranded.Count != 0)
                    failures.Add($"a pair sold {from} put something on the ground");
            }
        }

        // The salvage bench takes no pair.
        var capt = Wearer().Player;
        var plainSword = MicroSword("plain_forged", "Plain Forged", ForgeMaterial.Iron);
        var benchBlade = DualPairs.Make(MicroSword("bench_r", "Bench Right", ForgeMaterial.Wood),
                                        MicroSword("bench_l", "Bench Left", ForgeMaterial.Wood));
        capt.Inventory.Place(1, plainSword);
        Hold(capt, 0, benchBlade);
        if (Salvage.CanSalvage(benchBlade)) failures.Add("a pair can be salvaged");
        // A control: the plain forged dagger must pass, so a false above is about the pair and not
        // a broken CanSalvage.
        if (!Salvage.CanSalvage(plainSword)) failures.Add("the control is wrong: a forged dagger cannot be salvaged either");
        // The pair is held and the plain dagger is bagged, so the lists are checked across the
        // hand and the bag.
        var carriedBench = capt.CarriedAndWorn(Salvage.CanSalvage);
        if (carriedBench.Any(i => i.Pair != null) || !carriedBench.Contains(plainSword))
            failures.Add("the salvage bench's list holds a pair, or lost the forged dagger");

        // And every bench that lists what is carried says the same thing.
        var carriedForge = capt.CarriedAndWorn(i => i.Forge != null);
        var carriedArmour = capt.CarriedAndWorn(i => i.ArmourForge != null);
        if (carriedForge.Any(i => i.Pair != null) || !carriedForge.Contains(plainSword))
            failures.Add("the weapon forge's list of what the player carries offers a pair, or lost the forged dagger");
        if (carriedArmour.Any(i => i.Pair != null)) failures.Add("the armour forge's list offers a pair");
        string workDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bw_pair_assets_" + System.Guid.NewGuid().ToString("N"));
        var works = new AssetDatabase(workDir);
        // Every trade is tried, so no bench of any trade reads the pair as a pattern.
        foreach (JobTrade trade in System.Enum.GetValues<JobTrade>())
            if (TradeJobs.Read(benchBlade, works, trade) != null)
                failures.Add($"the craftsman's bench ({trade}) reads a pair as a job's pattern");
        if (TradeJobs.Read(plainSword, works, JobTrade.Weaponsmith) == null)
            failures.Add("the control is wrong: the craftsman's bench cannot read a forged dagger either");
        // The loops, read in the file: every list of what the player carries, and not
        // the salvage bench's inverse.
        string root = SourceRoot();
        string forgeCs = Code(System.IO.Path.Combine(root, "Core", "ForgeScreen.cs"));
        string salvageCs = Code(System.IO.Path.Combine(root, "Core", "SalvageScreen.cs"));
        string armourCs = Code(System.IO.Path.Combine(root, "Core", "ArmourForgeScreen.cs"));
        // These are checked as source text: if the screens' filters are reworded or moved, these
        // checks fail even when the behaviour holds, and the text must be updated with them.
        if (!forgeCs.Contains("CarriedAndWorn(i => i.Forge is not null)"))
            failures.Add("the weapon forge no longer lists what is carried by 'i.Forge is not null'");
        if (!forgeCs.Contains("Library.All.Where(i => i.Forge is not null)"))
            failures.Add("the weapon forge no longer lists its designs by 'i.Forge is not null'");
        if (!salvageCs.Contains("CarriedAndWorn(Salvage.CanSalvage)"))
            failures.Add("the salvage bench no longer lists what is carried by Salvage.CanSalvage");
        if (!armourCs.Contains("CarriedAndWorn(i => i.ArmourForge is not null)"))
            failures.Add("the armour forge no longer lists what is carried by 'i.ArmourForge is not null'");
        return Report(failures);
    }
}
