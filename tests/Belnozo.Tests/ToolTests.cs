using Belnozo.Audio;
using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>Tools of Program.cs whose classes are in the build: --makesounds and --shadercheck.</summary>
public class ToolTests
{
    [Fact]
    public void MakeSoundsWritesEveryNamedWaveAndEachHoldsSound()
    {
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_sfx_" + Guid.NewGuid().ToString("N"));
        try
        {
            var wrote = SoundSmith.WriteVehicleSounds(folder);
            Assert.Contains("car_start", wrote);
            Assert.Contains("rain_loop", wrote);
            Assert.Equal(wrote.Count, wrote.Distinct().Count());
            foreach (string name in wrote)
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(folder, name + ".wav"));
                Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
                Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
                Assert.Contains(bytes.Skip(44), b => b != 0);
            }
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ShaderCheckLinksEveryProgram()
    {
        // Needs a display: .ci/run runs the tests under xvfb.
        Assert.Equal(0, ShaderCheck.Run());
    }
}
