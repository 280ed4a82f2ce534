using System.Numerics;

namespace Belnozo.Core.Intro;

/// <summary>
/// One frame along the intro: the boat at sea, the word under assembly, and
/// the camera.
/// </summary>
public sealed class IntroFrame
{
    /// <summary>Boat origin.</summary>
    public Vector3 Boat;
    /// <summary>Where the player sits.</summary>
    public Vector3 Seat;

    /// <summary>What the chase camera aims at.</summary>
    public Vector3 ChaseFocus;

    /// <summary>Where the mark holds in world space.</summary>
    public Vector3 Anchor;

    public float WordThrough;
    public float Time;

    public Vector3 Funnel;
    /// <summary>Where the word sits.</summary>
    public Vector3 WordCentre;
    /// <summary>Along the word.</summary>
    public Vector3 WordAlong = Vector3.UnitZ;
    /// <summary>Outward from the word.</summary>
    public Vector3 Seaward = -Vector3.UnitX;
    /// <summary>Its length and its height.</summary>
    public float WordLength, WordHeight;
    /// <summary>
    /// Holds 1 unless set otherwise.
    /// </summary>
    public float GetUpSide = 1;

    /// <summary>The block's flight: where it lands, where it rests, and its body.</summary>
    public Vector3 Landing, Rest, Body;
    /// <summary>
    /// Angle of the block's body about its flight.
    /// </summary>
    public float BodyFacing;

    /// <summary>Course the boat steers.</summary>
    public Vector3 Course = Vector3.UnitX;

    /// <summary>Height of the sea surface.</summary>
    public float Sea = 92f;

    /// <summary>The player's camera pose.</summary>
    public CameraPose Play;
}
