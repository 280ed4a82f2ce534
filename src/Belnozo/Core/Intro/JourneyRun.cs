using System.Numerics;
using Belnozo.Entities;

namespace Belnozo.Core.Intro;

/// <summary>
/// One run of the journey: from Wren's talk of the far lands through the errand, the night at
/// the farm, the morning, the wagon and the drive, to the ambush on the road and after it.
/// </summary>
public sealed class JourneyRun : StoryRun
{
    public JourneyRun(JourneyStage stage)
    {
        Stage = stage;
    }

    public JourneyStage Stage { get; private set; }

    /// <summary>Wren's wagon, and the car that pulls it on the road.</summary>
    public Vehicle? Wagon { get; set; }

    public Vehicle? Car { get; set; }

    /// <summary>Wren, and Bram her father.</summary>
    public Mob? Girl { get; set; }

    public Mob? Father { get; set; }

    /// <summary>The road to the village the drive takes.</summary>
    public StoryRide? Ride { get; set; }

    /// <summary>The road's ambush, once the drive has begun.</summary>
    public AmbushRun? Ambush { get; set; }

    /// <summary>The camera pose the current talk is watched from.</summary>
    public CameraPose Shot { get; set; }

    /// <summary>The night's two shots: the bedroom, and the window the morning comes through.</summary>
    public CameraPose Bedroom { get; set; }

    public CameraPose Window { get; set; }

    /// <summary>Where the captain stands beside the big bed, and at the window in the morning.</summary>
    public Vector3 BedSide { get; set; }

    public Vector3 AtWindow { get; set; }

    /// <summary>The morning has been laid out at the farm.</summary>
    public bool MorningLaid { get; set; }

    /// <summary>The captain is up out of the bed.</summary>
    public bool GotUp { get; set; }

    /// <summary>The car's engine has been started for the drive.</summary>
    public bool EngineStarted { get; set; }

    /// <summary>When in the jacket scene the jacket came out, by the scene's real clock; null before.</summary>
    public float? JacketOut { get; set; }

    /// <summary>The jacket has been handed over.</summary>
    public bool JacketGiven { get; set; }

    /// <summary>
    /// Entering a stage restarts the run's clocks, so each stage's timing begins at zero.
    /// </summary>
    public void Enter(JourneyStage stage)
    {
        Stage = stage;
        Restart();
    }
}
