using System.Numerics;
using Silk.NET.Maths;

namespace Belnozo.World.Features;

public sealed partial class RoadSource : IFeatureSource {
    private sealed partial record Bored;

    /// <summary>
    /// A whole road before it is put into the world: the centreline, the height of it at
    /// each point, whether it is a ramp, and the bores on it.
    /// </summary>
    internal sealed record WholeRoad(Vector2[] Points, float[] Heights, bool IsRamp,
                                     IReadOnlyList<TunnelBore> Bores,
                                     bool JoinedStart = false, bool JoinedEnd = false);

    /// <summary>
    /// What reaches to each side of a road near a settlement - the radius its shoulder
    /// takes, and whether that shoulder tapers over water.
    /// </summary>
    private readonly record struct Berth(Func<SettlementSite, float>? Radius, bool TaperOverWater = false) {
        /// <summary>
        /// Both presets leave Radius null, so neither derives a shoulder width from the settlement.
        /// Berth is a record struct, so equality compares fields: any Berth built as new(null,
        /// false), including default(Berth), equals OwnGround. Radius is a delegate, so two Berths
        /// holding separately created lambdas are not equal even when the lambdas have the same
        /// body.
        /// </summary>
        public static readonly Berth OwnGround         = new(null, false);
        /// <summary>
        /// This preset differs from OwnGround only by TaperOverWater, so a check against OwnGround
        /// fails for it. Code that needs to treat both as "no radius" should test Radius for null
        /// rather than compare against OwnGround.
        /// </summary>
        public static readonly Berth OwnGroundAndTaper = new(null, true);
    }

    /// <summary>
    /// A trunk road's line between settlements - the line itself, the points it leaves by,
    /// whether its ends touch, the settlements it passes by, and the bridge it takes over
    /// the sea.
    /// </summary>
    private sealed record TrunkLine(List<Vector2> Line, Vector2 OutA, Vector2 OutB, bool Touching, List<SettlementSite> Bystanders, (float Along, Vector2 From, Vector2 To) SeaBridge);

    /// <summary>
    /// One of the two searches a column is worked out in - the span both halves share, the
    /// depth at which each saw the line and this side of it, and whether this side was
    /// already taken.
    /// </summary>
    internal readonly record struct BluffSearch(Vector2 From, Vector2 To,
                                                int LineDeep, int LineDeepest,
                                                int FoundDeep, int FoundDeepest,
                                                bool Taken);

    /// <summary>
    /// A finished crossing on a span - its entry and exit, the deck height, the first and
    /// last pinned points, the path from entrance to exit, its span of depths, and whether
    /// it crosses the sea.
    /// </summary>
    private partial record struct Crossing(Vector2 Entry, Vector2 Exit,
                                                    int Deck, int FirstPinned, int LastPinned,
                                                    Vector2[] Path, float From, float To,
                                                    bool Sea);

}
