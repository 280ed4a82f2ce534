/*
 * Runs the self-checks for the online mayor feature and returns how many failed. Run clears the
 * shared static state of WorldRings, VillageTiers and MayorBook before and after its seven check
 * groups, so each run starts empty and leaves nothing behind. Each group's failure count is added
 * to the total. Check runs one test and counts any exception it throws as a failure. The remaining
 * helpers find the source tree and read files so some checks can match code text.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// A mayor is a citizen with a drawing in their hand. These check the whole
/// sentence: their marks kept in their village, the host's final word,
/// everyone else agreeing, drafts staying drafts, the evening's vote, the
/// book they write it in, and the ring that shows where they command.
/// </summary>
public static partial class OnlineMayorSelfTest
{
    public const string Section = "Online mayor";

    public static int Run()
    {
        int failures = 0;
        WorldRings.Reset();
        VillageTiers.Clear();
        MayorBook.Reset();
        try
        {
            failures += WiringChecks();
            failures += HostChecks();
            failures += ViewChecks();
            failures += MirrorChecks();
            failures += LiveChecks();
            failures += ScreenChecks();
            failures += PodiumChecks();
        }
        finally
        {
            VillageTiers.Clear();
            WorldRings.Reset();
            MayorBook.Reset();
        }
        return failures;
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        // Always returns false, so a test can print its reason and fail in a single return
        // statement.
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception exception)
        {
            Console.WriteLine("    threw " + exception.GetType().Name + ": " + exception.Message);
            // Prints only the first stack frame.
            Console.WriteLine("    " + exception.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    private static string SourceRoot()
    {
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        // Walks up from the build output until a folder holds Belnozo.slnx.
        while (directory != null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx")))
        {
            directory = directory.Parent;
        }
        string candidate = Path.Combine(directory?.FullName ?? ".", "src", "Belnozo");
        // Returns null when src/Belnozo is absent, so callers must check before reading.
        return Directory.Exists(candidate) ? candidate : null!;
    }

    private static string Source(string root, params string[] path) =>
        File.ReadAllText(Path.Combine([root, ..path])).Replace("\r\n", "\n");

    /// <summary>
    /// Removes everything from // to the end of each line.
    /// </summary>
    private static string Bare(string text) => Regex.Replace(text, @"//[^\n]*", "");

    private static bool InOrder(string text, params string[] lines)
    {
        int at = -1;
        foreach (string line in lines)
        {
            // Each search starts after the previous match, so the lines must occur in the given
            // order: in "b a b", "a" is found at 2, then "b" at 4, giving true.
            int found = text.IndexOf(line, at + 1, StringComparison.Ordinal);
            if (found < 0) return false;
            at = found;
        }
        return true;
    }

    private static VillageEdit SomePlan(int x, int z, int revision) => new()
    {
        SiteX = x, SiteZ = z, BaseId = "hamlet", BaseFingerprint = "00112233445566ff", Revision = revision,
        Removed = [new SettlementLayoutBuilding { Structure = "cottage_small", X = 20, Z = -10, Rotation = 1 }],
        Added = [new SettlementLayoutBuilding { Structure = "church", X = -30, Z = 40, Rotation = 2 }]
    };
}
