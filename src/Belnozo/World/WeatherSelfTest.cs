using System.Numerics;
using Belnozo.Entities;

namespace Belnozo.World
{
    /// <summary>
    /// Deterministic weather conduct proof.
    /// </summary>
    public static partial class WeatherSelfTest
    {
        /// <summary>
        /// Fixed tuning constants keep every self-test run replaying the same transitions.
        /// </summary>
        private const float FadeSeconds = 0.15f;
        private const float OutdoorsMayClaim = 0.5f;
        private const int DiscIndexSpan = 37;

        /// <summary>
        /// Held across runs so a later walk can be compared against it.
        /// </summary>
        private static Walked _shipped;

        internal static string WalkOnly;
    }
}
