/*
 * Runs two entity-lighting checks and returns how many failed. Check wraps each test, printing a
 * pass, FAIL or ERROR line, and counts a thrown exception as a failure. The second check builds
 * two worlds through SkyLightSelfTest.Fill, the second with the static
 * VoxelWorld.DisableSkyLightShortcut set. It then compares their SampleLight results at seeded
 * random points.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

namespace Belnozo.World;

public static class LightingSelfTest
{
    public static int Run()
    {
        Console.WriteLine("Entity lighting:");

        int failures = 0;
        failures += Check("nothing loaded reads as full daylight rather than a black character", NothingLoadedIsDaylight);
        failures += Check("forcing the sky-light shortcut off never changes what an entity is lit by", EntityLightUnchanged);

        Console.WriteLine(failures == 0 ? "All entity lighting checks passed." : $"{failures} entity lighting check(s) FAILED.");
        return failures;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try { passed = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"  ERROR  {name}: {e.Message}");
            // Only the first stack frame mentioning Belnozo is printed, which points at the
            // throwing code without the whole trace.
            string? frame = e.StackTrace?.Split(Environment.NewLine).FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (frame != null) Console.WriteLine($"         {frame}");
            return 1;
        }

        Console.WriteLine($"  {(passed ? "pass" : "FAIL")}  {name}");
        return passed ? 0 : 1;
    }

    /// <summary>
    /// A world with nothing loaded has to answer full daylight and no block
    /// light: answering zero reads in-game as a black character.
    /// </summary>
    private static bool NothingLoadedIsDaylight()
    {
        using var world = new VoxelWorld(null!, 1);
        var (s, b) = world.SampleLight(new Vector3(0.5f, 64, 0.5f));
        bool ok = s == 1f && b == 0f;
        if (!ok) Console.WriteLine($"    an empty world sampled sky {s}, block {b} - expected full daylight");
        return ok;
    }

    /// <summary>
    /// Two worlds filled alike, one with the sky-light shortcut forced off,
    /// must light every sampled point the same.
    /// </summary>
    private static bool EntityLightUnchanged()
    {
        var broken = TimeSpan.FromSeconds(2 * 60);
        // A fixed seed makes every run sample the same points.
        var rng = new Random(20260917);

        VoxelWorld.DisableSkyLightShortcut = false;
        using var off = SkyLightSelfTest.Fill(6, 4, broken, out _);
        // The flag is static, so it is set only around the second Fill and reset in finally even
        // if that Fill throws.
        VoxelWorld.DisableSkyLightShortcut = true;
        VoxelWorld shortcutOff;
        try { shortcutOff = SkyLightSelfTest.Fill(6, 4, broken, out _); }
        finally { VoxelWorld.DisableSkyLightShortcut = false; }

        // Disposal is declared here because shortcutOff is only assigned inside the try above.
        using var forcedOffWorld = shortcutOff;

        float spread = 160f;
        int sampled = 0, mismatches = 0;
        for (int i = 0; i < 2000; i++)
        {
            // Points fall within 160 blocks of PlainsSite on x and z, with feet anywhere in [0,
            // 511).
            float x = SkyLightSelfTest.PlainsSite.x + (float)(rng.NextDouble() * 2 - 1) * spread;
            float z = SkyLightSelfTest.PlainsSite.z + (float)(rng.NextDouble() * 2 - 1) * spread;
            float feet = (float)(rng.NextDouble() * 511);

            var shortcut = off.SampleLight(new Vector3(x, feet, z));
            var forced = shortcutOff.SampleLight(new Vector3(x, feet, z));
            sampled++;
            // Tuple equality compares sky and block exactly, so any float difference counts as a
            // mismatch.
            if (shortcut != forced)
            {
                mismatches++;
                // Only the first three mismatches are printed, but all of them are counted.
                if (mismatches <= 3) Console.WriteLine($"    ({x:F0},{feet:F0},{z:F0}): shortcut {shortcut} forced-off {forced}");
            }
        }
        Console.WriteLine($"    {sampled - mismatches}/{sampled} sampled points agree");
        return mismatches == 0;
    }
}
