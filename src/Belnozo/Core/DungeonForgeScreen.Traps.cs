using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The Dungeon Forge: the room blueprint and the traps placed in it.
/// </summary>
public sealed partial class DungeonForgeScreen : IForgeTab
{
    private void DrawGeomSide(float x, float y, float w, float h)
    {
        var geom = _geom!;
        _w.Frame(x, y, w, h);
        _w.Label(x + 10, y + 8, 2, "THE ROOM");
        float rowY = y + 32;

        // Grow or shrink the room in each of its three dimensions.
        Step(x + 10, rowY, "WIDE " + geom.InteriorX,
            () => { geom.InteriorX = Math.Max(12, geom.InteriorX - 6); TrimToBounds(); },
            () => Grow(geom, "WIDER", 6, 0, 0)); rowY += 22;
        Step(x + 10, rowY, "TALL " + geom.InteriorY,
            () => { geom.InteriorY = Math.Max(8, geom.InteriorY - 2); TrimToBounds(); },
            () => Grow(geom, "TALLER", 0, 2, 0)); rowY += 22;
        Step(x + 10, rowY, "DEEP " + geom.InteriorZ,
            () => { geom.InteriorZ = Math.Max(12, geom.InteriorZ - 6); TrimToBounds(); },
            () => Grow(geom, "DEEPER", 0, 0, 6)); rowY += 26;

        // The room's name, typed.
        bool renaming = _roomNameDraft != null;
        _w.Button(x + 10, rowY, w - 20, 20,
            renaming ? _roomNameDraft!.ToUpperInvariant() + "_" : "NAME: " + geom.Name.ToUpperInvariant(),
            () => { _roomNameDraft ??= geom.Name; _renaming = false; _namingBoss = null; },
            renaming ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight); rowY += 24;

        // The room's category, stepped through with the arrows.
        _w.Button(x + 10, rowY, 20, 20, "<",
            () => RelabelRoom(geom, geom.Name, RoomLabels.Step(geom.Type, -1)),
            Widgets.PanelLight);
        _w.LabelCentred(x + w * 0.5f, rowY + 6, 1, "CATEGORY: " + geom.Type.ToUpperInvariant());
        _w.Button(x + w - 30, rowY, 20, 20, ">",
            () => RelabelRoom(geom, geom.Name, RoomLabels.Step(geom.Type, 1)),
            Widgets.PanelLight);
        rowY += 23;
        _w.Label(x + 10, rowY, 1,
            renaming ? "ENTER KEEPS IT - ESCAPE DOES NOT" : RoomLabels.Meaning(geom.Type), Widgets.Dim);
        rowY += 20;

        // The list of blocks, scrolled to fit the space it gets.
        _w.Label(x + 10, rowY, 1, "BLOCKS", Widgets.Dim);
        rowY += 14f;
        float foot = y + h - 108;
        _geomShelfFootY = foot;
        (float each, int shown) = ShelfLayout(rowY, foot, DungeonPalette.Length);
        float blockH = each;
        int shelfShown = shown;
        // The upper limit is the first offset at which the last rows still fill the shelf, so
        // scrolling never leaves empty rows at the bottom.
        _geomShelfScroll = Math.Clamp(_geomShelfScroll, 0,
            DungeonPalette.Length - shelfShown);
        _geomShelfRect = (x + 8, rowY - 1, w - 16, foot - 16 - rowY + blockH);
        _geomShelfShown.Clear();
        for (int i = 0; i < shelfShown; i++)
        {
            BlockType block = DungeonPalette[_geomShelfScroll + i];
            _geomShelfShown.Add((block, rowY, blockH));
            BlockType captured = block;
            bool on = block == _geomBlock;
            if (on) _w.Ui.Rect(x + 8, rowY - 1, w - 16, blockH,
                new Vector4(0.16f, 0.30f, 0.44f, 1f));          // the room's own selected blue
            _w.Ui.Rect(x + 10, rowY + 1, 11, 11,
                new Vector4(Blocks.Palette[(byte)block], 1f));
            // Light and hazard blocks say what they do.
            string text = block switch
            {
                BlockType.Lantern => "LANTERN (LIGHT)",
                BlockType.Lava => "LAVA (LIGHT + BURNS)",
                BlockType.Spikes => "SPIKES (HURTS)",
                BlockType.GridPanel => "GRID PANEL",
                BlockType.GridLine => "GRID LINE (NEON)",
                BlockType.GridLineHot => "GRID LINE HOT (NEON)",
                BlockType.GridLineDim => "GRID LINE DIM (NEON)",
                _ => block.ToString().ToUpperInvariant(),
            };
            _w.Label(x + 26, rowY + 2, 1, text,
                on ? Widgets.White : Widgets.Dim);
            _w.Hot(x + 8, rowY - 1, w - 16, blockH, () =>
            {
                _geomBlock = captured;
                // Picking a block puts the tool back to building.
                if (_geomTool != GeomTool.Build) _geomTool = GeomTool.Build;
            });
            rowY += blockH;
        }
        _w.Button(x + 10, foot, w - 20, 26, "ADD TO SAVED ROOMS", AddToSavedRooms, Widgets.Warn);
        _w.Button(x + 10, foot + 32, w - 20, 32, "SAVE ROOM", () => SaveGeometry(), Widgets.Good);
        // The name is committed before closing, so a draft still being typed is kept when leaving.
        _w.Button(x + 10, foot + 70, w - 20, 26, "BACK TO THE DUNGEON", () => { CommitRoomName(); CloseGeometry(); },
            Widgets.PanelLight);
    }

    // --------------------------------------------------- the trap tool itself
    /// <summary>The kind of trap a left-click places right now.</summary>
    private string TrapKindName => TrapKinds.All[_geomTrapKind];

    /// <summary>Put the shelf's trap at this cell, carrying R's turn, and say so.</summary>
    private void PlaceTrap(int x, int y, int z)
    {
        var geom = _geom;
        if (geom == null) return;
        // A y below 0 is raised to 0, so a trap is never anchored below the room floor.
        var trap = NewTrap(geom, TrapKindName, x, Math.Max(0, y), z);
        (geom.Traps ??= new List<RoomTrap>()).Add(trap);
        _notice.Show(trap.Kind switch
        {
            "axe" => $"AXE PLACED - ARM {RoomTraps.LengthOf(trap)}, SWING {RoomTraps.SwingOf(trap):0}",
            "crusher" => "CRUSHER PLACED - SLAMS " + SlamName(trap.Rotation),
            _ => "GEYSER PLACED",
        }, 2f);
    }

    /// <summary>A trap of this kind in this cell: an axe pivots at the clicked
    /// cell and is as long as the clear drop to the floor less five blocks,
    /// with R's turn giving its plane. A crusher is six long, six wide and
    /// seven tall, facing R's turn or away from the nearest wall. Anything
    /// else is a geyser.</summary>
    private RoomTrap NewTrap(DungeonRoomBlueprint geom, string? kind, int x, int y, int z)
    {
        if (kind == "crusher")
        {
            var gift = new RoomTrap { Kind = "crusher", X = x, Y = y, Z = z,
                Rotation = _geomTrapTurned ? _geomTrapRot & 3 : AwayFromTheNearestWall(geom, x, z),
                Length = 6, Width = 6, Height = 7 };
            return gift;
        }
        if (kind != "axe")
            return new RoomTrap { Kind = "geyser", X = x, Y = y, Z = z, Length = 10, Width = 3 };
        // Scan down from the cell below the click until a filled cell or the bottom of the room; a
        // missing cell counts as empty, the same as BlockType.Empty.
        int floor = y - 1;
        while (floor > -1 &&
               (!_geomCells!.TryGetValue((x, floor, z), out var below) || below == BlockType.Air))
            floor--;
        // The clear drop is the empty cells between the click and the floor found. Clicking at y
        // 12 over a floor block at y 2 gives floor 2 and clear 9, so the arm is 4; any drop of 6
        // or less still gives an arm of 2.
        int clear = y - (floor + 1);
        return new RoomTrap { Kind = "axe", X = x, Y = y, Z = z, Rotation = (_geomTrapRot & 3),
                    Length = Math.Max(2, clear - 5), Swing = 60 };
    }

    /// <summary>The quarter turn that faces away from the wall nearest this
    /// cell; a tie goes to west, then east, then north.</summary>
    internal static int AwayFromTheNearestWall(DungeonRoomBlueprint room, int x, int z)
    {
        // Distances from each wall in cells; the far walls count from InteriorX - 1 and InteriorZ
        // - 1, so a cell on the last column has fromEast 0. In a 12-wide room, x = 2 gives
        // fromWest 2 and fromEast 9.
        int fromWest = x, fromEast = room.InteriorX - 1 - x;
        int fromNorth = z, fromSouth = room.InteriorZ - 1 - z;
        int against = Math.Min(Math.Min(fromWest, fromEast), Math.Min(fromNorth, fromSouth));
        // The order of these checks settles ties: west wins over east, east over north, north over
        // south. Facing away from the west wall is turn 3, which SlamName calls EAST.
        return fromWest == against ? 3 : fromEast == against ? 1
            : fromNorth == against ? 0 : 2;
    }

    /// <summary>The direction a quarter turn names.</summary>
    private static string SlamName(int rotation) => (rotation & 3) switch
    {
        0 => "NORTH", 1 => "WEST", 2 => "SOUTH", _ => "EAST",
    };

    private void RemoveTrap(RoomTrap trap)
    {
        var traps = _geom?.Traps;
        if (traps == null) return;
        traps.Remove(trap);
        // Normalise runs after every removal, the same as after a trim, so the list stays in the
        // state RoomTraps expects.
        RoomTraps.Normalise(_geom!);
    }

    /// <summary>Turn a trap a quarter way.</summary>
    private static void TurnTrap(RoomTrap trap)
    {
        trap.Rotation = (trap.Rotation + 1) & 3;
    }

    /// <summary>A trap's cycle, in tenths of a second, clamped to 0.5 to 60 seconds.</summary>
    private static void StepPeriod(RoomTrap trap, int direction)
    {
        // The step works from PeriodOf rather than the raw field, so a trap with no period set
        // starts from whatever RoomTraps reports for it. Rounding to one decimal stops float drift
        // over many steps.
        trap.Period = MathF.Round(Math.Clamp(RoomTraps.PeriodOf(trap) + 0.1f * direction,
                                             0.5f, 60f), 1);
    }

    /// <summary>Where in that cycle it stands, a twentieth of a cycle a step.</summary>
    private static void StepPhase(RoomTrap trap, int direction)
    {
        float phase = RoomTraps.PhaseOf(trap) + 0.05f * direction;
        // Wrap into 0 to 1 before rounding, so stepping down from 0 lands on 0.95 rather than
        // going negative.
        phase = MathF.Round(phase - MathF.Floor(phase), 2);
        // Rounding can take a value just under 1 up to exactly 1, which would be the same point in
        // the cycle as 0, so it is stored as 0.
        trap.Phase = phase >= 1 ? 0 : phase;
    }

    /// <summary>A trap is kept while its anchor cell is inside the room; a
    /// geyser is checked one cell lower.</summary>
    private bool TrapFits(RoomTrap trap)
    {
        // A geyser's check cell sits one below its anchor, but never below -1, so a geyser at y 0
        // is checked at -1.
        int bottom = RoomTraps.KindOf(trap) == "geyser" ? Math.Max(-1, trap.Y - 1) : trap.Y;
        return GeomInBounds(trap.X, bottom, trap.Z);
    }

    /// <summary>Remove every trap whose anchor left the room, and count them.</summary>
    private int DropTrapsOutside(DungeonRoomBlueprint room)
    {
        var traps = room.Traps;
        if (traps == null) return 0;
        // TrapFits reads the current room bounds, so this has to run after the size has changed.
        // Normalise then runs even when nothing was dropped.
        int dropped = traps.RemoveAll(t => !TrapFits(t));
        RoomTraps.Normalise(room);
        return dropped;
    }

    /// <summary>The trap tool's button: picks the tool, or steps to the next
    /// kind when the tool is already picked.</summary>
    private void DrawTrapToolRow(float x, ref float rowY, float width)
    {
        // The tool, and the kind it places.
        bool onTrap = _geomTool == GeomTool.Trap;
        _w.Button(x + 10, rowY, width, 21,
            "PLACE TRAP: " + TrapKindName.ToUpperInvariant(),
            () =>
            {
                if (_geomTool == GeomTool.Trap)
                {
                    // Clicking while the trap tool is already picked steps to the next kind,
                    // wrapping past the last one. The first click only picks the tool.
                    _geomTrapKind = (_geomTrapKind + 1) % TrapKinds.All.Length;
                }
                _geomTool = GeomTool.Trap;
            },
            onTrap ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        rowY += 24;
    }

    /// <summary>The kind being placed's notes and footprint, and its
    /// direction button.</summary>
    private float DrawTrapControls(float x, float rowY, float width)
    {
        string[] words = TrapKindName switch
        {
            "axe" => new[] { "AXE: PIVOT AT THE CLICKED CELL",
                "ARM = THE CLEAR DROP LESS FIVE", "SWING 60 DEGREES" },
            "crusher" => new[] { "CRUSHER: 6 LONG, 6 WIDE, 7 TALL",
                "SLAMS AWAY FROM ITS WALL", "(R TURNS IT BEFORE YOU PLACE)" },
            _ => new[] { "GEYSER: 3 WIDE, 10 TALL", "THE VENT SITS ON THE FLOOR", "CLICKED" },
        };
        foreach (var word in words)
        {
            _w.Label(x + 10, rowY, 1, word, Widgets.Dim);
            rowY += 14;
        }
        if (TrapKindName != "geyser")
        {
            // An axe always shows its plane. A crusher shows its slam direction only once R has
            // been pressed; before that it reads as facing away from the wall.
            string which = _geomTrapTurned || TrapKindName == "axe"
                ? SlamOrPlane(_geomTrapRot) : "AWAY FROM THE WALL";
            _w.Button(x + 10, rowY + 2, width, 20, "TURN: " + which + " (R)",
                () => { _geomTrapRot = (_geomTrapRot + 1) & 3; _geomTrapTurned = true; },
                Widgets.PanelLight);
            rowY += 26;
        }
        _w.Label(x + 10, rowY, 1, "RIGHT CLICK REMOVES ONE", Widgets.Dim);
        return rowY + 16;
    }

    private string SlamOrPlane(int rotation) =>
        TrapKindName == "crusher" ? "SLAMS " + SlamName(rotation)
        : (rotation & 1) != 0 ? "SWINGS NORTH-SOUTH" : "SWINGS EAST-WEST";

    /// <summary>One trap's controls: its kind and footprint, its cycle and phase,
    /// its direction, and removal.</summary>
    private void DrawTrapRow(float x, float y, float w, RoomTrap trap)
    {
        _w.Ui.Rect(x + 8, y, w - 16, 78, new Vector4(0.08f, 0.09f, 0.12f, 0.9f));
        string what = (RoomTraps.KindOf(trap) ?? trap.Kind).ToUpperInvariant();
        string size = RoomTraps.KindOf(trap) switch
        {
            "axe" => $"ARM {RoomTraps.LengthOf(trap)} - SPAN {RoomTraps.WidthOf(trap)}"
                + $" - SWING {RoomTraps.SwingOf(trap):0}",
            "crusher" => $"TRAVEL {RoomTraps.LengthOf(trap)} - {RoomTraps.WidthOf(trap)}"
                + $" x {RoomTraps.HeightOf(trap)} - {SlamName(trap.Rotation)}",
            _ => $"COLUMN {RoomTraps.LengthOf(trap)} - {RoomTraps.WidthOf(trap)} WIDE",
        };
        _w.Label(x + ShelfTightest, y + 6, 1, $"{what} AT {trap.X}, {trap.Y}, {trap.Z}", Widgets.White);
        _w.Label(x + ShelfTightest, y + 18, 1, size, Widgets.Dim);
        StepRow(x + ShelfTightest, y + 33, 150, $"PERIOD {RoomTraps.PeriodOf(trap):0.0}S",
            () => StepPeriod(trap, -1), () => StepPeriod(trap, 1));
        StepRow(x + ShelfTightest, y + 55, 150, $"PHASE {RoomTraps.PhaseOf(trap):0.00}",
            () => StepPhase(trap, -1), () => StepPhase(trap, 1));
        if (RoomTraps.KindOf(trap) != "geyser")
            _w.Button(x + w - 118, y + 33, 74, 18, "TURN", () => TurnTrap(trap), Widgets.PanelLight);
        _w.Button(x + w - 44, y + 6, 24, 20, "X", () => RemoveTrap(trap),
            Widgets.Danger);
    }

    private void StepRow(float x, float y, float width, string label, Action down, Action up)
    {
        _w.Button(x, y, 16, 16, "-", down, Widgets.PanelLight);
        _w.LabelCentred(x + width * 0.5f, y + 4, 1, label);
        _w.Button(x + width - 16, y, 16, 16, "+", up, Widgets.PanelLight);
    }

    /// <summary>The quads the trap models added this frame, for the checks.</summary>
    internal int TrapQuadsForChecks { get; private set; }

    /// <summary>Every trap's sweep and parts, added to this frame's facets
    /// within the frame's quad budget.</summary>
    private void AddTrapModels(DungeonRoomBlueprint geom)
    {
        // The budget and the count are reset before the early return, so a room with no traps
        // reports zero rather than last frame's numbers.
        _trapQuadBudget = TrapQuadsPerFrame;
        TrapQuadsForChecks = 0;
        var traps = geom.Traps;
        if (traps == null || traps.Count == 0) return;
        for (int i = 0; i < traps.Count; i++)
        {
            var trap = traps[i];
            // A trap that PlacedTrap cannot turn into a placed trap is skipped, and it still keeps
            // its slot index i.
            var placed = PlacedTrap.From(trap, 0, i, Vector3.Zero);
            if (placed == null) continue;
            var state = TrapPose.Representative(placed);
            // The lambda captures the blueprint's own trap, so a right click on any of its quads
            // removes that entry.
            Action rightClick = () => RemoveTrap(trap);
            AddTrapSweep(placed, state, rightClick);
            foreach (var part in TrapPose.Parts(placed, state))
                AddTrapPart(part, 1, rightClick);
        }
    }

    /// <summary>The sweep ghost: the space a trap reaches, and for an axe its
    /// blade where it stands.</summary>
    private void AddTrapSweep(PlacedTrap trap, in TrapState state, Action rightClick)
    {
        switch (trap.Kind)
        {
            case TrapKind.Geyser:
                (var gLo, var gHi) = TrapLaw.GeyserBox(trap);
                AddBox(gLo, gHi, new Vector4(1f, 0.5f, 0.12f, 0.16f), true, null, rightClick);
                break;
            case TrapKind.Axe:
                AddBox(trap.SweepMin, trap.SweepMax, new Vector4(0.3f, 0.8f, 1f, 0.07f),
                    true, null, rightClick);
                // The blade ghost is posed at the negated representative angle, so it shows the
                // far side of the swing from the solid blade.
                var forSweep = TrapLaw.AxePoseAt(trap, -state.Angle);
                AddOrientedBox(TrapLaw.AxeBladeCentre(trap, forSweep),
                    forSweep.Radial, forSweep.Normal, 2f, trap.Width * 0.5f, 0.25f,
                    new Vector4(0.3f, 0.8f, 1f, 0.28f), rightClick);
                break;
            default:
                AddBox(trap.SweepMin, trap.SweepMax, new Vector4(1f, 0.25f, 0.2f, 0.12f),
                    true, null, rightClick);
                break;
        }
    }

    /// <summary>One trap part: its model's faces in the part's own orientation,
    /// lit per face, or - without a model or with the quad budget spent - its
    /// stand-in box in a ghost colour.</summary>
    private void AddTrapPart(TrapPart part, float alpha, Action rightClick)
    {
        var asset = part.Box != null
            ? Items.BuildingDesign.ResolveAsset(part.Asset) : null;
        var model = asset == null ? null : ModelFacesOf(asset);
        if (model == null || _trapQuadBudget < model.Faces.Count)
        {
            var s = part.Stand;
            AddOrientedBox(s.Centre, s.Forward, s.Up, s.HalfLength, s.HalfWidth,
                s.HalfThick, new Vector4(0.6f, 0.5f, 0.35f, 0.9f * alpha), rightClick);
            return;
        }
        // The whole face count is charged before culling, so back faces that are skipped still use
        // up budget.
        _trapQuadBudget -= model.Faces.Count;
        var lo = part.Box!.Value.Lo;
        var corners = new Vector3[4];
        foreach (var face in model.Faces)
        {
            Vector3 n = Vector3.Normalize(
                Vector3.TransformNormal(face.Normal, part.Pose));
            // Faces turned away from the camera are skipped, so TrapQuadsForChecks counts only the
            // quads actually added.
            if (TowardCamera(n.X, n.Y, n.Z) <= 0)
                continue;                                     // back faces cull
            for (int c = 0; c < 4; c++)
            {
                Vector3 off = part.World +
                    Vector3.Transform(lo + face.Corners[c], part.Pose);
                corners[c] = View(off.X, off.Y, off.Z);
            }
            Vector3 colour = World.Blocks.Palette[(byte)face.Block];
            // Emissive blocks draw at full brightness. Otherwise tops are 1, undersides 0.45, and
            // sides 0.62 rising to 0.82 as they face along Z.
            float light = Blocks.Emission(face.Block) > 0 ? 1f
                : n.Y > 0.5f ? 1f : n.Y < -0.5f ? 0.45f
                : 0.62f + 0.2f * MathF.Abs(n.Z);
            var projected = new[] { Project(corners[0]), Project(corners[1]),
                                    Project(corners[2]), Project(corners[3]) };
            // Each facet is sorted by the mean view-space Z of its four corners.
            float depth = (corners[0].Z + corners[1].Z + corners[2].Z + corners[3].Z) * 0.25f;
            _facets.Add(new Facet(depth, projected,
                new Vector4(colour.X * light, colour.Y * light, colour.Z * light, alpha),
                false, null, rightClick));
            TrapQuadsForChecks++;
        }
    }

    /// <summary>A box in any orientation, its sides that face the camera as
    /// lit quads.</summary>
    private void AddOrientedBox(Vector3 centre, Vector3 forward, Vector3 up,
        float halfLength, float halfWidth, float halfThick, Vector4 fill, Action rightClick)
    {
        Vector3 f = Vector3.Normalize(forward), u = Vector3.Normalize(up);
        Vector3 r = Vector3.Cross(f, u);
        // Axis 0 is forward, 1 is up, 2 is right. Corner c takes the + side of axis k when bit (1
        // << k) of c is set.
        Vector3[] axes = { f * halfLength, u * halfThick, r * halfWidth };
        Span<Vector3> proj = stackalloc Vector3[8];
        for (int c = 0; c < 8; c++)
        {
            Vector3 off = centre
                + axes[0] * ((c & 1) != 0 ? 1 : -1)
                + axes[1] * ((c & 2) != 0 ? 1 : -1)
                + axes[2] * ((c & 4) != 0 ? 1 : -1);
            proj[c] = View(off.X, off.Y, off.Z);
        }
        for (int axis = 0; axis < 3; axis++)
        for (int side = 0; side < 2; side++)
        {
            Vector3 n = Vector3.Normalize(axes[axis]) * (side == 1 ? 1 : -1);
            if (TowardCamera(n.X, n.Y, n.Z) <= 0) continue;
            // For a face on one axis, the four corners come from sweeping the other two axes' bits
            // in ring order, so the quad's edges go around the face and do not cross.
            int other1 = 1 << axis, other2 = 1 << ((axis + 1) % 3), other3 = 1 << ((axis + 2) % 3);
            int off = side == 1 ? other1 : 0;
            int[] c4 = { off, off | other2, off | other2 | other3, off | other3 };
            var projected = new[] { Project(proj[c4[0]]), Project(proj[c4[1]]),
                                    Project(proj[c4[2]]), Project(proj[c4[3]]) };
            float depth = (proj[c4[0]].Z + proj[c4[1]].Z + proj[c4[2]].Z + proj[c4[3]].Z) * 0.25f;
            float light = n.Y > 0.5f ? 1f : n.Y < -0.5f ? 0.45f : 0.72f;
            _facets.Add(new Facet(depth, projected,
                new Vector4(fill.X * light, fill.Y * light, fill.Z * light, fill.W),
                true, null, rightClick));
            TrapQuadsForChecks++;
        }
    }

    /// <summary>A ghost of the trap at a target cell: the same box and sweep the
    /// real one would add, drawn see-through in the room.</summary>
    private void AddTrapGhost(DungeonRoomBlueprint geom, int x, int y, int z)
    {
        // Built with the same NewTrap call and the same floor clamp as PlacePlacing, so the ghost
        // matches what a click would place.
        var trap = PlacedTrap.From(NewTrap(geom, TrapKindName, x, Math.Max(0, y), z), 0, 0, Vector3.Zero);
        if (trap == null) return;
        var state = TrapPose.Representative(trap);
        AddTrapSweep(trap, state, null);
        foreach (var part in TrapPose.Parts(trap, state))
            AddTrapPart(part, 0.55f, null);
    }
}
