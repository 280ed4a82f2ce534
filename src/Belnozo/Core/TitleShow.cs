using System.Numerics;
using Belnozo.World;
using Belnozo.World.Lod;

namespace Belnozo.Core;

/// <summary>
/// The title show's rules, kept off the game so the probes and the self-tests read the same ones:
/// where the camera stands for a shot and how it rides the ground, when a scene is loaded, when the
/// show moves on to the next scene, and whose hour the clock shows.
/// </summary>
public static class TitleShow
{
    /// <summary>The least a scene is up before the next may come in.</summary>
    public const float ShownSeconds = 28f;

    /// <summary>How long the next scene may load before it is brought in, loaded or not.</summary>
    public const float LoadingSeconds = 40f;

    /// <summary>The lowest the ground under the camera is ever taken to be: the sea.</summary>
    public const float LowestGround = 92f;

    /// <summary>The share of the detail ring built that reads as standing.</summary>
    public const float StandingShare = 0.9f;

    /// <summary>
    /// Whether to move on: the scene has been up long enough and the next is loaded - or the next
    /// has loaded so long it never will, and the title is not held for ever.
    /// </summary>
    public static bool ShouldChange(float secondsUp, bool ready, float secondsLoading) =>
        secondsUp >= ShownSeconds && (ready || secondsLoading >= LoadingSeconds);

    /// <summary>
    /// The clock for the next scene: a spot's own hour, the title's own again after a run of spots,
    /// or null to leave it. <paramref name="before"/> keeps the title's hour while spots show.
    /// </summary>
    public static float? ClockFor(float? hour, float clock, ref float? before)
    {
        if (hour is { } own)
        {
            before ??= clock;
            return own;
        }
        if (before is not { } title) return null;
        before = null;
        return title;
    }

    /// <summary>
    /// The ground the camera rides at a stand-off and bearing from the target: the highest of five
    /// probes round the bearing, eight blocks of arc apart, never below the sea.
    /// </summary>
    public static float GroundAt(TerrainGenerator world, Vector3 target, float standOff, float bearing)
    {
        float ground = LowestGround;
        float step = 8f / MathF.Max(1f, standOff);
        for (int i = 0; i < 5; i++)
        {
            float probe = bearing + (i - 2) * step;
            ground = MathF.Max(ground, world.GetHeight(
                (int)(target.X + MathF.Cos(probe) * standOff),
                (int)(target.Z + MathF.Sin(probe) * standOff)));
        }
        return ground;
    }

    /// <summary>The eye of a shot at a bearing: at its stand-off, at its fixed height or its lift over the ground.</summary>
    public static Vector3 EyeAtShot(TerrainGenerator world, Vector3 anchor, VistaShot shot, float bearing)
    {
        float y = shot.FixedEyeY ?? GroundAt(world, anchor, shot.StandOff, bearing) + shot.EyeLift;
        return new Vector3(
            anchor.X + MathF.Cos(bearing) * shot.StandOff,
            y,
            anchor.Z + MathF.Sin(bearing) * shot.StandOff);
    }

    /// <summary>The eye a subject's first shot opens on; the anchor for a subject with no shot.</summary>
    public static Vector3 EyeFor(TerrainGenerator world, VistaSubject? subject)
    {
        if (subject is not { Shots.Count: > 0 }) return subject?.Anchor ?? Vector3.Zero;
        var shot = subject.Shots[0];
        return EyeAtShot(world, subject.Anchor, shot, shot.Bearing);
    }

    /// <summary>A trucking eye: <paramref name="distance"/> on from its start toward the subject along the bearing.</summary>
    public static Vector3 TruckEye(Vector3 start, float bearing, float distance) =>
        start - new Vector3(MathF.Cos(bearing), 0f, MathF.Sin(bearing)) * distance;

    /// <summary>
    /// The eye part way through a shot: <paramref name="along"/> runs -1 to 1 through the sweep,
    /// or from the truck's start through the authored pose (0) to its end.
    /// </summary>
    public static Vector3 EyeAlong(TerrainGenerator world, Vector3 anchor, VistaShot shot, float along)
    {
        if (shot.Trucks)
            return TruckEye(EyeAtShot(world, anchor, shot, shot.Bearing), shot.Bearing, shot.TruckOffset(along));
        return EyeAtShot(world, anchor, shot, shot.Bearing + along * shot.SweepRadians);
    }

    /// <summary>
    /// The camera part way through a shot, aimed so the anchor lands on the shot's frame point; a
    /// trucking shot keeps the aim it starts with.
    /// </summary>
    public static (Vector3, float, float) PoseAt(TerrainGenerator world, Vector3 anchor, VistaShot shot, float along,
        float fovDegrees, float aspect)
    {
        Vector3 eye = EyeAlong(world, anchor, shot, along);
        Vector3 aimFrom = shot.Trucks ? EyeAtShot(world, anchor, shot, shot.Bearing) : eye;
        var (yaw, pitch) = VistaFraming.Aim(aimFrom, anchor, shot.FrameX, shot.FrameY, fovDegrees, aspect);
        return (eye, yaw, pitch);
    }

    /// <summary>
    /// Everything the eye sees is built: every column of the detail ring round it drawn in detail,
    /// and past it, when a far field draws, no column that nothing draws.
    /// </summary>
    public static bool Loaded(VoxelWorld world, LodField? lod, Vector3 eye) =>
        world.ColumnsReadyAround(eye, world.RenderRadius) >= 1f && FarDrawn(world, lod, eye);

    /// <summary>The scene stands: nearly all of the detail ring round the eye is built, and the far field drawn.</summary>
    public static bool Standing(VoxelWorld world, LodField? lod, Vector3 eye) =>
        world.ColumnsReadyAround(eye, world.RenderRadius) >= StandingShare && FarDrawn(world, lod, eye);

    private static bool FarDrawn(VoxelWorld world, LodField? lod, Vector3 eye)
    {
        if (lod is null || world.ViewRadius <= world.RenderRadius) return true;
        var (undrawn, _) = lod.CountUndrawnColumns(world, VoxelWorld.WorldToChunk(eye), world.ViewRadius);
        return undrawn == 0;
    }
}
