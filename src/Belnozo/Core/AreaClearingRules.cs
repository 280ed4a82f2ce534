namespace Belnozo.Core;

/// <summary>
/// The settings for clearing an area: its reward, the safe time before an
/// attack may come, the chance of one per minute, the trader chance, and the
/// number and strength of the people brought in.
/// </summary>
public sealed class AreaClearingRules
{
    public const int DefaultExperience = 25;
    public const int FewestPeople = 3;
    /// The ranges the settings are clamped to.
    public const int MaxSafeMinutes = 240, MaxChancePerMinute = 100, MaxPeople = 12;
    public const float MaxPeopleHealth = 20, MaxPeopleBlow = 200;

    /// The reward for clearing the area.
    public QuestReward Reward { get; set; } = new() { Experience = DefaultExperience };

    /// Minutes before any attack may come.
    public int SafeMinutes { get; set; } = 10;

    /// A percent a minute.
    public int ChancePerMinute { get; set; } = 2;

    /// The trader chance, a percent.
    public int TraderChance { get; set; } = 20;

    /// The most people brought in, at least three.
    public int MostPeople { get; set; } = 8;

    /// The strength of the people brought in.
    public float PeopleHealth { get; set; } = 6;
    public float PeopleBlow { get; set; } = 14;

    public static AreaClearingRules Default => new();

    public AreaClearingRules Copy() => new()
    {
        Reward = Reward.Copy(), SafeMinutes = SafeMinutes,
        ChancePerMinute = ChancePerMinute, TraderChance = TraderChance,
        MostPeople = MostPeople, PeopleHealth = PeopleHealth, PeopleBlow = PeopleBlow,
    };

    public AreaClearingRules Clamped() => new()
    {
        Reward = (Reward ?? new QuestReward()).Clamped(),
        SafeMinutes = Math.Clamp(SafeMinutes, 0, MaxSafeMinutes),
        ChancePerMinute = Math.Clamp(ChancePerMinute, 1, MaxChancePerMinute),
        TraderChance = Math.Clamp(TraderChance, 0, MaxChancePerMinute),
        MostPeople = Math.Clamp(MostPeople, FewestPeople, MaxPeople),
        PeopleHealth = Math.Clamp(PeopleHealth, 0.5f, MaxPeopleHealth),
        PeopleBlow = Math.Clamp(PeopleBlow, 1, MaxPeopleBlow),
    };

    /// <summary>
    /// Floats compare within 0.001 so a value that has passed through JSON still equals the
    /// default.
    /// </summary>
    public bool SameAs(AreaClearingRules other) => Reward.SameAs(other.Reward)
        && SafeMinutes == other.SafeMinutes && ChancePerMinute == other.ChancePerMinute
        && TraderChance == other.TraderChance && MostPeople == other.MostPeople
        && MathF.Abs(PeopleHealth - other.PeopleHealth) < 0.001f
        && MathF.Abs(PeopleBlow - other.PeopleBlow) < 0.001f;
}

/// <summary>
/// The area clearing's text lines and the numbers derived from its rules.
/// </summary>
public static class AreaClearing
{
    public const string SettlersLine = "SETTLERS ARE ON THEIR WAY TO SECURE THE AREA";

    /// The reputation gained for a town, as a line.
    public static string ReputationLine(float points, string town)
        => "+" + points.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
            + " REPUTATION - " + town.ToUpperInvariant();

    /// The percent chance on a 1-based roll: ChancePerMinute per roll,
    /// capped at a hundred.
    public static int ChanceOnRoll(int roll, AreaClearingRules rules)
        => roll <= 0 ? 0 : (int)Math.Min(100L, (long)roll * Math.Max(1, rules.ChancePerMinute));

    /// The seconds at which a roll falls: the safe minutes, then a minute a roll.
    public static float SecondsOfRoll(int roll, AreaClearingRules rules)
        => Math.Max(0, rules.SafeMinutes) * 60f + roll * 60f;

    /// The roll a full hundred needs.
    public static int CertainRoll(AreaClearingRules rules)
        => (100 + Math.Max(1, rules.ChancePerMinute) - 1) / Math.Max(1, rules.ChancePerMinute);

    /// How many people are brought in: three at the least, up to the cap.
    public static int PeopleFor(int creatures, AreaClearingRules rules)
        => Math.Clamp(creatures, AreaClearingRules.FewestPeople, Math.Max(AreaClearingRules.FewestPeople, rules.MostPeople));

    /// The chance the people hold against a siege: edge squared over one
    /// plus edge squared.
    public static double AwayHoldChance(float peopleHealth, float peopleDps,
        float siegeHealth, float siegeDps)
    {
        // People who cannot take or deal damage never hold; an enemy that cannot never wins.
        if (peopleHealth <= 0 || peopleDps <= 0) return 0;
        if (siegeHealth <= 0 || siegeDps <= 0) return 1;
        double edge = AwayEdge(peopleHealth, peopleDps, siegeHealth, siegeDps);
        // An edge of 1 gives even odds of 0.5; an edge of 2 gives 4 / 5 = 0.8.
        return edge * edge / (1 + edge * edge);
    }

    /// The chance the people fall: half over the edge, capped at 90%.
    public static double AwayFallChance(float peopleHealth, float peopleDps,
        float siegeHealth, float siegeDps)
    {
        if (peopleHealth <= 0 || peopleDps <= 0) return 0.9;
        if (siegeHealth <= 0 || siegeDps <= 0) return 0;
        return Math.Clamp(0.5 / AwayEdge(peopleHealth, peopleDps, siegeHealth, siegeDps),
            0.0, 0.9);
    }

    private static double AwayEdge(float peopleHealth, float peopleDps,
        float siegeHealth, float siegeDps)
        => ((double)peopleHealth / siegeDps) / ((double)siegeHealth / peopleDps);

    /// Whether a structure is a ruin: by its library group where the
    /// library knows it, else by its name's prefix.
    public static bool IsRuin(string structure)
    {
        var definition = Belnozo.World.Features.StructureLibrary.Find(structure);
        // The library's group wins when it names a ruin; unknown structures fall back to the name
        // prefix.
        if (definition?.Group is { } group && group.Contains("ruin", StringComparison.OrdinalIgnoreCase))
            return true;
        return RuinWords.Any(word => structure.StartsWith(word, StringComparison.OrdinalIgnoreCase));
    }

    /// Whether a place has ruins: ruined walls, or any ruined building.
    public static bool HasRuins(Items.PoiBlueprint poi)
        => poi.WallsRuined && poi.Walls is [_, ..] || poi.Buildings.Any(b => IsRuin(b.Structure));

    /// The name prefixes of ruined structures.
    internal static readonly string[] RuinWords =
        ["ruin", "collapsed_", "derelict_", "looted_", "gutted_", "shattered_", "broken_", "breached_", "stripped_", "fallen_"];
}
