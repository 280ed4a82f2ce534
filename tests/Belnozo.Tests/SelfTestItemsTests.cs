using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

[Collection(nameof(SelfTestRun))]
public class SelfTestItemsTests
{
    [Fact]
    public void WalkingOverThingsPicksThemUpAndAFullBagLosesNothing() =>
        Assert.Equal(0, SelfTestRun.Section(() => PhysicsSelfTest.RunPickupChecks() + PhysicsSelfTest.RunFullBagChecks()));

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
}
