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

public sealed partial class Game : IDisposable
{
    #region The judge among the buildings

        void OnlineAskPerson(Villager person, SettlementSite site)
        {
            if (!OnlineTownsLive) return;
            _personAsked = (person, site);
            _online.SendTown(new TownRequest
            {
                Kind = TownAsk.AskPerson, X = site.X, Z = site.Z, Person = OnlineShopLink.Ref(person),
            });
        }

        void OnlineBoardSay(TownAsk kind, SavedTownJob job)
        {
            if (!OnlineTownsLive) return;
            _online.SendTown(new TownRequest
            {
                Kind = kind, Job = JobRef.Of(job),
                Person = job.OfferedBy.Length > 0 ? _boardPerson : new MerchantRef(),
            });
        }

        bool OnlinePodium(Vector3 podium)
        {
            // Offline the podium reports handled, and the online path also returns true, since its
            // answer comes later through PodiumWords.
            if (!OnlineTownsLive) return true;
            _online.SendTown(new TownRequest
            {
                Kind = TownAsk.AskPodium,
                X = (int)MathF.Floor(podium.X), Z = (int)MathF.Floor(podium.Z),
            });
            return true;
        }
        #endregion


        #region Travel, meant as travel

        void OnlineTravel(int x, int z, string name)
        {
            if (!OnlineTownsLive) return;
            _flightAsked = (x, z, name);
            _online.SendTown(new TownRequest { Kind = TownAsk.Travel, X = x, Z = z });
        }
        #endregion


        #region Work, shared

        void OnlineBeginJob(Villager person)
        {
            if (!OnlineTownsLive) return;
            _jobAsked = person;
            _online.SendJob(new JobRequest
            {
                Kind = JobAsk.Begin,
                Employer = OnlineShopLink.Ref(person),
            });
        }

        void OnlineLeaveJob()
        {
            // Leaving is idempotent; the flags are cleared even when the towns are no longer live
            // and nothing is sent.
            if (!_jobOnline) return;
            _jobOnline = false;
            _jobAsked = null;
            if (OnlineTownsLive) _online.SendJob(new JobRequest { Kind = JobAsk.Leave });
        }

        void WireOnlineJobBench()
        {
            _jobBench.HandedIn += cells =>
            {
                // At most 4096 cells are sent from one hand-in.
                if (OnlineTownsLive)
                    _online.SendJob(new JobRequest
                    {
                        Kind = JobAsk.Submit,
                        Cells = cells.Take(4096).Select(JobCellLine.Of).ToList(),
                    });
            };
            _jobBench.AnotherAsked += () =>
            {
                if (OnlineTownsLive) _online.SendJob(new JobRequest { Kind = JobAsk.Another });
            };
        }
        #endregion


        #region Arriving online

        /// <summary>
        /// Home views are applied before design and the personal-home poll, and town states before
        /// the board and podium words that refer to those towns.
        /// </summary>
        void TickOnlineTowns(OnlineSession session)
        {
            if (!OnlineInPlay) return;
            while (session.HomeViews.TryDequeue(out var view)) ApplyHomeView(view);
            TickOnlineDesign(session);
            _personalHomes?.Poll(_world!.Generator.Features, _elapsed);
            while (session.TownStates.TryDequeue(out var state)) ApplyTownState(state);
            while (session.BoardWords.TryDequeue(out var word)) ApplyBoard(word);
            while (session.PodiumWords.TryDequeue(out var info)) ApplyPodium(info);
            while (session.TownResults.TryDequeue(out var result)) ShowTownResult(result);
            while (session.JobWords.TryDequeue(out var answer)) ApplyJobAnswer(answer);
            ApplyTables(session);
        }

        void ApplyHomeView(HomeView view)
        {
            switch (view.Kind)
            {
                case HomeViewKind.Mine:
                    _homes.ReplaceMine(view.Homes.Select(h => h.ToDeed()));
                    break;
                case HomeViewKind.Upsert:
                    foreach (var h in view.Homes) _homes.SetDeed(h.ToDeed());
                    if (_screen is Screen.HomeDeed && _deed.Sign is { } open) OpenDeed(open);
                    break;
                case HomeViewKind.Remove:
                    foreach (var (x, z) in view.Removed) _homes.DropDeed(x, z);
                    break;
            }
            SyncPersonalHomes();
        }

        void SyncPersonalHomes() => _personalHomes?.Sync(_homes, _world!.Generator.Features, _elapsed);

        void ApplyTownState(TownState state)
        {
            foreach (var t in state.Towns) _boards.AdoptStanding(t.X, t.Z, t.Village, t.Reputation, t.Visited, t.Mayor);
            _boards.AdoptLedger(state.Ledger.Select(l => l.ToJob()));
            _travel.AdoptServerStops(state.Travel.Select(stop => (stop.X, stop.Z, stop.Name)));
        }

        void ApplyBoard(BoardIs word)
        {
            if (word.OfferedBy.Length > 0)
            {
                // Offers are stored per person and site even when no one is waiting on them, so an
                // open offers view picks up later updates through its lookup.
                _personOffers[PersonKey(word.OfferedBy, word.SiteX, word.SiteZ)] =
                    word.Jobs.Select(j => j.ToJob()).ToList();
                // The offers screen opens only for the exact person and site last asked about;
                // answers for anyone else are only cached.
                if (_personAsked is (var person, var site) && person.Name == word.OfferedBy
                    && site.X == word.SiteX && site.Z == word.SiteZ)
                {
                    _personAsked = null;
                    _boardPerson = OnlineShopLink.Ref(person);
                    var key = PersonKey(word.OfferedBy, word.SiteX, word.SiteZ);
                    _townBoard.OpenOffers(_boards, _player, word.OfferedBy, site,
                        () => _personOffers.TryGetValue(key, out var offers) ? offers : []);
                    OpenScreen(Screen.TownBoard);
                }
                return;
            }

            _boards.Adopt(word.SiteX, word.SiteZ, word.Village, word.Epoch, word.Jobs.Select(j => j.ToJob()));
            _boards.AdoptClock(word.Epoch, word.RestockIn);
            // A board answer opens the screen only when it matches the site asked for; otherwise
            // it only updates the stored boards.
            if (_boardAsked is { } asked && asked.SiteX == word.SiteX && asked.SiteZ == word.SiteZ)
            {
                _boardAsked = null;
                _boardPerson = new MerchantRef();
            _townBoard.Open(_boards, asked, _player);
            OpenScreen(Screen.TownBoard);
        }
        }

        /// <summary>
        /// The site comes first and the name last, so a name holding commas cannot make two people
        /// at different sites share a key.
        /// </summary>
        static string PersonKey(string person, int x, int z) => $"{x},{z},{person}";

        void ApplyPodium(PodiumIs info)
        {
            _townBoard.OpenPodium(info);
            if (_screen != Screen.TownBoard) OpenScreen(Screen.TownBoard);
        }

        void ShowTownResult(TownResult r)
        {
            var said = r.Line;
            switch (r.Topic)
            {
                case TownTopic.Home when r.Kind == 1:
                    if (r.Outcome == TownOutcome.Done)
                    {
                        Sfx.Play("coins");
                        Sfx.Play("level_up", volume: GravesLookAside);
                        CloseScreen();
                        Told("THE HOME IS YOURS");
                    }
                    else
                    {
                        Told(said.Length > 0 ? said : "THE HOME COULD NOT BE BOUGHT");
                        if (_screen is Screen.HomeDeed && _deed.Sign is { } live) OpenDeed(live);
                    }
                    return;
                case TownTopic.Home when r.Outcome != TownOutcome.Done:
                    Told(said.Length > 0 ? said : "THAT COULD NOT BE DONE");
                    return;
                case TownTopic.Home:
                    if (r.Kind == 2 && said.Length > 0) Told(said);
                    return;
                case TownTopic.Board when r.Outcome != TownOutcome.Done:
                    Told(said.Length > 0 ? said : "THE BOARD WOULD NOT HAVE THAT");
                    _boardAsked = null;
                    _personAsked = null;
                    return;
                case TownTopic.Board:
                    if (said.Length > 0) Told(said);
                    // Kind 5 with a town board showing refreshes that board from the server; a
                    // board with an offering person is left as it is.
                    if (r.Kind == 5 && _screen == Screen.TownBoard
                        && _townBoard.Showing is { From.Length: 0 } showing)
                    {
                        _online?.SendTown(new TownRequest
                        {
                            Kind = TownAsk.AskBoard, X = showing.SiteX, Z = showing.SiteZ,
                        });
                        Sfx.Play("coins", 0.8f);
                    }
                    return;
                case TownTopic.Travel when r.Outcome == TownOutcome.Done:
                    // A travel success with nothing asked does nothing, so a late or repeated
                    // answer cannot start a flight.
                    if (_flightAsked is (var x, var z, var name))
                    {
                        _flightAsked = null;
                        _flying = (x, z, name);
                        _flightTime = 0;
                        PlanAheadOf(x, z);
                        Sfx.Play("coins", 0.7f);
                        Sfx.Play("balloon_ignite", volume: GravesLookAside);
                    }
                    return;
                case TownTopic.Travel when r.Outcome != TownOutcome.Done:
                    _flightAsked = null;
                    Told(said.Length > 0 ? said : "THE BALLOON WILL NOT FLY");
                    return;
            }
        }
        #endregion


        #region The bench, as answered

        void ApplyJobAnswer(JobAnswer a)
        {
            switch (a.What)
            {
                case JobWhat.Task:
                    // A task may arrive for a pending ask or for a job already under way, so the
                    // employer falls back to the current one.
                    var employer = _jobAsked ?? _jobEmployer;
                    if (employer is null) { OnlineLeaveJobNow(); return; }
                    var piece = TradeJobs.Pool(_items, _assetDatabase, (JobTrade)a.Trade, TierOf(employer))
                        .FirstOrDefault(p => string.Equals(p.ItemId, a.Piece, StringComparison.Ordinal));
                    var tasks = piece is null ? null : TradeJobs.Tasks(piece);
                    if (tasks is null || tasks.Count == 0)
                    {
                        Told("THE CRAFTSMAN SET A PIECE THIS GAME DOES NOT KNOW");
                        // OnlineLeaveJob returns at once unless the job is marked online, so the
                        // flag is set first to make sure the leave is sent.
                        _jobOnline = true; OnlineLeaveJob();
                        return;
                    }
                    // When the bench is already open, only the task changes; trade, bench place,
                    // tool and arm pose are kept.
                    var already = _screen == Screen.JobBench;
                    if (!already)
                    {
                        _jobTrade = (JobTrade)a.Trade;
                        _jobBenchAt = a.Bench;
                        _jobAngle = a.Bearing;
                        _jobEmployer = employer;
                        _jobReturn = null;
                        _player.HeldTool = TradeJobs.ToolOf((JobTrade)a.Trade);
                        BenchArm.Ready(_player.Animation, (JobTrade)a.Trade);
                    }
                    _jobOnline = true;
                    _jobAsked = null;
                    _jobBench.OpenServed(employer.Name, (JobTrade)a.Trade, tasks[0], a.Seconds);
                    if (!already) OpenScreen(Screen.JobBench);
                    break;

                case JobWhat.Verdict:
                    if (_screen == Screen.JobBench)
                        _jobBench.ShowVerdict(new JobVerdict(a.BlocksOff, a.Passed, a.Coins, a.Reputation, a.Headline));
                    break;

                case JobWhat.Refused:
                    _jobAsked = null;
                    if (_screen == Screen.JobBench) _jobBench.Refused(a.Line);
                    else Told(a.Line.Length > 0 ? a.Line : "THE CRAFTSMAN WILL NOT TAKE YOU ON");
                    break;

                case JobWhat.Ended:
                    _jobOnline = false;
                    _jobAsked = null;
                    if (_screen == Screen.JobBench)
                    {
                        _jobBench.Close();
                        LeaveBench();
                        OpenScreen(Screen.None);
                    }
                    if (a.Line.Length > 0) Told(a.Line);
                    break;
            }
        }

        void OnlineLeaveJobNow()
        {
            _jobOnline = true;
            OnlineLeaveJob();
        }

        #endregion


        #region Who is working at the shared benches

        void ApplyTables(OnlineSession session)
        {
            // A puppet not found among the visible tables has its Working set to null, and it is
            // written only when it changes.
            var working = JobTables.Visible(session.TablesNow.Tables)
                .ToDictionary(t => t.NetId, t => (JobTrade)t.Trade);
            foreach (var puppet in _remotes.All)
            {
                var want = working.TryGetValue(puppet.NetId, out var w) ? (JobTrade?)w : null;
                if (puppet.Working != want) puppet.Working = want;
            }
        }

        #endregion

        void HomesteadLedgerChanged(string id, bool gone)
        {
            if (!WorldInPlay) return;
            _onlineLay.Note(id, gone);
        }

        internal IHomesteadHost OnlineHostNow => _onlineHostBacking ??= new OnlineHomesteadHost(this);

        void TickOnlineHomesteads(OnlineSession session)
        {
            // A new session object means every per-session field must be reset here, before the
            // ledger is fed, or sequence numbers and lay state from the old connection would match
            // answers from the new one.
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
                // Re-adopting the book's own rules drops any OnlineOpen override taken from the
                // previous server's ledger.
                if (_homesteadBook != null) HomesteadBook.Adopt(_homesteadBook.Rules);
            }
            FeedTheLedger(session);
            LayTheTold(session);
            // A claim unanswered for more than 20 of the session's clock units is dropped, so the
            // claim screen stops waiting and shows a note instead.
            if (_onlineClaimSeq != 0 && session.ClockNow - _onlineClaimAt > 20)
            {
                _onlineClaimSeq = 0;
                _onlineClaimNote = "THE LAND OFFICE DID NOT ANSWER";
            }
            if (WorldInPlay)
                while (session.HomesteadResults.TryDequeue(out var word)) HeardHomestead(word);
        }

        void FeedTheLedger(OnlineSession session)
        {
            var told = session.Ledger;
            var keeper = _homesteads;
            if (!told.Heard || keeper is null) return;
            if (told.OnlineOpen != HomesteadBook.Current.OnlineOpen)
                HomesteadBook.Adopt(HomesteadBook.Current with { OnlineOpen = told.OnlineOpen });
            if (!ReferenceEquals(keeper, _homesteadsFed))
            {
                _homesteadsFed = keeper;
                _homesteadsFedVersion = -1;
                _onlineLandLaid = false;
                _onlineLay.Clear();
                // The Changed handler is attached once per keeper instance; a new keeper also
                // clears lay state so nothing laid for the old keeper is taken as laid for this
                // one.
                keeper.Changed += OnlineLandChanged;
            }
            // A version of -1 never equals a told version, so a fresh keeper or session always
            // gets one full feed.
            if (_homesteadsFedVersion != told.Version)
            {
                _homesteadsFedVersion = told.Version;
                told.FeedInto(keeper);
                told.FeedContentsInto(keeper);
            }
            // Land is laid for every record only once per keeper and session, and only after the
            // world is in play; later changes arrive through OnlineLandChanged and LayTheTold.
            if (WorldInPlay && !_onlineLandLaid)
            {
                _onlineLandLaid = true;
                var planner = _world!.Generator.Features;
                foreach (var record in keeper.All)
                    if (!_onlineLay.LayFollows(record.Id, false, session.Ledger))
                        HomesteadWorks.LayLand(planner, record);
                // Every content id the ledger holds is noted after the first lay, so the queue
                // starts knowing what is already told.
                _onlineLay.NoteAll(session.Ledger.ContentIds);
            }
        }

        internal int OnlineLays { get; private set; }
        internal int OnlineRemovals { get; private set; }
        internal int OnlineForgets { get; private set; }

        void LayTheTold(OnlineSession session)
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
        /// A homestead counts as laid only when its revision is reached and nothing is pending,
        /// queued or waiting on ground; any one of these still open means the laid land may not
        /// match.
        /// </summary>
        bool OnlineLaidUpTo(string id, int revision) =>
            _onlineLay.LaidUpTo(id, revision) && _onlineLay.Pending == 0
            && _homesteadLaying.Count == 0 && !_homesteadGroundWait;

        IReadOnlyList<HomesteadRecord>? HomesteadsToldForTheIntro()
        {
            var told = _online?.Ledger;
            if (told is null || !told.Heard || told.Count == 0) return null;
            // Records are sorted by id with ordinal comparison so the intro sees the same order on
            // every run.
            return [.. told.All.OrderBy(s => s.Id, StringComparer.Ordinal).Select(s => ToldRecord(told, s))];
        }

        internal static HomesteadRecord ToldRecord(ToldLedger told, HsSummary summary)
        {
            var record = summary.ToRecord(told.Mine);
            // The plan is copied so the intro record cannot change the ledger's own content.
            if (told.ContentOf(summary.Id) is { } content) record.Plan = content.Plan.Copy();
            return record;
        }

        void OnlineLandChanged(string id)
        {
            var keeper = _homesteads;
            var record = keeper.Get(id);
            HomesteadLedgerChanged(id, record is null);
            if (!WorldInPlay || _world is null || record is null) return;
            var told = _homesteadSession?.Ledger;
            // Land is laid here only when the lay queue is not already going to do it, so the same
            // record is not laid twice.
            if (told is null || _onlineLay.LayFollows(id, false, told)) return;
            HomesteadWorks.LayLand(_world.Generator.Features, record);
        }

        static HomesteadOwed OwedOf(HsResult word) => new()
        {
            Deeds = word.OwedDeeds,
            Stone = word.OwedStone,
            Assets = Enumerable.Repeat("?", Math.Clamp(word.OwedAssets, 0, 100_000)).ToList(),
        };

        void HeardHomestead(HsResult word)
        {
            var keeper = _homesteads;
            // Owed totals are adopted from every homestead result before it is routed, whatever
            // request it answers.
            keeper?.AdoptOwed(OwedOf(word));

            // Sequence 0 means the answer belongs to no request of ours, so it never matches a
            // claim, arrange or talk that is not in flight.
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
            if (_screen == Screen.Properties)
            {
                _properties.SetLand(LandRowsNow(), keeper?.Owed ?? new HomesteadOwed(),
                    _player.MaterialCount(ForgeMaterial.Stone), OnlineVisitorOf());
                _properties.Say(word.Line);
            }
            else Told(word.Line);
        }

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
            // The reveal is centred on the claimed square at the player's height; with a Span of
            // 100 it opens a radius of 100 * 0.72 + 32 = 104.
            _explored.Reveal(new Vector3(_onlineClaimSquare.MinX + rules.Span / 2f, _player.Position.Y,
                _onlineClaimSquare.MinZ + rules.Span / 2f), rules.Span * 0.72f + 32);
            if (_screen == Screen.Homestead && _homestead.IsOpen) CloseScreen();
            Told(word.Line);
        }

        void OpenOnlineClaim()
        {
            // The rule check comes before the session check so a closed server gets its own
            // message.
            if (!HomesteadBook.Current.OnlineOpen) { Told("LAND CLAIMS ARE NOT OPEN ON THIS SERVER YET"); return; }
            if (_online is not { Now: OnlineSession.Phase.Joined, Ledger.Heard: true })
            {
                Told("THE LAND OFFICE IS NOT ANSWERING");
                return;
            }
            var refused = HomesteadOffice.MayClaimHere(HomesteadFactsNow());
            if (refused is not null) { Told(refused); return; }
            // Any earlier claim's sequence and note are cleared so an old answer cannot land on
            // the new claim screen.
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

        static IReadOnlyList<IWildSource> OnlineWildSources(OnlineSession session) =>
        [
            HomesteadStory.ForWorld(session.StoryWorld),
            new InstanceRingSource(session.Welcome?.Seed ?? 0, WorldRings.HasEdge, WorldRings.EdgeRadiusVoxels),
        ];

        /// <summary>
        /// The note is handed out once and then cleared, so the claim screen shows each message
        /// only once.
        /// </summary>
        string? TakeOnlineClaimNote()
        {
            if (_onlineClaimNote.Length == 0) return null;
            var note = _onlineClaimNote;
            _onlineClaimNote = "";
            return note;
        }
}
