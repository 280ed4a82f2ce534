namespace Belnozo.Items;

/// <summary>
/// One row of the crop table: the crop, its name, the item a ripe plant pays (empty for flax,
/// which pays the forge material), the seed that sows it, how many a harvest gives and how long
/// it takes to grow.
/// </summary>
public sealed record CropSpec(CropKind Kind, string Name, string CropId, string SeedId, int Yield, float GrowSeconds);
