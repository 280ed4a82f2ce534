using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The homesteads' `--selftest` suites, run in process as Program.cs runs them at their gates.</summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestHomesteadTests
{
    [Fact]
    public void TheEngineLaysAClaimedLandAsTheWorldIsMade() => Assert.Equal(0, SelfTestRun.Section(HomesteadSelfTest.RunEngine));
}
