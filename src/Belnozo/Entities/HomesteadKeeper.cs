using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.World.Homesteads;

namespace Belnozo.Entities;

/// <summary>
/// The long-lived keeper of the homestead land.
///
/// <para><see cref="Snapshot"/> is immutable and is the only thing worker and network threads read.</para>
/// </summary>
public sealed class HomesteadKeeper
{
    public const int MaxRecords = 4096;
    public const int MaxPlans = 1024;

    /// <summary>
    /// Whether this keeper issues authoritative changes. A keeper that is not authoritative ignores
    /// upserts, removals, plan and owed updates, restores and captures; only the local adopt and forget
    /// paths still write to it.
    /// </summary>
    public bool Authoritative { get; set; } = true;

    private readonly object _gate = new();
    private readonly Dictionary<string, HomesteadRecord> _records = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HomesteadRecord> _published = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SavedPlan> _plans = new(StringComparer.Ordinal);
    private HomesteadOwed _owed = new();
    private int _heldMost;
    private long _version;
    private long _landVersion;
    private HomesteadSnapshot _snapshot = HomesteadSnapshot.EmptyOne();
    private ClaimLedger? _ledger;
    private long _ledgerLand = -1;

    public event Action<string>? Changed;

    /// <summary>
    /// Raised after a whole set was restored, when a single <see cref="Changed"/> per row would say too
    /// little. Fires outside the keeper's lock, after the new snapshot is published.
    /// </summary>
    public event Action? Restored;

    /// <summary>
    /// A volatile read, so another thread sees a fully built snapshot, never one half assigned.
    /// </summary>
    public HomesteadSnapshot Snapshot => System.Threading.Volatile.Read(ref _snapshot);
    public long Version => System.Threading.Volatile.Read(ref _version);

    public int Count => Snapshot.Records.Count;
    public long LandVersion => System.Threading.Volatile.Read(ref _landVersion);

    /// <summary>
    /// The shared land ledger for <paramref name="rules"/>, rebuilt from the records only when the
    /// land changes or the rules do. Version bumps that touch neither reuse it.
    /// </summary>
    public ClaimLedger LedgerFor(HomesteadRules rules)
    {
        lock (_gate)
        {
            // The ledger is rebuilt when the land version moves or the rules' Span differs. Owed,
            // plan and high-water bumps leave it alone.
            if (_ledger is null || _ledgerLand != _landVersion || _ledger.Span != rules.Span)
            {
                _ledger = new ClaimLedger(rules);
                _ledger.Replace(_records.Values);
                _ledgerLand = _landVersion;
            }

            return _ledger;
        }
    }
    public IReadOnlyList<HomesteadRecord> All
    {
        get
        {
            lock (_gate)
            {
                var list = new List<HomesteadRecord>();
                // Copies, so callers can edit what they get without touching the stored records.
                list.AddRange(_records.Values.OrderBy(r => r.Id, StringComparer.Ordinal).Select(r => r.Copy()));
                return new Series<HomesteadRecord>(list);
            }
        }
    }

    /// <summary>Snapshot of one record, or null.</summary>
    public HomesteadRecord? Get(string id)
    {
        if (id is null)
        {
            return null;
        }

        lock (_gate)
        {
            return _records.TryGetValue(id, out var r) ? r.Copy() : null;
        }
    }

    /// <summary>One account's records, in Id order for stable menus and save diffs.</summary>
    public IReadOnlyList<HomesteadRecord> Of(long owner)
    {
        lock (_gate)
        {
            var list = new List<HomesteadRecord>();
            list.AddRange(
                _records.Values.Where(r => r.Owner == owner).OrderBy(r => r.Id, StringComparer.Ordinal)
                    .Select(r => r.Copy()));
            return new Series<HomesteadRecord>(list);
        }
    }

    /// <summary>One plan by id, or null.</summary>
    public SavedPlan? Plan(string id)
    {
        if (id is null)
        {
            return null;
        }

        lock (_gate)
        {
            return _plans.TryGetValue(id, out var p) ? p.Copy() : null;
        }
    }

    /// <summary>The build cost still owed, as a takeable copy.</summary>
    public HomesteadOwed Owed
    {
        get
        {
            lock (_gate)
            {
                return _owed.Copy();
            }
        }
    }

    /// <summary>The most of what is owed this keeper has seen at once, for the client's diagnostics.</summary>
    public int HeldMost => Snapshot.HeldMost;

    /// <summary>
    /// Stores a validated record. The server must have checked the plan against the terrain already;
    /// a committed record is trusted.
    /// </summary>
    public bool Upsert(HomesteadRecord record)
    {
        if (!Authoritative)
        {
            return false;
        }

        // Before the record is stored, so the plans it names are on hand once it is.
        TakePlansOf(record);
        return Keep(record);
    }

    /// <summary>
    /// Where a drafted plan is looked up by its id, so a record stored through <see cref="Upsert"/>
    /// brings the plans it names with it.
    /// </summary>
    public Func<string, SavedPlan?>? PlanSource { get; set; }

    /// <summary>Files a plan this keeper has been handed or even fetched. True if kept.</summary>
    public bool AddPlan(SavedPlan plan)
    {
        if (!Authoritative || plan is null || !HomesteadPlans.IsDraftedId(plan.Id)
            || string.IsNullOrEmpty(plan.Packed))
        {
            return false;
        }

        // Base64 of the cap, plus padding and the id.
        if (plan.Packed.Length > PlayerPlans.MaxPackedBytes * 4 / 3 + 8)
        {
            return false;
        }

        lock (_gate)
        {
            var name = Clean(plan.Name, 24);
            // A known id only takes the new name, and its packed body is kept. An unchanged name
            // reports false and publishes nothing.
            if (_plans.TryGetValue(plan.Id, out var existing))
            {
                if (existing.Name == name)
                {
                    return false;
                }

                existing.Name = name;
                Publish();
                return true;
            }

            // Renames above still work at the cap. Only new plans are refused.
            if (_plans.Count >= MaxPlans)
            {
                return false;
            }

            var kept = plan.Copy();
            kept.Name = name;
            _plans[kept.Id] = kept;
            Publish();
            return true;
        }
    }

    /// <summary>
    /// Drops every retained plan that no body names and that is not in <paramref name="keep"/>. The id set
    /// is one the caller has enumerated before this lock was taken: the library reads disk and takes its
    /// own lock, and nesting that under this one would build a lock order nothing else in this class keeps.
    /// </summary>
    public int PrunePlans(IReadOnlySet<string> keep)
    {
        if (!Authoritative)
        {
            return 0;
        }

        lock (_gate)
        {
            var named = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in _records.Values)
            {
                foreach (var building in record.Plan.Buildings)
                {
                    var path = building?.Plan;
                    if (path is { Length: > 0 })
                    {
                        named.Add(path);
                    }
                }
            }

            // Collected into a list first, because removing while enumerating the dictionary's
            // keys would throw.
            var dropped = _plans.Keys.Where(id => !keep.Contains(id) && !named.Contains(id)).ToList();
            foreach (var id in dropped)
            {
                _plans.Remove(id);
            }

            if (dropped.Count > 0)
            {
                Publish();
            }

            return dropped.Count;
        }
    }

    private void TakePlansOf(HomesteadRecord record)
    {
        var source = PlanSource;
        if (source is null || record?.Plan?.Buildings is null)
        {
            return;
        }

        foreach (var id in record.Plan.Buildings
            .Where(b => b?.Plan is not null && HomesteadPlans.IsDraftedId(b.Plan))
            .Select(b => b!.Plan!).Distinct(StringComparer.Ordinal))
        {
            bool held;
            lock (_gate)
            {
                held = _plans.ContainsKey(id);
            }

            if (held)
            {
                continue;
            }

            // The result is accepted only when its id is the one asked for. AddPlan may still
            // refuse it on its own checks.
            var plan = source(id);
            if (plan is not null && string.Equals(plan.Id, id, StringComparison.Ordinal))
            {
                AddPlan(plan);
            }
        }
    }

    public bool Remove(string id)
    {
        return Authoritative && Drop(id);
    }

    /// <summary>
    /// Whether <see cref="Upsert"/> would store <paramref name="record"/> now without evicting anyone.
    /// </summary>
    public bool WouldKeep(HomesteadRecord record)
    {
        HomesteadRecord? clean;
        if (!Authoritative || (clean = Sanitised(record)) is null)
        {
            return false;
        }

        lock (_gate)
        {
            // Replacing an existing id always fits. A new one needs room under MaxRecords.
            return _records.ContainsKey(clean.Id) || _records.Count < MaxRecords;
        }
    }

    public bool SetOwed(HomesteadOwed owed)
    {
        return Authoritative && KeepOwed(owed);
    }

    /// <summary>The high-water described on <see cref="HeldMost"/>. Returns whether it rose.</summary>
    public bool NoteHeld(int held)
    {
        if (!Authoritative)
        {
            return false;
        }

        lock (_gate)
        {
            // The value only ever rises. Equal or lower reports are dropped without a publish.
            if (held <= _heldMost)
            {
                return false;
            }

            _heldMost = held;
            Publish();
            return true;
        }
    }

    public bool SetPlans(IEnumerable<SavedPlan> plans)
    {
        if (!Authoritative)
        {
            return false;
        }

        lock (_gate)
        {
            // Replaces the whole plan set. Plans absent from the input are gone afterwards.
            _plans.Clear();
            AddPlans(plans);
            Publish();
            return true;
        }
    }

    /// <summary>A locally created or confirmed record. This does not replay the network Add event.</summary>
    public bool Adopt(HomesteadRecord record)
    {
        return Keep(record);
    }

    /// <summary>A locally deleted or refused record.</summary>
    public bool Forget(string id)
    {
        return Drop(id);
    }

    /// <summary>
    /// The engine's own book entry, written locally whether or not this keeper is authoritative.
    /// Raises nothing.
    /// </summary>
    public bool AdoptOwed(HomesteadOwed owed)
    {
        return KeepOwed(owed);
    }

    public void CaptureTo(List<HomesteadRecord> records, List<SavedPlan> plans, out HomesteadOwed owed, out int heldMost)
    {
        records.Clear();
        plans.Clear();
        owed = new HomesteadOwed();
        heldMost = 0;
        // A keeper that is not authoritative hands back empty lists, empty owed and zero.
        if (!Authoritative)
        {
            return;
        }

        lock (_gate)
        {
            // Ordinal order keeps the saved lists stable across runs.
            records.AddRange(_records.Values.OrderBy(r => r.Id, StringComparer.Ordinal).Select(r => r.Copy()));
            plans.AddRange(_plans.Values.OrderBy(p => p.Id, StringComparer.Ordinal).Select(p => p.Copy()));
            owed = _owed.Copy();
            heldMost = _heldMost;
        }
    }

    public void RestoreFrom(
        IEnumerable<HomesteadRecord> records,
        IEnumerable<SavedPlan> plans,
        HomesteadOwed owed,
        int heldMost)
    {
        if (!Authoritative)
        {
            return;
        }

        lock (_gate)
        {
            _records.Clear();
            _published.Clear();
            _plans.Clear();
            foreach (var source in records ?? Array.Empty<HomesteadRecord>())
            {
                // Records past MaxRecords are dropped silently. With duplicate ids the first one
                // wins, because of TryAdd.
                if (_records.Count >= MaxRecords)
                {
                    break;
                }

                var clean = Sanitised(source);
                if (clean is not null && _records.TryAdd(clean.Id, clean))
                {
                    _published[clean.Id] = clean.Copy();
                }
            }

            AddPlans(plans);
            _owed = SanitisedOwed(owed);
            _heldMost = Math.Max(0, heldMost);
            _landVersion++; // Must precede Publish: a snapshot reader's lazy ledger rebuild reads this.
            Publish();
        }

        // Raised outside the lock, so handlers may read or call back into the keeper.
        Restored?.Invoke();
    }

    private bool Keep(HomesteadRecord record)
    {
        var clean = Sanitised(record);
        if (clean is null)
        {
            return false;
        }

        HomesteadRecord? previous;
        lock (_gate)
        {
            _records.TryGetValue(clean.Id, out previous);
            // At the cap, only new ids are refused. Replacing an existing record still goes
            // through.
            if (previous is null && _records.Count >= MaxRecords)
            {
                return false;
            }

            _records[clean.Id] = clean;
            // The snapshot shares these published instances without copying them again. They must
            // never be mutated after this point.
            _published[clean.Id] = clean.Copy();
            _landVersion++;
            Publish();
        }

        // Changed fires only for a new record or a real difference, and it fires outside the lock.
        if (previous is null || !previous.SameAs(clean))
        {
            Changed?.Invoke(clean.Id);
        }

        return true;
    }

    private bool Drop(string? id)
    {
        lock (_gate)
        {
            if (id is null || !_records.Remove(id))
            {
                return false;
            }

            _published.Remove(id);
            _landVersion++;
            Publish();
        }

        Changed?.Invoke(id);
        return true;
    }

    private bool KeepOwed(HomesteadOwed owed)
    {
        if (owed is null)
        {
            return false;
        }

        lock (_gate)
        {
            _owed = SanitisedOwed(owed);
            Publish();
        }

        return true;
    }

    private void AddPlans(IEnumerable<SavedPlan> plans)
    {
        foreach (var plan in plans ?? Array.Empty<SavedPlan>())
        {
            if (plan is null)
            {
                continue;
            }

            var clean = plan.Copy();
            clean.Id = (clean.Id ?? "").Trim();
            clean.Name = Clean(clean.Name, 24);
            clean.Packed ??= "";
            // After trimming, ids must be 1 to 40 characters long. With duplicates the first one
            // is kept.
            if (clean.Id.Length is > 0 and <= 40)
            {
                _plans.TryAdd(clean.Id, clean);
            }
        }
    }

    private static HomesteadRecord? Sanitised(HomesteadRecord record)
    {
        if (record is null)
        {
            return null;
        }

        var clean = record.Copy();
        clean.Id = (clean.Id ?? "").Trim();
        // Records with an empty id, or one longer than 40 characters after trimming, are rejected.
        if (clean.Id.Length is 0 or > 40)
        {
            return null;
        }

        clean.OwnerName = Clean(clean.OwnerName, 40);
        clean.Name = Clean(clean.Name, 24);
        clean.Revision = Math.Max(0, clean.Revision);
        clean.FoundedUtc = Math.Max(0, clean.FoundedUtc);
        // Duplicate squares are collapsed. A record left with no land at all is rejected.
        clean.Squares = clean.Squares.Distinct().ToList();
        if (clean.Squares.Count == 0)
        {
            return null;
        }

        foreach (var building in clean.Plan.Buildings)
        {
            // Null plan and asset paths become empty strings, so later readers never see null.
            building.Plan ??= "";
        }

        foreach (var prop in clean.Plan.Props)
        {
            prop.Asset ??= "";
        }

        return clean;
    }

    private static HomesteadOwed SanitisedOwed(HomesteadOwed? owed)
    {
        var clean = (owed ?? new HomesteadOwed()).Copy();
        clean.Deeds = Math.Max(0, clean.Deeds);
        clean.Stone = Math.Max(0, clean.Stone);
        clean.Assets.RemoveAll(a => a.Length == 0);
        return clean;
    }

    private static string Clean(string? text, int max)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        // Control characters are dropped, so no name can carry a line break or other hidden bytes.
        var visible = new string(text.Where(c => !char.IsControl(c)).ToArray());
        visible = visible.Trim();
        // Truncation can leave a trailing space, so it is trimmed again. For example, "ab cd" at
        // max 3 gives "ab".
        return visible.Length <= max ? visible : visible[..max].TrimEnd();
    }

    private void Publish()
    {
        // Every publish bumps the version, including ones that change no land, so readers can tell
        // snapshots apart.
        _version++;
        var records = new List<HomesteadRecord>();
        records.AddRange(_published.Values.OrderBy(r => r.Id, StringComparer.Ordinal));
        var plans = new List<SavedPlan>();
        plans.AddRange(_plans.Values.OrderBy(p => p.Id, StringComparer.Ordinal).Select(p => p.Copy()));
        System.Threading.Volatile.Write(ref _snapshot, new HomesteadSnapshot(
            _version,
            new Series<HomesteadRecord>(records),
            new Series<SavedPlan>(plans),
            _owed.Copy(),
            _heldMost));
    }
}

/// <summary>Immutable homestead state safe to read while the handlers or ticker mutate their output.</summary>
public sealed class HomesteadSnapshot
{
    public long Version { get; }
    public IReadOnlyList<HomesteadRecord> Records { get; }
    public IReadOnlyList<SavedPlan> Plans { get; }
    private readonly Dictionary<string, HomesteadRecord> _byId;
    private readonly Dictionary<string, SavedPlan> _plansById;
    private readonly HomesteadOwed _owed;

    internal static HomesteadSnapshot EmptyOne()
    {
        return new HomesteadSnapshot(
            0,
            Array.Empty<HomesteadRecord>(),
            Array.Empty<SavedPlan>(),
            new HomesteadOwed(),
            0);
    }

    internal HomesteadSnapshot(
        long version,
        IReadOnlyList<HomesteadRecord> records,
        IReadOnlyList<SavedPlan> plans,
        HomesteadOwed owed,
        int heldMost)
    {
        Version = version;
        Records = records;
        Plans = plans;
        _owed = owed;
        HeldMost = heldMost;
        _byId = records.ToDictionary(r => r.Id, StringComparer.Ordinal);
        // Grouping tolerates repeated plan ids, and the first one in Id order wins. Record ids
        // come from a keyed map, so they are unique.
        _plansById = plans.GroupBy(p => p.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    }

    /// <summary>
    /// The snapshot is shared between threads, so every caller gets its own copy of the owed costs.
    /// </summary>
    public HomesteadOwed Owed => _owed.Copy();

    public int HeldMost { get; }

    public HomesteadRecord? Find(string id)
    {
        // Returns the shared instance held by the snapshot. Callers must not modify it.
        return id is not null && _byId.TryGetValue(id, out var record) ? record : null;
    }

    public SavedPlan? Plan(string id)
    {
        return id is not null && _plansById.TryGetValue(id, out var plan) ? plan : null;
    }
}
