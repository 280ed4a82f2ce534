using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The roads, the balloon station, the tree clearing, the walls and the gates
/// of the homestead office, with the doors the checks read them through.
/// </summary>
internal sealed partial class HomesteadScreen
{
    // ═══════════════════════════════ ROADS ══════════════════════════════════

    /// <summary>
    /// The advice on the roads, served from a cache: worked out once per plan
    /// version, on a worker, with at most one pass running at a time.
    /// </summary>
    private Belnozo.World.Homesteads.RoadAdvice RoadAdviceNow()
    {
        RoadSessionCheck();
        // A pass that finished is taken whatever the plan says now - it was
        // worked out from the plan as it WAS, and the plan may be a stroke
        // ahead.
        var finished = _roadAdviceTask;
        if (finished is { IsCompleted: true })
        {
            // Cleared before the result is read so the next call may start a fresh pass even if
            // this one faulted.
            _roadAdviceTask = null;
            if (finished.IsCompletedSuccessfully)
            {
                _roadAdvice = finished.Result;
                // Stamped with the version the pass was asked for, not the current one, so a plan
                // edited mid-pass still differs and triggers another pass.
                _roadAdviceFor = _roadAdviceAsked;
            }
            else
            {
                Console.WriteLine("Homesteads: the advice on the roads could not be read - "
                    + finished.Exception?.GetBaseException().Message);
                // A faulted pass still counts as settled for its version; without this the same
                // failing pass would be restarted every frame.
                _roadAdvice = RoadAdvice.None;
                _roadAdviceFor = _roadAdviceAsked;
            }
        }

        // A NEW pass needs the plan to be still: no stroke in flight and the
        // editor ready. The pass works on a copy of the plan.
        if (_roadAdviceTask is null && _roadAdviceFor != _planVersion &&
            !RoadBrushDown && _ephase == EditPhase.Ready)
        {
            // The index and the copy are taken on this thread before Task.Run, so the worker never
            // reads _work while strokes keep editing it.
            var index = IndexNow();
            var plan = _work.Copy();
            _roadAdviceAsked = _planVersion;
            _roadAdviceTask = Task.Run(() => HomesteadPlacement.RoadAdviceFor(index, plan));
        }
        return _roadAdvice;
    }

    private static string RoadWidthName(int width) => width switch
    {
        1 => "A PATH",
        3 => "A LANE",
        _ => "A ROAD",
    };

    private void RoadStepBrush(int by)
    {
        var sizes = HomesteadRoads.Widths;
        // A brush width not among the sizes reads as the first one; adding Count before the modulo
        // keeps a negative step in range, e.g. 0 + -1 + 3 = 2 picks the last of three.
        var at = Math.Max(0, sizes.ToList().IndexOf(_roadBrush));
        _roadBrush = sizes[(at + by + sizes.Count) % sizes.Count];
    }

    /// <summary>
    /// One chip on a row of buttons, outlined and labelled in its own ink. A
    /// chip with a <paramref name="lookAt"/> is a door: clicking it flies the
    /// office to that cell. Returns its WIDTH, so a caller can lay the next one.
    /// </summary>
    private float RoadChip(float x, float y, string words, Vector4 ink, (int X, int Z)? lookAt)
    {
        float w = BitmapFont.Measure(words, 1) + 18f;
        bool over = lookAt is not null && _w.Hovered(x, y, w, 20f);
        _w.Ui.Rect(x, y, w, 20f, over ? Widgets.AccentWash : Widgets.Fade(ink, 0.14f));
        _w.Ui.RectOutline(x, y, w, 20f, 1f, over ? Widgets.Accent : ink);
        _w.Label(x + 9f, y + 6f, 1, words, ink);
        if (lookAt is { } at)
            _w.Hot(x, y, w, 20f, () => RoadLookAt(at));
        return w;
    }

    private void RoadLookAt((int X, int Z) at) => View.CentreOn(at.X + 0.5f, at.Z + 0.5f, GroundE(at.X + 0.5f, at.Z + 0.5f));

    // ── the checks' doors ────────────────────────────────────────────────────

    internal int RoadBrushForChecks { get => _roadBrush; set => _roadBrush = value; }
    internal void RoadStepBrushForChecks(int by) => RoadStepBrush(by);
    internal bool RoadEraseForChecks { get => _roadErase; set => _roadErase = value; }
    internal bool RoadOpenForChecks => RoadBrushDown;
    internal (bool open, (int X, int Z)? last, bool snapped) RoadStrokeStateForChecks =>
        (_roadOpen, _roadLast, _roadSnapped);
    /// <summary>The advice on the roads as the pane reads it.</summary>
    internal RoadAdvice RoadAdviceForChecks => RoadAdviceNow();
    /// <summary>The plan version the advice was worked out for.</summary>
    internal int RoadAdviceForForChecks => _roadAdviceFor;
    internal int RoadQuadsForChecks => _equadsDrawn;
    internal static Vector4 RoadInkForChecks => PaintedRoadInk;
    internal static Vector4 RoadRefusedInkForChecks => PaintedRoadRefused;
    internal static Vector4 RoadGhostGoodForChecks => RoadGhostGood;
    internal static Vector4 RoadGhostBadForChecks => RoadGhostBad;

    /// <summary>
    /// A road changed the same way a stroke does: one call, so the plan's edit
    /// counter and the derived state move together.
    /// </summary>
    internal void RoadsChangedForChecks() => Changed();

    /// <summary>
    /// Waits, for at most <paramref name="milliseconds"/>, until the advice on
    /// the roads is settled for the current plan and no pass is running, and
    /// returns the advice as it stands then.
    /// </summary>
    internal RoadAdvice RoadAdviceAndWaitForChecks(int milliseconds = 20_000)
    {
        // The deadline is wall-clock, so a pass that never settles ends the wait after the limit
        // and returns whatever advice stands then, possibly for an older plan version.
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        var advice = RoadAdviceNow();
        // Polling through RoadAdviceNow is what harvests a finished task; merely sleeping would
        // never move _roadAdviceFor forward.
        while ((_roadAdviceFor != _planVersion || _roadAdviceTask is not null) && DateTime.UtcNow < end)
        {
            Thread.Sleep(5);
            advice = RoadAdviceNow();
        }
        return advice;
    }

    /// <summary>
    /// What the ALL UP button does, as a door: lift every road laid and say
    /// whether there was anything to lift.
    /// </summary>
    internal bool RoadTakeUpAllForChecks()
    {
        int n = _work.Roads.Count;
        RoadTakeAllUp();
        return n > 0;
    }

    // ═══════════════════════════ THE BALLOON STATION ═══════════════════════
    //
    // One small balloon on its own pad.

    /// <summary>
    /// Fires when a move settles a NEW record to save - the overlay saves it.
    /// A no-op move and a refused one raise nothing.
    /// </summary>
    public event Action<HomesteadRecord>? StationMoved;

    private string? StationReasonFor(int cellX, int cellZ) =>
        HomesteadPlacement.CheckStation(IndexNow(), _work, cellX - FounderX, cellZ - FounderZ);

    /// <summary>
    /// Settles ONE move onto one cell: the office writes a fresh record and the
    /// rest of this file redraws, exactly as after any other stroke.
    /// </summary>
    /// <remarks>
    /// The cell is checked with <see cref="HomesteadPlacement.CheckStation"/>
    /// first, so a refused cell shows its reason instead of being saved.
    /// </remarks>
    private bool MoveStationTo(int cellX, int cellZ, int rotation)
    {
        // A move is refused while another is settling, while the editor is busy, or when the
        // record has no station to move.
        if (!EditLive || _ephase != EditPhase.Ready || _editRecord.Station is null || _eSettling) return false;
        if (StationReasonFor(cellX, cellZ) is { } why)
        {
            Banner(why, 6d);
            return false;
        }

        var session = _edit;
        var now = new BalloonStation
        {
            X = cellX - FounderX,
            Z = cellZ - FounderZ,
            Rotation = rotation & 3,
        };
        // Existing extras are kept and only the strokes and desk flag are replaced, on a copy made
        // by with.
        var extras = (session.Extras ?? new HomesteadOffice.PlacementExtras())
            with { Strokes = _strokes, DeskChecked = true };
        var outcome = HomesteadOffice.MoveStation(session.Host, session.Id, _baseRevision, now, _work, extras);
        if (!outcome.Ok || outcome.Record is not { } saved)
        {
            Banner(outcome.Line, 6d);
            return false;
        }

        // A move onto the same spot succeeds without touching the record, the caches or the event.
        if (outcome.Line == "NOTHING CHANGED") return true;

        _editRecord = saved;
        _baseRevision = saved.Revision;
        // The context and index are dropped because the saved record has a new revision and the
        // station's footprint moved.
        _ctx = null;
        _indexFor = -1;
        _stationGhostFor = null;
        Changed();
        StationMoved?.Invoke(saved);
        return true;
    }

    /// <summary>Asks the placement to pick the pad, then goes there.</summary>
    private void StationToTheFirstSpot()
    {
        if (!EditLive || _ephase != EditPhase.Ready) return;
        var pick = HomesteadPlacement.ChooseStation(IndexNow(), _work);
        if (pick is null) { Banner("THERE IS NOWHERE LEVEL FOR A BALLOON STATION", 6d); return; }
        MoveStationTo(FounderX + pick.X, FounderZ + pick.Z, pick.Rotation);
    }

    /// <summary>
    /// The balloon in the pieces the overlay draws, in its own colours - or in
    /// <paramref name="tint"/>'s instead - at the given alpha.
    /// </summary>
    private void DrawBalloon(float cx, float cz, float alpha, Vector4? tint)
    {
        Vector4 Own(Vector4 c) => tint is { } t
            ? new Vector4(t.X, t.Y, t.Z, t.W * alpha)
            : new Vector4(c.X, c.Y, c.Z, c.W * alpha);

        float gy = GroundE(cx, cz);
        // the basket on the ground, then the envelope's bands from five up,
        // red and cream in turn
        PoiPieces.AddBox(Pieces, cx - 1, gy, cz - 1, 2, 2, 2, Own(BasketWicker), null, false);
        var bands = new (float Size, float Rise)[] { (4, 2), (7, 2), (9, 2), (8, 2), (5, 2) };
        float y = gy + 5f;
        for (int i = 0; i < bands.Length; i++)
        {
            var band = bands[i];
            PoiPieces.AddBox(Pieces, cx - band.Size * 0.5f, y, cz - band.Size * 0.5f,
                band.Size, band.Rise, band.Size, Own((i & 1) == 0 ? BalloonRed : BalloonCream), null, false);
            y += band.Rise;
        }
    }

    /// <summary>
    /// The pad's lamps, each a lamp post model, dimmed when tinted.
    /// </summary>
    private void DrawPadLamps(int wx, int wz, Vector4? tint)
    {
        foreach (var (lx, lz) in HomesteadPlacement.StationLamps)
        {
            float x = wx + lx + 0.5f, z = wz + lz + 0.5f;
            PoiPieces.AddPropModel(Pieces, "stall_lamp_post", x, StandE(x, z), z, 0, tint is null ? 1f : 0.6f, null, tint);
        }
    }

    // ── the checks' doors ────────────────────────────────────────────────────

    internal bool MoveStationForChecks(int cellX, int cellZ, int rotation = 0) => MoveStationTo(cellX, cellZ, rotation);

    internal void StationPointerForChecks(EditPointerKind kind, int cellX, int cellZ, bool dragged)
    {
        bool handled = false;
        var pointer = new EditPointer(kind, Vector2.Zero, true, cellX, cellZ, cellX + 0.5f, cellZ + 0.5f, dragged);
        StationPointer(in pointer, ref handled);
    }

    internal string? StationReasonForChecks(int cellX, int cellZ) => StationReasonFor(cellX, cellZ);
    internal void StationToTheFirstSpotForChecks() => StationToTheFirstSpot();

    // ── the checks' doors ────────────────────────────────────────────────────

    internal int TreeBrushForChecks { get => _treeBrush; set => _treeBrush = value; }
    internal bool TreeEraseForChecks { get => _treeErase; set => _treeErase = value; }
    internal bool TreeStrokeForChecks => _treeStroke;
    internal static IReadOnlyList<int> TreeBrushesForChecks => TreeBrushes;

    internal void TreesPointerForChecks(EditPointerKind kind, int x, int z)
    {
        bool handled = false;
        var pointer = new EditPointer(kind, Vector2.Zero, true, x, z, x + 0.5f, z + 0.5f, false);
        ClearTreesPointer(in pointer, ref handled);
        if (handled) _toolDragging = true;
        if (kind == EditPointerKind.Up) _toolDragging = false;
    }

    internal void PlanChangedForChecks() => Changed();
    internal void ToolDragEndedForChecks() => _toolDragging = false;
    internal void HoverOverForChecks(int x, int z) => _hover = (x, z);

    internal static Vector4 TreeClearWashForChecks(bool armed)
    {
        var ink = TreeClearInk;
        ink.W = armed ? 0.4f : 0.2f;
        return ink;
    }

    // ═════════════════════════════ WALLS ════════════════════════════════════

    /// <summary>
    /// The walls to draw, converted once per plan instead of once per frame.
    /// </summary>
    private IReadOnlyList<WallPiece> WallsNow()
    {
        if (_wallPiecesFor != _planVersion)
        {
            _wallPieces = WallLine.Pieces(_editRecord, _work, _edit.Host.Rules);
            _wallPiecesFor = _planVersion;
        }
        return _wallPieces;
    }

    /// <summary>
    /// The plan's own verdict (<see cref="HomesteadPlacement.CheckWalls"/>),
    /// settled once per plan. Null while the roads could not be surveyed.
    /// </summary>
    private PlacementFailure? WallCheckNow()
    {
        // Keyed on the context as well as the plan version, so a rebuilt index re-runs the check
        // even when the plan did not move.
        if (_wallCheckFor == (_planVersion, _ctxMade) ) return _wallCheck;
        _wallCheck = _strokesFailed ? null : HomesteadPlacement.CheckWalls(IndexNow(), _work);
        _wallCheckFor = (_planVersion, _ctxMade);
        return _wallCheck;
    }

    /// <summary>
    /// Editor cell to the plan's own frame (the footprint, the gates and every
    /// saved stroke are relative to the founding corner).
    /// </summary>
    private (int X, int Z) Relative(int x, int z) => (x - FounderX, z - FounderZ);

    /// <summary>Centres the office's view on a cell.</summary>
    private void CentreEditOn(int x, int z) => View.CentreOn(x, z, GroundE(x, z));

    private static string StoneRateWords(HomesteadRules rules) =>
        rules.WallStonePerCell.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private int? WallLineStone()
    {
        if (_wallFrom is null || _hover is not { } to || WallVerdict(to.X, to.Z) is not null) return null;
        // The small epsilon keeps a float product such as 12.0000000001 from rounding up to 13;
        // the Min keeps a huge line from overflowing int.
        return (int)Math.Min(int.MaxValue, Math.Ceiling(_wallGhostNew * _edit.Host.Rules.WallStonePerCell - 1e-9));
    }

    /// <summary>
    /// Draws a set of wall cells as a ribbon, one line per run, skipping short
    /// runs that are off screen.
    /// </summary>
    private void DrawWallRibbon(RunSet cells, Vector4 ink, float thickness = 3f, float lift = 1f)
    {
        foreach (var run in cells.Runs)
        {
            // Long runs are always drawn, since their midpoint may be off screen while part of
            // them shows.
            if (!OnScreen(run.X0 + run.Len * 0.5f, run.Z + 0.5f) && run.Len < 600) continue;
            EditLine(run.X0, run.Z + 0.5f, run.X0 + run.Len, run.Z + 0.5f, thickness, ink, lift);
        }
    }

    /// <summary>
    /// Lays the wall shown by the ghost up to this cell and moves the pen there.
    /// </summary>
    private bool LayWall(int x, int z)
    {
        if (!EditLive) return false;
        if (_strokesFailed)
        {
            Banner("THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN", 6d);
            return false;
        }
        if (WallVerdict(x, z) is { } why)
        {
            Banner(why, 6d);
            return false;
        }

        // The ghost cells are taken as they stand, so the laid wall is exactly what the ghost
        // showed.
        var cells = _wallGhostCells.Select(c => Relative(c.Item1, c.Item2)).ToList();
        var walls = WallLine.Added(_work.Walls, cells);
        // Laying a wall over suspended cells takes them out of the suspended list, so a cell is
        // not held in both lists.
        var suspended = WallLine.Removed(_work.SuspendedWalls, cells);
        // Without a change no snapshot is taken, but the pen still moves.
        if (!walls.SequenceEqual(_work.Walls) || !suspended.SequenceEqual(_work.SuspendedWalls))
        {
            Snapshot();
            _work.Walls = walls;
            _work.SuspendedWalls = suspended;
            Changed();
        }
        _wallFrom = (x, z);
        // The pen remembers the plan version it was set at, alongside its cell.
        _wallPenVersion = _planVersion;
        return true;
    }

    /// <summary>
    /// Lifts the wall between the pen and this cell, drops the gates no longer
    /// on a standing wall, and moves the pen there.
    /// </summary>
    private bool LiftWall(int x, int z)
    {
        if (!EditLive) return false;
        var rules = _edit.Host.Rules;
        // With no pen set the span check is skipped and Cells is handed a null start.
        if (_wallFrom is { } pen && WallLine.StepsBetween(pen, (x, z)) > rules.Span)
        {
            Banner(TooLongWords, 6d);
            return false;
        }

        var cells = WallLine.Cells(_wallFrom, (x, z), rules.Span)
            .Select(c => Relative(c.Item1, c.Item2))
            .ToList();
        var walls = WallLine.Removed(_work.Walls, cells);
        var suspended = WallLine.Removed(_work.SuspendedWalls, cells);
        if (!walls.SequenceEqual(_work.Walls) || !suspended.SequenceEqual(_work.SuspendedWalls))
        {
            Snapshot();
            _work.Walls = walls;
            _work.SuspendedWalls = suspended;
            // Gates survive only within three cells of a wall that still stands, whether laid or
            // suspended; the runs are in the plan's frame, which is why the offsets are zero.
            var standing = RunSet.Union(new[] { RunSet.FromRuns(walls, 0, 0), RunSet.FromRuns(suspended, 0, 0) });
            _work.WallGates = _work.WallGates.Where(g => WallLine.Near(standing, g.X, g.Z, 3)).ToList();
            Changed();
        }
        _wallFrom = (x, z);
        _wallPenVersion = _planVersion;
        return true;
    }

    // ═══════════════════════════════ GATES ══════════════════════════════════

    /// <summary>
    /// The verdict on a gate at this point, kept per (cell, plan) so it is
    /// worked out once when the point changes, not every frame. Also keeps the
    /// wall cell the gate would stand on.
    /// </summary>
    private string? GateVerdict(int x, int z)
    {
        // The context stamp is in the key so a rebuilt index gives a fresh verdict for the same
        // cell and plan.
        var want = (x, z, _planVersion, _ctxMade);
        if (_gateGhostFor == want) return _gateGhostReason;
        // Cleared first so that any refusal leaves no cell behind for MarkGate to use.
        _gateGhostCell = null;
        var index = IndexNow();
        if (_strokesFailed)
        {
            // With the roads unsurveyed the index's walls cannot be trusted,
            // so say why instead.
            _gateGhostReason = "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN";
        }
        else if (index.Walls.IsEmpty)
        {
            _gateGhostReason = "DRAW THE WALL FIRST - A GATE NEEDS A WALL TO GO THROUGH";
        }
        else if (WallLine.NearestCell(index.Walls, x, z, 9) is not { } cell)
        {
            _gateGhostReason = "A GATE GOES ON THE WALL - CLICK THE LINE";
        }
        else
        {
            _gateGhostCell = cell;
            var relative = new Cell(cell.X - FounderX, cell.Z - FounderZ);
            // A duplicate gate is refused here before the placement check is asked.
            _gateGhostReason = _work.WallGates.Contains(relative)
                ? "THERE IS A GATE THERE ALREADY"
                : HomesteadPlacement.CheckGate(index, _work, relative);
        }
        _gateGhostFor = want;
        return _gateGhostReason;
    }

    private bool MarkGate(int x, int z)
    {
        if (!EditLive) return false;
        // The verdict and the cell come from one cached answer.
        var verdict = GateVerdict(x, z);
        // A null verdict without a cell is still refused, so a gate is never marked with no wall
        // cell under it.
        if (verdict is not null || _gateGhostCell is not { } cell)
        {
            Banner(verdict ?? "A GATE GOES ON THE WALL - CLICK THE LINE", 6d);
            return false;
        }

        Snapshot();
        // A NEW list, never an edit of the old one.
        var relative = new Cell(cell.X - FounderX, cell.Z - FounderZ);
        // Sized for one more, as the old gates plus the new one.
        var gates = new List<Cell>(_work.WallGates.Count + 1);
        gates.AddRange(_work.WallGates);
        gates.Add(relative);
        _work.WallGates = gates;
        Changed();
        // Dropped so the next hover re-judges the cell, which now holds a gate.
        _gateGhostFor = null;
        return true;
    }

    private bool LiftGate(int x, int z)
    {
        if (!EditLive) return false;
        var cells = _work.WallGates
            .Select(g => (X: FounderX + g.X, Z: FounderZ + g.Z))
            .ToList();
        // A negative hit means no gate lies within nine cells of the point.
        var hit = WallLine.NearestGate(cells, x, z, 9);
        if (hit < 0) return false;

        Snapshot();
        // Filtered by index, so only the one gate found is lifted even when two share a cell.
        _work.WallGates = _work.WallGates.Where((_, i) => i != hit).ToList();
        Changed();
        _gateGhostFor = null;
        return true;
    }

    // ───────────────────────────── checks' doors ────────────────────────────
    internal (int X, int Z)? WallPenForChecks => _wallFrom;
    internal IReadOnlyList<WallPiece> WallPiecesForChecks => WallsNow();
    internal string? WallGhostReasonForChecks => _wallGhostReason;
    internal IReadOnlyList<(int X, int Z)> WallGhostCellsForChecks => _wallGhostCells;
    internal string? GateGhostReasonForChecks => _gateGhostReason;
    internal (int X, int Z)? GateGhostCellForChecks => _gateGhostCell;
    internal string WallVerdictForChecks(int x, int z) => WallVerdict(x, z);
    internal string? GateVerdictForChecks(int x, int z) => GateVerdict(x, z);
}
