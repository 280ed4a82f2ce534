namespace Belnozo.Animation;

/// <summary>
/// The part of a clip a creature can take: one value per joint it has, each with a flag
/// saying whether the clip wrote it. Filled by ChannelValues.ForCreature.
/// </summary>
public struct CreatureOverlay
{
    public float Legs;
    public bool HasLegs;
    public float Arms;
    public bool HasArms;
    public float ArmsBoth;
    public bool HasArmsBoth;
    public float ArmDrop;
    public bool HasArmDrop;
    public float FistOut;
    public bool HasFistOut;
    public float BobMetres;
    public bool HasBob;
    public float Pitch;
    public bool HasPitch;
    public float Spin;
    public bool HasSpin;
    public float Scale;
    public bool HasScale;
}
