using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;

namespace Belnozo.Core;

/// <summary>
/// A wolf-pack story run: the pack's wolves, those that have fallen, and the stage the
/// encounter has reached.
/// </summary>
public sealed class PackRun : StoryRun
{
    public PackRun(PackStage stage)
    {
        Stage = stage;
    }

    public PackStage Stage { get; private set; }
    /// <summary>
    /// The order matters: the first wolf is the leader.
    /// </summary>
    public List<Mob> Wolves { get; } = [];

    /// <summary>Wolves that are out of the encounter.</summary>
    public HashSet<Mob> Fallen { get; } = [];

    /// <summary>The pack's leader: the first wolf, or null when there are none.</summary>
    public Mob? Lead => Wolves.Count > 0 ? Wolves[0] : null;

    public int Down { get; set; }

    public int Counted { get; set; }

    public float Flight { get; set; }

    /// <summary>Moves the run to a new stage and restarts its clocks.</summary>
    public void Enter(PackStage stage)
    {
        Stage = stage;
        Restart();
    }

    public bool Howled { get; set; }
}
