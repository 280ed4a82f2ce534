namespace Belnozo.Items;

/// <summary>
/// The three shapes a resource pit is built in. Outcrop is the plain one that
/// <c>ResourceSpots.PitAsset(kind)</c> gives.
/// </summary>
public enum PitShape
{
    Outcrop,
    Cluster,
    Scree,
}
