using System.Collections.Generic;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class SerpentSelfTest
{
    private sealed partial class StampedSource : IVoxelSource
    {
        public readonly Dictionary<(int X, int Y, int Z), Chunk> Chunks = new();
    }

    /// <summary>
    /// One arena room stamped into a voxel source; x and z are offsets from the origin corner, and
    /// the floor height is the first air layer above the stone.
    /// </summary>
    private sealed class BossRoom
    {
        public readonly StampedSource Source;
        public readonly int OriginX, OriginZ, FloorY;
        public readonly float Width, Depth;

        public BossRoom(StampedSource source, int originX, int originZ, int floorY, float width, float depth)
        {
            Source = source;
            OriginX = originX;
            OriginZ = originZ;
            FloorY = floorY;
            Width = width;
            Depth = depth;
        }

        public Vector3 At(float x, float z) => new(OriginX + x, FloorY, OriginZ + z);

        /// <summary>Stone floor at the block under a spot, and air in the two above it — a spot a
        /// cell-sized creature could be laid where it would not write itself into the stone.</summary>
        public bool Standable(float x, float z, int margin = 0)
        {
            // A margin of m checks a (2m+1)-square of columns centred on the spot, so margin 1
            // tests nine columns; any failing column rejects the spot.
            for (int dx = -margin; dx <= margin; dx++)
            for (int dz = -margin; dz <= margin; dz++)
            {
                // The cast truncates toward zero, so offsets between -1 and 1 both land on the
                // origin column.
                int wx = OriginX + (int)x + dx, wz = OriginZ + (int)z + dz;
                var under = Source.GetBlock(wx, FloorY - 1, wz);
                // Stone that FloorBite reports as biting counts as unusable floor, and only the
                // floor layer and the layer above it are tested for solids.
                if (!under.IsSolid() || Mob.FloorBite(under) > 0f || Source.GetBlock(wx, FloorY, wz).IsSolid()
                    || Source.GetBlock(wx, FloorY + 1, wz).IsSolid()) return false;
            }
            return true;
        }
    }
}
