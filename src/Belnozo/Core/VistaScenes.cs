using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>The high sights the scene pack can show.</summary>
public static class VistaScenes {
    // ============================================================================
    // THE SUBJECT
    //
    // A sight needs a peak and somewhere to stand. So the mountain is found on
    // the same globally seeded model that shows it: sample it outward from the
    // origin, keep the summits, then drop a camera on the side of each one.
    // ============================================================================

    /// <summary>How far the search reaches, in blocks.</summary>
    public const int Reach = 2400;

    const int Stride = 32, FineStride = 4, Peaks = 4;
    const float PeaksApart = 400f;

    /// <summary>How near to and how far from the summit the camera may stand.</summary>
    public const float NearestFoot = 160f, FarthestFoot = 760f;
    const float PastSummit = 60f, ProfileStep = 4f;

    /// <summary>What the sight must be worth: the rise in blocks, the angle in degrees above the horizon.</summary>
    public const float LeastRise = 140f;  // blocks
    public const float LeastElevation = 20f, MostElevation = 46f, BestElevation = 34f;
    public const float LeastSpan = 14f;

    /// <summary>The eye, over the walked-on surface.</summary>
    public const float FootEyeLift = 14f;

    /// <summary>Portrait framing: above the skyline, small.</summary>
    public const float SkylineHigh = 0.35f;

    /// <summary>Anything rising within this many blocks of the sight line is
    /// rock in the way.</summary>
    const float SightClearance = 6f;

    /// <summary>The small sway about the bearing so the peak is a thing seen from
    /// life rather than a wall held still, and the pace of it across its span.</summary>
    public const float Sweep = 0.07f;
    public const float SweepSeconds = 90f;

    /// <summary>The sway must carry the seen spot down the valley no further than
    /// this, or the sweep moves the subject instead of turning the eyes upon it.</summary>
    public const float MostDrift = 40f;

    const float TreePenalty = 3f;

    /// <summary>Finds a sight.</summary>
    public static VistaSubject FindMountain(TerrainGenerator world) {
        // The summits, tallest first, kept separate.
        var peaks = FindPeaks(world);

        // Every peak, every bearing round it. A hundred-plus full profiles, so the
        // spokes go out in parallel. Each is independent and a peak in a corner of
        // the world gets the same chance as one at the origin.
        var sides = new List<((int X, int Z, int Elevation) Summit, float Bearing)>();
        // Seventy-two spokes per peak, five degrees apart, so up to four peaks give at most 288
        // independent profiles.
        foreach (var peak in peaks)
            for (int k = 0; k < 72; k++) sides.Add((peak, k * 2f * MathF.PI / 72f));

        // One slot per spoke, written only by its own index, so the parallel loop needs no lock.
        var bests = new Candidate?[sides.Count];
        Parallel.For(0, sides.Count, i => bests[i] = BestAlong(world, sides[i].Summit, sides[i].Bearing));

        Candidate? best = null;
        // Sorted best first, so once a raw score cannot beat the current best even before the tree
        // penalty, no later one can either.
        foreach (var c in bests.Where(c => c.HasValue).Select(c => c!.Value).OrderByDescending(c => c.Score)) {
            if (best.HasValue && c.Score <= best.Value.Score) break;

            // What stands between the camera and the peak is the thing that makes
            // an agent fumble the settle, so the score counts it, in whole.
            Candidate cc = TreesInFront(world, c) ? c with { Score = c.Score - TreePenalty } : c;
            // After the penalty a candidate may fall below the current best; later ones can still
            // beat it, so the loop goes on rather than stopping.
            if (best.HasValue && cc.Score <= best.Value.Score) continue;

            best = cc;
        }

        // When no spoke yields a sight, the tallest peak is used, and FindPeaks always returns at
        // least one.
        Candidate chosen = best ?? Fallback(world, peaks[0]);

        float standOff = MathF.Sqrt(Square(chosen.FootX - chosen.LookX) + Square(chosen.FootZ - chosen.LookZ));

        // The sway. It may only ever swing the camera about the summit. If a step
        // off either side lands inside the mountain, or steps down off the ground,
        // the sight is held
        // still: the same bearing, the same body, no wander at all.
        float sweep = SweepFor(world, chosen, standOff);
        var shot = new VistaShot("BENEATH THE PEAK",
            StandOff: standOff, EyeLift: FootEyeLift, FrameX: .5f, FrameY: SkylineHigh,
            SweepRadians: sweep, SweepSeconds: SweepSeconds,
            Bearing: chosen.Bearing, FixedEyeY: null);

        Vector3 foot = new(chosen.FootX, chosen.Ground, chosen.FootZ);
        Vector3 look = new(chosen.LookX, chosen.LookHeight, chosen.LookZ);
        return new VistaSubject(look, [shot]) {
            Foot = foot, Focus = foot, ElevationDegrees = chosen.Elevation, SpanDegrees = chosen.Span, Score = chosen.Score,
        };
    }

    static float Square(float v) => v * v;

    /// <summary>Highest landform cells, spread out, from coarse samples.</summary>
    static List<(int X, int Z, int Elevation)> FindPeaks(TerrainGenerator world) {
        // Samples from -Reach to +Reach inclusive: 2400 / 32 = 75, so 151 samples a side.
        int side = 2 * (Reach / Stride) + 1;
        int[] heights = new int[side * side];
        Parallel.For(0, side, row => {
            for (int col = 0; col < side; col++)
                heights[row * side + col] = world.LandformHeight(-Reach + col * Stride, -Reach + row * Stride);
        });

        var local = new List<(int X, int Z, int Elevation)>();
        // The outer ring is skipped so every cell tested has all eight neighbours.
        for (int row = 1; row < side - 1; row++)
            for (int col = 1; col < side - 1; col++) {
                int h = heights[row * side + col];
                bool peak = true;
                for (int dr = -1; dr <= 1 && peak; dr++)
                    for (int dc = -1; dc <= 1 && peak; dc++)
                        if ((dr != 0 || dc != 0) && heights[(row + dr) * side + col + dc] > h) peak = false;
                if (peak) local.Add((-Reach + col * Stride, -Reach + row * Stride, h));
            }

        // The tallest local peaks, pushed apart so the four are not one mountain.
        var chosen = new List<(int X, int Z, int Elevation)>();
        foreach (var coarse in local.OrderByDescending(m => m.Elevation)) {
            if (chosen.Count >= Peaks) break;
            // Compared squared against 400 squared, so no root is taken per pair.
            if (chosen.Any(p => Square(p.X - coarse.X) + Square(p.Z - coarse.Z) < PeaksApart * PeaksApart)) continue;
            var top = coarse;
            // The coarse summit is refined on a 4-block grid across one stride either way, since
            // the true top may sit between coarse samples.
            for (int z = coarse.Z - Stride; z <= coarse.Z + Stride; z += FineStride)
                for (int x = coarse.X - Stride; x <= coarse.X + Stride; x += FineStride) {
                    int h = world.LandformHeight(x, z);
                    if (h > top.Elevation) top = (x, z, h);
                }
            chosen.Add(top);
        }
        // A world with no local maximum off the border still gets its highest sample, so callers
        // can index the first peak.
        if (chosen.Count == 0) {
            int idx = Array.IndexOf(heights, heights.Max());
            // Row-major index: the column is idx % side and the row is idx / side.
            chosen.Add((-Reach + idx % side * Stride, -Reach + idx / side * Stride, heights[idx]));
        }
        return chosen;
    }

    /// <summary>Walks one spoke out from the summit and reports the best place to stand on it.</summary>
    static Candidate? BestAlong(TerrainGenerator world, (int X, int Z, int Elevation) peak, float bearing) {
        float dx = MathF.Cos(bearing), dz = MathF.Sin(bearing);

        // The profile starts sixty blocks past the summit, so a higher point just
        // behind it is still seen.
        const int fromRing = -(int)(PastSummit / ProfileStep), toRing = (int)(FarthestFoot / ProfileStep);
        // Rings run from -15 (60 blocks behind the summit) to 190 (760 blocks out), 206 heights in
        // all.
        var profile = new int[toRing - fromRing + 1];
        for (int i = fromRing; i <= toRing; i++) {
            float d = i * ProfileStep;
            profile[i - fromRing] = world.LandformHeight(
                (int)MathF.Floor(peak.X + dx * d), (int)MathF.Floor(peak.Z + dz * d));
        }

        Candidate? best = null;
        // Stand spots are tried every 20 blocks between 160 and 760 from the summit.
        for (float distance = NearestFoot; distance <= FarthestFoot; distance += 20) {
            float x = peak.X + dx * distance, z = peak.Z + dz * distance;
            int? stand = Stand(world, x, z);
            if (stand is not { } ground) continue;

            float eye = ground + FootEyeLift;

            // Which height along the spoke first rises above the eye. With rock
            // rising again behind a dip the elevation must be measured here and not
            // at the summit, or the peak masked by the peak in front is never found.
            int ringHere = (int)(distance / ProfileStep) - fromRing;
            float above = float.NegativeInfinity;
            int from = -1;
            // Walks back toward and past the summit and keeps the steepest angle from the eye;
            // with equal angles the nearest point wins.
            for (int i = ringHere - 1; i >= 0; i--) {
                float d = (ringHere - i) * ProfileStep;
                float angle = MathF.Atan2(profile[i] - eye, d);
                if (angle > above) { above = angle; from = i; }
            }
            // Only happens with no profile entry behind the spot, which the 160-block minimum
            // rules out.
            if (from < 0) continue;

            float run = (ringHere - from) * ProfileStep;
            int seenGround = profile[from];
            float elevation = float.RadiansToDegrees(above);
            if (seenGround < 160 || seenGround - eye < LeastRise ||
                elevation < LeastElevation || elevation > MostElevation) continue;

            // How high the near ground rises over the first third of the way to the
            // seen spot. A ledge close under the feet blocks the sight outright.
            float seen = 0;
            // Looks only within a third of the run toward the seen spot.
            for (int i = ringHere - 1; i >= 0 && (ringHere - i) * ProfileStep <= run / 3; i--) {
                float d = (ringHere - i) * ProfileStep;
                // Ground more than 8 blocks above the feet within 40 blocks makes clearance
                // negative infinity, so the spot is rejected.
                if (d <= MostDrift && profile[i] - ground > 8) { seen = float.PositiveInfinity; break; }
                seen = MathF.Max(seen, float.RadiansToDegrees(MathF.Atan2(profile[i] - eye, d)));
            }
            float clearance = elevation - seen;
            if (clearance < LeastSpan) continue;

            // Worked example: 34 degrees gives fit 1, 20 or 46 gives 1 - 14/26, about 0.46.
            float fit = 1 - MathF.Abs(elevation - BestElevation) / (MostElevation - LeastElevation);
            float room = MathF.Min(1, clearance / 30);
            // Grows with rise beyond the 140-block minimum and caps at 1 once the rise is 340
            // blocks.
            float beforeIt = MathF.Min(1, (seenGround - eye - LeastRise) / 200);
            float featured = seenGround >= 196 ? .5f : 0;
            // Sights far from the origin score a little lower.
            float edge = MathF.Sqrt(x * x + z * z) / 4096f;
            // Weights: closeness to the best angle counts most, then room above the near ground.
            float score = 2.5f * fit + 2 * room + beforeIt + featured - .5f * edge;

            // A strictly higher score is needed, so on a tie the nearer spot is kept.
            if (best.HasValue && score <= best.Value.Score) continue;
            // The look spot is the profile point that set the elevation, mapped back from array
            // index to signed distance.
            float lookX = peak.X + dx * (from + (float)fromRing) * ProfileStep;
            float lookZ = peak.Z + dz * (from + (float)fromRing) * ProfileStep;
            best = new Candidate(bearing, score, ground, elevation, clearance, x, z, lookX, lookZ, seenGround);
        }
        return best;
    }

    /// <summary>The ground height for a spot, if it can stand on one: out of the water, not on a
    /// rock face, and not straddling the step up onto higher ground.</summary>
    static int? Stand(TerrainGenerator world, float fx, float fz) {
        int x = (int)MathF.Floor(fx), z = (int)MathF.Floor(fz);
        int ground = world.NaturalHeight(x, z);
        // Ground at 94 or lower is taken as water or shore and refused, as is ground above 176.
        if (ground <= 94) return null;
        if (world.RiverWithin(x, z, 6f)) return null;
        if (ground > 176) return null;

        // Four probes 12 blocks away on the axes; any differing by more than 5 marks a slope or
        // step.
        for (int k = 0; k < 4; k++) {
            float a = k * MathF.PI / 2;
            int ringX = (int)(MathF.Cos(a) * 12), ringZ = (int)(MathF.Sin(a) * 12);
            if (Math.Abs(world.NaturalHeight(x + ringX, z + ringZ) - ground) > 5) return null;
        }
        return ground;
    }

    /// <summary>Whether every height along the straight line clears the eye.</summary>
    static bool Clear(TerrainGenerator world, float ex, float ez, float eye, float lx, float lz, float look) {
        float dx = lx - ex, dz = lz - ez;
        int steps = (int)(MathF.Sqrt(dx * dx + dz * dz) / ProfileStep);
        // Stops at 92% of the way so the summit's own rock near the look spot does not count as
        // blocking.
        for (int i = 1; i < steps * 92 / 100; i++) {
            float t = (float)i / steps;
            float gx = float.Lerp(ex, lx, t), gz = float.Lerp(ez, lz, t);
            // The sight line drops by SightClearance before comparison, so ground within 6 blocks
            // under it already blocks.
            if (world.LandformHeight((int)MathF.Floor(gx), (int)MathF.Floor(gz)) > float.Lerp(eye, look, t) - SightClearance) return false;
        }
        return true;
    }

    static bool TreesInFront(TerrainGenerator world, Candidate at) {
        const int near = 12, far = 72;
        float dx = at.LookX - at.FootX, dz = at.LookZ - at.FootZ;
        float n = MathF.Max(1, MathF.Sqrt(dx * dx + dz * dz));
        dx /= n; dz /= n;
        // Probes at 0, 12, 24 … 72 blocks toward the peak, each a 16-block square around the
        // probe.
        for (int i = 0; i <= far; i += near) {
            int x = (int)MathF.Floor(at.FootX + dx * i), z = (int)MathF.Floor(at.FootZ + dz * i);
            if (world.HasTrees(new RectI(x - 8, z - 8, x + 8, z + 8))) return true;
        }
        return false;
    }

    /// <summary>How far the camera may sway while the summit stays put in the field.</summary>
    /// <returns>The angle of sway. The limit is geometric: drifting no more than
    /// <see cref="MostDrift"/> keeps the seen spot inside a few blocks.</returns>
    static float SweepFor(TerrainGenerator world, Candidate chosen, float standOff) {
        // Worked example: standOff 800 gives 40/800 = 0.05 radians, below the 0.07 cap.
        float sweep = MathF.Min(Sweep, MostDrift / MathF.Max(1, standOff));
        // A sway too small to say anything is no sway at all. Narrow on the way
        // down so a challenging spot quietens the scene rather than kills the ground.
        foreach (float scale in new[] { sweep, sweep * .5f }) {
            bool ok = true;
            // The shallow ends of the sway are the worst case for the foot, not
            // the middle of it, so both ends and the midpoints are walked with a
            // ledge check at every one.
            foreach (float k in new[] { -1f, -.5f, .5f, 1f }) {
                float angle = chosen.Bearing + k * scale;
                float fx = chosen.LookX + MathF.Cos(angle) * standOff;
                float fz = chosen.LookZ + MathF.Sin(angle) * standOff;
                // Each probe must stand, keep the summit at least 126 blocks above the eye, and
                // see it unblocked.
                if (Stand(world, fx, fz) is not { } eye ||
                    !(chosen.LookHeight - (eye + FootEyeLift) >= 126 &&
                      Clear(world, fx, fz, eye + FootEyeLift, chosen.LookX, chosen.LookZ, chosen.LookHeight))) {
                    ok = false;
                    break;
                }
            }
            if (ok) return scale;
        }
        return 0;
    }

    /// <summary>The sight used when no spoke gives one: at the farthest foot from the
    /// peak along +Z, looking back at the summit.</summary>
    static Candidate Fallback(TerrainGenerator world, (int X, int Z, int Elevation) peak) {
        float x = peak.X, z = peak.Z + FarthestFoot;
        // Ground is taken as found; no Stand checks run here, and the zero score and angles mark
        // it as the fallback.
        int ground = world.NaturalHeight((int)x, (int)z);
        return new Candidate(MathF.PI / 2, 0, ground, 0, 0, x, z, peak.X, peak.Z, peak.Elevation);
    }

    readonly record struct Candidate(float Bearing, float Score, int Ground, float Elevation, float Span,
        float FootX, float FootZ, float LookX, float LookZ, int LookHeight);
}
