using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using static Belnozo.Rendering.Widgets;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The homestead workshop screens — the plan, the plot field, the shelf, the roads, the trees
/// and the walls.
/// </summary>
internal sealed partial class HomesteadScreen
{
    /// <summary>Lay a wall at (x,z) — harness helper (#246).</summary>
    internal bool LayWallForChecks(int x, int z)
    {
        return LayWall(x, z);
    }

    /// <summary>Lift the wall under (x,z) — harness helper (#246).</summary>
    internal bool LiftWallForChecks(int x, int z)
    {
        return LiftWall(x, z);
    }

    /// <summary>Mark a gate — harness helper (#246).</summary>
    internal bool MarkGateForChecks(int x, int z)
    {
        return MarkGate(x, z);
    }

    /// <summary>Lift the gate at (x,z) — harness helper (#246).</summary>
    internal bool LiftGateForChecks(int x, int z)
    {
        return LiftGate(x, z);
    }

    /// <summary>The settlement's latest wall verdict — harness read-back
    /// (#246).</summary>
    internal PlacementFailure WallCheckForChecks => WallCheckNow();

    /// <summary>The stone the in-progress line reads — harness read-back
    /// (#246).</summary>
    internal int? WallLineStoneForChecks => WallLineStone();

    /// <summary>Drop the in-progress wall line (#246).</summary>
    private void DropWallLine()
    {
        // Clearing the start point ends the line; the next lay starts a fresh line.
        _wallFrom = null;
    }

    // ------------------------------------------------------------------ validity

    /// <summary>One sentence about why a part fails, with the offender and the
    /// ledger verdict behind it.</summary>
    private sealed record Reason(
        string Words,
        Offender? Offender,
        LedgerVerdict? Ledger);

    private static readonly Vector4 VillageInk = new(0.74f, 0.88f, 1f, 1f);
    private static readonly Vector4 RoadInk = new(0.9f, 0.76f, 0.52f, 1f);
    private static readonly Vector4 TunnelInk = new(0.8f, 0.62f, 0.95f, 1f);
    private static readonly Vector4 StoryInk = new(1f, 0.62f, 0.78f, 1f);
    private static readonly Vector4 OwnInk = new(0.36f, 0.92f, 0.82f, 1f);
    /// <summary>
    /// EditOwnInk matches OwnInk; they are kept apart so the patch editor's colour can change
    /// alone.
    /// </summary>
    private static readonly Vector4 EditOwnInk = new(0.36f, 0.92f, 0.82f, 1f);
    /// <summary>
    /// The alpha of 0.45 lets the ground show through removed parts.
    /// </summary>
    private static readonly Vector4 RemovedInk = new(0.95f, 0.30f, 0.26f, 0.45f);
    /// <summary>
    /// Shared and never filled here; used where no props are to be hidden.
    /// </summary>
    private static readonly HashSet<(string Prefab, int X, int Z)> NoHiddenProps = new();
    private static readonly string[] PlanFilters = { "ALL", "SHIPPED", "DRAWN" };
    private static readonly Vector4 HouseRed = new(0.95f, 0.30f, 0.26f, 0.62f);
    private static readonly Vector4 HouseAside = new(0.84f, 0.64f, 0.25f, 0.5f);
    private static readonly Vector4 PlotFill = new(0.47f, 0.32f, 0.19f, 1f);
    private static readonly Vector4 PlotTillWash = new(0.37f, 0.75f, 0.47f, 0.34f);
    private static readonly Vector4 PlotLiftWash = new(0.95f, 0.30f, 0.26f, 0.42f);
    /// <summary>
    /// Refused plots use a stronger alpha than lifting (0.7 against 0.42), so refusal reads over
    /// the wash.
    /// </summary>
    private static readonly Vector4 PlotRefusedWash = new(0.95f, 0.30f, 0.26f, 0.7f);
    private static readonly string[] ShelfFilters =
        { "ALL", "BENCHES", "SEATING", "TABLES", "BEDS", "STORAGE", "LIGHTING", "WORKSHOP", "DECOR", "OTHER" };
    private static readonly Vector4 GhostRed = new(0.95f, 0.30f, 0.26f, 0.62f);
    private static readonly Vector4 GhostGreen = new(0.37f, 0.75f, 0.47f, 1f);
    private static readonly Vector4 PaintedRoadInk = new(0.64f, 0.55f, 0.4f, 0.82f);
    private static readonly Vector4 PaintedRoadRefused = new(0.95f, 0.30f, 0.26f, 0.8f);
    private static readonly Vector4 RoadGhostGood = new(0.37f, 0.75f, 0.47f, 0.55f);
    private static readonly Vector4 RoadGhostBad = new(0.95f, 0.30f, 0.26f, 0.6f);
    private static readonly Vector4 RoadGhostTake = new(0.95f, 0.62f, 0.26f, 0.62f);
    private static readonly Vector4 BalloonRed = new(0.74f, 0.22f, 0.18f, 1f);
    private static readonly Vector4 BalloonCream = new(0.93f, 0.87f, 0.7f, 1f);
    private static readonly Vector4 BasketWicker = new(0.58f, 0.4f, 0.22f, 1f);
    /// <summary>
    /// Odd widths, so each brush has a centre cell and reaches equally either side.
    /// </summary>
    private static readonly int[] TreeBrushes = { 1, 3, 5, 9, 15, 25, 41 };
    private static readonly Vector4 TreeClearInk = new(0.9f, 0.93f, 0.42f, 1f);
    private static readonly Vector4 WallGhostFill = new(0.46f, 0.47f, 0.5f, 0.42f);
    private static readonly Vector4 GateGhostFill = new(0.78f, 0.62f, 0.3f, 0.5f);
    private static readonly Vector4 WallPenFill = new(0.95f, 0.78f, 0.3f, 0.92f);
    private static readonly Vector4 WallAsideInk = new(0.84f, 0.64f, 0.25f, 0.7f);
    private static readonly Vector4 WallRibbonInk = new(0.62f, 0.64f, 0.7f, 0.95f);

    // ------------------------------------------------------------------ the verdict

    /// <summary>Every question the preview is allowed to ask, answered together and off the same
    /// snapshot.</summary>
    private sealed class Judgement
    {
        public List<Reason> Reasons = new();
        public bool Ok;
        /// <summary>
        /// Checking marks a verdict still being worked out, so Ok is not yet final.
        /// </summary>
        public bool Checking;
        public WildVerdict? Wild;
        public LedgerVerdict? Ledger;
        public ClaimKind Kind;
        public string? Gate;
    }

    // ------------------------------------------------------------------ the renamer

    private sealed class RenameState
    {
        public string Id = "";
        public string Text = "";
        /// <summary>
        /// Original holds the name before editing so the rename can be undone or compared.
        /// </summary>
        public string Original = "";
    }

    // Projects pieces through the patch editor's view (#294).
    private sealed class EditSurface : PoiPieces.IView
    {
        private readonly HomesteadScreen screen;
        /// <summary>
        /// Cosines start at 1 and sines at 0, so an EditSurface used before its first Frame turns
        /// nothing.
        /// </summary>
        private float _cy = 1f, _sy, _cp = 1f, _sp;
        public EditSurface(HomesteadScreen screen) { this.screen = screen; }

        public void Frame()
        {
            var v = screen._eview;
            _cy = MathF.Cos(v.Yaw);
            _sy = MathF.Sin(v.Yaw);
            _cp = MathF.Cos(v.Pitch);
            _sp = MathF.Sin(v.Pitch);
        }

        public Vector3 ToView(Vector3 point)
        {
            var c = screen._eview.Centre;
            // Heights are stretched by 1.5 before the centre is subtracted, so the centre's Y is
            // in stretched units; a block 2 high sits 3 units up in view space.
            return Turned(new Vector3(point.X - c.X, point.Y * 1.5f - c.Y, point.Z - c.Z));
        }

        /// <summary>
        /// Directions skip the centre offset and the height stretch, so they are only turned, never
        /// moved or scaled.
        /// </summary>
        public Vector3 RotateDir(Vector3 direction) => Turned(direction);
        public Vector2 Project(Vector3 view) => screen._eview.ToScreen(view);

        /// <summary>
        /// Facets go into the screen's shared list, so projecting pieces grows it until the screen
        /// clears it.
        /// </summary>
        public void Add(PoiPieces.Facet facet) => screen._facets.Add(facet);

        private Vector3 Turned(Vector3 d)
        {
            // Yaw turns about the vertical axis: x and z rotate by the cached cosine and sine, so
            // Frame must run before any ToView or RotateDir in a frame or the previous frame's
            // angles are used.
            var xr = d.X * _cy + d.Z * _sy;
            var zr = -d.X * _sy + d.Z * _cy;
            // Pitch then tilts the turned point in the y/z plane; yaw before pitch keeps the
            // horizon level whatever the pitch.
            return new Vector3(xr, d.Y * _cp - zr * _sp, d.Y * _sp + zr * _cp);
        }
    }

    /// <summary>
    /// Routes clipping straight to the patch view, so pieces are cut to the same bounds the view
    /// draws in.
    /// </summary>
    private sealed class EditClip : PoiPieces.IClip
    {
        private readonly PatchView _view;
        public EditClip(PatchView view) { _view = view; }
        public bool Holds(Vector2 point) => _view.Holds(point);
        public bool Clip(ref Vector2 a, ref Vector2 b) => _view.Clip(ref a, ref b);
        public List<Vector2> ClipPolygon(IReadOnlyList<Vector2> polygon) => _view.ClipPolygon(polygon);
    }

    // ------------------------------------------------------------------ the tilled ground

    /// <summary>One patch of the ploughed ground — its bounds, its cell count and how many runs
    /// it holds.</summary>
    private sealed record PlotField(RectI Bounds, long Cells, int Runs);

    /// <summary>The ground a plot is ploughed into.</summary>
    private sealed class PlotGround
    {
        public required List<CellRun> Runs { get; init; }
        public required List<RectI> Rects { get; init; }

        /// <summary>The patches <see cref="Rects"/> came from, and which of them each run touches.</summary>
        public required List<PlotField> Fields { get; init; }
        /// <summary>
        /// FieldOfRun is indexed by run, so it must stay the same length and order as Runs.
        /// </summary>
        public required int[] FieldOfRun { get; init; }
        /// <summary>
        /// Cells is a long because a large ploughed area can count more cells than an int holds.
        /// </summary>
        public required long Cells { get; init; }
        public required int Cell { get; init; }
    }

    /// <summary>One shelf row — a placeable's id, name and blueprint, with how many are in the bag,
    /// placed and left.</summary>
    private sealed record ShelfEntry(
        string Id,
        string Name,
        AssetBlueprint? Print,
        int InBag,
        int Placed,
        int Left);

    private enum EditDrag { None, Ground, Orbit }
    private enum EditPhase { Surveying, Ready }
    private enum PlotBrush { Till, Lift }
}
