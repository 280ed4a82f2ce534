namespace Belnozo.Core.Intro;

/// <summary>The points of the drive's ambush that the rest of the ride asks after, as the
/// beats they fall on.</summary>
public static class AmbushBeat
{
    /// <summary>The car is a wreck: the skid has stopped and the father is thrown out of it. From
    /// here on the engine is dead.</summary>
    public const DriveBeat Wrecked = DriveBeat.Father;
}
