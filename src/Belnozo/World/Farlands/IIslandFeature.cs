namespace Belnozo.World.Farlands;

/// <summary>
/// Marks a feature that may stand on a far island as well as on the mainland.
/// </summary>
public interface IIslandFeature
{
}
