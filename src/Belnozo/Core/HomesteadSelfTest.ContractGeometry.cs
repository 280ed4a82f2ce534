using System.Collections.Generic;
using System.Linq;
using Belnozo;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
	/// <summary>The lattice geometry's contract checks; the running check count.</summary>
	private static int ContractGeometry()
	{
		var f = new fpx();
		f.home = new SquareKey(0, 0).Box(200);
		int checks = Check("the metric between squares (HR5): touching is 0, the gap is the plain distance on an axis (992 clears no 1000, 1000 does; 392 clears no 400, 400 does), Euclidean on a diagonal (999.8 is reported 999, never 1000), compared as a double and reported rounded DOWN", f.biwt)
			+ Check("the metric to a shape's DRAWN EDGE: a road's stroke with its paved half-width (a square 78 from the centreline is 75 from the pavement and clears 75, one at 77 is 74 and does not), a segment (crossing, touching, parallel), a disc, a polygon (a box inside is 0, an empty stroke is infinitely far)", f.biwv)
			+ Check("the lattice: a square is the founder's corner plus S x (I, J) and S - 1 across (200 at the default unit, 400 at two voxels a block); neighbours share a full edge and never a corner; connected means 4-connected; free neighbours come J then I; the 2000-block box is ten squares wide and the eleventh is not; corners snap to the grid", delegate
		{
			// The corner is the founder's plus S x (I, J): 1000 + 2 x 200 = 1400 and -2000 - 200 =
			// -2200. Max is Min + 199, because both edges are inside the square.
			RectI rect = SquareGeometry.LatticeRect(1000, -2000, new Lattice(2, -1), 200);
			if (rect != new RectI(1400, -2200, 1599, -2001)) return Say($"    the square (2,-1) is {rect}");
			if (SquareGeometry.LatticeRect(1000, -2000, new Lattice(0, 0), 200) != new RectI(1000, -2000, 1199, -1801))
				return Say("    the founding square is not the founder's corner");
			if (SquareGeometry.LatticeRect(1000, -2000, new Lattice(-1, 0), 200) != new RectI(800, -2000, 999, -1801))
				return Say("    a square west of the founder is wrong");
			if (SquareGeometry.LatticeRect(0, 0, new Lattice(1, 0), 400) != new RectI(400, 0, 799, 399))
				return Say("    a square at two voxels a block is not 400 across");
			// A far corner must not overflow or drift: -1000000 + 399 x 200 = -920200, and the
			// square is still 200 across.
			RectI far = SquareGeometry.LatticeRect(-1000000, 1000000, new Lattice(399, -399), 200);
			// Width counts both edges, so a 200 square reads 200 and not 199.
			if (far.Width() != 200 || far.MinX != -920200) return Say("    a far square is wrong");
			// HR5: the box runs to Max + 1 (a square at Max 1599 ends at 1600).
			if (SquareGeometry.LatticeBox(1000, -2000, new Lattice(2, -1), 200) != SquareBox.OfRect(rect)
				|| SquareBox.OfRect(rect).MaxX != 1600) return Say("    the metric's box does not run to Max + 1");
			// Adjacency is a full shared edge.
			Lattice founder = new(0, 0);
			if (!SquareGeometry.Adjacent(founder, new Lattice(1, 0)) || !SquareGeometry.Adjacent(founder, new Lattice(0, -1))
				|| SquareGeometry.Adjacent(founder, new Lattice(1, 1)) || SquareGeometry.Adjacent(founder, founder)
				|| SquareGeometry.Adjacent(founder, new Lattice(2, 0)))
				return Say("    adjacency is not a full shared edge");
			// Connectedness: the founding square grows by edges only; a corner does not join.
			if (SquareGeometry.Connected([]) || !SquareGeometry.Connected([founder])
				|| !SquareGeometry.Connected([founder, new Lattice(1, 0), new Lattice(1, 1)])
				|| SquareGeometry.Connected([founder, new Lattice(1, 1)])
				|| SquareGeometry.Connected([founder, new Lattice(2, 0)]))
				return Say("    connectedness is wrong (a corner does not join)");
			// Free neighbours come J then I, and two squares in a row have six.
			var free = SquareGeometry.FreeNeighbours([founder]);
			// The order is fixed, J-1 before I-1, I+1, J+1. Callers that pick the first free
			// neighbour rely on it.
			if (!free.SequenceEqual([new Lattice(0, -1), new Lattice(-1, 0), new Lattice(1, 0), new Lattice(0, 1)]))
				return Say($"    the free neighbours are [{string.Join(", ", free)}]");
			// Two squares in a row have four edges each, less the one they share: 3 + 3 = 6.
			if (SquareGeometry.FreeNeighbours([founder, new Lattice(1, 0)]).Count != 6)
				return Say("    two squares in a row have not six free neighbours");
			// The bounding box, in squares: ten in a row, then the eleventh beside them, an empty
			// region, and one across the sign change.
			List<Lattice> row = Enumerable.Range(0, 10).Select(i => new Lattice((short)i, 0)).ToList();
			HomesteadRules rules = HomesteadRules.Default;
			if (SquareGeometry.Extent(row) is not (10, 1)
				|| SquareGeometry.Extent([.. row, new Lattice(10, 0)]) is not (11, 1)
				|| SquareGeometry.Extent([]) is not (0, 0)
				|| SquareGeometry.Extent([new Lattice(-3, 2), new Lattice(1, -2)]) is not (5, 5))
				return Say("    a bounding box is wrongly measured");
			// 200 a square: ten squares is the 2000-block box.
			if (rules.OnlineMaxSpanVoxels / rules.Span != 10) return Say("    the online box is not ten squares");
			// A square's corners on the grid, with negative numbers.
			if (!SquareGeometry.OnGrid(-16, 8) || SquareGeometry.OnGrid(-12, 8) || !SquareGeometry.OnGrid(0, 8)
				|| SquareGeometry.OnGrid(9, 8) || !SquareGeometry.OnGrid(5, 1))
				return Say("    OnGrid is wrong for a negative number or a snap of 1");
			// SnapDown rounds toward negative infinity, so -12 goes to -16 and not to -8.
			// SnapNearest sends a tie upward: 12 goes to 16 and -12 goes to -8.
			if (SquareGeometry.SnapDown(-12, 8) != -16 || SquareGeometry.SnapDown(13, 8) != 8
				|| SquareGeometry.SnapDown(16, 8) != 16 || SquareGeometry.SnapNearest(12, 8) != 16
				|| SquareGeometry.SnapNearest(11, 8) != 8 || SquareGeometry.SnapNearest(-12, 8) != -8)
				return Say("    snapping is wrong");
			// Rect and Box differ by one at the far edge: Rect ends at -16 + 199 = 183, Box at
			// 184. The centre is the corner plus 100: (84, 124).
			var key = new SquareKey(-16, 24);
			if (key.Rect(200) != new RectI(-16, 24, 183, 223) || key.Box(200) != new SquareBox(-16, 24, 184, 224)
				|| key.Centre(200) is not (84, 124) || !key.OnGrid(8) || new SquareKey(-12, 24).OnGrid(8))
				return Say("    a SquareKey is wrong");
			// The record's footprint answers for the lattice it keeps.
			HomesteadRecord record = FullRecord();
			// The point 5 blocks inside the second square is claimed, and the same point one
			// square further east is not. Contains must use the same corner-plus-S lattice as
			// SquareRect.
			if (!record.Contains(record.FounderX + 5, record.FounderZ + 5, 200)
				|| !record.Contains(record.FounderX + 200 + 5, record.FounderZ + 5, 200)
				|| record.Contains(record.FounderX + 400 + 5, record.FounderZ + 5, 200)
				|| record.SquareRects(200).Count != 4
				|| record.SquareRect(new Lattice(1, 0), 200).MinX != record.FounderX + 200)
				return Say("    HomesteadRecord.Contains / SquareRects ask a different lattice");
			return true;
		});
		return checks;
	}

	/// <summary>A rect's width in blocks, both edges counted.</summary>
	private static int Width(this RectI rect) => rect.MaxX - rect.MinX + 1;

	/// <summary>A homestead of the given number of squares in a row, owned by whom this names.</summary>
	private static HomesteadRecord Small(string id, long owner = 0, int squares = 1)
	{
		// The founder corner lies on the 200 grid, so each square's Rect lands on whole squares.
		HomesteadRecord record = new()
		{
			Id = id,
			Owner = owner,
			OwnerName = "MIRA",
			Name = "A HOMESTEAD",
			FounderX = 800,
			FounderZ = -1600,
			FoundedUtc = 1800000000,
			Revision = 1,
		};
		for (int i = 0; i < squares; i++) record.Squares.Add(new Lattice((short)i, 0));
		return record;
	}

	/// <summary>The metric checks' one founding square and the two checks that measure from it.</summary>
	private sealed class fpx
	{
		/// <summary>The founding square at the origin, 200 across.</summary>
		public SquareBox home;

		/// <summary>The metric between two squares: touching, on an axis, on a diagonal.</summary>
		internal bool biwt()
		{
			// A square beside the founding one shares its edge: the gap is 0, and 0 is reported.
			SquareBox beside = new SquareKey(200, 0).Box(200);
			if (SquareGeometry.Gap(home, beside) != 0 || SquareGeometry.Reported(SquareGeometry.Gap(home, beside)) != 0)
				return Say("    two touching squares are not 0 apart");
			// On an axis the gap is the plain distance between the facing edges: the far square's
			// corner at 200 + 992 is 992 off, and 992 does not clear 1000; at 200 + 1000 it does.
			double near = SquareGeometry.Gap(home, new SquareKey(1192, 0).Box(200));
			double far = SquareGeometry.Gap(home, new SquareKey(1200, 0).Box(200));
			if (near != 992 || SquareGeometry.Passes(near, 1000) || far != 1000 || !SquareGeometry.Passes(far, 1000))
				return Say($"    on an axis the gaps are {near} and {far}: 992 must not clear 1000 and 1000 must");
			double shortNear = SquareGeometry.Gap(home, new SquareKey(0, 592).Box(200));
			double shortFar = SquareGeometry.Gap(home, new SquareKey(0, 600).Box(200));
			if (shortNear != 392 || SquareGeometry.Passes(shortNear, 400) || shortFar != 400 || !SquareGeometry.Passes(shortFar, 400))
				return Say($"    along z the gaps are {shortNear} and {shortFar}: 392 must not clear 400 and 400 must");
			// On a diagonal the gap is Euclidean: 599.88 across and 799.84 down is 999.8, which does
			// not clear 1000 as a double and is reported 999, never rounded up to 1000.
			SquareBox corner = new(200 + 599.88, 200 + 799.84, 400 + 599.88, 400 + 799.84);
			double diagonal = SquareGeometry.Gap(home, corner);
			if (Math.Abs(diagonal - 999.8) > 1e-6)
				return Say($"    the diagonal gap is {diagonal}, not 999.8");
			if (SquareGeometry.Passes(diagonal, 1000) || SquareGeometry.Reported(diagonal) != 999)
				return Say($"    999.8 clears 1000 or is reported {SquareGeometry.Reported(diagonal)}, not 999");
			// Overlap is no negative distance: it is 0, and it is reported 0.
			return SquareGeometry.Gap(home, new SquareKey(100, 100).Box(200)) == 0 && SquareGeometry.Reported(-5) == 0
				|| Say("    overlapping squares are not 0 apart, or a negative gap is not reported 0");
		}

		/// <summary>The metric from a square to a shape's drawn edge: a road, a segment, a disc, a polygon.</summary>
		internal bool biwv()
		{
			// A north-south road whose centreline is 78 off the square's east edge: the pavement is
			// the half-width nearer, 75, and clears 75; at 77 it is 74 and does not.
			KeepOutShape clear = KeepOutShape.Stroke([new(200 + 78, -100), new(200 + 78, 300)], RoadFeature.HalfWidth);
			KeepOutShape close = KeepOutShape.Stroke([new(200 + 77, -100), new(200 + 77, 300)], RoadFeature.HalfWidth);
			if (clear.Gap(home) != 75 || !SquareGeometry.Passes(clear.Gap(home), 75))
				return Say($"    a road 78 from the centreline is {clear.Gap(home)} from the pavement, not 75 clearing 75");
			if (close.Gap(home) != 74 || SquareGeometry.Passes(close.Gap(home), 75))
				return Say($"    a road 77 from the centreline is {close.Gap(home)} from the pavement, not 74 short of 75");
			// A segment across the square, one along its edge and one parallel ten off.
			if (SquareGeometry.GapSegment(home, -50, 100, 250, 100) != 0)
				return Say("    a segment crossing the square is not 0 from it");
			if (SquareGeometry.GapSegment(home, 200, -50, 200, 250) != 0)
				return Say("    a segment along the square's edge is not 0 from it");
			if (SquareGeometry.GapSegment(home, 210, -50, 210, 250) != 10)
				return Say($"    a segment parallel 10 off is {SquareGeometry.GapSegment(home, 210, -50, 210, 250)} from it");
			// A disc's edge, not its centre: a centre 100 off with a radius of 40 is 60 away.
			if (KeepOutShape.Disc(300, 100, 40).Gap(home) != 60)
				return Say($"    a disc of 40 centred 100 off is {KeepOutShape.Disc(300, 100, 40).Gap(home)} away, not 60");
			// A polygon that holds the square is 0 from it; one beside it is its edge's distance.
			KeepOutShape round = KeepOutShape.Polygon([new(-10, -10), new(210, -10), new(210, 210), new(-10, 210)]);
			KeepOutShape aside = KeepOutShape.Polygon([new(250, 0), new(300, 0), new(300, 100), new(250, 100)]);
			if (round.Gap(home) != 0 || aside.Gap(home) != 50)
				return Say($"    a polygon round the square is {round.Gap(home)} away and one 50 off is {aside.Gap(home)}");
			// An empty stroke has nothing to be near.
			return double.IsPositiveInfinity(SquareGeometry.GapStroke(home, [], RoadFeature.HalfWidth))
				|| Say("    an empty stroke is not infinitely far");
		}
	}
}
