namespace Belnozo.Core.Intro;

/// <summary>The beats of the drive and its ambush, in the order the song and the cutscene reach them.</summary>
public enum DriveBeat
{
    Pullout,
    TalkA,
    Feet,
    TalkB,
    Rise,
    Shot,
    Hit,
    Skid,
    Father,
    Emerge,
    Jump,
    Over,

    // The rifleman aims from after her cry at the rise through the hit.
    KateCries = Rise,
    Spasm = Hit,
}
