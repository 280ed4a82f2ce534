using System.Text.RegularExpressions;
using Xunit;

namespace Belnozo.Tests;

/// <summary>World-generation reports of Program.cs (the second half of jobs.md section 1), run
/// through the binary as a shell runs them.</summary>
public class ToolsWorld2Tests
{
    [Theory]
    [InlineData(" lattice half 46016 step 64; M1's sea: 75 oceans", "--coastdiag", "4242", "0", "0", "256", "1")]
    public void ReportPrintsItsHeading(string said, params string[] args)
    {
        var run = ToolRun.Run(args);
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains(said, run.Output);
    }

    [Fact]
    public void OceanPlainMeasuresTheSeaItFinds()
    {
        var run = ToolRun.Run("--oceanplain", "4242", "3072");
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("ocean plain: seed 4242 (Terraced), within 3072 of the heart, every 64 voxels: 9409 samples", run.Output);
        // The depth bands rise to the whole of the sea at the deepest band that holds the floor.
        var bands = Regex.Matches(run.Output, @"depth up to\s+\d+:\s+([\d.]+)% of the sea").Select(m => double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        Assert.Equal(5, bands.Count);
        Assert.Equal(bands.OrderBy(b => b), bands);
        Assert.Matches(@"under the sea [\d.]+%; depth median \d+, p90 \d+, deepest \d+", run.Output);
    }

    [Theory]
    [InlineData(false, "--wall", "21", "7")]
    [InlineData(true, "--wall", "21", "7", "ruin")]
    public void WallDrawsItsFace(bool ruined, params string[] args)
    {
        var run = ToolRun.Run(args);
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("21 cells drawn with a gate at 7" + (ruined ? ", RUINED" : ";"), run.Output);
        // The face from the field: the rows between its heading and the plan's must show stone,
        // not only air.
        string face = run.Output[run.Output.IndexOf("the field side", StringComparison.Ordinal)..run.Output.IndexOf("a plan one course", StringComparison.Ordinal)];
        Assert.Contains(face.Split('\n').Skip(1), row => row.Length > 6 && row[6..].Any(c => c is '#' or '='));
    }

    [Fact]
    public void DraftersListsEveryOfficeTheTableCounts()
    {
        var run = ToolRun.Run("--drafters", "4242", "0", "list");
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("Seed 4242: the villages out to ring 0 (8000 voxels)", run.Output);
        var row = Regex.Match(run.Output, @"\n\s+0 \S+\s+(\d+)\s+(\d+)\s+");
        Assert.True(row.Success, run.Output);
        Assert.True(int.Parse(row.Groups[1].Value) > 0, run.Output);
        // 'list' names each village of the ring that has an office: as many as the table counts.
        Assert.Equal(int.Parse(row.Groups[2].Value), Regex.Matches(run.Output, "office village: ring 0 at").Count);
    }

    [Fact]
    public void DraftersCheckExitsOnAWrongOffice()
    {
        var run = ToolRun.Run("--drafters", "check");
        var summary = Regex.Match(run.Output, @"(\d+) of (\d+) layouts hold an office; (\d+) wrong\.");
        Assert.True(summary.Success, run.Output);
        // Exit 1 exactly when some layout's office breaks the rules.
        Assert.Equal(int.Parse(summary.Groups[3].Value) == 0 ? 0 : 1, run.Code);
        Assert.Equal(int.Parse(summary.Groups[3].Value), Regex.Matches(run.Output, "OFFICE WRONG").Count);
    }

    [Theory]
    [InlineData("--seabridgecensus needs at least one seed", "--seabridgecensus", "--cells", "2")]
    [InlineData("usage: Belnozo --drafters <seed>", "--drafters", "north")]
    public void ReportRefusesWithoutASeed(string said, params string[] args)
    {
        var run = ToolRun.Run(args);
        Assert.Equal(2, run.Code);
        Assert.Contains(said, run.Output);
    }
}
