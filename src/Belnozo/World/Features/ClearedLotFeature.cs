using Belnozo.World.Farlands;

namespace Belnozo.World.Features;

/// <summary>
/// Ground levelled and prepared for building (DESIGN §§2.9, 9.6). Exists for
/// a span to be exactly this and nothing more: no generator emits it, nothing
/// builds or promises it, and no overlay draws it. Its whole job in 1b-ii is
/// that deleting it leaves a Farlands settlement island exactly as generated
/// (§43 criterion 9) — gameplay must never depend on a feature being present.
/// </summary>
public sealed class ClearedLotFeature : WorldFeature, IIslandFeature
{
    /// <summary>
    /// No tree reaches past the edge of a levelled, cleared lot into land
    /// being built on next. A chessboard-Chebyshev margin outside a
    /// landmark/settlement footprint stops merely-decoration outcrops from
    /// being knocked into by accident — sits alongside RoadFeature's
    /// TreesBlockedCorridor (which already keeps road and building centrelines
    /// tree-free) the way PropFeature's lots/approach already reach. Kept
    /// below StructureBoundsPolicy's own 8-block keep-clear reach (DESIGN
    /// §9.10) so the intended buildable exclusion there stays decided by
    /// that policy, not eaten here.
    /// </summary>
    public const int BuildingReach = 7;

    /// <summary>
    /// Smaller reach for saplings ready to be planted on open ground (DESIGN
    /// §34.17): far enough to keep a spot free for future growth before
    /// anything is built on it, short enough that <see cref="GardenPlanter"/>
    /// still has room to plant beside whatever is already there.
    /// </summary>
    public const int PropReach = 4;

    /// <summary>
    /// Set only by the constructor and never changed afterwards, so Bounds and Area always report
    /// the same rectangle.
    /// </summary>
    RectI _area;

    /// <summary>
    /// The rectangle is stored as given; nothing here checks that it is non-empty or ordered.
    /// </summary>
    public ClearedLotFeature(RectI area)
    {
        _area = area;
    }

    /// <summary>
    /// Display name only; nothing in this class reads it.
    /// </summary>
    public override string Name => "Cleared lot";

    /// <summary>
    /// Same rectangle as Area, so the driver's bounds check and the column test below agree.
    /// </summary>
    public override RectI Bounds => _area;

    public RectI Area
    {
        get => _area;
    }

    // No overlay of its own, and now (DESIGN §34.3) no ground shaping either:
    // a lot is a contract with whatever feature gets built on it next — a
    // settlement or landmark levelling its own footprint first — not
    // something that should shape the terrain itself.
    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        // Columns outside the lot are left untouched and report false, so only columns inside it
        // carry the tree ban.
        if (!_area.Contains(wx, wz))
        {
            // False means this feature changed nothing for the column.
            return false;
        }

        // A graded lot has no believable reason to keep trees on it (DESIGN
        // §34.3) — ChunkFeatureDriver/WorldDetermination's
        // TreesBlockedCorridor is consulted on this flag the same way it is
        // for a road bed or a building, so nothing here needs to know
        // trees exist at all.
        shape.TreesBanned = true;
        // True tells the caller this column was changed, although only the tree flag differs;
        // height and surface are left as they were.
        return true;
    }
}
