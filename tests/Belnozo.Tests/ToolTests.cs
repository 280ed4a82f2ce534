/*
 * Checks the sound writer directly and the GL tools. SoundSmith's vehicle sounds are written to a
 * temp folder, and each named wave is checked to be a non-silent RIFF WAVE. The shader check and
 * the --skillgl film run need a display.
 */
using Belnozo.Audio;
using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>--makesounds, and the tools that open a GL window: --shadercheck and --skillgl.</summary>
public class ToolTests
{
    [Fact]
    public void MakeSoundsWritesEveryNamedWaveAndEachHoldsSound()
    {
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_sfx_" + Guid.NewGuid().ToString("N"));
        try
        {
            // The returned list names each file written, without the .wav extension.
            var wrote = SoundSmith.WriteVehicleSounds(folder);
            Assert.Contains("car_start", wrote);
            Assert.Contains("rain_loop", wrote);
            // Comparing the count with the distinct count fails if any name was written twice.
            Assert.Equal(wrote.Count, wrote.Distinct().Count());
            foreach (string name in wrote)
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(folder, name + ".wav"));
                // "RIFF" sits at byte 0 and "WAVE" at byte 8 of a WAV header, and the sample data
                // starts after the 44-byte header, so some nonzero byte past 44 means the file
                // holds sound.
                Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
                Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
                Assert.Contains(bytes.Skip(44), b => b != 0);
            }
        }
        finally
        {
            // The folder may never have been made if writing failed early, hence the Exists check.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ShaderCheckLinksEveryProgram()
    {
        // Needs a display: .ci/run runs the tests under xvfb.
        Assert.Equal(0, ShaderCheck.Run());
    }

    [Fact]
    public void SkillGlFilmsTheSkillsPageAndSeesTheFilmMove()
    {
        // Needs a display, as above.
        var run = ToolRun.Run("--skillgl", "shriek", "3", "sg");
        // The tool's output becomes the failure message, so a failed run shows what it printed.
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("The film's box changed between the two pictures: yes", run.Output);
        Assert.True(File.Exists(run.File("sg_1.png")) && File.Exists(run.File("sg_2.png")), run.Output);
    }
}
