using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.World.Flora;

/// <summary>
/// Meshes a <see cref="FloraPiece"/>. Every exterior face becomes a quad. A run of faces in the same plane that share
/// block, tint and uniform AO merges into one larger quad. The AO-flip rule is evaluated at the quad's own corners.
/// </summary>
public static class FloraMesher
{
    public const int PackOffset = 8;

    /// <summary>
    /// The number of exterior faces of <paramref name="piece"/>, before any merging.
    /// </summary>
    public static int CountFaces(FloraPiece piece)
    {
        PieceSolid solid = Occupancy(piece, out _);
        int faces = 0;
        foreach (FloraCell cell in piece.Cells)
        {
            for (int face = 0; face < 6; face++)
            {
                // Neighbours count as solid when they are ground, a closed side beyond the grain,
                // or another cell, so faces against them are not counted.
                if (!solid.Solid(cell.X + Normal[face, 0], cell.Y + Normal[face, 1], cell.Z + Normal[face, 2]))
                {
                    faces++;
                }
            }
        }
        return faces;
    }

    /// <summary>
    /// Builds the merged-quad mesh of <paramref name="piece"/>: packed vertices and the triangle indices over them.
    /// </summary>
    public static FloraMesh Build(FloraPiece piece)
    {
        PieceSolid solid = Occupancy(piece, out Dictionary<(int, int, int), BlockType> blocks);
        // The capacities are only estimates of eight vertices and twelve indices per cell; the
        // lists grow beyond them if needed.
        List<uint> verts = new(piece.Cells.Length * 8);
        List<uint> idx = new(piece.Cells.Length * 12);
        Span<int> aoValues = stackalloc int[4];
        Span<int> flip = stackalloc int[4];

        for (int face = 0; face < 6; face++)
        {
            int nx = Normal[face, 0], ny = Normal[face, 1], nz = Normal[face, 2];
            int ux = AxisU[face, 0], uy = AxisU[face, 1], uz = AxisU[face, 2];
            int vx = AxisV[face, 0], vy = AxisV[face, 1], vz = AxisV[face, 2];

            Dictionary<int, Dictionary<(int, int), FaceKey>> planes = new();

            foreach (FloraCell cell in piece.Cells)
            {
                int x = cell.X, y = cell.Y, z = cell.Z;
                int nbrX = x + nx, nbrY = y + ny, nbrZ = z + nz;
                if (solid.Solid(nbrX, nbrY, nbrZ))
                {
                    continue;
                }
                for (int c = 0; c < 4; c++)
                {
                    // The corner AO is taken at the neighbour cell the face looks into, not at the face's own cell.
                    aoValues[c] = CornerAo(solid, nbrX, nbrY, nbrZ, ux, uy, uz, vx, vy, vz, Corner[c, 0], Corner[c, 1]);
                }

                // Faces of one direction lie in the same plane exactly when they share depth, so
                // each plane merges on its own.
                int depth = x * nx + y * ny + z * nz;         // same for every cell in a face's plane
                int u = x * ux + y * uy + z * uz;
                int v = x * vx + y * vy + z * vz;
                if (!planes.TryGetValue(depth, out Dictionary<(int, int), FaceKey> plane))
                {
                    planes[depth] = plane = new();
                }
                // The face keeps the cell's own position; Origin and the run lengths later move it
                // to the face's corners.
                plane[(u, v)] = new FaceKey(x, y, z, cell.Block, TintOf(x, y, z),
                     aoValues[0], aoValues[1], aoValues[2], aoValues[3]);
            }

            foreach (Dictionary<(int, int), FaceKey> plane in planes.Values)
            {
                HashSet<(int, int)> consumed = new();
                // Keys are visited row by row (v, then u), so each run starts at its lowest free
                // corner and grows right, then up.
                foreach ((int u, int v) in plane.Keys.OrderBy(k => k.Item2).ThenBy(k => k.Item1))
                {
                    // A face swallowed by an earlier quad is already in the mesh and must not be
                    // emitted again.
                    if (!consumed.Add((u, v)))
                    {
                        continue;
                    }

                    // A quad takes its own corner AO, so it may only span cells whose four corners agree.
                    FaceKey key = plane[(u, v)];
                    int runU = 1, runV = 1;
                    if (key.Uniform)
                    {
                        // Runs grow only from a uniform face, so a quad's corners all carry one AO
                        // value and it can span many cells without changing the shading.
                        while (plane.TryGetValue((u + runU, v), out FaceKey right) && right.Merges(key)
                             && !consumed.Contains((u + runU, v)))
                        {
                            runU++;
                        }
                        // A row is added only if every one of its runU faces merges and is still
                        // free, which keeps the quad a full rectangle.
                        bool growing = true;
                        while (growing)
                        {
                            for (int i = 0; i < runU; i++)
                            {
                                if (!plane.TryGetValue((u + i, v + runV), out FaceKey up) || !up.Merges(key)
                                     || consumed.Contains((u + i, v + runV)))
                                {
                                    growing = false;
                                    break;
                                }
                            }
                            if (growing)
                            {
                                runV++;
                            }
                        }
                        // Only merged quads mark their cells here; a single face was already
                        // marked by the Add above.
                        for (int j = 0; j < runV; j++)
                        {
                            for (int i = 0; i < runU; i++)
                            {
                                consumed.Add((u + i, v + j));
                            }
                        }
                    }

                    uint start = (uint)verts.Count;
                    aoValues[0] = key.Ao0; aoValues[1] = key.Ao1; aoValues[2] = key.Ao2; aoValues[3] = key.Ao3;
                    for (int c = 0; c < 4; c++)
                    {
                        int du = Corner[c, 0] * runU, dv = Corner[c, 1] * runV;
                        int px = Origin[face, 0] + du * ux + dv * vx + key.X;
                        int py = Origin[face, 1] + du * uy + dv * vy + key.Y;
                        int pz = Origin[face, 2] + du * uz + dv * vz + key.Z;
                        // X and Z are shifted by PackOffset so slightly negative positions still
                        // fit in their six unsigned bits; Y is not shifted because cells below y =
                        // 0 are ground and never emit faces.
                        verts.Add(Pack(px + PackOffset, py, pz + PackOffset, face, aoValues[c], key.Block, key.Tint));
                    }
                    // The diagonal is chosen from the corner AO so the shading runs along it without a crease.
                    flip[0] = key.Ao0; flip[1] = key.Ao1; flip[2] = key.Ao2; flip[3] = key.Ao3;
                    // When Ao0 + Ao2 is greater than Ao1 + Ao3, the split runs along the 1-3
                    // diagonal. For example, AO 3,1,3,1 gives 6 > 2, so the two triangles share
                    // corners 1 and 3.
                    if (flip[0] + flip[2] > flip[1] + flip[3])
                    {
                        idx.Add(start + 1); idx.Add(start + 2); idx.Add(start + 3);
                        idx.Add(start + 1); idx.Add(start + 3); idx.Add(start);
                    }
                    else
                    {
                        idx.Add(start); idx.Add(start + 1); idx.Add(start + 2);
                        idx.Add(start); idx.Add(start + 2); idx.Add(start + 3);
                    }
                }
            }
        }
        return new FloraMesh(verts.ToArray(), idx.ToArray());
    }

    /// <summary>
    /// The impostor's quad mesh: four quads, one per view. Each vertex packs its corner (bits 0 and 1) and its view
    /// (bits 2 and up).
    /// </summary>
    public static FloraMesh ImpostorMesh()
    {
        uint[] v = new uint[16];
        uint[] t = new uint[24];

        for (int c = 0; c < 4; c++)
        {
            for (int i = 0; i < 4; i++)
            {
                // The corner indices are 0 or 1, so bits 0 and 1 hold the corner's u and v, and
                // bits 2 and up hold the view index 0 to 3.
                v[c * 4 + i] = (uint)(Corner[i, 0] | Corner[i, 1] << 1 | c << 2);
            }
            uint first = (uint)(c * 4);
            t[c * 6 + 0] = first; t[c * 6 + 1] = first + 1; t[c * 6 + 2] = first + 2;
            t[c * 6 + 3] = first; t[c * 6 + 4] = first + 2; t[c * 6 + 5] = first + 3;
        }
        return new FloraMesh(v, t);
    }

    /// <summary>
    /// The face index a view looks at.
    /// </summary>
    public static int ViewFace(int view) => view switch
    {
        0 => 0,
        1 => 1,
        2 => 4,
        _ => 5,
    };

    /// <summary>
    /// The straight-on impostor of <paramref name="piece"/>: for each of the four views, the first cell met along
    /// every column, packed as a texel with its block, tint and face AO.
    /// </summary>
    public static FloraImpostor Impostor(FloraPiece piece)
    {
        // An empty piece has no bounds, so it gets zero extents and four empty views instead of
        // int.MaxValue and int.MinValue bounds.
        if (piece.Cells.Length == 0)
        {
            return new FloraImpostor(0, 0, 0, 0, 0, 0, 0, [[], [], [], []]);
        }

        PieceSolid solid = Occupancy(piece, out Dictionary<(int, int, int), BlockType> blocks);
        int lowX = int.MaxValue, highX = int.MinValue, lowZ = int.MaxValue, highZ = int.MinValue, height = 0;
        foreach (FloraCell cell in piece.Cells)
        {
            lowX = Math.Min(lowX, cell.X); highX = Math.Max(highX, cell.X + 1);
            lowZ = Math.Min(lowZ, cell.Z); highZ = Math.Max(highZ, cell.Z + 1);
            // Height counts from y = 0 whatever the lowest cell is, so empty rows below the plant
            // still get texels.
            height = Math.Max(height, cell.Y + 1);
        }
        // The sprite plane sits at the middle of each extent. For example, lowX = -2 and highX = 3
        // give Floor(0.5) = 0.
        int planeX = (int)Math.Floor((lowX + highX) / 2.0), planeZ = (int)Math.Floor((lowZ + highZ) / 2.0);

        ushort[][] views = new ushort[4][];
        for (int view = 0; view < 4; view++)
        {
            // Views 0 and 1 run along Z with the depth along X; views 2 and 3 run along X with the depth along Z.
            int face = ViewFace(view);
            bool alongZ = view >= 2;
            int runOffset = alongZ ? lowX : lowZ;
            int run = alongZ ? highX - lowX : highZ - lowZ;
            ushort[] texels = new ushort[run * height];
            for (int y = 0; y < height; y++)
            {
                for (int r = 0; r < run; r++)
                {
                    int column = runOffset + r;
                    int fixedLow = alongZ ? lowZ : lowX, fixedHigh = alongZ ? highZ : highX;
                    bool reversed = view == 0 || view == 2; // these views see the high depth first
                    for (int depth = 0; depth < fixedHigh - fixedLow; depth++)
                    {
                        // depth walks from the viewer's side, so the first block found hides the
                        // blocks behind it; a column with no block keeps texel 0.
                        int d = reversed ? fixedHigh - 1 - depth : fixedLow + depth;
                        int ix = alongZ ? column : d, iz = alongZ ? d : column;
                        if (blocks.TryGetValue((ix, y, iz), out BlockType block))
                        {
                            texels[r + y * run] = ImpostorTexel(block, TintOf(ix, y, iz), FaceAo(solid, ix, y, iz, face));
                            break;
                        }
                    }
                }
            }
            views[view] = texels;
        }
        return new FloraImpostor(lowX, highX, lowZ, highZ, height, planeX, planeZ, views);
    }

    /// <summary>
    /// Bits 0 to 6 hold the block, bits 7 and 8 the tint, and bits 9 and 10 the AO; only the low 7
    /// bits of the block survive.
    /// </summary>
    public static ushort ImpostorTexel(BlockType block, int tint, int ao)
        => (ushort)(((int)block & 127) | ((tint & 3) << 7) | ((ao & 3) << 9));

    /// <summary>
    /// Packs a vertex: X, Y and Z take six bits each, then the face, the AO, the block and the tint.
    /// </summary>
    public static uint Pack(int x, int y, int z, int face, int ao, BlockType block, int tint)
        => (uint)(x | (y << 6) | (z << 12) | (face << 18) | (ao << 21))
            | ((uint)(byte)block << 23) | (uint)(tint << 30);

    /// <summary>
    /// A block's tint, one of four, derived from its position rather than stored.
    /// </summary>
    public static int TintOf(int x, int y, int z) => (int)FloraHash.Of(x, y, z, 0) & 3;

    private static readonly int[,] Normal =
    {
        { 1, 0, 0 }, { -1, 0, 0 }, { 0, 1, 0 }, { 0, -1, 0 }, { 0, 0, 1 }, { 0, 0, -1 },
    };

    // The face's two plane axes.
    private static readonly int[,] AxisU =
    {
        { 0, 0, -1 }, { 0, 0, 1 }, { 1, 0, 0 }, { 1, 0, 0 }, { 1, 0, 0 }, { -1, 0, 0 },
    };

    private static readonly int[,] AxisV =
    {
        { 0, 1, 0 }, { 0, 1, 0 }, { 0, 0, -1 }, { 0, 0, 1 }, { 0, 1, 0 }, { 0, 1, 0 },
    };

    // The block-local origin of the (u = 0, v = 0) corner of each face's unit square.
    private static readonly int[,] Origin =
    {
        { 1, 0, 1 }, { 0, 0, 0 }, { 0, 1, 1 }, { 0, 0, 0 }, { 0, 0, 1 }, { 1, 0, 0 },
    };

    // Each corner as (i, j) along the face's u and v axes, i, j in {0,1}.
    private static readonly int[,] Corner = { { 0, 0 }, { 1, 0 }, { 1, 1 }, { 0, 1 } };

    /// <summary>
    /// The AO of one corner, taken around the neighbour cell the face looks into: 3 is fully lit, 0 is a corner
    /// blocked by both edge neighbours.
    /// </summary>
    private static int CornerAo(PieceSolid solid,
                                int ax, int ay, int az, int ux, int uy, int uz, int vx, int vy, int vz,
                                int i, int j)
    {
        int du = i == 0 ? -1 : 1, dv = j == 0 ? -1 : 1;
        bool side1 = solid.Solid(ax + du * ux, ay + du * uy, az + du * uz);
        bool side2 = solid.Solid(ax + dv * vx, ay + dv * vy, az + dv * vz);
        if (side1 && side2)
        {
            return 0;                                    // dark corner: both edge neighbours block it
        }
        bool corner = solid.Solid(ax + du * ux + dv * vx, ay + du * uy + dv * vy, az + du * uz + dv * vz);
        // Each blocked side or diagonal cell takes one away from 3, so a single blocked side gives
        // 2.
        return 3 - ((side1 ? 1 : 0) + (side2 ? 1 : 0) + (corner ? 1 : 0));
    }

    // Occupancy of a piece: its cells, the ground below y = 0 and, for each closed side, the space beyond the grain.
    private sealed class PieceSolid
    {
        private readonly HashSet<(int, int, int)> cells;
        private readonly int openSides;
        private readonly int grain;

        public PieceSolid(HashSet<(int, int, int)> cells, int openSides, int grain)
        {
            this.cells = cells;
            this.openSides = openSides;
            this.grain = grain;
        }

        public bool Solid(int x, int y, int z)
        {
            if (y < 0 || cells.Contains((x, y, z)))
            {
                return true;
            }
            // A negative OpenSides means every side is open, so only cells and the ground are
            // solid.
            if (openSides < 0)
            {
                return false;
            }
            // Bits 1, 2, 4, 8 and 16 mark +X, -X, +Z, -Z and +Y as open; a clear bit makes
            // everything at or beyond the grain (or below 0) solid.
            return x >= grain && (openSides & 1) == 0 || x < 0 && (openSides & 2) == 0
                || z >= grain && (openSides & 4) == 0 || z < 0 && (openSides & 8) == 0
                || y >= grain && (openSides & 16) == 0;
        }
    }

    private static PieceSolid Occupancy(FloraPiece piece, out Dictionary<(int, int, int), BlockType> blocks)
    {
        HashSet<(int, int, int)> cells = new(piece.Cells.Length);
        blocks = new(piece.Cells.Length);
        foreach (FloraCell c in piece.Cells)
        {
            cells.Add((c.X, c.Y, c.Z));
            // Where cells repeat a position, the last one's block wins, while the set keeps that
            // position once.
            blocks[(c.X, c.Y, c.Z)] = c.Block;
        }
        return new PieceSolid(cells, piece.OpenSides, piece.Grain);
    }

    private static int FaceAo(PieceSolid solid, int x, int y, int z, int face)
    {
        int nx = x + Normal[face, 0], ny = y + Normal[face, 1], nz = z + Normal[face, 2];
        int light = 0;
        for (int c = 0; c < 4; c++)
        {
            light += CornerAo(solid, nx, ny, nz, AxisU[face, 0], AxisU[face, 1], AxisU[face, 2],
                 AxisV[face, 0], AxisV[face, 1], AxisV[face, 2], Corner[c, 0], Corner[c, 1]);
        }
        // Averages the four corners, rounding to nearest with halves up. For example, 3+3+2+2 = 10
        // gives (10 + 2) / 4 = 3.
        return (light + 2) / 4;
    }

    // A face's identity for merging. AO is part of it: only faces with the same uniform corner shading merge.
    private readonly record struct FaceKey(int X, int Y, int Z, BlockType Block, int Tint,
                                           int Ao0, int Ao1, int Ao2, int Ao3)
    {
        public bool Uniform => Ao0 == Ao1 && Ao1 == Ao2 && Ao2 == Ao3;
        /// <summary>
        /// Only the base's Ao0 is compared, since the base is uniform; a non-uniform neighbour
        /// fails because its Uniform is false.
        /// </summary>
        public bool Merges(FaceKey other) => Uniform && Block == other.Block && Tint == other.Tint && Ao0 == other.Ao0;
    }
}
