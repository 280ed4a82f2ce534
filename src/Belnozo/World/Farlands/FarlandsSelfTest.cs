namespace Belnozo.World.Farlands;

/// <summary>
/// --selftest "Farlands": the Farlands in the world and in the far tiles, and the small tools the
/// checks share - one line a check, a steady stream of random numbers and a point on a circle.
/// </summary>
public static class FarlandsSelfTest
{
    /// <summary>Returns how many checks failed or threw, so zero means every check passed.</summary>
    public static int Run()
    {
        int fails = 0;
        fails += FarlandsWorldChecks.Run();
        fails += FarlandsLodChecks.Run();
        return fails;
    }

    /// <summary>Runs one check and prints it as pass or FAIL; a throw is a failure. Returns 1 on a failure.</summary>
    internal static int Check(string name, Func<bool> test)
    {
        bool pass;
        try
        {
            pass = test();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            pass = false;
        }
        Console.WriteLine($"  {(pass ? "pass" : "FAIL")}  {name}");
        return !pass ? 1 : 0;
    }

    /// <summary>The column at <paramref name="radius"/> voxels from the world's heart at
    /// <paramref name="angle"/> radians, rounded to the nearest column.</summary>
    internal static (int X, int Z) OnCircle(double radius, double angle)
        => ((int)Math.Round(radius * Math.Cos(angle)), (int)Math.Round(radius * Math.Sin(angle)));

    /// <summary>SplitMix64: the same stream of 64-bit numbers from the same seed on every machine.</summary>
    internal sealed class SplitMix(ulong seed)
    {
        private ulong _state = seed;

        public ulong Next()
        {
            unchecked
            {
                ulong z = _state += 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }
    }
}
