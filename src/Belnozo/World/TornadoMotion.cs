/*
 * Steers a tornado's ground point each frame by blending a capped pull toward the player with a
 * sinusoidal wander. Beyond the leash distance, that blend is replaced by heading straight at the
 * player. Every LookSeconds it probes a point ahead for a mountain, turning 90° to a side kept for
 * the whole run of refusals, or dying once too many probes in a row hit one. The same tick samples
 * ground height, which GroundY then follows at a capped speed.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;

namespace Belnozo.World;

public static class TornadoMotion
{
    public const float LookSeconds = 0.5f;
    public const float LookAheadMetres = 6f;
    public const int RefusalsToLift = 3;
    public const float WanderRadiansPerSecond = 0.8f;
    public const float WanderCycleSeconds = 21f;
    public const float FootMetresPerSecond = 6f;

    /// <summary>Applies one simulation step.</summary>
    /// <param name="state">The requested state.</param>
    /// <param name="dt">The dt.</param>
    /// <param name="player">The player.</param>
    /// <param name="mountainAt">The mountain at.</param>
    /// <param name="groundHeight">The ground height.</param>
    /// <param name="leashVoxels">The leash voxels.</param>
    /// <param name="rand">The rand.</param>
    /// <param name="cfg">The cfg.</param>
    public static void Step(ref TornadoState state, float dt, Vector2 player,
                            Func<int, int, bool> mountainAt,
                            Func<int, int, int> groundHeight,
                            float leashVoxels, Random rand, WeatherConfig cfg)
    {
        if (!state.Alive) return;
        state.Age += dt;
        Vector2 toPlayer = player - state.Ground;
        float seek = MathF.Atan2(toPlayer.Y, toPlayer.X);
        // Wrap folds the difference into [-π, π], giving the shorter turn: seek 3.0 and heading
        // -3.0 differ by 6.0, which wraps to about -0.28.
        float error = Wrap(seek - state.Heading);
        float wander = WanderRadiansPerSecond
            * MathF.Sin(2f * MathF.PI * state.Age / WanderCycleSeconds);
        // Clamping the error to ±1 rad caps the pull at TornadoSeek rad/s, so large errors all
        // turn at the same rate.
        float pull = cfg.TornadoSeek * Math.Clamp(error, -1f, 1f);
        state.Heading = Wrap(state.Heading + (wander + pull) * dt);
        if (toPlayer.Length() > leashVoxels) state.Heading = seek;
        state.LookTimer -= dt;
        if (state.LookTimer <= 0f)
        {
            // Adding rather than resetting keeps the cadence when dt overshoots: a timer at -0.1
            // becomes 0.4.
            state.LookTimer += LookSeconds;
            Vector2 ahead = state.Ground
                + Direction(state.Heading) * WorldScale.ToVoxels(LookAheadMetres);
            bool wall = mountainAt((int)MathF.Floor(ahead.X), (int)MathF.Floor(ahead.Y));
            if (wall)
            {
                // The side is chosen only on the first refusal of a run, so a later refusal turns
                // the same way again.
                if (state.Refusals == 0) state.TurnSign = rand.NextDouble() < 0.5 ? -1 : 1;
                // With RefusalsToLift at 3, at most two 90° turns happen; a third wall in a row
                // ends the tornado.
                if (++state.Refusals >= RefusalsToLift)
                {
                    state.Alive = false;
                    return;
                }
                state.Heading = Wrap(state.Heading + state.TurnSign * (MathF.PI / 2f));
            }
            else state.Refusals = 0;
            // Height is sampled under the current ground point, not at the probe ahead.
            state.TargetGroundY = groundHeight(
                (int)MathF.Floor(state.Ground.X), (int)MathF.Floor(state.Ground.Y));
        }
        state.Ground += Direction(state.Heading)
            * (WorldScale.ToVoxels(cfg.TornadoSpeedMetresPerSecond) * dt);
        float stride = WorldScale.ToVoxels(FootMetresPerSecond) * dt;
        // The height change is capped at stride per step, so a cliff below is reached gradually
        // rather than in one frame.
        state.GroundY += Math.Clamp(state.TargetGroundY - state.GroundY, -stride, stride);
    }

    /// <param name="heading">The heading.</param>
    public static Vector2 Direction(float heading)
        => new(MathF.Cos(heading), MathF.Sin(heading));

    /// <param name="radians">The radians.</param>
    public static float Wrap(float radians)
        => MathF.IEEERemainder(radians, 2f * MathF.PI);
}
