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
}
