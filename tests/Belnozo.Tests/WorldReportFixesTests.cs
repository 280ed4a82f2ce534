using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Core;
using Belnozo.World;
using Belnozo.World.Farlands;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The world reports and probes, each called as Program.cs calls it for its
/// flag, in this process so that one seed's river network is built once for all of them; what a
/// report prints is read from the console. They share the console, so they run with the
/// in-process suites, one at a time.</summary>
[Collection(nameof(SelfTestRun))]
public class WorldReportFixesTests
{
    // --plot 4242 -448 -3904 12: the lake --worldprint names for seed 4242 lies under the centre.
    [Fact]
    public void PlotCountsTheLakeAsALake()
    {
        string plot = Printed(() => WorldReport.Plot(4242, -448, -3904, 12));
        var counts = Regex.Match(plot, @"river (\d+), lake (\d+),");
        Assert.True(counts.Success, plot);
        Assert.True(int.Parse(counts.Groups[2].Value) > 0, plot);
        Assert.Contains('o', Rows(plot).Select(r => r.Line).Aggregate("", string.Concat));
    }

    // --plot seed x z scale: one row every scale blocks, the same number of rows at any scale.
    [Fact]
    public void PlotRowsStepByTheScale()
    {
        var rows = Rows(Printed(() => WorldReport.Plot(4242, -448, -3904, 12)));
        Assert.Equal(41, rows.Count);
        Assert.All(rows.Zip(rows.Skip(1)), p => Assert.Equal(12, p.Second.Z - p.First.Z));
        Assert.Equal(-3904, rows[20].Z);
    }

    // --rings 4242 1: the biome snap hands part of the band to the ring inside it.
    [Fact]
    public void RingsSnapMovesPartOfTheBand()
    {
        try
        {
            string rings = Printed(() => WorldReport.Rings(4242, 1));
            var share = Regex.Match(rings, @"(\d+\.\d)% are handed to another ring by the biome snap");
            Assert.True(share.Success, rings);
            Assert.True(double.Parse(share.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 0, rings);
        }
        finally
        {
            WorldRings.BiomeAt = null;
        }
    }

    // --farlandsarena seed n=16 nofix=1: without its ground probe the finder sets arenas into the
    // ground the probed finder keeps clear of, so the two runs differ.
    [Fact]
    public void ArenaWithoutTheGroundProbeIsTheOldSearch()
    {
        string probed = Verdict(Printed(() => FarlandsArenaProbe.Run(["--farlandsarena", "4242", "n=16"])));
        string byEye = Verdict(Printed(() => FarlandsArenaProbe.Run(["--farlandsarena", "4242", "n=16", "nofix=1"])));
        Assert.NotEqual(probed, byEye);
        var faults = Regex.Match(byEye, @"TOUCHES ground in (\d+), has ground OVER it in (\d+), ground in the boss's CORRIDOR in (\d+)");
        Assert.True(faults.Success, byEye);
        Assert.True(faults.Groups.Values.Skip(1).Sum(g => int.Parse(g.Value)) > 0, byEye);

        // The run's verdict with its timing and the fault's name left out.
        static string Verdict(string run) => Regex.Replace(run, @" WITHOUT the ground probe \(BossNoProbe\)| in \d+\.\d s", "");
    }

    // --renderprobe ends its run on Done: the hover lasts HoverSeconds and the run ends after it.
    [Fact]
    public void RenderProbeEndsAfterItsHover()
    {
        var start = new Vector3(0.5f, 100f, 0.5f);
        Assert.Equal(ProbePhase.Hover, RenderProbeScript.At(135, start, (x, z) => 90).Phase);
        Assert.Equal(ProbePhase.Done, RenderProbeScript.At(RenderProbeScript.TotalSeconds + 0.5, start, (x, z) => 90).Phase);
    }

    // --tunnels 777 2450 10500 1: the road source makes a feature for every cell the bore
    // crosses; the list holds the bore once.
    [Fact]
    public void TunnelsListEachBoreOnce()
    {
        string list = Printed(() => TunnelInspection.List(777, 2450, 10500, 1));
        var count = Regex.Match(list, @": (\d+) tunnel\(s\)");
        Assert.True(count.Success, list);
        var portals = list.Split('\n').Where(l => l.TrimStart().StartsWith('(')).ToList();
        Assert.NotEmpty(portals);
        Assert.Equal(portals.Count, int.Parse(count.Groups[1].Value));
        Assert.Equal(portals.Count, portals.Distinct().Count());
    }

    private static List<(int Z, string Line)> Rows(string plot) =>
        Regex.Matches(plot, @"^ *(-?\d+) ([.~o=#@]+)\r?$", RegexOptions.Multiline)
            .Select(m => (int.Parse(m.Groups[1].Value), m.Groups[2].Value)).ToList();

    private static string Printed(Action report)
    {
        var was = Console.Out;
        var into = new StringWriter();
        Console.SetOut(into);
        try
        {
            report();
        }
        finally
        {
            Console.SetOut(was);
        }
        return into.ToString();
    }

    private static string Printed(Func<int> tool) => Printed(() => { Assert.Equal(0, tool()); });
}
