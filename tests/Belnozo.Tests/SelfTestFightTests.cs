using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>
/// The `--selftest` suites of the footsteps, the village's doors and banner, and the blows of the
/// fight, run in this process through the methods Program.cs calls at their gates: each returns
/// the number of its checks that failed.
/// </summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestFightTests
{
    [Fact]
    public void EveryStepIsHeardAsItsFootLands() =>
        Assert.Equal(0, SelfTestRun.Section(FootstepSelfTest.Run));

    [Fact]
    public void AVillageIsAnnouncedOnceOnEachArrival() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunVillageBannerChecks));

    [Fact]
    public void TownspeopleOpenShutAndWaitAtDoorsInTurn() =>
        Assert.Equal(0, SelfTestRun.Section(NpcDoorsSelfTest.Run));

    [Fact]
    public void TheAimEasesInAndOutAndTheSpearIsCarriedLevel() =>
        Assert.Equal(0, SelfTestRun.Section(SpearAimInSelfTest.Run));

    [Fact]
    public void AShortenedStringLoosesSoonerAndSofterFromItsMiddle() =>
        Assert.Equal(0, SelfTestRun.Section(BowStringSelfTest.Run));

    [Fact]
    public void TheSpearThrustsItsFourBlowTable() =>
        Assert.Equal(0, SelfTestRun.Section(SpearSetSelfTest.Run));

    [Fact]
    public void EverySetsBlowTableWindsUpBeforeItLands() =>
        Assert.Equal(0, SelfTestRun.Section(BlowTableSelfTest.Run));

    [Fact]
    public void AnAllFoursGaitTiltsTheBodyOnlyWhileItWalks() =>
        Assert.Equal(0, SelfTestRun.Section(AllFoursSelfTest.Run));

    [Fact]
    public void ASweepTouchesWhatItsArcCrosses() =>
        Assert.Equal(0, SelfTestRun.Section(WideSweepSelfTest.Run));

    [Fact]
    public void AFinisherHoldsTheSwingAndKicksTheCamera() =>
        Assert.Equal(0, SelfTestRun.Section(StrikeFeelSelfTest.Run));

    [Fact]
    public void OnlyACreatureWithAPairSwingsThePairsChain() =>
        Assert.Equal(0, SelfTestRun.Section(DualCreatureSelfTest.Run));

    [Fact]
    public void AWeaponPutAwayMovesOnceWhenTheHandReachesItsPlace() =>
        Assert.Equal(0, SelfTestRun.Section(SheathSelfTest.Run));
}
