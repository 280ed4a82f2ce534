/*
 * Holds the tunable prices, tax, reputation and timing numbers as one record, with helpers that
 * turn a building kind or tier into a cost, a reputation gain or a tax rate. Settings are read
 * from a JSON file in a given folder. Read clamps whatever it parses, and Load falls back to the
 * built-in defaults when the file is missing, unreadable or null. One shared book is published
 * through Current, and Adopt clamps a book before storing it.
 */
using System.Text.Json;

namespace Belnozo.Items;

public sealed record MayorBook
{
    public const string FileName = "mayor-desk.json";
    public const bool ExactlyNPaysLower = true;
    public const int MaxCoin = 1000000;
    public const int MaxRate = 100000;
    public const int MaxCount = 1000;
    public const int MaxSeconds = 2592000;
    public const int OnlineTierSteps = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Starts as a fresh default book; Default builds a new instance on every access, so this one
    /// is shared with no other caller.
    /// </summary>
    private static MayorBook _current = Default;

    public int HomePrice { get; set; } = 2000;
    public int SpecialPrice { get; set; } = 5000;
    public int StallPrice { get; set; } = 7500;
    public int Tier1To2 { get; set; } = 10000;
    public int Tier2To3 { get; set; } = 12500;
    public int Tier3To4 { get; set; } = 15000;
    public int Tier4To5 { get; set; } = 17500;
    public int ChestCap { get; set; } = 2000;
    public int LevyDaySeconds { get; set; } = 86400;
    public int TaxPerTier { get; set; } = 100;
    public int TaxBonus { get; set; } = 50;
    public int ThresholdBase { get; set; } = 5;
    public int ThresholdPerTier { get; set; } = 5;
    public int EditCooldownSeconds { get; set; } = 60;
    public int MaxHoldingsPerAccount { get; set; } = 64;
    public int RepHome { get; set; } = 10;
    public int RepSpecial { get; set; } = 15;
    public int RepStall { get; set; } = 20;
    public int RepTierBase { get; set; } = 20;
    public int RepTierStep { get; set; } = 5;

    public int CostFor(MayorKind kind) => kind switch
    {
        MayorKind.Home => HomePrice,
        MayorKind.Special => SpecialPrice,
        _ => StallPrice,
    };

    /// <summary>
    /// Maps the tier being left to the price of the next step up, so TierCost(2) returns Tier2To3;
    /// any value outside 1 to 4, including 5, costs 0.
    /// </summary>
    public int TierCost(int from) => from switch
    {
        1 => Tier1To2,
        2 => Tier2To3,
        3 => Tier3To4,
        4 => Tier4To5,
        _ => 0,
    };

    public int RepFor(MayorKind kind) => kind switch
    {
        MayorKind.Home => RepHome,
        MayorKind.Special => RepSpecial,
        _ => RepStall,
    };

    public int RepForTier(int from)
    {
        if (from < 1)
        {
            return 0;
        }
        // The multiply runs in long so a large step times a large tier cannot overflow before the
        // clamp; with defaults, from 2 gives 20 + 5 × 2 = 30.
        return (int)Math.Clamp(RepTierBase + (long)RepTierStep * from, 0L, MaxRate);
    }

    /// <summary>
    /// Tiers below 1 count as 1, so with defaults tier 0 and tier 1 both give 5 + 5 = 10.
    /// </summary>
    public int ThresholdFor(int tier) => ThresholdBase + ThresholdPerTier * Math.Max(1, tier);

    public int RateFor(int tier, int buildings)
    {
        int level = Math.Max(1, tier);
        int threshold = ThresholdFor(level);
        // The comparison is strict. With defaults at tier 2 the threshold is 15, so 15 buildings
        // pay 100 × 2 = 200 and 16 pay 200 + 50 = 250.
        bool over = buildings > threshold;
        return TaxPerTier * level + (over ? TaxBonus : 0);
    }

    public static MayorBook Default => new();

    /// <summary>
    /// Every property is an int, so this shallow record copy shares nothing with the original.
    /// </summary>
    public MayorBook Copy() => this with { };

    public bool SameAs(MayorBook other) => Equals(other);

    /// <summary>
    /// Returns a new book with each value forced into range: coin values to 0..MaxCoin, the levy
    /// day to at least one second so it is never zero, and the holdings limit to 1..4096.
    /// </summary>
    public MayorBook Clamped() => this with
    {
        HomePrice = Coin(HomePrice),
        SpecialPrice = Coin(SpecialPrice),
        StallPrice = Coin(StallPrice),
        Tier1To2 = Coin(Tier1To2),
        Tier2To3 = Coin(Tier2To3),
        Tier3To4 = Coin(Tier3To4),
        Tier4To5 = Coin(Tier4To5),
        ChestCap = Coin(ChestCap),
        LevyDaySeconds = Math.Clamp(LevyDaySeconds, 1, MaxSeconds),
        TaxPerTier = Math.Clamp(TaxPerTier, 0, MaxRate),
        TaxBonus = Math.Clamp(TaxBonus, 0, MaxRate),
        ThresholdBase = Math.Clamp(ThresholdBase, 0, MaxCount),
        ThresholdPerTier = Math.Clamp(ThresholdPerTier, 0, MaxCount),
        EditCooldownSeconds = Math.Clamp(EditCooldownSeconds, 0, MaxSeconds),
        MaxHoldingsPerAccount = Math.Clamp(MaxHoldingsPerAccount, 1, 4096),
        RepHome = Math.Clamp(RepHome, 0, MaxRate),
        RepSpecial = Math.Clamp(RepSpecial, 0, MaxRate),
        RepStall = Math.Clamp(RepStall, 0, MaxRate),
        RepTierBase = Math.Clamp(RepTierBase, 0, MaxRate),
        RepTierStep = Math.Clamp(RepTierStep, 0, MaxRate),
    };

    private static int Coin(int value) => Math.Clamp(value, 0, MaxCoin);

    public static MayorBook Load(string folder) => Read(folder) ?? Default;

    public static MayorBook? Read(string folder)
    {
        string path = Path.Combine(folder, FileName);
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            // Properties missing from the JSON keep their initializer defaults and names match in
            // any case; a JSON null document yields null, which Load turns into Default.
            return JsonSerializer.Deserialize<MayorBook>(File.ReadAllText(path), JsonOptions)?.Clamped();
        }
        catch (Exception ex)
        {
            // Any parse or IO failure is reported on the console and then treated like a missing
            // file.
            Console.WriteLine("The mayor's book failed to load: " + ex.Message);
            return null;
        }
    }

    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        // Writes this book as it stands, without clamping; Read clamps the values again when they
        // are loaded back.
        File.WriteAllText(Path.Combine(folder, FileName), JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>
    /// The volatile read pairs with the volatile writes in Adopt and Reset, so another thread sees
    /// the latest published book.
    /// </summary>
    public static MayorBook Current => Volatile.Read(ref _current);

    /// <summary>
    /// Stores the clamped copy and not the argument, so later edits to the passed book do not reach
    /// Current.
    /// </summary>
    public static void Adopt(MayorBook book) => Volatile.Write(ref _current, book.Clamped());

    public static void Reset() => Volatile.Write(ref _current, Default);
}
