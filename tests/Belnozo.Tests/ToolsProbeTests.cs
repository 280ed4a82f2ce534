/*
 * Runs the binary's timing, landscape-probe and map tools on seed 4242 and checks their printed
 * reports and picture sizes. Every expected fragment is an exact figure for that seed, such as 144
 * chunks, 3632 quads or a height sum, so these tests hold generation to give the same output for
 * the same seed. The nested classes group the probe kit and the map writers.
 */
using System.Buffers.Binary;
using Xunit;

namespace Belnozo.Tests;

/// <summary>Tools of Program.cs that time generation and streaming, draw the terrain and maps to PNG,
/// and the landscape probe kit, run through the binary as a shell runs them. The timing probes are
/// held to running and reporting, never to a time.</summary>
public class ToolsProbeTests
{
    [Theory]
    [InlineData("144 chunks hold blocks", "--columncost", "4242", "0", "0", "3", "1")]
    [InlineData("1 windows, 3632 quads", "--lodtile", "4242", "0", "0", "2")]
    [InlineData("600      600   32,900", "--farlandscost", "4242", "0,600", "n=1", "rounds=1")]
    public void TimingProbeRunsAndReports(string said, params string[] args)
    {
        // Only a successful exit and the fixed counts are checked, never a time.
        var run = ToolRun.Run(args);
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains(said, run.Output);
    }

    public class ProbeKit
    {
        [Theory]
        [InlineData("61.22%", "--farcensus", "4242", "1024", "256")]
        [InlineData("height min 102, p10 103, median 114, p90 126, max 131", "--terrainstats", "4242", "0", "0", "64", "16")]
        [InlineData("sum 30259026", "--heightbench", "4242", "1")]
        [InlineData("place plains at 0,0 median", "--chunkbench", "4242", "plains", "--reps", "1")]
        public void ProbeKitPrintsItsReport(string said, params string[] args)
        {
            var run = ToolRun.Run(args);
            Assert.True(run.Code == 0, run.Output);
            // Every probe kit tool must first print which landform and river settings it used.
            Assert.Contains("probe: landform terraced (world default), rivers network (world default)", run.Output);
            Assert.Contains(said, run.Output);
        }
    }

    public class Maps
    {
        /// <summary>
        /// Each row gives the picture file, its width and height, and a fragment of the report;
        /// --rivernet, for example, prints its 65 x 65 size at one pixel per 64-voxel node.
        /// </summary>
        [Theory]
        [InlineData("elev.png", 33, 1, "ground 114..119, 0 of 33 columns under water", "--elevation", "4242", "0", "0", "32", "0", "70", "130", "10", "1", "elev.png")]
        [InlineData("poielev.png", 65, 1, "ground 108..119, 0 of 65 columns under water", "--poielev", "4242", "probe_fallen_watch", "-32", "0", "32", "0", "60", "140", "10", "1", "poielev.png", "--poilib", "probe")]
        [InlineData("view.png", 64, 36, "eye (0.5, 120.0, 0.5), yaw 0.0, pitch -10.0, fov 60, 64x36 at 1x1: view.png", "--view", "4242", "0", "0", "w=64", "h=36", "ss=1", "far=64", "file=view.png")]
        [InlineData("lodel.png", 65, 101, "LOD stride 8: 2 tiles in", "--lodelevation", "4242", "0", "0", "64", "0", "40", "140", "16", "1", "lodel.png")]
        [InlineData("rn.png", 65, 65, "wrote rn.png (65 x 65, one pixel per 64-voxel node)", "--rivernet", "4242", "2048", "rn.png")]
        public void MapToolWritesItsPicture(string file, int width, int height, string said, params string[] args)
        {
            var run = ToolRun.Run(args);
            Assert.True(run.Code == 0, run.Output);
            Assert.Contains(said, run.Output);
            // The PNG must have exactly the size the row expects.
            Assert.Equal((width, height), ToolRun.PngSize(run.File(file)));
        }
    }
}
