using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// A worn piece modelled the way a forged weapon is: a set of four concentric hulls
/// grown from an inner body block.
///
/// Helmet / chest / legs / boots. Legs and boots are built as a left and a right
/// piece; every other kind is one piece.
/// </summary>
public sealed class ArmourForgeDesign
{
    /// <summary>One hull per ring of clearance around the wearer.</summary>
    public const int LayerCount = 4;

    /// <summary>
    /// On an opening plane, cells closer than this to the layer's edge on the two
    /// horizontal axes stay solid as a rim; the rest of the plane is the opening.
    /// </summary>
    public const int OpeningRimRows = 2;

    /// <summary>
    /// Every other size in this class is derived from the kind: the body box, the openings and the
    /// sides.
    /// </summary>
    public ArmourPieceKind Kind { get; }

    /// <summary>
    /// The pieces this design is made over: left and right for legs and boots,
    /// one whole piece for every other kind.
    /// </summary>
    public IReadOnlyList<ArmourSide> Sides { get; }

    public bool IsTwoSided => Sides.Count > 1;

    public readonly int BodyMinX, BodyMaxX, BodyMinY, BodyMaxY, BodyMinZ, BodyMaxZ;

    /// <summary>Whether the part is open at its top and at its bottom. The helmet opens at its
    /// bottom, the chest and legs at both ends, the boots at the top.</summary>
    public readonly bool OpensAtTop, OpensAtBottom;

    /// <summary>
    /// Sides must be set before the loop below fills _bodies. Each body box is cached once here, so
    /// BodyOf never recomputes it.
    /// </summary>
    public ArmourForgeDesign(ArmourPieceKind kind)
    {
        Kind = kind;
        (BodyMinX, BodyMaxX, BodyMinY, BodyMaxY, BodyMinZ, BodyMaxZ) = BodyBox(kind);
        (OpensAtTop, OpensAtBottom) = Openings(kind);

        Sides = IsTwoSidedKind(kind)
            ? new[] { ArmourSide.Left, ArmourSide.Right }
            : new[] { ArmourSide.Whole };

        // Only the sides listed get a box. On a one-piece design only the Whole slot of _bodies is
        // ever filled and read.
        foreach (var side in Sides)
            _bodies[(int)side] = BodyBox(kind, side);
    }

    /// <summary>Whether a kind is built twice over — one piece per leg, per boot.</summary>
    public static bool IsTwoSidedKind(ArmourPieceKind kind) =>
        kind is ArmourPieceKind.Legs or ArmourPieceKind.Boots;

    /// <summary>Which half of a worn part a column belongs to: left is x &lt;= 0,
    /// right is x &gt; 0; every one-piece part is <see cref="ArmourSide.Whole"/>.</summary>
    public static ArmourSide SideAt(ArmourPieceKind kind, int x) =>
        IsTwoSidedKind(kind) ? (x > 0 ? ArmourSide.Right : ArmourSide.Left) : ArmourSide.Whole;

    /// <summary>Which half a column belongs to ON THIS DESIGN.</summary>
    public ArmourSide SideAt(int x) => SideAt(Kind, x);

    /// <summary>The side a stored cell resolves to: <see cref="ArmourSide.Whole"/>
    /// cells on a two-piece design are assigned by their column.</summary>
    public static ArmourSide SideOf(ArmourPieceKind kind, ArmourCellData cell)
        => Resolve(kind, cell.Side, cell.X);

    /// <summary>The side to evaluate a call against, given what was passed.
    /// "Whole" resolves by column on a two-piece design; a caller that names a
    /// side keeps it. One-piece designs always resolve to Whole.</summary>
    private static ArmourSide Resolve(ArmourPieceKind kind, ArmourSide side, int x)
        => !IsTwoSidedKind(kind) ? ArmourSide.Whole
            : side is ArmourSide.Left or ArmourSide.Right ? side : SideAt(kind, x);

    /// <summary>
    /// Resolves against this design's kind. Every public per-side call goes through here first, so
    /// cell keys never mix Whole with Left or Right on a two-piece design.
    /// </summary>
    private ArmourSide Resolve(ArmourSide side, int x) => Resolve(Kind, side, x);

    public ArmourForgeDesign(ArmourBlueprint blueprint) : this(blueprint.Kind)
    {
        // Migrate runs before the cells are read, so SideOf and IsEditable see cells in the
        // current layout.
        blueprint.Migrate();
        foreach (var c in blueprint.Cells)
        {
            // A Whole cell from a save lands on Left or Right by its column. On a two-piece
            // design, x = 0 goes to Left.
            var side = SideOf(Kind, c);
            // Drop anything that no longer fits the geometry so a stale save can never
            // render a cell floating outside the hulls.
            if (IsEditable(side, c.X, c.Y, c.Z))
                _cells[(side, c.X, c.Y, c.Z)] = c.Material;
        }
    }

    // --------------------------------------------------------------------
    // Geometry
    // --------------------------------------------------------------------

    /// <summary>(minX, maxX, minY, maxY, minZ, maxZ) of the inner body block, with
    /// y measured from the sole, in integer cell units.</summary>
    internal static (int, int, int, int, int, int) BodyBox(ArmourPieceKind kind) => kind switch
    {
        ArmourPieceKind.Helmet => (-5, 5, 13, 21, -3, 3),
        ArmourPieceKind.Chest => (-4, 4, 6, 12, -2, 2),
        ArmourPieceKind.Legs => (-4, 4, 2, 5, -2, 2),
        ArmourPieceKind.Boots => (-4, 4, 0, 1, -2, 3),
        _ => (-5, 5, 13, 21, -3, 3),
    };

    /// <summary>One leg's or boot's box, x-extent included: each piece is 4 wide over
    /// its own half, so nothing overlaps at the centre line.</summary>
    public static (int, int, int, int, int, int) BodyBox(ArmourPieceKind kind, ArmourSide side) => (kind, side) switch
    {
        (ArmourPieceKind.Legs, ArmourSide.Left) => (-4, -1, 2, 5, -2, 2),
        (ArmourPieceKind.Legs, ArmourSide.Right) => (1, 4, 2, 5, -2, 2),
        (ArmourPieceKind.Boots, ArmourSide.Left) => (-4, -1, 0, 1, -2, 3),
        (ArmourPieceKind.Boots, ArmourSide.Right) => (1, 4, 0, 1, -2, 3),
        _ => BodyBox(kind),
    };

    /// <summary>
    /// Indexed by the side's integer value, so it holds three entries, one per ArmourSide. The
    /// constructor fills only the entries for this design's Sides.
    /// </summary>
    private readonly (int, int, int, int, int, int)[] _bodies = new (int, int, int, int, int, int)[3];

    /// <summary>The inner body block of the piece on <paramref name="side"/>.</summary>
    public (int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) BodyOf(ArmourSide side)
        => _bodies[(int)Resolve(side, 0)];

    /// <summary>Which ends of a part are open: (top, bottom).</summary>
    private static (bool top, bool bottom) Openings(ArmourPieceKind kind)
    {
        return kind switch
        {
            ArmourPieceKind.Helmet => (false, true),
            ArmourPieceKind.Chest => (true, true),
            ArmourPieceKind.Legs => (true, true),
            ArmourPieceKind.Boots => (true, false),
            _ => (false, true),
        };
    }

    /// <summary>The equipment slot a piece of this kind is worn in.</summary>
    public static EquipSlot SlotFor(ArmourPieceKind kind) => kind switch
    {
        ArmourPieceKind.Helmet => EquipSlot.Head,
        ArmourPieceKind.Chest => EquipSlot.Chest,
        ArmourPieceKind.Legs => EquipSlot.Legs,
        ArmourPieceKind.Boots => EquipSlot.Feet,
        _ => EquipSlot.Head,
    };

    /// <summary>The block drawn for the body block inside this piece.</summary>
    public BlockType BodyBlock => Kind switch
    {
        ArmourPieceKind.Helmet => BlockType.Skin,
        ArmourPieceKind.Chest => BlockType.Tunic,
        ArmourPieceKind.Legs => BlockType.Trousers,
        ArmourPieceKind.Boots => BlockType.Boots,
        _ => BlockType.Skin,
    };

    /// <summary>The box of ring <paramref name="layer"/> around the whole body block;
    /// layer 0 sits one cell out from it.</summary>
    public (int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) LayerBox(int layer)
    {
        // Ring n sits n + 1 cells out. The helmet body spans x -5..5, so layer 0 spans x -6..6 and
        // layer 3 spans x -9..9. This overload ignores the split into sides.
        var grow = layer + 1;
        return (BodyMinX - grow, BodyMaxX + grow, BodyMinY - grow, BodyMaxY + grow, BodyMinZ - grow, BodyMaxZ + grow);
    }

    /// <summary>The box of ring <paramref name="layer"/> around one side's body block.</summary>
    public (int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) LayerBox(ArmourSide side, int layer)
    {
        var (minX, maxX, minY, maxY, minZ, maxZ) = BodyOf(side);
        // Grows the single piece's box, not the whole-part box. For the left leg (x -4..-1), layer
        // 0 spans x -5..0 and the right leg's spans 0..5, so both rings reach column 0.
        var grow = layer + 1;
        return (minX - grow, maxX + grow, minY - grow, maxY + grow, minZ - grow, maxZ + grow);
    }

    /// <summary>
    /// Which ring layer (0 = innermost) owns the cell at <paramref name="x"/>,
    /// <paramref name="y"/>, <paramref name="z"/>, or null if it is on no hull.
    /// </summary>
    public int? LayerOf(int x, int y, int z) => LayerOf(ArmourSide.Whole, x, y, z);

    public int? LayerOf(ArmourSide side, int x, int y, int z)
    {
        // Without resolving first, a Whole request on a two-piece design would be measured against
        // the empty Whole entry of _bodies.
        side = Resolve(side, x);
        // The boxes are nested, so the first box that contains the point decides. A point inside
        // layer 0's box but off its shell lies in the body block, so it gets null rather than an
        // outer layer.
        for (var layer = 0; layer < LayerCount; layer++)
        {
            var (minX, maxX, minY, maxY, minZ, maxZ) = LayerBox(side, layer);
            // Outside this ring's box, the point can only be on a larger ring.
            if (x < minX || x > maxX || y < minY || y > maxY || z < minZ || z > maxZ)
                continue;

            // Shell only, not the whole box.
            return x == minX || x == maxX || y == minY || y == maxY || z == minZ || z == maxZ ? layer : null;
        }

        // Reached only when the point lies outside even the outermost ring's box.
        return null;
    }

    /// <summary>
    /// Whether a cell may be filled at all — on a hull, and not part of an
    /// opening. On an open end only the rim within <see cref="OpeningRimRows"/>
    /// of the layer's edge can be filled.
    /// </summary>
    public bool IsEditable(int x, int y, int z) => IsEditable(ArmourSide.Whole, x, y, z);

    public bool IsEditable(ArmourSide side, int x, int y, int z)
    {
        // Sides are resolved before LayerOf, so the layer and the rim below are measured on the
        // same piece's box.
        side = Resolve(side, x);
        var layer = LayerOf(side, x, y, z);
        if (layer is not { } l)
            return false;

        var (minX, maxX, minY, maxY, minZ, maxZ) = LayerBox(side, l);
        // Only the bottom plane of an open-bottomed part and the top plane of an open-topped part
        // are trimmed. Side walls and closed ends are always editable.
        var opensBottom = OpensAtBottom && y == minY;
        var opensTop = OpensAtTop && y == maxY;
        if (!(opensBottom || opensTop))
            return true;

        // This is the distance to the nearer x edge and the nearer z edge. On the helmet's layer 0
        // bottom plane (x -6..6, z -4..4), the cell (0, 0) has min(6, 4) = 4, which is at least 2,
        // so it is opening. The cell (-5, 0) has 1, which is less than 2, so it is rim.
        var xThreshold = Math.Min(x - minX, maxX - x);
        var zThreshold = Math.Min(z - minZ, maxZ - z);
        return Math.Min(xThreshold, zThreshold) < OpeningRimRows;
    }

    /// <summary>The (width, height) of the editable grid for one face of ring <paramref name="layer"/>.</summary>
    public (int w, int h) FaceSize(ArmourFace face, int layer) => FaceSize(Sides[0], face, layer);

    public (int w, int h) FaceSize(ArmourSide side, ArmourFace face, int layer)
    {
        var (minX, maxX, minY, maxY, minZ, maxZ) = LayerBox(side, layer);
        var dx = maxX - minX + 1;
        var dy = maxY - minY + 1;
        var dz = maxZ - minZ + 1;

        // Front and back look along z, and left and right along x. Top and bottom fall to the
        // default and look along y.
        return face switch
        {
            ArmourFace.Front or ArmourFace.Back => (dx, dy),
            ArmourFace.Right or ArmourFace.Left => (dz, dy),
            _ => (dx, dz),
        };
    }

    /// <summary>The world cell under grid position (<paramref name="u"/>,<paramref name="v"/>) on a face.</summary>
    public (int x, int y, int z) FaceCell(ArmourFace face, int layer, int u, int v)
        => FaceCell(Sides[0], face, layer, u, v);

    /// <summary>
    /// On a face of width w and height h, u runs 0..w-1 and v runs 0..h-1. Values outside that
    /// range give cells off the face.
    /// </summary>
    public (int x, int y, int z) FaceCell(ArmourSide side, ArmourFace face, int layer, int u, int v)
    {
        var (minX, maxX, minY, maxY, minZ, maxZ) = LayerBox(side, layer);
        // Back and Right count u from the max edge, so u runs left to right as seen from outside
        // each face. Top counts v from maxZ down to minZ.
        return face switch
        {
            ArmourFace.Front => (minX + u, minY + v, maxZ),
            ArmourFace.Back => (maxX - u, minY + v, minZ),
            ArmourFace.Right => (maxX, minY + v, maxZ - u),
            ArmourFace.Left => (minX, minY + v, minZ + u),
            ArmourFace.Top => (minX + u, maxY, maxZ - v),
            _ => (minX + u, minY, minZ + v),
        };
    }

    /// <summary>True if the body block lies behind this face cell, seen along the
    /// face's normal.</summary>
    public bool BodyBehind(ArmourFace face, int layer, int u, int v)
        => BodyBehind(Sides[0], face, layer, u, v);

    /// <summary>
    /// The test ignores the axis along the face's normal and checks only the two in-plane axes
    /// against the body box.
    /// </summary>
    public bool BodyBehind(ArmourSide side, ArmourFace face, int layer, int u, int v)
    {
        var (x, y, z) = FaceCell(side, face, layer, u, v);

        var (ib0, ib1, ib2, ib3, ib4, ib5) = BodyOf(side);
        var inBodyX = x >= ib0 && x <= ib1;
        var inBodyY = y >= ib2 && y <= ib3;
        var inBodyZ = z >= ib4 && z <= ib5;

        return face switch
        {
            ArmourFace.Front or ArmourFace.Back => inBodyX && inBodyY,
            ArmourFace.Right or ArmourFace.Left => inBodyZ && inBodyY,
            _ => inBodyX && inBodyZ,
        };
    }

    // --------------------------------------------------------------------
    // Design state
    // --------------------------------------------------------------------

    private readonly Dictionary<(ArmourSide side, int x, int y, int z), ForgeMaterial> _cells = new();

    /// <summary>The material at a cell, or null if it is empty.</summary>
    public ForgeMaterial? At(int x, int y, int z) => At(ArmourSide.Whole, x, y, z);

    /// <summary>
    /// The side is resolved by column before lookup, so Whole finds a cell stored as Left or Right.
    /// </summary>
    public ForgeMaterial? At(ArmourSide side, int x, int y, int z)
        => _cells.TryGetValue((Resolve(side, x), x, y, z), out var m) ? m : null;

    /// <summary>
    /// Only face neighbours count, so support never passes along an edge or a corner.
    /// </summary>
    private static readonly (int, int, int)[] Neighbours =
    {
        (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1),
    };

    /// <summary>
    /// Whether a cell could be laid right now: it is editable, it is empty, and it
    /// either lies on the innermost ring or touches a filled cell.
    /// </summary>
    public bool CanPlace(int x, int y, int z) => CanPlace(ArmourSide.Whole, x, y, z);

    /// <summary>
    /// The first ring needs no neighbour. Every outer cell must touch a filled cell on the same
    /// side, so a design always grows outward from layer 0.
    /// </summary>
    public bool CanPlace(ArmourSide side, int x, int y, int z)
    {
        side = Resolve(side, x);
        // An occupied cell is refused here, so placing never overwrites a material that was
        // already taken from the bench.
        if (!IsEditable(side, x, y, z) || _cells.ContainsKey((side, x, y, z)))
            return false;

        if (LayerOf(side, x, y, z) is { } l && l == 0)
            return true;

        // The neighbour lookup uses the resolved side, so a cell at x = 1 does not draw support
        // from a Left cell at x = 0.
        return HasFilledNeighbour(side, x, y, z);
    }

    public bool TryPlace(int x, int y, int z, ForgeMaterial material) => TryPlace(ArmourSide.Whole, x, y, z, material);

    public bool TryPlace(ArmourSide side, int x, int y, int z, ForgeMaterial material)
    {
        side = Resolve(side, x);
        // All the checks run before Take, so a refused placement never uses up material.
        if (!CanPlace(side, x, y, z))
            return false;

        // The material is taken from the bench session, and refused (no cell laid)
        // if none remains.
        if (!BenchSession.Take(material))
            return false;

        // The cell is written only after the material was taken.
        _cells[(side, x, y, z)] = material;
        return true;
    }

    /// <summary>
    /// Removes a cell and every cell that was only supported through it, which are
    /// returned in <paramref name="pruned"/>. Returns false if the cell isn't there.
    /// </summary>
    public bool TryRemove(int x, int y, int z, out List<(int x, int y, int z)> pruned)
        => TryRemove(ArmourSide.Whole, x, y, z, out pruned);

    public bool TryRemove(ArmourSide side, int x, int y, int z, out List<(int x, int y, int z)> pruned)
    {
        // pruned is created before any early return, so it is never null, even when the call
        // returns false.
        pruned = new List<(int, int, int)>();
        side = Resolve(side, x);
        if (!_cells.ContainsKey((side, x, y, z)))
            return false;

        // Supported = reachable from layer 0. Cells that were supported before the
        // removal and no longer are go with it.
        var before = Supported();
        // Support is taken before and after removal. A cell that was already unsupported before
        // (from a load or a preset) is left in place rather than pruned.
        _cells.Remove((side, x, y, z));
        var after = Supported();

        // Copied with ToList because cells are removed from _cells while iterating. The removed
        // cell itself is not listed in pruned.
        foreach (var key in _cells.Keys.ToList())
            if (before.Contains(key) && !after.Contains(key))
            {
                // Only coordinates are reported, so the caller cannot tell which side a pruned
                // cell came from.
                pruned.Add((key.x, key.y, key.z));
                _cells.Remove(key);
            }

        return true;
    }

    /// <summary>
    /// The side is part of the key, so only neighbours on the same piece count.
    /// </summary>
    private bool HasFilledNeighbour(ArmourSide side, int x, int y, int z)
    {
        foreach (var (dx, dy, dz) in Neighbours)
            if (_cells.ContainsKey((side, x + dx, y + dy, z + dz)))
                return true;
        return false;
    }

    /// <summary>
    /// The cells that belong to the piece as placed — reachable from layer 0
    /// through a chain of face-touching filled cells on the same side.
    /// </summary>
    private HashSet<(ArmourSide, int, int, int)> Supported()
    {
        // This is a breadth-first flood fill seeded from every filled layer-0 cell. It never
        // crosses between sides because the side is carried in every key. With no layer-0 cells,
        // the result is empty.
        var supported = new HashSet<(ArmourSide, int, int, int)>();
        var queue = new Queue<(ArmourSide, int, int, int)>();

        foreach (var key in _cells.Keys)
            if (LayerOf(key.Item1, key.Item2, key.Item3, key.Item4) is { } l && l == 0)
            {
                supported.Add(key);
                queue.Enqueue(key);
            }

        // Each cell enters the queue at most once, because it is added to supported before it is
        // enqueued.
        while (queue.Count > 0)
        {
            var (side, x, y, z) = queue.Dequeue();
            foreach (var (dx, dy, dz) in Neighbours)
            {
                var next = (side, x + dx, y + dy, z + dz);
                if (!supported.Contains(next) && _cells.ContainsKey(next))
                {
                    supported.Add(next);
                    queue.Enqueue(next);
                }
            }
        }

        return supported;
    }

    /// <summary>True if every filled cell is reachable from layer 0.</summary>
    public bool IsFullySupported() => Supported().Count == _cells.Count;

    public IEnumerable<(int x, int y, int z, ForgeMaterial material)> FilledCells()
        => _cells.Select(kv => (kv.Key.x, kv.Key.y, kv.Key.z, kv.Value));

    /// <summary>Every filled cell stamped with the side of the part it lives on.</summary>
    public IEnumerable<(ArmourSide side, int x, int y, int z, ForgeMaterial material)> SidedCells()
        => _cells.Select(kv => (kv.Key.side, kv.Key.x, kv.Key.y, kv.Key.z, kv.Value));

    /// <summary>How many filled cells belong to <paramref name="layer"/>.</summary>
    public int BlockCountOn(int layer) => _cells.Keys.Count(key =>
        LayerOf(key.Item1, key.Item2, key.Item3, key.Item4) is { } l && l == layer);

    public int BlockCount() => _cells.Count;

    // --------------------------------------------------------------------
    // Derived battle stats
    // --------------------------------------------------------------------

    /// <summary>
    /// The piece's armour: the blended per-block rate grown with the square root of
    /// the cell count, capped by the density bonus, and scaled by the bench quality.
    /// </summary>
    public float ComputeArmour()
    {
        // An empty design has zero armour. The early return also keeps the weights and shares
        // below from dividing by zero.
        if (_cells.Count == 0)
            return 0f;

        var counts = new Dictionary<ForgeMaterial, int>();
        foreach (var m in _cells.Values)
            counts[m] = counts.GetValueOrDefault(m) + 1;

        // Every material counted here has at least one cell, since the counts come from the filled
        // cells.
        var rate = PerBlockRate(counts);
        var referenceCells = CombatTuning.Current.ReferenceCellsPerPiece;
        // Armour grows with sqrt(R × n), where R is the reference cell count and n is the cell
        // count. It reaches R × rate when n = R. For example, with R = 16 and n = 4, sqrt(64) = 8,
        // giving 8 × rate.
        var grown = rate * MathF.Sqrt(referenceCells * _cells.Count);
        // Beyond the cap, more cells add nothing. With a DensityBonusCap of 1.5 and R = 16, armour
        // stops rising at 24 × rate, which is reached when n = 36. The bench quality then scales
        // the capped value.
        var cap = CombatTuning.Current.DensityBonusCap * referenceCells * rate;
        return MathF.Min(grown, cap) * BenchSession.Quality;
    }

    /// <summary>
    /// The count-weighted mean armour per block, raised by a mix bonus that grows
    /// with the effective number of distinct materials, up to the configured cap.
    /// </summary>
    internal static float PerBlockRate(IReadOnlyDictionary<ForgeMaterial, int> counts)
    {
        var config = CombatTuning.Current;
        var total = 0f;
        var weighted = 0f;
        // Counts of zero or below are skipped. An input dictionary with no positive counts returns
        // 0 rather than dividing by zero.
        foreach (var (material, count) in counts)
        {
            if (count <= 0)
                continue;
            total += count;
            weighted += ForgeMaterials.Get(material).ArmourPerBlock * count;
        }

        if (total <= 0f)
            return 0f;

        var mean = weighted / total;
        // concentration is the sum of squared shares. It is 1 for a single material and 1/k for k
        // equal materials.
        var concentration = 0f;
        foreach (var (_, count) in counts)
        {
            if (count <= 0)
                continue;
            var share = count / total;
            concentration += share * share;
        }

        // The floor of 1e-6 keeps the division finite. Once total > 0, concentration is already
        // above zero.
        var effectiveMaterials = 1f / MathF.Max(concentration, 1e-6f);
        // A configured cap below 1 gives no bonus rather than a penalty.
        var mixBonus = MathF.Max(0f, config.ArmourMixCap - 1f);
        // With one material the factor is 1. With two equal materials it is 1 + bonus × 0.5. With
        // k equal materials it approaches 1 + bonus as k grows. For example, with ArmourMixCap 1.2
        // and two equal materials, the factor is 1.1.
        return mean * (1f + mixBonus * (1f - 1f / effectiveMaterials));
    }

    /// <summary>The summed weight of every filled cell.</summary>
    public float ComputeWeight()
    {
        var weight = 0f;
        foreach (var m in _cells.Values)
            weight += ForgeMaterials.Get(m).WeightPerBlock;
        return weight;
    }

    /// <summary>The share of layer 0's editable cells that are filled.</summary>
    public float ComputeCoverage()
    {
        // This counts layer-0 cells on every side, matching the denominator, which also sums over
        // every side.
        var filled = 0;
        foreach (var key in _cells.Keys)
            if (LayerOf(key.Item1, key.Item2, key.Item3, key.Item4) is { } l && l == 0)
                filled++;

        var editable = EditableCellCount(0);
        // If layer 0 had no editable cells, coverage would be 0 instead of a division by zero.
        return editable != 0 ? (float)filled / editable : 0f;
    }

    /// <summary>How many cells of <paramref name="layer"/> can be filled, over every side.</summary>
    public int EditableCellCount(int layer)
    {
        var count = 0;
        foreach (var side in Sides)
            count += EditableCellCount(side, layer);
        return count;
    }

    /// <summary>
    /// This scans the whole layer box but counts only cells whose innermost owning ring is this
    /// layer and that are editable. Cells of an opening are left out.
    /// </summary>
    public int EditableCellCount(ArmourSide side, int layer)
    {
        var (minX, maxX, minY, maxY, minZ, maxZ) = LayerBox(side, layer);
        var count = 0;
        for (var x = minX; x <= maxX; x++)
            for (var y = minY; y <= maxY; y++)
                for (var z = minZ; z <= maxZ; z++)
                    if (LayerOf(side, x, y, z) is { } l && l == layer && IsEditable(side, x, y, z))
                        count++;
        return count;
    }

    // --------------------------------------------------------------------
    // Items
    // --------------------------------------------------------------------

    public ArmourBlueprint ToBlueprint() => new ArmourBlueprint
    {
        CanvasVersion = 3,
        Kind = Kind,
        Cells = SidedCells().Select(c => new ArmourCellData
        {
            X = c.x,
            Y = c.y,
            Z = c.z,
            Material = c.material,
            Side = c.side,
        }).ToList(),
    };

    /// <summary>Writes this design's stats (unless pinned), blueprint and primary
    /// colour onto <paramref name="item"/>.</summary>
    public void ApplyTo(ItemDefinition item)
    {
        // A pinned stat keeps its value. The blueprint and colour are written regardless.
        if (!item.IsPinned(StatKind.Armour))
            item.SetStat(StatKind.Armour, ComputeArmour());
        if (!item.IsPinned(StatKind.Weight))
            item.SetStat(StatKind.Weight, ComputeWeight());

        item.ArmourForge = ToBlueprint();

        // The most-used material wins. OrderByDescending is stable, so ties go to the material met
        // first in the cell enumeration. An empty design falls back to Iron.
        var primary = FilledCells()
            .GroupBy(c => c.material)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .DefaultIfEmpty(ForgeMaterial.Iron)
            .First();
        item.Visual.Primary = ForgeMaterials.Get(primary).SwatchHex;
    }

    public ItemDefinition ToItemDefinition()
    {
        // The slot comes from the kind, so a helmet design always becomes a head item.
        var item = ItemDefinition.NewArmour(SlotFor(Kind));
        item.Name = "Forged " + Kind;
        ApplyTo(item);
        return item;
    }

    // --------------------------------------------------------------------
    // Presets
    // --------------------------------------------------------------------

    public static ArmourForgeDesign PipHardHat()
    {
        // The Fill helper writes straight into _cells. It skips the bench, the support rule and
        // the side resolution, so every cell is keyed Whole. That matches a one-piece helmet only.
        var design = new ArmourForgeDesign(ArmourPieceKind.Helmet);

        void Fill(int x0, int x1, int y0, int y1, int z0, int z1, ForgeMaterial material)
        {
            for (var x = x0; x <= x1; x++)
                for (var y = y0; y <= y1; y++)
                    for (var z = z0; z <= z1; z++)
                        if (design.IsEditable(x, y, z))
                            design._cells[(ArmourSide.Whole, x, y, z)] = material;
        }

        // Fill calls that overlap simply overwrite. Cells off the hulls or in the opening are
        // skipped silently.
        Fill(-6, 6, 22, 23, -4, 4, ForgeMaterial.Copper);
        Fill(-6, 6, 21, 21, -4, 4, ForgeMaterial.Copper);
        Fill(-6, 6, 24, 24, -2, 2, ForgeMaterial.Copper);
        Fill(-4, 4, 21, 21, 5, 5, ForgeMaterial.Copper);
        Fill(-7, 7, 21, 21, -2, 2, ForgeMaterial.Copper);
        Fill(-2, 2, 22, 23, 5, 5, ForgeMaterial.Iron);
        Fill(-1, 1, 22, 23, 6, 6, ForgeMaterial.Steel);
        return design;
    }

    /// <summary>A plain shell on layer 0 of one material: front and back panels, a
    /// band on each side, and the top and bottom planes where they are editable.</summary>
    public static ArmourBlueprint DefaultShell(ArmourPieceKind kind, ForgeMaterial material)
    {
        // This is a scratch design. Paint writes cells directly and takes no bench material, and
        // only the blueprint is returned.
        var design = new ArmourForgeDesign(kind);
        var (minX, maxX, minY, maxY, minZ, maxZ) = design.LayerBox(0);
        // For the helmet, layer 0 spans y 12..22, so midY is 17 and the side bands cover y 16..18.
        var midY = (minY + maxY) / 2;
        // The front and back panels are inset one cell on x and y. Their border cells come from
        // the side bands and the top and bottom planes.
        design.Paint(minX + 1, maxX - 1, minY + 1, maxY - 1, maxZ, maxZ, material);
        design.Paint(minX + 1, maxX - 1, minY + 1, maxY - 1, minZ, minZ, material);
        design.Paint(minX, minX, midY - 1, midY + 1, minZ + 1, maxZ - 1, material);
        design.Paint(maxX, maxX, midY - 1, midY + 1, minZ + 1, maxZ - 1, material);
        design.Paint(minX, maxX, maxY, maxY, minZ, maxZ, material);
        // On an open bottom, only the two-cell rim of this plane is editable, and the opening
        // cells are counted as rejected.
        design.Paint(minX, maxX, minY, minY, minZ, maxZ, material);
        return design.ToBlueprint();
    }

    /// <summary>Fills every editable cell of a box with <paramref name="material"/>,
    /// counting the cells refused in <see cref="RejectedPaintCells"/>; with
    /// <paramref name="mirror"/> the box is painted again mirrored across x = 0.</summary>
    private void Paint(int x0, int x1, int y0, int y1, int z0, int z1, ForgeMaterial material, bool mirror = false)
    {
        for (var x = x0; x <= x1; x++)
            for (var y = y0; y <= y1; y++)
                for (var z = z0; z <= z1; z++)
                {
                    // The side is taken per column, so a box that crosses x = 0 on legs or boots
                    // is split between the Left and Right pieces.
                    var side = SideAt(x);
                    if (IsEditable(side, x, y, z))
                        _cells[(side, x, y, z)] = material;
                    else
                        RejectedPaintCells++;
                }

        // The mirrored pass runs with mirror false, so it happens exactly once. Painting x 5..5
        // with mirror also paints x -5..-5. Cells it cannot place also add to RejectedPaintCells.
        if (mirror)
            Paint(-x1, -x0, y0, y1, z0, z1, material);
    }

    /// <summary>How many painted cells were refused as not editable.</summary>
    public int RejectedPaintCells { get; private set; }

    /// <summary>
    /// The items are produced lazily. Each one builds a fresh design when it is enumerated.
    /// </summary>
    public static IEnumerable<(string id, string name, ArmourForgeDesign design)> MinersSet()
    {
        yield return ("miners_helm", "Miner's Helm", MinersHelm());
        yield return ("miners_jacket", "Miner's Jacket", MinersJacket());
        yield return ("miners_legguards", "Miner's Legguards", MinersLegguards());
        yield return ("miners_boots", "Miner's Boots", MinersBoots());
    }

    /// <summary>
    /// Preset cells are written by Paint, so they take no bench material and are not checked for
    /// support.
    /// </summary>
    private static ArmourForgeDesign MinersHelm()
    {
        var d = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        d.Paint(-6, 6, 22, 22, -3, 3, ForgeMaterial.Leather);
        d.Paint(-4, 4, 22, 22, 4, 4, ForgeMaterial.Iron);
        d.Paint(-4, 4, 22, 22, -4, -4, ForgeMaterial.Iron);
        d.Paint(6, 6, 17, 21, -4, 3, ForgeMaterial.Leather, mirror: true);
        d.Paint(-5, 5, 14, 18, -4, -4, ForgeMaterial.Leather);
        d.Paint(-6, 6, 19, 20, 4, 4, ForgeMaterial.Iron);
        d.Paint(-2, 2, 19, 20, 5, 5, ForgeMaterial.Iron);
        d.Paint(-1, 1, 19, 20, 6, 6, ForgeMaterial.Iron);
        d.Paint(6, 6, 13, 16, -1, 2, ForgeMaterial.Leather, mirror: true);
        d.Paint(7, 7, 18, 20, -1, 2, ForgeMaterial.Leather);
        d.Paint(5, 5, 22, 22, -2, 2, ForgeMaterial.Iron, mirror: true);
        return d;
    }

    private static ArmourForgeDesign MinersJacket()
    {
        var d = new ArmourForgeDesign(ArmourPieceKind.Chest);
        d.Paint(-4, 4, 6, 12, 3, 3, ForgeMaterial.Leather);
        d.Paint(-4, 4, 6, 11, -3, -3, ForgeMaterial.Leather);
        d.Paint(-5, 5, 13, 13, 3, 3, ForgeMaterial.Iron);
        d.Paint(-5, 5, 13, 13, -3, -3, ForgeMaterial.Iron);
        d.Paint(5, 5, 13, 13, -2, 2, ForgeMaterial.Iron, mirror: true);
        d.Paint(-5, 5, 5, 5, 3, 3, ForgeMaterial.Iron);
        d.Paint(-5, 5, 5, 5, -3, -3, ForgeMaterial.Iron);
        d.Paint(5, 5, 5, 5, -2, 2, ForgeMaterial.Iron, mirror: true);
        d.Paint(5, 5, 11, 12, -2, 2, ForgeMaterial.Iron, mirror: true);
        d.Paint(6, 6, 11, 13, -2, 2, ForgeMaterial.Leather);
        d.Paint(-6, -6, 11, 13, -3, 3, ForgeMaterial.Leather);
        d.Paint(-3, 3, 7, 8, 4, 4, ForgeMaterial.Leather);
        d.Paint(-4, 4, 10, 10, 3, 3, ForgeMaterial.Leather);
        d.Paint(-4, 4, 12, 12, 3, 3, ForgeMaterial.Iron);
        return d;
    }

    private static ArmourForgeDesign MinersLegguards()
    {
        var d = new ArmourForgeDesign(ArmourPieceKind.Legs);
        d.Paint(-4, 4, 2, 5, 3, 3, ForgeMaterial.Leather);
        d.Paint(-4, 4, 2, 5, -3, -3, ForgeMaterial.Leather);
        d.Paint(5, 5, 3, 5, -2, 2, ForgeMaterial.Leather, mirror: true);
        d.Paint(-5, 5, 6, 6, 3, 3, ForgeMaterial.Iron);
        d.Paint(-5, 5, 6, 6, -3, -3, ForgeMaterial.Iron);
        d.Paint(5, 5, 6, 6, -2, 2, ForgeMaterial.Iron, mirror: true);
        d.Paint(2, 4, 3, 4, 4, 4, ForgeMaterial.Iron);
        d.Paint(-4, -1, 3, 4, 4, 4, ForgeMaterial.Leather);
        d.Paint(-5, 5, 1, 1, 3, 3, ForgeMaterial.Leather);
        d.Paint(-5, 5, 1, 1, -3, -3, ForgeMaterial.Leather);
        d.Paint(-4, 4, 4, 4, 3, 3, ForgeMaterial.Iron);
        return d;
    }

    /// <summary>
    /// y -1 is the bottom plane of the boots' layer 0. The boots are closed at the bottom, so the
    /// whole sole plane is editable.
    /// </summary>
    private static ArmourForgeDesign MinersBoots()
    {
        var d = new ArmourForgeDesign(ArmourPieceKind.Boots);
        d.Paint(-4, 4, -1, -1, -1, 3, ForgeMaterial.Leather);
        d.Paint(-4, 4, -1, -1, 4, 4, ForgeMaterial.Leather);
        d.Paint(-4, 4, 0, 0, 4, 4, ForgeMaterial.Iron);
        d.Paint(-4, 4, 1, 1, 4, 4, ForgeMaterial.Iron);
        d.Paint(-4, 4, 0, 1, -3, -3, ForgeMaterial.Leather);
        d.Paint(5, 5, 1, 1, -2, 3, ForgeMaterial.Leather, mirror: true);
        d.Paint(-5, 5, 2, 2, 4, 4, ForgeMaterial.Leather);
        d.Paint(-5, 5, 2, 2, -3, -3, ForgeMaterial.Leather);
        d.Paint(5, 5, 2, 2, -2, 3, ForgeMaterial.Leather, mirror: true);
        d.Paint(6, 6, 2, 2, -2, 3, ForgeMaterial.Iron, mirror: true);
        d.Paint(1, 4, 0, 0, 5, 5, ForgeMaterial.Leather);
        return d;
    }

    /// <summary>
    /// The shared helmet layers. Trade presets paint over these cells afterwards, so later calls
    /// win.
    /// </summary>
    private static ArmourForgeDesign HeadBase(ForgeMaterial cap, ForgeMaterial trim, ForgeMaterial back)
    {
        var d = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        d.Paint(-6, 6, 22, 22, -3, 3, cap);
        d.Paint(-4, 4, 22, 22, 4, 4, trim);
        d.Paint(-4, 4, 22, 22, -4, -4, trim);
        d.Paint(6, 6, 19, 21, -3, 3, cap, mirror: true);
        d.Paint(-4, 4, 18, 21, -4, -4, back);
        d.Paint(-5, 5, 20, 21, 4, 4, trim);
        return d;
    }

    private static ArmourForgeDesign JacketBase(ForgeMaterial body, ForgeMaterial trim)
    {
        var d = new ArmourForgeDesign(ArmourPieceKind.Chest);
        d.Paint(-4, 4, 6, 12, 3, 3, body);
        d.Paint(-4, 4, 6, 12, -3, -3, body);
        d.Paint(-5, 5, 13, 13, 3, 3, trim);
        d.Paint(-5, 5, 13, 13, -3, -3, trim);
        d.Paint(5, 5, 13, 13, -2, 2, trim, mirror: true);
        d.Paint(-5, 5, 5, 5, 3, 3, trim);
        d.Paint(-5, 5, 5, 5, -3, -3, trim);
        d.Paint(5, 5, 5, 5, -2, 2, trim, mirror: true);
        d.Paint(5, 5, 11, 12, -2, 2, body, mirror: true);
        return d;
    }

    private static ArmourForgeDesign LegsBase(ForgeMaterial body, ForgeMaterial trim)
    {
        var d = new ArmourForgeDesign(ArmourPieceKind.Legs);
        d.Paint(-4, 4, 2, 5, 3, 3, body);
        d.Paint(-4, 4, 2, 5, -3, -3, body);
        d.Paint(-5, 5, 6, 6, 3, 3, trim);
        d.Paint(-5, 5, 6, 6, -3, -3, trim);
        d.Paint(5, 5, 6, 6, -2, 2, trim, mirror: true);
        d.Paint(-5, 5, 1, 1, 3, 3, trim);
        d.Paint(-5, 5, 1, 1, -3, -3, trim);
        d.Paint(5, 5, 4, 5, -2, 2, body, mirror: true);
        return d;
    }

    /// <summary>
    /// The sole plane sits at y -1, one below the boots' body box, which starts at y 0.
    /// </summary>
    private static ArmourForgeDesign BootsBase(ForgeMaterial body, ForgeMaterial sole, ForgeMaterial trim)
    {
        var d = new ArmourForgeDesign(ArmourPieceKind.Boots);
        d.Paint(-4, 4, -1, -1, -1, 3, sole);
        d.Paint(-4, 4, -1, -1, 4, 4, sole);
        d.Paint(-4, 4, 0, 1, 4, 4, body);
        d.Paint(-4, 4, 0, 1, -3, -3, body);
        d.Paint(5, 5, 1, 1, -2, 3, body, mirror: true);
        d.Paint(-5, 5, 2, 2, 4, 4, trim);
        d.Paint(-5, 5, 2, 2, -3, -3, trim);
        d.Paint(5, 5, 2, 2, -2, 3, trim, mirror: true);
        return d;
    }

    /// <summary>
    /// Each id must follow the "villager_{trade}_{part}" form that VillagerOutfit builds.
    /// </summary>
    public static IEnumerable<(string Id, string Name, ArmourForgeDesign Design)> VillagersSets()
    {
        yield return ("villager_blacksmith_head", "Smith's Leather Cap", BlacksmithHead());
        yield return ("villager_blacksmith_jacket", "Smith's Apron", BlacksmithJacket());
        yield return ("villager_blacksmith_legs", "Smith's Patched Hose", BlacksmithLegs());
        yield return ("villager_blacksmith_boots", "Smith's Toe-capped Boots", BlacksmithBoots());
        yield return ("villager_armorer_head", "Armorer's Coif", ArmorerHead());
        yield return ("villager_armorer_jacket", "Armorer's Jerkin", ArmorerJacket());
        yield return ("villager_armorer_legs", "Armorer's Hose", ArmorerLegs());
        yield return ("villager_armorer_boots", "Armorer's Buckled Boots", ArmorerBoots());
        yield return ("villager_carpenter_head", "Carpenter's Flat Cap", CarpenterHead());
        yield return ("villager_carpenter_jacket", "Carpenter's Tunic", CarpenterJacket());
        yield return ("villager_carpenter_legs", "Carpenter's Trousers", CarpenterLegs());
        yield return ("villager_carpenter_boots", "Carpenter's Boots", CarpenterBoots());
        yield return ("villager_merchant_head", "Merchant's Brimmed Hat", MerchantHead());
        yield return ("villager_merchant_jacket", "Merchant's Coat", MerchantJacket());
        yield return ("villager_merchant_legs", "Merchant's Breeches", MerchantLegs());
        yield return ("villager_merchant_boots", "Merchant's Boots", MerchantBoots());
        yield return ("villager_mayor_head", "Mayor's Tall Hat", MayorHead());
        yield return ("villager_mayor_jacket", "Mayor's Robe", MayorJacket());
        yield return ("villager_mayor_legs", "Mayor's Hose", MayorLegs());
        yield return ("villager_mayor_boots", "Mayor's Buckled Boots", MayorBoots());
        yield return ("villager_engineer_head", "Engineer's Goggled Cap", EngineerHead());
        yield return ("villager_engineer_jacket", "Engineer's Oilcloth", EngineerJacket());
        yield return ("villager_engineer_legs", "Engineer's Canvas Trousers", EngineerLegs());
        yield return ("villager_engineer_boots", "Engineer's Steel Toes", EngineerBoots());
        yield return ("villager_drafter_head", "Drafter's Eyeshade", DrafterHead());
        yield return ("villager_drafter_jacket", "Drafter's Waistcoat", DrafterJacket());
        yield return ("villager_drafter_legs", "Drafter's Trousers", DrafterLegs());
        yield return ("villager_drafter_boots", "Drafter's Spatted Shoes", DrafterBoots());
        yield return ("villager_banker_head", "Teller's Brass-banded Cap", BankerHead());
        yield return ("villager_banker_jacket", "Teller's Waistcoat", BankerJacket());
        yield return ("villager_banker_legs", "Teller's Trousers", BankerLegs());
        yield return ("villager_banker_boots", "Teller's Polished Shoes", BankerBoots());
    }

    private static ArmourForgeDesign BankerHead()
    {
        var d = HeadBase(ForgeMaterial.FeltBlack, ForgeMaterial.FeltBlack, ForgeMaterial.LeatherDark);
        d.Paint(-5, 5, 21, 21, 5, 5, ForgeMaterial.Brass);
        return d;
    }

    private static ArmourForgeDesign BankerJacket()
    {
        var d = JacketBase(ForgeMaterial.LinenCream, ForgeMaterial.FeltBlack);
        d.Paint(-4, 4, 6, 11, 4, 4, ForgeMaterial.WoolGreen);
        d.Paint(0, 0, 7, 11, 4, 4, ForgeMaterial.Brass);
        d.Paint(-3, 3, 9, 9, 4, 4, ForgeMaterial.Brass);
        return d;
    }

    private static ArmourForgeDesign BankerLegs() =>
        LegsBase(ForgeMaterial.FeltBlack, ForgeMaterial.LeatherDark);

    private static ArmourForgeDesign BankerBoots() =>
        BootsBase(ForgeMaterial.FeltBlack, ForgeMaterial.LeatherDark, ForgeMaterial.FeltBlack);

    private static ArmourForgeDesign DrafterHead()
    {
        var d = HeadBase(ForgeMaterial.LeatherTan, ForgeMaterial.LeatherDark, ForgeMaterial.LeatherTan);
        d.Paint(-5, 5, 21, 21, 5, 5, ForgeMaterial.WoolGreen);
        d.Paint(-3, 3, 20, 20, 5, 5, ForgeMaterial.WoolGreen);
        d.Paint(-6, -6, 18, 18, 2, 3, ForgeMaterial.Wood);
        return d;
    }

    private static ArmourForgeDesign DrafterJacket()
    {
        var d = JacketBase(ForgeMaterial.LinenCream, ForgeMaterial.LeatherDark);
        d.Paint(-4, 4, 6, 11, 4, 4, ForgeMaterial.WoolRust);
        d.Paint(0, 0, 7, 11, 4, 4, ForgeMaterial.Brass);
        d.Paint(2, 3, 8, 9, 4, 4, ForgeMaterial.Soot);
        d.Paint(3, 3, 10, 10, 4, 4, ForgeMaterial.Wood);
        return d;
    }

    private static ArmourForgeDesign DrafterLegs()
    {
        var d = LegsBase(ForgeMaterial.WoolGreen, ForgeMaterial.LeatherDark);
        d.Paint(-4, -2, 3, 4, 4, 4, ForgeMaterial.Soot);
        return d;
    }

    private static ArmourForgeDesign DrafterBoots()
    {
        var d = BootsBase(ForgeMaterial.LeatherDark, ForgeMaterial.FeltBlack, ForgeMaterial.LinenCream);
        d.Paint(-4, 4, 1, 2, 5, 5, ForgeMaterial.LinenCream);
        return d;
    }

    private static ArmourForgeDesign EngineerHead()
    {
        var d = HeadBase(ForgeMaterial.LeatherDark, ForgeMaterial.Brass, ForgeMaterial.LeatherDark);
        d.Paint(-3, 3, 21, 21, 4, 4, ForgeMaterial.Brass);
        d.Paint(-3, -2, 20, 20, 4, 4, ForgeMaterial.Soot);
        d.Paint(2, 3, 20, 20, 4, 4, ForgeMaterial.Soot);
        d.Paint(-1, 1, 20, 20, 4, 4, ForgeMaterial.Brass);
        return d;
    }

    private static ArmourForgeDesign EngineerJacket()
    {
        var d = JacketBase(ForgeMaterial.LeatherDark, ForgeMaterial.LeatherTan);
        d.Paint(-5, 5, 9, 11, 4, 4, ForgeMaterial.Soot);
        d.Paint(-1, 1, 11, 11, 4, 4, ForgeMaterial.Brass);
        d.Paint(3, 5, 6, 8, 4, 4, ForgeMaterial.Brass);
        return d;
    }

    private static ArmourForgeDesign EngineerLegs()
    {
        var d = LegsBase(ForgeMaterial.LinenCream, ForgeMaterial.LeatherDark);
        d.Paint(-4, -2, 4, 6, 3, 3, ForgeMaterial.Soot);
        d.Paint(2, 4, 4, 6, 3, 3, ForgeMaterial.Soot);
        return d;
    }

    private static ArmourForgeDesign EngineerBoots()
    {
        var d = BootsBase(ForgeMaterial.LeatherDark, ForgeMaterial.Iron, ForgeMaterial.Brass);
        d.Paint(-4, 4, 0, 1, 4, 4, ForgeMaterial.Steel);
        return d;
    }

    /// <summary>The four preset ids of a villager trade's outfit: head, jacket, legs, boots.</summary>
    public static string[] VillagerOutfit(string trade) => new[]
    {
        "villager_" + trade + "_head",
        "villager_" + trade + "_jacket",
        "villager_" + trade + "_legs",
        "villager_" + trade + "_boots",
    };

    private static ArmourForgeDesign BlacksmithHead()
    {
        var d = HeadBase(ForgeMaterial.LeatherDark, ForgeMaterial.LeatherTan, ForgeMaterial.LeatherDark);
        d.Paint(7, 7, 19, 21, -2, 2, ForgeMaterial.Soot);
        return d;
    }

    private static ArmourForgeDesign BlacksmithJacket()
    {
        var d = JacketBase(ForgeMaterial.LinenCream, ForgeMaterial.LeatherTan);
        d.Paint(-5, 5, 6, 11, 4, 4, ForgeMaterial.LeatherDark);
        d.Paint(-1, 1, 11, 11, 4, 4, ForgeMaterial.Brass);
        d.Paint(-4, 4, 7, 7, 3, 3, ForgeMaterial.LeatherTan);
        d.Paint(3, 5, 8, 10, 4, 4, ForgeMaterial.Soot);
        return d;
    }

    private static ArmourForgeDesign BlacksmithLegs()
    {
        var d = LegsBase(ForgeMaterial.WoolRust, ForgeMaterial.LeatherTan);
        d.Paint(2, 4, 3, 4, 4, 4, ForgeMaterial.LeatherDark);
        d.Paint(-4, -2, 3, 4, 4, 4, ForgeMaterial.LeatherDark);
        return d;
    }

    private static ArmourForgeDesign BlacksmithBoots()
    {
        var d = BootsBase(ForgeMaterial.LeatherDark, ForgeMaterial.LeatherTan, ForgeMaterial.LeatherTan);
        d.Paint(-4, 4, 2, 2, 5, 5, ForgeMaterial.Iron);
        return d;
    }

    private static ArmourForgeDesign ArmorerHead()
    {
        var d = HeadBase(ForgeMaterial.Iron, ForgeMaterial.Brass, ForgeMaterial.Iron);
        d.Paint(6, 6, 18, 18, -2, 2, ForgeMaterial.Iron, mirror: true);
        return d;
    }

    private static ArmourForgeDesign ArmorerJacket()
    {
        var d = JacketBase(ForgeMaterial.LeatherTan, ForgeMaterial.LeatherDark);
        d.Paint(0, 0, 6, 12, 4, 4, ForgeMaterial.Brass);
        d.Paint(6, 6, 11, 12, -2, 2, ForgeMaterial.Iron, mirror: true);
        d.Paint(-4, 4, 8, 8, 4, 4, ForgeMaterial.LeatherDark);
        return d;
    }

    private static ArmourForgeDesign ArmorerLegs()
    {
        var d = LegsBase(ForgeMaterial.FeltBlack, ForgeMaterial.LeatherDark);
        d.Paint(5, 5, 3, 3, -2, 2, ForgeMaterial.Brass, mirror: true);
        return d;
    }

    private static ArmourForgeDesign ArmorerBoots()
    {
        var d = BootsBase(ForgeMaterial.LeatherTan, ForgeMaterial.LeatherDark, ForgeMaterial.LeatherDark);
        d.Paint(-2, 2, 2, 2, 5, 5, ForgeMaterial.Brass);
        return d;
    }

    private static ArmourForgeDesign CarpenterHead()
    {
        var d = HeadBase(ForgeMaterial.WoolGreen, ForgeMaterial.WoolGreen, ForgeMaterial.WoolGreen);
        d.Paint(7, 7, 21, 21, -5, 5, ForgeMaterial.WoolGreen, mirror: true);
        d.Paint(-7, 7, 21, 21, 5, 5, ForgeMaterial.WoolGreen);
        d.Paint(6, 6, 18, 18, 2, 3, ForgeMaterial.Wood);
        return d;
    }

    private static ArmourForgeDesign CarpenterJacket()
    {
        var d = JacketBase(ForgeMaterial.WoolGreen, ForgeMaterial.LinenCream);
        d.Paint(-5, 5, 7, 8, 4, 4, ForgeMaterial.LeatherTan);
        d.Paint(3, 4, 5, 6, 4, 4, ForgeMaterial.Wood);
        d.Paint(-4, -3, 5, 6, 4, 4, ForgeMaterial.Wood);
        d.Paint(-2, 2, 12, 12, 3, 3, ForgeMaterial.LinenCream);
        return d;
    }

    private static ArmourForgeDesign CarpenterLegs()
    {
        var d = LegsBase(ForgeMaterial.LinenCream, ForgeMaterial.WoolGreen);
        d.Paint(1, 3, 3, 3, 4, 4, ForgeMaterial.Wood);
        return d;
    }

    private static ArmourForgeDesign CarpenterBoots() =>
        BootsBase(ForgeMaterial.LeatherTan, ForgeMaterial.Wood, ForgeMaterial.LeatherTan);

    private static ArmourForgeDesign MerchantHead()
    {
        var d = HeadBase(ForgeMaterial.WoolBlue, ForgeMaterial.WoolBlue, ForgeMaterial.WoolBlue);
        d.Paint(7, 7, 21, 21, -5, 5, ForgeMaterial.WoolBlue, mirror: true);
        d.Paint(-7, 7, 21, 21, 5, 5, ForgeMaterial.WoolBlue);
        d.Paint(-7, 7, 21, 21, -5, -5, ForgeMaterial.WoolBlue);
        d.Paint(-2, 2, 22, 22, 4, 4, ForgeMaterial.Brass);
        return d;
    }

    private static ArmourForgeDesign MerchantJacket()
    {
        var d = JacketBase(ForgeMaterial.WoolBlue, ForgeMaterial.LinenCream);
        d.Paint(0, 0, 6, 12, 4, 4, ForgeMaterial.Brass);
        d.Paint(1, 3, 10, 12, 4, 4, ForgeMaterial.LeatherTan);
        d.Paint(-4, -2, 5, 7, 4, 4, ForgeMaterial.LeatherTan);
        d.Paint(-2, 2, 12, 12, 3, 3, ForgeMaterial.LinenCream);
        return d;
    }

    private static ArmourForgeDesign MerchantLegs()
    {
        var d = LegsBase(ForgeMaterial.FeltBlack, ForgeMaterial.WoolBlue);
        d.Paint(-5, 5, 2, 2, 3, 3, ForgeMaterial.WoolBlue);
        return d;
    }

    private static ArmourForgeDesign MerchantBoots() =>
        BootsBase(ForgeMaterial.LeatherDark, ForgeMaterial.LeatherDark, ForgeMaterial.LeatherTan);

    private static ArmourForgeDesign MayorHead()
    {
        var d = HeadBase(ForgeMaterial.FeltBlack, ForgeMaterial.FeltBlack, ForgeMaterial.FeltBlack);
        d.Paint(-2, 2, 23, 23, -2, 2, ForgeMaterial.FeltBlack);
        d.Paint(-2, 2, 24, 24, -2, 2, ForgeMaterial.FeltBlack);
        d.Paint(-2, 2, 25, 25, -2, 2, ForgeMaterial.FeltBlack);
        d.Paint(7, 7, 21, 21, -5, 5, ForgeMaterial.FeltBlack, mirror: true);
        d.Paint(-7, 7, 21, 21, 5, 5, ForgeMaterial.FeltBlack);
        d.Paint(-7, 7, 21, 21, -5, -5, ForgeMaterial.FeltBlack);
        d.Paint(-2, 2, 22, 22, 4, 4, ForgeMaterial.Brass);
        d.Paint(-3, -2, 19, 19, 4, 4, ForgeMaterial.Brass);
        d.Paint(2, 3, 19, 19, 4, 4, ForgeMaterial.Brass);
        d.Paint(-1, 1, 19, 19, 4, 4, ForgeMaterial.Brass);
        return d;
    }

    private static ArmourForgeDesign MayorJacket()
    {
        var d = JacketBase(ForgeMaterial.VelvetCrimson, ForgeMaterial.LinenCream);
        d.Paint(-5, 5, 10, 11, 4, 4, ForgeMaterial.Brass);
        d.Paint(0, 0, 9, 9, 4, 4, ForgeMaterial.Brass);
        d.Paint(-2, 2, 12, 12, 3, 3, ForgeMaterial.LinenCream);
        d.Paint(-4, 4, 6, 6, 4, 4, ForgeMaterial.FeltBlack);
        return d;
    }

    private static ArmourForgeDesign MayorLegs()
    {
        var d = LegsBase(ForgeMaterial.FeltBlack, ForgeMaterial.VelvetCrimson);
        d.Paint(-5, 5, 2, 3, 4, 4, ForgeMaterial.VelvetCrimson);
        return d;
    }

    private static ArmourForgeDesign MayorBoots()
    {
        var d = BootsBase(ForgeMaterial.FeltBlack, ForgeMaterial.FeltBlack, ForgeMaterial.FeltBlack);
        d.Paint(-2, 2, 2, 2, 5, 5, ForgeMaterial.Brass);
        return d;
    }
}
