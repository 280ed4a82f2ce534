/*
 * Self-checks for the dungeon traps (geyser, axe and crusher): the cycle law, file round-trips,
 * turned rooms, hits on players and creatures, the room editor, the drawn models and the sounds.
 * Each Check runs one scenario, prints pass or FAIL with its name, and returns 1 on failure, so
 * Run's total is the number of failing checks. Most scenarios build a real two-room dungeon
 * through Stage, or a room editor through BenchRig, in a temporary folder, and point
 * DungeonLibrary at it. Disposing the rig clears that override and deletes the folder. Keeper
 * checks lend the keeper a ClockHandle through Lend and set its seconds with ClockFor, so a cycle
 * time c becomes an exact instant. Sound checks swap the Sfx overrides for a SoundTape and restore
 * them in finally blocks.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>The traps: each hazard's law at every phase, where it hits, what it hurts, what it sounds
/// like, how the bench places and turns and saves it, and the renderer's models against the volumes.</summary>
public static class DungeonTrapsSelfTest
{
    /// <summary>
    /// The distance in voxels allowed between a drawn model's corner or bound and the matching
    /// point of the hit volume, used by RunDrawn and Mismatch for every such comparison.
    /// </summary>
    const float DrawnTolerance = 0.3f; // how far apart the model's box and the hit volume may stand
    /// <summary>
    /// All law and keeper checks fold the clock with this day length. With a 3 s period,
    /// EffectivePeriod keeps 3 s, giving exactly 200 cycles a day.
    /// </summary>
    const float DayLength = 600f;      // the day's length the checks run on
    /// <summary>
    /// The sideways speed, before WorldScale.ToVoxels converts it, that every axe throw must exceed
    /// in the latching check.
    /// </summary>
    const float AxeThrowFloor = 10f;
    const float GeyserLiftFloor = 6f;
    /// <summary>
    /// Names the environment variable holding a folder of generated room files. When it is unset or
    /// names no folder, RunGeneratedRooms prints a skip line and passes.
    /// </summary>
    const string RoomsFolderVariable = "BW_TRAP_ROOMS";

    /// <summary>
    /// Each group is itself a sum of Check results, so the value is the number of failing checks,
    /// and zero when all pass. Every check runs even after an earlier one fails, because Check
    /// catches exceptions.
    /// </summary>
    public static int Run() => 0
        + RunLaw()
        + RunFile()
        + RunTurned()
        + RunHits()
        + RunLatching()
        + RunKeeper()
        + RunCreatures()
        + RunDrawn()
        + RunHear()
        + RunBench()
        + RunGeneratedRooms();

    /// <summary>
    /// Pure-law checks call TrapLaw directly on traps built by Make with a zero origin. Anchors are
    /// therefore the room cell plus the kind's offset: a geyser's cell plus (0.5, 0, 0.5), an axe's
    /// plus (0.5, 0.5, 0.5).
    /// </summary>
    static int RunLaw() => 0
        + Check("TRAPS the law of a GEYSER: it burns only in .70-.94 of its cycle - idle, the sputter and the dying column are harmless - and a body standing in its column is in it only then", () =>
        {
            // With origin zero the anchor is (10.5, 0, 10.5). Width 3 puts the column's x and z
            // faces at 10.5 ± 1.5, that is 9 and 12, and length 10 makes it 10 tall, which is the
            // box checked below.
            PlacedTrap geyser = Make("geyser", 10, 0, 10, length: 10, width: 3);
            (Vector3 lo, Vector3 hi) body = BodyAt(new Vector3(10.5f, 0, 10.5f));
            (Vector3 lo, Vector3 hi) outside = BodyAt(new Vector3(12.650001f, 0, 10.5f));
            // A thousand evenly spaced cycle times from 0 to 0.999 sweep the whole cycle,
            // including both window edges, 0.700 and 0.940.
            for (int i = 0; i < 1000; i++)
            {
                var c = i / 1000.0;
                bool burns = TrapLaw.GeyserBurns(c);
                // The window is half-open: c = 0.70 burns and c = 0.94 does not, and both
                // GeyserBurns and GeyserHits must agree with it at every sample.
                bool expected = c is >= 0.7 and < 0.94;
                bool hit = TrapLaw.GeyserHits(geyser, c, body.lo, body.hi);
                if (burns != expected || hit != expected) return Say($"    at c = {c:0.000}: burns {burns} (want {expected}), hits a body in the column {hit}");
                if (TrapLaw.GeyserHits(geyser, c, outside.lo, outside.hi)) return Say($"    at c = {c:0.000}: a body beside the column was hit");
            }
            // One sample inside each of the four stages, in cycle order: idle at .3, sputter at
            // .6, erupt at .8 and dying at .97.
            bool stages = TrapLaw.GeyserStageAt(0.3) == GeyserStage.Idle && TrapLaw.GeyserStageAt(0.6) == GeyserStage.Sputter
                && TrapLaw.GeyserStageAt(0.8) == GeyserStage.Erupt && TrapLaw.GeyserStageAt(0.97) == GeyserStage.Die;
            // The column's height fraction is 0 before the eruption, 1 during it, and shrinking
            // while it dies, so the value at 0.95 must exceed the value at 0.98.
            bool column = TrapLaw.GeyserColumn(0.5) == 0 && TrapLaw.GeyserColumn(0.6) == 0 && TrapLaw.GeyserColumn(0.8) == 1
                && TrapLaw.GeyserColumn(0.95) is > 0 and < 1 && TrapLaw.GeyserColumn(0.95) > TrapLaw.GeyserColumn(0.98);
            var (boxLo, boxHi) = TrapLaw.GeyserBox(geyser);
            bool boxed = Near(boxLo, new Vector3(9, 0, 9)) && Near(boxHi, new Vector3(12, 10, 12));
            return stages && column && boxed || Say($"    stages {stages}, column {column}, box {boxLo} {boxHi}");
        })
        + Check("TRAPS the law of an AXE: it hangs straight down at c = 0, is at +-swing at c = .25 and .75, rotations 2 and 3 are the same swing the other way, 1 and 3 swing along z, and the blade hangs 4 voxels below the hub", () =>
        {
            // The positional arguments give rotation 0, period 3, phase 0 and length 12, with
            // Make's default 60-degree swing. The anchor is (20.5, 30.5, 20.5).
            var axe = Make("axe", 20, 30, 20, 0, 3, 0, 12);
            var down = TrapLaw.AxeAt(axe, 0);
            // At c = 0 the angle is zero, the arm points straight down, and the hub sits the arm's
            // 12 voxels below the anchor, at y 18.5.
            bool hangs = MathF.Abs(down.Angle) < 1e-6f && Near(down.Radial, -Vector3.UnitY)
                && Near(TrapLaw.AxeHub(axe, down), axe.Anchor - new Vector3(0, 12, 0));
            float right = TrapLaw.AxeAngle(axe, 0.25);
            float left = TrapLaw.AxeAngle(axe, 0.75);
            // Make's default swing of 60 degrees, in radians. AxeAngle must reach +swing at c =
            // .25 and -swing at .75.
            float swing = MathF.PI / 3f;
            bool amplitude = MathF.Abs(right - swing) < 1e-5f && MathF.Abs(left + swing) < 1e-5f;
            var outward = TrapLaw.AxeAt(axe, 0.25);
            // At +60 degrees on rotation 0 the radial is (sin 60, -cos 60, 0) = (0.866, -0.5, 0),
            // hence X above 0.86 and Y near -0.5.
            bool alongX = outward.Radial.X > 0.86f && MathF.Abs(outward.Radial.Z) < 1e-6f && MathF.Abs(outward.Radial.Y + 0.5f) < 1e-4f;
            var turned2 = Make("axe", 20, 30, 20, 2, 3, 0, 12);
            var turned1 = Make("axe", 20, 30, 20, 1, 3, 0, 12);
            var turned3 = Make("axe", 20, 30, 20, 3, 3, 0, 12);
            // Rotation 2 reverses the sign of the swing relative to rotation 0. Rotation 3 is
            // checked only at .25, where it too starts negative.
            bool negated = MathF.Abs(TrapLaw.AxeAngle(turned2, 0.25) + swing) < 1e-5f && MathF.Abs(TrapLaw.AxeAngle(turned2, 0.75) - swing) < 1e-5f
                && MathF.Abs(TrapLaw.AxeAngle(turned3, 0.25) + swing) < 1e-5f;
            var sideways = TrapLaw.AxeAt(turned1, 0.25);
            // Rotation 1 swings in the z-y plane, so the radial leans into +z and the blade's
            // normal is the x axis.
            bool alongZ = sideways.Radial.Z > 0.86f && MathF.Abs(sideways.Radial.X) < 1e-6f && Near(sideways.Normal, Vector3.UnitX);
            var corners = TrapLaw.AxeCorners(axe, down);
            // Reducing the eight corners with Min and Max gives the blade's axis-aligned bounds
            // while it hangs straight down.
            var lo = corners.Aggregate(Vector3.Min);
            var hi = corners.Aggregate(Vector3.Max);
            // Traced: the hub is at y 18.5 and the blade spans 4 voxels down to 14.5. The default
            // width 6 spreads it from x 17.5 to 23.5 about 20.5, and it is half a voxel thick, z
            // 20.25 to 20.75.
            bool blade = Near(lo, new Vector3(17.5f, 14.5f, 20.25f)) && Near(hi, new Vector3(23.5f, 18.5f, 20.75f));
            return hangs && amplitude && alongX && negated && alongZ && blade
                   || Say($"    hangs {hangs}, amplitude {amplitude} ({right}, {left}), out along x {alongX}, negated {negated}, along z {alongZ}, blade {blade} ({lo} {hi})");
        })
        + Check("TRAPS the law of a CRUSHER: it is in at rest and through the rumble (a harmless shake), its slam is monotonic from 0 to 1 and still at 1 through the hold, and it retracts smoothly back to 0", () =>
        {
            // Steps of 0.005 through rest and rumble. The extension must be exactly zero here, not
            // merely small.
            for (double c = 0; c < 0.55; c += 0.005)
                if (TrapLaw.CrusherExtension(c) != 0f) return Say($"    out at c = {c:0.000} (rest and rumble are in)");
            // The hold begins at .61, the end of the slam window tested next.
            double holdStart = 0.61;
            float last = -1f;
            // The slam window .55 to .61 is sampled in finer steps. No sample may drop below the
            // previous one by more than 1e-6, and each must stay within [0, 1].
            for (double c = 0.55; c < 0.61; c += 0.0005)
            {
                float extension = TrapLaw.CrusherExtension(c);
                // last starts at -1, so the first sample always passes the monotonic test.
                if (extension < last - 1e-6f || extension < 0f || extension > 1f)
                    return Say($"    the slam is not monotonic at c = {c:0.0000}: {extension} after {last}");
                last = extension;
            }
            // Just before .61 the head must be within 0.03 of fully out. From .61 to .74 it must
            // then be exactly 1.
            if (MathF.Abs(TrapLaw.CrusherExtension(0.6099) - 1f) > 0.03f)
                return Say($"    the slam is not all the way out by its end: {TrapLaw.CrusherExtension(0.6099)}");
            for (double c = holdStart; c < 0.74; c += 0.005)
                if (TrapLaw.CrusherExtension(c) != 1f) return Say($"    not fully out through the hold at c = {c:0.000}");
            // last is reset to 2, so the first retraction sample, which is at most 1, passes the
            // non-increasing test.
            last = 2f;
            for (double c = 0.74; c < 1; c += 0.0005)
            {
                float extension = TrapLaw.CrusherExtension(c);
                if (extension > last + 1e-6f || extension < 0f || extension > 1f)
                    return Say($"    the retraction is not monotonic at c = {c:0.0000}: {extension} after {last}");
                last = extension;
            }
            // By 0.9999 the head must be back to within a thousandth of zero.
            if (TrapLaw.CrusherExtension(0.9999) > 0.001f) return Say("    not back in by the end of the cycle");
            // The acceleration test: the extension gained over the slam's second half (.58 to .61)
            // must exceed 1.5 times the gain over its first half (.55 to .58).
            float early = TrapLaw.CrusherExtension(0.58) - TrapLaw.CrusherExtension(0.55);
            float late = TrapLaw.CrusherExtension(0.61) - TrapLaw.CrusherExtension(0.58);
            bool accelerating = late > early * 1.5f;
            // The rumble from .45 to .55 is sampled in 200 steps of 0.0005. Some sample must shake
            // more than 0.04 and none more than 0.08, and outside the rumble, at .3 and .56, the
            // shake is exactly zero.
            bool shakes = Enumerable.Range(0, 200).Any(i => MathF.Abs(TrapLaw.CrusherShake(0.45 + i * 0.0005, 3)) > 0.04f)
                && Enumerable.Range(0, 200).All(i => MathF.Abs(TrapLaw.CrusherShake(0.45 + i * 0.0005, 3)) <= 0.080001f)
                && TrapLaw.CrusherShake(0.3, 3) == 0f && TrapLaw.CrusherShake(0.56, 3) == 0f;
            // CrusherSlamming is the half-open window [.55, .61). It is true at .55 and .6, and
            // false at .54, at .61 and during the retraction at .9.
            bool slamWindow = TrapLaw.CrusherSlamming(0.55) && TrapLaw.CrusherSlamming(0.6) && !TrapLaw.CrusherSlamming(0.54)
                && !TrapLaw.CrusherSlamming(0.61) && !TrapLaw.CrusherSlamming(0.9);
            return accelerating && shakes && slamWindow || Say($"    accelerating {accelerating} ({early} then {late}), shakes {shakes}, the slam window {slamWindow}");
        })
        + Check("TRAPS the effective period always divides the day's length (so the day clock, which wraps at midnight, is continuous across it), and a trap's cycle is the same either side of the wrap", () =>
        {
            // The day lengths include one that common periods do not divide (777) and a short one
            // (90). The periods range from far below the day to far above it.
            foreach (double day in new[] { 600d, 300d, 1200d, 777d, 90d })
                foreach (double period in new[] { 0.1, 0.5, 1d, 2.2, 3d, 3.6, 7.77, 40d, 5000d })
                {
                    double effective = TrapLaw.EffectivePeriod(period, day);
                    double cycles = day / effective;
                    // The day divided by the effective period must be a whole number of at least
                    // one, so even a 5000 s period has to fold to the whole day or a divisor of
                    // it.
                    if (MathF.Abs((float)(cycles - Math.Round(cycles))) > 1e-9 || cycles < 1)
                        return Say($"    period {period} in a day of {day}: P = {effective}, {cycles} cycles to the day");
                    // For ordinary periods, 0.5 s up to half the day, the rounding may not move
                    // the period by more than half of itself. For example, 3.6 s in a 777 s day
                    // must land between 1.8 and 5.4 s.
                    if (effective > day || period >= 0.5 && period < day / 2 && Math.Abs(effective - period) > period * 0.5)
                        return Say($"    period {period} in a day of {day}: P = {effective} is not near it");
                }
            if (TrapLaw.EffectivePeriod(3, 600) != 3) return Say("    a three-second trap in the default day is not three seconds");
            // 600 / 3.6 is not whole (about 166.67 cycles), so this axe exercises a period that
            // EffectivePeriod has to adjust. Phase 0.37 moves its cycle off the day's start.
            var axe = Make("axe", 0, 20, 0, 0, 3.6f, 0.37f, 8);
            foreach (double t in new[] { 0, 0.123, 1.5, 17.77, 299.9 })
            {
                // The same instant one whole day later must give the same cycle position.
                double after = TrapLaw.Cycle(axe, 600 + t, 600);
                double before = TrapLaw.Cycle(axe, t, 600);
                // The gap is compared modulo 1, so positions just under 1 and just over 0 count as
                // equal.
                double gap = Math.Abs(after - before);
                if (Math.Min(gap, 1 - gap) > 1e-9) return Say($"    the cycle at the wrap: {after} vs {before} at {t}");
            }
            return true;
        })
        + Check("TRAPS the same clock and the same trap give the same pose on two independent evaluations (the online parity premise): two builds of one dungeon, at the same instants, agree to the bit", () =>
        {
            // Three traps with explicit, non-default numbers, so the two builds have many fields
            // on which they could disagree.
            using var rig = Stage(room => room.Traps =
            [
                new RoomTrap { Kind = "axe", X = 20, Y = 12, Z = 20, Rotation = 1, Period = 3.2f, Phase = 0.3f, Length = 6, Swing = 55f },
                new RoomTrap { Kind = "crusher", X = 5, Y = 0, Z = 5, Rotation = 3, Length = 9, Width = 5, Height = 7, Period = 2.5f },
                new RoomTrap { Kind = "geyser", X = 30, Y = 0, Z = 30, Width = 5, Length = 12, Phase = 0.9f },
            ]);
            // Two independent builds from the same feature. Their cycles, poses and heads are
            // compared with exact equality, not a tolerance.
            var one = DungeonTraps.Build(rig.Feature);
            var two = DungeonTraps.Build(rig.Feature);
            // Build must produce one PlacedTrap per RoomTrap: three in, three out, on both builds.
            if (one.All.Count != 3 || two.All.Count != 3) return Say($"    built {one.All.Count} and {two.All.Count} traps from three");
            foreach (double t in new[] { 0, 0.7, 12.345, 599.99, 4000.5 })
                for (int i = 0; i < 3; i++)
                {
                    double c1 = TrapLaw.Cycle(one.All[i], t, DayLength);
                    double c2 = TrapLaw.Cycle(two.All[i], t, DayLength);
                    if (c1 != c2) return Say($"    trap {i} at {t}: cycle {c1} vs {c2}");
                    var pose1 = TrapLaw.AxeAt(one.All[0], c1);
                    var pose2 = TrapLaw.AxeAt(two.All[0], c2);
                    if (pose1 != pose2) return Say($"    the axe at {t}: {pose1} vs {pose2}");
                    var head1 = TrapLaw.CrusherHead(one.All[1], TrapLaw.CrusherExtension(c1), 0f);
                    var head2 = TrapLaw.CrusherHead(two.All[1], TrapLaw.CrusherExtension(c2), 0f);
                    if (head1.Item1 != head2.Item1 || head1.Item2 != head2.Item2) return Say($"    the crusher's head at {t} differs");
                }
            return true;
        })
        + Check("TRAPS a trap stands where a marker at its cell stands: room-local to world by the room's place and the dungeon's, exactly as DungeonFeature.MarkerWorld does", () =>
        {
            // Traps and markers at the same cells must land on the same world points, so the
            // conversion is checked against MarkerWorld rather than against hand-computed numbers.
            using var rig = Stage(room => room.Traps =
            [
                new RoomTrap { Kind = "geyser", X = 7, Y = 0, Z = 9 },
                new RoomTrap { Kind = "axe", X = 3, Y = 14, Z = 11, Length = 8 },
                new RoomTrap { Kind = "crusher", X = 12, Y = 2, Z = 20, Rotation = 0, Length = 6, Width = 5 },
            ]);
            // Converts a room cell through MarkerWorld for the hall and returns it as a
            // System.Numerics vector.
            Vector3 Marker(int x, int y, int z)
            {
                var w = rig.Feature.MarkerWorld(rig.HallIndex, new RoomMarker { X = x, Y = y, Z = z });
                return new Vector3(w.X, w.Y, w.Z);
            }
            var traps = DungeonTraps.Build(rig.Feature);
            var geyser = traps.All[0];
            var axe = traps.All[1];
            var crusher = traps.All[2];
            // Each kind adds its own offset to the cell corner. A geyser centres in x and z on the
            // floor, an axe hangs from the centre of its cell, and a crusher at rotation 0 is
            // centred only in x.
            bool g = Near(geyser.Anchor, Marker(7, 0, 9) + new Vector3(0.5f, 0, 0.5f));
            bool a = Near(axe.Anchor, Marker(3, 14, 11) + new Vector3(0.5f, 0.5f, 0.5f));
            bool c = Near(crusher.Anchor, Marker(12, 2, 20) + new Vector3(0.5f, 0, 0));
            // Every trap's Room must be the hall's index. InRoom must return all three for the
            // hall and none for the antechamber at index 0.
            bool rooms = traps.All.All(t => t.Room == rig.HallIndex) && traps.InRoom(rig.HallIndex).Count == 3 && traps.InRoom(0).Count == 0;
            return g && a && c && rooms || Say($"    geyser {geyser.Anchor}, axe {axe.Anchor}, crusher {crusher.Anchor}; rooms {rooms}");
        });

    /// <summary>
    /// Bench checks drive the room editor through its ForChecks hooks on a BenchRig whose hall is
    /// 24 x 16 x 24, with a single stone block at (10, 3, 10).
    /// </summary>
    static int RunBench() => 0
        + Check("TRAPS the room bench places a trap with the brief's defaults on a click - a geyser 3 wide and 10 tall; an axe with its pivot at the cell, its arm the clear drop below it less five (read off what is solid under it) and a swing of 60; a crusher 6 x 6 x 7 slamming away from the wall it was put on - and refuses a click outside the room", () =>
        {
            using var rig = new BenchRig();
            var bench = rig.Bench;
            bench.SelectTrapForChecks("geyser");
            bench.PlaceForChecks("Trap", "", 5, 0, 7);     // the floor's middle
            bench.SelectTrapForChecks("axe");
            // Over open floor the clear drop from y 12 is the 12 cells y 0 to 11, so the arm comes
            // out 12 - 5 = 7.
            bench.PlaceForChecks("Trap", "", 16, 12, 16);  // over the floor
            // Over the pillar, the stone at y 3 leaves only y 4 to 11 clear, eight cells, so the
            // arm comes out 8 - 5 = 3.
            bench.PlaceForChecks("Trap", "", 10, 12, 10);  // over the pillar
            bench.SelectTrapForChecks("crusher");
            // Each wall gives its crusher the rotation that slams into the room: the -x wall gives
            // rotation 3 (toward +x), +x gives 1, -z gives 0 (toward +z), and +z gives 2.
            bench.PlaceForChecks("Trap", "", 1, 0, 12);    // on the -x wall
            bench.PlaceForChecks("Trap", "", 22, 0, 12);   // on +x
            bench.PlaceForChecks("Trap", "", 12, 0, 1);    // on -z
            bench.PlaceForChecks("Trap", "", 12, 0, 22);   // on +z
            // Counted before the outside click, so the check can tell that the click at (99, 0,
            // 99) added nothing.
            int counted = bench.TrapsForChecks.Count;
            bench.PlaceForChecks("Trap", "", 99, 0, 99);   // outside the room
            var going = bench.TrapsForChecks;
            if (counted != 7 || going.Count != 7) return Say($"    {going.Count} traps stand after seven clicks and one outside the room");

            var geyser = going[0];
            // A geyser placed with no width or length reads the defaults through RoomTraps: length
            // 10 and width 3.
            bool g = geyser != null && geyser.Kind == "geyser" && geyser.X == 5 && geyser.Y == 0 && geyser.Z == 7
                && RoomTraps.LengthOf(going[0]) == 10 && RoomTraps.WidthOf(going[0]) == 3;
            geyser = going[1];
            // A new axe gets length 7 from the clear-drop rule, a 60-degree swing and rotation 0.
            bool a1 = geyser != null && geyser.Kind == "axe" && geyser.X == 16 && geyser.Y == 12 && geyser.Z == 16
                && geyser.Length == 7 && going[1].Swing == 60f && going[1].Rotation == 0;
            geyser = going[2];
            bool a2 = geyser != null && geyser.Kind == "axe" && geyser.X == 10 && geyser.Y == 12 && geyser.Z == 10
                && geyser.Length == 3;
            geyser = going[3];
            // Every crusher keeps the 6 x 6 x 7 default and stands at y 0, whichever wall it went
            // on.
            bool c0 = geyser != null && geyser.Kind == "crusher" && geyser.Rotation == 3
                && geyser.Length == 6 && geyser.Width == 6 && geyser.Height == 7
                && going[4].Rotation == 1 && going[5].Rotation == 0 && going[6].Rotation == 2
                && going.Skip(3).All(t => t.Y == 0);
            return g && a1 && a2 && c0 || Say($"    geyser {g}, axe over the floor {a1} ({going[1].Length})," +
                $" axe over the pillar {a2} ({going[2].Length}), crushers {c0} ({string.Join(",", going.Skip(3).Select(t => t.Rotation))})");
        })
        + Check("TRAPS the bench turns a trap - R turns the one about to be placed (a turned crusher keeps its turn, an axe takes its swing plane), the card's TURN a standing one - and removes it (right click, the card's X), and the card's PERIOD steps by 0.1 s and PHASE by 0.05", () =>
        {
            // Three placements with R presses between them, then card edits on the standing traps.
            using var rig = new BenchRig();
            var bench = rig.Bench;
            bench.SelectTrapForChecks("crusher");
            bench.PlaceForChecks("Trap", "", 1, 0, 12);
            // A pending R between placements. Given the -x wall's own rotation 3, the second
            // crusher must come out at rotation 1, and the axe, placed after a further R, at 2.
            bench.RotateForChecks();
            bench.PlaceForChecks("Trap", "", 1, 0, 6);
            bench.RotateForChecks();
            bench.SelectTrapForChecks("axe");
            bench.PlaceForChecks("Trap", "", 14, 12, 14);
            var going = bench.TrapsForChecks.ToList();
            // The list is copied with ToList, so the references held here stay valid when the
            // bench later removes entries.
            bool r0 = going[0].Rotation == 3 && going[1].Rotation == 1 && going[2].Rotation == 2;
            // TURN steps a standing crusher a quarter at a time; four bring it home.
            bench.TurnTrapForChecks(0);
            // Each TURN adds a quarter turn modulo four: 3 → 0 → 1 after two presses, then 2 → 3
            // after two more.
            bench.TurnTrapForChecks(0);
            bool r1 = going[0].Rotation == 1;
            bench.TurnTrapForChecks(0);
            bench.TurnTrapForChecks(0);
            bool r2 = going[0].Rotation == 3;
            // PERIOD and PHASE step from the card.
            var axe = going[2];
            // Period and phase are set directly on the shared RoomTrap, which the bench's step
            // hook then changes in place.
            axe.Period = 3f;
            axe.Phase = 0.95f;
            // Two steps up and one back: 3.0 → 3.1 → 3.2 → 3.1.
            bench.StepTrapForChecks(2, true, 1);
            bench.StepTrapForChecks(2, true, 1);
            bench.StepTrapForChecks(2, true, -1);                                 // and back
            bool p0 = MathF.Abs(axe.Period - 3.1f) < 1e-4f;
            bench.StepTrapForChecks(2, false, 1);                                 // 0.0, not 1.0 (the law wraps at one anyway)
            bool p1 = MathF.Abs(axe.Phase) < 1e-4f;
            // Two more phase steps from 0.0 give 0.05 and then 0.1.
            bench.StepTrapForChecks(2, false, 1);
            bench.StepTrapForChecks(2, false, 1);
            bool p2 = MathF.Abs(axe.Phase - 0.1f) < 1e-4f;
            // The period starts at the 0.5 s floor, so a step down must leave it at 0.5.
            axe.Period = 0.5f;
            bench.StepTrapForChecks(2, true, -1);                                 // floored
            bool p3 = axe.Period >= 0.4999f;
            // right click: removed from the list and off the card
            bench.RemoveTrapForChecks(1);
            // After removing index 1, the remaining entries are the very same objects in the same
            // order.
            bool rm = bench.TrapsForChecks.Count == 2 && ReferenceEquals(bench.TrapsForChecks[0], going[0]) && ReferenceEquals(bench.TrapsForChecks[1], going[2]);
            bench.RemoveTrapForChecks(0);
            bench.RemoveTrapForChecks(0);
            bool rm2 = bench.TrapsForChecks.Count == 0;
            return r0 && r1 && r2 && p0 && p1 && p2 && p3 && rm && rm2 || Say($"    pending turns {r0} ({string.Join(",", going.Select(t => t.Rotation))}), card TURN {r1}, wraps {r2}, period {p0} ({axe.Period}), phase wraps {p1}, phase {p2} ({axe.Phase}), floored {p3}, removal {rm}, emptied {rm2}");
        })
        + Check("TRAPS traps survive SAVE ROOM and read back from the file, a trap outside the room's box is dropped on save (as a marker is), and a room whose traps were all removed saves no \"traps\" key", () =>
        {
            using var rig = new BenchRig();
            var bench = rig.Bench;
            bench.SelectTrapForChecks("geyser");
            bench.PlaceForChecks("Trap", "", 5, 0, 5);
            bench.SelectTrapForChecks("axe");
            bench.PlaceForChecks("Trap", "", 16, 12, 16);
            // Steps trap 1's period and phase once each: the new axe's default period 3 becomes
            // 3.1 and its phase 0 becomes 0.05, both of which the file must keep.
            bench.StepTrapForChecks(1, true, 1);
            bench.StepTrapForChecks(1, false, 1);
            // two outside the room's box
            bench.AddTrapForChecks(new RoomTrap { Kind = "crusher", X = 90, Y = 0, Z = 4, Length = 6 });
            bench.AddTrapForChecks(new RoomTrap { Kind = "geyser", X = 4, Y = 0, Z = -3 });
            // SaveRoomForChecks returns false when the save is refused, and only then does the
            // check stop early.
            if (!bench.SaveRoomForChecks()) return Say("    the save was refused");
            var onDisk = rig.HallOnDisk();
            var traps = onDisk?.Traps;
            if (traps == null || traps.Count != 2)
                return Say($"    {onDisk?.Traps?.Count.ToString() ?? "no"} traps on disk, two expected (the two outside the box dropped)");
            var trap = traps[0];
            bool kept = trap != null && trap.Kind == "geyser" && trap.X == 5 && trap.Z == 5;
            trap = traps[1];
            kept = kept && trap != null && trap.Kind == "axe" && trap.X == 16 && trap.Y == 12 && trap.Z == 16 && trap.Length == 7
                && MathF.Abs(traps[1].Period - 3.1f) < 1e-4f && MathF.Abs(traps[1].Phase - 0.05f) < 1e-4f;
            // The save also prunes the bench's own list, leaving the two traps inside the box.
            bool dropped = bench.TrapsForChecks.Count == 2;
            // Reopening the hall reads it back, and it must still hold both traps.
            bench.EditRoomForChecks(1);
            bool reopened = bench.TrapsForChecks.Count == 2;
            bench.RemoveTrapForChecks(0);
            bench.RemoveTrapForChecks(0);
            bench.SaveRoomForChecks();
            // Once both traps are removed, the saved file must contain no "traps" text in any
            // letter case, and the loaded room's Traps must be null.
            bool noKey = !rig.HallFileText().Contains("traps", StringComparison.OrdinalIgnoreCase) && rig.HallOnDisk()?.Traps == null;
            return kept && dropped && reopened && noKey || Say($"    kept {kept}, the bench dropped them too {dropped}, reopened {reopened}, no key once emptied {noKey}");
        })
        + Check("TRAPS the bench SHOWS every trap: drawn headless, each trap adds its models' quads to the viewport (and the room with none adds none), a geyser's vent and column, an axe's arm and blade, a crusher's head - and the tool's own ghost, and nothing throws", () =>
        {
            using var rig = new BenchRig();
            var bench = rig.Bench;
            // Drawn first with no traps, to get a baseline trap quad count that must be zero.
            bench.DrawRoomForChecks(1920, 1080);
            int empty = bench.TrapQuadsForChecks;
            bench.SelectTrapForChecks("geyser");
            bench.PlaceForChecks("Trap", "", 5, 0, 5);
            bench.DrawRoomForChecks(1920, 1080);
            int oneGeyser = bench.TrapQuadsForChecks;
            bench.SelectTrapForChecks("axe");
            bench.PlaceForChecks("Trap", "", 16, 12, 16);
            bench.DrawRoomForChecks(1920, 1080);
            int oneAxe = bench.TrapQuadsForChecks;
            bench.SelectTrapForChecks("crusher");
            bench.PlaceForChecks("Trap", "", 1, 0, 12);
            bench.DrawRoomForChecks(1920, 1080);
            int oneCrusher = bench.TrapQuadsForChecks;
            // Four more frames at another viewport size. The count only has to stay above zero
            // once the phases have moved.
            for (int i = 0; i < 4; i++) bench.DrawRoomForChecks(1280, 720);    // the phases sweep, as frames do
            int swept = bench.TrapQuadsForChecks;
            // TrapAheadForChecks reports the trap the selected tool would place at a cell without
            // adding it, so the list must still hold three.
            var ahead = bench.TrapAheadForChecks(12, 12, 12);                       // the tool's own, where a click would stand one
            bool ghost = ahead != null && ahead.Kind == "crusher" && bench.TrapsForChecks.Count == 3;
            // Each added kind must strictly raise the quad count, so a kind that drew nothing
            // would fail here.
            return empty == 0 && oneGeyser > 0 && oneAxe > oneGeyser && oneCrusher > oneAxe && swept > 0 && ghost
                   || Say($"    quads: none {empty}, geyser {oneGeyser}, +axe {oneAxe}, +crusher {oneCrusher}, again {swept}; ghost {ghost}");
        });

    /// <summary>
    /// Turned-room checks compare RoomTurn.Rotate's output with independently computed cells and
    /// rotations, and compare hit tests on turned copies with the same tests on the unturned traps.
    /// </summary>
    static int RunTurned() => 0
        + Check("TRAPS a room placed TURNED has its traps on the turned cells with the turned rotation (an axe's swing axis flips with each quarter turn, a crusher slams the way a prop faces after the turn), whatever the face's width", () =>
        {
            // A 30 x 20 x 24 room. The expected cell after each turn is worked out below and
            // compared with RoomTurn.Rotate.
            var traps = new List<RoomTrap>
            {
                new() { Kind = "geyser", X = 4, Y = 0, Z = 9, Width = 5, Length = 7 },
                new() { Kind = "axe", X = 11, Y = 15, Z = 3, Rotation = 0, Length = 8 },
                new() { Kind = "axe", X = 6, Y = 15, Z = 14, Rotation = 3, Length = 8, Width = 7 },
            };
            // Eight crushers: one for each rotation, at both an odd and an even face width.
            foreach (int width in new[] { 5, 6 })
                for (int rot = 0; rot < 4; rot++)
                    traps.Add(new RoomTrap { Kind = "crusher", X = 7 + rot, Y = 1, Z = 12 - rot, Rotation = rot, Length = 6, Width = width, Height = 7 });
            var design = new DungeonRoomBlueprint { Id = "tt_room", InteriorX = 30, InteriorY = 20, InteriorZ = 24, Traps = traps };
            for (int turns = 1; turns <= 3; turns++)
            {
                var turned = RoomTurn.Rotate(design, turns);
                var list = turned.Traps;
                if (list == null || list.Count != traps.Count)
                    return Say($"    {turns} turn(s): {turned.Traps?.Count.ToString() ?? "no list"} traps came back of {traps.Count}");
                for (int i = 0; i < traps.Count; i++)
                {
                    // The room's width and depth start as the design's interior X and Z, and they
                    // swap at each quarter turn.
                    int x = traps[i].X, z = traps[i].Z, width = design.InteriorX, depth = design.InteriorZ;
                    // One quarter turn maps (x, z) to (depth - 1 - z, x). For the geyser at (4, 9)
                    // in the 30-wide, 24-deep room that gives (14, 4), and the room becomes 24
                    // wide and 30 deep for the next turn.
                    for (int t = 0; t < turns; t++)
                    {
                        (x, z) = (depth - 1 - z, x);
                        (width, depth) = (depth, width);
                    }
                    // Rotation advances one step per turn, wrapped into 0 to 3 by & 3, so rotation
                    // 3 becomes 0 after one turn.
                    int rotation = (traps[i].Rotation + turns) & 3;
                    // Crusher cells are not compared with this formula; their placement is covered
                    // by the hit-agreement check that follows. Rotation, Y and kind are compared
                    // for every trap.
                    if (traps[i].Kind != "crusher" && (list[i].X != x || list[i].Z != z))
                        return Say($"    {turns} turn(s), trap {i} ({traps[i].Kind}): cell ({list[i].X}, {list[i].Z}), expected ({x}, {z})");
                    if (list[i].Rotation != rotation || list[i].Y != traps[i].Y || list[i].Kind != traps[i].Kind)
                        return Say($"    {turns} turn(s), trap {i}: rotation {list[i].Rotation} (want {rotation})");
                    // The low bit of the rotation selects the swing plane. XOR-ing the turned and
                    // unturned rotations and testing bit 0 shows whether the plane flipped, which
                    // must happen on odd turn counts only.
                    if (traps[i].Kind == "axe" && (((list[i].Rotation ^ traps[i].Rotation) & 1) == 0) != (turns % 2 == 0))
                        return Say($"    {turns} turn(s), trap {i}: the swing axis did not flip");
                    if (list[i].Length != traps[i].Length || list[i].Width != traps[i].Width || list[i].Period != traps[i].Period || list[i].Swing != traps[i].Swing)
                        return Say($"    {turns} turn(s), trap {i}: a number changed");
                }
                // Rotate must leave the design it was given unchanged: its first trap still reads
                // x 4 and rotation 0 after every turn.
                if (design.Traps![0].X != 4 || design.Traps[0].Rotation != 0) return Say("    the turn changed the design it was made from");
            }
            // Four quarter turns must bring every trap back to its cell and rotation.
            var home = RoomTurn.Rotate(design, 4).Traps!;
            for (int i = 0; i < traps.Count; i++)
                if (home[i].X != traps[i].X || home[i].Z != traps[i].Z || home[i].Rotation != traps[i].Rotation)
                    return Say($"    four turns did not bring trap {i} home: ({home[i].X}, {home[i].Z}) rot {home[i].Rotation}");
            // A room with no traps list stays without one after turning, rather than gaining an
            // empty list.
            if (RoomTurn.Rotate(new DungeonRoomBlueprint { Id = "tt_none", InteriorX = 8, InteriorY = 8, InteriorZ = 8 }, 1).Traps != null)
                return Say("    a room with no traps came back with a list");
            return true;
        })
        + Check("TRAPS a hit test on the turned copy agrees with the same test on the original, positions mapped: every kind, every turn, bodies all through each volume's neighbourhood at many points of the cycle", () =>
        {
            // a small design with one of each
            var traps = new List<RoomTrap>
            {
                new() { Kind = "geyser", X = 8, Y = 0, Z = 9, Width = 5, Length = 7, Period = 3.3f, Phase = 0.2f },
                new() { Kind = "axe", X = 11, Y = 15, Z = 10, Rotation = 0, Length = 8, Width = 6, Swing = 70f, Phase = 0.1f },
                new() { Kind = "axe", X = 14, Y = 15, Z = 6, Rotation = 3, Length = 7, Swing = 50f },
            };
            foreach (int width in new[] { 5, 6 })             // an odd face and an even one
                for (int rot = 0; rot < 4; rot++)
                    traps.Add(new RoomTrap { Kind = "crusher", X = 6 + rot * 2, Y = 1, Z = 8 + rot, Rotation = rot, Length = 6, Width = width, Height = 7, Phase = 0.05f * rot });
            // A 28 x 24 x 20 room. The Random is seeded with 77, so the sampled points are the
            // same on every run.
            var design = new DungeonRoomBlueprint { Id = "tt_hit", InteriorX = 28, InteriorY = 24, InteriorZ = 20, Traps = traps };
            var random = new Random(77);
            int hits = 0, samples = 0;
            for (int turns = 1; turns <= 3; turns++)
            {
                var turned = RoomTurn.Rotate(design, turns);
                for (int i = 0; i < traps.Count; i++)
                {
                    // Both traps are built with the same room, index and zero origin, so the turn
                    // is the only difference between them.
                    var original = PlacedTrap.From(traps[i], 0, i, Vector3.Zero)!;
                    var copy = PlacedTrap.From(turned.Traps![i], 0, i, Vector3.Zero)!;
                    for (int trial = 0; trial < 1500; trial++)
                    {
                        // a point in the original's sweep, padded a voxel and a half, so the misses happen too
                        var point = original.SweepMin - Vector3.One * 1.5f + (original.SweepMax - original.SweepMin + Vector3.One * 3) *
                            new Vector3(random.NextSingle(), random.NextSingle(), random.NextSingle());
                        // the same point, carried through the turn the way the room is
                        var carried = point;
                        // The point is carried with the same width and depth swap as the cells.
                        // TurnPoint takes the depth that holds before each turn.
                        int depth = design.InteriorZ, width2 = design.InteriorX;
                        for (int t = 0; t < turns; t++)
                        {
                            carried = RoomTraps.TurnPoint(carried, depth);
                            (depth, width2) = (width2, depth);
                        }
                        // One random cycle time per sample, shared by both tests so the trap's
                        // state is the same in each.
                        double c = random.NextDouble();
                        bool openHit = Hit(original, c, point), turnedHit = Hit(copy, c, carried);
                        samples++;
                        if (openHit) hits++;
                        if (openHit != turnedHit)
                            return Say($"    {turns} turn(s), trap {i} ({traps[i].Kind} rot {traps[i].Rotation}, width {traps[i].Width}): at c = {c:0.000} the original says {openHit} at {point}, the turned copy {turnedHit} at {carried}");
                    }
                }
            }
            // 3 turns x 11 traps x 1500 trials gives 49,500 samples. At least 500 must be hits,
            // showing that the padded sampling reaches inside the volumes.
            return hits > 500 || Say($"    only {hits} of {samples} samples were hits - the sampling is not reaching the volumes");
        })
        + Check("TRAPS a dungeon that names a room TURNED hands its keeper the turned traps: the layout's room carries the traps RoomTurn made, and the world's traps stand on them", () =>
        {
            // The hall is referenced with one quarter turn, so the layout holds the turned room.
            using var rig = Stage(
                room => room.Traps = [
                    new RoomTrap { Kind = "crusher", X = 10, Y = 1, Z = 12, Rotation = 0, Length = 6, Width = 6 },
                    new RoomTrap { Kind = "axe", X = 20, Y = 14, Z = 8, Rotation = 0, Length = 8 },
                ],
                turns: 1);
            var feature = rig.Feature;
            var placed = feature.Layout.Rooms[rig.HallIndex];
            // RoomTurn.Rotate applied to the hall blueprint directly gives the reference list that
            // the layout's room must match.
            var turned = RoomTurn.Rotate(rig.Hall, 1).Traps!;
            var inLayout = placed.Room.Traps;
            if (inLayout == null || inLayout.Count != 2) return Say("    the layout's turned room has no traps");
            for (int i = 0; i < 2; i++)
                if (inLayout[i].X != turned[i].X || inLayout[i].Z != turned[i].Z || inLayout[i].Rotation != turned[i].Rotation)
                    return Say($"    trap {i} is at ({inLayout[i].X}, {inLayout[i].Z}) rot {inLayout[i].Rotation}, RoomTurn says ({turned[i].X}, {turned[i].Z}) rot {turned[i].Rotation}");

            var traps = DungeonTraps.Build(feature);
            // LocalToWorld returns a tuple whose three items are the world position of the placed
            // room's corner.
            var world = feature.LocalToWorld(placed.X, placed.Y, placed.Z);    // the room's place in the world
            var crusher = traps.All.First(t => t.Kind == TrapKind.Crusher);
            var expected = new Vector3(world.Item1, world.Item2, world.Item3) + RoomTraps.Anchor(turned[0]);
            // The crusher began at rotation 0, slamming toward +z. One turn makes it rotation 1,
            // whose slam direction is -x, written (-1, 0).
            return Near(crusher.Anchor, expected) && crusher.Rotation == 1 && crusher.Slam == (-1, 0)
                || Say($"    the crusher stands at {crusher.Anchor}, rot {crusher.Rotation}; the turned design says {expected}");
        });

    /// <summary>
    /// Builds a PlacedTrap with room 0 and index 0, at the origin unless one is given, for checks
    /// that need no dungeon. From returns null for an unknown kind; the ! only silences the
    /// compiler, so callers must pass a known kind. Zero length, width or height take the kind's
    /// defaults, as the compact-format check shows.
    /// </summary>
    static PlacedTrap Make(string kind, int x, int y, int z, int rotation = 0, float period = 3f, float phase = 0f,
        int length = 0, int width = 0, int height = 0, float swing = 60f, float damage = 0f, Vector3 origin = default) =>
        PlacedTrap.From(new RoomTrap { Kind = kind, X = x, Y = y, Z = z, Rotation = rotation, Period = period, Phase = phase,
            Length = length, Width = width, Height = height, Swing = swing, Damage = damage }, 0, 0, origin)!;

    /// <summary>
    /// The body box of a player standing at those feet, using the player's own width and height, so
    /// every hit test measures a real player's size.
    /// </summary>
    static (Vector3 lo, Vector3 hi) BodyAt(Vector3 feet) => TrapLaw.BodyBox(feet, Player.Width, Player.Height);

    /// <summary>Whether a body standing with its feet at <paramref name="feet"/> is in the trap at cycle time c.</summary>
    static bool Hit(PlacedTrap trap, double c, Vector3 feet)
    {
        var (lo, hi) = BodyAt(feet);
        // Any kind that is neither geyser nor axe is tested as a crusher, at the extension the law
        // gives for c.
        return trap.Kind switch
        {
            TrapKind.Geyser => TrapLaw.GeyserHits(trap, c, lo, hi),
            TrapKind.Axe => TrapLaw.AxeHits(trap, c, lo, hi),
            _ => TrapLaw.CrusherOverlaps(trap, TrapLaw.CrusherExtension(c), lo, hi),
        };
    }

    /// <summary>
    /// The tolerance applies to the Euclidean distance, not to each axis: 1e-3 allows about 0.0006
    /// on all three axes at once.
    /// </summary>
    static bool Near(Vector3 a, Vector3 b, float tolerance = 1e-3f) => Vector3.Distance(a, b) <= tolerance;

    /// <summary>
    /// A fresh folder path under the system temp directory, made unique by a GUID, so repeated runs
    /// never share files. The folder itself is not created here.
    /// </summary>
    static string TempDir(string tag) => Path.Combine(Path.GetTempPath(), $"belnozo-traps-{tag}-{Guid.NewGuid():N}");

    /// <summary>
    /// Deletion errors from locked files are swallowed, so a leftover temp folder cannot fail a
    /// check.
    /// </summary>
    static void Cleanup(string dir) { if (Directory.Exists(dir)) { try { Directory.Delete(dir, true); } catch (IOException) { } } }

    /// <summary>
    /// Prints the detail line and returns false, so a check can write `ok || Say(...)` and report
    /// only when the condition fails.
    /// </summary>
    static bool Say(string line) { Console.WriteLine(line); return false; }

    /// <summary>
    /// An exception counts as a failure and is printed before the verdict line, so a throwing check
    /// never stops the rest of Run.
    /// </summary>
    static int Check(string name, Func<bool> test)
    {
        bool passed;
        try { passed = test(); }
        catch (Exception e) { Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}"); passed = false; }
        Console.WriteLine($"  {(passed ? "pass" : "FAIL")}  {name}");
        return passed ? 0 : 1;
    }

    /// <summary>An antechamber holding the dungeon's one door and a hall shaped by the check, both from a blueprint.</summary>
    static Rig Stage(Action<DungeonRoomBlueprint> shape, int tier = 1, int turns = 0)
    {
        // The antechamber has one socket, on its north wall at offset 6, and an exit portal
        // marker. The hall's only socket is on its south wall at offset 22, the middle of its
        // 44-wide wall.
        var antechamber = new DungeonRoomBlueprint { Id = "tr_ante", Name = "tr_ante", Type = "fight", InteriorX = 12, InteriorY = 8, InteriorZ = 12, Sockets = [new RoomSocket { Wall = "north", Offset = 6 }] };
        antechamber.Markers.Add(new RoomMarker { Kind = "exitPortal", X = 6, Y = 1, Z = 2 });
        var hall = new DungeonRoomBlueprint { Id = "tr_hall", Name = "tr_hall", Type = "fight", InteriorX = 44, InteriorY = 36, InteriorZ = 44, Sockets = [new RoomSocket { Wall = "south", Offset = 22 }] };
        // The caller's shaping runs before anything is saved, so the traps set here are what the
        // databases write.
        shape(hall);
        // The antechamber's north socket is joined to room 1, the hall, and the hall reference
        // carries the requested quarter turns.
        var dungeon = new DungeonBlueprint
        {
            Id = "tr_probe", Name = "Trap Probe", Tier = tier,
            Rooms = [new DungeonRoomRef { Ref = antechamber.Id, Sockets = { ["north"] = 1 } }, new DungeonRoomRef { Ref = hall.Id, Rotation = turns }],
        };

        // Everything goes into a temporary folder. Rooms and dungeons are loaded from it before
        // saving, then handed to DungeonLibrary as a global override that Rig.Dispose removes.
        string dir = TempDir("rig");
        var rooms = new DungeonRoomDatabase(Path.Combine(dir, "rooms"));
        rooms.Load();
        rooms.Save(antechamber);
        rooms.Save(hall);
        var dungeons = new DungeonDatabase(Path.Combine(dir, "dungeons"));
        dungeons.Load();
        dungeons.Save(dungeon);
        DungeonLibrary.UseOverride(rooms, dungeons);

        // Mob and item databases in the same temporary folder.
        var mobs = new MobDatabase(Path.Combine(dir, "mobs"));
        mobs.Load();
        var items = new ItemDatabase(Path.Combine(dir, "items"), true);
        items.Load();
        // The world is built without a renderer, and the entity manager skips wild spawns, so the
        // only creatures present are those a check spawns.
        var world = new VoxelWorld(null!, 6);                      // no renderer
        var entities = new EntityManager(world, items, 2, mobs) { SuppressWildSpawns = true };
        var keeper = new DungeonKeeper(world, entities, items, mobs, 2);
        // Assembles the dungeon by id with fixed arguments. A null result throws with the
        // builder's message, rather than letting later steps fail on a null feature.
        var feature = DungeonCopies.Build("tr_probe", 60000, 60000, 97, 11, 13, 11, 13, true, out string? failure)
            ?? throw new InvalidOperationException("the trap probe will not assemble: " + failure);
        var player = new Player();
        // Enter starts the keeper in this feature with the player. Checks that need other timing
        // lend it a clock afterwards.
        keeper.Enter(feature, player);                             // the instance clock standing at zero
        // Hall is the room database's copy of the hall blueprint, as it was saved.
        return new Rig { Dir = dir, World = world, Entities = entities, Keeper = keeper, Feature = feature, Player = player, Hall = rooms.Find("tr_hall"), Items = items, Mobs = mobs };
    }

    /// <summary>
    /// The rig owns the temporary folder and the library override, and disposing it undoes both.
    /// </summary>
    sealed class Rig : IDisposable
    {
        public required string Dir; public required VoxelWorld World; public required EntityManager Entities; public required DungeonKeeper Keeper;
        public required DungeonFeature Feature; public required Player Player; public required DungeonRoomBlueprint Hall;
        public required ItemDatabase Items; public required MobDatabase Mobs;

        /// <summary>Another keeper of this build, begun as a party's instance keeper.</summary>
        public (DungeonKeeper keeper, EntityManager entities) PartyKeeper()
        {
            // A second entity manager and keeper on the same world and feature, started with
            // BeginInstance rather than Enter, which the party check expects to put the keeper in
            // party mode.
            var entities = new EntityManager(World, Items, 3, Mobs) { SuppressWildSpawns = true };
            var keeper = new DungeonKeeper(World, entities, Items, Mobs, 3);
            keeper.BeginInstance(Feature);
            return (keeper, entities);
        }

        /// <summary>
        /// The hall is room 1 in the layout because Stage lists the antechamber first and the hall
        /// second.
        /// </summary>
        public int HallIndex => 1;

        public void Dispose()
        {
            // Clears the global library override before deleting the folder that its databases
            // point to.
            DungeonLibrary.UseOverride(null, null);
            Cleanup(Dir);
        }

        /// <summary>
        /// Converts hall-local coordinates to world ones by adding the placed hall's LocalToWorld
        /// corner. Fractions pass straight through, so At(20.5, 0, 20.5) is the centre of cell (20,
        /// 0, 20).
        /// </summary>
        public System.Numerics.Vector3 At(float lx, float ly, float lz)
        {
            var placed = Feature.Layout.Rooms[HallIndex];
            var w = Feature.LocalToWorld(placed.X, placed.Y, placed.Z);
            return new System.Numerics.Vector3(w.Item1 + lx, w.Item2 + ly, w.Item3 + lz);
        }
    }

    /// <summary>The world's voice over a traps check: every sound it made, for the test to read.</summary>
    sealed class SoundTape : ISoundSink, ILoopSink
    {
        /// <summary>
        /// Every one-shot sound, in call order. Play without a position records Vector3.Zero.
        /// </summary>
        public readonly List<(string name, Vector3 position, float volume, float pitch)> Plays = new();
        /// <summary>
        /// Every Loop call is recorded, so a loop refreshed each frame appears once per frame,
        /// which the hearing check uses to count roar frames.
        /// </summary>
        public readonly List<(string handle, string name, Vector3 position, float volume, float pitch)> Loops = new();
        public readonly List<string> Stopped = new();

        public void Play(string name, float volume = 1f, float pitch = 1f) => Plays.Add((name, Vector3.Zero, volume, pitch));
        public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f) => Plays.Add((name, position, volume, pitch));
        public void Loop(string handle, string name, Vector3 position, float volume, float pitch) => Loops.Add((handle, name, position, volume, pitch));
        public void StopLoop(string handle) => Stopped.Add(handle);
        /// <summary>
        /// StopAllLoops is recorded as "*" rather than by handle.
        /// </summary>
        public void StopAllLoops() => Stopped.Add("*");
    }

    /// <summary>The keeper's clock, lent to it by a test to read the trap law through the keeper's own folding.</summary>
    sealed class ClockHandle { public double Seconds; }

    /// <summary>
    /// Hit checks build a dungeon with one trap, lend the keeper a clock, and read a hit as a
    /// health loss after one 0.02 s Update.
    /// </summary>
    static int RunHits() => 0
        + Check("TRAPS hits: a player in a geyser's column is hit only while it erupts (.70-.94), and a player one voxel beside it is never hit", () =>
        {
            using var rig = Stage(room => room.Traps = [new RoomTrap { Kind = "geyser", X = 20, Y = 0, Z = 20, Width = 3, Length = 10 }]);
            var keeper = rig.Keeper;
            var trap = keeper.Traps.All[0];
            var clock = Lend(keeper);
            var inside = rig.At(20.5f, 0, 20.5f);
            var beside = rig.At(20.5f + 3.1f, 0, 20.5f);    // one voxel past the column's edge
            var above = rig.At(20.5f, 10.5f, 20.5f);        // standing on top of it
            for (int i = 0; i < 100; i++)
            {
                // Samples the midpoints of 100 equal slices, so no sample lands exactly on .70 or
                // .94.
                double c = (i + 0.5) / 100;
                // feet at exactly this point of the cycle; phase zero, so the keeper's seconds are c seconds into it
                bool burns = c is >= 0.7 and < 0.94;
                // Hurts builds a fresh player on each call, so one sample's hit never carries into
                // the next.
                if (Hurts(rig, keeper, clock, trap, c, inside, out _) != burns) return Say($"    in the column at c = {c:0.000}: hit {!burns}, wanted {burns}");
                if (Hurts(rig, keeper, clock, trap, c, beside, out _)) return Say($"    a body one voxel beside the column was hit at c = {c:0.000}");
                if (Hurts(rig, keeper, clock, trap, c, above, out _)) return Say($"    a body above the column was hit at c = {c:0.000}");
            }
            return true;
        })
        + Check("TRAPS hits: a player on a walkway under an axe is hit at the bottom of the swing and not at the top, and a player one voxel off the blade's plane is never hit", () =>
        {
            // An axe 8 long and 6 wide with a 60-degree swing, hanging from cell (20, 14, 20).
            using var rig = Stage(room => room.Traps = [new RoomTrap { Kind = "axe", X = 20, Y = 14, Z = 20, Length = 8, Width = 6, Swing = 60 }]);
            var keeper = rig.Keeper;
            var trap = keeper.Traps.All[0];
            var clock = Lend(keeper);
            var under = rig.At(20.5f, 0, 20.5f);             // under the pivot
            var off = rig.At(20.5f, 0, 22.35f);              // off the blade's plane
            // At c = 0 and .5 the blade is at the bottom of its swing, passing through the body
            // under the pivot.
            bool atBottom = Hurts(rig, keeper, clock, trap, 0, under, out _) && Hurts(rig, keeper, clock, trap, 0.5, under, out _);
            // At .25 and .75 the blade is at ±60 degrees, out to the side and raised, and neither
            // position may hurt the body under the pivot.
            bool atTop = Hurts(rig, keeper, clock, trap, 0.25, under, out _) || Hurts(rig, keeper, clock, trap, 0.75, under, out _);
            for (int i = 0; i < 100; i++)
            {
                double c = i / 100.0;
                if (Hurts(rig, keeper, clock, trap, c, off, out _)) return Say($"    a body one voxel off the blade's plane was hit at c = {c:0.00}");
                // ... and wherever the swing stands, the keeper says exactly what the law says
                var (lo, hi) = BodyAt(under);
                bool law = TrapLaw.AxeHits(trap, c, lo, hi);
                if (Hurts(rig, keeper, clock, trap, c, under, out _) != law)
                    return Say($"    at c = {c:0.00} the law says {law} and the keeper said otherwise");
            }
            return atBottom && !atTop || Say($"    hit at the bottom {atBottom}, hit at the top {atTop}");
        })
        + Check("TRAPS hits: a player in a crusher's lane is hit by the slam, ends up OUT of the head in front of its face, and one a voxel beside the lane is never touched", () =>
        {
            // Rotation 0 slams toward +z. With the anchor at z 10 and a lane 12 long, the face at
            // full extension is at z 22, which the body must be pushed past.
            using var rig = Stage(room => room.Traps = [new RoomTrap { Kind = "crusher", X = 10, Y = 0, Z = 10, Rotation = 0, Length = 12, Width = 6, Height = 8 }]);
            var keeper = rig.Keeper;
            var trap = keeper.Traps.All[0];
            var clock = Lend(keeper);
            var inLane = new Player();
            inLane.TeleportTo(rig.At(10, 0, 16));                              // in the lane
            float healthAt = inLane.Health;
            var beside = new Player();
            beside.TeleportTo(rig.At(14.6f, 0, 16));                          // a voxel beside the lane
            IReadOnlyList<Player> players = [inLane, beside];
            float besideHealth = beside.Health;
            Vector3 besideAfter = beside.Position;
            // Starts at c = .5, before the rumble and slam, and ticks 400 x 0.02 s = 8 s, a little
            // under three cycles of the default 3 s period.
            double headStart = ClockFor(trap, 0.5);

            int blows = 0;
            float lastHealth = healthAt;
            double whenHit = -1;
            for (int tick = 0; tick < 400; tick++)
            {
                clock.Seconds = headStart + tick * 0.02;
                keeper.Update(0.02f, players);
                // Only the first drop in health records its cycle time. Later drops still count as
                // blows, and the total must be exactly one.
                if (inLane.Health < lastHealth - 1e-4f) { blows++; if (whenHit < 0) whenHit = TrapLaw.Cycle(trap, clock.Seconds, DayLength); lastHealth = inLane.Health; }
                // wherever it ends up, it is never inside the head
                double c = TrapLaw.Cycle(trap, clock.Seconds, DayLength);
                var (lo, hi) = BodyAt(inLane.Position);
                // This is checked on every tick, even after the blow, so the body may never be
                // inside the head at any extension.
                if (TrapLaw.CrusherOverlaps(trap, (float)TrapLaw.CrusherExtension(c), lo, hi))
                    return Say($"    the body is inside the head at c = {c:0.000}, feet {inLane.Position}");
            }
            // The body must have moved only along z, with its x unchanged from where it stood.
            bool infront = inLane.Position.Z >= 22.58f && MathF.Abs(inLane.Position.X - rig.At(10, 0, 16).X) < 0.001f;
            // The single blow must land inside the slam window, .55 to .61.
            bool once = blows == 1 && whenHit is >= 0.55 and < 0.61;
            // The bystander is compared with its own starting health and position, both of which
            // must be exactly unchanged.
            bool bystander = beside.Health == besideHealth && beside.Position == besideAfter;
            return infront && once && bystander && inLane.Health < healthAt || Say($"    in front {infront} (z {inLane.Position.Z}), blows {blows} at c = {whenHit:0.000}, bystander untouched {bystander}");
        })
        + Check("TRAPS the damage is the kind's own (12 a burn, 26 an axe, 40 a crusher) or the file's, times the creature damage tier curve at the dungeon's tier and the ring's trim - and it moves with the tier", () =>
        {
            // CombatTuning.Current is read once, and every tier's expectation uses that same
            // config.
            var config = CombatTuning.Current;
            foreach (int tier in new[] { 1, 2, 3, 5, 7 })
            {
                using var rig = Stage(room => room.Traps =
                [
                    new RoomTrap { Kind = "geyser", X = 5, Y = 0, Z = 5 },
                    new RoomTrap { Kind = "axe", X = 15, Y = 14, Z = 15, Length = 8 },
                    new RoomTrap { Kind = "crusher", X = 25, Y = 0, Z = 25, Length = 6 },
                    new RoomTrap { Kind = "axe", X = 35, Y = 14, Z = 35, Length = 8, Damage = 100f },
                ], tier);
                var traps = rig.Keeper.Traps;
                // The expected scale is the creature damage curve at the tier, times the second
                // item of the feature's MobScales.
                float curve = Mob.TierCurve(config.MobDamageTierCurve, tier) * rig.Feature.MobScales.Item2;
                // Trap 3 has Damage 100 in the file, which replaces the axe's own 26 before the
                // same scaling.
                float[] expect = [12f * curve, 26f * curve, 40f * curve, 100f * curve];
                for (int i = 0; i < expect.Length; i++)
                    if (MathF.Abs(traps.DamageOf(traps.All[i]) - expect[i]) > 1e-3f * expect[i])
                        return Say($"    tier {tier}, trap {i}: {traps.DamageOf(traps.All[i])}, wanted {expect[i]}");
                // Only at tier 1 is a real hit taken, comparing the health lost with Armoured's
                // mitigation of the scaled axe blow.
                if (tier == 1)
                {
                    // and the hit is the kind's damage with the body's own armour against it
                    var clock = Lend(rig.Keeper);
                    // The feet stand directly under the pivot of the axe hung at (15, 14, 15), and
                    // at c = 0 the blade is at the bottom of its swing.
                    Hurts(rig, rig.Keeper, clock, traps.All[1], 0, rig.At(15.5f, 0, 15.5f), out Player struck);
                    float dealt = struck.MaxHealth - struck.Health;
                    if (MathF.Abs(dealt - Armoured(struck, expect[1])) > 1e-2f * expect[1] + 0.01f)
                        return Say($"    tier {tier}: the axe took {dealt} off a bare player, expected {Armoured(struck, expect[1])}");
                }
            }
            // The final condition requires the tier curve to rise from tier 1 to tier 3, so a flat
            // curve cannot let the scaling checks pass on equal values.
            return Mob.TierCurve(config.MobDamageTierCurve, 3) > Mob.TierCurve(config.MobDamageTierCurve, 1) || Say("    the creature curve is flat");
        });

    /// <summary>
    /// Latching checks tick the keeper over many frames and count how often one body is hurt, to
    /// show each trap's repeat rule.
    /// </summary>
    static int RunLatching() => 0
        + Check("TRAPS an axe hits a body ONCE a pass - two passes a cycle, thrown the way the blade was going each time - however many ticks the blade is in it", () =>
        {
            // the body is put back under the pivot whenever it is struck - the latch is what holds
            using var rig = Stage(room => room.Traps = [new RoomTrap { Kind = "axe", X = 20, Y = 14, Z = 20, Length = 8, Width = 6, Swing = 60 }]);
            var keeper = rig.Keeper;
            var trap = keeper.Traps.All[0];
            var clock = Lend(keeper);
            var player = new Player();
            var spot = rig.At(20.5f, 0, 20.5f);
            player.TeleportTo(spot);
            IReadOnlyList<Player> players = [player];
            var hits = new List<(double when, Vector3 throw_)>();
            float lastHealth = player.Health;
            // Starting at c = .8 and running 4 s on the 3 s period reaches c ≈ 2.13, so the blade
            // passes the bottom at c = 1.0, 1.5 and 2.0: three blows.
            double passStart = ClockFor(trap, 0.8);
            var tape = new SoundTape();
            // Sfx.Override is global, and the finally block restores it so later checks do not
            // record into this tape.
            Sfx.Override = tape;
            try
            {
                for (int tick = 0; tick < 200; tick++)         // four seconds
                {
                    clock.Seconds = passStart + tick * 0.02;
                    player.TickHurt(0.02f);
                    keeper.Update(0.02f, players);
                    if (player.Health < lastHealth - 1e-4f)
                    {
                        hits.Add((TrapLaw.Cycle(trap, clock.Seconds, DayLength), player.Velocity));
                        lastHealth = player.Health;
                        // Teleporting the body back under the pivot keeps it in the blade's path,
                        // so a fourth health drop would show a repeat hit within one pass.
                        player.TeleportTo(spot);               // back into the blade's way for the next pass
                    }
                }
            }
            finally { Sfx.Override = null; }
            // Each blow plays "hit_hard" once, so both the heard sounds and the health drops must
            // count three.
            int heard = tape.Plays.Count(p => p.name == "hit_hard");
            bool count = hits.Count == 3 && heard == 3;
            // Consecutive passes go opposite ways, so the first two throws' x velocities must have
            // opposite signs.
            bool sides = hits.Count >= 2 && hits[0].throw_.X * hits[1].throw_.X < 0f;   // thrown the way the blade was going
            // Every throw needs an upward part and a sideways speed above the axe floor of 10,
            // converted to voxels.
            bool up = hits.All(h => h.throw_.Y > 0f && MathF.Abs(h.throw_.X) > WorldScale.ToVoxels(AxeThrowFloor));
            return count && sides && up || Say($"    {heard} blows heard; hits: {string.Join("; ", hits.Select(h => $"c={h.when:0.000} v={h.throw_}"))}");
        })
        + Check("TRAPS a geyser burns a body inside it every 0.4 s - the first touch tosses it, the burns after throw nothing - and not at all outside an eruption", () =>
        {
            // Period 10 stretches the eruption to 2.4 s (0.24 of ten), so several burns fit inside
            // it.
            using var rig = Stage(room => room.Traps = [new RoomTrap { Kind = "geyser", X = 20, Y = 0, Z = 20, Width = 3, Length = 10, Period = 10 }]);
            var keeper = rig.Keeper;
            var trap = keeper.Traps.All[0];
            var clock = Lend(keeper);
            var player = new Player();
            var spot = rig.At(20.5f, 0, 20.5f);
            player.TeleportTo(spot);
            IReadOnlyList<Player> players = [player];
            var when = new List<double>();
            var throws = new List<Vector3>();
            float lastHealth = player.Health;
            double erupt = ClockFor(trap, 0.6);                // a second before the eruption, which holds for 2.4 s of the ten
            for (int tick = 0; tick < 350; tick++)             // seven seconds: past the whole eruption
            {
                clock.Seconds = erupt + tick * 0.02;
                player.TickHurt(0.02f);
                keeper.Update(0.02f, players);
                // The time recorded is seconds since the start. With ignition at c = .70, one
                // second in, burns should fall at about 1.0, 1.4, 1.8 and so on up to 3.4.
                if (player.Health < lastHealth - 1e-4f) { when.Add(tick * 0.02); throws.Add(player.Velocity); lastHealth = player.Health; player.TeleportTo(spot); }
            }
            if (when.Count < 5) return Say($"    only {when.Count} burns in a long eruption: {string.Join(", ", when.Select(t => t.ToString("0.00")))}");
            // Each gap between consecutive burns must be 0.4 s, within 0.03.
            for (int i = 1; i < when.Count; i++)
                if (Math.Abs(when[i] - when[i - 1] - 0.4) > 0.03) return Say($"    burns {i - 1} and {i} are {when[i] - when[i - 1]:0.00} s apart");
            // The first burn must come right at ignition, 1 s after the start.
            bool first = Math.Abs(when[0] - 1.0) < 0.05;
            // The first burn tosses the body upward by at least 6, converted to voxels.
            bool launched = throws[0].Y > 0 && throws[0].Y >= WorldScale.ToVoxels(6f);
            // Later burns must leave the velocity exactly zero: they hurt without throwing.
            bool calmAfter = throws.Skip(1).All(v => v == Vector3.Zero);
            bool inside = when.All(t => t is >= 0.98 and < 3.42);   // every burn inside the eruption window
            return first && launched && calmAfter && inside || Say($"    first at {when[0]:0.00} (want 1.0): {first}; first throws {launched} ({throws[0]}); later ones throw nothing {calmAfter}; inside the eruption {inside}");
        })
        + Check("TRAPS every throw has an upward part - a geyser's toss, an axe's, a crusher's, along the slam - and a body that cannot be moved (a tier cast's immunity) is hurt and not thrown", () =>
        {
            // A geyser at (10, 10), an axe over (20, 10), and a crusher at (30, 10) with rotation
            // 3, which slams toward +x.
            using var rig = Stage(room => room.Traps =
            [
                new RoomTrap { Kind = "geyser", X = 10, Y = 0, Z = 10, Width = 3 },
                new RoomTrap { Kind = "axe", X = 20, Y = 14, Z = 10, Length = 8 },
                new RoomTrap { Kind = "crusher", X = 30, Y = 0, Z = 10, Rotation = 3, Length = 8 },
            ]);
            var keeper = rig.Keeper;
            var clock = Lend(keeper);
            var traps = keeper.Traps.All;
            // Feet at x 11.3, 0.8 east of the geyser's centre at 10.5, so the toss pushes outward
            // along +x while lifting by 9.
            Hurts(rig, keeper, clock, traps[0], 0.8, rig.At(11.3f, 0, 10.5f), out Player thrownAside);                   // geyser
            // The horizontal part, x and z together, must have length 4 after conversion.
            bool geyserUp = thrownAside.Velocity.Y > 0 && MathF.Abs(thrownAside.Velocity.Y - WorldScale.ToVoxels(9f)) < 0.01f
                            && thrownAside.Velocity.X > 0 && MathF.Abs(new Vector2(thrownAside.Velocity.X, thrownAside.Velocity.Z).Length() - WorldScale.ToVoxels(4f)) < 0.01f;
            // At c = 0 on rotation 0 the blade moves along x, so its throw must be 16 along x plus
            // 6 up.
            Hurts(rig, keeper, clock, traps[1], 0, rig.At(20.5f, 0, 10.5f), out Player struckFromAbove);                 // axe
            bool axeUp = struckFromAbove.Velocity.Y > 0 && MathF.Abs(struckFromAbove.Velocity.Y - WorldScale.ToVoxels(6f)) < 0.01f
                         && MathF.Abs(struckFromAbove.Velocity.X - WorldScale.ToVoxels(16f)) < 0.01f;
            // the crusher, caught as it slams
            var crusherWatch = new Player();
            crusherWatch.TeleportTo(rig.At(30.6f, 0, 10.5f));
            // Two ticks, at .55 and .552, the start of the slam, catch the body as the head
            // reaches it. The throw must be 20 along +x and 7 up, with nothing along z.
            clock.Seconds = ClockFor(traps[2], 0.55); keeper.Update(0.02f, new[] { crusherWatch });
            clock.Seconds = ClockFor(traps[2], 0.552); keeper.Update(0.02f, new[] { crusherWatch });
            bool slam = crusherWatch.Health < crusherWatch.MaxHealth && crusherWatch.Velocity.Y > 0
                        && MathF.Abs(crusherWatch.Velocity.Y - WorldScale.ToVoxels(7f)) < 0.01f
                        && MathF.Abs(crusherWatch.Velocity.X - WorldScale.ToVoxels(20f)) < 0.01f && MathF.Abs(crusherWatch.Velocity.Z) < 0.01f;
            // an immune body is hurt and not thrown
            var immune = new Player();
            immune.TeleportTo(rig.At(20.5f, 0, 10.5f));
            // A charge run locks the player as Unmovable without making it Untouchable, the state
            // asserted on the next line.
            immune.BeginChargeRun(Vector3.UnitX, 30f, 10f, true);
            bool immuneLocked = immune.Unmovable && !immune.Untouchable;                               // the cast's own lock, set as a tier cast sets it
            clock.Seconds = ClockFor(traps[1], 0);
            keeper.Update(0.02f, new[] { immune });
            // The body is hurt, but its velocity is exactly zero: the blow lands and the throw is
            // skipped.
            bool stillPut = immune.Health < immune.MaxHealth && immune.Velocity == Vector3.Zero;
            var blown = new Player();
            blown.TeleportTo(rig.At(20.5f, 0, 10.5f));
            // Untouchable for 5 s, so the axe's blow at c = 0 must neither hurt nor move it.
            blown.GrantUntouchable(5f);
            clock.Seconds = ClockFor(traps[1], 0);
            keeper.Update(0.02f, new[] { blown });
            bool whole = blown.Health == blown.MaxHealth && blown.Velocity == Vector3.Zero;            // a harmless touch does not throw
            // and an untouchable body is never put anywhere by a trap, while the one beside it is shoved
            var seated = rig.At(37f, 0, 10.5f);                                                        // inside the crusher's lane
            var sat = new Player(); sat.TeleportTo(seated); sat.GrantUntouchable(5f);
            var standing = new Player(); standing.TeleportTo(seated);
            clock.Seconds = ClockFor(traps[2], 0.70);   // slamming in the lane
            keeper.Update(0.02f, new[] { sat, standing });
            // The untouchable body stays exactly where it sat, while the ordinary one sharing its
            // cell is pushed more than half a voxel further along +x.
            bool sits = sat.Position == seated && standing.Position.X > seated.X + 0.5f;
            return geyserUp && axeUp && slam && immuneLocked && stillPut && whole && sits || Say($"    geyser {geyserUp} ({thrownAside.Velocity}), axe {axeUp} ({struckFromAbove.Velocity}), crusher {slam} ({crusherWatch.Velocity}), immune {immuneLocked}, hurt not thrown {stillPut} ({immune.Velocity}), untouchable untouched {whole}, not shoved {sits} ({sat.Position}, {standing.Position})");
        })
        + Check("TRAPS a body pinned against something solid where the head would push it takes crush damage (1.5 x the blow) every half second", () =>
        {
            // Period 12 makes the hold long, .61 to .74 being 1.56 s, and Damage 5 keeps each blow
            // small.
            using var rig = Stage(room => room.Traps = [new RoomTrap { Kind = "crusher", X = 10, Y = 0, Z = 10, Rotation = 0,
                Length = 8, Width = 6, Height = 8, Period = 12, Damage = 5 }]);
            var keeper = rig.Keeper;
            var trap = keeper.Traps.All[0];
            var clock = Lend(keeper);
            var traps = keeper.Traps;
            // a cobble wall across the lane, tight against the body
            var wall = rig.At(0, 0, 18);
            // Room-local x 5 to 15, y 0 to 9 and z 18 to 22 become world cells by adding the wall
            // point's coordinates. That point already includes local z 18, hence the -18.
            for (int x = 5; x <= 15; x++) for (int y = 0; y <= 9; y++) for (int z = 18; z <= 22; z++)
                    rig.World.SetBlock((int)wall.X + x, (int)wall.Y + y, (int)wall.Z - 18 + z, BlockType.Cobble);
            var pinned = new Player();
            // Feet at z 17.2, just in front of the wall at z 18, so the head pushing toward +z
            // presses the body into the cobble.
            pinned.TeleportTo(rig.At(10, 0, 17.2f));
            var healthLog = new List<(double when, float taken)>();
            float health = pinned.Health;
            // Starts at c = .6, the end of the slam, and runs 100 ticks of 0.02 s: 2 s, c .6 to
            // about .77, most of it the hold.
            double onsetStart = ClockFor(trap, 0.6);
            IReadOnlyList<Player> players = [pinned];
            for (int tick = 0; tick < 100; tick++)
            {
                clock.Seconds = onsetStart + tick * 0.020;
                pinned.TickHurt(0.02f);
                keeper.Update(0.02f, players);
                if (pinned.Health < health - 1e-4f) { healthLog.Add((tick * 0.020, health - pinned.Health)); health = pinned.Health; }
            }
            if (healthLog.Count < 3) return Say($"    pinned body was hurt {healthLog.Count} time(s): {string.Join(", ", healthLog.Select(h => $"{h.when:0.00}s -{h.taken:0.0}"))}");
            float blow = traps.DamageOf(trap);
            // Crush damage is one and a half times the trap's scaled blow, before the body's
            // armour mitigates it.
            float crush = blow * 1.5f;
            // The first logged loss is skipped, since it need not be a crush blow. Every later one
            // must match the mitigated crush within 5% of the blow.
            bool hit = healthLog.Skip(1).All(h => Math.Abs(h.taken - Armoured(pinned, crush)) < 0.05f * blow);
            // half a second between each crush blow and the next
            bool spaced = Enumerable.Range(1, healthLog.Count - 1).Skip(1).All(i => Math.Abs(healthLog[i].when - healthLog[i - 1].when - 0.5) < 0.04);
            return hit && spaced || Say($"    crush hits: {string.Join(", ", healthLog.Select(h => $"{h.when:0.00}s -{h.taken:0.0}"))}; crush {hit}, spaced {spaced}");
        });

    /// <summary>Lends an independent clock to a keeper (as the server lends the day clock to its instance keeper).</summary>
    static ClockHandle Lend(DungeonKeeper keeper)
    {
        // The keeper reads the handle through closures, so a later change to Seconds takes effect
        // at the keeper's next Update with no further call.
        var handle = new ClockHandle();
        keeper.TrapClock = () => handle.Seconds;
        // The day length is fixed to 600 as well, so the keeper folds periods exactly as this
        // file's own TrapLaw calls do.
        keeper.TrapDayLength = () => DayLength;
        return handle;
    }

    /// <summary>The seconds on the clock at which a trap's law is at cycle time c.</summary>
    static double ClockFor(PlacedTrap trap, double c) => (c - trap.Phase) * TrapLaw.EffectivePeriod(trap.Period, DayLength);

    /// <summary>Puts a new body at <paramref name="feet"/> with the clock at the trap's moment <paramref name="c"/>,
    /// ticks the keeper once, and reports whether the body was hurt.</summary>
    static bool Hurts(Rig rig, DungeonKeeper keeper, ClockHandle clock, PlacedTrap trap, double c, Vector3 feet, out Player player)
    {
        // A fresh player on every call, placed before the clock is set, so only this one Update
        // can have hurt it.
        player = new Player();
        player.TeleportTo(feet);
        clock.Seconds = ClockFor(trap, c);
        float before = player.Health;
        // One 0.02 s tick. A hit is any drop in health, however small.
        keeper.Update(0.02f, new[] { player });
        return player.Health < before;
    }

    /// <summary>As the other, with a body the check already holds.</summary>
    static bool Hurts(Rig rig, DungeonKeeper keeper, ClockHandle clock, PlacedTrap trap, double c, Vector3 feet, Player player)
    {
        // The same steps with the caller's player, so the hit is measured from whatever health it
        // already has.
        player.TeleportTo(feet);
        clock.Seconds = ClockFor(trap, c);
        float before = player.Health;
        keeper.Update(0.02f, new[] { player });
        return player.Health < before;
    }

    /// <summary>What a body takes of a trap's blow, by the body's own armour (the keeper mitigates with the same
    /// formula as melee, against no armour piercing): flat armour, then the damage cap.</summary>
    static float Armoured(Player player, float blow)
    {
        var config = CombatTuning.Current;
        // The constant is held at 1 or more, so the denominator stays positive even with zero
        // armour.
        float constant = MathF.Max(1f, config.ArmourConstant);
        // With armour 0 the reduction is constant / constant = 1, and the blow passes whole. More
        // armour lowers the share toward zero.
        float reduction = constant / (constant + player.Equipment.Totals[StatKind.Armour]);
        // The cap sets a floor: the blow never drops below (1 - MitigationCap) of itself, however
        // much armour there is.
        return MathF.Max(blow * reduction, blow * (1f - config.MitigationCap));
    }

    /// <summary>
    /// Keeper checks cover which clock the keeper runs on and who it tests, in single-player mode
    /// and in party mode.
    /// </summary>
    static int RunKeeper() => 0
        + Check("TRAPS the single-player keeper counts its own seconds from Enter and hits at the moments the law says, a clock lent to it is honoured, and the clock it is given is the one the traps run on", () =>
        {
            using var rig = Stage(room => room.Traps = [new RoomTrap { Kind = "axe", X = 20, Y = 14, Z = 20, Length = 8, Width = 6, Swing = 60 }]);
            var keeper = rig.Keeper;
            var trap = keeper.Traps.All[0];
            // Straight after Enter the keeper has no lent clock, and its own seconds are zero.
            if (keeper.TrapClock != null || keeper.TrapSeconds != 0) return Say($"    the keeper's own clock started at {keeper.TrapSeconds}");
            // no clock lent: the keeper's own seconds advance in Update. Stand under the pivot at the bottom
            // (three passes in 3.5 seconds) and count the hits the law says.
            var player = new Player();
            var feet = rig.At(20.5f, 0, 20.5f);
            player.TeleportTo(feet);
            var heard = new List<double>();
            float before = player.Health;
            // 175 ticks of 0.02 s make 3.5 s on the keeper's own counter. On the 3 s period the
            // blade bottoms at 0, 1.5 and 3 s, so three hits.
            for (int tick = 0; tick < 175; tick++)
            {
                player.TickHurt(0.02f);
                keeper.Update(0.02f, player);
                if (player.Health < before - 1e-4f)
                {
                    heard.Add(keeper.TrapSeconds);
                    before = player.Health;
                    // every hit is the law's: the body is in the swing's plane at that instant
                    double c = TrapLaw.Cycle(trap, keeper.TrapSeconds, DayLength);
                    var (lo, hi) = BodyAt(feet);
                    if (!TrapLaw.AxeHits(trap, c, lo, hi)) return Say($"    hit at {keeper.TrapSeconds:0.00} s (c = {c:0.000}) with the blade nowhere near the body");
                    player.TeleportTo(feet);            // back under it for the next pass
                }
            }
            // The keeper's own clock must have advanced by exactly the ticks' sum, within a
            // millisecond.
            if (Math.Abs(keeper.TrapSeconds - 3.5) > 0.001) return Say($"    the keeper counted {keeper.TrapSeconds} s over 3.5 s of ticks");
            if (heard.Count != 3) return Say($"    hits at {string.Join(", ", heard.Select(t => t.ToString("0.00")))} - three passes in 3.5 s were expected");

            // a clock lent to the keeper is read instead
            var clock = Lend(keeper);
            // Lent clock at c = .25: TrapSeconds must now report the lent value rather than the
            // keeper's counter.
            clock.Seconds = ClockFor(trap, 0.25);
            bool read = Math.Abs(keeper.TrapSeconds - clock.Seconds) < 1e-12;
            bool top = Hurts(rig, keeper, clock, trap, 0.25, feet, out _);
            // On the lent clock the blade must miss at the top of the swing (.25) and hit at the
            // bottom (.5).
            bool bottom = Hurts(rig, keeper, clock, trap, 0.5, feet, out _);
            // and back to its own
            keeper.TrapClock = null;
            keeper.TrapDayLength = null;
            keeper.Enter(rig.Feature, player);
            return read && !top && bottom && keeper.TrapSeconds == 0 && Math.Abs(keeper.TrapDay - GraphicsTuning.Current.DayLengthSeconds) < 1e-3
                   || Say($"    reads the lent clock {read}, hurt at the top {top}, hurt at the bottom {bottom}, own seconds after Enter {keeper.TrapSeconds}");
        })
        + Check("TRAPS a PARTY's keeper (as the server runs a copy) hits the members in the volumes and only them, on the lent clock, once a pass each - and a member out of reach of every trap is never tested", () =>
        {
            // A party keeper with an axe and a geyser, and four members placed so that each is in
            // a different relation to the traps.
            using var rig = Stage(room => room.Traps =
            [
                new RoomTrap { Kind = "axe", X = 20, Y = 14, Z = 20, Length = 8, Width = 6, Swing = 60 },
                new RoomTrap { Kind = "geyser", X = 5, Y = 0, Z = 5, Width = 3, Length = 10 },
            ]);
            // The party keeper shares the rig's world and feature, and its entity manager is
            // discarded.
            var (keeper, _) = rig.PartyKeeper();
            // BeginInstance must leave both PartyMode and Inside set.
            if (!keeper.PartyMode || keeper.Inside == null) return Say("    the instance keeper is not a party's");
            var axe = keeper.Traps.All[0];
            var geyser = keeper.Traps.All[1];
            var clock = Lend(keeper);
            var underAxe = new Player(); underAxe.TeleportTo(rig.At(20.5f, 0, 20.5f));
            var inGeyser = new Player(); inGeyser.TeleportTo(rig.At(5.5f, 0, 5.5f));
            var far = new Player(); far.TeleportTo(rig.At(38f, 0, 38f));                       // in the room, near no trap
            var sideways = new Player(); sideways.TeleportTo(rig.At(20.5f, 0, 22.35f));        // off the axe's plane
            IReadOnlyList<Player> members = [underAxe, inGeyser, far, sideways];
            clock.Seconds = ClockFor(axe, 0);                                                  // the axe's blow
            // At the axe's blow the geyser, on the same default period with phase 0, is also at c
            // = 0, outside its eruption, so only the axe can hurt anyone.
            bool geyserQuiet = !TrapLaw.GeyserBurns(TrapLaw.Cycle(geyser, clock.Seconds, DayLength));
            keeper.Update(0.02f, members);
            bool hurt = underAxe.Health < underAxe.MaxHealth && inGeyser.Health == inGeyser.MaxHealth
                        && far.Health == far.MaxHealth && sideways.Health == sideways.MaxHealth;
            // and the reverse: the geyser erupting leaves the body under the axe alone
            foreach (var p in members) p.TickHurt(1f);
            // At the geyser's c = .8 the axe, on the same clock and period, is also at .8, out to
            // one side. axeCalm records whether the law agrees that it misses.
            clock.Seconds = ClockFor(geyser, 0.8);
            var (axeLo, axeHi) = BodyAt(underAxe.Position);
            bool axeCalm = !TrapLaw.AxeHits(axe, TrapLaw.Cycle(axe, clock.Seconds, DayLength), axeLo, axeHi);
            float atAxe = underAxe.Health;
            keeper.Update(0.02f, members);
            // When the law says the axe could reach that body, its health is not held to the
            // earlier value.
            bool axeKeeps = inGeyser.Health < inGeyser.MaxHealth && far.Health == far.MaxHealth && sideways.Health == sideways.MaxHealth
                            && (!axeCalm || underAxe.Health == atAxe);
            // a body left under the blade through a pass is struck once
            var held = new Player();
            held.TeleportTo(rig.At(20.5f, 0, 20.5f));
            float heldFrom = held.Health;
            int heldBlows = 0;
            // 25 ticks from c = .98 cover 0.5 s, through the bottom at c = 1.0, while the blade
            // crosses the body, which must be hit exactly once.
            for (int tick = 0; tick < 25; tick++)
            {
                clock.Seconds = ClockFor(axe, 0.98) + tick * 0.02;
                held.TickHurt(0.02f);
                keeper.Update(0.02f, new[] { held });
                if (held.Health < heldFrom - 1e-4f) { heldBlows++; heldFrom = held.Health; }
            }
            return geyserQuiet && hurt && axeKeeps && heldBlows == 1 || Say($"    geyser quiet at the axe's moment {geyserQuiet}, only the one under the blade {hurt}, the one in the fire {axeKeeps}, blows to a held body {heldBlows}");
        })
        + Check("TRAPS the hurt is FELT: a trap's blow reports Felt and not Sourced (a server tells the victim their grunt and flash for it), the ground's blow (a fall, lava) reports neither, a creature's reports Sourced - and a raised guard does not turn a trap", () =>
        {
            // Compares the HurtReport flags for a trap's blow, a sourceless blow and a creature's
            // blow, then a guarded body's loss against both kinds of blow.
            using var rig = Stage(room => room.Traps = [new RoomTrap { Kind = "axe", X = 20, Y = 14, Z = 20, Length = 8 }]);
            var keeper = rig.Keeper;
            var trap = keeper.Traps.All[0];
            var clock = Lend(keeper);
            HurtReport? told = null;
            var player = new Player();
            // The Hurt event hands over its HurtReport, kept in told for the pattern tests that
            // follow.
            player.Hurt += r => told = r;
            Hurts(rig, keeper, clock, trap, 0, rig.At(20.5f, 0, 20.5f), player);
            bool felt = told is { Felt: true, Sourced: false, Kind: HurtKind.Hurt };
            var noTrap = new Player();
            told = null;
            noTrap.Hurt += r => told = r;
            noTrap.ApplyDamage(5f, Vector3.Zero, null);                   // the ground's blow: no source
            bool ground = told is { Felt: false, Sourced: false };
            var struck = new Player();
            told = null;
            struck.Hurt += r => told = r;
            // A wolf spawned in the hall is the damage source for the creature cases.
            var creature = rig.Entities.SpawnAt(MobKind.Wolf, rig.At(2, 0, 2), 1)!;
            struck.ApplyDamage(5f, Vector3.Zero, creature);              // the creature's blow
            bool sourced = told is { Sourced: true, Felt: false };
            // a guard does not turn a trap: the mitigation table is all there is to it
            var open = new Player();
            // With a sword equipped, block held and timers advanced 0.6 s, Blocking is true by the
            // time the trap strikes, and guardUp records it.
            open.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
            open.HoldBlock(true);
            open.TickTimers(0.6f);
            float blow = rig.Keeper.Traps.DamageOf(trap);
            Hurts(rig, rig.Keeper, clock, trap, 0, rig.At(20.5f, 0, 20.5f), open);
            float guardTaken = open.MaxHealth - open.Health;
            bool guardUp = open.Blocking;
            open.TickHurt(1f);
            float mark = open.Health;
            open.ApplyDamage(blow, Vector3.Zero, creature);              // the creature's blow of the same size
            float creatureTaken = mark - open.Health;
            // The trap's loss must equal plain armour mitigation while the guard is up. The
            // same-sized creature blow must take under 90% of that, showing that the guard works
            // but traps ignore it.
            bool ignores = guardUp && MathF.Abs(guardTaken - Armoured(open, blow)) < 0.01f * blow + 0.01f && creatureTaken < guardTaken * 0.9f;
            return felt && ground && sourced && ignores || Say($"    trap felt {felt}, the ground's blow neither {ground}, a creature's sourced {sourced}, a guard did not turn it {ignores} (the trap took {guardTaken} of {blow}, a creature's blow of the same size {creatureTaken}, guard up {guardUp})");
        });

    /// <summary>
    /// Creatures are hit by the same keeper Update that serves the players.
    /// </summary>
    static int RunCreatures() => 0
        + Check("TRAPS a creature in a crusher's lane takes the slam - the damage, the throw along it and up, and is put out in front of the face - while one beside the lane and a boss are left alone; a geyser burns a creature as it does a player", () =>
        {
            using var rig = Stage(room => room.Traps =
            [
                new RoomTrap { Kind = "crusher", X = 10, Y = 0, Z = 10, Rotation = 0, Length = 12, Width = 6, Height = 8 },
                new RoomTrap { Kind = "geyser", X = 30, Y = 0, Z = 30, Width = 3, Length = 10 },
            ]);
            var keeper = rig.Keeper;
            var trap = keeper.Traps.All[0];
            var geyser = keeper.Traps.All[1];
            var clock = Lend(keeper);
            var player = new Player();                                          // off the crusher's lane
            player.TeleportTo(rig.At(22f, 0, 12));
            var inLane = rig.Entities.SpawnAt(MobKind.Skeleton, rig.At(10, 0, 14), 1)!;
            var beside = rig.Entities.SpawnAt(MobKind.Skeleton, rig.At(14.6f, 0, 14), 1)!;
            var boss = rig.Entities.SpawnAt(MobKind.Skeleton, rig.At(10, 0, 18), 1)!;
            boss.IsBoss = true;
            // Health is recorded for each creature before any tick. The boss stands inside the
            // lane, at z 18, yet must be spared.
            float healthLane = inLane.Health, healthBeside = beside.Health, healthBoss = boss.Health;
            double start = ClockFor(trap, 0.5);
            Vector3 throwIn = default;
            bool hitHim = false;
            for (int tick = 0; tick < 400; tick++)
            {
                clock.Seconds = start + tick * 0.02;
                player.TickHurt(0.02f);
                // Only the player is passed to Update. The creatures are not passed in, yet the
                // one in the lane must still be hit.
                keeper.Update(0.02f, new[] { player });
                // Only the first hit's velocity is kept: the throw at the moment of the blow.
                if (!hitHim && inLane.Health < healthLane) { hitHim = true; throwIn = inLane.Velocity; }
            }
            // wherever the slam leaves it, the body is in front of the head's face, not inside it
            var (lo, hi) = TrapLaw.BodyBox(inLane.Feet, inLane.Kind.Width, inLane.Height);
            // The creature's throw must match a player's crusher throw, 20 along the slam (+z
            // here) and 7 up, each within half a unit.
            bool blow = hitHim && throwIn.Z > 0 && throwIn.Y > 0 && MathF.Abs(throwIn.Z - WorldScale.ToVoxels(20f)) < 0.5f && MathF.Abs(throwIn.Y - WorldScale.ToVoxels(7f)) < 0.5f;
            // The creature must be clear of the fully extended head and past z 22, where the
            // rotation-0 lane ends.
            bool out_ = !TrapLaw.CrusherOverlaps(trap, 1f, lo, hi) && inLane.Feet.Z > rig.At(0, 0, 22).Z;
            bool spared = beside.Health == healthBeside && boss.Health == healthBoss && boss.Feet == rig.At(10, 0, 18);

            // the geyser burns a creature in its column, throw and all
            var putIn = rig.Entities.SpawnAt(MobKind.Skeleton, rig.At(30.5f, 0, 30.5f), 1)!;
            float healthIn = putIn.Health;
            // One Update at the geyser's c = .8 must both hurt and lift the creature standing in
            // its column.
            clock.Seconds = ClockFor(geyser, 0.8);                              // erupting
            player.TickHurt(1f);
            keeper.Update(0.02f, new[] { player });
            bool washed = putIn.Health < healthIn && putIn.Velocity.Y > 0;

            return blow && out_ && spared && washed || Say($"    blow {blow} (v {throwIn}), out of the head {out_} (z {inLane.Feet.Z}), beside/boss alone {spared}, fire {washed}");
        });

    /// <summary>
    /// The check over generated rooms reads each trap room in the named folder, places its traps at
    /// the origin, and tests their swept cells against the room's solid cells.
    /// </summary>
    static int RunGeneratedRooms() => 0
        + Check("TRAPS the content generator's own rooms (when BW_TRAP_ROOMS names a folder of them): every trap of every room loads, stands inside its room, and sweeps through NO solid cell of its room - the head's housing and the whole lane, the blade over its whole swing, the column - so the engine's volumes agree with the generator's own sweep checks", () =>
        {
            // An unset variable reads as empty, which leads straight to the skip below.
            string folder = Environment.GetEnvironmentVariable(RoomsFolderVariable) ?? "";
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                Console.WriteLine($"    skipped: {RoomsFolderVariable} names no folder of generated rooms");
                return true;
            }
            int rooms = 0, traps = 0, cells = 0, checkedAgainstGenerator = 0;
            // Files are sorted ordinally, so rooms are read, and failures reported, in the same
            // order on every machine.
            foreach (string file in Directory.GetFiles(folder, "room_*.json").OrderBy(p => p, StringComparer.Ordinal))
            {
                // a block name the engine does not know reads as stone
                string text = File.ReadAllText(file);
                // The regex matches each "block": "Name" pair. Names BlockType parses, ignoring
                // case, are kept; all others become "stone".
                text = Regex.Replace(text, "\"block\":\\s*\"([A-Za-z0-9_]+)\"", m =>
                {
                    string name = m.Groups[1].Value;
                    return Enum.TryParse<BlockType>(name, true, out _) ? m.Value : "\"block\": \"stone\"";
                });
                var room = DungeonRoomDatabase.Parse(text);
                // Rooms that fail to parse or have no traps are skipped and not counted.
                if (room?.Traps is not { Count: > 0 } list) continue;
                rooms++;
                // Every non-air cell of the room, held in a set so the sweep test can look cells
                // up directly.
                var solid = new HashSet<(int, int, int)>(room.Cells.Where(c => c.Block != BlockType.Air).Select(c => (c.X, c.Y, c.Z)));
                for (int i = 0; i < list.Count; i++)
                {
                    // A zero origin keeps the placed trap in room-local coordinates, matching the
                    // cell indices.
                    var trap = PlacedTrap.From(list[i], 0, i, Vector3.Zero);
                    if (trap == null) return Say($"    {Path.GetFileName(file)} trap {i}: a kind the engine does not know ('{list[i].Kind}')");
                    traps++;
                    string where = $"{Path.GetFileName(file)} trap {i} ({trap.Kind} at {list[i].X}, {list[i].Y}, {list[i].Z} rot {list[i].Rotation})";
                    // The sweep must stay inside the interior in x and z within 1e-3. In y it may
                    // reach one voxel below the floor but not above the roof.
                    if (trap.SweepMin.X < -1e-3f || trap.SweepMin.Z < -1e-3f || trap.SweepMax.X > room.InteriorX + 1e-3f || trap.SweepMax.Z > room.InteriorZ + 1e-3f
                        || trap.SweepMin.Y < -1.001f || trap.SweepMax.Y > room.InteriorY + 1e-3f)
                        return Say($"    {where} sweeps {trap.SweepMin} to {trap.SweepMax}, outside the room's {room.InteriorX} x {room.InteriorY} x {room.InteriorZ}");
                    var swept = new HashSet<(int, int, int)>();
                    foreach (var cell in SweptCells(trap))
                    {
                        cells++;
                        swept.Add(cell);
                        // The first solid cell found in the sweep fails the check and is named in
                        // the message.
                        if (solid.Contains(cell)) return Say($"    {where} sweeps through the solid cell {cell}");
                    }
                    // the engine's crusher volume and the generator's lane and housing are the same set
                    if (trap.Kind == TrapKind.Crusher && !GeneratorCrusherCells(list[i]).SetEquals(swept))
                        return Say($"    {where}: the head covers {swept.Count} cells, the generator's lane and housing {GeneratorCrusherCells(list[i]).Count}, and they are not the same");
                    // the geyser's column against the generator's - odd widths only
                    if (trap.Kind == TrapKind.Geyser && trap.Width % 2f == 1f && !GeneratorGeyserCells(list[i]).SetEquals(swept))
                        return Say($"    {where}: the column covers {swept.Count} cells, the generator's {GeneratorGeyserCells(list[i]).Count}, and they are not the same");
                    // Counts every trap that gets this far, including axes, which have no
                    // generator set to compare.
                    checkedAgainstGenerator++;
                }
            }
            // The summary line is printed even when the check passes.
            Console.WriteLine($"    read {rooms} rooms with traps: {traps} traps ({checkedAgainstGenerator} checked against the generator's own cell sets), {cells} cell visits, none through solid");
            // A named folder holding no trap room fails, so a wrong path does not pass silently.
            return rooms > 0 || Say("    the folder holds no room with traps");
        });

    /// <summary>The cells the content generator declares for a crusher: every cell of the head's travel and the
    /// two cells of housing behind it.</summary>
    static HashSet<(int, int, int)> GeneratorCrusherCells(RoomTrap t)
    {
        // Slam gives the unit (x, z) direction of travel for the rotation, and the face spans the
        // other horizontal axis.
        var (sx, sz) = RoomTraps.Slam(t.Rotation);
        int fw = RoomTraps.WidthOf(t), fh = RoomTraps.HeightOf(t), length = RoomTraps.LengthOf(t);
        // For a slam along x the face spans z; otherwise it spans x.
        int wx = sx != 0 ? 0 : 1, wz = sx != 0 ? 1 : 0;                       // the face's span
        var cells = new HashSet<(int, int, int)>();
        // w runs from -(fw / 2) to fw - fw / 2 - 1: width 6 gives -3 to 2 and width 5 gives -2 to
        // 2, so an odd face centres on the cell and an even one reaches one cell further to the
        // negative side.
        for (int w = -(fw / 2); w < fw - fw / 2; w++)
        {
            for (int y = t.Y; y < t.Y + fh; y++)
            {
                // Example: rotation 0 at (10, 1, 12), length 6, width 6 gives a lane over x 7 to
                // 12, z 12 to 17, with the housing at z 10 and 11.
                for (int d = 0; d < length; d++) cells.Add((t.X + sx * d + wx * w, y, t.Z + sz * d + wz * w));  // the lane
                for (int d = 1; d <= 2; d++) cells.Add((t.X - sx * d + wx * w, y, t.Z - sz * d + wz * w));        // the housing behind it
            }
        }
        return cells;
    }

    /// <summary>The body cells a geyser's column declares: the face's square above its footprint, floor to roof.</summary>
    static HashSet<(int, int, int)> GeneratorGeyserCells(RoomTrap t)
    {
        int width = RoomTraps.WidthOf(t), length = RoomTraps.LengthOf(t);
        var cells = new HashSet<(int, int, int)>();
        // A square of side width centred on the cell, with the column's height being the trap's
        // length from its base cell up. Width 3 at x 5 covers x 4 to 6; for even widths this loop
        // covers width + 1 cells, and the caller compares only odd widths.
        for (int x = t.X - width / 2; x <= t.X + width / 2; x++)
            for (int z = t.Z - width / 2; z <= t.Z + width / 2; z++)
                for (int y = t.Y; y < t.Y + length; y++) cells.Add((x, y, z));
        return cells;
    }
    /// <summary>Every cell a trap's volume reaches at some point of its swept bounds - the test's
    /// question for "does this trap grind into solid".</summary>
    static IEnumerable<(int, int, int)> SweptCells(PlacedTrap trap)
    {
        // seen ensures each cell is yielded once, even though the crusher and axe samples overlap
        // heavily.
        var seen = new HashSet<(int, int, int)>();
        switch (trap.Kind)
        {
            case TrapKind.Geyser:
                // The geyser's full-height box, which does not depend on the cycle.
                var (gmin, gmax) = TrapLaw.GeyserBox(trap);
                foreach (var cell in Cells(gmin, gmax)) if (seen.Add(cell)) yield return cell;
                break;
            case TrapKind.Crusher:
                // 41 extensions from 0 to 1, in steps of 1/40, cover the head's whole travel.
                for (int step = 0; step <= 40; step++)
                {
                    var (lo, hi) = TrapLaw.CrusherHead(trap, step / 40f, 0f);
                    foreach (var cell in Cells(lo, hi)) if (seen.Add(cell)) yield return cell;
                }
                break;
            default:
                // the blade's volume, sampled in quarter-voxel steps across the whole swing
                for (int step = -40; step <= 40; step++)
                {
                    // 81 angles from -swing to +swing.
                    var pose = TrapLaw.AxePoseAt(trap, trap.SwingRadians * step / 40f);
                    var centre = TrapLaw.AxeBladeCentre(trap, pose);
                    // Sample points at the centres of quarter-voxel slots: 16 along the blade's
                    // 4-voxel length, one every quarter voxel across its width, and two through
                    // its half-voxel thickness.
                    for (float along = -1.875f; along < 2f; along += 0.25f)
                        for (float across = -trap.Width / 2 + 0.125f; across < trap.Width / 2; across += 0.25f)
                            for (float thick = -0.125f; thick < 0.25f; thick += 0.25f)
                            {
                                var point = centre + pose.Radial * along + pose.Tangent * across + pose.Normal * thick;
                                // Flooring each coordinate turns the sample point into the integer
                                // cell that contains it.
                                var cell = ((int)MathF.Floor(point.X), (int)MathF.Floor(point.Y), (int)MathF.Floor(point.Z));
                                if (seen.Add(cell)) yield return cell;
                            }
                }
                break;
        }
    }

    static IEnumerable<(int, int, int)> Cells(Vector3 min, Vector3 max)
    {
        // Yields the cells whose unit cubes the box covers, x from floor(min + 1e-3) to ceil(max -
        // 1e-3) - 1, so 9 to 12 gives 9, 10 and 11. The inset keeps a box edge lying exactly on a
        // cell face from pulling in the neighbouring cell.
        for (int x = (int)MathF.Floor(min.X + 1e-3f); x <= (int)MathF.Ceiling(max.X - 1e-3f) - 1; x++)
            for (int y = (int)MathF.Floor(min.Y + 1e-3f); y <= (int)MathF.Ceiling(max.Y - 1e-3f) - 1; y++)
                for (int z = (int)MathF.Floor(min.Z + 1e-3f); z <= (int)MathF.Ceiling(max.Z - 1e-3f) - 1; z++)
                    yield return (x, y, z);
    }

    /// <summary>
    /// Builds a room editor over a two-room dungeon in its own temporary folder and opens the hall
    /// on it. Disposing it clears the library override and deletes the folder.
    /// </summary>
    sealed class BenchRig : IDisposable
    {
        /// <summary>
        /// Each bench rig gets its own unique temporary folder path.
        /// </summary>
        public readonly string Dir = TempDir("bench");
        public readonly DungeonRoomDatabase Rooms;
        public readonly DungeonDatabase Dungeons;
        public readonly DungeonForgeScreen Bench;

        public BenchRig()
        {
            Rooms = new DungeonRoomDatabase(Path.Combine(Dir, "rooms"));
            Dungeons = new DungeonDatabase(Path.Combine(Dir, "dungeons"));
            Rooms.Load();
            Dungeons.Load();
            // The global library override points at these databases until Dispose.
            DungeonLibrary.UseOverride(Rooms, Dungeons);
            // The editor is given a UI renderer plus mob, item and asset databases in the same
            // folder.
            Bench = new DungeonForgeScreen(new Widgets(new UiRenderer()), Dungeons, Rooms,
                new MobDatabase(Path.Combine(Dir, "mobs")),
                new ItemDatabase(Path.Combine(Dir, "items"), true), new AssetDatabase(Path.Combine(Dir, "assets")));
            // an antechamber with a door to the room on the bench, and the room itself
            Rooms.Save(new DungeonRoomBlueprint
            {
                Id = "bt_ante", Name = "bt_ante", Type = "antechamber", InteriorX = 12, InteriorY = 8, InteriorZ = 12,
                Sockets = [new RoomSocket { Wall = "north", Offset = 6 }],
            });
            // a door in the south wall, and a stone pillar
            Rooms.Save(new DungeonRoomBlueprint
            {
                Id = "bt_hall", Name = "bt_hall", Type = "fight", InteriorX = 24, InteriorY = 16, InteriorZ = 24,
                Sockets = [new RoomSocket { Wall = "south", Offset = 12 }],
                Cells = [new AssetCellData { X = 10, Y = 3, Z = 10, Block = BlockType.Stone }],
            });
            var dungeon = new DungeonBlueprint
            {
                Id = "bt_probe", Name = "Bench Probe", Tier = 1,
                Rooms = [new DungeonRoomRef { Ref = "bt_ante", Sockets = { ["north"] = 1 } }, new DungeonRoomRef { Ref = "bt_hall" }],
            };
            Dungeons.Save(dungeon);
            // The dungeon is opened first, then room index 1, the hall. A refusal throws, since
            // every bench check depends on the hall being open.
            Bench.EditDungeonForChecks(Dungeons.Find("bt_probe"));
            if (!Bench.EditRoomForChecks(1)) throw new InvalidOperationException("the hall would not open on the bench");
        }

        public DungeonRoomBlueprint? HallOnDisk()
        {
            // A fresh database loads from disk, so the result is what was written rather than the
            // bench's room in memory.
            var db = new DungeonRoomDatabase(Path.Combine(Dir, "rooms"));
            db.Load();
            // The hall's id is found through the dungeon's second room reference rather than
            // written out.
            return db.Find(Dungeons.Find("bt_probe").Rooms[1].Ref);
        }

        public string HallFileText()
        {
            string id = Dungeons.Find("bt_probe").Rooms[1].Ref;
            // Reads the raw JSON the save wrote, for checks on keys that deserialising would hide.
            return File.ReadAllText(Path.Combine(Dir, "rooms", id + ".json"));
        }

        public void Dispose()
        {
            DungeonLibrary.UseOverride(null, null);
            Cleanup(Dir);
        }
    }

    /// <summary>
    /// Drawing checks compare the renderer's model matrices with the hit volumes, measure the baked
    /// models against TrapPose.BoxOf, and test the fallback boxes used when the asset resolver
    /// finds nothing.
    /// </summary>
    static int RunDrawn() => 0
        + Check("TRAPS drawn == hit: the world box of each model's matrices - the very ones the renderer draws with - matches the volume that hits, for every kind, turn and width, at many points of the cycle (blade vs the blade's oriented box, head vs the head's box, the vent on the column's footprint, arm and piston joined to what they carry)", () =>
        {
            // every model's box
            foreach (string name in TrapPose.Assets)
                if (TrapPose.BoxOf(name) is null) return Say($"    the model {name} is not in the asset library - nothing to measure");

            // Counts the poses compared. More than 100 are required at the end, and the loops here
            // make 120 axe poses, 156 crusher poses and 3 vent poses.
            int measured = 0;
            // axes, every turn
            foreach (int rotation in new[] { 0, 1, 2, 3 })
            {
                // (length, width, angle) for the blade, and (length, width, height) for the head
                foreach (var (length, width, angle) in new[] { (8, 6, 60f), (13, 9, 80f), (5, 4, 35f) })
                {
                    // Arguments: cell (40, 30, 50), the loop's rotation, period 3, phase 0, then
                    // the tuple's length and width, height 0 and the tuple's swing angle.
                    var axe = Make("axe", 40, 30, 50, rotation, 3, 0, length, width, 0, angle);
                    foreach (double c in new[] { 0.0, 0.07, 0.15, 0.25, 0.40, 0.50, 0.61, 0.75, 0.88, 0.99 })
                    {
                        // StateAt is fed the clock seconds for c through ClockFor, so the drawn
                        // pose goes through the same clock folding as the keeper does.
                        var state = TrapPose.StateAt(axe, ClockFor(axe, c), DayLength);
                        var pose = TrapLaw.AxeAt(axe, c);

                        var parts = TrapPose.Parts(axe, state);
                        // A matrix whose determinant is zero or negative would flatten or mirror
                        // the model.
                        if (parts.Any(p => p.Pose.GetDeterminant() <= 0f))
                            return Say($"    axe rot {rotation} at c = {c:0.00}: a piece's matrix mirrors it");
                        var blade = parts.First(p => p.Asset == "trap_axe_blade");
                        var arm = parts.First(p => p.Asset == "trap_axe_arm");
                        var pivot = parts.First(p => p.Asset == "trap_axe_pivot");

                        // the blade's eight corners are exactly the eight corners the hit volume is copied from
                        string? off = Mismatch(blade.WorldCorners(), TrapLaw.AxeCorners(axe, pose));
                        if (off != null) return Say($"    axe rot {rotation} length {length} width {width} at c = {c:0.00}: the drawn blade {off}");

                        // the arm runs from the pivot to the hub: its eight corners, split at their middle point
                        // along the hub's direction, meet the pivot's and the hub's ends
                        var armCorners = arm.WorldCorners().OrderBy(p => Vector3.Dot(p - axe.Anchor, pose.Radial)).ToArray();
                        // The mean of the four corners nearest the pivot is one end of the arm,
                        // and the mean of the four farthest is the other.
                        var endOne = (armCorners[0] + armCorners[1] + armCorners[2] + armCorners[3]) * 0.25f;
                        var endTwo = (armCorners[4] + armCorners[5] + armCorners[6] + armCorners[7]) * 0.25f;
                        if (Vector3.Distance(endOne, axe.Anchor) > DrawnTolerance || Vector3.Distance(endTwo, TrapLaw.AxeHub(axe, pose)) > DrawnTolerance)
                            return Say($"    axe rot {rotation} at c = {c:0.00}: the arm runs from {endOne} to {endTwo}, not pivot {axe.Anchor} to hub {TrapLaw.AxeHub(axe, pose)}");

                        // the pivot stone stands on the pin
                        var (pinLo, pinHi) = pivot.WorldBounds();
                        var centre = (pinLo + pinHi) * 0.5f;
                        // The axle's width is measured across the swing plane: along z when the
                        // axe swings along x, along x otherwise.
                        var halfWidth = axe.AlongX ? Vector3.UnitZ : Vector3.UnitX;
                        if (Vector3.Distance(centre, axe.Anchor) > DrawnTolerance || Vector3.Dot(pinHi - pinLo, halfWidth) < Vector3.Dot(pinHi - pinLo, Vector3.UnitY) * 0.75f && Vector3.Dot(pinHi - pinLo, halfWidth) < 1.4f)
                            return Say($"    axe rot {rotation}: the axle is at {centre}, size {pinHi - pinLo}");
                        measured++;
                    }
                }
            }

            foreach (int rotation in new[] { 0, 1, 2, 3 })
                foreach (var (length, width, height) in new[] { (6, 6, 8), (9, 5, 7), (12, 8, 10) })
                {
                    // A crusher at (33, 4, 47) with the loop's rotation, period 3, phase 0, and
                    // the tuple's length, width and height.
                    var crusher = Make("crusher", 33, 4, 47, rotation, 3, 0, length, width, height);
                    var (cx, cz) = crusher.Slam;                      // the slam's direction
                    var slam = new Vector3(cx, 0, cz);
                    // The cycle samples cover rest, rumble, slam (.56 to .60), hold and
                    // retraction.
                    foreach (double c in new[] { 0.0, 0.30, 0.47, 0.50, 0.56, 0.58, 0.60, 0.65, 0.70, 0.75, 0.82, 0.90, 0.99 })
                    {
                        var state = TrapPose.StateAt(crusher, ClockFor(crusher, c), DayLength);
                        var parts = TrapPose.Parts(crusher, state);
                        if (parts.Any(p => p.Pose.GetDeterminant() <= 0f))
                            return Say($"    crusher rot {rotation} at c = {c:0.00}: a piece's matrix mirrors it");
                        var head = parts.First(p => p.Asset == "trap_crusher");
                        // The drawn head's world bounds must match the hit box's low and high
                        // corners within DrawnTolerance.
                        var (lo, hi) = TrapLaw.CrusherHead(crusher, (float)TrapLaw.CrusherExtension(c), 0f);
                        var (dlo, dhi) = head.WorldBounds();
                        if (Vector3.Distance(dlo, lo) > DrawnTolerance || Vector3.Distance(dhi, hi) > DrawnTolerance)
                            return Say($"    crusher rot {rotation} {width}x{height} length {length} at c = {c:0.00}: drawn {dlo} to {dhi}, hits {lo} to {hi}");

                        // the piston is out exactly when the head is, and spans the head's back along the slam
                        float extension = (float)TrapLaw.CrusherExtension(c) * length;   // cells of travel
                        var rod = parts.FirstOrDefault(p => p.Asset == "trap_piston");
                        // Below 0.02 voxels of travel the head counts as in, and no piston may be
                        // drawn.
                        if (extension >= 0.02f)
                        {
                            if (rod.Asset == null) return Say($"    crusher rot {rotation} at c = {c:0.00}: no piston with the head {extension:0.0} out");
                            var (plo, phi) = rod.WorldBounds();
                            // Projecting the rod's bounds onto the slam direction gives its near
                            // and far ends along the slam, whichever way the direction points.
                            float rodNear = MathF.Min(Vector3.Dot(plo, slam), Vector3.Dot(phi, slam));
                            float rodFar = MathF.Max(Vector3.Dot(plo, slam), Vector3.Dot(phi, slam));
                            float headNear = Vector3.Dot(TrapLaw.CrusherFace(crusher, 0, 0), slam) - 2f;          // back edge
                            float headFar = Vector3.Dot(TrapLaw.CrusherFace(crusher, (float)TrapLaw.CrusherExtension(c), 0), slam) - 2f;
                            if (MathF.Abs(rodNear - headNear) > DrawnTolerance || MathF.Abs(rodFar - headFar) > DrawnTolerance)
                                return Say($"    crusher rot {rotation} at c = {c:0.00}: the piston spans {rodNear} to {rodFar} along the slam, the head's back goes {headNear} to {headFar}");
                        }
                        else if (rod.Asset != null) return Say($"    crusher rot {rotation} at c = {c:0.00}: a piston drawn with the head in");
                        measured++;
                    }
                }

            // the vent: on the column's footprint, at every width
            foreach (int width in new[] { 3, 5, 7 })
            {
                // Geysers of width 3, 5 and 7 at (12, 6, 18), length 10. The vent must share the
                // column's footprint in x and z and its base height, and may not rise above the
                // column's top.
                var geyser = Make("geyser", 12, 6, 18, 0, 3, 0, 10, width);
                var state = TrapPose.StateAt(geyser, ClockFor(geyser, 0), DayLength);
                var vent = TrapPose.Parts(geyser, state).First(p => p.Asset == "trap_vent");
                var (lo, hi) = vent.WorldBounds();
                var (clo, chi) = TrapLaw.GeyserBox(geyser);
                if (MathF.Abs(lo.X - clo.X) > DrawnTolerance || MathF.Abs(hi.X - chi.X) > DrawnTolerance || MathF.Abs(lo.Z - clo.Z) > DrawnTolerance || MathF.Abs(hi.Z - chi.Z) > DrawnTolerance || MathF.Abs(lo.Y - clo.Y) > DrawnTolerance || hi.Y > chi.Y)
                    return Say($"    geyser width {width}: the vent spans {lo} to {hi}, the column {clo} to {chi}");
                measured++;
            }
            return measured > 100 || Say($"    only {measured} poses were measured");
        })
        + Check("TRAPS the box the pose maths measures a model by is the box the renderer's canvas really lays its mesh in: each of the six models baked the way SceneRenderer.PropModel bakes a prop (the prop canvas, the cells re-centred on it) has its solid exactly where TrapPose.BoxOf says, relative to the pivot the matrices take off", () =>
        {
            // no GL context: the same canvas, fire off
            foreach (string name in TrapPose.Assets)
            {
                // Resolves each trap model through the asset library and bakes it headless, the
                // same way props are baked.
                var asset = BuildingDesign.ResolveAsset(name);
                var box = TrapPose.BoxOf(name);
                if (asset == null || box is null) return Say($"    {name} is not in the library");
                // The asset's lowest cell on each axis, subtracted so that its cells start at zero
                // on the canvas.
                int minX = asset.Cells.Min(c => c.X), minY = asset.Cells.Min(c => c.Y), minZ = asset.Cells.Min(c => c.Z);
                int mount = asset.MountCells;
                // The canvas is sized by the asset's extent on each axis, with the mount cells
                // added to the height.
                var sized = DungeonFeature.PropCanvas(asset.Cells.Max(c => c.X) - minX + 1, asset.Cells.Max(c => c.Y) - minY + 1 + mount, asset.Cells.Max(c => c.Z) - minZ + 1);
                var (width, height, depth, offX, offZ, scale) = sized;
                var model = VoxelModel.Headless(VoxelModel.Bake(canvas =>
                {
                    // Cells are shifted by the canvas's centring offsets in x and z and lifted by
                    // the mount cells in y.
                    foreach (var cell in asset.Cells) canvas.Set(cell.X - minX + offX, cell.Y - minY + mount, cell.Z - minZ + offZ, cell.Block);
                }, width, height, depth, false, false, null), scale, scale * 0.25f);
                // The filled bounds are measured from the model's pivot, the frame BoxOf reports
                // in. Both corners must agree within 1e-3, and the scale must be exactly a
                // quarter.
                var lo = model.FilledLow - model.LocalPivot;
                var hi = model.FilledHigh - model.LocalPivot;
                if (Vector3.Distance(lo, box.Value.Lo) > 1e-3f || Vector3.Distance(hi, box.Value.Hi) > 1e-3f || MathF.Abs(model.Scale - 0.25f) > 1e-6f)
                    return Say($"    {name}: the baked solid spans {lo} to {hi} (scale {model.Scale}) about the pivot, BoxOf says {box.Value.Lo} to {box.Value.Hi} (scale {0.25f})");
            }
            return true;
        })
        + Check("TRAPS an asset the library does not have is never nothing: the drawing stands boxes of the hit volumes in for it, in the same places", () =>
        {
            // a resolver that finds nothing stands in for a missing file
            var previous = BuildingDesign.ResolveAsset;
            try
            {
                // With the resolver returning null for every name, each part must fall back to its
                // Stand box. The finally block restores the previous resolver.
                BuildingDesign.ResolveAsset = _ => null;
                // An axe with rotation 1, length 9, width 7 and a 70-degree swing, and a crusher
                // with rotation 2, 8 long, 5 wide and 7 high.
                var axe = Make("axe", 10, 20, 10, 1, 3, 0, 9, 7, 0, 70);
                var crusher = Make("crusher", 30, 2, 30, 2, 3, 0, 8, 5, 7, 60);

                var state = TrapPose.StateAt(axe, ClockFor(axe, 0.3), DayLength);
                var blade = TrapPose.Parts(axe, state).First(p => p.Asset == "trap_axe_blade");
                if (blade.Box != null) return Say("    the blade claims a model with no asset behind it");
                var pose = TrapLaw.AxeAt(axe, 0.3);
                // Width 7 gives a half width of 3.5, and the blade's 4-voxel length gives a half
                // length of 2.
                if (Vector3.Distance(blade.Stand.Centre, TrapLaw.AxeBladeCentre(axe, pose)) > 1e-3f || MathF.Abs(blade.Stand.HalfWidth - 3.5f) > 1e-3f || MathF.Abs(blade.Stand.HalfLength - 2f) > 1e-3f)
                    return Say($"    the blade's stand-in is {blade.Stand}");

                var cstate = TrapPose.StateAt(crusher, ClockFor(crusher, 0.7), DayLength);
                var head = TrapPose.Parts(crusher, cstate).First(p => p.Asset == "trap_crusher");
                var (lo, hi) = TrapLaw.CrusherHead(crusher, (float)TrapLaw.CrusherExtension(0.7), 0f);
                // The fallback box's volume, 8 times the product of its half-extents, must equal
                // the volume of the hit box.
                float fill = head.Stand.HalfLength * head.Stand.HalfWidth * head.Stand.HalfThick * 8;
                return Vector3.Distance(head.Stand.Centre, (lo + hi) * 0.5f) < 1e-3f && MathF.Abs(fill - (hi - lo).X * (hi - lo).Y * (hi - lo).Z) < 0.01f
                       || Say($"    the head's stand-in is {head.Stand}, the head {lo} to {hi}");
            }
            finally { BuildingDesign.ResolveAsset = previous; }
        });

    /// <summary>The first corner of either set that stands farther than the tolerance from every corner of the
    /// other, described - or null when the two sets agree.</summary>
    static string? Mismatch(Vector3[] drawn, Vector3[] hit)
    {
        // First pass: every drawn corner needs some hit corner within tolerance.
        foreach (var p in drawn)
        {
            float gap = hit.Min(h => Vector3.Distance(p, h));
            if (gap > DrawnTolerance) return $"has a corner {p} that is {gap:0.00} from every corner of the hit volume";
        }
        // The second pass runs the other way, so an unmatched corner in either set is caught and
        // the order of the corners does not matter.
        foreach (var h in hit)
        {
            float gap = drawn.Min(p => Vector3.Distance(p, h));
            if (gap > DrawnTolerance) return $"leaves a corner {h} of the hit volume {gap:0.00} from every drawn corner";
        }
        return null;
    }
    /// <summary>
    /// Hearing checks tick a TrapAmbience with explicit clock values and read what the SoundTape
    /// recorded.
    /// </summary>
    static int RunHear() => 0
        + Check("TRAPS ambient sounds come from the law and the clock alone, once a cycle each: the geyser's hiss at .55 and ignition at .70 with a roar held only through the eruption, the axe's whoosh as the blade passes the bottom (c = 0 and .5), the crusher's rumble at .45 and slam at .55", () =>
        {
            using var rig = Stage(room => room.Traps =
            [
                new RoomTrap { Kind = "geyser", X = 10, Y = 0, Z = 10, Width = 3, Length = 10 },
                new RoomTrap { Kind = "axe", X = 20, Y = 14, Z = 20, Length = 8 },
                new RoomTrap { Kind = "crusher", X = 30, Y = 0, Z = 30, Rotation = 0, Length = 6 },
            ]);
            var traps = rig.Keeper.Traps;
            var tape = new SoundTape();
            Sfx.Override = tape;
            Sfx.LoopOverride = tape;
            try
            {
                var ambience = new TrapAmbience();
                // The listener stands at the axe's cell, one voxel above the floor.
                var watch = rig.At(20, 1, 20);
                var roarCycles = new List<double>();
                int reported = 0;
                for (int frame = 0; frame <= 305; frame++)
                {
                    // 306 frames run from 0.01 s to 6.11 s. On the 3 s period the axe bottoms at
                    // 1.5, 3, 4.5 and 6 s (four swings); the hiss falls at 1.65 and 4.65, ignition
                    // at 2.1 and 5.1, the rumble at 1.35 and 4.35, and the slam at 1.65 and 4.65.
                    double seconds = 0.01 + frame * 0.02;         // a little over two cycles
                    ambience.Tick(traps, seconds, DayLength, watch);
                    // Each Loop call added during this frame is paired with the geyser's cycle
                    // time at that frame.
                    for (; reported < tape.Loops.Count; reported++) roarCycles.Add(TrapLaw.Cycle(traps.All[0], seconds, DayLength));   // where the geyser stood as the roar sounded
                }
                int Played(string name) => tape.Plays.Count(p => p.name == name);
                bool counts = Played("acid_hiss") == 2 && Played("balloon_ignite") == 2 && Played("swing") == 4
                              && Played("ground_rumble") == 2 && Played("slam_boom") == 2;
                // More than 30 roar frames are needed: the eruption lasts 0.24 x 3 = 0.72 s, about
                // 36 frames a cycle. Every roar must fall within .70 to .94 and use the geyser's
                // handle prefix.
                bool roar = roarCycles.Count > 30 && roarCycles.All(c => c is >= 0.70 and < 0.94)
                            && tape.Loops.All(l => l.name == "balloon_burn" && l.handle.StartsWith("trap-geyser-"));
                // The first roar's handle must appear among the stopped handles.
                bool letGo = tape.Stopped.Contains(tape.Loops[0].handle);                          // the roar lets go at the eruption's end
                // the hiss at the geyser, the whoosh low under the axe's pivot, the slam out at the head
                bool placed = tape.Plays.Where(p => p.name == "acid_hiss").All(p => MathF.Abs(p.position.X - traps.All[0].Anchor.X) < 0.01f)
                              && tape.Plays.Where(p => p.name == "swing").All(p => MathF.Abs(p.position.X - traps.All[1].Anchor.X) < 0.01f && p.position.Y < traps.All[1].Anchor.Y - 8)
                              && tape.Plays.Where(p => p.name == "slam_boom").All(p => p.position.Z > traps.All[2].Anchor.Z);
                return counts && roar && letGo && placed || Say($"    once a cycle {counts} (hiss {Played("acid_hiss")}, ignite {Played("balloon_ignite")}, swing {Played("swing")}, rumble {Played("ground_rumble")}, slam {Played("slam_boom")}); roar only in the eruption {roar} ({roarCycles.Count} frames); let go {letGo}; placed {placed}");
            }
            finally { Sfx.Override = null; Sfx.LoopOverride = null; }
        })
        + Check("TRAPS a longer arm whooshes lower and louder; a trap beyond hearing is silent; a clock nudged back (the server's word on the hour) does not sound an event twice; and the day's midnight does not swallow the event across it", () =>
        {
            using var rig = Stage(room => room.Traps =
            [
                new RoomTrap { Kind = "axe", X = 10, Y = 20, Z = 10, Length = 4 },
                new RoomTrap { Kind = "axe", X = 30, Y = 34, Z = 30, Length = 16 },
                new RoomTrap { Kind = "geyser", X = 20, Y = 0, Z = 20, Width = 3, Length = 10 },
            ]);
            var traps = rig.Keeper.Traps;
            var tape = new SoundTape();
            Sfx.Override = tape;
            Sfx.LoopOverride = tape;
            try
            {
                var ambience = new TrapAmbience();
                var here = rig.At(20, 1, 20);
                // 161 frames reach 3.21 s, enough for each axe's first bottom at 1.5 s.
                for (int frame = 0; frame <= 160; frame++) ambience.Tick(traps, 0.01 + frame * 0.02, DayLength, here);
                var swings = tape.Plays.Where(p => p.name == "swing").ToList();
                var short_ = swings.First(p => MathF.Abs(p.Item2.X - traps.All[0].Anchor.X) < 0.01f);
                var long_ = swings.First(p => MathF.Abs(p.Item2.X - traps.All[1].Anchor.X) < 0.01f);
                // Item4 is the pitch and Item3 the volume: the 16-long arm must sound at a lower
                // pitch and a higher volume than the 4-long one.
                bool lowerAndLouder = long_.Item4 < short_.Item4 && long_.Item3 > short_.Item3;

                // beyond the hearing reach, the trap makes no sound at all
                tape.Plays.Clear(); tape.Loops.Clear();
                var faraway = new TrapAmbience();
                // The listener is moved 400 voxels along z, and 321 frames there must record
                // neither plays nor loops.
                var away = rig.At(20, 1, 20) + new Vector3(0, 0, 400);
                for (int frame = 0; frame <= 320; frame++) faraway.Tick(traps, 0.01 + frame * 0.02, DayLength, away);
                bool silent = tape.Plays.Count == 0 && tape.Loops.Count == 0;

                // a tick back across an event's second (the server nudging the shared clock) does not play it twice
                tape.Plays.Clear();
                var rewound = new TrapAmbience();
                // The geyser's hiss instant, c = .55, which is 1.65 s with phase 0 and period 3.
                double rise = ClockFor(traps.All[2], 0.55);
                rewound.Tick(traps, rise - 0.05, DayLength, here);
                rewound.Tick(traps, rise + 0.01, DayLength, here);   // the hiss's exact second
                int hisses = tape.Plays.Count(p => p.Item1 == "acid_hiss");
                // Stepping back and then forward past the same instant must not play the hiss a
                // second time.
                rewound.Tick(traps, rise - 0.02, DayLength, here);   // a small step back
                rewound.Tick(traps, rise + 0.02, DayLength, here);
                int hissesAfter = tape.Plays.Count(p => p.Item1 == "acid_hiss");
                bool nudged = hisses == 1 && hissesAfter == 1;

                // the day's midnight, right across an event: nothing doubled, nothing lost
                tape.Plays.Clear();
                var across = new TrapAmbience();
                // 599.97 plus steps of 0.02 reaches 600.21, which the modulo wraps to 0.21. Both
                // axes have 3 s periods with phase 0 and bottom exactly at the wrap (600 s is 200
                // cycles), so each must whoosh once.
                double axe = 599.97;                                   // just before midnight
                across.Tick(traps, axe, DayLength, here);
                for (int step = 1; step <= 12; step++) across.Tick(traps, (axe + step * 0.02) % 600.0, DayLength, here);
                bool wrapped = tape.Plays.Count(p => p.Item1 == "swing") == 2;              // one whoosh from each axe

                return lowerAndLouder && silent && nudged && wrapped
                       || Say($"    longer lower+louder {lowerAndLouder} (short {short_.Item4}/{short_.Item3}, long {long_.Item4}/{long_.Item3}); silent far off {silent}; hisses {hisses} then {hissesAfter}; across midnight {wrapped} ({tape.Plays.Count(p => p.Item1 == "swing")} whooshes)");
            }
            finally { Sfx.Override = null; Sfx.LoopOverride = null; }
        })
        + Check("TRAPS every sound the traps make - the ambient ones and the blows' - is one the game ships (content/sfx), and between them they are the ones the brief names: acid_hiss, balloon_ignite, balloon_burn, swing, ground_rumble, slam_boom, smash_thud, hit_hard, forge_hammer", () =>
        {
            // One trap of each kind, driven through ambient ticks and real blows so that every
            // sound they make is recorded.
            using var rig = Stage(room => room.Traps =
            [
                new RoomTrap { Kind = "geyser", X = 10, Y = 0, Z = 10, Width = 3, Length = 10 },
                new RoomTrap { Kind = "axe", X = 20, Y = 14, Z = 20, Length = 8 },
                new RoomTrap { Kind = "crusher", X = 30, Y = 0, Z = 30, Rotation = 0, Length = 6 },
            ]);
            var keeper = rig.Keeper;
            var traps = keeper.Traps;
            var geyser = traps.All[0]; var axe = traps.All[1]; var crusher = traps.All[2];
            var tape = new SoundTape();
            Sfx.Override = tape;
            Sfx.LoopOverride = tape;
            try
            {
                var ambience = new TrapAmbience();
                var watch = rig.At(20, 1, 20);
                // The same two-cycle ambient run as in the first hearing check.
                for (int frame = 0; frame <= 305; frame++) ambience.Tick(traps, 0.01 + frame * 0.02, DayLength, watch);
                var clock = Lend(keeper);
                // a body burning in the eruption
                Hurts(rig, keeper, clock, geyser, 0.8, rig.At(10.5f, 0, 10.5f), out _);
                // a body standing in the column as it lights
                var lit = new Player();
                lit.TeleportTo(rig.At(10.5f, 0, 10.5f));
                // 40 ticks from c = .70 cover the first 0.8 s of the eruption, with the body
                // standing in the column.
                for (int tick = 0; tick < 40; tick++)
                {
                    clock.Seconds = ClockFor(geyser, 0.7) + tick * 0.02;
                    lit.TickHurt(0.02f);
                    keeper.Update(0.02f, new[] { lit });
                }
                // a body under the axe's blow
                Hurts(rig, keeper, clock, axe, 0, rig.At(20.5f, 0, 20.5f), out _);
                // a body in the crusher's lane as it slams
                var slammed = new Player();
                slammed.TeleportTo(rig.At(30.5f, 0, 30.6f));
                // Just after the slam starts, with the body 0.6 into the lane past the anchor's z.
                clock.Seconds = ClockFor(crusher, 0.552);
                keeper.Update(0.02f, new[] { slammed });
                // Names from both one-shot sounds and loops, with duplicates removed.
                var heard = tape.Plays.Select(p => p.name).Concat(tape.Loops.Select(l => l.name)).Distinct().ToList();
                var bank = new SoundBank(Paths.Sfx);
                // Every name heard must exist in the shipped sound folder, and every required name
                // must have been heard.
                var missing = heard.Where(name => !bank.Has(name)).ToList();
                var required = new[] { "acid_hiss", "balloon_ignite", "balloon_burn", "swing", "ground_rumble", "slam_boom",
                    "smash_thud", "hit_hard", "forge_hammer" };
                var notHeard = required.Where(name => !heard.Contains(name)).ToList();
                return missing.Count == 0 && notHeard.Count == 0 || Say($"    sounds the game does not ship: [{string.Join(", ", missing)}]; sounds of the brief never made: [{string.Join(", ", notHeard)}]; heard [{string.Join(", ", heard)}]");
            }
            finally { Sfx.Override = null; Sfx.LoopOverride = null; }
        })
        + Check("TRAPS the game's half is wired where it must be: the sounds ticked every frame and the traps handed to the renderer in the world pass and the effects pass, the clock lent to the mirror online (the day) and withdrawn at home, the hits left to the keeper's Update - and nothing ticks the traps on a client", () =>
        {
            // The wiring check reads source files as text and looks for exact lines in them.
            string root = SourceRoot();
            // Line endings are normalised, so needles written with \n match files checked out with
            // either ending.
            string Read(string folder, string file) => File.ReadAllText(Path.Combine(root, folder, file)).Replace("\r\n", "\n");
            string game = Read("Core", "Game.cs");
            string gameTraps = Read("Core", "GameTraps.cs");
            string keeper = Read("Entities", "DungeonKeeper.cs");
            string scene = Read("Rendering", "SceneRenderer.cs");
            // The server project's file is read from one folder up from the source root.
            string server = File.ReadAllText(Path.Combine(root, "..", "Belnozo.Server", "ServerDungeons.cs")).Replace("\r\n", "\n");
            foreach (var (text, needle, what) in new[]
            {
                (game, "TickTrapSounds();", "the traps' sounds are ticked with the rest of the frame"),
                (game, "_scene.Traps = TrapSceneNow();", "the renderer is handed the traps each frame"),
                (gameTraps, "keeper.TrapClock = _trapDayClock;", "online the mirror keeper runs on the day clock"),
                (gameTraps, "keeper.TrapClock = null;", "at home the keeper counts its own seconds"),
                (gameTraps, "_trapAmbience.Tick(traps, keeper.TrapSeconds, keeper.TrapDay, _camera.Position);", "the ambient sounds read the keeper's own clock, whichever it is"),
                (scene, "if (Traps is not null) DrawTraps(world, camera.Position, entityCullRadius);", "the models are drawn in the world pass, inside the object-motion section"),
                (scene, "if (Traps is not null) DrawTrapEffects(camera, time);", "the fire is drawn in the effects pass"),
                (keeper, "TickTraps(dt, players);", "the hits are the keeper's own update"),
                (server, "TrapClock = () => (double)_world.Day.TimeOfDay * _world.DayLengthSeconds,", "the server's keeper runs the traps on the world's day"),
            })
            {
                // An exact ordinal substring search, so any change to these lines, even in
                // spacing, fails the check.
                if (!text.Contains(needle, StringComparison.Ordinal)) return Say("    not found: " + what);
            }
            // Splitting on "TickTraps(" gives two pieces only when the text occurs exactly once in
            // the keeper's file, and none of the other three client files may contain it.
            return keeper.Split("TickTraps(", StringSplitOptions.None).Length == 2 && !game.Contains("TickTraps(", StringComparison.Ordinal)
                   && !gameTraps.Contains("TickTraps(", StringComparison.Ordinal) && !scene.Contains("TickTraps(", StringComparison.Ordinal)
                   || Say("    something other than the keeper's Update ticks the traps");
        });

    /// <summary>The game's source folder, found by walking up from where the build runs.</summary>
    static string SourceRoot()
    {
        // The walk starts from the folder the running build was loaded from.
        string dir = AppContext.BaseDirectory;
        // Walks up at most eight folders. It accepts a folder holding src/Belnozo/Core, or one
        // that is itself the source root.
        for (int up = 0; up < 8 && dir.Length > 0; up++, dir = Path.GetDirectoryName(dir) ?? "")
        {
            string candidate = Path.Combine(dir, "src", "Belnozo");
            if (Directory.Exists(Path.Combine(candidate, "Core"))) return candidate;
            if (File.Exists(Path.Combine(dir, "Core", "Game.cs"))) return dir;
        }
        // When the walk finds nothing, falls back to src/Belnozo under the current directory.
        // Reading from a wrong path then throws, and Check reports that as a failure.
        return Path.Combine(Directory.GetCurrentDirectory(), "src", "Belnozo");
    }

    /// <summary>
    /// File checks cover the room JSON: trap round-trips, the absent key for rooms without traps,
    /// byte-equal re-saves of shipped rooms, and the defaults in the compact format.
    /// </summary>
    static int RunFile() => 0
        + Check("TRAPS the file: a room's traps round-trip through DungeonRoomDatabase save and load, every field, and the room's other contents with them", () =>
        {
            string dir = TempDir("file");
            try
            {
                // Every RoomTrap field is given a non-default value on at least one trap, and a
                // marker is added, so any dropped field shows up as a change.
                var blueprint = new DungeonRoomBlueprint
                {
                    Id = "tf_round", Name = "ROUND", InteriorX = 30, InteriorY = 20, InteriorZ = 30,
                    Markers = [new RoomMarker { Kind = "spawner", X = 3, Y = 1, Z = 3 }],
                    Traps =
                    [
                        new RoomTrap { Kind = "geyser", X = 5, Y = 0, Z = 6, Period = 3.6f, Phase = 0.25f, Length = 12, Width = 5, Damage = 7 },
                        new RoomTrap { Kind = "axe", X = 9, Y = 14, Z = 10, Rotation = 3, Period = 2.5f, Phase = 0.5f, Length = 8, Width = 7, Swing = 45 },
                        new RoomTrap { Kind = "crusher", X = 15, Y = 1, Z = 16, Rotation = 2, Period = 4, Phase = 0.75f, Length = 9, Width = 4, Height = 6, Damage = 55 },
                    ],
                };
                var db = new DungeonRoomDatabase(dir);
                db.Load();
                db.Save(blueprint);
                // A second database on the same folder reads from disk, not from the first one's
                // memory.
                var again = new DungeonRoomDatabase(dir);
                again.Load();
                var back = again.Find("tf_round");
                var traps = back?.Traps;
                if (traps == null || traps.Count != 3) return Say($"    came back with {back?.Traps?.Count.ToString() ?? "no list"}");
                for (int i = 0; i < 3; i++)
                {
                    var (a, b) = (blueprint.Traps![i], traps[i]);
                    // Float fields are compared exactly, so serialisation must return the same
                    // values.
                    if (a.Kind != b.Kind || a.X != b.X || a.Y != b.Y || a.Z != b.Z || a.Rotation != b.Rotation || a.Period != b.Period || a.Phase != b.Phase
                        || a.Length != b.Length || a.Width != b.Width || a.Height != b.Height || a.Swing != b.Swing || a.Damage != b.Damage)
                        return Say($"    trap {i} changed: {System.Text.Json.JsonSerializer.Serialize(a)} became {System.Text.Json.JsonSerializer.Serialize(b)}");
                }
                // The marker list must come back along with the traps.
                return back!.Markers.Count == 1 || Say("    the room's markers did not come back");
            }
            finally { Cleanup(dir); }
        })
        + Check("TRAPS a room with no traps writes no \"traps\" key - null or an empty list, both - and every shipped room re-saves byte for byte as it always did", () =>
        {
            string dir = TempDir("nokey");
            try
            {
                var db = new DungeonRoomDatabase(dir);
                db.Load();
                var blueprint = new DungeonRoomBlueprint
                {
                    Id = "tf_none", InteriorX = 10, InteriorY = 10, InteriorZ = 10,     // no traps at all
                };
                var empty = new DungeonRoomBlueprint
                {
                    Id = "tf_empty", InteriorX = 10, InteriorY = 10, InteriorZ = 10,
                    Traps = [],
                };
                // Saving the room whose Traps is an empty list sets that list to null on the
                // blueprint itself, as checked below.
                db.Save(blueprint);
                db.Save(empty);
                string writtenNone = File.ReadAllText(Path.Combine(dir, "tf_none.json"));
                string writtenEmpty = File.ReadAllText(Path.Combine(dir, "tf_empty.json"));
                // A case-insensitive search for any "traps" text in either file.
                if (writtenNone.Contains("traps", StringComparison.OrdinalIgnoreCase)
                    || writtenEmpty.Contains("traps", StringComparison.OrdinalIgnoreCase))
                    return Say("    a room with no traps wrote a traps key");
                if (empty.Traps != null) return Say("    an empty list was not saved as null");

                var back = new DungeonRoomDatabase(dir);
                back.Load();
                // RoomTraps.Of yields an empty list for a room with no traps list, so both rooms
                // must report zero traps.
                if (RoomTraps.Of(back.Find("tf_none")).Count != 0 || RoomTraps.Of(back.Find("tf_empty")).Count != 0)
                    return Say("    a room with no list read as having traps");

                // and the shipped rooms: saving every one exactly as the library holds it must reproduce what
                // a serializer that never knew of traps writes
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true,
                    Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
                    TypeInfoResolver = new DefaultJsonTypeInfoResolver
                    {
                        Modifiers =
                        {
                            info =>
                            {
                                // Only DungeonRoomBlueprint loses its "traps" property, so this
                                // serializer writes what one without trap support would, and every
                                // other type is serialised unchanged.
                                if (info.Type == typeof(DungeonRoomBlueprint))
                                    info.Properties.Remove(info.Properties.First(p => p.Name == "traps"));
                            },
                        },
                    },
                };
                // Counts the shipped rooms compared, and at least one is required.
                int checkedRooms = 0;
                string shipped = Paths.DungeonRooms;
                foreach (string file in Directory.GetFiles(shipped, "*.json"))
                {
                    string text = File.ReadAllText(file);
                    // Rooms whose file already has traps are skipped, since their output would
                    // differ from the reference without traps.
                    if (text.Contains("\"traps\"", StringComparison.Ordinal)) continue;           // a room that has traps
                    var loaded = DungeonRoomDatabase.Parse(text);
                    // Files that fail to parse, or whose id does not match the file name, are
                    // skipped, since Save writes the file by id.
                    if (loaded == null || !string.Equals(loaded.Id, Path.GetFileNameWithoutExtension(file), StringComparison.OrdinalIgnoreCase)) continue;
                    // The reference text is made from the loaded room first. The database then
                    // saves the same object into the temp folder, and the two texts must be
                    // identical.
                    string expected = JsonSerializer.Serialize(loaded, options);
                    db.Save(loaded);
                    string actual = File.ReadAllText(Path.Combine(dir, loaded.Id + ".json"));
                    checkedRooms++;
                    if (actual != expected) return Say($"    {Path.GetFileName(file)} saves differently from a room that never had traps ({actual.Length} bytes vs {expected.Length})");
                }
                return checkedRooms > 0 || Say("    no shipped room was found to compare");
            }
            finally { Cleanup(dir); }
        })
        + Check("TRAPS the generator's compact format - only the non-default fields - loads with every default: period 3, swing 60, the kind's own width, height and length", () =>
        {
            // traps with only some fields written: the rest are the engine's defaults
            const string Text = """
                {
                  "id": "tf_compact", "name": "COMPACT", "type": "fight", "sizeClass": "small",
                  "interiorX": 40, "interiorY": 20, "interiorZ": 40,
                  "traps": [
                    { "kind": "geyser", "x": 5, "y": 0, "z": 6, "rotation": 0, "period": 3.0, "phase": 0.0 },
                    { "kind": "axe", "x": 9, "y": 14, "z": 10, "rotation": 1, "period": 3.2, "phase": 0.5, "length": 8 },
                    { "kind": "crusher", "x": 15, "y": 1, "z": 16, "rotation": 2, "period": 3.0, "phase": 0.25, "length": 7 },
                    { "kind": "geyser", "x": 1, "y": 0, "z": 1 },
                    { "kind": "Sawblade", "x": 1, "y": 0, "z": 1 }
                  ]
                }
                """;
            // Parse reads the text directly, with no database or folder involved.
            var room = DungeonRoomDatabase.Parse(Text);
            var traps = room?.Traps;
            if (traps == null || traps.Count != 5) return Say("    the compact room did not load its traps");
            var geyser = traps[0]; var axe = traps[1]; var crusher = traps[2]; var bare = traps[3]; var unknown = traps[4];
            // A geyser with no width or length reads as 3 wide and 10 long, with period 3.
            bool g0 = RoomTraps.WidthOf(geyser) == 3 && RoomTraps.LengthOf(geyser) == 10 && RoomTraps.PeriodOf(geyser) == 3f;       // no width in the file: three
            bool a0 = RoomTraps.WidthOf(axe) == 6 && RoomTraps.LengthOf(axe) == 8 && RoomTraps.SwingOf(axe) == 60f && axe.Rotation == 1   // no width: the axe's six; a 60-degree swing
                      && RoomTraps.PeriodOf(axe) == 3.2f && RoomTraps.PhaseOf(axe) == 0.5f;
            bool c0 = RoomTraps.WidthOf(crusher) == 6 && RoomTraps.HeightOf(crusher) == 8 && RoomTraps.LengthOf(crusher) == 7 && RoomTraps.SwingOf(crusher) == 60f;  // no width and height: six and eight
            // A trap with only its kind and position reads as rotation 0, phase 0, damage 0 and
            // period 3.
            bool b0 = bare.Rotation == 0 && bare.Phase == 0f && bare.Damage == 0 && RoomTraps.PeriodOf(bare) == 3f;
            // A kind the engine does not know still loads as a RoomTrap, and KindOf returns null
            // for it.
            bool u0 = RoomTraps.KindOf(unknown) == null;                                                      // an unknown kind loads, and is skipped
            // and the engine reads the same traps from the same file
            var p0 = PlacedTrap.From(geyser, 0, 0, Vector3.Zero)!;
            var p1 = PlacedTrap.From(axe, 0, 1, Vector3.Zero)!;
            var p2 = PlacedTrap.From(crusher, 0, 2, Vector3.Zero)!;
            // PlacedTrap.From applies the same defaults and converts the swing to radians, 60
            // degrees being π/3. It returns null for the unknown kind.
            bool b1 = p0.Length == 10 && p0.Width == 3 && p1.Width == 6 && MathF.Abs(p1.SwingRadians - MathF.PI / 3f) < 1e-5f
                      && p2.Width == 6 && p2.Height == 8 && p2.Length == 7 && PlacedTrap.From(unknown, 0, 4, Vector3.Zero) == null;
            return g0 && a0 && c0 && b0 && u0 && b1 || Say($"    geyser {g0}, axe {a0}, crusher {c0}, bare {b0}, unknown kind {u0}, built {b1}");
        });
}
