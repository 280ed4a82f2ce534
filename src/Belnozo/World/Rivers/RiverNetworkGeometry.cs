using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    /// <summary>The bed's last piece past the handover, cut where it stops being banked, for the
    /// mouth clipping; none where there is no such piece.</summary>
    private (float[] X, float[] Z)? VisibleBed(int c)
    {
        var course = _drainage.Courses[c];
        // Only trunk courses rooted at the sea or a lagoon inlet get a visible bed. The && binds
        // tighter than ||, so any non-trunk course returns here.
        if (!course.IsTrunk || course.Root != CourseRoot.Ocean && course.Root != CourseRoot.LagoonInlet)
            return null;
        var smooth = _smooth[c];
        // A course with fewer than two points or shorter than 8 blocks has no usable end heading.
        if (smooth.X.Length < 2 || smooth.Length < 8)
            return null;
        // The end and its heading are taken on a 4-block grid, not at the exact end of the smooth
        // course.
        var (endX, endZ, dirX, dirZ) = ProfileEnd(smooth);
        float len = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
        float halfWidth = BedHalfWidth(c, smooth.Q[^1]);
        // The heading is normalised here. A near-zero last step gives no direction to test banking
        // against, so there is no bed.
        if (len < 1e-3f || !BankedAt(endX, endZ, dirX / len, dirZ / len, halfWidth))
            return null;

        if (HandOverAt(c, endX, endZ, dirX, dirZ) is not { } handOver)
            return null;
        // The handover is recorded before the collapse and length checks below, so it is kept even
        // when no mouth piece follows.
        _handOvers[c] = (endX, endZ, dirX, dirZ, handOver);
        // A hand-over that collapsed offers no handle for the surfaces to cut against.
        if (handOver.X.Length < 2)
            return null;

        var handArc = Arcs(handOver.X, handOver.Z);
        float hi = handArc[^1], stop = -1;
        // The walk steps 4 blocks at a time, clamped to hi, so the last sample lands exactly on
        // the end. For hi = 10 the samples are at 0, 4, 8 and 10. stop keeps the last banked arc,
        // and stays -1 if the first sample is already unbanked.
        for (float a = 0; ; a = MathF.Min(a + 4, hi))
        {
            float clip = MathF.Min(a, hi);
            var (px, pz) = StraightRuns.PointAt(handOver.X, handOver.Z, handArc, handOver.X.Length, clip);
            var (tx, tz) = HeadingAt(handOver.X, handOver.Z, handArc, clip);
            if (!BankedAt(px, pz, tx, tz, halfWidth)) break;
            stop = clip;
            if (a >= hi) break;
        }
        // Fewer than 8 banked blocks past the handover is too short a piece to clip the mouth
        // with.
        if (stop < 8f)
            return null;

        var mouth = Cut(handOver.X, handOver.Z, handArc, stop, handOver.Route);
        if (mouth.X.Length < 2)
            return null;
        return (mouth.X, mouth.Z);
    }

    private static (float EndX, float EndZ, float DirX, float DirZ) ProfileEnd(SmoothCourse smooth)
    {
        float length = smooth.Length;
        // For a length of 18, count is 5, so the end sits at arc 16 and the prior point at arc 12.
        // The true end at 18 is not used.
        int count = Math.Max(2, (int)MathF.Floor(length / 4f) + 1);
        var (endX, endZ) = PointAtArc(smooth, (count - 1) * 4f);
        var (priorX, priorZ) = PointAtArc(smooth, (count - 2) * 4f);
        return (endX, endZ, endX - priorX, endZ - priorZ);
    }

    private static float[] Arcs(float[] x, float[] z)
    {
        // Arc[i] is the distance from the first point to point i along the polyline.
        float[] arc = new float[x.Length];
        for (int i = 1; i < x.Length; i++) arc[i] = arc[i - 1] + Distance(x[i - 1], z[i - 1], x[i], z[i]);
        return arc;
    }

    private static SmoothCourse ChannelCourse(List<float> x, List<float> z, List<CoursePointFlags> flags)
    {
        int n = x.Count;
        var course = new SmoothCourse
        {
            X = x.ToArray(), Z = z.ToArray(),
            Q = new float[n], Node = Enumerable.Repeat(-1, n).ToArray(),
            Flags = flags.ToArray(), Offset = new float[n], NormalX = new float[n], NormalZ = new float[n],
        };
        // Both ends are always pins, so every channel has at least one piece between pins. An
        // empty list would fail here.
        course.Flags[0] |= CoursePointFlags.Pin;
        course.Flags[n - 1] |= CoursePointFlags.Pin;
        // Arc lengths are filled in only after every per-point array exists.
        Arc(course);
        return course;
    }

    private Channel? StraitChannel(int at)
    {
        var (lineX, lineZ) = _straitLines[at];
        if (lineX.Length < 2)
            return null;
        // The strait line is drawn between the bed's handover before it and the hold after it,
        // so the channel joins the bed's last piece instead of leaving a gap.
        var (handover, hold) = _straitEnds[at];
        var x = new List<float>();
        var z = new List<float>();
        var flags = new List<CoursePointFlags>();
        // The handover is added end-first so that the points run towards the line. Point 0 of the
        // handover and of the hold is skipped, and the line's own end points stand in for them.
        for (int k = handover.X.Length - 1; k >= 1; k--)
        {
            x.Add(handover.X[k]);
            z.Add(handover.Z[k]);
            flags.Add(CoursePointFlags.None);
        }
        for (int k = 0; k < lineX.Length; k++)
        {
            x.Add(lineX[k]);
            z.Add(lineZ[k]);
            // Only the two ends of the strait line are pinned and marked SchoolerEnd. The borrowed
            // points stay free.
            flags.Add(k == 0 || k == lineX.Length - 1 ? CoursePointFlags.Pin | CoursePointFlags.SchoolerEnd : CoursePointFlags.None);
        }
        for (int k = 1; k < hold.X.Length; k++)
        {
            x.Add(hold.X[k]);
            z.Add(hold.Z[k]);
            flags.Add(CoursePointFlags.None);
        }
        return new Channel
        {
            Kind = ChannelKind.Strait,
            Owner = at,
            HalfWidth = HalfWidth(_arriving[_drainage.Inlets[at].SeaBody]),
            Line = ChannelCourse(x, z, flags),
        };
    }

    /// <summary>A bed's channel, carrying the profile's tail from the last point within
    /// <see cref="LakeBedReach"/> of its end.</summary>
    private Channel? BedChannel(int id, in Bed bed)
    {
        if (bed.X.Length < 2) return null;
        var prof = _profile[id]!;
        var x = new List<float>(bed.X);
        var z = new List<float>(bed.Z);
        var flags = Enumerable.Repeat(CoursePointFlags.None, bed.X.Length).ToList();

        // Cut at the first sampled point within LakeBedReach of the profile's end.
        int cut = prof.Count - 1;
        while (cut > 0 && prof.Arc[^1] - prof.Arc[cut - 1] <= LakeBedReach) cut--;

        // The tail runs from cut through the last profile point. With arcs 0, 10, 20, 30 and a
        // reach of 15, cut stops at 2, so the tail holds points 2 and 3.
        int tailCount = prof.Count - cut;
        var channel = new Channel
        {
            Kind = ChannelKind.Bed,
            Owner = id,
            HalfWidth = prof.W[^1],
            Line = ChannelCourse(x, z, flags),
            TailX = prof.X.AsSpan(cut, tailCount).ToArray(),
            TailZ = prof.Z.AsSpan(cut, tailCount).ToArray(),
        };
        return channel;
    }


    /// <summary>Samples the channel every 8 blocks for banking, pins the ends of banked runs
    /// of at least 70 blocks, and marks each piece between pins that is banked throughout.</summary>
    private void FindBanks(Channel ch)
    {
        var line = ch.Line;
        float length = line.Length;
        var banked = new List<(float S, bool Banked)>();
        // Samples are 8 blocks apart, and the last one is clamped to the exact length, so the
        // final gap can be shorter. A zero-length line gets a single sample.
        for (float s = 0; ; s = MathF.Min(s + 8, length))
        {
            var (px, pz) = StraightRuns.PointAt(line.X, line.Z, line.Arc, line.X.Length, s);
            var (tx, tz) = HeadingAt(line.X, line.Z, line.Arc, s);
            banked.Add((s, BankedAt(px, pz, tx, tz, ch.HalfWidth)));
            if (s >= length) break;
        }
        // A gap of less than 48 blocks between banked samples joins the banking around it.
        for (int k = 1; k < banked.Count; k++)
        {
            if (banked[k].Banked || !banked[k - 1].Banked) continue;
            // Only a gap with banked samples on both sides is filled. A trailing unbanked stretch
            // stays unbanked. For example, banked at 16, unbanked at 24 to 40, banked at 48: 48 -
            // 16 = 32 < 48, so the gap fills.
            int j = k;
            while (j < banked.Count && !banked[j].Banked) j++;
            if (j < banked.Count && banked[j].S - banked[k - 1].S < 48)
                for (int m = k; m < j; m++) banked[m] = (banked[m].S, true);
            // Resuming at j skips the unbanked run just handled.
            k = j;
        }
        var breaks = new List<float>();
        for (int k = 0; k < banked.Count;)
        {
            if (!banked[k].Banked)
            {
                k++;
                continue;
            }
            int j = k;
            while (j + 1 < banked.Count && banked[j + 1].Banked) j++;
            float from = banked[k].S, to = banked[j].S;
            // Runs are measured sample to sample, so samples 0 to 72 make 72 blocks and qualify.
            if (to - from >= 70)
            {
                // The channel's start and end are already pins, so no break is added there.
                if (k > 0)
                    breaks.Add(from);
                if (j < banked.Count - 1)
                    breaks.Add(to);
            }
            k = j + 1;
        }
        foreach (float b in breaks)
            PinAt(line, b);
        var pins = PinArcs(line);
        // Pieces lie between consecutive pins, so there is one fewer piece than pins, or none.
        ch.Banked = new bool[Math.Max(0, pins.Length - 1)];
        for (int piece = 0; piece + 1 < pins.Length; piece++)
        {
            int total = 0, banking = 0;
            foreach (var (s, b) in banked)
            {
                // Samples within half a block of either pin belong to neither piece. A piece with
                // no interior sample is counted as unbanked.
                if (s <= pins[piece] + 0.5f || s >= pins[piece + 1] - 0.5f) continue;
                total++;
                if (b) banking++;
            }
            ch.Banked[piece] = total > 0 && banking == total;
        }
    }

    private static void PinAt(SmoothCourse line, float s)
    {
        int n = line.X.Length;
        // An existing point within one block of s is pinned instead of adding a near-duplicate
        // point.
        for (int i = 0; i < n; i++)
            if (MathF.Abs(line.Arc[i] - s) <= 1)
            {
                line.Flags[i] |= CoursePointFlags.Pin;
                return;
            }

        int next = 1;
        while (next < n && line.Arc[next] < s) next++;
        // A break past the last point adds nothing.
        if (next >= n) return;
        var (x, z) = StraightRuns.PointAt(line.X, line.Z, line.Arc, n, s);
        line.X = Insert(line.X, next, x);
        line.Z = Insert(line.Z, next, z);
        // Every per-point array must grow together so that their lengths stay equal. The new point
        // starts with no queue value, no node, no offset and no normal.
        line.Q = Insert(line.Q, next, 0f);
        line.Node = Insert(line.Node, next, -1);
        line.Flags = Insert(line.Flags, next, CoursePointFlags.Pin);
        line.Offset = Insert(line.Offset, next, 0f);
        line.NormalX = Insert(line.NormalX, next, 0f);
        line.NormalZ = Insert(line.NormalZ, next, 0f);
        // Arcs are recomputed because every index after next has shifted.
        Arc(line);
    }

    /// <summary>Where one channel is meant to be a surface cut: its straight windows and its
    /// straight runs, merged.</summary>
    private List<(float A, float B)> ChannelRegions(Channel ch)
    {
        var regions = WindowRegions(ch);
        regions.AddRange(RunRegions(ch));
        regions.Sort((u, v) => u.A.CompareTo(v.A));
        var merged = new List<(float A, float B)>();
        foreach (var r in regions)
        {
            // Regions that overlap or touch merge into one.
            if (merged.Count > 0 && r.A <= merged[^1].B)
                merged[^1] = (merged[^1].A, MathF.Max(merged[^1].B, r.B));
            else
                merged.Add(r);
        }
        return merged;
    }


    /// <summary>The straight runs along the channel, the bed's tail joined on ahead of it: the
    /// channel is walked in 16-block chunks, and a run of banked chunks that stays within 2
    /// blocks of its first chunk's line for more than 200 blocks counts as a region.</summary>
    private List<(float A, float B)> RunRegions(Channel ch)
    {
        var line = ch.Line;
        float[] xs = line.X, zs = line.Z, arc = line.Arc;
        float joined = 0;
        if (ch.TailX.Length >= 2)
        {
            int n = ch.TailX.Length;
            xs = new float[n + line.X.Length - 1];
            zs = new float[n + line.X.Length - 1];
            Array.Copy(ch.TailX, xs, n);
            Array.Copy(ch.TailZ, zs, n);
            Array.Copy(line.X, 1, xs, n, line.X.Length - 1);
            Array.Copy(line.Z, 1, zs, n, line.X.Length - 1);
            arc = Arcs(xs, zs);
            // joined is the tail's length. Combined arcs minus joined give positions on the
            // channel.
            joined = arc[n - 1];
        }
        int count = xs.Length;
        float length = arc[count - 1];
        // The chunks are equal in length, each at most 16 blocks. A length of 100 gives 7 chunks
        // of about 14.29 blocks.
        int cells = Math.Max(1, (int)MathF.Ceiling(length / 16));
        float span = length / cells;
        var points = new (float X, float Z)[cells + 1];
        for (int k = 0; k <= cells; k++) points[k] = StraightRuns.PointAt(xs, zs, arc, count, k * span);
        // The banked test is asked once per chunk; chunks over the tail count as banked.
        var straight = new bool[cells];
        for (int k = 0; k < cells; k++)
        {
            // A chunk that ends within the tail, with half a block of slack, is taken as banked
            // without testing.
            if ((k + 1) * span <= joined + 0.5f) { straight[k] = true; continue; }
            float dx = points[k + 1].X - points[k].X, dz = points[k + 1].Z - points[k].Z, d = MathF.Sqrt(dx * dx + dz * dz);
            straight[k] = d >= 1e-3f && BankedAt((points[k].X + points[k + 1].X) * 0.5f, (points[k].Z + points[k + 1].Z) * 0.5f, dx / d, dz / d, ch.HalfWidth);
        }
        var result = new List<(float A, float B)>();
        // Every banked chunk starts its own run, so runs overlap. ChannelRegions merges them.
        for (int k = 0; k < cells; k++)
        {
            if (!straight[k]) continue;
            float dx = points[k + 1].X - points[k].X, dz = points[k + 1].Z - points[k].Z, chord = MathF.Sqrt(dx * dx + dz * dz);
            if (chord < 1e-3f) continue;
            float ux = dx / chord, uz = dz / chord; // the chunk's direction along the channel
            // Extend the run while it stays banked and within 2 blocks of this chunk's line.
            float last = 0;
            int end = k;
            while (end < cells && straight[end])
            {
                float ex = points[end + 1].X - points[k].X, ez = points[end + 1].Z - points[k].Z;
                // The cross product is the sideways distance of the chunk end from the first
                // chunk's line.
                if (MathF.Abs(ex * uz - ez * ux) > 2) break;
                // last is the distance covered along that line, which is what must exceed 200.
                last = ex * ux + ez * uz;
                end++;
            }
            if (last <= 200) continue;
            // The run is shifted back by joined and clamped to the channel, so a run lying mostly
            // in the tail still yields only its channel part.
            float from = MathF.Max(0, k * span - joined), to = MathF.Min(line.Length, end * span - joined);
            if (to - from >= 1)
                result.Add((from, to));
        }
        return result;
    }

    /// <summary>The straight windows within each run of banked pieces, the bed's tail joined on
    /// where the run starts at the channel's start, clipped back to the banked pieces.</summary>
    private static List<(float A, float B)> WindowRegions(Channel ch)
    {
        var line = ch.Line;
        var pins = PinArcs(line);
        var raw = new List<(float A, float B)>();
        int pieces = Math.Min(ch.Banked.Length, pins.Length - 1);
        // An unbanked piece shorter than 48 blocks joins the banked pieces on either side. It
        // never does so at the first or last piece.
        bool Bridges(int i) => !ch.Banked[i] && i > 0 && i + 1 < pieces && ch.Banked[i - 1] && ch.Banked[i + 1] && pins[i + 1] - pins[i] < 48;
        for (int piece = 0; piece < pieces;)
        {
            if (!ch.Banked[piece]) { piece++; continue; }
            int last = piece;
            while (last + 1 < pieces && (ch.Banked[last + 1] || Bridges(last + 1))) last++;
            float from = pins[piece], to = pins[last + 1];
            int first = piece, stop = last;
            piece = last + 1;
            if (to - from < 1) continue;
            var (subX, subZ, subArc) = SubLine(line, from, to);
            // At the channel's start the bed's tail is joined on ahead of the piece, same as the runs.
            float joined = 0;
            if (from <= 0.5f && ch.TailX.Length >= 2)
            {
                int n = ch.TailX.Length;
                var jx = new float[n + subX.Length - 1];
                var jz = new float[n + subX.Length - 1];
                Array.Copy(ch.TailX, jx, n);
                Array.Copy(ch.TailZ, jz, n);
                Array.Copy(subX, 1, jx, n, subX.Length - 1);
                Array.Copy(subZ, 1, jz, n, subX.Length - 1);
                subX = jx; subZ = jz; subArc = Arcs(jx, jz);
                joined = subArc[n - 1];
            }
            foreach (var (subFrom, subTo) in StraightRuns.StraightWindows(subX, subZ, subArc, 250f, 4.5f, 8f))
            {
                // The window is shifted back by joined and clamped to the run.
                float a = MathF.Max(from, from + subFrom - joined), b = MathF.Min(to, from + subTo - joined);
                for (int i = first; i <= stop; i++)
                {
                    // Bridging pieces help find a window but are left out of the regions
                    // themselves.
                    if (!ch.Banked[i]) continue;
                    float ia = MathF.Max(a, pins[i]), ib = MathF.Min(b, pins[i + 1]);
                    if (ib - ia >= 1) raw.Add((ia, ib));
                }
            }
        }
        raw.Sort((u, v) => u.A.CompareTo(v.A));
        return raw;
    }

    private static (float[] X, float[] Z, float[] Arc) SubLine(SmoothCourse line, float a, float b)
    {
        int n = line.X.Length;
        var xs = new List<float>();
        var zs = new List<float>();
        var (ax, az) = StraightRuns.PointAt(line.X, line.Z, line.Arc, n, a);
        xs.Add(ax); zs.Add(az);
        for (int i = 0; i < n; i++)
            if (line.Arc[i] > a + 1e-3f && line.Arc[i] < b - 1e-3f)
            {
                xs.Add(line.X[i]); zs.Add(line.Z[i]);
            }
        var (bx, bz) = StraightRuns.PointAt(line.X, line.Z, line.Arc, n, b);
        xs.Add(bx); zs.Add(bz);
        float[] sx = xs.ToArray(), sz = zs.ToArray();
        return (sx, sz, Arcs(sx, sz));
    }

    /// <summary>Why a sideways lobe of the given amplitude between <paramref name="z0"/> and
    /// <paramref name="z1"/> would be refused, or <see cref="Refusal.None"/>.</summary>
    private Refusal CheckChannelLobe(Channel ch, int k, WanderNeighbours channels, float z0, float z1, float amplitude, int sign, float nx, float nz, float[] pins)
    {
        var line = ch.Line;
        int n = line.X.Length;
        // Steps are roughly 12 blocks apart, with at least 4. Steps 0 and steps are skipped
        // because the fade is zero there.
        int steps = Math.Max(4, (int)MathF.Ceiling((z1 - z0) / 12));
        // A bed keeps neighbouring rivers 90 blocks off, other channels 48.
        float halfWidth = ch.HalfWidth, intruder = ch.Kind == ChannelKind.Bed ? 90 : 48;
        var neighbours = _riverNeighbours;
        for (int step = 1; step < steps; step++)
        {
            float t = (float)step / steps;
            float z = z0 + (z1 - z0) * t;
            var (cx, cz) = StraightRuns.PointAt(line.X, line.Z, line.Arc, n, z);
            float fade = MathF.Sin(MathF.PI * t);
            // The sin² fade gives full amplitude at t = 0.5 and a quarter of it at t = 0.25,
            // further scaled near pins.
            float offset = sign * amplitude * fade * fade * PinFade(pins, z);
            if (MathF.Abs(offset) < 0.25f) continue;
            float px = cx + nx * offset, pz = cz + nz * offset;
            // Moved having one entry per point is taken to mean the line has been moved, so the
            // shift is measured from the base line.
            if (line.Moved.Length == n)
            {
                var (ox, oz) = StraightRuns.PointAt(line.BaseX, line.BaseZ, line.Arc, n, z);
                if (Distance(px, pz, ox, oz) > ShiftCap(pins, z)) return Refusal.Shift;
            }
            if (_villages is { } villageIndex && villageIndex.Nearby((int)MathF.Round(px), (int)MathF.Round(pz), 21) is { } village)
            {
                double were = Math.Sqrt(Math.Pow(px - village.X, 2) + Math.Pow(pz - village.Z, 2));
                double already = Math.Sqrt(Math.Pow(cx - village.X, 2) + Math.Pow(cz - village.Z, 2));
                // A lobe is refused only when it brings the channel more than a quarter block
                // closer to the village. Already being near is allowed.
                if (were < already - 0.25) return Refusal.KeepOut;
            }
            // Lake, neighbour and channel checks all refuse only what the lobe makes worse than
            // the current line.
            if (NearLake(px, pz) && !NearLake(cx, cz)) return Refusal.Lake;
            float naming = neighbours.Nearest(-1, px, pz, intruder);
            if (naming < intruder && naming < neighbours.Nearest(-1, cx, cz, intruder) - 0.5f) return Refusal.Neighbour;
            float taking = channels.Nearest(k, px, pz, 36);
            // Other channels are compared against their original lines, not their moved ones.
            if (taking < 36 && taking < channels.Original.Nearest(k, cx, cz, 36, int.MaxValue, -1) - 0.5f) return Refusal.Channel;
            const int deepSurface = 92;
            float support = halfWidth + 8;
            float sx = nx * sign, sz = nz * sign;
            // The bank on the bent side must stay at or above 92 at all times. The far side is
            // refused only if it newly drops.
            if (Height(px + sx * support, pz + sz * support) < deepSurface) return Refusal.Bank;
            if (Height(px - sx * support, pz - sz * support) < deepSurface && Height(cx - sx * support, cz - sz * support) >= deepSurface)
                return Refusal.Bank;
            // Farther banks and the climb are judged on even steps only.
            if (step % 2 != 0) continue;
            foreach (float offset2 in (ReadOnlySpan<float>)[halfWidth + 16, halfWidth + 24])
            {
                float ox = sx * offset2, oz = sz * offset2;
                if (Height(px + ox, pz + oz) < deepSurface && Height(cx + ox, cz + oz) >= deepSurface)
                    return Refusal.Bank;
            }
            // The surface may rise at most 2 above the higher of 92 and the current height.
            if (Height(px, pz) - Math.Max(deepSurface, Height(cx, cz)) > 2) return Refusal.Climb;
        }
        return Refusal.None;
    }

    // Which side of the original line the moved line lies on, by more than a block.
    private static int BentSide(SmoothCourse line, float s, float nx, float nz)
    {
        int n = line.X.Length;
        if (line.Moved.Length != n)
            return 0;
        var (mx, mz) = StraightRuns.PointAt(line.X, line.Z, line.Arc, n, s);
        var (ox, oz) = StraightRuns.PointAt(line.BaseX, line.BaseZ, line.Arc, n, s);
        float signed = (mx - ox) * nx + (mz - oz) * nz;
        // Shifts within one block either way count as no side.
        return signed > 1 ? 1 : signed < -1 ? -1 : 0;
    }

    // The stroke's cap scales with the piece it is shifted against, 15%, with a floor of
    // 14 and a ceiling of 40.
    private static float ShiftCap(float[] pins, float s)
    {
        float piece = float.MaxValue;
        for (int i = 0; i + 1 < pins.Length; i++)
            if (pins[i] <= s && s <= pins[i + 1]) { piece = pins[i + 1] - pins[i]; break; }
        // A piece of 60 gives 9, raised to 14. A piece of 200 gives 30. A piece of 400 is capped
        // at 40. An s outside all pins also gets 40.
        return Math.Clamp(0.15f * piece, 14, 40);
    }
}
