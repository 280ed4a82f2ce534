/*
 * Builds the camera for each cutscene shot from an IntroFrame and a 0..1 progress through the
 * shot, with distances given in metres and turned into world units by V. Pose picks a framing per
 * shot, mostly placed relative to the boat, the course and the sea height. Dip and Jolt are laid
 * over a pose afterwards: a fade through black at shot edges and a shake. IntroPosition ends
 * exactly on the chase camera, and GetUp eases into the frame's play pose, so control is handed
 * over without a cut.
 */
using System;
using System.Numerics;

namespace Belnozo.Core.Intro;

public static class IntroShots
{
    public const float PlayFov = 70f;
    public const float DipSeconds = 0.22f;
    public const float ChaseBackMetres = 15f;
    public const float ChaseUpMetres = 6.5f;
    public const float ChaseLookMetres = 24f;
    public const float ChaseAimMetres = 1.2f;

    private static float V(float metres) => Belnozo.World.WorldScale.ToVoxels(metres);

    /// <summary>
    /// Smoothstep, clamped so any t outside 0..1 gives 0 or 1; for example t = 0.25 gives 0.0625 ×
    /// 2.5 = 0.15625.
    /// </summary>
    public static float Ease(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Cubic ease-out that moves fast at first and settles; t = 0.5 already gives 1 − 0.125 =
    /// 0.875.
    /// </summary>
    public static float EaseOut(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return 1f - (1f - t) * (1f - t) * (1f - t);
    }

    /// <summary>
    /// Shots that open through black; any shot listed here also closes the shot before it with a
    /// dip.
    /// </summary>
    public static bool DipsInto(IntroShot shot) => shot is
        IntroShot.Broadside or IntroShot.Helm or IntroShot.BowOn or IntroShot.IntoPosition
        or IntroShot.Funnel or IntroShot.Grabbed or IntroShot.Plains or IntroShot.GetUp;

    /// A pull through black between shots: it opens a shot that dips in and closes a shot
    /// whose successor dips in. Both ends can count in one call; the darker one wins.
    public static float Dip(IntroShot shot, float shotSeconds, float shotLength, IntroShot next)
    {
        // At the shot's start Ease(0) = 0, so the dip is fully black; at 0.11 s it is 0.5, and
        // from 0.22 s on it is clear.
        float opened = DipsInto(shot) ? 1f - Ease(shotSeconds / DipSeconds) : 0f;
        // Mirrors the opening dip using the time left in the shot; a shot shorter than two dips
        // can be darkened from both ends at once.
        float closing = DipsInto(next) ? 1f - Ease((shotLength - shotSeconds) / DipSeconds) : 0f;
        return MathF.Max(opened, closing);
    }

    /// A shake laid over the camera alone — eye, yaw and pitch — scaled by `strength`.
    public static CameraPose Jolt(CameraPose pose, float time, float strength)
    {
        // Below this strength the pose is returned untouched, so a zero shake costs nothing.
        if (strength <= 0.0001f) return pose;
        // Distinct frequencies and phase offsets keep the three axes out of step; each component
        // stays within −1..1, so the eye moves at most `strength` metres per axis.
        Vector3 bump = new(MathF.Sin(time * 47f), MathF.Sin(time * 53f + 1f), MathF.Sin(time * 41f + 2f));
        CameraPose p = pose;
        p.Eye = pose.Eye + bump * V(strength);
        p.Yaw = pose.Yaw + MathF.Sin(time * 37f) * strength * 0.02f;
        p.Pitch = pose.Pitch + MathF.Sin(time * 43f + 1.5f) * strength * 0.02f;
        return p;
    }

    /// <summary>
    /// Keeps the horizontal position and sets the height to the sea level plus the given metres,
    /// whatever height `at` had.
    /// </summary>
    private static Vector3 OverSea(IntroFrame f, Vector3 at, float metres)
    {
        Vector3 p = at;
        p.Y = f.Sea + V(metres);
        return p;
    }

    public static CameraPose Pose(IntroShot shot, float through, IntroFrame f)
    {
        Vector3 up = Vector3.UnitY;
        Vector3 course = f.Course;
        // Horizontal right-hand direction across the course; shots use it to move the camera off
        // to one side.
        Vector3 side = Vector3.Normalize(Vector3.Cross(course, up));

        switch (shot)
        {
            case IntroShot.EyeOfTheStorm:
            {
                // Drops from 42 m to 16 m above the sea, most of the fall early, looking almost
                // straight down.
                float rise = float.Lerp(V(42f), V(16f), EaseOut(through));
                Vector3 cover = f.Boat;
                cover.Y = f.Sea + rise;
                Vector3 eye = cover + course * V(1.5f);
                // The yaw follows the course and turns 0.3 radians in total across the shot, from
                // −0.15 to +0.15.
                float yaw = MathF.Atan2(course.Z, course.X) + 0.3f * (through - 0.5f);
                return new CameraPose(eye, yaw, -(MathF.PI / 2f - 0.02f), 62f);
            }

            case IntroShot.Broadside:
            {
                // Sits 12 m to one side and slides from 5 m behind the boat to 3 m ahead of it.
                Vector3 eye = OverSea(f, f.Boat - side * V(12f) + course * float.Lerp(V(-5f), V(3f), Ease(through)), 2.4f);
                Vector3 aim = OverSea(f, f.Boat + course * V(0.5f), 2.2f);
                return CameraPose.Looking(eye, aim, 52f);
            }

            case IntroShot.Helm:
            {
                // Swing angles past π/2 put the offset behind the seat, so the eye orbits around
                // behind it from 1.8 to 2.3 radians.
                float swing = float.Lerp(1.8f, 2.3f, Ease(through));
                Vector3 off = course * MathF.Cos(swing) - side * MathF.Sin(swing);
                Vector3 eye = f.Seat + off * V(ChaseUpMetres) + up * V(2.2f);
                Vector3 aim = f.Seat + up * V(0.8f) + course * float.Lerp(0f, V(2.5f), Ease(through));
                return CameraPose.Looking(eye, aim, 55f);
            }

            case IntroShot.BowOn:
            {
                // Starts 15 m ahead of the boat and closes to 8 m, looking back at it.
                Vector3 eye = OverSea(f, f.Boat + course * float.Lerp(V(ChaseBackMetres), V(8f), Ease(through)) + side * V(1.8f), 2.2f);
                Vector3 aim = OverSea(f, f.Boat, 2.6f);
                return CameraPose.Looking(eye, aim, 58f);
            }

            case IntroShot.IntoPosition:
            {
                float e = Ease(through);
                // The swing runs from π/2 to π. At e = 1 the offset is −course, the distance is 15
                // m, the height 6.5 m, the aim 24 m ahead at 1.2 m and the field of view 70, which
                // matches Chase(f, 0) exactly.
                float swing = float.Lerp(MathF.PI / 2f, MathF.PI, e);
                Vector3 off = course * MathF.Cos(swing) + side * MathF.Sin(swing);
                Vector3 focus = ChaseFocusOf(f);
                Vector3 eye = OverSea(f, focus + off * float.Lerp(V(22f), V(ChaseBackMetres), e),
                    float.Lerp(ChaseBackMetres, ChaseUpMetres, e));
                Vector3 aim = Vector3.Lerp(OverSea(f, focus, 2f), OverSea(f, focus + f.Course * V(ChaseLookMetres), ChaseAimMetres), e);
                return CameraPose.Looking(eye, aim, float.Lerp(60f, PlayFov, e));
            }

            case IntroShot.Funnel:
            case IntroShot.TheWord:
            {
                // Uses f.WordThrough rather than `through`, so Funnel and TheWord share one
                // continuous move across their cut.
                float e = Ease(f.WordThrough);
                Vector3 eye = OverSea(f, f.Boat - course * float.Lerp(V(18f), V(40f), e) - side * V(3f), float.Lerp(4f, 9f, e));
                Vector3 cover = f.WordCentre;
                cover.Y = f.Sea;
                Vector3 aim = cover + up * (f.WordHeight * 0.2f) - side * V(3f);
                return CameraPose.Looking(eye, aim, float.Lerp(55f, 62f, e));
            }

            case IntroShot.Grabbed:
            {
                Vector3 eye = OverSea(f, f.Anchor - course * V(16f) - side * V(10f), 3f);
                Vector3 aim = OverSea(f, f.Anchor + course * V(20f) + side * V(8f), 8f);
                return CameraPose.Looking(eye, aim, 62f);
            }

            case IntroShot.IntoTheSky:
            {
                Vector3 wide = Vector3.Normalize(-course * 36f - side * 22f);
                Vector3 eye = OverSea(f, f.Funnel + wide * V(28f), 2.5f);
                // The aim height follows the boat's height over the sea, held between 6 m and 80
                // m, above the funnel's spot.
                float ride = Math.Clamp(f.Boat.Y - f.Sea, V(6f), V(80f));
                Vector3 cover = f.Funnel;
                cover.Y = f.Sea + ride;
                Vector3 holed = cover;
                return CameraPose.Looking(eye, holed, float.Lerp(62f, 74f, Ease(through)));
            }

            case IntroShot.Thrown:
            {
                Vector3 outward = -f.Seaward;
                Vector3 right = Vector3.Normalize(Vector3.Cross(f.Seaward, up));
                Vector3 eye = f.Rest + outward * V(4f) + right * V(9f) + up * V(2.2f);
                // The aim stays above the funnel until 0.15 of the shot, reaches the boat at 0.75,
                // and Ease's clamp holds it there.
                Vector3 aim = Vector3.Lerp(f.Funnel + up * V(22f), f.Boat, Ease((through - 0.15f) / 0.6f));
                return CameraPose.Looking(eye, aim, 60f);
            }

            case IntroShot.Impact:
            {
                Vector3 outward = -f.Seaward;
                Vector3 right = Vector3.Normalize(Vector3.Cross(f.Seaward, up));
                Vector3 eye = f.Landing + right * V(12f) + outward * float.Lerp(V(-2f), V(6f), Ease(through)) + up * V(2.6f);
                // Scaling by 1.4 brings the aim onto the body at about 0.71 of the shot.
                Vector3 aim = Vector3.Lerp(f.Landing + up * V(1f), f.Body + up * V(0.6f), Ease(through * 1.4f));
                return CameraPose.Looking(eye, aim, 54f);
            }

            case IntroShot.Plains:
            {
                float e = Ease(through);
                Vector3 outward = -f.Seaward;
                Vector3 right = Vector3.Normalize(Vector3.Cross(f.Seaward, up));
                // Pulls back from 5 m behind the rest point to 18 m outward while rising from 2.4
                // m to 26 m.
                Vector3 eye = f.Rest + outward * float.Lerp(V(-5f), V(18f), e) + right * V(3f) + up * float.Lerp(V(2.4f), V(26f), e);
                Vector3 far = f.Rest + outward * V(90f) + up * float.Lerp(V(1f), V(4f), e);
                return CameraPose.Looking(eye, far, 60f);
            }

            case IntroShot.GetUp:
            {
                (Vector3 from, Vector3 aim) = GetUpFraming(f.Body, f.BodyFacing, f.GetUpSide);
                CameraPose settled = CameraPose.Looking(from, aim, 55f);
                // Holds the settled framing until 0.62 of the shot, then eases toward the play
                // pose over the last 38%; both ends return a pose without blending.
                float take = Ease((through - 0.62f) / 0.38f);
                return take <= 0f ? settled : take >= 1f ? f.Play : settled.Toward(f.Play, take);
            }

            // Any other shot, None included, gets the chase camera with no speed widening.
            default:
                return Chase(f, 0f);
        }
    }

    /// Where the camera sits while the body gets up: behind it and off to the given side,
    /// looking a little ahead of it.
    public static (Vector3 Eye, Vector3 Aim) GetUpFraming(Vector3 body, float facing, float side)
    {
        // `facing` is an angle in the horizontal plane. The eye sits 4.5 m behind and 1.5 m up,
        // and `side` scales a 2.6 m offset to the right, so a negative value moves it to the left.
        Vector3 front = new(MathF.Cos(facing), 0f, MathF.Sin(facing));
        Vector3 right = Vector3.Normalize(Vector3.Cross(front, Vector3.UnitY));
        Vector3 eye = body - front * V(4.5f) + right * (V(2.6f) * side) + Vector3.UnitY * V(1.5f);
        Vector3 aim = body + front * V(1.5f) + Vector3.UnitY * V(0.8f);
        return (eye, aim);
    }

    // Falls back to the boat while no chase focus has been set.
    private static Vector3 ChaseFocusOf(IntroFrame f)
        => f.ChaseFocus == default ? f.Boat : f.ChaseFocus;

    /// The chase camera behind the focus, looking ahead along the course.
    /// `speedKick` widens the field of view with speed.
    public static CameraPose Chase(IntroFrame f, float speedKick)
    {
        Vector3 course = f.Course;
        Vector3 focus = ChaseFocusOf(f);
        Vector3 eye = OverSea(f, focus - course * V(ChaseBackMetres), ChaseUpMetres);
        Vector3 aim = OverSea(f, focus + course * V(ChaseLookMetres), ChaseAimMetres);
        // The speed kick is clamped to 0..1 and adds up to 8 degrees; a kick of 0.5 gives a field
        // of view of 74.
        return CameraPose.Looking(eye, aim, PlayFov + 8f * Math.Clamp(speedKick, 0f, 1f));
    }
}
