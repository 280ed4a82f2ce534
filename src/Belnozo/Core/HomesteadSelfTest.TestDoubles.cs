using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>Flat ground at one height, with a river across a band of x.</summary>
    private sealed class WlSampler(int height, int riverFrom = int.MaxValue, int riverTo = int.MinValue) : ITerrainSampler
    {
        public int NaturalHeight(int wx, int wz) => height;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        /// <summary>
        /// By default from is above to, so no x is a river.
        /// </summary>
        public bool IsRiver(int wx, int wz) => wx >= riverFrom && wx <= riverTo;
        public int SeaLevel => 92;
    }

    /// <summary>A contribution over every window at once, with nothing of the world
    /// generator in it.</summary>
    private sealed class EverywhereSource : IWildSource
    {
        /// <summary>
        /// Covers the whole window it is asked about, so every query finds a keep-out whatever its
        /// bounds.
        /// </summary>
        public void Contribute(WildContext context, List<IWildKeepOut> into) =>
            into.Add(new WildKeepOut(KeepOutShape.Rect(context.Window), 0,
                OffenderKind.Story, "THE WHOLE COUNTRY"));

        public string Print => "everywhere";
    }

    /// <summary>A shape that moves between reads once it is marked moved, and counts how
    /// often it was read.</summary>
    private sealed class ShiftyKeepOut(RectI bounds, int margin) : IWildKeepOut
    {
        public bool Moved;
        public int Reads;
        /// <summary>
        /// Every read is counted, the read that returns the shape included. Once Moved is set, the
        /// shape shifts 3000 along x, so a caller that reads it twice sees two places.
        /// </summary>
        public KeepOutShape Shape { get { Reads++; return KeepOutShape.Rect(Moved ? new RectI(bounds.MinX + 3000, bounds.MinZ, bounds.MaxX + 3000, bounds.MaxZ) : bounds); } }
        public int Margin => margin;
        public OffenderKind Kind => OffenderKind.Travel;
        public string Label => "A SHIFTING RAILWAY";
    }

    /// <summary>A feature with nothing but a footprint.</summary>
    private sealed class StrayFeature(RectI bounds) : WorldFeature
    {
        public override RectI Bounds => bounds;
        public override string Name => "Stray thing";
    }

    /// <summary>A railway: a feature that keeps the wild out by its own bounds and margin.</summary>
    private sealed class RailFeature(RectI bounds, int margin) : WorldFeature, IWildKeepOut
    {
        public override RectI Bounds => bounds;
        public override string Name => "Rail";
        /// <summary>
        /// The keep-out shape is exactly the feature's bounds; the margin is applied separately.
        /// </summary>
        public KeepOutShape Shape => KeepOutShape.Rect(bounds);
        public int Margin => margin;
        public OffenderKind Kind => OffenderKind.Travel;
        public string Label => "A RAILWAY";
    }
}
