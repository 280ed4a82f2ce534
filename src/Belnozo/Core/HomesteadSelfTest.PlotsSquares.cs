/*
 * Helpers for the homestead plot self-tests. They find a claim-sized dry square that can be stood
 * on everywhere, read back queued UI quads of one colour and test points against them, and build
 * records and placement contexts for HomesteadPlacement.JudgePlots. Contexts fill any unset piece
 * with ClaimBook rules, a fresh PlotsLand, no strokes or obstacles, and the shipped plans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    private static int PlotsAllDrySquare(TerrainGenerator world)
    {
        var standable = HomesteadPlacement.StandableOn(world);
        var squares = DrySquares(world);
        // Returns the index of the first square whose Span × Span cells are all standable, or -1
        // when none qualifies.
        for (var index = 0; index < squares.Length; index++)
        {
            var all = true;
            // The `&& all` in both loop conditions stops scanning a square at its first
            // unstandable cell.
            for (var rz = 0; rz < ClaimBook.Span && all; rz++)
            for (var rx = 0; rx < ClaimBook.Span && all; rx++)
                all = standable(squares[index].MinX + rx, squares[index].MinZ + rz);
            if (all) return index;
        }
        return -1;
    }

    // ── PLOTS pieces ────────────────────────────────────────────────────────

    /// <summary>The projected quads of one plot colour.</summary>
    private static List<(Vector2 A, Vector2 B, Vector2 C, Vector2 D)> PlotsPolygonsOf(UiRenderer ui, Vector4 colour)
    {
        var queued = ui.QueuedForChecks();
        var found = new List<(Vector2, Vector2, Vector2, Vector2)>();
        // Indices into the queued list are the same indices CornersForChecks expects, and colours
        // must match exactly.
        for (var index = 0; index < queued.Count; index++)
            if (queued[index].Colour == colour) found.Add(ui.CornersForChecks(index));
        return found;
    }

    private static bool PlotsInside((Vector2 A, Vector2 B, Vector2 C, Vector2 D) quad, Vector2 point)
    {
        // The sign shows which side of the line through a and b the point p lies on.
        static float Side(Vector2 p, Vector2 a, Vector2 b) => (p.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (p.Y - b.Y);
        static bool In(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            var d1 = Side(p, a, b); var d2 = Side(p, b, c); var d3 = Side(p, c, a);
            // The point counts as inside, edges included, unless the signs are mixed, so either
            // winding order works.
            return !((d1 < 0f || d2 < 0f || d3 < 0f) && (d1 > 0f || d2 > 0f || d3 > 0f));
        }
        // The quad is split along diagonal A–C into triangles ABC and ACD.
        return In(point, quad.A, quad.B, quad.C) || In(point, quad.A, quad.C, quad.D);
    }

    private static HomesteadRecord PlotsRec(params Lattice[] squares) => new()
    {
        Id = "hs_testplots001", Owner = 0, Name = "TESTFIELD",
        FounderX = 4000, FounderZ = -2000,
        Squares = squares.Length > 0 ? squares.ToList() : [new Lattice(0, 0)],
        Desk = new DeskSpot { X = 100, Z = 100, Rotation = 0 },
        Revision = 1,
    };

    private static HomesteadRecord PlotsRecDeskAway(params Lattice[] squares)
    {
        var record = PlotsRec(squares);
        // Same record as PlotsRec, but with the desk at (-60, -60) instead of (100, 100).
        record.Desk = new DeskSpot { X = -60, Z = -60, Rotation = 0 };
        return record;
    }

    private static PlacementContext PlotsCtx(HomesteadRecord record,
        PlotsLand? land = null, IReadOnlyList<IWildKeepOut>? strokes = null, IPlanResolver? plans = null,
        HomesteadRules? rules = null, IReadOnlyList<Obstacle>? obstacles = null) => new()
    {
        Record = record,
        Rules = rules ?? ClaimBook,
        Standable = (land ?? new PlotsLand()).Standable,
        Strokes = strokes ?? Array.Empty<IWildKeepOut>(),
        Plans = plans ?? ShippedPlans.Instance,
        Obstacles = obstacles ?? Array.Empty<Obstacle>(),
    };

    private static PlacementFailure PlotsJudge(PlacementContext context, params CellRun[] runs) =>
        PlotsJudgePlan(context, new HomesteadPlan { Plots = runs.ToList() });

    private static PlacementFailure PlotsJudgePlan(PlacementContext context, HomesteadPlan plan) =>
        HomesteadPlacement.JudgePlots(HomesteadPlacement.IndexOf(context, plan), plan);
}
