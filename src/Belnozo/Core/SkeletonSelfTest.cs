/*
 * Runs the checks on the intro's skeleton fight and returns how many failed. Each check is a
 * lambda handed to Check, which prints pass or FAIL with the check's name, counts a thrown
 * exception as a failure, and returns 0 or 1. Say prints a reason and returns false, so a check
 * ends with "return Say(...)". Some checks drive real objects (QuestKeeper, Player, EntityManager,
 * the leap clip) one 1/60 s step at a time. Others read the game's source files, found through
 * SourceRoot, and look for exact lines of text. LeapClip loads the animation library the first
 * time a check needs it, and later checks reuse it.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The skeleton fight's checks.
/// </summary>
public static class SkeletonSelfTest
{
    /// <summary>
    /// One frame at 60 frames a second. Every simulated update here advances by this step, so the
    /// 0.38 s windows below come out to whole counts of these frames.
    /// </summary>
    private const float Step = 1f / 60f;

    /// <summary>Voxels from <paramref name="metres"/> metres.</summary>
    private static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>The number of checks that failed.</summary>
    public static int Run()
    {
        // Each Check adds 0 or 1, so the result is the number of failed checks, and 0 when all of
        // them pass.
        var failed = 0;

        // Starting the quest, finishing the chest and calling Give puts the pack's objective up. A
        // PackRun in its Fight stage with Down already at 3 is then counted down. After that, no
        // objective may be active and the skeleton's objective must wait as Next. The same holds
        // for a keeper restored from a save. Then Give and Complete must move the waiting slot on
        // to EAT SOME FOOD.
        failed += Check("the pack's last wolf down holds DEFEAT THE SKELETON back - held across a save - until the story gives it, and its fall holds the food lesson's EAT SOME FOOD back in its turn", () =>
        {
            var quests = new QuestKeeper();
            quests.Start(Quests.Shipwrecked, false);
            quests.Complete("loot_the_chest");
            quests.Give();
            WolfPack.CountDown(new PackRun(PackStage.Fight) { Down = 3 }, quests);
            if (quests.Objective is not null || quests.Next?.Id != Quests.DefeatTheSkeletonId)
                return Say("    the skeleton's objective is not held back after the pack");

            var saved = new List<SavedQuest>();
            // The saved list is read into a fresh keeper, so the next test sees only what the save
            // carries and nothing the first keeper still holds.
            quests.CaptureTo(saved);
            var restored = new QuestKeeper();
            restored.RestoreFrom(saved);
            if (!restored.Waiting || restored.Next?.Id != Quests.DefeatTheSkeletonId)
                return Say("    the held skeleton came back from the save given");

            if (!quests.Give() || quests.Objective?.Id != Quests.DefeatTheSkeletonId)
                return Say("    the skeleton's objective was not given");
            if (!quests.Complete(Quests.DefeatTheSkeletonId))
                return Say("    its fall did not do the objective");
            return quests.Active == Quests.Shipwrecked && quests.Objective is null
                   && quests.Next?.Id == Quests.EatSomethingId
                ? true : Say("    after the skeleton, EAT SOME FOOD is not held back for the food lesson");
        });

        // The chest is done but the pack's objective was never given, so Restored must return
        // null. Three kill_the_pack advances, with no Give after them, leave the skeleton owed but
        // not given, and that must restore a Cutscene run. After Give the run must be Returning.
        // Once the skeleton's objective is complete, Restored must return null again.
        failed += Check("a save brings the skeleton back as it was: its cutscene again with the lesson not over, straight into the fight when it was on, nothing before the pack is down or after it is beaten", () =>
        {
            var quests = new QuestKeeper();
            quests.Start(Quests.Shipwrecked, false);
            quests.Complete("loot_the_chest");
            if (SkeletonFight.Restored(quests) is not null)
                return Say("    a skeleton came back before the pack");

            quests.Give();
            for (var kill = 0; kill < 3; kill++) quests.Advance("kill_the_pack");

            // The pack down, the lesson not read through: the cutscene comes again.
            var restored = SkeletonFight.Restored(quests);
            // The clock test below passes only when Clock is within 0.0001 of 1.5, because 3 -
            // Clock - 1.5 must be near zero. A clock of 0 or of 3 fails it.
            if (restored is null || restored.Stage != SkeletonStage.Cutscene)
                return Say("    with the lesson not over, the cutscene does not come again");

            // Soon after the load, not its full three seconds.
            if (MathF.Abs(3f - restored.Clock - 1.5f) > 0.0001f)
                return Say("    the cutscene does not come soon after the load");

            // When the skeleton is owed, the pack must not restore as well, so a load brings back
            // one fight and not both.
            if (WolfPack.Restored(quests) is not null)
                return Say("    the pack came back with the skeleton");

            quests.Give();
            var fight = SkeletonFight.Restored(quests);
            if (fight is null || fight.Stage != SkeletonStage.Returning)
                return Say("    with the fight on, the skeleton does not come back to it");

            quests.Complete(Quests.DefeatTheSkeletonId, false);
            return SkeletonFight.Restored(quests) is null || Say("    a skeleton came back after it was beaten");
        });

        // Moments gives the clip's take-off time and its slam time. The hold is placed 0.38 s
        // before the slam. For example, with take-off at 0.3 s and slam at 1.2 s, the hold is at
        // 0.82 s. HoldsForDodge must then be true at 0.83 s while airborne. It must be false at
        // 0.83 s on the ground, false at 0.77 s, and false at 1.21 s.
        failed += Check("the skeleton's leap - the creature leap ability's own clip - is held in the air after its take-off and short of its slam, by the held moment", () =>
        {
            // This deconstruction pattern fails only when Moments returns null. That covers both a
            // missing clip and a clip without both moments.
            if (SkeletonFight.Moments(LeapClip()) is not var (moment, slamAt))
                return Say("    the leap's clip is missing, or has no take-off and slam");

            var holdAt = slamAt - 0.38f;
            // The hold must come more than 0.05 s after take-off, so the skeleton has already left
            // the ground when it is held.
            if (holdAt <= moment + 0.05f)
                return Say($"    the hold at {holdAt:F2} s comes before the take-off at {moment:F2} s");
            if (!SkeletonFight.HoldsForDodge(holdAt + 0.01f, slamAt, airborne: true))
                return Say("    the leap is not held in its window");
            if (SkeletonFight.HoldsForDodge(holdAt + 0.01f, slamAt, airborne: false))
                return Say("    a skeleton already down is held as if it flew");
            if (SkeletonFight.HoldsForDodge(holdAt - 0.05f, slamAt, airborne: true))
                return Say("    the leap is held too soon");
            return !SkeletonFight.HoldsForDodge(slamAt + 0.01f, slamAt, airborne: true)
                ? true : Say("    the leap is held after its slam");
        });

        // The 0.38 s is the gap between hold and slam from the check above. The flip's untouchable
        // time must outlast it. Its direction must have a dot product of -0.999 or lower with the
        // facing vector, which means within about 2.6 degrees of straight back. At yaw 0.7 the
        // facing is about (0.765, 0.644) in X and Z.
        failed += Check("the back flip the lesson asks for goes straight back, and in the held moment it is out past the slam's reach - and untouchable through its moment besides", () =>
        {
            if (CombatTuning.Current.DodgeInvulnerableSeconds <= 0.38f)
                return Say("    the flip's untouchable moment ends before the slam lands");

            const float facingYaw = 0.7f;
            var away = SkeletonFight.BackFlip(facingYaw);
            if (Vector3.Dot(away, new Vector3(MathF.Cos(facingYaw), 0f, MathF.Sin(facingYaw))) > -0.999f)
                return Say("    the flip does not go straight back");

            // And in the held moment it is out of the slam, stepped as the game steps it.
            var ground = new FlatGround();
            var spot = new Vector3(100f, 64f, 100f);
            var player = new Player { Position = spot };
            // Twenty frames, a third of a second, let the player settle on FlatGround before the
            // flip is asked for.
            for (var i = 0; i < 20; i++) player.Update(ground, Step, Vector3.Zero, false, false, false, facingYaw);
            if (!player.TryDodge(away, facingYaw, taught: true))
                return Say("    the flip was refused");
            if (player.DodgeStyle != DodgeStyle.BackFlip)
                return Say($"    the flip is a {player.DodgeStyle} flip");

            // Stepping from Step up to just under 0.38 s gives about 22 updates (22/60 ≈ 0.367 s),
            // which brings the flip to the held moment.
            for (var t = Step; t < 0.38f; t += Step)
                player.Update(ground, Step, Vector3.Zero, false, false, false, facingYaw);
            // This is the horizontal distance from the start, less one metre in voxels, compared
            // against the slam's reach for the skeleton's height. The failure message halves voxel
            // counts to print metres.
            var carried = new Vector2(player.Position.X - spot.X, player.Position.Z - spot.Z).Length() - V(1f);

            var reach = SkeletonFight.SlamReachVoxels(MobKindHeight());
            if (carried <= reach)
                return Say($"    in the held moment the flip carried {carried / 2f:F1} m from where the slam lands, inside its {reach / 2f:F1}");
            // The travel in X and Z, divided by carried, must point along the flip's direction
            // with a dot product above 0.95.
            return Vector2.Dot(new Vector2(player.Position.X - spot.X, player.Position.Z - spot.Z) / carried,
                               new Vector2(away.X, away.Z)) > 0.95f ? true : Say("    the flip went somewhere other than back");
        });

        // A key dodge is TryDodge without taught. Each of three states must refuse a key dodge and
        // allow a taught one: no stamina, in the cooldown, and off the ground. A rider must be
        // refused both ways.
        failed += Check("a dodge a lesson asks for is taken with no breath, in its cooldown and off the ground; one asked for by a key is refused in each", () =>
        {
            var ground = new FlatGround();
            Player dodgeReady()
            {
                // Stands the player at FlatGround.Top and steps twenty frames, so each case starts
                // from a grounded, rested player.
                var p = new Player { Position = new Vector3(100f, FlatGround.Top, 100f) };
                for (var i = 0; i < 20; i++) p.Update(ground, Step, Vector3.Zero, false, false, false, 0f);
                return p;
            }

            // Without breath a kept move is refused and a lesson is not.
            var breathless = dodgeReady();
            breathless.DrainStaminaForTest();
            if (breathless.TryDodge(Vector3.Zero, 0f)) return Say("    a breathless key dodged");
            if (!breathless.TryDodge(Vector3.Zero, 0f, taught: true)) return Say("    a breathless lesson did not dodge");

            // In the cooldown a kept move is refused and a lesson is not.
            var spent = dodgeReady();
            spent.TryDodge(Vector3.Zero, 0f);
            // Steps about 0.63 s of frames after a key dodge. The check on the next line makes
            // sure the cooldown outlasts that, otherwise the two asks after it would not be made
            // in a cooldown at all.
            for (var t = 0f; t < 0.63f; t += Step)
                spent.Update(ground, Step, Vector3.Zero, false, false, false, 0f);
            if (spent.DodgeCooldown <= 0f) return Say("    the check's cooldown ran out before it was asked");
            if (spent.TryDodge(Vector3.Zero, 0f)) return Say("    a key dodged in the cooldown");
            if (!spent.TryDodge(Vector3.Zero, 0f, taught: true)) return Say("    a lesson did not dodge in the cooldown");

            // Off the ground a kept move is refused and a lesson is not.
            var jumping = new Player { Position = new Vector3(100f, FlatGround.Top + V(2f), 100f) };
            // This player is placed two metres above the surface and never stepped, then asked
            // straight away.
            if (jumping.TryDodge(Vector3.Zero, 0f)) return Say("    a key dodged off the ground");
            if (!jumping.TryDodge(Vector3.Zero, 0f, taught: true)) return Say("    a lesson did not dodge off the ground");

            // It lets nothing else through: a rider does not flip on cue.
            var mounted = dodgeReady();
            mounted.Riding = true;
            if (mounted.CanFlipOnCue || mounted.TryDodge(Vector3.Zero, 0f, taught: true))
                return Say("    a rider flipped on cue");

            // And the leap is held for the dodge only for a player who can flip on cue.
            // Read in the game's own text: the check is the game's, not SkeletonFight's.
            var source = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Intro", "GameSkeleton.cs"));
            return source.Contains("if (SkeletonFight.HoldsForDodge(elapsed, moments.Slam, !bones.OnGround) && _player.CanFlipOnCue)")
                ? true : Say("    the leap is held for a player who cannot flip");
        });

        // A real EntityManager moves a skeleton spawned 40 m above 512 voxels and held by
        // Scripted. The player is kept 6 m along X from its feet. The check records the lowest
        // feet height before take-off and the highest rise above it in the 0.2 s after. The leap
        // must both rise and reach a held moment.
        failed += Check("the skeleton's leap is the real ability on the real clock: started on a held skeleton, its take-off throws the body up at the player, and it is held for the dodge in the air, before its slam", () =>
        {
            var world = new VoxelWorld(null!, 4242);
            // A new GUID-named temp directory gives the item database a path of its own on each
            // run.
            var dir = Path.Combine(Path.GetTempPath(), "belnozo_sk_leap_" + Guid.NewGuid());
            var items = new ItemDatabase(dir);
            // No wild skeletons of the player's own: the Update after the leap starts
            // spawns around the player, and a fresh skeleton there would stand in for
            // the one the check waits on.
            var entities = new EntityManager(world, items, 7) { SuppressWildSpawns = true };

            var spot = new Vector3(100f, 512f + V(40f), 100f);
            var skeleton = entities.SpawnAt(MobKind.Skeleton, spot, 1);
            skeleton.Scripted = true;
            var player = new Player { Position = spot + new Vector3(V(6f), 0f, 0f) };

            if (LeapClip() is null) return Say("    the leap's clip is missing");
            if (!SpecialMoves.TryStart(skeleton, MobSpecialAttack.Leap, player))
                return Say("    the leap would not start on a held skeleton");
            if (SkeletonFight.Moments(skeleton.Animation!.Clip) is not var (moment, slamAt))
                return Say("    the started clip has no take-off and slam");

            var lowest = float.MaxValue;
            var highest = float.MinValue;
            var held = false;
            // At most 120 frames, two seconds. The loop ends early once the clip stops playing or
            // the hold is reached.
            for (var step = 0; step < 120 && skeleton.Animation.IsPlaying; step++)
            {
                player.Position = skeleton.Feet + new Vector3(V(6f), 0f, 0f);
                entities.Update(Step, player);
                var elapsed = skeleton.Animation.Elapsed;
                // If take-off comes before any frame is sampled, lowest stays at float.MaxValue.
                // The rise then comes out negative, and the check fails as no throw.
                if (elapsed < moment) lowest = MathF.Min(lowest, skeleton.Feet.Y);
                else if (elapsed < moment + 0.2f) highest = MathF.Max(highest, skeleton.Feet.Y - lowest);
                if (SkeletonFight.HoldsForDodge(elapsed, slamAt, !skeleton.OnGround)) { held = true; break; }
            }

            if (highest <= 0f) return Say("    the take-off did not throw the held skeleton up");
            return held ? true : Say("    the leap was never held for the dodge");
        });

        // The keys must be exactly S then CTRL, in that order, because SequenceEqual compares them
        // by position.
        failed += Check("the dodge's lesson is S and CTRL held together, drawn as keys, and every word of it one the font can draw", () =>
        {
            var dodge = Lessons.Dodge;
            if (dodge.Button != LessonButton.Keys || dodge.Keys is not { } keys
                || !keys.SequenceEqual(["S", "CTRL"]))
                return Say("    the dodge is not taught on S and CTRL");
            if (!Lessons.All.Contains(dodge))
                return Say("    the dodge is not among the lessons");

            // The card draws its words in the bitmap font and uppercases nothing the
            // game did not - so the lesson's words are checked here, the key caps
            // among them. A lowercase letter is a glyph the font does not carry and
            // the card would draw it with none of its strokes.
            var words = new List<string> { dodge.Title, dodge.Line, dodge.Carry };
            words.AddRange(keys);
            foreach (var word in words)
            foreach (var letter in word)
                if (char.IsLower(letter)) return Say($"    \"{word}\" has letters the font cannot draw");

            // And the card draws the lesson the way it does every frame.
            var card = new LessonCard();
            card.Show(dodge, true);
            card.Update(0.6f);
            var picture = new UiRenderer();
            picture.Begin(1920, 1080);
            card.Draw(picture, 1920, 1080);
            // Reaching here only means Show, Update and a 1920x1080 Draw threw nothing. Check
            // counts a throw as a failure.
            return true;
        });

        // Text checks on four of the game's source files. Each call must appear word for word, so
        // renaming or reformatting any of them fails the check.
        failed += Check("the game hands the skeleton its tick, its reset and its save, brings it when the pack is down, holds its leap for the dodge with the keys, and lets it go with a taught back flip", () =>
        {
            var root = SourceRoot();
            var shore = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameShore.cs"));
            var wolves = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameWolves.cs"));
            var fight = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameSkeleton.cs"));
            var lessons = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameLessons.cs"));

            foreach (var call in new[] { "TickSkeleton(dt);", "ResetSkeleton();", "RestoreSkeleton();" })
                if (!shore.Contains(call)) return Say($"    GameShore.cs no longer says: {call}");

            var finish = wolves.IndexOf("private void FinishPack(", StringComparison.Ordinal);
            // QueueSkeleton only has to appear somewhere after the start of FinishPack's
            // declaration, not necessarily inside its body.
            if (finish < 0 || wolves.IndexOf("QueueSkeleton();", finish, StringComparison.Ordinal) < 0)
                return Say("    the pack's end does not bring the skeleton");

            foreach (var call in new[]
            {
                // The leap is the creature's real ability, started on the held skeleton.
                "SpecialMoves.TryStart(bones, Items.MobSpecialAttack.Leap, _player)",
                // The skeleton's clip is held for the dodge with the keys ...
                "HoldForLesson(Lessons.Dodge, bones.Position, () => FlipOutFromUnder(run));",
                // ... and the flip out is that kept verb, taking its back flip on cue.
                "_player.TryDodge(SkeletonFight.BackFlip(_facingYaw), _facingYaw, taught: true);",
                "if (_quests.Next?.Id == Quests.DefeatTheSkeletonId) _quests.Give();",
            })
                if (!fight.Contains(call)) return Say($"    GameSkeleton.cs no longer says: {call}");

            var game = File.ReadAllText(Path.Combine(root, "Core", "Game.cs"));
            // The dodge key must be the left control alone: ControlLeft present and ControlRight
            // absent.
            if (!game.Contains("case Key.ControlLeft:") || game.Contains("case Key.ControlRight:"))
                return Say("    the dodge is no longer on the left control alone");
            // Both lines must be present: key lessons are answered only when every key is held,
            // and CTRL is read from the left control key.
            return lessons.Contains("_ => lesson.Keys is { Count: > 0 } keys && keys.All(KeyHeld),")
                && lessons.Contains("\"CTRL\" => _keyboard.IsKeyPressed(Key.ControlLeft),")
                ? true : Say("    a lesson on keys is no longer answered by the keys the game answers the move on");
        });

        return failed;
    }

    private static float MobKindHeight() => MobKind.Skeleton.Height;

    /// <summary>
    /// Loads the animation library from the content folder only when leap-mob is not there yet. It
    /// returns null if the clip is still missing after the load.
    /// </summary>
    private static Animation.AnimationClip? LeapClip()
    {
        if (Animation.AnimationLibrary.TryGet("leap-mob") is { } already) return already;
        Animation.AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"));
        return Animation.AnimationLibrary.TryGet("leap-mob");
    }

    /// <summary>The Belnozo source directory of this checkout.</summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the build output to the folder that holds Belnozo.slnx; if there is
        // none, the current directory is used.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Returning false lets "return Say(...)" fail a check, and lets "cond || Say(...)" print only
    /// when cond is false.
    /// </summary>
    private static bool Say(string why) { Console.WriteLine(why); return false; }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try
        {
            ok = test();
        }
        catch (Exception ex)
        {
            // Prints the exception's type and message before the stack frame, so a thrown check
            // still explains itself.
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            // Only the first stack frame that names Belnozo is printed, the line in the game's
            // own code.
            var frame = (ex.StackTrace ?? "").Split(Environment.NewLine)
                .FirstOrDefault(line => line.Contains("Belnozo"));
            if (frame is not null) Console.WriteLine($"    {frame.Trim()}");
            ok = false;
        }

        // Two-space indent for the verdict, four for the reasons above it, so each reason sits
        // under the check it belongs to.
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>Stone below <see cref="Top"/>, air above, all of it loaded.</summary>
    private sealed class FlatGround : IVoxelSource
    {
        /// <summary>
        /// Blocks with wy below 64 are stone, so 63 is the top solid layer and a feet height of 64
        /// stands on it.
        /// </summary>
        public const float Top = 64f;

        public BlockType GetBlock(int wx, int wy, int wz) => wy < Top ? BlockType.Stone : BlockType.Air;

        /// <summary>
        /// Every block counts as loaded, so nothing in a check waits on chunk loading.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
