/*
 * Exercises the homestead keeper's contract through a series of named checks whose results are
 * summed into the method's return value. Each check builds its own keeper, drives it through
 * filing, refusal, mirroring, snapshots, save and restore, and the held mark, and answers true
 * when every condition holds. A failing condition returns the value of Say with a message naming
 * what went wrong; the `condition || Say(...)` form reaches Say only when the condition is false.
 * The checks read state only through the keeper's public answers (Get, All, Of, Plan, Owed,
 * Snapshot, CaptureTo and the Changed and Restored events), so they pin behaviour rather than
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The homestead self-tests: the contract keeper's rules.
/// </summary>
internal static partial class HomesteadSelfTest
{
    private static int ContractKeeper()
    {
        return Check("the keeper files copies in and hands copies out: an Upsert keeps a copy (changing the caller's afterwards changes nothing), Get / All / Of give copies, an unchanged Upsert raises nothing, a changed one raises Changed(id), a Remove raises it too", () =>
            {
                // The keeper's Changed event hands over the id of the homestead that changed, so
                // collecting those ids shows both how many times it fired and for which record.
                var keeper = new HomesteadKeeper();
                var changes = new List<string>();
                keeper.Changed += changes.Add;
                HomesteadRecord filed = Small("hs_a", 7L, 2);
                if (!keeper.Upsert(filed))
                    return Say("    a good record was refused");
                // Both edits happen after Upsert returned, so they can only show up in Get if the
                // keeper kept the caller's object rather than its own copy.
                filed.Name = "CHANGED AFTER";
                filed.Squares.Add(new Lattice(9, 9));
                HomesteadRecord got = keeper.Get("hs_a");
                if (got == null || got.Name != "A HOMESTEAD" || got.Squares.Count != 2)
                    return Say("    the keeper kept the caller's own record, not a copy");
                // Editing what Get returned and then reading again proves that Get hands out a
                // copy and not the stored record.
                got.Name = "CHANGED ON THE WAY OUT";
                got.Squares.Clear();
                HomesteadRecord again = keeper.Get("hs_a");
                if (again == null || again.Name != "A HOMESTEAD" || again.Squares.Count != 2)
                    return Say("    what Get handed out is the keeper's own");
                // All and Of are indexed straight away and their results written to; the next Get
                // must still see the filed name.
                keeper.All[0].Name = "AND AGAIN";
                keeper.Of(7L)[0].Name = "AND AGAIN";
                if (keeper.Get("hs_a").Name != "A HOMESTEAD")
                    return Say("    All or Of handed out the keeper's own");
                // By now only the first Upsert should have raised Changed, since none of the reads
                // (Get, All, Of) count as a change.
                if (changes.Count != 1 || changes[0] != "hs_a")
                    return Say("    the first filing raised [" + string.Join(", ", changes) + "]");
                // A fresh record with the same contents must not raise Changed, so the keeper has
                // to compare contents rather than object identity.
                keeper.Upsert(Small("hs_a", 7L, 2));
                if (changes.Count != 1)
                    return Say("    filing the same record again raised Changed");
                HomesteadRecord changed = Small("hs_a", 7L, 3);
                if (!keeper.Upsert(changed) || changes.Count != 2)
                    return Say("    a changed record did not raise Changed");
                if (keeper.Of(7L).Count != 1 || keeper.Of(8L).Count != 0 || keeper.Count != 1)
                    return Say("    Of or Count are wrong");
                // The Remove brings the count of raised changes to three: the first filing, the
                // changed filing and this one.
                if (!keeper.Remove("hs_a") || changes.Count != 3 || keeper.Count != 0 || keeper.Get("hs_a") != null)
                    return Say("    a Remove did not take the record away and say so");
                // A second Remove of the same id finds nothing, so it must answer false and leave
                // the change count at three.
                return (!keeper.Remove("hs_a") && changes.Count == 3) || Say("    removing what is not there raised Changed or answered true");
            })
            + Check("the keeper refuses what it cannot keep, whole: no id, an id of 41 characters, no squares - false and nothing changes; a repeated square is kept once; a long name is cut to 24 and a control character taken out; a negative revision is nought; the 4,097th homestead is refused while an old one can still be changed", () =>
            {
                var keeper = new HomesteadKeeper();
                keeper.Upsert(Small("hs_keep", 0L, 1));
                // Version is captured before the refusals so the next check can show that no
                // refused Upsert advanced it.
                long version = keeper.Version;
                // Each Upsert here must answer false: an empty id, a blank id, a 41-character id,
                // a record with no squares, and null. Thanks to short-circuiting, the first one
                // accepted ends the test.
                if (keeper.Upsert(Small("", 0L, 1)) || keeper.Upsert(Small("   ", 0L, 1)) || keeper.Upsert(Small(new string('x', 41), 0L, 1)) || keeper.Upsert(Small("hs_none", 0L, 0)) || keeper.Upsert(null))
                    return Say("    a record that cannot be kept was kept");
                if (keeper.Version != version || keeper.Count != 1)
                    return Say("    a refusal changed the store");
                // WouldKeep must give the same answer Upsert would, without filing anything.
                if (keeper.WouldKeep(Small("hs_none", 0L, 0)) || !keeper.WouldKeep(Small("hs_new", 0L, 1)))
                    return Say("    WouldKeep does not match Upsert");
                HomesteadRecord odd = Small("hs_odd", 0L, 1);
                odd.Squares.Add(new Lattice(0, 0));
                // The name has leading and trailing spaces and a control character. After
                // trimming, its first 24 characters are "A NAME THAT RUNS ON AND " and end in a
                // space, so the check that the name equals its own Trim passes only if the keeper
                // trims after the cut as well.
                odd.Name = "  A NAME THAT RUNS ON AND ON PAST ITS LIMIT\u0007  ";
                // A negative revision is expected to be stored as zero, not refused.
                odd.Revision = -4;
                keeper.Upsert(odd);
                HomesteadRecord kept = keeper.Get("hs_odd");
                if (kept.Squares.Count != 1)
                    return Say("    a repeated square was kept twice");
                if (kept.Name.Length > 24 || kept.Name.Any(char.IsControl) || kept.Name != kept.Name.Trim() || !kept.Name.StartsWith("A NAME THAT RUNS ON", StringComparison.Ordinal))
                    return Say("    the name was kept as '" + kept.Name + "'");
                if (kept.Revision != 0)
                    return Say("    a negative revision was kept");
                var full = new HomesteadKeeper();
                // The loop fills the keeper to exactly 4,096 homesteads with ids formatted as five
                // hex digits, so n = 7 gives "hs_00007" and n = 4095 gives "hs_00fff".
                for (int n = 0; n < 4096; n++)
                {
                    if (!full.Upsert(Small("hs_" + n.ToString("x5"), 0L, 1)))
                        return Say($"    homestead {n} was refused under the cap");
                }
                // At the cap the 4,097th id is refused both by Upsert and by Adopt.
                if (full.Upsert(Small("hs_one_more", 0L, 1)) || full.Adopt(Small("hs_one_more", 0L, 1)))
                    return Say("    the 4,097th homestead was kept");
                // "hs_00007" is already held, so at the cap WouldKeep must still accept a change
                // to it while refusing the new id.
                if (full.WouldKeep(Small("hs_one_more", 0L, 1)) || !full.WouldKeep(Small("hs_00007", 0L, 2)))
                    return Say("    at the cap WouldKeep does not answer as Upsert will (a new homestead yes, or an old one no)");
                // Changing an existing homestead at the cap leaves the count at 4,096 and stores
                // the new square count.
                return (full.Upsert(Small("hs_00007", 0L, 2)) && full.Count == 4096 && full.Get("hs_00007").Squares.Count == 2) || Say("    an old homestead could not be changed at the cap");
            })
            + Check("a MIRROR (an online client's keeper) refuses every Upsert, Remove, SetOwed, NoteHeld and SetPlans, takes what the server tells (Adopt, Forget, AdoptOwed), writes nothing to a save and ignores a restore; the authority takes all of them", () =>
            {
                // With Authoritative set to false the keeper acts as a mirror; the authority check
                // at the end relies on a plainly constructed keeper accepting everything.
                var mirror = new HomesteadKeeper { Authoritative = false };
                // Every call that decides something (including WouldKeep) must answer false on a
                // mirror; short-circuiting stops at the first one that answers true.
                if (mirror.Upsert(Small("hs_a", 0L, 1)) || mirror.Remove("hs_a") || mirror.SetOwed(new HomesteadOwed { Deeds = 1 }) || mirror.NoteHeld(3) || mirror.SetPlans([new SavedPlan { Id = "hp_x" }]) || mirror.WouldKeep(Small("hs_a", 0L, 1)))
                    return Say("    a mirror decided something");
                // Adopt files what the server sent, even though Upsert on the same keeper was
                // refused.
                if (!mirror.Adopt(Small("hs_told", 5L, 1)) || mirror.Count != 1)
                    return Say("    a mirror did not take what the server told");
                if (!mirror.AdoptOwed(new HomesteadOwed { Deeds = 2, Stone = 10 }) || mirror.Owed.Deeds != 2)
                    return Say("    a mirror did not take the purse");
                // Both lists start with a stale entry so the check can show that CaptureTo clears
                // them even when it writes nothing.
                var records = new List<HomesteadRecord> { Small("stale", 0L, 1) };
                var plans = new List<SavedPlan> { new SavedPlan { Id = "stale" } };
                mirror.CaptureTo(records, plans, out HomesteadOwed owed, out int held);
                if (records.Count != 0 || plans.Count != 0 || !owed.IsEmpty || held != 0)
                    return Say("    a mirror wrote to a save, or did not clear the lists it was given");
                int restored = 0;
                mirror.Restored += () => restored++;
                // The restore carries a record, a purse of nine deeds and a mark of four; a mirror
                // must ignore all of them and not raise Restored.
                mirror.RestoreFrom([Small("hs_save", 0L, 1)], null, new HomesteadOwed { Deeds = 9 }, 4);
                // Owed still holds the two deeds from AdoptOwed, which shows that the restore's
                // purse was not taken.
                if (mirror.Count != 1 || mirror.Get("hs_save") != null || restored != 0 || mirror.Owed.Deeds != 2)
                    return Say("    a mirror put a save back");
                if (!mirror.Forget("hs_told") || mirror.Count != 0)
                    return Say("    a mirror did not forget what the server withdrew");
                var authority = new HomesteadKeeper();
                return (authority.Upsert(Small("hs_a", 0L, 1)) && authority.SetOwed(new HomesteadOwed { Deeds = 1 }) && authority.NoteHeld(1) && authority.SetPlans([new SavedPlan { Id = "hp_x" }]) && authority.Remove("hs_a")) || Say("    the authority refused something");
            })
            + Check("the snapshot is immutable and swapped whole: one held before a change does not change, the version rises with every change, records come in Id order, the owed purse and the mark are in it, and nothing is rebuilt between changes", () =>
            {
                var keeper = new HomesteadKeeper();
                HomesteadSnapshot empty = keeper.Snapshot;
                if (empty.Records.Count != 0 || empty.HeldMost != 0 || !empty.Owed.IsEmpty)
                    return Say("    a new keeper's snapshot is not empty");
                // Filing b, c, a out of order makes the Id-order check meaningful.
                keeper.Upsert(Small("hs_b", 0L, 1));
                keeper.Upsert(Small("hs_c", 0L, 1));
                keeper.Upsert(Small("hs_a", 0L, 1));
                HomesteadSnapshot before = keeper.Snapshot;
                // Two reads with no change in between must return the very same object, showing
                // that the snapshot is built only when something changes.
                if (!ReferenceEquals(before, keeper.Snapshot))
                    return Say("    the snapshot is rebuilt on every read");
                if (!before.Records.Select(r => r.Id).SequenceEqual(new[] { "hs_a", "hs_b", "hs_c" }))
                    return Say("    the records are in the order [" + string.Join(", ", before.Records.Select(r => r.Id)) + "]");
                // Find must answer null both for an id that is not held and for a null id.
                if (before.Find("hs_b") == null || before.Find("hs_z") != null || before.Find(null) != null)
                    return Say("    Find is wrong");
                long version = before.Version;
                keeper.Upsert(Small("hs_d", 0L, 1));
                keeper.SetOwed(new HomesteadOwed { Deeds = 4, Assets = ["lamp"] });
                keeper.NoteHeld(2);
                // The plan list is out of order and repeats "hp_a"; the published plans are
                // expected to be sorted by id, with the first "hp_a" kept and the "REPEAT" one
                // dropped.
                keeper.SetPlans([new SavedPlan { Id = "hp_b" }, new SavedPlan { Id = "hp_a" }, new SavedPlan { Id = "hp_a", Name = "REPEAT" }]);
                // The snapshot taken before these four changes must still show three records, the
                // old version, an empty purse and a zero mark.
                if (before.Records.Count != 3 || before.Version != version || !before.Owed.IsEmpty || before.HeldMost != 0)
                    return Say("    a snapshot already taken changed under the reader");
                HomesteadSnapshot after = keeper.Snapshot;
                if (after.Version <= version || after.Records.Count != 4 || after.Owed.Deeds != 4 || after.HeldMost != 2)
                    return Say("    the new snapshot does not hold the changes");
                if (!after.Plans.Select(p => p.Id).SequenceEqual(new[] { "hp_a", "hp_b" }) || after.Plans[0].Name == "REPEAT")
                    return Say("    the drafted plans are not by id, the first of a repeat standing");
                SavedPlan plan = keeper.Plan("hp_a");
                // Looking up a plan is a read, so the keeper's version must still equal that of
                // the latest snapshot.
                return (plan != null && plan.Id == "hp_a" && keeper.Plan("hp_q") == null && keeper.Version == after.Version) || Say("    Plan, or the version, is wrong");
            })
            + Check("the keeper writes the save and puts it back: records, drafted plans, purse and mark come back exactly and in Id order (the same text twice); a restore replaces what was held, raises Restored once and Changed never; a hand-written save is read defensively", () =>
            {
                var keeper = new HomesteadKeeper();
                // FullRecord is filed beside a small one so the save holds one fully populated
                // record to compare after the restore.
                keeper.Upsert(FullRecord());
                keeper.Upsert(Small("hs_a", 3L, 2));
                keeper.SetOwed(new HomesteadOwed { Deeds = 3, Stone = 400, Assets = ["bench_carpenter"] });
                keeper.SetPlans([new SavedPlan { Id = "hp_0123456789abcdef", Name = "MY BARN", Owner = 9L, Packed = "H4sI" }]);
                keeper.NoteHeld(2);
                var records = new List<HomesteadRecord>();
                var plans = new List<SavedPlan>();
                keeper.CaptureTo(records, plans, out HomesteadOwed owed, out int held);
                // Ordinal order puts "hs_0123456789ab" before "hs_a" because the digit '0' sorts
                // below the letter 'a'.
                if (!records.Select(r => r.Id).SequenceEqual(new[] { "hs_0123456789ab", "hs_a" }.Order(StringComparer.Ordinal)))
                    return Say("    the save is not in Id order");
                if (owed.Deeds != 3 || owed.Stone != 400 || owed.Assets.Count != 1 || held != 2 || plans.Count != 1)
                    return Say("    the purse, the mark or the plans did not reach the save");
                var second = new List<HomesteadRecord>();
                // A second capture of the unchanged store must serialise to identical JSON, record
                // by record.
                keeper.CaptureTo(second, new List<SavedPlan>(), out _, out _);
                if (string.Join("|", records.Select(r => r.ToJson())) != string.Join("|", second.Select(r => r.ToJson())))
                    return Say("    two captures of the same store are not the same text");
                var target = new HomesteadKeeper();
                // "hs_old" is held before the restore so the check can show that a restore
                // replaces the contents instead of merging into them.
                target.Upsert(Small("hs_old", 0L, 1));
                int changed = 0;
                int restored = 0;
                target.Changed += _ => changed++;
                target.Restored += () => restored++;
                target.RestoreFrom(records, plans, owed, held);
                if (target.Get("hs_old") != null || target.Count != 2)
                    return Say("    a restore did not replace what the keeper held");
                if (changed != 0 || restored != 1)
                    return Say($"    a restore raised Changed {changed} times and Restored {restored}");
                // Differs is expected to answer null when the two records match, and otherwise to
                // return a description that is shown in the failure message.
                string lost = Differs(keeper.Get("hs_0123456789ab"), target.Get("hs_0123456789ab"), "restored");
                if (lost != null)
                    return Say("    the restore lost " + lost);
                if (target.Owed.Deeds != 3 || target.Owed.Stone != 400 || target.HeldMost != 2 || target.Plan("hp_0123456789abcdef")?.Name != "MY BARN")
                    return Say("    the purse, the mark or the plan did not come back");
                // The hostile save holds, in order: a good record, a null, a second record with
                // the good record's id, a record with no id, a record with no squares, and a
                // record that needs cleaning. Only the good one and the cleaned one should
                // survive, giving a count of two.
                HomesteadRecord good = Small("hs_good", 0L, 1);
                HomesteadRecord repeat = Small("hs_good", 0L, 3);
                HomesteadRecord idless = Small("", 0L, 1);
                HomesteadRecord bare = Small("hs_bare", 0L, 0);
                HomesteadRecord crowded = Small("hs_crowded", 0L, 1);
                crowded.Squares.Add(new Lattice(0, 0));
                crowded.Revision = -9;
                crowded.Plan.Buildings.Add(null);
                var hostile = new HomesteadKeeper();
                // The plans include a null, an empty id and a null name; the purse is negative and
                // has an empty asset; the mark is -3.
                hostile.RestoreFrom(
                    [good, null, repeat, idless, bare, crowded],
                    [null, new SavedPlan { Id = "" }, new SavedPlan { Id = "hp_ok", Name = null }],
                    new HomesteadOwed { Deeds = -5, Stone = -1, Assets = ["", "lamp"] },
                    -3);
                if (hostile.Count != 2 || hostile.Get("hs_good")?.Squares?.Count != 1)
                    return Say($"    the hostile save left {hostile.Count} homesteads (the first of two with one id stands, the id-less and square-less go)");
                HomesteadRecord crowdedKept = hostile.Get("hs_crowded");
                // The crowded record must come back with its duplicate square removed, its
                // revision raised to zero and its null building dropped.
                if (crowdedKept == null || crowdedKept.Revision != 0 || crowdedKept.Squares.Count != 1 || crowdedKept.Plan.Buildings.Count != 0)
                    return Say("    a repeated square, a negative revision or a null building was kept");
                if (hostile.Snapshot.Plans.Count != 1 || hostile.Plan("hp_ok")?.Name != "")
                    return Say("    a null or id-less plan was kept");
                // Negative deeds and stone are held at zero, the empty asset is dropped so one
                // asset remains, and the mark of -3 becomes zero.
                if (hostile.Owed.Deeds != 0 || hostile.Owed.Stone != 0 || hostile.Owed.Assets.Count != 1 || hostile.HeldMost != 0)
                    return Say("    a negative purse or mark was kept");
                // Restoring from nulls must clear the keeper completely rather than fail.
                hostile.RestoreFrom(null, null, null, 0);
                return (hostile.Count == 0 && hostile.Owed.IsEmpty) || Say("    a restore of nothing did not leave nothing");
            })
            + Check("a write through a snapshot reaches nothing the keeper answers (the contract review, 2026-10-15): a worker that scribbles on a snapshot's record - its name, a square, a building set aside, a building added - or on a plan or the purse leaves Get, All, Of, Plan, Owed, the save and Changed as they were; and a fresh keeper's empty snapshot is its own, so a write to one never reaches another keeper or world", () =>
            {
                var keeper = new HomesteadKeeper();
                var changes = new List<string>();
                keeper.Changed += changes.Add;
                HomesteadRecord record = FullRecord();
                keeper.Upsert(record);
                keeper.SetPlans([new SavedPlan { Id = "hp_0123456789abcdef", Name = "MY BARN", Owner = 9L, Packed = "H4sI" }]);
                keeper.SetOwed(new HomesteadOwed { Deeds = 2, Stone = 40, Assets = ["lamp_post"] });
                // Events raised during setup are cleared so that only changes caused by writing
                // through the snapshot would be counted.
                changes.Clear();
                HomesteadSnapshot snapshot = keeper.Snapshot;
                HomesteadRecord scribbled = snapshot.Records[0];
                scribbled.Name = "SCRIBBLED";
                scribbled.Squares.Add(new Lattice(40, 40));
                // Index 1 relies on FullRecord carrying at least two buildings.
                scribbled.Plan.Buildings[1].Suspended = true;
                scribbled.Plan.Buildings.Add(new PlacedBuilding { Plan = "stray" });
                snapshot.Find(record.Id).Review = false;
                snapshot.Plans[0].Name = "SCRIBBLED";
                snapshot.Owed.Deeds = 99;
                snapshot.Owed.Assets.Add("stray");
                HomesteadRecord got = keeper.Get(record.Id);
                if (got == null || !got.SameAs(record))
                    return Say("    a write through the snapshot reached Get");
                if (!keeper.All[0].SameAs(record) || !keeper.Of(record.Owner)[0].SameAs(record))
                    return Say("    a write through the snapshot reached All or Of");
                SavedPlan plan = keeper.Plan("hp_0123456789abcdef");
                if (plan == null || plan.Name != "MY BARN")
                    return Say("    a write through the snapshot reached Plan");
                // The snapshot's own purse must still read two deeds and one asset, so each read
                // of snapshot.Owed has to return a separate copy.
                if (keeper.Owed?.Deeds != 2 || keeper.Owed.Assets?.Count != 1 || snapshot.Owed?.Deeds != 2 || snapshot.Owed.Assets?.Count != 1)
                    return Say("    a write to the snapshot's purse reached the keeper's, or the snapshot's own");
                var records = new List<HomesteadRecord>();
                var plans = new List<SavedPlan>();
                keeper.CaptureTo(records, plans, out HomesteadOwed owed, out _);
                if (records.Count != 1 || !records[0].SameAs(record) || plans[0].Name != "MY BARN" || owed.Deeds != 2)
                    return Say("    a write through the snapshot reached the save");
                // Re-filing the original record must raise nothing; a Changed here would mean the
                // keeper's stored record had drifted away from the original.
                keeper.Upsert(record);
                if (changes.Count != 0)
                    return Say("    filing the record again after a scribble on the snapshot raised Changed (the keeper's record had moved)");
                if (!keeper.Snapshot.Records[0].SameAs(record))
                    return Say("    the next filing published the scribbled record");
                var first = new HomesteadKeeper();
                // Writing to one fresh keeper's empty purse must leave a second fresh keeper
                // untouched, so each keeper needs its own empty snapshot.
                first.Snapshot.Owed.Deeds = 7;
                first.Snapshot.Owed.Assets.Add("stray");
                var other = new HomesteadKeeper();
                return (other.Owed.IsEmpty && other.Snapshot.Owed.IsEmpty && first.Owed.IsEmpty && !ReferenceEquals(first.Snapshot, other.Snapshot)) || Say("    a write to one fresh keeper's empty snapshot reached another keeper (one empty snapshot shared by every keeper)");
            })
            + Check("the high-water mark of homesteads held never goes down: NoteHeld(1) lifts it, NoteHeld(1) again and NoteHeld(0) do not, NoteHeld(3) lifts it again - what a founding's experience is judged against (a given-up homestead refounded pays nothing)", () =>
            {
                var keeper = new HomesteadKeeper();
                if (!keeper.NoteHeld(1) || keeper.HeldMost != 1)
                    return Say("    the first homestead did not lift the mark");
                // NoteHeld answers true only when it raises the mark; an equal, zero or negative
                // count answers false and leaves the mark at one.
                if (keeper.NoteHeld(1) || keeper.NoteHeld(0) || keeper.NoteHeld(-4) || keeper.HeldMost != 1)
                    return Say("    the mark moved without rising");
                if (!keeper.NoteHeld(3) || keeper.HeldMost != 3)
                    return Say("    a higher count did not lift the mark");
                // Filing and then removing a homestead must leave the mark at three, because the
                // mark records the most ever held rather than the current count.
                keeper.Upsert(Small("hs_a", 0L, 1));
                keeper.Remove("hs_a");
                return keeper.HeldMost == 3 || Say("    giving land up lowered the mark");
            });
    }
}
