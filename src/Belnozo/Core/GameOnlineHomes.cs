/*
 * Sends town, travel and shared-job requests through the online session, and applies the server's
 * replies on each tick. Before sending, the request helpers record what was asked in
 * `_personAsked`, `_flightAsked` or `_jobAsked`. The reply handlers match answers against those
 * fields to decide whether to open the board, start a flight or open the bench. `TickOnlineTowns`
 * drains the session queues in a fixed order and then updates which remote players appear to be
 * working at tables.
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

public sealed partial class Game : IDisposable
{
    #region The judge among the buildings

        /// <summary>
        /// Remembers the person and site before sending, so that `ApplyBoard` can tell this
        /// person's offer list apart from others and open the board for it; other offer replies are
        /// only cached.
        /// </summary>
        void OnlineAskPerson(Villager person, SettlementSite site)
        {
            if (!OnlineTownsLive) return;
            _personAsked = (person, site);
            _online.SendTown(new TownRequest
            {
                Kind = TownAsk.AskPerson, X = site.X, Z = site.Z, Person = OnlineShopLink.Ref(person),
            });
        }

        /// <summary>
        /// `Person` is `_boardPerson` when the job has a non-empty `OfferedBy`, and an empty
        /// `MerchantRef` otherwise; `_boardPerson` is set by `ApplyBoard` when a board opens.
        /// </summary>
        void OnlineBoardSay(TownAsk kind, SavedTownJob job)
        {
            if (!OnlineTownsLive) return;
            _online.SendTown(new TownRequest
            {
                Kind = kind, Job = JobRef.Of(job),
                Person = job.OfferedBy.Length > 0 ? _boardPerson : new MerchantRef(),
            });
        }

        /// <summary>
        /// Returns true whether or not towns are live. `MathF.Floor` makes -0.5 become -1, where a
        /// plain int cast would give 0.
        /// </summary>
        bool OnlinePodium(Vector3 podium)
        {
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

        /// <summary>
        /// Nothing flies yet: the flight starts only when `ShowTownResult` receives a successful
        /// Travel result while `_flightAsked` is still set.
        /// </summary>
        void OnlineTravel(int x, int z, string name)
        {
            if (!OnlineTownsLive) return;
            _flightAsked = (x, z, name);
            _online.SendTown(new TownRequest { Kind = TownAsk.Travel, X = x, Z = z });
        }
        #endregion


        #region Work, shared

        /// <summary>
        /// `_jobAsked` holds the employer until a Task answer arrives, and `ApplyJobAnswer` prefers
        /// it over `_jobEmployer`.
        /// </summary>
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

        /// <summary>
        /// Returns early unless `_jobOnline` is set. The local flags are cleared even when towns
        /// are not live, and the Leave request is only sent when they are.
        /// </summary>
        void OnlineLeaveJob()
        {
            if (!_jobOnline) return;
            _jobOnline = false;
            _jobAsked = null;
            if (OnlineTownsLive) _online.SendJob(new JobRequest { Kind = JobAsk.Leave });
        }

        /// <summary>
        /// Each call adds another pair of handlers to `_jobBench`, so duplicate requests would
        /// follow from wiring twice.
        /// </summary>
        void WireOnlineJobBench()
        {
            _jobBench.HandedIn += cells =>
            {
                // `Take(4096)` caps what is sent; for example, a hand-in of 5000 cells sends only
                // the first 4096.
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
        /// Home views are applied before `_personalHomes` polls, so the poll sees the latest deeds.
        /// Job answers come before `ApplyTables`.
        /// </summary>
        void TickOnlineTowns(OnlineSession session)
        {
            if (!OnlineInPlay) return;
            while (session.HomeViews.TryDequeue(out var view)) ApplyHomeView(view);
            TickOnlineDesign(session);
            // `_personalHomes` may be null and is then skipped. `_world` is assumed to be set
            // whenever play is online.
            _personalHomes?.Poll(_world!.Generator.Features, _elapsed);
            while (session.TownStates.TryDequeue(out var state)) ApplyTownState(state);
            while (session.BoardWords.TryDequeue(out var word)) ApplyBoard(word);
            while (session.PodiumWords.TryDequeue(out var info)) ApplyPodium(info);
            while (session.TownResults.TryDequeue(out var result)) ShowTownResult(result);
            while (session.JobWords.TryDequeue(out var answer)) ApplyJobAnswer(answer);
            ApplyTables(session);
        }

        /// <summary>
        /// Mine replaces the whole set of owned deeds, Upsert sets deeds one by one, and Remove
        /// drops deeds by coordinate. Every kind then resyncs personal homes.
        /// </summary>
        void ApplyHomeView(HomeView view)
        {
            switch (view.Kind)
            {
                case HomeViewKind.Mine:
                    _homes.ReplaceMine(view.Homes.Select(h => h.ToDeed()));
                    break;
                case HomeViewKind.Upsert:
                    foreach (var h in view.Homes) _homes.SetDeed(h.ToDeed());
                    // Reopening an open deed screen redraws it with the updated deed.
                    if (_screen is Screen.HomeDeed && _deed.Sign is { } open) OpenDeed(open);
                    break;
                case HomeViewKind.Remove:
                    foreach (var (x, z) in view.Removed) _homes.DropDeed(x, z);
                    break;
            }
            SyncPersonalHomes();
        }

        void SyncPersonalHomes() => _personalHomes?.Sync(_homes, _world!.Generator.Features, _elapsed);

        /// <summary>
        /// Adopts per-town standing, the job ledger and the server's travel stops, all from one
        /// state message.
        /// </summary>
        void ApplyTownState(TownState state)
        {
            foreach (var t in state.Towns) _boards.AdoptStanding(t.X, t.Z, t.Village, t.Reputation, t.Visited, t.Mayor);
            _boards.AdoptLedger(state.Ledger.Select(l => l.ToJob()));
            _travel.AdoptServerStops(state.Travel.Select(stop => (stop.X, stop.Z, stop.Name)));
        }

        /// <summary>
        /// A message with a non-empty `OfferedBy` is one person's offers: it is cached by key and
        /// opens the board only if it matches `_personAsked`. Otherwise it is a town board, which
        /// is adopted and opened only if it matches `_boardAsked`.
        /// </summary>
        void ApplyBoard(BoardIs word)
        {
            if (word.OfferedBy.Length > 0)
            {
                _personOffers[PersonKey(word.OfferedBy, word.SiteX, word.SiteZ)] =
                    word.Jobs.Select(j => j.ToJob()).ToList();
                if (_personAsked is (var person, var site) && person.Name == word.OfferedBy
                    && site.X == word.SiteX && site.Z == word.SiteZ)
                {
                    _personAsked = null;
                    _boardPerson = OnlineShopLink.Ref(person);
                    var key = PersonKey(word.OfferedBy, word.SiteX, word.SiteZ);
                    // The lambda reads the cache on every call, so a later message for the same
                    // key shows up on the open board; a missing key yields an empty list.
                    _townBoard.OpenOffers(_boards, _player, word.OfferedBy, site,
                        () => _personOffers.TryGetValue(key, out var offers) ? offers : []);
                    OpenScreen(Screen.TownBoard);
                }
                return;
            }

            // The epoch goes to both the board and its clock, so that restock timing follows the
            // server.
            _boards.Adopt(word.SiteX, word.SiteZ, word.Village, word.Epoch, word.Jobs.Select(j => j.ToJob()));
            _boards.AdoptClock(word.Epoch, word.RestockIn);
            if (_boardAsked is { } asked && asked.SiteX == word.SiteX && asked.SiteZ == word.SiteZ)
            {
                _boardAsked = null;
                _boardPerson = new MerchantRef();
            // `_boardPerson` was reset to an empty ref just above, so actions taken on this board
            // are sent as town-board actions.
            _townBoard.Open(_boards, asked, _player);
            OpenScreen(Screen.TownBoard);
        }
        }

        /// <summary>
        /// For example, person "miller" at site (3, -7) gives the key "3,-7,miller".
        /// </summary>
        static string PersonKey(string person, int x, int z) => $"{x},{z},{person}";

        void ApplyPodium(PodiumIs info)
        {
            _townBoard.OpenPodium(info);
            // The screen is only opened when the board is not already showing, so an open board is
            // not reopened.
            if (_screen != Screen.TownBoard) OpenScreen(Screen.TownBoard);
        }

        /// <summary>
        /// Case order matters, because the guarded cases are checked first. Home results of Kind 1
        /// are handled whatever the outcome, then Home failures, then any remaining Home result.
        /// </summary>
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
                        // On failure the server's line is shown if it has one, and a fixed message
                        // otherwise.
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
                // A board failure clears both pending asks, so a late reply cannot open the board.
                case TownTopic.Board when r.Outcome != TownOutcome.Done:
                    Told(said.Length > 0 ? said : "THE BOARD WOULD NOT HAVE THAT");
                    _boardAsked = null;
                    _personAsked = null;
                    return;
                case TownTopic.Board:
                    if (said.Length > 0) Told(said);
                    // After a successful Kind 5 result while a town board is showing (one with an
                    // empty `From`), the same site's board is requested again to refresh it.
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
                    // A success with no pending ask does nothing. Otherwise the destination moves
                    // into `_flying`, the flight time restarts at zero, and `PlanAheadOf` is given
                    // the destination.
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
                // A failure drops the pending destination, so a later success cannot start this
                // flight.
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
                    // If neither the pending employer nor the current one is known, the job is
                    // left at once.
                    var employer = _jobAsked ?? _jobEmployer;
                    if (employer is null) { OnlineLeaveJobNow(); return; }
                    // The piece is found by an ordinal `ItemId` match in the pool for this trade
                    // and the employer's tier; if no task list results, the job is abandoned.
                    var piece = TradeJobs.Pool(_items, _assetDatabase, (JobTrade)a.Trade, TierOf(employer))
                        .FirstOrDefault(p => string.Equals(p.ItemId, a.Piece, StringComparison.Ordinal));
                    var tasks = piece is null ? null : TradeJobs.Tasks(piece);
                    if (tasks is null || tasks.Count == 0)
                    {
                        Told("THE CRAFTSMAN SET A PIECE THIS GAME DOES NOT KNOW");
                        // `_jobOnline` is set first so that `OnlineLeaveJob` does not return early
                        // and still sends Leave.
                        _jobOnline = true; OnlineLeaveJob();
                        return;
                    }
                    // When the bench is already open, trade, bench position, bearing, tool and
                    // employer are kept as they are, and only the task is replaced.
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
                    // Only the first task of the piece is served, with the server's time in
                    // seconds.
                    _jobBench.OpenServed(employer.Name, (JobTrade)a.Trade, tasks[0], a.Seconds);
                    if (!already) OpenScreen(Screen.JobBench);
                    break;

                case JobWhat.Verdict:
                    // A verdict that arrives after the bench has closed is dropped.
                    if (_screen == Screen.JobBench)
                        _jobBench.ShowVerdict(new JobVerdict(a.BlocksOff, a.Passed, a.Coins, a.Reputation, a.Headline));
                    break;

                case JobWhat.Refused:
                    _jobAsked = null;
                    // With the bench open the refusal is shown there; otherwise it is shown as a
                    // message, with a fixed fallback line.
                    if (_screen == Screen.JobBench) _jobBench.Refused(a.Line);
                    else Told(a.Line.Length > 0 ? a.Line : "THE CRAFTSMAN WILL NOT TAKE YOU ON");
                    break;

                // Ending clears both flags before closing the bench, so `LeaveBench` does not see
                // a live online job.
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

        /// <summary>
        /// Forces `OnlineLeaveJob` past its `_jobOnline` guard, so the Leave request is sent even
        /// when no job was marked online.
        /// </summary>
        void OnlineLeaveJobNow()
        {
            _jobOnline = true;
            OnlineLeaveJob();
        }

        #endregion


        #region Who is working at the shared benches

        /// <summary>
        /// Builds a map from `NetId` to trade for the visible tables, then sets each remote
        /// puppet's `Working` to its trade, or to null if it has no table. `ToDictionary` throws if
        /// two visible tables share a `NetId`.
        /// </summary>
        void ApplyTables(OnlineSession session)
        {
            var working = JobTables.Visible(session.TablesNow.Tables)
                .ToDictionary(t => t.NetId, t => (JobTrade)t.Trade);
            foreach (var puppet in _remotes.All)
            {
                var want = working.TryGetValue(puppet.NetId, out var w) ? (JobTrade?)w : null;
                // Assignment happens only on change, so puppets whose state is unchanged are left
                // untouched.
                if (puppet.Working != want) puppet.Working = want;
            }
        }

        #endregion
}
