namespace Belnozo.World.Farlands;

/// <summary>
/// Whether a sky place may stand on a square of the far lands' sky layer, and when it may not,
/// why not. A verdict that stands carries <see cref="SkyRefusal.None"/>.
/// </summary>
public readonly record struct SkyVerdict(bool Stands, SkyRefusal Why)
{
    /// <summary>The answer where there is no sky layer at all.</summary>
    public static SkyVerdict NoLayer => new(false, SkyRefusal.NoLayer);
}
