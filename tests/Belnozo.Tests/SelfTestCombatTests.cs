/*
 * Runs the stack-drag self-test in process and expects Section to report zero.
 */
using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

[Collection(nameof(SelfTestRun))]
public class SelfTestCombatTests
{
    [Fact]
    public void DraggingAStackOntoItsLikePoursItInAndKeepsTheRest() =>
        Assert.Equal(0, SelfTestRun.Section(StackDragSelfTest.Run));
}
