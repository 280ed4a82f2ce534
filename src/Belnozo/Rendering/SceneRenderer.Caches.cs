using System.Numerics;
using Belnozo.World;

namespace Belnozo.Rendering;

public sealed partial class SceneRenderer
{
    /// <summary>A building's detail as the worker prepared it: the body's cells and each door's own.</summary>
    private sealed record PreparedBuildingDetail(
        BuildingDetailModel.Prepared? Body,
        List<(int Door, BuildingDetailModel.Prepared Cells)> Doors);

    /// <summary>
    /// A building's detail on the GPU: the body, and each door apart so an open door stops
    /// drawing. Provisional while any of it was lit before its chunks' light arrived.
    /// </summary>
    private sealed class BuildingDetailCacheEntry : IDisposable
    {
        public BuildingDetailModel? Body;
        public readonly List<(int Door, BuildingDetailModel Model)> Doors = new();
        public int BuiltOnFrame;

        public bool Provisional => Body is { Provisional: true } || Doors.Exists(d => d.Model.Provisional);

        /// <summary>Whether the light any provisional part waited on has arrived since.</summary>
        public bool LightArrived(VoxelWorld world) =>
            Body is { Provisional: true } body && body.LightArrived(world)
            || Doors.Exists(d => d.Model.Provisional && d.Model.LightArrived(world));

        public void Dispose()
        {
            Body?.Dispose();
            Body = null;
            foreach (var (_, model) in Doors)
            {
                model.Dispose();
            }
            Doors.Clear();
        }
    }

    /// <summary>A farm bed tile's model, with the ground stamps it was read under.</summary>
    private sealed class BedTileEntry : IDisposable
    {
        public (ChunkPos pos, int stamp)[] Ground = [];
        public int CheckedOnFrame;
        public BuildingDetailModel? Model;

        public void Dispose()
        {
            Model?.Dispose();
            Model = null;
        }
    }

    /// <summary>A house ghost for the homestead edit: its bake, then its model once uploaded.</summary>
    private sealed class GhostHouse : IDisposable
    {
        public Task<VoxelModel.Baked>? Job;
        public int Seen;
        public VoxelModel? Model;
        public bool Failed;
        public int Tall;

        public void Dispose()
        {
            Model?.Dispose();
            Model = null;
        }
    }

    /// <summary>A wall ghost for the homestead edit: its bake, then its model, where it stands and where its light is read.</summary>
    private sealed class GhostWall : IDisposable
    {
        public Task<WallBake?>? Job;
        public int Seen;
        public VoxelModel? Model;
        public Vector3 Origin;
        public Vector3 Light;
        public bool Failed;

        public void Dispose()
        {
            Model?.Dispose();
            Model = null;
        }
    }
}

/// <summary>
/// A wall ghost's bake: the model, the world corner its canvas starts at, its height in blocks,
/// how many blocks it stamps, and the world height just over its top.
/// </summary>
internal sealed record WallBake(VoxelModel.Baked Baked, Vector3 Origin, int Tall, int Blocks, int TopY);
