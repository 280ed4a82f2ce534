using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>
/// The blocks of a model that pop off or burst at rest. Each block is one or more model cells
/// about a centre; a block that pops leaves by one of its open faces. The mesher carries every
/// cell's block to the shader in the cell's payload: bits 0-2 the face it pops from (0 for none,
/// else the face index plus one), bits 3-11 the step from the cell's centre to the block's
/// centre in half units (three bits an axis, offset by 3), bit 12 whether it bursts.
/// </summary>
public sealed class ModelBlocks
{
    /// <summary>One block: its centre and cells in model units, the face it pops from (-1 for none), and whether it bursts.</summary>
    public sealed record Block(Vector3 Centre, (int X, int Y, int Z)[] Cells, int PopFace, bool Bursts)
    {
        /// <summary>The block's name, as the shader forms it from its centre.</summary>
        public (int X, int Y, int Z) Key => KeyOf(Centre);
    }

    /// <summary>Each face's outward normal, in the mesher's face order: +x, -x, +y, -y, +z, -z.</summary>
    public static readonly Vector3[] Normals =
    [
        Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ,
    ];

    readonly Block[] _blocks;
    readonly Dictionary<(int X, int Y, int Z), Block> _byCell = new();

    public ModelBlocks(IEnumerable<Block> blocks, float scale)
    {
        _blocks = blocks.ToArray();
        Scale = scale;
        foreach (var block in _blocks)
        {
            foreach (var cell in block.Cells)
            {
                _byCell[cell] = block;
            }
        }
    }

    public IReadOnlyList<Block> All => _blocks;

    public int Count => _blocks.Length;

    /// <summary>Model units to one block's edge: how far a pop rises and a burst spreads is measured in these.</summary>
    public float Scale { get; }

    /// <summary>The middle of all the blocks, which a burst spreads out from.</summary>
    public Vector3 Centre => _blocks.Length == 0 ? Vector3.Zero
        : _blocks.Aggregate(Vector3.Zero, (sum, b) => sum + b.Centre) / _blocks.Length;

    /// <summary>A cell's payload for the mesher; 0 for a cell of no block.</summary>
    public uint PayloadAt(int x, int y, int z)
    {
        if (!_byCell.TryGetValue((x, y, z), out var block))
        {
            return 0u;
        }
        Vector3 step = (block.Centre - new Vector3(x + 0.5f, y + 0.5f, z + 0.5f)) * 2f;
        uint Axis(float v) => (uint)Math.Clamp((int)MathF.Round(v) + 3, 0, 7);
        uint face = block.PopFace is >= 0 and < 6 ? (uint)block.PopFace + 1u : 0u;
        return face | Axis(step.X) << 3 | Axis(step.Y) << 6 | Axis(step.Z) << 9 | (block.Bursts ? 1u << 12 : 0u);
    }

    /// <summary>A payload read back: the face code, and the step from the cell's centre to its block's centre.</summary>
    public static (int Face, Vector3 Middle) Unpack(uint payload)
    {
        var steps = new Vector3((payload >> 3) & 7u, (payload >> 6) & 7u, (payload >> 9) & 7u) - new Vector3(3f);
        return ((int)(payload & 7u), steps * 0.5f);
    }

    /// <summary>A block's name from its centre: the centre in half units, rounded.</summary>
    public static (int X, int Y, int Z) KeyOf(Vector3 centre) =>
        ((int)MathF.Floor(centre.X * 2f + 0.5f), (int)MathF.Floor(centre.Y * 2f + 0.5f), (int)MathF.Floor(centre.Z * 2f + 0.5f));

    /// <summary>
    /// The open face of a cell that best faces along <paramref name="wander"/>, or -1 when every
    /// face is against another cell of the model.
    /// </summary>
    public static int OutwardFace(Func<(int, int, int), bool> occupied, (int X, int Y, int Z) cell, Vector3 wander)
    {
        int best = -1;
        float bestDot = float.NegativeInfinity;
        for (int face = 0; face < 6; face++)
        {
            Vector3 n = Normals[face];
            if (occupied((cell.X + (int)n.X, cell.Y + (int)n.Y, cell.Z + (int)n.Z)))
            {
                continue;
            }
            float dot = Vector3.Dot(n, wander);
            if (dot > bestDot)
            {
                bestDot = dot;
                best = face;
            }
        }
        return best;
    }

    /// <summary>The flat face a cell of a forged blade pops from: its front when that is open, else its back, else none.</summary>
    public static int FlatFace(Func<(int, int, int), bool> solid, (int X, int Y, int Z) cell) =>
        !solid((cell.X, cell.Y, cell.Z + 1)) ? 4
        : !solid((cell.X, cell.Y, cell.Z - 1)) ? 5
        : -1;
}
