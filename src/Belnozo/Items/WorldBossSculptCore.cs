/*
 * Sculpts a voxel boss on a grid of 128 by 128 by 64 cells, indexed by x, y and s. It carves eye
 * slits and raises brows on each head's front surface. It lays tentacles as Catmull-Rom tubes made
 * of balls, and tags each tentacle's cells with an owner id of slot + 1 through `_g.Current`.
 * `Tentacles` fills `_legs`, `_arms` and `_legRow` before calling `Fans`, which branches whips off
 * them, and `KeepApart`, which chips foreign cells near each tentacle's free part. Dilate and
 * Erode grow or shrink boolean masks one axis at a time. Surface, InFaceZone and Moat answer point
 * and region queries.
 */
using System.Numerics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Items;

public static partial class WorldBossSculpt
{
    private sealed partial class Sculptor
    {
        /// <summary>
        /// t runs from 0 at the outer corner to 1 at the inner one. Without WhiteEyes the slit
        /// tapers at both ends and is widest near the inner end. With WhiteEyes it starts at 0.55 ×
        /// EyeThick and reaches full width at t ≈ 0.14, since 0.55 + 3.2 × 0.14 ≈ 1.
        /// </summary>
        private static float SlitWidth(FaceSpec f, float t)
        {
            if (!f.WhiteEyes)
                return f.EyeThick * (0.35f + 0.65f * t) * MathF.Pow(MathF.Sin(MathF.PI * (0.05f + 0.9f * t)), 0.45f);
            return f.EyeThick * MathF.Min(1f, 0.55f + 3.2f * t);
        }

        /// <summary>
        /// side is the sign (±1) that mirrors the U offsets about CentreX. Eye walks from the outer
        /// corner to the inner one and collects, for each column, the lowest and highest row of the
        /// slit. It then sinks each cell one step below the front surface and fills it with the eye
        /// material.
        /// </summary>
        private void Eye(HeadSpec h, int side)
        {
            var f = h.Face;
            int cx = h.CentreX, s1 = h.S1, by = h.Y0;
            float outU = side * f.EyeOutU, outV = by + f.EyeOutV, inU = side * f.EyeInU, inV = by + f.EyeInV;
            // The walk takes about 2.5 samples per cell of corner-to-corner distance, so no column
            // between the corners is skipped. For a distance of 4, steps is 10.
            int steps = (int)MathF.Ceiling(MathF.Sqrt((inU - outU) * (inU - outU) + (inV - outV) * (inV - outV)) * 2.5f);
            var zone = new SortedDictionary<int, (int lo, int hi)>();
            var centreV = new Dictionary<int, float>();
            for (int step = 0; step <= steps; step++)
            {
                float t = (float)step / steps;
                float v = Lerp(outV, inV, t);
                float w = SlitWidth(f, t);
                int u = cx + R(Lerp(outU, inU, t));
                int lo = R(v - w / 2f), hi = Math.Max(lo, R(v + w / 2f));
                // Several samples can round to the same column. Their row ranges are merged into
                // one, and centreV keeps the last sample's centre.
                zone[u] = zone.TryGetValue(u, out var z) ? (Math.Min(z.lo, lo), Math.Max(z.hi, hi)) : (lo, hi);
                centreV[u] = v;
            }
            // For the left eye (side < 0) the outer corner is the smallest column, and for the
            // right eye it is the largest.
            int outer = side < 0 ? zone.Keys.Min() : zone.Keys.Max();
            foreach (var (u, zz) in zone)
            {
                // A white eye gets one Decal gleam row per column. The column must be at least 3
                // away from the outer corner and span at least three rows. The row is the floored
                // centre clamped inside the slit, so it never touches the rim. Other columns get
                // int.MinValue, which matches no row.
                int gleamRow = f.WhiteEyes && Math.Abs(u - outer) >= 3 && zz.hi - zz.lo >= 2
                    ? Math.Clamp((int)MathF.Floor(centreV[u]), zz.lo + 1, zz.hi - 1) : int.MinValue;
                for (int v = zz.lo; v <= zz.hi; v++)
                {
                    var s = FrontAt(u, v, s1, h.S0);
                    if (!s.HasValue) continue;
                    // The surface cell is carved and the colour goes one step deeper (s − 1), so
                    // the eye sits recessed.
                    Carve(u, u, v, v, s.Value, s.Value);
                    Put(u, v, s.Value - 1, f.WhiteEyes && v != gleamRow ? MobMaterial.HairBlack : MobMaterial.Decal);
                }
                // Dark eyes get a dotted Bone line two rows past the slit's top edge, on every
                // other column counted from CentreX.
                if (!f.WhiteEyes && ((u - cx) & 1) == 0)
                {
                    var s = FrontAt(u, zz.hi + 2, s1, h.S0);
                    if (s.HasValue) Put(u, zz.hi + 2, s.Value, MobMaterial.Bone);
                }
            }
            // A cracked eye gets 10 Bone cells at 40% of the way in, from cv + 5 down to cv − 4.
            // The cells below cv shift one column, which gives the line a jog.
            if (f.CrackedEye == side)
            {
                int cu = cx + R(Lerp(outU, inU, .4f));
                int cv = R(Lerp(outV, inV, .4f));
                for (int step = 5; step >= -4; step--)
                {
                    var s = FrontAt(cu + (step < 0 ? 1 : 0), cv + step, s1, h.S0);
                    if (s.HasValue) Put(cu + (step < 0 ? 1 : 0), cv + step, s.Value, MobMaterial.Bone);
                }
            }
        }

        /// <summary>
        /// Brow spans both eyes at once, reach = R(EyeOutU) + 2 columns either side of CentreX. For
        /// each column it follows the slit's upper edge and starts three rows past it.
        /// </summary>
        private void Brow(HeadSpec h)
        {
            var f = h.Face;
            int cx = h.CentreX, s1 = h.S1, by = h.Y0;
            int thick = h.Crown ? 4 : 3;
            int reach = R(f.EyeOutU) + 2;
            for (int du = -reach; du <= reach; du++)
            {
                int adu = Math.Abs(du);
                // This maps |du| onto the same t as SlitWidth: EyeOutU gives 0 and EyeInU gives 1,
                // clamped so that columns outside the eye span reuse the end values.
                float t = Math.Clamp(((float)f.EyeOutU - adu) / (f.EyeOutU - f.EyeInU), 0f, 1f);
                float centreV = Lerp(f.EyeOutV, f.EyeInV, t);
                int brow0 = by + R(centreV + SlitWidth(f, t) / 2f) + 3;
                // Between the eyes the brow dips 0.6 rows per column toward the centre, truncated.
                // With EyeInU = 4 at du = 0, it drops 2 rows.
                if (adu < f.EyeInU) brow0 -= (int)((f.EyeInU - adu) * .6f);
                for (int v = brow0; v < brow0 + thick; v++)
                {
                    var s = FrontAt(cx + du, v, s1, h.S0); if (!s.HasValue) continue;
                    // Each brow cell stands one to three cells proud of the surface. The last row
                    // is HairBlack as a dark edge and the rest are Bone.
                    BoxOver(cx + du, cx + du, v, v, s.Value + 1, s.Value + 3, v == brow0 + thick - 1 ? MobMaterial.HairBlack : MobMaterial.Bone);
                }
            }
        }

        /// <summary>
        /// Lay samples a uniform Catmull-Rom curve through the control points, with W as the
        /// radius. It records points, radii of at least 0.5 and cumulative arc length in the
        /// returned Strand. It then stamps balls along a twisted centre line and swells them at
        /// knuckles. Ownership of the stamped cells comes from whatever `_g.Current` is at the
        /// time.
        /// </summary>
        private Strand Lay(Vector4[] control, in StrandStyle style)
        {
            var s = new Strand();
            float along = 0f; Vector3? prev = null;
            for (int i = 0; i < control.Length - 1; i++)
            {
                // End segments reuse the end point as their missing neighbour, so the curve passes
                // through the first and last control points.
                var p0 = control[Math.Max(0, i - 1)]; var p1 = control[i]; var p2 = control[i + 1]; var p3 = control[Math.Min(control.Length - 1, i + 2)];
                float chord = Vector3.Distance(new Vector3(p1.X, p1.Y, p1.Z), new Vector3(p2.X, p2.Y, p2.Z));
                // This gives a sample about every 0.35 cells, and at least 2 per segment. Each
                // segment excludes t = 1, and the final point is appended after the loop.
                int steps = Math.Max(2, (int)MathF.Ceiling(chord / .35f));
                for (int k = 0; k < steps; k++)
                {
                    var q = Spline(p0, p1, p2, p3, (float)k / steps);
                    var pt = new Vector3(q.X, q.Y, q.Z);
                    if (prev.HasValue) along += Vector3.Distance(prev.Value, pt); prev = pt;
                    s.Points.Add(pt); s.Radii.Add(MathF.Max(.5f, q.W)); s.Along.Add(along);
                }
            }
            var last = control[^1];
            s.Points.Add(new Vector3(last.X, last.Y, last.Z)); s.Radii.Add(MathF.Max(.5f, last.W));
            s.Along.Add(along + (prev.HasValue ? Vector3.Distance(prev.Value, new Vector3(last.X, last.Y, last.Z)) : 0f));

            int n = s.Points.Count;
            var centre = new Vector3[n]; var frames = new (Vector3 n, Vector3 b)[n];
            for (int i = 0; i < n; i++)
            {
                var tan = s.Tangent(i);
                // The reference axis switches to X when the tangent is nearly vertical, because a
                // cross product with a near-parallel Y would be close to zero.
                var using_ = MathF.Abs(tan.Y) < .9f ? Vector3.UnitY : Vector3.UnitX;
                var aa = Vector3.Normalize(Vector3.Cross(tan, using_)); var bb = Vector3.Cross(tan, aa);
                frames[i] = (aa, bb);
                float ang = s.Along[i] / style.TwistPitch * MathF.PI * 2f;
                // The centre circles the spline once per TwistPitch of arc length. Its offset is
                // Twist scaled down on tubes thinner than radius 3. With Twist 0.6 and r 1.5 the
                // offset is 0.3.
                float sw = style.Twist * MathF.Min(1f, s.Radii[i] / 3f);
                centre[i] = s.Points[i] + (aa * MathF.Cos(ang) + bb * MathF.Sin(ang)) * sw;
            }
            for (int i = 0; i < n; i++)
            {
                float ph = (s.Along[i] % style.KnuckleEvery) / style.KnuckleEvery;
                // A knuckle is a smoothstepped bump centred mid-way through each KnuckleEvery
                // stretch, nonzero only within ±0.13 of that phase. With KnuckleEvery 9, along 4.5
                // gives a band of 1, and along 5.67 gives 0.
                float band = MathF.Max(0f, 1f - MathF.Abs(ph - .5f) / .13f); band = band * band * (3 - 2 * band);
                float r = s.Radii[i] * (1f + style.Swell * band);
                var material = band > .62f ? style.Band : style.Main;
                // Thick lobed sections become three balls, 120° apart at 0.42r from the centre,
                // each of radius 0.66r. The trio turns a little faster than the twist, one turn
                // per 0.8 × TwistPitch.
                if (style.Lobed && r > 2.3f)
                {
                    var (n2, bb) = frames[i];
                    float a0 = s.Along[i] / (style.TwistPitch * .8f) * MathF.PI * 2f;
                    for (int k = 0; k < 3; k++)
                    {
                        float ang = a0 + k * MathF.PI * 2f / 3f;
                        Ball(centre[i] + (n2 * MathF.Cos(ang) + bb * MathF.Sin(ang)) * r * .42f, r * .66f, material);
                    }
                }
                else Ball(centre[i], r, material);
            }
            return s;
        }

        /// <summary>
        /// This is the uniform Catmull-Rom basis applied to all four components: t = 0 returns b
        /// and t = 1 returns c.
        /// </summary>
        private static Vector4 Spline(Vector4 a, Vector4 b, Vector4 c, Vector4 d, float t)
            => .5f * (2f * b + (c - a) * t + (2f * a - 5f * b + 4f * c - d) * t * t + (3f * b - a - 3f * c + d) * t * t * t);
        private static Vector4[] Ctrl(params (float x, float y, float z, float r)[] points)
            => points.Select(p => new Vector4(p.x, p.y, p.z, p.r)).ToArray();

        /// <summary>
        /// Owner ids are slot + 1 (1–8). Resetting to 0 afterwards keeps later stamps unowned, and
        /// KeepApart and GuardTentacles treat owner 0 as not a tentacle.
        /// </summary>
        private Strand LayAs(int slot, Vector4[] control, in StrandStyle style)
        {
            _g.Current = (byte)(slot + 1);
            var s = Lay(control, in style);
            _g.Current = 0;
            return s;
        }

        /// <summary>
        /// Slots 0–3 are legs and 4–7 are arms. Main and band materials are both HairBlack, so
        /// knuckles change only the radius.
        /// </summary>
        private void Tentacles()
        {
            StrandStyle Style(int seedOf, float twist, float pitch, float knuckle, float swell, bool lobed)
                => new(twist, pitch, knuckle, swell, MobMaterial.HairBlack, MobMaterial.HairBlack, seedOf, lobed);
            _legs[0] = LayAs(0, Ctrl((58, 50, 38, 3.6f), (54, 43, 42, 3.4f), (47, 35, 48, 3.1f), (40, 27, 54, 2.8f), (35, 19, 57, 2.4f), (33, 12, 58, 1.9f), (28, 6, 56, 1.3f), (22, 2, 53, 0.6f)),
                Style(101, .6f, 24f, 9f, .22f, true));
            _legs[1] = LayAs(1, Ctrl((60, 49, 28, 3.6f), (57, 42, 24, 3.4f), (50, 34, 20, 3.1f), (40, 25, 15, 2.8f), (28, 17, 12, 2.4f), (17, 10, 11, 1.9f), (9, 5, 12, 1.3f), (4, 2, 15, .6f)),
                Style(102, .6f, 22f, 10f, .2f, true));
            _legs[2] = LayAs(2, Ctrl((68, 49, 28, 3.4f), (71, 42, 24, 3.3f), (73, 34, 18, 3.0f), (71, 26, 14, 2.6f), (75, 19, 10, 2.1f), (79, 13, 8, 1.6f), (77, 8, 6, 1.1f), (80, 4, 5, .6f)),
                Style(103, .5f, 23f, 8f, .24f, true));
            _legs[3] = LayAs(3, Ctrl((70, 50, 36, 3.6f), (76, 42, 37, 3.4f), (82, 33, 36, 3.1f), (87, 24, 35, 2.8f), (93, 16, 33, 2.3f), (97, 10, 31, 1.8f), (102, 5, 29, 1.3f), (108, 2, 27, .6f)),
                Style(104, .6f, 25f, 9f, .22f, true));
            _arms[0] = LayAs(4, Ctrl((58, 59, 32, 3.4f), (49, 58, 36, 3.3f), (38, 55, 41, 3.1f), (27, 50, 43, 2.8f), (17, 43, 45, 2.4f), (11, 35, 46, 2f), (9, 28, 45, 1.6f), (10, 23, 44, 1.2f), (13, 20, 43, .8f), (17, 20, 42, .6f)),
                Style(201, .7f, 21f, 8f, .28f, true));
            _arms[1] = LayAs(5, Ctrl((70, 59, 32, 3.4f), (82, 57, 36, 3.3f), (95, 55, 42, 3.1f), (107, 52, 44, 2.8f), (116, 46, 45, 2.4f), (120, 37, 44, 2.1f), (119, 28, 43, 1.8f), (117, 20, 42, 1.5f), (118, 12, 41, 1.1f), (121, 6, 40, .8f), (123, 2, 39, .6f)),
                Style(202, .7f, 22f, 8f, .28f, true));
            _arms[2] = LayAs(6, Ctrl((62, 77, 31, 3.2f), (55, 78, 23, 3.1f), (47, 79, 16, 2.9f), (39, 81, 11, 2.6f), (31, 84, 7, 2.2f), (25, 87, 5, 1.7f), (20, 89, 4, 1.2f), (16, 90, 4, .8f), (13, 90, 5, .6f)),
                Style(203, .4f, 26f, 10f, .22f, false));
            _arms[3] = LayAs(7, Ctrl((64, 75, 31, 4.4f), (72, 75, 22, 4.6f), (81, 75, 14, 4.7f), (92, 76, 9, 4.7f), (103, 80, 7, 4.6f), (109, 88, 7, 4.5f), (111, 98, 8, 4.3f), (110, 108, 10, 4f), (106, 115, 12, 3.6f), (100, 119, 16, 3.2f), (95, 121, 23, 2.8f), (92, 122, 30, 2.3f), (91, 122, 36, 1.8f), (92, 121, 41, 1.3f), (94, 120, 44, .9f), (96, 119, 46, .6f)),
                Style(204, .5f, 28f, 12f, .2f, true));
            // A leg's row is the floored Y of its point 18 cells along. Fans, LashClear and
            // KeepApart treat Y below it as the leg's free part, so it must be set before they
            // run.
            for (int i = 0; i < 4; i++)
                _legRow[i] = (int)MathF.Floor(_legs[i].Points[_legs[i].IndexAt(18f)].Y);
            Fans();
            KeepApart();
        }

        /// <summary>Whips branching off mid-length.</summary>
        private void Fans()
        {
            // Only slots 0–5 get a whip, one each, and the random source is seeded per slot so
            // results repeat.
            int laid = 0, refused = 0;
            for (int slot = 0; slot < 6; slot++)
            {
                var strand = slot < 4 ? _legs[slot] : _arms[slot - 4];
                bool leg = slot < 4;
                byte makes = (byte)(slot + 1);
                int whips = 1;
                var r = new Random(_seed + 300 + slot);
                for (int k = 0; k < whips; k++)
                {
                    float startAlong = strand.Length * (leg ? .55f : .6f);
                    int idx = strand.IndexAt(startAlong);
                    var start = strand.Points[idx];
                    // The whip starts at 55% of a leg's length or 60% of an arm's. It is skipped
                    // unless that point is at least 4 cells into the free part: below the leg row,
                    // or outward of the arm column on the arm's own side of x = 64.
                    if (!(leg ? start.Y < _legRow[slot] - 4 : _armColumn[slot - 4] < 64 ? start.X < _armColumn[slot - 4] - 4 : start.X > _armColumn[slot - 4] + 4))
                        continue;
                    var tan = strand.Tangent(idx);
                    var up = MathF.Abs(tan.Y) < .9f ? Vector3.UnitY : Vector3.UnitX;
                    var n = Vector3.Normalize(Vector3.Cross(tan, up));
                    var b = Vector3.Cross(tan, n);
                    var outward = leg ? new Vector3(0, -1, 0) : new Vector3(0, -.4f, 0);
                    float remaining = strand.Length - startAlong;
                    bool placed = false;
                    for (int tries = 0; tries < 16 && !placed; tries++)
                    {
                        float ang = (float)r.NextDouble() * MathF.PI * 2f;
                        var sideways = n * MathF.Cos(ang) + b * MathF.Sin(ang);
                        float spread = .3f + .27f * (float)r.NextDouble();
                        var dir = Vector3.Normalize(tan + sideways * spread);
                        // The whip reaches 60–95% of the rest of the strand plus 8, capped at 30.
                        // With 20 remaining and a draw of 0.5 that is 23.5.
                        float reach = MathF.Min(30f, remaining * (.6f + .35f * (float)r.NextDouble()) + 8f);
                        var c1 = start + dir * reach * .34f + outward * reach * .04f;
                        var c2 = c1 + Vector3.Normalize(dir + tan * 2f) * reach * .33f + outward * reach * .08f;
                        var c3 = c2 + (tan + sideways * .15f) * reach * .3f + outward * reach * .1f;
                        // The whip starts at 0.42 × the parent's radius, at least 1.1, and tapers
                        // to 0.5 at the tip.
                        float rw = MathF.Max(1.1f, strand.Radii[idx] * .42f);
                        var control = new Vector4[] { new(start, rw), new(c1, rw * .75f), new(c2, rw * .5f), new(c3, .5f) };
                        // A rejected try draws a new angle. After 16 failures the slot gets no
                        // whip.
                        if (!LashClear(control, makes, slot)) { refused++; continue; }
                        _g.Current = makes;
                        var ctrl = control;
                        // The whip stamps with its parent's owner id, so KeepApart later treats it
                        // as part of that tentacle. The returned Strand is not kept.
                        var specific = new StrandStyle(0f, 20f, 6f, .3f, MobMaterial.HairBlack, MobMaterial.HairBlack, 400 + slot * 10 + k, false);
                        Lay(ctrl, specific);
                        _g.Current = 0;
                        laid++;
                        placed = true;
                    }
                }
            }
            Log($"whip fans: {laid} lashes laid ({refused} tries refused for running near another part)");
        }

        /// <summary>
        /// LashClear rejects a whip path if any sample leaves the canvas margins, comes within 2
        /// cells of the parent's leg row or arm column, or has a filled cell owned by anything but
        /// this tentacle, body included, in the 7×7×7 cube around it.
        /// </summary>
        private bool LashClear(Vector4[] control, byte mine, int slot)
        {
            for (int i = 0; i < control.Length - 1; i++)
            {
                var p0 = control[Math.Max(0, i - 1)]; var p1 = control[i]; var p2 = control[i + 1]; var p3 = control[Math.Min(control.Length - 1, i + 2)];
                // The samples are t = 0, 0.1, 0.2 and so on while t stays below 1. A segment's end
                // is checked as the next segment's t = 0.
                for (float t = 0f; t < 1f; t += .1f)
                {
                    var q = Spline(p0, p1, p2, p3, t);
                    if (q.X < 2 || q.X > 125 || q.Y < 1 || q.Y > 126 || q.Z < 2 || q.Z > 61) return false;
                    if (slot < 4 ? q.Y >= _legRow[slot] - 2 :
                        _armColumn[slot - 4] < 64 ? q.X >= _armColumn[slot - 4] - 2 : q.X <= _armColumn[slot - 4] + 2) return false;
                    int cx = (int)q.X, cy = (int)q.Y, cs = (int)q.Z;
                    for (int x = cx - 3; x <= cx + 3; x++) for (int y = cy - 3; y <= cy + 3; y++) for (int s = cs - 3; s <= cs + 3; s++)
                                if (_g.Has(x, y, s) && _g.Owner[Grid.Index(x, y, s)] != mine) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For each of the eight tentacles, KeepApart builds a mask of its filled cells inside its
        /// free part and grows it two cells along each axis. It then clears every other filled cell
        /// within that grown mask that is also in the free part.
        /// </summary>
        private void KeepApart()
        {
            int cut = 0, overwrote = 0;
            for (int slot = 0; slot < 8; slot++)
            {
                byte makes = (byte)(slot + 1);
                bool leg = slot < 4;
                int column = leg ? 0 : _armColumn[slot - 4];
                bool left = column < 64;
                bool Free(int x, int y) => leg ? y < _legRow[slot] : (left ? x < column : x > column);

                var halo = new bool[_g.Bytes.Length];
                for (int x = 0; x < 128; x++) for (int y = 0; y < 128; y++) if (Free(x, y)) for (int s = 0; s < 64; s++)
                {
                    int id = Grid.Index(x, y, s); if (_g.Owner[id] == makes && _g.Bytes[id] != 0) halo[id] = true;
                }
                for (int pass = 0; pass < 2; pass++)
                {
                    // The strides treat index / 8192 as x, (index / 64) % 128 as y and index % 64
                    // as s. One pass over all three axes grows a cell into a 3×3×3 cube, and two
                    // passes into a 5×5×5 cube.
                    halo = Dilate(halo, 128 * 64, 128);
                    halo = Dilate(halo, 64, 128);
                    halo = Dilate(halo, 1, 64);
                }
                for (int x = 0; x < 128; x++) for (int y = 0; y < 128; y++) if (Free(x, y)) for (int s = 0; s < 64; s++)
                {
                    int id = Grid.Index(x, y, s);
                    if (!halo[id] || _g.Bytes[id] == 0 || _g.Owner[id] == makes) continue;
                    // A cleared cell with a nonzero owner belonged to another tentacle. Owner 0
                    // cells are counted only in cut.
                    if (_g.Owner[id] != 0) overwrote++;
                    _g.ClearAt(id); cut++;
                }
            }
            Log($"kept the tentacles apart, chipped {cut} cells ({overwrote} of another tentacle)");
        }

        private void GuardTentacles()
        {
            // The guard covers every filled, owned cell. Four passes grow it by four cells along
            // each axis, a 9×9×9 cube per cell.
            var guard = new bool[_g.Bytes.Length];
            for (int i = 0; i < guard.Length; i++)
                guard[i] = _g.Bytes[i] != 0 && _g.Owner[i] != 0;
            for (int pass = 0; pass < 4; pass++)
            { guard = Dilate(guard, 128 * 64, 128); guard = Dilate(guard, 64, 128); guard = Dilate(guard, 1, 64); }
            _g.Guard = guard;
        }

        /// <summary>
        /// Dilate grows the mask by one cell along one axis. It reads only the input array, so one
        /// call grows one layer. The axis check stops growth at the canvas edge instead of wrapping
        /// into the next row.
        /// </summary>
        private static bool[] Dilate(bool[] cells, int stride, int extent)
        {
            var grown = new bool[cells.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                if (!cells[i]) continue;
                grown[i] = true;
                int axis = (i / stride) % extent;
                if (axis > 0) grown[i - stride] = true;
                if (axis < extent - 1) grown[i + stride] = true;
            }
            return grown;
        }

        /// <summary>
        /// Shrinks by one cell along a single axis, the other way from <see cref="Dilate"/>: a cell
        /// stays only when both its neighbours along the axis are filled. The canvas's edge counts
        /// as empty.
        /// </summary>
        private static bool[] Erode(bool[] cells, int stride, int extent)
        {
            // Reads the old array only, so one call peels exactly one layer.
            var kept = new bool[cells.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                if (!cells[i]) continue;
                int axis = (i / stride) % extent;
                // A run of three cells along the axis keeps only its middle one.
                kept[i] = axis > 0 && axis < extent - 1 && cells[i - stride] && cells[i + stride];
            }
            return kept;
        }

        /// <summary>
        /// A filled cell on the surface, with its outward normal.
        /// </summary>
        private sealed record Surf(int X, int Y, int S, Vector3 N);

        /// <summary>
        /// Surface scans the box clamped to the canvas. For each filled cell it sums unit vectors
        /// toward its empty face neighbours. When empty faces cancel, as in a one-cell-thick sheet
        /// open on both sides, the sum is zero and the cell is dropped.
        /// </summary>
        private List<Surf> Surface(int x0, int x1, int y0, int y1, int s0, int s1)
        {
            var list = new List<Surf>();
            for (int x = Math.Max(0, x0); x <= Math.Min(127, x1); x++)
                for (int y = Math.Max(0, y0); y <= Math.Min(127, y1); y++)
                    for (int s = Math.Max(0, s0); s <= Math.Min(63, s1); s++)
                    {
                        if (!_g.Has(x, y, s)) continue;
                        var n = Vector3.Zero;
                        if (!_g.Has(x + 1, y, s)) n.X += 1; if (!_g.Has(x - 1, y, s)) n.X -= 1;
                        if (!_g.Has(x, y + 1, s)) n.Y += 1; if (!_g.Has(x, y - 1, s)) n.Y -= 1;
                        if (!_g.Has(x, y, s + 1)) n.Z += 1; if (!_g.Has(x, y, s - 1)) n.Z -= 1;
                        // The components are integers, so any nonzero sum has a squared length of
                        // at least 1. Empty +x and +y faces give a normal of (0.707, 0.707, 0).
                        if (n.LengthSquared() > .1f) list.Add(new(x, y, s, Vector3.Normalize(n)));
                    }
            return list;
        }

        /// <summary>
        /// InFaceZone matches a head's column span and lifted row span, both padded by one, and any
        /// depth from seven cells behind the head's plate outward.
        /// </summary>
        private bool InFaceZone(int x, int y, int s)
        {
            foreach (var h in _heads)
            {
                if (x < h.X0 - 1 || x > h.X1 + 1) continue;
                int lift = h.LiftAt(Math.Clamp(x, h.X0, h.X1));
                if (y >= h.Y0 - 1 + lift && y <= h.Y1 + 1 + lift && s >= h.PlateAt(x) - 7) return true;
            }
            // Points in the central 50–78 square that no head claims are decided by depth alone, s
            // ≥ 37.
            if (x >= 50 && x <= 78 && y >= 50 && y <= 78) return s >= 37;
            return false;
        }

        /// <summary>
        /// Moat returns the index of the first head whose moat contains the point, or −1. The moat
        /// is four rows past the head's lifted top edge plus, on chin sides, four-column strips
        /// beside the head. Lift is read at the column clamped into the head's span.
        /// </summary>
        private int Moat(int x, int y, int s)
        {
            for (int idx = 0; idx < _heads.Count; idx++)
            {
                var h = _heads[idx];
                int cu = Math.Clamp(x, h.X0, h.X1);
                int lift = h.LiftAt(cu);
                int top = h.Y1 + lift;
                // Crown heads get strips on both sides, head 1 only on the X0 side, and head 2
                // only on the X1 side.
                bool chinA = h.Crown || idx == 1, chinB = h.Crown || idx == 2;
                int left = chinA ? h.X0 - 4 : h.X0, right = chinB ? h.X1 + 4 : h.X1;
                if (x >= left && x <= right && y > top && y <= top + 4) return idx;
                // A crown head's side strips start at mid-height, while other heads' strips start
                // two rows before Y0. With X0 = 30, Y1 = 20 and lift 0, the point (27, 22) lies in
                // a crown head's top band.
                int topStart = h.Crown ? (h.Y0 + h.Y1) / 2 + lift : h.Y0 - 2 + lift;
                if (y >= topStart && y <= top + 4)
                {
                    if (chinA && x >= h.X0 - 4 && x < h.X0) return idx;
                    if (chinB && x > h.X1 && x <= h.X1 + 4) return idx;
                }
            }
            return -1;
        }
    }
}
