namespace Belnozo.Rendering;

/// <summary>Where a popped block is: how far out in blocks, its spin about its own axis, and its shake about the way out.</summary>
public readonly record struct PopPose(float Up, float Twist, float Turn);

/// <summary>
/// A model's popping blocks on one clock: the mean seconds between a block's pops, set so a few of
/// them are out at any moment however many the model has, and each block's pose at a time.
/// </summary>
public sealed class BlockPop
{
    /// <summary>How many blocks are out at once, on average.</summary>
    private const float OutAtOnce = 5f;

    private BlockPop(float every) => Every = every;

    /// <summary>The mean seconds between one block's pops, the shader's uFxPop.z.</summary>
    public float Every { get; }

    /// <summary>The pops of these blocks: the more that can pop, the rarer each one's turn.</summary>
    public static BlockPop Of(ModelBlocks blocks)
    {
        int popping = blocks.All.Count(b => b.PopFace >= 0);
        float meanLasts = (BlockPopLaw.Shortest + BlockPopLaw.Longest) * 0.5f;
        return new BlockPop(MathF.Max(BlockPopLaw.MinEvery, popping * meanLasts / OutAtOnce));
    }

    /// <summary>The block named <paramref name="key"/> <paramref name="at"/> seconds into the rest.</summary>
    public PopPose Pose(double at, (int X, int Y, int Z) key)
    {
        var (x, y, z) = key;
        var (every, lasts, start) = BlockPopLaw.Schedule(Every, x, y, z);
        double since = at - start;
        if (since < 0) return default;
        float t = (float)(since % every);
        if (t >= lasts) return default;

        float off, spun, shake;
        if (t < BlockPopLaw.FlyOff)
        {
            float u = t / BlockPopLaw.FlyOff;
            off = BlockPopLaw.Flight(u);
            spun = 0f;
            shake = BlockPopLaw.Shake(u);
        }
        else if (t > lasts - BlockPopLaw.FlyBack)
        {
            float u = (t - (lasts - BlockPopLaw.FlyBack)) / BlockPopLaw.FlyBack;
            off = 1f - BlockPopLaw.Flight(u);
            spun = 1f;
            shake = BlockPopLaw.Shake(1f - u);
        }
        else
        {
            off = 1f;
            shake = 0f;
            spun = BlockPopLaw.Ease((t - BlockPopLaw.FlyOff) / (lasts - BlockPopLaw.FlyOff - BlockPopLaw.FlyBack));
        }
        return new PopPose(BlockPopLaw.Height * off, 2f * MathF.PI * BlockPopLaw.Turns(x, y, z) * spun, shake);
    }
}
