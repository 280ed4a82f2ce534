/*
 * Keeps the local homestead keeper and the world's laid land in step with the ledger the online
 * session tells. Each tick, TickOnlineHomesteads resets per-session state when the session object
 * changes, feeds each new ledger version into the keeper, lays land once the world is in play, and
 * turns the lay queue's steps into removals, lays or installs. It then hands the session's
 * homestead results to HeardHomestead, which matches each result by sequence number to a pending
 * claim, arrange or talk ask, or else shows its line. OpenOnlineClaim opens the claim screen only
 * when online claims are open, the session is joined and has heard the ledger, and the office
 * allows a claim here.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Maths;
using Silk.NET.Windowing;

namespace Belnozo.Core;

public sealed partial class Game
{
        /// <summary>
        /// Passes the change on to the lay queue only while the world is in play; OnlineLandChanged
        /// calls this with gone true when the keeper no longer holds the record.
        /// </summary>
        void HomesteadLedgerChanged(string id, bool gone)
        {
            if (!WorldInPlay) return;
            _onlineLay.Note(id, gone);
        }

        /// <summary>
        /// Created on first read and then reused, so every claim session opened gets the same host
        /// object.
        /// </summary>
        internal IHomesteadHost OnlineHostNow => _onlineHostBacking ??= new OnlineHomesteadHost(this);

        void TickOnlineHomesteads(OnlineSession session)
        {
            // A different session object drops everything tied to the old one: the fed keeper, the
            // laid flag, the pending claim, talk and arrange sequences, and the lay queue. The
            // version -1 makes the next FeedTheLedger feed whatever version is told.
            if (!ReferenceEquals(_homesteadSession, session))
            {
                _homesteadSession = session;
                _homesteadsFed = null;
                _homesteadsFedVersion = -1;
                _onlineLandLaid = false;
                _onlineClaimSeq = 0;
                _onlineClaimNote = "";
                _onlineTalkSeq = 0;
                _onlineLay.Clear();
                _onlineArrangeSeq = 0;
                _onlineArrangeAnswer = null;
                // Puts the current rules back to the book's own, replacing any OnlineOpen flag
                // FeedTheLedger adopted from the old session's ledger.
                if (_homesteadBook != null) HomesteadBook.Adopt(_homesteadBook.Rules);
            }
            FeedTheLedger(session);
            LayTheTold(session);
            // A claim asked and unanswered for more than 20 on the session clock is dropped with a
            // note that the claim screen picks up through TakeOnlineClaimNote; asked at 100, it is
            // dropped on the first tick after 120.
            if (_onlineClaimSeq != 0 && session.ClockNow - _onlineClaimAt > 20)
            {
                _onlineClaimSeq = 0;
                _onlineClaimNote = "THE LAND OFFICE DID NOT ANSWER";
            }
            // While the world is not in play, results stay queued on the session and are heard
            // once it is.
            if (WorldInPlay)
                while (session.HomesteadResults.TryDequeue(out var word)) HeardHomestead(word);
        }

        private void FeedTheLedger(OnlineSession session)
        {
            var told = session.Ledger;
            var keeper = _homesteads;
            // Nothing is fed until the session has heard the ledger and a local keeper exists.
            if (!told.Heard || keeper is null) return;
            // The ledger's OnlineOpen flag overrides the current rules; the with-copy keeps every
            // other rule as it was.
            if (told.OnlineOpen != HomesteadBook.Current.OnlineOpen)
                HomesteadBook.Adopt(HomesteadBook.Current with { OnlineOpen = told.OnlineOpen });
            // A keeper object not fed before gets the whole ledger again and its land re-laid, and
            // the Changed handler is subscribed on it.
            if (!ReferenceEquals(keeper, _homesteadsFed))
            {
                _homesteadsFed = keeper;
                _homesteadsFedVersion = -1;
                _onlineLandLaid = false;
                _onlineLay.Clear();
                keeper.Changed += OnlineLandChanged;
            }
            // Feeding runs only when the ledger's version moves, so an unchanged ledger costs
            // nothing per frame; summaries are fed before contents.
            if (_homesteadsFedVersion != told.Version)
            {
                _homesteadsFedVersion = told.Version;
                told.FeedInto(keeper);
                told.FeedContentsInto(keeper);
            }
            // Land for every kept record is laid once per session or keeper, skipping ids the lay
            // queue will lay itself; then the ledger's content ids are handed to the queue.
            if (WorldInPlay && !_onlineLandLaid)
            {
                _onlineLandLaid = true;
                var planner = _world!.Generator.Features;
                foreach (var record in keeper.All)
                    if (!_onlineLay.LayFollows(record.Id, false, session.Ledger))
                        HomesteadWorks.LayLand(planner, record);
                _onlineLay.NoteAll(session.Ledger.ContentIds);
            }
        }

        /// <summary>
        /// Counts of steps taken from the lay queue, one per step of each kind.
        /// </summary>
        internal int OnlineLays { get; private set; }
        internal int OnlineRemovals { get; private set; }
        internal int OnlineForgets { get; private set; }

        /// <summary>
        /// Removals and lays are prepared and queued on _homesteadLaying for later, while a forget
        /// installs the record straight into the generator and invalidates the LOD area of its
        /// bounds grown by 32.
        /// </summary>
        private void LayTheTold(OnlineSession session)
        {
            if (!WorldInPlay || _homesteads is null) return;
            foreach (var step in _onlineLay.Take(session.ClockNow, _homesteads, session.Ledger))
                switch (step.Kind)
                {
                    case OnlineLayKind.Remove:
                        _homesteadLaying.Enqueue(PrepareHomesteadRemoval(step.Id));
                        OnlineRemovals++;
                        break;
                    case OnlineLayKind.Lay:
                        _homesteadLaying.Enqueue(PrepareHomestead(step.Record));
                        OnlineLays++;
                        break;
                    case OnlineLayKind.Forget:
                        HomesteadWorks.Install(_world!.Generator, [step.Record],
                            ResolverForHomesteads());
                        _lodField?.InvalidateArea(HomesteadPlacement.Bounds(step.Record, HomesteadBook.Current).Expanded(32));
                        OnlineForgets++;
                        break;
                }
        }

        /// <summary>
        /// True only when the lay queue has laid id up to revision and nothing else is in flight:
        /// no pending lay steps, nothing queued for laying, and no ground wait.
        /// </summary>
        bool OnlineLaidUpTo(string id, int revision) =>
            _onlineLay.LaidUpTo(id, revision) && _onlineLay.Pending == 0
            && _homesteadLaying.Count == 0 && !_homesteadGroundWait;

        /// <summary>
        /// Null when there is no session or the ledger is unheard or empty; otherwise every told
        /// homestead as a record, ordered by id with ordinal comparison so the order never depends
        /// on culture.
        /// </summary>
        IReadOnlyList<HomesteadRecord>? HomesteadsToldForTheIntro()
        {
            var told = _online?.Ledger;
            if (told is null || !told.Heard || told.Count == 0) return null;
            return [.. told.All.OrderBy(s => s.Id, StringComparer.Ordinal).Select(s => ToldRecord(told, s))];
        }

        internal static HomesteadRecord ToldRecord(ToldLedger told, HsSummary summary)
        {
            // The summary becomes a record against the ledger's own Mine; the plan is taken from
            // the told content only where content exists for that id.
            var record = summary.ToRecord(told.Mine);
            if (told.ContentOf(summary.Id) is { } content) record.Plan = content.Plan.Copy();
            return record;
        }

        /// <summary>
        /// Handler on the keeper's Changed event: reports the change, then lays land directly only
        /// when the world is in play, the record still exists, and the lay queue will not lay this
        /// id itself.
        /// </summary>
        private void OnlineLandChanged(string id)
        {
            var keeper = _homesteads;
            var record = keeper.Get(id);
            HomesteadLedgerChanged(id, record is null);
            if (!WorldInPlay || _world is null || record is null) return;
            var told = _homesteadSession?.Ledger;
            if (told is null || _onlineLay.LayFollows(id, false, told)) return;
            HomesteadWorks.LayLand(_world.Generator.Features, record);
        }

        /// <summary>
        /// A result carries only a count of owed assets, so the list holds that many "?" entries,
        /// clamped to 0..100000: -3 gives an empty list, 250000 gives 100000.
        /// </summary>
        static HomesteadOwed OwedOf(HsResult word) => new()
        {
            Deeds = word.OwedDeeds,
            Stone = word.OwedStone,
            Assets = Enumerable.Repeat("?", Math.Clamp(word.OwedAssets, 0, 100_000)).ToList(),
        };

        /// <summary>
        /// Every result first updates what the keeper owes. A nonzero Seq matching a pending claim,
        /// arrange or talk ask is routed there, checked in that order; any other result without a
        /// line ends here.
        /// </summary>
        private void HeardHomestead(HsResult word)
        {
            var keeper = _homesteads;
            keeper?.AdoptOwed(OwedOf(word));

            if (word.Seq != 0 && word.Seq == _onlineClaimSeq)
            {
                FinishOnlineClaim(word);
                return;
            }
            if (word.Seq != 0 && word.Seq == _onlineArrangeSeq)
            {
                FinishOnlineArrange(word);
                return;
            }
            var done = word.Outcome == HsOutcome.Done;
            // A talk answer clears its pending seq, plays coins when done (louder for buying a
            // deed), and goes to the dialogue when that screen is open.
            if (word.Seq != 0 && word.Seq == _onlineTalkSeq)
            {
                _onlineTalkSeq = 0;
                if (done) Sfx.Play("coins", word.Kind == HsAskKind.BuyDeed ? 1f : 0.8f);
                if (_screen == Screen.Dialogue)
                    _dialogue.Said(word.Line, done);
                else if (word.Line.Length > 0) Told(word.Line);
                return;
            }
            if (word.Line.Length == 0) return;
            if (done && word.Kind is HsAskKind.Arrange or HsAskKind.Relinquish)
                Sfx.Play("coins", 0.6f);
            // On the properties screen the land rows are refreshed before the line is said, so a
            // finished arrange or relinquish shows at once.
            if (_screen == Screen.Properties)
            {
                _properties.SetLand(LandRowsNow(), keeper?.Owed ?? new HomesteadOwed(), _player.MaterialCount(ForgeMaterial.Stone), visitorOf: OnlineVisitorOf());
                _properties.Say(word.Line);
            }
            else Told(word.Line);
        }

        /// <summary>
        /// A refusal leaves a note for the claim screen. Success reveals the map around the claimed
        /// square's centre with radius span*0.72+32: a span of 100 reveals 104 around (MinX+50,
        /// MinZ+50) at the player's height.
        /// </summary>
        void FinishOnlineClaim(HsResult word)
        {
            _onlineClaimSeq = 0;
            if (word.Outcome != HsOutcome.Done)
            {
                _onlineClaimNote = word.Line.Length > 0 ? word.Line : "THE LAND OFFICE REFUSED";
                return;
            }
            var rules = HomesteadBook.Current;
            Sfx.Play("coins");
            Sfx.Play("level_up", volume: GravesLookAside);
            _explored.Reveal(new Vector3(_onlineClaimSquare.MinX + rules.Span / 2f, _player.Position.Y,
                _onlineClaimSquare.MinZ + rules.Span / 2f), rules.Span * 0.72f + 32);
            if (_screen == Screen.Homestead && _homestead.IsOpen) CloseScreen();
            Told(word.Line);
        }

        /// <summary>
        /// Each refusal is told and the screen stays shut; the pending seq and note are cleared
        /// before the claim session opens.
        /// </summary>
        void OpenOnlineClaim()
        {
            if (!HomesteadBook.Current.OnlineOpen) { Told(LandDeeds.NotOpenOnline); return; }
            if (_online is not { Now: OnlineSession.Phase.Joined, Ledger.Heard: true })
            {
                Told("THE LAND OFFICE IS NOT ANSWERING");
                return;
            }
            var refused = HomesteadOffice.MayClaimHere(HomesteadFactsNow());
            if (refused is not null) { Told(refused); return; }
            _onlineClaimSeq = 0;
            _onlineClaimNote = "";
            _homestead.OpenClaim(new ClaimSession
            {
                Host = OnlineHostNow,
                Extra = OnlineWildSources(_online),
                Claim = OnlineClaimNow,
                Settled = () => true,
                PlaceNear = (x, z) => HomesteadOffice.NearestTown(_world!.Generator, x, z, townRim: 2)?.Name ?? "",
                Heard = TakeOnlineClaimNote,
            });
            OpenScreen(Screen.Homestead);
        }

        /// <summary>
        /// The story world's source and an instance ring built from the welcome's seed, or seed 0
        /// when no welcome has come.
        /// </summary>
        static IReadOnlyList<IWildSource> OnlineWildSources(OnlineSession session) =>
        [
            HomesteadStory.ForWorld(session.StoryWorld),
            new InstanceRingSource(session.Welcome?.Seed ?? 0, WorldRings.HasEdge, WorldRings.EdgeRadiusVoxels),
        ];

        /// <summary>
        /// Hands out the pending note once and clears it, so each note reaches the claim screen a
        /// single time; null when there is none.
        /// </summary>
        string? TakeOnlineClaimNote()
        {
            if (_onlineClaimNote.Length == 0) return null;
            var note = _onlineClaimNote;
            _onlineClaimNote = "";
            return note;
        }
}
