using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// What this PC has heard from the host about towns: tiers, edits, the town
/// book, the desk's seats and the rules. Each kind of word replaces its own
/// shape, and a word older than the one already taken for its town is set
/// aside and counted.
/// </summary>
public sealed class OnlineMayorBook
{
    private readonly Func<long> _millis;
    private readonly Func<long> _utcSeconds;

    /// <summary>
    /// Keyed by site (x, z). A tier word with tier 0 removes its town rather than storing it.
    /// </summary>
    private readonly Dictionary<(int, int), TierEntry> _tiers = new();
    private readonly Dictionary<(int, int), VillageEdit> _edits = new();
    private readonly Dictionary<(int, int), TownBookEntry> _book = new();
    /// <summary>
    /// Highest revision heard per town across every kind of word, used for the record's revision.
    /// </summary>
    private readonly Dictionary<(int, int), int> _revisions = new();

    // The newest revision taken per town, per kind of word: older words for
    // that town are set aside.
    private readonly Dictionary<(int, int), int> _tierTaken = new();
    private readonly Dictionary<(int, int), int> _editTaken = new();
    private readonly Dictionary<(int, int), int> _bookTaken = new();

    // Seats on the host's desk, by site.
    private HashSet<(int, int)> _seats = new();
    private MayorDeskIs? _desk;
    private long _deskAt;

    /// <summary>Words set aside because a newer revision for their town had
    /// already been taken.</summary>
    public int StaleWords { get; private set; }

    /// <summary>Sites whose word changed and are not yet handed on. When a
    /// word replaces its whole map, every town that map held is flagged.</summary>
    private readonly HashSet<(int, int)> _changed = new();

    /// <summary>Replaced whole rather than changed in place, so readers on
    /// other threads see either the old set or the new one.</summary>
    private volatile HashSet<(int, int)> _playerMayors = new();

    private volatile HashSet<(int, int)> _assistants = new();

    public OnlineMayorBook(Func<long>? millis = null, Func<long>? utcSeconds = null)
    {
        // Injected clocks let tests drive the desk's elapsed time and the fallback server time.
        _millis = millis ?? (() => Environment.TickCount64);
        _utcSeconds = utcSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    public MayorBook? Rules { get; private set; }

    /// <summary>True once words about the rules have been heard and not
    /// taken.</summary>
    public bool RulesNew { get; private set; }

    public int Words { get; private set; }

    /// <summary>Hear the waiting words of a session: rules, tiers, edits, the
    /// town book and the desk. Returns words applied.</summary>
    public int Hear(OnlineSession session)
    {
        int heard = 0;
        // Rules are heard before tiers, edits, book and desk, so one call folds every waiting word
        // in this fixed order.
        while (session.RuleWords.TryDequeue(out var words))
        {
            HearRules(words);
            heard++;
        }
        while (session.TierWords.TryDequeue(out var tiers))
        {
            HearTiers(tiers);
            heard++;
        }
        // Edits arrive as one drain, so however many edits waited, they count as a single word
        // here.
        if (session.MayorEdits.Waiting)
        {
            HearEdits(session.MayorEdits.Drain());
            heard++;
        }
        while (session.TownBookWords.TryDequeue(out var book))
        {
            HearBook(book);
            heard++;
        }
        while (session.MayorDesks.TryDequeue(out var desk))
        {
            HearDesk(desk);
            heard++;
        }
        return heard;
    }

    public void HearRules(MayorRulesIs rules)
    {
        Words++;
        Rules = rules.ToBook();
        RulesNew = true;
    }

    public MayorBook? TakeRules()
    {
        RulesNew = false;
        return Rules;
    }

    public void HearTiers(TierBookIs tiers)
    {
        Words++;
        // A replacing word flags every town the old map held before clearing it, so towns it no
        // longer mentions still get adopted, now as tier 0.
        if (tiers.Replace)
        {
            foreach (var key in _tiers.Keys)
                _changed.Add(key);
            _tiers.Clear();
            // Forgetting the taken revisions lets the replacing word's entries win even when their
            // revisions are lower than before.
            _tierTaken.Clear();
        }
        foreach (var entry in tiers.Entries ?? new List<TierEntry>())
        {
            var site = (entry.SiteX, entry.SiteZ);
            if (Stale(_tierTaken, site, entry.Revision))
                continue;
            if (entry.Tier == 0) _tiers.Remove(site);
            else _tiers[site] = entry;
            Revised(site, entry.Revision);
            _changed.Add(site);
        }
    }

    public void HearEdits(MayorEditDrain drain)
    {
        Words++;
        if (drain.ClearAll)
        {
            foreach (var key in _edits.Keys)
                _changed.Add(key);
            _edits.Clear();
            _editTaken.Clear();
        }
        foreach (var word in drain.Words)
        {
            var site = (word.SiteX, word.SiteZ);
            if (Stale(_editTaken, site, word.Revision))
                continue;
            // A removed word, or one whose edit comes back null, deletes the town's edit.
            var edit = word.Removed ? null : word.Edit();
            if (edit is null) _edits.Remove(site);
            else _edits[site] = edit;
            Revised(site, word.Revision);
            _changed.Add(site);
        }
    }

    public void HearBook(TownBookIs book)
    {
        Words++;
        if (book.Replace)
        {
            foreach (var key in _book.Keys)
                _changed.Add(key);
            _book.Clear();
            _bookTaken.Clear();
        }
        foreach (var entry in book.Entries ?? new List<TownBookEntry>())
        {
            var site = (entry.SiteX, entry.SiteZ);
            if (Stale(_bookTaken, site, entry.Revision))
                continue;
            // Book entries are always stored, never removed; only a replacing word drops them.
            _book[site] = entry;
            Revised(site, entry.Revision);
            _changed.Add(site);
        }
        // Rebuilt from the whole book after every book word, since a replaced map may drop mayors
        // the entries never name.
        _playerMayors = new HashSet<(int, int)>(_book
            .Where(b => b.Value.PlayerMayor).Select(b => b.Key));
        // A player mayor counts as an assistant too.
        _assistants = new HashSet<(int, int)>(_book
            .Where(b => b.Value.Assistant || b.Value.PlayerMayor)
            .Select(b => b.Key));
    }

    public void HearDesk(MayorDeskIs desk)
    {
        Words++;
        var seats = new HashSet<(int, int)>((desk.Seats ?? new List<DeskSeat>())
            .Select(s => (s.SiteX, s.SiteZ)));
        // The first desk word raises no seat news: every seat it holds is taken as already known.
        if (_desk is not null)
        {
            // Sorted by x then z so the news comes out in the same order whatever the set's order.
            foreach (var seat in seats.Except(_seats).OrderBy(s => s.Item1).ThenBy(s => s.Item2))
                SeatNews.Enqueue((true, seat.Item1, seat.Item2));
            foreach (var seat in _seats.Except(seats).OrderBy(s => s.Item1).ThenBy(s => s.Item2))
                SeatNews.Enqueue((false, seat.Item1, seat.Item2));
        }
        _seats = seats;
        _desk = desk;
        _deskAt = _millis();
    }

    /// <summary>Seats gained (true) or given up (false) since the previous
    /// desk word: (wanted, x, z).</summary>
    public Queue<(bool wanted, int x, int z)> SeatNews { get; } = new();

    /// <summary>Keeps the highest revision heard per town.</summary>
    private void Revised(
        (int x, int z) site, int revision)
    {
        // Never lowers a town's revision, even after a replacing word clears the taken revisions.
        if (_revisions.TryGetValue(site, out var known) && known >= revision) return;
        _revisions[site] = revision;
    }

    /// <summary>True, and counted, when a word's revision is older than the
    /// one already taken for its town; otherwise that revision is taken.</summary>
    private bool Stale(Dictionary<(int, int), int> taken, (int x, int z) site, int revision)
    {
        // An equal revision is not stale: it is taken again and overwrites what is stored.
        if (taken.TryGetValue(site, out var known) && revision < known)
        {
            StaleWords++;
            return true;
        }
        taken[site] = revision;
        return false;
    }

    public List<(int x, int z)> TakeChanged()
    {
        // Handed out in site order, x then z, and cleared, so each change is handed on once.
        var changed = _changed.OrderBy(s => s.Item1).ThenBy(s => s.Item2).ToList();
        _changed.Clear();
        return changed;
    }

    /// <summary>Every town anything has been heard about.</summary>
    public IEnumerable<(int x, int z)> Towns =>
        _tiers.Keys.Concat(_edits.Keys).Concat(_book.Keys).Concat(_revisions.Keys)
            .Distinct().OrderBy(s => s.Item1).ThenBy(s => s.Item2);

    public int RevisionOf(int x, int z)
        => _revisions.GetValueOrDefault((x, z));

    /// <summary>What the book says about a town, as a record: tier 0 and no
    /// edit where nothing was heard; the edit is a copy.</summary>
    public VillageTownRecord RecordOf(int x, int z) => new()
    {
        X = x,
        Z = z,
        Tier = _tiers.TryGetValue((x, z), out var tier) ? tier.Tier : 0,
        Edit = _edits.TryGetValue((x, z), out var edit) ? edit.Copy() : null,
        Revision = RevisionOf(x, z),
    };

    public bool PlayerMayorAt(int x, int z) => _playerMayors.Contains((x, z));
    public bool AssistantAt(int x, int z) => _assistants.Contains((x, z));

    public string MayorNameAt(int x, int z)
        => _book.TryGetValue((x, z), out var entry) && entry.PlayerMayor ? entry.Mayor : "";

    /// <summary>Whether a site holds a seat now, from the latest desk word.</summary>
    public bool HoldsSeat(int x, int z) => _seats.Contains((x, z));

    public DeskSeat? SeatAt(int x, int z) =>
        _desk is { } d && d.Seats?.FirstOrDefault(s => s.SiteX == x && s.SiteZ == z) is { } seat
        && _seats.Contains((x, z))
            ? seat : null;

    public IReadOnlyList<DeskSeat> Seats => _desk?.Seats ?? new List<DeskSeat>();

    /// <summary>Whether any desk word has come yet: before one, no seat is known either way.</summary>
    public bool DeskKnown => _desk is not null;

    /// <summary>The desk's cap and day length; (0, 86400) until the first
    /// desk word.</summary>
    public (int cap, int dayLength) Chest => _desk is { } d ? (d.Cap, d.DayLength) : (0, 86400);

    /// <summary>What this book believes the host's clock reads now: the last
    /// desk word's reading plus how long ago it came, or this PC's own UTC
    /// clock before the first desk word.</summary>
    public long ServerNow() => _desk is { } d
        ? d.ServerNow + Math.Max(0, _millis() - _deskAt) / 1000 : _utcSeconds();

    public void Clear()
    {
        _tiers.Clear();
        _edits.Clear();
        _book.Clear();
        _revisions.Clear();
        _tierTaken.Clear();
        _editTaken.Clear();
        _bookTaken.Clear();
        StaleWords = 0;
        _changed.Clear();
        // New sets rather than clearing, so threads reading the old mayor sets never see them
        // half-emptied.
        _seats = new();
        _playerMayors = new();
        _assistants = new();
        _desk = null;
        Rules = null;
        RulesNew = false;
        Words = 0;
        SeatNews.Clear();
    }
}
