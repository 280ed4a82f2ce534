using System;

namespace Belnozo.Entities
{
    /// <summary>A spike's height at an age, in units of the spike itself.</summary>
    /// <remarks>
    /// The one law behind a spike and its shadow: the tick reads it and the
    /// render applies it, so both agree at every sub-step.
    /// </remarks>
    public static class SpikeLaw
    {
        /// <summary>Seconds to come up in full.</summary>
        public const float RiseSeconds = 0.1f;

        /// <summary>Seconds to be taken back down.</summary>
        public const float SinkSeconds = 0.25f;

        /// <summary>How high the thing at this age has come, in [0, 1].</summary>
        /// <remarks>Eased at both ends.</remarks>
        public static float Raised(float age, float life)
        {
            // At or past life the spike is fully down, and before birth it has not risen; this
            // also keeps the sink term below non-negative.
            if (age <= 0f || age >= life) return 0f;
            float up = MathF.Min(1f, age / RiseSeconds);
            // Ease-out: with age 0.05 up is 0.5, eased to 0.75.
            up = 1f - (1f - up) * (1f - up);
            float down = MathF.Min(1f, (life - age) / SinkSeconds);
            // The same ease runs backwards from the end: with 0.125 s left down is 0.5, giving
            // 0.75.
            float left = 1f - (1f - down) * (1f - down);
            // Both factors are multiplied, so a life shorter than rise plus sink never reaches
            // full height.
            return up * left;
        }
    }
}
