using Belnozo.Entities;
using Belnozo.Online;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>What the refresh decided to do about one record: take it up, lay it, or forget what was laid.</summary>
internal enum OnlineLayKind { Remove, Lay, Forget }

/// <summary>One record's next step, read once against the ledger the step was taken against.</summary>
internal readonly record struct OnlineLayStep(OnlineLayKind Kind, string Id, HomesteadRecord? Record);

/// <summary>
/// Homestead records noted as changed, turned into steps at most once a second,
/// in id order: a record that is gone is removed, one the ledger told of is
/// laid, and one laid before but no longer told of is forgotten.
/// </summary>
internal sealed class OnlineLay
{
    /// <summary>A second's rest between readings.</summary>
    public const double EverySeconds = 1.0;

    /// <summary>
    /// Holds the latest note per id; a later Note overwrites whether it was gone, and NoteAll
    /// always marks ids as not gone.
    /// </summary>
    private readonly Dictionary<string, bool> _due = new(StringComparer.Ordinal);
    private readonly HashSet<string> _laidContent = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _laidRevision = new(StringComparer.Ordinal);
    /// <summary>
    /// Starting at negative infinity lets the first Take run at any time.
    /// </summary>
    private double _at = double.NegativeInfinity;

    public int Pending => _due.Count;
    public IReadOnlyCollection<string> LaidContent => _laidContent;

    public void Note(string id, bool gone) => _due[id] = gone;
    public void NoteAll(IEnumerable<string> ids)
    {
        foreach (string id in ids) _due[id] = false;
    }

    /// <summary>Whether a record's steps matter: it is gone, told of, or already laid.</summary>
    public bool LayFollows(string id, bool gone, ToldLedger told)
        => gone || told.HasContent(id) || _laidContent.Contains(id);

    /// <summary>
    /// An id never laid reads as revision 0, so a revision of 0 or below counts as already laid.
    /// </summary>
    public bool LaidUpTo(string id, int revision)
        => _laidRevision.GetValueOrDefault(id) >= revision;

    public void Clear()
    {
        _due.Clear();
        _laidContent.Clear();
        _laidRevision.Clear();
        // Resetting the clock lets the next Take run at once.
        _at = double.NegativeInfinity;
    }

    /// <summary>
    /// The steps for every due record, read against the keeper and the ledger
    /// right now; nothing if none is due or the last reading is under a second old.
    /// </summary>
    public IReadOnlyList<OnlineLayStep> Take(double now, HomesteadKeeper keeper, ToldLedger told)
    {
        // Due records wait for the next Take instead of being dropped, so none is lost between
        // readings.
        if (_due.Count == 0 || now - _at < EverySeconds)
            return Array.Empty<OnlineLayStep>();
        _at = now;

        List<OnlineLayStep> steps = new();
        // Ordinal id order gives the same order of steps on every machine.
        foreach (var (id, wasGone) in _due.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // A record noted gone is removed even if the keeper still has it.
            if (wasGone || keeper.Get(id) is not { } record)
            {
                _laidContent.Remove(id);
                _laidRevision.Remove(id);
                steps.Add(new(OnlineLayKind.Remove, id, null));
                continue;
            }
            if (told.ContentOf(id) is { } content)
            {
                _laidContent.Add(id);
                _laidRevision[id] = content.Revision;
                steps.Add(new(OnlineLayKind.Lay, id, record));
            }
            else if (_laidContent.Remove(id))
            {
                _laidRevision.Remove(id);
                steps.Add(new(OnlineLayKind.Forget, id, record));
            }
        }
        // Every due id is handled in one reading, so the list is emptied whole.
        _due.Clear();
        return steps;
    }
}
