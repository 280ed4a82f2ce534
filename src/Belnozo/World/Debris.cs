/*
 * Simulates debris cubes torn up by a tornado. Each cube first orbits the funnel, spinning, rising
 * at a fixed rate, and springing toward a radius tied to the funnel's width at its height. Once
 * its rise time runs out, it is flung off as a free projectile under gravity that fades out. Torn
 * builds a cube already at its orbit radius, Step advances one frame and makes the switch once,
 * and Offset gives its position in either phase.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;

namespace Belnozo.World;

public static class Debris
{
    /// <summary>
    /// Cubes orbit at 1.2 times the funnel radius at their height, so 20% wider than the funnel
    /// itself.
    /// </summary>
    public const float WallRatio = 1.2f;

    /// <summary>
    /// Already in voxels per second, unlike the metre constants below, which Step converts with
    /// WorldScale.ToVoxels.
    /// </summary>
    public const float RiseVoxelsPerSecond = 12f;
    /// <summary>
    /// Fraction of the radius gap closed per second; at dt = 1/60 a cube closes a tenth of the gap
    /// per frame, and dt of 1/6 s or more snaps it to the target.
    /// </summary>
    public const float SpringPerSecond = 6f;
    public const float FlingMetresPerSecond = 12f;
    public const float FlingGravityMetresPerSecondSquared = 22f;
    public const float FadeSeconds = 1.5f;

    /// <summary>Creates it.</summary>
    /// <param name="block">The requested block.</param>
    /// <param name="angle">The angle.</param>
    /// <param name="height">The height.</param>
    /// <param name="groundY">The ground Y coordinate.</param>
    /// <param name="riseSeconds">The rise seconds.</param>
    /// <param name="spin">The spin.</param>
    /// <param name="cfg">The cfg.</param>
    public static DebrisCube Torn(BlockType block, float angle, float height,
                                  float groundY, float riseSeconds, float spin,
                                  WeatherConfig cfg) => new()
    {
        Block = block, Angle = angle, Spin = spin, Height = height,
        Radius = WallRatio * TornadoShape.RadiusAt(groundY + height, groundY, cfg),
        RiseSeconds = riseSeconds,
    };

    /// <summary>Applies one simulation step.</summary>
    /// <param name="cube">The requested cube.</param>
    /// <param name="dt">The dt.</param>
    /// <param name="groundY">The ground Y coordinate.</param>
    /// <param name="cfg">The cfg.</param>
    public static void Step(ref DebrisCube cube, float dt, float groundY,
                            WeatherConfig cfg)
    {
        if (cube.Flung)
        {
            cube.Offset += cube.Velocity * dt;
            cube.Velocity.Y -= WorldScale.ToVoxels(FlingGravityMetresPerSecondSquared) * dt;
            // Fade climbs from its value at release toward 1 over FadeSeconds and then holds at 1.
            cube.Fade = MathF.Min(1f, cube.Fade + dt / FadeSeconds);
            return;
        }
        cube.Age += dt;
        cube.Angle += cube.Spin * dt;
        cube.Height += RiseVoxelsPerSecond * dt;
        float target = WallRatio * TornadoShape.RadiusAt(groundY + cube.Height, groundY, cfg);
        cube.Radius += (target - cube.Radius) * MathF.Min(1f, SpringPerSecond * dt);
        // The releasing step still advances the orbit first, so the fling starts from the latest
        // orbit position.
        if (cube.Age < cube.RiseSeconds) return;
        var outward = new Vector3(MathF.Cos(cube.Angle), 0f, MathF.Sin(cube.Angle));
        // Rotating outward by +90° in XZ gives the orbit's direction of travel, and Spin × Radius
        // its linear speed, so the throw carries the orbit's sideways momentum.
        var tangent = new Vector3(-outward.Z, 0f, outward.X) * (cube.Spin * cube.Radius);
        // Must run before Flung is set, because Offset only computes the orbit position while
        // Flung is false.
        cube.Offset = Offset(in cube);
        cube.Velocity = outward * WorldScale.ToVoxels(FlingMetresPerSecond) + tangent;
        cube.Flung = true;
    }

    /// <summary>Offset.</summary>
    /// <param name="cube">The requested cube.</param>
    public static Vector3 Offset(in DebrisCube cube) => cube.Flung
        ? cube.Offset
        : new Vector3(MathF.Cos(cube.Angle) * cube.Radius, cube.Height,
                      MathF.Sin(cube.Angle) * cube.Radius);
}
