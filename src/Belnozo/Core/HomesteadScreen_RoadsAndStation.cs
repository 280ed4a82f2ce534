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
