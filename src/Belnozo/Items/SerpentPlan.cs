using Belnozo.World;

namespace Belnozo.Items
{
    // The plan for a mob that isn't bolted together out of limbs: a serpent.
    public sealed class SerpentPlan
    {
        // Width of segment `index` as a fraction of the head's: 1 at the head, easing
        // down to SegmentTaper at the tail.
        public float TaperAt(int index)
        {
            // With one segment or none the whole body counts as head, which also keeps the divide
            // away from zero.
            float along = SegmentCount <= 1
                ? 0f
                : Math.Clamp((float)index / (SegmentCount - 1), 0f, 1f);
            // The floor of 0.05 keeps the tail from shrinking to nothing even if SegmentTaper is
            // zero or negative.
            float tip = Math.Clamp(SegmentTaper, 0.05f, 1f);
            // A smoothstep blended 35/65 with a straight line, so the ends stay fixed: 0 gives 0,
            // 1 gives 1, and 0.5 gives 0.5.
            float eased = along * along * (3f - 2f * along) * 0.35f + along * 0.65f;
            // With the default taper of 0.33 and 20 segments, segment 19 gets 0.33 and segment 0
            // gets 1.
            return 1f - (1f - tip) * eased;
        }

        /// <summary>
        /// Every member is a string or a number, so a memberwise copy shares nothing mutable.
        /// </summary>
        public SerpentPlan Clone() => (SerpentPlan)MemberwiseClone();

        public string SegmentDesign { get; set; } = "";

        public string TailDesign { get; set; } = "";

        // Total segments, including the tail's.
        public int SegmentCount { get; set; } = 20;

        // Metres between segment centres
        public float SegmentSpacingMetres { get; set; } = 1.3f;

        // Width of the last segment as a fraction of the first.
        public float SegmentTaper { get; set; } = 0.33f;

        public float SegmentLeadMetres { get; set; } = 2.2f;

        // The ground wave: how far a segment drifts sideways from the centre line.
        public float WaveAmplitudeMetres { get; set; } = 0.9f;

        // Metres per wave.
        public float WaveLengthMetres { get; set; } = 10f;

        public float RiseMetres { get; set; } = 1.6f;
        public float RiseLengthMetres { get; set; } = 6f;

        // How fast the centre line turns, in radians a second
        public float TurnRate { get; set; } = 1.7f;

        public float Scale { get; set; } = 1f;
    }
}
