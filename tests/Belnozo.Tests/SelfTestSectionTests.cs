using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>
/// Sections of `--selftest` whose suites are in the build (Program.cs, which runs them all, is not
/// yet): each returns the number of its checks that failed.
/// </summary>
public class SelfTestSectionTests
{
    [Fact]
    public void UnstuckLiftsAWedgedBodyAndLeavesAClearOne()
    {
        Assert.Equal(0, UnstuckSelfTest.Run());
    }

    [Fact]
    public void StackDragMergesOntoTheSameThingEverywhere()
    {
        Assert.Equal(0, StackDragSelfTest.Run());
    }
}
