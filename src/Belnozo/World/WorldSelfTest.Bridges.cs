/*
 * Checks generated bridges and the roads over them across the shared crossing sweeps, printing
 * counts and the first fault of each kind to the console and returning whether the check passed.
 * MeasureBridgesInTheirBlocks reads blocks from a sampler around each bridge to measure deck
 * width, what stands above short decks, and the towers, legs and cables of long ones.
 * MeasureDecksAndTheirRoads measures bridge paths against their banks and the channel beneath,
 * then walks each road's bridged stretches against the deck that carries them and checks where two
 * bridges meet or two gate ramps cross. WalkRoadsLeftToBridges hands each sweep to juh, adding
 * extra seeds until enough stretches have been walked. Each method can fail on a floor of too few
 * samples as well as on faults, so a run that sees too little does not pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

public static partial class WorldSelfTest
{
    private sealed partial class mn
    {
        internal bool MeasureBridgesInTheirBlocks()
        {
            // Every fault below goes to juf together with this tally, whose faults count and first
            // message are what the summary at the end prints.
            nk tally;
            int longBridges = 0;
            int shortBridges = 0;
            tally.faults = 0;
            tally.first = "";
            foreach (CrossingSweep sweep in sweeps)
            {
                nm blocks;
                // One sampler per sweep, shared by every bridge in it through the ref blocks
                // argument.
                blocks.sampler = new Sampler(sweep.Generator);
                foreach (BridgeFeature current in sweep.Bridges)
                {
                    nn held;
                    held.bridge = current;
                    mp deck = new mp();
                    deck.path = held.bridge.Path;
                    float length = held.bridge.Length;
                    // Bridges of 48 voxels or more are held to the long rules: wider than 7.75,
                    // towers near both banks, legs reaching ground, and cables. Shorter ones must
                    // stay 7.75 or narrower and carry nothing above the deck.
                    bool isLong = length >= 48f;
                    // Prefix for every fault message, naming the seed, rounded length and first
                    // path point so the bridge can be found again.
                    string where = $"seed {sweep.Seed}: the {length:0}-voxel bridge from ({deck.path[0].X:0},{deck.path[0].Y:0})";
                    float narrowest = float.MaxValue;
                    // Samples whole-voxel steps kept 2 voxels clear of each end. On a bridge
                    // shorter than 4 the loop never runs, narrowest stays float.MaxValue, and a
                    // short bridge is then reported as too wide.
                    for (float along = 2f; along <= length - 2f; along++)
                    {
                        narrowest = MathF.Min(narrowest, deck.uab(along, ref blocks, ref held));
                    }
                    (int midX, int midZ) = deck.uaa(length * 0.5f, 0f);
                    if (!isLong)
                    {
                        shortBridges++;
                        if (narrowest > 7.75f)
                        {
                            juf($"{where}: a short bridge {narrowest:0.#} wide", ref tally);
                        }
                        // Scans the midpoint column from DeckY+2 up to DeckY+24. The first Cobble
                        // or ForgeIron found is one fault, and the break keeps a tall stack from
                        // being counted again.
                        for (int y = held.bridge.DeckY + 2; y <= held.bridge.DeckY + 16 + 8; y++)
                        {
                            BlockType block = blocks.sampler.At(midX, y, midZ);
                            if (block == BlockType.Cobble || block == BlockType.ForgeIron)
                            {
                                juf($"{where}: a short bridge carries {block} at ({midX},{y},{midZ})", ref tally);
                                break;
                            }
                        }
                        // Short bridges skip every tower, leg and cable check below.
                        continue;
                    }

                    longBridges++;
                    // A width of exactly 7.75 passes for a short bridge and fails for a long one,
                    // so the two rules meet with no gap.
                    if (narrowest <= 7.75f)
                    {
                        juf($"{where}: a long bridge only {narrowest:0.#} wide", ref tally);
                    }
                    (deck.entry, deck.exit) = held.bridge.Span;
                    // A path of only its two bank points never raises this; once there are
                    // waypoints, the fault needs every point to pass deck.uac.
                    if (deck.path.Count > 2 && deck.path.All(deck.uac))
                    {
                        juf($"{where}: a deck that bends through {deck.path.Count - 2} waypoint(s), never more than 16 off the straight line between its banks", ref tally);
                    }

                    List<float> towers = new List<float>();
                    float? runStart = null;
                    float? runEnd = null;
                    // Finds towers as runs of Cobble between DeckY+14 and DeckY+24, sampled every
                    // half voxel along the deck. For example, Cobble at 10, 10.5 and 11, then
                    // again at 60 and 61, gives towers at 10.5 and 60.5.
                    for (float along = 0f; along <= length; along += 0.5f)
                    {
                        (int x, int z) = deck.uaa(along, 0f);
                        bool cobble = false;
                        for (int y = held.bridge.DeckY + 16 - 2; y <= held.bridge.DeckY + 16 + 8 && !cobble; y++)
                        {
                            cobble = blocks.sampler.At(x, y, z) == BlockType.Cobble;
                        }
                        if (cobble)
                        {
                            // A gap of more than 3 voxels since the last Cobble closes the open
                            // run into a tower; shorter gaps stay inside one tower.
                            if (runEnd.HasValue && along - runEnd.Value > 3f)
                            {
                                towers.Add((runStart.Value + runEnd.Value) * 0.5f);
                                runStart = null;
                            }
                            // Opens a new run only when none is open, including straight after the
                            // previous run was closed above.
                            runStart ??= along;
                            runEnd = along;
                        }
                    }
                    // The last run is never closed inside the loop, so it is added here.
                    if (runStart.HasValue && runEnd.HasValue)
                    {
                        towers.Add((runStart.Value + runEnd.Value) * 0.5f);
                    }

                    // Needs at least two towers, the first within 16 of the start and the last
                    // within 16 of the far end. The continue also guarantees that towers[1] exists
                    // for the cable check below.
                    if (towers.Count < 2 || towers[0] > 16f || length - towers[towers.Count - 1] > 16f)
                    {
                        juf(where + ": beams at [" + string.Join(", ", towers.Select(t => t.ToString("0"))) + "] along - not a tower near each bank", ref tally);
                        continue;
                    }

                    for (int n = 1; n < towers.Count; n++)
                    {
                        // Neighbouring towers more than 100 voxels apart are a fault; they are
                        // still checked for legs and cables.
                        if (towers[n] - towers[n - 1] > 100f)
                        {
                            juf($"{where}: {towers[n] - towers[n - 1]:0} voxels between two towers", ref tally);
                        }
                    }
                    foreach (float tower in towers)
                    {
                        foreach (float side in new[] { -1f, 1f })
                        {
                            (int X, int Z)? leg = null;
                            // Looks outward from 3 to 9 voxels on each side of the tower, at
                            // DeckY+8, and takes the first Cobble found as the leg.
                            for (float offset = 3f; offset <= 9f && !leg.HasValue; offset += 0.5f)
                            {
                                (int x, int z) = deck.uaa(tower, side * offset);
                                if (blocks.sampler.At(x, held.bridge.DeckY + 8, z) == BlockType.Cobble)
                                {
                                    leg = (x, z);
                                }
                            }
                            if (!leg.HasValue)
                            {
                                juf($"{where}: no leg {(side < 0f ? "left" : "right")} of the tower {tower:0} along", ref tally);
                                continue;
                            }
                            (int legX, int legZ) = leg.Value;
                            int foot = held.bridge.DeckY + 8;
                            // Walks down through the leg's Cobble. foot stops at 0 at the lowest,
                            // and ends on the first block that is not Cobble.
                            while (foot > 0 && blocks.sampler.At(legX, foot, legZ) == BlockType.Cobble)
                            {
                                foot--;
                            }
                            BlockType under = blocks.sampler.At(legX, foot, legZ);
                            // A leg over Air or Water does not reach ground. For example, Cobble
                            // from DeckY+8 down to 20 over Water at 19 reports that it stops at
                            // 20.
                            if (under == BlockType.Air || under == BlockType.Water)
                            {
                                juf($"{where}: the leg at ({legX},{legZ}) stops at {foot + 1}, over {under}", ref tally);
                            }
                        }
                    }

                    // Cables are probed halfway between the first two towers, where they should
                    // come down to the deck, and 3 voxels past the first tower, where they should
                    // rise.
                    float midSpan = (towers[0] + towers[1]) * 0.5f;
                    float besideTower = towers[0] + 3f;
                    foreach (float way in new[] { -1f, 1f })
                    {
                        mq cable;
                        // way selects the side, -1 for left and 1 for right, and is passed by ref
                        // to both deck.uad probes.
                        cable.way = way;
                        bool comesDown = deck.uad(midSpan, 2, 5, ref blocks, ref held, ref cable);
                        bool rises = deck.uad(besideTower, 8, 16, ref blocks, ref held, ref cable);
                        if (!comesDown || !rises)
                        {
                            // The message names only the part that failed, or both.
                            juf($"{where}: the {(cable.way < 0f ? "left" : "right")} cable {(comesDown ? "" : "never comes down to the deck mid-span ")}{(rises ? "" : "never rises beside a tower")}", ref tally);
                        }
                    }
                }
            }
            Console.WriteLine($"    {longBridges} long bridge(s) and {shortBridges} short one(s) measured in their blocks: {tally.faults} fault(s)");
            if (tally.first.Length > 0)
            {
                Console.WriteLine("    first: " + tally.first);
            }
            // With fewer than two long or five short bridges the method fails even with no faults.
            if (longBridges < 2 || shortBridges < 5)
            {
                Console.WriteLine("    FLOOR: too few long or short bridges to be saying anything about either");
                return false;
            }
            return tally.faults == 0;
        }

        internal bool MeasureDecksAndTheirRoads()
        {
            mr drawn = new mr();
            // DeckFault gives at most one message; it is wrapped in a list so it is reported and
            // counted like the others.
            List<string> deckFaults = DeckFault() is { } deckFault ? [deckFault] : [];
            List<string> gateFaults = WithDrawnLayout<List<string>>(TwoRampsOneGateFaults);
            List<string> jointFaults = WithDrawnLayout<List<string>>(DeckJointFaults);
            // Each shared sweep is paired with its label by Unlabelled, then the collection
            // initializer appends one more world from SweepCrossings(7, 7) with an empty label.
            drawn.worlds = new List<(CrossingSweep, string)>(sweeps.Select<CrossingSweep, (CrossingSweep, string)>(Unlabelled))
            {
                (SweepCrossings(7, 7), "")
            };
            // The bool that WithDrawnLayout returns is discarded here.
            WithDrawnLayout<bool>(drawn.uae);

            int bridges = 0;
            int bent = 0;
            int lengthwise = 0;
            int stretches = 0;
            int offDeck = 0;
            int noDeck = 0;
            int meetings = 0;
            int sharpTurns = 0;
            int gatePairs = 0;
            int sideBySide = 0;
            long straightened = 0L;
            float furthestBend = 0f;
            float furthestOffDeck = 0f;
            float sharpestTurn = 0f;
            float mostLengthwise = 0f;
            string firstBent = "";
            string firstOffDeck = "";
            string firstTurn = "";
            string firstChannel = "";
            string firstSideBySide = "";

            // The counters add up across every world, while each first string keeps only the
            // earliest case of its kind.
            foreach ((CrossingSweep sweep, string label) in drawn.worlds)
            {
                mt world = new mt();
                world.generator = sweep.Generator;
                world.sampler = world.generator;
                straightened += world.generator.Roads.StretchesStraightened;

                foreach (BridgeFeature bridge in sweep.Bridges)
                {
                    bridges++;
                    (Vector2 entry, Vector2 exit) = bridge.Span;
                    (float span, float offLine, float turn) = BridgeFeature.Bend(bridge.Path);
                    float allowance = BridgeFeature.CurveAllowance(span);
                    furthestBend = MathF.Max(furthestBend, offLine);
                    // The post-increment compares the old count, so only the first bent bridge
                    // writes firstBent, yet every bent bridge is still counted.
                    if ((offLine > allowance || turn > 15f) && bent++ == 0)
                    {
                        firstBent = $"seed {sweep.Seed}{label}: the {span:0}-voxel {(bridge.IsCable ? "cable" : "plank")} bridge from ({entry.X:0},{entry.Y:0}) to ({exit.X:0},{exit.Y:0}) stands {offLine:0.#} off the straight line between its banks (allowed {allowance:0.#}) and turns {turn:0} degrees through {bridge.Path.Count - 2} bend(s)";
                    }
                    (int run, int width) = ChannelUnder(bridge, world.uaf);
                    // Channels shorter than PondClearance are ignored. Past it, a run over twice
                    // the width is a fault: a run of 30 over a channel 10 wide gives 3.
                    if (run >= PondClearance)
                    {
                        mostLengthwise = MathF.Max(mostLengthwise, (float)run / width);
                        if (run > 2f * width && lengthwise++ == 0)
                        {
                            firstChannel = $"seed {sweep.Seed}{label}: the {bridge.Length:0}-voxel bridge from ({entry.X:0},{entry.Y:0}) to ({exit.X:0},{exit.Y:0}) runs {run} voxels over a channel {width} wide";
                        }
                    }
                }

                // Only stretches whose middle lies inside these bounds are measured. With
                // CellRadius 2, low is -2048+256 = -1792 and high is 3*1024-256 = 2816.
                float low = -sweep.CellRadius * 1024 + 256;
                float high = (sweep.CellRadius + 1) * 1024 - 256;
                // Keyed by object identity, so two roads that compare equal still get their own
                // entries.
                world.carriers = new Dictionary<RoadFeature, List<BridgeFeature>>(ReferenceEqualityComparer.Instance);
                foreach (RoadFeature road in sweep.Roads)
                {
                    List<(float Start, float End, BridgeFeature Bridge)> carried = new List<(float Start, float End, BridgeFeature Bridge)>();
                    // Ordering by start keeps neighbouring entries of carried in order along the
                    // road, which the meeting loop below relies on.
                    foreach ((float start, float end) in road.Bridged.OrderBy<(float, float), float>(StretchStart))
                    {
                        mu stretch = new mu();
                        stretch.middle = OnPath(road.Centreline, (start + end) * 0.5f).Item1;
                        if (stretch.middle.X < low || stretch.middle.X > high || stretch.middle.Y < low || stretch.middle.Y > high)
                        {
                            continue;
                        }
                        stretches++;
                        // MinBy gives null when no bridge passes stretch.uah, which is the no-deck
                        // case.
                        BridgeFeature carrier = sweep.Bridges.Where(stretch.uah).MinBy(stretch.uai);
                        if (carrier == null)
                        {
                            noDeck++;
                            // A stretch with no deck counts toward both noDeck and offDeck, so
                            // noDeck is always part of offDeck.
                            if (offDeck++ == 0)
                            {
                                firstOffDeck = $"seed {sweep.Seed}{label}: the road through ({stretch.middle.X:0},{stretch.middle.Y:0}) leaves {end - start:0} voxels to a bridge with no deck within reach";
                            }
                            continue;
                        }
                        carried.Add((start, end, carrier));
                        float furthest = 0f;
                        Vector2 furthestAt = stretch.middle;
                        // Steps one voxel at a time from start to end and keeps the point furthest
                        // from the carrier's path; more than 2 is a fault.
                        for (float along = start; along <= end; along++)
                        {
                            Vector2 point = OnPath(road.Centreline, along).Item1;
                            float offset = DistanceToPolyline(point, carrier.Path);
                            if (offset > furthest)
                            {
                                furthest = offset;
                                furthestAt = point;
                            }
                        }
                        furthestOffDeck = MathF.Max(furthestOffDeck, furthest);
                        if (furthest > 2f && offDeck++ == 0)
                        {
                            firstOffDeck = $"seed {sweep.Seed}{label}: the road over the {carrier.Length:0}-voxel bridge from ({carrier.Path[0].X:0},{carrier.Path[0].Y:0}) runs {furthest:0.#} off its deck's line at ({furthestAt.X:0},{furthestAt.Y:0}) (allowed 2)";
                        }
                    }
                    // Every road gets an entry, even an empty one, so the ramp loop below always
                    // finds its ramps in carriers.
                    world.carriers[road] = carried.Select<(float, float, BridgeFeature), BridgeFeature>(BridgeOf).ToList();
                    for (int n = 0; n + 1 < carried.Count; n++)
                    {
                        var before = carried[n];
                        var after = carried[n + 1];
                        Vector2 leaving = OnPath(road.Centreline, before.End).Item1;
                        Vector2 arriving = OnPath(road.Centreline, after.Start).Item1;
                        // Only changes of bridge with the two ends no further apart than
                        // PondClearance count as meetings.
                        if (ReferenceEquals(before.Bridge, after.Bridge) || Vector2.Distance(leaving, arriving) > PondClearance)
                        {
                            continue;
                        }
                        meetings++;
                        // DeckTurn gets each bridge together with the two ends of the stretch it
                        // carries; more than 15 degrees is a sharp turn.
                        float turn = DeckTurn(before.Bridge, OnPath(road.Centreline, before.Start).Item1, leaving, after.Bridge, arriving, OnPath(road.Centreline, after.End).Item1);
                        sharpestTurn = MathF.Max(sharpestTurn, turn);
                        if (turn > 15f && sharpTurns++ == 0)
                        {
                            firstTurn = $"seed {sweep.Seed}{label}: the {(road.IsRamp ? "ramp" : "road")} turns {turn:0} degrees from one bridge to the next at ({leaving.X:0},{leaving.Y:0}), {Vector2.Distance(leaving, arriving):0} voxels apart";
                        }
                    }
                }

                // Ramps are compared in pairs, each pair once, by the last point of their
                // centrelines.
                List<RoadFeature> ramps = sweep.Roads.Where(world.uag).ToList();
                for (int one = 0; one < ramps.Count; one++)
                {
                    for (int other = one + 1; other < ramps.Count; other++)
                    {
                        IReadOnlyList<Vector2> oneLine = ramps[one].Centreline;
                        Vector2 gate = oneLine[oneLine.Count - 1];
                        IReadOnlyList<Vector2> otherLine = ramps[other].Centreline;
                        if (Vector2.Distance(gate, otherLine[otherLine.Count - 1]) > GateDipInside)
                        {
                            continue;
                        }
                        gatePairs++;
                        foreach (BridgeFeature mine in world.carriers[ramps[one]])
                        {
                            foreach (BridgeFeature theirs in world.carriers[ramps[other]])
                            {
                                // Because of short-circuiting, sideBySide grows only for distinct
                                // bridges that SideBySide accepts.
                                if (!ReferenceEquals(mine, theirs) && SideBySide(mine, theirs) && sideBySide++ == 0)
                                {
                                    firstSideBySide = $"seed {sweep.Seed}{label}: two ramps into the gate at ({gate.X:0},{gate.Y:0}) cross on the bridges from ({mine.Path[0].X:0},{mine.Path[0].Y:0}) and ({theirs.Path[0].X:0},{theirs.Path[0].Y:0}), side by side";
                                }
                            }
                        }
                    }
                }
            }

            Console.WriteLine($"    {drawn.worlds.Count} worlds, {bridges} bridge(s): {bent} bent past the allowance (the furthest any deck stands off its banks' straight line {furthestBend:0.#}), {lengthwise} lengthwise down a channel (the most, {mostLengthwise:0.#} times as long as it is wide)");
            Console.WriteLine($"    {stretches} stretches of road over them: {offDeck} off their deck's line past 2 (the furthest {furthestOffDeck:0.#}), {noDeck} of those with no deck within reach; {meetings} places one bridge meets the next along a road, {sharpTurns} turning past 15 degrees (the most {sharpestTurn:0}); {gatePairs} pairs of ramps into one gate over water, {sideBySide} crossing it side by side; {straightened} crossings straightened by the planner");
            Console.WriteLine("    roads drawn for the deck of a road that could not be straightened: " + (deckFaults.Count == 0 ? "every deck as it should be" : string.Join("; ", deckFaults)));
            foreach (string first in new[] { firstBent, firstChannel, firstOffDeck, firstTurn, firstSideBySide })
            {
                if (first.Length > 0)
                {
                    Console.WriteLine("    first: " + first);
                }
            }
            foreach (string fault in gateFaults)
            {
                Console.WriteLine("    " + fault);
            }
            foreach (string fault in jointFaults)
            {
                Console.WriteLine("    " + fault);
            }
            // The floor checks bridges, stretches and straightened crossings; below any of them
            // the method fails whatever the fault counts.
            if (bridges < 60 || stretches < 40 || straightened < 100L)
            {
                Console.WriteLine("    FLOOR: too few bridges, stretches of road over them, crossings straightened or bridges meeting to be saying anything");
                return false;
            }
            // Meetings and gate pairs are reported but not required; every fault count and every
            // fault list must be empty.
            return bent == 0 && lengthwise == 0 && offDeck == 0 && sharpTurns == 0 && sideBySide == 0
                && deckFaults.Count == 0 && gateFaults.Count == 0 && jointFaults.Count == 0;
        }

        internal bool WalkRoadsLeftToBridges()
        {
            mv walk;
            walk.stretches = 0;
            walk.orphaned = 0;
            walk.overlapping = 0;
            // Reference equality counts each bridge object once, however many stretches it
            // carries.
            walk.carriers = new HashSet<BridgeFeature>(ReferenceEqualityComparer.Instance);
            walk.first = "";
            walk.walked = new List<string>();
            foreach (CrossingSweep sweep in sweeps)
            {
                juh(sweep, ref walk);
            }
            // The count is checked before each seed, so extra sweeps of five are built only while
            // fewer than 40 stretches have been walked, in this fixed order.
            foreach (int seed in new[] { 20260904, 20260821, 7, 314159, 42, 12345 })
            {
                if (walk.stretches >= 40)
                {
                    break;
                }
                juh(SweepCrossings(seed, 5), ref walk);
            }
            Console.WriteLine("    stretches by seed walked (the shared sweep's five, then by search to the floor): " + string.Join(", ", walk.walked));
            Console.WriteLine($"    {walk.stretches} stretches of road left to a bridge, carried by {walk.carriers.Count} bridge(s): {walk.orphaned} with no bridge there; {walk.overlapping} bridge(s) laid over another");
            if (walk.first.Length > 0)
            {
                Console.WriteLine("    first: " + walk.first);
            }
            // Faults are checked before the floor, so a failing run returns without printing the
            // floor message.
            if (walk.orphaned > 0 || walk.overlapping > 0)
            {
                return false;
            }
            if (walk.stretches < 40)
            {
                Console.WriteLine("    FLOOR: too few stretches of road left to a bridge to be saying anything about them");
                return false;
            }
            return true;
        }
    }
}
