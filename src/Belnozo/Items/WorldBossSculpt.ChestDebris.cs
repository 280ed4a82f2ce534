/*
 * Adds detail to the boss model: armour slabs, crest ridges and spikes around each head, tufts
 * under the jaw, spikes down the back, the chest recess with its jewel, rings, bars, weak-point
 * mark and crystal vein fan, and a collar of pillars. Most random choices come from _r, but the
 * vein fan uses its own Random seeded from _seed, so it repeats for the same seed. KeepClear
 * defines the cells that must stay empty, and Slab and Fits drop a whole shape if any of its cells
 * breaks that rule. Loose groups are built between BeginGroup and EndGroup and are kept only if
 * Fits accepts them; kept cells are flagged in _loose, which Anchor later checks.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;

namespace Belnozo.Items;

public static partial class WorldBossSculpt
{
    private sealed partial class Sculptor
    {
        /// <summary>
        /// True when a cell must stay empty. That covers the padded box around each head (lifted by
        /// LiftAt and limited in depth to PlateAt minus 2), the chest block, the area under each
        /// gap top, two low corners past row 94, and any moat Moat reports. With thread set, a moat
        /// cell only counts when s is deeper than the head's plate minus 10.
        /// </summary>
        private bool KeepClear(int x, int y, int s, bool thread = false)
        {
            foreach (HeadSpec h in _heads)
            {
                if (x < h.X0 - 4 || x > h.X1 + 4) continue;
                int off = h.LiftAt(Math.Clamp(x, h.X0, h.X1));
                if (y < h.Y0 - 6 + off || y > h.Y1 + 4 + off) continue;
                if (s < h.PlateAt(x) - 2) continue;
                return true;
            }
            if (x >= 48 && x <= 80 && y >= 42 && y <= 80 && s >= 38) return true;
            foreach (var (g0, g1, top) in _gaps)
                if (x >= g0 && x <= g1 && y >= top) return true;
            if (y >= 94)
            {
                if ((x >= 58 && s <= 30) || (x >= 84 && s <= 50)) return true;
            }
            // Moat gives a head index or a negative value; a negative value skips the moat rule.
            int m = Moat(x, y, s);
            if (m >= 0 && (!thread || s > _heads[m].PlateAt(x) - 10)) return true;
            return false;
        }

        /// <summary>
        /// Samples with replacement, so the same surface cell can be picked twice. An empty source
        /// gives an empty list, whatever count is.
        /// </summary>
        private List<Surf> Take(List<Surf> from, int count)
        {
            var outp = new List<Surf>();
            if (from.Count == 0) return outp;
            for (int i = 0; i < count; i++) outp.Add(from[_r.Next(from.Count)]);
            return outp;
        }

        /// <summary>
        /// Each axis is uniform in [-amount, amount), so Jitter(0.45f) moves each component by less
        /// than 0.45.
        /// </summary>
        private Vector3 Jitter(float amount) => new(((float)_r.NextDouble() - 0.5f) * 2f * amount, ((float)_r.NextDouble() - 0.5f) * 2f * amount, ((float)_r.NextDouble() - 0.5f) * 2f * amount);

        private static Vector3 Centre3(Surf c) => new(c.X + 0.5f, c.Y + 0.5f, c.S + 0.5f);

        private void Debris()
        {
            for (int headIndex = 0; headIndex < _heads.Count; headIndex++)
            {
                HeadSpec h = _heads[headIndex];
                // The field box is widened by the lift and forward offsets at the two ends of the
                // head. Only X0 and X1 are sampled, so the extremes are taken from those two
                // values.
                int fy0 = h.Y0 - 6 + Math.Min(h.LiftAt(h.X0), h.LiftAt(h.X1)), fy1 = h.Y1 + 6 + Math.Max(h.LiftAt(h.X0), h.LiftAt(h.X1));
                int fs0 = h.S0 - 6 + Math.Min(h.ForwardAt(h.X0), h.ForwardAt(h.X1)), fs1 = h.S1 + Math.Max(h.ForwardAt(h.X0), h.ForwardAt(h.X1));

                var field = Surface(h.X0 - 5, h.X1 + 5, fy0, fy1, fs0, fs1).Where(c => !InFaceZone(c.X, c.Y, c.S)).ToList();
                // Crest slabs along the top of each head, one batch per span so each head gets its own ridge.
                int crs = h.Crown ? 3 : 2;
                // Crest candidates face upward, lie within two cells of the lifted top, are inset
                // four cells from each end, and lie in depth between two cells behind the face
                // front and eight short of the plate.
                var crestArea = field.Where(c => c.N.Y > 0.5f && c.Y >= h.Y1 + h.LiftAt(c.X) - 2 && c.X >= h.X0 + 4 && c.X <= h.X1 - 4 && c.S <= h.PlateAt(c.X) - 8 && c.S >= h.S0 + h.ForwardAt(c.X) + 2).ToList();
                for (int bs = 0; bs < crs; bs++)
                {
                    // Splits the inset span into crs half-open bands. For example, X0=40, X1=88
                    // and crs=2 give bands 44..63 and 64..83.
                    int lo = h.X0 + 4 + (h.X1 - h.X0 - 8) * bs / crs, hi = h.X0 + 4 + (h.X1 - h.X0 - 8) * (bs + 1) / crs;
                    var band = crestArea.Where(c => c.X >= lo && c.X < hi).ToList();
                    if (band.Count == 0) continue;
                    Surf c = band[_r.Next(band.Count)];
                    int w = _r.Next(3, 7), d = _r.Next(3, 7), tHeight = _r.Next(2, 5);
                    // The clamp keeps the slab between X0+3 and X1-3: its last column px+w-1 can
                    // be at most X1-3.
                    int px = Math.Clamp(c.X - w / 2, h.X0 + 3, h.X1 - 3 - w + 1), ps = c.S - d / 2;
                    // Starts the slab one cell below the head top at px, so it sits into the crown
                    // instead of floating above it.
                    int py = h.Y1 + h.LiftAt(px) - 1;
                    BoxOver(px, px + w - 1, py, py + tHeight, ps, ps + d - 1, MobMaterial.HairBlack);
                    // Half the time, a top-layer strip at one end of the slab is removed to break
                    // up its outline.
                    if (_r.Next(2) == 0)
                        Carve(px + (_r.Next(2) == 0 ? 0 : w - 1), px + (_r.Next(2) == 0 ? 0 : w - 1),
                              py + tHeight, py + tHeight, ps, ps + d - 1);
                }

                // Underside cells face back (-Z), or face down while lying more than eight cells
                // in front of the plate.
                var under = field.Where(c => c.N.Z < -0.5f || (c.N.Y < -0.5f && c.S < h.PlateAt(c.X) - 8)).ToList();
                foreach (Surf c in Take(under, h.Crown ? 5 : 4))
                {
                    // The spike direction is the surface normal, jittered, then tipped slightly
                    // toward -Y.
                    var o = c.N + Jitter(0.45f) + new Vector3(0, -0.15f, 0);
                    float len = Fit(Centre3(c), o, 5f + (float)_r.NextDouble() * 8f);
                    // Fit can shorten the requested 5 to 13 length. Spikes of 3 or less are
                    // dropped, as are any that fail either clearance test.
                    if (len > 3f && SpikeClear(Centre3(c), o, len) && SkyKept(Centre3(c), o, len))
                        Spike(Centre3(c), o, len, 2.1f, MobMaterial.HairBlack);
                }

                var back = field.Where(c => c.N.Z < -0.5f).ToList();
                foreach (Surf c in Take(back, h.Crown ? 5 : 4))
                {
                    Slab(c, _r.Next(3, 8), _r.Next(3, 8), _r.Next(2, 4), MobMaterial.HairBlack);
                }
            }

            // Under-jaw tuft slabs.
            var cheeks = Surface(46, 82, 40, 90, 8, 50).Where(c => !InFaceZone(c.X, c.Y, c.S) && !InAnyHead(c.X, c.Y, c.S)).ToList();
            // Tufts are taken from cells outside faces and heads that do not face strongly
            // forward, within a narrowed x range.
            foreach (Surf c in Take(cheeks.Where(c => c.N.Z < 0.5f && c.X > 49 && c.X < 79).ToList(), 8))
            {
                Slab(c, _r.Next(3, 7), _r.Next(3, 7), _r.Next(2, 4), MobMaterial.HairBlack);
            }

            // Spikes down the back, longest in the middle of the run.
            int spikes = 0;
            // Fifteen rows, y = 50, 53 … 92, each at a column within three cells of x=64.
            for (int y = 50; y <= 94; y += 3)
            {
                int x = 64 + _r.Next(-3, 4);
                int top = -1;
                // Scans s upward from 12 and stops at the first solid cell. A column with none up
                // to 46 is skipped.
                for (int s = 12; s <= 46; s++)
                {
                    if (_g.Has(x, y, s)) { top = s; break; }
                }
                if (top < 0) continue;
                // The root is the centre of the cell one above the first solid one. dir points
                // toward smaller s, out through that surface.
                var root = new Vector3(x + 0.5f, y + 0.5f, top + 1.5f);
                var dir = new Vector3(((float)_r.NextDouble() - 0.5f) * 0.4f, 0.45f, -1f);
                // The sine term adds up to 8 when y is 25 past ChestFront and falls below zero
                // more than 50 past it. The last term adds 0 to 4.
                float len = 6f + 8f * MathF.Sin(MathF.PI * (y - ChestFront) / 50f) + (float)_r.NextDouble() * 4f;
                // Clearance is tested from one unit back along dir, so the spike's base is covered
                // too.
                if (SpikeClear(root - Vector3.Normalize(dir) * 1f, dir, len) && SkyKept(root, dir, len))
                {
                    Spike(root, dir, len, 2f + (float)_r.NextDouble() * 0.9f, MobMaterial.HairBlack);
                    spikes++;
                }
            }
            Log($"spine: {spikes} spikes down the back");
        }

        /// <summary>
        /// A looser box than the head itself: padded 6 in x, 8 in y, 12 toward smaller s and 8
        /// toward larger s.
        /// </summary>
        private bool InAnyHead(int x, int y, int s)
        {
            foreach (HeadSpec h in _heads)
                if (x >= h.X0 - 6 && x <= h.X1 + 6 && y >= h.Y0 - 8 && y <= h.Y1 + 8 && s >= h.S0 - 12 && s <= h.S1 + 8)
                    return true;
            return false;
        }

        private void Slab(Surf c, int w, int h, int proud, MobMaterial m)
        {
            // One tile of armour standing proud of a face, along whichever axis the normal leans most.
            Vector3 n = c.N;
            Vector3 a = new(MathF.Abs(n.X), MathF.Abs(n.Y), MathF.Abs(n.Z));
            // The tangential half-extents give 2*half+1 cells. For example, w=4 spans five cells.
            int half = w / 2, hy = h / 2, sz = n.X > 0.1f ? 1 : n.X < -0.1f ? -1 : 0, su = n.Y > 0.1f ? 1 : n.Y < -0.1f ? -1 : 0, des = n.Z > 0.1f ? 1 : n.Z < -0.1f ? -1 : 0;
            // The normal's largest absolute component picks the axis. The box reaches proud cells
            // from c along that axis in the normal's direction. For example, normal (0,0,-1), w=4,
            // h=3, proud=2 gives x c.X-2..c.X+2, y c.Y-1..c.Y+1, s c.S-2..c.S.
            var (ax, ex, ay, ey, bz, bez) = a.X >= a.Y && a.X >= a.Z
                ? (sz > 0 ? c.X : c.X - proud, sz > 0 ? c.X + proud : c.X, c.Y - half, c.Y + half, c.S - hy, c.S + hy)
                : a.Y >= a.Z
                    ? (c.X - half, c.X + half, su > 0 ? c.Y : c.Y - proud, su > 0 ? c.Y + proud : c.Y, c.S - hy, c.S + hy)
                    : (c.X - half, c.X + half, c.Y - hy, c.Y + hy, des > 0 ? c.S : c.S - proud, des > 0 ? c.S + proud : c.S);
            for (int x = ax; x <= ex; x++) for (int y = ay; y <= ey; y++) for (int z = bz; z <= bez; z++)
            {
                // If any empty cell in the box must stay clear, the whole slab is abandoned, not
                // trimmed.
                if (!_g.Has(x, y, z) && KeepClear(x, y, z)) return;
            }
            BoxOver(ax, ex, ay, ey, bz, bez, m);
        }

        // The chest is built with the guard lifted.
        private void Chest()
        {
            // The guard array is set aside so ChestPlate can write inside otherwise guarded cells.
            // It is put back once ChestPlate returns.
            bool[] keep = _g.Guard;
            _g.Guard = null;
            ChestPlate();
            _g.Guard = keep;
        }

        private void ChestPlate()
        {
            // A noisy ellipse with radius 7 on the first argument and 8.5 on the second, centred
            // on 64,64. The noise moves the edge by up to ±0.16. For example, (71,64) gives 1 plus
            // the noise, so it is inside only when the noise is zero or negative.
            bool InPit(int z, int y)
            {
                float dx = (z - 64) / 7f, e = (y - 64) / 8.5f;
                float n = (Unit(z, y, 3, _seed + 61) - 0.5f) * 0.32f;
                return dx * dx + e * e + n <= 1f;
            }

            // The recess, and the eye, emptied first.
            for (int x = 54; x <= 74; x++) for (int y = 54; y <= 75; y++)
            {
                // The recess is emptied from 45 to 54, then filled from 41 to ChestFront. The pit
                // loop after this carves the pit deeper into that fill.
                Carve(x, x, y, y, 45, 54);
                Box(x, x, y, y, 41, ChestFront, MobMaterial.HairBlack);
            }
            for (int z = 54; z <= 74; z++) for (int y = 52; y <= 76; y++)
            {
                if (!InPit(z, y)) continue;
                Carve(z, z, y, y, 38, 54);
                // Each pit column ends in a dark floor at s=37, under an empty shaft.
                Put(z, y, 37, MobMaterial.EyeDark);
            }

            // The jewel, a dome in the pit with a brighter core.
            var pc = new Vector3(64.5f, 64.5f, 37.5f);
            for (int x = 57; x <= 71; x++) for (int y = 55; y <= 73; y++) for (int z = 37; z <= ChestFront; z++)
            {
                Vector3 aDer = Vector3.Abs(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) - pc);
                // A diamond-shaped (sum-of-ratios) bound with half-widths 5.6, 7.4 and 7.05 around
                // pc. Cells outside it are skipped.
                if (aDer.X / 5.6f + aDer.Y / 7.4f + aDer.Z / 7.05f > 1f)
                    continue;
                // Compares only the x and y part, so the material split runs through the whole
                // depth of the jewel.
                bool fed = aDer.X / 5.6f + aDer.Y / 7.4f <= 0.68f;
                Put(x, y, z, fed ? MobMaterial.Crystal : MobMaterial.HighlightCore);
            }

            // Two rings around the pit, the inner one broken in places.
            for (int ring = 0; ring < 2; ring++)
            {
                // The inner ring scales the pit radii by 1.32 (to 9.24 by 11.22) and the outer
                // ring by 1.59.
                float scale = 1.32f + ring * 0.27f;
                for (int side = -1; side <= 1; side += 2)
                {
                    // Each side draws an arc from -1.1 to 1.1 radians, and side mirrors it in x,
                    // so each ring is two facing arcs.
                    for (float a = -1.1f; a <= 1.1f; a += 0.04f)
                    {
                        int x = 64 + R(side * MathF.Cos(a) * 7f * scale);
                        int y = 64 + R(MathF.Sin(a) * 8.5f * scale);
                        if (x < 54 || x > 74 || y < 54 || y > 75 || InPit(x, y)) continue;
                        // On the inner ring, about a fifth of the arc positions are skipped,
                        // giving the broken look. Each is keyed on the angle, side and _seed.
                        if (ring == 0 && Unit(R(a * 9f), side, ring, _seed + 71) < 0.2f) continue;
                        BoxOver(x, x, y, y, 45, 46, MobMaterial.HairBlack);
                    }
                }
            }

            // Two short bars reaching in from the sides.
            foreach ((int dir, int dy) in new[] { (-1, 3), (1, -4) })
            {
                // The left bar runs at cy=67 and the right at cy=60. Each lays four cells at s=45,
                // stepping toward the centre from cx.
                int cx = 64 + dir * R(8.75f);
                int cy = 64 + dy;
                for (int s = 0; s <= 3; s++)
                    BoxOver(cx - dir * s, cx - dir * s, cy, cy, 45, 45, MobMaterial.HairBlack);
            }

            // THE WEAK POINT, on the front of the jewel.
            int weakS = FrontOf(64, 64, ChestFront);
            // The weak point is the frontmost solid cell on the chest's centre column, found by
            // scanning down from ChestFront.
            _weak[3] = new MobMarkData { X = 64, Y = 64, S = weakS };

            Veins(64, 64, weakS, ChestFront, InPit);
        }

        /// <summary>
        /// Returns the highest solid s at or below from, capped at 63, or -1 for an empty column.
        /// </summary>
        private int FrontOf(int x, int y, int from) { for (int s = Math.Min(from, 63); s >= 0; s--) if (_g.Has(x, y, s)) return s; return -1; }

        // THE VEIN FAN of the body heart: branches walked cell by cell out from the jewel, turning every few
        // cells, with a side branch forked off each uncovered stem.
        private void Veins(int cx, int cy, int heartS, int sf, Func<int, int, bool> inPit)
                {
                    // A fixed seed offset makes the fan the same on every build with the same
                    // _seed.
                    var rng = new Random(_seed + 611);
                    // Keyed by x and y, so each column holds at most one branch id. It is used to
                    // keep branches apart.
                    var laidAt = new Dictionary<(int X, int S), int>();
                    // The walk is iterative rather than recursive.
                    var stack = new Stack<(float X, float S, float Az, int N, int id, int parent, bool covered)>();
                    int nextId = 1;
                    // Each branch meanders around its own fixed heading.
                    foreach ((float w, int n) in new[] { (2f, 19), (0.2f, 15), (3.75f, 12), (5f, 8) })
                    {
                        // Each seed starts from one of four fixed headings, each nudged by up to
                        // ±0.2 radians.
                        float az = w + ((float)rng.NextDouble() - .5f) * 0.4f;
                        // Launch the seeds inside the heart's footprint.
                        stack.Push((cx + .5f + MathF.Cos(az) * 2.6f, cy + .5f + MathF.Sin(az) * 3.4f, az, n, nextId++, 0, n < 19));
                    }

                    while (stack.Count > 0)
                    {
                        var (px, py, az, n, id, parent, covered) = stack.Pop();
                        int ox = (int)MathF.Floor(px), oy = (int)MathF.Floor(py);
                        // Counts how many cells in a row this branch has laid in front of sf.
                        // ribRun is shared by every Lay call in this branch.
                        int ribRun = 0;

                        bool Lay(int x, int y)
                        {
                            if (x < 54 || x > 74 || y < 54 || y > 75) return false;
                            // A column with no solid cell gives -1, which the next check rejects.
                            int s = FrontOf(x, y, sf + 3); // from just in front of the heart, never from deeper in
                            if (s < sf - 8) return false;
                            // Keeps the whole fan within 19.5 cells of the heart cell.
                            if (MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy) + (s - heartS) * (s - heartS)) > 19.5f) return false;
                            // Outside the pit, a branch keeps off cells laid by other branches.
                            if (!inPit(x, y))
                                foreach ((int nx, int ny) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                                    if (laidAt.TryGetValue((x + nx, y + ny), out int m) && m != id && m != parent) return false;
                            if (s > sf)
                            {
                                // A branch may stand in front of sf for at most two cells in a
                                // row. The third such cell ends it.
                                if (++ribRun > 2) return false;
                            }
                            else ribRun = 0;
                            laidAt[(x, y)] = id;
                            _g.Paint(x, y, s, MobMaterial.Crystal);
                            // A cell on the pit's edge is painted down its side as well.
                            if (!inPit(x, y) && (inPit(x + 1, y) || inPit(x - 1, y) || inPit(x, y + 1) || inPit(x, y - 1)))
                                for (int d = sf - 6; d < sf; d++)
                                    if (_g.Has(x, y, d) && !Burns(_g.At(x, y, d))) _g.Paint(x, y, d, MobMaterial.Crystal);
                            return true;
                        }

                        int depth = 0;
                        bool forked = covered;
                        float sign = rng.Next(2) == 0 ? -1f : 1f;
                        // The heading sits 0.55 to 0.8 radians to one side of az. Flipping the
                        // sign at each turn makes the branch zigzag around az.
                        float target = az + sign * (.55f + .25f * (float)rng.NextDouble());
                        int run = 2 + rng.Next(3);
                        for (int i = 0; i < n; i++)
                        {
                            float dx = MathF.Cos(target), dy = MathF.Sin(target);
                            // Dividing by the larger component makes the step exactly one cell
                            // along the main axis. For example, heading 0.6 gives dx=1 and
                            // dy≈0.68.
                            float step = MathF.Max(MathF.Abs(dx), MathF.Abs(dy));
                            px += dx / step; py += dy / step; // one whole cell along the heading
                            int nx = (int)MathF.Floor(px), ny = (int)MathF.Floor(py);
                            // A step that stays in the same cell still uses up one of the n steps.
                            if (nx == ox && ny == oy) continue;

                            // On a diagonal move, the side cell is laid first so the path stays
                            // face-connected. Any rejected cell ends the branch.
                            if ((nx != ox && ny != oy && !Lay(nx, oy)) || !Lay(nx, ny)) break; // a diagonal may not squeeze a corner
                            ox = nx; oy = ny;
                            // depth counts only cells laid outside the pit, so forks appear on the
                            // exposed stem.
                            if (!inPit(nx, ny)) depth++;
                            // A straight RUN of 2 to 4 cells, then turn.
                            if (--run <= 0)
                            {
                                sign = -sign;
                                // Each turn shifts the centre heading by up to ±0.125 radians, so
                                // the zigzag slowly drifts.
                                az += ((float)rng.NextDouble() - .5f) * .25f;
                                target = az + sign * (.55f + .25f * (float)rng.NextDouble());
                                run = 2 + rng.Next(3);
                            }

                            // A branch off the STEM, and never from the seed
                            if (!forked && depth == 3) { forked = true; stack.Push((px, py, az - sign * 0.6f, 4 + rng.Next(3), nextId++, id, true)); }
                        }
                    }
                }

        private void Collar()
        {
            // Two rings of short pillars on top of the body behind the chest.
            for (int side = 0; side < 2; side++)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    // i runs 0..9 on both sides, so the columns span x 55..73, and x=64 is visited
                    // twice.
                    for (int i = 0; i <= 9; i++)
                    {
                        int x = 64 + s * i;
                        for (int depth = 0; depth < 2; depth++)
                        {
                            // Rows step back once every three columns. Anything past row 81 is
                            // dropped, which trims the far ends of the outer ring.
                            int y = 75 + side * 3 + i / 3 + depth;
                            if (y > 81) continue;
                            int top = -1;
                            // Finds the highest solid cell between s=50 and s=30 in this column.
                            for (int z = 50; z >= 30; z--)
                            {
                                if (_g.Has(x, y, z)) { top = z; break; }
                            }
                            if (top < 0) continue;
                            // Never grow a pillar out of a head.
                            if (InHeadCells(x, y, top)) continue;
                            // Adds up to two cells above that top, filling only empty ones.
                            for (int up = 1; up <= 2; up++)
                                if (!_g.Has(x, y, top + up)) _g.Put(x, y, top + up, MobMaterial.HairBlack);
                        }
                    }
                }
            }
        }

        // True when this position is part of any built head, so the collar and similar post-passes
        // never grow columns into the faces.
        private bool InHeadCells(int x, int y, int s)
        {
            int id = Grid.Index(x, y, s);
            foreach (HashSet<int> hs in _headCells)
                if (hs.Contains(id))
                    return true;
            return false;
        }

        // The limb a cell belongs to, or 0 when it is body: legs end at their row, arms at their column.
        private int Zone(int i)
        {
            int owner = _g.Owner[i];
            if (owner == 0) return 0;
            var (x, y, _) = Grid.Decode(i);
            // Owners 1 to 4 are legs. Higher owners index _armColumn from zero.
            int limb = owner - 1;
            if (limb < 4) return y >= _legRow[limb] ? 0 : owner;
            int column = _armColumn[limb - 4];
            // An arm whose column is left of 64 owns only cells with smaller x. Otherwise it owns
            // only cells with larger x. Cells on the body side count as body.
            return (column < 64 ? x < column : x > column) ? owner : 0;
        }

        private void BeginGroup(byte owner)
        {
            // Opens a new group with a clear blocked flag. The list and owner set here are what
            // EndGroup reads back.
            _g.Group = new List<int>();
            _g.Blocked = false;
            _g.Current = owner;
        }

        private bool EndGroup(int block)
        {
            List<int> cells = _g.Group;
            byte owner = _g.Current;
            _g.Group = null;
            _g.Current = 0;
            // A group is kept only if nothing blocked it, it has at least one cell, and Fits
            // accepts it. Otherwise every one of its cells is cleared.
            bool kept = !_g.Blocked && cells.Count > 0 && Fits(cells, owner, block);
            foreach (int cell in cells)
            {
                if (kept) _loose[cell] = true;
                else _g.ClearAt(cell);
            }
            return kept;
        }

        private bool Fits(List<int> cells, byte owner, int block)
        {
            var own = new HashSet<int>(cells);
            int zone = -1;
            for (int i = 0; i < cells.Count; i++)
            {
                int cell = cells[i];
                var (x, y, s) = Grid.Decode(cell);
                // Cells from index block on are tested with thread set, so they may enter a head's
                // moat up to 10 cells short of the plate.
                if (KeepClear(x, y, s, i >= block)) return false;
                int z = Zone(cell);
                // The first cell fixes the zone. Any cell in another zone rejects the group.
                if (zone < 0) zone = z;
                else if (z != zone) return false;
                if (z == 8) return false;
                foreach (var (dx, dy, ds) in Six)
                {
                    int nx = x + dx, ny = y + dy, ns = s + ds;
                    if (!_g.Has(nx, ny, ns)) continue;
                    int next = Grid.Index(nx, ny, ns);
                    if (own.Contains(next)) continue;
                    // Every solid face neighbour outside the group must not burn and must share
                    // the group's zone.
                    if (Burns(_g.At(nx, ny, ns)) || Zone(next) != zone) return false;
                }
                if (owner != 0)
                {
                    // An owned group is rejected if any solid cell in its 5×5×5 cube belongs to
                    // another owner.
                    for (int ax = x - 2; ax <= x + 2; ax++)
                        for (int ay = y - 2; ay <= y + 2; ay++)
                            for (int az = s - 2; az <= s + 2; az++)
                            {
                                if (!_g.Has(ax, ay, az)) continue;
                                byte other = _g.Owner[Grid.Index(ax, ay, az)];
                                if (other != 0 && other != owner) return false;
                            }
                }
            }
            return true;
        }

        private bool Occupied(Vector3 p, float r)
        {
            // The search cube is built on truncated coordinates, and the radius test then uses
            // cell centres.
            int reach = (int)MathF.Ceiling(r);
            for (int x = (int)p.X - reach; x <= (int)p.X + reach; x++)
                for (int y = (int)p.Y - reach; y <= (int)p.Y + reach; y++)
                    for (int s = (int)p.Z - reach; s <= (int)p.Z + reach; s++)
                    {
                        if (!_g.Has(x, y, s)) continue;
                        float dx = x + 0.5f - p.X, dy = y + 0.5f - p.Y, ds = s + 0.5f - p.Z;
                        if (dx * dx + dy * dy + ds * ds <= r * r) return true;
                    }
            return false;
        }

        private bool SkyBehind(Vector3 p, float r)
        {
            int reach = (int)MathF.Ceiling(r);
            for (int x = (int)p.X - reach; x <= (int)p.X + reach; x++)
                for (int y = (int)p.Y - reach; y <= (int)p.Y + reach; y++)
                    for (int s = 0; s < 64; s++)
                        if (_g.Has(x, y, s)) return false;
            return true;
        }

        // The nearest solid cell to p that may carry something: not burning, not on a face, and on a limb
        // only where the limb is thick.
        private bool Anchor(Vector3 p, int reach, out Vector3 at, out byte zone, float looseReach = 0f)
        {
            at = default;
            zone = 0;
            float best = float.MaxValue;
            for (int x = (int)p.X - reach; x <= (int)p.X + reach; x++)
                for (int y = (int)p.Y - reach; y <= (int)p.Y + reach; y++)
                    for (int s = (int)p.Z - reach; s <= (int)p.Z + reach; s++)
                    {
                        if (!_g.Has(x, y, s) || Burns(_g.At(x, y, s)) || InFaceZone(x, y, s)) continue;
                        float dx = x + 0.5f - p.X, dy = y + 0.5f - p.Y, ds = s + 0.5f - p.Z;
                        float d2 = dx * dx + dy * dy + ds * ds;
                        // Keeps the nearest cell found so far. Ties go to the cell reached first
                        // in the x, y, s scan.
                        if (d2 >= best) continue;
                        int cell = Grid.Index(x, y, s);
                        // Loose cells count only within looseReach. With the default of 0, they
                        // are skipped unless their centre is exactly at p.
                        if (_loose[cell] && d2 > looseReach * looseReach) continue;
                        int z = Zone(cell);
                        // Limb cells need at least 30 solid cells in their 125-cell cube.
                        if (z != 0 && Thickness(x, y, s) < 30) continue;
                        best = d2;
                        at = new Vector3(x + 0.5f, y + 0.5f, s + 0.5f);
                        zone = (byte)z;
                    }
            // The search is a cube, so a corner cell can become the nearest and fill at and zone,
            // yet still fail this spherical reach test.
            return best <= reach * reach;
        }

        private int Thickness(int x, int y, int s)
        {
            int count = 0;
            for (int ax = x - 2; ax <= x + 2; ax++)
                for (int ay = y - 2; ay <= y + 2; ay++)
                    for (int az = s - 2; az <= s + 2; az++)
                        if (_g.Has(ax, ay, az)) count++;
            return count;
        }

        private void Thread(Random rng, Vector3 from, Vector3 to, int jinks)
        {
            var points = new List<Vector3> { from };
            // The intermediate points are evenly spaced. For example, jinks=2 puts them at 1/3 and
            // 2/3 of the way, each offset by up to ±1.5 on every axis.
            for (int i = 1; i <= jinks; i++)
            {
                Vector3 mid = Vector3.Lerp(from, to, (float)i / (jinks + 1));
                points.Add(mid + new Vector3(((float)rng.NextDouble() - 0.5f) * 3f, ((float)rng.NextDouble() - 0.5f) * 3f, ((float)rng.NextDouble() - 0.5f) * 3f));
            }
            points.Add(to);
            for (int i = 1; i < points.Count; i++)
                Line6(points[i - 1], points[i], MobMaterial.HairBlack);
        }

        /// <summary>
        /// All four components come from [-0.5, 0.5) before normalising.
        /// </summary>
        private static Quaternion Tumble(Random rng) => Quaternion.Normalize(new Quaternion((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f));

        private static bool InOval(Vector3 p)
        {
            // An ellipse centred at 64,66 with radii 63 and 64. The bounds after it also trim its
            // edges and limit depth to 2..61.
            float dx = (p.X - 64f) / 63f, dy = (p.Y - 66f) / 64f;
            return dx * dx + dy * dy <= 1f && p.X > 3f && p.X < 124f && p.Y > 2f && p.Y < 125f && p.Z > 2f && p.Z < 61f;
        }
    }
}
