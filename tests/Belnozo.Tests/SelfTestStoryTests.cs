using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>
/// The `--selftest` suites of the story's fights - PAYBACK's camp and arena, and the camp that
/// burns after it - run in this process through the methods Program.cs calls at their gates: each
/// returns the number of its checks that failed.
/// </summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestStoryTests
{
    [Fact]
    public void PaybacksCampIsArmedHeldAndRestoredByItsQuests() =>
        Assert.Equal(0, SelfTestRun.Section(PaybackSelfTest.Run));

    [Fact]
    public void TheHoldBurnsOnlyOnceThePaybackIsWon() =>
        Assert.Equal(0, SelfTestRun.Section(BurnedCampSelfTest.Run));
}
