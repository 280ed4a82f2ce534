using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Plays the mayor over the wire, coop only. The checks that run here are
/// the field's: the town is known locally, so a town that keeps its own mayor
/// is refused at once without waiting.
///
/// Answers are taken by the number they carry, not by arrival order.
///
/// Cap shows the town's chest before the first answer, not 0.
///
/// A Judge asked while one is being answered waits its turn.
///
/// A send that never leaves is answered with a refusal at once.
/// </summary>
public sealed partial class MayorHostOnline : IMayorHost
{
    /// <summary>How long a sent question is waited for.</summary>
    public const long AnswerMs = 20000;

    /// <summary>How long an answer carrying a revision the town has not yet
    /// reached is held for the town to catch up.</summary>
    public const long CatchUpMs = 20000;

    /// <summary>What a silence is shown as.</summary>
    public const string NoAnswer = "THE TOWN HALL DID NOT ANSWER";

    /// <summary>
    /// Read for the view and for the revision a held answer waits on; this class never writes to
    /// it.
    /// </summary>
    private readonly Player _player;
    private readonly MayorKeeper _keeper;
    private readonly TerrainGenerator _world;
    private readonly OnlineMayorBook _told;
    private readonly Func<int, int, bool> _isStoryTown;
    private readonly IMayorWire _wire;
    private readonly Func<long> _millis;
    private readonly Func<string> _me;

    /// <summary>
    /// Keyed by the number the wire returned, so replies are matched by that number and arrival
    /// order does not matter. A number of 0 never gets in, since a send that returns 0 is refused
    /// before it is stored.
    /// </summary>
    private readonly Dictionary<uint, Pending> _pending = new();
    private readonly List<Parked> _parked = new();
    /// <summary>
    /// The epoch at the time each Judge was sent. An entry goes when its reply comes back, when it
    /// times out, or on reset.
    /// </summary>
    private readonly Dictionary<uint, int> _judgeEpochs = new();

    /// <summary>
    /// Zero means no Judge is in flight. Only one is ever in flight, and at most one more waits in
    /// the queued slot behind it.
    /// </summary>
    private uint _judgeSeq;
    (int X, int Z, VillageEdit Plan)? _judgeQueued;

    /// <summary>
    /// Bumped when a build or a tier buy is asked or answered, and on reset, so
    /// that a Judge sent before it is not applied over it.
    /// </summary>
    private int _epoch;

    public event Action<MayorCall, int, int, MayorResult>? Answered;

    /// <summary>
    /// How many replies arrived with a number that was never sent, or the wrong
    /// kind or site for it.
    /// </summary>
    public int Strays { get; private set; }

    // ---- counters ----------------------------------------------------------
    public int Sent { get; private set; }
    public int Raised { get; private set; }
    public int TimedOut { get; private set; }

    public MayorHostOnline(Player player, MayorKeeper keeper,
        TerrainGenerator world, OnlineMayorBook told, Func<int, int, bool> isStoryTown,
        IMayorWire wire, Func<long>? millis = null, Func<string>? me = null)
    {
        _player = player;
        _keeper = keeper;
        _world = world;
        _told = told;
        _isStoryTown = isStoryTown;
        _wire = wire;
        _millis = millis ?? (() => Environment.TickCount64);
        _me = me ?? (() => "YOU");
    }

    /// <summary>The field's view of a site: anchored and known. Local only.</summary>
    public SettlementSite? SiteOf(int siteX, int siteZ)
    {
        var site = _world.Settlements.In(FeaturePlanner.CellOf(siteX), FeaturePlanner.CellOf(siteZ));
        // The lookup goes by cell, so it can find a settlement anchored elsewhere in that cell.
        // Only an exact anchor match counts as this site.
        return site is { X: var x, Z: var z } && x == siteX && z == siteZ ? site : null;
    }

    public MayorSiteView ViewOf(int siteX, int siteZ)
    {
        var site = SiteOf(siteX, siteZ);
        var baseLayout = site is { } s ? SettlementLayouts.BaseLayoutOf(s) : null;
        var layout = site is { } t ? SettlementLayouts.LayoutOf(t) : null;
        var story = _isStoryTown(siteX, siteZ);
        // A story town is never seated, whatever the book says.
        var seated = !story && _told.HoldsSeat(siteX, siteZ);
        var record = _keeper.Town(siteX, siteZ);
        var edited = record?.Edit != null && baseLayout != null && !record.Edit.Matches(baseLayout);
        // Story towns are checked first, so they always show their own reason even when the site
        // is unknown.
        var blocked = story ? "THIS TOWN KEEPS ITS OWN MAYOR"
            : !site.HasValue || baseLayout == null ? "THIS VILLAGE CANNOT BE CHANGED"
            : !seated ? "ONLY THE MAYOR CAN DO THAT" : null;
        var step = MayorRequests.StepOf(siteX, siteZ, 1);
        var tier = VillageTiers.Of(siteX, siteZ);
        var now = _told.ServerNow();
        var seat = seated ? _told.SeatAt(siteX, siteZ) : null;
        var rate = site is { } settlement ? MayorTaxes.RateAt(settlement, null) : 0;
        // A seat's own rate wins only when it is above 0. Otherwise the field's default rate for
        // the settlement stands.
        if (seat is { Rate: > 0 } ns) rate = ns.Rate;
        var chest = _told.Chest.Item1;
        var mayorName = _told.MayorNameAt(siteX, siteZ);
        // Seated with no name recorded yet means the seat is ours, so the local name is shown.
        if (seated && mayorName.Length == 0) mayorName = _me();
        return new MayorSiteView(siteX, siteZ, site?.Name ?? "", seated, story, blocked,
            mayorName,
            step.Region, tier, step.Open ? step.Next : 0,
            step.Open ? step.Price : 0, step.Open ? step.Reputation : 0, step.Why, TierSteps: 1,
            _player.Coins, record?.Revision ?? 0, edited, baseLayout, layout,
            site is { } ss && layout != null
                ? VillageCatalogue.Offered(ss, tier, layout)
                : Array.Empty<OfferedBuilding>(),
            seat is { } ns2 ? MayorTaxes.Accrued(ns2.ToHolding(), rate, now) : 0,
            seat is { } ns3 ? MayorTaxes.NextLevyIn(ns3.ToHolding(), now) : MayorBook.Current.LevyDaySeconds,
            rate,
            chest > 0 ? chest : MayorBook.Current.ChestCap,
            VillageBuildings.Count(layout, tier));
    }

    public bool HoldsTheSeat(int siteX, int siteZ)
        => !_isStoryTown(siteX, siteZ) && _told.HoldsSeat(siteX, siteZ);

    public MayorResult Open(int siteX, int siteZ) => Ask(MayorCall.View, siteX, siteZ, 0, null);

    public MayorResult Judge(int siteX, int siteZ, VillageEdit proposed)
    {
        var story = KeptByItsOwnMayor(siteX, siteZ);
        if (story != null) return story;
        // A second Judge while one is in flight replaces any earlier queued one, so only the
        // latest plan is sent.
        if (_judgeSeq != 0)
        {
            _judgeQueued = (siteX, siteZ, proposed);
            return MayorResult.Asked();
        }
        return SendJudge(siteX, siteZ, proposed);
    }

    /// <summary>Not answered on a remote host: nothing is sent and the call is
    /// only reported as asked.</summary>
    public MayorResult Peek(int siteX, int siteZ, VillageEdit? proposed) => MayorResult.Asked();

    public MayorResult Commit(int siteX, int siteZ, VillageEdit proposed, int baseRevision)
    {
        // This is bumped before sending, so a Judge already in flight comes back stale and is not
        // raised over this change.
        Overtake();
        return Ask(MayorCall.Commit, siteX, siteZ, baseRevision, proposed);
    }

    public MayorResult BuyTier(int siteX, int siteZ, int baseRevision)
    {
        Overtake();
        return Ask(MayorCall.BuyTier, siteX, siteZ, baseRevision, null);
    }

    public MayorResult Collect(int siteX, int siteZ) => Ask(MayorCall.Collect, siteX, siteZ, 0, null);

    private MayorResult? KeptByItsOwnMayor(int siteX, int siteZ)
        => _isStoryTown(siteX, siteZ) ? MayorResult.No("THIS TOWN KEEPS ITS OWN MAYOR", MayorOutcome.StoryTown) : null;

    private MayorResult Ask(MayorCall call, int siteX, int siteZ, int baseRevision, VillageEdit? plan)
    {
        var story = KeptByItsOwnMayor(siteX, siteZ);
        if (story != null) return story;
        // A call of the same kind and site already in flight is not sent twice. It is reported as
        // asked.
        if (Waiting(call, siteX, siteZ)) return MayorResult.Asked();
        var seq = _wire.Send(MayorWire.AskOf(call), siteX, siteZ, baseRevision, plan);
        // The wire returns 0 when nothing left. That is refused at once, and nothing is stored to
        // time out.
        if (seq == 0) return MayorResult.No("THE MAYOR'S DESK CANNOT BE REACHED HERE", MayorOutcome.Refused);
        Sent++;
        _pending[seq] = new Pending(call, siteX, siteZ, _millis());
        return MayorResult.Asked();
    }

    /// <summary>Whether a call of this kind for this site has been sent and not yet answered.</summary>
    private bool Waiting(MayorCall call, int siteX, int siteZ)
        => _pending.Values.Any(p => p.Call == call && p.X == siteX && p.Z == siteZ);

    private MayorResult SendJudge(int siteX, int siteZ, VillageEdit plan)
    {
        var seq = _wire.Send(MayorAskKind.Judge, siteX, siteZ, plan.Revision, plan);
        if (seq == 0) return MayorResult.No("THE MAYOR'S DESK CANNOT BE REACHED HERE", MayorOutcome.Refused);
        Sent++;
        _judgeSeq = seq;
        _judgeEpochs[seq] = _epoch;
        _pending[seq] = new Pending(MayorCall.Judge, siteX, siteZ, _millis());
        return MayorResult.Asked();
    }

    /// <summary>Called by anything that moves the town or the purse, so that a
    /// Judge still in flight from before is not applied after it, and a Judge
    /// still waiting to be sent is dropped.</summary>
    private void Overtake()
    {
        _epoch++;
        _judgeQueued = null;
    }

    public bool Hear(in MayorReply reply)
    {
        // A reply counts only if its number, kind and site all match what was sent. Anything else
        // counts as a stray and changes nothing.
        if (!_pending.TryGetValue(reply.Seq, out var pending)
            || MayorWire.CallOf(reply.Kind) != pending.Call
            || reply.SiteX != pending.X || reply.SiteZ != pending.Z)
        {
            Strays++;
            return false;
        }
        _pending.Remove(reply.Seq);
        var result = reply.ToResult();
        switch (pending.Call)
        {
            case MayorCall.Judge:
                // One in flight at a time. A Judge waiting is sent when this one
                // lands and takes its place. A stale figure is not applied: the
                // epoch says something moved the town after this Judge was sent.
                _judgeSeq = 0;
                // A Judge sent before the latest Overtake or Reset carries an older epoch. Its
                // figure is dropped even though the reply was valid.
                bool stale = _judgeEpochs.Remove(reply.Seq, out var at) && at != _epoch;
                // The answer to the earlier Judge is discarded whenever a newer one was queued,
                // because the newer plan supersedes it.
                if (_judgeQueued is { } q)
                {
                    _judgeQueued = null;
                    var sent = SendJudge(q.X, q.Z, q.Plan);
                    // A send that comes back refused at once is raised here, since no reply will
                    // ever come for it.
                    if (sent is not null && !sent.Waiting)
                        Raise(MayorCall.Judge, q.X, q.Z, sent);
                }
                else if (!stale)
                    Raise(MayorCall.Judge, pending.X, pending.Z, result);
                break;
            case MayorCall.Commit or MayorCall.BuyTier:
                // Any accepted build or tier buy makes Judges in flight stale, including ones sent
                // after this was asked.
                if (result.Ok) Overtake();
                // Example: the answer says revision 5 but the town here has applied 3. The answer
                // is held until the keeper reaches 5, or for CatchUpMs at most.
                if (result.Ok && Applied(pending.X, pending.Z) < result.Revision)
                {
                    // An answer that carries a revision the town has not reached
                    // yet is held until the town catches up.
                    _parked.Add(new Parked(pending.Call, pending.X, pending.Z, result, _millis()));
                }
                else
                    Raise(pending.Call, pending.X, pending.Z, result);
                break;
            default:
                Raise(pending.Call, pending.X, pending.Z, result);
                break;
        }
        return true;
    }

    private int Applied(int siteX, int siteZ) => _keeper.Town(siteX, siteZ)?.Revision ?? 0;

    public void Tick()
    {
        var now = _millis();
        // This walks backwards so RemoveAt does not shift entries still to be visited.
        for (var i = _parked.Count - 1; i >= 0; i--)
        {
            var p = _parked[i];
            // After CatchUpMs the answer is raised anyway, even if the town never caught up.
            if (Applied(p.X, p.Z) >= p.Result.Revision || now - p.At >= CatchUpMs)
            {
                // Applied, or waited long enough.
                _parked.RemoveAt(i);
                Raise(p.Call, p.X, p.Z, p.Result);
            }
        }
        // ToList snapshots the expired entries, so _pending can be changed inside the loop.
        foreach (var (seq, pending) in _pending.Where(p => now - p.Value.At >= AnswerMs).ToList())
        {
            _pending.Remove(seq);
            TimedOut++;
            if (pending.Call == MayorCall.Judge)
            {
                _judgeSeq = 0;
                _judgeEpochs.Remove(seq);
                if (_judgeQueued is { } q)
                {
                    _judgeQueued = null;
                    var sent = SendJudge(q.X, q.Z, q.Plan);
                    if (sent is not null && !sent.Waiting)
                        Raise(MayorCall.Judge, q.X, q.Z, sent);
                    // The timed-out Judge raises no refusal, because the queued plan has already
                    // taken its place.
                    continue;
                }
            }
            Raise(pending.Call, pending.X, pending.Z, MayorResult.No(NoAnswer, MayorOutcome.Refused));
        }
    }

    private void Raise(MayorCall call, int siteX, int siteZ, MayorResult result)
    {
        Raised++;
        // A failing listener is logged and swallowed, so one bad handler cannot break the reply or
        // tick loop that raised it.
        try { Answered?.Invoke(call, siteX, siteZ, result); }
        catch (Exception ex) { Console.Error.WriteLine($"Mayor: the answer to a {call} at {siteX}, {siteZ} could not be taken: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>Ends every ask, so a late answer is counted as a stray.</summary>
    public void Reset()
    {
        _pending.Clear();
        _parked.Clear();
        _judgeEpochs.Clear();
        _judgeSeq = 0;
        _judgeQueued = null;
        // Judges still in flight now carry an old epoch as well.
        _epoch++;
    }

    /// <summary>
    /// Held answers count as outstanding because they have not been raised yet.
    /// </summary>
    public int Outstanding => _pending.Count + _parked.Count;

    private sealed record Pending(MayorCall Call, int X, int Z, long At);
    private sealed record Parked(MayorCall Call, int X, int Z, MayorResult Result, long At);
}
