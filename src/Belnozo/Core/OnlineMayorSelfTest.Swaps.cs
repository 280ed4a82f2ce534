using System;
using System.Linq;
using System.Threading;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class OnlineMayorSelfTest
{
    /// <summary>
    /// The swap sections of the mirror and live checks: how the server's village words reach the
    /// world through the real OnlineVillageSwaps, the adopter and the engine's entry point. Named
    /// after the class they check, so the checks read OnlineVillageSwaps.SelfTest and the like.
    /// </summary>
    private static class OnlineVillageSwaps
    {
        /// <summary>A block of the player's inside the town's church, laid as an override.</summary>
        static SwapProbe ChurchBlock(OnlineTown t)
        {
            StructureFeature church = Standing(t.Generator, t.X, t.Z).First(s => s.Name == "church");
            var probe = new SwapProbe { t = t, px = church.Footprint.MinX + 1, pz = church.Footprint.MinZ + 1 };
            t.World.Overrides.Set(probe.px, 70, probe.pz, BlockType.Stone);
            return probe;
        }

        static bool Kept(OnlineTown t, SwapProbe probe) => t.World.Overrides.TryGet(probe.px, 70, probe.pz, out _);

        static bool ChurchStands(OnlineTown t) => Standing(t.Generator, t.X, t.Z).Any(s => s.Name == "church");

        internal static bool SelfTest()
        {
            bool whole;
            using (var plain = new OnlineTown(false))
            {
                plain.Plan();
                whole = ChurchStands(plain);
            }

            using var t = new OnlineTown(false);
            int tier = WorldRings.TierAt(t.X, t.Z);
            t.Server.Edit(t.ChurchDown(0), 2, false);
            t.Server.Tiers(false, new TierEntry { SiteX = t.X, SiteZ = t.Z, Tier = (byte)(tier + 1), Revision = 3 });
            // The words are only heard: the book holds them and the mirror does not, yet.
            t.Client.TakeWords(t.Session);
            bool told = t.Mirror.Town(t.X, t.Z) == null && t.Changes == 0;
            int towns = t.Client.AdoptAll(t.Mirror);
            bool once = towns == 1 && t.Changes == 1 && t.Revision == 3 && t.Mirror.StoredTier(t.X, t.Z) == tier + 1;
            // The ground is planned only now, after the book is on the mirror.
            t.Plan();
            bool drawn = !ChurchStands(t);
            return (whole && told && once && drawn) ||
                   Say($"    unedited whole {whole}, told {told}, once {once} (towns {towns}, changes {t.Changes}, revision {t.Revision}), church gone {drawn}");
        }

        internal static bool IntroSelfTest()
        {
            // The world is planned before the book is in hand, as the boat intro's is.
            using var t = new OnlineTown(true);
            SwapProbe probe = ChurchBlock(t);
            t.Server.Edit(t.ChurchDown(0), 2, false);
            t.Client.TakeWords(t.Session);
            t.Client.AdoptAll(t.Mirror);
            bool swapped = probe.SwappedOnce() && t.LastSwap.Gone.Any(probe.Covers) && !ChurchStands(t);
            bool forgotten = !Kept(t, probe);
            // Only the town the book names was changed.
            bool alone = t.ChangedTowns.All(c => c == (t.X, t.Z));
            return (swapped && forgotten && alone) ||
                   Say($"    swapped {swapped} (swaps {t.Swapped}), block forgotten {forgotten}, other villages untouched {alone}");
        }

        internal static bool TierSelfTest()
        {
            using var t = new OnlineTown(true);
            int tier = WorldRings.TierAt(t.X, t.Z);
            t.Server.Tiers(false, new TierEntry { SiteX = t.X, SiteZ = t.Z, Tier = (byte)(tier + 1), Revision = 2 });
            t.Frame();
            // One frame, and no plan made off it.
            bool adopted = t.Mirror.StoredTier(t.X, t.Z) == tier + 1 && t.Revision == 2 &&
                           t.Client.Swaps.Started == 0 && t.Changes == 1;
            t.Server.Book(false, t.Entry(true, "MIRA", tier + 1, 3));
            t.Frame();
            bool seat = t.Revision == 3 && t.Changes == 1;
            // An older revision for the seat never takes the town down.
            t.Server.Book(false, t.Entry(true, "MIRA", tier + 1, 2));
            t.Frame();
            bool kept = t.Revision == 3 && t.Changes == 1;

            using var u = new OnlineTown(true);
            u.Server.Book(false, u.Entry(true, "MIRA", 0, 3));
            u.Frame();
            var probe = new TownRevision { t = u };
            bool made = probe.AtRevision3() && u.Changes == 0;
            return (adopted && seat && kept && made) ||
                   Say($"    tier adopted {adopted} (started {t.Client.Swaps.Started}, changes {t.Changes}), seat silent {seat}, " +
                       $"never down {kept} (revision {t.Revision}), record made {made} (revision {u.Revision}, changes {u.Changes})");
        }

        internal static bool WordsSelfTest()
        {
            using var t = new OnlineTown(true);
            // A diff with no Replace before it is applied as the diff it is.
            t.Server.Edit(t.ChurchDown(0), 2, false);
            bool diff = t.Until(() => t.Revision == 2) && t.Mirror.Town(t.X, t.Z)?.Edit != null &&
                        t.Generator.Settlements.EditOf(t.X, t.Z) != null && !ChurchStands(t);
            // The Gamemaker's reset puts the village back as drawn, in the world's table too.
            t.Server.EditRemoved(t.X, t.Z, 3);
            bool reset = t.Until(() => t.Revision == 3) && t.Mirror.Town(t.X, t.Z)?.Edit == null &&
                         t.Generator.Settlements.EditOf(t.X, t.Z) == null && ChurchStands(t);
            t.Server.Edit(t.StallDown(0), 4, false);
            bool again = t.Until(() => t.Revision == 4 && t.Mirror.Town(t.X, t.Z)?.Edit != null);
            t.Server.EditsEmpty();
            bool empty = t.Until(() => t.Mirror.Town(t.X, t.Z)?.Edit == null) &&
                         t.Generator.Settlements.EditOf(t.X, t.Z) == null;
            t.Client.End();
            t.Server.Stray(9, MayorAskKind.Commit, t.X, t.Z);
            t.Client.TakeWords(t.Session);
            bool lost = t.Client.RepliesLost == 1;
            return (diff && reset && again && empty && lost) ||
                   Say($"    diff {diff}, reset {reset}, again {again}, empty {empty}, lost {lost} (revision {t.Revision})");
        }

        internal static bool OldWordsSelfTest()
        {
            using var t = new OnlineTown(true);
            t.Server.Edit(t.ChurchDown(0), 5, false);
            bool first = t.Until(() => t.Revision == 5);
            // An older edit, in a later frame, is not taken.
            t.Server.Edit(t.StallDown(0), 4, false);
            for (int i = 0; i < 5; i++) t.Frame();
            bool later = t.Revision == 5 && t.Mirror.Town(t.X, t.Z)?.Edit?.Revision != 4 && !ChurchStands(t) && t.Swapped == 1;
            // In the same frame: the newer word first, the older behind it.
            t.Server.Edit(t.StallDown(0), 7, false);
            t.Server.Edit(t.ChurchDown(0), 6, false);
            bool same = t.Until(() => t.Revision == 7) && ChurchStands(t);
            for (int i = 0; i < 5; i++) t.Frame();
            same &= t.Revision == 7 && ChurchStands(t);
            // A seat's Book word is another kind: it moves the revision alone.
            t.Server.Book(false, t.Entry(true, "MIRA", t.Mirror.StoredTier(t.X, t.Z), 8));
            t.Frame();
            bool book = t.Revision == 8 && ChurchStands(t);
            // A Replace starts the table afresh, so a lower revision is taken after it.
            t.Server.Edit(t.ChurchDown(0), 2, true);
            bool replace = t.Until(() => t.Revision == 2) && !ChurchStands(t);
            return (first && later && same && book && replace) ||
                   Say($"    first {first}, later older word refused {later}, same frame {same}, book word {book}, replace afresh {replace} " +
                       $"(revision {t.Revision}, swaps {t.Swapped})");
        }

        internal static bool LiveSelfTest()
        {
            using var t = new OnlineTown(true);
            SwapProbe probe = ChurchBlock(t);
            t.Server.Edit(t.ChurchDown(0), 2, false);
            t.Frame();
            // Nothing on the mirror in the frame the word came; the plan is on a worker.
            bool off = t.Mirror.Town(t.X, t.Z) == null && t.Changes == 0 && t.Client.Swaps.Started == 1;
            bool adopted = t.Until(() => t.Revision == 2);
            bool worker = t.Client.Swaps.LastWorkerThread != 0 &&
                          t.Client.Swaps.LastWorkerThread != Environment.CurrentManagedThreadId;
            bool swapped = adopted && t.Changes == 1 && probe.SwappedOnce() && t.Client.Swaps.Taken == 1 &&
                           t.LastSwap.Gone.Any(probe.Covers) && !Kept(t, probe) && !ChurchStands(t);
            return (off && worker && swapped) ||
                   Say($"    off the frame {off}, on a worker {worker}, swapped {swapped} (changes {t.Changes}, swaps {t.Swapped}, taken {t.Client.Swaps.Taken})");
        }

        internal static bool AsideSelfTest()
        {
            using var t = new OnlineTown(true);
            t.Server.Edit(t.ChurchDown(0), 2, false);
            // The world is aside: the words are heard and the host ticks, but nothing is adopted.
            for (int i = 0; i < 5; i++)
            {
                t.Client.TakeWords(t.Session);
                t.Client.Tick(null, false);
            }
            bool waits = t.Mirror.Town(t.X, t.Z) == null && t.Changes == 0 && t.Client.Swaps.Started == 0 &&
                         t.Client.Told.RecordOf(t.X, t.Z).Edit != null;
            bool back = t.Until(() => t.Revision == 2) && t.Swapped == 1 && !ChurchStands(t);
            return (waits && back) ||
                   Say($"    waits {waits} (started {t.Client.Swaps.Started}, changes {t.Changes}), changed after {back} (swaps {t.Swapped})");
        }

        internal static bool ResultOrderSelfTest()
        {
            using var t = new OnlineTown(true);
            var probe = new TownRevision { t = t };
            VillageEdit layout = t.ChurchDown(0);
            t.Host.Commit(t.X, t.Z, layout, 0);
            var ask = t.Server.Of(MayorAskKind.Commit).First();
            // The edit is on the mirror before the Result comes.
            t.Server.Edit(layout, 3, false);
            bool first = t.Until(probe.AtRevision3) && t.Answers.Count == 0;
            t.Server.Reply(ask, MayorWireOutcome.Done, "THE VILLAGE IS CHANGED", -1, 0, 3);
            t.Frame();
            bool raised = t.Answers.Count == 1 && t.Answers[0].Call == MayorCall.Commit && t.Answers[0].Result.Ok &&
                          t.Host.Outstanding == 0;
            return (first && raised) ||
                   Say($"    edit first {first}, raised in its frame {raised} (answers {t.Answers.Count}, outstanding {t.Host.Outstanding})");
        }

        internal static bool SupersedeSelfTest()
        {
            using var t = new OnlineTown(true);
            SwapProbe probe = ChurchBlock(t);
            using var hold = new ManualResetEventSlim(false);
            t.Client.Swaps.HoldForChecks = hold;
            t.Server.Edit(t.ChurchDown(0), 2, false);
            t.Frame();
            // The second word says the church stays and a stall goes.
            t.Server.Edit(t.StallDown(0), 3, false);
            for (int i = 0; i < 5; i++) t.Frame();
            bool alone = t.Client.Swaps.Started == 1 && t.Changes == 0;
            hold.Set();
            bool second = t.Until(() => t.Revision == 3);
            // Swapped once, straight to the second: the church and the player's block in it stand.
            bool once = second && probe.SwappedOnce() && t.Changes == 1 && t.Client.Swaps.LetGone == 1 &&
                        ChurchStands(t) && Kept(t, probe) && !t.LastSwap.Gone.Any(probe.Covers);
            return (alone && once) ||
                   Say($"    alone {alone} (started {t.Client.Swaps.Started}), once {once} (revision {t.Revision}, swaps {t.Swapped}, " +
                       $"let go {t.Client.Swaps.LetGone}, church {ChurchStands(t)})");
        }

        internal static bool BorderWithdrawSelfTest()
        {
            using var t = new OnlineTown(true);
            using var u = new OnlineTown(true);
            var probe = new TwoTownRevisions { t = t, u = u };
            using var hold = new ManualResetEventSlim(false);
            t.Client.Swaps.HoldForChecks = hold;
            t.Server.Edit(t.ChurchDown(0), 5, false);
            t.Frame();
            // The worker installs the edit in the world's table while the plan is made.
            t.Server.EditRemoved(t.X, t.Z, 6);
            for (int i = 0; i < 3; i++) t.Frame();
            hold.Set();
            bool withdrawn = t.Until(probe.FirstAtRevision6) && t.Mirror.Town(t.X, t.Z)?.Edit == null &&
                             t.Generator.Settlements.EditOf(t.X, t.Z) == null &&
                             t.Host.ViewOf(t.X, t.Z).EffectiveLayout.Buildings.Any(b => b.Structure == "church") &&
                             t.Client.Swaps.LetGone == 1 && t.Client.Swaps.TablesPutBack == 1 && t.Swapped == 0 &&
                             ChurchStands(t);

            using var held = new ManualResetEventSlim(false);
            u.Client.Swaps.HoldForChecks = held;
            int tier = WorldRings.TierAt(u.X, u.Z);
            u.Server.Edit(u.ChurchDown(0), 2, false);
            u.Frame();
            u.Server.Tiers(false, new TierEntry { SiteX = u.X, SiteZ = u.Z, Tier = (byte)(tier + 1), Revision = 3 });
            u.Frame();
            held.Set();
            // The plan made with the old tier is let go; the town is planned on the frame with both.
            bool both = u.Until(probe.SecondAtRevision3) && u.Mirror.StoredTier(u.X, u.Z) == tier + 1 &&
                        u.Mirror.Town(u.X, u.Z)?.Edit != null && u.Client.Swaps.LetGone == 1 &&
                        u.Client.Swaps.Taken == 0 && u.Swapped == 1 && !ChurchStands(u);
            return (withdrawn && both) ||
                   Say($"    withdrawn {withdrawn} (let go {t.Client.Swaps.LetGone}, put back {t.Client.Swaps.TablesPutBack}, swaps {t.Swapped}), " +
                       $"tier and edit {both} (let go {u.Client.Swaps.LetGone}, taken {u.Client.Swaps.Taken}, swaps {u.Swapped})");
        }

        internal static bool StalenessSelfTest()
        {
            using var t = new OnlineTown(true);
            VillageEdit church = t.ChurchDown(0);
            VillageSwap early = VillageWorks.Prepare(t.Generator, t.X, t.Z, church);
            VillageWorks.Commit(t.World, VillageWorks.Prepare(t.Generator, t.X, t.Z, t.StallDown(0)));
            // The newer village is not undone by the older plan.
            bool refused = early != null && !t.Generator.Features.IsCurrent(early) &&
                           t.Generator.Features.ReplaceVillage(early) == null && ChurchStands(t);

            Core.OnlineVillageSwaps swaps = t.Client.Swaps;
            swaps.Begin(t.Generator, t.X, t.Z, church);
            swaps.WaitFor(t.X, t.Z);
            VillageWorks.Commit(t.World, VillageWorks.Prepare(t.Generator, t.X, t.Z, t.StallDown(0)));
            // The stale result is dropped and the swap made again on the calling thread, current.
            VillageSwap fresh = swaps.Prepare(t.Generator, t.X, t.Z, church);
            bool dropped = swaps.Dropped == 1 && swaps.Taken == 0 && !swaps.Holds(t.X, t.Z) &&
                           fresh != null && t.Generator.Features.IsCurrent(fresh);
            return (refused && dropped) ||
                   Say($"    refused {refused}, dropped {dropped} (dropped {swaps.Dropped}, taken {swaps.Taken})");
        }
    }
}
