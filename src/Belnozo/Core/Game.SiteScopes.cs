/*
 * Site placement checks test ground spots for buildings nearby and water, turn site-local cells
 * into world coordinates, and measure circles and distances from a focus point; Blocked joins the
 * building and water tests into one answer.
 */
using System;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Lod;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game
{
    private sealed partial class esv
    {
        /// <summary>
        /// Floors to whole cells, so -0.5 becomes cell -1, not 0.
        /// </summary>
        internal bool IsBuilt(float x, float z)
        {
            return site.Built((int)MathF.Floor(x), (int)MathF.Floor(z));
        }

        internal bool NearBuilt(float x, float z)
        {
            // Checks the spot and four spots dd away along each axis, but not the diagonals.
            float dd = BotV(2f);
            return IsBuilt(x, z) || IsBuilt(x + dd, z) || IsBuilt(x - dd, z) || IsBuilt(x, z + dd) || IsBuilt(x, z - dd);
        }

        internal float SurfaceY(float x, float z)
        {
            return bbgo.SurfaceTopAt(x, z, bbgo._world.Generator.GetHeight((int)MathF.Floor(x), (int)MathF.Floor(z)) + 1f);
        }

        internal bool IsWaterAt(float x, float z)
        {
            // Tests the block one below the surface height that SurfaceY returns.
            return bbgo._world.GetBlock((int)MathF.Floor(x), (int)MathF.Floor(SurfaceY(x, z) - 1f), (int)MathF.Floor(z)) == BlockType.Water;
        }

        internal (float, float) WorldXZ(AssetCellData c)
        {
            return (site.SiteX + c.X, site.SiteZ + c.Z);
        }

        internal (float, float) WorldXZ(PoiCell c)
        {
            return (site.SiteX + c.X, site.SiteZ + c.Z);
        }

        internal bool Blocked(float x, float z)
        {
            return NearBuilt(x, z) || IsWaterAt(x, z);
        }
    }

    private sealed class CircleScope
    {
        public float cx0;
        public float cz0;
        public float edge;
        public float fx;
        public float fz;

        public CircleScope()
        {
        }

        internal bool InCircle(float x, float z)
        {
            // Compares squared distances, so no square root is needed; points on the edge count as
            // inside.
            return (x - cx0) * (x - cx0) + (z - cz0) * (z - cz0) <= edge * edge;
        }

        internal float DistanceFromFocus((float, float) c)
        {
            return MathF.Sqrt((c.Item1 - fx) * (c.Item1 - fx) + (c.Item2 - fz) * (c.Item2 - fz));
        }
    }

}
