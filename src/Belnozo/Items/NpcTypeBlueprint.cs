using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>
/// A kind of villager, as the NPC type panel edits it and <c>content/npc-types</c> holds it: his
/// trade's name, the building he lives and works in (blank for any market stall), his counter,
/// what he says to anyone and to the town's mayor, the town needs he hands out as work, and
/// whether he opens doors. Mutable on purpose: it is read from and written to JSON as it stands.
/// </summary>
public sealed class NpcTypeBlueprint
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>The structure he lives in; blank is any market stall.</summary>
    public string Building { get; set; } = "";

    public MerchantSpec Merchant { get; set; } = new();

    /// <summary>His own lines; empty speaks the common ones.</summary>
    public List<string> Dialogue { get; set; } = new();

    /// <summary>What he says to the town's mayor; empty says the same as to anyone.</summary>
    public List<string> MayorDialogue { get; set; } = new();

    /// <summary>The town needs, by id, he offers as work.</summary>
    public List<string> Jobs { get; set; } = new();

    public bool CanOpenDoors { get; set; } = true;

    /// <summary>His trade as a person's title reads it; blank for a type with no name.</summary>
    [JsonIgnore]
    public string Display => (Name ?? "").Trim();

    /// <summary>A deep copy: the copy owns its lists and its counter.</summary>
    public NpcTypeBlueprint Copy() => new()
    {
        Id = Id,
        Name = Name,
        Building = Building,
        Merchant = (Merchant ?? new MerchantSpec()).Copy(),
        Dialogue = [.. Dialogue ?? new List<string>()],
        MayorDialogue = [.. MayorDialogue ?? new List<string>()],
        Jobs = [.. Jobs ?? new List<string>()],
        CanOpenDoors = CanOpenDoors,
    };
}
