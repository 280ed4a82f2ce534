/*
 * Runs the world's terrain, sea floor, floating island, river current, day cycle and water-ray
 * self-test suites in process, each passing only when its section reports zero. The collection
 * keeps them from running alongside the other SelfTestRun classes.
 */
using Belnozo.Core;
using Belnozo.World;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The world's `--selftest` suites, run in process as Program.cs runs them at their gates.</summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestWorldTests
{
    [Fact]
    public void TheTerracesStepOnlyTheLandIntoLevelTreads() => Assert.Equal(0, SelfTestRun.Section(LandformSelfTest.Run));

    [Fact]
    public void TheSeaFloorLiesUnderTheWaterAndRepeats() => Assert.Equal(0, SelfTestRun.Section(SeaGroundSelfTest.Run));

    [Fact]
    public void FloatingIslandsHangOverTheirOwnGround() => Assert.Equal(0, SelfTestRun.Section(FloatingIslandSelfTest.Run));

    [Fact]
    public void RiverCurrentRunsAlongItsCourseAndPacksToItsWord() => Assert.Equal(0, SelfTestRun.Section(RiverCurrentSelfTest.Run));

    /// <summary>
    /// The day-cycle checks sit in PhysicsSelfTest, not in a world suite of their own.
    /// </summary>
    [Fact]
    public void TheSunCrossesTheSkyAndTheNightIsDarkButNeverBlack() => Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunDayCycleChecks));

    [Fact]
    public void WaterRaysStopAtSolidsAndOnlyAnOpenLanternLightsThem() => Assert.Equal(0, SelfTestRun.Section(WaterSelfTest.Run));
}
