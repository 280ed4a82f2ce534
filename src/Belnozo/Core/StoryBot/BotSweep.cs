using Belnozo.Entities;
using System.Numerics;

namespace Belnozo.Core.StoryBot;
/// <summary>The bot's memory of a sweep it has laid out.</summary>
internal sealed class BotSweep
{
    /// <summary>
    /// Stops in the order they were laid; Done and Current index into this list, so it must not
    /// change between Lay and the end of a sweep.
    /// </summary>
    public readonly List<(Vector3 At, Kind Kind, float Range)> Points = [];
    public bool[] Done = [];
    public int Stage = -1;
    public int Current = -1;
    /// <summary>
    /// Far in the past so no foe counts as recently seen before the first sighting.
    /// </summary>
    public double LastFoeAt = -1e9;
    public readonly HashSet<Mob?> Seen = [];
    public (float North, float East, float Width) Ring;
    /// <summary>Where this sweep stands among all the village's - for the report.</summary>
    public int Number;
    public int Visited, Skipped, FoesFound, LeftAtStart;
    public double PointSince;
    /// <summary>When the sweep was laid.</summary>
    public double BeganAt;
    public double ToLastSince;
    /// <summary>Where a foe was last seen, if any.</summary>
    public Vector3? LastFoe;
    public bool ToLast;

    /// <summary>
    /// A sweep counts as laid only while it has stops; Forget empties them, so it also marks the
    /// sweep as gone.
    /// </summary>
    public bool Laid => Points.Count > 0;
    /// <summary>Starts the laid-out stops afresh: nothing visited, nothing seen.</summary>
    public void Lay()
    {
        // Done is sized to the stops now in Points, so Lay must run again after any stop is added
        // or removed.
        Done = new bool[Points.Count];
        Current = -1;
        Visited = Skipped = FoesFound = 0;
        Seen.Clear();
        ToLast = false;
    }
    public void Forget()
    {
        Points.Clear();
        Done = [];
        // Unlike Lay, this also drops the stops and the stage, so nothing of the old sweep
        // survives.
        Current = Stage = -1;
        Number = 0;
        ToLast = false;
        Seen.Clear();
    }
    /// <summary>Records where and when a foe was last seen.</summary>
    public void SawFoe(Vector3 at, double now)
    {
        LastFoe = at;
        LastFoeAt = now;
    }

    public enum Kind { Inside, Corner, Yard, Outer }
    /// <summary>The nearest unvisited stop, measured on the flat; the outer stops only
    /// once every other one is done. -1 when none is left.</summary>
    public static int Nearest(IReadOnlyList<(Vector3 At, Kind Kind, float)> points, IReadOnlyList<bool> done, Vector3 from)
    {
        // Pass 0 looks only at non-outer stops, pass 1 only at outer ones, so an outer stop is
        // picked only when no other unvisited stop is left.
        for (var pass = 0; pass < 2; pass++)
        {
            int best = -1;
            float bestD = float.MaxValue;
            for (var p = 0; p < points.Count; p++)
                if (!done[p] && points[p].Kind == Kind.Outer == (pass == 1))
                {
                    float dx = points[p].At.X - from.X, dz = points[p].At.Z - from.Z;
                    // Squared flat distance; height is ignored and the square root is not needed
                    // to compare.
                    float d = dx * dx + dz * dz;
                    if (d < bestD) { bestD = d; best = p; }
                }
            if (best >= 0) return best;
        }
        return -1;
    }
    /// <summary>A grid of points, <paramref name="spacing"/> apart, inside a circle,
    /// leaving out the blocked ones.</summary>
    public static List<(float X, float Z)> Lattice(float centreX, float centreZ, float radius,
        float spacing, Func<float, float, bool> blocked)
    {
        var points = new List<(float, float)>();
        // Enough steps each way to cover the radius: radius 10 and spacing 4 give 3, a 7 by 7 grid
        // before the circle cut.
        int steps = (int)MathF.Ceiling(radius / spacing);
        for (int ix = -steps; ix <= steps; ix++)
            for (int iz = -steps; iz <= steps; iz++)
            {
                float x = centreX + ix * spacing, z = centreZ + iz * spacing;
                float dx = x - centreX, dz = z - centreZ;
                // Points exactly on the circle are kept; the blocked test runs only for points
                // inside it.
                if (dx * dx + dz * dz > radius * radius || blocked(x, z)) continue;
                points.Add((x, z));
            }
        return points;
    }
}
