namespace Belnozo.Core.Trailer;

/// <summary>
/// One trailer take, read from its file in the scenes folder: where it is set and on what seed,
/// what it starts, the creatures, flyers, lead boat and companion it puts out, the sky and the
/// clock it holds, the captain's kit, and the shots the director wants of it.
/// </summary>
public sealed class TrailerScene
{
    /// <summary>The scene's name, and the file it was read from without its extension when it names none.</summary>
    public string Id { get; set; } = "";

    public string Title { get; set; } = "";

    /// <summary>The song the take is cut to, for the label.</summary>
    public string Song { get; set; } = "";

    /// <summary>The world the take is built on.</summary>
    public int Seed { get; set; }

    public TrailerPlace? Place { get; set; }

    public TrailerStart? Start { get; set; }

    public List<TrailerSpawn> Spawns { get; set; } = [];

    public List<TrailerFlyer> Flyers { get; set; } = [];

    public TrailerLead? Lead { get; set; }

    public TrailerCompanion? Companion { get; set; }

    /// <summary>The map charted round the start before the take, when it wants one.</summary>
    public TrailerExplored? Explored { get; set; }

    /// <summary>The time of day, 0..1; null leaves the clock.</summary>
    public float? Time { get; set; }

    /// <summary>Hold the clock at <see cref="Time"/>.</summary>
    public bool FreezeTime { get; set; }

    /// <summary>The weather stood for the take, by name; null leaves the sky.</summary>
    public string? Weather { get; set; }

    /// <summary>Keep the biome's air out of the shot.</summary>
    public bool ClearAir { get; set; }

    /// <summary>Grow the crops round the captain ripe, with bare strips this many blocks deep between.</summary>
    public bool Ripen { get; set; }

    public int RipenBare { get; set; }

    /// <summary>The kit laid on the empty hotbar slots, an item id before any '+'.</summary>
    public List<string>? Hotbar { get; set; }

    public bool God { get; set; }

    public bool Fly { get; set; }

    /// <summary>No HUD over the picture.</summary>
    public bool CleanPlate { get; set; }

    /// <summary>No quest path drawn.</summary>
    public bool HidePath { get; set; }

    /// <summary>The shots the director wants of the take, listed on the label.</summary>
    public List<string> Shots { get; set; } = [];
}
