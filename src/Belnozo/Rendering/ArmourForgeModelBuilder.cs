using Belnozo.Items;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// Forged armour as a block model, played from its blueprint's cells the way
/// <see cref="ForgeModelBuilder"/> plays a weapon's: each cell one voxel in its material's block,
/// the piece stood on the model's floor about its middle. The bench's preview shows the wearer's
/// body block inside it.
/// </summary>
public static class ArmourForgeModelBuilder
{
    private const int Middle = Chunk.Size / 2;

    /// <summary>Every voxel of the piece, in the model's chunk.</summary>
    public static IEnumerable<(int X, int Y, int Z, BlockType Block)> Voxels(ArmourBlueprint blueprint)
    {
        if (blueprint.Cells.Count == 0) yield break;
        int floor = blueprint.Cells.Min(c => c.Y);
        foreach (var cell in blueprint.Cells)
            yield return (cell.X + Middle, cell.Y - floor, cell.Z + Middle, ForgeMaterials.Get(cell.Material).Block);
    }

    /// <summary>The piece's paint, copied now so later edits to the blueprint do not change it.</summary>
    public static Action<Chunk> Build(ArmourBlueprint blueprint)
    {
        var voxels = Voxels(blueprint).ToArray();
        return chunk =>
        {
            foreach (var (x, y, z, block) in voxels)
                VoxelModel.Box(chunk, x, x, y, y, z, z, block);
        };
    }

    /// <returns>a caller-owned voxel model of the piece, with the motion of its effects baked in</returns>
    public static VoxelModel BuildItemModel(GL gl, ArmourBlueprint blueprint, WeaponEffect effects = WeaponEffect.None)
    {
        var motion = WeaponMotion.Of(null, BlocksOf(blueprint, effects));
        if (motion is null)
            return new VoxelModel(gl, Build(blueprint), ForgeModelBuilder.ModelUnits, WorldScale.ToVoxels(1f));
        var build = Build(blueprint);
        var baked = VoxelModel.Bake(canvas => build(canvas.SoleChunk), 1, 1, 1, parallel: false, loose: true, payload: motion.Payload);
        return new VoxelModel(gl, baked, ForgeModelBuilder.ModelUnits, WorldScale.ToVoxels(1f)) { Motion = motion };
    }

    /// <returns>a caller-owned voxel model of the design on the bench, the wearer's body block inside it</returns>
    public static VoxelModel BuildPreviewModel(GL gl, ArmourForgeDesign design)
    {
        var cells = design.FilledCells().ToList();
        var bodies = design.Sides.Select(design.BodyOf).ToList();
        int floor = Math.Min(cells.Count == 0 ? int.MaxValue : cells.Min(c => c.y), bodies.Min(b => b.MinY));
        var block = design.BodyBlock;
        return new VoxelModel(gl, chunk =>
        {
            foreach (var (minX, maxX, minY, maxY, minZ, maxZ) in bodies)
                VoxelModel.Box(chunk, minX + Middle, maxX + Middle, minY - floor, maxY - floor, minZ + Middle, maxZ + Middle, block);
            foreach (var (x, y, z, material) in cells)
                VoxelModel.Box(chunk, x + Middle, x + Middle, y - floor, y - floor, z + Middle, z + Middle, ForgeMaterials.Get(material).Block);
        }, ForgeModelBuilder.ModelUnits, WorldScale.ToVoxels(1f));
    }

    /// <summary>
    /// Every voxel of the piece as a block that may pop off its flat face and may burst; null when
    /// neither is asked for.
    /// </summary>
    public static ModelBlocks? BlocksOf(ArmourBlueprint blueprint, WeaponEffect effects)
    {
        bool pops = (effects & WeaponEffect.PopBlocks) != 0;
        bool bursts = (effects & WeaponEffect.Burst) != 0;
        if (!pops && !bursts) return null;
        var voxels = Voxels(blueprint).Select(v => (v.X, v.Y, v.Z)).Distinct().ToList();
        var solid = voxels.ToHashSet();
        return new ModelBlocks(voxels.Select(v => new ModelBlocks.Block(
                new System.Numerics.Vector3(v.X + 0.5f, v.Y + 0.5f, v.Z + 0.5f),
                new[] { v },
                pops ? ModelBlocks.FlatFace(solid.Contains, v) : -1,
                bursts)).ToArray(),
            scale: 1);
    }
}
