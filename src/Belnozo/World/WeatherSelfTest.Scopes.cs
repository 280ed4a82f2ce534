using Belnozo.Core;
using Belnozo.Entities;

namespace Belnozo.World;

/// <summary>
/// What the weather checks' split pieces hand one another: the rule each eye is held to, and the
/// locals one check passes by reference to the helpers it was split into.
/// </summary>
public static partial class WeatherSelfTest
{
    /// <summary>How an eye's change from one frame to the next is judged.</summary>
    private enum EyeRule
    {
        /// <summary>A level: it may move at most the look allowance of its own swing a frame.</summary>
        Level,
        /// <summary>A sweep across a distance, held the same way as a level.</summary>
        Sweep,
        /// <summary>The fog floor: an absolute allowance of voxels a frame.</summary>
        Floor,
        /// <summary>The fog's drift: an absolute allowance of cloud widths a frame.</summary>
        Drift,
        /// <summary>A look: an absolute allowance a frame, whatever its swing.</summary>
        Look,
    }

    /// <summary>A box closed round a player: the ground it is built in, the head height its lid
    /// stands over and the player inside.</summary>
    private struct BoxScope
    {
        public Ground ground;
        public int head;
        public Player player;
    }

    /// <summary>One run of the eyes: how many there are, what each rule allows a frame, and what the
    /// eyes are sampled under.</summary>
    private struct EyeRun
    {
        public int n;
        public float driftAllowance;
        public float floorAllowance;
        public float lookAllowance;
        public GraphicsConfig g;
        public float farVoxels;
        public WeatherConfig cfg;
    }

    /// <summary>The weather a held run summons.</summary>
    private struct ChargeScope
    {
        public WeatherKind kind;
    }

    /// <summary>The time of day a held run starts at.</summary>
    private struct HourScope
    {
        public float hour;
    }

    /// <summary>The air each biome stands in, for a crossing between two of them.</summary>
    private struct AirScope
    {
        public (Biome, BiomeAtmosphere)[] airs;
    }

    /// <summary>The shelter disc as one walk weighs it: the scratch verdicts, the columns near the
    /// head with what screens them, and the worst unheard rain found so far.</summary>
    private struct DiscScope
    {
        public float discWeight;
        public ColumnVerdict[] here;
        public ColumnVerdict[] there;
        public ColumnVerdict[] verdicts;
        public (int dx, int dz, float weight, (int, int)[] screens)[] nearColumns;
        public int owing;
        public string unheardAt;
        public int weighed;
        public float worstUnheard;
        public float worthAsking;
    }

    /// <summary>The yard a walk is taken in.</summary>
    private struct YardScope
    {
        public IVoxelSource yard;
    }

    /// <summary>Every disc column's index by its offset from the head, in a square
    /// <see cref="DiscIndexSpan"/> across; -1 where the offset is not a column of the disc.</summary>
    private static int[] BuildDiscIndex()
    {
        var index = new int[DiscIndexSpan * DiscIndexSpan];
        Array.Fill(index, -1);
        int half = DiscIndexSpan / 2;
        for (var k = 0; k < SkyCover.ShelterColumns; k++)
        {
            var (dx, dz) = SkyCover.ColumnOffset(k);
            index[(dz + half) * DiscIndexSpan + dx + half] = k;
        }
        return index;
    }

    /// <summary>The disc column at an offset from the head, or -1 when the offset is off the disc.</summary>
    private static int DiscColumnAt(int dx, int dz)
    {
        int half = DiscIndexSpan / 2;
        if (Math.Abs(dx) > half || Math.Abs(dz) > half) return -1;
        return DiscIndexAt[(dz + half) * DiscIndexSpan + dx + half];
    }

    /// <summary>The share of a column's ear height - the head's block and the one above - that
    /// stands in the way of rain heard through it.</summary>
    private static float Screening(IVoxelSource world, int x, int y, int z)
    {
        int standing = 0;
        for (int at = y; at <= y + 1; at++)
        {
            if (world.IsLoaded(x, at, z) && SkyCover.IsRoof(world.GetBlock(x, at, z))) standing++;
        }
        return standing * 0.5f;
    }
}
