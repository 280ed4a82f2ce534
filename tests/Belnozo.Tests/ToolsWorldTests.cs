using System.Text.RegularExpressions;
using Xunit;

namespace Belnozo.Tests;

/// <summary>World-generation report tools of Program.cs (jobs.md section 1, first group), each run
/// as a shell runs it, on small areas of one seed.</summary>
public class ToolsWorldTests
{
    [Theory]
    // One island at least stands in a 512-block square on the Farlands belt, and the census
    // counts the whole ring's cells.
    [InlineData(@"Farlands islands, seed 4242, square -?\d+,-256 to -?\d+,256: [1-9]\d* islands[\s\S]*[1-9][\d,]* planning cells in ring \d+ \(a cell is 1,024 voxels square\), [1-9]\d* islands", "--farlandsislands", "4242", "half=256", "census=1")]
    // The settlement of the planning cell that holds a village of seed 4242 is named, with the wall
    // verdict of its square.
    [InlineData(@"--findcastle: 1 settlement site\(s\) within 0 cells of \(-1513,1610\)\r?\n  \S.* at \(-?\d+,-?\d+\), radius [1-9]\d*, biome \w+: (WALLED|no wall)", "--findcastle", "4242", "-1513", "1610", "0")]
    public void PrintsItsReport(string line, params string[] args)
    {
        var run = ToolRun.Run(args);
        Assert.True(run.Code == 0, run.Output);
        Assert.Matches(new Regex(line), run.Output);
    }

    [Fact]
    public void VillageSitesDumpsEverySiteItCounts()
    {
        var run = ToolRun.Run("--villagesites", "4242", "none", "sites.txt");
        Assert.True(run.Code == 0, run.Output);
        var count = Regex.Match(run.Output, @"  sites (\d+)");
        Assert.True(count.Success, run.Output);
        var lines = File.ReadAllLines(run.File("sites.txt"));
        Assert.NotEmpty(lines);
        Assert.Equal(int.Parse(count.Groups[1].Value), lines.Length);
        Assert.All(lines, l => Assert.Matches(@"^-?\d+ -?\d+ \d+ \d+ \w+ \S+ \[.*\] \[.*\]$", l));
    }

    [Fact]
    public void WorldStartStreamsItsChunksAndEndsWhenTheirJobsDo()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var run = ToolRun.Run("--worldstart", "4242", "0", "-512", "4", "64");
        double seconds = clock.Elapsed.TotalSeconds;
        Assert.True(run.Code == 0, run.Output);
        Assert.Matches(@"READY \(CanGenerate first true\): \d+\.\d+ s", run.Output);
        var first = Regex.Match(run.Output, @"FIRST64 \(chunks generated\): (\d+\.\d+) s");
        Assert.True(first.Success, run.Output);
        Assert.Matches(@"\d+ Update\(\) calls total; pending jobs at exit \d+", run.Output);
        // The jobs still in flight at the count finish on their own: the report does not sit out
        // its four-minute wait for them.
        Assert.True(seconds < double.Parse(first.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) + 60,
            $"ran {seconds:F0} s\n{run.Output}");
    }
}
