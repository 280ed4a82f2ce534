using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>
/// The `--selftest` suites of the mobs' and players' abilities that pass whole run in this process
/// through the methods Program.cs calls at their gates: each returns the number of its checks that
/// failed.
/// </summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestAbilitiesTests
{
    [Fact]
    public void TheGenderRowMakesAWomanShownHeardAndSavedSo() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunGenderChecks));
}
