/*
 * Runs the item-related `--selftest` sections in this process through SelfTestRun.Section, which
 * loads the tuning files once and runs sections one at a time; most tests just require zero failed
 * checks. Two tests look deeper: one writes a creature design to a temporary folder and loads it
 * through MobDatabase to see which loot lines survive, and one captures a private check method's
 * console output to find a single pass line.
 */
using System.Reflection;
using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

[Collection(nameof(SelfTestRun))]
public class SelfTestItemsTests
{
    /// <summary>
    /// The two suites' failure counts are added, so the test passes only if both return zero.
    /// </summary>
    [Fact]
    public void WalkingOverThingsPicksThemUpAndAFullBagLosesNothing() =>
        Assert.Equal(0, SelfTestRun.Section(() => PhysicsSelfTest.RunPickupChecks() + PhysicsSelfTest.RunFullBagChecks()));

    [Fact]
    public void AMerchantsCounterShowsArmourFromTheFrontAtTheStillTurn() =>
        Assert.Equal(0, SelfTestRun.Section(MerchantCounterSelfTest.Run));

    [Fact]
    public void AMerchantsHatNeverSwaysTheColourOfHisClothes() =>
        Assert.Equal(0, SelfTestRun.Section(MerchantLooksSelfTest.Run));

    [Fact]
    public void HotbarArmourIsHeldUpAndAPortalEquipKeepsEveryWeapon() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunHeldArmourChecks));

    [Fact]
    public void TheForgeKeepsItsShapesAndLootIsWhatTheGamemakerMade() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunForgeChecks));

    [Fact]
    public void EachRingSellsDropsAndTeachesOnlyWhatItHasEarned() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunRingChecks));

    [Fact]
    public void ResourcesAreGatheredWhereTheirRingPutsThem() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunResourceChecks));

    [Fact]
    public void AFullSetOfGearIsMadeFromTheLinenAndFeltItComesTo() =>
        Assert.Equal(0, SelfTestRun.Section(GearSelfTest.Run));

    [Fact]
    public void TheBagWindowShowsAndMovesEveryThing() =>
        Assert.Equal(0, SelfTestRun.Section(InventoryWindowSelfTest.Run));

    [Fact]
    public void SmithingSkillRaisesTheSmeltAndTheDiscount() =>
        Assert.Equal(0, SelfTestRun.Section(SmithingSkillSelfTest.Run));

    [Fact]
    public void ALoadedCreatureLosesOnlyTheOldGearLine()
    {
        // A fresh temporary folder holds only this one design, and the finally block deletes it
        // even when an assertion fails.
        string folder = Directory.CreateTempSubdirectory("belnozo_mobs_").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "old_wolf.json"), """
                { "Id": "old_wolf", "Loot": [
                  { "ItemId": "rolled", "Chance": 4, "CountMin": 1, "CountMax": 1 },
                  { "ItemId": "rolled", "Chance": 4, "CountMin": 1, "CountMax": 1, "Rarity": "Epic" },
                  { "ItemId": "material_feltblack", "Chance": 4, "CountMin": 1, "CountMax": 1 } ] }
                """);
            var mobs = new Belnozo.Items.MobDatabase(folder);
            mobs.Load();
            var loot = mobs.Find("old_wolf")!.Loot;
            // Of the three lines, the assertions expect the plain "rolled" line, the one with no
            // Rarity, to be dropped, so the Epic line moves to index 0 and the material line to
            // index 1.
            Assert.Equal(2, loot.Count);
            Assert.Equal(Belnozo.Items.Rarity.Epic, loot[0].Rarity);
            Assert.Equal("material_feltblack", loot[1].ItemId);
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>The Portal's set speed is checked on a sword swung in a hand that holds it.</summary>
    [Fact]
    public void APortalSpeedIsCheckedOnASwordInHand()
    {
        // The method is private and static, so reflection needs NonPublic | Static to find it.
        var run = typeof(PhysicsSelfTest).GetMethod("RunGamemakerNumberChecks", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Console output goes to a StringWriter so the printed lines can be searched; the finally
        // puts the old writer back even if the run throws.
        var was = Console.Out;
        var into = new StringWriter();
        Console.SetOut(into);
        // The returned failure count is ignored; only the one pass line below is checked.
        try { SelfTestRun.Section(() => (int)run.Invoke(null, null)!); }
        finally { Console.SetOut(was); }
        Assert.Contains("  pass  a speed the Gamemaker sets in the Portal", into.ToString());
    }
}
