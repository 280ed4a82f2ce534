namespace Belnozo.Core;

/// <summary>
/// The numbers the captain's body moves by, read in one place: the tallest ledge walked up,
/// how long the eye takes to come round a step, and the fall.
/// </summary>
public static class MovementTuning
{
    /// <summary>The tallest ledge walked up without a jump, in voxels.</summary>
    public static float StepUpVoxels => Player.StepHeight;

    /// <summary>
    /// The eye's lag behind a step-up eases off twelve times a second, so after a quarter of a
    /// second less than a twentieth of the step is left.
    /// </summary>
    public const float CameraStepUpSeconds = 0.25f;

    /// <summary>The fall's acceleration, in voxels a second a second.</summary>
    public static float Gravity => Player.FallAcceleration;
}
