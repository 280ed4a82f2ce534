using System.Numerics;
using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// The rain's (or the snow's) curtain round the eye. Each drop keeps a place of its own in the
/// world - a column in a square round the eye that wraps as the eye moves, and a height that falls
/// with the time and wraps to the curtain's top - so the curtain never swims with the camera. A drop
/// is handed on only where nothing roofs its column above it.
/// </summary>
public static class PrecipCurtain
{
    /// <summary>How far below the eye the curtain reaches, as a share of how far it stands above.</summary>
    private const float BelowShare = 0.25f;

    public static void Emit(Camera camera, WeatherFrame frame, IVoxelSource world, WeatherConfig cfg,
        RoofCache roofs, List<DrawnDrop> drops) =>
        Emit(camera.Position, frame, world, cfg, roofs, drops);

    /// <summary>Fill <paramref name="drops"/> with this frame's drops round <paramref name="eye"/>.</summary>
    public static void Emit(Vector3 eye, WeatherFrame frame, IVoxelSource world, WeatherConfig cfg,
        RoofCache roofs, List<DrawnDrop> drops)
    {
        drops.Clear();
        var look = frame.Look;
        // Indoors (in a dungeon) nothing falls.
        if (frame.Indoors || look.Precip == Precip.None) return;
        int count = PrecipLattice.Count(cfg.PrecipMaxDrops, look.PrecipDensity, frame.Strength);
        if (count <= 0) return;

        float reach = MathF.Max(1f, WorldScale.ToVoxels(cfg.PrecipRadiusMetres));
        float above = MathF.Max(1f, WorldScale.ToVoxels(cfg.PrecipTopMetres));
        float below = above * BelowShare;
        float height = above + below;
        float fall = WorldScale.ToVoxels(look.Precip switch
        {
            Precip.Snow => cfg.SnowFallMetresPerSecond,
            Precip.Acid => cfg.AcidFallMetresPerSecond,
            _ => cfg.RainFallMetresPerSecond,
        });
        // The drops lean with the wind, and snow leans further for falling slower.
        Vector2 wind = WorldScale.ToVoxels(1f) * frame.WindMetresPerSecond * (look.Precip == Precip.Snow ? 0.5f : 0.25f);
        Vector3 motion = Vector3.Normalize(new Vector3(wind.X, -MathF.Max(0.1f, fall), wind.Y));

        int bottom = (int)MathF.Floor(eye.Y - below);
        int top = (int)MathF.Ceiling(eye.Y + above);
        roofs.BeginFrame(world, bottom, top, (int)MathF.Floor(eye.X), (int)MathF.Floor(eye.Z), (int)MathF.Ceiling(reach));
        for (int i = 0; i < count; i++)
        {
            float phase = Hash(i, 3);
            // How far the drop has come since it was made, which also carries it along the wind.
            float fallen = frame.Time * fall + phase * height;
            float drift = fallen / MathF.Max(0.1f, fall);
            float x = Wrap(Hash(i, 1) * 2f * reach + wind.X * drift, eye.X - reach, 2f * reach);
            float z = Wrap(Hash(i, 2) * 2f * reach + wind.Y * drift, eye.Z - reach, 2f * reach);
            // The height falls through the curtain and wraps back to its top.
            float y = Wrap(-fallen, eye.Y - below, height);
            if (look.Precip == Precip.Snow)
            {
                // Flakes sway as they come down.
                x += MathF.Sin(frame.Time * 1.3f + phase * 40f) * 0.6f;
                z += MathF.Cos(frame.Time * 1.1f + phase * 31f) * 0.6f;
            }
            if (!roofs.Falls((int)MathF.Floor(x), (int)MathF.Floor(z), y)) continue;
            drops.Add(new DrawnDrop(new Vector3(x, y, z), motion));
        }
        roofs.EndFrame();
    }

    /// <summary>A world coordinate held to the span from <paramref name="start"/>, so the same drop
    /// keeps its place in the world as the span moves with the eye.</summary>
    private static float Wrap(float anchored, float start, float span) => start + Mod(anchored - start, span);

    private static float Mod(float a, float m) => a - m * MathF.Floor(a / m);

    /// <summary>A fixed hash of a drop's index into [0, 1).</summary>
    private static float Hash(int a, int b)
    {
        unchecked
        {
            int n = a * 73856093 ^ b * 19349663 ^ 0x5bd1e995;
            n = (n ^ (n >>> 13)) * 1540483477;
            n ^= n >>> 15;
            return (n & 0xFFFFFF) / (float)0x1000000;
        }
    }
}
