using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// UNSTUCK: a body wedged in the ground is lifted to the nearest clear stand, a body already
/// standing clear is left where it is, and a body sealed in rock with nowhere to go is told so.
/// </summary>
public static class UnstuckSelfTest
{
    public static int Run()
    {
        int failures = 0;
        failures += Check("a body standing clear on open ground is left where it stands", StandingClearStays);
        failures += Check("a body wedged in a tall pillar is set down beside it, clear, on the ground, within reach", WedgedIsSetDownBeside);
        failures += Check("a body buried under a stone roof with no room round it climbs its own column to the first clear stand", BuriedClimbsOut);
        failures += Check("a body sealed in rock past every reach has nowhere to go, and is told so (no spot)", SealedHasNowhere);
        return failures;
    }

    static bool StandingClearStays()
    {
        var ground = new Ground();
        var feet = new Vector3(4.5f, Ground.Top, 4.5f);
        return Unstuck.SpotFor(ground, feet, Player.Width, Player.Height) == feet
            || Say($"    a clear body was moved to {Unstuck.SpotFor(ground, feet, Player.Width, Player.Height)}");
    }

    static bool WedgedIsSetDownBeside()
    {
        var ground = new Ground();
        // A stone pillar three blocks wide round the feet and eight tall, too tall to be lifted
        // onto, so the body is set down beside it.
        for (int x = 3; x <= 5; x++)
            for (int z = 3; z <= 5; z++)
                for (int y = Ground.Top; y < Ground.Top + 8; y++)
                    ground.Set(x, y, z, BlockType.Stone);
        var feet = new Vector3(4.5f, Ground.Top, 4.5f);
        if (Unstuck.SpotFor(ground, feet, Player.Width, Player.Height) is not { } spot)
            return Say("    no spot was found beside the pillar");
        float flat = new Vector2(spot.X - feet.X, spot.Z - feet.Z).Length();
        return StoryFooting.StandsClear(ground, spot, Player.Width, Player.Height)
               && flat <= WorldScale.ToVoxels(Unstuck.ReachMetres) && flat > 0f
            || Say($"    the body was set down at {spot}, {flat:0.0} voxels away");
    }

    static bool BuriedClimbsOut()
    {
        var ground = new Ground();
        // Rock fills every column the side search can reach, up to a roof 10 blocks deep.
        int reach = (int)WorldScale.ToVoxels(Unstuck.ReachMetres) + 2;
        for (int x = 4 - reach; x <= 4 + reach; x++)
            for (int z = 4 - reach; z <= 4 + reach; z++)
                for (int y = Ground.Top; y < Ground.Top + 10; y++)
                    ground.Set(x, y, z, BlockType.Stone);
        var feet = new Vector3(4.5f, Ground.Top, 4.5f);
        return Unstuck.SpotFor(ground, feet, Player.Width, Player.Height) is { } spot
               && spot.Y == Ground.Top + 10 && spot.X == feet.X && spot.Z == feet.Z
            || Say($"    the buried body went to {Unstuck.SpotFor(ground, feet, Player.Width, Player.Height)?.ToString() ?? "nowhere"}, not the roof's top at y {Ground.Top + 10}");
    }

    static bool SealedHasNowhere()
    {
        var ground = new Ground { Solid = true };
        return Unstuck.SpotFor(ground, new Vector3(4.5f, Ground.Top, 4.5f), Player.Width, Player.Height) is null
            || Say("    a body sealed in rock was given a spot");
    }

    static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            ok = false;
        }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + name);
        return ok ? 0 : 1;
    }

    /// <summary>Flat grass below <see cref="Top"/>, air above, with blocks set on it by hand; or all
    /// rock when <see cref="Solid"/>.</summary>
    sealed class Ground : IVoxelSource
    {
        public const int Top = 64;
        public bool Solid;
        readonly Dictionary<(int, int, int), BlockType> _set = new();

        public void Set(int x, int y, int z, BlockType block) => _set[(x, y, z)] = block;

        public BlockType GetBlock(int x, int y, int z) =>
            Solid ? BlockType.Stone
            : _set.TryGetValue((x, y, z), out var block) ? block
            : y < Top ? BlockType.GrassPlains : BlockType.Air;

        public bool IsLoaded(int x, int y, int z) => true;
    }
}
