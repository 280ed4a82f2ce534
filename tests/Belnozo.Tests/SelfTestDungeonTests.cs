/*
 * Runs four dungeon self-test sections in process, each passing only when SelfTestRun.Section
 * returns zero. The shared SelfTestRun collection makes xUnit run them one after another with the
 * other self-test classes, never in parallel.
 */
using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The dungeon suites of `--selftest`, run in process as Program.cs runs them at their gates.</summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestDungeonTests
{
    [Fact]
    public void ADungeonsPitsGiveTheirRingsOreTheNearestFirstAndTheMineComesBackInFifteenMinutes() =>
        Assert.Equal(0, SelfTestRun.Section(DungeonPitSelfTest.Run));

    [Fact]
    public void TheEmberSpireStandsFourLevelsHighWithItsPacksOnTheirFloorsAndItsKeeperOnTheRoof() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunEmberSpireChecks));

    [Fact]
    public void AnEditedRoomIsSavedAsANewRoomAndANewDungeonStartsInTheNewestEntrance() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunRoomCopyChecks));

    [Fact]
    public void AFoeSpawnerOnTheBenchesPlacesAPackOfPeopleAndItsCardWalksTheirFamilyOnly() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunFoeSpawnerChecks));
}
