using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// One settlement's town record: its tier, the village edit it was rebuilt with, a revision and
/// the inventory high-water marks.
/// </summary>
public sealed class VillageTownRecord
{
    public int X { get; set; }
    public int Z { get; set; }
    public int Tier { get; set; }
    public VillageEdit? Edit { get; set; }

    /// <summary>The per-record revision; replay only ever raises it.</summary>
    public int Revision { get; set; }

    /// <summary>Inventory high-water marks; absent on older saves.</summary>
    public TownHighWater? HighWater { get; set; }

    /// <summary>
    /// Edit and HighWater are copied too, so a copy shares no mutable part with the record kept.
    /// </summary>
    public VillageTownRecord Copy() => new()
    {
        X = X, Z = Z, Tier = Tier, Edit = Edit?.Copy(), Revision = Revision,
        HighWater = HighWater?.Copy(),
    };
}

/// <summary>
/// The most homes, special buildings and stalls a town has been seen to hold.
/// </summary>
public sealed class TownHighWater
{
    public int Homes { get; set; }
    public int Specials { get; set; }
    public int Stalls { get; set; }

    public TownHighWater Copy() => new() { Homes = Homes, Specials = Specials, Stalls = Stalls };

    /// <summary>
    /// Two nulls count as the same; a null set against a filled one never does.
    /// </summary>
    public static bool Same(TownHighWater? a, TownHighWater? b) => a is not null
        ? b is not null && a.Homes == b.Homes && a.Specials == b.Specials && a.Stalls == b.Stalls
        : b is null;
}

/// <summary>One seat's holding: its site, its chest, its last levy and when it was seated.</summary>
public sealed class MayorHolding
{
    public int X { get; set; }
    public int Z { get; set; }
    public int Chest { get; set; }
    public long LastLevy { get; set; }
    public long SeatedAt { get; set; }

    public MayorHolding Copy() => new()
    {
        X = X, Z = Z, Chest = Chest, LastLevy = LastLevy, SeatedAt = SeatedAt,
    };
}

/// <summary>
/// The town ledger: every settlement's town record and every mayor's holding, keyed by site.
/// It keeps no file: the world save carries <see cref="Towns"/>/<see cref="Holdings"/> through
/// <see cref="CaptureTo"/> and <see cref="RestoreFrom"/>.
/// </summary>
public sealed class MayorKeeper
{
    /// <summary>The most town records, and the most holdings, kept; a brand-new site beyond this is
    /// refused.</summary>
    public const int MaxRecords = 4096;

    private readonly Dictionary<long, VillageTownRecord> _towns = new();
    private readonly Dictionary<long, MayorHolding> _holdings = new();

    // Tier per site, derived from the records and republished whenever they are replaced.
    private volatile Dictionary<long, int> _tiers = new();

    /// <summary>Direct edits need authority; the Adopt* calls mirror a parent's records regardless.</summary>
    public bool Authoritative { get; set; } = true;

    /// <summary>UTC Unix seconds; a test clock keeps the levy pure.</summary>
    public Func<long> Now { get; set; } = UtcNow;

    /// <summary>Raised when a kept town record differs from the one it replaced.</summary>
    public event Action<int, int>? TownChanged;

    /// <summary>Raised after <see cref="RestoreFrom"/> replaced the records.</summary>
    public event Action? Restored;

    private static long UtcNow() => System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// X goes in the high 32 bits and z, taken as unsigned, in the low 32, so a negative z can't
    /// spill into x. For example, (1, -1) keys as 0x1_FFFFFFFF.
    /// </summary>
    private static long KeyOf(int x, int z) => (long)x << 32 | (uint)z;

    /// <summary>A COPY, so a caller's edit can't reach the record - the kept set changes
    /// only through Set/Adopt/Remove.</summary>
    public VillageTownRecord? Town(int x, int z) => _towns.GetValueOrDefault(KeyOf(x, z))?.Copy();
    public MayorHolding? Holding(int x, int z) => _holdings.GetValueOrDefault(KeyOf(x, z))?.Copy();

    /// <summary>
    /// Each call builds fresh copies in site order; none of them reaches the kept records.
    /// </summary>
    public IReadOnlyList<VillageTownRecord> Towns { get { var l = new List<VillageTownRecord>(); l.AddRange(FiledTowns.Select(t => t.Copy())); return new System.Collections.ObjectModel.ReadOnlyCollection<VillageTownRecord>(l); } }
    public IReadOnlyList<MayorHolding> Holdings { get { var l = new List<MayorHolding>(); l.AddRange(FiledHoldings.Select(h => h.Copy())); return new System.Collections.ObjectModel.ReadOnlyCollection<MayorHolding>(l); } }

    // Site order, for Towns, Holdings and CaptureTo.
    private IEnumerable<VillageTownRecord> FiledTowns => _towns.Values.OrderBy(t => t.X).ThenBy(t => t.Z);
    private IEnumerable<MayorHolding> FiledHoldings => _holdings.Values.OrderBy(h => h.X).ThenBy(h => h.Z);

    /// <summary>The published tier of a site; 0 where it has none.</summary>
    public int StoredTier(int x, int z) => _tiers.GetValueOrDefault(KeyOf(x, z), 0);

    /// <summary>Replace one site's town record. At capacity a brand-new site is refused; an
    /// existing site always replaces itself. A record whose edit does not fit its site is refused.</summary>
    public bool SetTown(VillageTownRecord record) => Authoritative && Keep(record);

    /// <summary>
    /// Replace one site's town record and run <paramref name="filed"/> once it is kept and published,
    /// before <see cref="TownChanged"/> is raised. When the record is refused the action does not run.
    /// </summary>
    public bool SetTown(VillageTownRecord record, Action filed) => Authoritative && Keep(record, filed);

    public bool SetHolding(MayorHolding holding) => Authoritative && Keep(holding);

    /// <summary>Let a seat go: the holding and its chest are removed outright. Returns whether a
    /// holding was there to lose. A town record is not touched. Refused without authority.</summary>
    public bool RemoveHolding(int x, int z) => Authoritative && _holdings.Remove(KeyOf(x, z));

    /// <summary>Mirror a town record from parent replay.</summary>
    public bool AdoptTown(VillageTownRecord record) => Keep(record);

    /// <summary>Mirror a holding from parent replay.</summary>
    public bool AdoptHolding(MayorHolding holding) => Keep(holding);

    /// <summary>Record the highest seen revision for a town site. Creates a bare record if absent;
    /// lower, equal, or zero revisions change nothing.</summary>
    public bool AdoptRevision(int x, int z, int revision)
    {
        // A negative revision counts as zero, and zero never creates a record.
        revision = Math.Max(0, revision);
        var k = KeyOf(x, z);
        if (_towns.TryGetValue(k, out var existing))
        {
            // Only a higher revision is taken; the rest of the record is left as it was.
            if (revision <= existing.Revision) return false;
            var newer = existing.Copy();
            newer.Revision = revision;
            _towns[k] = newer;
            return true;
        }
        // A bare record has tier 0, so it adds nothing to the published tiers, and Publish is not
        // called.
        if (revision == 0 || _towns.Count >= MaxRecords) return false;
        _towns[k] = new VillageTownRecord { X = x, Z = z, Revision = revision };
        return true;
    }

    /// <summary>
    /// Mirrors the first checks in Keep without storing anything, and also answers false without
    /// authority.
    /// </summary>
    public bool WouldKeep(VillageTownRecord record)
    {
        if (!Authoritative || record is null) return false;
        var edit = record.Edit;
        if (edit is not null && !Fits(edit, record.X, record.Z)) return false;
        return _towns.ContainsKey(KeyOf(record.X, record.Z)) || _towns.Count < MaxRecords;
    }

    private bool Keep(VillageTownRecord record, Action? filed = null)
    {
        var edit = record?.Edit;
        // An edit for another site, or one that reports a problem, refuses the whole record here.
        // Sanitised would only drop the edit.
        if (edit is not null && !Fits(edit, record!.X, record.Z)) return false;
        var stored = Sanitised(record);
        if (stored is null) return false;

        var key = KeyOf(stored.X, stored.Z);
        _towns.TryGetValue(key, out var previous);
        // A full ledger refuses only new sites; an existing key can still be replaced.
        if (previous is null && _towns.Count >= MaxRecords) return false;
        _towns[key] = stored;
        // Publish runs before the callback and the event, so both already see the new tier.
        Publish();
        filed?.Invoke();
        // Nothing is raised when the record is the same as before, but it is still stored and
        // published.
        if (!Same(previous, stored)) TownChanged?.Invoke(stored.X, stored.Z);
        return true;
    }

    private bool Keep(MayorHolding holding)
    {
        var stored = Sanitised(holding);
        if (stored is null) return false;

        var key = KeyOf(stored.X, stored.Z);
        // The holding cap works like the town cap: at the limit only keys already held can be
        // replaced.
        if (!_holdings.ContainsKey(key) && _holdings.Count >= MaxRecords) return false;
        _holdings[key] = stored;
        return true;
    }

    /// <summary>Flat copies for the save, in site order; both lists are left empty without
    /// authority.</summary>
    public void CaptureTo(List<VillageTownRecord> towns, List<MayorHolding> holdings)
    {
        towns.Clear();
        holdings.Clear();
        // Without authority the lists are still cleared, so a caller never saves stale entries.
        if (!Authoritative) return;
        towns.AddRange(FiledTowns.Select(t => t.Copy()));
        holdings.AddRange(FiledHoldings.Select(h => h.Copy()));
    }

    /// <summary>Replace every record from saved lists; ignored without authority.</summary>
    /// <remarks>Everything held is cleared first; the first record kept for a site wins, and no more
    /// than <see cref="MaxRecords"/> of each are kept.</remarks>
    public void RestoreFrom(IEnumerable<VillageTownRecord>? towns, IEnumerable<MayorHolding>? holdings)
    {
        if (!Authoritative) return;
        _towns.Clear();
        _holdings.Clear();
        foreach (var record in towns ?? [])
        {
            // The cap counts what is kept, so duplicates and null entries do not use up places.
            if (_towns.Count >= MaxRecords) break;
            var sane = Sanitised(record);
            // TryAdd keeps the first record for a site, and later duplicates are dropped.
            if (sane is not null) _towns.TryAdd(KeyOf(sane.X, sane.Z), sane);
        }

        foreach (var holding in holdings ?? [])
        {
            if (_holdings.Count >= MaxRecords) break;
            var sane = Sanitised(holding);
            if (sane is not null) _holdings.TryAdd(KeyOf(sane.X, sane.Z), sane);
        }

        // Tiers are published once after the whole load, not after each record.
        Publish();
        Restored?.Invoke();
    }

    private static VillageTownRecord? Sanitised(VillageTownRecord? record)
    {
        if (record is null) return null;
        var stored = record.Copy();
        stored.Tier = Math.Max(0, stored.Tier);
        stored.Revision = Math.Max(0, stored.Revision);
        var water = stored.HighWater;
        if (water is not null)
        {
            water.Homes = Math.Max(0, water.Homes);
            water.Specials = Math.Max(0, water.Specials);
            water.Stalls = Math.Max(0, water.Stalls);
        }
        var edit = record.Edit;
        // Unlike Keep, an edit that does not fit is removed and the rest of the record kept;
        // RestoreFrom relies on this.
        if (edit is not null && !Fits(edit, record.X, record.Z)) stored.Edit = null;
        return stored;
    }

    /// <summary>An edit fits when it is for this very site and reports no problem.</summary>
    private static bool Fits(VillageEdit edit, int x, int z) =>
        edit.SiteX == x && edit.SiteZ == z && edit.Problem() is null;

    private static MayorHolding? Sanitised(MayorHolding? holding)
    {
        if (holding is null) return null;
        var stored = holding.Copy();
        stored.Chest = Math.Max(0, stored.Chest);
        stored.LastLevy = Math.Max(0L, stored.LastLevy);
        stored.SeatedAt = Math.Max(0L, stored.SeatedAt);
        return stored;
    }

    /// <summary>Same tier, revision, edit and high-water marks; nothing before is never the same.</summary>
    private static bool Same(VillageTownRecord? a, VillageTownRecord b) => a is not null
        && a.Tier == b.Tier && a.Revision == b.Revision
        && string.Equals(a.Edit?.ToJson(), b.Edit?.ToJson(), StringComparison.Ordinal)
        && TownHighWater.Same(a.HighWater, b.HighWater);

    private void Publish()
    {
        // Sites with tier 0 are left out; StoredTier gives 0 for them anyway.
        _tiers = _towns.Values.Where(t => t.Tier > 0).ToDictionary(t => KeyOf(t.X, t.Z), t => t.Tier);
    }
}
