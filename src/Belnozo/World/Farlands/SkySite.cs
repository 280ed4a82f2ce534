using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

/// <summary>
/// One already-planned Sky place in the Farlands: the block-set location the planner chose, the plate it stands on, and the place
/// itself. Planning is deterministic from the seed and the library, so these reports read the plan directly.
/// </summary>
/// <param name="X">The world block-set x of the place.</param>
/// <param name="Z">The world block-set z of the place.</param>
/// <param name="PoiId">The place's library id.</param>
/// <param name="Name">The place's name.</param>
/// <param name="T">The plate-field distance at the centre; NaN when the centre lies outside the belt.</param>
/// <param name="PlateId">The plate the centre stands on; -1 when the centre is on no plate.</param>
/// <param name="Ground">The ground rectangle of the planned place.</param>
/// <param name="GroundY">The place's ground height.</param>
/// <param name="Feature">The planned feature itself, for the block reads.</param>
internal sealed record SkySite(int X, int Z, string PoiId, string Name, float T, int PlateId, RectI Ground, int GroundY, PoiFeature Feature);
