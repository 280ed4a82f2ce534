/*
 * Builds the boss's torso, waist, two necks and three heads as voxels. RoughBlock stacks random
 * slabs, then chips corners, cuts grooves and adds plates, all drawn from _r, so the order of
 * random calls fixes the shape for a given seed. Heads builds each head in a fresh Grid held in
 * _scratch while RoundHead and Face run, clears _scratch, then Stamp copies that grid into the
 * main grid with a lift and forward shift per column. The mouth point from Face gets the same
 * shift before it goes into _weak. Face fills a Mouth whose Open map is then read by the jaw,
 * nose, teeth and RoundMuzzle steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Belnozo.Items;

public static partial class WorldBossSculpt
{
    private sealed partial class Sculptor
    {
        // Stacked slabs, chipped corners, grooved edges and loose plates on the
        // chosen sides.
        private void RoughBlock(int x0, int x1, int y0, int y1, int s0, int s1, int chip, int plates,
            MobMaterial m, bool carriesFace, Sides plated, Sides laid = Sides.All)
        {
            // Blocks that carry a face keep their sides within 1 cell of x0 and x1; other blocks
            // can pull each side in by up to 3.
            int inset = carriesFace ? 1 : 3;
            for (int y = y0; y <= y1;)
            {
                // Each slab is 5 to 9 rows tall and is capped at y1.
                int top = Math.Min(y1, y + _r.Next(5, 10) - 1);
                // A leftover under 4 rows joins the current slab, so no thin slab is left on top.
                // For example, with y1 = 87 and top = 85, only 2 rows remain, so top becomes 87.
                if (y1 - top < 4)
                    top = y1;
                // The back of each slab starts 0 to 4 cells past s0, while the front always
                // reaches s1, so the front stays flush and the back is ragged.
                Box(x0 + _r.Next(0, inset + 1), x1 - _r.Next(0, inset + 1), y, top, s0 + _r.Next(0, 5), s1, m);
                y = top + 1;
            }

            // ix, iy and iz pick the low or high end on each axis, which gives the eight corners.
            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    for (int iz = 0; iz < 2; iz++)
                    {
                        // Front corners of a face-carrying block are chipped by at most 3, so the
                        // face keeps most of its area.
                        int size = iz == 1 && carriesFace ? Math.Min(chip, 3) : chip;
                        int dx = _r.Next(2, size + 1);
                        int dy = _r.Next(2, size + 1);
                        // The depth along s can be 2 to max(3, size), so it can go deeper than dx
                        // and dy when chip is small.
                        int ds = _r.Next(2, Math.Max(3, size) + 1);
                        int ax = ix == 0 ? x0 : x1 - dx + 1;
                        int bx = ix == 0 ? x0 + dx - 1 : x1;
                        int ay = iy == 0 ? y0 : y1 - dy + 1;
                        int by = iy == 0 ? y0 + dy - 1 : y1;
                        int az = iz == 0 ? s0 : s1 - ds + 1;
                        int bz = iz == 0 ? s0 + ds - 1 : s1;
                        // About half of the corners become a box notch and the rest a diagonal
                        // bevel.
                        if (_r.NextDouble() < 0.5)
                        {
                            Carve(ax, bx, ay, by, az, bz);
                        }
                        else
                        {
                            // In the bevel, a cell is cleared when its summed distance from the
                            // corner is below bevel - 2. With dx = dy = ds = 3, bevel is 6, so
                            // cells at distance 0 to 3 are cleared, which makes a small triangular
                            // cut.
                            int bevel = (dx + dy + ds) * 2 / 3;
                            for (int x = ax; x <= bx; x++)
                                for (int y = ay; y <= by; y++)
                                    for (int z = az; z <= bz; z++)
                                        if ((ix == 0 ? x - x0 : x1 - x) + (iy == 0 ? y - y0 : y1 - y) + (iz == 0 ? z - s0 : s1 - z) < bevel - 2)
                                            _g.Clear(x, y, z);
                        }
                    }
                }
            }

            // axis is the direction the groove runs. Bit 0 of edge picks the far side, and bit 1
            // picks the front side, which is s1 for axes 0 and 1 and y1 for axis 2.
            for (int axis = 0; axis < 3; axis++)
            {
                for (int edge = 0; edge < 4; edge++)
                {
                    // Each of the twelve edges gets one or two grooves.
                    for (int count = _r.Next(1, 3), k = 0; k < count; k++)
                    {
                        int len = _r.Next(3, 10);
                        int depth = _r.Next(1, 4);
                        bool far = (edge & 1) != 0;
                        bool front = (edge & 2) != 0;
                        // Only grooves on axes 0 and 1 with the front bit set lie on the s1 face,
                        // so only those count as being on the face.
                        bool onFace = axis < 2 && front;
                        // On a face-carrying block, vertical grooves on the front face are skipped
                        // and horizontal ones are cut at most 2 deep.
                        if (onFace && carriesFace)
                        {
                            if (axis == 1)
                                continue;
                            depth = Math.Min(depth, 2);
                        }
                        switch (axis)
                        {
                            case 0:
                            {
                                // Math.Max keeps the upper bound of Next above its lower bound. On
                                // a block narrower than len, x is x0 and the groove runs past x1.
                                int x = _r.Next(x0, Math.Max(x0 + 1, x1 - len));
                                Carve(x, x + len,
                                    far ? y1 - depth + 1 : y0, far ? y1 : y0 + depth - 1,
                                    front ? s1 - depth + 1 : s0, front ? s1 : s0 + depth - 1);
                                break;
                            }
                            case 1:
                            {
                                int y = _r.Next(y0, Math.Max(y0 + 1, y1 - len));
                                Carve(far ? x1 - depth + 1 : x0, far ? x1 : x0 + depth - 1,
                                    y, y + len,
                                    front ? s1 - depth + 1 : s0, front ? s1 : s0 + depth - 1);
                                break;
                            }
                            default:
                            {
                                int s = _r.Next(s0, Math.Max(s0 + 1, s1 - len));
                                Carve(far ? x1 - depth + 1 : x0, far ? x1 : x0 + depth - 1,
                                    front ? y1 - depth + 1 : y0, front ? y1 : y0 + depth - 1,
                                    s, s + len);
                                break;
                            }
                        }
                    }
                }
            }

            // Side codes are 0 for top, 1 for left, 2 for right and 3 for back.
            var sides = new List<int>();
            if (plated.HasFlag(Sides.Top))
                sides.Add(0);
            if (plated.HasFlag(Sides.Left))
                sides.Add(1);
            if (plated.HasFlag(Sides.Right))
                sides.Add(2);
            if (plated.HasFlag(Sides.Back))
                sides.Add(3);
            // With no plated sides, no plates are drawn and no further random numbers are used.
            if (sides.Count == 0)
                return;

            for (int p = 0; p < plates; p++)
            {
                // Each plate picks one of the listed sides with equal chance.
                int side = sides[_r.Next(sides.Count)];
                int width = _r.Next(6, 15);
                int height = _r.Next(4, 11);
                int thick = _r.Next(1, 5);
                // All of a plate's random draws happen before the lay check, so leaving a side out
                // of laid skips the plate but keeps the random sequence the same.
                bool lay = laid.HasFlag(side switch
                {
                    0 => Sides.Top,
                    1 => Sides.Left,
                    2 => Sides.Right,
                    _ => Sides.Back,
                });
                // Top plates sit on y1 + 1 and stack thick rows upward. BoxOver places them
                // outside the block's own bounds.
                if (side == 0)
                {
                    int x = _r.Next(x0, Math.Max(x0 + 1, x1 - width));
                    // On a face-carrying block, the plate's end is kept at least 4 cells behind
                    // the front.
                    int s = _r.Next(s0, Math.Max(s0 + 1, s1 - height - (carriesFace ? 4 : 0)));
                    if (lay)
                        BoxOver(x, x + width, y1 + 1, y1 + thick, s, s + height, m);
                }
                else if (side <= 2)
                {
                    int y = _r.Next(y0, Math.Max(y0 + 1, y1 - height));
                    int s = _r.Next(s0, Math.Max(s0 + 1, s1 - width - (carriesFace ? 4 : 0)));
                    if (!lay)
                        continue;
                    // Side plates lie against the block, beyond x0 on the left or x1 on the right.
                    if (side == 1)
                        BoxOver(x0 - thick, x0 - 1, y, y + height, s, s + width, m);
                    else
                        BoxOver(x1 + 1, x1 + thick, y, y + height, s, s + width, m);
                }
                else
                {
                    int x = _r.Next(x0, Math.Max(x0 + 1, x1 - width));
                    int y = _r.Next(y0, Math.Max(y0 + 1, y1 - height));
                    // Back plates sit behind s0.
                    if (lay)
                        BoxOver(x, x + width, y, y + height, s0 - thick, s0 - 1, m);
                }
            }
        }

        private void Torso()
        {
            // The two blocks share row 73, and the lower one ends at ChestFront. Waist then fills
            // rows 42 to 60, which overlap the lower block at rows 58 to 60.
            RoughBlock(54, 74, 72, 87, 27, 45, 4, 3, MobMaterial.HairBlack, false,
                Sides.Left | Sides.Right | Sides.Back, Sides.All);
            RoughBlock(53, 75, 58, 73, 25, ChestFront, 5, 3, MobMaterial.HairBlack, false,
                Sides.Left | Sides.Right | Sides.Back, Sides.All);
            Waist();
        }

        // A twisting, tapering waist with four knobs on its upper half.
        private void Waist()
        {
            (float X, float Z)[] knobs = [(58f, 38f), (60f, 28f), (68f, 28f), (70f, 36f)];
            // t is 0 at the top row (60) and 1 at the bottom row (42).
            for (int y = 42; y <= 60; y++)
            {
                float t = (60 - y) / 18f;
                // The x radius narrows from 10.5 to 4.5 on an eased curve. At t = 0.5 the blend is
                // 0.1 + 0.3 = 0.4, which gives rx = 8.1.
                float rx = Lerp(10.5f, 4.5f, t * t * 0.4f + t * 0.6f);
                float rz = Lerp(9f, 5f, t);
                float cz = Lerp(34f, 32.5f, t);
                // The twist steps once every 3 rows, not every row. Rows 58 to 60 get 0 radians,
                // rows 55 to 57 get 0.85/6 radians, and row 42 gets the full 0.85 radians.
                float twist = 0.85f * MathF.Floor((60 - y) / 3f) * 3f / 18f;
                float cos = MathF.Cos(twist);
                float sin = MathF.Sin(twist);
                for (int x = 48; x <= 80; x++)
                {
                    for (int z = 18; z <= 48; z++)
                    {
                        float dx = x + 0.5f - 64f;
                        float dz = z + 0.5f - cz;
                        float u = dx * cos - dz * sin;
                        float w = dx * sin + dz * cos;
                        // A power of 3 gives a section that is squarer than an ellipse. A cell is
                        // inside when the sum is at most 1.
                        float shape = MathF.Pow(MathF.Abs(u) / rx, 3f) + MathF.Pow(MathF.Abs(w) / rz, 3f);
                        float knob = 0f;
                        foreach (var (kx, kz) in knobs)
                        {
                            float ex = x + 0.5f - kx;
                            float ez = z + 0.5f - kz;
                            float dist = MathF.Sqrt(ex * ex + ez * ez);
                            // A knob's radius grows from 3.4 at the top row to 4.6 at the bottom.
                            // Its strength is 1 at its centre and falls to 0 at that radius, and
                            // the strongest knob wins.
                            knob = MathF.Max(knob, MathF.Max(0f, 1f - dist / (3.4f + 1.2f * t)));
                        }
                        // knob > 0.25 means the cell is within 75% of a knob's radius. Knobs are
                        // only placed on rows 54 and below.
                        if (shape <= 1f || knob > 0.25f && y <= 54)
                            Put(x, y, z, MobMaterial.HairBlack);
                    }
                }
            }
        }

        private void Necks()
        {
            Neck(new Vector3(56f, 75f, 37f), new Vector3(24f, 76f, 42f), 3.9f);
            Neck(new Vector3(72f, 73f, 37f), new Vector3(104f, 73f, 41f), 3.8f);
        }

        // A tube of balls with a ridge collar every eleven steps.
        private void Neck(Vector3 from, Vector3 to, float radius)
        {
            // The ball count is twice the length, so balls are at most half a cell apart and the
            // tube has no gaps. A length of 32.4 gives 65 steps.
            int steps = (int)(Vector3.Distance(from, to) * 2f) + 1;
            Vector3 dir = Vector3.Normalize(to - from);
            for (int i = 0; i <= steps; i++)
                Ball(Vector3.Lerp(from, to, (float)i / steps), radius, MobMaterial.HairBlack);

            // Collars start at step 5 and repeat every 11 steps, and they stop 3 steps short of
            // the end.
            for (int i = 5; i <= steps - 3; i += 11)
            {
                Vector3 centre = Vector3.Lerp(from, to, (float)i / steps);
                float r = radius + 1.4f;
                // The collar uses a cubed distance test with a radius 1.4 larger than the neck's,
                // scaled by 0.73.
                float limit = r * r * r * 0.73f;
                for (int x = (int)(centre.X - r) - 1; x <= (int)(centre.X + r) + 1; x++)
                {
                    for (int y = (int)(centre.Y - r) - 1; y <= (int)(centre.Y + r) + 1; y++)
                    {
                        for (int z = (int)(centre.Z - r) - 1; z <= (int)(centre.Z + r) + 1; z++)
                        {
                            Vector3 o = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) - centre;
                            // Only cells within 1.1 of the collar's centre plane along the neck's
                            // direction are kept. Only empty cells are filled, so the neck balls
                            // are not overwritten.
                            if (MathF.Abs(Vector3.Dot(o, dir)) <= 1.1f &&
                                MathF.Abs(o.X) * o.X * o.X + MathF.Abs(o.Y) * o.Y * o.Y + MathF.Abs(o.Z) * o.Z * o.Z <= limit &&
                                !_g.Has(x, y, z))
                                _g.Put(x, y, z, MobMaterial.HairBlack);
                        }
                    }
                }
            }
        }

        private void Heads()
        {
            var crown = new HeadSpec("crown", 46, 82, 84, 117, 26, 49, true, 0f, 0.11f,
                new FaceSpec(7f, 8f, 3f, 0.03f, 3.5f, 21f, 12.5f, 25.5f, 3.6f, true, 0, 2, 31),
                new SnoutSpec(11, 12, 17, 5, 3));
            var left = new HeadSpec("left", 6, 34, 70, 96, 30, 46, false, 0.34f, -0.14f,
                new FaceSpec(5f, 7f, 2.5f, -0.06f, 3f, 16.5f, 12f, 22f, 3.1f, false, 0, 1, 32),
                new SnoutSpec(8, 11, 14, 4, 3));
            var right = new HeadSpec("right", 94, 120, 66, 92, 30, 46, false, -0.3f, -0.12f,
                new FaceSpec(5f, 7.5f, 2f, 0.05f, 3f, 16.5f, 11.5f, 21.5f, 3f, false, 0, 2, 33),
                new SnoutSpec(8, 11, 14, 4, 3));
            HeadSpec[] heads = [crown, left, right];

            for (int i = 0; i < heads.Length; i++)
            {
                var spec = heads[i];
                // The square grid is what Stamp reads from. _scratch holds it only while RoundHead
                // and Face run.
                var square = _scratch = new Grid();
                RoundHead(spec);
                var mouth = Face(spec);
                _scratch = null;
                var cells = Stamp(square, spec);
                // The mouth point gets the same lift and forward shift that Stamp gives its
                // column, so the mark matches the stamped head.
                var weak = new MobMarkData
                {
                    X = mouth.X,
                    Y = mouth.Y + spec.LiftAt(mouth.X),
                    S = mouth.S + spec.ForwardAt(mouth.X),
                };

                // Lit cells far from the mouth read as stray glow; darken them.
                int darkened = 0;
                foreach (int cell in cells)
                {
                    var (x, y, s) = Grid.Decode(cell);
                    if (!Burns(_g.At(x, y, s)))
                        continue;
                    float dx = x - weak.X;
                    float dy = y - weak.Y;
                    float ds = s - weak.S;
                    // 756.25 is 27.5 squared, so any lit cell more than 27.5 cells from the mouth
                    // is painted black.
                    if (dx * dx + dy * dy + ds * ds > 756.25f)
                    {
                        _g.Paint(x, y, s, MobMaterial.HairBlack);
                        darkened++;
                    }
                }
                if (darkened > 0)
                    Log($"{spec.Name}: {darkened} lit cells too far from the mouth went black");

                // _heads, _headCells and _weak are filled in the same order, so index i refers to
                // the same head in all three.
                _heads.Add(spec);
                _headCells.Add(cells);
                _weak[i] = weak;
            }

            // Each gap spans from 3 cells past one head to 3 cells before the next, with a fixed
            // height value.
            _gaps.Add((left.X1 + 3, crown.X0 - 3, 85));
            _gaps.Add((crown.X1 + 3, right.X0 - 3, 83));
        }

        private void RoundHead(HeadSpec h)
        {
            // Sizes count cells inclusively, so X0 = 46 and X1 = 82 give a width of 37.
            float w = h.X1 - h.X0 + 1;
            float ht = h.Y1 - h.Y0 + 1;
            float d = h.S1 - h.S0 + 1;
            float cx = (h.X0 + h.X1 + 1) / 2f;
            // A large dome and a lower, smaller dome are centred behind the front and are cut at
            // S1, which leaves a flat face for the snout.
            Dome(new Vector3(cx, h.Y0 + 0.53f * ht, h.S1 + 1 - 0.42f * d),
                new Vector3(w * 0.5f, ht * 0.47f, d * 0.62f), 2.3f, h.S1);
            Dome(new Vector3(cx, h.Y0 + 0.33f * ht, h.S1 + 1 - 0.38f * d),
                new Vector3(w * 0.4f, ht * 0.33f, d * 0.58f), 2.2f, h.S1);
        }

        // A superellipsoid cut off at the front plane.
        private void Dome(Vector3 centre, Vector3 radii, float power, int front)
        {
            for (int x = (int)MathF.Floor(centre.X - radii.X); x <= (int)MathF.Ceiling(centre.X + radii.X); x++)
            {
                for (int y = (int)MathF.Floor(centre.Y - radii.Y); y <= (int)MathF.Ceiling(centre.Y + radii.Y); y++)
                {
                    // z never goes past front, so nothing from the dome reaches in front of the
                    // head's front plane.
                    for (int z = (int)MathF.Floor(centre.Z - radii.Z); z <= Math.Min(front, (int)MathF.Ceiling(centre.Z + radii.Z)); z++)
                    {
                        if (MathF.Pow(MathF.Abs(x + 0.5f - centre.X) / radii.X, power) +
                            MathF.Pow(MathF.Abs(y + 0.5f - centre.Y) / radii.Y, power) +
                            MathF.Pow(MathF.Abs(z + 0.5f - centre.Z) / radii.Z, power) <= 1f)
                            Put(x, y, z, MobMaterial.HairBlack);
                    }
                }
            }
        }

        private int? FrontAt(int x, int y, int plate, int back)
        {
            // The scan runs from plate back to back and returns the first filled s. It returns
            // null if the column is empty or if plate is less than back.
            for (int s = plate; s >= back; s--)
            {
                if (_g.Has(x, y, s))
                    return s;
            }
            return null;
        }

        // Copies a head sculpted on its own grid into the main grid, lifted and
        // pushed forward per column, and returns the cells it took.
        private HashSet<int> Stamp(Grid square, HeadSpec h)
        {
            var cells = new HashSet<int>();
            // The bounds are clamped to x and y from 0 to 127 and s from 0 to 63. The margins
            // include the snout's reach.
            for (int x = Math.Max(0, h.X0 - 10); x <= Math.Min(127, h.X1 + 10); x++)
            {
                for (int y = Math.Max(0, h.Y0 - 8); y <= Math.Min(127, h.Y1 + 12); y++)
                {
                    for (int s = Math.Max(0, h.S0 - 8); s <= Math.Min(63, h.S1 + h.Snout.Reach + 6); s++)
                    {
                        if (!square.Has(x, y, s))
                            continue;
                        int ly = y + h.LiftAt(x);
                        int fs = s + h.ForwardAt(x);
                        // Cells that are shifted outside the grid are dropped and are not
                        // recorded.
                        if (Grid.In(x, ly, fs))
                        {
                            _g.Put(x, ly, fs, square.At(x, y, s));
                            // cells holds destination indices, which the darkening pass in Heads
                            // walks.
                            cells.Add(Grid.Index(x, ly, fs));
                        }
                    }
                }
            }
            return cells;
        }

        // The snout: a block with its bridge sloping down, an open mouth lined
        // with a dark maw, nose, teeth, lip, eyes and brow.
        private MobMarkData Face(HeadSpec h)
        {
            var m = new Mouth();
            m.Owner = this;
            m.Spec = h.Face;
            m.Snout = h.Snout;
            m.CentreX = h.CentreX;
            m.Front = h.S1;
            m.Bottom = h.Y0;
            m.Half = m.Snout.Half;
            m.Reach = m.Snout.Reach;
            m.Top = m.Bottom + m.Snout.Top;
            // The snout block runs from 10 cells behind the front to Reach cells ahead of it.
            Box(m.CentreX - m.Half, m.CentreX + m.Half, m.Bottom, m.Top, m.Front - 10, m.Front + m.Reach, MobMaterial.HairBlack);

            // At each step j forward, everything above BridgeAt(j) is removed, along with both
            // edge cells on the bridge row. This slopes the top and bevels its corners.
            for (int j = 1; j <= m.Reach; j++)
            {
                Carve(m.CentreX - m.Half, m.CentreX + m.Half, m.BridgeAt(j) + 1, m.Top, m.Front + j, m.Front + j);
                Carve(m.CentreX - m.Half, m.CentreX - m.Half, m.BridgeAt(j), m.BridgeAt(j), m.Front + j, m.Front + j);
                Carve(m.CentreX + m.Half, m.CentreX + m.Half, m.BridgeAt(j), m.BridgeAt(j), m.Front + j, m.Front + j);
            }

            // k runs from -Span to Span along the mouth. Upper(k) turns each position into (x, s)
            // offsets from CentreX and Front.
            m.Span = m.Half + m.Reach - 1;
            m.LowHalf = m.Half - 1;
            m.LowReach = m.Reach - 1;
            m.Open = new Dictionary<(int, int), (int, int)>();

            // Within Half, the mouth is hollowed 5 cells back; at or beyond Half, it is hollowed 4
            // cells inward. Later passes look up these positions in Open.
            for (int k = -m.Span; k <= m.Span; k++)
            {
                var (x, s) = m.Upper(k);
                int inward = -Math.Sign(k);
                for (int y = m.RowFrom(k); y <= m.RowTo(k); y++)
                {
                    if (Math.Abs(k) <= m.Half)
                        for (int q = 0; q <= 4; q++)
                            m.Hollow(x, y, s - q);
                    if (Math.Abs(k) >= m.Half)
                        for (int r = 0; r <= 3; r++)
                            m.Hollow(x + inward * r, y, s);
                }
            }

            // This pass lines the cavity one step past the hollow depth with EyeDark, skipping
            // positions that are already open.
            for (int k = -m.Span; k <= m.Span; k++)
            {
                var (x, s) = m.Upper(k);
                int inward = -Math.Sign(k);
                for (int y = m.RowFrom(k); y <= m.RowTo(k); y++)
                {
                    if (Math.Abs(k) <= m.Half && !m.Open.ContainsKey((x, s - 5)))
                        Put(m.CentreX + x, y, m.Front + s - 5, MobMaterial.EyeDark);
                    if (Math.Abs(k) >= m.Half && !m.Open.ContainsKey((x + inward * 4, s)))
                        Put(m.CentreX + x + inward * 4, y, m.Front + s, MobMaterial.EyeDark);
                }
            }

            for (int x = -m.Half; x <= m.Half; x++)
            {
                // The front column is cut from the bottom up to just below the opening's low row.
                // Where there is no opening, it is cut up to Bottom + 2.
                int chinTop = (m.Open.TryGetValue((x, m.Reach), out var chin) ? chin.Item1 : m.Bottom + 3) - 1;
                Carve(m.CentreX + x, m.CentreX + x, m.Bottom, chinTop, m.Front + m.Reach, m.Front + m.Reach);
            }
            for (int side = -1; side <= 1; side += 2)
            {
                for (int d = 1; d < m.Reach; d++)
                {
                    // The same cut is applied along both jaw sides, for every step before the tip.
                    int jawTop = (m.Open.TryGetValue((side * m.Half, d), out var jaw) ? jaw.Item1 : m.Bottom + 3) - 1;
                    Carve(m.CentreX + side * m.Half, m.CentreX + side * m.Half, m.Bottom, jawTop, m.Front + d, m.Front + d);
                }
            }

            // noseBottom sits 2 rows above the highest opening row across the nose columns. Every
            // one of these columns must be in Open at Reach, or the indexer throws.
            int noseBottom = int.MinValue;
            for (int x = -m.Snout.NoseHalf; x <= m.Snout.NoseHalf; x++)
                noseBottom = Math.Max(noseBottom, m.Open[(x, m.Reach)].Item2 + 2);
            int bridge = m.BridgeAt(m.Reach);
            for (int y = noseBottom; y <= bridge; y++)
            {
                // The nose's top row is one cell narrower on each side.
                int w = y == bridge ? m.Snout.NoseHalf - 1 : m.Snout.NoseHalf;
                Box(m.CentreX - w, m.CentreX + w, y, y, m.Front + m.Reach + 1, m.Front + m.Reach + 1, MobMaterial.HairBlack);
            }
            for (int side = -1; side <= 1; side += 2)
            {
                // Each nostril is a 2 by 2 hole, with Crystal placed one cell behind it.
                for (int x = m.Snout.NoseHalf - 3; x <= m.Snout.NoseHalf - 2; x++)
                {
                    for (int y = noseBottom; y <= noseBottom + 1; y++)
                    {
                        Carve(m.CentreX + side * x, m.CentreX + side * x, y, y, m.Front + m.Reach, m.Front + m.Reach + 1);
                        Put(m.CentreX + side * x, y, m.Front + m.Reach - 1, MobMaterial.Crystal);
                    }
                }
            }

            m.Weak = null;
            // Crown teeth are 3 wide on a pitch of 6; other heads use 2 wide on a pitch of 5.
            int pitch = h.Crown ? 6 : 5;
            int width = h.Crown ? 3 : 2;
            // Fangs sit just outside both mouth corners.
            var teeth = new List<(int From, int To, bool Fang, bool Centre)>
            {
                (-m.Half - 1, -m.Half, true, false),
                (m.Half, m.Half + 1, true, false),
            };
            // Tooth t starts at pitch * t - 1, so t = 0 covers the centre. With a pitch of 5 and a
            // width of 2, t = 1 covers 4 to 5. Teeth that touch or overlap a fang, or run past
            // Span - 1, are skipped.
            for (int t = -8; t <= 8; t++)
            {
                int from = -1 + pitch * t;
                int to = from + width - 1;
                if (from >= -(m.Span - 1) && to <= m.Span - 1 &&
                    !teeth.Any(o => o.Fang && from <= o.To + 1 && to >= o.From - 1))
                    teeth.Add((from, to, false, t == 0));
            }
            // Sorting by position puts neighbours next to each other, so the gap between them can
            // be found.
            teeth.Sort((p, q) => p.From.CompareTo(q.From));

            for (int i = 0; i < teeth.Count; i++)
            {
                var (from, to, fang, centre) = teeth[i];
                // Mix seeds the variation per tooth, and bit 4 adds 0 or 1 to the length.
                uint mix = Mix(from, 0, m.Spec.Salt, _seed);
                bool outer = Math.Min(Math.Abs(from), Math.Abs(to)) > m.Half;
                int length = fang ? (h.Crown ? 6 : 4 + m.Spec.FangBoost)
                    : outer ? 2
                    : centre && h.Crown ? 4 + (int)((mix >> 4) % 2u)
                    : h.Crown ? 2 + (int)((mix >> 4) % 2u)
                    : 3;
                // The length is capped at a fraction of the room the mouth has at that point. A
                // result below 1 means no tooth is drawn.
                length = Math.Min(length, (int)(m.Room(m.Upper, from, to) * (fang ? 0.7f : 0.55f)));
                if (length >= 1)
                    m.Teeth(m.Upper, from, to, length, true, centre);

                if (i + 1 >= teeth.Count)
                    continue;
                int gapFrom = to + 1;
                int gapTo = teeth[i + 1].From - 1;
                if (gapTo < gapFrom)
                    continue;
                // Lower teeth go in the middle of the gap between upper teeth, at most 2 wide. A
                // gap from 2 to 5 gives a lower tooth at 3 to 4.
                int gapWidth = Math.Min(2, gapTo - gapFrom + 1);
                int lowFrom = gapFrom + (gapTo - gapFrom + 1 - gapWidth) / 2;
                int lowTo = lowFrom + gapWidth - 1;
                // Lower teeth closer than 2 cells to the end of the lower jaw are skipped.
                if (Math.Max(Math.Abs(lowFrom), Math.Abs(lowTo)) > m.LowHalf + m.LowReach - 2)
                    continue;
                // A lower fang sits on the inner side of an upper fang: just right of the left
                // fang, or just left of the right fang.
                bool lowFang = teeth[i + 1].Fang && teeth[i + 1].From > 0 || fang && from < 0;
                bool lowOuter = Math.Min(Math.Abs(lowFrom), Math.Abs(lowTo)) > m.LowHalf;
                int lowLength = lowFang ? 4
                    : lowOuter ? 2
                    : 2 + (int)((Mix(lowFrom, 1, m.Spec.Salt, _seed) >> 4) % 2u);
                lowLength = Math.Min(lowLength, (int)(m.Room(m.Lower, lowFrom, lowTo) * (lowFang ? 0.5f : 0.4f)));
                if (lowLength >= 1)
                    m.Teeth(m.Lower, lowFrom, lowTo, lowLength, false, false);
            }

            // The bone lip follows the same path as the upper teeth, on the rows given by LipRow.
            Lip(m.CentreX, m.Front, m.Span, m.Upper, m.LipRow);

            // throat is the middle row of the opening at the centre column of the tip.
            int throat = (m.Open[(0, m.Reach)].Item2 + m.Open[(0, m.Reach)].Item1 + 1) / 2;
            for (int x = -1; x <= 0; x++)
            {
                for (int d = 0; d <= 1; d++)
                {
                    // Only cells that already exist, 5 cells behind the tip, are painted, so the
                    // mouth's shape is unchanged.
                    if (_g.Has(m.CentreX + x, throat - d, m.Front + m.Reach - 5))
                        _g.Paint(m.CentreX + x, throat - d, m.Front + m.Reach - 5, MobMaterial.Crystal);
                }
            }

            for (int side = -1; side <= 1; side += 2)
                Eye(h, side);
            Brow(h);
            RoundMuzzle(h, m.Open);

            MobMarkData weak = m.Weak;
            // If nothing set Weak, the fallback is the centre column at the top of the opening at
            // the tip.
            if (weak == null)
            {
                weak = new MobMarkData();
                weak.X = m.CentreX;
                weak.Y = m.RowTo(0);
                weak.S = m.Front + m.Reach;
            }
            return weak;
        }

        // Rounds off the snout's outer edges where no mouth opening is.
        private void RoundMuzzle(HeadSpec h, Dictionary<(int, int), (int, int)> open)
        {
            // This tests whether a cell lies outside a quarter circle centred at (radius - 0.5,
            // radius - 0.5). With radius 3, only cell (0,0) is outside; with radius 4, cells
            // (0,0), (1,0) and (0,1) are outside. With radius 2, only (0,0) is outside.
            bool Outside(int dx, int dy, int radius) =>
                (radius - 0.5f - dx) * (radius - 0.5f - dx) + (radius - 0.5f - dy) * (radius - 0.5f - dy) > radius * radius;

            SnoutSpec n = h.Snout;
            int cx = h.CentreX;
            int sf = h.S1;
            int bottom = h.Y0;
            int half = n.Half;
            int reach = n.Reach;
            int top = bottom + n.Top;
            // This matches the bridge slope that Face carved.
            int BridgeAt(int d) => top - (int)MathF.Floor((float)(n.Drop * Math.Clamp(d, 0, reach)) / reach);

            int round = h.Crown ? 4 : 3;
            for (int d = 1; d <= reach; d++)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int i = 0; i < round; i++)
                    {
                        for (int j = 0; j < round; j++)
                        {
                            if (!Outside(i, j, round))
                                continue;
                            int x = side * (half - i);
                            int y = BridgeAt(d) - j;
                            int s = sf + d;
                            // Cells at or below two rows above the opening's high row are kept, so
                            // the upper lip and teeth are not rounded away.
                            if (open.TryGetValue((x, Math.Max(1, d)), out var o) && y <= o.Item2 + 2)
                                continue;
                            // The nose area on the last two steps is kept.
                            if (d >= reach - 1 && Math.Abs(x) <= n.NoseHalf)
                                continue;
                            // Only hair cells are cleared, so bone, teeth and crystal stay.
                            if (_g.Has(cx + x, y, s) && _g.At(cx + x, y, s) == MobMaterial.HairBlack)
                                _g.Clear(cx + x, y, s);
                        }
                    }
                }
            }

            // This rounds the lower outer edges of the jaw, one cell per step and side.
            for (int d = 1; d < reach; d++)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        for (int j = 0; j < 2; j++)
                        {
                            if (!Outside(i, j, 2))
                                continue;
                            int x = side * (half - 1 - i);
                            int y = bottom + j;
                            int s = sf + d;
                            if (open.TryGetValue((x, d), out var o) && y >= o.Item1 - 2)
                                continue;
                            if (_g.Has(cx + x, y, s) && _g.At(cx + x, y, s) == MobMaterial.HairBlack)
                                _g.Clear(cx + x, y, s);
                        }
                    }
                }
            }

            // The bottom row one step behind the tip is cleared across the width, except where the
            // opening reaches down to within 2 rows of it.
            for (int x = -half + 1; x <= half - 1; x++)
            {
                int s = sf + reach - 1;
                if (open.TryGetValue((x, reach), out var o) && bottom >= o.Item1 - 2)
                    continue;
                if (_g.Has(cx + x, bottom, s) && _g.At(cx + x, bottom, s) == MobMaterial.HairBlack)
                    _g.Clear(cx + x, bottom, s);
            }
        }

        // A bone lip along the mouth, with vertical steps filled in.
        private void Lip(int cx, int sf, int span, Func<int, (int, int)> at, Func<int, int> row)
        {
            for (int k = -span; k <= span; k++)
            {
                var (x, s) = at(k);
                Put(cx + x, row(k), sf + s, MobMaterial.Bone);
            }
            // Where neighbouring rows differ by more than 1, the rows between them are filled with
            // bone. The previous column is preferred, and only hair cells are replaced.
            for (int k = -span + 1; k <= span; k++)
            {
                var (px, ps) = at(k - 1);
                var (x, s) = at(k);
                int prevRow = row(k - 1);
                int thisRow = row(k);
                for (int y = Math.Min(prevRow, thisRow) + 1; y < Math.Max(prevRow, thisRow); y++)
                {
                    if (_g.Has(cx + px, y, sf + ps) && _g.At(cx + px, y, sf + ps) == MobMaterial.HairBlack)
                        Put(cx + px, y, sf + ps, MobMaterial.Bone);
                    else if (_g.Has(cx + x, y, sf + s) && _g.At(cx + x, y, sf + s) == MobMaterial.HairBlack)
                        Put(cx + x, y, sf + s, MobMaterial.Bone);
                }
            }
        }

        // The shape of one head's mouth while it is being cut.
        private sealed partial class Mouth
        {
            /// <summary>
            /// Owner gives the Mouth methods access to the Sculptor whose grid is being cut.
            /// </summary>
            public Sculptor Owner;
            public FaceSpec Spec;
            public SnoutSpec Snout;
            public int CentreX;
            public int Front;
            public int Bottom;
            public int Half;
            public int Reach;
            public int Top;
            public int Span;
            public int LowHalf;
            public int LowReach;
            /// <summary>
            /// The key is the (x, s) offset. The code above reads Item1 as the opening's lowest row
            /// and Item2 as its highest.
            /// </summary>
            public Dictionary<(int, int), (int, int)> Open;
            /// <summary>
            /// Face sets this to null before cutting teeth and uses it as the weak point when it is
            /// set.
            /// </summary>
            public MobMarkData Weak;
        }
    }
}
