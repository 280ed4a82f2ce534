namespace Belnozo.Core.Trailer;

/// <summary>
/// A pack a take puts out: Count of a creature, spread over Arc degrees round a heading turned Turn
/// degrees from the camera's, Metres out; its stats overridden where given, held until the captain
/// comes within WakeMetres.
/// </summary>
public sealed class TrailerSpawn
{
    public string Mob { get; set; } = "";

    public int Count { get; set; } = 1;

    public string? Name { get; set; }

    public int? Tier { get; set; }

    public string? Weapon { get; set; }

    public string? OffHand { get; set; }

    public float? Health { get; set; }

    public float? Size { get; set; }

    public bool Boss { get; set; }

    public List<string> Abilities { get; set; } = [];

    public float Arc { get; set; }

    public float Turn { get; set; }

    public float Metres { get; set; } = 12f;

    public float WakeMetres { get; set; }
}
