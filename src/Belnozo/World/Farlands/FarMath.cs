using System;
using System.Numerics;

namespace Belnozo.World.Farlands
{
    /// <summary>Scalar helpers shared by the Farlands. Everything here is plain float math so that
    /// the server, a client, and a client whose camera is rebased all land on the same block: no
    /// Math.Sin (its last bit is allowed to differ between builds), no double, no System.Random.</summary>
    public static class FarMath
    {
        /// <summary>The namespace's own constants, in float space: Pi / Tau / Pi/2.</summary>
        public const float Pi = 3.14159265f;
        public const float Tau = 6.28318530f;
        public const float HalfPi = 1.57079633f;
        /// <summary>
        /// Precomputed in float so every machine starts the reduction from identical bits.
        /// </summary>
        private const float TanEighth = 0.41421357f;   // tan(Pi/8) — argument reduction
        private const float Eighth = 0.39269909f;      // Pi/8

        /// <summary>A smoothstep between a and b, clamped to [0,1].</summary>
        public static float Smooth(float a, float b, float x)
        {
            // When a equals b this divides by zero. It gives ±Infinity, or NaN when x also equals
            // a, and NaN passes the clamp unchanged.
            float t = (x - a) / (b - a);
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            return t * t * (3f - 2f * t);
        }

        /// <summary>A float clamped to [0,1] — a probability or a ramp's blend fraction.</summary>
        public static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

        /// <summary>`final * smoothstep(start, full, x)` on floats.</summary>
        public static float Ramp(float x, float start, float full, float final) => final * Smooth(start, full, x);

        /// <summary>The square root of a clamped-at-zero float (r &lt; 0 from float drift at r == 0
        /// gives 0, not NaN).</summary>
        public static float SqrtOf(float x) => MathF.Sqrt(x > 0f ? x : 0f);

        /// <summary>C#'s % keeps the sign of a negative dividend — this mod answers 0..n-1 for any a.</summary>
        public static int Mod(int a, int n)
        {
            // Mod(-1, 4) gives 3, where -1 % 4 gives -1. n must be positive.
            int m = a % n;
            return m < 0 ? m + n : m;
        }

        /// <summary>The shared hash-caps idiom — an id of the form (radialCell + 64) * 1024 + angularCell.</summary>
        public static int HashId(int radialCell, int angularCell) => (radialCell + 64) * 1024 + angularCell;

        /// <summary>atan2 in float, rounding alike on every machine: argument-reduced to [0,1],
        /// an 8-term atan series around Pi/8, and exact sign bookkeeping at the axes.</summary>
        public static float Atan2(float y, float x)
        {
            float ax = MathF.Abs(x), ay = MathF.Abs(y);
            // atan2(0,0) is defined here as 0 instead of propagating an undefined angle.
            if (ax == 0f && ay == 0f) return 0f;

            // The smaller axis is always divided by the larger, so AtanUnit gets a value in [0,1].
            // When y is the larger axis, its complement from Pi/2 is taken.
            bool diag = ay > ax;
            float a = diag ? AtanUnit(ax / ay) : AtanUnit(ay / ax);
            if (diag) a = HalfPi - a;
            // Exact sign handling: -0 for x counts as not negative, so atan2(0,-0) returns 0, not
            // Pi.
            if (x < 0f) a = Pi - a;
            return y < 0f ? -a : a;
        }

        /// <summary>atan(a) for 0 ≤ a ≤ 1: atan(a) = Pi/8 + atan(t) with
        /// t = (a−tan(Pi/8))/(1+a·tan(Pi/8)), so |t| ≤ tan(Pi/8), and atan(t) by its series.</summary>
        private static float AtanUnit(float a)
        {
            // Shifting around tan(Pi/8) keeps |t| at or below 0.4142, where eight series terms
            // converge to float precision. At a=1, t is about 0.4142, and Pi/8 plus atan(t) gives
            // Pi/4.
            float t = (a - TanEighth) / (1f + a * TanEighth);
            float t2 = t * t;
            float atanT = t * (1f + t2 * (-1f / 3f + t2 * (1f / 5f + t2 * (-1f / 7f + t2 * (1f / 9f
                        + t2 *(-1f / 11f + t2 * (1f / 13f + t2 * (-1f / 15f))))))));
            return Eighth + atanT;
        }

        /// <summary>cos and sin of (1 turn × turns) in one reduction to the nearest quarter turn,
        /// then the sine and cosine series over the remaining ±π/4 — no build-dependent
        /// Math.Sin/float.Sin enters the terrain.</summary>
        public static void Turn(float turns, out float cos, out float sin)
        {
            // Only the fractional turn matters, so 1.25 and 0.25 give the same result. Huge turns
            // lose that fraction to float precision.
            float u = (turns - MathF.Floor(turns)) * 4f;      // [0,4) quarter turns
            // u near 4 rounds to q = 4, and the & 3 below folds that back into quadrant 0.
            int q = (int)MathF.Floor(u + 0.5f);               // nearest quarter, 0..4
            float w = (u - q) * HalfPi;                       // [-π/4, π/4): the whole job
            float w2 = w * w;
            float sw = w * (1f - w2 / 6f * (1f - w2 / 20f * (1f - w2 / 42f * (1f - w2 / 72f * (1f - w2 / 110f)))));
            float cw = 1f - w2 / 2f * (1f - w2 / 12f * (1f - w2 / 30f * (1f - w2 / 56f * (1f - w2 / 90f * (1f - w2 / 132f)))));
            // Rotating by q quarter turns. With q = 1, cos(w+π/2) = -sin w and sin(w+π/2) = cos w.
            switch (q & 3)
            {
                case 0: cos = cw;  sin = sw;  break;
                case 1: cos = -sw; sin = cw;  break;
                case 2: cos = -cw; sin = -sw; break;
                default: cos = sw;  sin = -cw; break;
            }
        }
    }
}
