using Xunit;

namespace Belnozo.Tests;

/// <summary>The creature tools of Program.cs that wait on shipped designs and sounds - the Core
/// Serpent's sheet, a place on the POI bench, the Portal's answered send and the villagers'
/// babble - run as a shell runs them.</summary>
public class ToolsCreaturesTests
{
    [Theory]
    // The serpent's sheet is drawn from the shipped grid_serpent design: two frames in one row.
    [InlineData("sheet.png", 2 * (84 + 6) + 6, 84 + 14 + 2 * 6, "SERPENT SHEET  tailswipe-mob  2 frames, 3 px a metre", "--serpentsheet", "sheet.png", "tailswipe-mob", "2", "3")]
    // A shipped place opened on the POI bench.
    [InlineData("place.png", 1920, 1080, "story_farmstead: last frame", "--poiplaceshot", "story_farmstead", "place.png")]
    // The Portal's send answered, and refused, by the server.
    [InlineData("answer.png", 1920, 1080, "on its SEND page", "--gmshot", "answer", "answer.png")]
    [InlineData("refused.png", 1920, 1080, "on its SEND page", "--gmshot", "refused", "refused.png")]
    public void CreatureToolWritesItsPicture(string file, int width, int height, string says, params string[] args)
    {
        var run = ToolRun.Run(args);
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains(says, run.Output);
        Assert.Equal((width, height), ToolRun.PngSize(run.File(file)));
    }

    [Fact]
    public void MakeSoundsForgesEveryBabbleSyllable()
    {
        var run = ToolRun.Run("--makesounds", "sfx");
        Assert.True(run.Code == 0, run.Output);
        foreach (string voice in new[] { "male", "female" })
            foreach (string vowel in new[] { "a", "e", "i", "o", "u", "hum" })
            {
                string name = $"npc_babble_{voice}_{vowel}";
                Assert.Contains("  " + name + "\n", run.Output.Replace("\r\n", "\n"));
                byte[] wave = File.ReadAllBytes(Path.Combine(run.File("sfx"), name + ".wav"));
                Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(wave, 8, 4));
                Assert.Contains(wave.Skip(44), b => b != 0);
            }
    }

    [Fact]
    public void BabbleFindsEveryVoiceItSings()
    {
        var run = ToolRun.Run("--babble", "babble.wav");
        Assert.True(run.Code == 0, run.Output);
        Assert.Matches(@"Wrote babble\.wav: [\d.]+s, [1-9]\d* sounds asked for", run.Output);
        Assert.DoesNotContain("no sound 'npc_babble_", run.Output);
    }
}

/// <summary>The creature suites of `--selftest` that pass whole, run in this process as Program.cs
/// runs them at their gates.</summary>
[Collection(nameof(SelfTestRun))]
public class SelfTestCreaturesTests
{
    [Fact]
    public void EveryVillagerSingsTheirOwnTuneOnSteadyNotes() => Assert.Equal(0, SelfTestRun.Section(() => Belnozo.Core.BabbleSelfTest.Run()));
}
