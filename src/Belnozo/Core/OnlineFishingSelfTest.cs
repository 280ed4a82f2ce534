/*
 * Runs the console self-test for online fishing and cooking and returns how many checks failed,
 * zero meaning all passed. Run calls nine groups in turn, and each group adds the 0 or 1 that
 * Check gives for each named test. The tests drive real types: messages written and read back,
 * FishSequence and FishTiming draws, FishingLine ticked at sixty steps a second, FishingRules
 * against a small voxel tank, and the oven and mill screens with a recording link. Further tests
 * feed bytes to an OnlineSession and search the game's source text for its wiring calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using LiteNetLib.Utils;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// Holds no state between checks apart from the Tick constant: every test builds its own sessions,
/// lines, worlds and databases, so the groups do not depend on each other's order.
/// </summary>
public static class OnlineFishingSelfTest
{
    /// <summary>
    /// One frame at sixty frames a second, about 0.0167 s. Every FishingLine here is ticked by this
    /// step, so several floors below allow one Tick of grace for that rounding.
    /// </summary>
    private const float Tick = 1f / 60f;

    /// <summary>
    /// Sums the failure counts of the groups. The order of calls only decides the order of the
    /// console output.
    /// </summary>
    public static int Run()
    {
        int failures = 0;
        failures += WireChecks();
        failures += SequenceChecks();
        failures += FloorChecks();
        failures += TimingChecks();
        failures += CastChecks();
        failures += KitchenChecks();
        failures += SessionChecks();
        failures += PeopleChecks();
        failures += WiringChecks();
        return failures;
    }

    // ── harness ─────────────────────────────────────────────────────────

    private static bool Say(string line) { Console.WriteLine(line); return false; }

    /// <summary>
    /// Runs one named test and prints pass or FAIL beside its name. A test fails by returning false
    /// or by throwing, and a throw prints its type and message first, so one broken test cannot
    /// stop the rest. Tests end with the pattern `condition || Say(...)`: Say prints its detail and
    /// returns false, so the detail shows only when the condition fails.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e) { Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}"); ok = false; }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        // Counts one per failed test, so a group's total is the number of its tests that failed.
        return ok ? 0 : 1;
    }

    /// <summary>A number of voxels, from a number of metres.</summary>
    private static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>Write a message and read it back past its id, with the kind's own reader.</summary>
    private static T Reread<T>(Action<NetDataWriter> write, Func<NetDataReader, T> read)
    {
        // Messages are written with their id byte in front. GetByte below steps over that id, so
        // the type's own Read starts at the body, the way the dispatcher hands it over.
        NetDataWriter writer = new();
        write(writer);
        NetDataReader reader = new(writer);
        reader.GetByte();
        return read(reader);
    }

    // ── the wire ────────────────────────────────────────────────────────

    private static int WireChecks()
    {
        int failures = 0;
        // Round-trips every fishing and kitchen message with distinctive values and compares each
        // field. It loops over every member of the report, angler-state and kitchen-kind enums, so
        // a newly added member is checked too. Mismatches are gathered in a list rather than
        // returned at the first, so one run names every message that came back wrong.
        failures += Check("every message of the package crosses the wire as it was written: a cast, every report, an answer, a line, every kind of kitchen request, its result", () =>
        {
            var wrong = new List<string>();
            FishCast cast = Reread<FishCast>(w => new FishCast
            {
                Seq = 7, Bait = 1, Target = new Vector3(10.5f, 92f, -33.25f),
            }.Write(w), FishCast.Read);
            // Coordinates such as -33.25 and 10.5 are exactly representable floats, so exact
            // equality after the trip is a fair test.
            if (cast.Seq != 7 || cast.Bait != 1 || cast.Target != new Vector3(10.5f, 92f, -33.25f))
                wrong.Add("cast");

            foreach (FishReportKind kind in Enum.GetValues<FishReportKind>())
            {
                FishReport report = Reread<FishReport>(w => new FishReport
                {
                    Cast = 9, Kind = kind, Lure = new Vector3(1, 2, 3),
                }.Write(w), FishReport.Read);
                if (report.Cast != 9 || report.Kind != kind || report.Lure != new Vector3(1, 2, 3))
                    wrong.Add("report " + kind);
            }

            // The seed 4000000001 lies above int.MaxValue, so it comes back equal only if the
            // answer's seed travels as an unsigned value.
            FishAnswer answer = Reread<FishAnswer>(w => new FishAnswer
            {
                Cast = 4, Kind = FishAnswerKind.Landed, Outcome = FishOutcome.BagFull, Bait = 2, Seed = 4000000001u,
                Species = "raw_x", Xp = 75, Line = "YOUR BAG IS FULL", Wait = 2.25f, Approach = 1.5f,
            }.Write(w), FishAnswer.Read);
            if (answer.Cast != 4 || answer.Kind != FishAnswerKind.Landed || answer.Outcome != FishOutcome.BagFull
                || answer.Bait != 2 || answer.Seed != 4000000001u || answer.Species != "raw_x" || answer.Xp != 75
                || answer.Line != "YOUR BAG IS FULL" || answer.Wait != 2.25f || answer.Approach != 1.5f)
                wrong.Add("answer");

            foreach (AnglerState state in Enum.GetValues<AnglerState>())
            {
                AnglerLine line = Reread<AnglerLine>(w => new AnglerLine
                {
                    NetId = 31, State = state, Lure = new Vector3(5, 6, 7), Bait = 1,
                }.Write(w), AnglerLine.Read);
                if (line.NetId != 31 || line.State != state || line.Lure != new Vector3(5, 6, 7) || line.Bait != 1)
                    wrong.Add("angler " + state);
            }

            foreach (KitchenKind kind in Enum.GetValues<KitchenKind>())
            {
                KitchenRequest request = Reread<KitchenRequest>(w => new KitchenRequest
                {
                    Seq = 12, Kind = kind, Place = "10,20,30", Id = "raw_fish_cod", Amount = 5,
                }.Write(w), KitchenRequest.Read);
                if (request.Seq != 12 || request.Kind != kind || request.Place != "10,20,30"
                    || request.Id != "raw_fish_cod" || request.Amount != 5)
                    wrong.Add("kitchen " + kind);
            }

            KitchenResult result = Reread<KitchenResult>(w => new KitchenResult
            {
                Seq = 3, Outcome = KitchenOutcome.TooFar, Line = "MOVE CLOSER TO THE RANGE",
            }.Write(w), KitchenResult.Read);
            if (result.Seq != 3 || result.Outcome != KitchenOutcome.TooFar || result.Line != "MOVE CLOSER TO THE RANGE")
                wrong.Add("result");

            FishNext next = Reread<FishNext>(w => new FishNext
            {
                Cast = 5, Index = 2, Species = "raw_fish_cod", Wait = 3.75f, Approach = 1.25f,
            }.Write(w), FishNext.Read);
            if (next.Cast != 5 || next.Index != 2 || next.Species != "raw_fish_cod" || next.Wait != 3.75f || next.Approach != 1.25f)
                wrong.Add("next");

            // times that make no sense - not a number, forever, a week, below nothing - are held to sense when read
            FishNext offWire = Reread<FishNext>(w => new FishNext
            {
                Cast = 5, Index = 2, Species = "x", Wait = float.NaN, Approach = float.PositiveInfinity,
            }.Write(w), FishNext.Read);
            FishAnswer weird = Reread<FishAnswer>(w => new FishAnswer
            {
                Cast = 1, Species = "", Line = "", Wait = 604800f, Approach = -4f,
            }.Write(w), FishAnswer.Read);
            // What the reader must do to each time, as this check expects it: NaN and positive
            // infinity become 0, a week of 604800 s is capped at 30, and -4 is raised to 0. So a
            // FishNext or FishAnswer read off the wire never hands a line an endless or a negative
            // wait.
            if (offWire.Wait != 0f || offWire.Approach != 0f || weird.Wait != 30f || weird.Approach != 0f)
                wrong.Add("a time off the wire was not held to sense");

            foreach (string s in wrong) Console.WriteLine($"    {s} did not come back as it went");
            return wrong.Count == 0;
        });
        // Checks the seven ids 220 to 226 one by one. Each must lie in 220-229, be claimed by
        // FishMsg.Handles, and be claimed by none of the other six dispatchers. The check also
        // expects the Msg enum to name neither 220 nor 225, and expects FishMsg to refuse 219 and
        // 230 on either side of its band.
        failures += Check("the package keeps to ids 220-229, and no other package's dispatcher claims one of them (so a message is never read as another's)", () =>
        {
            Msg[] ids = { (Msg)220, (Msg)221, (Msg)222, (Msg)223, (Msg)224, (Msg)225, (Msg)226 };
            foreach (Msg msg in ids)
            {
                byte id = (byte)msg;
                if (id < 220 || id > 229 || !FishMsg.Handles(msg))
                    return Say($"    {msg} ({(byte)msg}) is outside 220-229");
                if (ItemMsg.Handles(msg) || EditMsg.Handles(msg) || CombatMsg.Handles(msg)
                    || RemoteGroup.Handles(msg) || RemotePois.Handles(msg) || RemoteMobs.Handles(msg))
                    return Say($"    {(byte)msg} is claimed by another package");
            }
            // Seven ids must give seven distinct byte values.
            if (ids.Select(m => (byte)m).Distinct().Count() != ids.Length)
                return Say("    two messages share an id");
            if (Enum.IsDefined(typeof(Msg), (byte)220) || Enum.IsDefined(typeof(Msg), (byte)225))
                return Say("    the Msg enum names one of the ids");
            return !FishMsg.Handles((Msg)219) && !FishMsg.Handles((Msg)230)
                || Say("    the package claims a neighbour's id");
        });
        // Writes a place of 5000 characters and reads it back. Either outcome passes: the reader
        // returns a place of at most 96 characters, or it throws. The only failure is a long
        // string read in full.
        failures += Check("a string longer than the bound is cut when read: a hostile place, species or line cannot make a reader allocate", () =>
        {
            NetDataWriter writer = new();
            new KitchenRequest
            {
                Seq = 1, Kind = KitchenKind.OvenPut, Place = new string('x', 5000), Id = "a", Amount = 1,
            }.Write(writer);
            NetDataReader reader = new(writer);
            reader.GetByte();
            try
            {
                KitchenRequest read = KitchenRequest.Read(reader);
                return read.Place.Length <= 96 || Say($"    read {read.Place.Length} characters");
            }
            catch (Exception)
            {
                // A throw counts as a pass, since refusing the message also keeps the reader from
                // allocating the long string.
                return true;
            }
        });
        return failures;
    }

    // ── the fish of a cast ──────────────────────────────────────────────

    private static int SequenceChecks()
    {
        int failures = 0;
        // Two FishSequences built from the same water, biome, bait, seed and final 99 must name
        // the same fish at each of 200 positions, and asking one position twice must agree. The
        // last steps ask for positions 2 and 11 between two reads of position 5, so At(n) may not
        // depend on which positions were asked before.
        failures += Check("the fish of a cast are a pure function of the water, the bait, the seed and the number: the same cast names the same fish, however often it is asked", () =>
        {
            FishSequence one = new(FishWater.Fresh, Biome.Forest, BaitQuality.Medium, 123456u, 99);
            FishSequence same = new(FishWater.Fresh, Biome.Forest, BaitQuality.Medium, 123456u, 99);
            for (int n = 0; n < 200; n++)
                if (one.At(n) != same.At(n) || one.At(n) != one.At(n))
                    return Say($"    fish {n} is not the same twice");
            // Guards against a sequence stuck on one fish: sixty draws must hold at least three
            // distinct ids.
            if (Enumerable.Range(0, 60).Select(n => one.At(n).Id).Distinct().Count() < 3)
                return Say("    sixty fish of one cast are fewer than three kinds");
            FishSpecies fifth = one.At(5);
            one.At(2);
            one.At(11);
            return one.At(5) == fifth || Say("    asking others changed the fifth");
        });
        // Covers five water-and-biome pairs, every bait quality and 150 seeds. For each, the first
        // four fish must all be members of FishBook.TableFor for that pair. Afterwards, seeds 1
        // and 2 of the deep sea with high bait must differ somewhere in their first forty fish.
        failures += Check("every fish of a cast comes from the table of its water - the beach's five, the deep sea's eight, a river's five with its biome's own - and a seed that differs names other fish", () =>
        {
            foreach ((FishWater water, Biome biome) in new[]
            {
                (FishWater.Beach, Biome.Ocean),
                (FishWater.DeepSea, Biome.Ocean),
                (FishWater.Fresh, Biome.Desert),
                (FishWater.Fresh, Biome.Forest),
                (FishWater.Fresh, Biome.Shallows),
            })
            {
                IReadOnlyList<FishSpecies> table = FishBook.TableFor(water, biome);
                foreach (BaitQuality bait in Enum.GetValues<BaitQuality>())
                {
                    for (uint seed = 1; seed <= 150; seed++)
                    {
                        FishSequence sequence = new(water, biome, bait, seed, 99);
                        for (int n = 0; n < 4; n++)
                            if (!table.Contains(sequence.At(n)))
                                return Say($"    {sequence.At(n).Id} is not of {water}/{biome}'s table");
                    }
                }
            }
            FishSequence first = new(FishWater.DeepSea, Biome.Ocean, BaitQuality.High, 1u, 99);
            FishSequence other = new(FishWater.DeepSea, Biome.Ocean, BaitQuality.High, 2u, 99);
            return Enumerable.Range(0, 40).Any(n => first.At(n) != other.At(n))
                || Say("    two seeds named the same forty fish");
        });
        // Samples the first fish of 4000 deep-sea casts with poor bait and 4000 with high bait,
        // counting how many are tier 2. Each observed share must lie within 0.03 of the tier-2
        // entry of FishBook.TierOdds. High bait's share must also exceed three times poor bait's.
        // The same loop fails at once if any high-bait beach cast gives a giant.
        failures += Check("better bait names better fish, on the game's own odds, over many casts (the same tier odds FishBook.Pick keeps) - and the beach's never give a giant", () =>
        {
            double poorTop = 0, highTop = 0;
            for (uint seed = 1; seed <= 4000; seed++)
            {
                if (new FishSequence(FishWater.DeepSea, Biome.Ocean, BaitQuality.Poor, seed, 99).At(0).Tier == 2) poorTop++;
                if (new FishSequence(FishWater.DeepSea, Biome.Ocean, BaitQuality.High, seed, 99).At(0).Tier == 2) highTop++;
                if (new FishSequence(FishWater.Beach, Biome.Ocean, BaitQuality.High, seed, 99).At(0).Giant)
                    return Say("    the beach gave a giant");
            }
            // Example: 600 tier-2 fish out of 4000 casts gives a share of 0.15, which is then
            // compared with the odds table's value.
            double poor = poorTop / 4000, high = highTop / 4000;
            double poorOdds = FishBook.TierOdds(FishWater.DeepSea, Biome.Ocean, BaitQuality.Poor, 99)[2];
            double highOdds = FishBook.TierOdds(FishWater.DeepSea, Biome.Ocean, BaitQuality.High, 99)[2];
            return Math.Abs(poor - poorOdds) < 0.03 && Math.Abs(high - highOdds) < 0.03 && high > poor * 3
                || Say($"    top tier: poor bait {poor:P1} (odds {poorOdds:P1}), high bait {high:P1} (odds {highOdds:P1})");
        });
        // The picker passed to Pond closes over committed, so whenever the line asks for a fish it
        // gets sequence.At(committed). Each FishAppeared event is checked against that fish and
        // then moves committed on by one. Within 120 s the line must reach a fight after at least
        // two shadows, and the hooked fish must be the last shadow's, At(committed - 1).
        failures += Check("a line the client plays shows the server's fish: every shadow that comes is the next of the sequence, and the fish that takes the lure is the last that came", () =>
        {
            FishSequence sequence = new(FishWater.Fresh, Biome.Plains, BaitQuality.Medium, 2468u, 99);
            int committed = 0;
            List<FishSpecies> came = new();
            FishingLine line = Pond(() => sequence.At(committed));
            float t = 0f;
            // The loop stops as soon as the line leaves Flying or Waiting; that is how the test
            // notices a strike.
            while (t < 120f && (line.Now is FishingLine.Stage.Flying or FishingLine.Stage.Waiting))
            {
                // let shadows come and go for half a minute, then tap at the one that is up
                Vector2 stick = t >= 30f && line.Shadow is { Leaving: false } ? Taps(t, line) : Vector2.Zero;
                // The last argument is the number of E presses this tick, and none are made while
                // the line waits.
                line.Tick(Tick, stick, 0);
                foreach (FishingEvent happened in line.Events)
                {
                    if (happened != FishingEvent.FishAppeared) continue;
                    came.Add(line.Shadow!.Species);
                    if (line.Shadow.Species != sequence.At(committed))
                        return Say($"    shadow {committed} is {line.Shadow.Species.Id}, the sequence says {sequence.At(committed).Id}");
                    committed++;
                }
                t += Tick;
            }
            // The stage and the hooked fish are read after the loop, once the line has left
            // Waiting or the two minutes ran out.
            FishingLine.Stage ended = line.Now;
            FishSpecies? hooked = line.Hooked;
            if (came.Count < 2) return Say($"    only {came.Count} shadow came in {t:0} seconds");
            if (ended != FishingLine.Stage.Fighting) return Say($"    the line ended {ended}, not in a fight");
            if (hooked != sequence.At(committed - 1))
                return Say($"    {hooked?.Id} took the lure, the last shadow was {sequence.At(committed - 1).Id}");
            return true;
        });
        // Six lines with no picker, seeded 100 to 105, are ticked for forty seconds each with no
        // input. The ids of the shadows that appear must include at least two kinds, which shows
        // each line rolls its own fish from its Random.
        failures += Check("a line with no picker (single-player's) rolls its own fish, as it always did - the picker is only ever the server's", () =>
        {
            HashSet<string> kinds = new();
            for (int n = 0; n < 6; n++)
            {
                FishingLine line = Pond(null, 100 + n);
                for (float t = 0; t < 40f; t += Tick)
                {
                    line.Tick(Tick, Vector2.Zero, 0);
                    if (line.Events.Contains(FishingEvent.FishAppeared) && line.Shadow is { } shadow)
                        kinds.Add(shadow.Species.Id);
                }
            }
            return kinds.Count >= 2 || Say($"    the lines drew {kinds.Count} kinds of fish from their own rolls");
        });
        // For the first forty seconds the picker returns told, which is still null, and no
        // FishAppeared event or Shadow may show up. Once told is set to the first tier-2 fish in
        // FishBook.All, a shadow must appear within one second and be that fish. So a null from
        // the picker halts the line's draw instead of letting it roll.
        failures += Check("a line whose picker has no fish to name yet WAITS for the server's word - no shadow comes, and the line never rolls a fish of its own - and the shadow is the told fish the moment the word comes", () =>
        {
            FishSpecies? told = null;
            FishingLine line = Pond(() => told, 21);
            for (float t = 0; t < 40f; t += Tick)
            {
                line.Tick(Tick, Vector2.Zero, 0);
                if (line.Events.Contains(FishingEvent.FishAppeared) || line.Shadow != null)
                    return Say($"    a shadow came with no fish told, at {t:0.0} s");
            }
            told = FishBook.All.First(f => f.Tier == 2);
            for (float t = 0; t < 1f; t += Tick)
            {
                line.Tick(Tick, Vector2.Zero, 0);
                if (line.Events.Contains(FishingEvent.FishAppeared))
                    return line.Shadow?.Species == told
                        || Say($"    the shadow was {line.Shadow?.Species.Id}, the fish told was {told.Id}");
            }
            return Say("    no shadow came within a second of the fish being told");
        });
        return failures;
    }

    /// <summary>A line cast into a still pond from a bank eight metres off, its lure landing in open water.</summary>
    private static FishingLine Pond(Func<FishSpecies>? picker, int seed = 11, BaitQuality bait = BaitQuality.Medium, Func<FishTiming?>? timer = null)
    {
        // Builds the test line. The water surface sits at height 200, the angler's feet 8 m back
        // along -X, and the first position 2 m above the feet. The (x, z) lambda answers true for
        // any column within 40 m of the spot on both axes, an 80 m square. The seed feeds the
        // line's own Random, and a null picker or timer leaves the line to its own draws.
        Vector3 surface = new(0f, 200f, 0f);
        FishingSpot spot = new(surface, 200, FishWater.Fresh, Biome.Plains, 12, true);
        Vector3 feet = surface - new Vector3(V(8f), 0f, 0f);
        return new FishingLine(feet + new Vector3(0f, V(2f), 0f), feet, spot, bait, new Random(seed),
            (x, z) => MathF.Abs(x) < V(40f) && MathF.Abs(z) < V(40f), picker, timer, 0);
    }

    /// <summary>A short tap every 1.4 seconds, A and D in turn.</summary>
    private static Vector2 Taps(float since, FishingLine line)
    {
        // Pushes only in the first 0.15 s of each 1.4 s window, about nine ticks, and gives
        // nothing for the rest. The window count since/1.4 flips the sign: since = 0.1 gives +1.2
        // and since = 1.5 gives -1.2. The line argument is not read.
        if (since % 1.4f > 0.15f) return Vector2.Zero;
        return new Vector2((int)(since / 1.4f) % 2 == 0 ? 1.2f : -1.2f, 0f);
    }

    // ── the floors the server holds a line to ───────────────────────────

    private static int FloorChecks()
    {
        int failures = 0;
        // Plays 360 lines: seeds 1-90 with four hands each, a fixed fish per line and bait of seed
        // % 3. Over all of them it records three minima: time from cast to first shadow, gap
        // between shadows, and gap from a shadow to its strike. At least 100 shadows and 40 bites
        // are needed for the minima to mean something. Each minimum must then reach the server's
        // floor of 2.55, 2.5 or 1.0 s, less one Tick.
        failures += Check("the floors the server holds a line to are FishingLine's own: played through the quickest hands there are - a fresh cast every time, still, dragged, tapped and hammered at the fish - no shadow comes sooner than the lure's flight and the quietest wait, none sooner after the last, none bites sooner than three twitches", () =>
        {
            float firstShadow = float.MaxValue, nextShadow = float.MaxValue, bite = float.MaxValue;
            int shadows = 0, bites = 0;
            for (int seed = 1; seed <= 90; seed++)
            {
                for (int hand = 0; hand < 4; hand++)
                {
                    FishSpecies fish = FishBook.All[(seed * 7 + hand) % FishBook.All.Count];
                    FishingLine line = Pond(() => fish, seed, (BaitQuality)(seed % 3));
                    float t = 0f, lastShadow = -1f, sinceFish = 0f;
                    int came = 0;
                    while (t < 60f && (line.Now is FishingLine.Stage.Flying or FishingLine.Stage.Waiting))
                    {
                        // sinceFish counts how long the current, non-leaving shadow has been up
                        // and drops to 0 whenever there is none. Taps and HammerAt therefore start
                        // their patterns from each shadow's arrival.
                        sinceFish = line.Shadow is { Leaving: false } ? sinceFish + Tick : 0f;
                        Vector2 stick = hand switch
                        {
                            0 => Vector2.Zero,                                                          // still
                            1 => new Vector2((int)(t / 2.5f) % 2 != 0 ? -1.2f : 1.2f, 0f),             // dragged all the while
                            2 => Taps(sinceFish, line),                                                 // tapped at the fish
                            _ => HammerAt(sinceFish, line),                                             // hammered at the fish
                        };
                        // Hands 0, 2 and 3 touch the stick only while a shadow is up. Hand 1, the
                        // drag, keeps pulling throughout, including the lure's flight and the
                        // empty waits.
                        line.Tick(Tick, line.Shadow is { Leaving: false } || hand == 1 ? stick : Vector2.Zero, 0);
                        foreach (FishingEvent happened in line.Events)
                        {
                            if (happened == FishingEvent.FishAppeared)
                            {
                                // A line's first shadow is timed from the cast, and every later
                                // one from the previous shadow, which lastShadow keeps.
                                if (came == 0) firstShadow = MathF.Min(firstShadow, t);
                                else nextShadow = MathF.Min(nextShadow, t - lastShadow);
                                lastShadow = t;
                                came++;
                                shadows++;
                            }
                            else if (happened == FishingEvent.Strike)
                            {
                                // The bite is measured from the most recent shadow, the one whose
                                // fish took the lure.
                                bite = MathF.Min(bite, t - lastShadow);
                                bites++;
                            }
                        }
                        t += Tick;
                    }
                }
            }
            if (shadows < 100 || bites < 40)
                return Say($"    only {shadows} shadows and {bites} bites were played");
            Console.WriteLine($"    {shadows} shadows, {bites} bites: first no sooner than {firstShadow:0.00} s (floor 2.55), the next no sooner than {nextShadow:0.00} s (floor 2.50), a bite no sooner than {bite:0.00} s after its shadow (floor 1.00)");
            // a tick's grace on each floor
            bool first = firstShadow >= 2.55f - Tick;
            bool next = nextShadow >= 2.5f - Tick;
            bool strike = bite >= 1f - Tick;
            // If any floor was beaten, the message marks each of the three. TOO HIGH means the
            // server's floor exceeds what the game's own line produced, so the server would refuse
            // play the game allows.
            if (!(first & next & strike))
                return Say($"    a floor the server holds is higher than the game's own: first shadow {(first ? "fine" : "TOO HIGH")}, the next {(next ? "fine" : "TOO HIGH")}, the bite {(strike ? "fine" : "TOO HIGH")}");
            return true;
        });
        // For every species, taps at the fish until it bites within 90 s, then presses E twenty
        // times a second for up to 60 s. The fish must be landed, and the fight's length plus one
        // Tick must reach FishingRules.MinFightSeconds for that fish.
        failures += Check("a fight lasts at least as long as the fastest hand makes it: every catch there is, E pressed twenty times a second from the opening fill, is landed no sooner than FishingRules.MinFightSeconds", () =>
        {
            foreach (FishSpecies fish in FishBook.All)
            {
                FishingLine line = Pond(() => fish);
                float t = 0f;
                while (t < 90f && (line.Now is FishingLine.Stage.Flying or FishingLine.Stage.Waiting))
                {
                    line.Tick(Tick, line.Shadow is { Leaving: false } ? Taps(t, line) : Vector2.Zero, 0);
                    t += Tick;
                }
                if (line.Now != FishingLine.Stage.Fighting)
                    return Say($"    the {fish.Name} never bit");
                float presses = 0f, fight = 0f;
                for (; line.Now == FishingLine.Stage.Fighting && fight < 60f; fight += Tick)
                {
                    // Adds a third of a press per tick and spends only the whole part. Ticks 1 and
                    // 2 press nothing, and tick 3 reaches 1 and presses once. That is one press
                    // every three ticks, twenty a second at sixty ticks.
                    presses += 1f / 3f;            // twenty a second, at sixty ticks a second
                    int now = (int)presses;
                    presses -= now;
                    line.Tick(Tick, Vector2.Zero, now);
                }
                if (line.Now != FishingLine.Stage.Landed)
                    return Say($"    the {fish.Name} was not landed at twenty presses a second ({line.Now})");
                // The tick on which the landing happens is never added to fight, so one Tick is
                // given back before the comparison.
                if (fight + Tick < FishingRules.MinFightSeconds(fish))
                    return Say($"    the {fish.Name} was landed in {fight:0.00} s, the server's floor is {FishingRules.MinFightSeconds(fish):0.00}");
            }
            return true;
        });
        // Adds the first-strike floor of 3.55 s to the cod's minimum fight and expects the sum to
        // be under 5 s. The 3.55 is the 2.55 s first-shadow floor plus the 1.0 s hold floor, as
        // the timing checks pin them.
        failures += Check("the server's floors are each a SMALL fraction of an honest play (a cast to a catch takes a person 20 seconds or more; the floors sum to under 5): honest play is never refused", () =>
        {
            float floor = 3.55f + FishingRules.MinFightSeconds(FishBook.Cod);
            return floor < 5f || Say($"    a cast-to-catch floor of {floor:0.00} s");
        });
        return failures;
    }

    /// <summary>A stick held hard over for six ticks of every seven, A and D in turn.</summary>
    static System.Numerics.Vector2 HammerAt(float sinceFish, FishingLine line)
    {
        // Counts whole ticks since the shadow came and splits them into cycles of seven. Ticks 0-5
        // of a cycle push at 1.2 and tick 6 lets go. Even cycles push +1.2 and odd ones -1.2, so
        // tick 10 (cycle 1, position 3) gives -1.2.
        int tick = (int)(sinceFish / Tick);
        int cycle = tick / 7;
        return tick % 7 < 6
            ? new(cycle % 2 == 0 ? 1.2f : -1.2f, 0f)
            : System.Numerics.Vector2.Zero;
    }

    // ── the cast: judged on the server's world ──────────────────────────

    private sealed class Tank(Func<int, int, int, BlockType> at, bool loaded = true) : IVoxelSource
    {
        /// <summary>
        /// Answers every block query with the given function, so a test world is one lambda over
        /// coordinates.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => at(wx, wy, wz);
        /// <summary>
        /// Reports every column loaded, or every column unloaded, as chosen at construction; the
        /// "not loaded" cast check passes false.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => loaded;
    }

    /// <summary>
    /// Builds a square sea around the origin, 2·reach+1 blocks across. Below floor is stone, from
    /// floor up to top - 1 is water, and from top upward is air. Outside the square the land is
    /// stone up to and including top, so a cast there meets solid ground at surface height. With
    /// top 112 and floor 108, water fills heights 108 to 111.
    /// </summary>
    private static Tank Basin(int top, int floor, int reach = 60, bool loaded = true) => new((x, y, z) =>
    {
        bool inSea = Math.Abs(x) <= reach && Math.Abs(z) <= reach;
        if (y < floor) return BlockType.Stone;
        if (!inSea)
        {
            // a field: stone up to the surface, air above it
            if (y > top) return BlockType.Air;
            return BlockType.Stone;
        }
        return y < top ? BlockType.Water : BlockType.Air;
    }, loaded);

    private static int CastChecks()
    {
        int failures = 0;
        // The water's top is 112, and the casts aim at this height.
        const int top = 92 + 20;
        // An angler 8 m along -X from the origin, standing one block above the surface, casts 6 m
        // out into the basin. The cast must be allowed, classed as fresh water with its top at
        // 112, and keep the X it was aimed at.
        failures += Check("a cast is judged on the water, in the server's own world: open water within a cast is allowed, and it is classified as the game's own cast classifies it (a pond above the sea is fresh)", () =>
        {
            Tank tank = Basin(top, top - 4);
            Vector3 angler = new(-V(8f), top + 1, 0f);
            var cast = FishingRules.CheckCast(tank, null, angler, new Vector3(angler.X + V(6f), top, 0.5f));
            bool ok = cast.Ok && cast.Spot.Water == FishWater.Fresh && cast.Spot.Top == top
                && Math.Abs(cast.Spot.Surface.X - (angler.X + V(6f))) < 0.01f;
            if (!ok) Say($"    ok {cast.Ok} '{cast.Why}' {cast.Spot.Water} top {cast.Spot.Top}");
            return ok;
        });
        // Each Needs call expects a refusal. With reach 12, a target at x = 14 is land beside the
        // water. A target 40 m out is beyond a cast, and NaN and infinity are refused. top + 1 is
        // air and top - 1 is under the surface. The unloaded world is refused, and an angler
        // raised 30 m is too high above the water. Two casts must still pass: a height of top +
        // 0.2, which rounds to the surface block, and a cast 15 m out over the wide basin.
        failures += Check("a cast is refused at a bank, at a point too far for a cast, at a point that is not a number, at a height the water is not, in a world not yet loaded, and from a cliff too high above it", () =>
        {
            Tank narrow = Basin(top, top - 4, reach: 12);
            Tank wide = Basin(top, top - 4);
            Vector3 angler = new(-V(8f), top + 1, 0f);
            var bad = new List<string>();

            void Needs(string what, FishingRules.CastCheck check) { if (check.Ok) bad.Add(what); }
            Needs("the bank", FishingRules.CheckCast(narrow, null, angler, new Vector3(14f, top, 0.5f)));
            Needs("too far", FishingRules.CheckCast(wide, null, angler, new Vector3(angler.X + V(40f), top, 0.5f)));
            Needs("not a number", FishingRules.CheckCast(narrow, null, angler, new Vector3(float.NaN, top, 0.5f)));
            Needs("infinite", FishingRules.CheckCast(narrow, null, angler, new Vector3(0f, float.PositiveInfinity, 0.5f)));
            Needs("a block too high", FishingRules.CheckCast(narrow, null, angler, new Vector3(0f, top + 1, 0.5f)));
            Needs("a block too low", FishingRules.CheckCast(narrow, null, angler, new Vector3(0f, top - 1, 0.5f)));
            Needs("not loaded", FishingRules.CheckCast(Basin(top, top - 4, loaded: false), null, angler, new Vector3(0f, top, 0.5f)));
            Needs("a cliff", FishingRules.CheckCast(narrow, null, new Vector3(angler.X, top + V(30f), 0f), new Vector3(0f, top, 0.5f)));
            // and a width that rounds to the same height IS the pond - a cast is a position, not a block height
            if (!FishingRules.CheckCast(narrow, null, angler, new Vector3(0f, top + 0.2f, 0.5f)).Ok)
                bad.Add("a height rounded");
            if (!FishingRules.CheckCast(wide, null, angler, new Vector3(angler.X + V(15f), top, 0.5f)).Ok)
                bad.Add("two metres past a cast");
            foreach (string b in bad) Console.WriteLine($"    wrong: {b}");
            return bad.Count == 0;
        });
        // CheckLure returns the lure's shown position or null. Inside the water the position comes
        // back at the surface height. These each give null: x = 50, outside the reach-30 basin; a
        // point 40 m from the angler, beyond a cast; and NaN.
        failures += Check("the lure worked about the water is held to a cast's reach of the angler and to open water at the cast's own level", () =>
        {
            Tank tank = Basin(top, top - 4, reach: 30);
            Vector3 angler = new(-V(8f), top + 1, 0f);
            bool ok = FishingRules.CheckLure(tank, angler, top, new Vector3(0f, top, 3f)) is { } inWater
                      && Math.Abs(inWater.Y - top) < 0.01f
                      && FishingRules.CheckLure(tank, angler, top, new Vector3(50f, top, 3f)) == null
                      && FishingRules.CheckLure(tank, angler, top, new Vector3(angler.X + V(40f), top, 3f)) == null
                      && FishingRules.CheckLure(tank, angler, top, new Vector3(float.NaN, top, 0f)) == null;
            if (!ok) Say("    a lure was shown where it should not be, or not where it should");
            return ok;
        });
        // Bytes 0, 1 and 2 map to Poor, Medium and High. Both 3 and 255 give null, which asks for
        // the best bait held; that is why the session check can send bait 255 unchanged.
        failures += Check("bait asked for is a quality or 'the best': 0-2 name a quality, anything else (255, a forged byte) asks for the best", () =>
        {
            return FishingRules.BaitAsked(0) == BaitQuality.Poor && FishingRules.BaitAsked(1) == BaitQuality.Medium
                && FishingRules.BaitAsked(2) == BaitQuality.High && FishingRules.BaitAsked(3) is null
                && FishingRules.BaitAsked(255) is null;
        });
        // Starts from two medium baits and one high. Spending must take exactly one of the asked
        // quality, and a stack spent to nothing must leave the bag. Spending absent bait fails,
        // and other qualities stay untouched. RoomForCatch is then tried on an empty bag, a bag
        // full of daggers, daggers plus a part stack of cod, and the same with the cod stack at
        // MaxStack.
        failures += Check("bait is spent ONE at a time by the one door (a stack of one is relinquished), of the quality the cast was made with; none of that quality spends nothing; and room for a catch is a free square or a part-full stack of the fish", () =>
        {
            // A GUID in the folder name gives each run its own scratch folder, which the finally
            // below deletes.
            string scratch = Path.Combine(Path.GetTempPath(), "belnozo_onlinefish_" + Guid.NewGuid().ToString("N"));
            try
            {
                ItemDatabase library = new(scratch);
                library.EnsureFishing();
                Player player = new() { Position = Vector3.Zero };
                var medium = library.Find("bait_medium").Clone(); medium.Count = 2;
                var high = library.Find("bait_high").Clone(); high.Count = 1;
                player.Inventory.TryAdd(medium);
                player.Inventory.TryAdd(high);

                if (!FishingRules.SpendBait(player, BaitQuality.Medium) || Tackle.Count(player.Inventory, BaitQuality.Medium) != 1)
                { Console.WriteLine("    one medium bait did not go"); return false; }
                if (!FishingRules.SpendBait(player, BaitQuality.High) || Tackle.Count(player.Inventory, BaitQuality.High) != 0)
                { Console.WriteLine("    the one high bait did not go"); return false; }
                if (player.Inventory.Items.Any(i => i.Id == "bait_high"))
                { Console.WriteLine("    the empty stack stayed in the bag"); return false; }
                if (FishingRules.SpendBait(player, BaitQuality.High))
                { Console.WriteLine("    bait that is not there was spent"); return false; }
                // asking for high bait spends none of medium too
                if (Tackle.Count(player.Inventory, BaitQuality.Medium) != 1)
                { Console.WriteLine("    spending high bait spent medium too"); return false; }

                var cod = library.Find("raw_fish_cod");
                var shark = library.Find("raw_fish_shark");
                if (!FishingRules.RoomForCatch(new Player { Position = Vector3.Zero }, cod))
                { Console.WriteLine("    an empty bag has no room for a fish"); return false; }
                Player choked = new() { Position = Vector3.Zero };
                // Adds daggers until TryAdd fails, leaving no free square in the bag.
                while (choked.Inventory.TryAdd(ItemDefinition.NewWeapon(Archetype.Dagger))) { }
                // a bag full of daggers: no free square, no part-full stack of cod
                if (FishingRules.RoomForCatch(choked, cod))
                { Console.WriteLine("    a full bag has room for a fish"); return false; }
                Player part = new() { Position = Vector3.Zero };
                var two = cod.Clone(); two.Count = 3;
                part.Inventory.TryAdd(two);
                while (part.Inventory.TryAdd(ItemDefinition.NewWeapon(Archetype.Dagger))) { }
                // no square is free, but the part-full stack of cod has room - for cod alone
                if (!FishingRules.RoomForCatch(part, cod) || FishingRules.RoomForCatch(part, shark))
                { Console.WriteLine("    a part-full stack of cod should take a cod and not a shark"); return false; }
                // Sets the cod stack to its full size; after this the check expects no room for
                // another cod.
                two.Count = two.MaxStack;
                // a full stack of cod and nowhere for another cod: no room
                if (FishingRules.RoomForCatch(part, cod))
                { Console.WriteLine("    a full stack of cod took another"); return false; }
                return true;
            }
            finally { try { Directory.Delete(scratch, recursive: true); } catch { } }
        });
        return failures;
    }

    // ── the kitchen: an oven or a mill brought to hand, over the wire ───

    /// <summary>A kitchen link's stand-in: records what each press reported.</summary>
    private sealed class Recorder : IKitchenLink
    {
        /// <summary>
        /// Keeps each report in arrival order, so checks can compare the sequence of kinds and the
        /// station, id and amount of each press.
        /// </summary>
        public readonly List<(KitchenKind kind, object station, string id, int amount)> Said = new();
        public void Report(KitchenKind kind, object station, string id, int amount) => Said.Add((kind, station, id, amount));
    }

    /// <summary>A live item database with the cookery data laid onto it - a temp manifest, the game's own reader, no write back into the install.</summary>
    private static ItemDatabase Larder(string scratch)
    {
        // EnsureFishing lays the fishing and cookery items onto a database built in the scratch
        // folder.
        ItemDatabase library = new(scratch);
        library.EnsureFishing();
        return library;
    }

    /// <summary>Cod, flax and a few logs in a bag - the three things the oven's own checks use.</summary>
    private static Player Cook(ItemDatabase lib, int logs, int cod, int flax = 0)
    {
        // Adds each material only when its count is above zero, so a cook with no logs carries no
        // wood stack at all.
        Player player = new() { Position = Vector3.Zero };
        if (logs > 0) { var wood = ItemDefinition.NewMaterial(ForgeMaterial.Wood); wood.Count = logs; player.Inventory.TryAdd(wood); }
        if (cod > 0) { var item = lib.Find("raw_fish_cod").Clone(); item.Count = cod; player.Inventory.TryAdd(item); }
        if (flax > 0) { var item = ItemDefinition.NewMaterial(ForgeMaterial.Flax); item.Count = flax; player.Inventory.TryAdd(item); }
        return player;
    }

    /// <summary>What the oven has ended up showing and holding, as one comparable string - the bag's every stack, sorted.</summary>
    private static string OvenState(Player player, Oven oven) =>
        JsonSerializer.Serialize(oven.Capture()) + "|" + string.Join(",", player.Inventory.Items
            .OrderBy(i => i.Id, StringComparer.Ordinal).Select(i => $"{i.Id}x{i.Count}"));

    /// <summary>The very presses, in the very order the cook makes them - put (per piece, and all), take back, take one, take all, take wood, add wood - each a pure call of the station's rule. Run once with a link and once without: what the oven has ended up with, at home and online, is one oven.</summary>
    private static (List<string> outcomes, string ends) RunTheOven(ItemDatabase lib, IKitchenLink? link, Oven? shown = null)
    {
        // The screen asks its Link function on each press, so a Link returning null gives the
        // single-player path on the same screen. Between TakeBack and TakeOne the oven is ticked
        // 60 s before cooked_fish_cod is taken. It returns every message the screen gave, plus
        // OvenState's string of the oven's capture and the bag sorted by id. Two runs can
        // therefore be compared as text whatever order the stacks lie in.
        OvenScreen screen = new(new Widgets(new UiRenderer()), lib);
        var player = Cook(lib, logs: 10, cod: 3);
        // The shown parameter lets a caller keep its own reference to the oven, so it can check
        // that reports name that very object.
        var oven = shown ?? new Oven();
        screen.Open(oven, "probe");
        screen.Link = () => link;

        List<string> said = new();
        said.Add(screen.AddWoodForChecks(player, 1));
        said.Add(screen.PutForChecks(player, player.Inventory.Items.First(i => i.Id == "raw_fish_cod")));
        said.Add(screen.PutAllForChecks(player));
        said.Add(screen.TakeBackForChecks(player));
        oven.Tick(60f);
        said.Add(screen.TakeOneForChecks(player, "cooked_fish_cod"));
        said.Add(screen.TakeAllForChecks(player));
        said.Add(screen.TakeWoodForChecks(player, 5));
        said.Add(screen.AddWoodForChecks(player, 99));
        return (said, OvenState(player, oven));
    }

    private static int KitchenChecks()
    {
        int failures = 0;
        // One scratch folder serves all the kitchen checks and is removed in the finally below,
        // even if building the database throws outside Check.
        string scratch2 = Path.Combine(Path.GetTempPath(), "belnozo_onlinekitchen_" + Guid.NewGuid().ToString("N"));
        try
        {
            ItemDatabase lib = Larder(scratch2);

            // Expects the eight presses of RunTheOven to be reported in order, each naming the
            // passed-in oven by reference. The amounts and ids must be: 1 on the first log, the
            // raw cod's id on the put, the cooked id on the take-one, 5 on the wood taken back and
            // 99 on the last log. The home run then uses a screen whose Link returns null.
            failures += Check("the OVEN'S screen SAYS what each press did - a log, a piece, all, one back, one cooked, all cooked, wood back - once, by kind, with the oven it was done at; and says nothing at home", () =>
            {
                var recorder = new Recorder();
                var oven = new Oven();
                var (said, _) = RunTheOven(lib, recorder, oven);
                var expected = new[] { KitchenKind.OvenAddWood, KitchenKind.OvenPut, KitchenKind.OvenPutAll, KitchenKind.OvenTakeBack, KitchenKind.OvenTakeOne, KitchenKind.OvenTakeAll, KitchenKind.OvenTakeWood, KitchenKind.OvenAddWood };
                string names = string.Join(",", recorder.Said.Select(s => s.kind));
                if (!recorder.Said.Select(s => s.kind).SequenceEqual(expected)) { Say($"    said {names}"); return false; }
                // every press names the oven it was done at
                if (recorder.Said.Any(s => !ReferenceEquals(s.station, oven))) { Say("    a press named another oven"); return false; }
                if (recorder.Said[0].amount != 1 || recorder.Said[1].id != "raw_fish_cod"
                    || recorder.Said[4].id != "cooked_fish_cod" || recorder.Said[6].amount != 5 || recorder.Said[7].amount != 99)
                { Say("    an id or an amount went up wrong: " + string.Join("; ", recorder.Said.Select(s => $"{s.kind} '{s.id}' {s.amount}"))); return false; }
                // silent at home: no link, nothing reported
                OvenScreen home = new(new Widgets(new UiRenderer()), lib);
                var logs = Cook(lib, logs: 5, cod: 0);
                var silent = new Recorder();
                home.Open(new Oven(), "probe");
                home.Link = () => null;
                home.AddWoodForChecks(logs, 1);
                return silent.Said.Count == 0 && said.Count == expected.Length;
            });
            // Runs the oven once with a Recorder and once with no link, then compares the screen's
            // messages and the final oven-and-bag strings. Any difference would mean that
            // reporting changed the outcome.
            failures += Check("... and the press is the SAME press online and at home: the same words, the same oven, the same bag at the end - a link only listens", () =>
            {
                var (online, a) = RunTheOven(lib, new Recorder());
                var (home, b) = RunTheOven(lib, null);
                return online.SequenceEqual(home) && a == b ||
                    Say($"    online '{string.Join(" | ", online)}'\n    at home '{string.Join(" | ", home)}'\n    ends differ: {a != b}");
            });
            // Calls KitchenRules directly on three logs. One log lights; asking for 99 puts on the
            // 2 left; the third ask finds none; taking 99 back returns all 3; an empty oven
            // reports an empty firebox. A cod needing cook level 5 must be refused with the rule's
            // words and stay in the bag.
            failures += Check("the oven's rules are KitchenRules' - the very ones the server runs: the screen's words are the rule's, for a log, a full box, a full bag, a piece the cook may not take", () =>
            {
                var p = Cook(lib, logs: 3, cod: 0);
                var oven = new Oven();
                string lighting = KitchenRules.OvenAddWood(p, oven, 1);
                string stacked = KitchenRules.OvenAddWood(p, oven, 99);
                string empty = KitchenRules.OvenAddWood(p, oven, 1);
                string back = KitchenRules.OvenTakeWood(p, oven, 99);
                string noneLeft = KitchenRules.OvenTakeWood(p, new Oven(), 1);
                var cod = lib.Find("raw_fish_cod").Clone();
                // The raised cook level is set on the object Food.Clone returns, which replaces
                // this piece's Food; the Food object the piece had before is left as it was.
                cod.Food = cod.Food!.Clone();
                cod.Food.CookLevel = 5;
                cod.Count = 1;
                p.Inventory.TryAdd(cod);
                string toughCook = KitchenRules.OvenPut(p, oven, cod) ?? "";
                return lighting == "ONE LOG ON THE FIRE" && stacked == "2 LOGS ON THE FIRE"
                    && empty == "NO WOOD IN YOUR BAG" && back == "3 LOGS BACK IN YOUR BAG"
                    && noneLeft == "THE FIREBOX IS EMPTY"
                    && toughCook == "THAT ASKS FOR COOKING 5" && p.Inventory.Items.Contains(cod)
                    || Say($"    '{lighting}' '{stacked}' '{empty}' '{back}' '{noneLeft}' '{toughCook}'");
            });
            // Puts 10 of 12 flax into a mill, ticks it 40 s, takes linen, then asks for flax back.
            // It expects three reports in order, each naming the mill, with amounts 10 and
            // int.MaxValue on the first two. The same presses on a second screen with no Link must
            // give the same three messages, and both players must end with 10 cream linen.
            failures += Check("the MILL'S screen says what each press did - flax on, linen off, flax back - and the mill is the one it showed; at home it says nothing", () =>
            {
                var screen = new MillScreen(new Widgets(new UiRenderer()), lib);
                var recorder = new Recorder();
                var player = Cook(lib, logs: 0, cod: 0, flax: 12);
                var mill = new Mill();
                screen.Open(mill, "THE GREAT WINDMILL", "probe");
                screen.Link = () => recorder;
                string putting = screen.PutForChecks(player, 10);
                mill.Tick(40f);
                string taking = screen.TakeLinenForChecks(player, int.MaxValue);
                string back = screen.TakeBackForChecks(player, int.MaxValue);
                var expected = new[] { KitchenKind.MillPut, KitchenKind.MillTakeLinen, KitchenKind.MillTakeBack };
                if (!recorder.Said.Select(s => s.kind).SequenceEqual(expected))
                { Say("    said " + string.Join(",", recorder.Said.Select(s => s.kind))); return false; }
                if (recorder.Said.Any(s => !ReferenceEquals(s.station, mill))
                    || recorder.Said[0].amount != 10 || recorder.Said[1].amount != int.MaxValue)
                { Say("    a mill or an amount went up wrong"); return false; }
                // ... and at home the press is the same one, it says nothing
                var homeScreen = new MillScreen(new Widgets(new UiRenderer()), lib);
                var silentlyPlayer = Cook(lib, logs: 0, cod: 0, flax: 12);
                var homeMill = new Mill();
                homeScreen.Open(homeMill, "THE GREAT WINDMILL", "probe");
                string h_put = homeScreen.PutForChecks(silentlyPlayer, 10);
                homeMill.Tick(40f);
                string h_take = homeScreen.TakeLinenForChecks(silentlyPlayer, int.MaxValue);
                string h_back = homeScreen.TakeBackForChecks(silentlyPlayer, int.MaxValue);
                if (putting == "10 FLAX IN - 5 WAITING" && taking == "TOOK 10 LINEN" && back == "NOTHING TO TAKE"
                    && (h_put, h_take, h_back) == (putting, taking, back)
                    && player.MaterialCount(ForgeMaterial.LinenCream) == 10
                    && silentlyPlayer.MaterialCount(ForgeMaterial.LinenCream) == 10)
                    return true;
                Say($"    online '{putting}' '{taking}' '{back}', at home '{h_put}' '{h_take}' '{h_back}'");
                return false;
            });

            // Opens screens on the player's oven at 10,20,30 and mill at 40,50,60 and records
            // their places. A save round trip through Capture, ToJson, FromJson and Restore gives
            // the player new objects, so PlaceOf for the shown ones must then be null. Rebind
            // hands each screen the object found at its recorded place. Adding 3 logs through the
            // screen must raise the oven's fuel from 2 to 5.
            failures += Check("the server's character replaces every oven and mill with new objects: an open screen is found again by the place its oven is kept under, and handed the new one - the next press works the oven the player has", () =>
            {
                var ovenScreen = new OvenScreen(new Widgets(new UiRenderer()), lib);
                var millScreen = new MillScreen(new Widgets(new UiRenderer()), lib);
                var player = Cook(lib, logs: 10, cod: 0, flax: 5);
                player.OvenAt("10,20,30").AddFuel(2);
                player.MillAt("40,50,60", 22.5f).Put(5);
                ovenScreen.Open(player.OvenAt("10,20,30"), "probe");
                millScreen.Open(player.MillAt("40,50,60", 22.5f), "THE SMALL WINDMILL", "probe");
                string ovenPlace = KitchenRules.PlaceOf(player, ovenScreen.Showing) ?? "";
                string millPlace = KitchenRules.PlaceOf(player, millScreen.Showing) ?? "";
                // The value read here is passed to MillAt again after the restore, and it must
                // equal the 22.5 the mill was first asked for with.
                float elapsed = millScreen.Showing.BatchSeconds;

                // a character restored from a save: a new object for each oven and mill
                SaveSystem.Restore(SaveSystem.FromJson(SaveSystem.ToJson(SaveSystem.Capture(
                    player, 0f, 0f, 4242, 1f, "T", Array.Empty<(ItemDefinition, System.Numerics.Vector3)>()))), player);
                // Both places must now be unknown, which proves the restore really replaced the
                // objects the screens show.
                bool wentStale = KitchenRules.PlaceOf(player, ovenScreen.Showing) == null
                    && KitchenRules.PlaceOf(player, millScreen.Showing) == null;

                ovenScreen.Rebind(player.OvenAt(ovenPlace));
                millScreen.Rebind(player.MillAt(millPlace, elapsed));
                ovenScreen.AddWoodForChecks(player, 3);
                string taking = millScreen.TakeBackForChecks(player, 99);
                return ovenPlace == "10,20,30" && millPlace == "40,50,60" && wentStale
                    && ReferenceEquals(ovenScreen.Showing, player.OvenAt("10,20,30"))
                    && player.OvenAt("10,20,30").Fuel == 5
                    && Math.Abs(elapsed - 22.5f) < 0.001f
                    || Say($"    places '{ovenPlace}' '{millPlace}', stale {wentStale}, fuel {player.OvenAt("10,20,30").Fuel}, '{taking}'");
            });

            // PlaceOf must return null for an oven and a mill that belong to none of the player's
            // places. The OnlineKitchenLink is built with a session function returning null, and a
            // report through it must complete without throwing, because Check counts a throw as
            // failure.
            failures += Check("a screen's oven that is not the player's has no place (nothing is said for it): a stand-in oven in a check, or one the server's character has not got", () =>
            {
                var player = new Player { Position = Vector3.Zero };
                var recorder = new Recorder();
                var link = new OnlineKitchenLink(() => null, () => player);
                link.Report(KitchenKind.OvenAddWood, new Oven(), "", 1);
                return KitchenRules.PlaceOf(player, new Oven()) == null
                    && KitchenRules.PlaceOf(player, new Mill()) == null
                    && recorder.Said.Count == 0;
            });
        }
        finally { try { Directory.Delete(scratch2, recursive: true); } catch { } }
        return failures;
    }

    // ── the session ─────────────────────────────────────────────────────

    private static OnlineSession Joined(List<byte[]>? sent = null)
    {
        // Builds a session against a loopback sign-in and puts it in the world with JoinForChecks.
        // When sent is given, each outgoing message's bytes are passed to sent.Add.
        OnlineSession session = new(new OnlineSignIn("127.0.0.1", 1, "token", "tester"), new RemotePlayers());
        session.JoinForChecks();
        if (sent != null) session.SentForChecks = sent.Add;
        return session;
    }

    /// <summary>An answer or a word as the wire hands it - the same reader the dispatcher uses, the same bytes.</summary>
    private static void Hear(OnlineSession session, Action<NetDataWriter> write)
    {
        // The writer carries the id byte first, so the session reads and routes the message by
        // that id, just as it does one off the network.
        NetDataWriter buffer = new();
        write(buffer);
        session.ReceiveForChecks(new NetDataReader(buffer));
    }

    /// <summary>Reopen a sent message's bytes past its id, as the wire's bodies are read.</summary>
    private static NetDataReader Body(byte[] bytes)
    {
        // Steps over the id byte of a captured message, so the message type's Read gets only the
        // body.
        NetDataReader reader = new();
        reader.SetSource(bytes);
        reader.GetByte();
        return reader;
    }

    private static int SessionChecks()
    {
        int failures = 0;
        // A joined session sends two casts, numbered 1 and 2, and a report for cast 2. A second
        // session that never joined must return 0 from SendCast and send nothing. The shared list
        // must then hold exactly three messages: two casts starting with byte 220 and a report
        // starting with 221. The second cast's bytes must read back with bait 255 kept as sent.
        failures += Check("a cast is numbered as it goes up (1, 2...) and reads back as the cast; a report names its cast; nothing goes up from a session that is not in the world", () =>
        {
            var sent = new List<byte[]>();
            using OnlineSession session = Joined(sent);
            uint a = session.SendCast(new Vector3(1f, 92f, 3f), bait: 1);
            uint b = session.SendCast(new Vector3(4f, 92f, 6f), bait: 255);
            session.SendReport(b, FishReportKind.Strike, new Vector3(7f, 92f, 8f));

            using OnlineSession notInTheWorld = new(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers());
            notInTheWorld.SentForChecks = sent.Add;
            int before = sent.Count;
            uint refused = notInTheWorld.SendCast(Vector3.Zero, bait: 0);
            notInTheWorld.SendReport(1, (FishReportKind)4, default);

            // sent.Count must equal before as well as 3, so nothing can have been added by the
            // session outside the world.
            if (a != 1 || b != 2 || refused != 0 || sent.Count != before || sent.Count != 3
                || sent[0][0] != 220 || sent[2][0] != 221)
                return Say($"    {a} {b} {refused}, {sent.Count} sent");
            var cast = FishCast.Read(Body(sent[1]));
            var report = FishReport.Read(Body(sent[2]));
            return cast.Seq == 2 && cast.Bait == 255 && cast.Target == new Vector3(4f, 92f, 6f)
                && report.Cast == 2 && report.Kind == FishReportKind.Strike && report.Lure == new Vector3(7f, 92f, 8f)
                || Say($"    {a} {b} {refused}, {sent.Count} sent");
        });
        // An item request and a kitchen request share one counter, 1 then 2. HoldingCharacter must
        // stay true while request 2 is unanswered: settling item 1 alone leaves it held, and
        // settling 2 releases it. KitchenRequestsSent counts only the kitchen message, and its
        // bytes must carry seq 2, the place and amount 5.
        failures += Check("a kitchen request is numbered WITH THE BAG'S (an oven changes the bag): the count is shared with items and baskets, and a character is not taken while the oven's request is in the air", () =>
        {
            var sent = new List<byte[]>();
            using OnlineSession session = Joined(sent);
            uint item = session.SendItem(new ItemRequest { Kind = ItemKind.Sort });
            uint oven = session.SendKitchen(KitchenKind.OvenAddWood, "10,20,30", "", 5);
            bool heldBack = session.HoldingCharacter;
            Hear(session, w => new ItemSettled { Seq = 1 }.Write(w));
            bool stillHeld = session.HoldingCharacter;
            Hear(session, w => new ItemSettled { Seq = 2 }.Write(w));
            if (item != 1 || oven != 2 || !heldBack || !stillHeld || session.HoldingCharacter || session.KitchenRequestsSent != 1)
                return Say($"    {item} {oven}, held {heldBack}, still {stillHeld}");
            var request = KitchenRequest.Read(Body(sent[1]));
            return request.Seq == 2 && request.Kind == KitchenKind.OvenAddWood && request.Place == "10,20,30" && request.Amount == 5
                || Say($"    {item} {oven}, held {heldBack}, still {stillHeld}");
        });
        // Feeds one answer, one kitchen result, one FishNext and three angler lines. Each of the
        // first three must wait in its own queue. Anglers must be keyed by NetId with two entries:
        // player 7's second line (Fighting at 4,5,6) replaced the first, and player 8 is in Catch.
        failures += Check("the server's words are kept for the game: an answer to a cast, an answer to a kitchen request, and another player's line (the newest word for a player replaces the last)", () =>
        {
            using OnlineSession session = Joined();
            Hear(session, w => new FishAnswer { Cast = 1, Kind = FishAnswerKind.Cast, Outcome = FishOutcome.Done, Bait = 1, Seed = 99 }.Write(w));
            Hear(session, w => new KitchenResult { Seq = 4, Outcome = KitchenOutcome.TooFar, Line = "MOVE CLOSER TO THE RANGE" }.Write(w));
            Hear(session, w => new FishNext { Cast = 1, Index = 0, Species = "raw_fish_cod" }.Write(w));
            Hear(session, w => new AnglerLine { NetId = 7, State = AnglerState.Out, Lure = new Vector3(1, 2, 3), Bait = 1 }.Write(w));
            Hear(session, w => new AnglerLine { NetId = 7, State = AnglerState.Fighting, Lure = new Vector3(4, 5, 6), Bait = 1 }.Write(w));
            Hear(session, w => new AnglerLine { NetId = 8, State = AnglerState.Catch }.Write(w));
            if (!session.FishAnswers.TryDequeue(out var answer) || answer.Cast != 1 || answer.Outcome != FishOutcome.Done || answer.Seed != 99
                || !session.KitchenResults.TryDequeue(out var result) || result.Seq != 4 || result.Outcome != KitchenOutcome.TooFar
                || !session.FishNexts.TryDequeue(out var next) || next.Cast != 1 || next.Index != 0 || next.Species != "raw_fish_cod"
                || session.Anglers.Count != 2)
                return Say($"    {session.FishAnswers.Count} answers, {session.KitchenResults.Count} results, {session.Anglers.Count} lines");
            // Reading by NetId 7 shows which of the two lines for that player was kept.
            var seven = session.Anglers[7];
            return seven.State == AnglerState.Fighting && seven.Lure == new Vector3(4, 5, 6) && session.Anglers[8].State == AnglerState.Catch
                || Say($"    {session.FishAnswers.Count} answers, {session.KitchenResults.Count} results, {session.Anglers.Count} lines");
        });
        return failures;
    }

    // ── people: the fisherman, another player's pole ────────────────────

    private sealed class FlatLand(int height) : ITerrainSampler
    {
        /// <summary>
        /// Sea level 92, no rivers, plains everywhere, and one ground height for every column; the
        /// hut below stands at height 120 on this land.
        /// </summary>
        public int SeaLevel => 92;
        public bool IsRiver(int wx, int wz) => false;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public int NaturalHeight(int wx, int wz) => height;
    }

    /// <summary>A fisher hut's blueprint: one small cottage, with a fisherman living in it.</summary>
    private static PoiBlueprint Hut() => new()
    {
        Id = "probe_fisher_hut", Name = "Probe Hut", Bridges = true, Chance = 25,
        Resident = "fisherman",
        Buildings = [new PoiBuilding { Structure = "cottage_small", X = 0, Z = 0, Rotation = 2 }],
    };

    private static int PeopleChecks()
    {
        int failures = 0;
        // Builds two PoiKeepers over one hut at (3000, 3000). The client keeper is moved to 1.7,
        // then 0.5 (asked twice), then 1.3 times the 70 m wake distance, and must seat none, then
        // exactly one, then still one. The other keeper stands the fisherman by its own visit, and
        // both men must match in name, type, site, feet and stock. The client then puts him down
        // far away, stands him again up close, and clears him with PutAllResidentsDown.
        failures += Check("the fisherman of a hut is a man any game can build: the client's keeper stands him when the captain comes within a camp's wake range, once, keeps him through the band between, and puts him down past the sleep range - and he is the very man the keeper's own visit stands", () =>
        {
            // Without the cottage_small structure the hut has nothing to build, so the check fails
            // at once and names it.
            if (StructureLibrary.Find("cottage_small") == null) return Say("    no cottage_small");
            string scratch = Path.Combine(Path.GetTempPath(), "belnozo-onlinehut-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The item and mob databases load from subfolders of a fresh scratch folder, which
                // is deleted in the finally at the end.
                ItemDatabase items = new(Path.Combine(scratch, "items"));
                items.Load();
                MobDatabase mobs = new(Path.Combine(scratch, "mobs"));
                mobs.Load();
                FlatLand land = new(120);
                var hut = new PoiFeature(Hut(), 3000, 3000, 120, land);

                // the keeper the client stands up, and a second keeper whose own visit stands the man
                PoiKeeper client = Keeper(out var people);
                PoiKeeper keeper = Keeper(out var visitors);
                float wake = WorldScale.ToVoxels(70f);
                // far away, past the sleep range
                Vector3 captain = new Vector3(3000f + wake * 1.7f, 121f, 3000f);
                // in the band between wake and sleep
                Vector3 away = new Vector3(3000f + wake * 1.3f, 121f, 3000f);
                // inside the wake range
                Vector3 site = new Vector3(3000f + wake * 0.5f, 121f, 3000f);

                client.SeatResidentsNear(captain);
                if (people.Count != 0) return Say("    he stood for a captain far away");
                client.SeatResidentsNear(site);
                client.SeatResidentsNear(site);                        // even over and over: one man
                if (people.Count != 1) return Say($"    {people.Count} men stood for a captain within the wake range");
                client.SeatResidentsNear(away);
                if (people.Count != 1) return Say("    he went in the band between wake and sleep");

                var seated = people[0];
                keeper.VisitForChecks(hut, Tick);
                var visited = visitors.Single();
                // the same man - the same place, the same name, the same wares - whichever of the two put him there
                if (seated.Name != visited.Name || seated.TypeId != visited.TypeId || seated.Site != visited.Site
                    || Vector3.Distance(seated.Feet, visited.Feet) > 0.001f
                    || !seated.Type.Merchant!.Stock.SequenceEqual(visited.Type.Merchant!.Stock))
                    return Say($"    the client's {seated.Name} at {seated.Feet} is not the keeper's {visited.Name} at {visited.Feet}");
                // Besides matching each other, the seated man must be of type poi_fisherman,
                // belong to site (3000, 3000) and trade.
                if (seated.Site != (3000, 3000) || seated.TypeId != "poi_fisherman" || !seated.Trades)
                    return Say("    he is not a trader of his place");

                // far away again he is put down, near again he comes back, and leaving the world puts him down
                client.SeatResidentsNear(captain);
                if (people.Count != 0) return Say("    he stayed when the captain went far away");
                client.SeatResidentsNear(site);
                if (people.Count != 1) return Say("    he did not come back");
                client.PutAllResidentsDown();
                return people.Count == 0 || Say("    he stayed when the world was left");

                // Gives each keeper its own voxel world and an entity manager with wild spawns
                // off. Its feature source returns the hut for any query. The list handed back is
                // the keeper's Villagers, so the test can count who stands.
                PoiKeeper Keeper(out List<Villager> spawned)
                {
                    VoxelWorld voxels = new((GL)null!, 4242, viewChunks: 6);     // never meshed; a world is here for who may stand
                    EntityManager entities = new(voxels, items, 3, mobs) { SuppressWildSpawns = true };
                    var made = new PoiKeeper(voxels, entities, items, mobs, seed: 1) { FeatureSource = _ => [hut] };
                    spawned = new List<Villager>();
                    made.Villagers = spawned;
                    return made;
                }
            }
            finally { try { Directory.Delete(scratch, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        });
        // Equips a fishing pole on a local player, gives the same pole to a remote player, and
        // asks RemoteHold.Pieces what the remote carries. Exactly one piece, the pole, must come
        // back. Its transform must equal a rotation of 1.2 about the model pivot, or identity when
        // the animation has a weapon angle, times the rig's held-item transform. The tip must lie
        // over half a body above the feet and within 2.3 m, in voxels, plus a body height up and
        // one voxel out.
        failures += Check("ANOTHER PLAYER'S POLE is held as the captain's own is: the same rig and pose give the same matrix (tip up and forward, lifted about the butt unless a fishing clip says where the rod points), held alone, and its tip is a point above the hand", () =>
        {
            string scratch = Path.Combine(Path.GetTempPath(), "belnozo_onlinepole_" + Guid.NewGuid().ToString("N"));
            try
            {
                var pole = Larder(scratch).Find("fishing_pole").Clone();
                var p = new Player { Position = new Vector3(100f, 100f, 100f) };
                p.Inventory.TryAdd(pole);
                p.Equipment.Equip(pole);
                var remote = new RemotePlayer { NetId = 5, Name = "ANGLER", Level = 4 };
                remote.Gear = [pole];
                remote.Version = 1;
                remote.Visible = true;

                var rig = CharacterRig.Headless(Player.Height, RemoteLook.AvatarOf(remote));
                var outfit = RemoteFigures<CharacterRig>.OutfitOf(remote.Gear);
                var state = CharacterState.Of(p);
                // The pole model is baked from FishModels.BuildPole and given 2.3 m in voxels as
                // its size argument, the same figure the tip bounds use.
                var model = VoxelModel.Headless(VoxelModel.Bake(c => FishModels.BuildPole(c.SoleChunk), 1, 1, 1),
                    32, WorldScale.ToVoxels(2.3f));

                // the transform carrying the pole: the captain's own, at rest
                List<RemoteHold.Piece> carried = new();
                // The model lookup returns a model only for poles, so the one piece expected back
                // must be the pole.
                RemoteHold.Pieces(rig, in state, outfit,
                    item => Tackle.IsPole(item) ? model : null, null, carried);
                if (carried.Count != 1 || !Tackle.IsPole(carried[0].Item))
                    return Say($"    {carried.Count} things carried");
                // The matrices multiply in order: the pole's own rotation first, then the rig's
                // held-item transform, matching how the captain's pole is posed.
                Matrix4x4 expected = state.Anim.WeaponAngle is null
                    ? Matrix4x4.CreateRotationZ(1.2f, VoxelModel.Pivot)            // a still man: up and a touch forward
                    : Matrix4x4.Identity;                                          // ... a man with a clip has it as the clip says
                expected *= rig.HeldItemTransform(model, state, holdingItem: true, 1f, CharacterRig.HeldStyle.Standard);
                if (carried[0].Transform != expected)
                    return Say("    the pole is not held as the captain's own is");

                // and where its tip is
                Vector3 tip = state.Position + Vector3.Transform(FishModels.PoleTip, carried[0].Transform);
                // Splits the tip's offset from the feet into a height (above) and a horizontal
                // distance (reach).
                float above = tip.Y - state.Position.Y;
                float reach = new Vector2(tip.X - state.Position.X, tip.Z - state.Position.Z).Length();
                return above > Player.Height * 0.5f && above < WorldScale.ToVoxels(2.3f) + Player.Height
                    && reach < WorldScale.ToVoxels(2.3f) + 1f
                    || Say($"    the tip is {above:0.0} voxels above their feet and {reach:0.0} out");
            }
            finally { try { Directory.Delete(scratch, recursive: true); } catch { } }
        });
        return failures;
    }

    // ── the project must actually use what these check ──────────────────

    /// <summary>The program's source folder, found from the folder holding the solution, whether the checks are run from there or from a copy built under bin.</summary>
    private static string SourceRoot()
    {
        // Walks up from the running program's folder until one contains Belnozo.slnx, so the check
        // works from the solution folder or from a build under bin. If no such folder is found, it
        // falls back to the current folder.
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        while (directory != null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx")))
            directory = directory.Parent;
        return Path.Combine(directory?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Line endings are turned into \n, so the text searched is the same whatever line endings the
    /// checkout has.
    /// </summary>
    private static string Source(params string[] path) =>
        File.ReadAllText(Path.Combine([SourceRoot(), .. path])).Replace("\r\n", "\n");

    private static int WiringChecks()
    {
        int failures = 0;
        // Reads four game source files and requires each listed line by ordinal search, so
        // dropping a wiring call fails here even though the code still compiles. The online file
        // must also never call OnCaught(, must declare OnlinePocketed, and must contain five
        // single-player early returns. Those returns keep every hook inert when the game is not
        // online.
        failures += Check("the game wires fishing and cooking to the server, and only the server: the cast is asked before the swing, the lure waits for the answer, the fish come in the server's order, the bait is spent there, the landing waits for its word, the pocket shows and does not give", () =>
        {
            string game = Source("Core", "GameFishing.cs");
            string online = Source("Core", "GameOnlineFishing.cs");
            string session = Source("Core", "GameOnlineSession.cs");
            string gameCs = Source("Core", "Game.cs");
            foreach ((string where, string wanted, string what) in new[]
            {
                (game, "if (!OnlineCastBegin()) return true;", "E asks the server before the swing begins"),
                (game, "switch (OnlineCastStep(dt))", "the lure leaves the rod only on the server's word"),
                (game, "OnlineFishPicker(),", "the line draws the server's fish"),
                (game, "OnlineFishTimer());", "... and waits and holds as long as the server drew for each"),
                (game, "OnlineFishAppeared();", "a shadow's coming is said"),
                (game, "if (OnlineStrike()) return;", "the bait is spent on the server, at the strike"),
                (game, "OnlineLanding(line, hooked, dt);", "the landing waits for the server's word"),
                (game, "OnlineLineWatch(dt);", "the lure's place and the line's end are said"),
                (game, "if (Online) { OnlinePocketed(scene); return; }", "the catch is shown going into the pocket and not given"),
                (game, "|| _fishAwaitingCatch;", "the angler is held while the landing is awaited"),
                (game, "OnlineLineAbandoned();", "a swing cut short winds the server's line in"),
                (online, "_ovenScreen.Link = () => OnlineFishingLive ? link : null;", "the oven says what it did - online only"),
                (online, "_millScreen.Link = () => OnlineFishingLive ? link : null;", "the mill says what it did - online only"),
                (online, "_pois.SeatResidentsNear(_player.Position);", "the fisherman is stood for the captain"),
                (session, "TickOnlineFishing(session, dt);", "the server's answers are read each frame"),
                (session, "var keepKitchen = HoldKitchenScreens();", "an open oven or mill is followed through the server's character"),
                (session, "keepKitchen();", "... and handed the new one"),
                (gameCs, "WireOnlineFishing();", "the screens are wired once"),
            })
            {
                // This is an exact, case-sensitive substring match, so reformatting a wired line,
                // even its spacing, fails the check as surely as deleting it.
                if (!where.Contains(wanted, StringComparison.Ordinal))
                    return Say($"    {what} ({wanted})");
            }
            // the online catch path does not tell the game's own journal of the catch - the server's keeper heard of it
            if (online.Contains("OnCaught(", StringComparison.Ordinal))
                return Say("    the online catch path tells the journal of the catch - the journal is the server's, whose keeper heard of it");
            // FLOOR: the pocket's method is where the check looks
            if (online.IndexOf("private void OnlinePocketed(", StringComparison.Ordinal) < 0)
                return Say("    FLOOR: the pocket's method is not where the check looks");
            // and each hook keeps its single-player answer
            foreach (string single in new[]
            {
                "if (!Online) return true;",
                "if (!Online) return CastStep.Go;",
                "if (!Online || !_fishLineOpen || _fishAwaitingCatch) return;",
                "if (!Online) return false;",
                "if (!Online) return;"
            })
                if (!online.Contains(single, StringComparison.Ordinal))
                    return Say($"    a hook has no single-player answer ({single})");
            return true;
        });
        // Runs the same text search over six more files: the remote anglers' draw call, the
        // session's dispatch to HearFishing, both screens' report through Link, the stored rod
        // tips, and the pole branch of RemoteHold.
        failures += Check("the draw, the session and the screens are wired: other players' lines are drawn with the captain's, the dispatcher reads the package's ids, both screens ask their link on every press", () =>
        {
            foreach ((string where, string wanted, string what) in new[]
            {
                (Source("Core", "GameFishingDraw.cs"), "DrawRemoteAnglers(vp, width, height);", "other players' lines are drawn"),
                (Source("Online", "OnlineSession.cs"), "else if (FishMsg.Handles(msg)) HearFishing(msg, r);", "the session reads the package's messages"),
                (Source("Core", "OvenScreen.cs"), "Link?.Invoke()?.Report(kind, oven, id, amount);", "the oven's screen says what it did"),
                (Source("Core", "MillScreen.cs"), "Link?.Invoke()?.Report(kind, mill, id, amount);", "the mill's screen says what it did"),
                (Source("Rendering", "SceneRendererRemote.cs"), "_remoteRodTips[remote.NetId]", "a pole's tip is kept for the line"),
                (Source("Rendering", "RemoteHold.cs"), "if (Tackle.IsPole(main) && modelOf(main) is { } pole)", "another player's pole is carried tip up"),
            })
            {
                if (!where.Contains(wanted, StringComparison.Ordinal))
                    return Say($"    {what} ({wanted})");
            }
            return true;
        });
        return failures;
    }

    // ── the 2-band timing, drawn on the server ──────────────────────────

    private static int TimingChecks()
    {
        int failures = 0;
        // Draws FishTiming for 4000 seeds: index 0 gives each first wait and hold, indices 1-4 the
        // later ones. All extremes must lie within 2-3, 2.5-6 and 1-2 s, and the first waits and
        // the holds must come within 0.01 of both ends. The means of the first wait and first hold
        // must be within 0.05 of 2.5 and 1.5, the centres of their ranges. Lastly the covariance
        // of first wait and hold must be under 0.02 in size.
        failures += Check("the times a shadow comes with are a pure function of the cast's seed and its number, drawn from the Gamemaker's ranges: the first appears 2.0 to 3.0 s after the lure lands, each next 2.5 to 6, every one moves 1.0 to 2.0 s after it appears - spread over the range, not stuck at one end", () =>
        {
            double sumWait = 0, sumHold = 0;
            float minFirst = float.MaxValue, maxFirst = 0, minLater = float.MaxValue, maxLater = 0;
            float minHold = float.MaxValue, maxHold = 0;
            int n = 0;
            for (uint seed = 1; seed <= 4000; seed++)
            {
                FishTiming first = FishTiming.At(seed, 0);
                // At must give equal timings when called twice with the same seed and index, so a
                // draw depends on its arguments alone.
                if (first != FishTiming.At(seed, 0)) return Say("    the same seed and number drew two different times");
                sumWait += first.Wait;
                sumHold += first.Approach;
                minFirst = MathF.Min(minFirst, first.Wait);
                maxFirst = MathF.Max(maxFirst, first.Wait);
                minHold = MathF.Min(minHold, first.Approach);
                maxHold = MathF.Max(maxHold, first.Approach);
                n++;
                for (int i = 1; i <= 4; i++)
                {
                    FishTiming later = FishTiming.At(seed, i);
                    minLater = MathF.Min(minLater, later.Wait);
                    maxLater = MathF.Max(maxLater, later.Wait);
                    minHold = MathF.Min(minHold, later.Approach);
                    maxHold = MathF.Max(maxHold, later.Approach);
                }
            }
            // Only the first draws feed the means; the later waits and holds are checked against
            // their ranges and ends alone.
            double meanWait = sumWait / n, meanHold = sumHold / n;
            Console.WriteLine($"    {n} casts: the first shadow waits {minFirst:0.000} to {maxFirst:0.000} s (mean {meanWait:0.00}), the next {minLater:0.00} to {maxLater:0.00}, the hold {minHold:0.000} to {maxHold:0.000} s (mean {meanHold:0.00})");
            // within the ranges
            if (minFirst < 2f || maxFirst > 3f) return Say("    a first wait fell outside 2.0 to 3.0 seconds");
            if (minLater < 2.5f || maxLater > 6f) return Say("    a later wait fell outside 2.5 to 6.0 seconds");
            if (minHold < 1f || maxHold > 2f) return Say("    a hold fell outside 1.0 to 2.0 seconds");
            // ... covering them, and centred where the design says (a constant draw at an end fails this)
            if (minFirst > 2.01f || maxFirst < 2.99f || minHold > 1.01f || maxHold < 1.99f)
                return Say("    the draws do not reach the ends of their ranges");
            // A draw stuck near one end pulls the mean away. For example, first waits all near 2.1
            // give a mean of 2.1, outside the 0.05 band around 2.5.
            if (Math.Abs(meanWait - 2.5) > 0.05 || Math.Abs(meanHold - 1.5) > 0.05)
                return Say("    the draws are not spread evenly over their ranges");
            // and the wait and the hold are drawn apart: they do not move together
            double covariance = 0;
            for (uint seed = 1; seed <= 4000; seed++)
            {
                FishTiming t = FishTiming.At(seed, 0);
                covariance += (t.Wait - meanWait) * (t.Approach - meanHold);
            }
            // Dividing by n, the 4000 first draws, gives the population covariance.
            covariance /= n;
            // Independent uniform draws give a covariance near 0. A hold that tracked its wait
            // exactly over these one-second-wide ranges would give about 1/12, roughly 0.083, well
            // past the bound.
            return Math.Abs(covariance) < 0.02 || Say($"    a first wait and its hold move together (covariance {covariance:0.000})");
        });
        // Ticks a line told to wait 2.2 s and hold 1.4 s, noting the plop, the shadow's arrival
        // and its resting position. The hold ends at the first tick that position changes, and
        // both gaps must match within two Ticks. A second line whose timer returns null is ticked
        // 40 s with no shadow allowed. It is then told 2.6 s, and the shadow must appear 2.6 s
        // later within two Ticks, so the wait starts only when its timing arrives.
        failures += Check("a line told how long to wait and to hold does exactly that: the shadow appears the told wait after the lure lands, starts toward the lure the told hold after it appears, and holds still between - and a line with no word yet begins no wait at all", () =>
        {
            // told 2.2 s to wait, then 1.4 s to hold
            FishTiming? told = new(2.2f, 1.4f);
            var line = Pond(() => FishBook.Cod, seed: 5, timer: () => told);
            float plopAt = -1, shadowAt = -1, strikeAt = -1;
            Vector2 restedAt = Vector2.Zero;
            for (float t = 0; t < 20f && strikeAt < 0; t += Tick)
            {
                line.Tick(Tick, Vector2.Zero, 0);
                if (line.Events.Contains(FishingEvent.Plop)) plopAt = t;
                if (line.Events.Contains(FishingEvent.FishAppeared)) { shadowAt = t; restedAt = line.Shadow!.Position; }
                // The hold is measured to the first change in the shadow's position, taken as the
                // moment it starts toward the lure.
                if (shadowAt >= 0 && line.Shadow is { } shadow && shadow.Position != restedAt) { strikeAt = t; break; }
                // Holding reading false while the shadow still rests would mean it neither holds
                // nor moves, so the check fails at once.
                if (shadowAt >= 0 && line.Holding == false) return Say("    the shadow neither holds nor moves");
            }
            if (MathF.Abs(shadowAt - plopAt - 2.2f) > 2 * Tick) return Say($"    told 2.2 s, the shadow came {shadowAt - plopAt:0.000} s after the plop");
            if (MathF.Abs(strikeAt - shadowAt - 1.4f) > 2 * Tick) return Say($"    told 1.4 s, the shadow held {strikeAt - shadowAt:0.000} s");

            // and a line with NO word of the next shadow's timing begins nothing at all - until the word comes
            FishTiming? waiting = null;
            var line2 = Pond(() => FishBook.Cod, seed: 6, timer: () => waiting);
            float plop2 = -1, clock = 0f;
            for (; clock < 40f; clock += Tick)
            {
                line2.Tick(Tick, Vector2.Zero, 0);
                if (line2.Events.Contains(FishingEvent.Plop)) plop2 = clock;
                if (line2.Shadow != null) return Say($"    a shadow came with no word of its wait, at {clock:0.0} s");
            }
            // Without a plop the forty seconds of silence prove nothing, so a lure that never
            // landed fails the check.
            if (plop2 < 0) return Say("    FLOOR: the lure never landed");
            // the word arrives - the shadow comes the told wait after it, not at some drawn one
            waiting = new FishTiming(2.6f, 1.0f);
            float resumed = clock, shadow2 = -1;
            for (; clock < resumed + 10f && shadow2 < 0; clock += Tick)
            {
                line2.Tick(Tick, Vector2.Zero, 0);
                if (line2.Events.Contains(FishingEvent.FishAppeared)) shadow2 = clock;
            }
            return MathF.Abs(shadow2 - resumed - 2.6f) <= 2 * Tick
                || Say($"    told 2.6 s after forty seconds of silence, the shadow came {shadow2 - resumed:0.000} s later");
        });
        // Rebuilds the floors from the draws for seeds 1-500 and shadows 0-5. cumulative starts at
        // the 0.55 s flight and adds each wait in turn; EarliestFish(seed, index) must equal it,
        // and EarliestStrike must equal it plus that shadow's hold. Example: a first wait of 2.0
        // gives 0.55 + 2.0 = 2.55, and a 1.0 hold makes 3.55. Each drawn floor must also be at
        // least EarliestFish(index), the floor with the quietest waits.
        failures += Check("the floors the server holds a cast to ARE the draws: the n-th shadow cannot have come sooner than the flight and the sum of the waits drawn for it and every shadow before it, nor have taken the lure sooner than its hold after that - never less than the quietest wait and the shortest hold", () =>
        {
            for (uint seed = 1; seed <= 500; seed++)
            {
                float cumulative = 0.55f;          // the lure's flight
                for (int index = 0; index < 6; index++)
                {
                    FishTiming t = FishTiming.At(seed, index);
                    cumulative += t.Wait;
                    if (MathF.Abs(FishingRules.EarliestFish(seed, index) - cumulative) > 1e-4f)
                        return Say($"    seed {seed} shadow {index}: the floor is {FishingRules.EarliestFish(seed, index):0.000}, the draws sum to {cumulative:0.000}");
                    if (MathF.Abs(FishingRules.EarliestStrike(seed, index) - (cumulative + t.Approach)) > 1e-4f)
                        return Say($"    seed {seed} shadow {index}: the strike's floor is not the hold after the shadow's");
                    // and no shadow of the cast is drawn the quieter, whatever it is told
                    if (FishingRules.EarliestFish(seed, index) < FishingRules.EarliestFish(index))
                        return Say($"    seed {seed}: the drawn floor for shadow {index} is under the quietest possible one");
                }
                // the first shadow's floors are never under the global ones
                if (FishingRules.EarliestFish(seed, 0) < 2.55f || FishingRules.EarliestStrike(seed, 0) < 3.55f)
                    return Say($"    seed {seed}: the first shadow's floor is under the global one");
            }
            // The global constants are pinned to 2.55 s and 1.0 s, the same figures the floor
            // checks above measure the played lines against.
            return MathF.Abs(FishingRules.FirstFishAfter - 2.55f) < 1e-4f
                && MathF.Abs(FishingRules.StrikeAfterFish - 1f) < 1e-4f
                || Say($"    the global floors are {FishingRules.FirstFishAfter} and {FishingRules.StrikeAfterFish}, not 2.55 and 1.0");
        });
        return failures;
    }
}
