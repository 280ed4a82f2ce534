using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Xunit;

namespace Belnozo.Tests;

/// <summary>Runs one section of `--selftest` in this process, after the tuning files are loaded as
/// Program.cs loads them before any suite. The sections share the game's static state, so the
/// classes that use this run alone, in one collection: [Collection(nameof(SelfTestRun))].</summary>
[CollectionDefinition(nameof(SelfTestRun), DisableParallelization = true)]
public class SelfTestRunCollection { }

public static class SelfTestRun
{
    static readonly object Gate = new();
    static bool _loaded;

    /// <summary>The number of the section's checks that failed.</summary>
    public static int Section(Func<int> run)
    {
        lock (Gate)
        {
            if (!_loaded)
            {
                CombatTuning.Load(Paths.ContentRoot);
                WeatherTuning.Load(Paths.ContentRoot);
                StorageDials.Load(Paths.ContentRoot);
                FishingTuning.Load(Paths.ContentRoot);
                FarmingTuning.Load(Paths.ContentRoot);
                MiningTuning.Load(Paths.ContentRoot);
                SmithingTuning.Load(Paths.ContentRoot);
                LifeSkillTuning.Load(Paths.ContentRoot);
                _loaded = true;
            }
            return run();
        }
    }
}
