using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Entities
{
    /// <summary>A standing crop, as the player's eye reads it.</summary>
    public readonly record struct CropReading(
        CropKind Kind, float Remaining, float Total,
        float? RotsIn = null, float RotTotal = 0f, bool Theirs = true)
    {
        /// <summary>Ripe once no growth remains.</summary>
        public bool Ripe
        {
            get { return Remaining <= 0f; }
        }

        /// <summary>0 just planted, 1 ready to take. What the render
        /// scales the stalk by.</summary>
        public float Grown
        {
            // A zero or negative Total reads as fully grown instead of dividing by zero.
            get { return Total <= 0f ? 1f : System.Math.Clamp(1f - Remaining / Total, 0f, 1f); }
        }

        /// <summary>1 the moment it is ripe, 0 the moment it will rot.
        /// A crop with no rot time reads fresh.</summary>
        public float Fresh
        {
            get
            {
                // Only both a rot time and a positive RotTotal give a fraction; otherwise the crop
                // reads fully fresh.
                if (RotsIn is float rotsIn && RotTotal > 0f)
                    return System.Math.Clamp(rotsIn / RotTotal, 0f, 1f);
                return 1f;
            }
        }

        /// <summary>Whether the crop is on its rot clock.</summary>
        public bool Rotting => RotsIn is not null;
    }

    /// <summary>Whether what the boy is carrying can be put down where he is
    /// looking. The payload only means something when the result is
    /// <see cref="Placing.Fits"/>, so a caller switches once on the result.</summary>
    public readonly record struct FarmAim(
        CropKind Kind, int X, int Y, int Z, Placing Result)
    {
        /// <summary>
        /// Check this before reading Kind or the coordinates, which mean nothing for any other
        /// result.
        /// </summary>
        public bool Fits { get { return Result == Placing.Fits; } }
    }

    /// <summary>What the boy can see his worked fields and crops as.</summary>
    public readonly record struct FarmSight(bool IsCrop, int X, int Y, int Z);

    /// <summary>One crop's standing as a save holds it - its block, what
    /// remains of its growth, and whose it is.</summary>
    public sealed class SavedCrop
    {
        /// <summary>
        /// Defaults to empty so a save missing the kind still loads without a null.
        /// </summary>
        public string Kind { get; set; } = "";
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public float Remaining { get; set; }
        public float Total { get; set; }

        /// <summary>Who put this crop down.</summary>
        public string Owner { get; set; }

        /// <summary>Whether anyone may gather it.</summary>
        public bool Public { get; set; }

        /// <summary>When the crop is due to be ripe, if known.</summary>
        public System.DateTime? RipeAt { get; set; }
    }
}
