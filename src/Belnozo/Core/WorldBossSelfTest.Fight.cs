/*
 * Scripted checks of WorldBossFight against the arena, boss and wing fields of the enclosing
 * class, plus one check of the fight music. Most fight checks build a fight with its own fixed
 * seed, then feed it a made-up SkyFrame tick by tick at 1/60 s. They count the FightEvents each
 * tick raises and clear them straight after, so no event is counted twice. Each check returns true
 * on success, or reports its first broken expectation through Say. The arena check reads block
 * geometry only, and the music check resolves song paths and searches the game's source text.
 */
namespace Belnozo.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.WorldBoss;
using Belnozo.Items;
using Belnozo.World;

/// <summary>The fight's rules, against everything it is asked of, before any of it is ever drawn or felt.</summary>
public static partial class WorldBossSelfTest
{
    /// <summary>Checks of the fight against one arena, the boss and the wing blueprints.</summary>
    private sealed partial class ixp
    {
        internal bool Arena()
        {
            // Materialised once because the blocks are walked four times below: columns, grass
            // count, floor and pillar scan.
            var blocks = arena.Blocks().ToList();
            // Maps each (x, z) column to its highest block. The int.MinValue default lets any real
            // y win, so blocks at y 10 and 12 in one column leave 12.
            var columns = new Dictionary<(int, int), int>();
            foreach (var (x, y, z, _) in blocks)
                columns[(x, z)] = Math.Max(columns.GetValueOrDefault((x, z), int.MinValue), y);
            int radius = arena.Radius, inner = 0, standing = 0;
            foreach (var ((x, z), y) in columns)
            {
                // Only columns within 85% of the radius count as inner, so with radius 100 a
                // column 90 from the middle is skipped and a ragged rim cannot fail the check.
                if (MathF.Sqrt((x - arena.Middle.X) * (x - arena.Middle.X) +
                               (z - arena.Middle.Z) * (z - arena.Middle.Z)) > radius * 0.85f) continue;
                inner++;
                if (y == arena.DeckTop) standing++;
            }
            // There must be at least 1000 inner columns, and at most 40 of them may top out off
            // the deck: 1200 inner with 1160 standing passes, but 1159 fails.
            if (inner < 1000 || standing < inner - 40)
                return Say($"    {standing} of {inner} inner columns stand at the deck");
            // Grass at deck height is counted over all blocks, rim included, yet only has to reach
            // the inner column count.
            if (blocks.Count(b => b.Type == BlockType.GrassPlains && b.Y == arena.DeckTop) < inner)
                return Say("    the deck is not grass");

            int floor = blocks.Min(b => b.Y);
            // The drop from the lowest block to the deck must be at least half the radius, so
            // radius 100 needs a depth of 50.
            if (arena.DeckTop - floor < radius * 0.5f) return Say($"    the lens is {arena.DeckTop - floor} deep");

            // Any block above the deck fails if its horizontal offset from the middle, dotted with
            // arena.Across, is under 45% of the radius in size.
            foreach (var (x, y, z, _) in blocks)
                if (y > arena.DeckTop && MathF.Abs(Vector3.Dot(
                        new Vector3(x - arena.Middle.X, 0, z - arena.Middle.Z), arena.Across)) < radius * 0.45f)
                    return Say($"    a pillar block at {x},{y},{z} stands in the line of the fight");
            return true;
        }

        internal bool SteelLimitsHoldForTheWholeFight()
        {
            // Null is passed where the wing checks pass wing.
            var b = new WorldBossFight(Sturdy(boss), null, arena, 3);
            var sky = arena.Middle + new Vector3(0, WorldScale.ToVoxels(26), 0);
            // Breaking all four faces is expected to leave exactly half the bar.
            var need = b.MaxHealth * 0.5f;
            int broken = 0;
            // At most 24000 ticks, which is 400 s, and the loop ends as soon as the stage leaves
            // Limits.
            for (int t = 0; t < 24000 && b.Stage == FightStage.Limits; t++)
            {
                // Aims each tick at the first face still whole, and stops once none is left.
                int face = b.WeakPoints.FindIndex(w => !w.Broken);
                if (face < 0) break;
                var aim = b.WeakAt(face);
                // Looks straight from the hover point to the face, with the fourth argument set to
                // true as in the other firing checks.
                var frame = new SkyFrame(sky, Vector3.Zero,
                    Vector3.Normalize(aim - sky), true, aim, sky + new Vector3(0, 0, -3), sky + new Vector3(0, 0, 3), true);
                b.Tick(1 / 60f, frame, IsleFrame.None);
                broken += b.Events.Count(e => e.Kind == FightEventKind.WeakBroken);
                b.ClearEvents();
            }
            // Exactly four breaks, then the Grab stage, then health within 0.5 of half the
            // maximum.
            if (broken != 4) return Say($"    {broken} faces broke");
            if (b.Stage != FightStage.Grab) return Say($"    the fight is at {b.Stage}, not the grab");
            return MathF.Abs(b.Health - need) < 0.5f || Say($"    the bar stands at {b.Health} of {b.MaxHealth}");
        }

        // Shooting the body sparks, but never takes the bar down.
        internal bool TheBodyIsShotTooAndTheDeadSteelStaysDown()
        {
            var b  = new WorldBossFight(Sturdy(boss), null, arena, 4);
            var sky = arena.Middle + new Vector3(0, WorldScale.ToVoxels(4), 0);
            float before = b.Health;
            int sparks = 0;
            const float dt = 1 / 60f;
            for (int t = 0; t < 1200; t++)
            {
                // The torso point is the frame's middle lowered by 40% of UnitsTall, put through
                // Pose into the world. It is recomputed every tick so the aim follows the boss as
                // it moves.
                var torso = b.Pose.World(b.Frame.Middle - new Vector3(0, b.Frame.UnitsTall * 0.4f, 0));
                var frame = new SkyFrame(sky, Vector3.Zero, Vector3.Normalize(torso - sky), true, torso, sky, sky, true);
                b.Tick(dt, frame, IsleFrame.None);
                sparks += b.Events.Count(e => e.Kind == FightEventKind.BodyPing);
                b.ClearEvents();
            }
            if (b.Health < before) return Say($"    the bar fell from {before} to {b.Health}");
            return sparks > 0 || Say("    nothing sparked");
        }

        // Fire held without a pause locks the guns; six seconds without firing unlocks them again.
        internal bool FireHeldTooLongLocksTheGunsAndAGoodSixSecondsGivesThemOver()
        {
            var b = new WorldBossFight(Sturdy(boss), null, arena, 5);
            var sky = arena.Middle + new Vector3(0, WorldScale.ToVoxels(26), 0);
            var front = sky - new Vector3(WorldScale.ToVoxels(50), 0, 0);
            var back  = new SkyFrame(sky, Vector3.Zero, -Vector3.UnitX, true, front, sky, sky, true);

            // A single 0.1 s tick first: no rounds may exist yet while the barrels spin up.
            b.Tick(0.1f, back, IsleFrame.None);
            if (b.Rounds.Count > 0) return Say("    rounds before the barrels spun up");

            // Fire without a pause until the guns lock.
            float locked = -1;
            // Capped at 900 ticks, which is 15 s. The value stored is the seconds of fire before
            // the lock.
            for (int t = 0; t < 900; t++)
            {
                b.Tick(1 / 60f, back, IsleFrame.None);
                b.ClearEvents();
                if (b.Overheated) { locked = t / 60f; break; }
            }
            if (locked < 0) return Say("    fifteen seconds of fire never locked them");
            // Round count at lock time, the baseline for the check after unlocking.
            int rounds = b.Rounds.Count;

            // Locked, they fire nothing.
            b.Tick(0.2f, back, IsleFrame.None);
            // After a 0.2 s locked tick, no round may be younger than 0.15 s.
            if (b.Rounds.Count(r => r.Age < 0.15f) > 0) return Say("    they fired while locked");

            // Six seconds without firing unlocks them.
            const float dt = 1 / 60f;
            // Up to 360 ticks, six seconds, with Firing off, stopping as soon as the lock clears.
            for (int t = 0; t < 6 * 60 && b.Overheated; t++)
                b.Tick(dt, back with { Firing = false }, IsleFrame.None);

            if (b.Overheated) return Say("    six seconds cold and they are still locked");

            // Then the doors shut, and firing brings the barrels round again.
            for (int t = 0; t < 50; t++) b.Tick(dt, back with { Firing = false }, IsleFrame.None);
            if (!b.Doors.Closed) return Say($"    the doors {(int)(b.Doors.Progress * 100)}% open as the Cross lets go");
            for (int t = 0; t < 20; t++) b.Tick(dt, back, IsleFrame.None);

            // Twenty ticks of fire must add more than ten rounds over the count taken at lock
            // time.
            if (b.Rounds.Count <= rounds + 10) return Say("    the barrels came round with the Cross gone");
            return true;
        }

        // Beyond the leash, the fight drags the ship back towards its heart and lets go well inside the leash.
        internal bool AChainCludesHerAndPullsHerCrashwardOffTheHook()
        {
            var b = new WorldBossFight(Sturdy(boss), null, arena, 6);
            // Starts 40 m past the leash on the −X side of the heart.
            var start = b.Heart - Vector3.UnitX * WorldScale.ToVoxels(b.Card.LeashMetres + 40);
            var pos = start;
            bool pulled = false;

            for (int t = 0; t < 1200; t++)
            {
                var frame = new SkyFrame(pos, Vector3.Zero, Vector3.UnitX, false, pos, pos, pos, true);
                b.Tick(1 / 60f, frame, IsleFrame.None);
                b.ClearEvents();
                // A non-null Drag means the fight has hold of the ship. It is applied as a
                // velocity per second over the 1/60 s tick.
                if (b.Drag is { } drag)
                {
                    pulled = true;
                    // Each pull must point towards the heart, so its dot product with the offset
                    // to the heart must be positive.
                    if (Vector3.Dot(drag, b.Heart - pos) <= 0) return Say("    the beam drags it away");
                    pos += drag / 60f;
                }
                else if (pulled) break;
            }
            if (!pulled) return Say("    nothing took hold of it");
            float depth = Vector3.Distance(pos, b.Heart);
            // The ship must be let go within 60% of the leash radius. The message halves the
            // distance, as the other messages do, to print metres.
            return depth < WorldScale.ToVoxels(b.Card.LeashMetres) * 0.6f || Say($"    let go at {depth / 2:F0} m");
        }

        // Four minutes sitting still without firing: the plane is broken and the sky is lost.
        // Restarted, the sky is whole again.
        internal bool SheFliesOffAndTheVigilBeginsAgain()
        {
            // Uses the boss as given, not Sturdy(boss).
            var b = new WorldBossFight(boss, null, arena, 7);
            var sky = arena.Middle + new Vector3(0, WorldScale.ToVoxels(26), 0);
            bool flewPast = false;
            // 14400 ticks at 1/60 s is exactly four minutes, with the fourth argument false, so
            // there is no fire.
            for (int t = 0; t < 14400 && b.Stage == FightStage.Limits; t++)
            {
                var frame = new SkyFrame(sky, Vector3.Zero, Vector3.UnitX, false, sky, sky, sky, true);
                b.Tick(1 / 60f, frame, IsleFrame.None);
                flewPast |= b.Events.Any(e => e.Kind == FightEventKind.PlaneBroken);
                b.ClearEvents();
            }
            // Needs SkyLost, at least one PlaneBroken event and a hull at zero or below, all at
            // once.
            if (b.Stage != FightStage.SkyLost || !flewPast || b.Hull > 0)
                return Say($"    four minutes sat still: {b.Stage}, hull {b.Hull:F0}");

            // After RestartSky the stage must be Limits, the hull full, and every weak point
            // unbroken with health left.
            b.RestartSky();
            if (b.Stage != FightStage.Limits || b.Hull != b.HullMax
                                             || !b.WeakPoints.All(w => !w.Broken && w.Health > 0))
                return Say("    begun again it is not whole");
            return true;
        }

        // With the wing in the fight, flyers come out, and shot at, they burst.
        internal bool TheWingsCommeUpAndAreForcedDownAndHeIsHadOnTheDeck()
        {
            var b = new WorldBossFight(Sturdy(boss), wing, arena, 8);
            var plane = arena.Middle + new Vector3(0, WorldScale.ToVoxels(26), 0);

            int shoves = 0, breaks = 0;
            // Up to 5400 ticks, 90 s, stopping at the first burst.
            for (int t = 0; t < 5400 && breaks == 0; t++)
            {
                // Targets the nearest living flyer and fires only while one exists; otherwise it
                // aims just above the plane without firing.
                var near = b.Flyers.Where(f => !f.Dead).OrderBy(f => Vector3.Distance(f.Position, plane)).FirstOrDefault();
                var aim = near?.Position ?? plane + Vector3.UnitY;
                var sky = new SkyFrame(plane, Vector3.Zero, Vector3.UnitX, near != null, aim, plane, plane, true);
                b.Tick(1 / 60f, sky, IsleFrame.None);
                shoves  += b.Events.Count(e => e.Kind == FightEventKind.FlyerOut);
                breaks  += b.Events.Count(e => e.Kind == FightEventKind.FlyerDie);
                b.ClearEvents();
            }
            if (!(shoves > 0 && breaks > 0)) return Say($"    {shoves} flyers out, {breaks} burst");
            return true;
        }

        internal bool FightsAndClubsAlsoPlaySongsAtTheirOwnGain()
        {
            // The music folder sits two levels above root, under content/music.
            var root = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                this.root, "..", "..", "content", "music"));
            var music = new MusicLibrary(root);

            // An empty card song gives the fight's two default songs, in this order.
            var songs = Game.FightSongs("", root, music);
            if (songs.Count != 2
                || !songs[0].EndsWith("Trumpet Hop V3.mp3", StringComparison.OrdinalIgnoreCase)
                || !songs[1].EndsWith("Tilted Instrumental (V1).mp3", StringComparison.OrdinalIgnoreCase))
                return Say("    the fight's own songs are " + string.Join(", ", songs.Select(Path.GetFileName)));

            // The two songs take turns, starting with the first.
            int last = 0;
            var order = new List<int> { last };
            // Stepping NextInList by 1 from 0 over two songs must go 0, 1, 0, 1.
            for (int d = 0; d < 3; d++)
                order.Add(last = ScoreRules.NextInList(last, songs.Count, 1));
            if (!order.SequenceEqual(new[] { 0, 1, 0, 1 }))
                return Say("    the songs go round " + string.Join(" ", order));

            // A card path names a song inside the story folder.
            var story = Game.FightSongs("story/The Bullet Strikes.mp3", root, music);
            if (story.Count != 1 || !story[0].EndsWith("The Bullet Strikes.mp3", StringComparison.OrdinalIgnoreCase))
                return Say("    a story-folder song on the card is not found");

            // A card song that cannot be found falls back to a single song whose path contains
            // Shadow Protocol.
            var missed = Game.FightSongs("story/No Such Song.mp3", root, music);
            if (missed.Count != 1 || !missed[0].Contains("Shadow Protocol", StringComparison.OrdinalIgnoreCase))
                return Say("    a missing song gives " + string.Join(", ", missed));

            // This compares exact source text, so any change in spacing or argument order of that
            // call fails it.
            var source = ReadSource("Core", "GameWorldBossFight.cs");
            return source.Contains("_music.PlayScores(files, 1.5f, WorldBossSongGain);", StringComparison.Ordinal)
                || Say("    the fight does not play its songs at its own gain");
        }

        // Three flyers ahead of a ship flying straight on: they make head-on runs, overshoot and come round,
        // stay in the sights for a while, and do not just ride along with the ship.
        internal bool AFlyerIsNotSpareOnASlotAndGoesHeadOn()
        {
            var b    = new WorldBossFight(Sturdy(boss), wing, arena, 21);
            // The ship starts 600 m back along Toward and 60 m up, and flies straight at 32 m/s.
            var start= arena.Middle - arena.Toward * WorldScale.ToVoxels(600) + new Vector3(0, WorldScale.ToVoxels(60), 0);
            var side = arena.Across;
            var speed = WorldScale.ToVoxels(32);
            var fliers = new List<WorldBossFight.Flyer>();
            for (int k = 0; k < 3; k++)
                fliers.Add(b.SpawnFlyerForCheck(start + arena.Toward * WorldScale.ToVoxels(150) + side * WorldScale.ToVoxels(20f * (k - 1)), Vector3.Zero));

            float denied = 0; int starts = 0, ends = 0;
            // Holds each flyer's last seen state, so only changes of state are counted.
            var state = fliers.ToDictionary(f => f, f => f.State);
            var nearest = fliers.ToDictionary(f => f, _ => float.MaxValue);
            var farthest = fliers.ToDictionary(f => f, _ => 0f);

            var dt = 1f / 60f;
            // About 1800 ticks over thirty seconds of simulated time.
            for (float t = 0; t < 30; t += dt)
            {
                var pos = start + arena.Toward * speed * t;
                // Velocity by finite difference over 0.01 s. On this straight path it equals
                // Toward times speed.
                var vel = (start + arena.Toward * speed * (t + 0.01f) - pos) / 0.01f;
                var dir = Vector3.Normalize(vel);
                b.Tick(dt, new SkyFrame(pos, vel, dir, false, pos + dir * 100, pos, pos, true), IsleFrame.None);
                b.ClearEvents();
                foreach (var f in fliers)
                {
                    if (f.Dead) continue;
                    // Setting BW_FLYERPROBE prints each change of state, with range in metres and
                    // the angle off the nose.
                    if (f.State != state[f] && Environment.GetEnvironmentVariable("BW_FLYERPROBE") is not null)
                        Console.WriteLine($"    probe: {t:0.00} s flyer {fliers.IndexOf(f)} {state[f]} -> {f.State} at {(f.Position - pos).Length() / 2:0} m, "
                                        + $"{MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(f.Position - pos), dir), -1, 1)) * 180 / MathF.PI:0} deg off the nose");
                    if (f.State != state[f])
                    {
                        // Entering Run counts as a head-on run starting, and entering Break as a
                        // pass that overshot.
                        if (f.State == WorldBossFight.FlyerState.Run) starts++;
                        if (f.State == WorldBossFight.FlyerState.Break) ends++;
                        state[f] = f.State;
                    }
                    var rel = f.Position - pos;
                    var range = rel.Length();
                    nearest[f] = MathF.Min(nearest[f], range);
                    farthest[f] = MathF.Max(farthest[f], range);
                    // A flyer counts as in the sights between 20 and 220 m away and within 4° of
                    // the nose. The time is summed over all three, so two seen together add two
                    // ticks' worth.
                    bool seen = range > WorldScale.ToVoxels(20) && range < WorldScale.ToVoxels(220)
                              && Vector3.Dot(rel / range, dir) > MathF.Cos(4 * MathF.PI / 180);
                    if (seen) denied += dt;
                }
            }

            // For each flyer, the spread between its farthest and nearest range; the smallest
            // spread, halved to metres, shows a flyer riding along.
            var chaser = fliers.Min(f => farthest[f] - nearest[f]) / 2;
            Console.WriteLine($"    (three flyers, thirty seconds: {denied:0.0} s in the sights, {starts} runs, {ends} passes overshot, the least any came and went {chaser:0} m)");

            // At least four runs, one overshoot, 3 s in the sights and a spread over 60 m are all
            // required.
            if (starts < 4) return Say($"    {starts} head-on runs in thirty seconds");
            if (ends < 1) return Say("    no run ever missed and came round again");
            if (denied < 3) return Say($"    {denied:0.0} s in the sights");
            return chaser > 60 || Say($"    a flyer only ever came and went {chaser:0} m - riding along");
        }
    }
}
