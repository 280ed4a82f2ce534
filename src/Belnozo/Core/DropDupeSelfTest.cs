#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>Self-tests for the hole where putting a captain's kit back after a fight (a death, a leave, an
/// abandon, a world boss's lent kit, a save loaded in a fight) also left on the ground what the captain had
/// put down in it, so every thing existed twice.
///
/// Everything put down is numbered as it is made (PutDown.Issue), a kit carries the number latest when it was
/// taken (Mark), and a put-back recalls what the player put down since (Player.RecallPutDown); the entity
/// managers sweep the recalled things before they tick or answer a reader. These walk the scenarios with a
/// per-id census of everything in the yard before and after, and the last check reads the source files to pin
/// every way a kit is put back.</summary>
public static class DropDupeSelfTest
{
    private const float Frame = 1f / 60f;

    private static readonly string[] StoryIds =
    { "shipwrecked", "back_on_your_feet", "it_was_an_ambush", "a_full_set_of_gear", "bandit_raid", "leather_and_stone" };

    public static int Run()
    {
        string root = SourceRoot();
        var w = 0;

        // A source file's text under the source root, with line endings made one
        string Snapshot(params string[] parts)
            => File.ReadAllText(Path.Combine(parts.Prepend(root).ToArray())).Replace("\r\n", "\n");

        w += Check("THE NUMBERS: everything put down is numbered as it is made and a later one is always larger; a player's recalls are spans (After, Through] kept sorted and apart - overlapping or touching spans are one - and the question 'was it recalled' is exclusive of the kit's mark and inclusive of the last thing put down when the recall was made; a thing made after a recall is not in it; nothing put down since means nothing recalled; a kit with no purse (the world boss's) takes back things and never coin", () =>
        {
            long a = PutDown.Issue(), b = PutDown.Issue();
            // Issue must be strictly increasing, and Latest must be at least the last number
            // handed out.
            if (b <= a || PutDown.Latest < b)
                return Say("    a later number is not larger");

            var player = new Player();
            long recalls = PutDown.Recalls;
            // The mark equals Latest, so nothing has been put down since. This recall must neither
            // make a span nor raise the Recalls count.
            player.RecallPutDown(PutDown.Latest, withCoin: true);            // nothing since: nothing is taken back
            if (player.PutDownSpans != 0 || PutDown.Recalls != recalls)
                return Say("    a recall of nothing made a span");

            long mark = PutDown.Latest;                                      // the captain's kit's mark
            long h = PutDown.Issue(), j = PutDown.Issue(), k = PutDown.Issue();
            player.RecallPutDown(mark, withCoin: true);                      // the probe fight's recall
            long afterTheKit = PutDown.Issue();
            if (player.PutDownSpans != 1 || PutDown.Recalls != recalls + 1)
                return Say("    a recall did not make one span and count itself");
            // The span is open at the kit's mark. The mark is the last thing put down before the
            // kit was taken, so it belongs to the world and not to the fight.
            if (player.PutDownRecalled(mark, withCoin: false))
                return Say("    the kit's own mark was recalled (it is the last thing before the kit, not after it)");
            if (!player.PutDownRecalled(h, withCoin: false) || !player.PutDownRecalled(j, withCoin: false) ||
                !player.PutDownRecalled(k, withCoin: false))
                return Say("    something put down after the mark was not recalled");
            if (player.PutDownRecalled(afterTheKit, withCoin: false))
                return Say("    a thing put down after the recall was recalled with it");
            if (player.PutDownRecalled(mark - 1000, withCoin: false))
                return Say("    a thing from long before was recalled");

            long afterThis = PutDown.Issue();                                // a LATER kit
            long laterMark = PutDown.Latest;
            long p = PutDown.Issue();
            player.RecallPutDown(laterMark, withCoin: true);
            if (!player.PutDownRecalled(p, withCoin: false) || player.PutDownRecalled(afterThis, withCoin: false))
                return Say("    the second span is wrong");
            if (player.PutDownSpans != 2)
                return Say($"    two apart spans are {player.PutDownSpans}");
            // Recalling from the older mark last covers (mark, Latest]. That range swallows both
            // spans already recorded, so the count must drop from 2 to 1. The mark itself must
            // still be excluded.
            player.RecallPutDown(mark, withCoin: true);                      // the OLDER kit recalled last
            if (player.PutDownSpans != 1 || !player.PutDownRecalled(afterThis, withCoin: false) ||
                !player.PutDownRecalled(afterTheKit, withCoin: false) || !player.PutDownRecalled(h, withCoin: false) ||
                player.PutDownRecalled(mark, withCoin: false))
                return Say($"    the older kit's recall did not join the spans ({player.PutDownSpans})");

            // Touching spans must merge into one. The first recall covers (m0, betweenM]. The
            // second recall's mark is betweenM itself, so it covers (betweenM, m1]. Together they
            // must make the single span (m0, m1], and m0 must stay outside it.
            Player touching = new Player();                                  // mark == latest: the same thing twice
            long m0 = PutDown.Latest;
            long betweenM = PutDown.Issue();
            touching.RecallPutDown(m0, withCoin: true);
            long m1 = PutDown.Issue();
            touching.RecallPutDown(betweenM, withCoin: true);                // a later kit's mark is this thing's own number
            if (touching.PutDownSpans != 1 || !touching.PutDownRecalled(betweenM, withCoin: false) ||
                !touching.PutDownRecalled(m1, withCoin: false) || touching.PutDownRecalled(m0, withCoin: false))
                return Say($"    touching spans are {touching.PutDownSpans}");

            // ... AND A KIT WITH NO PURSE TAKES THE SPANS' THINGS BUT NEVER THEIR COIN (the world boss's)
            Player purse = new Player();
            long pm = PutDown.Latest;
            long thing = PutDown.Issue();
            purse.RecallPutDown(pm, withCoin: false);
            // A recall made withCoin: false must answer true for things and false for coin about
            // the same number.
            if (!purse.PutDownRecalled(thing, withCoin: false) || purse.PutDownRecalled(thing, withCoin: true))
                return Say("    a kit with no purse took back coin, or did not take back a thing");
            // Recalling the same span again with coin must let coin be taken back too.
            purse.RecallPutDown(pm, withCoin: true);
            return purse.PutDownRecalled(thing, withCoin: true) || Say("    a kit with a purse did not take back coin");
        });

        w += Check("THE HOLE, as a captain in a scripted fight meets it: the sword out of their hand, a stack of five iron, coin out of the purse and a spear hurled - then the fight puts the kit back (a death, the leave rule, an abandon) - leave ONE of each, in the bag, the purse and the hand's bar cell and NOT ALSO on the ground, planted in it or flying; and walking onto the places it was put changes nothing", () =>
        {
            // An unowned yard ticks as single-player and does not assign net ids.
            var y = new Yard(owned: false);
            CaptainsKit kit = CaptainsKit.Take(y.Captain);
            List<string> began = y.Census();
            string loadout = Signature(y.Captain);

            y.Fight();                                                       // the probe fight's end: the kit is put back
            // Three drops are expected: the sword, the five iron as one stack, and one coin pile.
            // The spear is counted apart, among the spears.
            if (y.Entities.Drops.Count != 3 || y.Entities.Spears.Count != 1) // one sword, one five of iron, one coin pile
                return Say($"    the probe fight put {y.Entities.Drops.Count} things on the ground and " +
                           $"{y.Entities.Spears.Count} spears in the world, not 3 and 1");
            if (Signature(y.Captain) == loadout)
                return Say("    the probe fight changed nothing about the captain");

            kit.PutBack(y.Captain);                                          // what a death/leave/abandon makes, at some distance
            y.Tick(0.5f);
            if (Signature(y.Captain) != loadout)
                return Say("    the kit did not stand the captain back:\n      then " + loadout + "\n      now  " +
                           Signature(y.Captain));

            // THE HOLE: a thing put down in the fight and also given back by the kit exists twice
            string? later = y.Differs(began, "after the put-back");
            if (later != null) return Say(later);
            y.WalkOntoWhatLies();
            return y.Differs(began, "after walking onto the places it was put down") is string doubled ? Say(doubled) : true;
        });

        w += Check("... the same by ABANDON CURRENT QUEST's put-back (the experience kept: PutBack(keepExperience: true)) - the abandon and the death put back through one method, and both give each thing once", () =>
        {
            var y = new Yard(owned: false);
            CaptainsKit kit = CaptainsKit.Take(y.Captain);
            List<string> began = y.Census();
            y.Fight();

            kit.PutBack(y.Captain, keepExperience: true);
            y.Tick(0.5f);
            y.WalkOntoWhatLies();
            return y.Differs(began, "after an abandon's put-back") is string doubled ? Say(doubled) : true;
        });

        w += Check("THE RULE'S EDGES: a thing the captain put down BEFORE the kit was taken stays on the ground (it was not in the picture); one put down AFTER a put-back stays too (a recall takes back what was put down, not what will be); a thing picked up again before the put-back is counted once; the kit put back twice in a fight gives each thing once, whenever it was put down", () =>
        {
            var y = new Yard(owned: false);

            // A thing the captain put down before the kit is taken: it is still on the ground after the put-back
            ItemDefinition older = ProbeThing(700);
            y.Captain.Inventory.TryAdd(older);
            y.Entities.DropFromInventory(y.Captain, older);
            // The captain is moved far from the older drop, so the ticks that follow cannot pick
            // it up.
            y.Captain.Position = new Vector3(-500, 120, -500);
            CaptainsKit kit = CaptainsKit.Take(y.Captain);
            List<string> began = y.Census();
            if (y.Entities.Drops.Count(d => ReferenceEquals(d.Item, older)) != 1)
                return Say("    the older drop is not on the ground");

            // A thing the captain picks up again before the put-back is counted once
            y.Entities.DropFromInventory(y.Captain, y.Iron);
            // The captain is still at Home, where the iron fell, so four seconds of ticks pick the
            // stack back up. The check below confirms all five are back.
            y.Tick(4f);                                                      // the iron is picked up again
            if (y.Captain.Inventory.Items.Where(i => i.Id == y.Iron.Id).Sum(i => i.Count) != 5)
                return Say("    the iron was not picked up again to stage the check");
            y.Fight();                                                       // and the kit is put back
            kit.PutBack(y.Captain);
            y.Tick(0.5f);
            if (y.Entities.Drops.Count(d => ReferenceEquals(d.Item, older)) != 1)
                return Say("    the put-back took the older drop off the ground (it was not put down after the kit)");
            string? first = y.Differs(began, "after the put-back");
            if (first != null) return Say(first);

            // A thing put down AFTER a put-back is not taken off the ground by that recall
            ItemDefinition after = y.Captain.Inventory.Items.First(i => i.Id == y.Iron.Id);
            // This stack is dropped after the put-back. Its number is above everything the recall
            // covered, so it must stay on the ground.
            y.Entities.DropFromInventory(y.Captain, after);
            y.Tick(0.1f);
            if (!y.Entities.Drops.Any(d => d.Item.Id == y.Iron.Id))
                return Say("    a thing put down AFTER a put-back was taken off the ground with the old recall");

            // EACH GIVES ONCE: the kit put back a second time
            kit.PutBack(y.Captain);
            y.Tick(0.1f);
            y.WalkOntoWhatLies();
            return y.Differs(began, "after the second put-back") is string doubled ? Say(doubled) : true;
        });

        w += Check("EVERY GROUND OBEYS (a put-back needs no wiring to the manager that holds what its player put down): a single-player world's Update, a party's UpdateMany (owned drops, as a server's), a hosted scene's TickHosted (a member's spear flying in it), and anything that reads the lists - the Drops and Spears readers sweep before they answer - let go of what was recalled; a spear taken back is told gone as a spear picked up is", () =>
        {
            // An owned yard assigns net ids and ticks as a party's shared world. Its drops must
            // carry both an Owner and a PutDownBy.
            var y = new Yard(owned: true);
            CaptainsKit kit = CaptainsKit.Take(y.Captain);
            y.Fight();
            if (y.Entities.Drops.Count != 3 || !y.Entities.Drops.All(d => ReferenceEquals(d.Owner, y.Captain) &&
                                                                          ReferenceEquals(d.PutDownBy, y.Captain)))
                return Say("    a server's drops are not owned and put down by their thrower");

            // The readers sweep before they answer: put down, then back, and ask the Drops or the Spears reader
            foreach (bool withCaptainThere in new[] { true, false })
            {
                var yz = new Yard(owned: true);
                CaptainsKit k = CaptainsKit.Take(yz.Captain);
                yz.Fight();
                k.PutBack(yz.Captain);
                // The first pass asks only the Drops reader and the second only the Spears reader.
                // Each pass uses a fresh yard that nothing has read since the put-back, so each
                // reader's own sweep is what is tested.
                int left = withCaptainThere ? yz.Entities.Drops.Count : yz.Entities.Spears.Count;
                if (left != 0)
                    return Say($"    the {(withCaptainThere ? "Drops" : "Spears")} reader still shows {left} after the put-back");
            }

            // A spear taken back is told gone, as a spear picked up is, and the ground is clear
            var told = new List<SpearEvent>();
            y.Entities.SpearMoved += (_, e) => told.Add(e);
            // This is the second put-back in this yard. The Drops read above has already happened,
            // so the event must fire from this put-back's sweep.
            kit.PutBack(y.Captain);
            if (y.Entities.Drops.Count != 0 || y.Entities.Spears.Count != 0)
                return Say("    the readers still show what was recalled");
            if (!told.Contains(SpearEvent.Gone))
                return Say("    a spear taken back was not told gone");
            // Thirty frames of 1/60 s make about half a second. The party tick must not bring back
            // anything the readers have already let go of.
            for (int i = 0; i < 30; i++) y.Entities.UpdateMany(Frame, [y.Captain]);   // the ordinary tick agrees
            return y.Entities.Drops.Count == 0 || Say("    a party's tick brought something back");
        });

        w += Check("A TICK SWEEPS BEFORE IT PICKS UP OR FLIES ON (the readers are not the only way in: a tick walks the lists itself, and a reader asked afterwards would hide a tick that did not sweep): right after a put-back, with nothing having asked the ground since, the very next tick - a party's UpdateMany (a server's shared world, a captain standing on what they put down), the same with nobody in the world, a hosted scene's TickHosted and single-player's Update - has told the recalled spear gone, and the captain who stood on their own things took nothing up", () =>
        {
            // A party (a server's shared world): the captain stands on each place a thing was put down
            var y = new Yard(owned: true);
            List<string> began = y.Census();
            CaptainsKit kit = CaptainsKit.Take(y.Captain);
            y.Fight();
            List<System.Numerics.Vector3> places = y.Entities.Drops.Select(d => d.Position).ToList();
            if (places.Count != 3)
                return Say($"    the probe fight left {places.Count} things on the party's ground, not 3");
            var told = new List<SpearEvent>();
            y.Entities.SpearMoved += (_, e) => told.Add(e);
            kit.PutBack(y.Captain);
            foreach (System.Numerics.Vector3 place in places)
            {
                y.Captain.Position = place;
                y.Tick(0.5f);
            }
            if (!told.Contains(SpearEvent.Gone))
                return Say("    a party's tick did not tell the recalled spear gone (nothing but the tick had asked the ground)");
            string? partyView = y.Differs(began, "after a party's tick met a captain standing on what they had put down");
            if (partyView != null) return Say(partyView);

            // ... the same with NOBODY IN THE SHARED WORLD: the tick's own sweep is the whole of it
            var quiet = new Yard(owned: true);
            CaptainsKit k = CaptainsKit.Take(quiet.Captain);
            quiet.Fight();
            var told2 = new List<SpearEvent>();
            quiet.Entities.SpearMoved += (_, e) => told2.Add(e);
            k.PutBack(quiet.Captain);
            // An empty player list leaves no player for whom the tick could sweep. The sweep has
            // to happen in the manager itself.
            quiet.Entities.UpdateMany(Frame, []);
            if (!told2.Contains(SpearEvent.Gone))
                return Say("    a party's tick with nobody in the shared world did not sweep");

            // A HOSTED SCENE: the member's spear is thrown in the scene's manager, and the next scene tick
            // (TickHosted) sweeps the put-back before it flies on
            var hosted = new Yard(owned: false);
            // Spear2 is placed in the reserve before the kit is taken, so the kit pictures it in
            // the bag. The throw afterwards is a put-down after the mark.
            hosted.Captain.Inventory.Place(Inventory.ReserveIndex(2), hosted.Spear2!);
            CaptainsKit k2 = CaptainsKit.Take(hosted.Captain);
            hosted.Captain.EquipFromInventory(hosted.Spear2!);
            if (!hosted.Entities.ThrowSpear(hosted.Captain, hosted.Captain.Position, System.Numerics.Vector3.UnitX) ||
                hosted.Entities.Spears.Count != 1)
                return Say("    the member's spear was not thrown in the scene's manager");
            var sceneTold = new List<SpearEvent>();
            hosted.Entities.SpearMoved += (_, e) => sceneTold.Add(e);
            k2.PutBack(hosted.Captain);
            // Nothing has read Spears between the put-back and this tick. The Gone event can
            // therefore only come from TickHosted's own sweep.
            hosted.Entities.TickHosted(Frame, [hosted.Captain]);
            if (!sceneTold.Contains(SpearEvent.Gone))
                return Say("    a hosted scene's tick flew on with a spear a put-back had taken back (it was not told gone)");
            if (hosted.Entities.Spears.Count != 0 || hosted.Entities.OwnSpearInReach(hosted.Captain) != null)
                return Say("    a hosted scene's tick left the recalled spear in the air or in reach");

            // SINGLE-PLAYER (one manager, and the captain's own: Update sweeps first)
            var solo = new Yard(owned: false);
            CaptainsKit k3 = CaptainsKit.Take(solo.Captain);
            solo.Fight();
            var singleTold = new List<SpearEvent>();
            solo.Entities.SpearMoved += (_, e) => singleTold.Add(e);
            k3.PutBack(solo.Captain);
            // The same holds here: Update is the first thing to touch the lists after the
            // put-back.
            solo.Entities.Update(Frame, solo.Captain);
            if (!singleTold.Contains(SpearEvent.Gone))
                return Say("    the single-player world's Update did not tell the recalled spear gone (nothing but the tick had asked the ground)");
            return solo.Entities.Drops.Count == 0 && solo.Entities.Spears.Count == 0 ||
                   Say("    the single-player world's Update left something recalled on the ground");
        });

        w += Check("A SPEAR TAKEN BACK CANNOT BE PULLED OUT in the frame between the put-back and the next tick (the prompt and the press ask the ground before the tick sweeps it): standing at the planted spear, E in hand, the put-back makes the spear out of reach (SpearInReach, OwnSpearInReach), and a press that still holds the spear it saw (RetrieveSpear) gives the captain nothing - there is one spear, in the bag", () =>
        {
            // Each question gets its own yard. RetrieveSpear changes the captain and the ground,
            // and a reader call would sweep the spear before the next question could see it.
            foreach (string question in new[] { "SpearInReach", "OwnSpearInReach", "RetrieveSpear" })
            {
                var y = new Yard(owned: false);
                CaptainsKit kit = CaptainsKit.Take(y.Captain);
                y.Fight();
                ThrownSpear? spear = y.Entities.Spears.FirstOrDefault(s => s.Stuck);
                if (spear == null)
                    return Say("    the spear did not plant to stage the check");
                // The captain stands on the spear's own position, which puts it in reach if it
                // still existed. The put-back then comes before any tick or reader has swept.
                y.Captain.Position = spear.Position;                       // standing on it: reach, if it existed
                kit.PutBack(y.Captain);                                    // taken back before its sweep
                switch (question)
                {
                    case "SpearInReach":
                        if (y.Entities.SpearInReach(spear.Position) != null)
                            return Say("    a spear a put-back took back is in reach of a press (SpearInReach)");
                        break;
                    case "OwnSpearInReach":
                        if (y.Entities.OwnSpearInReach(y.Captain) != null)
                            return Say("    a spear a put-back took back is in reach of the captain's own press (OwnSpearInReach)");
                        break;
                    default:
                        // The spear object captured before the put-back is passed in, as a press
                        // holding a stale reference would pass it.
                        y.Entities.RetrieveSpear(y.Captain, spear);        // the press that saw it
                        int copies = y.Captain.CarriedAndWorn(i => i.Id == y.Spear.Id).Count;
                        // Exactly one spear must remain: the one the kit put back in the bag. Two
                        // would mean the press also pulled the recalled one out.
                        if (copies != 1)                                   // the bag's one - NOT the bag AND the hand
                            return Say($"    a press that held the spear it saw pulled out another: {copies} spears on the captain");
                        break;
                }
            }
            return true;
        });

        w += Check("A SAVE TAKEN IN A SCRIPTED FIGHT writes the ground without what the captain put down since the last free moment (the load stands that moment's kit back, which gives it again): the captain throws things down in the fight, the save is written, JSON'd, loaded, rewound and the kit stood over the restored captain - one of each exists; the unfiltered save really would have carried them (the probe is not empty); a thing put down before the free moment is written", () =>
        {
            var y = new Yard(owned: false);
            ItemDefinition vase = ProbeThing(701);
            y.Captain.Inventory.TryAdd(vase);
            y.Entities.DropFromInventory(y.Captain, vase);                 // a drop BEFORE the free moment: stays
            ItemDefinition meat = new ItemDefinition { Id = "raw_meat_probe", Name = "Raw probe meat", Category = ItemCategory.Food,
                MaxStack = 99, Count = 3, Food = new FoodBlueprint { Raw = true, Becomes = "cooked_meat_probe", CookSeconds = 20f, CookLevel = 0 } };
            y.Captain.Inventory.TryAdd(meat);
            Oven range = y.Captain.OpenOvenAt("range-save", "");
            KitchenRules.OvenPut(y.Captain, range, meat);                  // put BEFORE the free moment
            // Every story quest is marked paid and finished, and it is given to FreeQuests when
            // the point is built.
            var later = Story().Select(Over).ToList();                     // the story's quests, all paid
            Belnozo.Core.Intro.FreePoint point = new Belnozo.Core.Intro.FreePoint(
                "payback", y.Captain.Position, 1.25f, 2.25f, Belnozo.Core.Intro.FightPoints.FreeQuests(Keeper(later)),
                CaptainsKit.Take(y.Captain));
            List<string> began = y.Census();

            y.Fight();                                   // the fight: everything the captain loses and lays down
            KitchenRules.OvenPutAll(y.Captain, range);   // the fight's end puts the meat in the range
            if (range.Waiting.Count != 3)
                return Say("    the fight did not put the meat in the range");

            // The snapshot the save carries: unfiltered, then filtered under the mark the point's kit carries
            QuestKeeper keeper = Keeper([.. later, new SavedQuest { Id = "payback", Step = 0 }]);
            if (!Belnozo.Core.Intro.FightPoints.Applies(point, keeper))
                return Say("    the free moment does not apply in the camp's fight");
            // This mark comes from the kit taken inside the FreePoint. That happened after the
            // vase drop and the meat going into the range, so both stay outside the filter.
            long? mark = point.Kit!.Mark;
            int unfiltered = y.Entities.DropsToSave(y.Captain).Count() + y.Entities.SpearsToSave(y.Captain).Count();
            var drops = y.Entities.DropsToSave(y.Captain, mark).ToList();              // FILTERED, as Save() writes it
            var spears = y.Entities.SpearsToSave(y.Captain, mark).ToList();
            // The expected 5 is the vase put down before the free moment, plus four things from
            // the fight: the sword, the iron, the coin pile and the spear. The meat in the range
            // is not counted here. It lives in the oven, not on the ground.
            if (unfiltered != 5)                                                       // the unfiltered save would carry
                return Say($"    the unfiltered save would carry {unfiltered} things from the probe fight and " +
                           "the older drop, not 5");
            // After filtering under the point's mark, only the vase may be left. It is the one
            // thing with a number at or below the mark.
            if (drops.Count != 1 || !ReferenceEquals(drops[0].Item, vase) || spears.Count != 0)
                return Say($"    the save taken in the fight carries {drops.Count} drops and {spears.Count} " +
                           "spears - it should carry only the one put down before the free moment");

            // Written as the game writes it: the captain, the ground and the fight point - one JSON file
            SaveData data = SaveSystem.Capture(y.Captain, 0.5f, 0f, 5, 1f,
                "probe", drops.Select(d => (d.Item, d.Position)), spears, 16);
            data.FightPoint = point.ToSaved();
            // The round trip through JSON is part of what is tested. Both the ground and the fight
            // point must survive serialization.
            SaveData? loaded = SaveSystem.FromJson(SaveSystem.ToJson(data));
            var rewound = loaded == null ? null : Belnozo.Core.Intro.FightPoints.Rewind(loaded);
            if (loaded == null || rewound == null)
                return Say("    the save did not come back with its free moment");

            // THE LOAD: the captain comes back, the ground is written back, and the snapshot is stood back over
            // the captain
            var restored = new Player();                                               // starter kit, like a loaded file
            restored.ToggleUnlockAll();
            SaveSystem.Restore(loaded, restored);
            Yard load = new Yard(restored);
            foreach (SavedDrop saved in loaded.Drops)
                load.Entities.RestoreDrop(saved.Item, new System.Numerics.Vector3(saved.X, saved.Y, saved.Z));
            foreach (SavedSpear saved in loaded.Spears)
                load.Entities.RestoreSpear(saved.Item, new System.Numerics.Vector3(saved.X, saved.Y, saved.Z),
                    new System.Numerics.Vector3(saved.DirX, saved.DirY, saved.DirZ));
            // The rewound kit is put back after the saved ground is restored. A thing that
            // appeared both on the ground and in the kit would show up in the census.
            rewound.PutBack(restored);                                                 // the free moment's kit
            load.Tick(0.5f);
            load.WalkOntoWhatLies();
            return load.Differs(began, "after the load rewound the fight") is string doubled ? Say(doubled) : true;
        });

        w += Check("THE WORLD BOSS'S LENT KIT (single-player's START FIGHT; online's allies are put on the same kit): what the fight lent - a sword in the hand, the armour - and the captain threw down in the fight is not left lying in the world when the captain's own kit is handed back; the captain's own things come back once; coin poured out of the purse (which the lent kit never stood back) is NOT taken back - the pile is the only place those coins are", () =>
        {
            var y = new Yard(owned: false);
            // The lent kit: a helm, a long gun, a sword and its balls
            var cap = new Belnozo.Core.WorldBoss.WorldBossKit(
                new[] { y.Items.Find("brass_helm")!.Clone() },
                y.Items.Weapons.FirstOrDefault(weapon => weapon.Archetype == Archetype.Musket && !Guns.IsPistol(weapon))?.Clone(),
                y.Items.Find("forged_sword")!.Clone(),
                y.Items.Find("lead_ball")!.Clone());
            // The thing put down BEFORE the kit is taken: stays on the ground (it was not in the picture)
            ItemDefinition older = ProbeThing(702);
            y.Captain.Inventory.TryAdd(older);
            y.Entities.DropFromInventory(y.Captain, older);
            y.Captain.Position = new System.Numerics.Vector3(-500, 120, -500);

            List<string> began = y.Census();
            var kit = Belnozo.Core.WorldBoss.WorldBossKit.Take(y.Captain);
            cap.PutOn(y.Captain);
            ItemDefinition lentSword = y.Captain.Inventory.At(Inventory.ReserveIndex(0))!;
            ItemDefinition lentHelm = y.Captain.Equipment.Get(EquipSlot.Head)!;
            if (lentSword == null || lentHelm == null || lentHelm.Id == y.Helm.Id)
                return Say("    the lent kit was not put on to stage the check");

            // What the fight lost: the borrowed sword, the borrowed helm, and coin out of the captain's purse
            y.Entities.DropFromInventory(y.Captain, lentSword);
            y.Entities.DropFromInventory(y.Captain, lentHelm);
            ItemDefinition coin = Coins.Mint();
            coin.Count = 25;
            // The purse is charged and a minted pile of the same amount is dropped. Between them
            // the coin census stays level.
            y.Captain.TrySpend(25);
            y.Entities.DropLoose(y.Captain, coin);
            // Four drops are expected: the older probe thing, the lent sword, the lent helm and
            // the 25-coin pile.
            if (y.Entities.Drops.Count != 4)
                return Say("    the lent things were not thrown on the ground to stage the check");

            // The fight ends: the captain's own kit is handed back, away from where the things lie
            y.Captain.Position = Yard.Away;
            Belnozo.Core.WorldBoss.WorldBossKit.PutBack(y.Captain, kit);
            y.Tick(0.5f);
            if (y.Entities.Drops.Any(d => d.Item.Id == lentSword.Id || d.Item.Id == lentHelm.Id))
                return Say("    a thing the fight lent lies in the world after the fight");
            if (!y.Entities.Drops.Any(d => ReferenceEquals(d.Item, older)))
                return Say("    the lent kit's hand-back took the older drop off the ground (it was not put down in the fight)");
            // After the hand-back, two drops are expected: the older thing and the coin pile. The
            // lent kit recalls withCoin: false, so the coin is the only copy of those 25 and must
            // stay.
            if (y.Entities.Drops.Count != 2 || !y.Entities.Drops.Any(d => Coins.Is(d.Item.Id)))
                return Say($"    the captain's own coin did not stay on the ground ({y.Entities.Drops.Count} drops)");
            y.WalkOntoWhatLies();
            return y.Differs(began, "after the lent kit was handed back and the coin picked up") is string doubled
                ? Say(doubled) : true;
        });

        w += Check("A FULL BAG'S SPILL is the fight's too: a pickup mid-fight that the bag could not take lands at the feet (Player.GiveOrDrop) - it is something the captain has put down since the kit, so the put-back takes it off the ground with the rest of the fight's loot; a spill BEFORE the kit stays", () =>
        {
            var y = new Yard(owned: false);
            // Spills are routed into this yard's manager. Without this hook, GiveOrDrop would have
            // nowhere here to put what the bag refuses.
            y.Captain.Ground = it => y.Entities.DropLoose(y.Captain, it);

            // Fill the bag with distinct things; a pickup that will not fit spills it
            for (int i = 0; i < 200 && y.Captain.Inventory.TryAdd(ProbeThing(i)); i++) { }
            ItemDefinition before = ProbeThing(900);
            if (!y.Captain.GiveOrDrop(before).Spilled)
                return Say("    the bag was not full to stage the check");

            // The kit is taken between the two spills. The first spill is at or below its mark,
            // and the second is above it.
            CaptainsKit kit = CaptainsKit.Take(y.Captain);

            ItemDefinition during = ProbeThing(901);
            if (!y.Captain.GiveOrDrop(during).Spilled)
                return Say("    the second grant did not spill");

            // The put-back takes the fight's spill off the ground and leaves the spill from before the kit
            kit.PutBack(y.Captain);
            y.Tick(0.1f);
            bool before_ = y.Entities.Drops.Any(d => ReferenceEquals(d.Item, before));
            bool duringFight = y.Entities.Drops.Any(d => ReferenceEquals(d.Item, during));
            return before_ && !duringFight ||
                   Say($"    the spill from before the kit {(before_ ? "stays" : "was taken off the ground")}, " +
                       $"the spill from the fight {(duringFight ? "stays on the ground" : "is gone")}");
        });

        w += Check("THE CAPTAIN'S OWN OVEN AND MILL are part of the picture (CaptainsKit.Ovens and Mills): the raw meat put on the fire, the logs in the firebox and the flax on the stretcher are OUT of the bag and IN a container that is the captain's own and saved with them - so a put-back that gave the bag back and left the container as it was gave the same pieces twice; the put-back makes the oven and the mill what they were as well (a range or a windmill first opened in the fight holds nothing), and the world holds each piece once; a kit read from a save that did not carry them leaves them alone", () =>
        {
            var y = new Yard(owned: false);
            ItemDefinition meat = new ItemDefinition { Id = "raw_meat_probe", Name = "Raw probe meat", Category = ItemCategory.Food,
                MaxStack = 99, Count = 5, Food = new FoodBlueprint { Raw = true, Becomes = "cooked_meat_probe", CookSeconds = 20f, CookLevel = 0 } };
            y.Captain.Inventory.TryAdd(meat);
            y.Captain.GiveMaterial(ForgeMaterial.Wood, 20);
            y.Captain.GiveMaterial(ForgeMaterial.Flax, 30);
            Oven range = y.Captain.OpenOvenAt("range-one", "");
            if (KitchenRules.OvenPut(y.Captain, range, meat) != null)
                return Say("    the first piece would not go on the fire to stage the check");
            KitchenRules.OvenAddWood(y.Captain, range, 3);
            Mill mill = y.Captain.MillAt("mill-one", 15f);
            KitchenRules.MillPut(y.Captain, mill, 10);

            CaptainsKit kit = CaptainsKit.Take(y.Captain);             // the kit, taken with a fire going
            List<string> began = y.Census();
            string loadout = Signature(y.Captain);

            KitchenRules.OvenPutAll(y.Captain, range);                 // the whole meat goes into the fire in the fight
            KitchenRules.OvenAddWood(y.Captain, range, 10);
            KitchenRules.MillPut(y.Captain, mill, 20);
            Oven range2 = y.Captain.OpenOvenAt("range-two", "");       // a range first opened in the fight
            y.Captain.Inventory.TryAdd(new ItemDefinition { Id = "raw_meat_probe", Name = "Raw probe meat", Category = ItemCategory.Food,
                MaxStack = 99, Count = 1, Food = new FoodBlueprint { Raw = true, Becomes = "cooked_meat_probe", CookLevel = 0 } });
            KitchenRules.OvenPutAll(y.Captain, range2);
            // This guard makes sure the fight really moved pieces into the containers. Otherwise
            // an equal census afterwards would prove nothing.
            if (Signature(y.Captain) == loadout || range.Waiting.Count <= 1 || range.Fuel <= 3 ||
                mill.Waiting + mill.Working <= 10 || range2.Waiting.Count != 1)
                return Say("    the probe fight put nothing into the containers");

            kit.PutBack(y.Captain);                                    // the captain's containers are back with the bag
            if (Signature(y.Captain) != loadout)
                return Say("    the kit did not stand the bag back:\n      then " + loadout + "\n      now  " +
                           Signature(y.Captain));
            string? once = y.Differs(began, "after the put-back");
            if (once != null) return Say(once);
            // range2 was opened after the kit was taken. The put-back must empty it, because the
            // kit's picture has nothing for it.
            if (range2.Waiting.Count != 0)
                return Say("    a range first opened in the fight still holds a piece");

            // A kit read from a save that did not carry the containers leaves them alone
            SavedFightKit saved = CaptainsKit.Take(y.Captain).ToSaved("probe");
            // These are cleared to stand for a save written before kits carried containers.
            // FromSaved then has nothing to restore them from.
            saved.Ovens = null;
            saved.Mills = null;
            CaptainsKit stored = CaptainsKit.FromSaved(saved);
            KitchenRules.OvenAddWood(y.Captain, range, 2);             // wood put in after that kit
            stored.PutBack(y.Captain);
            // The stored kit was taken with the fuel at 3 and then got 2 more, making 5. A kit
            // that still pictured the oven would put it back to 3, below 5. A kit with null Ovens
            // must leave the 5 alone.
            if (range.Fuel < 5)                                         // kept: a kit with no oven in its picture
                return Say("    a kit with no oven in its picture put the oven back");
            return true;
        });

        w += Check("THE BARREL: a reload takes its ball from the bag up front (Player.TryBeginReload), so a captain who loads the gun in the fight and dies in it has the ball back in the bag from the kit - and it is NOT also in the barrel: a kit that pictured an empty barrel empties it (Player.UnloadMusket); one that pictured a loaded barrel leaves it loaded", () =>
        {
            var y = new Yard(owned: false);

            // A musket in the hand: a reload takes the ball up front
            ItemDefinition gun = y.Items.Find("field_musket")!.Clone();
            y.Captain.Inventory.Place(Inventory.ReserveIndex(4), gun);
            y.Captain.EquipFromInventory(gun);
            if (!ReferenceEquals(y.Captain.Equipment.MainHand, gun))
                return Say("    the musket was not put in the hand to stage the check");
            int balls = y.Captain.Inventory.AmmoCount(AmmoKind.Bullet);
            CaptainsKit kit = CaptainsKit.Take(y.Captain);             // the kit WITH the empty barrel
            if (y.Captain.TryBeginReload() != null)
                return Say("    the gun would not be reloaded to stage the check");
            // Ten seconds of clocks is taken to outlast the reload, so the ball has left the bag
            // before the count is read.
            y.Captain.TickClocks(10f);                                 // the reload runs: the ball leaves the bag
            if (!y.Captain.MusketLoaded || y.Captain.Inventory.AmmoCount(AmmoKind.Bullet) != balls - 1)
                return Say("    the probe fight did not load the gun and take its ball from the bag");

            kit.PutBack(y.Captain);                                    // the empty barrel empties - the ball is ONE
            int inTheBag = y.Captain.Inventory.AmmoCount(AmmoKind.Bullet), inTheGun = y.Captain.MusketLoaded ? 1 : 0;
            // Before the fight there were `balls` in the bag and none in the gun. After the reload
            // there were balls - 1 in the bag and one in the gun. A put-back to the empty-barrel
            // picture must give back `balls` in the bag and none in the gun.
            if (inTheBag + inTheGun != balls || inTheGun != 0)
                return Say($"    after the put-back there are {inTheBag} balls in the bag and {inTheGun} in the gun, " +
                           $"the captain began with {balls} in all");

            // AND A KIT TAKEN WITH THE GUN LOADING LEAVES THE GUN LOADED
            y.Captain.TryBeginReload();
            // This kit is taken after TryBeginReload, with the ball already out of the bag and the
            // reload not yet done. Putting it back must keep the barrel's ball and leave balls - 1
            // in the bag.
            CaptainsKit loaded = CaptainsKit.Take(y.Captain);
            y.Captain.TickClocks(10f);
            loaded.PutBack(y.Captain);
            return y.Captain.MusketLoaded && y.Captain.Inventory.AmmoCount(AmmoKind.Bullet) == balls - 1 ||
                   Say("    a kit taken with the ramrod going took the ball out of the barrel");
        });

        w += Check("A GRAVE is no put-back and no hole: a death outside a scripted fight digs a grave of everything but the hand (Game.StripForTheGrave) and looting it gives each thing back once (Game.PutBackFromTheGrave); a thing the captain had thrown on the ground before stays on it, once, all the while", () =>
        {
            var y = new Yard(owned: false);
            y.Entities.DropFromInventory(y.Captain, y.Iron);
            // The captain moves away from the dropped iron before the grave is dug, so the grave
            // is not dug where the iron lies.
            y.Captain.Position = Yard.Away;                              // somewhere dry to dig it
            List<string> began = y.Census();
            // A death outside a scripted fight: the bag, the worn kit and the coin go into a grave, and the
            // captain keeps what they hold in the hand
            List<GraveItem> strip = Game.StripForTheGrave(y.Captain, out int coins);
            var keeper = new GraveKeeper();
            Grave? grave = keeper.Dig(Yard.Away, 0, strip, coins, 0);
            if (grave == null) return Say("    nothing was buried");
            // Only the wielded sword may stay on the captain after stripping. Everything else
            // belongs to the grave.
            if (y.Captain.CarriedAndWorn(_ => true).Count != 1 || y.Captain.Wielded == null)  // the sword in the hand, and no more
                return Say("    the captain keeps more than the hand's");
            if (grave.Items.Count < 3 || grave.Coins <= 0)
                return Say($"    the grave holds {grave.Items.Count} things and {grave.Coins} coins");
            if (y.Entities.Drops.Count(d => ReferenceEquals(d.Item, y.Iron)) != 1)
                return Say("    the death took the iron off the ground, or doubled it");
            y.Tick(1f);
            Game.PutBackFromTheGrave(y.Captain, grave);                   // found: each thing back once, the coin back
            keeper.Remove(grave);
            y.Tick(0.5f);
            y.WalkOntoWhatLies();
            // Differs is called a second time only to produce the message. When the census matched
            // but the grave was not removed, the grave message is printed instead.
            return y.Differs(began, "after looting the grave") == null && keeper.All.Count == 0 ||
                   Say(y.Differs(began, "after looting the grave") ?? "    the grave was not removed");
        });

        w += Check("A FULL BAG NEVER DUPLICATES - there is one door in (Player.GiveOrDrop) and nothing drops what it has also given: no caller in the tree, the server's included, asks the bag (TryAdd, GiveToPlayer, Give) and on a no drops the thing itself; the oven's TAKE WOOD, which puts the rest back on the fire, is the one deliberate exception and does not drop", () =>
        {
            // This pattern matches an `if (!….TryAdd(…))` test, or GiveToPlayer, GiveOrDrop or
            // Give, whose body at once calls a drop method. That is the give-then-drop-yourself
            // shape. Singleline lets the argument list span lines, but the argument list may not
            // contain ';', '{' or '}'.
            const string Door = @"if\s*\(\s*!\s*[\w\.]*(TryAdd|GiveToPlayer|GiveOrDrop|Give)\([^;{}]*\)\s*\)\s*\{?\s*[\w\.]*(DropLoose|DropLooseFor|DropAt|DropFromInventory)\(";
            var door = new Regex(Door, RegexOptions.Singleline);
            // every caller in the tree that asks the bag and drops the thing itself is named
            var callers = new List<string>();
            // The scan starts at the parent of the Belnozo source root. It therefore walks
            // every project under src, the server's included, and not only this one.
            foreach (string file in Directory.EnumerateFiles(Directory.GetParent(root)!.FullName, "*.cs", SearchOption.AllDirectories))
            {
                // Self-test files contain the pattern as text and must not count against
                // themselves. Generated files under obj are skipped as well.
                if (file.Contains("SelfTest", StringComparison.Ordinal) || file.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)) continue;
                string source = File.ReadAllText(file);
                if (door.IsMatch(source)) callers.Add(Path.GetFileName(file));
            }
            return callers.Count == 0 || Say("    a caller gives and drops for itself: " + string.Join(", ", callers) + " - the door already drops what the bag will not take");
        });

        w += Check("ABANDON CURRENT QUEST in single-player clears the fight's loot and NOT what the captain put down themselves (the bag they emptied onto the floor of their house stays where they left it): ClearLocalDrops leaves a put-down alone; what the FIGHT made them put down is the kit's to take back, and is", () =>
        {
            var y = new Yard(owned: false);
            ItemDefinition home = ProbeThing(703);
            y.Captain.Inventory.TryAdd(home);
            y.Entities.DropFromInventory(y.Captain, home);               // put down at home
            // The captain puts down one thing and the other is dropped at a position with no
            // player given. Exactly one drop, the captain's own, must survive ClearLocalDrops.
            y.Entities.DropAt(ProbeThing(704), System.Numerics.Vector3.Zero);   // the fight's loose thing
            y.Entities.ClearLocalDrops();
            return y.Entities.Drops.Count(d => ReferenceEquals(d.Item, home)) == 1 && y.Entities.Drops.Count == 1 ||
                   Say($"    the abandon's sweep of the fight's loot left {y.Entities.Drops.Count} things: " +
                       $"the captain's own put-down {(y.Entities.Drops.Any(d => ReferenceEquals(d.Item, home)) ? "stands" : "was cleared")}");
        });

        w += Check("EVERY WAY A KIT IS PUT BACK RECALLS: the captain's kit (CaptainsKit.PutBack - the ambush, the raid, PAYBACK, a world boss's fight, the last free moment, an abandon, a member of a quest party on the server) and the world boss's lent-kit swap (WorldBossKit.PutBack) recall what the captain put down since the kit was taken; the things put down are numbered and carry who put them down (DropFromInventory, DropLoose, DropLooseFor, ThrowSpear); every manager that ticks sweeps before it ticks; the save writes the ground without a fight's put-downs; and NO OTHER SNAPSHOT OF A BAG exists to forget to recall", () =>
        {
            string kitsSource = Snapshot(new[] { "Core", "Intro", "CaptainsKit.cs" });
            string bossKitSource = Snapshot(new[] { "Core", "WorldBoss", "WorldBossKit.cs" });
            string manager = Snapshot(new[] { "Entities", "EntityManager.cs" });
            string managerParty = Snapshot(new[] { "Entities", "EntityManagerParty.cs" });
            string managerHosted = Snapshot(new[] { "Entities", "EntityManagerHosted.cs" });
            string managerLoot = Snapshot(new[] { "Entities", "EntityManagerOwnedLoot.cs" });
            string freePoint = Snapshot(new[] { "Core", "GameFreePoint.cs" });
            string game = Snapshot(new[] { "Core", "Game.cs" });

            // CaptainsKit.PutBack recalls what was put down since the kit was taken BEFORE it hands the kit back,
            // and every kit is marked as it is made
            int putBack = kitsSource.IndexOf("public void PutBack(Player player, bool keepExperience = false)", StringComparison.Ordinal);
            int recall = kitsSource.IndexOf("player.RecallPutDown(Mark);", StringComparison.Ordinal);
            int handBack = kitsSource.IndexOf("player.RelinquishItem(now);", StringComparison.Ordinal);
            if (putBack < 0 || recall < putBack || handBack < recall)
                return Say("    CaptainsKit.PutBack does not recall what the captain put down since the kit was taken before it puts the kit back");
            int recallOnly = bossKitSource.IndexOf("public static void PutBack(Player player, KitSnapshot kit)", StringComparison.Ordinal);   // the world boss's LENT-kit swap
                                                                                                                                           // recalls WITHOUT taking coin
            if (recallOnly < 0 || bossKitSource.IndexOf("player.RecallPutDown(kit.Mark, withCoin: false);", recallOnly, StringComparison.Ordinal) < recallOnly)
                return Say("    WorldBossKit.PutBack does not recall what the player put down since the kit was taken");
            if (!kitsSource.Contains("public long Mark { get; init; } = PutDown.Latest;", StringComparison.Ordinal) ||
                !bossKitSource.Contains("public long Mark { get; init; } = PutDown.Latest;", StringComparison.Ordinal))
                return Say("    a kit is not marked as it is made");

            // THE WAYS THINGS ARE PUT DOWN are numbered and say who put them down
            if (!Pins(manager,
                  ("public readonly long Serial = Core.PutDown.Issue();", "a thing put down is not numbered as it is made"),
                  ("PutDownBy = player,\n        });\n    }", "DropFromInventory does not say who put the thing down"),
                  ("PutDownBy = player,   // (a full bag's spill, coin out of the purse", "DropLoose (a full bag's spill, coin out of the purse) does not say who put the thing down"),
                  ("                Owner = player,\n                NetId = AssignNetIds ? ++_lastSpearNetId : 0,", "a thrown spear does not belong to its thrower")) ||
                !Pins(managerLoot, ("Owner = owner, PutDownBy = owner });", "DropLooseFor (the server's spill and coin pile) does not say who put the thing down")))
                return false;

            // AND EVERY MANAGER THAT TICKS SWEEPS BEFORE IT TICKS, AND THE READERS SWEEP BEFORE THEY ANSWER
            if (!Pins(manager,
                  ("public IReadOnlyList<DroppedItem> Drops { get { SweepPutDown(); return _drops; } }", "the Drops reader does not sweep"),
                  ("public IReadOnlyList<ThrownSpear> Spears { get { SweepPutDown(); return _spears; } }", "the Spears reader does not sweep"),
                  ("SweepPutDown();   // what a put-back has taken back is gone before anything is struck with, picked up or shown (EntityManagerPutDown.cs)\n        TickTexts(dt);", "the single-player Update does not sweep first")) ||
                !Pins(managerParty, ("SweepPutDown();   // what a put-back has taken back is gone before anything is struck with, picked up or shown (EntityManagerPutDown.cs)\n        TickTexts(dt);", "a party's UpdateMany does not sweep first")) ||
                !Pins(managerHosted, ("SweepPutDown();   // a member's spear thrown in the scene and taken back by a put-back flies no more (EntityManagerPutDown.cs)", "a hosted scene's TickHosted does not sweep first")))
                return false;

            // AND THE SAVE WRITES THE GROUND WITHOUT A FIGHT'S PUT-DOWNS, under the fight point's mark
            if (!Pins(game,
                  ("long? fightMark = FightMarkForSave();", "a save does not ask whether it is taken in a fight"),
                  ("_entities.DropsToSave(_player, fightMark).Select(d => (d.Item, d.Position)), _entities.SpearsToSave(_player, fightMark),", "a save writes the ground whole through a fight")) ||
                !Pins(freePoint, ("private long? FightMarkForSave()\n        => !Online && _free.Frozen is { } point && FightPoints.Applies(point, _quests) ? point.Kit?.Mark : null;",
                                  "the save's mark is not the capture of the fight point's")))
                return false;

            // ... AND NO OTHER SNAPSHOT OF A BAG EXISTS to forget to recall: every file that pictures the bag as
            // an ItemDefinition?[] must be one of the known ones
            var pictures = new System.Collections.Generic.SortedSet<string>();
            // In BagShot.cs, a hands array literal counts only when it reads the player or the inventory
            var handBinding = new Regex(@"var\s+hands\s*=\s*new\s+ItemDefinition\?\[\]\s*\{(?<body>[^{}]*)\};");
            // Unlike the door check, this scan covers only the Belnozo source root.
            // Inventory.cs is left out because it owns the bag's own array.
            foreach (string file in Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories))
            {
                if (file.Contains("SelfTest", StringComparison.Ordinal) || Path.GetFileName(file) is "Inventory.cs") continue;
                string picture = File.ReadAllText(file);
                // In BagShot.cs, a `hands` array literal is erased before the search. It is kept
                // only when its body mentions the player or the inventory, so only a literal built
                // from the bag counts as a picture of it.
                if (Path.GetFileName(file) is "BagShot.cs")
                    picture = handBinding.Replace(picture, m => m.Groups["body"].Value.Contains("player", StringComparison.OrdinalIgnoreCase) ||
                                                                 m.Groups["body"].Value.Contains("Inventory", StringComparison.OrdinalIgnoreCase)
                        ? m.Value : "");
                if (picture.Contains("ItemDefinition?[]", StringComparison.Ordinal))
                    pictures.Add(Path.GetFileName(file));
            }
            // The set must equal these three names exactly. A new file holding an
            // ItemDefinition?[] fails the check, and so does one of these losing its array.
            return pictures.SetEquals(new[] { "CaptainsKit.cs", "WorldBossKit.cs", "Storage.cs" }) ||
                   Say("    a picture of the bag (an ItemDefinition?[]) lives in " + string.Join(", ", pictures) +
                       " - a put-back of one must recall what its player put down since (Player.RecallPutDown), and be named here");
        });

        return w;
    }

    /// <summary>A thing a probe's fight puts down and picks up: a sword's blueprint with its own id and name, so
    /// the probes can tell the things apart in a census</summary>
    private static ItemDefinition ProbeThing(int n)
    {
        ItemDefinition item = ItemDefinition.NewWeapon(Archetype.Sword);
        item.Id = "probe_thing_" + n;
        item.Name = "Probe thing " + n;
        return item;
    }

    // The story's quest ids
    private static string[] Story()
        => StoryIds;
    private static SavedQuest Over(string id) => new() { Id = id, Step = -1, Paid = true };

    private static QuestKeeper Keeper(IEnumerable<SavedQuest> saved)
    {
        var keeper = new QuestKeeper();
        keeper.RestoreFrom(saved);
        return keeper;
    }

    /// <summary>A captain's whole loadout as one comparable string - bag cells, worn equipment, purse, level and
    /// experience.</summary>
    private static string Signature(Player player)
    {
        // Only bag cells 0 to 29 are written. An empty cell still takes its place as an empty
        // string, so positions stay aligned between two signatures.
        string bag = string.Join(",", Enumerable.Range(0, 30)
            .Select(i => player.Inventory.At(i) is { } it ? $"{i}:{it.Id}x{it.Count}" : ""));
        string worn = string.Join(",", player.Equipment.Worn
            .OrderBy(w => w.Slot).Select(w => $"{w.Slot}:{w.Item.Id}"));
        // Level and experience are included, so a put-back that changed them also changes the
        // signature.
        return $"{bag}|{worn}|{player.Coins}c|L{player.Level}|{player.Experience}xp";
    }

    /// <summary>Every (needle, what-it-names) pair must be present in the source; the first missing one is
    /// reported.</summary>
    private static bool Pins(string source, params (string, string)[] pins)
    {
        foreach ((string needle, string why) in pins)
            if (!source.Contains(needle, StringComparison.Ordinal)) return Say($"    {why} ({needle})");
        return true;
    }

    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        // When no Belnozo.slnx is found in any parent folder, the path is built from ".". The
        // source checks then look relative to the working directory.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex)
        {
            // An exception in a check is printed and counted as a failure. It does not stop the
            // checks after it.
            Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message);
            ok = false;
        }

        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        // A pass counts 0 and a failure counts 1, so Run returns the number of checks that failed.
        return ok ? 0 : 1;
    }

    // ------------------------------------------------------------------ the yard

    /// <summary>A captain with a sword in hand, a helmet worn, ten lead balls, a stack of five iron, a spear in
    /// the bag's reserve and 40 coin, over an entity manager of their own. An owned yard assigns net ids, spills
    /// money as the server's loose pile and ticks as a party's shared world; otherwise it ticks as
    /// single-player.</summary>
    private sealed class Yard
    {
        public ItemDatabase Items { get; }
        public EntityManager Entities { get; }
        public Player Captain { get; }
        public ItemDefinition Sword { get; }
        public ItemDefinition Helm { get; }
        public ItemDefinition Iron { get; }
        public ItemDefinition Spear { get; }
        public ItemDefinition? Spear2 { get; }

        public Yard(bool owned = false)
        {
            Items = new ItemDatabase(Paths.Items);
            Items.Load();
            // Wild spawns are suppressed, so nothing but the probe's own things appears in Drops,
            // Spears or the census.
            Entities = new EntityManager(new World.VoxelWorld(null!, 4242), Items, 7, null!) { SuppressWildSpawns = true, AssignNetIds = owned };
            Captain = new Player { Position = Home };
            Captain.ToggleUnlockAll();
            Sword = Items.Find("forged_sword_2")!.Clone();
            Captain.Inventory.TryAdd(Sword);
            Captain.EquipDirect(Sword);
            ItemDefinition ball = Items.Find("lead_ball")!.Clone();
            ball.Count = 10;
            Captain.Inventory.TryAdd(ball);
            Helm = Items.Find("forged_helmet")!.Clone();
            Captain.Equipment.Equip(Helm);
            Iron = ItemDefinition.NewMaterial(ForgeMaterial.Iron);
            Iron.Count = 5;
            Captain.Inventory.TryAdd(Iron);
            Spear = ItemDefinition.NewWeapon(Archetype.Spear);
            Spear.Id = "probe_spear";
            Spear.Name = "Probe spear";
            Captain.Inventory.Place(Inventory.ReserveIndex(1), Spear);
            Captain.GiveCoins(40);
            Spear2 = ItemDefinition.NewWeapon(Archetype.Spear);
            Spear2.Id = "probe_spear_2";
            Spear2.Name = "Probe spear 2";
        }

        /// <summary>A yard around a captain restored from a save: a fresh single-player manager, no kit of its
        /// own.</summary>
        public Yard(Player restored)
        {
            Items = new ItemDatabase(Paths.Items);
            Items.Load();
            Entities = new EntityManager(new World.VoxelWorld(null!, 4242), Items, 7, null!) { SuppressWildSpawns = true };
            Captain = restored;
            // A restored yard has no Spear2, so probes that need it use the owned/unowned
            // constructor.
            Spear2 = null;
        }

        /// <summary>The fight: the sword and the iron dropped, 30 coin poured out of the purse, then the captain
        /// moved away, the spear taken in hand and thrown, and nine seconds ticked</summary>
        public void Fight()
        {
            Entities.DropFromInventory(Captain, Sword);
            Entities.DropFromInventory(Captain, Iron);
            ItemDefinition purse = Coins.Mint();
            purse.Count = 30;
            Captain.TrySpend(30);
            // An owned yard spills coin through DropLooseFor, the server's path. Otherwise it uses
            // DropLoose, so both coin paths meet the recall.
            if (Entities.AssignNetIds) Entities.DropLooseFor(Captain, purse);
            else Entities.DropLoose(Captain, purse);
            // The captain moves away before the throw, so the nine seconds of ticks do not pick
            // the drops back up at Home.
            Captain.Position = Away;
            Captain.EquipFromInventory(Spear);
            Entities.ThrowSpear(Captain, Captain.Position, Vector3.UnitX);
            Tick(9f);
        }

        public void Tick(float seconds)
        {
            // The frame count is truncated by the int cast, so any fraction of a frame is dropped.
            // Tick(0.5f) gives roughly thirty frames, and a duration shorter than one frame gives
            // none. Every tick the probes take goes through this loop, so changing Frame changes
            // how far every probe runs.
            for (int i = 0; i < (int)(seconds / Frame); i++)
                if (Entities.AssignNetIds) Entities.UpdateMany(Frame, [Captain]);
                else Entities.Update(Frame, Captain);
        }

        /// <summary>Stands the captain on every drop for half a second and pulls out every planted spear in reach,
        /// then puts the captain back where they stood</summary>
        public void WalkOntoWhatLies()
        {
            System.Numerics.Vector3 standing = Captain.Position;
            // Four seconds are ticked first so that drops still moving have settled. The positions
            // read below are where the things lie.
            Tick(4f);                                                          // the arcs have landed
            // ToList copies the list because picking a thing up changes it during the walk.
            foreach (DroppedItem d in Entities.Drops.ToList())
            {
                Captain.Position = d.Position;
                Tick(0.5f);
            }
            foreach (ThrownSpear s in Entities.Spears.Where(s => s.Stuck).ToList())
            {
                Captain.Position = s.Position;
                ThrownSpear? reach = Entities.OwnSpearInReach(Captain);
                if (reach != null) Entities.RetrieveSpear(Captain, reach);
            }
            // The captain is put back where they stood, so a later check sees the position it
            // left.
            Captain.Position = standing;
        }

        /// <summary>Everything in the yard counted by id: what the captain carries and wears, what lies on the
        /// ground (coin piles as coin, each spear once), the purse, and what sits in the captain's own ovens and
        /// mills</summary>
        public List<string> Census()
        {
            var total = new SortedDictionary<string, int>(StringComparer.Ordinal);
            void Add(string id, int n) => total[id] = total.GetValueOrDefault(id) + n;
            foreach (ItemDefinition item in Captain.CarriedAndWorn(_ => true))
                Add(item.Id, Math.Max(1, item.Count));
            foreach (DroppedItem drop in Entities.Drops)
                Add(Coins.Is(drop.Item.Id) ? "coin" : drop.Item.Id, Math.Max(1, drop.Item.Count));
            foreach (ThrownSpear spear in Entities.Spears)
                Add(spear.Item.Id, 1);
            // The purse is always added, even when it is 0, so the "coin" key is present before
            // and after.
            Add("coin", Captain.Coins);
            foreach (Oven oven in Captain.Ovens.Values)
            {
                // Raw pieces waiting, one being cooked and cooked ones on the tray are all
                // counted. Meat moved from the bag into an oven keeps the same total.
                foreach (OvenUnit unit in oven.Waiting) Add(unit.RawId, 1);   // raw meat on the fire: the captain's
                if (oven.OnTheFire is { } cooking) Add(cooking.RawId, 1);
                foreach (string id in oven.Tray) Add(id, 1);                  // cooked meat on the tray: theirs too
                // Only whole units of fuel are counted. The wood id and the flax id below share
                // keys with the bag's materials, so moving them into a container is neutral.
                if (oven.FuelWhole > 0) Add(ItemDefinition.MaterialId(ForgeMaterial.Wood), oven.FuelWhole);
            }
            foreach (Mill mill in Captain.Mills.Values)
            {
                if (mill.Waiting + mill.Working > 0) Add(ItemDefinition.MaterialId(ForgeMaterial.Flax), mill.Waiting + mill.Working);
                if (mill.Tray > 0) Add(ItemDefinition.MaterialId(ForgeMaterial.LinenCream), mill.Tray);
            }
            // The dictionary is sorted ordinally, so two censuses of the same yard list their
            // entries in the same order. That lets SequenceEqual compare them.
            return total.Select(t => $"{t.Key}x{t.Value}").ToList();
        }

        /// <summary>null when the census is unchanged (the same count of every id, coin included), else the printout</summary>
        public string? Differs(List<string> census, string when)
        {
            List<string> later = Census();
            // Any change in any count fails the check, losses as well as doubles.
            return later.SequenceEqual(census) ? null
                : $"    {when}, the world holds a different count of what the captain began with " +
                  "(that is the hole: a thing put down came back from the kit and is still where it was put):\n" +
                  "      began " + string.Join(" ", census) + "\n      now   " + string.Join(" ", later);
        }

        public static readonly System.Numerics.Vector3 Home = new(0, 120, 0);
        public static readonly System.Numerics.Vector3 Away = new(500, 120, 500);
    }
}
