/*
 * Self-checks for how roads are routed past mountain ranges. The first check draws small character
 * maps as water fields and calls ShoreRoute directly. It checks four things: a route goes round a
 * range when it can, it crosses the low range rather than high country when it can't, it gets
 * through solid high country within the DryCeiling budget, and simplifying a route into waypoints
 * doesn't cut back over the ground it stepped round. The other checks build a RangeFixture, a pair
 * of villages with a synthetic range laid across their straight way, and lay its roads once
 * through the fixture's shared RoadSource. RangeRoad then measures bores and road columns over the
 * mountain, and RangeWorld builds the voxel world that TunnelInspection walks through the single
 * bore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.World
{
    /// <summary>
    /// The world-generation self-check.
    /// </summary>
    public static partial class WorldSelfTest
    {
        private sealed partial class FurnishedPrefab : IPrefab
        {
            public int SizeX => 6; public int SizeY => 4; public int SizeZ => 6;
            public void Build(StructureWriter w)
            {
                // A 6x4x6 shed: a cobble box, then two clips.
                w.Box(0, 5, 0, 0, 0, 5, BlockType.Cobble);
                w.Set(2, 1, 2, BlockType.Clip);
                w.Set(3, 1, 2, BlockType.Clip);
            }
        }

        private sealed class ProbePrefab : IPrefab
        {
            public string Name => "Probe";
            public int SizeX => 6; public int SizeY => 3; public int SizeZ => 4;
            /// <summary>
            /// The lantern at (5, 2, 0) sits at the largest x and y this 6x3x4 size allows.
            /// </summary>
            public void Build(StructureWriter w)
            {
                w.Box(0, 5, 0, 2, 0, 3, BlockType.Cobble);
                w.Set(5, 2, 0, BlockType.Lantern);          // light hung in the corner - 6 wide
            }
        }

        /// <summary>
        /// Generates each chunk on first touch and keeps it in the dictionary, so repeated reads in
        /// one chunk generate it only once.
        /// </summary>
        private sealed class Sampler
        {
            private TerrainGenerator _generator;
            private readonly Dictionary<ChunkPos, Chunk> _chunks;
            public Sampler(TerrainGenerator generator) { _generator = generator; _chunks = new Dictionary<ChunkPos, Chunk>(); }
            public BlockType At(int wx, int wy, int wz)
            {
                // Heights below 0 or from 512 up read as Air without generating anything.
                if (wy < 0 || wy >= 512) return BlockType.Air;
                var cp = ChunkContaining(wx, wy, wz);
                if (!_chunks.TryGetValue(cp, out var ch)) { ch = new Chunk(cp); _generator.Generate(ch); _chunks[cp] = ch; }
                // The masks keep local coordinates in 0..31; for negative world coordinates -1 &
                // 31 is 31, so no sign handling is needed.
                return ch.Get(wx & 31, wy & 31, wz & 31);
            }
        }

        /// <summary>A drawn patch of country: '#' is low land, '^' a low range, 'A' high country, and everything else,
        /// off the drawing too, is water.</summary>
        private sealed class DrawnWater : Belnozo.World.Features.IWaterField
        {
            private string[] _rows;
            public DrawnWater(string[] rows) { _rows = rows; }
            /// <summary>
            /// Each row's length is checked on its own, so ragged rows are allowed, and anything
            /// off them reads as '~', which is wet with relief -4.
            /// </summary>
            private char At(int nx, int nz) => nz >= 0 && nz < _rows.Length && nx >= 0 && nx < _rows[nz].Length ? _rows[nz][nx] : '~';
            public bool IsWet(int nx, int nz) => At(nx, nz) is not ('#' or 'A' or '^');
            public int Relief(int nx, int nz) => At(nx, nz) switch
            {
                '#' => 4,
                '^' => 100,
                'A' => 268,
                _ => -4,
            };
        }

        /// <summary>
        /// All four map checks must pass; each prints its measurements before judging them.
        /// </summary>
        private static bool RangeRoutingHolds()
        {
            var rows = new List<string>();
            // Columns 5..7 are range for rows 0..39, and rows 40..43 are open land below its end,
            // so the start at column 1 can reach a goal east of the range by going round.
            for (int i = 0; i < 40; i++) rows.Add("#####^^^######");
            for (int i = 0; i < 4; i++) rows.Add("##############");
            Belnozo.World.Features.IWaterField range = new DrawnWater(rows.ToArray());
            // The window 0..13 by 0..43 matches the drawing exactly (14 characters, 44 rows), so
            // the only way round is through rows 40..43.
            var round = ShoreRoute.Find(range, (1, 3), (GateDip, 3), new RectI(0, 0, 13, 43), true, 10000000L, null, false, false);
            if (round == null) { Console.WriteLine("    no route at all past a range with open country round its end"); return false; }
            int onRange = round.Count(n => range.IsHigh(n.Item1, n.Item2));
            // The two end nodes are left out because the check is about the path between them, not
            // where it is pinned.
            int besideRange = round.Count(n => n != (1, 3) && n != (GateDip, 3) && TouchesHigh(range, n.Item1, n.Item2));
            Console.WriteLine($"    a range with a way round: {onRange} of {round.Count} nodes on the mountain and {besideRange} beside it, "
                + $"the furthest south {round.Max(n => n.Item2)}");
            // Going round must keep the route off the range entirely, not merely off its nodes.
            if (onRange > 0 || besideRange > 0) return false;

            // Column 10 and rows 6..10 form a wall of 'A' from the west edge, and columns 11..20
            // of rows 3..13 are '^' out to the east edge. With the window exactly the drawing's 21
            // columns, every route from row 0 to row 16 must cross one or the other.
            Belnozo.World.Features.IWaterField table = new DrawnWater(new[]
            {
                "#####################",
                "#####################",
                "#####################",
                "##########A^^^^^^^^^^",
                "##########A^^^^^^^^^^",
                "##########A^^^^^^^^^^",
                "AAAAAAAAAAA^^^^^^^^^^",
                "AAAAAAAAAAA^^^^^^^^^^",
                "AAAAAAAAAAA^^^^^^^^^^",
                "AAAAAAAAAAA^^^^^^^^^^",
                "AAAAAAAAAAA^^^^^^^^^^",
                "##########A^^^^^^^^^^",
                "##########A^^^^^^^^^^",
                "##########A^^^^^^^^^^",
                "#####################",
                "#####################",
                "#####################",
            });
            var over = ShoreRoute.Find(table, (10, 0), (10, 16), new RectI(0, 0, 20, 16), true, 10000000L, null, false, false);
            if (over == null) { Console.WriteLine("    no route at all over a range with no way round - it must still cross it"); return false; }
            int lowRange = over.Count(n => table.Relief(n.Item1, n.Item2) == 100);
            int highCountry = over.Count(n => table.Relief(n.Item1, n.Item2) == 268);
            Console.WriteLine($"    a range with no way round: crossed on {lowRange} node(s) of the low range and {highCountry} of the high country");
            // The crossing must use the range (relief 100) and never the high country (relief
            // 268).
            if (highCountry > 0 || lowRange == 0) return false;

            var pass = new List<string>();
            // Rows 5..24 are all 'A' across the full 9 columns, so twenty rows of high country
            // must be crossed.
            for (int z = 0; z < 30; z++) pass.Add(z >= 5 && z < 25 ? "AAAAAAAAA" : "#########");
            Belnozo.World.Features.IWaterField high = new DrawnWater(pass.ToArray());
            // The ends are the start and goal nodes (4,0) and (4,29) scaled by 16: 4*16 = 64 and
            // 29*16 = 464.
            Vector2[] ends = { new Vector2(64f, 0f), new Vector2(64f, 464f) };
            long allowed = ShoreRoute.DryCeiling(high, ends, 0, 1);
            // With a distance of 464 this is CeilingFor(2.5*464 + 256) = CeilingFor(1416); it is
            // only printed for comparison, since passing needs just a route found within the dry
            // ceiling.
            long clear = ShoreRoute.CeilingFor(2.5f * Vector2.Distance(ends[0], ends[1]) + 256f);
            var through = ShoreRoute.Find(high, (4, 0), (4, 29), new RectI(0, 0, 8, 29), true, allowed, null, false, false);
            Console.WriteLine($"    twenty nodes of high country with no way round: allowed {allowed} against a clear road's {clear}, {(through == null ? "NO ROUTE" : $"crossed in {through.Count} nodes")}");
            if (through == null) return false;

            var teeth = new char[201];
            Array.Fill(teeth, '#');
            // Row 0 gets a '^' tooth at x = 5, 15, ..., 195 (10t + 5 for t from 0 to 19).
            for (int t = 0; t < 20; t++) teeth[10 * t + 5] = '^';
            Belnozo.World.Features.IWaterField comb = new DrawnWater(new[] { new string(teeth), new string('#', 201), new string('#', 201) });
            var stepped = new List<(int, int)>();
            // The hand-made route runs along row 0 but drops to row 1 at each tooth column,
            // stepping round every tooth.
            for (int x = 0; x <= 200; x++) stepped.Add(x % 10 == 5 ? (x, 1) : (x, 0));
            var waypoints = ShoreRoute.ToWaypoints(comb, stepped, new Vector2(0f, 0f), new Vector2(3200f, 0f), 96);
            int onTooth = 0;
            for (int w = 0; w + 1 < waypoints.Count; w++)
            {
                // Each segment is sampled about every 4 units, both ends included; a 40-unit
                // segment gives 10 steps, so 11 points. Very short segments still get their two
                // ends.
                int samples = Math.Max(1, (int)(Vector2.Distance(waypoints[w], waypoints[w + 1]) / 4f));
                for (int s = 0; s <= samples; s++)
                {
                    Vector2 at = Vector2.Lerp(waypoints[w], waypoints[w + 1], (float)s / samples);
                    if (comb.IsHigh(WaterLattice.NearestNode(at.X), WaterLattice.NearestNode(at.Y))) onTooth++;
                }
            }
            Console.WriteLine($"    a route stepped round twenty teeth, simplified to {waypoints.Count} waypoints: {onTooth} sample(s) back on a tooth");
            return onTooth == 0;
        }

        /// <summary>
        /// Both lists of faults are joined, so an empty result means both checks found nothing.
        /// </summary>
        private static List<string> PortalFaults() => PortalMountainFaults().Concat(PortalHeldFaults()).ToList();

        private static bool RampIntoBoreHolds()
        {
            // Every fault is printed, and the check passes only when there are none.
            var faults = WithDrawnLayout<List<string>>(RampIntoBoreFaults);
            foreach (string fault in faults) Console.WriteLine("    " + fault);
            return faults.Count == 0;
        }

        /// <summary>
        /// Passes only when a road goes round a short range: no bore, and under 32 columns in a row
        /// over the mountain on any one road.
        /// </summary>
        private static bool RangeWithWayRoundHolds()
        {
            var fixture = RangeFixtureFor(true);
            if (fixture is null) { Console.WriteLine("    no pair of villages on the fixture's land to put a range between"); return false; }
            var (bores, overColumns, longestOver, crosses, tollCrosses) = RangeRoad(fixture);
            Console.WriteLine($"    a range {fixture.HalfLength * 2f:0} long across the road from ({fixture.A.X},{fixture.A.Z}) to ({fixture.B.X},{fixture.B.Z}): "
                + $"the router's last look {(crosses ? "crosses it" : "does NOT cross it")}, and so does the toll alone with room to go round: {(tollCrosses ? "yes" : "no")}; {bores.Count} bore(s), {overColumns} road column(s) over the mountain line (the longest stretch {longestOver})");
            // If the router's last look goes round without being made to, the fixture can't show
            // that the routing chose to go round, so the check fails.
            if (!crosses)
            {
                Console.WriteLine("    FIXTURE: the router's last look goes round this range on its own, so the fixture tells a way round from a crossing apart for nothing");
                return false;
            }
            return bores.Count == 0 && longestOver < 32;
        }

        /// <summary>
        /// With no way round, the road must pass through exactly one bore. The bore must inspect as
        /// sound, stay lit to at least MinTorchlight, and not give mountain footing on its floor.
        /// </summary>
        private static bool RangeWithoutWayRoundHolds()
        {
            var fixture = RangeFixtureFor(false);
            if (fixture is null) { Console.WriteLine("    no pair of villages on the fixture's land to put a range between"); return false; }
            var (bores, overColumns, longestOver, _, _) = RangeRoad(fixture);
            if (bores.Count != 1)
            {
                Console.WriteLine($"    {bores.Count} bore(s) through a range with no way round - expected exactly one; {overColumns} column(s) over the mountain line");
                return false;
            }
            var (world, roads) = RangeWorld(fixture);
            var bore = bores[0];
            var report = TunnelInspection.Inspect(world, bore, roads, true);
            Vector2 middle = bore.PointAlong(bore.Length * 0.5f);
            // Feet stand one voxel above the rounded floor at the bore's midpoint, so the footing
            // test is made from inside the tunnel.
            var feet = new Vector3(middle.X, MathF.Round(bore.FloorAlong(bore.Length * 0.5f)) + 1f, middle.Y);
            bool mountainFooting = Belnozo.Core.Game.MountainFooting(Biome.Mountains, () => bore.Holds(feet));
            Console.WriteLine($"    a {bore.Length:0}-voxel bore: {report.Columns} columns, the thinnest roof {report.ThinnestRoof}, {report.Torches} torches, "
                + $"the longest dark wall {report.DarkestGap:0}, torchlight at its dimmest {report.DimmestLight}; walked in: {report.WalkIn}, back: {report.WalkOut}; {overColumns} road column(s) over the mountain line outside it; mountain footing on its floor: {mountainFooting}");
            foreach (string fault in report.Faults()) Console.WriteLine("    " + fault);
            return report.Sound && longestOver < 32 && !mountainFooting && !(report.DimmestLight < MinTorchlight);
        }

        /// <summary>Flat country at 100 with one range at 200 across it: every column within
        /// <see cref="RangeFixture.HalfWidth"/> of the range's spine.</summary>
        private sealed class RangeLand(Vector2 from, Vector2 to) : ITerrainSampler
        {
            /// <summary>
            /// The spine is one straight segment; a column whose centre lies within HalfWidth of it
            /// stands at 200 and every other column at 100.
            /// </summary>
            private readonly Vector2[] _spine = [from, to];
            /// <summary>
            /// Sea level at 92 sits below both heights, so this land has no sea.
            /// </summary>
            public int SeaLevel => 92;
            public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
            public bool IsRiver(int wx, int wz) => false;
            public int NaturalHeight(int wx, int wz) =>
                RoadSource.DistanceToLine(new Vector2(wx + 0.5f, wz + 0.5f), _spine) <= RangeFixture.HalfWidth ? 200 : 100;
            /// <summary>
            /// The threshold of 160 lies between the two heights, so High is true exactly on the
            /// range's columns.
            /// </summary>
            public bool High(Vector2 p) => NaturalHeight((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y)) > 160;
        }

        /// <summary>Two partner villages sited on flat land, and a range laid square across the
        /// straight way between them at its middle: short enough to go round, or too long for any.</summary>
        private sealed class RangeFixture
        {
            /// <summary>Half the range's thickness across the road.</summary>
            public const float HalfWidth = 40f;
            public SettlementSites Sites;
            public SettlementSite A, B;
            public RangeLand Land;
            public float HalfLength;
            private RoadSource _roads;
            /// <summary>The router over the range; one for the fixture, so its roads are laid once.</summary>
            public RoadSource Roads => _roads ??= new RoadSource(Sites, Land, WrapSeed);
        }

        /// <summary>
        /// The first village near the origin of the fixture's land with a partner out past both
        /// bubbles, and a range across their way: a quarter of their distance either side of the
        /// line with a way round, four times it without one. Null where no such pair stands.
        /// </summary>
        private static RangeFixture RangeFixtureFor(bool wayRound)
        {
            // The cells -3..3 on each axis (49 in all) are scanned in order, z outer, and the
            // first pair that fits is returned.
            var sites = new SettlementSites(WrapSeed, new PondLand());
            var partners = new List<SettlementSite>();
            for (int cz = -3; cz <= 3; cz++)
                for (int cx = -3; cx <= 3; cx++)
                {
                    if (sites.In(cx, cz) is not { } home) continue;
                    sites.NeighboursOf(home, partners);
                    foreach (var partner in partners)
                    {
                        Vector2 a = new(home.X, home.Z), b = new(partner.X, partner.Z);
                        float distance = Vector2.Distance(a, b);
                        // A pair is skipped unless its distance exceeds both villages' trunk
                        // clearances plus 64, which leaves open road between the two for the range
                        // to lie on.
                        if (distance <= RoadSource.TrunkClearance(in home) + RoadSource.TrunkClearance(in partner) + 64f) continue;
                        // Roads are built from the pair's canonical end.
                        var (first, second) = RoadSource.IsCanonicalPair(home, partner) ? (home, partner) : (partner, home);
                        Vector2 middle = (a + b) * 0.5f;
                        // This turns the way (dx, dz) a quarter turn to (-dz, dx). For a = (0,0)
                        // and b = (100,0) it gives (0,1); with a way round, half = 25 and the
                        // spine runs from (50,-25) to (50,25), and without one, half = 400.
                        Vector2 across = Vector2.Normalize(new Vector2(-(b - a).Y, (b - a).X));
                        float half = distance * (wayRound ? 0.25f : 4f);
                        return new RangeFixture
                        {
                            Sites = sites, A = first, B = second, HalfLength = half,
                            Land = new RangeLand(middle - across * half, middle + across * half),
                        };
                    }
                }
            return null;
        }

        /// <summary>
        /// The fixture's road as the router lays it: the bores on its whole roads, the road columns
        /// over the mountain line outside them and the longest stretch of those along one road; and
        /// whether the router's last look - the shore search with high country free - crosses the
        /// range, and whether the toll alone does with the whole window to go round in.
        /// </summary>
        private static (List<TunnelBore> Bores, int OverColumns, int LongestOver, bool Crosses, bool TollCrosses) RangeRoad(RangeFixture fixture)
        {
            // Every road laid between the pair is measured, and the bores of all of them are
            // gathered.
            var roads = fixture.Roads.WholeRoadsFor(fixture.A, fixture.B).ToList();
            var bores = roads.SelectMany(r => r.Bores).ToList();
            var columns = new HashSet<(int, int)>();
            int over = 0, longest = 0;
            foreach (var road in roads)
            {
                // run and walked restart for each road, so LongestOver is a stretch on one road,
                // while OverColumns is counted across all roads.
                int run = 0;
                var walked = new HashSet<(int, int)>();
                foreach (Vector2 point in WalkLine(road.Points))
                {
                    // Points inside one of the road's own bores don't count as over the mountain
                    // and break the current stretch.
                    if (road.Bores.Any(b => b.Contains(point))) { run = 0; continue; }
                    int x = (int)MathF.Floor(point.X), z = (int)MathF.Floor(point.Y);
                    if (!fixture.Land.High(point)) { run = 0; continue; }
                    // A column is counted once however many points fall in it: once over all the
                    // roads, and once in the stretch of its own road it lies on.
                    if (columns.Add((x, z))) over++;
                    if (walked.Add((x, z))) run++;
                    longest = Math.Max(longest, run);
                }
            }

            var field = new WaterLattice(fixture.Land);
            Vector2 from = new(fixture.A.X, fixture.A.Z), to = new(fixture.B.X, fixture.B.Z);
            var start = (WaterLattice.NearestNode(from.X), WaterLattice.NearestNode(from.Y));
            var goal = (WaterLattice.NearestNode(to.X), WaterLattice.NearestNode(to.Y));
            // The window holds the straight way and a range's length of room either side of it.
            int pad = (int)MathF.Ceiling(Vector2.Distance(from, to) * 0.75f / WaterLattice.Spacing);
            var rect = new RectI(Math.Min(start.Item1, goal.Item1) - pad, Math.Min(start.Item2, goal.Item2) - pad,
                Math.Max(start.Item1, goal.Item1) + pad, Math.Max(start.Item2, goal.Item2) + pad);
            // Both searches use the same dry ceiling, so they differ only in the highFree flag.
            long budget = ShoreRoute.DryCeiling(field, new[] { from, to }, 0, 1);
            bool CrossesRange(bool highFree) =>
                ShoreRoute.Find(field, start, goal, rect, true, budget, null, highFree, false) is { } nodes
                && nodes.Any(n => field.IsHigh(n.X, n.Y));
            // Crosses comes from the search with high country free, and TollCrosses from the one
            // without.
            return (bores, over, longest, CrossesRange(true), CrossesRange(false));
        }

        /// <summary>The fixture's land with its road's features built into it, and the road's own pieces.</summary>
        private static (IVoxelSource World, IReadOnlyList<RoadFeature> Roads) RangeWorld(RangeFixture fixture)
        {
            // The window is large enough to take in every feature of the road between the pair.
            var features = fixture.Roads.FeaturesFor(fixture.A, fixture.B, new RectI(-10000000, -10000000, 10000000, 10000000));
            // The world layers those features over the range land, and the road pieces are
            // returned as well for the inspection.
            return (new TunnelInspection.SyntheticWorld(fixture.Land, features), features.OfType<RoadFeature>().ToList());
        }
    }
}
