/*
 * Four headless checks that either pass with true or print or report a reason and fail. The first
 * samples the brawler ground-slam clip to time how long the fists stay raised and how fast they
 * fall before the rings moment, then poses the foreman's arm parts to see they sit high. The
 * second checks that every voiced design maps to a big cry in the grunts group and that a freshly
 * generated big grunt outweighs the swing grunt. The third folds every creature move clip and
 * compares the folded peaks with the stronger side. The last runs a doubled brute against a pinned
 * player for forty simulated seconds and audits which moves it throws, when it throws them, and
 * how its swings are spaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Audio;
using Belnozo.Animation;
using Belnozo.Items;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Headless checks of the move moments, the big grunt, and the pauses between them.
/// </summary>
public static partial class AbilitySelfTest
{
    private sealed partial class cgu
    {
        /// <summary>
        /// The brawler's ground slam holds the fists over the head for half a second,
        /// brings them down onto the ground fast at the rings, lifts them above the
        /// foreman's own height, and stays longer than every other creature's slam.
        /// </summary>
        internal bool aiyl()
        {
            var slam = SpecialMoves.CreatureClipFor(MobSpecialAttack.GroundSlam, brawler: true);
            // The id check makes sure the brawler flag actually selected a distinct clip rather
            // than the shared one.
            if (slam is null || slam.Id != "groundslam-brawl") return Fail3($"    a brawler is not handed {"groundslam-brawl"}");

            // The moment is a fraction of the clip, not seconds; below it is multiplied by
            // Duration, so a rings moment at 0.5 in a 2 s clip lands 1 s in.
            var impact = slam.Moment("rings");
            if (impact is not null) { }
            else return Fail3($"    {"groundslam-brawl"} has no rings moment");

            // A value of -1 means no raised sample has been seen yet.
            var lifted = -1f;
            var down = -1f;
            // The scan spans 1.2 times the rings fraction, so it runs past the impact. With rings
            // at 0.5 of a 2 s clip, each step is 0.00015 of the clip, or 0.0003 s, which is far
            // finer than the 0.125 s descent limit.
            const int steps = 4000;
            for (var i = 0; i <= steps; i++)
            {
                var t = impact.Value * 1.2f * i / steps;
                var v = ClipSampler.Sample(slam, t);
                // Raised means both-arms at 2.8 or more and arm-drop at -0.9 or less, and both
                // channels must actually be written by the clip at that time.
                var raised = v.Written(Channel.ArmsBoth) && v[Channel.ArmsBoth] >= 2.8f
                          && v.Written(Channel.ArmDrop) && v[Channel.ArmDrop] <= -0.9f;
                // lifted keeps the first raised time and down keeps the last one, so any brief dip
                // between them still counts as held.
                if (raised && lifted < 0) lifted = t;
                if (raised) down = t;
            }
            if (lifted < 0) return Fail3("    the fists are never held over his head");

            // Fractions become seconds through Duration. For example, lifted 0.2, down 0.5 and a 2
            // s clip give 0.6 s held, and rings at 0.55 give a 0.1 s descent; both pass.
            var held = (down - lifted) * slam.Duration;
            var descent = (impact.Value - down) * slam.Duration;
            if (held < 0.5f)
                return Fail3($"    the fists are held up for {held:0.00} s - a half second is asked");
            if (descent > 0.125f)
                return Fail3($"    the fists take {descent:0.000} s to come down - hard and fast is asked");

            // and the blow falls once he is down
            var struck = ClipSampler.Sample(slam, impact.Value);
            // At the rings the drop channel must be nearly full, at least 0.98, and the both-arms
            // channel must be back within 0.05 of zero.
            if (!struck.Written(Channel.ArmDrop) || struck[Channel.ArmDrop] < 0.98f)
                return Fail3("    the fists are not on the ground at the rings");
            if (!struck.Written(Channel.ArmsBoth) || MathF.Abs(struck[Channel.ArmsBoth]) > 0.05f)
                return Fail3("    the fists are swung at the rings, not hanging straight");

            var db = new MobDatabase(Paths.Mobs);
            db.Load();
            var foreman = db.Find("foreman");
            if (foreman is null) return Fail3("    there is no foreman design");

            // The foreman is split into parts and measured so that his arm cells can be run
            // through the same limb matrices the renderer would use.
            var parts = MobParts.Split(foreman);
            var figure = CreatureHold.MeasureBody(foreman);
            // The 2.4 reach scales both the limb height and the figure's world height, which keeps
            // the fists and the body height in the same units.
            const float reach = 2.4f;
            var grip = MobArms.WeaponGrip(foreman);
            var height = figure.Scale * reach;
            // The overlay is sampled at the midpoint of the held window, so the arms are posed
            // mid-hold.
            var overlay = ClipSampler.Sample(slam, (lifted + down) * 0.5f)
                             .ForCreature(hasLegs: true, hasArms: true);
            // Most arguments are zero, false or null; the sampled overlay is what carries the slam
            // pose into the limb matrices.
            var state = new CreatureHold.ShooterState(
                0f, reach, 0f, 0f, false, null, false, 0f, 0f, 0f, overlay, 1f, true, false, 0f, SwingStyle.Stab, null, 0f,
                null, 0f, default(SwingCue), 1f, 2, 0f);

            var top = figure.WorldHeight * reach;
            var topmost = float.MaxValue;
            // Index 0 is skipped, and only parts of kind Arm are measured.
            for (var i = 1; i < parts.Count; i++)
            {
                if (parts[i].Kind != MobPartKind.Arm) continue;

                var pivot = CreatureHold.CellCentre(parts[i].PivotX, parts[i].PivotY, parts[i].PivotS);
                var limb = CreatureHold.LimbMatrixFor(
                    pivot, parts[i].Kind, parts[i].Order, grip, in state, in figure, height,
                    null, CreatureHold.HangOf(parts, i) * height, null, null);
                foreach (var c in parts[i].Cells)
                {
                    // Each cell centre is shifted down half a voxel before the transform, and the
                    // overlay's bob is added. The minimum Y across all arm cells is the fists'
                    // lowest point.
                    var p = Vector3.Transform(
                        CreatureHold.CellCentre(c.X, c.Y, c.S) - new Vector3(0, 0.5f, 0), limb);
                    topmost = MathF.Min(topmost, p.Y + PoseOverlay.BobVoxels(in overlay, 1f));
                }
            }

            // That lowest point must reach at least 80% of the body height; a 20-voxel figure
            // needs 16 or more.
            if (topmost < top * 0.8f)
                return Fail3($"    held up, the fists' lowest point is {topmost:0.##} voxels of his {top:0.##}-voxel height - not over his head");

            // the fold touches only his own rig, by the creature's dial
            var normal = SpecialMoves.CreatureClipFor(MobSpecialAttack.GroundSlam, brawler: false);
            // The non-brawler slam must be strictly shorter, which proves that the longer brawler
            // timing does not leak into the shared clip.
            if (normal.Duration >= slam.Duration)
                return Fail3("    every creature's slam has been slowed to the Foreman's");

            Console.WriteLine(
                $"    the fists are over his head for {held:0.00} s, then down onto the ground in {descent:0.000} s; " +
                $"held up their lowest point is {topmost:0.#} of {top:0.#} voxels; " +
                $"the rings land {impact.Value * slam.Duration:0.00} s in (the creatures' slam lasts {normal.Duration:0.00} s, his {slam.Duration:0.00} s)");
            return true;
        }

        /// <summary>
        /// Every design that names its own voice gets a big cry on the combat grunts
        /// dial, the sound maker writes a big grunt well above the swing's grunt, a wolf
        /// keeps its own cry, and the animation library reads bigVoice as a cry.
        /// </summary>
        internal bool aiym()
        {
            // The bank reads the shipped sfx folder, and Has is the lookup that decides whether a
            // voice's big cry really exists as a sound.
            var bank = new SoundBank(Paths.Sfx);
            var db = new MobDatabase(Paths.Mobs);
            db.Load();

            // Only designs with a non-empty Voice are checked; if none exist, the check fails
            // rather than passing vacuously.
            var voiced = db.All.Where(d => !string.IsNullOrEmpty(d.Voice)).ToList();
            if (voiced.Count == 0)
                return Fail4("    no design has its own voice - the foreman should");

            foreach (var blueprint in voiced)
            {
                // BigVoiceOf turns each design's kind into a sound id. That id must exist in the
                // bank and belong to the Grunts group so that the combat grunts volume dial
                // governs it.
                var id = EntityManager.BigVoiceOf(MobKind.FromBlueprint(blueprint, null));
                if (!bank.Has(id)) return Fail4($"    {blueprint.Id}'s voice {blueprint.Voice} has no {id} in content/sfx");
                if (SoundGroups.Of(id) != SoundGroup.Grunts)
                    return Fail4($"    {id} is not on the COMBAT GRUNTS dial");
            }

            // The scratch folder gets a fresh GUID suffix in "N" form, 32 hex digits with no
            // hyphens, so separate runs never share files; the finally block removes it.
            var scratch = new AssetAudioParams { dir = Path.Combine(Path.GetTempPath(), "belnozo_biggrunt_" + Guid.NewGuid().ToString("N")) };
            try
            {
                // The generator returns the names it wrote. An ordinal prefix match on
                // brute_grunt_big is enough to show that at least one variant was produced.
                if (!SoundSmith.WriteVehicleSounds(scratch.dir).Any(n => n.StartsWith("brute_grunt_big", StringComparison.Ordinal)))
                    return Fail4("    the sound maker makes no brute_grunt_big");

                // The two generated files are compared by what WavBytes reports. For example,
                // 90000 against 50000 gives 1.8, which passes the 1.5 floor.
                var ratio = (float)WavBytes("brute_grunt_big_1", ref scratch) / (float)WavBytes("brute_grunt_1", ref scratch);
                if (ratio < 1.5f) return Fail4($"    the big grunt is only {ratio:0.0}x the swing's grunt - not a big one");

                // a design with the cry is not overwritten
                if (EntityManager.BigVoiceOf(MobKind.Wolf) != MobKind.Wolf.Voice)
                    return Fail4("    a wolf's big cry is not its own cry");

                // and the animation library reads the event the pack writes
                if (!AnimationLibrary.IsVoice("bigVoice") || AnimationLibrary.IsVoice("brute_grunt_big"))
                    return Fail4("    bigVoice is not read as a creature's cry");

                Console.WriteLine(
                    $"    {string.Join(", ", voiced.Select(d => $"{d.Id} -> {EntityManager.BigVoiceOf(MobKind.FromBlueprint(d, null))}"))}; " +
                    $"the big grunt {ratio:0.0}x the swing's; a wolf's big cry {EntityManager.BigVoiceOf(MobKind.Wolf)}");
                return true;
            }
            finally
            {
                // An IOException during cleanup is swallowed so that the check's own result
                // stands; any other exception still propagates.
                try { if (Directory.Exists(scratch.dir)) Directory.Delete(scratch.dir, recursive: true); }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Every creature move clip, folded for a creature with legs and arms, keeps at
        /// least the peak of its stronger side; at least eight clips load, and some of
        /// them are drawn mostly on the right.
        /// </summary>
        internal bool aiyq()
        {
            var checkedClips = new List<string>();
            var withALead = 0;
            var total = 0;

            // Every attack value is tried, but attacks without a creature clip are skipped and not
            // counted in total.
            foreach (var a in Enum.GetValues<MobSpecialAttack>())
            {
                var clip = SpecialMoves.CreatureClipFor(a, brawler: false);
                if (clip is null) continue;
                total++;

                // All peaks start at zero and can only grow across the samples.
                float leftPeak = 0, rightPeak = 0, leftArm = 0, rightArm = 0, legs = 0, arms = 0;
                // There are 101 samples, at fractions 0, 0.01 and so on up to 1 inclusive.
                for (var step = 0; step <= 100; step++)
                {
                    // The sample is wrapped in MilestoneParams so that TurnSize can take it by
                    // ref.
                    var sample = new MilestoneParams { v = ClipSampler.Sample(clip, step / 100f) };
                    leftPeak = MathF.Max(leftPeak, TurnSize(Channel.LegLeft, ref sample));
                    rightPeak = MathF.Max(rightPeak, TurnSize(Channel.LegRight, ref sample));
                    leftArm = MathF.Max(leftArm, TurnSize(Channel.ArmLeft, ref sample));
                    rightArm = MathF.Max(rightArm, TurnSize(Channel.ArmRight, ref sample));

                    // The fold is asked for a creature with both legs and arms. A side the fold
                    // reports as absent counts as zero.
                    var folded = sample.v.ForCreature(hasLegs: true, hasArms: true);
                    legs = MathF.Max(legs, folded.HasLegs ? MathF.Abs(folded.Legs) : 0);
                    arms = MathF.Max(arms, folded.HasArms ? MathF.Abs(folded.Arms) : 0);
                }

                // A clip counts as drawn on the right only when the right leg or right arm beats
                // the left by more than 0.3, which forces the fold to pick the right side.
                if (rightPeak > leftPeak + 0.3f || rightArm > leftArm + 0.3f) withALead++;

                var leadPeak = MathF.Max(leftPeak, rightPeak);
                var leadArm = MathF.Max(leftArm, rightArm);
                // The folded peak may fall short of the stronger side by at most 0.01. With a left
                // of 0.8 and a right of 1.2, folded legs of 1.195 pass and 1.18 fail.
                if (legs < leadPeak - 0.01f || arms < leadArm - 0.01f)
                    checkedClips.Add($"{clip.Id}: legs {legs:0.##} of {leadPeak:0.##}, arms {arms:0.##} of {leadArm:0.##}");
            }

            // Fewer than eight clips, or no right-led clip at all, would leave the fold untested,
            // so both cases fail.
            if (total < 8) { Console.WriteLine($"    only {total} move clip(s) loaded, so this proves little"); return false; }
            if (withALead == 0) { Console.WriteLine("    no shipped move clip is drawn mostly on the right, so the fold is never asked to choose"); return false; }

            if (checkedClips.Count > 0)
            { Console.WriteLine("    a creature gets less telegraph than the stronger side on: " + string.Join("; ", checkedClips)); return false; }

            Console.WriteLine($"    {total} move clips folded, {withALead} of them drawn mostly on the right; the creature's peak " +
                              "matches the stronger side on every one");
            return true;
        }

        /// <summary>
        /// A grown brute with the player held in reach throws no move meant for a
        /// player out of reach, throws its close moves only from the pause after a
        /// landed blow once that pause is half over, owes a swing after the probe
        /// before its next close move, and keeps to its attack interval between clean
        /// swings.
        /// </summary>
        internal bool aiyr()
        {
            var world = new VoxelWorld(null!, 4242);
            var dir = Path.Combine(Path.GetTempPath(), "belnozo_rhythm_" + Guid.NewGuid());
            var items = new ItemDatabase(dir, true);
            // Wild spawns are off so that only the spawned brute acts in the update loop.
            var entities = new EntityManager(world, items, seed: 7) { SuppressWildSpawns = true };

            // the brute as the authored library holds him, grown to twice his size
            var db = new MobDatabase(Paths.Mobs);
            db.Load();
            var authored = db.Find("brute");
            if (authored is null) { Console.WriteLine("    the shipped brute is not in the library"); return false; }
            // The override doubles the authored size. Melee range and height then come from the
            // grown kind.
            var blueprint = new MobStatOverride { SizeMultiplier = 2.0f }.Apply(authored);
            var kind = MobKind.FromBlueprint(blueprint, MobSpecies.Brute);

            var clear = new Vector3(200, 612, 200);
            var mob = entities.SpawnAt(kind, clear, 2);
            mob.Outfit = new Equipment();
            mob.Outfit.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
            // Every special attack is granted by name, so the brute's choice is limited by range
            // and timing rather than by its ability list.
            foreach (var a in Enum.GetValues<MobSpecialAttack>()) mob.Abilities.Add(a.ToString());

            var tuning = CombatTuning.Current;
            var melee = kind.AttackRange * tuning.MobAttackRangeScale;
            var player = new Player { Position = clear };

            // the player stands between the horizontal distance at which the melee reach
            // meets him and the reach itself
            var dy = mob.Position.Y - ((ICombatTarget)player).Position.Y;
            // k is the horizontal distance at which the 3D distance equals melee reach for the
            // vertical offset dy. The player stands halfway between k and melee. With melee 4 and
            // dy 2.4, k is 3.2 and the offset is 3.6.
            var k = MathF.Sqrt(MathF.Max(0, melee * melee - dy * dy));
            var near = clear + new Vector3((k + melee) * 0.5f, 0, 0);
            player.Position = near;
            var nowPos = ((ICombatTarget)player).Position;
            // These guards reject a fixture where the player would be out of reach, or where the
            // fissure would not fit anyway, because then the later checks would prove nothing.
            if (mob.ReachTo(nowPos) > melee) { Console.WriteLine("    the fixture stands the player out of reach"); return false; }
            if (!SpecialMoves.InReach(MobSpecialAttack.Fissure, Vector3.Distance(mob.Position, nowPos), melee, kind.Height, tuning))
            { Console.WriteLine("    from the centre the fissure would not have fitted here, so its absence would prove nothing"); return false; }

            var swings = new List<int>();
            var pauses = new List<int>();
            var throws = new List<(int tick, MobSpecialAttack move, MobState state, float fraction)>();
            var wasWinding = false;
            var probeTick = -1;
            // 2400 ticks at 1/60 s each make forty seconds.
            for (var tick = 0; tick < 2400; tick++)
            {
                // Both bodies are pinned and the player is fully healed every tick, so distance
                // and combat never drift.
                mob.PlaceFeet(clear);
                player.Position = near;
                player.Heal(player.MaxHealth);
                // The cast count is taken before Update. A rise afterwards marks a new cast, and
                // the move whose LastCastOf equals the new count is the one just thrown.
                var casts = mob.Casts;
                entities.Update(1f / 60f, player);

                var winding = mob.State == MobState.Windup;
                // Only the rising edge into Windup counts as a swing start.
                if (winding && !wasWinding) swings.Add(tick);
                wasWinding = winding;
                // Every tick with a breather running is recorded, so gaps containing one can be
                // excluded later.
                if (mob.BreatherFor > 0) pauses.Add(tick);

                if (mob.Casts > casts)
                    foreach (var move in Enum.GetValues<MobSpecialAttack>())
                        if (mob.LastCastOf(move) == mob.Casts)
                        { throws.Add((tick, move, mob.State, mob.RecoverFraction)); break; }

                // once, after ten seconds: the brute chasing with no overlay playing - the
                // cooldown is opened and the next swing put off, and the close move that
                // follows must still wait for a swing
                if (probeTick < 0 && tick >= 600 && mob.State != MobState.Windup && mob.State == MobState.Chase)
                {
                    var via = mob.Animation.Overlay;
                    if (!via.Active)
                    {
                        // The probe opens the ability cooldown and delays the next swing by 1.5 s.
                        // A close move could then fire at once, and the check below demands that a
                        // swing still comes first.
                        mob.AbilityCooldown = 0;
                        mob.DelayAttack(1.5f);
                        probeTick = tick;
                    }
                }
            }

            // A thrown move that Reaches at melee range would be one meant for a distant player,
            // so throwing any such move fails the check.
            var reaching = throws.Select(c => c.move).Distinct()
                                 .Where(move => SpecialMoves.Reaches(move, melee, kind.Height, tuning)).ToList();
            if (reaching.Count > 0)
            { Console.WriteLine($"    in reach the brute threw {string.Join(", ", reaching)} - moves meant for a player it cannot bite; the fissure is the raised foot the Gamemaker saw"); return false; }

            if (throws.Count == 0)
            { Console.WriteLine("    no close move was thrown in forty seconds, so the rule was never exercised"); return false; }

            var difference = throws.Where(c => c.state != MobState.Recover).ToList();

            // off the brute's back: started before the pause after the blow was half over
            var early = throws.Where(c => c.state == MobState.Recover && c.fraction < 0.5f).ToList();
            if (early.Count > 0)
            { Console.WriteLine($"    {early.Count} close move(s) started before the pause after the blow was half over - {string.Join(", ", early.Select(c => $"{c.move} at {c.fraction:0.##}"))} - glued to the swing"); return false; }

            if (difference.Count > 0)
            { Console.WriteLine($"    {difference.Count} close move(s) were thrown from {string.Join(", ", difference.Select(c => $"{c.move} in {c.state}"))} rather than on the back of a landed blow"); return false; }
            if (probeTick < 0) { Console.WriteLine("    the probe never caught the brute standing in reach between blows"); return false; }

            var cited = throws.Where(c => c.tick > probeTick).ToList();
            // The first throw after the probe must have a swing start strictly between the probe
            // and that throw.
            if (cited.Count == 0 || !swings.Any(t => t > probeTick && t < cited[0].tick))
            {
                Console.WriteLine(cited.Count == 0
                    ? "    after the probe no close move came at all"
                    : $"    after the probe {cited[0].move} came before the swing the brute owed");
                return false;
            }

            // the interval is measured only between swings that nothing came between:
            // no close move, no probe and no breather
            var gaps = new List<float>();
            // Each gap runs between consecutive swing starts and is skipped if a throw, the probe
            // or a breather tick falls in [from, to). Starts at 900 and 990 give a gap of 1.5 s.
            for (var i = 1; i < swings.Count; i++)
            {
                var from = swings[i - 1]; var to = swings[i];
                var spent = throws.Any(c => c.tick >= from && c.tick < to);
                if (spent || (probeTick >= from && probeTick < to) || pauses.Any(t => t >= from && t < to)) continue;
                gaps.Add((to - from) / 60f);
            }
            // At least three clean gaps are needed before the interval is judged.
            if (gaps.Count < 3)
            { Console.WriteLine($"    only {gaps.Count} clean swing-to-swing gap(s) in forty seconds"); return false; }

            // Every clean gap must be within 0.05 s, about three ticks, of AttackInterval.
            var worst = gaps.Max(g => MathF.Abs(g - kind.AttackInterval));
            if (worst > 0.05f)
            { Console.WriteLine($"    set to attack every {kind.AttackInterval:0.##} s, the brute swung every {gaps.Average():0.##} s (worst {worst:0.##} s off)"); return false; }

            Console.WriteLine($"    {swings.Count} swings in forty seconds, {gaps.Count} clean gaps averaging {gaps.Average():0.##} s against an interval of {kind.AttackInterval:0.##}; {throws.Count} close " +
                              $"move(s), every one from Recover once the pause was {throws.Min(c => c.fraction):0.##} through - {string.Join(", ", throws.Select(c => c.move))}; nothing meant for a gap");
            return true;
        }
    }
}
