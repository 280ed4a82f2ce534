/*
 * Runs the river-bound world tools on seed 4242 round the river at 2176,256 and checks what they
 * print and write. Counts that vary are matched by regular expressions that demand digits, or
 * nonzero digits where something must be present. The height dump is read back twice: compared
 * with itself it must report parity, and a copy with one cell raised must report exactly that
 * cell. The chunk hash, mouth census, valley sweep, map timing and column shot are each held to
 * their report line and to the files they write.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Belnozo.Tests;

/// <summary>World tools of Program.cs that wait on the whole river network of seed 4242 before they
/// read the ground, each run as a shell runs it, on a small square (the river at 2176,256 is the
/// one the probe kit's "river" place finds).</summary>
public class ToolsRiversTests
{
    [Fact]
    public void RiverStatsCountsTheRiverItStandsOn()
    {
        // A radius of 64 sampled every 4 voxels gives 2*64/4 + 1 = 33 samples a side, which is
        // both the printed grid and the PNG size.
        var run = ToolRun.Run("--riverstats", "4242", "2176", "256", "64", "4", "rs.png", "--network");
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("riverstats: seed 4242, centre (2176,256), radius 64, every 4 voxels: 33x33 samples", run.Output);
        // The fresh water the place finder stood on is a river: it shows in the share and in the
        // drawn network's courses.
        Assert.Matches(new Regex(@"river (?!0\.00%)\d+\.\d\d%"), run.Output);
        // [1-9]\d* demands at least one segment and at least one course.
        Assert.Matches(new Regex(@"the network: [1-9]\d* segment\(s\) of [1-9]\d* course\(s\)"), run.Output);
        Assert.Equal((33, 33), ToolRun.PngSize(run.File("rs.png")));
    }

    [Fact]
    public void ReliefDrawsTheGroundRoundThePoint()
    {
        // A half-width of 64 at one pixel every 8 blocks gives 2*64/8 + 1 = 17 pixels a side.
        var run = ToolRun.Run("--relief", "4242", "2176", "256", "64", "8", "relief.png");
        Assert.True(run.Code == 0, run.Output);
        Assert.Matches(new Regex(@"relief: seed 4242, Terraced, centre \(2176,256\), half 64, one pixel every 8 blocks; natural ground \d+\.\.\d+, sea level 92"), run.Output);
        Assert.Equal((17, 17), ToolRun.PngSize(run.File("relief.png")));
    }

    [Fact]
    public void HeightDumpIsReadBackCellForCell()
    {
        var run = ToolRun.Run("--heightdump", "4242", "hd.txt");
        Assert.True(run.Code == 0, run.Output);
        // The 28672 cells are spread over 7 places, 4096 a place.
        Assert.Contains("heightdump: seed 4242, 28672 cells round 7 place(s)", run.Output);
        string dump = run.File("hd.txt");
        string[] lines = File.ReadAllLines(dump);
        // Each place in the dump opens with a header line naming it and its point.
        Assert.Contains("place river 2176 256", lines);

        // The dump agrees with itself; one cell raised is found, in its place and row.
        var same = ToolRun.Run("--heightdiff", dump, dump);
        Assert.True(same.Code == 0, same.Output);
        Assert.Contains("heightdiff: 28672 cells, 0 differ - parity", same.Output);
        // The edited line is three lines past the header, and the diff below calls it row 2, so
        // row 0 is the line right after the header.
        int first = Array.IndexOf(lines, "place river 2176 256") + 3;
        string[] cells = lines[first].Split(' ');
        // Cell 5 of that row is raised by one; nothing else in the copy changes.
        cells[5] = (int.Parse(cells[5]) + 1).ToString();
        lines[first] = string.Join(' ', cells);
        string changed = run.File("hd_changed.txt");
        File.WriteAllLines(changed, lines);
        var differ = ToolRun.Run("--heightdiff", dump, changed);
        // A difference exits with code 1, and the report names the place, the cell and the row.
        Assert.True(differ.Code == 1, differ.Output);
        Assert.Contains("place river 2176 256: cell 5 of its row 2:", differ.Output);
        Assert.Contains("heightdiff: 28672 cells, 1 differ", differ.Output);
    }

    [Fact]
    public void ChunkHashHashesTheChunksRoundTheRiver()
    {
        var run = ToolRun.Run("--chunkhash", "4242", "river", "1");
        Assert.True(run.Code == 0, run.Output);
        // Chunk 68,8 is the river point 2176,256 divided by 32. The hash must be sixteen lowercase
        // hex digits over a nonzero number of chunks.
        Assert.Matches(new Regex(@"chunkhash: seed 4242 river, 1x1 columns round chunk 68,8, [1-9]\d* chunks: [0-9a-f]{16}"), run.Output);
    }

    [Fact]
    public void MouthsWritesItsCensusOfTheSeaBoundEnds()
    {
        var run = ToolRun.Run("--mouths", "4242", "2048", "mouths.csv");
        Assert.True(run.Code == 0, run.Output);
        Assert.Matches(new Regex(@"Seed 4242: network ready in \d+ ms; \d+ ocean mouths, \d+ lagoon straits and \d+ rivers into a lagoon drawn inside \|x\|,\|z\| <= 2048"), run.Output);
        // Only the CSV's header line is checked; the rows depend on the network.
        Assert.StartsWith("kind,id,endX,endZ,startX,startZ,", File.ReadLines(run.File("mouths.csv")).First());
    }

    [Fact]
    public void ValleyReadsTheReachesOfItsBox()
    {
        var run = ToolRun.Run("--valley", "4242", "2048", "--top", "3");
        Assert.True(run.Code == 0, run.Output);
        // The box of +/-2,048 voxels is printed with a thousands separator.
        Assert.Matches(new Regex(@"=== river valleys, seed 4242, box \+/-2,048 voxels: \d+ reaches read \(\d+ left out as coast strip or mountain\), network \d+ ms, sweep \d+ ms ==="), run.Output);
        Assert.Contains("-- THE WATER'S OWN STEPS --", run.Output);
    }

    [Fact]
    public void MapTimeTimesTheNetworkAndEverySurvey()
    {
        var run = ToolRun.Run("--maptime", "4242", "0", "0");
        Assert.True(run.Code == 0, run.Output);
        Assert.Matches(new Regex(@"river network: \d+ ms"), run.Output);
        // Each of the five surveys, from the cold one to the drag back, must report its time and
        // allocation; Regex.Escape keeps the survey names literal.
        foreach (string survey in new[] { "cold", "same again", "drag 4096 east", "drag 4096 more", "drag back" })
            Assert.Matches(new Regex(Regex.Escape(survey) + @": \d+ ms, \d+ MB allocated"), run.Output);
    }

    [Fact]
    public void ShotDrawsTheColumnsRoundThePoint()
    {
        // A radius of 16 at one pixel a column gives 2*16 + 1 = 33 pixels a side.
        var run = ToolRun.Run("--shot", "4242", "0", "0", "16", "1", "shot.png");
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("shot: seed 4242, Terraced, centre (0,0), radius 16, 1 px a column,", run.Output);
        Assert.Equal((33, 33), ToolRun.PngSize(run.File("shot.png")));
    }
}
