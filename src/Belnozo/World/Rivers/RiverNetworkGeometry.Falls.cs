using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    /// <summary>The least drop between two samples that makes a fall.</summary>
    private const float FallDrop = 4f;

    /// <summary>A fall taller than this is counted as too tall.</summary>
    private const float TallFall = 24f;

    /// <summary>Two lips closer than this many samples (16 blocks) make one fall.</summary>
    private const int LipSpacing = 4;

    /// <summary>No more than two falls of a course stand within this many blocks of each other.</summary>
    private const float FallWindow = 128f;

    /// <summary>
    /// Holds the water two blocks under the ground of every village its channel passes within
    /// eight blocks of: a sample standing higher is capped there, and so is everything downstream
    /// of it. How far under the village ground each capped course runs is kept by course.
    /// </summary>
    private void VillageCaps()
    {
        if (_villages is null) return;
        int n = _profile.Length;
        var cuts = new float[n];
        var fired = new int[n];
        var freeboard = new float?[n];
        System.Threading.Tasks.Parallel.For(0, n, Parallel(), id =>
        {
            Profile p = _profile[id];
            for (int i = 0; i < p.Count; i++)
            {
                if (_villages.Nearby((int)MathF.Round(p.X[i]), (int)MathF.Round(p.Z[i]), p.W[i] + 8f) is not { } site) continue;
                float cap = site.GroundY - 2;
                if (p.S[i] <= cap) continue;
                fired[id]++;
                cuts[id] = MathF.Max(cuts[id], p.S[i] - cap);
                // The surface never rises downstream, so what lies below is capped with it.
                for (int k = i; k < p.Count; k++) p.S[k] = MathF.Min(p.S[k], cap);
                freeboard[id] = MathF.Min(freeboard[id] ?? float.MaxValue, site.GroundY - p.S[i]);
            }
        });
        for (int id = 0; id < n; id++)
        {
            _stats.CapBFired += fired[id];
            _stats.CapBDeepestCut = Math.Max(_stats.CapBDeepestCut, (int)MathF.Ceiling(cuts[id]));
            if (freeboard[id] is float held) _capBGroundFreeboard[id] = held;
        }
    }

    /// <summary>
    /// Finds the falls: every drop of at least <see cref="FallDrop"/> between two samples is a lip.
    /// A lip within <see cref="LipSpacing"/> samples of the one before joins it, the water between
    /// them lowered so the first takes both drops. Falls where the ground drops too stand at a
    /// face; steep drops short of a fall are left as rapids.
    /// </summary>
    private void FallsAndRapids()
    {
        int n = _profile.Length;
        var tallies = new int[n][];
        var tallest = new float[n];
        System.Threading.Tasks.Parallel.For(0, n, Parallel(), id =>
        {
            Profile p = _profile[id];
            // candidates, merged, at a face, no face, too tall, rapids
            var t = new int[6];
            p.Lips.Clear();
            for (int i = 0; i + 1 < p.Count; i++)
            {
                float drop = p.S[i] - p.S[i + 1];
                if (drop < FallDrop)
                {
                    // Steeper than half a block a block, but short of a fall.
                    if (drop > 0.5f * (p.Arc[i + 1] - p.Arc[i])) t[5]++;
                    continue;
                }
                t[0]++;
                if (p.Lips.Count > 0 && i - p.Lips[^1] < LipSpacing)
                {
                    for (int k = p.Lips[^1] + 1; k <= i; k++) p.S[k] = p.S[i + 1];
                    t[1]++;
                    continue;
                }
                p.Lips.Add(i);
            }
            foreach (int lip in p.Lips)
            {
                float drop = p.S[lip] - p.S[lip + 1];
                tallest[id] = MathF.Max(tallest[id], drop);
                if (drop > TallFall) t[4]++;
                if (p.G[lip] - p.G[lip + 1] >= drop * 0.5f) t[2]++; else t[3]++;
            }
            tallies[id] = t;
        });
        for (int id = 0; id < n; id++)
        {
            int[] t = tallies[id];
            _stats.FallCandidates += t[0];
            _stats.FallsMerged += t[1];
            _stats.LipsTooClose += t[1];
            _stats.FallsAtAFace += t[2];
            _stats.FallsWithNoFace += t[3];
            _stats.FallsTooTall += t[4];
            _stats.RapidsSmoothSlope += t[5];
            _stats.TallestFall = Math.Max(_stats.TallestFall, (int)MathF.Round(tallest[id]));
        }
    }

    /// <summary>
    /// Joins every tributary to its parent at the parent's surface: one hanging four or more
    /// above it falls in at its last sample; a lower hang is graded down over its last stretch.
    /// Parents come before their children, so each child meets its parent as already joined.
    /// </summary>
    private void Confluences()
    {
        for (int id = 0; id < _drainage.Courses.Length; id++)
        {
            Course course = _drainage.Courses[id];
            if (course.ParentCourse < 0 || _junctionSample[id] < 0) continue;
            Profile p = _profile[id];
            int last = p.Count - 1;
            float target = _profile[course.ParentCourse].S[_junctionSample[id]];
            float hang = p.S[last] - target;
            if (hang <= 0f) continue;
            _stats.HangingJoins++;
            p.S[last] = target;
            if (hang >= FallDrop && last >= 1)
            {
                if (!p.Lips.Contains(last - 1)) p.Lips.Add(last - 1);
                _stats.HangingFalls++;
            }
            else
            {
                Limit(p, last, 0.5f, 0);
                _stats.HangingJoinsGraded++;
            }
        }
    }

    /// <summary>
    /// Puts the envelope's rule back after the caps, falls and joins: no sample stands above the
    /// one upstream of it. Lips whose drop is gone are dropped, the lips are kept in order, and
    /// no third fall follows two others within <see cref="FallWindow"/> blocks.
    /// </summary>
    private void Reimpose()
    {
        double breaks = 0d;
        foreach (Profile p in _profile)
        {
            for (int i = 1; i < p.Count; i++)
            {
                if (p.S[i] <= p.S[i - 1]) continue;
                breaks += p.S[i] - p.S[i - 1];
                p.S[i] = p.S[i - 1];
            }
            int last = p.Count - 1;
            p.Lips.RemoveAll(lip => p.S[lip] - p.S[Math.Min(lip + 1, last)] < FallDrop);
            p.Lips.Sort();
            _stats.FallsThinnedByDensity += ThinLips(p);
        }
        _stats.MonotoneBreaks = breaks;
    }

    /// <summary>
    /// Takes out every fall that would be the third within <see cref="FallWindow"/> blocks, walked
    /// from fall to fall: its drop goes to the fall before it, the water between them lowered.
    /// </summary>
    private static int ThinLips(Profile p)
    {
        int thinned = 0;
        for (int k = 2; k < p.Lips.Count;)
        {
            int a = p.Lips[k - 2], b = p.Lips[k - 1], c = p.Lips[k];
            float along = Distance(p.X[a], p.Z[a], p.X[b], p.Z[b]) + Distance(p.X[b], p.Z[b], p.X[c], p.Z[c]);
            if (along > FallWindow)
            {
                k++;
                continue;
            }
            for (int j = b + 1; j <= c; j++) p.S[j] = p.S[c + 1];
            p.Lips.RemoveAt(k);
            thinned++;
        }
        return thinned;
    }

    /// <summary>
    /// Lowers every tributary still standing above its parent at the junction to meet it, grading
    /// the climb back upstream, but never into the water an upstream lake holds. Cuts deeper under
    /// the ground than the depth cap are counted.
    /// </summary>
    private void MeetParents()
    {
        for (int id = 0; id < _drainage.Courses.Length; id++)
        {
            Course course = _drainage.Courses[id];
            if (course.ParentCourse < 0 || _junctionSample[id] < 0) continue;
            Profile p = _profile[id];
            int last = p.Count - 1;
            float target = _profile[course.ParentCourse].S[_junctionSample[id]];
            if (p.S[last] <= target) continue;
            _stats.JunctionsMet++;
            var was = (float[])p.S.Clone();
            p.S[last] = target;
            // A tributary that falls into its parent keeps its fall; otherwise the climb is graded.
            if (!p.Lips.Contains(last - 1))
            {
                int stop = p.Hold + 1;
                Limit(p, last, 0.5f, stop);
                if (stop > 0 && stop <= last && p.S[stop - 1] > p.S[stop] + 0.5f * (p.Arc[stop] - p.Arc[stop - 1]))
                    _stats.MeetsStoppedAtHeldWater++;
            }
            p.Lips.RemoveAll(lip => p.S[lip] - p.S[Math.Min(lip + 1, last)] < FallDrop);
            int deepest = 0;
            for (int i = 0; i <= last; i++)
                if (p.S[i] != was[i] && p.G[i] - p.S[i] > p.Dcap[i])
                    deepest = Math.Max(deepest, (int)MathF.Ceiling(p.G[i] - p.S[i] - p.Dcap[i]));
            if (deepest > 0)
            {
                _stats.JunctionsMetPastTheCap++;
                _stats.JunctionMetDeepestPastTheCap = Math.Max(_stats.JunctionMetDeepestPastTheCap, deepest);
            }
        }
    }
}
