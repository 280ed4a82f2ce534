using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>
/// The `--selftest` suites of the bosses' fights and their creatures, run in this process through
/// the methods Program.cs calls at their gates: each returns the number of its checks that failed.
/// </summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestWorldBossTests
{
    [Fact]
    public void OnePlainCreaturesBlowOnAnotherLandsForNothing() =>
        Assert.Equal(0, SelfTestRun.Section(MobInfightSelfTest.Run));
}
