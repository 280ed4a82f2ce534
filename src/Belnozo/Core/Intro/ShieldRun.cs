using Belnozo.Items;

namespace Belnozo.Core.Intro;

/// <summary>
/// The prologue's shield run: which stage it's at, when the card landed and was let go, and the
/// lesson card in play.
/// </summary>
public sealed class ShieldRun : StoryRun
{
    public ShieldRun(ShieldStage stage) => Stage = stage;

    public ShieldStage Stage { get; private set; }

    public float Landed { get; set; } = -1f;
    public MoveLesson Card { get; set; }
    public float Unheld { get; set; } = -1f;

    public void Enter(ShieldStage stage)
    {
        // Entering a stage sets Landed and Unheld to 0 rather than the -1 they start at, and drops
        // the lesson card.
        Stage = stage;
        Landed = 0f;
        Unheld = 0f;
        Card = null;
        Restart();
    }
}
