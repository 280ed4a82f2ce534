/*
 * Runs online mayor checks against an OnlineTown harness. In each check, a test server pushes book
 * entries, edits, tier entries and replies. The client is then advanced with Frame, Tick or Until,
 * and observable results are compared with expected values: spawned villager types, mirror and
 * world state, swap counters and collected answers. Each check returns true on success or else the
 * result of Say with a diagnostic line, so the message is built only on failure. The small probe
 * classes below hold a town and coordinates as fields and expose single-purpose predicates over
 * them.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.Entities;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class OnlineMayorSelfTest
{
    private sealed partial class OnlineChecks
    {
        /// <summary>
        /// Steps one town through a fixed order of book pushes and checks after each step whether
        /// the spawner yields the mayor or the assistant. Each stage's flag is captured before the
        /// next push changes the book, so the order of steps matters.
        /// </summary>
        internal bool AssistantFollowsBook()
        {
            // Created before the try so the finally block disposes the town even when a step
            // throws.
            var t = new OnlineTown();
            try
            {
                var book = t.Client.Told;
                // The spawner asks this delegate whether a site is mayored; it reads the live book
                // and the Story flag, so toggling t.Story alone changes the outcome without a new
                // push.
                var spawner = new VillagerSpawner(t.Generator, MayorIntegrationSelfTest.Library,
                    MayorIntegrationSelfTest.Mobs, MayorIntegrationSelfTest.Types)
                {
                    Mayored = (x, z) => book.AssistantAt(x, z) && !t.Story,
                };
                var site = t.Site;
                // Re-runs the spawner for the site on every call, so each count reflects the book
                // as it stands after the latest Frame.
                int Against(string type) => spawner.For(site).Count(p => p.TypeId == type);

                var before = Against("mayor") == 1 && Against("mayor_assistant") == 0;
                // A player-mayored entry named MIRA; the expectations read after the following
                // Frame require the assistant to replace the mayor and the name to show.
                t.Server.Book(true, t.Entry(true, "MIRA", 1));
                t.Frame();
                var seated = Against("mayor") == 0 && Against("mayor_assistant") == 1 &&
                             book.MayorNameAt(t.X, t.Z) == "MIRA";
                // With Story set, the delegate returns false even though the book still seats
                // MIRA, so the plain mayor must come back; Story is reset at once so later stages
                // run without it.
                t.Story = true;
                var story = Against("mayor") == 1 && Against("mayor_assistant") == 0;
                t.Story = false;
                // An entry with no name but Assistant forced true; the check expects the assistant
                // to stay while PlayerMayorAt reports false.
                var held = t.Entry(false, "", 1);
                held.Assistant = true;
                t.Server.Book(false, held);
                t.Frame();
                var once = Against("mayor") == 0 && Against("mayor_assistant") == 1 &&
                           book.MayorNameAt(t.X, t.Z) == "" && !book.PlayerMayorAt(t.X, t.Z);
                // An entry carrying a name but built with the first flag false; the expectation is
                // the plain mayor and an empty name.
                t.Server.Book(false, t.Entry(false, "TESTER", 1));
                t.Frame();
                var never = Against("mayor") == 1 && Against("mayor_assistant") == 0 &&
                            book.MayorNameAt(t.X, t.Z) == "";
                t.Server.Book(true, t.Entry(true, "MIRA", 1));
                t.Frame();
                // A push with the first flag true and no entries, after MIRA was seated again, is
                // expected to leave no player mayor at the site.
                t.Server.Book(true);
                t.Frame();
                var replaced = !book.PlayerMayorAt(t.X, t.Z);

                // Written by the worker thread and read here after it stops, hence
                // Interlocked.Increment rather than a plain ++.
                var wrong = 0;
                using var stop = new CancellationTokenSource();
                // Reads PlayerMayorAt in a tight loop while the main thread keeps pushing books;
                // any exception from a read counts as one wrong read.
                var worker = Task.Run(() =>
                {
                    while (!stop.IsCancellationRequested)
                    {
                        try { book.PlayerMayorAt(t.X, t.Z); }
                        catch (Exception) { Interlocked.Increment(ref wrong); }
                    }
                });
                for (var i = 0; i < 1500; i++)
                {
                    // The first flag is true on every third pass (i = 0, 3, 6…), the entry flag on
                    // even passes, and an extra entry lands at (i, -i); at i = 3 that is flag
                    // true, entry flag false, extra site (3, -3).
                    t.Server.Book(i % 3 == 0, t.Entry(i % 2 == 0, "MIRA", 1),
                        new TownBookEntry { SiteX = i, SiteZ = -i, PlayerMayor = true, Mayor = "X" });
                    t.Frame();
                }
                stop.Cancel();
                // Waits at most ten seconds and ignores whether the worker finished, so a stuck
                // reader cannot hang the run; wrong is read afterwards either way.
                worker.Wait(10_000);
                var safe = wrong == 0;
                return (before && seated && story && once && never && replaced && safe) ||
                       Say($"    before {before}, seated {seated}, story {story}, a town held once keeps " +
                           $"the assistant {once}, never held {never}, replaced {replaced}, wrong reads {wrong}");
            }
            finally { t.Dispose(); }
        }

        /// <summary>
        /// Both predicates test the same exact name.
        /// </summary>
        internal bool IsChurch(StructureFeature s) => s.Name == "church";
        internal bool IsChurchAgain(StructureFeature s) => s.Name == "church";

        /// <summary>
        /// An edit pushed before the client has its words must not be applied: five ticks leave no
        /// mirror town, no change, no swap started and nothing waiting in the adopter. After
        /// TakeWords, the revision must reach 2 with exactly one change.
        /// </summary>
        internal bool EditWaitsForWords()
        {
            using var t = new OnlineTown();
            t.Server.Edit(t.ChurchDown(0), 2, false);
            for (var i = 0; i < 5; i++) t.Client.Tick();
            var waits = t.Mirror.Town(t.X, t.Z) == null && t.Changes == 0 &&
                        t.Client.Swaps.Started == 0 && t.Client.Adopter.Waiting == 0;
            t.Client.TakeWords(t.Session);
            var changed = t.Until(() => t.Revision == 2) &&
                          t.Changes == 1 && t.Mirror.Town(t.X, t.Z)?.Edit != null;
            return (waits && changed) ||
                   Say($"    waits {waits}, changed {changed} (changes {t.Changes}, started {t.Client.Swaps.Started})");
        }

        /// <summary>
        /// Checks that a commit's answer is raised only after its reply arrives, even when the
        /// matching edit came first. The same is then checked for a tier purchase.
        /// </summary>
        internal bool ReplyFollowsEdit()
        {
            using var t = new OnlineTown();
            var layout = t.ChurchDown(0);
            // Commits locally so the server records a Commit ask; First throws if none was
            // recorded.
            t.Host.Commit(t.X, t.Z, layout, 0);
            var ask = t.Server.Of(MayorAskKind.Commit).First();
            t.Server.Edit(layout, 3, false);
            var arrived = t.Until(() => t.Revision == 3);
            // The edit has arrived but no reply yet, so no answer may be raised at this point.
            var quiet = t.Answers.Count == 0;
            // The last argument carries revision 3, matching the edit already applied; after one
            // Frame the answer is expected and nothing is left outstanding.
            t.Server.Reply(ask, MayorWireOutcome.Done, "THE VILLAGE IS CHANGED", -1, 0, 3);
            t.Frame();
            var raised = t.Answers.Count == 1 && t.Answers[0].Item1 == MayorCall.Commit && t.Answers[0].Item4.Ok &&
                         t.Host.Outstanding == 0;
            // Reads the current tier first so the pushed entry can carry exactly one tier more,
            // cast to byte.
            var tier = WorldRings.TierAt(t.X, t.Z);
            t.Host.BuyTier(t.X, t.Z, 3);
            var tierAsk = t.Server.Of(MayorAskKind.BuyTier).First();
            t.Server.Tiers(false, new TierEntry { SiteX = t.X, SiteZ = t.Z, Tier = (byte)(tier + 1), Revision = 4 });
            var tierIn = t.Until(() => t.Revision == 4);
            t.Server.Reply(tierAsk, MayorWireOutcome.Done, "THE VILLAGE IS NOW TIER 2", -10_000, 0, 4);
            t.Frame();
            var tierRaised = t.Answers.Count == 2 && t.Answers[1].Item1 == MayorCall.BuyTier && t.Host.Outstanding == 0;
            return (arrived && quiet && raised && tierIn && tierRaised) ||
                   Say($"    arrived {arrived}, quiet {quiet}, raised {raised}, tier in {tierIn}, tier raised {tierRaised} (answers {t.Answers.Count})");
        }

        /// <summary>
        /// While the first swap is held on HoldForChecks, a second edit must not start another
        /// swap. Once released, the town must land on the second edit's result through a single
        /// swap.
        /// </summary>
        internal bool SecondEditWaitsForFirst()
        {
            using var t = new OnlineTown(true);
            var hold = new ManualResetEventSlim(false);
            t.Client.Swaps.HoldForChecks = hold;
            t.Server.Edit(t.ChurchDown(0), 2, false);
            t.Frame();
            // Busy reports the held swap for this site; Started must stay at 1 through the five
            // frames below.
            var begun = t.Client.Swaps.Started == 1 && t.Client.Swaps.Busy(t.X, t.Z);

            // Builds the second layout from a copy of the base minus the church and the first
            // merchant stall; FindIndex yields -1 when absent and RemoveAt(-1) throws, so the base
            // must contain both.
            var laid = t.Base.Copy();
            laid.Buildings.RemoveAt(laid.Buildings.FindIndex(b => b.Structure == "church"));
            laid.Buildings.RemoveAt(laid.Buildings.FindIndex(b => b.Structure.StartsWith("merchant_stall", StringComparison.Ordinal)));
            var next = MayorRequests.Propose(t.Base, laid, t.X, t.Z, 0);
            t.Server.Edit(next, 3, false);
            for (var i = 0; i < 5; i++) t.Frame();
            var alone = t.Client.Swaps.Started == 1 && t.Changes == 0;
            hold.Set();
            var boardIn = t.Until(() => t.Revision == 3);
            var mirror = t.Mirror.Town(t.X, t.Z);
            var standing = Standing(t.Generator, t.X, t.Z);
            // Expects both removals recorded in the mirror edit, one swap, one change, no church
            // standing and exactly one stall fewer standing than the base lists.
            var lifted = boardIn && mirror is { Edit: { Removed.Count: 2 } } && t.Swapped == 1 && t.Changes == 1 &&
                         !standing.Any(s => s.Name == "church") &&
                         standing.Count(s => s.Name.StartsWith("merchant_stall", StringComparison.Ordinal)) ==
                         t.Base.Buildings.Count(b => b.Structure.StartsWith("merchant_stall", StringComparison.Ordinal)) - 1;
            return (begun && alone && lifted) ||
                   Say($"    begun {begun}, alone {alone} (started {t.Client.Swaps.Started}), second {lifted} " +
                       $"(revision {t.Revision}, removed {mirror?.Edit?.Removed.Count}, swaps {t.Swapped}, changes {t.Changes})");
        }

        /// <summary>
        /// Predicates matching buildings and standing features by structure name: an exact match
        /// for the church, an ordinal prefix for merchant stalls.
        /// </summary>
        internal bool BuildingIsChurch(SettlementLayoutBuilding b) => b.Structure == "church";
        internal bool BuildingIsStall(SettlementLayoutBuilding b) => b.Structure.StartsWith("merchant_stall", StringComparison.Ordinal);
        internal bool StandingIsChurch(StructureFeature s) => s.Name == "church";
        internal bool StandingIsStall(StructureFeature s) => s.Name.StartsWith("merchant_stall", StringComparison.Ordinal);
        internal bool BaseBuildingIsStall(SettlementLayoutBuilding b) => b.Structure.StartsWith("merchant_stall", StringComparison.Ordinal);

        /// <summary>
        /// Covers two held swaps. In town t, the edit is withdrawn at revision 6 while its swap is
        /// held; after release, no edit may remain in mirror or world, the church must stand, the
        /// swap is let go with tables put back and nothing taken. In town u, a tier entry arrives
        /// during the hold; it must wait, then both tier and edit apply.
        /// </summary>
        internal bool RemovedEditRestoresVillage()
        {
            using var t = new OnlineTown(true);
            using var hold = new ManualResetEventSlim(false);
            t.Client.Swaps.HoldForChecks = hold;
            t.Server.Edit(t.ChurchDown(0), 5, false);
            t.Frame();
            var held = t.Client.Swaps.Busy(t.X, t.Z);
            t.Server.EditRemoved(t.X, t.Z, 6);
            for (var i = 0; i < 5; i++) t.Frame();
            // Collected only while the hold is active: the mirror still has no town and no change
            // has happened.
            var noQuestion = held && t.Mirror.Town(t.X, t.Z) == null && t.Changes == 0;
            hold.Set();
            var judged = t.Until(() => t.Revision == 6);
            var site = t.Host.ViewOf(t.X, t.Z);
            var again = judged &&
                        t.Mirror.Town(t.X, t.Z)?.Edit == null &&
                        t.Generator.Settlements.EditOf(t.X, t.Z) is null &&
                        site.EffectiveLayout.Buildings.Any(b => b.Structure == "church") &&
                        t.Client.Swaps.LetGone == 1 && t.Client.Swaps.TablesPutBack == 1 && t.Client.Swaps.Taken == 0 &&
                        t.Changes == 0 && t.Swapped == 0 &&
                        Standing(t.Generator, t.X, t.Z).Any(s => s.Name == "church");

            using var u = new OnlineTown(true);
            using var held2 = new ManualResetEventSlim(false);
            u.Client.Swaps.HoldForChecks = held2;
            var tier = WorldRings.TierAt(u.X, u.Z);
            u.Server.Edit(u.ChurchDown(0), 2, false);
            u.Frame();
            u.Server.Tiers(false, new TierEntry { SiteX = u.X, SiteZ = u.Z, Tier = (byte)(tier + 1), Revision = 3 });
            for (var i = 0; i < 5; i++) u.Frame();
            // StoredTier stays 0 while the swap is held, so the tier entry is queued behind the
            // edit rather than applied alongside it.
            var tierWaits = u.Mirror.StoredTier(u.X, u.Z) == 0 && u.Changes == 0;
            held2.Set();
            var tierIn = u.Until(() => u.Revision == 3) && u.Mirror.StoredTier(u.X, u.Z) == tier + 1;
            var tierLifted = tierIn && u.Mirror.Town(u.X, u.Z)?.Edit != null && u.Generator.Settlements.EditOf(u.X, u.Z) != null &&
                             u.Client.Swaps.LetGone == 1 && u.Client.Swaps.Taken == 0 && u.Changes == 1 && u.Swapped == 1 &&
                             !Standing(u.Generator, u.X, u.Z).Any(s => s.Name == "church");
            return (noQuestion && again && tierWaits && tierLifted) ||
                   Say($"    held {noQuestion}, clean {again} (mirror edit {(t.Mirror.Town(t.X, t.Z)?.Edit == null ? "none" : "SOME")}, " +
                       $"world table {(t.Generator.Settlements.EditOf(t.X, t.Z) == null ? "none" : "SOME")}, " +
                       $"let go {t.Client.Swaps.LetGone}, put back {t.Client.Swaps.TablesPutBack}, taken {t.Client.Swaps.Taken}), the tier waits {tierWaits}, both {tierLifted} (let go {u.Client.Swaps.LetGone}, taken {u.Client.Swaps.Taken}, swaps {u.Swapped}, changes {u.Changes})");
        }

        /// <summary>
        /// Checks that a prepared village plan goes stale once another plan for the same site is
        /// committed. ReplaceVillage must then return no value and leave Features.Version
        /// unchanged. The second town checks the same through the swap path: Take refuses and
        /// counts a drop.
        /// </summary>
        internal bool StalePlanIsDropped()
        {
            using var t = new OnlineTown(true);
            var layout = t.ChurchDown(0);
            var stall = t.StallDown(0);
            var village = VillageWorks.Prepare(t.Generator, t.X, t.Z, layout);
            var current = village != null && t.Generator.Features.IsCurrent(village);
            // Committing a different prepared plan is what makes the earlier one stale.
            var reseat = VillageWorks.Prepare(t.Generator, t.X, t.Z, stall);
            VillageWorks.Commit(t.World, reseat);
            var version = t.Generator.Features.Version;
            var stale = !t.Generator.Features.IsCurrent(village) &&
                        !t.Generator.Features.ReplaceVillage(village).HasValue &&
                        t.Generator.Features.Version == version;

            using var u = new OnlineTown(true);
            var lifted = u.ChurchDown(0);
            var restored = u.StallDown(0);
            u.Client.Swaps.Begin(u.Generator, u.X, u.Z, lifted);
            // Blocks until the prepared swap for the site is ready, with a 60-second limit, before
            // the competing commit is made.
            u.Client.Swaps.WaitFor(u.X, u.Z, 60_000);
            VillageWorks.Commit(u.World, VillageWorks.Prepare(u.Generator, u.X, u.Z, restored));
            var notTaken = !u.Client.Swaps.Take(u.X, u.Z, lifted, u.Generator.Features).HasValue && u.Client.Swaps.Dropped == 1 && u.Client.Swaps.Taken == 0;

            return (current && stale && notTaken) ||
                   Say($"    fresh {current}, stale {stale}, a stale prepared plan let go {notTaken} (dropped {u.Client.Swaps.Dropped}, taken {u.Client.Swaps.Taken})");
        }

        /// <summary>
        /// Walks the desk through asking the town hall to judge a placed cottage, confirming once,
        /// and seeing the result applied. Confirms made while waiting or busy must not send extra
        /// commits. The town and desk are disposed in finally, desk first.
        /// </summary>
        internal bool DeskAsksAcrossWire()
        {
            var t = new OnlineTown();
            var desk = OnlineMayorSelfTest.Desk(t);
            try
            {
                var (x, z) = OnlineMayorSelfTest.PlaceCottage(desk);

                var asked = t.Server.Of(MayorAskKind.Judge).Count() == 1 &&
                            desk.State.Judged is { Waiting: true } && desk.State.Line == "ASKING THE TOWN HALL..." &&
                            desk.State.Tone == MayorTone.Info &&
                            OnlineMayorSelfTest.Has(desk.State.Plan, x, z);
                // While the judge reply is pending, the desk can neither confirm nor be busy, so
                // the Press below must send no Commit ask.
                var held = !desk.State.CanConfirm && !desk.State.Busy;
                desk.Press("confirm");
                var once = t.Server.Of(MayorAskKind.Commit).Count() == 0 && held;

                var ask = t.Server.Of(MayorAskKind.Judge).First();
                t.Server.Reply(ask, MayorWireOutcome.Done, "THE CHANGE COSTS 2,000 COINS - +10 REPUTATION", -2000, 10, 1);
                t.Frame();
                // The reply's -2000 coins and +10 reputation must appear as Spent 2000 and
                // Reputation 10, and only then may confirm be enabled.
                var lit = desk.State.Judged is { Ok: true, Spent: 2000, Reputation: 10 } && desk.State.Dirty &&
                          desk.State.CanConfirm;

                desk.Press("confirm");
                var sent = t.Server.Of(MayorAskKind.Commit).ToList();
                // The commit must be based on the revision the desk is viewing, and the plan the
                // server stored under its sequence number must add the cottage at the placed
                // coordinates.
                var taken = sent.Count == 1 && sent[0].BaseRevision == desk.State.View.Revision &&
                            t.Server.Plans[sent[0].Seq] is { } seatedLayout &&
                            seatedLayout.Added.Any(b => b.Structure == "cottage_small" && b.X == x && b.Z == z);
                var busy = desk.State is { Busy: true, CanConfirm: false } &&
                           desk.State.Line == "ASKING THE TOWN HALL...";
                var held2 = busy;
                // A third press while busy must leave the Commit count at one.
                desk.Press("confirm");
                var once2 = held2 && t.Server.Of(MayorAskKind.Commit).Count() == 1;

                var seated = t.Server.Plans[sent[0].Seq];
                t.Server.Reply(sent[0], MayorWireOutcome.Done, "THE VILLAGE IS CHANGED - 2,000 COINS - +10 REPUTATION", -2000, 10, 1);
                t.Server.Edit(seated, 1, false);
                t.Frame();
                // After the reply and the edit, one Frame is not expected to raise the commit
                // answer yet, and the desk stays dirty.
                var parked = !t.Answers.Any(a => a.Item1 == MayorCall.Commit) && desk.State.Dirty;
                var took = t.Until(() => t.Answers.Any(a => a.Item1 == MayorCall.Commit));
                // Spends the 2,000 coins the reply reported before the final frames that refresh
                // the desk state.
                t.Player.TrySpend(2000);
                t.Frame();
                desk.Frame();
                var after = desk.State;
                // The final state must show revision 1, the cottage in the plan, the reply's line
                // and a good tone, with busy and dirty cleared.
                var plane = took && !after.Busy && !after.Dirty && after.View.Revision == 1 &&
                            after.Plan.Buildings.Any(b => b.Structure == "cottage_small" && b.X == x && b.Z == z) &&
                            after.Line == "THE VILLAGE IS CHANGED - 2,000 COINS - +10 REPUTATION" && after.Tone == MayorTone.Good;

                var ok = asked && held && once && lit && taken && busy && once2 && parked && plane;
                return ok || OnlineMayorSelfTest.Say($"    asked {asked}, held {once}, lit {lit}, once {taken}, busy {once2}, parked {parked}, plane {plane} " +
                                                     $"(dirty {after.Dirty}, revision {after.View.Revision}, line '{after.Line}', answers {t.Answers.Count})");
            }
            finally { desk.Dispose(); t.Dispose(); }
        }

        /// <summary>
        /// Matches answer tuples whose first item is the Commit call.
        /// </summary>
        internal bool IsCommitAnswer((MayorCall, int, int, MayorResult) a) => a.Item1 == MayorCall.Commit;
    }

    /// <summary>
    /// Holds a point set through its public fields; Covers tests it against a rectangle.
    /// </summary>
    private sealed class PointProbe
    {
        public int px;
        public int pz;

        internal bool Covers(RectI f)
        {
            return f.Contains(px, pz);
        }
    }

    /// <summary>
    /// Reads host and mirror state for town t; region holds the tier before a raise, so TierRaised
    /// and AtRevision9WithTier expect region + 1 and TierUnset expects 0.
    /// </summary>
    private sealed class HostTierProbe
    {
        public OnlineTown t;
        public int region;

        internal int StallCount()
        {
            // Counts stalls by ordinal prefix in the host's effective layout, which reflects any
            // applied edit.
            return t.Host.ViewOf(t.X, t.Z).EffectiveLayout.Buildings.Count(b => b.Structure.StartsWith("merchant_stall", StringComparison.Ordinal));
        }

        internal bool HasChurch()
        {
            return t.Host.ViewOf(t.X, t.Z).EffectiveLayout.Buildings.Any(b => b.Structure == "church");
        }

        internal bool AtRevision5()
        {
            return t.Revision == 5;
        }

        internal bool AtRevision7()
        {
            return t.Revision == 7;
        }

        internal bool AtRevision9WithTier()
        {
            return t.Revision == 9 && t.Mirror.StoredTier(t.X, t.Z) == (region + 1);
        }

        internal bool ChurchGone()
        {
            return !HasChurch();
        }

        internal bool TierUnset()
        {
            return t.Mirror.StoredTier(t.X, t.Z) == 0;
        }

        internal bool TierRaised()
        {
            return t.Mirror.StoredTier(t.X, t.Z) == (region + 1);
        }
    }

    /// <summary>
    /// Holds, as fields, the same pieces AssistantFollowsBook keeps as locals: the seat delegate,
    /// the type counter and the reader loop.
    /// </summary>
    private sealed class BookReaders
    {
        public OnlineMayorBook book;
        public OnlineTown t;
        public VillagerSpawner spawner;
        public SettlementSite site;
        public int wrong;
        public CancellationTokenSource stop;

        internal bool AssistantSeated(int x, int z)
        {
            // Story overrides the book in the same way as the spawner delegate.
            return book.AssistantAt(x, z) && !t.Story;
        }

        internal int CountOf(string type)
        {
            return spawner.For(site).Count(p => p.TypeId == type);
        }

        /// <summary>
        /// Loops until stop is cancelled; stop must be set before this runs or the loop throws on a
        /// null field.
        /// </summary>
        internal void ReadUntilStopped()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    book.PlayerMayorAt(t.X, t.Z);
                }
                catch (Exception)
                {
                    // Interlocked on the field because this loop runs on a worker thread while
                    // another thread reads the total.
                    Interlocked.Increment(ref wrong);
                }
            }
        }
    }

    /// <summary>
    /// Pairs a swap-count check with the same point-in-rectangle test as PointProbe.
    /// </summary>
    private sealed class SwapProbe
    {
        public OnlineTown t;
        public int px;
        public int pz;

        internal bool SwappedOnce()
        {
            return t.Swapped == 1;
        }

        internal bool Covers(RectI f)
        {
            return f.Contains(px, pz);
        }
    }

    /// <summary>
    /// Revision predicates for Until, matching the revisions pushed in the checks above (3 for one
    /// town; 6 and 3 for the two-town case).
    /// </summary>
    private sealed class TownRevision
    {
        public OnlineTown t;

        internal bool AtRevision3()
        {
            return t.Revision == 3;
        }
    }

    private sealed class TwoTownRevisions
    {
        public OnlineTown t;
        public OnlineTown u;

        internal bool FirstAtRevision6()
        {
            return t.Revision == 6;
        }

        internal bool SecondAtRevision3()
        {
            return u.Revision == 3;
        }
    }

    /// <summary>
    /// Renders the town board screen off-screen and returns the texts it drew; fullHere is the
    /// value whose triple the screen is expected to show.
    /// </summary>
    private sealed class BoardScreenReader
    {
        public TownBoardKeeper keeper;
        public TownBoardFeature board;
        public Player player;
        public int fullHere;

        internal string[] DrawTexts()
        {
            // A new renderer, widgets and screen on each call, so no state carries over between
            // draws.
            var renderer = new UiRenderer();
            var widgets = new Widgets(renderer);
            var screen = new TownBoardScreen(widgets);
            screen.Open(keeper, board, player);
            renderer.Begin(1920, 1080);
            // A pointer position of (-1, -1) lies outside the 1920×1080 frame drawn below.
            widgets.BeginFrame(new Vector2(-1f, -1f));
            screen.Draw(1920, 1080);
            return OnlineMayorSelfTest.Texts(PhysicsSelfTest.ReadBack(renderer));
        }

        internal bool ShowsTriple(string x)
        {
            // Substring match on the decimal triple: fullHere 4 looks for "12", which a text such
            // as "120" would also satisfy.
            return x.Contains((fullHere * 3).ToString(), StringComparison.Ordinal);
        }
    }

    private sealed class MayorNames
    {
        public OnlineTown t;
        public OnlineMayorBook book;
        public VillageReports reports;

        /// <summary>
        /// Returns "" while Story is set, mirroring the spawner delegate; otherwise the book's
        /// name.
        /// </summary>
        internal string NameAt(int x, int z)
        {
            return t.Story ? "" : book.MayorNameAt(x, z);
        }

        internal string CardName()
        {
            // "<no card>" covers both a missing report and a report without a mayor name.
            return reports.For(t.X, t.Z)?.MayorName ?? "<no card>";
        }
    }

    private sealed class CottageProbe
    {
        public int x;
        public int z;
        public OnlineTown t;

        /// <summary>
        /// Both predicates match the small cottage at exactly the probe's coordinates.
        /// </summary>
        internal bool IsPlacedCottage(SettlementLayoutBuilding b)
        {
            return b.Structure == "cottage_small" && b.X == x && b.Z == z;
        }

        internal bool CommitAnswered()
        {
            return t.Answers.Any(a => a.Item1 == MayorCall.Commit);
        }

        internal bool IsPlacedCottageAgain(SettlementLayoutBuilding b)
        {
            return b.Structure == "cottage_small" && b.X == x && b.Z == z;
        }
    }

    private sealed partial class AskTally
    {
        public int asked;
        public OnlineTown t;
    }
}
