/*
 * Holds one chunk's flora: its origin, the instances, their grouping into runs, and a count of
 * leading stamped instances that Stamped exposes as a span over the same array.
 */
using System;

namespace Belnozo.World.Flora;

public sealed class FloraChunk
{
    public FloraChunk(int originX, int originY, int originZ, FloraInstance[] instances,
                      FloraRun[] runs, int stampedCount)
    {
        OriginX = originX;
        OriginY = originY;
        OriginZ = originZ;
        Instances = instances;
        Runs = runs;
        StampedCount = stampedCount;
    }

    public int OriginX { get; }
    public int OriginY { get; }
    public int OriginZ { get; }
    public FloraInstance[] Instances { get; }

    /// The instances group by group, as the producer assembled them.
    public FloraRun[] Runs { get; }

    /// How many of <see cref="Instances"/>, from the start, are stamped.
    public int StampedCount { get; }

    /// <summary>
    /// AsSpan throws if StampedCount is negative or larger than Instances.Length, so callers must
    /// pass 0 &lt;= stampedCount &lt;= instances.Length.
    /// </summary>
    public System.ReadOnlySpan<FloraInstance> Stamped
        => Instances.AsSpan(0, StampedCount);
}
