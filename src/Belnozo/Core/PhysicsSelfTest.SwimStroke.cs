/*
 * Runs swimming self-checks on Player against small test worlds (Lake, Beach and Steps) and
 * returns how many of them failed, adding each Check result to one running total. Most checks
 * create fresh players and settle them in the water with Swim. They then step Player.Update at
 * fixed ticks, or sample SwimStroke's limb poses directly, and measure depths, speeds, angles,
 * kick counts or splash sizes against fixed thresholds. Each check prints what it measured to the
 * console, so a failed threshold can be read next to the value that missed it. MetresPerSecond
 * turns the times at which the swimmer crossed a stretch of x into a pace.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Each check is a lambda returning pass or fail, and Check's int result is added to the tally.
    /// No check depends on another, because each builds its own players and worlds.
    /// </summary>
    private static int RunSwimStrokeChecks()
    {
        int failures = 0;

        // The same standing point at feet y 41 is tried in a lake one block higher and one block
        // lower, and then in open water at y 66, so that both sides of the depth threshold are
        // tested.
        failures += Check("more than two blocks deep the body lies down to swim, and two blocks deep it wades upright",
            () =>
            {
                var deep = new Player { Position = new Vector3(0.5f, 41f, 0.5f) };
                // Two seconds of settling lets the pose blend finish. The test asks for SwimBlend
                // of exactly at least 1 or at most 0, so a blend still partway through its change
                // fails.
                Swim(deep, new Lake(43), 2f, false, false, false);
                var shallow = new Player { Position = new Vector3(0.5f, 41f, 0.5f) };
                Swim(shallow, new Lake(42), 2f, false, false, false);
                var onTheTop = new Player { Position = new Vector3(0.5f, 66f, 0.5f) };
                Swim(onTheTop, new Lake(70), 5f, false, false, false);
                Console.WriteLine($"    three deep: feet {deep.WaterDepth:F2} blocks under, lying {deep.SwimBlend:F2}; " +
                    $"two deep: {shallow.WaterDepth:F2}, {shallow.SwimBlend:F2}; open water: {onTheTop.WaterDepth:F2}, {onTheTop.SwimBlend:F2}");
                // All three cases must hold together. Lying means SwimsFlat and a full blend, and
                // upright means neither.
                return deep.SwimsFlat && deep.SwimBlend >= 1f &&
                    !shallow.SwimsFlat && shallow.SwimBlend <= 0f &&
                    onTheTop.SwimsFlat && onTheTop.SwimBlend >= 1f;
            });

        failures += Check("swimming in to the shallows the swimmer stands back up and wades out",
            () =>
            {
                // One beach serves both phases, so the second Swim continues from the spot where
                // the swimmer lay down.
                var beach = new Beach(surfaceY: 44, shoreX: 6, rises: 3);
                var player = new Player { Position = new Vector3(0.5f, 41.5f, 0.5f) };
                Swim(player, beach, 2f, false, false, false);
                bool liesDownOutDeep = player.SwimsFlat && player.SwimBlend >= 1f;
                // Six seconds of swimming ahead must carry her past x 14 and leave her fully
                // upright with blend at most 0. Stopping short of that point, or standing only
                // partway up, fails.
                Swim(player, beach, 6f, ahead: true, false, false);
                Console.WriteLine($"    lay down out deep: {liesDownOutDeep}; at x {player.Position.X:F1}: feet {player.WaterDepth:F2} under, lying {player.SwimBlend:F2}");
                return liesDownOutDeep && player.Position.X > 14f && !player.SwimsFlat && player.SwimBlend <= 0f;
            });

        failures += Check("swimming in to the shore never speeds up: two blocks deep is waded upright at the swim's own pace, one deep at a walk",
            () =>
            {
                var shore = new Steps(44, (20, 42), (44, 43));
                // This is the number of voxel units in a metre. Every distance along x is divided
                // by it so that paces come out in metres per second.
                float metre = WorldScale.ToVoxels(1f);
                bool strokeSaysSo = true;
                // The whole course is run twice, once plain and once with sprint held.
                // strokeSaysSo must survive both runs, so holding Shift must not make the shallows
                // faster either.
                foreach (bool sprint in new[] { false, true })
                {
                    var swimmer = new Player { Position = new Vector3(0.5f, 42.5f, 0.5f) };
                    Swim(swimmer, shore, 3f, false, sprint, false);
                    // There are three timed stretches: open swimming, two deep and one deep. The
                    // untimed gaps at 18–28 and 42–50 leave room for changes of pose, so no timed
                    // pace includes one.
                    var stretches = new[] { (min: 6f, max: 18f), (min: 28f, max: 42f), (min: 50f, max: 62f) };
                    var entered = new float[3];
                    var left = new float[3];
                    bool uprightInTheTwoOnes = true;
                    float clock = 0f;
                    // The loop runs at most 1800 ticks, which is 30 s at 60 Hz. It stops early
                    // once x passes 64, beyond the last stretch's end at 62.
                    for (int i = 0; i < 1800 && swimmer.Position.X < 64f; i++)
                    {
                        swimmer.Update(shore, 1f / 60f, Vector3.UnitX, false, sprintHeld: sprint, false, 0f);
                        for (int s = 0; s < 3; s++)
                        {
                            // A value of 0 means not yet recorded. A crossing at clock 0 therefore
                            // reads as unset and is recorded again one tick later.
                            if (entered[s] == 0f && swimmer.Position.X >= stretches[s].min) entered[s] = clock;
                            if (left[s] == 0f && swimmer.Position.X >= stretches[s].max) left[s] = clock;
                        }
                        float x = swimmer.Position.X;
                        // Any flat pose or nonzero blend between x 26 and 42 fails the run. The
                        // window begins two blocks before the two-deep stretch, so the swimmer
                        // must already be upright on entering it.
                        if (x > 26f && x < 42f && (swimmer.SwimsFlat || swimmer.SwimBlend > 0f)) uprightInTheTwoOnes = false;
                        // The clock advances after sampling, so each recorded time is the time at
                        // the start of that tick.
                        clock += 1f / 60f;
                    }
                    // A stretch that was never fully crossed gives 0, which then fails the
                    // greater-than-zero checks.
                    float swimming = MetresPerSecond(stretches[0], entered[0], left[0], metre);
                    float twoDeep = MetresPerSecond(stretches[1], entered[1], left[1], metre);
                    float oneDeep = MetresPerSecond(stretches[2], entered[2], left[2], metre);
                    Console.WriteLine($"    {(sprint ? "Shift" : "plain")}: swimming {swimming:F2} m/s, two deep {twoDeep:F2} m/s (upright {uprightInTheTwoOnes}), one deep {oneDeep:F2} m/s");
                    // Suppose open swimming measured 1.0 m/s. The two-deep stretch must then be
                    // above 0 and at most 1.25 m/s, and the one-deep stretch must be above 1.6
                    // m/s. &= makes one failed run fail the whole check.
                    strokeSaysSo &= swimming > 0f && twoDeep > 0f && twoDeep <= swimming * 1.25f &&
                        uprightInTheTwoOnes && oneDeep > swimming * 1.6f;
                }

                return strokeSaysSo;
            });

        failures += Check("holding Space at the surface the swimmer stays lying down: no flicker between swimming and standing",
            () =>
            {
                // Feet start at y 66 in Lake(70). Other checks here take y 71 as this lake's
                // surface.
                var lake = new Lake(70);
                var player = new Player { Position = new Vector3(0.5f, 66f, 0.5f) };
                Swim(player, lake, 3f, false, false, false);

                // A flip is any tick on which SwimsFlat differs from the tick before. The loop
                // runs 240 ticks, which is 4 s with jump held.
                int flips = 0;
                bool lying = player.SwimsFlat;
                float lowest = float.MaxValue;
                for (int i = 0; i < 240; i++)
                {
                    player.Update(lake, 1f / 60f, Vector3.UnitX, jump: true, false, false, 0f);
                    if (player.SwimsFlat != lying) flips++;
                    lying = player.SwimsFlat;
                    // The lowest depth is only printed and is never part of the pass condition.
                    lowest = MathF.Min(lowest, player.WaterDepth);
                }

                Console.WriteLine($"    4 s holding Space: feet up to {lowest:F2} blocks under, {flips} flips, lying {player.SwimBlend:F2}");
                return flips == 0 && player.SwimsFlat;
            });

        failures += Check("a swimmer lies face down ON the water: head ahead, heels behind, the middle riding just under the surface",
            () =>
            {
                // The depths below are measured down from this Y.
                const int surface = 71;
                var player = new Player { Position = new Vector3(0.5f, 66f, 0.5f) };
                Swim(player, new Lake(70), 5f, false, false, false);

                float middleLowest = float.MaxValue, middleHighest = float.MinValue;
                float feetLowest = float.MaxValue, feetHighest = float.MinValue;
                // Head and heel are judged from the last tick's points only. The middle and the
                // feet are tracked as extremes over all 120 ticks.
                Vector3 pivot = default, head = default, heel = default;
                for (int i = 0; i < 120; i++)
                {
                    Swim(player, new Lake(70), 1f / 60f, false, false, false);
                    var state = CharacterState.Of(player);
                    // The pivot is a body-space point at height SwimPivot, mapped through the
                    // current pose to world space.
                    pivot = CharacterRig.BodyPoint(state, new Vector3(0f, CharacterRig.SwimPivot, 0f));
                    head = CharacterRig.BodyPoint(state, new Vector3(0f, Player.Height, 0f));
                    heel = CharacterRig.FootPoint(state, left: true);
                    middleLowest = MathF.Min(middleLowest, pivot.Y);
                    middleHighest = MathF.Max(middleHighest, pivot.Y);
                    feetLowest = MathF.Min(feetLowest, player.Position.Y);
                    feetHighest = MathF.Max(feetHighest, player.Position.Y);
                }

                float metre = WorldScale.ToVoxels(1f);
                // For example, a lowest pivot 0.1 m below y 71 gives middleUnder 0.1, which passes
                // because it lies strictly between 0 and 0.25.
                float middleUnder = (surface - middleLowest) / metre;
                // These offsets are taken along +X and +Y from the pivot, so they assume the
                // settled swimmer faces +X.
                float headAhead = (head.X - pivot.X) / metre, headUp = (head.Y - pivot.Y) / metre;
                float heelBehind = (pivot.X - heel.X) / metre;
                Console.WriteLine($"    middle {middleUnder:F2} m under the surface (drawn rides {(middleHighest - middleLowest) / metre:F3} m while the feet bob {(feetHighest - feetLowest) / metre:F3} m); head {headAhead:F2} m ahead, {headUp:F2} m up; heel {heelBehind:F2} m behind");
                // The drawn middle may move less than 0.08 m over the 120 ticks, whatever the feet
                // do.
                return middleUnder > 0f && middleUnder < 0.25f &&
                    (middleHighest - middleLowest) / metre < 0.08f &&       // it rides the top of the crest
                    headAhead > 0.7f && MathF.Abs(headUp) < 0.3f &&         // head first, and up over the swell
                    heelBehind > 0.6f;                                      // the heels streaming behind
            });

        failures += Check("the crawl: each arm pulls down under the body and arches up and out of the water to reach ahead, half a stroke apart",
            () =>
            {
                // One full stroke cycle is sampled at 720 even steps. LimbsAt gets 1 and 0 in the
                // places where other checks pass SwimEffort and SwimSprint.
                const float tau = MathF.PI * 2f;
                float reach = float.MinValue, pull = float.MaxValue, arch = float.MaxValue;
                float aWiderThan90 = 0f, outwardOfThem = 0f;
                for (int k = 0; k < 720; k++)
                {
                    float phase = k / 720f * tau;
                    var right = SwimStroke.LimbsAt(phase, 1f, 0f);
                    // The left sample is taken half a cycle later, which is phase plus π.
                    var left = SwimStroke.LimbsAt(phase + MathF.PI, 1f, 0f);

                    // The crawl alternates: each arm does the other's half a stroke later, and the
                    // legs mirror each other about the kick's trail.
                    const float trail = 0.06f;
                    // At every sample, the left arm must match the right arm's pose half a cycle
                    // on, with its yaw negated. The first mismatch returns false at once.
                    if (!Near(right.ArmLeft, left.ArmRight, 1e-4f) ||
                        !Near(right.ArmYawLeft, -left.ArmYawRight, 1e-4f)) return false; // mirrored across the line of travel
                    // The legs must be symmetric about 0.06. For example, LegRight 0.26 requires
                    // LegLeft −0.14.
                    if (!Near(right.LegLeft - trail, -(right.LegRight - trail), 1e-4f)) return false;

                    // The widest angle reached must come within 0.02 rad of π.
                    reach = MathF.Max(reach, right.ArmRight);
                    float flapped = right.ArmRight;
                    // Among angles strictly between 0 and π, this records how close the arm comes
                    // to π/2. Among negative angles, the next line does the same for −π/2. Both
                    // must reach within 0.02.
                    if (flapped > 0f && flapped < MathF.PI) pull = MathF.Min(pull, MathF.Abs(right.ArmRight - MathF.PI / 2f));
                    if (right.ArmRight < 0f) arch = MathF.Min(arch, MathF.Abs(right.ArmRight + MathF.PI / 2f));
                    // Yaw is sampled only where an arm is within 0.1 rad of −π/2. The right arm's
                    // yaw must go above 0.6 there and the left arm's below −0.6. Both start at 0,
                    // so an arm that never gets near −π/2 fails.
                    if (MathF.Abs(right.ArmRight + MathF.PI / 2f) < 0.1f) aWiderThan90 = MathF.Max(aWiderThan90, right.ArmYawRight);
                    if (MathF.Abs(right.ArmLeft + MathF.PI / 2f) < 0.1f) outwardOfThem = MathF.Min(outwardOfThem, right.ArmYawLeft);
                }

                Console.WriteLine($"    reach {reach:F2} rad; pull passes {pull:F3} from straight down, arch {arch:F3} from straight up, out {aWiderThan90:F2} / {outwardOfThem:F2} rad");
                return reach > MathF.PI - 0.02f &&           // reaching all the way ahead
                    pull < 0.02f && arch < 0.02f &&          // pulling straight down, arching straight up
                    aWiderThan90 > 0.6f && outwardOfThem < -0.6f; // every arch swung out to the side
            });

        failures += Check("in the water the arching hand comes up out of it and the pulling hand goes down under it",
            () =>
            {
                const int surface = 71;
                var player = new Player { Position = new Vector3(0.5f, 66f, 0.5f) };
                Swim(player, new Lake(70), 5f, false, false, false);

                float highest = float.MinValue, lowest = float.MaxValue;
                // The loop runs 90 steps of 1/30 s, which is 3 s of swimming ahead.
                for (int i = 0; i < 90; i++)
                {
                    Swim(player, new Lake(70), 1f / 30f, ahead: true, false, false);

                    // The hand's centre rides worked out of the posed arm: its joint, its hang
                    // under it and the sprite's shoulder/hand split.
                    var state = CharacterState.Of(player);
                    // The pose is rebuilt from the player's own current phase, effort and sprint,
                    // so the hand follows the stroke actually being swum.
                    var limbs = SwimStroke.LimbsAt(player.SwimPhase, player.SwimEffort, player.SwimSprint);
                    // Arm length is the model's shoulder-to-hand Y gap, scaled from model units
                    // (PlayerUnits) to Player.Height.
                    float length = (ModelLibrary.ShoulderRight.Y - ModelLibrary.HandRight.Y) * Player.Height / ModelLibrary.PlayerUnits;
                    var shoulder = new Vector3(0f, ModelLibrary.ShoulderRight.Y * Player.Height / ModelLibrary.PlayerUnits, 0f);
                    // The hanging arm points along −Y. The row-vector product applies the Z
                    // rotation (ArmRight) first and then the Y rotation (ArmYawRight).
                    var reach = Vector3.Transform(-Vector3.UnitY,
                        Matrix4x4.CreateRotationZ(limbs.ArmRight) * Matrix4x4.CreateRotationY(limbs.ArmYawRight));
                    // The shoulder-plus-arm point is mapped from body space into the world with
                    // the current pose.
                    var hand = CharacterRig.BodyPoint(state, shoulder + reach * length);
                    highest = MathF.Max(highest, hand.Y - surface);
                    lowest = MathF.Min(lowest, hand.Y - surface);
                }

                float metre = WorldScale.ToVoxels(1f);
                Console.WriteLine($"    hand from {lowest / metre:F2} m under to {highest / metre:F2} m over the surface");
                // Over the 3 s the hand must rise more than 0.2 m above the surface and sink more
                // than 0.3 m below it.
                return highest / metre > 0.2f && lowest / metre < -0.3f;
            });

        failures += Check("the heels kick in turn and every kick is told; at the surface they break the water, under a dive they do not",
            () =>
            {
                const int surface = 71;
                var player = new Player { Position = new Vector3(0.5f, 66f, 0.5f) };
                Swim(player, new Lake(70), 4f, false, false, false);

                int kicks = 0, splashes = 0;
                // last starts null, so the first kick cannot break the alternation. Two kicks in a
                // row from the same foot set alternates to false.
                bool? last = null;
                bool alternates = true;
                player.Kicked += (left, _, _) =>
                {
                    kicks++;
                    if (last == left) alternates = false;
                    last = left;
                    var state = CharacterState.Of(player);
                    // A splash is decided from the kicking foot's Y against the water surface at
                    // the moment of the kick.
                    if (SwimStroke.Splashes(CharacterRig.FootPoint(state, left).Y, player.WaterSurfaceY)) splashes++;
                };
                // The first handler stays attached to player only, so the diver's kicks are never
                // counted here.
                Swim(player, new Lake(70), 4f, true, false, false);
                int kicksAtSurface = kicks;

                var diver = new Player { Position = new Vector3(0.5f, 66f, 0.5f) };
                Swim(diver, new Lake(70), 4f, false, false, false);
                int diveKicks = 0, diveSplashes = 0;
                // The diver is subscribed only after 1.5 s of this final-flag swimming, so kicks
                // made while going under are not counted.
                Swim(diver, new Lake(70), 1.5f, true, false, true);
                diver.Kicked += (left, _, _) =>
                {
                    diveKicks++;
                    var state = CharacterState.Of(diver);
                    if (SwimStroke.Splashes(CharacterRig.FootPoint(state, left).Y, diver.WaterSurfaceY)) diveSplashes++;
                };
                Swim(diver, new Lake(70), 2f, true, false, true);

                Console.WriteLine($"    swimming 4 s: {kicksAtSurface} kicks ({4f * SwimStroke.StrokesPerSecond(1f, 0f) * 4f:F1} by the stroke), {splashes} broke the surface, alternating {alternates}; " +
                    $"diving 2 s: {diveKicks} kicks, {diveSplashes} splashes, feet {(surface - diver.Position.Y) / WorldScale.ToVoxels(1f):F1} m under");
                // For example, if StrokesPerSecond gave 0.5, expected would be 4 × 0.5 × 4 = 8.
                // That needs at least 6.8 kicks, and at least three quarters of them must splash.
                float expected = 4f * SwimStroke.StrokesPerSecond(1f, 0f) * 4f;
                return alternates && kicksAtSurface >= expected * 0.85f && splashes >= kicksAtSurface * 0.75f &&
                    diveKicks > 0 && diveSplashes == 0;
            });

        failures += Check("Shift swims faster, strokes faster, kicks harder and splashes bigger",
            () =>
            {
                // Two swimmers side by side on the open lake: an easy swim and a Shift dash.
                var easy = new Player { Position = new Vector3(0.5f, 66f, 0.5f) };
                // The second swimmer sits two blocks over in z, in the same lake.
                var hard = new Player { Position = new Vector3(0.5f, 66f, 2.5f) };
                var lake = new Lake(70);
                Swim(easy, lake, 3f, false, false, false);
                Swim(hard, lake, 3f, false, false, false);

                int easyKicks = 0, hardKicks = 0;
                float easyScale = 0f, hardScale = 0f;
                easy.Kicked += (left, effort, sprint) => { easyKicks++; easyScale += SwimStroke.SplashScale(effort, sprint); };
                hard.Kicked += (left, effort, sprint) => { hardKicks++; hardScale += SwimStroke.SplashScale(effort, sprint); };

                Swim(easy, lake, 2f, true, false, false);
                Swim(hard, lake, 2f, true, true, false);
                easyKicks = hardKicks = 0; easyScale = hardScale = 0f;
                float easyStart = easy.Position.X, hardStart = hard.Position.X;
                Swim(easy, lake, 2f, true, false, false);
                Swim(hard, lake, 2f, true, true, false);

                float metre = WorldScale.ToVoxels(1f);
                float easySpeed = (easy.Position.X - easyStart) / metre / 2f;
                float hardSpeed = (hard.Position.X - hardStart) / metre / 2f;
                float easyKick = SwimStroke.KickAmplitude(easy.SwimEffort, easy.SwimSprint);
                float hardKick = SwimStroke.KickAmplitude(hard.SwimEffort, hard.SwimSprint);
                // Max(1, …) keeps a swimmer with no kicks from dividing by zero, leaving that
                // average at 0.
                easyScale /= Math.Max(1, easyKicks); hardScale /= Math.Max(1, hardKicks);
                Console.WriteLine($"    plain swim {easySpeed:F2} m/s, {easyKicks} kicks, kick {easyKick:F2} rad, splash {easyScale:F2}; " +
                    $"Shift {hardSpeed:F2} m/s, {hardKicks} kicks, kick {hardKick:F2} rad, splash {hardScale:F2}");
                // Sprinting must beat plain swimming by these factors: 1.5 in speed, 1.4 in kick
                // count, 1.3 in kick angle and 1.6 in average splash scale.
                return hardSpeed > easySpeed * 1.5f &&
                    hardKicks > easyKicks * 1.4f &&
                    hardKick > easyKick * 1.3f &&
                    hardScale > easyScale * 1.6f;
            });

        failures += Check("the splash grows with the stroke: a drift ruffles, a swim splashes, a Shift kick throws a plume",
            () =>
            {
                var world = new VoxelWorld(null, 4242);
                // A fresh Guid folder means separate runs never share item files.
                var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_swim_" + Guid.NewGuid()), seedDerived: true);
                var entities = new EntityManager(world, items, seed: 7, null) { SuppressWildSpawns = true };

                // The same splashing value is passed by ref through all three Splash calls, in
                // this order.
                var splashing = new cxd { entities = entities };
                (float drops, float rise, float size) ruffle = Splash(SwimStroke.SplashScale(0f, 0f), ref splashing);
                (float drops, float rise, float size) stroke = Splash(SwimStroke.SplashScale(1f, 0f), ref splashing);
                (float drops, float rise, float size) kick = Splash(SwimStroke.SplashScale(1f, 1f), ref splashing);
                Console.WriteLine($"    drift {ruffle.drops:F1} drops rising {ruffle.rise:F2}, size {ruffle.size:F3}; swim {stroke.drops:F1}, {stroke.rise:F2}, {stroke.size:F3}; " +
                    $"Shift {kick.drops:F1}, {kick.rise:F2}, {kick.size:F3}");
                // Drops, rise and size must each grow strictly from drift to swim to Shift.
                return ruffle.drops < stroke.drops && stroke.drops < kick.drops &&
                    ruffle.rise < stroke.rise && stroke.rise < kick.rise &&
                    ruffle.size < stroke.size && stroke.size < kick.size;
            });

        failures += Check("a swimmer swims head first: S with the camera ahead turns it round, Shift still sprints, and stopping gives the camera its facing back",
            () =>
            {
                var lake = new Lake(70);
                var player = new Player { Position = new Vector3(0.5f, 66f, 0.5f) };
                // After settling, 180 ticks of moving −X with sprint held make 3 s of swimming
                // back.
                Swim(player, lake, 3f, false, false, false);
                float startX = player.Position.X;

                // The swimmer comes about, swimming back the way she came.
                for (int i = 0; i < 180; i++)
                    player.Update(lake, 1f / 60f, -Vector3.UnitX, false, sprintHeld: true, false, 0f);
                float metre = WorldScale.ToVoxels(1f);
                // Backward pace is the x distance lost over those 3 s, in metres a second, and it
                // must exceed 3.5.
                float backwards = (startX - player.Position.X) / metre / 3f;
                // IEEERemainder wraps Facing − π into the range −π to π. For example, a Facing of
                // 3.2 gives about 0.058, which passes as turned round.
                float awayFromCourse = MathF.Abs((float)Math.IEEERemainder(player.Facing - MathF.PI, MathF.PI * 2f));

                // Holding still lets the body's facing catch back up with the camera.
                Swim(player, lake, 2f, false, false, false);
                // After 2 s of holding still, Facing must wrap to within 0.1 rad of 0.
                float leftOfCourse = MathF.Abs((float)Math.IEEERemainder(player.Facing, MathF.PI * 2f));

                Console.WriteLine($"    swimming back at {backwards:F2} m/s, facing {awayFromCourse:F2} rad off the course; stopped, {leftOfCourse:F2} rad off the camera");
                return awayFromCourse < 0.1f && backwards > 3.5f && leftOfCourse < 0.1f;
            });

        failures += Check("a swimmer lifted out of the water - teleported, respawned - arrives standing, not lying down",
            () =>
            {
                var player = new Player { Position = new Vector3(0.5f, 66f, 0.5f) };
                Swim(player, new Lake(70), 3f, false, false, false);
                // A swimmer who never fully lay down makes the standing-up checks meaningless, so
                // the check fails early.
                if (player.SwimBlend < 1f) return false;

                // A death or a teleport puts her on the shore; the lying-down never follows her.
                player.TeleportTo(new Vector3(0.5f, 41f, 0.5f));
                // After the teleport, the blend, the flat flag and the rendered Swim state must
                // all be cleared at once, with no further update.
                bool restoodUp = player.SwimBlend <= 0f && !player.SwimsFlat && CharacterState.Of(player).Swim == default;
                Swim(player, new Lake(70), 0f, false, false, false);
                player.TeleportTo(new Vector3(0.5f, 66f, 0.5f));
                Swim(player, new Lake(70), 3f, false, false, false);
                // The same must hold for Respawn, which is tried after she has lain down again in
                // the lake.
                player.Respawn(new Vector3(0.5f, 41f, 0.5f));
                return restoodUp && player.SwimBlend <= 0f && !player.SwimsFlat;
            });

        // The count of failed checks among those above.
        return failures;
    }

    /// <summary>
    /// The pace over one timed stretch of x, in metres a second: its length over the time from
    /// entering it to leaving it. 0 when the swimmer never crossed it.
    /// </summary>
    private static float MetresPerSecond((float min, float max) stretch, float entered, float left, float metre) =>
        left > entered ? (stretch.max - stretch.min) / metre / (left - entered) : 0f;
}
