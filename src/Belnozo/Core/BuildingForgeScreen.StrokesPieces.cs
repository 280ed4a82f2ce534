using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The building forge: the tool in hand works on the design — whole blocks,
/// quarter-block detail, ready-made pieces, villagers, guards, the sale board,
/// doors and the upper floor mark.
/// </summary>
public sealed partial class BuildingForgeScreen : IForgeTab
{
    /// <summary>
    /// The cell a NEW block goes in, when the pointer is over a building, and the
    /// face it is seen from (for orientation).
    /// </summary>
    private (int X, int Y, int Z, int Facing)? BlockTarget()
    {
        if (_hover is { } f)
        {
            switch (f.Kind)
            {
                case Hit.Block:
                {
                    var t = Step((f.X, f.Y, f.Z), f.Face);
                    return (t.X, t.Y, t.Z, f.Face);
                }
                case Hit.Quarter:
                {
                    // A quarter is not a block, so the new block has no cell of its
                    // own to take. It goes where the pointer is pointing, or — when
                    // that cell is where the quarter already is — on past it, so
                    // building out across a clad floor does not keep overwriting it.
                    var hit   = HitCell(f)!.Value;
                    var step  = Step((f.X, f.Y, f.Z), f.Face);
                    // The step lands on the quarter grid; dividing by 4 with FloorDiv rounds
                    // toward minus infinity, so quarter -1 falls in block -1, not block 0.
                    var cell  = (FloorDiv(step.X, 4), FloorDiv(step.Y, 4), FloorDiv(step.Z, 4));
                    // If the step is still inside the block the quarter sits in, step once more on
                    // the block grid so the new block goes beside that block instead of onto it.
                    var place = cell == hit ? Step(hit, f.Face) : cell;
                    return (place.Item1, place.Item2, place.Item3, f.Face);
                }
                default:
                    return null;
            }
        }
        // Off the building — and nothing has to be standing: the ground under the
        // pointer goes for a foundation, a course above solid ground.
        if (_groundHover is { } g) return (g.X, 0, g.Z, 2);
        return null;
    }

    /// <summary>
    /// Where a new <i>detail</i> goes: the quarter grid, on the cell the pointer is
    /// pointing into — one quarter out from a face, so a door frame set on a block's
    /// side stands in front of the wall and not inside it. On a block's face the
    /// point under the pointer is held to the quarters of that face.
    /// </summary>
    private (int X, int Y, int Z, int Facing)? QuarterTarget()
    {
        // lo gives the first quarter of a block and hi the last one: block 2 spans quarters 8 to
        // 11.
        static int lo(int l) => l * 4;
        static int hi(int q) => q * 4 + 4 - 1;

        if (_hover is { } f && f.Kind == Hit.Quarter)
        {
            var step = Step((f.X, f.Y, f.Z), f.Face);
            return (step.X, step.Y, step.Z, f.Face);
        }
        if (_hover is { Kind: Hit.Block } b)
        {
            int axis = AxisOf(b.Face);
            // Even face numbers are the high side of their axis, so the touched grid line is the
            // block coordinate plus one.
            bool hi_ = (b.Face & 1) == 0;
            int own = axis switch { 0 => b.X, 1 => b.Y, _ => b.Z };
            float plane = own + (hi_ ? 1f : 0f);        // the grid line it touched
            var point = PlanePoint(axis, plane);
            if (point is not { } p) return null;
            var outward = Normals[b.Face];
            // Nudging the point an eighth of a block outward moves it half a quarter past the
            // face, so Floor lands on the quarter just outside the wall, not on the face line.
            var q = (p + outward * 0.125f) * 4f;        // x4 tips across onto the quarter
            var cell = ((int)MathF.Floor(q.X), (int)MathF.Floor(q.Y), (int)MathF.Floor(q.Z));
            // On the face axis the cell is set to the first quarter outside the block; on the
            // other two axes it is clamped to the block's own quarters, so a pointer near an edge
            // cannot spill onto a neighbour's face.
            cell = axis switch
            {
                0 => (hi_ ? hi(b.X) + 1 : lo(b.X) - 1, Math.Clamp(cell.Item2, lo(b.Y), hi(b.Y)), Math.Clamp(cell.Item3, lo(b.Z), hi(b.Z))),
                1 => (Math.Clamp(cell.Item1, lo(b.X), hi(b.X)), hi_ ? hi(b.Y) + 1 : lo(b.Y) - 1, Math.Clamp(cell.Item3, lo(b.Z), hi(b.Z))),
                _ => (Math.Clamp(cell.Item1, lo(b.X), hi(b.X)), Math.Clamp(cell.Item2, lo(b.Y), hi(b.Y)), hi_ ? hi(b.Z) + 1 : lo(b.Z) - 1),
            };
            return (cell.Item1, cell.Item2, cell.Item3, b.Face);
        }
        // Over something that is neither a block nor a quarter, there is no detail target, and the
        // ground fallback is not used.
        if (_hover is not null) return null;
        // Off the building there is nothing to detail, so detailing the ground is a
        // foundation course: the ground under the pointer, on the quarter just above it.
        if (_groundHover is { } g && PlanePoint(1, 1f) is { } ground)
            return ((int)MathF.Floor(ground.X * 4f), 4, (int)MathF.Floor(ground.Z * 4f), 2);
        return null;
    }

    private Stroke? BeginStroke()
    {
        // In player mode a tool the player does not own starts no stroke.
        if (PlayerMode && !PlayerHasTool(_tool)) return null;

        switch (_tool)
        {
            case Tool.Piece:
                if (PieceAnchor() is not { } pa) return null;
                return new Stroke { Tool = _tool, Start = (pa.X, pa.Y, pa.Z), End = (pa.X, pa.Y, pa.Z), Facing = pa.Facing };

            case Tool.Block:
            case Tool.Npc:
            case Tool.Sign:
            case Tool.Guard:
            {
                if (BlockTarget() is not { } bt) return null;
                int axis = AxisOf(bt.Facing);
                return new Stroke { Tool = _tool, Start = (bt.X, bt.Y, bt.Z), End = (bt.X, bt.Y, bt.Z),
                                    Axis = axis, Plane = PressedPlane() };
            }

            case Tool.Detail:
                if (QuarterTarget() is not { } qt) return null;
                return new Stroke { Tool = _tool, Quarter = true,
                                    Start = (qt.X, qt.Y, qt.Z), End = (qt.X, qt.Y, qt.Z),
                                    Axis = AxisOf(qt.Facing), Plane = PressedPlane() };

            case Tool.Carve:
            case Tool.Paint:
                if (_hover is not { Kind: Hit.Block or Hit.Quarter } f) return null;
                return new Stroke { Tool = _tool, Quarter = f.Kind == Hit.Quarter,
                                    Start = (f.X, f.Y, f.Z), End = (f.X, f.Y, f.Z),
                                    Axis = AxisOf(f.Face), Plane = PressedPlane() };

            case Tool.Door:
                if (_hover is not { Kind: Hit.Block or Hit.Quarter } d || HitCell(d) is not { } dc) return null;
                int daxis = AxisOf(d.Face);
                // A door is marked only on a wall's side; a floor or ceiling face is refused with
                // a message.
                if (daxis == 1) { _status = "MARK A DOOR ON THE FACE OF A WALL, NOT ON A FLOOR"; return null; }
                return new Stroke { Tool = _tool, Start = dc, End = dc, Axis = daxis, Plane = PressedPlane() };

            case Tool.Floor:
                if (_hover is not { Kind: Hit.Block or Hit.Quarter } fl || HitCell(fl) is not { } fc) return null;
                // The upper floor mark is taken only from a top or bottom face.
                if (AxisOf(fl.Face) != 1)
                {
                    _status = "MARK THE SECOND FLOOR ON THE TOP OF THE UPSTAIRS FLOOR";
                    return null;
                }
                return new Stroke { Tool = _tool, Start = fc, End = fc, Axis = 1, Plane = PressedPlane() };
        }
        return null;
    }

    private static int Coord((int X, int Y, int Z) at, int axis)
        => axis switch { 0 => at.X, 1 => at.Y, _ => at.Z };

    /// <summary>The plane the button went down on, in plane units (whole blocks, or quarters for a detail).</summary>
    private float PressedPlane()
    {
        // With nothing under the pointer the stroke runs on the ground plane: 1 for a detail,
        // which works in quarter units above course 0, and 0 otherwise.
        if (_hover is not { } f) return _tool == Tool.Detail ? 1f : 0f;   // the ground is course 1
        int axis  = AxisOf(f.Face);
        float out_ = (f.Face & 1) == 0 ? 1f : 0f;
        float own  = (f.Kind == Hit.Quarter ? Coord((f.X, f.Y, f.Z), axis) : Coord((f.X, f.Y, f.Z), axis)) + out_;
        // A quarter hit is given in quarter units, so dividing by 4 gives the plane in block
        // units: quarter 9 on its high side gives 10 / 4 = 2.5.
        return f.Kind == Hit.Quarter ? own / 4f : own;
    }

    private void TrackStroke(Stroke stroke)
    {
        // A piece, a villager, a board and a guard go where the click was; the
        // other tools are dragged out to an end.
        if (stroke.Tool is Tool.Piece or Tool.Npc or Tool.Sign or Tool.Guard) return;

        // PressedPlane is the face the button went down on, in plane units — a whole
        // block, or a quarter of one for a detail.
        if (PlanePoint(stroke.Axis, stroke.Plane) is not { } u) return;
        // The point on the plane is scaled to quarter units for a detail stroke.
        float scale = stroke.Quarter ? 4f : 1f;
        var cell = ((int)MathF.Floor(u.X * scale), (int)MathF.Floor(u.Y * scale), (int)MathF.Floor(u.Z * scale));
        // The stroke's own axis keeps the start coordinate, so the drag stays on the plane it
        // began on.
        var c = stroke.Axis switch
        {
            0 => (stroke.Start.X, cell.Item2, cell.Item3),
            1 => (cell.Item1, stroke.Start.Y, cell.Item3),
            _ => (cell.Item1, cell.Item2, stroke.Start.Z),
        };
        // A stroke stays on the plane it was started on, and its reach from the
        // start is capped, so a stray movement cannot drag it across the plot.
        int limit = stroke.Quarter ? 64 : 48;
        // Each axis is kept within limit of the start, so a block stroke spans at most 97 cells
        // along an axis.
        stroke.End = (
            Math.Clamp(c.Item1, stroke.Start.X - limit, stroke.Start.X + limit),
            Math.Clamp(c.Item2, stroke.Start.Y - limit, stroke.Start.Y + limit),
            Math.Clamp(c.Item3, stroke.Start.Z - limit, stroke.Start.Z + limit));
    }

    /// <summary>
    /// The cells a stroke covers: the whole box it spans, course by course from the bottom.
    /// </summary>
    private static IEnumerable<(int X, int Y, int Z)> Cells(Stroke stroke)
    {
        int x0 = Math.Min(stroke.Start.X, stroke.End.X), x1 = Math.Max(stroke.Start.X, stroke.End.X);
        int y0 = Math.Min(stroke.Start.Y, stroke.End.Y), y1 = Math.Max(stroke.Start.Y, stroke.End.Y);
        int z0 = Math.Min(stroke.Start.Z, stroke.End.Z), z1 = Math.Max(stroke.Start.Z, stroke.End.Z);
        // Y is the outer loop, so lower courses are laid before higher ones.
        for (int y = y0; y <= y1; y++)
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    yield return (x, y, z);
    }

    /// <summary>Lay a stroke down: count it, report it, and keep it if it changed anything.</summary>
    private void Commit(Stroke stroke)
    {
        var d = _design;
        // A checkpoint is taken before any change so that the stroke can be kept, dropped, or
        // rolled back when it goes over the plan's limits.
        Checkpoint();
        int changed = 0;
        switch (stroke.Tool)
        {
            case Tool.Block:
                foreach (var (x, y, z) in Cells(stroke))
                    if (d.SetBlock(x, y, z, _material)) changed++;
                // When nothing changed, the start is checked to tell an off-plot stroke apart from
                // one that matched what was already there.
                if (changed == 0) _status = FreeBuilding.InBounds(stroke.Start.X, stroke.Start.Y, stroke.Start.Z)
                    ? "NOTHING CHANGED" : "THAT IS OFF THE PLOT";
                break;
            case Tool.Detail:
                foreach (var (x, y, z) in Cells(stroke))
                    if (d.SetQuarter(x, y, z, _material)) changed++;
                if (changed == 0) _status = BuildingPalette.IsQuarter(_material)
                    ? "DETAIL CANNOT GO INSIDE A BLOCK OR IN THE GROUND COURSE"
                    : (BuildingPalette.Find(_material)?.Label ?? _material) + " IS NOT A DETAIL MATERIAL";
                break;
            case Tool.Carve:
                foreach (var (x, y, z) in Cells(stroke))
                    if (stroke.Quarter ? d.RemoveQuarter(x, y, z) : d.RemoveBlock(x, y, z)) changed++;
                break;
            case Tool.Paint:
                foreach (var (x, y, z) in Cells(stroke))
                {
                    // Paint only recolours cells that are already filled; it never adds new ones.
                    if (stroke.Quarter) { if (d.QuarterAt(x, y, z) is not null && d.SetQuarter(x, y, z, _material)) changed++; }
                    else                { if (d.BlockAt(x, y, z) is not null    && d.SetBlock(x, y, z, _material))   changed++; }
                }
                break;
            case Tool.Piece:
                changed = StampPiece(stroke.Start, stroke.Facing);
                break;
            case Tool.Npc:
                // Villagers stand on the ground floor only.
                var (nx, ny, nz) = stroke.Start;
                if (ny != 1) _status = "THE VILLAGER STANDS ON THE GROUND FLOOR";
                else if (d.PlaceNpcSpawn(nx, nz)) { changed = 1; _status = d.NpcSpawn is null ? "SPOT CLEARED" : "THE VILLAGER STANDS HERE"; }
                else              _status = "THEY NEED OPEN FLOOR TO STAND ON";
                break;
            case Tool.Guard:
                var (gx, gy, gz) = stroke.Start;
                // This check comes before placing, since after the place the spot is always
                // covered; it tells a re-facing apart from a new post.
                bool overWrote = d.GuardCovers(gx, gz);
                if (d.PlaceGuard(gx, gy, gz, GuardFace, out var gNote)) { changed = 1; _status = overWrote ? "THE GUARD TURNS TO FACE " + FacingName(_guardFacing) : "A TOWN GUARD STANDS HERE"; }
                else                _status = gNote;
                break;
            case Tool.Sign:
                var (sx, sy, sz) = stroke.Start;
                // The same board at the same spot, facing the same way, changes
                // nothing, so say how to turn it instead.
                if (d.SaleSign is { } sSame && sSame.X == sx && sSame.Y == sy && sSame.Z == sz && sSame.Face == SignFace)
                    _status = "THE BOARD ALREADY STANDS HERE - R TURNS THE NEXT ONE";
                else if (d.PlaceSaleSign(sx, sy, sz, SignFace, out var sNote)) { changed = 1; _status = d.Price > 0 ? "THE FOR SALE BOARD STANDS HERE" : "THE BOARD STANDS HERE - GIVE THE BUILDING A PRICE TO PUT IT UP FOR SALE"; }
                else            _status = sNote;
                break;
            case Tool.Door:
                var door = new Belnozo.World.Features.StructureDoor
                {
                    X0 = Math.Min(stroke.Start.X, stroke.End.X), X1 = Math.Max(stroke.Start.X, stroke.End.X),
                    Y0 = Math.Min(stroke.Start.Y, stroke.End.Y), Y1 = Math.Max(stroke.Start.Y, stroke.End.Y),
                    Z0 = Math.Min(stroke.Start.Z, stroke.End.Z), Z1 = Math.Max(stroke.Start.Z, stroke.End.Z),
                };
                // The door cap is checked before adding so the count stays within the plan limit
                // without relying on the rollback below.
                if (PlayerMode && d.Doors.Count >= PlayerPlans.MaxDoors)
                    _status = $"A PLAN HAS {PlayerPlans.MaxDoors} DOORS AT MOST";
                else if (d.AddDoor(door, out var dNote))
                {
                    changed = 1;
                    // The door that was just added is read back as the last one in the list.
                    var added = d.Doors[^1];
                    string where = d.FaceOf(added) switch
                    {
                        "+X" when !ReferenceEquals(d.FrontDoor, added) => "A DOOR ON THE FRONT",
                        "+X" => "THE FRONT DOOR - IT OPENS ON THE STREET",
                        ""   => "A DOOR BETWEEN ROOMS",     // a partition, not a facade
                        var f => "A DOOR OPENING " + f,
                    };
                    _status = where;
                }
                else _status = dNote;
                break;
            case Tool.Floor:
                var mark = new BuildingFloorMark { Y = stroke.Start.Y, X0 = stroke.Start.X, X1 = stroke.End.X, Z0 = stroke.Start.Z, Z1 = stroke.End.Z };
                if (d.SetUpperMark(mark, out var fNote)) { changed = 1; _status = $"UPSTAIRS FURNITURE NOW STANDS ON COURSE {mark.Y + 1}"; }
                else                _status = fNote;
                break;
        }
        // In player mode a stroke that takes the plan over its limits is refused
        // and the design is put back the way it was.
        if (PlayerMode && changed > 0 && PlanOverCaps(d) is { } overBudget)
        {
            // The design is put back to the checkpoint taken at the start of the commit, so an
            // over-limit stroke leaves no trace.
            d.Restore(_pending);
            Drop();
            _status = overBudget;
            MarkViewDirty();
            return;
        }

        if (changed == 0) Drop(); else { Keep(); MarkViewDirty(); if (PlayerMode) Struck?.Invoke(); }
    }

    /// <summary>
    /// Masking with &amp; 3 keeps any facing count inside the four entries of Faces.
    /// </summary>
    private string SignFace => Belnozo.World.Features.StructureSaleSign.Faces[_signFacing & 3];
    private string GuardFace => Belnozo.World.Features.StructureSaleSign.Faces[_guardFacing & 3];

    /// <summary>
    /// Stand down the guard posted at the spot under the pointer.
    /// </summary>
    private void TakeDownGuard()
    {
        var d = _design;
        // Only the X and Z of the target are used to find a guard.
        if (BlockTarget() is not { } t || !d.GuardCovers(t.X, t.Z))
        {
            _status = d.GuardPosts.Count == 0 ? "NO GUARDS ARE POSTED" : "POINT AT A GUARD TO TAKE THEM DOWN";
            return;
        }
        Checkpoint();
        d.RemoveGuard(t.X, t.Z);
        Keep();
        _status = "THE GUARD IS STOOD DOWN";
        MarkViewDirty();
    }

    /// <summary>The catalogue label of the piece in hand.</summary>
    private string PieceName()
        => BuildingPieces.All.First(p => p.Piece == _piece).Name;

    /// <summary>A piece that is set ON a wall: aimed at a wall's side, it faces out from that side.</summary>
    private static bool WallMounted(BuildPiece piece)
        => piece is BuildPiece.GableEnd or BuildPiece.Battlement or BuildPiece.WindowBox
                 or BuildPiece.Shutters or BuildPiece.LampBracket or BuildPiece.DoorFrame;

    /// <summary>Where the held piece would land, and which way it faces.</summary>
    private (int X, int Y, int Z, int Facing)? PieceAnchor()
    {
        // A wall-mounted piece aimed at a wall's side is centred on the block the
        // pointer is over, facing out from that side.
        if (WallMounted(_piece) && _hover is { Kind: Hit.Block } pf && AxisOf(pf.Face) != 1)
        {
            // A side face is turned into a piece facing so the piece faces out from that wall.
            int front = pf.Face switch { 0 => 1, 4 => 2, 5 => 0, _ => 3 };
            var shape0 = BuildingPieces.Cells(_piece, _pieceW, _pieceH, _pieceD);
            int width0 = 1;
            foreach (var cell in shape0.Cells)
                width0 = Math.Max(width0, cell.Quarter ? FloorDiv(cell.X, 4) + 1 : cell.X + 1);
            var (fdx, fdz) = TurnBlock(front, 1, 0);
            int slide = width0 / 2;
            // Sliding back by half the width along the piece's right direction centres it on the
            // pointed block: a width of 3 slides by 1.
            return (pf.X - fdx * slide, pf.Y, pf.Z - fdz * slide, front);
        }
        // Any other piece, or a wall-mounted one not aimed at a wall's side, goes at the block
        // target with the facing chosen by hand.
        if (BlockTarget() is not { } bt) return null;
        return (bt.X, bt.Y, bt.Z, _pieceFacing);
    }

    /// <summary>A block offset within a piece, turned a quarter-turn per step of <paramref name="facing"/>.</summary>
    private static (int X, int Z) TurnBlock(int facing, int dx, int dz)
        => (facing & 3) switch
        {
            1 => (-dz, dx),
            2 => (-dx, -dz),
            3 => (dz, -dx),
            _ => (dx, dz),
        };

    /// <summary>A quarter within its block, turned a quarter-turn per step of <paramref name="facing"/>.</summary>
    private static (int X, int Z) TurnQuarter(int facing, int qx, int qz)
        => (facing & 3) switch
        {
            1 => (3 - qz, qx),
            2 => (3 - qx, 3 - qz),
            3 => (qz, 3 - qx),
            _ => (qx, qz),
        };

    /// <summary>
    /// The cells the held piece stamps at <paramref name="at"/>, turned to
    /// <paramref name="facing"/>: whole blocks, or quarters on the quarter grid of
    /// that block. A cell of material "*" takes the material in hand.
    /// </summary>
    private IEnumerable<(int X, int Y, int Z, bool Quarter, string Material)> PlacedPiece(
        (int X, int Y, int Z) at, int facing)
    {
        var shape = BuildingPieces.Cells(_piece, _pieceW, _pieceH, _pieceD);
        foreach (var c in shape.Cells)
        {
            string mat = c.Material == "*" ? _material : c.Material;
            if (c.Quarter)
            {
                // Quarters turn inside their own 4x4 block, so 3 - q mirrors the offset within it.
                var (qx, qz) = TurnQuarter(facing, c.X, c.Z);
                // A quarter's Y is taken as a quarter offset from the bottom of the anchor block.
                yield return (at.X * 4 + qx, at.Y * 4 + c.Y, at.Z * 4 + qz, true, mat);
            }
            else
            {
                var (bx, bz) = TurnBlock(facing, c.X, c.Z);
                yield return (at.X + bx, at.Y + c.Y, at.Z + bz, false, mat);
            }
        }
    }

    /// <summary>
    /// The door openings the held piece carries, placed at <paramref name="at"/> and
    /// turned to <paramref name="facing"/>. Each turns both of its corners and takes
    /// the box between them, so a door keeps its width along its wall under any facing.
    /// </summary>
    private IEnumerable<Belnozo.World.Features.StructureDoor> PlacedDoors(
        (int X, int Y, int Z) at, int facing)
    {
        var shape = BuildingPieces.Cells(_piece, _pieceW, _pieceH, _pieceD);
        foreach (var (ax, ay, az, bx, by, bz) in shape.Doors)
        {
            var (rax, raz) = TurnBlock(facing, ax, az);
            // Both corners are turned and then ordered with Min and Max, because a turn can swap
            // which corner is lower.
            var (rbx, rbz) = TurnBlock(facing, bx, bz);
            yield return new Belnozo.World.Features.StructureDoor
            {
                X0 = at.X + Math.Min(rax, rbx), X1 = at.X + Math.Max(rax, rbx),
                Y0 = at.Y + ay,                 Y1 = at.Y + by,
                Z0 = at.Z + Math.Min(raz, rbz), Z1 = at.Z + Math.Max(raz, rbz),
            };
        }
    }
}
