using Belnozo.Items;
using Belnozo.World;
using Belnozo.Entities;

using System.Numerics;

namespace Belnozo.Core;

/// Whether the butt of the hammer can really touch a piece - one dig's reach, and nothing solid in the way.
public static class MayorPieceReach
{
    /// A little slack covers the floating point round-trip.  No more: it must never bless a line of sight
    /// that is really blocked.
    public static bool Reaches(IVoxelSource world, Vector3 feet, string assetId, Vector3 at, float slack = 0f)
    {
        // The reach test uses squared distances, so no square root is taken. With no slack the
        // reach is 4.5, so the squared limit is 20.25.
        var dx = at.X - feet.X;
        var dy = at.Y - feet.Y;
        var dz = at.Z - feet.Z;
        var reach = 4.5f + slack;
        if (dx * dx + dy * dy + dz * dz > reach * reach) { return false; }
        // Line of sight is only traced once the distance check passes.
        return EntityManager.Sighted(EyeOf(feet), MarkOf(assetId, at), (x, y, z) => Hides(world.GetBlock(x, y, z)));
    }

    /// <summary>
    /// The eye sits at 0.78 of the player's height above the feet.
    /// </summary>
    public static Vector3 EyeOf(Vector3 feet) => feet + new Vector3(0f, Player.Height * 0.78f, 0f);

    public static Vector3 MarkOf(string assetId, Vector3 at)
    {
        // The outline is drawn from these two parts, and its own height is what the eye is tested against.
        var design = BuildingDesign.ResolveAsset(assetId);
        // A missing or empty design is aimed at half a block above its anchor.
        if (design?.Cells is not { Count: > 0 }) { return at + new Vector3(0f, 0.5f, 0f); }
        const float AssetCellSize = 0.25f;
        // The spread counts cell rows inclusively. Cells with Y from 2 to 5 give a spread of 4, so
        // with 1 mount cell the mark is (1+2)*0.25 = 0.75 above the anchor.
        var spread = design.Cells.Max(c => c.Y) - design.Cells.Min(c => c.Y) + 1;
        return at + new Vector3(0f, (design.MountCells + spread * 0.5f) * AssetCellSize, 0f);
    }

    /// <summary>
    /// Clip blocks are counted as not blocking sight even when they are solid.
    /// </summary>
    public static bool Hides(BlockType block) => block != BlockType.Clip && Blocks.IsSolid(block);
}
