using System.Text.RegularExpressions;
using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The wild points of interest as the world places them from content/pois, read through
/// the world reports of Program.cs as a shell runs them.</summary>
public class ToolsPoiTests
{
    [Fact]
    public void PoiReliefSamplesThePlacesTheWorldStands()
    {
        var run = ToolRun.Run("--poirelief", "1200", "42", "--top", "40");
        Assert.True(run.Code == 0, run.Output);
        var total = Regex.Match(run.Output, @"(\d+) POI\(s\) sampled across 1 seed\(s\) within 1200 of the origin\.");
        Assert.True(total.Success, run.Output);
        Assert.True(int.Parse(total.Groups[1].Value) > 0, run.Output);
        // Every place listed is a shipped wild place whose ground reaches into the square asked for.
        var rows = Regex.Matches(run.Output, @"seed 42: (\S+) at \((-?\d+),(-?\d+)\) - \d+ voxels of natural relief across a reach of (\d+), (\d+) building\(s\)");
        Assert.NotEmpty(rows);
        foreach (Match row in rows)
        {
            Assert.StartsWith("poi_", row.Groups[1].Value);
            int reach = int.Parse(row.Groups[4].Value);
            Assert.True(reach > 0, row.Value);
            Assert.True(Math.Abs(int.Parse(row.Groups[2].Value)) <= 1200 + reach && Math.Abs(int.Parse(row.Groups[3].Value)) <= 1200 + reach, row.Value);
        }
    }
}

/// <summary>The suites of the points of interest - the shipped great tree, the wild draw, the area
/// cleared card and the quest marks on the map - run in this process.</summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestPoiTests
{
    [Fact]
    public void GreatElderboughIsWalkedFurnishedAndDrawnWhole() => Assert.Equal(0, SelfTestRun.Section(PhysicsSelfTest.RunGreatBoughChecks));

    [Fact]
    public void PoiDrawMovesOnlyTheSitesAChangedPlaceWinsOrLoses() => Assert.Equal(0, SelfTestRun.Section(PoiChoiceSelfTest.Run));

    [Fact]
    public void AreaClearedCardListsThePayAndHoldsTheQuestBehindIt() => Assert.Equal(0, SelfTestRun.Section(AreaClearedCardSelfTest.Run));

    [Fact]
    public void MapMarksTheNextQuestStartOrTheObjectivesPlace() => Assert.Equal(0, SelfTestRun.Section(QuestMapMarksSelfTest.Run));
}
