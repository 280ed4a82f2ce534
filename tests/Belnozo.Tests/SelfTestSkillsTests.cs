using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>
/// The `--selftest` suites of the skills, the character and the people's looks, run in this
/// process through the methods Program.cs calls at their gates: each returns the number of its
/// checks that failed.
/// </summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestSkillsTests
{
    [Fact]
    public void TheGenderRowTurnsAFriendIntoAWomanAndSavesHer() =>
        Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunGenderChecks));
}
