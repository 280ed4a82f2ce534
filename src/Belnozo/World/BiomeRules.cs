using Belnozo.Items;

namespace Belnozo.World;

// Per-biome availability + mobs + POIs, adopted live. Per-field defaults are
// "unrestricted", so a biome the list doesn't name stays available everywhere.
public static class BiomeRules
{
    /// <summary>
    /// Rings, Mobs and Pois are arrays that callers receive as they are. Mobs and Pois return the
    /// stored arrays themselves.
    /// </summary>
    private readonly record struct Entry(
        bool Enabled,
        int StartsAtVoxels,
        int[] Rings,
        string[] Mobs,
        string[] Pois,
        int Looting,
        int Resources,
        int Both
    );

    private static Entry[] _table = Defaults();

    /// <summary>Empty axis = unrestricted. All intensities 5.</summary>
    private static Entry[] Defaults()
    {
        var t = new Entry[System.Enum.GetValues<Biome>().Length];
        for (int i = 0; i < t.Length; i++)
            t[i] = new Entry(true, 0, [], [], [], 5, 5, 5);
        // The floating islands are the one opt-in.
        t[(byte)Biome.FloatingIslands] = t[(byte)Biome.FloatingIslands] with { Rings = [1, 2, 3, 4] };
        return t;
    }

    public static void Adopt(BiomeDatabase biomes)
    {
        var t = Defaults();
        foreach (var b in biomes.All)
        {
            // Ids that don't parse to a Biome, case-insensitive, are skipped silently, and that
            // biome keeps its defaults. A later duplicate id overwrites an earlier one.
            if (!System.Enum.TryParse<Biome>(b.Id, true, out var biome))
                continue;
            t[(byte)biome] = new Entry(
                b.Enabled,
                (int)WorldScale.ToVoxels(System.Math.Max(0, b.StartsAtMetres)),
                [.. b.Rings],
                [.. b.Mobs],
                [.. b.Pois],
                System.Math.Clamp(b.LootingIntensity, 0, 10),
                System.Math.Clamp(b.ResourceIntensity, 0, 10),
                System.Math.Clamp(b.BothIntensity, 0, 10)
            );
        }
        // The whole table is swapped in one assignment, so readers see either the old table or the
        // new one. Never change an entry in place.
        _table = t;
    }

    public static void Reset() => _table = Defaults();

    /// <summary>The table in force, for a caller that resets the rules for a while and puts them back.</summary>
    internal static object Live { get => _table; set => _table = (Entry[])value; }

    public static bool Available(Biome biome, int wx, int wz) => AvailableIn(_table, biome, wx, wz);

    /// <summary>
    /// This rebuilds a fresh default table on every call.
    /// </summary>
    public static bool AvailableByDefault(Biome biome, int wx, int wz) => AvailableIn(Defaults(), biome, wx, wz);

    private static bool AvailableIn(Entry[] table, Biome biome, int wx, int wz)
    {
        var e = table[(byte)biome];
        if (!e.Enabled)
            return false;
        if (e.Rings.Length > 0)
        {
            int ring = WorldRings.RingByRadius(wx, wz);
            bool ok = false;
            foreach (var r in e.Rings)
                if (r == ring) { ok = true; break; }
            if (!ok)
                return false;
        }
        // The comparison uses squared long values to avoid the square root and int overflow at
        // large coordinates.
        if (e.StartsAtVoxels > 0 && (long)wx * wx + (long)wz * wz < (long)e.StartsAtVoxels * e.StartsAtVoxels)
            return false;
        return true;
    }

    /// <summary>The biome to put here: `wanted` if allowed, else Plains, else the first
    /// surface biome in enum order that is.</summary>
    public static Biome Substitute(Biome wanted, int wx, int wz)
    {
        if (Available(wanted, wx, wz)) return wanted;
        if (Available(Biome.Plains, wx, wz)) return Biome.Plains;
        // If nothing else is available, Plains is returned even though it is not allowed here.
        // Callers therefore always get a biome.
        foreach (var b in System.Enum.GetValues<Biome>())
        {
            // Biomes up to Beach and the floating islands are never substitutes.
            if (b <= Biome.Beach || b == Biome.FloatingIslands)
                continue;
            if (Available(b, wx, wz)) return b;
        }
        return Biome.Plains;
    }

    public static string[] Mobs(Biome biome) => _table[(byte)biome].Mobs;

    public static string[] Pois(Biome biome) => _table[(byte)biome].Pois;

    /// <summary>0..10 for this purpose; any other purpose reads Both.</summary>
    public static int Dial(Biome biome, PoiPurpose purpose)
    {
        var e = _table[(byte)biome];
        return purpose switch
        {
            PoiPurpose.Looting => e.Looting,
            PoiPurpose.Resources => e.Resources,
            _ => e.Both,
        };
    }

    /// <summary>Empty = unrestricted; otherwise the biome must list the
    /// blueprint's id.</summary>
    public static bool AllowsPoi(Biome biome, string poiId)
    {
        var list = _table[(byte)biome].Pois;
        if (list.Length == 0) return true;
        foreach (var id in list)
            if (System.String.Equals(id, poiId, System.StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
