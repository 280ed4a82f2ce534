using System.Diagnostics;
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

    /// <summary>A seed on the command line goes straight into its world: the boot ends, and the
    /// game's own frames step the world and draw its ground, the flora pass lapping the opaque terrain (the hitch log, on at every frame,
    /// lists each frame's laps beside the binary).</summary>
    [Fact]
    public void ASeededStartStreamsAndDrawsItsWorld()
    {
        // Needs a display: .ci/run runs the tests under xvfb.
        string log = Path.Combine(AppContext.BaseDirectory, "hitch.log");
        File.Delete(log);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetTempPath(), RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Belnozo.dll"));
        start.ArgumentList.Add("4242");
        start.Environment["BW_HITCHLOG"] = "0.001";
        using var game = Process.Start(start)!;
        Task<string> output = game.StandardOutput.ReadToEndAsync(), errors = game.StandardError.ReadToEndAsync();
        var clock = Stopwatch.StartNew();
        string frames = "";
        while (clock.Elapsed < TimeSpan.FromMinutes(8) && !game.HasExited)
        {
            Thread.Sleep(1000);
            if (!File.Exists(log)) continue;
            using (var read = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                frames = new StreamReader(read).ReadToEnd();
            if (frames.Contains("world update") && frames.Contains("terrain opaque")) break;
        }
        bool exited = game.HasExited;
        if (!exited) game.Kill(entireProcessTree: true);
        game.WaitForExit();
        Assert.False(exited, output.Result + errors.Result);
        Assert.Contains("Seed 4242. Spawned at", output.Result);
        Assert.Contains("world update", frames);
        Assert.Contains("terrain opaque", frames);
    }
}
