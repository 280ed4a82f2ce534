using System.Numerics;

namespace Belnozo.Entities;

// ── Pose knobs ──
//
// A = forward angle, Yw = yaw of that angle, Pitch = chest lean,
// Roll = chest lean sideways, Twist = chest rotation, Bend = body forward
// bend, Side = body left/right bend, Turn = body rotation,
// DipMetres = drop below rest, ShiftMetres = forward of rest,
// Stance = where the lowered feet land.
// LegsReplace means the legs run on their own cycle.
// FreeArm/FreeYaw drive one arm on its own while the body keeps its pose.
public readonly record struct BlowPose(
    float A, float Yw, float Pitch, float Roll, float Twist,
    float Bend, float Side, float Turn,
    float DipMetres, float ShiftMetres,
    float StanceLeft, float StanceRight,
    bool LegsReplace,
    float FreeArm, float FreeYaw, float Grip,
    float WeaponYaw = 0f,
    // Off-pose multipliers: what's added per unit of the weapon-off amount.
    float OffA = 0f, float OffYw = 0f, float OffPitch = 0f,
    float OffRoll = 0f, float OffWeaponYaw = 0f,
    // Where this style's resting weapon arm sits (0 = same place as
    // two-handed styles, 1 = fully one-handed, in between = halfsies).
    float Off = 0f,
    // Extra stance width from fast side movement
    float Slide = 0f,
    // Extra depth on the lunging hand's reach, beyond Grip:
    float Plunge = 0f
)
{
    // Which way the blade itself points on the ground: the arm's yaw plus the weapon's own.
    public float Yaw => Yw + WeaponYaw;
}
// ── Per-frame context ──
//
// How hard the body is walking, whether it's in the air, whether it's
// riding, and optionally the air speed.
public readonly record struct BodyContext(
    float WalkIntensity, bool Aloft, bool Riding,
    float? Air = null
);
// ── Contact points ──
public enum ContactKind { Twist, Depth, Strike }
// The arm reaches towards the contact point.
//
// From = where the sweep starts.
// To = the rest angle (0 = straight ahead).
// HalfArc = how hard the sweep turns the hand.
// Gate = depth needed before strike contacts count.
public readonly record struct BlowContact(
    ContactKind Kind, float From, float To, float HalfArc,
    float? Gate = null
);
