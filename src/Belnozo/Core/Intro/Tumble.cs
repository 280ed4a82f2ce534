using System;
using System.Numerics;
using Belnozo.Entities;

namespace Belnozo.Core.Intro;

/// <summary>
/// The body falls out of the trick, bounces once and slides to a stop.
/// An authored path: a flight to the ground, one bounce, then a settling slide to rest.
/// </summary>
public sealed class Tumble
{
    public const float FlightSeconds = 0.95f;
    public const float BounceSeconds = 0.50f;
    public const float SlideSeconds = 0.60f;
    public const float Seconds = FlightSeconds + BounceSeconds + SlideSeconds;

    private readonly Vector3 _from;
    private readonly Vector3 _first;
    private readonly Vector3 _second;
    private readonly Vector3 _rest;
    private readonly float _flightApex;
    private readonly float _bounceApex;

    public Tumble(Vector3 from, Vector3 rest, Func<float, float, float> groundTop)
    {
        _from = from;
        _rest = rest;
        // First touchdown at 58% of the way to rest, the bounce landing at 84%, both snapped onto
        // the ground.
        var spot = Vector3.Lerp(from, rest, 0.58f);
        var second = Vector3.Lerp(from, rest, 0.84f);
        spot.Y = groundTop(spot.X, spot.Z);
        second.Y = groundTop(second.X, second.Z);
        _first = spot;
        _second = second;

        // world metres, converted to voxels
        _flightApex = World.WorldScale.ToVoxels(2.6f);
        _bounceApex = World.WorldScale.ToVoxels(0.8f);
        Facing = MathF.Atan2(rest.Z - from.Z, rest.X - from.X);
        Feet = from;
    }

    /// <summary>Where the body's feet are this frame - what the render reads.</summary>
    public Vector3 Feet { get; private set; }
    public float Facing { get; }
    public float Elapsed { get; private set; }
    public bool Resting => Elapsed >= Seconds;

    /// <summary>0 airborne; 1 bounce; 2 slide; 3 at rest.</summary>
    public int Stretch
    {
        get
        {
            if (Elapsed < FlightSeconds)
                return 0;
            if (Elapsed < FlightSeconds + BounceSeconds)
                return 1;
            if (Elapsed < Seconds)
                return 2;
            return 3;
        }
    }

    public void Step(float dt)
    {
        // Negative steps are ignored and time stops at Seconds, so Feet settles on the rest point.
        Elapsed = MathF.Min(Seconds, Elapsed + MathF.Max(0, dt));
        Feet = At(Elapsed);
    }

    /// <summary>Where the feet are a given time after the fall began.</summary>
    public Vector3 At(float t)
    {
        if (t < FlightSeconds)
            return Arc(_from, _first, _flightApex, t / FlightSeconds);

        t -= FlightSeconds;

        if (t < BounceSeconds)
            return Arc(_first, _second, _bounceApex, t / BounceSeconds);

        t -= BounceSeconds;
        // The clamp holds the body at rest for any time past the end.
        float u = Math.Clamp(t / SlideSeconds, 0f, 1f);
        // Ease-out: the slide is half done in about 0.29 of its time.
        u = 1f - (1f - u) * (1f - u);                  // slide, settling
        return Vector3.Lerp(_second, _rest, u);
    }

    private static Vector3 Arc(Vector3 a, Vector3 b, float apex, float u)
    {
        var flat = Vector3.Lerp(a, b, u);
        var flatY = float.Lerp(a.Y, b.Y, u);
        // Parabola above the straight line, zero at both ends and exactly apex at u=0.5.
        flat.Y = flatY + 4f * apex * u * (1f - u);
        return flat;
    }
}
