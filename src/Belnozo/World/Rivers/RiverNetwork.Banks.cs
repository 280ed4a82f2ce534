namespace Belnozo.World.Rivers;

public sealed partial class RiverNetwork
{
    /// <summary>
    /// The terms a dry column's bank takes from the channels the grid lists near it. The cone is
    /// the nearest channel's bank: its water, one more, and the wall at the column's clearance
    /// (<paramref name="hasCone"/> is false where no channel is listed near or the column is wet).
    /// The guard is one over the highest worn water whose bank reaches the column: the least the
    /// bank may stand so that water does not spill over it. The worn floor is the highest worn
    /// valley side rising from its water at the column, on <paramref name="course"/> alone where one
    /// is given (-1 for every course). A term no channel gives is negative infinity.
    /// </summary>
    public void CollectDryBankTerms(int wx, int wz, out float cone, out float guard, out float floor, out bool hasCone,
        int course = -1)
    {
        cone = float.NegativeInfinity;
        guard = float.NegativeInfinity;
        floor = float.NegativeInfinity;
        hasCone = false;
        float nearest = float.MaxValue;
        float px = wx + 0.5f, pz = wz + 0.5f;
        foreach (int item in ItemsAt(wx, wz))
        {
            if (item < 0) continue;
            ref readonly RiverSegment s = ref Segments[item];
            float t = Along(in s, px, pz, out float distance);
            float clearance = distance - s.Width;
            if (clearance > GridReach) continue;
            float surface = s.SA + (s.SB - s.SA) * t;
            bool worn = IsWorn(in s);
            if (clearance < nearest)
            {
                nearest = clearance;
                hasCone = clearance >= 0f;
                cone = hasCone ? MathF.Round(surface) + 1 + (int)(worn ? WornWall(clearance) : Wall(clearance)) : float.NegativeInfinity;
            }
            if (!worn || clearance < 0f) continue;
            guard = MathF.Max(guard, surface + 1f);
            if (course < 0 || s.Course == course)
                floor = MathF.Max(floor, surface + WornWall(clearance));
        }
    }

    /// <summary>
    /// The stair a crisp bank takes beside a fall's lip: one over the fall's top at the lip and a
    /// block higher for every column out from it, from the nearest fall within
    /// <see cref="GridReach"/>; negative infinity where no lip is that near.
    /// </summary>
    public float LipStairAt(int wx, int wz)
    {
        float best = float.PositiveInfinity;
        float stair = float.NegativeInfinity;
        foreach (var fall in Falls)
        {
            float dx = fall.X - (wx + 0.5f), dz = fall.Z - (wz + 0.5f);
            float distance = MathF.Sqrt(dx * dx + dz * dz);
            if (distance > GridReach || distance >= best) continue;
            best = distance;
            stair = fall.Top + 1 + MathF.Floor(distance);
        }
        return stair;
    }
}
