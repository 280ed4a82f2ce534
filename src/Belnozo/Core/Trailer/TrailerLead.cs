namespace Belnozo.Core.Trailer;

/// <summary>A boat put out Metres ahead of the captain's, sailing at Speed metres a second.</summary>
public sealed class TrailerLead
{
    public float Metres { get; set; } = 30f;

    public float Speed { get; set; } = 6f;
}
