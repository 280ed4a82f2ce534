namespace Belnozo.World;

using Belnozo.Core;
using Belnozo.Items;

/// <summary>
/// Which storms each biome hosts and how often the sky reaches for them - read from
/// the biome blueprints' weather and weather intensity, so the simulation never
/// re-parses a string on the hot path.
/// </summary>
public static class WeatherRules
{
    /// One biome's standing sky: how often it reaches for each kind, and its dial.
    readonly record struct Entry(int[] Multiplicity, int Dial);

    /// <summary>
    /// Assumes the enum values are 0..n-1, since Multiplicity indexes an array by the kind's byte.
    /// </summary>
    static readonly int KindCount = Enum.GetValues<WeatherKind>().Length;

    /// Indexed by Biome's own byte.
    static Entry[] _table = DefaultTable();

    static Entry[] DefaultTable()
    {
        Array biomes = Enum.GetValues<Biome>();
        Entry[] fresh = new Entry[biomes.Length];
        for (int i = 0; i < fresh.Length; i++)
        {
            // Assumes Biome values run 0..n-1 as bytes; every row starts from the default set at
            // the neutral dial.
            fresh[i] = new Entry(Weigh((Biome)(byte)i, [], report: false), WeatherClock.NeutralDial);
        }
        return fresh;
    }

    /// Hand the live sky its content-defined weather; biomes the content does not
    /// name keep the default row.
    public static void Adopt(BiomeDatabase biomes)
    {
        // Built aside and swapped in with one assignment, so readers see either the old table or
        // the new one, never a half-filled one.
        Entry[] table = DefaultTable();
        foreach (BiomeBlueprint blueprint in biomes.All)
        {
            if (Enum.TryParse(blueprint.Id, ignoreCase: true, out Biome biome))
            {
                table[(byte)biome] = new Entry(Weigh(biome, blueprint.Weather, report: true),
                    Math.Clamp(blueprint.WeatherIntensity, 0, 10));
            }
        }
        _table = table;
    }

    public static void Reset() => _table = DefaultTable();

    /// How often the sky here reaches for the kind; zero for anything unknown.
    public static int Multiplicity(Biome biome, WeatherKind kind)
    {
        int b = (byte)biome;
        int k = (byte)kind;
        // Out-of-range biome or kind bytes read as zero instead of throwing.
        return b < _table.Length && k < KindCount ? _table[b].Multiplicity[k] : 0;
    }

    /// How busy the sky over the biome is; 5 is neutral.
    public static int Dial(Biome biome)
        => (byte)biome < _table.Length ? _table[(byte)biome].Dial : WeatherClock.NeutralDial;

    /// The default row: everywhere can rain, storm and flash lightning, snow sits
    /// where the snow does, a tornado stays off the dry biomes and the mountains, and
    /// acid rain off the dry biomes.
    public static WeatherKind[] Defaults(Biome biome)
    {
        bool dry = biome is Biome.Desert or Biome.Glasswaste;
        var kinds = new List<WeatherKind>(capacity: 6) { WeatherKind.LightRain, WeatherKind.Storm };
        // Checked at height 0, so only the biome itself decides; height-based snow and mountains
        // do not count here.
        if (WeatherGates.IsSnowy(biome, heightVoxels: 0))
        {
            kinds.Add(WeatherKind.Blizzard);
        }
        if (!dry && !WeatherGates.IsMountain(biome, heightVoxels: 0))
        {
            kinds.Add(WeatherKind.Tornado);
        }
        kinds.Add(WeatherKind.LightningStorm);
        if (!dry)
        {
            kinds.Add(WeatherKind.AcidRain);
        }
        return [.. kinds];
    }

    /// Multiplicities from a biome's weather names - a name given twice counts twice,
    /// whitespace-trimmed. An empty list is the default set; a name the sky does not
    /// know is reported and ignored.
    public static int[] Weigh(Biome biome, IReadOnlyList<string> names, bool report = false)
    {
        int[] weights = new int[KindCount];
        if (names.Count == 0)
        {
            foreach (WeatherKind kind in Defaults(biome))
            {
                weights[(byte)kind] = 1;
            }
            return weights;
        }
        foreach (string name in names)
        {
            if (TryParse(name, out WeatherKind kind))
            {
                // Duplicates add up: naming storm twice gives it multiplicity 2.
                weights[(byte)kind]++;
            }
            else if (report)
            {
                Console.WriteLine($"Biome '{biome}' names a weather '{name}' the sky does not know; ignored.");
            }
        }
        return weights;
    }

    /// The kind's name with the first letter down.
    public static string NameOf(WeatherKind kind)
    {
        string name = kind.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    public static bool TryParse(string name, out WeatherKind kind)
    {
        string trimmed = name.Trim();
        kind = WeatherKind.Clear;
        // The leading-letter test rejects numeric strings, which Enum.TryParse would otherwise
        // accept; IsDefined rejects values outside the enum.
        return trimmed.Length > 0 && char.IsLetter(trimmed[0])
            && Enum.TryParse(trimmed, ignoreCase: true, out kind) && Enum.IsDefined(kind);
    }

    /// Whether a biome's weather names amount to exactly the default set.
    public static bool IsDefaultSet(Biome biome, IReadOnlyList<string> names)
    {
        WeatherKind[] defaults = Defaults(biome);
        // A quick length check first; duplicates or unknown names then show up in the weight
        // comparison.
        if (names.Count != defaults.Length)
        {
            return false;
        }
        int[] weights = Weigh(biome, names);
        for (int i = 0; i < weights.Length; i++)
        {
            bool expected = Array.IndexOf(defaults, (WeatherKind)(byte)i) >= 0;
            if (weights[i] != (expected ? 1 : 0))
            {
                return false;
            }
        }
        return true;
    }
}
