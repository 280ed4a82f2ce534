using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Core.Intro;

/// <summary>
/// The voxel models of the opening sequence, built once as mesh buffers on the GL thread.
/// Everything here is sized in authored micro-voxels.
/// </summary>
public sealed class IntroModels : IDisposable
{
    /// <summary>Micro-voxels the wreck's hull is raised within its canvas.</summary>
    public const int StackBelow = 10;

    /// <summary>Radius of the cluster, in whole metres.</summary>
    public const float WreckRadiusMetres = 5.5f;

    /// <summary>The composition's texel, one block each way.</summary>
    public const int BlockUnits = 16;

    // ---- the graded palette --------------------------------------------------

    /// <summary>The faces of the letter block.</summary>
    public const BlockType LetterFace = BlockType.White;

    /// <summary>The edges of the letter block.</summary>
    public const BlockType LetterEdge = BlockType.Snow;

    /// <summary>Glow of the letter's faces and edges.</summary>
    public const float FaceGlow = 3.0f;
    public const float EdgeGlow = 0.82f;

    /// <summary>The shark, whole.</summary>
    public VoxelModel Shark { get; }

    /// <summary>The wreck: hull with ribs, a mast and a torn sail.</summary>
    public VoxelModel[] Wrecks { get; }

    /// <summary>Oil barrels awash in the cluster. Shapes 0 and 1: a drum, and one with a darker top.</summary>
    public VoxelModel[] Barrels { get; }

    /// <summary>
    /// Wooden crates awash with it, edged in dark plank. Shapes 0 and 1:
    /// plank crate and wood crate.
    /// </summary>
    public VoxelModel[] Crates { get; }

    /// <summary>
    /// Deck timbers. Shapes 0, 1 and 2: a squared beam, a slatted deck
    /// section, and a round log with a broken end.
    /// </summary>
    public VoxelModel[] Timbers { get; }

    /// <summary>A block's worth of the word's letter.</summary>
    public VoxelModel LetterBlock { get; }

    /// <summary>What radiates at the strike.</summary>
    public VoxelModel Splinter { get; }

    public IntroModels(GL gl)
    {
        Shark = BuildShark(gl);
        Wrecks = Enumerable.Range(0, 3).Select(i => BuildWreck(gl, i)).ToArray();
        Barrels = [BuildBarrel(gl, 0), BuildBarrel(gl, 1)];
        Crates = [BuildCrate(gl, 0), BuildCrate(gl, 1)];
        Timbers = [BuildTimber(gl, 0), BuildTimber(gl, 1), BuildTimber(gl, 2)];
        LetterBlock = BuildLetterBlock(gl);
        Splinter = BuildSplinter(gl);
    }

    public void Dispose()
    {
        foreach (var b in Wrecks.Concat(Barrels).Concat(Crates).Concat(Timbers)) b.Dispose();
        Shark.Dispose();
        LetterBlock.Dispose();
        Splinter.Dispose();
    }

    // ---- construction ---------------------------------------------------------

    private static float Hash(int x, int y, int z, int seed)
    {
        // Multiplies wrap on overflow by design in C# unchecked arithmetic, so any coordinates
        // give a spread value; the same inputs always give the same result, keeping each model
        // identical from run to run.
        int h = x * 374761393 + y * 668265263 + z * 1274126177 + seed * 1442695041;
        h = (h ^ (h >> 13)) * 1274126177;
        // Keeps the low 16 bits, so the result lies in 0..1 inclusive; 0xFFFF maps to exactly 1.
        return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
    }

    /// <summary>The middle of the shark's body within its canvas.</summary>
    public static readonly Vector3 SharkMiddle = new(16, 8, 16);
    private static VoxelModel BuildShark(GL gl) => new(gl, canvas =>
    {
        float cy = SharkMiddle.Y, cz = SharkMiddle.Z;
        for (int x = 3; x <= 30; x++)
        {
            // u runs 0 at the tail tip (x = 3) to 1 at the snout (x = 30).
            float u = (x - 3) / 27f;
            // Body profile swells to full girth at u = 0.66 and then rounds off by a quarter
            // cosine to the nose; at u = 0.33 it is 0.5^0.7, about 0.62.
            float prof = u < 0.66f
                ? MathF.Pow(u / 0.66f, 0.7f)
                : MathF.Cos((u - 0.66f) / 0.34f * MathF.PI / 2);
            // Radii never drop below 1.2 and 1.0, so the tip and snout still keep a core of
            // voxels.
            float ry = 1.2f + 3.1f * prof, rz = 1.0f + 2.6f * prof;
            for (int y = 0; y < BlockUnits; y++)
                for (int z = 0; z < 32; z++)
                {
                    float ny = (y + 0.5f - cy) / ry, nz = (z + 0.5f - cz) / rz;
                    // Keeps only points inside the ellipse of this slice.
                    if (ny * ny + nz * nz > 1f) continue;
                    // pale belly under a stone back
                    canvas.Set(x, y, z, ny < -0.25f ? BlockType.White : BlockType.Stone);
                }
        }
        // the eyes and gill slits on each side, then the mouth
        foreach (int s in new[] { -1, 1 })
        {
            // Eyes sit about 1.9 voxels off the centre line on each side, which lands them on the
            // surface of the widest part of the head.
            canvas.Set(26, (int)cy + 1, (int)(cz + s * 1.9f), BlockType.Dark);
            for (int k = 0; k < 3; k++)
                canvas.Set(21 - k, (int)cy, (int)(cz + s * 26 / 10f), BlockType.Dark);
        }
        // Mouth is three voxels wide under the snout, two below the body's middle.
        for (int z = (int)cz - 1; z <= (int)cz + 1; z++) canvas.Set(28, (int)cy - 2, z, BlockType.Dark);
        // dorsal fin
        for (int k = 0; k < 7; k++)
            for (int x = 15 - k / 2; x <= 20 - k; x++)
                canvas.Set(x, (int)cy + 4 + k, (int)cz, BlockType.Stone);
        // pectoral fins
        foreach (int s in new[] { -1, 1 })
            for (int k = 0; k < 4; k++)
                for (int x = 18 - k; x <= 21 - k; x++)
                    canvas.Set(x, (int)cy - 1 - k / 2, (int)(cz + s * (3 + k)), BlockType.Stone);
        // tail, upper and lower lobes
        for (int k = 0; k < 7; k++) canvas.Set(3 - k / 3, (int)cy + 1 + k, (int)cz, BlockType.Stone);
        // Lower lobe steps back every second voxel, the upper every third, so the upper lobe is
        // longer and leans less.
        for (int k = 0; k < 4; k++) canvas.Set(3 - k / 2, (int)cy - 1 - k, (int)cz, BlockType.Stone);
    }, 1, 1, 1, 32, worldHeight: WorldScale.ToVoxels(4));

    private static VoxelModel BuildWreck(GL gl, int shape) => new(gl, canvas =>
    {
        float ox = canvas.SizeX / 2f, oz = canvas.SizeZ / 2f;
        float length = WorldScale.ToVoxels(11) - 2;
        // Shapes 0, 1 and 2 roll by 0.5, 0.75 and 1.0 radians.
        float roll = 0.5f + shape * 0.25f; // the hull heaves over
        for (int x = 0; x < (int)length; x++)
        {
            float u = x / length;
            // The hull ends somewhere between 82% and 94% of its length, varied per shape, so the
            // stern reads as broken off.
            if (u > 0.82f + Hash(x, 0, 0, 9500 + shape * 43) * 0.12f) break;
            // Half-width starts near 3.4·sin(0.12π) and never reaches zero at the break, keeping
            // both ends open.
            float half = 3.4f * MathF.Sin(MathF.PI * (0.12f + 0.8f * u));
            // Sweeps the lower half circle, π to 2π, so only the underside of the hull is drawn.
            for (float t = MathF.PI; t <= 2 * MathF.PI; t += 0.08f)
            {
                // Rolled about the hull's own line.
                float dy = MathF.Cos(t) * half, dz3 = MathF.Sin(t) * half * 0.9f;
                // Rotates the cross-section point by roll about the hull's long axis.
                float y = dz3 * MathF.Cos(roll) - dy * MathF.Sin(roll);
                float z = dz3 * MathF.Sin(roll) + dy * MathF.Cos(roll);
                // StackBelow lifts the hull so its rolled underside stays above the canvas floor.
                int wx = (int)(ox - length / 2 + x), wy = IntroModels.StackBelow + (int)(y + 3),
                    wz = (int)(oz + z);
                // Points that fall outside the canvas are skipped rather than clamped.
                if (!canvas.InBounds(wx, wy, wz)) continue;
                bool rib = x % 4 == 0;
                // About 12% of plank voxels are knocked out as holes; ribs every fourth x are
                // always kept, so the frame stays whole.
                if (Hash(wx, wy, wz, 9500 + shape * 43) < 0.12f && !rib) continue;
                canvas.Set(wx, wy, wz, rib ? BlockType.Wood : BlockType.DarkPlank);
            }
        }
        int px = (int)(ox - length * 0.1f), pz = (int)oz;
        // Mast leans along +x and a little +z as it climbs from y = 13.
        for (int k = 0; k < 12; k++)
        {
            int x = px + (int)(k * 0.55f), y = 13 + k, z = pz + (int)(k * 0.2f);
            // The mast stops at the first voxel that leaves the canvas.
            if (!canvas.InBounds(x, y, z)) break;
            canvas.Set(x, y, z, BlockType.PineWood);
            // Sail hangs from mast steps 6 to 10, each row reaching up to four voxels back, with
            // random gaps for tears.
            if (k > 5 && k < 11)
                for (int j = 1; j < 5; j++)
                    if (Hash(k, j, 1, 9500 + shape * 43) > 0.35f && canvas.InBounds(x - j, y - 1, z))
                        canvas.Set(x - j, y - 1, z, BlockType.Canvas);
        }
    }, 1, 1, 1, 1, 1f);

    private static VoxelModel BuildBarrel(GL gl, int shape) => new(gl, canvas =>
    {
        int c = canvas.SizeX / 2;
        for (int y = 0; y < 11; y++)
            for (int z = 0; z < canvas.SizeZ; z++)
                for (int x = 0; x < canvas.SizeX; x++)
                {
                    // Radius swells from 4 at the ends to 4.9 at mid-height.
                    float bulge = 4f + MathF.Sin(MathF.PI * y / 10f) * 0.9f;
                    float dx = x + 0.5f - c, dz = z + 0.5f - c;
                    if (MathF.Sqrt(dx * dx + dz * dz) > bulge) continue;
                    bool hoop = y == 2 || y == 8;
                    // Alternates the staves by angle; multiplying by 3 gives about 19 bands around
                    // the circle.
                    BlockType stab = ((int)(MathF.Atan2(dz, dx) * 3) & 1) == 0
                        ? BlockType.Plank
                        : BlockType.DarkPlank;
                    var t = hoop ? BlockType.Metal : stab;
                    // Shape 1 recolours only the top layer, y = 10.
                    if (shape == 1 && y > 9) t = BlockType.DarkPlank;
                    canvas.Set(x, y, z, t);
                }
    }, 1, 1, 1, 32, worldHeight: WorldScale.ToVoxels(4));

    private static VoxelModel BuildCrate(GL gl, int shape) => new(gl, canvas =>
    {
        int c = canvas.SizeX / 2;
        int half = 5;
        for (int y = 0; y < half * 2; y++)
            for (int z = c - half; z < c + half; z++)
                for (int x = c - half; x < c + half; x++)
                {
                    // Two or more shared edge conditions mark a box edge, so the outline is
                    // DarkPlank while the faces stay solid.
                    bool edgeX = z == c - half || z == c + half - 1;
                    bool edgeY = y == 0 || y == half * 2 - 1;
                    bool edgeZ = x == c - half || x == c + half - 1;
                    int edges = (edgeX ? 1 : 0) + (edgeY ? 1 : 0) + (edgeZ ? 1 : 0);
                    canvas.Set(x, y, z, edges >= 2
                        ? BlockType.DarkPlank
                        : (shape == 0 ? BlockType.Plank : BlockType.Wood));
                }
    }, 1, 1, 1, 32, worldHeight: WorldScale.ToVoxels(4));

    private static VoxelModel BuildTimber(GL gl, int shape) => new(gl, canvas =>
    {
        int c = canvas.SizeX / 2;
        switch (shape)
        {
            case 0: // squared beam
                for (int x = c - 13; x < c + 13; x++)
                    for (int z = c - 2; z <= c + 2; z++)
                        for (int y = 0; y < 2; y++)
                            canvas.Set(x, y, z, (x + z) % 5 == 0 ? BlockType.Plank : BlockType.DarkPlank);
                break;
            case 1: // slatted deck section with two cross battens
                for (int x = c - 9; x < c + 9; x++)
                    for (int z = c - 7; z <= c + 7; z++)
                    {
                        // Leaves every fifth row open, giving 4-wide slats with 1-wide gaps across
                        // the 15 rows.
                        if ((z - c + 7) % 5 == 4) continue;
                        canvas.Set(x, 0, z, z / 5 % 2 == 0 ? BlockType.Plank : BlockType.DarkPlank);
                    }
                foreach (int x in new[] { c - 6, c + 5 })
                    for (int z = c - 7; z <= c + 7; z++) canvas.Set(x, 1, z, BlockType.Wood);
                break;
            default: // round log, its far end broken off
                for (int x = c - 14; x < c + 12; x++)
                    for (int z = c - 2; z <= c + 2; z++)
                        for (int y = 0; y < 4; y++)
                        {
                            float dz = z - c, dy = y - 1.5f;
                            if (dz * dz + dy * dy > 3.2f) continue;
                            // Beyond c + 8, the chance of dropping a voxel rises by 0.2 per step,
                            // so by c + 13 and beyond every voxel is dropped and the end frays
                            // out.
                            if (x > c + 8 && Hash(x, y, z, 9800 + shape * 29) < (x - c - 8) * 0.2f) continue;
                            canvas.Set(x, y, z, BlockType.Wood);
                        }
                break;
        }
    }, 1, 1, 1, 32, worldHeight: WorldScale.ToVoxels(4));

    private static VoxelModel BuildSplinter(GL gl) => new(gl, canvas =>
    {
        int c = canvas.SizeX / 2;
        for (int x = c - 3; x < c + 3; x++) canvas.Set(x, 0, c, BlockType.Plank);
        canvas.Set(c - 1, 1, c, BlockType.Plank);
    }, 1, 1, 1, 32, worldHeight: WorldScale.ToVoxels(4));

    private static VoxelModel BuildLetterBlock(GL gl) => new(gl, canvas =>
    {
        // Centres a 16-unit cube in the canvas.
        int c0 = (canvas.SizeX - BlockUnits) / 2, c1 = c0 + BlockUnits;
        for (int y = 0; y < BlockUnits; y++)
            for (int z = c0; z < c1; z++)
                for (int x = c0; x < c1; x++)
                {
                    bool edgeX = z == c0 || z == c1 - 1;
                    bool edgeY = y == 0 || y == BlockUnits - 1;
                    bool edgeZ = x == c0 || x == c1 - 1;
                    int edges = (edgeX ? 1 : 0) + (edgeY ? 1 : 0) + (edgeZ ? 1 : 0);
                    // Corners are left out, so the block shows a bevelled silhouette.
                    if (edges == 3) continue; // corners left out
                    canvas.Set(x, y, z, edges == 2 ? LetterEdge : LetterFace);
                }
    }, 1, 1, 1, BlockUnits, 1f);

    /// <summary>
    /// The glow the word's blocks are drawn at: the stock emissive table with
    /// the letter's face and edge entries raised.
    /// </summary>
    public static float[] LetterGlow()
    {
        // Copies the table so the shared stock table is left unchanged.
        var g = Blocks.EmissiveSpan.ToArray();
        // Index 59 is taken as the face entry and index 9 as the edge entry; if the BlockType
        // values change, these must change with them.
        g[59] = FaceGlow;
        g[9] = EdgeGlow;
        return g;
    }
}
