namespace Belnozo.Core.Intro;

/// <summary>One camera shot of the opening cutscenes; None is no shot.</summary>
public enum IntroShot
{
    None,
    Thrown,
    IntoTheSky,
    Grabbed,
    GetUp,
    Plains,
    Funnel,
    TheWord,
    IntoPosition,
    Impact,
    Helm,
    Broadside,
    BowOn,
    EyeOfTheStorm,
    RideInVictory,
    RideInFinding,
    LandingTorch,
    LandingDark,
}
