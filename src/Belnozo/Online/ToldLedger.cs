using Belnozo.Entities;
using Belnozo.World.Homesteads;

namespace Belnozo.Online;

/// <summary>
/// Other players' homesteads as the server told them, together with their plans,
/// ready to be fed into a <see cref="HomesteadKeeper"/>.
/// </summary>
public sealed class ToldLedger
{
    /// <summary>Goes up every time the ledger or a plan changes.</summary>
    public long Version { get; private set; }

    /// <summary>Whether a list has arrived at all, as against nothing having come back yet.</summary>
    public bool Heard { get; private set; }

    /// <summary><see cref="HsLedger.Mine"/> of the last list heard.</summary>
    public long Mine { get; private set; }

    /// <summary>
    /// Taken from the last list heard.
    /// </summary>
    public bool OnlineOpen { get; private set; }

    /// <summary>
    /// How many rows the last <see cref="FeedInto"/> passed on.
    /// </summary>
    public int LastFeedCount { get; private set; }

    /// <summary>How many plans came back and could be read.</summary>
    public int ContentsHeard { get; private set; }
    /// <summary>Plans that could not be <see cref="HsPlans.TryUnpack"/>ed.</summary>
    public int ContentsRefused { get; private set; }
    /// <summary>
    /// Counts every forget message, including those for plans that were not held.
    /// </summary>
    public int ContentsForgotten { get; private set; }
    /// <summary>Messages that said only "still revision N" for a plan already held.</summary>
    public int ContentsSame { get; private set; }

    /// <summary>Whether a plan is held for this homestead.</summary>
    public bool HasContent(string id)
        => _contents.ContainsKey(id);

    /// <summary>
    /// Null when no plan is held for this id.
    /// </summary>
    public ToldContent ContentOf(string id)
        => _contents.GetValueOrDefault(id);

    /// <summary>Whether the held plan is at this revision.</summary>
    public bool ContentIs(string id, int revision)
        => _contents.TryGetValue(id, out ToldContent held) && held.Revision == revision;

    public IReadOnlyCollection<string> ContentIds => _contents.Keys;

    public IReadOnlyCollection<HsSummary> All => _byId.Values;
    public int Count => _byId.Count;

    public HsSummary Find(string id)
        => _byId.GetValueOrDefault(id);

    /// <summary>
    /// Writes the list into a keeper: only what moved since the keeper was last fed, or
    /// all of it after a switch of keepers, a change of <see cref="Mine"/> or the first feeding.
    /// </summary>
    public void FeedInto(HomesteadKeeper keeper)
    {
        // A different keeper, a new Mine or a replacement list leaves the delta sets unable to
        // describe what the keeper holds, so everything is written.
        bool everything = _everything || !ReferenceEquals(keeper, _fedTo) || _fedMine != Mine;
        if (everything) FeedAll(keeper); else FeedChanges(keeper);
        _fedTo = keeper;
        _fedMine = Mine;
        _everything = false;
        // The deltas are emptied after each feeding, so a change is passed on once.
        _upserted.Clear();
        _removed.Clear();
    }

    private void FeedAll(HomesteadKeeper keeper)
    {
        LastFeedCount = _byId.Count;
        // Whatever the keeper holds that the server no longer names is forgotten.
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (HsSummary summary in All)
        {
            wanted.Add(summary.Id);
            Keep(keeper, summary);
        }
        // Ids the server no longer names are dropped from the keeper, including ones it gained
        // elsewhere.
        foreach (HomesteadRecord record in keeper.All)
            if (!wanted.Contains(record.Id)) keeper.Forget(record.Id);
    }

    /// <summary>The delta since the last feeding.</summary>
    private void FeedChanges(HomesteadKeeper keeper)
    {
        // Removed ids are counted even when the keeper never held them.
        LastFeedCount = _upserted.Count + _removed.Count;
        // Take moves an id between the two sets, so an id upserted and then removed sits only in
        // _removed.
        foreach (var id in _upserted)
            if (_byId.TryGetValue(id, out HsSummary summary)) Keep(keeper, summary);
        foreach (var id in _removed)
            keeper.Forget(id);
    }

    /// <summary>
    /// The keeper's copy carries what the wire does not (a plan and a stamp), so those are
    /// taken over from it, and the record is adopted only when
    /// <see cref="HomesteadRecord.SameAs"/> says it differs.
    /// </summary>
    private void Keep(HomesteadKeeper keeper, HsSummary summary)
    {
        // The record is built against Mine, which is why a change of Mine forces a full feed.
        var located = summary.ToRecord(Mine);
        HomesteadRecord held = keeper.Get(summary.Id);
        if (held != null)
        {
            // The wire carries no plan or stamp. Without carrying them over, every feed would wipe
            // the keeper's plans.
            located.Plan = held.Plan;
            located.Stamp = held.Stamp;
            if (held.SameAs(located)) return;
        }
        keeper.Adopt(located);
    }

    /// <summary>
    /// Writes the plans that changed into a keeper's records, and returns how many records
    /// were adopted. A plan whose record the keeper does not hold yet stays marked.
    /// </summary>
    public int FeedContentsInto(HomesteadKeeper keeper)
    {
        // For a new keeper or after a replacement, every held plan is marked. Ids marked by a
        // forget stay marked as well.
        if (_contentsEverything || !ReferenceEquals(keeper, _contentsFedTo))
        {
            _contentsChanged.UnionWith(_contents.Keys);
        }
        _contentsFedTo = keeper;
        _contentsEverything = false;

        int given = 0;
        // ToList first - the set is changed while it is walked.
        foreach (string id in _contentsChanged.ToList())
        {
            HomesteadRecord held = keeper.Get(id);
            // The id stays marked, so it is retried on a later feed once the keeper holds the
            // record.
            if (held == null) continue;
            _contentsChanged.Remove(id);
            var plan = held.Copy();
            // No held plan means an empty plan, which clears a forgotten plan from the record.
            plan.Plan = _contents.TryGetValue(id, out ToldContent told) ? told.Plan.Copy() : new HomesteadPlan();
            if (!plan.SameAs(held))
            {
                keeper.Adopt(plan);
                given++;
            }
        }
        return given;
    }

    /// <summary>
    /// One <see cref="HsContent"/> message: a plan revision (adopted when it can be read),
    /// a "same revision" note, or its forgetting.
    /// </summary>
    public void TakeContent(in HsContent message)
    {
        // Messages with an empty id are ignored.
        if (message.Id.Length == 0) return;
        if (message.Same)
        {
            // A "same" note for a plan not held is dropped. A held plan is only re-stamped, not
            // marked changed, since its contents did not move.
            if (!_contents.TryGetValue(message.Id, out ToldContent held)) return;
            _contents[message.Id] = held with {Revision = message.Revision};
            ContentsSame++;
            Version++;
            return;
        }
        if (message.Forget)
        {
            ContentsForgotten++;
            if (_contents.Remove(message.Id))
            {
                _contentsChanged.Add(message.Id);
                Version++;
            }
            return;
        }
        // An unreadable plan leaves any held revision in place.
        if (!HsPlans.TryUnpack(message.Packed, out HomesteadPlan plan, out string unpackError))
        {
            ContentsRefused++;
            return;
        }
        _contents[message.Id] = new ToldContent(message.Revision, plan);
        _contentsChanged.Add(message.Id);
        ContentsHeard++;
        Version++;
    }

    /// <summary>
    /// One <see cref="HsLedger"/> message: a full replacement or a delta of upserted and removed rows.
    /// </summary>
    public void Take(in HsLedger message)
    {
        // A replacement drops the plans as well. They must arrive again for the new list.
        if (message.Replace)
        {
            _byId.Clear();
            _upserted.Clear();
            _removed.Clear();
            _everything = true;
            _contents.Clear();
            _contentsChanged.Clear();
            _contentsEverything = true;
        }
        foreach (HsSummary summary in message.Upserts)
        {
            if (summary.Id.Length == 0) continue;
            _byId[summary.Id] = summary;
            // While a full feed is pending, no delta is tracked, because FeedAll writes everything
            // anyway.
            if (_everything) continue;
            _upserted.Add(summary.Id);
            _removed.Remove(summary.Id);
        }
        foreach (string id in message.Removed)
        {
            _byId.Remove(id);
            // Removing a homestead also drops its plan and any pending plan change.
            _contents.Remove(id);
            _contentsChanged.Remove(id);
            if (_everything) continue;
            _upserted.Remove(id);
            _removed.Add(id);
        }
        Mine = message.Mine;
        OnlineOpen = message.OnlineOpen;
        Heard = true;
        Version++;
    }

    /// <summary>
    /// One revision of a homestead's plan.
    /// </summary>
    public sealed record ToldContent(int Revision, HomesteadPlan Plan);

    private readonly Dictionary<string, HsSummary> _byId = new(StringComparer.Ordinal);
    private readonly HashSet<string> _upserted = new(StringComparer.Ordinal);
    private readonly HashSet<string> _removed = new(StringComparer.Ordinal);
    private bool _everything = true;
    private long _fedMine = -1;
    private HomesteadKeeper _fedTo;

    private readonly Dictionary<string, ToldContent> _contents = new(StringComparer.Ordinal);
    private readonly HashSet<string> _contentsChanged = new(StringComparer.Ordinal);
    private HomesteadKeeper _contentsFedTo;
    private bool _contentsEverything = true;
}
