namespace Belnozo.Core.Trailer;

/// <summary>
/// What a take begins once it is staged: a world boss, a dungeon, a POI, a ride or the intro, by
/// kind and id; a boss fight skipped on to a later part, how far back from a POI to stand, the
/// plane's airspeed, and for the drafting table the plan and how much of it is drawn.
/// </summary>
public sealed class TrailerStart
{
    public string Kind { get; set; } = "";

    public string Id { get; set; } = "";

    public string? Skip { get; set; }

    public float Back { get; set; }

    public float Airspeed { get; set; }

    public string? Plan { get; set; }

    public float Built { get; set; } = 0.5f;
}
