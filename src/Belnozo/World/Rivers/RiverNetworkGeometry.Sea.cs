using System;
using System.Collections.Generic;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    /// <summary>
    /// Readies what the beds into the sea need: which nodes are open ocean (-2; every other node
    /// -1), the flow arriving in each sea body, and every strait's drawn line with the beds at its
    /// two ends and their records.
    /// </summary>
    private void PrepareTheSea()
    {
        _openWater = new int[_lattice.NodeCount];
        for (int node = 0; node < _openWater.Length; node++)
            _openWater[node] = IsOcean(node) ? -2 : -1;

        // The flow every trunk rooted in a sea body brings to it, read at the trunk's end.
        _arriving = new float[_drainage.SeaBodies.Length];
        for (int c = 0; c < _drainage.Courses.Length; c++)
        {
            Course course = _drainage.Courses[c];
            if (!course.IsTrunk || course.Root is not (CourseRoot.LagoonInlet or CourseRoot.Ocean) || course.RootBody < 0
                || course.RootBody >= _arriving.Length || _working[c].Length == 0)
                continue;
            _arriving[course.RootBody] += _working[c][^1].Q;
        }

        // The lines are copied, so bending a strait later leaves the drawn ones as they were.
        _straitLines = ((float[], float[])[])StraitLines().Clone();
        int count = _straitLines.Length;
        _straitEnds = new (Bed, Bed)[count];
        _straitRecords = new (BedRecord, BedRecord)[count];
        System.Threading.Tasks.Parallel.For(0, count, Parallel(), s =>
        {
            var (x, z) = _straitLines[s];
            if (x.Length < 2)
            {
                _straitEnds[s] = (Bed.Nothing, Bed.Nothing);
                return;
            }
            var (from, to) = StraitEnds(s, x, z);
            _straitEnds[s] = (from, to);
            _straitRecords[s] = (RecordOf(BedKind.StraitLagoonEnd, in from), RecordOf(BedKind.StraitOceanEnd, in to));
        });
    }

    /// <summary>
    /// Brings every trunk that arrives in a lagoon with a strait down to the sea at its end, where
    /// its bed runs on at the sea's level to the strait, climbing back upstream no steeper than
    /// half a block a block. Cuts deeper under the ground than the channel's depth cap are counted,
    /// and the deepest kept.
    /// </summary>
    private void MeetTheStrait()
    {
        for (int id = 0; id < _drainage.Courses.Length; id++)
        {
            Course course = _drainage.Courses[id];
            if (!course.IsTrunk || course.Root != CourseRoot.LagoonInlet || course.RootBody < 0
                || _drainage.SeaBodies[course.RootBody].Inlet < 0)
                continue;
            Profile profile = _profile[id];
            int last = profile.Count - 1;
            float sea = TerrainGenerator.Sea;
            if (last < 0 || profile.S[last] <= sea) continue;

            var was = (float[])profile.S.Clone();
            profile.S[last] = sea;
            Limit(profile, last, 0.5f, 0);
            profile.Lips.RemoveAll(lip => profile.S[lip] - profile.S[Math.Min(lip + 1, last)] < 4f);
            _stats.StraitsMet++;

            bool pastTheCap = false;
            for (int i = 0; i <= last; i++)
            {
                if (profile.S[i] == was[i]) continue;
                float cut = profile.G[i] - profile.S[i];
                if (cut <= profile.Dcap[i]) continue;
                pastTheCap = true;
                int deeper = (int)MathF.Ceiling(cut - profile.Dcap[i]);
                if (deeper <= _stats.StraitMetDeepestPastTheCap) continue;
                _stats.StraitMetDeepestPastTheCap = deeper;
                _stats.StraitMetDeepestCourse = id;
                _stats.StraitMetDeepestX = profile.X[i];
                _stats.StraitMetDeepestZ = profile.Z[i];
                _stats.StraitMetDeepestWas = was[i];
                _stats.StraitMetDeepestNow = profile.S[i];
                _stats.StraitMetDeepestGround = profile.G[i];
                _stats.StraitMetDeepestDcap = profile.Dcap[i];
            }
            if (pastTheCap) _stats.StraitsMetPastTheCap++;
        }
    }
}
