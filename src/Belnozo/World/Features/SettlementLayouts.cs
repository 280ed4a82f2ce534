using Belnozo.Core;

namespace Belnozo.World.Features;

/// <summary>
/// The one answer to which layout a settlement is built from. The library is read once from
/// <see cref="Paths.Settlements"/> and held until <see cref="Reset"/>, which moves
/// <see cref="Version"/> so sitings built against the old library draw again. Layouts pinned by
/// the story, the title scenes and the trailers are registered under their own keys.
/// </summary>
/// <remarks>
/// A village's draw is a pure function of its place and of the library: a weighted roll over the
/// layouts with a share (every layout when none has one), steered off what the neighbours that
/// outrank it wear. The order between two villages is fixed by their places alone, so the
/// neighbours a village defers to are drawn first whatever order the world is asked in.
/// </remarks>
public static class SettlementLayouts
{
    private static readonly Lock Gate = new();
    private static readonly Dictionary<string, SettlementLayout> PinnedLayouts = new(StringComparer.Ordinal);
    private static IReadOnlyList<SettlementLayout>? _all;
    private static int _version;

    /// <summary>Moves whenever the library is dropped, so anything drawn against it draws again.</summary>
    public static int Version => Volatile.Read(ref _version);

    /// <summary>The library's layouts, read on first ask.</summary>
    public static IReadOnlyList<SettlementLayout> All
    {
        get
        {
            var all = Volatile.Read(ref _all);
            if (all != null) return all;
            lock (Gate)
            {
                if (_all != null) return _all;
                var database = new SettlementLayoutDatabase(Paths.Settlements);
                database.Load();
                all = database.All.ToArray();
                Volatile.Write(ref _all, all);
                return all;
            }
        }
    }

    /// <summary>Drops the library, so the next ask reads the folder again, and moves the version.</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            Volatile.Write(ref _all, null);
            Interlocked.Increment(ref _version);
        }
    }

    /// <summary>Registers a layout under a pin's key; a later registration of the key replaces it.</summary>
    public static void RegisterPinned(string key, SettlementLayout layout)
    {
        lock (Gate) PinnedLayouts[key] = layout;
    }

    /// <summary>The layout a pin's key names: a registered one, else the library's of that id, else null.</summary>
    public static SettlementLayout? Pinned(string key)
    {
        if (key == null) return null;
        lock (Gate)
        {
            if (PinnedLayouts.TryGetValue(key, out var layout)) return layout;
        }
        return All.FirstOrDefault(l => l.Id == key);
    }

    /// <summary>The library's layout of an id, else a pinned one of that key, else null.</summary>
    public static SettlementLayout? ById(string id)
    {
        if (id == null) return null;
        return All.FirstOrDefault(l => l.Id == id) ?? Pinned(id);
    }

    /// <summary>The layout a settlement is built from, with its player's edit made to it.</summary>
    public static SettlementLayout? LayoutOf(SettlementSite site)
    {
        var baseLayout = BaseLayoutOf(site);
        if (baseLayout == null || site.Edit is not { } edit) return baseLayout;
        return VillageEdits.Effective(site, baseLayout, edit);
    }

    /// <summary>The layout a settlement is built from before any edit: its pin, else its draw.</summary>
    public static SettlementLayout? BaseLayoutOf(SettlementSite site) => For(site, Array.Empty<SettlementSite>());

    /// <summary>Whether a settlement's edit is in force, suspended, or absent.</summary>
    public static VillageEditState EditStateOf(SettlementSite site) => VillageEdits.StateOf(site);

    /// <summary>
    /// The layout a settlement takes beside the given neighbours: its pin, else what its draw
    /// recorded, else a roll over the library that keeps off what the pinned neighbours and the
    /// neighbours that outrank it wear. Null with an empty library.
    /// </summary>
    public static SettlementLayout? For(SettlementSite site, IReadOnlyList<SettlementSite> neighbours)
    {
        if (site.Layout != null && Pinned(site.Layout) is { } pinned) return pinned;
        IReadOnlyList<SettlementLayout> all = All;
        if (all.Count == 0) return null;
        if (site.Drawn != null && all.FirstOrDefault(l => l.Id == site.Drawn) is { } drawn) return drawn;
        if (all.Count == 1) return all[0];

        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (SettlementSite other in neighbours)
        {
            if (other.X == site.X && other.Z == site.Z) continue;
            if (other.Layout != null && Pinned(other.Layout) is { } theirs)
                taken.Add(theirs.Id);
            else if (Outranks(other, site) && For(other, Array.Empty<SettlementSite>()) is { } worn)
                taken.Add(worn.Id);
        }
        return Choose(all, site, taken);
    }

    /// <summary>
    /// Whether settlement <paramref name="a"/> comes before <paramref name="b"/> in the draw: a
    /// roll on each place, ties broken by position. A strict order, the same in every process.
    /// </summary>
    public static bool Outranks(SettlementSite a, SettlementSite b)
    {
        ulong ra = Mix(a.X, a.Z, 0x5851F42D4C957F2Dul), rb = Mix(b.X, b.Z, 0x5851F42D4C957F2Dul);
        if (ra != rb) return ra > rb;
        if (a.X != b.X) return a.X < b.X;
        return a.Z < b.Z;
    }

    /// <summary>
    /// The settlement's weighted roll over the layouts with a share (all of them when none has
    /// one). Where the roll lands on a layout in <paramref name="taken"/> the same roll is made over
    /// the rest; where every one is taken the settlement keeps its own roll.
    /// </summary>
    public static SettlementLayout? Choose(IReadOnlyList<SettlementLayout> layouts, SettlementSite site, ISet<string> taken)
    {
        if (layouts.Count == 0) return null;
        var choosable = layouts.Any(l => l.Chance > 0) ? layouts.Where(l => l.Chance > 0).ToList() : layouts.ToList();
        double roll = (Mix(site.X, site.Z, 0x2545F4914F6CDD1Dul) >> 11) * (1.0 / (1ul << 53));
        SettlementLayout own = Weighted(choosable, roll);
        if (taken.Count == 0 || !taken.Contains(own.Id)) return own;
        var free = choosable.Where(l => !taken.Contains(l.Id)).ToList();
        return free.Count == 0 ? own : Weighted(free, roll);
    }

    private static SettlementLayout Weighted(List<SettlementLayout> layouts, double roll)
    {
        // A layout with no share weighs one, so a library of unweighted layouts draws evenly.
        long total = layouts.Sum(l => (long)Math.Max(1, l.Chance));
        double at = roll * total;
        foreach (SettlementLayout layout in layouts)
        {
            at -= Math.Max(1, layout.Chance);
            if (at < 0) return layout;
        }
        return layouts[^1];
    }

    /// <summary>A 64-bit mix of a place, the same in every process.</summary>
    private static ulong Mix(int x, int z, ulong salt)
    {
        ulong h = (uint)x * 0x9E3779B97F4A7C15ul ^ (uint)z * 0xC2B2AE3D27D4EB4Ful ^ salt;
        h = (h ^ h >> 30) * 0xBF58476D1CE4E5B9ul;
        h = (h ^ h >> 27) * 0x94D049BB133111EBul;
        return h ^ h >> 31;
    }
}
