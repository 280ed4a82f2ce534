using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core.Intro;

/// <summary>One try at setting the guide's table: which stage they are watching, who the girl is, where the camera may stand, and how near she has come.</summary>
public sealed class SupperRun : StoryRun
{
    /// <summary>
    /// Shutting starts at -1, which marks that the shutting timer has not started yet.
    /// </summary>
    public SupperRun(SupperStage stage) { Stage = stage; Shutting = -1; }
    public SupperStage Stage { get; private set; }
    public Mob? Girl { get; set; }
    public CameraPose? Shot { get; set; }
    /// <summary>Whether the guide has been given the meat.</summary>
    public bool Gifted { get; set; }

    /// <summary>The shutting timer, -1 until it starts.</summary>
    public float Shutting { get; set; }

    /// <summary>Begin <paramref name="next"/> with a clean clock.</summary>
    public void Enter(SupperStage next) { Stage = next; Restart(); }
}
