namespace Belnozo.Core.Trailer;

/// <summary>
/// Another player at the captain's side: a name and level, a look from the creature library, the
/// gear they wear, and where they keep - Side metres across and Lead metres ahead.
/// </summary>
public sealed class TrailerCompanion
{
    public string Name { get; set; } = "";

    public int Level { get; set; } = 1;

    public string? Look { get; set; }

    public List<string> Gear { get; set; } = [];

    public float Side { get; set; } = 2f;

    public float Lead { get; set; }
}
