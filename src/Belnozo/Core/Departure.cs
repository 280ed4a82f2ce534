namespace Belnozo.Core;

/// <summary>
/// Leaving the session for the main menu.
///
/// The screen closes to black behind a plate, a progress bar eases toward <see cref="Target"/>
/// while the menu is built, and the plate then lifts off over <see cref="LiftSeconds"/>.
/// </summary>
public sealed class Departure
{
    /// <summary>
    /// Reach compares stages by their order here, so the declaration order is the order a departure
    /// moves through.
    /// </summary>
    public enum Stage
    {
        /// <summary>The screen goes to black: that is the plate's first step.</summary>
        Closing,
        /// <summary>The main menu is being built behind the plate.</summary>
        Building,
        /// <summary>The menu is built; the departure is settling before the lift.</summary>
        Settling,
        /// <summary>The plate is lifting off the title screen.</summary>
        Lifting,
        /// <summary>Back at the main menu.</summary>
        Done,
    }

    /// <summary>
    /// Halfway through closing, at 0.15 seconds, the plate is at 0.5 opacity and the bar target is
    /// 0.05.
    /// </summary>
    public const float CloseSeconds = 0.3f;
    public const float LiftSeconds = 0.6f;

    /// <summary>
    /// How long the lifting stage waits before the plate starts to lift, unless the bar
    /// has already reached full.
    /// </summary>
    public const float FullHoldSeconds = 0.4f;

    public const string Eyebrow = "LEAVING";
    public const string Name = "THE SERVER";

    /// <summary>
    /// Time the plate has spent lifting. It only grows during Lifting and is never reset.
    /// </summary>
    private float _lifting;

    public Stage Now { get; private set; } = Stage.Closing;
    public float StageSeconds { get; private set; }

    /// <summary>How long this departure has been going, for wall-clock effects nothing else carries.</summary>
    public double Seconds { get; private set; }

    /// <summary>The figure on the bar, easing toward <see cref="Target"/>.</summary>
    public float Shown { get; private set; }

    /// <summary>Whether the screen has finished closing to black.</summary>
    public bool Closed => Now == Stage.Closing && StageSeconds >= CloseSeconds;

    public bool Done => Now == Stage.Done;

    /// <summary>How long the building is expected to take.</summary>
    private const float BuildingExpected = 2f;
    private const float SettlingExpected = 3f;

    public string Line => Now switch
    {
        Stage.Closing => "SAYING GOODBYE TO THE SERVER",
        Stage.Building or Stage.Settling => "BUILDING THE MAIN MENU",
        _ => "READY",
    };

    /// <summary>The plate's three faces: closing from the screen, resting below it, lifting off.</summary>
    public float PlateAlpha => Now switch
    {
        Stage.Closing => System.Math.Clamp(StageSeconds / CloseSeconds, 0f, 1f),
        Stage.Lifting => 1f - System.Math.Clamp(_lifting / LiftSeconds, 0f, 1f),
        Stage.Done => 0f,
        _ => 1f,
    };

    /// <summary>
    /// Where the bar is heading: up to 10% while the screen closes, 10-60% while the menu is
    /// built, 60-98% while settling, full after that.
    /// </summary>
    public float Target => Now switch
    {
        Stage.Closing => 0.1f * System.Math.Clamp(StageSeconds / CloseSeconds, 0f, 1f),
        Stage.Building => 0.1f + 0.5f * LoadingPace.Waited(StageSeconds, BuildingExpected),
        Stage.Settling => LiftSeconds + 0.38f * LoadingPace.Waited(StageSeconds, SettlingExpected),
        _ => 1f,
    };

    public void Reach(Stage next)
    {
        // Stages only move forward. Repeated or earlier calls are ignored, so they never restart
        // the stage clock. Stages may be skipped.
        if (next <= Now) return;
        Now = next;
        StageSeconds = 0;
    }

    public void Tick(float dt)
    {
        // Once done, every clock and the bar stop where they are.
        if (Now == Stage.Done) return;
        StageSeconds += dt;
        Seconds += dt;
        // The bar keeps chasing during Lifting too, where the target is full.
        Shown = LoadingPace.Chase(Shown, Target, dt);

        if (Now != Stage.Lifting) return;
        // The lift starts when the bar is shown as full, or after the hold, whichever comes first.
        // For example, with the bar stuck at 0.9, the lift begins at 0.4 seconds and finishes at
        // about 1.0 second.
        if (Shown >= 0.999f || StageSeconds >= FullHoldSeconds) _lifting += dt;
        if (_lifting >= LiftSeconds) Now = Stage.Done;
    }
}
