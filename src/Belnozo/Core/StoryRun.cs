using System.Numerics;
using Belnozo.Entities;
using Belnozo.Core.Intro;

namespace Belnozo.Core;

/// <summary>A live story run: the shared clocks and sightings of one story instance,
/// driven by the story's tick.</summary>
public abstract class StoryRun
{
    /// <summary>Seconds this run has been ticked since it last restarted.</summary>
    public float Clock { get; set; }

    /// <summary>Seconds the run has had nothing to close with.</summary>
    public float Seeking { get; set; }

    /// <summary>Clock time of the next look through the story's eyes.</summary>
    public float NextLook { get; set; }

    /// <summary>Where the run's target was last seen, if ever.</summary>
    public Vector3? LastSeen { get; set; }

    /// <summary>
    /// Restart leaves this value, the sightings and the footing watches as they were; only the
    /// three clocks go back to zero.
    /// </summary>
    public float SweepIn { get; set; }

    public Den Den { get; set; }

    /// <summary>The camera pose the run is watched from.</summary>
    public CameraPose Watching { get; set; }

    public Vector3 ComingEye { get; set; }

    /// <summary>Restarts the run's clocks.</summary>
    protected void Restart()
    {
        Clock = 0f;
        Seeking = 0f;
        NextLook = 0f;
    }

    /// <summary>The footing watch of each body under this run, kept per body so that
    /// each one's stalls are timed on their own.</summary>
    public Dictionary<Mob, FootWatch> Footing { get; } = [];
}
