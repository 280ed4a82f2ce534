/*
 * Supporting types for bending river courses. A spatial grid packs course points into cells by
 * counting sort and answers capped nearest-distance and radius queries that skip a given course. A
 * neighbour view takes the smaller distance from two such grids, one required and one optional.
 * The rest are a tally of outcomes that counts each refusal reason, a rule preset, lake, bed and
 * profile data holders, and the refusal reasons that lobe checks return.
 */
using System;
using System.Collections.Generic;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    private readonly partial record struct Lobe;

    /// <summary>
    /// Plain counters and sums. Only Refused changes them here; every other field is written
    /// directly by callers.
    /// </summary>
    private sealed class WanderTally
    {
        public int Regions;
        public int Lobes;
        public int Blocked;
        public int Shrunk;
        public int Flipped;
        public int Passes;
        public int RefusedKeepOut;
        public int RefusedSea;
        public int RefusedLake;
        public int RefusedNeighbour;
        public int RefusedClimb;
        public int RefusedBank;
        public int RefusedChannel;
        public int RefusedShift;
        public double CrestSum;
        public double CrestMax;
        public double Added;
        public string? Why;

        /// <summary>
        /// Each Refusal value except None raises its own counter. None and any unlisted value
        /// change nothing.
        /// </summary>
        public void Refused(Refusal why)
        {
            switch (why)
            {
                case Refusal.KeepOut: RefusedKeepOut++; break;
                case Refusal.Sea: RefusedSea++; break;
                case Refusal.Lake: RefusedLake++; break;
                case Refusal.Neighbour: RefusedNeighbour++; break;
                case Refusal.Climb: RefusedClimb++; break;
                case Refusal.Bank: RefusedBank++; break;
                case Refusal.Channel: RefusedChannel++; break;
                case Refusal.Shift: RefusedShift++; break;
            }
        }
    }

    /// <summary>
    /// Course points bucketed into square cells, for nearest-neighbour and radius queries
    /// against the other courses.
    /// </summary>
    private sealed class WanderGrid
    {
        /// <summary>
        /// Side length of a square cell, in world units. It is fixed in the constructor and shared
        /// by every query.
        /// </summary>
        private readonly float _cell;
        /// <summary>
        /// Margin added on every side, so the grid spans halfExtent + 256 in each direction from
        /// zero.
        /// </summary>
        private const float Pad = 256f;
        private readonly float _origin;
        private readonly int _side;
        private readonly int[] _start;
        private readonly int[] _course;
        private readonly float[] _x;
        private readonly float[] _z;

        /// <summary>
        /// Expects xs, zs and courseOf to be parallel arrays holding at least count entries. Points
        /// are stored grouped by cell, and the points of cell c sit in slots _start[c] up to but
        /// not including _start[c+1].
        /// </summary>
        public WanderGrid(int halfExtent, int[] courseOf, float[] xs, float[] zs, int count, float minCell = 64f)
        {
            _origin = -halfExtent - Pad;
            // The span is split into about 1500 cells per side, but no cell is smaller than
            // minCell. With halfExtent 4096 the span is 8704, and 8704/1500 rounds up to 6, so the
            // cell size is 64. With halfExtent 100000 it is ceil(200512/1500) = 134.
            _cell = MathF.Max(minCell, MathF.Ceiling((2f * halfExtent + 2f * Pad) / 1500f));
            // The +2 adds spare columns. Column clamps anyway, so no point indexes past the grid.
            _side = (int)MathF.Ceiling((2f * halfExtent + 2f * Pad) / _cell) + 2;
            // The extra final entry is a sentinel, so _start[cell + 1] is valid for the last cell.
            _start = new int[_side * _side + 1];
            _course = new int[count];
            _x = new float[count];
            _z = new float[count];

            for (int i = 0; i < count; i++)
                _start[CellOf(xs[i], zs[i])]++;

            // Running sums turn each count into the end offset of its cell.
            int sum = 0;
            for (int c = 0; c < _side * _side; c++)
            {
                sum += _start[c];
                _start[c] = sum;
            }
            // The sentinel holds the total number of points.
            _start[_side * _side] = count;

            for (int i = 0; i < count; i++)
            {
                // Pre-decrementing walks each cell's offset back from its end to its first slot.
                // Once every point is placed, _start holds the start offsets. Points in one cell
                // end up in reverse input order.
                int slot = --_start[CellOf(xs[i], zs[i])];
                _course[slot] = courseOf[i];
                _x[slot] = xs[i];
                _z[slot] = zs[i];
            }
        }

        /// <summary>
        /// Clamping puts points and queries outside the span into the edge cells rather than
        /// failing.
        /// </summary>
        private int Column(float v) =>
            Math.Clamp((int)MathF.Floor((v - _origin) / _cell), 0, _side - 1);

        /// <summary>
        /// Cells are row-major, with z as the row.
        /// </summary>
        private int CellOf(float x, float z) => Column(z) * _side + Column(x);

        /// <summary>
        /// Returns the distance to the closest stored point whose course is not self, is below
        /// `below`, and equals `only` when only ≥ 0. If no point is strictly closer than cap, it
        /// returns cap.
        /// </summary>
        public float Nearest(int self, float px, float pz, float cap, int below = int.MaxValue, int only = -1)
        {
            // Example: cap 100 with 64-unit cells gives reach 2, so a 5×5 block of cells is
            // scanned.
            int reach = (int)MathF.Ceiling(cap / _cell);
            int cx = Column(px);
            int cz = Column(pz);
            // Starting from cap squared keeps the result at cap or less and skips points beyond
            // it.
            float best = cap * cap;
            for (int gz = Math.Max(0, cz - reach); gz <= Math.Min(_side - 1, cz + reach); gz++)
            {
                for (int gx = Math.Max(0, cx - reach); gx <= Math.Min(_side - 1, cx + reach); gx++)
                {
                    int cell = gz * _side + gx;
                    for (int k = _start[cell]; k < _start[cell + 1]; k++)
                    {
                        int course = _course[k];
                        if (course == self || course >= below) continue;
                        if (only >= 0 && course != only) continue;
                        float dx = px - _x[k];
                        float dz = pz - _z[k];
                        float d2 = dx * dx + dz * dz;
                        if (d2 < best) best = d2;
                    }
                }
            }
            return MathF.Sqrt(best);
        }

        /// <summary>
        /// Calls visit once per qualifying point, not once per course, so one course can be
        /// reported several times with different distances. Points exactly at the radius are
        /// excluded.
        /// </summary>
        public void Within(int self, float px, float pz, float radius, int below, Action<int, float> visit)
        {
            int reach = (int)MathF.Ceiling(radius / _cell);
            int cx = Column(px);
            int cz = Column(pz);
            float r2 = radius * radius;
            for (int gz = Math.Max(0, cz - reach); gz <= Math.Min(_side - 1, cz + reach); gz++)
            {
                for (int gx = Math.Max(0, cx - reach); gx <= Math.Min(_side - 1, cx + reach); gx++)
                {
                    int cell = gz * _side + gx;
                    for (int k = _start[cell]; k < _start[cell + 1]; k++)
                    {
                        int course = _course[k];
                        if (course == self || course >= below) continue;
                        float dx = px - _x[k];
                        float dz = pz - _z[k];
                        float d2 = dx * dx + dz * dz;
                        if (d2 < r2) visit(course, MathF.Sqrt(d2));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Combines a required grid with an optional second one that can be set later.
    /// </summary>
    private sealed class WanderNeighbours
    {
        public WanderNeighbours(WanderGrid original)
        {
            Original = original;
        }

        public WanderGrid Original { get; }

        public WanderGrid? Bent { get; set; }

        /// <summary>
        /// Uses the same cap for both grids and returns the smaller distance. No below or only
        /// filter is applied.
        /// </summary>
        public float Nearest(int self, float px, float pz, float cap)
        {
            float original = Original.Nearest(self, px, pz, cap);
            if (Bent != null)
                return MathF.Min(original, Bent.Nearest(self, px, pz, cap));
            return original;
        }
    }

    private readonly record struct WanderRules(float Separation, int Rise, bool StayDry)
    {
        /// <summary>
        /// A preset with separation 36, rise 8 and StayDry false.
        /// </summary>
        public static readonly WanderRules River = new(36f, 8, false);
    }

    private readonly record struct LakeBuild(LakeWater[] Lakes, ulong[] Bits, ShoreEdge[] Edges);

    private sealed class LakeCells
    {
        public int CellX0;
        public int CellZ0;
        public int CellsX;
        public int CellsZ;
        public int WetCells;
        public int LowestLeakX;
        public int LowestLeakZ;
        public long LeakEdges;
        public long LeakOutlet;
        public long LeakHangMask;
        public long LeakHangOutlet;
        public long TakenIn;
        public long CoarseCalls;
        public long BlocksRefined;
        public long RefineCalls;
        public long CoarseWouldMiss;
        public int CoarseMaxError;
        /// <summary>
        /// Starts at int.MaxValue rather than zero, unlike the other counters.
        /// </summary>
        public int LowestLeak = int.MaxValue;
        /// <summary>
        /// Empty defaults mean a new instance has no null arrays or list.
        /// </summary>
        public bool[] Wet = Array.Empty<bool>();
        public List<ShoreEdge> Edges = new();
    }

    private sealed class BedReads
    {
        public short[] Coarse = Array.Empty<short>();
        public short[] Exact = Array.Empty<short>();
        /// <summary>
        /// Keyed by a long and never replaced, since the field is readonly.
        /// </summary>
        public readonly Dictionary<long, short> Columns = new();
    }

    private sealed class LakeBedLine
    {
        public float Width;
        public float Depth;
        public BedRoute Route;
        public float[] X = Array.Empty<float>();
        public float[] Z = Array.Empty<float>();
        public float[] S = Array.Empty<float>();
    }

    private sealed class Profile
    {
        /// <summary>
        /// Count reads only X's length; the other arrays are not checked against it.
        /// </summary>
        public int Count => X.Length;
        public float[] X = Array.Empty<float>();
        public float[] Z = Array.Empty<float>();
        public float[] NormalX = Array.Empty<float>();
        public float[] NormalZ = Array.Empty<float>();
        public float[] Arc = Array.Empty<float>();
        public float[] W = Array.Empty<float>();
        public float[] Q = Array.Empty<float>();
        public float[] G = Array.Empty<float>();
        public float[] U = Array.Empty<float>();
        public float[] C = Array.Empty<float>();
        public float[] S = Array.Empty<float>();
        public float[] Dcap = Array.Empty<float>();
        public bool[] InSlot = Array.Empty<bool>();
        public List<int> Lips = new();
        /// <summary>
        /// Defaults to -1 rather than 0.
        /// </summary>
        public int Hold = -1;
    }

    private enum ChannelKind
    {
        Strait,
        Bed,
    }

    /// <summary>
    /// Returns a Refusal, which WanderTally.Refused can count.
    /// </summary>
    private delegate Refusal LobeCheck(float z0, float z1, float amplitude, int sign, float nx, float nz, float[] pins);

    private enum Refusal
    {
        /// <summary>
        /// None is the first member, so default(Refusal) is None, and Refused ignores it.
        /// </summary>
        None,
        KeepOut,
        Sea,
        Lake,
        Neighbour,
        Climb,
        Bank,
        Channel,
        Shift,
    }
}
