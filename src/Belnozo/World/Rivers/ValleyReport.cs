/*
 * Measures how the carved ground steps up or down away from river water, and prints the results to
 * the console, with an optional CSV file. Run builds the generator and the river network, then
 * picks one mode: a one-column diagnosis, a height map round a point, a per-fall reading of
 * generated chunks, or the full sweep. The sweep calls Gather, which cuts cross-sections every
 * four units along each eligible segment and fills one Bank per side through ReadBank. PrintBanks,
 * PrintWater and PrintWorst then summarise those readings. The Bank helpers treat index 0 of a
 * height array as the water surface and later indices as successive dry columns outward.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

/// <summary>Reads the heights that make a river need a step, so the ground round a river can
/// be judged instead of looked at.</summary>
///
/// <para>Walking rides anything three steps high, so a wall's own steps are never
/// judged: only the steps of the dry ground that no wall is.</para>
///
/// <para>Nothing here changes the generation. It reads a shaped seed and prints.</para>
public static class ValleyReport
{
    /// <summary>
    /// The number of dry columns past the first that a bank reading must reach. ReadBank stores
    /// Reach + 1 dry columns, so Ground and Land hold Reach + 2 entries, with the water at index 0.
    /// </summary>
    public const int Reach = 12;

    /// <summary>A column this far or nearer to a rim the water can drop from is the lip
    /// itself, held by the hard wall cap and delivered at the lip by a different law than
    /// mid-bank, so it is counted apart from mid-bank terrain rather than hidden.</summary>
    public const float LipZone = 12f;

    /// <summary>
    /// The highest outward climb, and also the deepest inward drop, that a judged mid-bank may
    /// show. At a lip, WithinBounds allows two more.
    /// </summary>
    public const int ClimbBound = 3;
    /// <summary>
    /// The most a bank's first dry column may stand above its Floor in WithinBounds. For example,
    /// Floor 121 allows a first column of up to 123.
    /// </summary>
    public const int FirstBound = 2;

    /// <summary>What makes a column's ground a wall worth building back, read off the
    /// ground: a wall stands nine up at once.</summary>
    public const int HardIncision = 9;

    public const int HardRiser = 5;

    /// <summary>A perched bank: stands within this many columns of the water, with ground of
    /// its own <see cref="PerchDepth"/> or more blocks under the water beside it.</summary>
    public const int PerchSteps = 3;

    /// <summary>
    /// ReadFallWindow uses this in three ways. A bank standing this many or more under the river
    /// water beside it is perched. Land this far under that water is left out. A fin needs a fall
    /// of at least this many toward the column behind it.
    /// </summary>
    public const int PerchDepth = 4;

    public const int DropBound = 3;

    /// <summary>
    /// Printed as the lip's step allowance in PrintBanks. The lip check in WithinBounds reaches the
    /// same value as ClimbBound + 2.
    /// </summary>
    public const int LipStepBound = 5;

    /// <summary>
    /// The four axis-aligned offsets used for the Around faces in ReadBank, the breadth-first
    /// search in ReadFallWindow and its fin pass.
    /// </summary>
    private static readonly (int, int)[] Neighbours = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    /// <summary>
    /// One side of a cross-section. It holds two parallel height profiles outward from the water,
    /// plus the flags and terms ReadBank sets at the first dry column.
    /// </summary>
    public sealed class Bank
    {
        /// <summary>
        /// World coordinates of the dry columns in reading order; index 0 is the first dry column
        /// next to the water. X0 and Z0 read that first entry.
        /// </summary>
        public readonly int[] Xs = new int[Reach + 1];
        public readonly int[] Zs = new int[Reach + 1];
        /// <summary>
        /// Ground holds carved heights from CarveOn and Land holds raw landform heights. Both put
        /// the water surface at index 0 and dry column i at index i + 1, which is why the helpers
        /// start their loops at 1 or 2.
        /// </summary>
        public readonly int[] Ground = new int[Reach + 2];
        public readonly int[] Land = new int[Reach + 2];
        public int X0 => Xs[0];
        public int Z0 => Zs[0];
        /// <summary>
        /// Set by GuardOf at the first dry column: the highest channel surface within two columns,
        /// never below the reach's own water.
        /// </summary>
        public int Guard;

        /// <summary>The river's own bed along this bank, where its channel banks are worn.</summary>
        public int Floor;

        /// <summary>
        /// Chasm is set if any read column's carve reports a chasm. Crisp is set if the bank
        /// touches another course, a sea reach or a mountain segment. Around is the largest height
        /// difference between any read column and its dry four neighbours.
        /// </summary>
        public bool Chasm;
        public bool Crisp;
        public int Around;

        /// <summary>
        /// The height of the first dry column over Floor. For example, ground 124 over Floor 121
        /// gives 3; a negative value means the column sits below the need.
        /// </summary>
        public int FirstExcess => FirstExcessOf(Ground, Floor);

        /// <summary>How far the column in front of the water stands over the channel: the step a
        /// walker arriving walking meets first.</summary>
        public static int FirstExcessOf(int[] ground, int floor) => ground[1] - floor;

        /// <summary>The tallest outward rise between an adjacent pair of dry columns past the
        /// first: the steepest stair the walker stands facing between the water and a dry step.</summary>
        public static int Climb(int[] h)
        {
            // Starts at index 2, so the water-to-first-column step is excluded. It stops at the
            // first flat or falling pair, so only the unbroken rise from the first column counts.
            // Example: 100, 102, 105, 106, 106 gives rises 3 then 1, stops at the 0, and returns
            // 3.
            int worst = 0;
            for (int i = 2; i < h.Length; i++)
            {
                int rise = h[i] - h[i - 1];
                if (rise <= 0)
                {
                    break;
                }
                worst = Math.Max(worst, rise);
            }
            return worst;
        }

        /// <summary>The deepest inward drop between an adjacent pair past the first. A wall on
        /// the riser is the column's ground, so the ground alone is the stair: the land column
        /// would count that wall again as the whole fall.</summary>
        public static int Drop(int[] ground, int[] land)
        {
            // Each pair's ground fall is reduced by the land's own fall at that pair, never by a
            // land rise. Example: ground 110 to 104 with land 108 to 105 gives 6 - 3 = 3. Rising
            // pairs give negative values, so the result stays 0 when nothing falls faster than the
            // land.
            int worst = 0;
            for (int i = 2; i < ground.Length; i++)
            {
                worst = Math.Max(worst, ground[i - 1] - ground[i] - Math.Max(0, land[i - 1] - land[i]));
            }
            return worst;
        }

        /// <summary>The larger of the step from the water to the first column and the climb
        /// above it.</summary>
        public static int Face(int[] h)
        {
            // With h[0] as the water: water 120, first column 122 and a climb of 4 above it give
            // max(2, 4) = 4.
            return Math.Max(Math.Abs(h[1] - h[0]), Climb(h));
        }

        /// <summary>
        /// True when the landform of the first three dry columns is no more than one below the
        /// water in Land[0]. Water 120 with land 119, 125, 130 passes; a 118 in any of those three
        /// fails, marking water carried above lower ground.
        /// </summary>
        public bool Valley => Math.Min(Land[1], Math.Min(Land[2], Land[3])) >= Land[0] - 1;

        /// <summary>A hard wall column: the ground already holds a wall here at its raw stand,
        /// whether a cut a worn channel stands in or a land wall under a river's bow. These are
        /// the places the old rule shaped and the new law must not shave.</summary>
        public bool Hard
        {
            get
            {
                // Hard if any of the first nine landform columns stands nine or more above the
                // water. It is also hard if the landform has a step of five or more between two
                // adjacent dry columns; Land[1..] drops the water entry, so the water-to-first
                // step cannot count there.
                for (int m = 1; m <= 9; m++)
                {
                    if (Land[m] - Land[0] >= 9)
                    {
                        return true;
                    }
                }
                return Bank.Faces(Land[1..], 5) > 0;
            }
        }

        /// <summary>The steepest step between any two adjacent columns. Walking rides anything
        /// three steps high, and that decides how the open country reads back from a river.</summary>
        public static int LargestStep(int[] h)
        {
            // Unlike Climb, this starts at index 1, so the step from the water to the first column
            // counts, and falls count as much as rises.
            int worst = 0;
            for (int i = 1; i < h.Length; i++)
            {
                worst = Math.Max(worst, Math.Abs(h[i] - h[i - 1]));
            }
            return worst;
        }

        /// <summary>How many steps stand at <paramref name="atLeast"/> or more.</summary>
        public static int Faces(int[] h, int atLeast)
        {
            // Counts adjacent pairs, the water pair included, whose absolute step reaches atLeast.
            // For example, 120, 126, 127, 133 with atLeast 5 gives 2.
            int faces = 0;
            for (int i = 1; i < h.Length; i++)
            {
                if (Math.Abs(h[i] - h[i - 1]) >= atLeast)
                {
                    faces++;
                }
            }
            return faces;
        }

        /// <summary>One way to score: only the steps past three.</summary>
        public static int Excess(int[] h)
        {
            // The sum runs over every pair, the water step included. Steps of 5 and 2 give 2 + 0 =
            // 2.
            int over = 0;
            for (int i = 1; i < h.Length; i++)
            {
                over += Math.Max(0, Math.Abs(h[i] - h[i - 1]) - 3);
            }
            return over;
        }
    }

    /// <summary>
    /// One cross-section at a point along a segment, holding both banks. Left is read along the
    /// segment's left-hand normal and Right along the opposite direction.
    /// </summary>
    public sealed class Reading
    {
        public int Segment;
        public float X, Z;
        /// <summary>
        /// The segment surface interpolated at the sample point. It becomes index 0 of each bank's
        /// height arrays.
        /// </summary>
        public int Water;
        public bool NearFall;
        /// <summary>
        /// The distance to the nearest registered fall lip. It stays infinite when the network has
        /// no falls, and Judged then treats the reading as far from any lip.
        /// </summary>
        public float LipDistance = float.PositiveInfinity;
        /// <summary>
        /// Sums the ground excess of both banks. PrintWorst ranks readings by this score.
        /// </summary>
        public int Score => Bank.Excess(Left.Ground) + Bank.Excess(Right.Ground);
        public Bank Left = new(), Right = new();
    }

    /// <summary>Cuts a reach across the water at <paramref name="cx"/>,<paramref name="cz"/> and
    /// reads both banks. Returns false when the reach ran out on either side first; that means
    /// the reach is not a river's, and the caller is told so rather than handed a ragged bank.
    /// The water's own guard: the highest worn water within two columns, which is what a new
    /// wall under a bank's inner end must not climb over.</summary>
    /// <summary><paramref name="course"/> is the river the reach is cut across. A bank whose
    /// water belongs to another river, or to the sea, is a place two flows meet. Such banks
    /// are marked crisp.</summary>
    public static bool ReadBank(TerrainGenerator generator, RiverNetwork network,
        RingsSnapshot rings, float cx, float cz, float nx, float nz, int water, int course, Bank bank)
    {
        // count is the number of dry columns stored so far. It serves as the array index and also
        // ends the loop, after Reach + 1 dry columns or 65 steps, whichever comes first.
        int count = 0;
        // Chasm, Crisp and Around are only ever raised below, so they are cleared first.
        bank.Chasm = false;
        bank.Crisp = false;
        bank.Around = 0;
        // Index 0 of both height arrays is the water surface, so every helper metric measures its
        // first step from the water.
        bank.Ground[0] = bank.Land[0] = water;
        for (int m = 0; m <= 64 && count <= Reach; m++)
        {
            // Steps one unit along the unit normal and rounds to a column. A diagonal normal can
            // therefore land on the same column for two values of m, and each visit is stored as
            // another dry column.
            int x = (int)MathF.Round(cx + (nx * m));
            int z = (int)MathF.Round(cz + (nz * m));
            WaterSample near = network.Sample(x, z);
            // Wet columns before the first dry one are the channel being crossed, so they are
            // skipped. A wet column after dry ones means the reach met other water, and the
            // reading fails.
            if (near.Clearance < 0)
            {
                if (count == 0)
                {
                    continue;
                }
                return false;
            }
            // Any lake sample ends the reading, whether or not the column is wet.
            if ((near.Flags & WaterFlags.Lake) != 0)
            {
                return false;
            }
            ColumnShape shape = generator.CarveOn(network, x, z);
            // The terms that depend on the water are taken once, at the first dry column.
            if (count == 0)
            {
                bank.Guard = GuardOf(network, x, z, water);

                // Only a worn segment passes its course; otherwise -1 is passed. Only the guard
                // output feeds Floor, and the other outputs are discarded.
                bool worn = near.Segment >= 0 && RiverNetwork.IsWorn(network.Segments[near.Segment]);
                network.CollectDryBankTerms(x, z, out _, out float guard, out float floor, out _,
                    worn ? network.Segments[near.Segment].Course : -1);
                // Floor is the largest of three values: one above Guard, the rounded guard term
                // when one exists, and the one-to-one need. A missing term becomes int.MinValue,
                // so Math.Max ignores it. Example: Guard 120, guard term 122.4 and need 119 give
                // 122.
                bank.Floor = Math.Max(Math.Max(bank.Guard + 1, guard > float.NegativeInfinity ? (int)MathF.Round(guard) : int.MinValue),
                    OneToOneNeed(network, x, z));

                // Scans a 5 by 5 block round the first dry column for wet samples of another
                // course. The outer condition stops the scan once one is found.
                for (int dz = -2; dz <= 2 && !bank.Crisp; dz++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        WaterSample w = network.Sample(x + dx, z + dz);
                        if (w.Clearance < 0 && w.Segment >= 0 && network.Segments[w.Segment].Course != course)
                        {
                            bank.Crisp = true;
                            break;
                        }
                    }
                }
            }
            // A chasm at any read column marks the whole bank.
            if (shape.Chasm)
            {
                bank.Chasm = true;
            }
            // Checked on every read column, not only the first, so a bank that runs into another
            // course farther out is also marked crisp.
            if (near.Segment >= 0)
            {
                RiverSegment segment = network.Segments[near.Segment];
                // A sea reach, a mountain stretch or another river's course is not a valley
                // running into the country, so the bank that touches it is marked crisp.
                if ((segment.Flags & (SegmentFlags.SeaReach | SegmentFlags.Mountain)) != 0
                    || segment.Course != course)
                {
                    bank.Crisp = true;
                }
            }
            bank.Xs[count] = x;
            bank.Zs[count] = z;
            // Ground takes the carved height and Land the raw landform at the same column, one
            // slot after the water.
            bank.Ground[count + 1] = shape.Height;
            bank.Land[count + 1] = generator.LandformHeight(x, z, rings);
            // Compares this column with the carved heights of its four dry neighbours. Wet
            // neighbours are skipped, so the channel edge does not count as a face.
            foreach ((int dx, int dz) in Neighbours)
            {
                if (network.Sample(x + dx, z + dz).Clearance < 0)
                {
                    continue;
                }
                bank.Around = Math.Max(bank.Around,
                    Math.Abs(generator.CarveOn(network, x + dx, z + dz).Height - shape.Height));
            }
            count++;
        }
        // True only when Reach + 1 dry columns were stored. Running out of the 65 steps first
        // returns false.
        return count > Reach;
    }

    /// <summary>The one-to-one terrace's own need at a bank column: the highest channel water
    /// within four columns, lowered by its distance past a step and a half.</summary>
    public static int OneToOneNeed(RiverNetwork network, int x, int z)
    {
        // Only wet samples flagged Channel, without Lake or SeaReach, inside the disc d2 <= 16
        // contribute. Each gives its surface + 1, lowered by how far its distance exceeds 1.5.
        // Example: surface 120 at distance 3 gives 121 - 1.5 = 119.5, floored to 119. With no
        // contributor the result is int.MinValue, which Math.Max in ReadBank ignores.
        float touch = float.NegativeInfinity;
        for (int dz = -4; dz <= 4; dz++)
        {
            for (int dx = -4; dx <= 4; dx++)
            {
                int d2 = dx * dx + dz * dz;
                if (d2 > 16)
                {
                    continue;
                }
                WaterSample w = network.Sample(x + dx, z + dz);
                if (w.Clearance >= 0 || (w.Flags & (WaterFlags.Channel | WaterFlags.Lake | WaterFlags.SeaReach)) != WaterFlags.Channel)
                {
                    continue;
                }
                touch = MathF.Max(touch, w.Surface + 1f - MathF.Max(0f, MathF.Sqrt(d2) - 1.5f));
            }
        }
        return float.IsNegativeInfinity(touch) ? int.MinValue : (int)MathF.Floor(touch);
    }

    /// <summary>
    /// Starts from the reach's own water, so the result is never below it. It rises to the
    /// truncated surface of any wet Channel sample in a 5 by 5 block that is not a sea reach; lake
    /// channels are not excluded here.
    /// </summary>
    public static int GuardOf(RiverNetwork network, int x, int z, int water)
    {
        int guard = water;
        for (int dz = -2; dz <= 2; dz++)
        {
            for (int dx = -2; dx <= 2; dx++)
            {
                WaterSample w = network.Sample(x + dx, z + dz);
                if (w.Clearance < 0 && (w.Flags & (WaterFlags.Channel | WaterFlags.SeaReach)) == WaterFlags.Channel)
                {
                    guard = Math.Max(guard, (int)w.Surface);
                }
            }
        }
        return guard;
    }

    /// <summary>
    /// Sweeps every segment in parallel and returns only readings in which both banks read fully.
    /// leftOut counts the sample points skipped as not terraced.
    /// </summary>
    public static List<Reading> Gather(TerrainGenerator generator, RiverNetwork network,
        RingsSnapshot rings, int half, out int leftOut)
    {
        var all = new System.Collections.Concurrent.ConcurrentBag<Reading>();
        int notTerraced = 0;
        Parallel.For(0, network.Segments.Length, si =>
        {
            RiverSegment seg = network.Segments[si];
            // Sea reaches, mountain segments and segments whose end surface SB is 92 or less are
            // not sampled. Segments shorter than four units are skipped below.
            if ((seg.Flags & (SegmentFlags.SeaReach | SegmentFlags.Mountain)) != 0)
            {
                return;
            }
            if (seg.SB <= 92)
            {
                return;
            }
            float length = seg.BX - seg.AX, lengthZ = seg.BZ - seg.AZ;
            float segmentLength = MathF.Sqrt((length * length) + (lengthZ * lengthZ));
            if (segmentLength < 4)
            {
                return;
            }
            // (px, pz) is the unit direction along the segment. (nx, nz) turns it a quarter turn
            // to give the left normal that ReadBank walks.
            float px = length / segmentLength, pz = lengthZ / segmentLength;
            float nx = -pz, nz = px;
            // Sample points sit at 2, 6, 10 and so on along the segment while still short of its
            // length. A 10-unit segment gives points at 2 and 6 only.
            for (float along = 2f; along < segmentLength; along += 4f)
            {
                float cx = seg.AX + (px * along), cz = seg.AZ + (pz * along);
                // Points outside the square of half-width half are skipped.
                if (Math.Abs(cx) > half || Math.Abs(cz) > half)
                {
                    continue;
                }
                int wx = (int)MathF.Round(cx), wz = (int)MathF.Round(cz);
                WaterSample water = network.Sample(wx, wz);
                // The centre column must itself be wet channel water, not lake or sea.
                if ((water.Flags & (WaterFlags.Lake | WaterFlags.SeaReach)) != 0 || water.Clearance >= 0)
                {
                    continue;
                }
                // The untouched picture across that column, before its bank is read: a column the
                // generator is not terracing is held out of the sample, and the leave-out is
                // counted so the rate of the steps is carried up with it.
                TerrainGenerator.LandformSample land = generator.LandformAt(wx, wz, rings);
                // Any coast keep or drown of 0.01 or more, or a landform below 100, marks the
                // column as not terraced. IsTerracedFall and PrintWater repeat this test.
                // Interlocked keeps the shared count correct across threads.
                if (land.CoastKeep >= 0.01f || land.Drown >= 0.01f || land.Height < 100)
                {
                    Interlocked.Increment(ref notTerraced);
                    continue;
                }
                // Water is interpolated linearly from SA to SB by the fraction along the segment.
                // For example, SA 130 and SB 120 at 6 of 10 give 124.
                Reading reading = new()
                {
                    Segment = si,
                    X = cx,
                    Z = cz,
                    Water = (int)MathF.Round(seg.SA + ((seg.SB - seg.SA) * (along / segmentLength))),
                    NearFall = (water.Flags & WaterFlags.FallNear) != 0,
                    LipDistance = NearestLip(network, cx, cz),
                };
                bool left = ReadBank(generator, network, rings, cx, cz, nx, nz, reading.Water, seg.Course, reading.Left);
                // The right bank is read only when the left one succeeded, so a failed left side
                // skips the second walk. A reading is kept only if both sides succeed.
                bool right = left && ReadBank(generator, network, rings, cx, cz, -nx, -nz, reading.Water, seg.Course, reading.Right);
                if (left && right)
                {
                    all.Add(reading);
                }
            }
        });
        leftOut = notTerraced;
        // A ConcurrentBag has no stable order. Sorting by segment, X and Z makes the output the
        // same on every run regardless of thread timing.
        return all.OrderBy(r => r.Segment).ThenBy(r => r.X).ThenBy(r => r.Z).ToList();
    }

    /// <summary>
    /// A linear scan over every fall. A fall whose offset on either axis already exceeds the best
    /// distance cannot be nearer, so its square root is skipped. Returns positive infinity when
    /// there are no falls.
    /// </summary>
    public static float NearestLip(RiverNetwork network, float x, float z)
    {
        float nearest = float.PositiveInfinity;
        foreach (var fall in network.Falls)
        {
            float dx = fall.X - x, dz = fall.Z - z;
            if (Math.Abs(dx) > nearest || Math.Abs(dz) > nearest)
            {
                continue;
            }
            nearest = MathF.Min(nearest, MathF.Sqrt((dx * dx) + (dz * dz)));
        }
        return nearest;
    }

    /// <summary>Every bank that is not a common step: cut into the land, more than
    /// <see cref="LipZone"/> short of a lip, on a course that is not crisp. This is what the
    /// valley bound holds.</summary>
    public static List<(Reading Reading, Bank Bank)> Judged(IEnumerable<Reading> readings)
        => readings.SelectMany(r => new[] { (Reading: r, Bank: r.Left), (Reading: r, Bank: r.Right) })
            .Where(p => !p.Bank.Chasm && !p.Bank.Crisp && p.Bank.Valley && p.Reading.LipDistance > LipZone)
            .ToList();

    /// <summary>Whether <paramref name="fall"/> is a TERRACED fall: its lip stands on
    /// terraced land above the coast, on a worn course; <see cref="ReadFallWindow"/> reads
    /// the ground and the water round it.</summary>
    public static bool IsTerracedFall(TerrainGenerator generator, RiverNetwork network, RingsSnapshot rings, in RiverFall fall)
    {
        // Flooring the lip coordinates picks the column that contains the lip. The terrace test is
        // the same as in Gather; after it, the lip column must sample a worn segment.
        int x = (int)MathF.Floor(fall.X), z = (int)MathF.Floor(fall.Z);
        TerrainGenerator.LandformSample land = generator.LandformAt(x, z, rings);
        if (land.CoastKeep >= 0.01f || land.Drown >= 0.01f || land.Height < 100)
        {
            return false;
        }
        WaterSample water = network.Sample(x, z);
        return water.Segment >= 0 && RiverNetwork.IsWorn(network.Segments[water.Segment]);
    }

    /// <summary>One worn segment fall's window, read from GENERATED chunks: the counts of the
    /// banks judged, perched and left out, and the worst places found.</summary>
    public sealed class FallWindow
    {
        public RiverFall Fall;
        /// <summary>
        /// RiverColumns counts the river columns in the window. Banks counts the dry columns one to
        /// three steps from them. Each bank then goes into one left-out count or Judged, except a
        /// bank with no river column within four, which is counted in Banks only. Judged banks may
        /// add to Perched or UnderUpChute, or to neither.
        /// </summary>
        public int RiverColumns, Banks, Judged, Perched, LeftOutCrisp, LeftOutReshaped, LeftOutLowLand, Fins, UnderUpChute;
        /// <summary>
        /// WorstUnder and Worst hold the deepest perched depth and its description. FirstFin and
        /// FirstReshaped keep the first example in scan order and stay empty when there is none.
        /// </summary>
        public int WorstUnder;
        public string Worst = "", FirstFin = "", FirstReshaped = "";
    }

    public static FallWindow ReadFallWindow(TerrainGenerator generator, RiverNetwork network, RingsSnapshot rings, in RiverFall fall)
    {
        FallWindow window = new() { Fall = fall };
        // cx and cz are the indices of the chunk holding the lip. The window covers the 3 by 3
        // chunks around it: 96 by 96 columns starting at (ox, oz). For example, lip x 70 gives
        // chunk 2 and ox 32, covering x 32 to 127.
        int cx = VoxelWorld.FloorDiv((int)MathF.Floor(fall.X), 32), cz = VoxelWorld.FloorDiv((int)MathF.Floor(fall.Z), 32);
        int ox = (cx - 1) * 32, oz = (cz - 1) * 32;
        int lo = int.MaxValue, hi = int.MinValue;
        // A coarse pass every four columns estimates the height range to generate. A positive
        // water surface widens the low end to 30 below that surface.
        for (int z = 0; z < 3 * 32; z += 4)
        {
            for (int x = 0; x < 3 * 32; x += 4)
            {
                int land = Math.Max(generator.LandformHeight(ox + x, oz + z, rings), network.BasinRaise(ox + x, oz + z));
                WaterSample sample = network.Sample(ox + x, oz + z);
                lo = Math.Min(lo, sample.Surface > 0 ? Math.Min(land, sample.Surface - 30) : land);
                hi = Math.Max(hi, Math.Max(land, (int)sample.Surface));
            }
        }
        // Chunk layers are 32 high. The estimate gets 40 blocks of margin each way and is clamped
        // to layers 0 to 15. For example, lo 110 gives layer FloorDiv(70, 32) = 2.
        int ylo = Math.Max(0, VoxelWorld.FloorDiv(lo - 40, 32));
        int yhi = Math.Min(15, VoxelWorld.FloorDiv(hi + 40, 32));
        Chunk[,,] chunks = new Chunk[3, 3, yhi - ylo + 1];
        for (int ix = 0; ix < 3; ix++)
        {
            for (int iz = 0; iz < 3; iz++)
            {
                for (int y = ylo; y <= yhi; y++)
                {
                    // The array is indexed [x chunk, z chunk, layer]. The loop variable iz runs
                    // along x, matching the ChunkPos built here and the dx / 32 lookup in the
                    // scan.
                    Chunk chunk = new(new ChunkPos(cx - 1 + iz, y, cz - 1 + ix));
                    // Each chunk is fully generated, so the scan below reads the finished blocks
                    // rather than the height functions.
                    generator.Generate(chunk);
                    chunks[iz, ix, y - ylo] = chunk;
                }
            }
        }
        int topY = (yhi + 1) * 32 - 1, bottomY = ylo * 32;
        const int Span = 32 * 3;
        int[] ground = new int[Span * Span], water = new int[Span * Span], kind = new int[Span * Span];

        // For a window column, finds the river columns (kind 1) in a 9 by 9 box and returns the
        // water top of the nearest one by squared distance, taking the highest among ties. Returns
        // int.MinValue when there is none. For example, two river neighbours at d2 = 1 with water
        // 120 and 118 give 120.
        int WaterBesideOf(int x, int z)
        {
            int nearest = int.MaxValue;
            int beside = int.MinValue;
            for (int dz = -4; dz <= 4; dz++)
            {
                for (int dx = -4; dx <= 4; dx++)
                {
                    int nx = x + dx, nz = z + dz;
                    if (nx < 0 || nz < 0 || nx >= Span || nz >= Span || kind[nx + (nz * Span)] != 1)
                    {
                        continue;
                    }
                    int d2 = dx * dx + dz * dz;
                    if (d2 < nearest)
                    {
                        nearest = d2;
                        beside = water[nx + (nz * Span)];
                    }
                    else if (d2 == nearest)
                    {
                        beside = Math.Max(beside, water[nx + (nz * Span)]);
                    }
                }
            }
            return beside;
        }

        for (int dz = 0; dz < Span; dz++)
        {
            for (int dx = 0; dx < Span; dx++)
            {
                int at = dx + (dz * Span);
                int top = int.MinValue;
                int waterTop = int.MinValue;
                // Scans each column from the top down. The first water block sets waterTop, the
                // first ground block sets top and ends the scan, and any other block is passed
                // over, so water beneath the ground is never reached.
                for (int y = topY; y >= bottomY; y--)
                {
                    // y never goes below bottomY, which is at least 0, so the layer index and y %
                    // 32 stay in range.
                    BlockType block = chunks[dx / 32, dz / 32, (y / 32) - ylo].Get(dx % 32, y % 32, dz % 32);
                    if (block == BlockType.Water)
                    {
                        waterTop = waterTop == int.MinValue ? y : waterTop;
                        continue;
                    }
                    if (IsGroundBlock(block))
                    {
                        top = y;
                        break;
                    }
                }
                ground[at] = top;
                water[at] = waterTop;
                WaterSample near = network.Sample(ox + dx, oz + dz);
                bool channel = near.Clearance < 0 && (near.Flags & (WaterFlags.Channel | WaterFlags.Lake | WaterFlags.SeaReach)) == WaterFlags.Channel;
                bool wet = waterTop != int.MinValue;
                // kind 0 is dry ground that the network also calls dry. kind 1 is a river column:
                // wet in the blocks, a network channel that is not lake or sea, with water above
                // 92. kind 2 is everything else, including columns with no ground block and water
                // the network does not call channel.
                kind[at] = top == int.MinValue ? 2 : !wet && near.Clearance >= 0 ? 0 : !(wet && channel && waterTop > 92) ? 2 : 1;
            }
        }
        // A breadth-first search from every river column gives each dry column its step distance
        // through dry columns only, up to 3. raisedOf carries the highest source water among the
        // shortest paths.
        int[] depth = new int[Span * Span], raisedOf = new int[Span * Span];
        Array.Fill(depth, int.MaxValue);
        Queue<int> frontier = new();
        for (int at = 0; at < Span * Span; at++)
        {
            if (kind[at] == 1)
            {
                depth[at] = 0;
                raisedOf[at] = water[at];
                frontier.Enqueue(at);
                window.RiverColumns++;
            }
        }
        while (frontier.Count > 0)
        {
            int at = frontier.Dequeue();
            // Columns at depth 3 are not expanded, so depth stays at most 3 and unreached columns
            // keep int.MaxValue.
            if (depth[at] >= 3)
            {
                continue;
            }
            int x = at % Span, z = at / Span;
            foreach ((int dx, int dz) in Neighbours)
            {
                int nx = x + dx, nz = z + dz;
                if (nx < 0 || nz < 0 || nx >= Span || nz >= Span)
                {
                    continue;
                }
                int idx = nx + (nz * Span);
                if (kind[idx] != 0)
                {
                    continue;
                }
                // A first visit sets the depth and inherits the source water. A later visit from
                // another column at the same depth raises raisedOf to the higher source. Every
                // column of one depth is dequeued before the next depth, so each shortest
                // predecessor is seen.
                if (depth[idx] == int.MaxValue)
                {
                    depth[idx] = depth[at] + 1;
                    raisedOf[idx] = raisedOf[at];
                    frontier.Enqueue(idx);
                }
                else if (depth[idx] == depth[at] + 1)
                {
                    raisedOf[idx] = Math.Max(raisedOf[idx], raisedOf[at]);
                }
            }
        }
        bool[] judge = new bool[Span * Span];
        int[] floor = new int[Span * Span];
        // The window's border rows and columns are left out, so the fin pass below can index all
        // four neighbours without a bounds check.
        for (int z = 1; z < Span - 1; z++)
        {
            for (int x = 1; x < Span - 1; x++)
            {
                int at = x + (z * Span);
                if (kind[at] != 0 || depth[at] < 1 || depth[at] > 3)
                {
                    continue;
                }
                window.Banks++;
                int wx = ox + x, wz = oz + z;
                // A column with no river column within four is counted as a bank but goes into no
                // other count.
                int beside = WaterBesideOf(x, z);
                if (beside == int.MinValue)
                {
                    continue;
                }
                WaterSample own = network.Sample(wx, wz);
                if (own.Segment < 0 || !RiverNetwork.IsWorn(network.Segments[own.Segment]))
                {
                    window.LeftOutCrisp++;
                    continue;
                }
                ColumnShape cut = generator.CarveOn(network, wx, wz);
                // A carved height that differs from the generated ground, or a carve chasm, means
                // the blocks do not match the carve. The column is counted, and the first one is
                // described with the block at the carved height and GetHeight's value.
                if (cut.Height != ground[at] || cut.Chasm)
                {
                    window.LeftOutReshaped++;
                    if (window.FirstReshaped.Length == 0)
                    {
                        int y = cut.Height;
                        string block = y < bottomY || y > topY ? "?" : chunks[x / 32, z / 32, (y / 32) - ylo].Get(x % 32, y % 32, z % 32).ToString();
                        window.FirstReshaped = $"({wx},{wz}) ground {ground[at]} where the carve named {cut.Height} ({block} there){(cut.Chasm ? " (a crevasse)" : "")}, " +
                            $"the world's own {generator.GetHeight(wx, wz)}";
                    }
                    continue;
                }
                // floor is the landform raised by any basin raise. If it is already PerchDepth or
                // more under the water beside it, the bank is left out. For example, with beside
                // 124, floor 120 is left out and floor 121 is judged.
                floor[at] = Math.Max(generator.LandformHeight(wx, wz, rings), network.BasinRaise(wx, wz));
                if (floor[at] <= beside - PerchDepth)
                {
                    window.LeftOutLowLand++;
                    continue;
                }
                judge[at] = true;
                window.Judged++;
                // under is how far the ground sits below the water beside it. A bank less than
                // PerchDepth under is not perched. It is still counted if it stands 4 or more
                // under the highest source water of its shortest paths.
                int under = beside - ground[at];
                if (under < PerchDepth)
                {
                    if (raisedOf[at] - ground[at] >= PerchSteps + 1)
                    {
                        window.UnderUpChute++;
                    }
                    continue;
                }
                // A bank is perched when under is PerchDepth or more. Only a strictly deeper bank
                // replaces the worst, so ties keep the first one found in scan order.
                window.Perched++;
                if (under > window.WorstUnder)
                {
                    window.WorstUnder = under;
                    window.Worst = $"({wx},{wz}) {depth[at]} from the water: ground {ground[at]} under river water {beside} beside it by {under} (land {floor[at]})";
                }
            }
        }
        // The fin pass looks at a judged column at depth 1 or 2 with a judged neighbour farther
        // from the water. The neighbour's ground must be PerchDepth or more lower while the land
        // falls less than 4 between them. Example: ground 128 at depth 1 behind 123 at depth 2,
        // with land 118 and 117, is a fin. The break counts each column once.
        for (int z = 1; z < Span - 1; z++)
        {
            for (int x = 1; x < Span - 1; x++)
            {
                int at = x + (z * Span);
                if (!judge[at] || depth[at] > 2)
                {
                    continue;
                }
                foreach ((int dx, int dz) in Neighbours)
                {
                    int nx = x + dx, nz = z + dz, behind = nx + (nz * Span);
                    if (!judge[behind] || depth[behind] <= depth[at] || ground[at] - ground[behind] < PerchDepth || floor[at] - floor[behind] >= PerchSteps + 1)
                    {
                        continue;
                    }
                    window.Fins++;
                    if (window.FirstFin.Length == 0)
                    {
                        window.FirstFin = $"({ox + x},{oz + z}) {depth[at]} from the water at {ground[at]}, behind it " +
                            $"({ox + nx},{oz + nz}) at {ground[behind]} (land {floor[at]} / {floor[behind]})";
                    }
                    break;
                }
            }
        }
        return window;
    }

    /// <summary>
    /// The block types the chunk scan counts as ground; water and any block not listed here are
    /// passed over.
    /// </summary>
    static bool IsGroundBlock(BlockType b) => b is
        BlockType.Stone or BlockType.Dirt or BlockType.GrassPlains or BlockType.GrassForest
        or BlockType.GrassSavanna or BlockType.GrassTundra or BlockType.Sand or BlockType.RedSand
        or BlockType.Snow or BlockType.Ice or BlockType.Gravel or BlockType.Granite or BlockType.Sandstone
        or BlockType.Clay or BlockType.Basalt or BlockType.OreAluminum or BlockType.MossStone
        or BlockType.GrassPlainsDry or BlockType.GrassForestDeep
        or BlockType.OreCopper or BlockType.OreIron or BlockType.OreSpent
        or BlockType.Mycelium or BlockType.SaltCrust;

    /// <summary>
    /// count limits the read to the falls nearest the origin; 0 reads them all. Windows are
    /// independent, so each parallel task writes only its own slot of the array.
    /// </summary>
    static void PrintPerch(TerrainGenerator generator, RiverNetwork network, RingsSnapshot rings, int half, int count)
    {
        // Opt-in verbose line: per-window left-out detail, not in the default output.
        var verbose = Environment.GetEnvironmentVariable("BW_PERCH_VERBOSE") == "1";
        // Falls are ordered by squared distance from the origin, then by X and Z, so Take(count)
        // picks the nearest ones the same way every run.
        var falls = network.Falls
            .Where(f => Math.Abs(f.X) <= half && Math.Abs(f.Z) <= half && IsTerracedFall(generator, network, rings, f))
            .OrderBy(f => (double)f.X * f.X + (double)f.Z * f.Z).ThenBy(f => f.X).ThenBy(f => f.Z)
            .ToList();
        if (count > 0)
        {
            falls = falls.Take(count).ToList();
        }
        var clock = Stopwatch.StartNew();
        var windows = new FallWindow[falls.Count];
        // Two processors are left free, but there is always at least one worker. The time printed
        // below covers this parallel read.
        Parallel.For(0, falls.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 2) },
            i => windows[i] = ReadFallWindow(generator, network, rings, falls[i]));
        Console.WriteLine();
        Console.WriteLine($"-- THE GROUND ROUND {falls.Count} TERRACED FALLS, READ IN GENERATED CHUNKS ({clock.Elapsed.TotalSeconds:0.0} s): a bank is a dry column " +
            $"within {PerchSteps} of river water; PERCHED stands {PerchDepth}+ under the river water beside it --");
        // Only windows with a perched bank or a fin are listed, unless verbose output is on.
        foreach (var w in windows.Where(w => w.Perched > 0 || w.Fins > 0 || verbose))
        {
            Console.WriteLine($"  fall at ({w.Fall.X:0},{w.Fall.Z:0}) {w.Fall.Top} -> {w.Fall.Bottom}: {w.Judged} of {w.Banks} banks judged, PERCHED {w.Perched}, fins {w.Fins}" +
                (w.Worst.Length > 0 ? "; worst " + w.Worst : "") + (w.FirstFin.Length > 0 ? "; first fin " + w.FirstFin : "") +
                (verbose ? $"; left out crisp {w.LeftOutCrisp}, re-shaped {w.LeftOutReshaped} (first {w.FirstReshaped}), land under {w.LeftOutLowLand}" : ""));
        }
        Console.WriteLine($"  windows {windows.Length}, with a perched bank {windows.Count(w => w.Perched > 0)}, with a fin {windows.Count(w => w.Fins > 0)}; " +
            $"banks {windows.Sum(w => w.Banks):N0}, judged {windows.Sum(w => w.Judged):N0}, PERCHED {windows.Sum(w => w.Perched):N0}, fins {windows.Sum(w => w.Fins):N0}, " +
            $"under the highest nearest water but not the water beside them {windows.Sum(w => w.UnderUpChute):N0} in {windows.Count(w => w.UnderUpChute > 0)} windows; " +
            $"left out: crisp {windows.Sum(w => w.LeftOutCrisp):N0}, re-shaped {windows.Sum(w => w.LeftOutReshaped):N0}, land under the water {windows.Sum(w => w.LeftOutLowLand):N0}");
        // Groups windows by fall height in steps of four, capped at 16. A 10-block fall goes into
        // 8-11 and a 19-block fall into 16+.
        Console.WriteLine("  by the fall's height: " + string.Join(", ", windows.GroupBy(w => Math.Min(16, (w.Fall.Top - w.Fall.Bottom) / 4 * 4))
            .OrderBy(g => g.Key).Select(g => $"{(g.Key == 16 ? "16+" : $"{g.Key}-{g.Key + 3}")}: {g.Count(w => w.Perched > 0)} of {g.Count()} perched")));
    }

    /// <summary>
    /// Modes are tried in order: column, then at, then perch when it is 0 or more. The full sweep
    /// runs only when none of them is chosen. PrepareRivers is waited on before the network is
    /// read.
    /// </summary>
    public static void Run(int seed, int halfExtent, int top, (int X, int Z)? at, (int X, int Z)? column, string csv, ProbeOptions options, int perch = -1)
    {
        TerrainGenerator generator = new(seed, options.Landform == ProbeLandform.Terraced ? LandformKind.Terraced : LandformKind.Legacy);
        var clock = Stopwatch.StartNew();
        generator.PrepareRivers().Wait();
        RingsSnapshot rings = WorldRings.Snapshot;
        RiverNetwork network = generator.RiversFor(rings);
        double networkMs = clock.Elapsed.TotalMilliseconds;
        // A halfExtent of 0 or less takes the lattice half extent less one spacing.
        int half = halfExtent > 0 ? halfExtent : network.Lattice.HalfExtent - network.Lattice.Spacing;
        if (column is (int cx, int cz))
        {
            PrintColumn(generator, network, rings, (cx, cz));
            return;
        }
        if (at is (int x, int z))
        {
            PrintAt(generator, network, rings, (x, z));
            return;
        }
        if (perch >= 0)
        {
            PrintPerch(generator, network, rings, half, perch);
            return;
        }
        clock.Restart();
        var readings = Gather(generator, network, rings, half, out int notTerraced);
        double sweepMs = clock.Elapsed.TotalMilliseconds;
        Console.WriteLine();
        Console.WriteLine($"=== river valleys, seed {seed}, box +/-{half:N0} voxels: {readings.Count:N0} reaches read " +
            $"({notTerraced:N0} left out as coast strip or mountain), network {networkMs:0} ms, sweep {sweepMs:0} ms ===");
        PrintBanks(readings);
        PrintWater(generator, network, rings, half);
        // PrintWorst gets only the readings with no chasm on either bank, the same filter that
        // PrintBanks applies.
        PrintWorst(network, readings.Where(r => !r.Left.Chasm && !r.Right.Chasm).ToList(), top);
        if (!string.IsNullOrEmpty(csv))
        {
            WriteCsv(csv, readings);
        }
    }

    /// <summary>
    /// Works on readings where neither bank touched a chasm, so a reading with one chasm bank drops
    /// both its banks. The chasm figure counts banks.
    /// </summary>
    static void PrintBanks(List<Reading> all)
    {
        int chasm = all.Sum(r => (r.Left.Chasm ? 1 : 0) + (r.Right.Chasm ? 1 : 0));
        var readings = all.Where(r => !r.Left.Chasm && !r.Right.Chasm).ToList();
        var banks = readings.SelectMany(r => new[] { r.Left, r.Right }).ToList();
        // Prints the mean and percentiles of a metric by indexing the sorted values. With 1,000
        // banks, p50 is index 500, p90 is index 900 and p99 is index 990. It is called only after
        // the empty check.
        void Row(string label, Func<int[], int> metric, Func<Bank, int[]> pick)
        {
            var values = banks.Select(b => metric(pick(b))).OrderBy(v => v).ToArray();
            Console.WriteLine($"  {label,-34} mean {values.Average():0.00}   p50 {values[values.Length / 2]}   p90 {values[(int)(values.Length * 0.9)]}   " +
                $"p99 {values[(int)(values.Length * 0.99)]}   max {values[^1]}");
        }
        if (banks.Count == 0)
        {
            Console.WriteLine($"  no banks");
            return;
        }
        Console.WriteLine();
        Console.WriteLine($"-- EVERY BANK within {Reach} columns of the water ({banks.Count:N0} banks; {chasm:N0} left out beside a Rimefall crevasse) --");
        Row("largest step, ground", Bank.LargestStep, b => b.Ground);
        Row("largest step, land alone", Bank.LargestStep, b => b.Land);
        Console.WriteLine($"  banks by their largest step, water included (ground | land alone):");
        foreach (int bound in new[] { 3, 4, 5, 6, 7, 8 })
        {
            int g = banks.Count(b => Bank.LargestStep(b.Ground) >= bound), l = banks.Count(b => Bank.LargestStep(b.Land) >= bound);
            Console.WriteLine($"    a step of {bound} or more   {g,8:N0} ({100.0 * g / banks.Count,6:0.00}%) | {l,8:N0} ({100.0 * l / banks.Count,6:0.00}%)");
        }
        // Faces counts the water step too, so a tall first column counts as one of the steps of
        // five.
        int twoSteps = banks.Count(b => Bank.Faces(b.Ground, 5) >= 2), threeSteps = banks.Count(b => Bank.Faces(b.Ground, 5) >= 3);
        int bothBanks = readings.Count(r => Bank.LargestStep(r.Left.Ground) >= 5 && Bank.LargestStep(r.Right.Ground) >= 5);
        Console.WriteLine($"    two or more steps of {5}+     {twoSteps,8:N0} ({100.0 * twoSteps / banks.Count,6:0.00}%);  three or more {threeSteps:N0} ({100.0 * threeSteps / banks.Count:0.00}%);  " +
            $"a step of 5+ on BOTH banks of a reach {bothBanks:N0} of {readings.Count:N0} ({100.0 * bothBanks / readings.Count:0.00}%)");
        // Ground[1] - Ground[0] is how far the first dry column stands over the water.
        int valleyStep = banks.Count(b => b.Ground[1] - b.Ground[0] >= 5);
        int wallStep = banks.Count(b => b.Ground[1] - b.Ground[0] >= 8);
        Console.WriteLine($"    banks that stand 5+ over the water at the first dry column {valleyStep:N0} ({100.0 * valleyStep / banks.Count:0.00}%), 8+ {wallStep:N0} ({100.0 * wallStep / banks.Count:0.00}%)");
        var pairs = readings.SelectMany(r => new[] { (Reading: r, Bank: r.Left), (Reading: r, Bank: r.Right) }).ToList();
        var judged = Judged(readings);
        Console.WriteLine();
        // The header counts the pairs that are not valley, the valley pairs within LipZone of a
        // lip, and the hard banks among those judged.
        Console.WriteLine($"-- THE BANKS THE VALLEY CHECK JUDGES (cut into the land, {LipZone:0}+ from a lip): {judged.Count:N0} of {pairs.Count:N0}; {pairs.Count(p => !p.Bank.Valley):N0} carry water over lower ground, {pairs.Count(p => p.Bank.Valley && p.Reading.LipDistance <= LipZone):N0} stand at a lip; {judged.Count(p => p.Bank.Hard):N0} are HARD (the old wall rule's places) --");
        if (judged.Count > 0)
        {
            var faces = judged.Select(p => Bank.Face(p.Bank.Ground)).OrderBy(v => v).ToArray();
            var first = judged.Select(p => p.Bank.FirstExcess).OrderBy(v => v).ToArray();
            var climbs = judged.Select(p => Bank.Climb(p.Bank.Ground)).OrderBy(v => v).ToArray();
            var around = judged.Select(p => p.Bank.Around).OrderBy(v => v).ToArray();
            Console.WriteLine($"  bank face (water to first level ground)  mean {faces.Average():0.00}  p50 {faces[faces.Length / 2]}  p99 {faces[(int)(faces.Length * 0.99)]}  p999 {faces[(int)(faces.Length * 0.999)]}  max {faces[^1]}");
            Console.WriteLine($"  first column over its water's need       mean {first.Average():0.00}  p50 {first[first.Length / 2]}  p99 {first[(int)(first.Length * 0.99)]}  max {first[^1]}   [bound {FirstBound}]");
            Console.WriteLine($"  climb above the first column             mean {climbs.Average():0.00}  p50 {climbs[climbs.Length / 2]}  p99 {climbs[(int)(climbs.Length * 0.99)]}  max {climbs[^1]}   [bound {ClimbBound}]");
            Console.WriteLine($"  any face of a walk column, any direction mean {around.Average():0.00}  p50 {around[around.Length / 2]}  p99 {around[(int)(around.Length * 0.99)]}  max {around[^1]}   (terrace risers beyond the bank included)");
            Console.WriteLine($"  a face of N or more, as a share of judged banks:   N   bank face        first column     climb            any direction");
            foreach (int bound in new[] { 2, 3, 4, 5, 6, 7, 8, Reach })
            {
                Console.WriteLine($"                                                     {bound,2}   {Share(faces, bound)}   {Share(first, bound)}   {Share(climbs, bound)}   {Share(around, bound)}");
            }
            // Counts judged banks that fail FirstBound or ClimbBound. The drop is counted
            // separately below and is joined with the other two in WithinBounds.
            int over = judged.Count(p => p.Bank.FirstExcess > FirstBound || Bank.Climb(p.Bank.Ground) > ClimbBound);
            Console.WriteLine($"  OVER THE BOUNDS (first column > {FirstBound} or climb > {ClimbBound}): {over:N0} of {judged.Count:N0}");
            var drops = judged.Select(p => Bank.Drop(p.Bank.Ground, p.Bank.Land)).OrderBy(v => v).ToArray();
            Console.WriteLine($"  drop past the first column, less the land's  mean {drops.Average():0.00}  p50 {drops[drops.Length / 2]}  p99 {drops[(int)(drops.Length * 0.99)]}  " +
                $"p999 {drops[(int)(drops.Length * 0.999)]}  max {drops[^1]}   [bound {ClimbBound}]; {drops.Count(v => v > ClimbBound):N0} over it");
            Console.WriteLine($"  OVER ANY OF THE THREE BOUNDS: {judged.Count(p => !WithinBounds(p.Bank)):N0} of {judged.Count:N0}");
        }
        // The same again, on the banks at a lip. A place whose water stands over lower
        // ground is not measured here: its banks have no rim of their own above the channel.
        var lips = LipBanks(readings);
        if (lips.Count > 0)
        {
            // At a lip, the banks are checked against the mid-bank bounds and again with atLip,
            // which lets the climb and the drop reach ClimbBound + 2.
            int Over(Func<Bank, int> metric, int bound) => lips.Count(p => metric(p.Bank) > bound);
            Console.WriteLine($"  AT A LIP ({lips.Count:N0} banks within {LipZone:0} of one): first column over {FirstBound} {Over(b => b.FirstExcess, FirstBound):N0} " +
                $"(max {lips.Max(p => p.Bank.FirstExcess)}), climb over {ClimbBound} {Over(b => Bank.Climb(b.Ground), ClimbBound):N0} (max {lips.Max(p => Bank.Climb(p.Bank.Ground))}), " +
                $"drop over {ClimbBound} {Over(b => Bank.Drop(b.Ground, b.Land), ClimbBound):N0} (max {lips.Max(p => Bank.Drop(p.Bank.Ground, p.Bank.Land))}); " +
                $"over the valley's bounds {lips.Count(p => !WithinBounds(p.Bank)):N0}, over a lip's (steps of {LipStepBound}) {lips.Count(p => !WithinBounds(p.Bank, true)):N0}");
        }
    }

    /// <summary>A mid-bank place's bounds: the first column within <see cref="FirstBound"/> of
    /// its water's need, a climb of at most <see cref="ClimbBound"/>, and the same for the drop;
    /// a place on a lip may take steps of five.</summary>
    public static bool WithinBounds(Bank bank, bool atLip = false)
        => WithinBounds(bank.Ground, bank.Land, bank.Floor, atLip);

    /// <summary>
    /// Example: Floor 121, ground 120, 123, 127, 127 and flat land give a first excess of 2, a
    /// climb of 4 and a drop of 0. That fails mid-bank but passes at a lip.
    /// </summary>
    public static bool WithinBounds(int[] ground, int[] land, int floor, bool atLip)
        => Bank.FirstExcessOf(ground, floor) <= FirstBound
        && Bank.Climb(ground) <= (atLip ? ClimbBound + 2 : ClimbBound)
        && Bank.Drop(ground, land) <= (atLip ? ClimbBound + 2 : ClimbBound);

    /// <summary>
    /// The same filter as Judged with the lip test reversed, so the two split the valley banks that
    /// are neither chasm nor crisp.
    /// </summary>
    public static List<(Reading Reading, Bank Bank)> LipBanks(IEnumerable<Reading> readings)
        => readings.SelectMany(r => new[] { (Reading: r, Bank: r.Left), (Reading: r, Bank: r.Right) })
            .Where(p => !p.Bank.Chasm && !p.Bank.Crisp && p.Bank.Valley && p.Reading.LipDistance <= LipZone)
            .ToList();

    static void PrintWater(TerrainGenerator generator, RiverNetwork network, RingsSnapshot rings, int half)
    {
        Console.WriteLine();
        Console.WriteLine($"-- THE WATER'S OWN STEPS --");
        int courses = 0, gentle = 0, steep = 0;
        var byCourse = new Dictionary<int, List<int>>();
        for (int i = 0; i < network.Segments.Length; i++)
        {
            RiverSegment seg = network.Segments[i];
            // Only the segment's start point is tested against the box.
            if ((seg.Flags & SegmentFlags.SeaReach) != 0 || seg.SB <= 92)
            {
                continue;
            }
            if (Math.Abs(seg.AX) > half || Math.Abs(seg.AZ) > half)
            {
                continue;
            }
            float dx = seg.BX - seg.AX, dz = seg.BZ - seg.AZ;
            float length = MathF.Sqrt((dx * dx) + (dz * dz));
            if (length < 4)
            {
                continue;
            }
            courses++;
            // slope is the surface fall per unit of length; 1 in 4 is 0.25. Every steep segment is
            // also counted as gentle.
            float slope = (seg.SA - seg.SB) / length;
            if (slope >= 0.25f)
            {
                gentle++;
            }
            if (slope >= 0.5f)
            {
                steep++;
            }
            // Segment indices are grouped by course in index order. The walk below joins them in
            // that order into one surface profile per course.
            if (!byCourse.TryGetValue(seg.Course, out var joints))
            {
                byCourse[seg.Course] = joints = [];
            }
            joints.Add(i);
        }
        Console.WriteLine($"  {courses:N0} segments: a slope of 1 in 4 or steeper {gentle:N0} ({100.0 * gentle / Math.Max(1, courses):0.00}%), 1 in 2 or steeper {steep:N0} ({100.0 * steep / Math.Max(1, courses):0.00}%)");
        int inBox = network.Falls.Count(f => Math.Abs(f.X) <= half && Math.Abs(f.Z) <= half);
        // Heights are grouped in threes; for example, a 7-block fall goes into 6-8.
        Console.WriteLine($"  {inBox:N0} registered falls in the box; heights: " + string.Join(", ",
            network.Falls.Where(f => Math.Abs(f.X) <= half && Math.Abs(f.Z) <= half).GroupBy(f => ((f.Top - f.Bottom) / 3) * 3)
                .OrderBy(g => g.Key).Select(g => $"{g.Key}-{g.Key + 2}: {g.Count()}")));
        var inTerrace = new List<RiverFall>();
        // Tallest falls come first. A fall is dropped if it is outside the box, fails the landform
        // test, or sits at the start of a same-course sea or mountain segment flagged FallAtStart.
        // The list stops at eight.
        foreach (RiverFall fall in network.Falls.OrderByDescending(f => f.Top - f.Bottom).ThenBy(f => f.X).ThenBy(f => f.Z))
        {
            if (Math.Abs(fall.X) > half || Math.Abs(fall.Z) > half)
            {
                continue;
            }
            TerrainGenerator.LandformSample land = generator.LandformAt((int)fall.X, (int)fall.Z, rings);
            if (land.CoastKeep >= 0.01f || land.Drown >= 0.01f || land.Height < 100)
            {
                continue;
            }
            if (network.Segments.Any(s => s.Course == fall.Course && (s.Flags & SegmentFlags.FallAtStart) != 0
                && MathF.Abs(s.AX - fall.X) < 0.01f && MathF.Abs(s.AZ - fall.Z) < 0.01f && (s.Flags & (SegmentFlags.SeaReach | SegmentFlags.Mountain)) != 0))
            {
                continue;
            }
            inTerrace.Add(fall);
            if (inTerrace.Count == 8)
            {
                break;
            }
        }
        Console.WriteLine("  the tallest falls in terraced country: " + string.Join("; ", inTerrace.Select(f => $"({f.X:0}, {f.Z:0}) {f.Top - f.Bottom}")));
        long totalColumns = 0, descending = 0;
        var drops = new int[12];
        var stairs = new List<(int Count, int Rise, float X, float Z)>();
        int most = 0;
        (float X, float Z) stairsAt = default;
        foreach ((int _, List<int> joints) in byCourse)
        {
            var surface = new List<int>();
            var places = new List<(float X, float Z)>();
            foreach (int j in joints)
            {
                RiverSegment seg = network.Segments[j];
                float dx = seg.BX - seg.AX, dz = seg.BZ - seg.AZ;
                float length = MathF.Sqrt((dx * dx) + (dz * dz));
                // Walks each segment in unit steps and records the truncated surface wherever the
                // sample carries the Channel flag, whatever its clearance.
                for (float step = 0f; step < length; step++)
                {
                    float px = seg.AX + (dx * step / length), pz = seg.AZ + (dz * step / length);
                    WaterSample water = network.Sample((int)MathF.Round(px), (int)MathF.Round(pz));
                    if ((water.Flags & WaterFlags.Channel) != 0)
                    {
                        surface.Add((int)water.Surface);
                        places.Add((px, pz));
                    }
                }
            }
            // Pairs across segment joins count too, since each course's profile is one list.
            for (int i = 1; i < surface.Count; i++)
            {
                totalColumns++;
                if (surface[i] < surface[i - 1])
                {
                    descending++;
                }
            }
            // Windows of 16 pairs are taken every 4 entries. rise is the surface fall from first
            // to last entry, and withFirst counts the pairs that step down. Example: a profile
            // falling one at every fourth column gives 4 drops and a rise of 4.
            for (int end = 16; end < surface.Count; end += 4)
            {
                int rise = surface[end - 16] - surface[end];
                int withFirst = 0;
                for (int i = end - 15; i <= end; i++)
                {
                    if (surface[i] < surface[i - 1])
                    {
                        withFirst++;
                    }
                }
                // The histogram is capped at 11, printed as 11+.
                drops[Math.Min(11, withFirst)]++;
                if (withFirst > most)
                {
                    most = withFirst;
                    stairsAt = places[end];
                }
                // A window with four or more drops is listed only if it is more than LipZone from
                // every fall and its landform is not coast, not drowned, and less than 0.3
                // mountain. Unlike Gather, there is no height test here.
                if (withFirst >= 4 && NearestLip(network, places[end].X, places[end].Z) > LipZone)
                {
                    TerrainGenerator.LandformSample land = generator.LandformAt((int)MathF.Round(places[end].X), (int)MathF.Round(places[end].Z), rings);
                    // The same stretch as the mid-bank sample: a column that is not terraced, or a
                    // mountain's own terrace over the water, is not an anomaly of the valley.
                    if (land.CoastKeep < 0.01f && land.MountainMask < 0.3f && land.Drown < 0.01f)
                    {
                        stairs.Add((withFirst, rise, places[end].X, places[end].Z));
                    }
                }
            }
        }
        Console.WriteLine($"  {totalColumns:N0} channel columns walked; the water drops between {descending:N0} of them ({100.0 * descending / Math.Max(1L, totalColumns):0.00}%)");
        Console.WriteLine("  separate drops in a 16-column window: " + string.Join(", ", drops.Select((n, i) => $"{(i == 11 ? "11+" : i.ToString())}: {n:N0}")));
        Console.WriteLine($"  the most drops in any 16 columns: {most} at ({stairsAt.X:0}, {stairsAt.Z:0})");
        var windows = new List<(int Count, int Rise, float X, float Z)>();
        // Greedy spacing: windows are taken most drops first, then largest rise. A window is kept
        // only if it lies 96 or more from every window already kept.
        foreach (var s in stairs.OrderByDescending(s => s.Count).ThenByDescending(s => s.Rise).ThenBy(s => s.X).ThenBy(s => s.Z))
        {
            if (!windows.Any(p => (p.X - s.X) * (p.X - s.X) + (p.Z - s.Z) * (p.Z - s.Z) < 96f * 96f))
            {
                windows.Add(s);
            }
        }
        Console.WriteLine($"  in terraced country, away from a fall's chute: {stairs.Count:N0} windows of 16 columns with 4+ separate drops " +
            $"({windows.Count:N0} places 96+ apart); the worst:");
        foreach (var s in windows.Take(8))
        {
            Console.WriteLine($"      ({s.X:0}, {s.Z:0}): {s.Count} drops, the water falls {s.Rise} in 16 columns");
        }
    }

    /// <summary>
    /// Uses the same greedy 96 spacing, ordered by score, and stops at top places; a top of 0 or
    /// less prints none. Each bank prints Ground then Land, with the water first.
    /// </summary>
    static void PrintWorst(RiverNetwork network, List<Reading> readings, int top)
    {
        Console.WriteLine();
        Console.WriteLine($"-- THE WORST REACHES (score = steps past 3 voxels over both banks; spaced 96 apart; the first number of a bank is the water) --");
        var worst = new List<Reading>();
        foreach (Reading reading in readings.OrderByDescending(r => r.Score).ThenBy(r => r.X).ThenBy(r => r.Z))
        {
            if (worst.Count >= top)
            {
                break;
            }
            if (!worst.Any(p => (p.X - reading.X) * (p.X - reading.X) + (p.Z - reading.Z) * (p.Z - reading.Z) < 96f * 96f))
            {
                worst.Add(reading);
            }
        }
        foreach (Reading reading in worst)
        {
            RiverSegment seg = network.Segments[reading.Segment];
            Console.WriteLine($"  ({reading.X:0}, {reading.Z:0}) water {reading.Water}, course {seg.Course}, width {seg.Width * 2}, depth {seg.Depth}" +
                (reading.NearFall ? ", near a fall" : "") + $": score {reading.Score}");
            Console.WriteLine($"      left  ground " + string.Join(' ', reading.Left.Ground) + "   land " + string.Join(' ', reading.Left.Land));
            Console.WriteLine($"      right ground " + string.Join(' ', reading.Right.Ground) + "   land " + string.Join(' ', reading.Right.Land));
        }
    }

    /// <summary>
    /// Diagnoses one column: its landform, water sample, bank terms and carve. It then lists every
    /// segment whose edge lies less than Reach * 4 = 48 from the column, and every fall within 140
    /// on both axes.
    /// </summary>
    static void PrintColumn(TerrainGenerator generator, RiverNetwork network, RingsSnapshot rings, (int X, int Z) point)
    {
        int land = generator.LandformHeight(point.X, point.Z, rings);
        WaterSample water = network.Sample(point.X, point.Z);
        bool worn = water.Segment >= 0 && RiverNetwork.IsWorn(network.Segments[water.Segment]);
        network.CollectDryBankTerms(point.X, point.Z, out float cone, out float guard, out float floor, out bool hasCone,
            worn ? network.Segments[water.Segment].Course : -1);
        float stair = network.LipStairAt(point.X, point.Z);
        ColumnShape shape = generator.CarveOn(network, point.X, point.Z);
        Console.WriteLine($"column ({point.X}, {point.Z}): landform {land}, basin raise {network.BasinRaise(point.X, point.Z)}, water {(water.Clearance < 0 ? "yes" : "no")} " +
            $"(clearance {water.Clearance:0.0}, surface {water.Surface}, flags {water.Flags}, segment {water.Segment}, {(worn ? "worn" : "crisp")})");
        Console.WriteLine($"  bank: cone {(hasCone ? cone.ToString("0.0") : "none")}, guard {(guard > float.NegativeInfinity ? guard.ToString("0.0") : "none")}, " +
            $"worn floor {(floor > float.NegativeInfinity ? floor.ToString("0.0") : "none")}{(worn ? "" : " (not read: crisp)")}, " +
            $"lip stair {(stair > float.NegativeInfinity ? stair.ToString("0.0") : "none")}{(worn ? " (not read: worn)" : "")}; carved ground {shape.Height}");
        int withinReach = 0;
        for (int i = 0; i < network.Segments.Length; i++)
        {
            RiverSegment seg = network.Segments[i];
            float dx = seg.BX - seg.AX, dz = seg.BZ - seg.AZ;
            float lengthSquared = (dx * dx) + (dz * dz);
            // t projects the point onto the segment, clamped to its ends. e measures from the
            // channel edge: the distance less the half-width. Example: segment (0,0) to (10,0),
            // point (4,3) and width 2 give t 0.4, distance 3 and e 1.
            float t = lengthSquared < 0.000001f ? 0f : Math.Clamp((((point.X - seg.AX) * dx) + ((point.Z - seg.AZ) * dz)) / lengthSquared, 0f, 1f);
            float px = seg.AX + (dx * t) - point.X, pz = seg.AZ + (dz * t) - point.Z;
            float e = MathF.Sqrt(px * px + pz * pz) - seg.Width;
            if (e >= Reach * 4)
            {
                continue;
            }
            withinReach++;
            float surface = seg.SA + ((seg.SB - seg.SA) * t);
            // The cone printed is surface + 1 plus the network's worn or crisp wall term at e.
            Console.WriteLine($"    segment {i}: course {seg.Course}, e {e:0.0}, t {t:0.00}, water {seg.SA}->{seg.SB} (here {surface:0.0}), width {seg.Width * 2}, depth {seg.Depth}, flags {seg.Flags}, {(RiverNetwork.IsWorn(seg) ? "worn" : "crisp")} cone {surface + 1f + (RiverNetwork.IsWorn(seg) ? RiverNetwork.WornWall(e) : RiverNetwork.Wall(e)):0.0}");
        }
        foreach (RiverFall fall in network.Falls)
        {
            if (Math.Abs(fall.X - point.X) < 140f && Math.Abs(fall.Z - point.Z) < 140f)
            {
                Console.WriteLine($"    fall: course {fall.Course} lip ({fall.X:0.0}, {fall.Z:0.0}) {fall.Top} -> {fall.Bottom}");
            }
        }
        if (withinReach == 0)
        {
            Console.WriteLine("    no segment within the bank reach");
        }
    }

    /// <summary>
    /// Finds the segment nearest the point by squared distance to its clamped projection, then
    /// prints a 49 by 49 grid centred on the point.
    /// </summary>
    static void PrintAt(TerrainGenerator generator, RiverNetwork network, RingsSnapshot rings, (int X, int Z) point)
    {
        int nearest = -1;
        float nearestDistance = float.MaxValue;
        for (int i = 0; i < network.Segments.Length; i++)
        {
            RiverSegment seg = network.Segments[i];
            float dx0 = seg.BX - seg.AX, dz0 = seg.BZ - seg.AZ;
            float length = dx0 * dx0 + dz0 * dz0;
            float t = length < 0.001f ? 0f : Math.Clamp(((point.X - seg.AX) * dx0 + (point.Z - seg.AZ) * dz0) / length, 0f, 1f);
            float dx = seg.AX + (dx0 * t) - point.X, dz = seg.AZ + (dz0 * t) - point.Z;
            float d = dx * dx + dz * dz;
            if (d < nearestDistance)
            {
                nearestDistance = d;
                nearest = i;
            }
        }
        if (nearest < 0)
        {
            Console.WriteLine("no segment");
            return;
        }
        RiverSegment s = network.Segments[nearest];
        Console.WriteLine($"nearest segment {nearest}: ({s.AX:0.0},{s.AZ:0.0}) -> ({s.BX:0.0},{s.BZ:0.0}) water {s.SA} -> {s.SB}, half-width {s.Width}, depth {s.Depth}, course {s.Course}, flags {s.Flags}, {MathF.Sqrt(nearestDistance):0.0} away");
        const int Span = 24;
        Console.WriteLine($"ground (NaturalHeight, last two digits; ~ = the water's surface where wet), x {point.X - Span}..{point.X + Span} across, z {point.Z - Span}..{point.Z + Span} down:");
        for (int z = point.Z - Span; z <= point.Z + Span; z++)
        {
            var line = new StringBuilder($"{z,7} ");
            for (int x = point.X - Span; x <= point.X + Span; x++)
            {
                WaterSample w = network.Sample(x, z);
                // Each cell shows two digits mod 100: the water surface followed by ~ where wet,
                // or NaturalHeight followed by a space where dry.
                line.Append(w.Clearance < 0 ? $"{w.Surface % 100,2}~" : $"{generator.NaturalHeight(x, z) % 100,2} ");
            }
            Console.WriteLine(line);
        }
    }

    /// <summary>
    /// Writes one row per bank, two per reading. The invariant culture keeps decimals as points,
    /// and the lip distance is capped at 9999 so infinity prints as a number. Ground and land are
    /// space-joined inside one field each.
    /// </summary>
    static void WriteCsv(string path, List<Reading> readings)
    {
        using StreamWriter csv = new(path);
        csv.WriteLine("segment,x,z,water,nearFall,side,chasm,valley,hard,lip,guard,ground(water then 13 columns),land(water then 13 columns),firstColumn,crisp,floor,firstExcess,climb,drop");
        foreach (Reading reading in readings)
        {
            foreach ((string side, Bank bank) in new[] { ("L", reading.Left), ("R", reading.Right) })
            {
                csv.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{reading.Segment},{reading.X:0.0},{reading.Z:0.0},{reading.Water},{(reading.NearFall ? 1 : 0)},{side},{(bank.Chasm ? 1 : 0)},{(bank.Valley ? 1 : 0)},{(bank.Hard ? 1 : 0)},{Math.Min(9999f, reading.LipDistance):0},{bank.Guard},{string.Join(' ', bank.Ground)},{string.Join(' ', bank.Land)},{bank.X0}:{bank.Z0},{(bank.Crisp ? 1 : 0)},{bank.Floor},{bank.FirstExcess},{Bank.Climb(bank.Ground)},{Bank.Drop(bank.Ground, bank.Land)}"));
            }
        }
        Console.WriteLine($"wrote {path}");
    }

    /// <summary>
    /// The percentage uses the full array length as denominator; the count scans the whole array.
    /// </summary>
    static string Share(int[] sorted, int bound)
    {
        int faces = sorted.Count(v => v >= bound);
        return $"{faces,8:N0} ({100.0 * faces / sorted.Length,7:0.000}%)";
    }
}
