using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Belnozo.Core;

public static partial class OnlineStorySelfTest
{
    private static int ReviewChecks()
    {
        // without the places each character is its own, the mill the story sends
        // you to is somewhere else for everyone, and a place the server changed -
        // or one it never had - shows the player the world as it was for them
        int fails = 0;

        fails += Check("places: the world's record of the story's places (beach, farm, town, mills) reads back what was written, to the number - a record written before the new mill was retired still reads (and the sites a save keeps leave the retired mill out) - and a hostile or broken one (short arrays, no landing, an enormous text, a name a mile long, more mills than a world has) is no record at all", () =>
        {
            var beach = new Belnozo.Core.Intro.LandfallSite(
                new Vector3(1, 2, 3), new Vector3(4, 5, 6), new Vector3(0, 0, 1),
                new Vector3(7, 8, 9), new Vector3(10, 11, 12), true, 2);

            var world = new Belnozo.Core.Intro.StoryWorldRecord
            {
                Landing = Belnozo.Core.Intro.LandingRecord.Of(beach),
                Farm = new SavedStorySite
                {
                    Poi = "story_farmstead", X = 359, Z = 209, Turn = 2, RestX = 207, RestZ = 502,
                },
                Town = new Belnozo.Core.Intro.SavedStoryTown
                {
                    X = 2800, Z = 1000, Name = "NEW GREYWATCH", SmithX = 3400, SmithZ = 900,
                    SmithName = "FAR OAKS",
                },
                Mills = new()
                {
                    new() { Poi = "story_old_mill", X = 2907, Z = 1124, Turn = 3 },
                    // a record written before the new mill was retired still names it -
                    // read back whole, and left out of the sites a world may act on
                    new() { Poi = "story_mill", X = 3158, Z = 979, Turn = 1 },
                },
            };

            var read = Belnozo.Core.Intro.StoryWorldRecord.FromJson(world.ToJson());
            if (read == null) return Say("    a record did not read back");
            if (read.Landing.ToSite() != beach) return Say("    the beach changed on the way");
            if (read.Farm is { X: 359, Z: 209, Turn: 2, RestX: 207, RestZ: 502 }
                    && read.Town is { Name: "NEW GREYWATCH", X: 2800, Z: 1000, SmithName: "FAR OAKS" }
                    && read.Mills.Count == 2)
            {
                // fine
            }
            else return Say("    a place changed on the way");

            // Sites() is checked for order as well as content: the farm comes first and the old
            // mill second, with the retired "story_mill" entry dropped even though Mills still
            // holds two entries.
            if (read.Sites().Count != 2
                || read.Sites()[0].Poi != "story_farmstead"
                || read.Sites()[1].Poi != "story_old_mill")
                return Say("    the sites a save keeps are not the farm first and the old mill after, the retired new mill left out");

            // Each hostile text must read as null, never a partial record: an empty or non-object
            // text, a landing array of two numbers, a farm with no landing, a town name of 300
            // characters, a text padded past 8192 characters, and five extra mills added to the
            // list.
            string[] hostile =
            {
                "", "null", "{}", "[]", "not json",
                "{\"landing\":{\"landing\":[1,2],\"rest\":[1,2,3],\"seaward\":[1,2,3],\"funnel\":[1,2,3],\"eye\":[1,2,3],\"beach\":true,\"tier\":0}}",
                "{\"landing\":null,\"farm\":{\"poi\":\"x\",\"x\":1,\"z\":1}}",
                world.ToJson().Replace("NEW GREYWATCH", new string('N', 300)), // a name of a mile
                (string?)(new string(' ', 8193) + world.ToJson()),            // more than the bound
                world.ToJson().Replace("\"mills\":[", "\"mills\":[{\"poi\":\"a\"},{\"poi\":\"b\"},{\"poi\":\"c\"},{\"poi\":\"d\"},{\"poi\":\"e\"},") // one mill too many
            };
            foreach (string h in hostile)
                if (Belnozo.Core.Intro.StoryWorldRecord.FromJson(h) != null)
                    return Say($"    a hostile record was read: {(h.Length > 60 ? h[..60] + "..." : h)}");
            return Belnozo.Core.Intro.StoryWorldRecord.FromJson(null) == null || Say("    a null record was read");
        });

        fails += Check("places: the story's places are told in message 237 (inside the story's ids, for a client to read, no other package's), cut at the record's bound; and the quests the server names carry how many reports it has judged and whether the next objective is held back", () =>
        {
            if (!StoryMsg.ForClient((Msg)237)) return Say("    message 237 is not the story's, for a client");
            // 237 must belong to the story alone: if any other package's dispatcher also claimed
            // it, the message could be routed to the wrong reader before the story saw it.
            if (RemoteMobs.Handles((Msg)237) || RemotePois.Handles((Msg)237)
                || CombatMsg.Handles((Msg)237) || RemoteGroup.Handles((Msg)237)
                || ItemMsg.Handles((Msg)237) || RemoteEdits.Handles((Msg)237))
                return Say("    another package's dispatcher claims 237");

            var (told, hearer) = Wire(new StoryWorldTold { Json = "{\"a\":1}" }.Write);
            if (told != 237 || StoryWorldTold.Read(hearer).Json != "{\"a\":1}") return Say("    StoryWorldTold did not read back");
            // a record written beyond the bound is read as NO record - truncating
            // it instead made a different, smaller world for a client to lay
            var (_, angry) = Wire(new StoryWorldTold { Json = new string('x', 8197) }.Write);
            if (StoryWorldTold.Read(angry).Json.Length != 0) return Say("    a text over the bound was read whole");

            var state = new QuestState
            {
                Quests = [new("shipwrecked", 3, false, true), new("back_on_your_feet", -1, true, false)],
                Judged = 65000,
            };
            var (kind, back) = Wire(state.Write);
            var read = QuestState.Read(back);
            // Message 235 carries the quest state. Each entry keeps its step (-1 for a finished
            // quest), its finished flag and its held-back flag, and record equality checks all
            // four.
            return kind == 235 && read.Judged == 65000
                && read.Quests[0] == new QuestStateEntry("shipwrecked", 3, false, true)
                && read.Quests[1] == new QuestStateEntry("back_on_your_feet", -1, true, false)
                || Say("    a quest state lost its count or its held-back flag");
        });

        fails += Check("places: the story's places are laid by one code - the server's world and every client's from the same record - and what it lays is the same: a world made new, and a second world laid from its record, stand the farm, its door, its woodpile, its range, its flax and the old mill (its stretcher and its felt chest) in the same places - ONE mill, and a record from before the new mill was retired lays that same world and is written out without it (and the wreck of the ambush is a long way past the town rule's reach, which is why REPORT THE INCIDENT is no town step)", () =>
        {
            // the same finds a server makes - the record rests on them being so
            var biomes = new BiomeDatabase(Paths.Biomes);
            biomes.Load();
            BiomeRules.Adopt(biomes);
            var rings = new RingDatabase(Paths.Rings);
            rings.Load();
            WorldRings.Adopt(rings);

            var gen = TerrainWithRivers();

            // landed on the landward side - so the town's road is not asked for
            var world = Belnozo.Core.Intro.StoryWorld.LayNew(gen, new Vector2(-0.936f, -0.352f),
                () => throw new InvalidOperationException("the road was asked for on a seed with a shore"));
            if (world.Farm == null || world.Town == null || world.Mills?.Old == null)
                return Say("    the world laid no farm, town or old mill on seed 4242");

            var recorded = world.Record();
            var another = Belnozo.Core.Intro.StoryWorldRecord.FromJson(recorded.ToJson());
            if (another == null) return Say("    the record that was laid does not read");

            // what a server writes is the old mill's sites and not a new one's - the
            // mill the story sent you to is gone: its site is not in the record, and
            // the record no longer names the retired id anywhere
            var milled = recorded.Mills;
            // Exactly one mill entry, the old mill, and the retired id appears nowhere in the JSON
            // text, not just absent from the list, so a stray field cannot carry it back to
            // clients.
            if (milled is not { Count: 1 } || milled[0]?.Poi != "story_old_mill"
                || recorded.ToJson().Contains("story_mill", StringComparison.Ordinal))
                return Say($"    the record laid names {string.Join(", ", recorded.Mills.Select(m => m.Poi))}, not the old mill alone");

            // Relay takes a fresh TerrainWithRivers() rather than the generator already used, so no state
            // left over from LayNew can make the two worlds agree.
            var relaid = Belnozo.Core.Intro.StoryWorld.Relay(TerrainWithRivers(), another);
            if (relaid.Farm == null || relaid.Mills?.Old == null)
                return Say("    the record laid no farm or old mill again");

            string a = DescribeFarm(world.Farm, "flax_stretcher"), b = DescribeFarm(relaid.Farm, "flax_stretcher");
            if (a != b) return Say($"    the farm differs: {a} / {b}");
            if (world.Town.Name != relaid.Town.Name || world.Town.X != relaid.Town.X)
                return Say("    the town differs");
            if (world.Mills.Old.MillPiece("flax_stretcher_small") is null)
                return Say("    the old mill the world laid has no stretcher");
            a = DescribeFarm(world.Mills.Old, "flax_stretcher_small"); b = DescribeFarm(relaid.Mills.Old, "flax_stretcher_small");
            if (a != b) return Say("    the old mill differs");
            // the felt chest must stand where the model the client opens has it, or
            // asking the server to take a handful opens a chest that is not there
            var ca = world.Mills.FeltChest?.Item3;
            var cb = relaid.Mills.FeltChest?.Item3;
            if (ca == null || ca != cb)
                return Say("    the felt chest differs");

            // Writing the relaid world must give back the same JSON text, so a record survives any
            // number of read-lay-write rounds unchanged.
            if (relaid.Record().ToJson() != recorded.ToJson())
                return Say("    the record laid again is not the record");

            // and a record that NAMES the retired site - one writ before the switch -
            // does not bring the new mill back: the world unpacks on its own mills
            var stale = Belnozo.Core.Intro.StoryWorldRecord.FromJson(recorded.ToJson())!;
            // The stale mill is set 150 and 90 blocks off the old mill, so if it were used, the
            // old mill's stretcher would land in a different place and the comparison below would
            // fail.
            stale.Mills!.Add(new SavedStorySite
            {
                Poi = "story_mill", X = another.Mills![0]!.X + 150, Z = another.Mills[0]!.Z + 90, Turn = 1,
            });
            var inheriting = Belnozo.Core.Intro.StoryWorld.Relay(TerrainWithRivers(), stale);
            if (inheriting.Mills?.Old is not { } oldMill
                || DescribeFarm(oldMill, "flax_stretcher_small") != DescribeFarm(world.Mills.Old, "flax_stretcher_small"))
                return Say("    a record that names the retired new mill lays the old mill elsewhere");
            // The stale record written out again must match the clean one exactly, so the retired
            // id never comes back after a round trip.
            if (inheriting.Record().ToJson() != recorded.ToJson()
                || inheriting.Record().ToJson().Contains("story_mill", StringComparison.Ordinal))
                return Say("    a record that names the retired new mill is written out with it again");
            if (stale.Sites().Any(s => s.Poi == "story_mill"))
                return Say("    the sites a character record keeps still name the retired new mill");

            // SURVIVE THE AMBUSH happens at the wreck, a kilometre from the town - the
            // town's rule must not be what decides that, so the distance is printed
            var raider = Game.VillageRoad(gen, world.Farm);
            // VillageRoad may find no road for this farm (default), and then there is no wreck to
            // measure.
            if (raider != default)
            {
                var at = Game.ShotPlace(raider.Value.Item1);
                float fromTown = Vector2.Distance(
                    new Vector2(at.X, at.Z), new Vector2(world.Town.X, world.Town.Z)) * 0.5f;
                Console.WriteLine($"    (the ambush's wreck is {fromTown:F0} m from {world.Town.Name}'s middle; the town rule reaches {420f:F0} m)");
            }
            return true;
        });

        fails += Check("places: a step is done at the place that goes with it - Wren's farm for the walk's end, the wood, the range, the linen, the big bed and the wagon; the old mill for the visit; the beach and the towns as before; and NOT a town for REPORT THE INCIDENT (ticked at the wreck, a kilometre from the town), nor the flax or the cloth (counted by what is held)", () =>
        {
            foreach (string id in new[] { "follow_wren", "gather_wood", "cook_the_meat",
                         "bring_wren_the_linen", "sleep_in_the_big_bed", "board_the_wagon" })
                if (StoryRules.PlaceOf(id) != StoryPlace.Farm) return Say($"    {id} is not a farm step");
            if (StoryRules.PlaceOf("visit_the_old_mill") != StoryPlace.OldMill)
                return Say("    the old mill's visit is not at the old mill");
            foreach (string id in new[] { "report_the_incident", "harvest_the_old_mills_flax",
                         "gather_linen_and_wool", "harvest_flax", "mill_the_flax",
                         "survive_the_ambush", "fly_back_to_the_mayor" })
                if (StoryRules.PlaceOf(id) != StoryPlace.None) return Say($"    {id} is tied to a place it is not done at");
            foreach (string id in new[] { "loot_the_chest", "kill_the_pack", "defeat_the_skeleton",
                         "eat_something", "pair_the_shield" })
                if (StoryRules.PlaceOf(id) != StoryPlace.Beach) return Say($"    {id} is not a beach step");
            foreach (string id in new[] { "see_the_armorer", "bring_the_armorer_the_cloth",
                         "survive_the_raid", "learn_to_wear_leather", "find_a_weaponsmith",
                         "learn_to_wield_stone", "tell_the_mayor" })
                if (StoryRules.PlaceOf(id) != StoryPlace.Town) return Say($"    {id} is not a town step");

            // a step asked away from its place is refused, and the quest stays where it was
            var l = new StoryLedger(0) { MinScale = 0 };
            // The four flags of FixedWorld decide which places the world answers as present; the
            // beach world lacks the farm and the farm world has it.
            var beach = new FixedWorld(true, false, false, true);
            var atFarm = new FixedWorld(false, false, true, true);
            l.Start("shipwrecked", false, 1, Vector3.Zero, beach);
            int walk = Quests.Shipwrecked.Objectives.ToList().FindIndex(o => o.Id == "follow_wren");
            // Every objective before follow_wren is taken on the beach so the quest stands on that
            // step when it is asked from the wrong place.
            for (int i = 0; i < walk; i++)
                l.Step("shipwrecked", Quests.Shipwrecked.Objectives[i].Id, i, false, 2 + i, Vector3.Zero, beach);
            if (l.Step("shipwrecked", "follow_wren", walk, false, 10, Vector3.Zero, beach) != StoryVerdict.WrongPlace)
                return Say("    FOLLOW WREN was taken from the beach");
            // A WrongPlace verdict must leave the keeper's step where it was, or a refused step
            // would still move the quest.
            if (l.Keeper.Step != walk) return Say("    a step refused moved the quest");
            if (l.Step("shipwrecked", "follow_wren", walk, false, 11, Vector3.Zero, atFarm) != StoryVerdict.Accepted)
                return Say("    FOLLOW WREN was refused at the farm");

            // and with no world to say where things are, a step is not held to its place
            if (l.Step("shipwrecked", "gather_wood", walk + 1, false, 12, Vector3.Zero, null)
                != StoryVerdict.Accepted)
                return Say("    a world the ledger knows nothing of asked a place");
            return StoryRules.At(StoryPlace.Farm, Vector3.Zero, null) || Say("    a world with no places known refused a farm step");
        });

        fails += Check("resync: the game's quests are compared with the server's only when the server has judged every report the game sent - never with a report in flight, one waiting for the world, or one that settled a moment ago - and when they differ the server's are taken, once", () =>
        {
            using var rig = new Rig();
            var ledger = new StoryLedger(0) { MinScale = 0 };
            ledger.Start("shipwrecked", false, 1, Vector3.Zero, null);
            ledger.Step("shipwrecked", "loot_the_chest", 0, true, 2, Vector3.Zero, null);
            rig.Keeper.Start(Quests.Shipwrecked, false);
            rig.Keeper.Complete("loot_the_chest", true);
            rig.Keeper.Give();
            rig.Keeper.Complete("kill_the_pack", true);
            // the game's reports are still out, so there is no word to measure
            // the difference against
            int sent = rig.Sent.Count;
            // While the game's reports are still unjudged there is nothing to measure the
            // difference against, so Diverged must give null even though the quests differ.
            if (rig.Client.Diverged(StateOf(1, ledger), sent, 1) != null)
                return Say("    the game was put back with its reports still in flight");
            // and quests two steps and one apart do not agree
            if (StoryClient.Agrees(rig.Keeper, StateOf(1, ledger)))
                return Say("    quests two steps and one apart agree");
            // Once Judged equals the number sent, the server's state is returned and Resyncs goes
            // up by one.
            if (rig.Client.Diverged(StateOf((ushort)sent, ledger), sent, 1) is not { } theirs)
                return Say("    the game kept quests the server does not hold");
            if (rig.Client.Resyncs != 1) return Say("    the roll back was not counted");
            rig.Keeper.RestoreFrom(StoryClient.SavedOf(theirs, rig.Keeper));
            if (!StoryClient.Agrees(rig.Keeper, theirs) || rig.Keeper.Step != 1 || !rig.Keeper.Waiting)
                return Say($"    the keeper did not go back to the server's step ({rig.Keeper.Step}, waiting {rig.Keeper.Waiting})");
            // After taking the server's quests, the same server state must not cause a second roll
            // back.
            if (rig.Client.Diverged(StateOf((ushort)sent, ledger), sent, 1) != null)
                return Say("    the game was put back twice for one difference");

            // a report waiting to be sent leaves its number behind the server's -
            // the count does not close on it, and the comparison holds off
            rig.Keeper.Give();
            // With InPlay false the completion is queued in Waiting and not sent. The sent count
            // stays behind, so the comparison is held off even after 10 seconds.
            rig.InPlay = false;
            rig.Keeper.Complete("kill_the_pack", true);
            rig.InPlay = true;
            if (rig.Client.Waiting.Count == 0) return Say("    (the check wanted a report waiting)");
            return rig.Client.Diverged(StateOf((ushort)sent, ledger), sent, 10) == null
                || Say("    quests were compared with a report waiting to be sent");
        });

        fails += Check("resync: a report the server never judged (it drops a flood unanswered) holds the comparison off for StaleSeconds and not for ever - then the server's quests are taken, and the count is measured from there; the roll backs are spaced and few", () =>
        {
            using var rig = new Rig();
            // the server has judged three of the five reports the game sent, and the
            // quest stands a step behind: the others were dropped unanswered
            var server = new QuestState
                { Quests = [new("shipwrecked", 2, false, false)], Judged = 3 };
            rig.Keeper.Start(Quests.Shipwrecked, false);
            // the comparison is held off until the stale time has passed
            if (rig.Client.Diverged(server, 5, 290) != null)
                return Say("    compared before the stale time");
            // A further 20 seconds (310 in all) passes the stale time, and the server's quests are
            // taken even with reports unjudged.
            if (rig.Client.Diverged(server, 5, 20) == null)
                return Say("    a report that was never judged held the comparison for ever");
            rig.Keeper.RestoreFrom(StoryClient.SavedOf(server, rig.Keeper));

            // the count is measured from the roll back
            var follows = new QuestState { Quests = [new("shipwrecked", 3, false, false)], Judged = 4 };
            // After the roll back, the count starts from 5 sent and 3 judged. With 6 sent and 4
            // judged, the gap is the same as at the roll back, so the states are compared, and
            // after 10 seconds they differ.
            if (rig.Client.Diverged(follows, 6, 10) == null)
                return Say("    the count was not measured from where the report was given up");
            // Only 1 second later a second roll back must not happen: roll backs are spaced apart
            // by time.
            if (rig.Client.Diverged(follows, 6, 1) != null)
                return Say("    two roll backs inside the gap");

            // the bound: roll backs stop at the cap however often the game and the
            // server disagree
            int kept = 0;
            // An empty restore each round keeps the game and server apart for all 100 rounds, so
            // only the cap (at most 20) and the spacing limit how many roll backs are made.
            for (int i = 0; i < 100; i++)
            {
                rig.Keeper.RestoreFrom([]);
                if (rig.Client.Diverged(follows, 6, 6) != null) kept++;
            }
            return rig.Client.Resyncs <= 20 && kept < 100
                   || Say($"    {rig.Client.Resyncs} roll backs in one session");
        });

        fails += Check("resync: the quests agree when the same quest is on at the same step and the same quests are over - not when a quest is over that the server has on, one is on that is not, or a step is missing - and the server's record, taken back, keeps a counted objective's progress where it is the same one", () =>
        {
            var keeper = new QuestKeeper();
            var none = new QuestState { Quests = [] };
            if (!StoryClient.Agrees(keeper, none)) return Say("    no quests and none named disagree");
            keeper.Start(Quests.Shipwrecked, false);
            if (StoryClient.Agrees(keeper, none)) return Say("    a quest on that the server has not");

            if (!StoryClient.Agrees(keeper, new QuestState
                { Quests = [new("shipwrecked", 0, false, false)] }))
                return Say("    the same quest at the same step disagreed");
            if (StoryClient.Agrees(keeper, new QuestState
                { Quests = [new("shipwrecked", 1, false, false)] }))
                return Say("    a step apart agreed");
            if (StoryClient.Agrees(keeper, new QuestState
                { Quests = [new("back_on_your_feet", 0, false, false)] }))
                return Say("    another quest on agreed");
            // The server finishing back_on_your_feet while the game has not must count as a
            // difference, even though shipwrecked matches.
            if (StoryClient.Agrees(keeper, new QuestState
                { Quests = [new("shipwrecked", 0, false, false), new("back_on_your_feet", -1, true, false)] }))
                return Say("    a quest over that the game has not finished agreed");

            // and the record taken back for a counted objective carries its count
            keeper.Complete("loot_the_chest", true);
            keeper.Give();
            keeper.Advance("kill_the_pack", false);
            keeper.Advance("kill_the_pack", false);
            // The server's step 1 is kill_the_pack, the objective the keeper has advanced twice,
            // so its progress of 2 is kept. At step 0 the objective is another one, so its
            // progress is 0.
            var at = StoryClient.SavedOf(
                new QuestState { Quests = [new("shipwrecked", 1, false, false)] }, keeper);
            var held = StoryClient.SavedOf(
                new QuestState { Quests = [new("shipwrecked", 0, false, true)] }, keeper);
            return at[0].Progress == 2 && held[0].Progress == 0 && held[0].Waiting && at[0].Step == 1
                || Say($"    progress {at[0].Progress}/{held[0].Progress}");
        });

        fails += Check("continue: a record taken at ANY step of ANY quest of the story and of the side quest - the next objective held back or not - restores to that very step with the same objective held, and goes on to the quest's end, paid once; and a quest the story has not reached cannot be begun from a record that lacks the ones before it", () =>
        {
            var world = new FixedWorld(true, true, true, true);
            int cases = 0;
            foreach (var q in Quests.All.Concat(Quests.Side))
            {
                // step runs up to Objectives.Count inclusive: that last value is the state after
                // the final objective, when only the give remains.
                for (int step = 0; step <= q.Objectives.Count; step++)
                {
                    // the step ON the last objective, and AFTER it (the give is what
                    // the server is waiting on before the quest is over)
                    for (int held = 0; held <= 1; held++)
                    {
                        // After the last objective there is no next objective to hold back, so
                        // held == 1 is skipped for that step.
                        if (held == 1 && step == q.Objectives.Count) continue;
                        // the side quest comes after the quest it is taken with
                        var a = q.Side ? LedgerUpTo(Quests.LeatherAndStone, world) : LedgerUpTo(q, world);
                        double at = 1000;
                        if (q.Side)
                        {
                            a.Start("leather_and_stone", false, at++, Vector3.Zero, world);
                            for (int i = 0; i < Quests.LeatherAndStone.Objectives.Count; i++)
                                a.Step("leather_and_stone", Quests.LeatherAndStone.Objectives[i].Id,
                                    i, false, at++, Vector3.Zero, world);
                            a.Finish("leather_and_stone", at++, out _);
                            a.Keeper.MarkPaid("leather_and_stone");
                        }
                        if (a.Start(q.Id, held == 1 && step == 0, at++, Vector3.Zero, world) != StoryVerdict.Accepted)
                            return Say($"    {q.Id} did not begin");
                        for (int i = 0; i < step; i++)
                            if (a.Step(q.Id, q.Objectives[i].Id, i, held == 1 && i == step - 1, at++, Vector3.Zero, world) != StoryVerdict.Accepted)
                                return Say($"    {q.Id} step {i} was refused on the way to step {step}");

                        var saved = new List<SavedQuest>();
                        a.CaptureTo(saved);

                        // as a CHARACTER is read (OnlineStory), the client's, back
                        // into a ledger the server runs unchanged
                        var b = new StoryLedger(0) { MinScale = 0 };
                        b.Restore(saved, 5000);
                        if (b.Keeper.Active?.Id != q.Id || b.Keeper.Step != step || b.Keeper.Waiting != (held == 1))
                            return Say($"    {q.Id} at step {step} (held {held}) came back as {b.Keeper.Active?.Id}:{b.Keeper.Step} waiting {b.Keeper.Waiting}");

                        // and like a returning player's, at the server's word in full:
                        // the held objective is given, and the steps taken after the
                        // save land where they must, so the quest goes on
                        at = 6000;
                        if (b.Keeper.Waiting && b.Give(q.Id, at++) != StoryVerdict.Accepted)
                            return Say($"    {q.Id}: the held objective of step {step} could not be given");
                        for (int i = step; i < q.Objectives.Count; i++)
                            if (b.Step(q.Id, q.Objectives[i].Id, i, false, at++, Vector3.Zero, world) != StoryVerdict.Accepted)
                                return Say($"    {q.Id}: step {i} after a sign-in at step {step} (held {held}) was refused");
                        if (b.Finish(q.Id, at++, out var over) != StoryVerdict.Accepted || over == null)
                            return Say($"    {q.Id} could not be finished after a sign-in at step {step}");
                        b.Keeper.MarkPaid(over.Id);
                        // A second Finish must come back as Repeated and nothing may stay unpaid,
                        // so a restored quest is never paid twice.
                        if (b.Unpaid.Any() || !b.Keeper.Finished(q.Id) || b.Finish(q.Id, at++, out _) != StoryVerdict.Repeated)
                            return Say($"    {q.Id} after a sign-in at step {step}: paid twice, or not over");
                        cases++;
                    }
                }
            }

            // and a quest the story has NOT reached cannot be begun from a record
            // that lacks the ones before it (the server's ledger is told what the
            // character's quests say - a quest no quest says is over must not begin)
            var bare = new StoryLedger(0) { MinScale = 0 };
            // More than 40 cases proves the loops really covered the quests; a_full_set_of_gear
            // with no earlier quests over must be NotStartable.
            return bare.Start("a_full_set_of_gear", false, 1, Vector3.Zero, world) == StoryVerdict.NotStartable
                   && cases > 40 || Say($"    {cases} cases, or the third quest began with none before it");
        });

        fails += Check("restored: a keeper put back from a record (a sign-in, the roll back) with an objective held back tells the give when the story gives it - the client is told it was put back (without it the give is never reported, and the server's ledger must release the objective itself)", () =>
        {
            using var rig = new Rig();
            rig.Keeper.RestoreFrom([new SavedQuest { Id = "shipwrecked", Step = 1, Waiting = true }]);
            // Restored() tells the client the keeper was put back. Without it the client does not
            // know of the held objective, and the give would go unreported.
            rig.Client.Restored();
            int before = rig.Sent.Count;
            rig.Keeper.Give();
            if (rig.Sent.Count != before + 1) return Say($"    {rig.Sent.Count - before} reports for the give");
            var r = QuestReport.Read(rig.Reader(rig.Sent.Count - 1));
            return r.Kind == StoryKind.Give && r.Quest == "shipwrecked" && r.Objective == "kill_the_pack"
                   || Say($"    {rig.Sent.Count - before} reports for the give");
        });

        fails += Check("scene refused: a scene the server would not have (too often, too far, the player dead, a quest it has no such scene for) is asked for again three seconds later, three times at most, by the next request's number - an old answer, or a scene that is over, asks nothing - and a new scene begins afresh", () =>
        {
            using var rig = new Rig();
            rig.Keeper.Start(Quests.Shipwrecked, false);
            // Message 230 asks for a scene. The first tick with "pack" sends request 1 and marks
            // the session as in a scene.
            rig.Client.Tick("pack", 0, 0.016f, false);
            if (rig.Ids.Count(i => i == 230) != 1 || !rig.Session.InScene)
                return Say("    the scene was not asked for");
            rig.Client.SceneRefused(1);
            // 2.9 seconds is just under the three-second wait, so nothing may be sent yet; the
            // next 0.2 crosses it.
            rig.Client.Tick("pack", 0, 2.9f, false);
            if (rig.Ids.Count(i => i == 230) != 1) return Say("    asked again before the three seconds");
            rig.Client.Tick("pack", 0, 0.2f, false);
            if (rig.Ids.Count(i => i == 230) != 2
                || SceneEnter.Read(rig.Reader(rig.Sent.FindLastIndex(b => b[0] == 230))) is not { Seq: 2, Scene: "pack" })
                return Say("    the scene was not asked for again as request 2");

            // an ANSWER to the first request is not an answer to the second
            rig.Client.SceneRefused(1);
            rig.Client.Tick("pack", 0, 4, false);
            if (rig.Ids.Count(i => i == 230) != 2) return Say("    an old answer made the scene be asked for again");

            // and it is asked again three times at the most - a scene a server
            // would not have is not asked for for ever
            for (ushort seq = 2; seq <= 5; seq++)
            {
                rig.Client.SceneRefused(seq);
                rig.Client.Tick("pack", 0, 3.1f, false);
            }
            if (rig.Ids.Count(i => i == 230) != 4 || rig.Client.SceneAsksRepeated != 3)
                return Say($"    {rig.Client.SceneAsksRepeated} repeats - three at most");

            // and a new scene begins afresh
            rig.Client.Tick("skeleton", 0, 0.016f, false);
            // The new scene's own request number is refused, so its retry count starts from zero
            // again.
            rig.Client.SceneRefused(rig.Client.Phase!.Seq);
            rig.Client.Tick("skeleton", 0, 3.1f, false);
            return rig.Ids.Count(i => i == 230) == 6
                   || Say("    a new scene was not asked for again");
        });

        fails += Check("goods: the lesson's bite is eaten on the server's bag - one meal off the stack, the one on the bar first (the hand's before the bar's other squares), else any meal in the bag; none left is a bag with none, and nothing breaks; no other step or kind eats", () =>
        {
            var idb = StoryLibrary();
            // The meal is the first cooked food in the wreck chest's contents, the same one the
            // lesson expects.
            var meal = Belnozo.Core.Intro.WreckChest.Contents(idb).First(i => i.Food is { Raw: false });
            // A bare character with so many of that meal in one stack, taken up in the hand.
            Player Boot(int meals)
            {
                var p = new Player();
                p.ClearForLoad();
                var stack = meal.Clone();
                stack.Count = meals;
                p.GiveOrDrop(stack);
                p.TakeUpInHand(stack);
                return p;
            }

            // the step that ate, the give that ate not, the step that ate nothing
            if (StoryGoods.Eats(StoryKind.Give, "eat_something") || StoryGoods.Eats(StoryKind.Step, "kill_the_pack")
                || !StoryGoods.Eats(StoryKind.Step, "eat_something"))
                return Say("    the wrong steps eat");

            // one bite at a time
            var a = Boot(3);
            // Only a Step of eat_something eats. The Give and the kill_the_pack step afterwards
            // must leave the count at 2.
            StoryGoods.Hand(a, StoryKind.Step, "eat_something", idb, null, true);
            if (EdibleCount(a) != 2) return Say($"    {EdibleCount(a)} meals left of three");
            StoryGoods.Hand(a, StoryKind.Give, "eat_something", idb, null, true);
            StoryGoods.Hand(a, StoryKind.Step, "kill_the_pack", idb, null, true);
            if (EdibleCount(a) != 2) return Say("    a step that eats nothing ate");

            // the last bite lets go of the stack, so the bag has none; the next breaks nothing
            var b = Boot(1);
            StoryGoods.Hand(b, StoryKind.Step, "eat_something", idb, null, true);
            if (EdibleCount(b) != 0 || b.Inventory.Items.Any(Belnozo.Core.Intro.MealLesson.Edible))
                return Say("    the last meal was not let go of");
            // A second bite with no meal left must neither throw nor take anything.
            StoryGoods.Hand(b, StoryKind.Step, "eat_something", idb, null, true);

            // an empty bag has no meal to find
            if (StoryGoods.MealIn(new Player()) != null) return Say("    a bare player has a meal");

            // the one on the bar is eaten first, from its own hand - after the
            // hand's, which is tried first and holds none here
            var c = Boot(2);
            var extra = idb.All.First(Belnozo.Core.Intro.MealLesson.Edible).Clone();
            extra.Count = 1;
            // GiveOrDrop puts the extra meal in the pockets, because the hand already holds a meal
            // stack.
            c.GiveOrDrop(extra); // the hand's stack is holding meals, so it goes to the pockets
            for (int i = 0; i < 6; i++)
                if (c.Hotbar[i] != null) c.Hotbar.Stow(i, -1); // we are testing the BAR's meal, not the hand's
            c.Hotbar.Store(2, extra);
            if (!ReferenceEquals(StoryGoods.MealIn(c), extra)) return Say("    the bar's meal was not the lesson's");
            StoryGoods.Hand(c, StoryKind.Step, "eat_something", idb, null, true);
            int barsLeft = c.Inventory.Items.Where(Belnozo.Core.Intro.MealLesson.Edible).Sum(i => i.Count);
            // the meal on the bar was the one that was eaten, not the stack's
            return barsLeft == 2 && !c.Inventory.Items.Contains(extra)
                   || Say("    the bite was not of the meal on the bar");
        });

        fails += Check("poi memory: the keeper's memory of a place's story - the packs cleared, the chief felled, the place held, its people and its clock - is put back as it stood when a scene began, a place the scene made memory of forgets it, and the chests opened stay as they now are (the server's word, not the scene's)", () =>
        {
            // Only the last argument, 3, is set; the four nulls are passed as they stand.
            var keeper = new PoiKeeper(null, null, null, null, 3);
            var camp = new SavedPoi { X = 100, Z = 200, Poi = "camp", OpenedChests = [0], ClearedPacks = [1], Held = false };
            var farm = new SavedPoi { X = 500, Z = 600, Poi = "farm", ClearedPacks = [0, 1], KilledBosses = [0],
                Held = true, Settled = true, HeldSeconds = 90, Rolls = 2, People = [1, 2], Trader = true };
            keeper.RestoreFrom([camp, farm]);

            // The snapshot is taken before the scene changes the place records that RestoreFrom
            // handed over.
            var snapshot = keeper.SnapshotMemory();

            // the scene plays on: the camp is cleared, its chief felled, it is held
            // and peopled, a chest is opened, the farm is besieged - and a place
            // that was remembering nothing is remembered
            camp.ClearedPacks.AddRange([0, 2]);
            camp.KilledBosses.Add(0);
            camp.Held = true;
            camp.Settled = true;
            camp.HeldSeconds = 400;
            camp.People.Add(5);
            camp.OpenedChests.Add(3);
            farm.Besieged = true;
            // The third place exists only after the snapshot, so reverting must empty its memory.
            keeper.RestoreFrom([camp, farm, new SavedPoi { X = 900, Z = 900, Poi = "new", ClearedPacks = [4], Held = true }]);

            keeper.RevertMemory(snapshot);
            var back = new List<SavedPoi>();
            keeper.CaptureTo(back);
            var backCamp = keeper.SnapshotMemory().First(m => m.X == 100);
            var backFarm = keeper.SnapshotMemory().First(m => m.X == 500);
            var backNew = keeper.SnapshotMemory().First(m => m.X == 900);

            // the story of the place is as the scene left it
            if (!backCamp.ClearedPacks.SequenceEqual([1]) || backCamp.KilledBosses.Count != 0
                || backCamp.Held || backCamp.Settled || backCamp.HeldSeconds != 0 || backCamp.People.Count != 0)
                return Say("    the camp's story was not put back");

            // a chest is not the scene's to undo - opening it is not a quest step
            if (!backCamp.OpenedChests.SequenceEqual([0, 3]))
                return Say($"    the opened chests were put back too: {string.Join(",", backCamp.OpenedChests)}");

            if (!backFarm.ClearedPacks.SequenceEqual([0, 1]) || !backFarm.KilledBosses.SequenceEqual([0])
                || !backFarm.Held || !backFarm.Settled || backFarm.HeldSeconds != 90 || backFarm.Rolls != 2
                || !backFarm.People.SequenceEqual([1, 2]) || !backFarm.Trader || backFarm.Besieged)
                return Say("    a held place was not put back as it was");

            // a place the scene made memory of remembers of it no longer
            if (backNew.ClearedPacks.Count != 0 || backNew.Held) return Say("    a place made a memory of in the scene remembers it");

            // and the snapshot was a COPY - reverting must not depend on what
            // has happened since it was taken
            return snapshot.First(m => m.X == 100).ClearedPacks.SequenceEqual([1])
                       || Say("    the snapshot shares the lists it was taken from");
        });

        fails += Check("the beach for a character who comes back: the chest is closed and whole while the loot step is not done, opened and empty once it is (or the quest is over) - at the place the player last saw it, else where the intro would have put it for this world's beach, else none; and SHIPWRECKED is begun for a character the server holds with no quest, only when the chest stands to begin it by", () =>
        {
            var keeper = new QuestKeeper();

            // a new character: no quest, and the loot is not done (there is none to do)
            var lastSaw = new Belnozo.Core.Intro.SavedWreckChest { X = 10, Y = 20, Z = 30, Rotation = 2, Opened = true, Looted = true };
            // A keeper with no quest counts the loot as not done, so the chest is standing and
            // whole.
            if (Belnozo.Core.Intro.OnlineBeach.LootDone(keeper)) return Say("    no quest, and the loot is done");
            // SHIPWRECKED is begun only when there is no quest and a chest exists to begin it by.
            if (!Belnozo.Core.Intro.OnlineBeach.QuestMissing(keeper, true)
                || Belnozo.Core.Intro.OnlineBeach.QuestMissing(keeper, false))
                return Say("    SHIPWRECKED is not begun for a character with none, or is begun with no chest");

            keeper.Start(Quests.Shipwrecked, false);
            if (Belnozo.Core.Intro.OnlineBeach.QuestMissing(keeper, true)) return Say("    SHIPWRECKED is begun over itself");

            // closed and whole while the step is not done - at the place it was left
            var closed = Belnozo.Core.Intro.OnlineBeach.ChestFor(keeper, lastSaw, SomeDoor);
            // While the loot step is open, the last-seen position and rotation are kept but the
            // chest is made closed and full again, even though the record says it was opened and
            // looted.
            if (closed == null || closed.X != 10 || closed.Y != 20 || closed.Z != 30 || closed.Rotation != 2
                || closed.Opened || closed.Looted)
                return Say("    the chest the player had opened is not whole again while the loot step is not done");

            // where the intro would have stood it, for this beach, with no record of it
            var stood = Belnozo.Core.Intro.OnlineBeach.ChestFor(keeper, null, SomeDoor);
            // With no record, FindWreckChest gives the place the intro would use, expected here at
            // 1, 2, 3 with rotation 1.
            if (stood == null || stood.X != 1 || stood.Y != 2 || stood.Z != 3 || stood.Rotation != 1 || stood.Opened || stood.Looted)
                return Say("    the chest was not stood where the intro would have, with no record of it");
            // No record and no spot the intro could use means no chest at all.
            if (Belnozo.Core.Intro.OnlineBeach.ChestFor(keeper, null, () => null) != null) return Say("    a chest was stood with nowhere to put it");

            // the step done - opened, and its loot taken out - wherever it is, this beach or not
            keeper.Complete("loot_the_chest", true);
            var opened = Belnozo.Core.Intro.OnlineBeach.ChestFor(keeper, lastSaw, SomeDoor);
            if (opened == null || !opened.Opened || !opened.Looted) return Say("    the chest is whole after its step was taken");

            // the quest over and paid - still opened, its loot taken out
            keeper.Give();
            foreach (var o in Quests.Shipwrecked.Objectives.Skip(1)) keeper.Complete(o.Id, false);
            keeper.Finish();
            opened = Belnozo.Core.Intro.OnlineBeach.ChestFor(keeper, lastSaw, SomeDoor);
            return opened != null && opened.Opened && opened.Looted && !Belnozo.Core.Intro.OnlineBeach.QuestMissing(keeper, true)
                   || Say("    after the quest the chest is whole, or the quest is begun again");
        });

        fails += Check("the wiring: a returning player's world is laid with the server's places and a standing chest, the server's quests are compared every frame, a scene refused is asked for again, the camp's memory goes and comes back with the phase - each where it must be, online only", () =>
        {
            string session = Source("Core", "GameOnlineSession.cs");
            string story = Source("Core", "GameOnlineStory.cs");
            string shore = Source("Core", "Intro", "GameShore.cs");
            string intro = Source("Core", "Intro", "GameIntro.cs");

            string one = shore;
            // The places must be set on the character before BeginArrival, or the arrival would
            // lay its own search.
            int offer = session.IndexOf("character.StorySites = places.Sites();", StringComparison.Ordinal);
            int created = session.IndexOf("BeginArrival(welcome.Seed, character, savePath: null);", StringComparison.Ordinal);
            if (offer < 0 || created < offer || !session.Contains("character.StoryTown = places.Town;", StringComparison.Ordinal))
                return Say("    the character is not given the world's places before the arrival");

            if (!one.Contains("_story?.Restored();", StringComparison.Ordinal)
                || !story.Contains("Story.Restored();", StringComparison.Ordinal))
                return Say("    a keeper put back from a record is not told to the story client");

            // the save keeps the chest and the ambush - a sign-in in another world
            // could not lay them again
            if (!session.Contains("data.WreckChest = _wreckChest?.Save();", StringComparison.Ordinal)
                || !session.Contains("data.Ambush = _savedAmbush;", StringComparison.Ordinal))
                return Say("    the personal record does not keep the chest and the ambush");

            // the beach for a returning player - the chest put back where it was left,
            // and SHIPWRECKED begun for a player who has none
            int reads = shore.IndexOf("if (Online) _wreckChest = OnlineWreckChest(save);", StringComparison.Ordinal);
            int plants = shore.IndexOf("RestoreStoryRuns(save);", StringComparison.Ordinal);
            if (reads < 0 || plants < reads || !shore.Contains("if (Online) BeginTheBeachQuestIfNone();", StringComparison.Ordinal))
                return Say("    a returning player's beach is not stood in RestoreQuests, online only");

            // the answers are read, the quests compared, then the scene plays
            int reply = story.IndexOf("HearStoryAnswer(session, answer);", StringComparison.Ordinal);
            int compare = story.IndexOf("Story.Diverged(session.ServerQuests, session.QuestReportsSent, dt) is { } theirs) ResyncStory(theirs);", StringComparison.Ordinal);
            int plays = story.IndexOf("switch (Story.Tick(", StringComparison.Ordinal);
            // The frame reads answers first, then compares the quests, then ticks the scene, so a
            // comparison never uses state a same-frame answer would change.
            if (reply < 0 || compare < reply || plays < compare)
                return Say("    the frame does not read the answers, compare the quests, then play the scene");
            if (!story.Contains("Story.SceneRefused(answer.Seq);", StringComparison.Ordinal))
                return Say("    a scene refused is not asked for again");

            // PAYBACK's camp memory with the phase
            int snapshot = story.IndexOf("_sceneCamps = _pois.SnapshotMemory();", StringComparison.Ordinal);
            int arrange = story.IndexOf("private void BeginSceneEdits()", StringComparison.Ordinal);
            int settle = story.IndexOf("private void LeaveStorySceneLocal()", StringComparison.Ordinal);
            int restore = story.IndexOf("_pois.RevertMemory(camps);", StringComparison.Ordinal);
            // The camp snapshot must be taken before the scene's edits begin, and reverted after
            // the local leave starts, so the memory follows the phase.
            if (snapshot < arrange || arrange < 0 || restore < settle || settle < 0)
                return Say("    PAYBACK's camp memory is not taken with the phase and put back as it ends");

            // the server judges the last reports before it writes the character, both
            // when a player leaves and when it shuts down (GameHost)
            string host = File.ReadAllText(Path.Combine(SourceRoot(),
                "..", "Belnozo.Server", "GameHost.cs")).Replace("\r\n", "\n");
            int leaving = host.IndexOf("private void Remove(Session s, bool save)", StringComparison.Ordinal);
            int stopping = host.IndexOf("private void Shutdown()", StringComparison.Ordinal);
            int judged = host.IndexOf("Story.BeforeLeaving(s);", leaving, StringComparison.Ordinal);
            // Each search for Save(s) starts at the method found, so the check holds for the same
            // method's body; the judging must come before the write.
            if (leaving < 0 || stopping < 0 || judged < 0 || judged > host.IndexOf("Save(s);", leaving, StringComparison.Ordinal))
                return Say("    a player who leaves has the last reports judged AFTER the character is written, or not at all");
            int shut = host.IndexOf("Story.BeforeLeaving(s);", stopping, StringComparison.Ordinal);
            if (shut < 0 || shut > host.IndexOf("Save(s);", stopping, StringComparison.Ordinal))
                return Say("    a server that restarts does not judge the last reports before it writes its characters");

            // the intro's server world: a returning player's world is laid with the
            // server's record before the intro's own search
            int hand = intro.IndexOf("session.Given = _online?.StoryWorld;", StringComparison.Ordinal);
            int tests = intro.IndexOf("if (s.Given is { Landing: { } landing } given && landing.IsSound())", StringComparison.Ordinal);
            int lays = intro.IndexOf("StoryFarmstead.LandAndLay(world.Generator, moonward", StringComparison.Ordinal);
            // The server record's landing is tested before the farmstead's own land-and-lay
            // search, so a returning player gets the server's places.
            return hand > 0 && tests > 0 && lays > tests
                   || Say("    the online intro does not lay the server's places before its own search");
        });

        return fails;
    }
}
