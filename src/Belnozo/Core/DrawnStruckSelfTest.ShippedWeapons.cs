using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using static Belnozo.Rendering.CharacterRig;

namespace Belnozo.Core
{
    // D8 (and fix 4R): the weapons as they ARE - no idealised copy.
    //
    // Every measurement here walks the same shipped files the game loads: the
    // items' JSON through ItemDatabase and the animation clips through
    // AnimationLibrary. Nothing is rebuilt in a fixture; the tests read what
    // ships.
    //
    //  - every shipped melee weapon stays out of the floor below the sampled
    //    strokes and the lead-outs that recover them;
    //  - every shipped blade is a continuous motion across every blow of every
    //    wind-up length, carried in for the first blow and chained: no step
    //    more than 1.5x its neighbours' plus 0.02 rad (D2's pop rule);
    //  - the guard's blow pitch is the old guard's where there is no edge,
    //    and with an edge it points the blade's silhouette out of the floor;
    //  - the edge silhouette's lowest point is the model's at every shipped
    //    melee weapon and every attitude the sweep probes.
    public static partial class DrawnStruckSelfTest
    {
        // The blow's guard (Belnozo.Entities.SwingContact) against the old
        // pitch guard: with no head and no edge, and with a head but no edge,
        // it is the old guard to the bit; with an edge silhouette it eases a
        // blade whose corners reach the floor and leaves the rest alone.
        private static bool BlowGuardSeesTheSilhouette()
        {
            const float FlipSlack = FlipSlackRadians;
            const float PoleLength = 2f;
            const float Margin = 0.03f;
            var clear = new[]
            {
                (1.75f, 0.17f), (1.75f, -0.17f), (2.0f, 0.03f), (2.0f, -0.03f),
                (1.4f, FlipSlack), (1.4f, SolidDrawn), (-0.3f, 0.02f), (-0.3f, -0.02f),
            };

            // A head on the blade and no edge: the head-aware guard's case.
            var head = new[]
                {
                    (1.0f, 0.5f), (1.0f, -0.5f), (1.5f, 0.5f), (1.5f, -0.5f),
                };
            // A default span is empty, meaning neither a head nor an edge is given.
            ReadOnlySpan<(float, float)> none = default;

            // The pitch circle, in hundredths of a radian.
            const int PitchMin = -314;
            const int PitchMax = 314;

            // The hands: the reach's own floor and the shipped weapons'
            // working range.
            float[] hands = { 0.45f, 0.9f, 1.3f };

            // With no edge the blow's guard is the old one, headed or not.
            for (int i = PitchMin; i <= PitchMax; i += 2)
            {
                foreach (float handM in hands)
                {
                    float pitch = i / 100f;
                    if (SwingContact.FloorGuardBlowPitch(handM, PoleLength, none, none, pitch, Margin)
                        != SwingContact.FloorGuardPitch(handM, PoleLength, pitch, Margin))
                    {
                        return Fail($"with no head and no edge the blow's guard is not the old guard to the bit (hand {handM:0.00}, pitch {pitch:0.00})");
                    }
                    if (SwingContact.FloorGuardBlowPitch(handM, PoleLength, head, none, pitch, Margin)
                        != SwingContact.FloorGuardPitch(handM, PoleLength, head, pitch, Margin))
                    {
                        return Fail($"with a head and no edge the blow's guard is not the head-aware guard to the bit (hand {handM:0.00}, pitch {pitch:0.00})");
                    }
                }
            }

            // Every pitch the circle offers, at three hands, with the edge
            // silhouette: where every corner is clear the guard leaves the
            // pitch as the old guard does; elsewhere it eases the blade out
            // of the floor or gives up, never leaving a corner under it at a
            // hand high enough to lift it.
            int rideClear = 0, rideEased = 0, eased = 0, refused = 0;
            float worstGrazeTake = 0f, worstCornerAfter = float.MaxValue, worstTurn = 0f;
            foreach (float handM in hands)
            {
                // This runs every hundredth of a radian from -3.14 to 3.14: 629 pitches at each of
                // the three hands.
                for (int i = PitchMin; i <= PitchMax; i++)
                {
                    float pitch = i / 100f;

                    float old0 = SwingContact.FloorGuardPitch(handM, PoleLength,
                        pitch, Margin);
                    float now = SwingContact.FloorGuardBlowPitch(handM, PoleLength,
                        default, clear, pitch, Margin);
                    // Three heights of the lowest corner: at the requested pitch, at the old
                    // guard's answer, and at the new guard's answer.
                    float cornerTable = LowestOf(handM, clear, pitch);
                    float cornerOld = LowestOf(handM, clear, old0);
                    float cornerNow = LowestOf(handM, clear, now);
                    // This is the spine's far end, hand plus pole length times the cosine of the
                    // pitch. With a hand at 0.9 m and pitch pi it is 0.9 - 2 = -1.1 m.
                    float spineTip = handM + PoleLength * MathF.Cos(now);

                    // Both the table's pitch and the old guard's pitch must clear every corner by
                    // the margin plus the slack. Only then must the new guard return the old
                    // answer exactly.
                    if (cornerTable >= Margin + FlipSlack && cornerOld >= Margin + FlipSlack)
                    {
                        rideClear++;
                        // This is an exact float comparison: where nothing is in the floor the new
                        // guard must be the old guard to the bit.
                        if (now != old0)
                        {
                            return Fail(
                                $"hand {handM:0.00}, pitch {pitch:0.00}: every corner is clear ({cornerTable:0.000} m at the table's pitch, {cornerOld:0.000} m at the old guard's) " +
                                $"but the guard moved the pitch from {old0:0.0000} to {now:0.0000}");
                        }
                        continue;
                    }

                    if (float.IsNaN(now))
                    {
                        return Fail(
                            $"hand {handM:0.00}, pitch {pitch:0.00}: the guard answered NaN");
                    }

                    // This counts the pitches where the old guard, blind to the head, left a
                    // corner within the fade slack. These are the cases the edge-aware guard
                    // exists for.
                    if (cornerOld < FadeSlackMetres)
                    {
                        rideEased++;
                        worstGrazeTake = MathF.Min(worstGrazeTake, cornerOld);
                    }

                    // The guard refusing is allowed only at the lowest hand (0.45 m). At 0.9 and
                    // 1.3 m there is always room to lift the blade, so giving up there fails.
                    if (now == old0 && cornerNow < Margin - 0.001f)
                    {
                        refused++;
                        if (handM > 0.5f)
                        {
                            return Fail(
                                $"hand {handM:0.00}, pitch {pitch:0.00}: the guard left a corner " +
                                $"{-cornerNow:0.000} m under the floor and gave up at a hand high enough to lift it");
                        }
                        continue;
                    }

                    eased++;
                    worstCornerAfter = MathF.Min(worstCornerAfter, cornerNow);
                    worstTurn = MathF.Max(worstTurn, MathF.Abs(now - old0));
                    if (cornerNow < Margin - 0.001f)
                    {
                        return Fail(
                            $"hand {handM:0.00}, pitch {pitch:0.00}: after the guard the lowest corner stands {cornerNow:0.0000} m, under the floor {Margin:0.00}");
                    }
                    if (spineTip < Margin - 0.001f)
                    {
                        return Fail(
                            $"hand {handM:0.00}, pitch {pitch:0.00}: after the guard the spine's tip stands " +
                            $"{spineTip:0.0000} m, under the floor");
                    }
                }
            }

            Console.WriteLine($"    a wide-headed spear at three hands, 1884 pitches: " +
                 $"{rideClear} left alone to the bit, {eased} eased (the old guard left a " +
                 $"corner as deep as {-worstGrazeTake:0.000} m under the floor in " +
                 $"{rideEased} of them; none is now under {worstCornerAfter:0.000} m; " +
                 $"the most the blade was turned {worstTurn:0.00} rad), {refused} given up " +
                 $"(a hand at 0.45 m)");

            // These are lower bounds on the ride, so that a fixture which never put the head into
            // the floor cannot pass by seeing nothing to do.
            if (eased < 50 || rideEased < 20)
                return Fail($"FLOOR: only {eased} pitches were eased and {rideEased} " +
                    "left a corner under the floor by the old guard - the fixture " +
                    "does not see the head");

            // A hand 2 cm off the floor: the guard is the old guard's there.
            float lowPitch = -2.9f;
            // At a 2 cm hand no pitch can lift every corner, so the guard must fall back to the
            // old guard's answer rather than search.
            float lowHand = SwingContact.FloorGuardBlowPitch(0.02f, PoleLength,
                default, clear, lowPitch, Margin);
            if (float.IsNaN(lowHand) || lowHand != SwingContact.FloorGuardPitch(0.02f, PoleLength, lowPitch, Margin))
            {
                return Fail($"a hand 2 cm off the floor: the guard answered {lowHand:0.0000}, " +
                    $"not the old guard's {SwingContact.FloorGuardPitch(0.02f, PoleLength, lowPitch, Margin):0.0000}");
            }

            // A table pitch swept in thousandths through the floor at three
            // hands: away from the vertical no step may pop; near straight
            // down the guard may change side, once a sweep at most.
            float worstEased = 0f; int changes = 0; float worstChange = 0f;
            foreach (float handM in new[] { 0.6f, 0.9f, 1.3f })
            {
                float before = float.NaN;
                // The table pitch runs from -3.6 to 0.4 rad in thousandths, which passes through
                // straight down at -pi.
                for (int i = -3600; i <= 400; i++)
                {
                    float pitch = i / 1000f;
                    float now = SwingContact.FloorGuardBlowPitch(handM, PoleLength,
                        default, clear, pitch, Margin);
                    if (!float.IsNaN(before))
                    {
                        float delta = MathF.Abs(now - before);
                        // The vertical is pitch plus pi at a whole turn: IEEERemainder folds pitch
                        // + pi into [-pi, pi], so a pitch within 0.4 rad of straight down gives a
                        // value near zero. With pitch -3.14, pitch + pi is about 0, so the step
                        // counts as a change of side rather than a pop.
                        bool passesVertical = MathF.Abs(MathF.IEEERemainder(pitch + MathF.PI, 2f * MathF.PI)) < 0.4f;
                        if (passesVertical && delta > FlipSlack)
                        {
                            changes++;
                            worstChange = MathF.Max(worstChange, delta);
                        }
                        else
                        {
                            worstEased = MathF.Max(worstEased, delta);
                        }
                    }
                    before = now;
                }
            }
            Console.WriteLine($"    a table pitch swept through the floor at three hands: the " +
                 $"guarded blade's largest step is {worstEased:0.0000} rad per " +
                 $"0.001 of table pitch, bar {changes} change(s) of side " +
                 $"near straight down (of up to {worstChange:0.00} rad: one a sweep " +
                 $"at most)");
            if (worstEased > FlipSlack)
                return Fail($"the guarded pitch steps {worstEased:0.0000} rad for " +
                    $"0.001 of table pitch away from the vertical - a pop (limit 0.05)");
            // Three sweeps through the vertical allow one change of side each. More changes than
            // that means the guard flips back and forth.
            return changes <= 3 || Fail($"the guard changed side {changes} times in three sweeps " +
                      "through the vertical - one change of side a sweep is the most a guard may make");
        }

        // The shipped melee weapons that strike, measured from their shipped
        // descriptors, read once and ordered by id.
        private static List<FloorWeapon> ShippedMelee()
        {
            // The descriptors are read once per run. Every later check reuses the same ordered
            // list.
            var cached = _shipped;
            if (cached is not null) return cached;
            var db = new ItemDatabase(Paths.Items, true);
            db.Load();
            // Only weapons that strike and are not ranged are kept. The ordinal order by id makes
            // the reports repeatable.
            return _shipped = db.Weapons
                .Where(w => !Archetypes.IsRanged(w.Archetype))
                .Where(w => Shields.Striking(w) is not null)
                .OrderBy(w => w.Id, StringComparer.Ordinal)
                .Select(w => FloorWeaponOf(w, null))
                .ToList();
        }

        // D8: the guard's edge silhouette carries the model's own lowest
        // point at every attitude a pitch or a roll would put it in
        // (Belnozo.Entities.SwingContact). Swept at every shipped melee
        // weapon:
        //  - no silhouette corner stands lower than every vertex of the
        //    model at any attitude the sweep probes;
        //  - the silhouette's lowest corner is the model's lowest vertex
        //    within the limit.
        // The sweep: 180 pitches around the circle at ten rolls, across
        // every shipped melee weapon.
        private static bool EdgeCornersKeepTheLowestPoint()
        {
            int measured = 0, refused = 0, probes = 0;
            float worstError = 0f; string worstAt = "";
            var withoutSolid = new List<string>();

            foreach (FloorWeapon w in ShippedMelee())
            {
                WeaponInHand carry = w.Kit.InHand;
                ItemFrame frame = carry.Frame;
                // A weapon with no solid gives no silhouette. It is collected rather than failed
                // here, so the report lists every such weapon at once.
                if (frame.Solid is null || frame.Solid.Length == 0)
                {
                    // A melee weapon with no measured solid has no silhouette
                    // for the guard: counted and reported below.
                    refused++; withoutSolid.Add(w.Id);
                    continue;
                }

                // The solid is taken relative to the pivot, the point the silhouette's corners are
                // measured from.
                var solid = SolidPointsOf(w).Select(p => p - frame.LocalPivot).ToArray();
                measured++;

                var rolls = new[] { -1.45f, -0.95f, -0.4f, 0f, 0.3f, 0.95f, 1.2f,
                                    MathF.PI / 2f, 2.2f, MathF.PI };
                const int pitchSteps = 180;
                foreach (float roll in rolls)
                {
                    (float X, float Y)[] corners = frame.EdgeCorners(roll);
                    // The roll turns the model's X-Z plane. Projecting a vertex onto the roll
                    // direction gives the same 2D coordinate the silhouette corners use.
                    float roX = MathF.Cos(roll), roY = MathF.Sin(roll);
                    // A silhouette needs at least three corners to enclose anything. More than 60
                    // is outside the bake's range.
                    if (corners.Length < 3 || corners.Length > 60)
                    {
                        return Fail($"{w.Id}: {corners.Length} silhouette corners at roll {roll:0.00} - a silhouette has between 3 and 60");
                    }

                    for (int i = 0; i < pitchSteps; i++)
                    {
                        // There are 180 pitches evenly round the full circle, one every 2 degrees.
                        float pitch = i * (2f * MathF.PI) / pitchSteps;
                        float c = MathF.Cos(pitch), s = MathF.Sin(pitch);

                        float solidLow = Single.MaxValue;
                        // This is each vertex's height along the probed attitude: Y weighted by
                        // cos(pitch), and the rolled horizontal component by sin(pitch). The
                        // minimum is the model's lowest point.
                        foreach (Vector3 p in solid) solidLow = MathF.Min(solidLow, p.Y * c + (p.X * roX + p.Z * roY) * s);
                        float cornerLow = Single.MaxValue;
                        foreach ((float X, float Y) q in corners) cornerLow = MathF.Min(cornerLow, q.X * c + q.Y * s);
                        probes++;

                        float error = MathF.Abs(solidLow - cornerLow);
                        if (error > worstError)
                        {
                            worstError = error; worstAt = $"{w.Id} at roll {roll:0.00}, pitch {pitch:0.00}";
                        }

                        // A corner lower than every vertex is wrong in kind, not just in size. It
                        // is checked with a 0.001 tolerance before the looser size limit.
                        if (cornerLow < solidLow - 0.001f)
                            return Fail($"{w.Id} at roll {roll:0.00}, pitch {pitch:0.00}: a silhouette corner stands " +
                                $"{solidLow - cornerLow:0.0000} model units LOWER than every vertex of the model - the corners are not the model's");
                        if (error > FlipSlackRadians)
                            return Fail($"{w.Id} at roll {roll:0.00}, pitch {pitch:0.00}: the model's lowest point is " +
                                $"{solidLow:0.000} units from the pivot's height along that attitude, the silhouette's " +
                                $"{cornerLow:0.000} - the bake's reduction lost {error:0.000} model units (a few millimetres is the limit)");
                    }
                }
            }

            if (refused > 0)
                return Fail($"{refused} shipped melee weapon(s) have no measured solid and so no silhouette for the " +
                    $"guard: {string.Join(", ", withoutSolid)}");

            Console.WriteLine($"    {measured} shipped melee weapons x {10} rolls x {180} pitches = {probes} probes: the silhouette " +
                 $"corners' lowest point is the model's lowest vertex to {worstError:0.0000} model units (worst: {worstAt})");
            // At least 30 weapons must be measured, so that an empty or truncated item list cannot
            // pass.
            return measured >= 30;
        }

        // D8: no shipped melee weapon's solid goes into the floor beyond the
        // allowance at any attitude the game draws it in:
        //  - the blow: walking and standing still, first blow and a chained
        //    blow, every wind-up length, start to impact;
        //  - the lead-out: every case that ran out to the carry.
        private static bool EveryShippedWeaponStaysOutOfTheFloor()
        {
            var config = CombatTuning.Current;

            int blowSamples = 0, leadOutSamples = 0, weapons = 0;
            float worstClearance = Single.MaxValue; string worstAt = "";
            var breaches = new List<string>();

            const int walkSteps = 40;

            foreach (FloorWeapon w in ShippedMelee())
            {
                float lowest = Single.MaxValue;
                float lowestLeadOut = Single.MaxValue;
                string lowestAt = "";
                string lowestLeadOutAt = "";

                // Every wind-up length the descriptor draws, in full: the
                // first blow and a chained blow, walking and still.
                int[] lengths = ChainLengthsOf(w.Set);
                for (int li = 0; li < lengths.Length; li++)
                {
                    int length = lengths[li];
                    foreach (bool chained in new[] { false, true })
                    {
                        var phases = new[] { 0f, 1f };
                        for (int pi = 0; pi < phases.Length; pi++)
                        {
                            float walk = phases[pi];
                            for (int blow = 0; blow < length; blow++)
                            {
                                int n = SwingSets.BlowAt(w.Set, blow, length);
                                // A chained blow comes in from the blow before it in the combo,
                                // wrapping round. Blow 0 of 3 follows blow 2.
                                int? previous = chained ? SwingSets.BlowAt(w.Set, (blow + length - 1) % length, length) : null;

                        // There are 41 samples per blow, from wind-up start at p = 0 to impact at
                        // p = 1, both ends included.
                        for (int a = 0; a <= walkSteps; a++)
                        {
                            float p = a / (float)walkSteps;
                            RigMatrices rm = Under(config, () => Draw(w.Kit,
                                BlowStateAt(w, n, length, previous, walk, p)));
                            float clearance = LowestSolid(w, rm);
                            blowSamples++;

                            if (clearance < lowest)
                            {
                                lowest = clearance;
                                lowestAt = $"{Name(w.Set, n)} of {length}, " +
                                    $"{(chained ? "chained" : "from the carry")}, walking {walk:0}, " +
                                    $"at {p:0.000}";
                            }
                        }
                            }
                        }
                    }
                }

                // Only lead-outs that ran all the way out to the carry are sampled here.
                foreach (FloorCase leadOut in LeadOutCases(w, config).Where(
                    c => c.Label.StartsWith("ran out", StringComparison.Ordinal)))
                {
                    RigMatrices rm = Under(config, () => Draw(w.Kit, leadOut.State));
                    float clearance = LowestSolid(w, rm);
                    leadOutSamples++;
                    if (clearance < lowestLeadOut)
                    {
                        lowestLeadOut = clearance;
                        lowestLeadOutAt = leadOut.Label;
                    }
                }

                weapons++;
                if (lowest < worstClearance)
                {
                    worstClearance = lowest; worstAt = $"{w.Id}: {lowestAt}";
                }
                if (lowest < SolidDrawn)
                    breaches.Add($"{w.Id} ({w.Set}, {w.LengthMetres:0.00} m): in {lowestAt} the weapon's " +
                        $"solid lowest point is {lowest:0.000} m - {-lowest:0.000} m into the floor, under the {SolidDrawn:0.00} m allowed");
                if (lowestLeadOut < SolidDrawn)
                    breaches.Add($"{w.Id} ({w.Set}): in the lead-out {lowestLeadOutAt} the weapon's " +
                        $"solid lowest point is {lowestLeadOut:0.000} m - into the floor");
            }

            // At most twelve breaches are printed before the summary failure, so one bad file does
            // not flood the log.
            foreach (string breach in breaches.Take(12)) Fail(breach);
            if (breaches.Count > 0)
                return Fail($"{breaches.Count} of {weapons} shipped melee weapons go more than {FlipSlackRadians:0.00} m into the floor");

            Console.WriteLine($"    {weapons} shipped melee weapons, {blowSamples} blow frames and {leadOutSamples} " +
                 $"lead-out frames: the lowest solid point of any of them stays at {worstClearance:0.000} m or more " +
                 $"above the floor ({worstAt})");
            // At least 30 weapons must be measured, so that an empty list cannot pass.
            return weapons >= 30;
        }

        // D8: every shipped blade is a continuous motion across every blow
        // of every wind-up length - carried in from the first blow and
        // chained through the rest of the combo - and a step never twists
        // more than 1.5x its neighbours' plus 0.02 rad (D2's pop rule).
        private static bool ShippedBladesDoNotPop()
        {
            var config = CombatTuning.Current;

            int samples = 0, swings = 0;
            float worstStep = 0f; string worstAt = "";
            var pops = new List<string>();

            foreach (FloorWeapon w in ShippedMelee())
            {
                int[] lengths = ChainLengthsOf(w.Set);
                for (int li = 0; li < lengths.Length; li++)
                {
                    int length = lengths[li];
                    foreach (bool chained in new[] { false, true })
                    {
                        var phases = new[] { 0f, 1f };
                        for (int pi = 0; pi < phases.Length; pi++)
                        {
                            float walk = phases[pi];
                            for (int blow = 0; blow < length; blow++)
                            {
                                int n = SwingSets.BlowAt(w.Set, blow, length);
                                int? previous = chained ? SwingSets.BlowAt(w.Set, (blow + length - 1) % length, length) : null;
                                var angles = new List<float>();
                                Matrix4x4? last = null;
                        // There are 121 samples per blow, so 120 steps. The pop rule compares each
                        // step with its neighbours.
                        for (int a = 0; a <= 120; a++)
                        {
                            float p = a / 120f;
                            RigMatrices rm = Under(config, () => Draw(w.Kit,
                                BlowStateAt(w, n, length, previous, walk, p)));
                            // Every blow draws the weapon, so its matrix is expected to be present
                            // here.
                            Matrix4x4 m = rm.Weapon!.Value;
                            if (last is not null) angles.Add(RotationAngle(last.Value, m));
                            last = m;
                        }

                        string place = $"{w.Id} {Name(w.Set, n)} of {length}, " +
                            $"{(chained ? "chained" : "from the carry")}, walking {walk:0}";
                        samples += angles.Count;
                        swings++;

                        float worst = angles.Max();
                        if (worst > worstStep)
                        {
                            worstStep = worst; worstAt = place;
                        }
                        string? jump = Jumpy(angles, place, 0);
                                if (jump is not null) pops.Add(jump);
                            }
                        }
                    }
                }
            }

            foreach (string pop in pops.Take(12)) Fail(pop);
            if (pops.Count > 0)
                return Fail($"{pops.Count} blow(s) of the shipped weapons pop the blade " +
                    "(D2's rule: no step more than 1.5x its neighbours' plus 0.02 rad)");

            Console.WriteLine($"    {swings} blows of every shipped melee weapon at 1/120 of a blow a step: {samples} " +
                 $"steps, none a pop; the largest turn of the blade in one step is {worstStep:0.000} rad ({worstAt})");
            // More than 500 blows must be measured, across weapons, lengths, chaining and walk
            // phases, for the sweep to count.
            return swings > 500;
        }

        // Fix 4R's three checks.
        private static int RunFix4R()
        {
            // The sum counts the failed checks among the three.
            return 0
                + Check("D8 the blade's cross-fade slides through the far side (fix 4R): a replace clip whose carry turns the " +
                        "blade a whole round under a lead-out - the two ends half a turn apart mid-fade - fades it with no jump " +
                        "at 600 steps a second (a short-way slerp flips there)",
                    CrossFadeThroughTheFarSide)
                + Check("D8 a clip that sinks the body takes the carried weapon down with it (fix 4R): under a clip that takes " +
                        "the body more than half a leg down (tall grass, a burrow) the carried weapon keeps the attitude it has " +
                        "with the body at its own height - it rides the shoulder into the grass instead of the guard swinging " +
                        "it off to lie flat behind",
                    ASinkingClipTakesTheWeaponDown)
                + Check("D8 the clips the guard is not held under, printed (fix 4R): the tumbling clips' carried weapon (a flip " +
                        "or a roll - the dodges among them) and the carry guard's steps under every other clip by D2's rule - " +
                        "numbers for the Gamemaker to rule on, not held",
                    TheClipCensus);
        }

        // The shipped clips whose Bob track takes the body more than 0.45 m
        // down at its deepest key.
        private static IEnumerable<AnimationClip> SinkingClips()
        {
            // The library is loaded from the shipped content only when nothing has loaded it yet,
            // so repeated runs share one load.
            if (AnimationLibrary.Ids.Count == 0)
                AnimationLibrary.Load(System.IO.Path.Combine(Paths.ContentRoot, "animations"));

            foreach (string id in AnimationLibrary.Ids)
            {
                AnimationClip? clip = AnimationLibrary.TryGet(id);
                if (clip is not null && clip.Tracks.TryGetValue(Channel.Bob, out Key[]? keys) && keys.Length != 0)
                {
                    // Bob keys are negative going down. A deepest key of -0.5 gives 0.5, which is
                    // more than 0.45 m, so the clip counts as sinking.
                    if (-keys.Min(k => k.V) > 0.45f)
                        yield return clip;
                }
            }
        }

        // D8 fix 4R part 2, the Belnozo.Rendering.SwingPose guard: a
        // clip that sinks the BODY takes the weapon down with it - every
        // sinking clip keeps the carried weapon at the attitude it has with
        // the body at its own height: the weapon rides the shoulder with
        // the body instead of the guard swinging it off to lie flat.
        private static bool ASinkingClipTakesTheWeaponDown()
        {
            var config = CombatTuning.Current;

            int clips = 0, frames = 0;
            float worstTilt = 0f, worstDeep = 0f;
            string worstAt = "";

            foreach (AnimationClip clip in SinkingClips())
            {
                clips++;
                foreach (Kit kit in CarryKits())
                {
                    foreach (float walk in new[] { 0f, 1f })
                    {
                        SwingSet forK = SwingSets.Of(kit.Weapon);

                        var clock = new AnimationClock();
                        clock.Start(clip);
                        // The clip is stepped at 60 frames a second from 0 through its duration.
                        for (int i = 0; i * Frame60 <= clip.Duration; i++)
                        {
                            // The overlay is read before the tick, so frame i shows the clip at
                            // time i / 60 s, starting from its first key.
                            AnimationOverlay now = clock.Overlay;
                            clock.Tick(Frame60, new List<AnimEvent>());
                            // The test is held only where the clip is fully in and neither flips
                            // nor rolls the body. Partial weights and tumbles would change the
                            // weapon's attitude for reasons other than the sink.
                            if (!now.Active || now.Weight < 1f || now.FlipRadians != 0f || now.RollRadians != 0f)
                                continue;

                            // The same overlay with the body at its own height.
                            ChannelValues sunk = now.Values;
                            // Zeroing Bob alone keeps every other channel of the clip. The only
                            // difference between the two draws is the body's height.
                            sunk[Channel.Bob] = 0f;

                            RigMatrices withClip = Draw(kit,
                                IdleOf(kit, forK, default, 0f, walk) with { Anim = now });
                            RigMatrices atDepth = Draw(kit,
                                IdleOf(kit, forK, default, 0f, walk) with { Anim = now with { Values = sunk } });

                            // Only where the floor guard has nothing to do with the body at its own height
                            if (LowestSolidOf(kit, atDepth) < config.FloorClearanceMetres + FlipSlackRadians + 1e-3f)
                                continue;

                            float tilt = RotationAngle(withClip.Weapon!.Value, atDepth.Weapon!.Value);
                            worstDeep = MathF.Min(worstDeep, LowestSolidOf(kit, withClip));
                            frames++;
                            if (tilt > worstTilt)
                            {
                                worstTilt = tilt; worstAt = $"{clip.Id} with {KitName(kit)}, walking {walk}, at {i / 60f:0.000} s";
                            }
                            if (tilt > 0.001f)
                                return Fail($"{clip.Id} with {KitName(kit)}, walking {walk}, at {i / 60f:0.000} s: " +
                                    $"the carried weapon is turned {tilt:0.000} rad off the attitude it has with the body " +
                                    $"at its own height - the guard swings it as the body sinks");
                        }
                    }
                }
            }

            Console.WriteLine($"    {clips} clips sink the body ({string.Join(", ", SinkingClips().Select(c => $"{c.Id} {c.SinkMetres:0.00} m"))}): " +
                 $"over {frames} frames the carried weapon keeps its attitude to {worstTilt:0.0000} rad " +
                 $"({worstAt}), going {-worstDeep:0.00} m into the ground with the body at the deepest");

            // At least three sinking clips and more than 500 held frames must be seen, or the test
            // proves nothing.
            return clips >= 3 && frames > 500;
        }

        // Fix 4R's census: every clip's effect on the carried weapon is
        // printed - under the tumbling clips (a flip or a roll) the lowest
        // solid point of each carry kit, and under every other clip that
        // does not sink the body the carry guard's steps that break D2's
        // rule (no step more than 1.5x neighbours' + 0.02 rad).
        private static bool TheClipCensus()
        {
            if (AnimationLibrary.Ids.Count == 0)
                AnimationLibrary.Load(System.IO.Path.Combine(Paths.ContentRoot, "animations"));

            // Sinking clips are left out of the pop census: their weapon motion is held by the
            // sinking test instead.
            var sinking = SinkingClips().Select(c => c.Id).ToHashSet(StringComparer.Ordinal);

            int tumbling = 0, flagged = 0, unguarded = 0;
            var floors = new List<string>();
            var pops = new List<string>();

            foreach (string id in AnimationLibrary.Ids)
            {
                // Every id comes from the loaded library, so the lookup is expected to find its
                // clip.
                AnimationClip clip = AnimationLibrary.TryGet(id)!;
                var over = new Dictionary<string, float>();
                int steps = 0;
                float worstStep = 0f;
                string worstAt = "";

                foreach (Kit kit in CarryKits())
                {
                    foreach (float walk in new[] { 0f, 1f })
                    {
                        SwingSet forK = SwingSets.Of(kit.Weapon);
                        var clock = new AnimationClock();
                        clock.Start(clip);

                        var angles = new List<float>();
                        var marks = new List<(float T, bool Tumbled)>();
                        Matrix4x4? last = null;
                        // An extra 0.1 s past the end takes in the clip's fade back to the carry.
                        for (int i = 0; i * Frame60 <= clip.Duration + 0.1f; i++)
                        {
                            AnimationOverlay now = clock.Overlay;
                            clock.Tick(Frame60, new List<AnimEvent>());
                            bool tumbled = now.FlipRadians != 0f || now.RollRadians != 0f;

                            RigMatrices rm = Draw(kit,
                                IdleOf(kit, forK, default, 0f, walk) with { Anim = now });
                            if (tumbled)
                            {
                                tumbling++;
                                // This keeps the lowest solid point per carry kit over every
                                // tumbled frame of the clip.
                                over[KitName(kit)] = MathF.Min(over.GetValueOrDefault(KitName(kit), Single.MaxValue),
                                    LowestSolidOf(kit, rm));
                            }

                            if (last is not null) angles.Add(RotationAngle(last.Value, rm.Weapon!.Value));
                            marks.Add((i / 60f, tumbled));
                            last = rm.Weapon!.Value;
                        }

                        // D2's rule on the carried weapon under everything that is NOT tumbling: the bar
                        // is a POP (one frame against its own neighbours, not natural sampling noise)
                        if (!sinking.Contains(id))
                        {
                            for (int i = 0; i < angles.Count; i++)
                            {
                                // marks holds one entry per drawn frame and angles one per pair of
                                // frames, so angle i joins marks i and i + 1. A step is skipped if
                                // either end is tumbled, because tumbling clips are not held to
                                // the rule.
                                if (marks[i].Tumbled || marks[i + 1].Tumbled) continue;
                                // At the ends of a clip the missing neighbour counts as 0, so the
                                // first and last steps are measured against one neighbour only.
                                float prev = i > 0 ? angles[i - 1] : 0f, next = i + 1 < angles.Count ? angles[i + 1] : 0f;
                                float bar = MathF.Max(prev, next);
                                // This is written as a negated <= so that a NaN step also counts
                                // as a pop.
                                if (!(angles[i] <= 1.5f * bar + 0.02f))
                                {
                                    steps++;
                                    if (angles[i] > worstStep)
                                    {
                                        worstStep = angles[i]; worstAt = $"{KitName(kit)}, walking {walk}, at {marks[i + 1].T:0.00} s";
                                    }
                                }
                            }
                        }
                    }
                }

                if (over.Count > 0)
                {
                    floors.Add($"      {id,-16} " + string.Join(", ", over.Select(kv => $"{kv.Key} {kv.Value:0.00}")));
                }
                if (steps > 0)
                {
                    unguarded++; flagged += steps;
                    pops.Add($"      {id,-16} {steps} step(s), the worst {worstStep:0.00} rad in a frame ({worstAt})");
                }
            }

            Console.WriteLine($"    the tumbling clips ({tumbling} frames, not guarded): the lowest solid point of each " +
                 $"carry kit, metres, the body where the clip puts it (a dodge's hop not in it):");
            foreach (string line in floors) Console.WriteLine(line);
            Console.WriteLine($"    the carry guard's steps by D2's rule under the other clips, at 60 fps (a clip's own pops " +
                 $"included - an ability's swing is fast): {flagged} in {unguarded} clip(s):");
            foreach (string line in pops) Console.WriteLine(line);

            // The count is printed, not pinned: the clips are shipped data and keep growing.
            return tumbling > 0 && floors.Count >= 4;
        }
    }
}
