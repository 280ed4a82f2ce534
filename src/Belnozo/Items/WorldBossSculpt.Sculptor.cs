using System.Numerics;

namespace Belnozo.Items;

/// <summary>
/// Sculpts The Hollow Tempest FROM CODE, to the same standard as the shipped mobs.
///
/// A seed file alone cannot do this: a seed fixes the colour of a cell that exists,
/// it cannot grow a spike, bend a strand, or decide that a wall shadowed by a tentacle
/// should go dark while one exposed to the moon should not. Those are geometry
/// decisions, and geometry decisions are code.
///
/// It emits MobBlueprint cells and joints - the same wire format a seed compiles to.
/// </summary>
public static partial class WorldBossSculpt
{
    private readonly record struct StrandStyle(float Twist, float TwistPitch, float KnuckleEvery,
        float Swell, MobMaterial Main, MobMaterial Band, int Seed, bool Lobed);

    // A centreline; radius is carried per point so a strand thins as it tapers.
    private sealed class Strand
    {
        public readonly List<Vector3> Points = new();
        public readonly List<float> Radii = new();
        /// <summary>Arc length at each point.</summary>
        public readonly List<float> Along = new();
        public float Length => Along.Count == 0 ? 0f : Along[^1];
        /// <summary>First point farther out than <paramref name="x"/>.</summary>
        public int? CrossX(float x, bool outwardIsLess)
        {
            // Returns the first point past x in walk order, not the nearest, so a strand that
            // doubles back reports its first crossing.
            for (var i = 0; i < Points.Count; i++)
                if (outwardIsLess ? Points[i].X <= x : Points[i].X >= x) return i;
            return null;
        }

        public int IndexAt(float distance)
        {
            var best = 0;
            // Ties keep the earlier point, so a distance exactly between two points resolves to
            // the one nearer the root.
            for (var i = 0; i < Along.Count; i++)
                if (MathF.Abs(Along[i] - distance) < MathF.Abs(Along[best] - distance)) best = i;
            return best;
        }

        /// <summary>Direction of travel at a point.</summary>
        public Vector3 Tangent(int i) =>
            Vector3.Normalize(Points[Math.Min(Points.Count - 1, i + 1)]
                              - Points[Math.Max(0, i - 1)]);
    }

    private sealed partial class Sculptor
    {
        private const MobMaterial Base = MobMaterial.HairBlack;
        private const MobMaterial Ring = MobMaterial.Iron;
        private const MobMaterial Throat = MobMaterial.EyeDark;
        private const int ChestFront = 44;
        private const float LitReach = 27.5f;

        private readonly Grid _canvas = new();
        private Grid? _scratch;
        private Random _r;
        private readonly int _seed;
        private readonly List<HeadSpec> _heads;
        private readonly List<HashSet<int>> _headCells;

        /// <summary>The throats left open through the shoulder armour, as (x, y, z).</summary>
        private readonly List<(int X, int Y, int Z)> _gaps;

        private readonly MobMarkData?[] _weak = new MobMarkData?[4];

        // An entry stays null where no strand was grown.
        private readonly Strand?[] _legs = new Strand?[4];
        private readonly Strand?[] _arms = new Strand?[4];

        // The column each arm reaches for.
        private readonly int[] _armColumn = { 48, 80, 48, 80 };
        private readonly int[] _legRow = new int[4];
        private readonly bool[] _loose = new bool[128 * 128 * 64];

        public Sculptor(int seed)
        {
            _r = new Random(seed);
            _seed = seed;
            _heads = new() { };
            _headCells = new();
            _gaps = new();
        }

        private const int MoatCells = 4;

        // ---------------------------------------------------------- the canvas
        //
        // Two grids: while a scratch grid is set every call draws into it, otherwise
        // into the canvas.
        private Grid _g => _scratch ?? _canvas;

        private void Put(int x, int y, int s, MobMaterial m) => _g.Put(x, y, s, m);

        private void Box(int x0, int x1, int y0, int y1, int s0, int s1, MobMaterial m)
        {
            // Box, Carve and BoxOver clamp to 0..127 by 0..127 by 0..63, so callers may pass
            // ranges partly off the canvas.
            for (var x = Math.Max(0, x0); x <= Math.Min(127, x1); x++)
                for (var y = Math.Max(0, y0); y <= Math.Min(127, y1); y++)
                    for (var s = Math.Max(0, s0); s <= Math.Min(63, s1); s++)
                        _g.Put(x, y, s, m);
        }

        private void Carve(int x0, int x1, int y0, int y1, int s0, int s1)
        {
            for (var x = Math.Max(0, x0); x <= Math.Min(127, x1); x++)
                for (var y = Math.Max(0, y0); y <= Math.Min(127, y1); y++)
                    for (var s = Math.Max(0, s0); s <= Math.Min(63, s1); s++)
                        _g.Clear(x, y, s);
        }

        /// <summary>Like Box, but only fills cells that are still empty.</summary>
        private void BoxOver(int x0, int x1, int y0, int y1, int s0, int s1, MobMaterial m)
        {
            for (var x = Math.Max(0, x0); x <= Math.Min(127, x1); x++)
                for (var y = Math.Max(0, y0); y <= Math.Min(127, y1); y++)
                    for (var s = Math.Max(0, s0); s <= Math.Min(63, s1); s++)
                        if (!_g.Has(x, y, s))
                            _g.Put(x, y, s, m);
        }

        // ----------------------------------------------------------- primitives

        /// <summary>Solid voxels only.</summary>
        private void Ball(Vector3 p, float r, MobMaterial m)
        {
            // Radii below 0.9 are raised so even a tapered tip still sets at least the cell under
            // its centre.
            r = MathF.Max(r, 0.9f);
            // The test sums cubed axis distances, so the shape is a rounded cube rather than a
            // sphere; reach is 0.73 r³, e.g. r = 2 gives 5.84, so a cell 1.5 from centre on one
            // axis (3.375) is in and one at 1.5 on two axes (6.75) is out.
            var reachSq = r * r * r * 0.73f;
            var x0 = (int)MathF.Floor(p.X - r);
            var x1 = (int)MathF.Ceiling(p.X + r);
            var y0 = (int)MathF.Floor(p.Y - r);
            var y1 = (int)MathF.Ceiling(p.Y + r);
            var s0 = (int)MathF.Floor(p.Z - r);
            var s1 = (int)MathF.Ceiling(p.Z + r);
            for (var x = x0; x <= x1; x++)
            {
                var fx = MathF.Abs(x + 0.5f - p.X);
                for (var y = y0; y <= y1; y++)
                {
                    var fy = MathF.Abs(y + 0.5f - p.Y);
                    for (var s = s0; s <= s1; s++)
                    {
                        var fs = MathF.Abs(s + 0.5f - p.Z);
                        if (fx * fx * fx + fy * fy * fy + fs * fs * fs <= reachSq)
                            _g.Put(x, y, s, m);
                    }
                }
            }
        }

        /// <summary>A swept cone: balls along a line, <paramref name="r0"/> thick at
        /// <paramref name="from"/> and tapering to 0.3 at the tip, about half a voxel
        /// apart.</summary>
        private void Spike(Vector3 from, Vector3 direction, float length, float r0,
            MobMaterial m)
        {
            var d = Vector3.Normalize(direction);
            // At least two steps, and about two per voxel of length, so neighbouring balls overlap
            // and the cone has no gaps.
            var n = Math.Max(2, (int)MathF.Ceiling(length * 2f));
            for (var i = 0; i <= n; i++)
            {
                var t = (float)i / n;
                // The radius falls linearly from r0 at the root to 0.3 at the tip, which Ball then
                // raises to 0.9.
                Ball(from + d * length * t, r0 * (1f - t) + 0.3f * t, m);
            }
        }

        // Shortens a growth, half a voxel at a time, until its tip lies at least two
        // cells inside the canvas.
        private static float Fit(Vector3 from, Vector3 direction, float length)
        {
            direction = Vector3.Normalize(direction);
            // Stops at one voxel, so a growth that cannot fit is returned at length 1 or less
            // rather than zero; callers still get a stub.
            while (length > 1f)
            {
                var p = from + direction * length;
                if (p.X >= 2f && p.X <= 125f
                    && p.Y >= 2f && p.Y <= 125f
                    && p.Z >= 2f && p.Z <= 61f) break;
                length -= 0.5f;
            }
            return length;
        }

        // True when every step along the growth stays inside the canvas and off the guard.
        private bool SpikeClear(Vector3 from, Vector3 direction, float length)
        {
            // Without a guard, nothing is checked, not even the canvas bounds.
            if (_g.Guard == null) return true;
            direction = Vector3.Normalize(direction);
            // Steps are half a voxel, so a growth cannot jump over a guarded cell.
            for (var t = 0f; t <= length; t += 0.5f)
            {
                var p = from + direction * t;
                (int x, int y, int s) c =
                    ((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z));
                if (!Grid.In(c.x, c.y, c.s)) return false;
                if (_g.Guard[Grid.Index(c.x, c.y, c.s)]) return false;
            }
            return true;
        }

        // True when no step along the growth lands on a cell KeepClear protects.
        private bool SkyKept(Vector3 from, Vector3 direction, float length)
        {
            direction = Vector3.Normalize(direction);
            // Starts half a voxel out and runs half a voxel past the tip, so the root cell is not
            // tested and the cell just beyond the tip is.
            for (var t = 0.5f; t <= length + 0.5f; t += 0.5f)
            {
                var p = from + direction * t;
                if (KeepClear((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y),
                             (int)MathF.Floor(p.Z), thread: false)) return false;
            }
            return true;
        }

        /// <summary>A 6-connected line (no diagonal-only gaps).</summary>
        private void Line6(Vector3 a, Vector3 b, MobMaterial m)
        {
            var x = (int)MathF.Floor(a.X);
            var y = (int)MathF.Floor(a.Y);
            var s = (int)MathF.Floor(a.Z);
            var x1 = (int)MathF.Floor(b.X);
            var y1 = (int)MathF.Floor(b.Y);
            var s1 = (int)MathF.Floor(b.Z);
            Put(x, y, s, m);
            // The guard caps the walk at 600 steps so a bad endpoint cannot spin forever; each
            // step moves one axis by one cell, which is what keeps the line 6-connected.
            for (var guard = 0; (x != x1 || y != y1 || s != s1) && guard < 600; guard++)
            {
                var remaining = b - new Vector3(x + 0.5f, y + 0.5f, s + 0.5f);
                // An axis already at its target scores -1 so it is never chosen while another axis
                // still has distance left.
                var ax = x == x1 ? -1f : MathF.Abs(remaining.X);
                var ay = y == y1 ? -1f : MathF.Abs(remaining.Y);
                var az = s == s1 ? -1f : MathF.Abs(remaining.Z);
                if (ax >= ay && ax >= az) x += Math.Sign(x1 - x);
                else if (ay >= az) y += Math.Sign(y1 - y);
                else s += Math.Sign(s1 - s);
                Put(x, y, s, m);
            }
        }

        /// <summary>A box of half-extents <paramref name="half"/> centred on
        /// <paramref name="c"/> and turned by <paramref name="turn"/>; the centre cell is
        /// always set.</summary>
        private void TumbleBox(Vector3 c, Vector3 half, Quaternion turn, MobMaterial m)
        {
            var undo = Quaternion.Conjugate(turn);
            // The scan cube uses the box's half-diagonal plus one, so every cell the rotated box
            // can touch is tested whatever the turn.
            var reach = half.Length() + 1f;
            for (var x = (int)MathF.Floor(c.X - reach); x <= (int)MathF.Ceiling(c.X + reach); x++)
                for (var y = (int)MathF.Floor(c.Y - reach); y <= (int)MathF.Ceiling(c.Y + reach); y++)
                    for (var s = (int)MathF.Floor(c.Z - reach); s <= (int)MathF.Ceiling(c.Z + reach); s++)
                    {
                        var local = Vector3.Transform(new Vector3(x + 0.5f, y + 0.5f, s + 0.5f) - c, undo);
                        // The 0.15 slack lets thin boxes whose faces fall between cell centres
                        // still set cells instead of vanishing.
                        if (MathF.Abs(local.X) <= half.X + 0.15f
                            && MathF.Abs(local.Y) <= half.Y + 0.15f
                            && MathF.Abs(local.Z) <= half.Z + 0.15f)
                            Put(x, y, s, m);
                    }
            // Sets the centre cell explicitly so a box thinner than a voxel still leaves a mark.
            Put((int)MathF.Floor(c.X), (int)MathF.Floor(c.Y), (int)MathF.Floor(c.Z), m);
        }

        // ---------------------------------------------------------- space tests

        private static int R(float v) => (int)MathF.Round(v);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
        private static int FloorDiv(int a, int b) => (int)MathF.Floor((float)a / b);

        // ---------------------------------------------------------- the build

        // Each stage gets its own random stream, so changing one stage leaves the
        // others as they were.
        private void Stage(string name, int number, Action body)
        {
            // The stream depends only on the seed and the stage number, so reordering or editing
            // one stage never shifts the numbers another stage draws; 7919 spreads stage numbers
            // apart, e.g. seed 1, stage 3 gives 31 + 23757 = 23788.
            _r = new Random(_seed * 31 + number * 7919);
            body();
            Trace(name);
        }

        public MobBlueprint Build()
        {
            Stage("torso", 1, Torso);
            Stage("necks", 2, Necks);
            Stage("heads", 3, Heads);
            Stage("tentacles", 4, Tentacles);
            // Runs between tentacles and debris without a stage of its own, so it draws nothing
            // from a random stream and has no trace.
            GuardTentacles();
            Stage("blocks and thorns", 5, Debris);
            Stage("chest", 6, Chest);
            Stage("collar", 7, Collar);
            Stage("storm", 8, Storm);
            // Runs after the storm and before the seams, so whatever earlier stages laid over the
            // faces is cleared before seams and moonlight are drawn.
            ClearFaces();
            Stage("seams", 10, Seams);
            Stage("moonlight", 11, Moonlight);
            // Hollowing comes after every drawing stage, so it sees the finished surface;
            // moonlight laid before it can still be removed here, which Prune later reports as lit
            // cells lost.
            Hollow();

            var cells = Prune(out var laid, out var pruned, out var litPruned);
            // Max(1, laid) keeps an empty build from dividing by zero.
            Log($"laid {laid}, kept {cells.Count}, pruned {pruned} ({100d * pruned / Math.Max(1, laid):0.00}%)");
            if (litPruned > 0)
                Log($"WARNING: {litPruned} LIT cells were pruned - a face or vein lost light it was drawn with");

            return new MobBlueprint
            {
                Id = "hollow_tempest",
                Name = "The Hollow Tempest",
                Cells = cells,
                WeakPoints = _weak.Select(w => w ?? new MobMarkData()).ToList(),
                HealthPoints = 2000f,
                DamagePoints = 40f,
                HeightMetres = 30f,
                WalkSpeedMetres = 2f,
                ChaseSpeedMetres = 4f,
                AttackRangeMetres = 6f,
                AggroRangeMetres = 60f,
                ExperienceReward = 500,
                DropChance = 0f,
                Source = "WorldBoss/hollow_tempest/round",
                WorldBoss = new WorldBossCard(),
                Detail = 2,
                CanvasVersion = 4,
                Joints = Joints(cells)
            };
        }

        // Dev only. With BW_SCULPT_TRACE set, erodes a copy of the canvas after a stage
        // and reports how many cells the erosion removed.
        private void Trace(string stage)
        {
            // Skips while a scratch grid is active, so only canvas stages are traced.
            if (Environment.GetEnvironmentVariable("BW_SCULPT_TRACE") == null || _scratch != null) return;
            var bytes = _g.Bytes;
            var solid = new bool[bytes.Length];
            var laid = 0;
            for (var i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != 0)
                {
                    solid[i] = true;
                    laid++;
                }
            }
            // Each pass erodes along the three axes in turn, using strides 8192, 64 and 1 with
            // extents 128, 128 and 64; three passes peel up to three layers.
            for (var pass = 0; pass < 3; pass++)
            {
                solid = Erode(solid, 8192, 128);
                solid = Erode(solid, 64, 128);
                solid = Erode(solid, 1, 64);
            }
            var left = 0;
            for (var i = 0; i < solid.Length; i++)
                if (solid[i]) left++;
            Log($"trace after {stage}: {laid - left} cells hollowed");
        }
    }
}
