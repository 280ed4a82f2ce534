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
}
