using System;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>A coordinate or turn rounded to the hundredths the checks print, so two
    /// places that differ only by float noise compare equal.</summary>
    private static float Rounded(float value) => MathF.Round(value, 2);
}
