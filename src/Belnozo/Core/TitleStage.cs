using System.Numerics;
using Belnozo.World;
using Belnozo.World.Lod;

namespace Belnozo.Core;

/// <summary>
/// The next title scene, staged behind the one on show: its own world and far field, streamed and
/// uploaded round the eye its first shot opens on until it is loaded, and how long that took.
/// </summary>
public sealed class TitleStage
{
    public TitleStage(TitleScene scene, VoxelWorld world, LodField lod)
    {
        Scene = scene;
        World = world;
        Lod = lod;
        Eye = scene.Generator is { } generator ? TitleShow.EyeFor(generator, scene.Subject) : scene.Subject?.Anchor ?? Vector3.Zero;
    }

    public TitleScene Scene { get; }

    public VoxelWorld World { get; }

    public LodField Lod { get; }

    /// <summary>The eye the scene opens on, which the staging loads round.</summary>
    public Vector3 Eye { get; }

    /// <summary>Seconds since the scene was staged.</summary>
    public float Seconds { get; private set; }

    /// <summary>Everything round the eye is built.</summary>
    public bool Loaded { get; private set; }

    /// <summary>How many seconds after staging it was loaded; null while it is not.</summary>
    public float? LoadedSeconds { get; private set; }

    /// <summary>One frame of staging: stream the world round the eye, grow and upload the far field.</summary>
    public void Update(LodRenderer? renderer, float elapsed, float crossfadeSeconds, int uploadBytes, float dt)
    {
        Seconds += dt;
        World.Update(Eye);
        Lod.Update(World.Generator, World, Eye, World.RenderRadius, World.ViewRadius, elapsed, crossfadeSeconds);
        renderer?.UploadPending(Lod, elapsed, uploadBytes);
        if (Loaded) return;
        Loaded = TitleShow.Loaded(World, Lod, Eye);
        if (Loaded) LoadedSeconds = Seconds;
    }
}
