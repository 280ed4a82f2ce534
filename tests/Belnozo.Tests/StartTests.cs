using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The default start, as Program.Main begins it.</summary>
public class StartTests
{
    [Fact]
    public void ThisEditionStartsWithNoLibrary()
    {
        Assert.Null(OfficialStartup.Begin(null));
        Assert.Equal("NOT IN THIS EDITION", OfficialStartup.OffBecause);
    }
}
