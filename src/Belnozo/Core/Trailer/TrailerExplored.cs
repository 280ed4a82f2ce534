namespace Belnozo.Core.Trailer;

/// <summary>
/// The map charted before a take: Around metres round the start, then trails Trail metres wide to
/// up to Villages villages within Reach metres, each village Town metres round.
/// </summary>
public sealed class TrailerExplored
{
    public float Around { get; set; } = 200f;

    public float Reach { get; set; } = 1500f;

    public int Villages { get; set; } = 3;

    public float Trail { get; set; } = 30f;

    public float Town { get; set; } = 120f;
}
