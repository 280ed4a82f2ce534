using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>
/// Where a fish is, while it is being held — the approach, the held-out pose, and a spell holding it
/// overhead.
///
/// A pure function of time: the path here is anchored at where each hand actually is.
/// </summary>
public static class FishHold
{
    /// <summary>The longest a fish is drawn at in <see cref="Meal"/>, in metres.</summary>
    public const float MealMetres = 0.55f;

    /// <summary>
    /// At a facing of 0 this points along +X; at a quarter turn it points along +Z.
    /// </summary>
    public static Vector3 Forward(float facing)
    {
        // Cos on X and sin on Z.
        return new Vector3(MathF.Cos(facing), 0f, MathF.Sin(facing));
    }

    public static Vector3 Right(float facing)
    {
        // A quarter turn from Forward, in the ground plane.
        return new Vector3(-MathF.Sin(facing), 0f, MathF.Cos(facing));
    }

    /// <summary>
    /// The turn that lays the item's long axis along <paramref name="nose"/>.
    /// </summary>
    public static Quaternion Pointing(Vector3 nose, float pitch = 0f, float roll = 0f)
    {
        // Yaw comes from the ground-plane heading, and pitch is added onto the nose's own climb
        // angle.
        float yaw = MathF.Atan2(nose.Z, nose.X);
        float laid = pitch + MathF.Atan2(nose.Y, new Vector2(nose.X, nose.Z).Length());

        // A whole turn by matrices.
        return Quaternion.CreateFromRotationMatrix(
            Matrix4x4.CreateRotationX(roll) * Matrix4x4.CreateRotationZ(laid) * Matrix4x4.CreateRotationY(-yaw));
    }

    private static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // Smoothstep: at t = 0.5 this gives 0.5, with flat ends at 0 and 1; input outside 0..1 is
        // clamped.
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Where the fish is, <paramref name="seconds"/> after it was caught: carried from where it was to the
    /// right hand, held out, lifted overhead between both hands, then brought down and shrunk away.
    /// </summary>
    /// <param name="seconds">How long it has been held.</param>
    /// <param name="from">Where it was when it was caught.</param>
    /// <param name="rightHand">Where the right-hand clasp will be — passed as a <i>point</i>.</param>
    /// <param name="leftHand">Where the LEFT-hand clasp will be — passed as a point.</param>
    /// <param name="depthShare">
    /// How high above the hands the overhead fish is carried, as a share of its length.
    /// </param>
    public static Placement InScene(float seconds, Vector3 from, Vector3 rightHand, Vector3 leftHand, float facing, float lengthMetres, float depthShare)
    {
        float length = World.WorldScale.ToVoxels(lengthMetres);
        // A small wobble of ±0.18 rad, fed into the roll of the held poses.
        float flop = 0.18f * MathF.Sin(seconds * 9f);

        Placement HeldOut()
        {
            Vector3 nose = Forward(facing);
            return new Placement(rightHand + nose * (length * 0.38f) + new Vector3(0, -length * 0.04f, 0), Pointing(nose, pitch: -0.12f, roll: flop), length);
        }

        Placement Overhead()
        {
            Vector3 between = (rightHand + leftHand) * 0.5f;
            // With depthShare 1, the fish sits 0.45 of its length plus 5 cm above the midpoint
            // between the hands.
            float depth = length * depthShare * 0.45f + World.WorldScale.ToVoxels(0.05f);
            Vector3 nose = Right(facing);
            return new Placement(between + new Vector3(0, depth, 0), Pointing(nose, pitch: 0f, roll: flop * 0.6f), length);
        }

        const float handBetween = 0.55f;
        if (seconds < handBetween)
        {
            float t = Smooth(seconds / handBetween);
            Vector3 nose = Forward(facing);
            Vector3 heldOut = rightHand + nose * (length * 0.38f);
            Vector3 centre = Vector3.Lerp(from, heldOut, t);
            // A parabola that is zero at both ends and peaks at t = 0.5 with the full height of
            // 1.4 m plus a quarter of the length.
            float arc = 4f * t * (1f - t) * (World.WorldScale.ToVoxels(1.4f) + length * 0.25f);

            // The direction the turn closes onto: from the hand back toward where the fish was, or the
            // catcher's forward when the two coincide.
            Vector3 toward = from - rightHand;
            // This fallback keeps the normalise below from working on a zero vector.
            if (toward.LengthSquared() < 1e-4f) toward = nose;

            // Flattened, so the fish turns about the vertical.
            Vector3 flat = toward with { Y = 0f };
            // Going straight up or down flattens to zero and then normalises to NaN; only the
            // coincident case is guarded above.
            Vector3 toTowards = Vector3.Normalize(flat);
            return new Placement(centre + new Vector3(0, arc, 0), Pointing(toTowards, pitch: 0.5f * (1f - t), roll: MathF.Sin(seconds * 26f) * 0.6f), length);
        }

        // The phases run: approach 0–0.55 s, held out until 1.5 s, lifted until 1.85 s, overhead
        // until 3.6 s, then set down.
        if (seconds < 1.5f) return HeldOut();

        const float weighed = 1.85f;
        const float weighTime = weighed - 1.5f;
        const float show = 3.6f;
        const float setDown = 0.35f;
        const float gone = 4.3f;
        if (seconds < weighed) return Blend(HeldOut(), Overhead(), Smooth((seconds - 1.5f) / weighTime));
        if (seconds < show) return Overhead();

        float up = Smooth((seconds - show) / setDown);
        // Shrinking starts 0.2 s after setting down begins and reaches zero at 4.3 s; after that
        // the length is clamped to 0.
        float growIn = 1f - Smooth((seconds - show - 0.20f) / (gone - show - 0.20f));

        Placement posed = new Placement(rightHand, Pointing(new Vector3(0, -1f, 0) + Forward(facing) * 0.2f), length);
        Placement result = Blend(Overhead(), posed, up);
        // Length is overridden after the blend, so the shrink applies on top of the set-down
        // motion.
        return result with { Length = length * MathF.Max(0f, growIn) };
    }

    private static Placement Blend(Placement a, Placement b, float t) =>
        new(Vector3.Lerp(a.Centre, b.Centre, t), Quaternion.Slerp(a.Turn, b.Turn, t), float.Lerp(a.Length, b.Length, t));

    /// <summary>The fish held out in front, drawn no longer than <see cref="MealMetres"/>.</summary>
    public static Placement Meal(Vector3 rightHand, float facing, float lengthMetres)
    {
        // The length is capped in metres before converting, so a long fish is drawn at 0.55 m.
        float length = World.WorldScale.ToVoxels(MathF.Min(lengthMetres, MealMetres));
        Vector3 nose = Forward(facing);
        return new Placement(rightHand + nose * (length * 0.3f) + new Vector3(0, World.WorldScale.ToVoxels(0.04f), 0), Pointing(nose, pitch: 0.1f), length);
    }

    public readonly record struct Placement(Vector3 Centre, Quaternion Turn, float Length);
}
