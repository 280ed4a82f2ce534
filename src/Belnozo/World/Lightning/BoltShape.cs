using System.Numerics;
using Belnozo.Core;

namespace Belnozo.World.Lightning;

/// <summary>
/// One bolt's shape: a kinked trunk from the cloud down to the struck foot, and a few short
/// forks off it. The shape comes from the seed alone, so every player who hears a strike draws
/// the same bolt.
/// </summary>
public sealed class BoltShape
{
    /// <summary>Where a bolt leaves the cloud: the cloud deck's height, in voxels.</summary>
    public const float CloudY = 470f;

    /// <summary>How long a trunk segment is, in metres.</summary>
    private const float SegmentMetres = 6f;

    private BoltShape(Vector3[] trunk, IReadOnlyList<Vector3[]> branches)
    {
        Trunk = trunk;
        Branches = branches;
    }

    /// <summary>The trunk's points, from the cloud to the foot.</summary>
    public Vector3[] Trunk { get; }

    /// <summary>The forks, each a short run of points leaving the trunk.</summary>
    public IReadOnlyList<Vector3[]> Branches { get; }

    /// <summary>Where the bolt meets the ground.</summary>
    public Vector3 Foot => Trunk[^1];

    /// <summary>
    /// Build the bolt from <paramref name="top"/> down to <paramref name="footY"/> straight under
    /// it. Each trunk point kinks aside by up to the tuning's kink; the last lands on the foot.
    /// </summary>
    public static BoltShape Build(int seed, Vector3 top, float footY, WeatherConfig? cfg)
    {
        cfg ??= WeatherTuning.Current;
        var random = new Random(seed);
        float kink = WorldScale.ToVoxels(MathF.Max(0f, cfg.BoltKinkMetres));
        float drop = MathF.Max(1f, top.Y - footY);
        int segments = Math.Max(2, (int)MathF.Ceiling(drop / WorldScale.ToVoxels(SegmentMetres)));
        var foot = new Vector3(top.X, footY, top.Z);

        var trunk = new Vector3[segments + 1];
        trunk[0] = top;
        Vector2 aside = Vector2.Zero;
        for (int i = 1; i < segments; i++)
        {
            aside += new Vector2(Signed(random), Signed(random)) * kink;
            // The wander is pulled back toward the line, harder near the ground, so the bolt
            // always comes down on its foot.
            aside *= 1f - (float)i / segments;
            trunk[i] = Vector3.Lerp(top, foot, (float)i / segments) + new Vector3(aside.X, 0f, aside.Y);
        }
        trunk[segments] = foot;

        // Two to four forks leave the upper two thirds of the trunk, each reaching down and out.
        var branches = new List<Vector3[]>();
        int forks = 2 + random.Next(3);
        for (int f = 0; f < forks; f++)
        {
            int from = 1 + random.Next(Math.Max(1, segments * 2 / 3));
            var start = trunk[Math.Min(from, segments - 1)];
            float heading = (float)(random.NextDouble() * MathF.Tau);
            int length = 2 + random.Next(3);
            var branch = new Vector3[length + 1];
            branch[0] = start;
            for (int j = 1; j <= length; j++)
            {
                var step = new Vector3(MathF.Cos(heading), 0f, MathF.Sin(heading)) * kink
                    + new Vector3(Signed(random) * kink * 0.5f, -WorldScale.ToVoxels(SegmentMetres) * 0.7f, Signed(random) * kink * 0.5f);
                branch[j] = branch[j - 1] + step;
            }
            branches.Add(branch);
        }

        return new BoltShape(trunk, branches);
    }

    private static float Signed(Random random) => (float)(random.NextDouble() * 2.0 - 1.0);
}
