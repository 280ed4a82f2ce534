using System.Numerics;

namespace Belnozo.Core.WorldBoss;

/// <summary>
/// The sums a boss is made of, with no world and no model behind them, so that a contest between a swing and
/// a sphere — and the turning of the body toward one — can be tried exactly.
/// </summary>
public static class WorldBossMath
{
    /// <summary>Whether the segment <paramref name="a"/>–<paramref name="b"/> comes within the sphere, and where along it it first does.</summary>
    public static bool SegmentHitsSphere(Vector3 a, Vector3 b, Vector3 centre, float radius, out float t)
    {
        // (a + (b−a)·t − centre)² = r², a quadratic in t: two roots when the line crosses the ball, none when it
        // misses. The smaller root in [0, 1] is where a swing first meets it; zero when it begins inside.
        Vector3 direction = b - a;
        Vector3 from = a - centre;
        float aa = direction.LengthSquared();
        t = 0f;
        float c = from.LengthSquared() - radius * radius;
        if (c <= 0f)
        {
            return true; // Standing inside the ball is being hit by it.
        }

        if (aa < 1e-8f)
        {
            return false; // A swing that has not moved has not hit anything.
        }

        float half = Vector3.Dot(from, direction);
        if (half > 0f)
        {
            return false; // The segment is leaving the ball, not entering it.
        }

        // Dividing the usual discriminant by four, as the half coefficient allows: half² − aa·c.
        float discriminant = half * half - aa * c;
        if (discriminant < 0f)
        {
            return false;
        }

        // The nearer root. With c above zero and half at or below zero, it is never negative, so
        // only the far end needs checking.
        t = (-half - MathF.Sqrt(discriminant)) / aa;
        return t <= 1f;
    }

    /// <summary>How far a point is from the nearest part of a segment.</summary>
    public static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 direction = b - a;
        float lengthSquared = direction.LengthSquared();
        // A segment of zero length is taken as its start point, which avoids dividing by almost
        // nothing.
        float along = lengthSquared < 1e-8f
            ? 0f
            : Math.Clamp(Vector3.Dot(p - a, direction) / lengthSquared, 0f, 1f);
        return Vector3.Distance(p, a + direction * along);
    }

    /// <summary>How far apart two points are on the ground alone, ignoring height.</summary>
    public static float Flat(Vector3 a, Vector3 b)
    {
        float ex = a.X - b.X, ez = a.Z - b.Z;
        return MathF.Sqrt(ex * ex + ez * ez);
    }

    /// <summary>Any turn brought to within half a circle either way.</summary>
    public static float Wrap(float radians)
    {
        // Loops rather than a remainder. A value already within half a circle passes through
        // unchanged, and 3π comes out as π.
        while (radians > MathF.PI)
        {
            radians -= 2f * MathF.PI;
        }

        while (radians < -MathF.PI)
        {
            radians += 2f * MathF.PI;
        }

        return radians;
    }

    /// <summary>The way to the target, turned toward by at most <paramref name="step"/>.</summary>
    public static float TurnToward(float from, float to, float step)
    {
        // Wrapping the error first means the turn always goes the short way. From 3 to −3 the
        // error is about +0.28, not −6.
        float error = Wrap(to - from);
        return from + Math.Clamp(error, -step, step);
    }

    /// <summary>The way from a point to another — on the ground, so height never has a bearing.</summary>
    public static float Heading(Vector3 from, Vector3 to) => MathF.Atan2(to.Z - from.Z, to.X - from.X);

    /// <summary>A phase that eases in and out — zero at the start, one at the end, and level with both.</summary>
    public static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // The smoothstep curve: its slope is zero at both ends, and t = 0.5 gives 0.5.
        return t * t * (3f - 2f * t);
    }
}
