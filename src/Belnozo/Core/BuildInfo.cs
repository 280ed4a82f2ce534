using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Belnozo.Core;

/// <summary>The trainer's version number, derived from the build number stamped into the
/// executable.</summary>
public static class BuildInfo
{
    // The build that maps to version 0.20; every BuildsPerUnit builds after it add 1.
    internal const int BaselineBuild = 1142;

    internal const int BuildsPerUnit = 5710;

    /// <summary>The build number stamped into this executable, or 0 when none was stamped.</summary>
    public static int Build { get; } = ReadBuild(Assembly.GetEntryAssembly());

    /// <summary>Whether a real build number was stamped; an unstamped build reports as 0.00.</summary>
    public static bool Stamped => Build > 0;

    /// <summary>The display version for this build, e.g. "1.93" for build 11003.</summary>
    public static string Version => VersionOf(Build);

    /// <summary>
    /// Build 11003 gives 0.2 + 9861/5710 = 1.92697..., shown as "1.93". Build 0 gives 0.2 -
    /// 1142/5710 = 0.00, which is why an unstamped build reads 0.00. Decimal keeps the division
    /// exact before the rounding to two places.
    /// </summary>
    public static string VersionOf(int build) =>
        (0.2m + (decimal)(build - BaselineBuild) / BuildsPerUnit)
        .ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the "BuildNumber" metadata stamped into the assembly. Falls back to 0 when the
    /// attribute is missing or not a number.
    /// </summary>
    internal static int ReadBuild(Assembly? assembly)
    {
        // Build is set in the static initializer, so a throw here would fail the type initializer
        // and break every use of BuildInfo.
        try
        {
            var stamp = assembly?.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BuildNumber")?.Value;
            return ParseBuild(stamp);
        }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Trim is needed because NumberStyles.None rejects whitespace. Zero, negatives and values past
    /// int.MaxValue all come out as 0.
    /// </summary>
    internal static int ParseBuild(string? text) =>
        // NumberStyles.None is plain digits - no sign and no hex.
        int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var build)
        && build > 0
            ? build
            : 0;
}
