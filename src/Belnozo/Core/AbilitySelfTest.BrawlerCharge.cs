/*
 * Two self-tests check the brawler's charge ability. The first works on the charge-brawl clip
 * alone: it checks which clip each creature is handed, times the clip's moments, samples the run's
 * pose, and then measures a loaded foreman design's rigged trunk, legs and fists against that
 * pose. The second runs the charge in a small simulated world and watches it from the outside: the
 * distance run, the leg and fist pose each frame, the cues raised and the fissure laid. Both tests
 * return false through Fail with a message at the first failed check. They print their
 * measurements only when every check passes.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using static Belnozo.Animation.AnimationLibrary;

namespace Belnozo.Core;

/// <summary>
/// Proves an <b>item ability</b> - a creature's unique special attack - actually <i>does</i> its
/// thing and not merely selects its clip.
///
/// For the charge, playing the clip is not enough. A run you can read as a rush is fast and then
/// <i>stops</i>, and crossing feet with no displacement is walking in place, irrespective of speed.
/// </summary>
public static partial class AbilitySelfTest
{
    /// <summary>
    /// A brawler gets <c>charge-brawl</c>: he runs on the ground the way a beast would and only then
    /// rears, where another creature rears for as long as it charges.
    /// </summary>
    public static bool TestBrawlerCharge()
    {
        // The charge and ground-slam clips are checked for both a brawler and any other creature,
        // so that each creature is handed its own cut of each ability.
        var brawl = SpecialMoves.CreatureClipFor(MobSpecialAttack.Charge, brawler: true);
        if (brawl is null || brawl.Id != "charge-brawl")
            return Fail("    a brawler is not handed charge-brawl");
        if (SpecialMoves.CreatureClipFor(MobSpecialAttack.Charge, brawler: false)?.Id != "charge-mob")
            return Fail("    every other creature is not handed charge-mob");
        if (SpecialMoves.CreatureClipFor(MobSpecialAttack.GroundSlam, brawler: true)?.Id != "groundslam-brawl")
            return Fail("    a brawler is not handed groundslam-brawl");
        if (SpecialMoves.CreatureClipFor(MobSpecialAttack.GroundSlam, brawler: false)?.Id != "groundslam-mob")
            return Fail("    every other creature is not handed groundslam-mob");
        // Both brawler cuts must be creature cuts. The failure message reads this as keeping them
        // off the list the player is offered.
        if (!SpecialMoves.IsCreatureCut("charge-brawl") || !SpecialMoves.IsCreatureCut("groundslam-brawl"))
            return Fail("    the player could be offered a brawler's cut");

        // Moments are normalised clip times in 0..1, and later lines multiply them by Duration to
        // get seconds. Without a halt moment the run has no end to measure.
        if (brawl.Moment("charge") is not { } chargeAt) return Fail("    charge-brawl has no charge moment");
        if (brawl.Moment("halt") is not { } haltAt)
            return Fail("    charge-brawl has no halt - its run would be the old 0.9 s lunge");

        float run = EntityManager.ChargeRunSeconds(brawl);
        // The recovery is the part of the clip after the halt, in seconds. For example, a halt at
        // 0.8 in a 1.5 s clip leaves 0.3 s, which passes the 0.15 s minimum.
        float recovery = (1f - haltAt) * brawl.Duration;
        if (run < 0.6f) return Fail($"    the run lasts {run:0.00} s - a lunge, not a charge");
        if (recovery < 0.15f)
            return Fail($"    the clip ends {recovery:0.00} s after its halt - no recovery drawn");

        var grunt = brawl.Events.FirstOrDefault(e => e.Kind == Belnozo.Animation.EventKind.Sound && e.Name == "bigVoice");
        if (grunt is null) return Fail("    the charge cries no big grunt");
        // The grunt's lead over the launch, converted to seconds. It must fall between 0.1 and 0.4
        // s so that the cry gathers into the charge rather than following it or starting too
        // early.
        float gruntBefore = (chargeAt - grunt.T) * brawl.Duration;
        if (gruntBefore < 0.1f || gruntBefore > 0.4f)
            return Fail($"    the big grunt starts {gruntBefore:0.00} s before the launch - not gathering into it");

        // The running.
        float runStart = chargeAt + 0.1f / brawl.Duration, runEnd = haltAt - 0.05f / brawl.Duration;
        // minDrop starts at MaxValue and the other maxima at MinValue or zero, so the first sample
        // sets each of them. A sample without the channel counts as 0, which fails the arm-drop
        // and pitch checks.
        float minLegs = float.MaxValue, maxLegs = float.MinValue, maxPitch = float.MinValue,
              minDrop = float.MaxValue, maxSwing = 0f, prevLegs = 0f;
        int turns = 0;
        const int steps = 240;
        // The loop makes 241 samples, with both ends of the window included.
        for (int i = 0; i <= steps; i++)
        {
            var v = ClipSampler.Sample(brawl, runStart + (runEnd - runStart) * i / steps);
            var c = v.ForCreature(true, true);
            minLegs = MathF.Min(minLegs, c.Legs);
            maxLegs = MathF.Max(maxLegs, c.Legs);
            maxPitch = MathF.Max(maxPitch, c.HasPitch ? c.Pitch : 0f);
            minDrop = MathF.Min(minDrop, c.HasArmDrop ? c.ArmDrop : 0f);
            maxSwing = MathF.Max(maxSwing, c.HasArmsBoth ? MathF.Abs(c.ArmsBoth) : 0f);
            // A change against the last stride that was running - a parting of the feet in between is no turn.
            if (MathF.Abs(c.Legs) > 0.3f)
            {
                // Strides below 0.3 rad are skipped and do not reset prevLegs. For example, 0.5,
                // then 0.1, then -0.4 counts one turn, while the 0.1 in between neither counts nor
                // breaks the run.
                if (prevLegs != 0f && MathF.Sign(c.Legs) != MathF.Sign(prevLegs)) turns++;
                prevLegs = c.Legs;
            }
        }
        // An arm drop of 1 is fully lowered, so every sample must reach 98 % of the way. Any arm
        // swing above 0.05 rad fails the next check.
        if (minDrop < 0.98f)
            return Fail($"    the fists are lowered only {minDrop:0.##} of the way to the ground during the run");
        if (maxSwing > 0.05f)
            return Fail($"    the fists are swung {maxSwing:0.##} rad during the run - a swing lifts them off the ground");
        // A negative pitch is a forward bow. The least bow over the run (the greatest pitch) must
        // still be at least 0.6 rad.
        if (maxPitch > -0.6f)
            return Fail($"    the trunk is bowed only {-maxPitch:0.##} rad at its least - not leaning on his fists");
        // Real running needs at least 1.4 rad between the extreme leg angles and at least four
        // changes of stride direction in the window.
        if (maxLegs - minLegs < 1.4f) return Fail($"    the legs swing {maxLegs - minLegs:0.##} rad through the run - not running");
        if (turns < 4) return Fail($"    the legs change direction {turns} times through the run - not running");

        // And the fists are down there where the frame says they are.
        var db = new MobDatabase(Paths.Mobs);
        db.Load();
        if (db.Find("foreman") is not { } design) return Fail("    there is no foreman design");
        // The design is split into parts. The loops below start at index 1 and look only at Leg
        // and Arm parts.
        var parts = MobParts.Split(design);
        var metrics = CreatureHold.MeasureBody(design);
        var grip = MobArms.WeaponGrip(design);
        // The draw size is the body scale times 2.4, which matches the SizeMultiplier the second
        // test applies.
        float size = metrics.Scale * 2.4f;
        var hip = CreatureHold.HipOf(
            Enumerable.Range(1, parts.Count - 1).Where(i => parts[i].Kind == MobPartKind.Leg)
                      .Select(i => CreatureHold.CellCentre(parts[i].PivotX, parts[i].PivotY, parts[i].PivotS))
                      .ToList());
        // HipOf gets the centres of the leg pivots and returns null when there are none.
        if (hip is null) return Fail("    the foreman has no legs to bow about");

        // The pose is taken halfway between the launch and the halt, which falls well inside the
        // run window.
        var mid = ClipSampler.Sample(brawl, (chargeAt + haltAt) / 2f);
        var o = mid.ForCreature(true, true);
        // The state carries the mid-run overlay o at a weight of 1. rest is the same state with no
        // clip and no weight, so the limbs hang as they do at rest.
        var state = new CreatureHold.ShooterState(0f, 2.4f, 0f, 0f, false, null, false, 0f, 0f, 0f, o, 1f, true,
                                                  false, 0f, SwingStyle.Stab, null, 0f, null, 0f, default, 1f, 2, 0f);
        var rest = state with { Clip = default, ClipWeight = 0f };
        // Item1 of TrunkTurn is the bow. With the run clip applied it must reach -0.6 rad, and
        // with Fists set to 0 the same state must stay within about 0.15 rad.
        float bow = CreatureHold.TrunkTurn(state, grip).Item1;
        if (bow > -0.6f) return Fail($"    the brawler's trunk is turned only {-bow:0.##} rad in the run");
        if (MathF.Abs(CreatureHold.TrunkTurn(state with { Fists = 0 }, grip).Item1) > 0.15001f)
            return Fail("    a creature that is no brawler may bow past the usual limit");

        // Two trunk matrices are built with the same bow: one pivoting about the hips and one,
        // with a null hip, about the feet.
        var trunk = CreatureHold.TrunkMatrix(metrics.Pivot, hip, bow, 0f, size);
        var trunkAtFeet = CreatureHold.TrunkMatrix(metrics.Pivot, null, bow, 0f, size);
        // Each leg, carried by the turn as drawn, has to land where the trunk bowed about the hips puts it;
        // a trunk bowed about the feet must put it measurably elsewhere.
        float riggedError = 0f, legInPlace = float.MaxValue;
        // riggedError keeps the worst miss against the hip pivot, while legInPlace keeps the
        // closest match against the foot pivot. The second must stay at least 1 voxel so the
        // comparison can tell the two pivots apart.
        for (int i = 1; i < parts.Count; i++)
        {
            if (parts[i].Kind != MobPartKind.Leg) continue;
            var legPivot = CreatureHold.CellCentre(parts[i].PivotX, parts[i].PivotY, parts[i].PivotS);
            var limbCarried = CreatureHold.LimbMatrixFor(legPivot, MobPartKind.Leg, parts[i].Order, grip, state,
                                                         metrics, size, null, 0f, hip);
            var drawnOut = Vector3.Transform(legPivot, limbCarried);
            riggedError = MathF.Max(riggedError, Vector3.Distance(Vector3.Transform(legPivot, trunk), drawnOut));
            legInPlace = MathF.Min(legInPlace, Vector3.Distance(Vector3.Transform(legPivot, trunkAtFeet), drawnOut));
        }
        if (riggedError > 0.5f)
            return Fail($"    the trunk's hips are {riggedError:0.##} voxels from where the legs hang - the trunk is not bowed about them");
        if (legInPlace < 1f)
            return Fail($"    the check cannot tell the hips from the feet ({legInPlace:0.##} voxels) - it proves nothing");

        float fistError = 0f, fistAhead = float.MaxValue;
        for (int i = 1; i < parts.Count; i++)
            if (parts[i].Kind == MobPartKind.Arm)
            {
                // A fist must hang below its pivot. The hang, scaled by size, is passed to
                // LimbMatrixFor as the depth.
                float hang = CreatureHold.HangOf(parts, i);
                if (hang <= 0f) return Fail($"    fist {parts[i].Order} does not float");
                var pivot = CreatureHold.CellCentre(parts[i].PivotX, parts[i].PivotY, parts[i].PivotS);
                float depth = hang * size;
                var limbRigged = CreatureHold.LimbMatrixFor(pivot, MobPartKind.Arm, parts[i].Order, grip, state,
                                                            metrics, size, null, depth, hip);
                var limbAtFeet = CreatureHold.LimbMatrixFor(pivot, MobPartKind.Arm, parts[i].Order, grip, rest,
                                                            metrics, size, null, depth, hip);
                // The lowest corner of its voxels as drawn, and how far the lean carries them forward of
                // where they hang at rest.
                float low = float.MaxValue, carried = 0f;
                foreach (var c in parts[i].Cells)
                {
                    var p = CreatureHold.CellCentre(c.X, c.Y, c.S);
                    // The four bottom corners of each cell are tested, 0.5 below its centre, so
                    // low is the true lowest point of the drawn fist.
                    foreach (var (x, z) in new[] { (-0.5f, -0.5f), (0.5f, -0.5f), (-0.5f, 0.5f), (0.5f, 0.5f) })
                        low = MathF.Min(low, Vector3.Transform(p + new Vector3(x, -0.5f, z), limbRigged).Y);
                    // carried sums each cell's forward (X) shift between the leaning pose and the
                    // rest pose, and the next step turns the sum into a mean.
                    carried += Vector3.Transform(p, limbRigged).X - Vector3.Transform(p, limbAtFeet).X;
                }
                carried /= parts[i].Cells.Count;
                fistError = MathF.Max(fistError,
                    MathF.Abs(low + PoseOverlay.BobVoxels(o, 1f)));
                // The arm carried the least distance forward decides the check, and it must move
                // at least 0.5 voxels ahead of where it hangs at rest.
                fistAhead = MathF.Min(fistAhead, carried);
            }
        if (fistError > 0.25f)
            return Fail($"    a planted fist is {fistError:0.##} voxels off the ground in the lean");
        if (fistAhead < 0.5f)
            return Fail($"    the planted fists are carried only {fistAhead:0.##} voxels ahead of where they hang - the shoulders have left them behind");

        // A pitch track is accepted only in a brawler's cut, and only within its limit.
        foreach (var (id, pitch, accept) in new[] { ("x-brawl", 0.8f, true), ("x-brawl", 1.5f, false), ("x-mob", 0.5f, false) })
        {
            var refused = new List<string>();
            // InvariantCulture keeps a decimal point in the JSON whatever the machine's locale. A
            // non-null result from Parse means the clip was accepted.
            var parsed = Parse(
                "{\"id\":\"" + id + "\",\"duration\":1,\"tracks\":{\"pitch\":[{\"t\":0,\"v\":"
                + pitch.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}]}}",
                id, _ => true, refused);
            // The expected results are: 0.8 in a brawl cut is accepted, 1.5 in a brawl cut is
            // refused, and any pitch in a mob cut is refused.
            if ((parsed is not null) != accept)
                return Fail($"    a '{id}' clip with a pitch of {pitch} was {(parsed is not null ? "accepted" : "refused")}");
        }

        Console.WriteLine($"    the run lasts {run:0.00} s: fists planted ({minDrop:0.##} of the way down, swung {maxSwing:0.##}), " +
                          $"trunk bowed {-maxPitch:0.##} rad at its least, legs {minLegs:0.##}..{maxLegs:0.##} " +
                          $"turning {turns} times; the big grunt {gruntBefore:0.00} s before the launch, the recovery {recovery:0.00} s; " +
                          $"the hips {riggedError:0.##} voxels from the legs (the feet's pivot would leave {legInPlace:0.#}); " +
                          $"fists {fistError:0.##} off the ground, {fistAhead:0.#} voxels ahead of where they hang");
        return true;
    }

    /// <summary>The charge has to <i>arrive</i>: stride in place and the player was never hit.</summary>
    public static bool TestBrawlerChargeRuns()
    {
        var db = new MobDatabase(Paths.Mobs);
        db.Load();
        if (db.Find("foreman") is not { } design) return Fail("    there is no foreman design");
        var clip = SpecialMoves.CreatureClipFor(MobSpecialAttack.Charge, brawler: true);
        if (clip is null || clip.Id != "charge-brawl") return Fail("    no charge-brawl clip");

        // The foreman is scaled up 2.4 times and given a chase speed of 5 before a kind is built
        // from him.
        var blueprint = new MobStatOverride { SizeMultiplier = 2.4f, ChaseSpeedMetres = 5f }.Apply(design);
        var kind = MobKind.FromBlueprint(blueprint);
        const int floor = 611;

        var walls = new List<(int, int)>();
        // The cell list covers x from -40 to 160 and z from -30 to 30, and it is passed to
        // StoryWalls with 611 as both levels. The run goes along +X inside that span.
        for (int x = -40; x <= 160; x++)
            for (int z = -30; z <= 30; z++) walls.Add((x, z));
        var world = new VoxelWorld(null, 4243) {
            Walls = new StoryWalls(walls, System.Array.Empty<(int, int)>(), floor, floor) };
        // The item database gets a fresh folder under the temp path for each run.
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_foremancharge_" + Guid.NewGuid()), true);
        var manager = new EntityManager(world, items, seed: 7) { SuppressWildSpawns = true };

        string bigGrunt = EntityManager.BigVoiceOf(kind);
        bool grunted = false, split = false;
        var cracks = new List<Cue>();
        // The handler only records cues: the big grunt, the earth_split sound and every Crack cue.
        // The checks read them after the loop.
        manager.Cued += (cue, _, _) =>
        {
            grunted |= cue.Kind == CueKind.Sound && cue.Name == bigGrunt;
            split |= cue.Kind == CueKind.Sound && cue.Name == "earth_split";
            if (cue.Kind == CueKind.Crack) cracks.Add(cue);
        };

        var home = new Vector3(0.5f, floor + 1f, 0.5f);
        var brawler = manager.SpawnAt(kind, home, 1, true);
        brawler.Abilities.Add(MobSpecialAttack.Charge.ToString());
        brawler.IsBoss = true;
        brawler.Hunts = true;

        CombatConfig tuning = CombatTuning.Current;
        // The charge's reach comes from the kind's attack range scaled by the tuning. The player
        // is placed at the middle of that reach.
        var reach = SpecialMoves.ReachOf(MobSpecialAttack.Charge, kind.AttackRange * tuning.MobAttackRangeScale,
                                         kind.Height, tuning);
        // He charges from his standoff: the middle of the range the charge covers.
        float runsTo = (reach.Min + reach.Max) * 0.5f;

        var player = new Player();
        var playerStart = home;
        // The player steps out along +X in 0.25-voxel increments from the brawler until his reach
        // meets runsTo, up to a maximum of 120.
        for (float d = 0f; d < 120f; d += 0.25f)
        {
            playerStart = home + new Vector3(d, 0, 0);
            player.Position = playerStart;
            if (brawler.ReachTo(((ICombatTarget)player).Position) >= runsTo) break;
        }

        bool charged = false, halted = false;
        float peakPitch = float.MinValue, leanedDrop = float.MaxValue, minLegs = float.MaxValue,
              maxLegs = float.MinValue, slid = 0f, lastLocomoting = 0f;
        int swings = 0;
        float hold = 0f, thrown = 0f;
        Vector3? atThrow = null, atStop = null;

        const float dt = 1f / 60f;
        // The loop allows at most 840 frames at 60 Hz, which is 14 s. It ends early once the halt
        // has been measured.
        for (int i = 0; i < 840 && !halted; i++)
        {
            // Until the charge clip starts, the brawler and the player are put back in place every
            // frame, so the run starts from rest at home. hold records how long that took.
            if (!charged) { brawler.PlaceFeet(home); player.Position = playerStart; hold += dt; }
            bool was = brawler.ChargeTime > 0f;
            // The feet are read before Update, so on the frame the charge starts, atThrow is the
            // spot he was placed on and not his first stride.
            var placed = brawler.Feet;   // where he was placed this step - the run starts here, from rest
            manager.Update(dt, player);
            charged |= brawler.Animation.Is("charge-brawl");
            if (!was && brawler.ChargeTime > 0f) atThrow = placed;
            if (brawler.ChargeTime > 0f)
            {
                thrown += dt;
                // The first 0.1 s of the run is skipped, as in the clip test, so the launch pose
                // doesn't count.
                if (thrown <= 0.1f) continue;   // the locomotion is what this is about
                var o = brawler.Animation.Overlay.Values.ForCreature(true, true);
                peakPitch = MathF.Max(peakPitch, o.HasPitch ? o.Pitch : 0f);
                leanedDrop = MathF.Min(leanedDrop, o.HasArmDrop ? o.ArmDrop : 0f);
                minLegs = MathF.Min(minLegs, o.Legs);
                maxLegs = MathF.Max(maxLegs, o.Legs);
                if (MathF.Abs(o.Legs) > 0.3f)
                {
                    // The same rule applies here: strides under 0.3 rad are skipped without
                    // resetting the last stride.
                    if (lastLocomoting != 0f && MathF.Sign(o.Legs) != MathF.Sign(lastLocomoting)) swings++;
                    lastLocomoting = o.Legs;
                }
            }
            else if (was)
            {
                // ChargeTime has just fallen to zero. The next loop runs 15 more frames (0.25 s)
                // and measures any slide across the ground.
                atStop = brawler.Feet;
                var haltedAt = brawler.Feet;
                for (float r = 0f; r < 0.25f; r += dt) manager.Update(dt, player);
                slid = Vector2.Distance(new Vector2(brawler.Feet.X, brawler.Feet.Z), new Vector2(haltedAt.X, haltedAt.Z));
                halted = true;
            }
        }

        if (!charged) return Fail($"    the driver never started the charge clip in {hold:0.#} s (a run with no telegraph and no fists)");
        if (atThrow is not { } at || atStop is not { } stopped) return Fail("    the clip played but no run began and ended");

        float runSeconds = EntityManager.ChargeRunSeconds(clip);
        // The distance covered is measured along +X only, while travelled is the full ground
        // distance. Travelled may exceed covered by at most 5 %, which keeps the run straight at
        // the player.
        float covered = stopped.X - at.X;
        // promised is the distance the run should cover: the chase speed times 5 times the run's
        // seconds. covered must reach 85 % of it.
        float promised = kind.ChaseSpeed * 5f * runSeconds;
        float travelled = Vector2.Distance(new Vector2(stopped.X, stopped.Z), new Vector2(at.X, at.Z));
        var fling = player.Velocity;
        // A of each crack is summed as its length, and B gives its width. The reported figures
        // halve voxel distances and label them as metres.
        float laid = cracks.Sum(c => c.A);
        float width = cracks.Count == 0 ? 0f : cracks.Min(c => c.B);
        float wantedWidth = 0.3f * kind.Height;
        // align is the worst cosine between any crack's direction and +X. A value of 0.99 or more
        // means every stretch lies along the run.
        float align = cracks.Count == 0 ? 0f : cracks.Min(c =>
            Vector3.Dot(Vector3.Normalize(c.Along), Vector3.UnitX));
        Console.WriteLine($"    thrown after {hold:0.0} s; ran {covered * 0.5f:0.0} m of the run's {promised * 0.5f:0.0} m " +
                          $"({covered * 0.5f / runSeconds:0} m/s, legs {minLegs:0.##}..{maxLegs:0.##} turning {swings} times, fists {leanedDrop:0.##} down, bowed {-peakPitch:0.##}), " +
                          $"big grunt {(grunted ? bigGrunt : "NONE")}, fissure sound {(split ? "heard" : "NONE")}, {cracks.Count} cracks laid " +
                          $"{laid * 0.5f:0.0} m, {width * 2f * 0.5f:0.0} m wide; slid {slid:0.0} voxels after the halt; " +
                          $"the player thrown {fling.X:0.#} along and {fling.Y:0.#} up");

        // He runs the run he is given, straight at where the player stood.
        if (covered < promised * 0.85f || travelled > covered * 1.05f)
            return Fail("    he did not run the run straight at the player at a brawler's pace");
        if (leanedDrop < 0.98f) return Fail("    his fists were not on the ground through the run");
        if (peakPitch > -0.6f) return Fail("    he was not bowed over his fists through the run");
        if (maxLegs - minLegs < 1.4f || swings < 4) return Fail("    his legs were not running");
        if (!grunted) return Fail("    no big grunt (" + bigGrunt + ") as he charged");
        if (!split) return Fail("    no fissure sound (earth_split) as he charged");
        if (cracks.Count < 8) return Fail($"    only {cracks.Count} stretches of fissure were laid behind him");
        // The fissure's total length must be within 5 % of the distance run.
        if (laid < covered * 0.95f || laid > covered * 1.05f)
            return Fail($"    the fissure is {laid * 0.5f:0.0} m long, the run {covered * 0.5f:0.0} m");
        // The narrowest crack must reach 99 % of 0.3 times the kind's height.
        if (width < wantedWidth * 0.99f)
            return Fail($"    the fissure is {width * 2f * 0.5f:0.0} m wide, not the {wantedWidth * 2f * 0.5f:0.0} m of his shoulders");
        // Every crack must stay open for FissureSeconds, within 0.001 s.
        if (cracks.Any(c => MathF.Abs(c.C - tuning.FissureSeconds) > 0.001f))
            return Fail($"    the fissure does not stay open for the fissure's {tuning.FissureSeconds} s");
        if (align < 0.99f) return Fail("    the fissure is not laid along the run");
        if (slid > 1f) return Fail("    he slid on after the halt");
        // The player must be thrown along +X at no less than 90 % of the speed that 24 converts to
        // in voxels.
        if (fling.X < WorldScale.ToVoxels(24f) * 0.9f)
            return Fail("    the player he ran through was not thrown");
        return true;
    }
}
