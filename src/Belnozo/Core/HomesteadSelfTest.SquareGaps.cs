/*
 * Runs fixed distance checks between an axis-aligned square and other shapes: a road, a segment, a
 * disc, a stroke, a polygon and a ring. Run tests each case in turn against a hard-coded expected
 * gap and stops at the first mismatch, returning whatever Say gives for its message. It returns
 * true only when every case matches. The road cases go through RoadGap with a RoadScope passed by
 * ref; the rest call SquareGeometry directly on SquareBox values, mostly the shared home box.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using LiteNetLib.Utils;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Checks the gap from a square to a road, a segment, a disc, a stroke, a polygon and a ring.
    /// </summary>
    private sealed partial class SquareGapChecks
    {
        internal bool Run()
        {
            RoadScope road = default;
            road.road = [new Vector2(-1000, 0), new Vector2(0, 0), new Vector2(1000, 0)];
            // A 78 offset is expected to give 75, so the road's width takes 3 off the offset.
            // Passes must accept a gap exactly equal to the limit.
            if (RoadGap(78, ref road) != 75 || !SquareGeometry.Passes(RoadGap(78, ref road), 75))
            {
                return Say($"    78 off the centreline is {RoadGap(78, ref road)}, which should clear 75");
            }
            // One unit closer gives 74, which must fail the same 75 limit. This pins the boundary
            // from the other side.
            if (RoadGap(77, ref road) != 74 || SquareGeometry.Passes(RoadGap(77, ref road), 75))
            {
                return Say($"    77 off the centreline is {RoadGap(77, ref road)}, which should not clear 75");
            }
            if (RoadGap(-200, ref road) != 0 || RoadGap(-100, ref road) != 0)
            {
                return Say("    a road through the square, or touching it, is not 0");
            }
            // An offset of 2 is smaller than the 3 that the road's width takes off, so the gap
            // must clamp to 0 rather than go negative.
            if (RoadGap(2, ref road) != 0)
            {
                return Say("    a square within the road's own width is not 0 (the stroke has a width)");
            }

            // The gap between a SEGMENT and an axis-aligned box.
            double diag = SquareGeometry.GapSegment(new SquareBox(400, 0, 600, 200), 0, 0, 300, 300);
            // The segment from (0,0) to (300,300) comes nearest the box corner (400,200) at its
            // end point (300,300). That gives sqrt(100²+100²), about 141.42, so the check uses a
            // tolerance instead of equality.
            if (Math.Abs(diag - 100 * Math.Sqrt(2)) > 1e-9)
            {
                return Say($"    the diagonal segment is {diag}, not 141.42");
            }
            // These expected values put home's edges at 0 and 200 on both axes. For example, the
            // disc at x 500 with radius 50 is 250 from the right edge at 200.
            if (SquareGeometry.GapSegment(home, -100, 100, 300, 100) != 0)
            {
                return Say("    a segment across the box is not 0");
            }
            if (SquareGeometry.GapSegment(home, 200, 100, 400, 100) != 0)
            {
                return Say("    a segment that begins on the box's edge is not 0");
            }
            if (SquareGeometry.GapSegment(home, 50, 50, 60, 60) != 0)
            {
                return Say("    a segment inside the box is not 0");
            }
            if (SquareGeometry.GapSegment(home, 0, -1, 200, -1) != 1)
            {
                return Say("    a parallel segment 1 off is not 1");
            }
            // A segment whose two ends are the same point must reduce to that point's distance,
            // here from (300,300) to the corner (200,200).
            if (Math.Abs(SquareGeometry.GapSegment(home, 300, 300, 300, 300) - Math.Sqrt(2) * 100) > 1e-9)
            {
                return Say("    a segment of one point is not that point's gap");
            }

            // The gap between a square and a disc.
            if (SquareGeometry.GapDisc(home, 500, 100, 50) != 250
                || SquareGeometry.GapDisc(home, 500, 100, 300) != 0
                || SquareGeometry.GapDisc(home, 100, 100, 10) != 0)
            {
                return Say("    a disc's gap is wrong");
            }
            if (SquareGeometry.GapStroke(home, [new Vector2(500, 100)], 50) != 250)
            {
                return Say("    a stroke of one point is not a disc");
            }
            // Empty inputs must give positive infinity, so a missing shape never counts as
            // touching.
            if (!double.IsPositiveInfinity(SquareGeometry.GapStroke(home, Array.Empty<Vector2>(), 3))
                || !double.IsPositiveInfinity(SquareGeometry.GapPolygon(home, Array.Empty<Vector2>())))
            {
                return Say("    an empty shape is not infinitely far");
            }

            // The gap between a square and a polygon.
            Vector2[] triangle = [new(400, 0), new(600, 0), new(500, 200)];
            // The triangle's base runs along y 0 from x 400 to 600, so its nearest point is 200
            // from home's right edge.
            if (SquareGeometry.GapPolygon(home, triangle) != 200)
            {
                return Say($"    a triangle 200 off is {SquareGeometry.GapPolygon(home, triangle)}");
            }
            if (SquareGeometry.GapPolygon(home, [new(-500, -500), new(900, -500), new(900, 900), new(-500, 900)]) != 0)
            {
                return Say("    a box inside a polygon is not 0");
            }
            if (SquareGeometry.GapPolygon(home, [new(100, 100), new(500, 100), new(300, 400)]) != 0)
            {
                return Say("    a polygon with a corner inside the box is not 0");
            }
            if (SquareGeometry.GapPolygon(home, [new(200, StanceFloor), new(500, StanceFloor), new(400, 300)]) != 0)
            {
                return Say("    a polygon touching the box's edge is not 0");
            }

            // A RING, seen from a square beside it and from a square inside it.
            List<Vector2> ring = [];
            // Builds 128 float vertices on a circle of radius 1000 around the origin. The first
            // one sits at (1000, 0).
            for (int i = 0; i < 128; i++)
            {
                double angle = i * Math.Tau / 128;
                ring.Add(new Vector2((float)(1000 * Math.Cos(angle)), (float)(1000 * Math.Sin(angle))));
            }
            SquareBox beside = new SquareKey(1100, -100).Box(200);
            double ringGap = SquareGeometry.GapPolygon(beside, ring);
            // The beside box is expected to be 100 from the ring's vertex at (1000, 0). Float
            // vertices need the 1e-6 tolerance. A square at the centre lies inside the ring and
            // must count as 0.
            if (!(Math.Abs(ringGap - 100) < 1e-6) || SquareGeometry.GapPolygon(new SquareKey(0, 0).Box(200), ring) != 0)
            {
                return Say($"    the ring's gaps are wrong ({ringGap})");
            }
            return true;
        }
    }

    /// <summary>
    /// Holds the road polyline that RoadGap reads through a ref parameter.
    /// </summary>
    private struct RoadScope
    {
        public Vector2[] road;
    }
}
