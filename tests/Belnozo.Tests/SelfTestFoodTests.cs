/*
 * Runs five food, fishing, farming and smithing self-test sections in process, each passing only
 * when Section returns zero.
 */
using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>
/// The shared SelfTestRun collection keeps these from running in parallel with the other self-test
/// classes.
/// </summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestFoodTests
{
    [Fact]
    public void AnimalsLeaveRawMeatThatOnlyTheOvenMakesAMeal() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunFoodChecks));

    [Fact]
    public void FishingSkillGrowsWithEveryCatch() =>
        Assert.Equal(0, SelfTestRun.Section(FishingSkillSelfTest.Run));

    [Fact]
    public void CropsGrowOnTilledSoilAndAreHarvestedRipe() =>
        Assert.Equal(0, SelfTestRun.Section(FarmSelfTest.Run));

    [Fact]
    public void FarmingSkillGrowsWithEveryHarvest() =>
        Assert.Equal(0, SelfTestRun.Section(FarmingSkillSelfTest.Run));

    [Fact]
    public void SmeltingWaitsForTheSmithsLevel() =>
        Assert.Equal(0, SelfTestRun.Section(SmithingSkillSelfTest.Run));
}
