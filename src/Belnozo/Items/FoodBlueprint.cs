using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>What a food does when eaten, and whether it cooks into
/// another item.</summary>
public sealed class FoodBlueprint
{
    /// <summary>Whether the food is raw.</summary>
    public bool Raw { get; set; }

    /// <summary>Health a bite restores.</summary>
    public float Heals { get; set; }

    /// <summary>Seconds eating takes.</summary>
    public float EatSeconds { get; set; }

    /// <summary>Seconds cooking takes.</summary>
    public float CookSeconds { get; set; }

    /// <summary>Item this cooks into. Empty: the food does not cook.</summary>
    public string Becomes { get; set; } = "";

    /// <summary>The level the cook needs.</summary>
    public int CookLevel { get; set; }

    /// <summary>Whether the food is consumed at once.</summary>
    public bool Instant { get; set; }

    /// <summary>Stamina a bite restores.</summary>
    public float Stamina { get; set; }

    /// <summary>
    /// Copy this field in Clone and keep it serialized like the others. A new property needs adding
    /// in Clone too, or copies will silently drop it.
    /// </summary>
    public float SkeletonSeconds { get; set; }

    /// <summary>The buff a bite hands the eater; empty for none.</summary>
    public string Buff { get; set; } = "";

    public FoodBlueprint Clone()
    {
        // All fields are value types or strings, so a memberwise copy fully separates the clone
        // from the original.
        return new FoodBlueprint
        {
            Raw = Raw,
            Heals = Heals,
            EatSeconds = EatSeconds,
            CookSeconds = CookSeconds,
            Becomes = Becomes,
            CookLevel = CookLevel,
            Instant = Instant,
            Stamina = Stamina,
            SkeletonSeconds = SkeletonSeconds,
            Buff = Buff,
        };
    }
}
