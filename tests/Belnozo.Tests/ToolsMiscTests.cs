/*
 * Runs the binary's picture, sheet, sound, import, library and update tools through ToolRun as a
 * shell would. Each test checks the exit code, a phrase in the printed output and the files
 * written. ToolRun.PngSize reads picture sizes, and HeardSamples checks waves. Two runs chain:
 * --sculptboss writes a design that --bossshot then draws from the first run's folder. The last
 * test starts the game itself with dotnet and requires it to keep running for eight seconds
 * without touching crash.log.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Xunit;

namespace Belnozo.Tests;

/// <summary>Tools of Program.cs that picture the online UI, draw model sheets, write sounds, import
/// and generate files, and the game's own start, run through the binary as a shell runs them.</summary>
public class ToolsMiscTests
{
    /// <summary>A WAV file's sample count; fails when it is not a RIFF WAVE or holds only silence.</summary>
    private static int HeardSamples(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
        Assert.Contains(bytes.Skip(44), b => b != 0);
        // Counts two bytes per sample after the 44-byte header, so a 1,044-byte file gives 500
        // samples.
        return (bytes.Length - 44) / 2;
    }

    /// <summary>
    /// Each row gives the file to read back, its expected width and height, and a fragment the
    /// output must contain; everything after that is passed to the tool as arguments.
    /// </summary>
    [Theory]
    [InlineData("remote.png", 320, 200, "WREN_2", "--remoteshot", "remote.png", "320", "200")]
    [InlineData("chat.png", 320, 200, "wrote chat.png (320 x 200, open", "--chatshot", "chat.png", "320", "200")]
    [InlineData("party.png", 320, 200, "wrote party.png (320 x 200", "--partyshot", "party.png", "320", "200")]
    [InlineData("social.png", 320, 200, "in a group of three", "--socialshot", "social.png", "320", "200")]
    [InlineData("library.png", 1920, 1080, "the library, signed (journal InStep", "--libraryshot", "signed", "library.png")]
    [InlineData("gm.png", 1920, 1080, "on its SEND page", "--gmshot", "send", "gm.png")]
    [InlineData("players.png", 1920, 1080, "on its PLAYERS page", "--gmshot", "players", "players.png")]
    [InlineData("waiting.png", 1920, 1080, "the library, waiting (journal Waiting, 3 waiting)", "--libraryshot", "waiting", "waiting.png")]
    [InlineData("card.png", 320, 200, "the invitation card", "--socialshot", "card.png", "320", "200", "card")]
    [InlineData("dead.png", 320, 200, "a member dead", "--partyshot", "dead.png", "320", "200", "dead")]
    public void OnlineShotWritesItsPicture(string file, int width, int height, string said, params string[] args)
    {
        var run = ToolRun.Run(args);
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains(said, run.Output);
        Assert.Equal((width, height), ToolRun.PngSize(run.File(file)));
    }

    [Theory]
    [InlineData("walk.png", "walk of merchant (upright), 2 frames x 2 views", "--walksheet", "walk.png", "merchant", "2", "0.3")]
    [InlineData("clip.png", "shriek on merchant, 2 frames x 2 views", "--clipsheet", "clip.png", "merchant", "shriek", "2", "0.3")]
    [InlineData("pose.png", "pose.png: 1 rows, 3 frames", "--posesheet", "pose.png", "--state", "walk", "--frames", "3", "--px", "0.5")]
    public void SheetWritesItsPicture(string file, string said, params string[] args)
    {
        var run = ToolRun.Run(args);
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains(said, run.Output);
        // The sheet's size is not fixed here. It is read from the PNG and must then appear as "W x
        // H" in the output.
        var (width, height) = ToolRun.PngSize(run.File(file));
        // Each sheet prints the size it drew: the file must be that picture.
        Assert.Contains($"{width} x {height}", run.Output);
    }

    [Fact]
    public void PoseSheetWalkStridesOnFoot()
    {
        // A body on foot is not riding: its walk must swing the hand and lift the soles.
        var run = ToolRun.Run("--posesheet", "walk.png", "--weapon", "none", "--state", "walk", "--frames", "4", "--px", "0.3");
        Assert.True(run.Code == 0, run.Output);
        // Only the per-frame lines that begin "STATE WALK |" are kept, each split on '|' into
        // trimmed columns; --frames 4 must give exactly four.
        var frames = run.Output.Split('\n').Where(l => l.StartsWith("STATE WALK |", StringComparison.Ordinal))
            .Select(l => l.Split('|').Select(c => c.Trim()).ToArray()).ToList();
        Assert.Equal(4, frames.Count);
        // Column 4 is the hand (m), column 8 the soles (cm); a quarter stride apart they differ.
        Assert.NotEqual(frames[0][4], frames[1][4]);
        Assert.NotEqual(frames[0][8], frames[1][8]);
    }

    [Fact]
    public void SculptedBossIsWrittenAndDrawnByBossShot()
    {
        // --sculptboss writes both tempest.json and tinted.json into this run's folder.
        var sculpt = ToolRun.Run("--sculptboss", "tempest.json", "tinted.json");
        Assert.True(sculpt.Code == 0, sculpt.Output);
        Assert.Matches(@"--sculptboss: \d+ cells -> tempest\.json", sculpt.Output);
        Assert.Contains("4 weak points", sculpt.Output);
        Assert.True(File.Exists(sculpt.File("tinted.json")));

        // The second run reads the design by its full path in the first run's folder.
        var shot = ToolRun.Run("--bossshot", sculpt.File("tempest.json"), "boss.png", "400", "200");
        Assert.True(shot.Code == 0, shot.Output);
        // The cell count printed by the sculpt run must be the one --bossshot reports, which ties
        // both runs to the same design.
        string cells = System.Text.RegularExpressions.Regex.Match(sculpt.Output, @"--sculptboss: (\d+) cells").Groups[1].Value;
        Assert.Contains($"The Hollow Tempest, {cells} cells, 4 weak points -> boss.png", shot.Output);
        Assert.Equal((400, 200), ToolRun.PngSize(shot.File("boss.png")));
    }

    [Fact]
    public void BossShotRefusesADesignItCannotFind()
    {
        var run = ToolRun.Run("--bossshot", "no_such_design", "boss.png");
        // An unknown design exits with code 1 and leaves no picture behind.
        Assert.Equal(1, run.Code);
        Assert.Contains("no design 'no_such_design'", run.Output);
        Assert.False(File.Exists(run.File("boss.png")));
    }

    [Fact]
    public void IconWritesOneSquarePicturePerSize()
    {
        var run = ToolRun.Run("--icon", "icons");
        Assert.True(run.Code == 0, run.Output);
        string[] written = Directory.GetFiles(run.File("icons"), "app-icon-*.png");
        Assert.NotEmpty(written);
        foreach (string image in written)
        {
            // The size comes from the file name after "app-icon-", so app-icon-64.png must be 64 x
            // 64.
            int size = int.Parse(Path.GetFileNameWithoutExtension(image)["app-icon-".Length..]);
            Assert.Equal((size, size), ToolRun.PngSize(image));
            // Each icon must be named in the output by its path relative to the run folder.
            Assert.Contains("wrote " + Path.Combine("icons", Path.GetFileName(image)), run.Output);
        }
    }

    [Fact]
    public void ImportTurnsAJavaScriptLayoutIntoStructureFiles()
    {
        var folder = Path.Combine(Path.GetTempPath(), "belnozo_import_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string js = Path.Combine(folder, "layouts.js");
        // A stone floor of 16 cells under a two-high wooden ring of 12 a layer: 40 voxels.
        File.WriteAllText(js, """
            const hut = {
              name: 'hut', group: 'A - houses', size: [4, 3, 4],
              ops: [ box(0, 3, 0, 0, 0, 3, 'STONE'), wallRing(0, 3, 1, 2, 0, 3, 'WOOD'), clearBox(1, 2, 1, 2, 1, 2) ],
            };
            """);
        var run = ToolRun.Run("--import", js, Path.Combine(folder, "out"));
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("Imported 1 structures", run.Output);
        // The hut's line gives its 4x3x4 size and ends in 40, the voxel count worked out above;
        // \s+ allows any spacing between the columns.
        Assert.Matches(@"hut\s+4x3x4\s+3\s+40", run.Output);
        string json = File.ReadAllText(Path.Combine(folder, "out", "hut.json"));
        // The wallRing op must come through as a "ring" entry in the JSON, with its WOOD block.
        Assert.Contains("\"ring\"", json);
        Assert.Contains("WOOD", json);
    }

    [Fact]
    public void BabbleWritesTheVoicesAsAWave()
    {
        var run = ToolRun.Run("--babble", "babble.wav");
        Assert.True(run.Code == 0, run.Output);
        // Group 1 captures the printed length in seconds and group 2 the number of sounds asked
        // for.
        var said = System.Text.RegularExpressions.Regex.Match(run.Output, @"Wrote babble\.wav: ([\d.]+)s, (\d+) sounds asked for");
        Assert.True(said.Success, run.Output);
        Assert.True(int.Parse(said.Groups[2].Value) > 0);
        byte[] bytes = File.ReadAllBytes(run.File("babble.wav"));
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
        // In a WAV header the sample rate is a little-endian int at byte 24 and the byte rate at
        // byte 28. Dividing the data bytes by the byte rate gives the length, e.g. 88,200 bytes at
        // 44,100 bytes per second is 2.0 s.
        int rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(24));
        int bytesPerSecond = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(28));
        double seconds = (bytes.Length - 44) / (double)bytesPerSecond;
        // The file is as long as the plan it printed.
        Assert.True(rate > 0);
        // The invariant culture reads the printed seconds with '.' as the decimal point whatever
        // the machine's locale, and the file must be within 0.1 s of them.
        Assert.InRange(seconds, double.Parse(said.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) - 0.1,
            double.Parse(said.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) + 0.1);
    }

    [Fact]
    public void NatureSoundsWritesTheCallsItNames()
    {
        var run = ToolRun.Run("--naturesounds", "audition", "calls", "owl");
        Assert.True(run.Code == 0, run.Output);
        string[] written = Directory.GetFiles(run.File("audition"), "*.wav");
        Assert.NotEmpty(written);
        foreach (string wave in written)
        {
            // Only owl calls were asked for, so every wave must carry "owl" in its name, be named
            // in the output and hold sound.
            Assert.Contains("owl", Path.GetFileName(wave));
            Assert.Contains(Path.GetFileName(wave), run.Output);
            Assert.True(HeardSamples(wave) > 0);
        }
    }

    [Fact]
    public void NatureSoundsRefusesTheGamesSoundFolder()
    {
        // The content root is the repository's, found from Belnozo.slnx above the binary.
        string root = AppContext.BaseDirectory;
        while (Directory.GetFiles(root, "*.slnx").Length == 0) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'))!;
        // The trailing "/" passes the game's sfx folder as a folder path; the tool must refuse it
        // with code 1.
        var run = ToolRun.Run("--naturesounds", Path.Combine(root, "content", "sfx") + "/", "calls", "owl");
        Assert.Equal(1, run.Code);
        Assert.Contains("Not into the sound folder", run.Output);
    }

    [Fact]
    public void MakeSoundsFurnaceWritesIntoTheFolderGiven()
    {
        var run = ToolRun.Run("--makesounds", "furnace", "sfx");
        Assert.True(run.Code == 0, run.Output);
        var count = System.Text.RegularExpressions.Regex.Match(run.Output, @"Wrote (\d+) sound\(s\) into sfx:");
        Assert.True(count.Success, run.Output);
        string[] written = Directory.GetFiles(run.File("sfx"), "*.wav");
        // The count the tool prints must equal the number of .wav files found in sfx.
        Assert.Equal(int.Parse(count.Groups[1].Value), written.Length);
        foreach (string wave in written) Assert.True(HeardSamples(wave) > 0);
    }

    [Theory]
    [InlineData(0, "not signed in on this computer", "where")]
    [InlineData(2, "usage: Belnozo --library", "no-such-word")]
    [InlineData(2, "usage: Belnozo --library", "sign-in")]
    public void LibraryAnswersWithoutAServer(int code, string said, string word)
    {
        // The library's own folder goes to scratch, so the run leaves the user's alone.
        string home = Path.Combine(Path.GetTempPath(), "belnozo_library_" + Guid.NewGuid().ToString("N"));
        // The variable is set for the whole test process. The earlier value is restored in
        // finally, and a null there removes the variable again.
        string? before = Environment.GetEnvironmentVariable("BW_LIBRARY_HOME");
        Environment.SetEnvironmentVariable("BW_LIBRARY_HOME", home);
        try
        {
            var run = ToolRun.Run("--library", word);
            // "where" answers with 0 when nobody is signed in; an unknown word and "sign-in" both
            // print usage and exit with 2.
            Assert.True(run.Code == code, run.Output);
            Assert.Contains(said, run.Output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BW_LIBRARY_HOME", before);
        }
    }

    /// <summary>
    /// A missing folder, a missing count, or a count that is negative or not a number gives 2; a
    /// well-formed call naming a folder that does not exist gives 3.
    /// </summary>
    [Theory]
    [InlineData(2, "--apply-update")]
    [InlineData(2, "--apply-update", "install")]
    [InlineData(2, "--apply-update", "install", "-4")]
    [InlineData(2, "--apply-update", "install", "twelve")]
    [InlineData(3, "--apply-update", "no_such_install_folder", "12")]
    public void ApplyUpdateRefusesBadArguments(int code, params string[] args)
    {
        var run = ToolRun.Run(args);
        Assert.Equal(code, run.Code);
    }

    [Fact]
    public void TheGameOpensItsWindowAndKeepsRunning()
    {
        // Needs a display: .ci/run runs the tests under xvfb.
        string crash = Path.Combine(AppContext.BaseDirectory, "crash.log");
        // DateTime.MinValue stands for "no crash log", so the comparison below works whether or
        // not the file exists.
        DateTime crashedBefore = File.Exists(crash) ? File.GetLastWriteTimeUtc(crash) : DateTime.MinValue;
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_start_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // dotnet runs the Belnozo.dll next to the tests, with both streams redirected, from a new,
        // empty working folder.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Belnozo.dll"));
        using var game = Process.Start(start)!;
        var output = new System.Text.StringBuilder();
        // The data handlers run on other threads and StringBuilder is not thread-safe, so every
        // append and the final read take the same lock.
        game.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        game.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        game.BeginOutputReadLine();
        game.BeginErrorReadLine();
        try
        {
            // The game must still be running after 8 s; if it ended, it quit or crashed.
            bool ended = game.WaitForExit(TimeSpan.FromSeconds(8));
            // ExitCode is read only when the process has ended, because reading it from a running
            // process throws.
            lock (output) Assert.False(ended, $"the game ended with code {(ended ? game.ExitCode : 0)}: {output}");
            DateTime crashedAfter = File.Exists(crash) ? File.GetLastWriteTimeUtc(crash) : DateTime.MinValue;
            // An unchanged write time on crash.log means the game wrote no crash while it ran.
            Assert.Equal(crashedBefore, crashedAfter);
        }
        finally
        {
            // The whole process tree is killed, then waited on, so no game process outlives the
            // test.
            if (!game.HasExited) game.Kill(entireProcessTree: true);
            game.WaitForExit();
        }
    }
}
