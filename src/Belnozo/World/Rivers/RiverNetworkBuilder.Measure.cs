namespace Belnozo.World.Rivers;

public sealed partial class RiverNetworkBuilder
{
    /// <summary>A course longer than this, in blocks, counts as a long course.</summary>
    private const float LongCourseVoxels = 512f;

    /// <summary>
    /// Counts the courses and where they end, and measures their heads: how high each rises,
    /// whether on high ground (mountain mask 0.1 or more, or 130 and up), in desert, low by the
    /// sea or under a lake's surface, and whether its water reaches salt water; then the length
    /// of all courses, the mountain-fed share of it, and the longest desert crossing of a course
    /// that reaches salt water.
    /// </summary>
    private void MeasureCourses()
    {
        var heads = new List<int>();
        var trunkHeads = new List<int>();
        var longHeads = new List<int>();
        var seaHeads = new List<int>();
        foreach (var course in _courses)
        {
            _stats.Courses++;
            if (course.IsTrunk)
            {
                _stats.Trunks++;
                switch (course.Root)
                {
                    case CourseRoot.Ocean: _stats.RootsOcean++; break;
                    case CourseRoot.LagoonInlet: _stats.RootsLagoon++; break;
                    case CourseRoot.Lake: _stats.RootsLake++; break;
                    case CourseRoot.Pond: _stats.RootsPond++; break;
                }
                var mouth = _points[course.First + course.Count - 1];
                if (mouth.Node >= 0 && _lattice.OnBorder(mouth.Node)) _stats.RootsOnBorder++;
            }
            else
            {
                _stats.Tributaries++;
            }

            _stats.CourseLengthVoxels += course.LengthVoxels;
            var reaches = course.Id < _saltWaterReach.Length && _saltWaterReach[course.Id];
            var desertRun = 0f;
            for (var i = 1; i < course.Count; i++)
            {
                var a = _points[course.First + i - 1];
                var b = _points[course.First + i];
                var step = MathF.Sqrt(Sq(b.X - a.X) + Sq(b.Z - a.Z));
                if ((b.Flags & CoursePointFlags.MountainFed) != 0) _stats.MountainFedLengthVoxels += step;
                // A crossing is a run of points on desert ground, counted on courses whose water
                // reaches salt water.
                if (b.Node >= 0 && _desert[b.Node] >= 0.5f && (a.Node < 0 || _desert[a.Node] >= 0.5f))
                {
                    desertRun += step;
                    if (reaches) _stats.LongestDesertCrossingVoxels = MathF.Max(_stats.LongestDesertCrossingVoxels, desertRun);
                }
                else
                {
                    desertRun = 0f;
                }
            }

            var head = _points[course.First];
            if ((head.Flags & CoursePointFlags.Source) == 0 || head.Node < 0) continue;
            var node = head.Node;
            int height = _h[node];
            _stats.Heads++;
            heads.Add(height);
            var high = _maskF[node] >= 0.1f || height >= 130;
            if (high) _stats.HeadsOnHighGround++;
            if (_desert[node] >= 0.5f) _stats.HeadsInDesert++;
            if (course.IsTrunk) trunkHeads.Add(height);
            var isLong = course.LengthVoxels > LongCourseVoxels;
            if (isLong)
            {
                _stats.HeadsOnALongCourse++;
                longHeads.Add(height);
            }
            int basin = _depId[node];
            if (height < TerrainGenerator.Sea + 4)
            {
                _stats.HeadsBelowSeaPlusFour++;
                if (isLong) _stats.HeadsBelowSeaPlusFourOnALongCourse++;
                if (basin >= 0)
                {
                    _stats.HeadsBelowSeaPlusFourInABasin++;
                    if (_depressions[basin].Kind == DepressionKind.Breach) _stats.HeadsBelowSeaPlusFourInABreach++;
                }
                else
                {
                    _stats.HeadsBelowSeaPlusFourOnOpenGround++;
                    if (_coastDist[node] > 1024) _stats.HeadsBelowSeaPlusFourInlandOnOpenGround++;
                }
            }
            if (basin >= 0 && _depressions[basin].Kind == DepressionKind.Lake && height < _depressions[basin].Level)
                _stats.HeadsUnderALakeSurface++;
            if (reaches)
            {
                _stats.HeadsThatReachTheSea++;
                if (high) _stats.HeadsThatReachTheSeaOnHighGround++;
                seaHeads.Add(height);
            }
        }

        static int Median(List<int> values)
        {
            if (values.Count == 0) return 0;
            values.Sort();
            return values[values.Count / 2];
        }
        _stats.MedianHeadHeight = Median(heads);
        _stats.MinHeadHeight = heads.Count > 0 ? heads.Min() : 0;
        _stats.MedianTrunkHeadHeight = Median(trunkHeads);
        _stats.MedianHeadHeightOnALongCourse = Median(longHeads);
        _stats.MinHeadHeightOnALongCourse = longHeads.Count > 0 ? longHeads.Min() : 0;
        _stats.MedianHeadHeightReachingTheSea = Median(seaHeads);
    }
}
