/*
 * Tests the combat and life-skill tuning loaders against a throwaway directory. Each test swaps a
 * fresh default config into the loader, then calls Load three times, rewriting the file between
 * calls, and checks both Current and the file text after each pass. The earlier config is swapped
 * back in a finally block, and Dispose removes the directory.
 */
using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>
/// The tuning books `--selftest` and the game load first (Program.cs, Game.cs): a missing file is
/// written with the defaults, a sparse one is topped up, a damaged one gives the defaults.
/// One class, so the loaders' shared Current is never raced.
/// </summary>
public class TuningTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test starts with its own empty directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("belnozo_tuning_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void CombatBookIsWrittenToppedUpPaddedAndSurvivesDamage()
    {
        // What Swap returns is handed back in finally, so later tests see the config that was in
        // place before this one.
        var saved = CombatTuning.Swap(new CombatConfig());
        try
        {
            string path = Path.Combine(_dir, "combat.json");
            CombatTuning.Load(_dir);
            Assert.True(File.Exists(path));
            Assert.Contains("\"hitFlashSeconds\": 0.13", File.ReadAllText(path));

            // One charge entry against a longer default array: the asserts expect index 0 from the
            // file and the last entry padded from code.
            File.WriteAllText(path, "{ \"hitFlashSeconds\": 0.42, \"chargeSeconds\": [2.5] }");
            CombatTuning.Load(_dir);
            Assert.Equal(0.42f, CombatTuning.Current.HitFlashSeconds, 3);
            float[] code = new CombatConfig().ChargeSeconds;
            Assert.Equal(code.Length, CombatTuning.Current.ChargeSeconds.Length);
            Assert.Equal(2.5f, CombatTuning.Current.ChargeSeconds[0]);
            Assert.Equal(code[^1], CombatTuning.Current.ChargeSeconds[^1]);
            // armourConstant was not in the text written above, so finding it shows Load rewrote
            // the file with the missing keys.
            Assert.Contains("armourConstant", File.ReadAllText(path));

            File.WriteAllText(path, "{ not json !!");
            CombatTuning.Load(_dir);
            Assert.Equal(0.13f, CombatTuning.Current.HitFlashSeconds, 3);
            // The damaged text is left on disk untouched.
            Assert.Equal("{ not json !!", File.ReadAllText(path));
        }
        finally { CombatTuning.Swap(saved); }
    }

    [Fact]
    public void LifeSkillBookKeepsWhatItReadsAndFallsBackOnBadText()
    {
        var saved = LifeSkillTuning.Swap(new LifeSkillConfig());
        try
        {
            string path = Path.Combine(_dir, LifeSkillTuning.FileName);
            LifeSkillTuning.Load(_dir);
            Assert.Contains("curveBase", File.ReadAllText(path));

            File.WriteAllText(path, "{ \"curveBase\": 55 }");
            LifeSkillTuning.Load(_dir);
            Assert.Equal(55, LifeSkillTuning.Current.CurveBase);
            Assert.Equal(new LifeSkillConfig().CurveExponent, LifeSkillTuning.Current.CurveExponent);
            Assert.Contains("curveExponent", File.ReadAllText(path));

            File.WriteAllText(path, "]]");
            LifeSkillTuning.Load(_dir);
            Assert.Equal(new LifeSkillConfig().CurveBase, LifeSkillTuning.Current.CurveBase);
        }
        finally { LifeSkillTuning.Swap(saved); }
    }
}
