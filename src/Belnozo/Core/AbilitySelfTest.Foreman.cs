/*
 * Checks the foreman mob design against the behaviour its fists, clips, stats and voice depend on,
 * in two passes. aixy loads the design and checks that he has no weapon, a lamp on his trunk and
 * two floating fists. It then checks how arm overlays pose those fists, and samples each slam clip
 * to see the fists land on the ground and rise overhead. aiyb checks that his counted kind and
 * stats survive the forge's save and copy paths, that punches alternate between the fists and the
 * finisher goes up then down, and that the opener does not turn his body. It then regenerates the
 * grunt sounds into a temporary folder, compares them with the shipped ones and measures their
 * length and frequency bands. Each pass stops at its first failed check and returns the result of
 * Fail or Fail2, and returns true only when every check holds.
 */
using System.Numerics;
using System.Reflection;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class AbilitySelfTest
{
    private sealed partial class cgu
    {
        /// <summary>
        /// Both passes reload the mob database from Paths.Mobs rather than sharing one, so each can
        /// run on its own.
        /// </summary>
        internal bool aixy()
        {
            // The design, loaded.
            MobDatabase db = new MobDatabase(Paths.Mobs);
            db.Load();
            if (db.Find("foreman") is not { } forman)
            {
                return AbilitySelfTest.Fail("    there is no foreman design");
            }

            // He carries no weapon: he fights with his fists.
            if (!string.IsNullOrEmpty(forman.WeaponItemId) || !string.IsNullOrEmpty(forman.RangedWeapon))
            {
                return AbilitySelfTest.Fail($"    the foreman carries {forman.WeaponItemId}{forman.RangedWeapon}");
            }

            // parts[0] is taken to be the trunk; the lamp check below reads only that first part's
            // cells.
            List<MobPart> parts = MobParts.Split(forman);

            // The lamp on his trunk.
            if (!parts[0].Cells.Any(c => c.Material == MobMaterial.Lamp))
            {
                return AbilitySelfTest.Fail("    the foreman's trunk carries no lamp");
            }

            // Two fists, with a hand on them ...
            List<MobPart> arms = parts.Where(p => p.Kind == MobPartKind.Arm).ToList();
            // The grip is required here because the later pose and matrix calls take it, and a
            // null grip would not test a hand on the fists.
            if (arms.Count != 2 || MobArms.WeaponGrip(forman) is null)
            {
                return AbilitySelfTest.Fail($"    the foreman has {arms.Count} fist(s), or no hand on them");
            }

            // ... and the overlay an arms_both bellow plays on him, with his
            // fists dropped all the way down.
            CreatureOverlay both = new CreatureOverlay
            {
                ArmsBoth = 1.2f, HasArmsBoth = true,
                ArmDrop = 1f, HasArmDrop = true,
            };

            // A fixed shooter state whose only meaningful input here is the overlay `both`; the
            // later checks vary it only through `with` copies of its Clip.
            CreatureHold.ShooterState state = new CreatureHold.ShooterState(
                0f, 2f, 0f, 0f, false, null,
                false, 0f, 0f, 0f, both,
                1f, true, false, 0f,
                SwingStyle.Stab, null, 0f,
                null, 0f, default,
                1f, 0, 0f);

            // The last argument is the fist's hang in voxels: 6 for a fist floating 6 voxels above
            // the ground, 0 for an arm attached to the body, which must not drop.
            CreatureHold.LimbPose left = CreatureHold.PoseLimb(MobPartKind.Arm, 0, null, in state, null, null, false, 6f); // fist left
            CreatureHold.LimbPose right = CreatureHold.PoseLimb(MobPartKind.Arm, 1, null, in state, null, null, false, 6f); // fist right
            CreatureHold.LimbPose uphill = CreatureHold.PoseLimb(MobPartKind.Arm, 0, null, in state, null, null, false, 0f); // the body's own arm

            // Both fists swung by the one bellow, a floating fist dropped to
            // the ground, and an attached arm left on its shoulder.
            if (MathF.Abs(left.Swing - 1.2f) > 0.001f || MathF.Abs(right.Swing - 1.2f) > 0.001f)
            {
                return AbilitySelfTest.Fail($"    armsBoth swung the fists {left.Swing:0.##} and {right.Swing:0.##}");
            }
            // The drop is ArmDrop times the hang, so armDrop 1 on a 6-voxel hang must give
            // FloatBy.Y of -6.
            if (MathF.Abs(left.FloatBy.Y + 6f) > 0.001f) // armDrop 1: all 6 voxels, down to the hem
            {
                return AbilitySelfTest.Fail($"    a fist hanging 6 voxels up dropped {-left.FloatBy.Y:0.##} at armDrop 1");
            }
            if (uphill.FloatBy.Y != 0f)
            {
                return AbilitySelfTest.Fail($"    an attached arm was dropped off its shoulder");
            }

            // Halfway there is halfway.
            CreatureHold.LimbPose halfway = CreatureHold.PoseLimb(
                MobPartKind.Arm, 0, null,
                state with { Clip = both with { ArmDrop = 0.5f } }, null, null, false, 6f);
            // Same trace at armDrop 0.5: 0.5 × 6 = 3, so FloatBy.Y must be -3.
            if (MathF.Abs(halfway.FloatBy.Y + 3f) > 0.001f)
            {
                return AbilitySelfTest.Fail($"    armDrop 0.5 dropped the fist {-halfway.FloatBy.Y:0.##} of its 6");
            }

            // ... and the BOB counts as well as the drop, or the fist that
            // is meant to meet the ground sinks into it by the bob's depth.
            CreatureHold.LimbPose crouched = CreatureHold.PoseLimb(
                MobPartKind.Arm, 0, null,
                state with { Clip = both with { BobMetres = -0.35f, HasBob = true } }, null, null, false, 6f);
            // With a bob of -0.35 m, the expected offset is -6 minus that bob converted by
            // WorldScale.ToVoxels, so the bob's voxel depth is counted alongside the drop rather
            // than ignored.
            if (MathF.Abs(crouched.FloatBy.Y + 6f + WorldScale.ToVoxels(-0.35f)) > 0.001f)
            {
                return AbilitySelfTest.Fail($"    a crouching creature's fist dropped {-crouched.FloatBy.Y:0.##}: the bob was not counted");
            }

            // Each slam clip hangs both fists straight and lowers them to the
            // ground at its moment, and raises them overhead somewhere in it.
            CreatureHold.Metrics plan = CreatureHold.MeasureBody(forman);
            MobGrip? grip = MobArms.WeaponGrip(forman);
            // Each clip is paired with the named moment at which its fists must touch the ground.
            foreach ((string clipName, string moment) in new (string, string)[]
            {
                ("groundslam-mob", "rings"),
                ("groundslam-brawl", "rings"),
                ("leap-mob", "slam"),
            })
            {
                AnimationClip? clip = AnimationLibrary.TryGet(clipName);
                if (clip is null)
                {
                    return AbilitySelfTest.Fail("    no " + clipName + " clip");
                }
                // Moment returns null when the clip has no such marker; the pattern binds the time
                // to `at` only when it exists.
                if (clip.Moment(moment) is not float at)
                {
                    return AbilitySelfTest.Fail($"    {clipName} has no {moment} moment");
                }
                ChannelValues values = ClipSampler.Sample(clip, at);
                // A channel the clip never writes counts as a failure, not as zero; a written
                // ArmsBoth must be within 0.05 of zero, meaning the fists hang straight.
                if (!values.Written(Channel.ArmsBoth) || MathF.Abs(values[Channel.ArmsBoth]) > 0.05f)
                {
                    return AbilitySelfTest.Fail($"    {clipName}: the fists are swung {(values.Written(Channel.ArmsBoth) ? values[Channel.ArmsBoth] : float.NaN):0.##} at the {moment}, not hanging straight");
                }
                // ArmDrop must be at least 0.98, so the fists are practically fully lowered at the
                // moment.
                if (!values.Written(Channel.ArmDrop) || values[Channel.ArmDrop] < 0.98f)
                {
                    return AbilitySelfTest.Fail("    " + clipName + ": the fists are not lowered to the ground at the " + moment);
                }

                CreatureOverlay overlay = values.ForCreature(true, true);
                CreatureHold.ShooterState landed = new CreatureHold.ShooterState(
                    0f, 2.4f, 0f, 0f, false, null,
                    false, 0f, 0f, 0f, overlay,
                    1f, true, false, 0f,
                    SwingStyle.Stab, null, 0f,
                    null, 0f, default,
                    1f, 0, 0f);
                // The body's scale times 2.4 voxels a metre converts the design into chase-size
                // voxels; the hang below is multiplied by the same factor.
                float scale = plan.Scale * 2.4f; // the chase's 2.4 voxels a metre
                for (int i = 0; i < parts.Count; i++)
                {
                    if (parts[i].Kind != MobPartKind.Arm)
                    {
                        continue;
                    }
                    // A non-positive hang means the arm is attached, which the slam check cannot
                    // ground, so it fails.
                    float hang = CreatureHold.HangOf(parts, i);
                    if (hang <= 0f)
                    {
                        return AbilitySelfTest.Fail($"    {clipName}: fist {parts[i].Order} does not float");
                    }
                    Vector3 pivot = CreatureHold.CellCentre(parts[i].PivotX, parts[i].PivotY, parts[i].PivotS);
                    // The matrix places the fist at its pivot for the landed pose, with the hang
                    // scaled to voxels like everything else.
                    Matrix4x4 limb = CreatureHold.LimbMatrixFor(
                        pivot, MobPartKind.Arm, parts[i].Order, grip, in landed, in plan,
                        scale, null, hang * scale, null, null);

                    // The lowest corner of the fist's lowest cell.
                    float lowest = float.MaxValue;
                    foreach (MobCellData cell in parts[i].Cells)
                    {
                        Vector3 centre = CreatureHold.CellCentre(cell.X, cell.Y, cell.S);
                        // The four bottom corners of each cell: half a voxel down from the centre
                        // and half a voxel each way in X and Z.
                        foreach ((float dx, float dz) in new (float, float)[] { (-0.5f, -0.5f), (0.5f, -0.5f), (-0.5f, 0.5f), (0.5f, 0.5f) })
                        {
                            lowest = MathF.Min(lowest, Vector3.Transform(centre + new Vector3(dx, -0.5f, dz), limb).Y);
                        }
                    }
                    // The overlay's bob, at scale 1, is added back to the lowest corner, and the
                    // fist must then be within a quarter voxel of ground level, above or below.
                    float offGround = lowest + PoseOverlay.BobVoxels(in overlay, 1f);
                    if (MathF.Abs(offGround) > 0.25f)
                    {
                        return AbilitySelfTest.Fail($"    {clipName}: fist {parts[i].Order} is {offGround:0.##} voxels off the ground at the {moment}");
                    }
                }

                // Starts at zero, so samples where ArmsBoth is unwritten count as zero and cannot
                // raise the maximum.
                float highest = 0f;
                // 101 samples at times 0, 0.01, … 1.0; the largest ArmsBoth seen must reach 2.5
                // for the fists to count as overhead.
                for (int step = 0; step <= 100; step++)
                {
                    ChannelValues sample = ClipSampler.Sample(clip, step / 100f);
                    highest = MathF.Max(highest, sample.Written(Channel.ArmsBoth) ? sample[Channel.ArmsBoth] : 0f);
                }
                if (highest < 2.5f)
                {
                    return AbilitySelfTest.Fail($"    {clipName}: the fists never go up overhead ({highest:0.##})");
                }
            }
            return true;
        }

        /// <summary>
        /// True for a cell whose material is Lamp.
        /// </summary>
        internal bool aixz(MobCellData c) => c.Material == MobMaterial.Lamp;

        /// <summary>
        /// True for a part whose kind is Arm.
        /// </summary>
        internal bool aiya(MobPart p) => p.Kind == MobPartKind.Arm;

        internal bool aiyb()
        {
            // The forge's design, loaded. So: his two fists, his big leaps,
            // his voice ...
            MobDatabase db = new MobDatabase(Paths.Mobs);
            db.Load();
            if (db.Find("foreman") is not { } forman)
            {
                return AbilitySelfTest.Fail2("    there is no foreman design");
            }

            MobKind kind = MobKind.FromBlueprint(forman);
            // A foreman must count as two fists, big leaps and the "brute_grunt" voice; any one of
            // these differing fails.
            if (kind.Fists != 2 || !kind.BigLeaps || kind.Voice != "brute_grunt")
            {
                return AbilitySelfTest.Fail2($"    the foreman: {kind.Fists} fists, big leaps {kind.BigLeaps}, voice {kind.Voice}");
            }

            // ... and the shipped bandit is no brawler.
            if (db.Find("bandit") is { } bandit && MobKind.FromBlueprint(bandit).Fists != 0)
            {
                return AbilitySelfTest.Fail2("    a bandit is counted a brawler");
            }

            // ... and the forge's own paths keep his big leaps and voice:
            // the save-time stats (CopyStats), a clone through the panel and
            // back, and a dungeon's card.
            MethodInfo? copyStats = typeof(MobForgeScreen).GetMethod(
                "CopyStats", BindingFlags.NonPublic | BindingFlags.Static);
            // CopyStats is private static on MobForgeScreen and is reached by reflection; the
            // null-forgiving operators mean a renamed or missing method throws here instead of
            // failing the check.
            MobBlueprint stats = (MobBlueprint)copyStats!.Invoke(null, new object[] { forman })!;
            // Each route must hand back a blueprint that still carries BigLeaps and the grunt
            // voice.
            foreach ((string route, MobBlueprint blueprint) in new (string, MobBlueprint)[]
            {
                ("the forge's panel", stats),
                ("the forge's panel and back", MobDesign.FromBlueprint(forman).ToBlueprint(forman.Id, stats, false)),
                ("a dungeon's card", new MobStatOverride().Apply(forman)),
            })
            {
                if (!blueprint.BigLeaps || blueprint.Voice != "brute_grunt")
                {
                    return AbilitySelfTest.Fail2($"    the foreman came out of {route} with big leaps {blueprint.BigLeaps} and voice '{blueprint.Voice}'");
                }
            }

            // Both fists, and a hand on them.
            List<MobPart> parts = MobParts.Split(forman);
            CreatureHold.Metrics metrics = CreatureHold.MeasureBody(forman);
            MobGrip? grip = MobArms.WeaponGrip(forman);
            if (grip is not { } weaponGrip)
            {
                return AbilitySelfTest.Fail2("    the foreman has no hand on his fists");
            }
            float scale = metrics.Scale * 2.4f; // the chase's 2.4 voxels a metre
            // The world height is scaled by the same 2.4 voxels a metre and sets the punch reach
            // and the rest tolerance below.
            float height = metrics.WorldHeight * 2.4f;

            SwingSet set = SwingSet.Sword1H;
            // The run is the number of blows in the Sword1H set under the current combat tuning;
            // the loop below steps through exactly that many.
            int run = Mob.RunLength(set, CombatTuning.Current);
            // The stab wind-ups and the fists' lowest points are read on this set, run and body.
            var bounds = new FistBoundsParams { set = set, run = run, grip = grip, metrics = metrics, scale = scale };
            // Both local functions pass `bounds` by ref, so they share the one set, run, grip,
            // metrics and scale built above.
            CreatureHold.ShooterState Pose(int blow, float progress, int fistCount) => WindupState(blow, progress, fistCount, ref bounds);
            float MinHeightOf(in CreatureHold.ShooterState state, (int Index, Vector3 Shoulder, float Tilt, MobPart Part) fist) => LowestFistPoint(in state, fist, ref bounds);

            // ... and the two floating fists.
            List<(int Order, Vector3 Pivot, float Hang, MobPart Part)> fists = new();
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i].Kind == MobPartKind.Arm)
                {
                    // Each fist keeps its order, pivot centre, hang already converted to voxels,
                    // and its part for the lowest-point check.
                    fists.Add((parts[i].Order, CreatureHold.CellCentre(parts[i].PivotX, parts[i].PivotY, parts[i].PivotS),
                               CreatureHold.HangOf(parts, i) * scale, parts[i]));
                }
            }
            if (fists.Count != 2 || fists.Any(f => f.Hang <= 0f))
            {
                return AbilitySelfTest.Fail2($"    the foreman has {fists.Count} fists, not two floating ones");
            }

            // Each fist, each blow, sampled where the hit lands: the blows
            // step round-robin, so the swinging fist reaches out while the
            // other stays at rest, and the finisher raises the fist over his
            // head and brings it down to the ground.
            List<string> log = new();
            for (int blow = 0; blow < run; blow++)
            {
                // BlowAt maps the run's position to the set's blow, and the pose is sampled at
                // that blow's impact fraction with two fists.
                int at = SwingSets.BlowAt(set, blow, run);
                CreatureHold.ShooterState posed = Pose(at, SwingContact.ImpactFraction(set, at), 2);
                // The last blow of the run is checked only as the finisher, never as an
                // alternating punch.
                bool finisherIsDue = blow == run - 1; // the finisher is the run's last blow

                foreach ((int order, Vector3 pivot, float hang, MobPart part) in fists)
                {
                    CreatureHold.LimbPose tracks = CreatureHold.PoseLimb(
                        MobPartKind.Arm, order, grip, in posed, null, metrics, false, hang);

                    if (finisherIsDue)
                    {
                        // The finisher brings the fist up before it comes
                        // down.
                        CreatureHold.LimbPose coiled = CreatureHold.PoseLimb(
                            MobPartKind.Arm, order, grip,
                            Pose(at, SwingContact.WindFraction(set, at), 2), null, metrics, false, hang);
                        // 2.43 rad is about 139 degrees; at the wind-up fraction each fist must be
                        // raised at least this far.
                        if (coiled.Swing < 2.43f) // 139 degrees, over his head
                        {
                            return AbilitySelfTest.Fail2($"    the finisher swung fist {order} up {coiled.Swing:0.##} rad, not over his head");
                        }
                        // At impact, the fist's lowest point must be within a quarter voxel of the
                        // ground.
                        float leftAtTheGround = MinHeightOf(in posed, (order, pivot, hang, part));
                        if (MathF.Abs(leftAtTheGround) > 0.25f)
                        {
                            return AbilitySelfTest.Fail2($"    the finisher left fist {order} {leftAtTheGround:0.##} voxels off the ground as it landed");
                        }
                        log.Add($"blow {blow + 1}: fist {order} up {coiled.Swing:0.##} rad, then down to {leftAtTheGround:0.##} off the ground");
                    }
                    else if (order == blow % fists.Count)
                    {
                        // The swinging fist reaches out to its target.
                        float reach = 0.5f * height;
                        // The reach is half the body height, and the punching fist must get out at
                        // least 95% of it along X.
                        if (tracks.FloatBy.X < 0.95f * reach)
                        {
                            return AbilitySelfTest.Fail2($"    blow {blow + 1}: fist {order} came out {tracks.FloatBy.X:0.#} voxels, not its punch's {reach:0.#}");
                        }
                        log.Add($"blow {blow + 1}: fist {order} out {tracks.FloatBy.X:0.#} voxels");
                    }
                    else if (tracks.FloatBy.Length() > 0.01f * height || MathF.Abs(tracks.Swing) > 0.2f) // the other fist at rest: nothing
                    {
                        return AbilitySelfTest.Fail2($"    blow {blow + 1}: fist {order} moved ({tracks.FloatBy.Length():0.#} voxels, {tracks.Swing:0.##} rad) with the other's punch");
                    }
                }
            }

            // The opener's wind-up turns the body for a sword, but not for
            // a brawler's punch.
            int opener = SwingSets.BlowAt(set, 0, run);
            float wind = SwingContact.WindFraction(set, opener);
            // The same opener and wind fraction are posed with fist count 0 and with 2, so the
            // only difference between the two turns is the fist count.
            CreatureHold.ShooterState resting0 = Pose(opener, wind, 0);
            float body0 = CreatureHold.SwingTurnOf(in resting0, in weaponGrip);
            CreatureHold.ShooterState resting2 = Pose(opener, wind, 2);
            float body2 = CreatureHold.SwingTurnOf(in resting2, in weaponGrip);
            // If the no-fist pose does not turn either, the zero-turn check below would prove
            // nothing, so that case fails.
            if (MathF.Abs(body0) < 0.05f) // it must turn, or this assertion is empty
            {
                return AbilitySelfTest.Fail2($"    FLOOR: the opener's sword turn is {body0:0.##} - nothing to hold the brawler's against");
            }
            if (body2 != 0f)
            {
                return AbilitySelfTest.Fail2($"    the brawler's body turned {body2:0.##} rad into a punch");
            }

            // The grunt's voice is on the COMBAT GRUNTS dial, and each of its
            // three variants is shipped as SoundSmith makes it now.
            if (SoundGroups.Of("brute_grunt_1") != SoundGroup.Grunts)
            {
                return AbilitySelfTest.Fail2("    brute_grunt is not on the COMBAT GRUNTS dial");
            }
            // A unique temporary folder, so that writing the generated sounds never touches
            // content/sfx.
            string stash = Path.Combine(Path.GetTempPath(), "belnozo-grunt-" + Guid.NewGuid().ToString("N"));
            try
            {
                // `made` lists the clip names SoundSmith wrote, and is checked below for each
                // grunt variant.
                List<string> made = SoundSmith.WriteVehicleSounds(stash);
                SoundBank mine = new SoundBank(stash);
                SoundBank shipped = new SoundBank(Paths.Sfx);
                if (!shipped.Has("brute_grunt"))
                {
                    return AbilitySelfTest.Fail2("    the sound bank has no brute_grunt - content/sfx is missing it (Belnozo --makesounds writes it)");
                }
                int hz = AudioEngine.Format.SampleRate;
                foreach (string name in new[] { "brute_grunt_1", "brute_grunt_2", "brute_grunt_3" })
                {
                    if (!made.Contains(name))
                    {
                        return AbilitySelfTest.Fail2("    SoundSmith makes no " + name);
                    }
                    SoundBank.Clip? got = mine.Variants("brute_grunt").FirstOrDefault(c => c.Name == name);
                    SoundBank.Clip? on = shipped.Variants("brute_grunt").FirstOrDefault(c => c.Name == name);
                    if (got is null || on is null)
                    {
                        return AbilitySelfTest.Fail2("    " + name + " is not in " + (got is null ? "what SoundSmith makes" : "content/sfx"));
                    }
                    // Arrays of different lengths fail at once through float.MaxValue. Otherwise
                    // the largest per-sample difference must be at most 0.001, and DefaultIfEmpty
                    // makes two empty arrays count as equal.
                    if ((got.Samples.Length == on.Samples.Length
                            ? got.Samples.Zip(on.Samples, (a, b) => MathF.Abs(a - b)).DefaultIfEmpty(0f).Max()
                            : float.MaxValue) > 0.001f)
                    {
                        return AbilitySelfTest.Fail2("    content/sfx/" + name + ".wav is not what SoundSmith makes now - run --makesounds");
                    }

                    // The grunt has to sound like a giant's grunt: over in a
                    // breath, its effort up front, a voice's vowel in
                    // 600-2500 Hz and weight under 150 Hz.
                    float[] x = on.Samples;
                    // One-pole low-pass coefficients a = 1 − exp(−2π·fc/rate). At a 48000 Hz rate,
                    // for example, 150 Hz gives 1 − exp(−0.019635) ≈ 0.0194.
                    double[] pole = new[] { 150.0, 600, 2500 }.Select(cut => 1.0 - Math.Exp(-2 * Math.PI * cut / hz)).ToArray();
                    double[] state = new double[3];
                    double below150 = 0, vowel = 0, chorus = 0, hiss = 0, heavy = 0, whole = 0;
                    for (int i = 0; i < x.Length; i++)
                    {
                        double v = x[i];
                        for (int k = 0; k < 3; k++)
                        {
                            // The three filters run in parallel on the same input, not in a chain,
                            // giving low-passes at 150, 600 and 2500 Hz.
                            state[k] += (v - state[k]) * pole[k];
                        }
                        // Band energies come from differences of the low-passes: under 150 Hz,
                        // 150–600, 600–2500 (the `chorus` sum, which the vowel check reads), and
                        // above 2500.
                        below150 += state[0] * state[0];
                        vowel += (state[1] - state[0]) * (state[1] - state[0]);
                        chorus += (state[2] - state[1]) * (state[2] - state[1]);
                        hiss += (v - state[2]) * (v - state[2]);
                        whole += v * v;
                        // The first half uses integer division of the length, so an odd middle
                        // sample counts toward the second half.
                        if (i < x.Length / 2)
                        {
                            heavy += v * v;
                        }
                    }
                    // The four band energies are summed for the band shares; because of cross
                    // terms this sum is not the same as `whole`, which only the up-front share
                    // uses.
                    double bands = below150 + vowel + chorus + hiss;
                    float length = (float)x.Length / hz;
                    if (length > 0.6f)
                    {
                        return AbilitySelfTest.Fail2($"    {name} lasts {length:0.00} s - a grunt is over in a breath");
                    }
                    // At least 70% of the squared-sample energy must fall in the first half of the
                    // clip.
                    if (heavy / whole < 0.7)
                    {
                        return AbilitySelfTest.Fail2($"    {name} has {heavy / whole:P0} of its sound in its first half - the effort is up front");
                    }
                    if (chorus / bands < 0.15)
                    {
                        return AbilitySelfTest.Fail2($"    {name} has {chorus / bands:P0} of its sound in 600-2500 Hz - a voice's vowel");
                    }
                    if (below150 / bands < 0.2)
                    {
                        return AbilitySelfTest.Fail2($"    {name} has {below150 / bands:P0} of its sound under 150 Hz - a giant's weight");
                    }
                    log.Add($"{name} {length:0.00} s, {heavy / whole:P0} up front, {below150 / bands:P0} weight, {chorus / bands:P0} vowel");
                }
            }
            finally
            {
                // Cleanup ignores only IOException, and runs whether the checks above passed,
                // failed or threw.
                try
                {
                    if (Directory.Exists(stash))
                    {
                        Directory.Delete(stash, true);
                    }
                }
                catch (IOException) { }
            }
            // The log is printed only when every check has passed, since every failure returns
            // before reaching here.
            foreach (string row in log)
            {
                Console.WriteLine("    " + row);
            }
            return true;
        }
    }
}
