/*
 * Walks a body down stepped ground at many paces and frame steps, using a recording sound sink,
 * and checks how each touchdown is charged and heard. Each walk needs a fresh yard from StoodAt,
 * which Walk then drives frame by frame; Walk returns the touchdowns along with thump and hunch
 * counts. Plain steps must land free and silent. A ledge inside a stair must cost one bounded fall
 * with one thump and one hunch, and so must a jump or a mid-air throw. The first failing check
 * prints its evidence and returns false; if every check passes, one summary line per case is
 * printed.
 */
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class AirSmashSelfTest
{
    private static bool StairsAtAnyPace()
    {
        // The grace is read once, before any yard exists, and the same value is used by every case
        // below.
        float grace = CombatTuning.Current.SwingAirGraceSeconds;
        // Sfx.Override routes sounds to this one recorder, which Walk receives for every case.
        AirSmashSelfTest.Recorder sink = new();

        // Both previous sound settings are saved here, and the finally block puts them back even
        // when a check returns early from inside the try.
        ISoundSink previous = Sfx.Override;
        float? previousLead = Sfx.LeadOverride;

        // Gathers one line per passing case; these are printed only after every check has passed.
        List<string> kept = [];
        try
        {
            Sfx.Override = sink;

            ItemDefinition weapon = Weapon("stone_shortsword");
            // The normalized (1,0,1) points 45 degrees off the x axis, which is the fall line. The
            // (1,0,0.5) vector is atan(0.5), about 26.6 degrees, and (1,0,0.3) is about 16.7
            // degrees, which match the 27 and 17 in the labels.
            System.Numerics.Vector3 downTheFallLine = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(1f, 0f, 1f));
            System.Numerics.Vector3 highUp = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(1f, 0f, 0.5f));
            System.Numerics.Vector3 lowDown = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(1f, 0f, 0.3f));

            // Each case fixes a world, a wish direction, sprint and enraged flags, a frame step,
            // whether a long silent sail is required, and a walk length in seconds (2.5, or 2 in
            // two cases). The same world is repeated at several steps, including 0.1 and 0.2 s, so
            // pace and frame rate can be varied while the world stays fixed.
            foreach (AirSmashSelfTest.StepsCase climb in new AirSmashSelfTest.StepsCase[]
            {
                new AirSmashSelfTest.StepsCase("a stair a voxel along (the game's own)",
                    new DropWorld(int.MaxValue, 0, 1), System.Numerics.Vector3.UnitX, Sprint: false, Enraged: false, Frame60, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair a voxel along (the game's own)",
                    new DropWorld(int.MaxValue, 0, 1), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: false, Frame60, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair a voxel along (the game's own)",
                    new DropWorld(int.MaxValue, 0, 1), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: true, Frame60, Sails: false, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair a voxel along (the game's own)",
                    new DropWorld(int.MaxValue, 0, 1), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: false, Dt: 1f / 30f, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair a voxel along (the game's own)",
                    new DropWorld(int.MaxValue, 0, 1), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: false, ImpactSecondsForTheCheck, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair a voxel along (the game's own)",
                    new DropWorld(int.MaxValue, 0, 1), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: false, 4f * Frame60, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair a voxel along (the game's own)",
                    new DropWorld(int.MaxValue, 0, 1), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: false, 0.1f, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair a voxel along (the game's own)",
                    new DropWorld(int.MaxValue, 0, 1), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: false, 0.2f, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair a voxel along (the game's own)",
                    new DropWorld(int.MaxValue, 0, 1), System.Numerics.Vector3.UnitX, Sprint: false, Enraged: false, Dt: 1f / 30f, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair a voxel along (the game's own)",
                    new DropWorld(int.MaxValue, 0, 1), System.Numerics.Vector3.UnitX, Sprint: false, Enraged: false, 0.1f, Sails: false, 2.5f),

                new AirSmashSelfTest.StepsCase("a stair two voxels along",
                    new DropWorld(int.MaxValue, 0, 2), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: false, Frame60, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair two voxels along",
                    new DropWorld(int.MaxValue, 0, 2), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: false, Dt: 1f / 30f, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair two voxels along",
                    new DropWorld(int.MaxValue, 0, 2), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: false, Frame60 * 4f, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair two voxels along",
                    new DropWorld(int.MaxValue, 0, 2), System.Numerics.Vector3.UnitX, Sprint: false, Enraged: false, Frame60, Sails: false, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair three voxels along",
                    new DropWorld(int.MaxValue, 0, 3), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: false, Frame60, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair of two-voxel risers, two voxels along",
                    new Stairs(riser: 2, run: 2), System.Numerics.Vector3.UnitX, Sprint: false, Enraged: false, Frame60, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair of two-voxel risers, two voxels along",
                    new Stairs(riser: 2, run: 2), System.Numerics.Vector3.UnitX, Sprint: true, Enraged: false, Frame60, Sails: true, 2f),
                new AirSmashSelfTest.StepsCase("a stair of two-voxel risers, two voxels along",
                    new Stairs(riser: 2, run: 2), System.Numerics.Vector3.UnitX, Sprint: false, Enraged: false, 4f * Frame60, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a stair of two-voxel risers, three voxels along",
                    new Stairs(riser: 2, run: 3), System.Numerics.Vector3.UnitX, Sprint: false, Enraged: false, Frame60, Sails: true, 2.5f),

                new AirSmashSelfTest.StepsCase("a hillside a voxel a column, down its fall line",
                    new Hillside(1, 1), downTheFallLine, Sprint: false, Enraged: false, Frame60, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a hillside a voxel a column, down its fall line",
                    new Hillside(1, 1), downTheFallLine, Sprint: true, Enraged: false, Frame60, Sails: false, 2.5f),
                new AirSmashSelfTest.StepsCase("a hillside a voxel a column every two columns, down its fall line",
                    new Hillside(2, 1), downTheFallLine, Sprint: true, Enraged: false, Frame60, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a hillside a voxel a column, at 27 degrees",
                    new Hillside(1, 1), highUp, Sprint: false, Enraged: false, Frame60, Sails: true, 2.5f),
                new AirSmashSelfTest.StepsCase("a hillside a voxel a column, at 27 degrees",
                    new Hillside(1, 1), highUp, Sprint: true, Enraged: false, Frame60, Sails: false, 2.5f),
                new AirSmashSelfTest.StepsCase("a hillside a voxel a column, at 17 degrees",
                    new Hillside(1, 1), lowDown, Sprint: true, Enraged: false, Frame60, Sails: false, 2.5f),
                new AirSmashSelfTest.StepsCase("a hillside of two-voxel risers every two columns, down its fall line",
                    new Hillside(2, 2), downTheFallLine, Sprint: false, Enraged: false, Frame60, Sails: true, 2f)
            })
            {
                using AirSmashSelfTest.Yard yard = StoodAt(weapon, climb.World, 200f, climb.Enraged);

                // The pace text is appended so that a failure message tells which sprint, enraged
                // and step combination failed.
                string label = climb.Label + ", " + Pace(climb.Sprint, climb.Enraged, climb.Dt);

                (List<AirSmashSelfTest.Footfall> lands, int thumps, int hunches) = Walk(yard, sink, climb.Wish, climb.Sprint,
                    (int)MathF.Round(climb.Seconds / climb.Dt), climb.Dt, null, null);

                // With fewer than two touchdowns, the body never got off the first step and none
                // of the later checks would mean anything. That is a floor failure of the test
                // itself.
                if (lands.Count < 2)
                {
                    return Say($"FLOOR: {label}: {lands.Count} touchdown(s) - the body did not go down the steps");
                }

                // Touchdowns are split on cost. Zero or negative cost counts as a free sail and
                // anything above zero counts as hurt. The two lists cover every touchdown once.
                List<AirSmashSelfTest.Footfall> sails = [.. lands.Where(d => d.Cost <= 0f)];
                List<AirSmashSelfTest.Footfall> hurt = [.. lands.Where(d => d.Cost > 0f)];
                // The longest sail is used only in the failure message, and it is 0 when no sail
                // exists.
                float longest = sails.Count > 0 ? sails.Max(d => d.AirSeconds) : 0f;

                if (climb.Sails)
                {
                    // At least one free touchdown must have been airborne longer than the grace
                    // plus 0.001 s and have arrived at 3.2 m/s or more. Without such a touchdown,
                    // silence could come from the grace alone and would prove nothing about the
                    // step handling.
                    bool callsItAir = sails.Any(d => d.AirSeconds > grace + 0.001f && d.SpeedIn >= 3.2f);
                    if (!callsItAir)
                    {
                        return Say($"FLOOR: {label}: no touchdown that cost nothing sailed over the air's grace "
                            + $"({grace:0.000} s) and came in over 3 m/s (longest {longest:0.000} s) - "
                            + "the grace keeps it quiet, not the steps");
                    }
                }

                // Any free touchdown that thumped or hunched is a failure. When none matches,
                // FirstOrDefault yields a default Footfall with zero AirSeconds, and the check
                // below treats that as "not found".
                AirSmashSelfTest.Footfall flew = sails.FirstOrDefault(d => d.Thumps > 0 || d.Hunched);

                // A found touchdown always has AirSeconds above zero. That is because a free
                // touchdown with no time in the air is not expected to reach this point.
                if (flew.AirSeconds > 0f)
                {
                    return Say($"{label}: a touchdown at x {flew.X:0.0} "
                        + $"({flew.AirSeconds:0.000} s in the air at "
                        + $"{flew.SpeedIn:0.0} m/s, no cost) thumped "
                        + $"{flew.Thumps} time(s), hunch {flew.Hunched} - a walk down steps is no landing "
                        + $"({thumps} thumps, {hunches} hunches over {lands.Count} touchdowns)");
                }

                // On plain stairs any health cost at all fails, whatever the pace or frame step.
                if (hurt.Count > 0)
                {
                    return Say($"{label}: {hurt.Count} touchdown(s) cost "
                        + $"{hurt.Sum(d => d.Cost):0.0} health (the first at x "
                        + $"{hurt[0].X:0.0}, "
                        + $"{hurt[0].AirSeconds:0.000} s in the air) - a walk down steps is no fall, at any pace");
                }

                // lands holds at least two entries here, so both Max calls have input.
                kept.Add($"{label}: {lands.Count} touchdowns, sails up to {lands.Max(d => d.AirSeconds):0.000} s in "
                    + $"at up to {lands.Max(d => d.SpeedIn):0.0} m/s; silent and free");
            }

            // Each of the three ledge cases walks +x for a fixed 240 frames at Frame60. One is a
            // bare 8 m ledge walked; the other two are a stair leading into that ledge, sprinted,
            // once calm and once enraged.
            foreach ((string stairLedgeLabel, IVoxelSource stairLedgeWorld, bool stairLedgeSprint, bool stairLedgeEnraged) in
                new (string, IVoxelSource, bool, bool)[]
                {
                    ("a ledge of 8 m walked", new DropWorld(202, 16, 0), false, false),
                    ("a stair into a ledge of 8 m, sprinted", new StairIntoLedge(215, 16), true, false),
                    ("a stair into a ledge of 8 m, sprinted enraged", new StairIntoLedge(215, 16), true, true)
                })
            {
                using AirSmashSelfTest.Yard descent = StoodAt(weapon, stairLedgeWorld, 200f, stairLedgeEnraged);

                // Fall costs below are fractions from Player.FallCost scaled by max health, so
                // they follow the player's actual health pool.
                float full = descent.Player.MaxHealth;

                (List<AirSmashSelfTest.Footfall> lands, int _, int _) = Walk(descent, sink, System.Numerics.Vector3.UnitX, stairLedgeSprint,
                    240, Frame60, null, null);

                // Exactly one touchdown may cost health, the ledge's landing. A second charged
                // touchdown would mean a stair step was billed as a fall.
                List<AirSmashSelfTest.Footfall> hurt = [.. lands.Where(d => d.Cost > 0f)];

                if (hurt.Count != 1)
                {
                    return Say($"{stairLedgeLabel}: {hurt.Count} touchdowns cost health "
                        + $"({string.Join(", ", lands.Select(d => $"x {d.X:0.0} {d.Cost:0.0}"))}) - the ledge's landing and no other");
                }

                Footfall drop = hurt[0];

                // The one costly landing must be heard exactly once and must hunch.
                if (drop.Thumps != 1 || !drop.Hunched)
                {
                    return Say($"{stairLedgeLabel}: the fall cost {drop.Cost:0.0} health and thumped "
                        + $"{drop.Thumps} time(s), hunch {drop.Hunched} - a landing that hurts is heard, once");
                }

                // The upper bound is the cost of a 10.5 m fall, the 8 m ledge plus 2.5 m of height
                // above its top. The 15 m figure appears only in the message, as the cost if the
                // whole descent were charged.
                float ledge = full * Player.FallCost(10.5f);
                float toEnd = full * Player.FallCost(15f);

                // A 0.001 tolerance absorbs float rounding at each bound.
                if (drop.Cost > ledge + 0.001f)
                {
                    return Say($"{stairLedgeLabel}: the fall cost {drop.Cost:0.0} health - "
                        + $"over the ledge's own {ledge:0.0} "
                        + "(from 2.5 m above its top), "
                        + $"toward the whole descent's {toEnd:0.0}: the stair was charged");
                }

                // The lower bound is a plain 8 m fall. A cost under it means the stair handling
                // also swallowed part of the real drop.
                if (drop.Cost < full * Player.FallCost(8f) - 0.001f)
                {
                    return Say($"{stairLedgeLabel}: the fall cost {drop.Cost:0.0} health - "
                        + $"under an 8 m drop's {full * Player.FallCost(8f):0.0}: a real fall was forgiven");
                }

                kept.Add($"{stairLedgeLabel}: the ledge's landing at x {drop.X:0.0} cost "
                    + $"{drop.Cost:0.0} health ({drop.AirSeconds:0.000} s, "
                    + $"{drop.SpeedIn:0.0} m/s) and was heard; every other touchdown free");
            }

        // A walk down a one-voxel stair where the last Walk argument is true on frames 3 through
        // 18 inclusive, 16 frames, which this case treats as the window for a jump.
        using (AirSmashSelfTest.Yard jumped = StoodAt(weapon, new DropWorld(int.MaxValue, 0, 1), 200f, false))
        {
            (List<AirSmashSelfTest.Footfall> lands, int thumps, int hunches) walk = Walk(jumped, sink, System.Numerics.Vector3.UnitX, sprint: false, 150,
                Frame60, null, frame => frame >= 3 && frame <= 18);

            // The first touchdown longer than 0.5 s in the air is taken as the jump's landing.
            // Ordinary step sails are expected to be shorter.
            AirSmashSelfTest.Footfall land = walk.lands.FirstOrDefault(l => l.AirSeconds > 0.5f);

            if (land.AirSeconds <= 0f)
            {
                return Say("FLOOR: the body never jumped off the stair");
            }

            if (land.Thumps != 1 || !land.Hunched)
            {
                return Say($"a jump off a stair came down ({land.AirSeconds:0.000} s, "
                    + $"{land.SpeedIn:0.0} m/s) with {land.Thumps} thump(s), hunch {land.Hunched} - a jump lands");
            }

            // Across the whole walk there must be exactly one thump and one hunch, which means the
            // steps before and after the jump stayed silent.
            if (walk.thumps != 1 || walk.hunches != 1)
            {
                return Say($"a walk down a stair with one jump in it made {walk.thumps} thump(s) and {walk.hunches} hunch(es) - the jump's, no more");
            }

            kept.Add($"a jump off a stair: down after {land.AirSeconds:0.000} s at "
                + $"{land.SpeedIn:0.0} m/s - one thump, one hunch, and the steps around it silent");
        }

        // A walk in which a per-frame callback throws the body upward once it has been sailing off
        // a step for a while. The check is that such a throw is not mistaken for a step.
        using (AirSmashSelfTest.Yard thrown = StoodAt(weapon, new DropWorld(int.MaxValue, 0, 1), 200f, false))
        {
            bool done = false;
            int airborne = 0;
            (List<AirSmashSelfTest.Footfall> lands, int _, int _) = Walk(thrown, sink, System.Numerics.Vector3.UnitX, sprint: false, 150,
                Frame60, (y, frame, off) =>
                {
                    // airborne is counted up only on frames where off is true and no throw has
                    // happened yet, because the || operator stops evaluating early. The throw
                    // therefore fires on the sixth counted airborne frame (counts 1 to 5 return)
                    // and never again.
                    if (!off || done || ++airborne < 6) return;

                    System.Numerics.Vector3 forward = y.Player.Velocity;
                    // The current horizontal velocity is kept and the vertical part is replaced
                    // with an upward 4 converted by WorldScale.ToVoxels, so any downward speed is
                    // discarded.
                    y.Player.Hurl(new System.Numerics.Vector3(forward.X, WorldScale.ToVoxels(4f), forward.Z));
                    done = true;
                }, null);

            // If the body never sailed for six frames, nothing was thrown and the landing checks
            // below would be empty.
            if (!done)
            {
                return Say("FLOOR: the body never sailed off the stair to be thrown");
            }

            // The first touchdown over 0.3 s in the air is taken as the throw's landing, and the
            // same zero-AirSeconds default marks "none found".
            AirSmashSelfTest.Footfall land = lands.FirstOrDefault(l => l.AirSeconds > 0.3f);

            if (land.AirSeconds <= 0f)
            {
                return Say("FLOOR: no touchdown after the throw");
            }

            if (land.Thumps != 1 || !land.Hunched)
            {
                return Say($"a body thrown up mid-sail came down ({land.AirSeconds:0.000} s, "
                    + $"{land.SpeedIn:0.0} m/s) with {land.Thumps} thump(s), hunch {land.Hunched} - a throw lands");
            }

            kept.Add($"thrown up mid-sail: down after {land.AirSeconds:0.000} s at "
                + $"{land.SpeedIn:0.0} m/s - one thump, one hunch");
        }
        } finally
        {
            // Restored in finally, so later tests see the earlier sink and lead override whether
            // this test passes, fails or throws.
            Sfx.Override = previous;
            Sfx.LeadOverride = previousLead;
        }

        // Kept lines are printed with a four-space indent, and only on full success.
        Console.WriteLine("    " + string.Join("\n    ", kept));
        return true;

        // Prints the evidence marked with an asterisk and returns false, so each check can end the
        // whole test with return Say(...).
        static bool Say(string evidence)
        {
            Console.WriteLine("  *" + evidence);
            return false;
        }
    }
}
