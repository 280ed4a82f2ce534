using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// A creature being drawn on the forge's canvas: its cells, slice by slice, and the marks that make it a
/// body - feet on the bottom row, hands above the foot rows, joints that part off a limb, and the weak
/// points a boss is hurt through. A plain canvas is 64 x 64 x 32; a boss's finer one is twice that.
/// The design stays one piece: a block must touch the body, and what a cut strands falls away unless a
/// joint holds it as a limb.
/// </summary>
public sealed class MobDesign
{
    /// <summary>The finest canvas there is.</summary>
    public const int MaxDetail = 2;

    /// <summary>Hands, feet and each kind of joint are held to so many; weak points to <see cref="MostWeakPoints"/>.</summary>
    public const int MostMarks = 4;
    public const int MostWeakPoints = 6;

    private readonly Dictionary<(int x, int y, int s), MobMaterial> _cells = new();
    private readonly List<(int x, int y, int s)> _feet = new();
    private readonly List<(int x, int y, int s)> _hands = new();
    private readonly List<(int x, int y, int s)> _weakPoints = new();
    private readonly List<MobJoint> _joints = new();

    public MobDesign(int detail = 1)
    {
        Detail = Math.Clamp(detail, 1, MaxDetail);
    }

    public int Detail { get; }
    public int CanvasWidth => 64 * Detail;
    public int CanvasHeight => 64 * Detail;
    public int CanvasSlices => 32 * Detail;
    public int CanvasMiddle => 16 * Detail;

    /// <summary>The bottom rows a hand may not go on.</summary>
    public int CanvasFootRows => 4 * Detail;

    public string Name { get; set; } = "Creature";
    public bool IsNpc { get; set; }

    /// <summary>A flier stands on no feet; it must show a weak point instead.</summary>
    public bool Flies { get; set; }

    /// <summary>Counts every change, so a screen can tell when to look again.</summary>
    public int Revision { get; private set; }

    public IReadOnlyDictionary<(int X, int Y, int S), MobMaterial> Cells => _cells;
    public IReadOnlyList<(int x, int y, int s)> Feet => _feet;
    public IReadOnlyList<(int x, int y, int s)> Hands => _hands;
    public IReadOnlyList<(int x, int y, int s)> WeakPoints => _weakPoints;
    public IReadOnlyList<MobJoint> Joints => _joints;

    /// <summary>Whether a cell lies on the plain canvas.</summary>
    public static bool InBounds(int x, int y, int s) => x >= 0 && x < 64 && y >= 0 && y < 64 && s >= 0 && s < 32;

    /// <summary>Whether a cell lies on this design's canvas.</summary>
    public bool Fits(int x, int y, int s) => x >= 0 && x < CanvasWidth && y >= 0 && y < CanvasHeight && s >= 0 && s < CanvasSlices;

    public bool Filled(int x, int y, int s) => _cells.ContainsKey((x, y, s));

    /// <summary>How many 32-cell chunks the model of a canvas takes on each axis: slices across, rows up, columns deep.</summary>
    public static (int X, int Y, int Z) ModelChunks(int detail)
    {
        int d = Math.Clamp(detail, 1, MaxDetail);
        return (d, 2 * d, 2 * d);
    }

    /// <summary>Where a canvas cell lands in the model's chunk volume: the slice runs across, the column deep.</summary>
    public static (int X, int Y, int Z) ChunkCellOf(int x, int y, int s) => (s, y, x);

    /// <summary>The block a material is drawn in.</summary>
    public static BlockType BlockOf(MobMaterial material) => material switch
    {
        MobMaterial.Fur => BlockType.Fur,
        MobMaterial.FurDark => BlockType.FurDark,
        MobMaterial.Hide => BlockType.LeatherTan,
        MobMaterial.Bone => BlockType.Bone,
        MobMaterial.Chitin => BlockType.Basalt,
        MobMaterial.SlimeBody => BlockType.SlimeBody,
        MobMaterial.Eye => BlockType.Eye,
        MobMaterial.Claw => BlockType.Claw,
        MobMaterial.Cloth => BlockType.Tunic,
        MobMaterial.Iron => BlockType.Metal,
        MobMaterial.SkinLight => BlockType.SkinLight,
        MobMaterial.SkinMid => BlockType.SkinMid,
        MobMaterial.SkinDeep => BlockType.SkinDeep,
        MobMaterial.SkinShade => BlockType.SkinShade,
        MobMaterial.HairBlack => BlockType.HairBlack,
        MobMaterial.HairBrown => BlockType.HairBrown,
        MobMaterial.HairGinger => BlockType.HairGinger,
        MobMaterial.HairGrey => BlockType.HairGrey,
        MobMaterial.EyeDark => BlockType.EyeDark,
        MobMaterial.Crystal => BlockType.CrystalBloom,
        MobMaterial.Emberglow => BlockType.Ember,
        MobMaterial.Frost => BlockType.Ice,
        MobMaterial.Slate => BlockType.Granite,
        MobMaterial.Denim => BlockType.WoolBlue,
        MobMaterial.Periwinkle => BlockType.FlowerViolet,
        MobMaterial.Lamp => BlockType.Lantern,
        MobMaterial.Brass => BlockType.Brass,
        MobMaterial.GridPanel => BlockType.GridPanel,
        MobMaterial.GridLine => BlockType.GridLine,
        MobMaterial.GridLineHot => BlockType.GridLineHot,
        MobMaterial.GridLineDim => BlockType.GridLineDim,
        MobMaterial.SkinDark => BlockType.Skin,
        MobMaterial.Flesh => BlockType.VelvetCrimson,
        MobMaterial.Horn => BlockType.Sandstone,
        MobMaterial.Tooth => BlockType.White,
        MobMaterial.Leather => BlockType.Leather,
        MobMaterial.Gold => BlockType.ForgeCopper,
        MobMaterial.Glow => BlockType.Glow,
        MobMaterial.Moon => BlockType.Snow,
        MobMaterial.Seam => BlockType.Dark,
        MobMaterial.Decal => BlockType.MatAccent,
        MobMaterial.HighlightCore => BlockType.Flame,
        MobMaterial.GridPanelDark => BlockType.Soot,
        MobMaterial.Sheep => BlockType.LinenCream,
        MobMaterial.SheepDyedOrange => BlockType.WoolRust,
        MobMaterial.SheepDyedMagenta => BlockType.AwningRed,
        MobMaterial.SheepDyedLightBlue => BlockType.Canvas,
        MobMaterial.SheepDyedYellow => BlockType.FlowerGold,
        MobMaterial.SheepDyedLime => BlockType.WoolGreen,
        MobMaterial.SheepDyedPink => BlockType.FlowerRed,
        MobMaterial.SheepDyedGray => BlockType.Gravel,
        MobMaterial.SheepDyedLightGray => BlockType.Plaster,
        MobMaterial.SheepDyedCyan => BlockType.Glass,
        _ => BlockType.Fur,
    };

    /// <summary>The material drawn in a block, where one is: the first material that draws in it.</summary>
    public static MobMaterial? MaterialOf(BlockType block)
    {
        foreach (var material in Enum.GetValues<MobMaterial>())
            if (BlockOf(material) == block) return material;
        return null;
    }

    // ── Painting ────────────────────────────────────────────────────────

    /// <summary>
    /// Paints one cell: the first block anywhere, after that only against the body. Painting over a
    /// filled cell recolours it.
    /// </summary>
    public bool Paint(int x, int y, int s, MobMaterial material)
    {
        if (!Fits(x, y, s)) return false;
        if (_cells.Count > 0 && !Filled(x, y, s) && !Touches(x, y, s)) return false;
        _cells[(x, y, s)] = material;
        Revision++;
        return true;
    }

    /// <summary>Fills a box on one slice, clamped to the canvas, if any of it touches the body. The count newly filled.</summary>
    public int Fill(int x0, int y0, int x1, int y1, int s, MobMaterial material)
    {
        var box = Box(x0, y0, x1, y1, s);
        if (box.Count == 0) return 0;
        if (_cells.Count > 0 && !box.Any(c => Filled(c.x, c.y, c.s) || Touches(c.x, c.y, c.s))) return 0;
        int added = 0;
        // Laid outward from where the box meets the body, so every block touches one laid before it.
        foreach (var cell in _cells.Count > 0 ? Grown(box) : box)
        {
            if (!_cells.ContainsKey(cell)) added++;
            _cells[cell] = material;
        }
        Revision++;
        return added;
    }

    /// <summary>Repaints the filled cells of a box on one slice. The count repainted.</summary>
    public int Recolour(int x0, int y0, int x1, int y1, int s, MobMaterial material)
    {
        int changed = 0;
        foreach (var cell in Box(x0, y0, x1, y1, s))
        {
            if (!_cells.ContainsKey(cell)) continue;
            _cells[cell] = material;
            changed++;
        }
        if (changed > 0) Revision++;
        return changed;
    }

    /// <summary>Clears the filled cells of a box on one slice, and the marks on them, and whatever that strands: the count removed.</summary>
    public int EraseRegion(int x0, int y0, int x1, int y1, int s)
    {
        int removed = 0;
        foreach (var cell in Box(x0, y0, x1, y1, s))
        {
            if (!_cells.Remove(cell)) continue;
            DropMarksOn(cell);
            removed++;
        }
        if (removed == 0) return 0;
        Revision++;
        return removed + PruneFloaters();
    }

    /// <summary>Erases one cell, and whatever that strands: the count removed.</summary>
    public int Erase(int x, int y, int s)
    {
        if (!_cells.Remove((x, y, s))) return 0;
        DropMarksOn((x, y, s));
        Revision++;
        return 1 + PruneFloaters();
    }

    /// <summary>Keeps the largest piece and every piece a joint holds as a limb; the rest falls away. The count dropped.</summary>
    public int PruneFloaters()
    {
        if (_cells.Count == 0) return 0;
        var pieces = new List<List<(int x, int y, int s)>>();
        var seen = new HashSet<(int, int, int)>();
        foreach (var start in _cells.Keys)
        {
            if (!seen.Add(start)) continue;
            var piece = new List<(int x, int y, int s)> { start };
            var queue = new Queue<(int x, int y, int s)>(piece);
            while (queue.Count > 0)
            {
                var (x, y, s) = queue.Dequeue();
                foreach (var n in Around(x, y, s))
                    if (_cells.ContainsKey(n) && seen.Add(n)) { piece.Add(n); queue.Enqueue(n); }
            }
            pieces.Add(piece);
        }
        if (pieces.Count < 2) return 0;
        // On a tie the piece found first stays.
        var main = pieces.OrderByDescending(p => p.Count).First();
        var limbs = new HashSet<(int, int, int)>();
        if (_joints.Count > 0)
            foreach (var part in MobParts.Split(Print()))
                if (part.Kind != MobPartKind.Body)
                    foreach (var c in part.Cells) limbs.Add((c.X, c.Y, c.S));
        int removed = 0;
        foreach (var piece in pieces)
        {
            if (ReferenceEquals(piece, main) || piece.Any(c => limbs.Contains(c))) continue;
            foreach (var cell in piece)
            {
                _cells.Remove(cell);
                DropMarksOn(cell);
                removed++;
            }
        }
        if (removed > 0) Revision++;
        return removed;
    }

    private bool Touches(int x, int y, int s)
    {
        foreach (var n in Around(x, y, s)) if (_cells.ContainsKey(n)) return true;
        return false;
    }

    /// <summary>A box's cells in the order they grow out from the body: those touching it first, then their neighbours.</summary>
    private List<(int x, int y, int s)> Grown(List<(int x, int y, int s)> box)
    {
        var inBox = new HashSet<(int, int, int)>(box);
        var queue = new Queue<(int x, int y, int s)>(box.Where(c => Filled(c.x, c.y, c.s) || Touches(c.x, c.y, c.s)));
        var seen = new HashSet<(int, int, int)>(queue);
        var order = new List<(int x, int y, int s)>();
        while (queue.Count > 0)
        {
            var cell = queue.Dequeue();
            order.Add(cell);
            foreach (var n in Around(cell.x, cell.y, cell.s))
                if (inBox.Contains(n) && seen.Add(n)) queue.Enqueue(n);
        }
        return order;
    }

    private static IEnumerable<(int x, int y, int s)> Around(int x, int y, int s)
    {
        yield return (x + 1, y, s);
        yield return (x - 1, y, s);
        yield return (x, y + 1, s);
        yield return (x, y - 1, s);
        yield return (x, y, s + 1);
        yield return (x, y, s - 1);
    }

    private List<(int x, int y, int s)> Box(int x0, int y0, int x1, int y1, int s)
    {
        var box = new List<(int x, int y, int s)>();
        if (s < 0 || s >= CanvasSlices) return box;
        int minX = Math.Max(0, Math.Min(x0, x1)), maxX = Math.Min(CanvasWidth - 1, Math.Max(x0, x1));
        int minY = Math.Max(0, Math.Min(y0, y1)), maxY = Math.Min(CanvasHeight - 1, Math.Max(y0, y1));
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
                box.Add((x, y, s));
        return box;
    }

    // ── Marks ───────────────────────────────────────────────────────────

    /// <summary>A foot goes on a filled cell of the bottom row, four at most.</summary>
    public bool MarkFoot(int x, int y, int s)
    {
        if (y != 0 || !Filled(x, y, s) || _feet.Count >= MostMarks || _feet.Contains((x, y, s))) return false;
        _feet.Add((x, y, s));
        Revision++;
        return true;
    }

    /// <summary>A hand goes on a filled cell above the foot rows, four at most.</summary>
    public bool MarkHand(int x, int y, int s)
    {
        if (y < CanvasFootRows || !Filled(x, y, s) || _hands.Count >= MostMarks || _hands.Contains((x, y, s))) return false;
        _hands.Add((x, y, s));
        Revision++;
        return true;
    }

    /// <summary>A weak point goes on a filled cell of the canvas, six at most.</summary>
    public bool MarkWeakPoint(int x, int y, int s)
    {
        if (!Fits(x, y, s) || !Filled(x, y, s) || _weakPoints.Count >= MostWeakPoints || _weakPoints.Contains((x, y, s))) return false;
        _weakPoints.Add((x, y, s));
        Revision++;
        return true;
    }

    /// <summary>
    /// A joint from (x, y) to (toX, toY) on a slice, four of each kind at most. It must part off a limb
    /// beyond it, and a joint dragged across more than one cell must cross a solid block: a drag over
    /// empty canvas is refused.
    /// </summary>
    public bool MarkJoint(MobJointKind kind, int x, int y, int s, int? toX = null, int? toY = null)
    {
        var joint = new MobJoint(kind, x, y, s, toX ?? x, toY ?? y);
        if (!Fits(joint.MinX, joint.MinY, s) || !Fits(joint.MaxX, joint.MaxY, s)) return false;
        if (_joints.Count(j => j.Kind == kind) >= MostMarks || _joints.Contains(joint)) return false;
        bool dragged = joint.MinX != joint.MaxX || joint.MinY != joint.MaxY;
        if (dragged && !joint.Cells().Any(c => Filled(c.X, c.Y, s))) return false;
        if (!LimbBeyond(kind, x, y, s, toX, toY)) return false;
        _joints.Add(joint);
        Revision++;
        return true;
    }

    /// <summary>Whether a joint there would part off a limb: cells run on from it, or a piece floats beyond it.</summary>
    public bool LimbBeyond(MobJointKind kind, int x, int y, int s, int? toX = null, int? toY = null)
    {
        var joint = new MobJoint(kind, x, y, s, toX ?? x, toY ?? y);
        var print = Print();
        print.Joints.Add(new MobJointData { Kind = kind, X = joint.X, Y = joint.Y, S = s, X2 = joint.X2, Y2 = joint.Y2 });
        var limb = kind == MobJointKind.Leg ? MobPartKind.Leg : MobPartKind.Arm;
        // The limb this joint parts off is the one hinged where it is.
        return MobParts.Split(print).Any(p => p.Kind == limb && p.PivotX == joint.X && p.PivotY == joint.Y && p.PivotS == s
                                              && p.Cells.Count > 0);
    }

    /// <summary>Takes every mark off a column of the canvas, on every slice; whether any was there.</summary>
    public bool UnmarkColumn(int x, int y)
    {
        int before = _feet.Count + _hands.Count + _weakPoints.Count + _joints.Count;
        _feet.RemoveAll(m => m.x == x && m.y == y);
        _hands.RemoveAll(m => m.x == x && m.y == y);
        _weakPoints.RemoveAll(m => m.x == x && m.y == y);
        _joints.RemoveAll(j => j.Covers(x, y));
        bool any = _feet.Count + _hands.Count + _weakPoints.Count + _joints.Count != before;
        if (any) Revision++;
        return any;
    }

    /// <summary>Takes the marks off one cell.</summary>
    public void UnmarkAt(int x, int y, int s)
    {
        DropMarksOn((x, y, s));
        _joints.RemoveAll(j => j.S == s && j.Covers(x, y));
        Revision++;
    }

    private void DropMarksOn((int x, int y, int s) cell)
    {
        _feet.Remove(cell);
        _hands.Remove(cell);
        _weakPoints.Remove(cell);
    }

    /// <summary>Whether it can be saved: a block, and feet to stand on - a flier needs none.</summary>
    public bool Valid(out string reason)
    {
        if (_cells.Count == 0) reason = "PLACE AT LEAST ONE BLOCK";
        else if (!Flies && _feet.Count == 0) reason = "MARK AT LEAST ONE FOOT";
        else reason = "";
        return reason.Length == 0;
    }

    // ── To and from a blueprint ─────────────────────────────────────────

    /// <summary>The design as it stands, for undo: a blueprint packed as a file would be.</summary>
    public MobBlueprint Snapshot() => ToBlueprint("", new MobBlueprint(), existing: true);

    /// <summary>The cells and marks alone, as a blueprint of this canvas.</summary>
    private MobBlueprint Print()
    {
        var print = new MobBlueprint { Detail = Detail, IsNpc = IsNpc };
        foreach (var ((x, y, s), material) in _cells)
            print.Cells.Add(new MobCellData { X = x, Y = y, S = s, Material = material });
        foreach (var j in _joints)
            print.Joints.Add(new MobJointData { Kind = j.Kind, X = j.X, Y = j.Y, S = j.S, X2 = j.X2, Y2 = j.Y2 });
        foreach (var (x, y, s) in _hands) print.Hands.Add(new MobMarkData { X = x, Y = y, S = s });
        return print;
    }

    /// <summary>
    /// The design written onto a copy of <paramref name="old"/>'s stats under <paramref name="id"/>.
    /// <paramref name="existing"/> packs a fine canvas's cells as its file holds them; with
    /// <paramref name="learnLimbs"/> false the body keeps the joints <paramref name="old"/> was given.
    /// </summary>
    public MobBlueprint ToBlueprint(string id, MobBlueprint old, bool existing = false, bool learnLimbs = true)
    {
        var print = old.ShallowCopy();
        // The card and the plan are the copy's own, so an edit to it never reaches the design it came from.
        print.Serpent = old.Serpent?.Clone();
        print.WorldBoss = old.WorldBoss?.Clone();
        print.Id = id;
        print.Name = Name;
        print.IsNpc = IsNpc;
        print.Detail = Detail;
        print.CanvasVersion = MobBlueprint.CurrentCanvasVersion;
        print.CellsPacked = null;
        // Cells are written bottom row first, then by slice and column, so the same design always
        // writes the same file.
        print.Cells = _cells.OrderBy(c => c.Key.y).ThenBy(c => c.Key.s).ThenBy(c => c.Key.x)
            .Select(c => new MobCellData { X = c.Key.x, Y = c.Key.y, S = c.Key.s, Material = c.Value }).ToList();
        print.Feet = _feet.Select(m => new MobMarkData { X = m.x, Y = m.y, S = m.s }).ToList();
        print.Hands = _hands.Select(m => new MobMarkData { X = m.x, Y = m.y, S = m.s }).ToList();
        print.WeakPoints = _weakPoints.Select(m => new MobMarkData { X = m.x, Y = m.y, S = m.s }).ToList();
        print.Joints = learnLimbs
            ? _joints.Select(j => new MobJointData { Kind = j.Kind, X = j.X, Y = j.Y, S = j.S, X2 = j.X2, Y2 = j.Y2 }).ToList()
            : old.Joints.Select(j => new MobJointData { Kind = j.Kind, X = j.X, Y = j.Y, S = j.S, X2 = j.X2, Y2 = j.Y2 }).ToList();
        return existing ? MobCellPacking.ForFile(print) : print;
    }

    /// <summary>Opens a blueprint on the canvas of its detail. Cells off the canvas are dropped; nothing else is checked.</summary>
    public static MobDesign FromBlueprint(MobBlueprint print)
    {
        var design = new MobDesign(print.Detail) { Name = print.Name, IsNpc = print.IsNpc, Flies = print.IsWorldBoss };
        var cells = print.Cells.Count == 0 && print.CellsPacked is { Length: > 0 } packed
            ? MobCellPacking.Unpack(packed) : print.Cells;
        foreach (var c in cells)
            if (c != null && design.Fits(c.X, c.Y, c.S)) design._cells[(c.X, c.Y, c.S)] = c.Material;
        foreach (var m in print.Feet) if (m != null) design._feet.Add((m.X, m.Y, m.S));
        foreach (var m in print.Hands) if (m != null) design._hands.Add((m.X, m.Y, m.S));
        foreach (var m in print.WeakPoints) if (m != null) design._weakPoints.Add((m.X, m.Y, m.S));
        foreach (var j in print.Joints) if (j != null) design._joints.Add(new MobJoint(j.Kind, j.X, j.Y, j.S, j.X2, j.Y2));
        return design;
    }

    /// <summary>Lays a cell straight in, with no check: for designs built in code.</summary>
    internal void Lay(int x, int y, int s, MobMaterial material)
    {
        if (!Fits(x, y, s)) return;
        _cells[(x, y, s)] = material;
        Revision++;
    }

    /// <summary>Marks a foot straight in, with no check: for designs built in code.</summary>
    internal void LayFoot(int x, int y, int s)
    {
        if (_feet.Count < MostMarks && !_feet.Contains((x, y, s))) _feet.Add((x, y, s));
    }
}
