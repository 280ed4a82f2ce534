using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Where the guide's row of arrow marks sits for one frame: pure geometry, no batch and no GL, so the
/// layout can be tested and shared by every scene that draws it.
/// </summary>
/// <remarks>Distances here are in metres and converted to voxels through WorldScale.</remarks>
public static class GuidePath
{
    /// <summary>The spacing between marks along the line.</summary>
    public const float SpacingMetres = 1.3f;

    /// <summary>How fast the marks flow along the line.</summary>
    public const float FlowMetresPerSecond = 1.4f;

    /// <summary>The near end: a stretch out from the feet stays bare, so marks never appear underfoot.</summary>
    public const float StartMetres = 1.4f;

    /// <summary>How far short of the goal the line stops.</summary>
    public const float StopShortMetres = 1.3f;

    /// <summary>The far reach of the line.</summary>
    public const float ReachMetres = 64f;

    /// <summary>How far along the line the marks fade in and out at its ends.</summary>
    public const float FadeMetres = 2.2f;

    /// <summary>How far the marks are lifted off the terrain.</summary>
    public const float LiftVoxels = 0.07f;

    /// <summary>How long a mark's chevron arms are, from its tip.</summary>
    public const float ArmMetres = 0.5f;

    /// <summary>The chevron stroke's width.</summary>
    public const float ArmWidthMetres = 0.16f;

    /// <summary>The marker ring's base radius.</summary>
    public const float RingMetres = 1.25f;

    /// <summary>The fraction by which the marker ring's radius swells and shrinks.</summary>
    public const float RingBreathe = 0.08f;

    /// <summary>Converts a length in metres to voxel units.</summary>
    /// <param name="metres">metres, the unit these constants are defined in.</param>
    private static float V(float metres)
    {
        // Every metre constant passes through here, so a change of world scale moves all the
        // geometry together.
        return WorldScale.ToVoxels(metres);
    }

    /// <summary>One mark of the path for this frame:
    /// its tip position, the unit direction it travels toward, and its opacity.</summary>
    /// <param name="Tip">where the chevron's point sits.</param>
    /// <param name="Heading">the unit direction the mark travels, toward the goal.</param>
    /// <param name="Alpha">its opacity, 0 to 1, ramping in at both ends of the line.</param>
    public readonly record struct Mark(Vector3 Tip, Vector3 Heading, float Alpha);

    /// <summary>
    /// The marks to draw this frame, walking the whole line from the goal back toward the traveller.
    /// </summary>
    /// <param name="feet">where the traveller stands.</param>
    /// <param name="goal">the point the line leads to.</param>
    /// <param name="time">seconds since the guide was lit, advancing the marks' flow.</param>
    /// <param name="reveal">0..1, how much of the line is shown: 0 is nothing, 1 the whole.</param>
    /// <param name="groundTop">the surface height under a point, the caller's terrain sampling.</param>
    /// <param name="into">cleared and filled, so the caller's one list serves every frame.</param>
    public static void Marks(Vector3 feet, Vector3 goal, float time, float reveal,
        Func<float, float, float> groundTop, List<Mark> into)
    {
        into.Clear();
        if (reveal <= 0f)
        {
            return;
        }
        Vector2 delta = new Vector2(goal.X - feet.X, goal.Z - feet.Z);
        float totalLength = delta.Length();
        // Only the horizontal distance counts; a goal straight above or below the feet gives no
        // direction and draws nothing.
        if (totalLength < 0.001f)
        {
            return; // on top of the target: a line has no length
        }
        Vector2 direction = delta / totalLength;
        Vector3 heading = new Vector3(direction.X, 0f, direction.Y);
        float start = V(StartMetres);
        float spacing = V(SpacingMetres);
        float stoppedShort = V(StopShortMetres);
        float fade = V(FadeMetres);
        float reach = V(ReachMetres);
        // Where the line ends on its own: the reveal bounds it further while the line is still being drawn.
        float end = MathF.Min(totalLength - stoppedShort, reach);
        if (end <= start)
        {
            return;
        }
        float shownEnd = start + (end - start) * Math.Clamp(reveal, 0f, 1f);
        // True only when the reach cut the line short, so only then does the far end fade instead
        // of stopping at the goal.
        bool reached = totalLength - stoppedShort > reach;
        // The phase is the flow offset within one spacing; C# remainder keeps the dividend's sign,
        // hence the correction below.
        float phase = time * V(FlowMetresPerSecond) % spacing;
        if (phase < 0f)
        {
            phase += spacing; // keeps the marks advancing when the clock is negative
        }
        // The first mark within the shown stretch, walked up in whole periods so no position drifts between
        // frames, which is what would make the marks swim rather than flow.
        int step = Math.Max(0, (int)MathF.Floor((totalLength - shownEnd - stoppedShort - (spacing - phase)) / spacing));
        while (true)
        {
            float fromTarget = stoppedShort + step * spacing + (spacing - phase);
            float distance = totalLength - fromTarget;
            // Marks are walked toward the traveller, so once one falls inside the bare start
            // stretch every later one would too.
            if (distance < start)
            {
                break;
            }
            if (distance > shownEnd)
            {
                step++;
                continue;
            }
            // Four ramps multiply: in from the start, in from the stop near the goal, out at the
            // reach cut and out at the reveal edge.
            float along = Smooth((distance - start) / fade)
                * Smooth((fromTarget - stoppedShort) / (fade * 0.6f))
                * (reached ? Smooth((end - distance) / fade) : 1f)
                * (reveal < 1f ? Smooth((shownEnd - distance) / (fade * 0.5f)) : 1f);
            // Marks faded almost to nothing are skipped rather than drawn.
            if (along > 0.01f)
            {
                float x = goal.X - direction.X * fromTarget;
                float z = goal.Z - direction.Y * fromTarget;
                into.Add(new Mark(new Vector3(x, groundTop(x, z) + LiftVoxels, z), heading, along));
            }
            step++;
        }
    }

    /// <summary>A soft step over 0..1 with zero slope at both ends, so a mark never switches on or off.</summary>
    /// <param name="t">the quantity t.</param>
    private static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // Smoothstep: t of 0.5 gives 0.5, and the slope is zero at 0 and 1.
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// The two arms of one mark's chevron, each as the four corners of its stroke in world space,
    /// in order so the two triangles run without a gap; both arms run back from the tip, one to each side.
    /// </summary>
    /// <param name="mark">the mark to trace.</param>
    /// <param name="grow">1 at rest; smaller values draw the chevron shorter and thinner.</param>
    public static ((Vector3, Vector3, Vector3, Vector3), (Vector3, Vector3, Vector3, Vector3)) Arms(Mark mark, float grow = 1f)
    {
        Vector3 back = -mark.Heading;
        // The side vector is the heading turned a quarter turn in the ground plane.
        Vector3 side = new Vector3(-mark.Heading.Z, 0f, mark.Heading.X);
        Vector3 tip = mark.Tip;
        float arm = V(ArmMetres) * grow;
        float half = V(ArmWidthMetres) * 0.5f * grow;

        (Vector3, Vector3, Vector3, Vector3) One(float sign)
        {
            // The weights 0.766 and 0.64 are about cos 40 and sin 40 degrees; normalizing keeps
            // the arm exactly one arm length.
            Vector3 dir = Vector3.Normalize(back * 0.766f + side * (0.64f * sign)); // arm about 40 degrees off the back
            Vector3 width = new Vector3(-dir.Z, 0f, dir.X) * half;
            Vector3 inner = tip + dir * arm;
            // Outer tail, inner tail, inner head, outer head.
            return (tip - width, inner - width, inner + width, tip + width);
        }

        return (One(1f), One(-1f));
    }

    /// <summary>The marker ring's breathing radius, swinging around RingMetres by RingBreathe.</summary>
    /// <param name="time">time.</param>
    public static float RingRadius(float time)
    {
        // The radius swings about 0.55 times a second, between 0.92 and 1.08 of the base radius.
        return V(RingMetres) * (1f + (RingBreathe * MathF.Sin(time * (MathF.PI * 2f) * 0.55f)));
    }
}
