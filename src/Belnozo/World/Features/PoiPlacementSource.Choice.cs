using Belnozo.Core;
using Belnozo.Items;

namespace Belnozo.World.Features;

public sealed partial class PoiPlacementSource
{
    /// <summary>
    /// The blueprint catalogue. It is read once, the first time a world asks, because every
    /// grid cell the placer examines asks for it.
    /// </summary>
    public static Belnozo.Items.PoiDatabase Pois {
        get {
            // Double-checked load. The volatile read serves the fast path, and the lock makes sure
            // Load runs once.
            var loaded = System.Threading.Volatile.Read(ref _pois);
            if (loaded != null)
                return loaded;
            lock (PoiGate)
            {
                // Inside the lock a plain read is enough, since the lock orders it after any other
                // writer.
                if (_pois != null)
                    return _pois;
                var fresh = new Belnozo.Items.PoiDatabase(Paths.Pois);
                fresh.Load();
                System.Threading.Volatile.Write(ref _pois, fresh);
                return fresh;
            }
        }
    }

    /// <summary>
    /// POIs a test places deliberately. A cell holding one of these plans only them.
    /// </summary>
    public static readonly System.Collections.Generic.List<(int X, int Z, string Blueprint)> Manual = new();

    /// <summary>The POI a site rolls, with no biome given.</summary>
    public static PoiBlueprint? ChoosePoi(PoiDatabase pois, int x, int z) =>
        ChoosePoi(pois, x, z, null);

    /// <summary>
    /// The POI a site rolls from one standing's blueprint set. Each eligible blueprint weighs
    /// its own chance, times the biome's dial for its purpose when a biome is given. The pick
    /// is keyed by the site's coordinates alone.
    /// </summary>
    /// <returns>The blueprint, or <c>null</c> where nothing is eligible or no blueprint carries
    /// a positive weight.</returns>
    public static PoiBlueprint? ChoosePoi(PoiDatabase pois, int x, int z, Biome? biome,
        PoiStanding standing = PoiStanding.Land, Func<PoiBlueprint, bool>? only = null)
    {
        var eligible = Eligible(pois, x, z, biome, standing, only);
        // An empty eligible list and a zero total both give null, so Pick is only ever called with
        // a positive total weight.
        if (eligible.Count == 0)
            return null;
        var total = 0;
        foreach (var poi in eligible)
            total += Weight(pois, poi, biome);
        if (total <= 0)
            return null;
        // the site's key decides the pick, with the blueprint id as the stable order.
        return StableChoice.Pick(eligible, p => p.Id,
            p => Weight(pois, p, biome), StableChoice.SiteKey(x, z));
    }

    private static List<PoiBlueprint> Eligible(PoiDatabase pois, int x, int z, Biome? biome,
        PoiStanding standing = PoiStanding.Land, Func<PoiBlueprint, bool>? only = null)
    {
        // Mountain and ashpeak biomes are checked only when a biome is given. With a null biome,
        // any blueprint passes this rule.
        var mountains = biome is Biome.Mountains or Biome.Ashpeaks;
        IEnumerable<PoiBlueprint> source = standing switch
        {
            PoiStanding.Island => pois.Island,
            PoiStanding.Sky => pois.Sky,
            _ => pois.Wild,
        };
        return source
            .Where(p => only == null || only(p))
            // a mountain biome accepts only micro blueprints
            .Where(p => !mountains || p.IsMicro)
            .Where(p => biome is not { } b || BiomeRules.AllowsPoi(b, p.Id))
            .Where(p => WorldRings.PoiAllowed(x, z, p.Id))
            .ToList();
    }

    /// <summary>The POIs that may stand at this site in this biome. They must be eligible
    /// there and carry a positive weight.</summary>
    public static IEnumerable<PoiBlueprint> CanStand(PoiDatabase pois, int x, int z, Biome biome,
        PoiStanding standing = PoiStanding.Land) =>
        Eligible(pois, x, z, biome, standing).Where(p => Weight(pois, p, biome) > 0);

    static int Weight(PoiDatabase pois, PoiBlueprint poi, Biome? biome)
    {
        // A negative chance is clamped to zero, so it can never lower the total weight.
        var chance = Math.Max(0, pois.ChanceOf(poi));
        return biome is { } site
            ? chance * BiomeRules.Dial(site, poi.Purpose)
            : chance;
    }

    /// <summary>
    /// What a cell of this biome asks of the wild draw. Draws is the chance each attempt is
    /// taken, Want is how many POIs the cell wants, and Tries is how many attempts it may
    /// spend. When the biome's dials for the purposes it can carry fall short of the baseline,
    /// the cell draws less often. When they rise above it, the cell wants more and searches
    /// longer.
    /// </summary>
    public static (float Draws, int Want, int Tries) Appetite(PoiDatabase pois, Biome biome)
    {
        var settlers = 0;
        var universe = 0;
        foreach (var purpose in Enum.GetValues<PoiPurpose>())
        {
            // a wild kind the biome may stand and the catalogue carries
            if (!pois.Wild.Any(p => p.Purpose == purpose && BiomeRules.AllowsPoi(biome, p.Id)))
                continue;
            settlers += BiomeRules.Dial(biome, purpose);
            // Each carried purpose adds a baseline of 5 to universe. A biome whose dials average 5
            // therefore sits exactly at the baseline.
            universe += 5;
        }
        // A biome that carries no wild purpose falls back to the default of 2 wanted and 52 tries.
        if (universe == 0)
            return (1f, 2, PoiAttempts);
        // With dials summing to 6 against a baseline of 10, Draws is 0.6.
        if (settlers < universe)
            return ((float)settlers / universe, 2, PoiAttempts);
        // A full surplus is reached at double the baseline. With universe 10 and settlers 15,
        // surplus is 0.5, so Want is 2 + 2 = 4 and Tries is 52 + 39 = 91. Surplus is not capped,
        // so a biome above double gives more still.
        var full = universe * 10 / 5;
        var surplus = full > universe
            ? (settlers - universe) / (float)(full - universe)
            : 0f;
        return (1f, 2 + (int)MathF.Round(surplus * 3f),
            PoiAttempts + (int)MathF.Round(surplus * 78f));
    }
}
