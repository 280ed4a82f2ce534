using System.Numerics;

namespace Belnozo.World.Features;

/// <summary>
/// The town's noticeboard, standing at a spot in its village. It covers a single
/// block column and is anchored at its top.
/// </summary>
public sealed class TownBoardFeature : WorldFeature, Farlands.IIslandFeature {
    public string Village { get; }
    // The site's coordinates.
    public int SiteX { get; }
    public int SiteZ { get; }
    int _x, _z, _groundY;
    public int X => _x;
    public int Z => _z;
    public int GroundY => _groundY;
    /// <summary>The board's top; by default 5 above the ground at the block's centre.</summary>
    public Vector3 Top { get; }

    public TownBoardFeature(string village, int siteX, int siteZ, int x, int z,
        int groundY, Vector3? top = null) {
        Village = village;
        SiteX = siteX; SiteZ = siteZ;
        _x = x; _z = z; _groundY = groundY;
        // With no top given, the board is centred on the block and its top sits 5 above the
        // ground.
        Top = top ?? new Vector3(x + 0.5f, groundY + 5f, z + 0.5f);
    }

    /// <summary>
    /// The single block column at X, Z; the site coordinates play no part in the bounds.
    /// </summary>
    public override RectI Bounds => new RectI(_x, _z, _x, _z);
    public override string Name => "Town Board";
}
