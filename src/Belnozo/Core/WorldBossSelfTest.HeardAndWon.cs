/*
 * Self-checks on the nested Attempt class, each returning true on a pass or handing a message to
 * Say otherwise. Most build or advance a WorldBossFight from the shared boss and arena (directly
 * or through AtTheGrab, AtTheIsle and Sturdy), then drive it with Tick at 1/60 s, feeding SkyFrame
 * and IsleFrame inputs that stand in for the gunship and the player. After every tick they call
 * ClearEvents, so each Events scan sees only that tick's events. One check reads the fight's
 * source text and a WAV file written into the scratch folder instead of running the fight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.WorldBoss;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class WorldBossSelfTest
{
    private sealed partial class Attempt
    {
        internal bool HeardWhatItDoes()
        {
            // Checks the fight's sound wiring in three ways: text in the fight's source, the list
            // of sounds SoundSmith writes, and the samples of the looping hum.
            string text = ReadSource("Core", "GameWorldBossFight.cs");
            int start = text.IndexOf("private void HearAndSee(", StringComparison.Ordinal);
            // The body ends at the first line holding only a closing brace at four-space indent,
            // so the slice depends on that exact formatting of HearAndSee.
            int end = start < 0 ? -1 : text.IndexOf("\n    }\n", start, StringComparison.Ordinal);
            if (start < 0 || end < 0) return Say("    no HearAndSee");
            string hearing = text[start..end];

            // Splitting on a call text yields one more piece than there are calls. For example,
            // one PlayAt and no PlayVariedAt gives (2 - 1) + (1 - 1) = 1.
            int placedSounds = hearing.Split("Sfx.PlayAt(").Length - 1 + hearing.Split("Sfx.PlayVariedAt(").Length - 1;
            // Exactly one placed call must exist, and it must be the gatling one that picks left
            // or right by e.Index.
            if (placedSounds != 1
                || !hearing.Contains("Sfx.PlayAt(e.Index == 1 ? \"gatling_right\" : \"gatling_left\"", StringComparison.Ordinal))
                return Say($"    {placedSounds} placed sounds in HearAndSee - only the gatlings' should be");

            // These cues are searched in the whole file, not just inside HearAndSee.
            foreach (string cue in new[] { "\"boss_spit\"", "\"hound_land\"", "\"ring_roll\"", "\"stone_whistle\"", "\"ground_rumble\"" })
                if (!text.Contains(cue, StringComparison.Ordinal)) return Say("    the fight never plays " + cue);
            if (!text.Contains("Sfx.Loop(\"world_boss_beam_\" + index++, \"beam_hum\", ear,", StringComparison.Ordinal))
                return Say("    no hum under its beams");

            // scratch must already be set, because the null-forgiving operator only silences the
            // warning.
            string dir = Path.Combine(scratch!, "sfx");
            List<string> wrote = SoundSmith.WriteVehicleSounds(dir);
            foreach (string name in new[] { "boss_spit", "hound_land", "beam_hum", "ring_roll", "stone_whistle", "ground_rumble" })
                if (!wrote.Contains(name)) return Say("    SoundSmith writes no " + name);

            // The hum has to end where it starts or every restart clicks.
            byte[] bytes = File.ReadAllBytes(Path.Combine(dir, "beam_hum.wav"));
            // The first "data" bytes mark the sample chunk; adding 8 skips the chunk id and its
            // four-byte length to reach the first sample.
            int dataAt = bytes.AsSpan().IndexOf("data"u8) + 8;
            // Samples are read as 16-bit values, and any odd trailing byte is dropped by the
            // integer division.
            short[] sound = new short[(bytes.Length - dataAt) / 2];
            Buffer.BlockCopy(bytes, dataAt, sound, 0, sound.Length * 2);
            int worstStep = 0;
            for (int i = 1; i < sound.Length; i++) worstStep = Math.Max(worstStep, Math.Abs(sound[i] - sound[i - 1]));
            int seamStep = Math.Abs(sound[0] - sound[^1]);
            // The loop passes if the jump from last sample back to first is no bigger than the
            // largest step inside the clip. For example, an inside worst of 300 and a seam of 120
            // passes.
            return seamStep <= worstStep || Say($"    the hum jumps {seamStep} at its seam, {worstStep} at most inside it");
        }

        internal bool TheGrabAndTheDriveLand()
        {
            // Starts at the grab and runs for up to 12 s of ticks, stopping early once the stage
            // leaves Grab.
            WorldBossFight? fight = AtTheGrab(boss, arena);
            if (fight == null) return Say("    the air never ended");

            bool latched = false, crashed = false;
            for (int step = 0; step < 12 * 60 && fight.Stage == FightStage.Grab; step++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, IsleFrame.None);
                // The latch and the crash only need to happen on some tick, so both flags are ORed
                // across ticks.
                latched |= fight.Events.Any(e => e.Kind == FightEventKind.GrabLatch);
                crashed |= fight.Events.Any(e => e.Kind == FightEventKind.Crash);
                fight.ClearEvents();
            }
            if (!latched || !crashed) return Say($"    latched {latched}, crashed {crashed}");
            // The grab must end within 1.0 world unit of arena.CrashPoint.
            if (Vector3.Distance(fight.GrabPlane, arena.CrashPoint) > 1.0f) return Say("    it came down somewhere else");
            if (fight.Stage != FightStage.Isle) return Say($"    after the grab it is at {fight.Stage}");
            // The island stage must open at half of MaxHealth within 0.5. With MaxHealth 1000, the
            // health must lie strictly between 499.5 and 500.5.
            return MathF.Abs(fight.Health - fight.MaxHealth * 0.5f) < 0.5f || Say($"    the island begins at {fight.Health}");
        }

        internal bool TheBloodlettersAreFelt()
        {
            WorldBossFight? fight = AtTheIsle(boss, null, arena);
            if (fight == null) return Say("    never reached the island");

            // The player is held at the deck's middle for up to 40 s, waiting for the first tick
            // that registers a hit.
            IsleFrame frame = new(arena.Middle, true, true, 0);
            for (int step = 0; step < 40 * 60; step++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, frame);
                bool hit = fight.PlayerHit > 0;
                fight.ClearEvents();
                if (hit)
                {
                    // Only the first hit is judged: it must take exactly Card.HitShare, within
                    // 0.0001, and throw the player with a squared length over 1.
                    if (MathF.Abs(fight.PlayerHit - fight.Card.HitShare) > 0.0001f)
                        return Say($"    a blow took {fight.PlayerHit}");
                    return fight.PlayerThrow.LengthSquared() > 1 || Say("    the blow threw nobody");
                }
            }
            return Say("    forty seconds stood still and nothing hit");
        }

        internal bool BacksAwayFromTheGunship()
        {
            // Runs two chases against fresh copies of the sturdy boss, then an idle check. The
            // printed figures are halved to show them in the metres the messages use.
            var print = Sturdy(boss);
            float limit = WorldBossFight.BackSpeed;
            var flatOut = Chase(38f, 25f);
            var slow = Chase(22f, 25f);
            Console.WriteLine($"    (flat out: {flatOut.Start / 2f:0} m to {flatOut.Nearest / 2f:0} m at the nearest, backing at up to {flatOut.Fastest / 2f:0} m/s; at 22 m/s: {slow.EarlyNearest / 2f:0} m at the nearest in its first eight seconds, {slow.Nearest / 2f:0} m by the end)");
            if (flatOut.Fault != null) return Say("    flat out: " + flatOut.Fault);
            if (slow.Fault != null) return Say("    at 22 m/s: " + slow.Fault);

            // This fight is never ticked; it exists only so Scaled can size the thresholds below.
            WorldBossFight sizing = new(print, null, arena, 1);
            // The flat-out chase must drive the boss to at least 90% of BackSpeed.
            if (flatOut.Fastest < limit * 0.9f)
                return Say($"    chased flat out it backed at {flatOut.Fastest / 2f:0} m/s at the most - not its {limit / 2f:0}");
            // Backing away must still let a flat-out ship close within 1.5 times the scaled 40.
            if (flatOut.Nearest > sizing.Scaled(40f) * 1.5f)
                return Say($"    flat out the gunship never came within {flatOut.Nearest / 2f:0} m");
            // At 22 m/s the ship must not get inside the scaled 100 during the first 8 s.
            if (slow.EarlyNearest < sizing.Scaled(100f))
                return Say($"    at 22 m/s the gunship came within {slow.EarlyNearest / 2f:0} m while it still had sky to back into");

            WorldBossFight idle = new(print, null, arena, 12);
            // The idle ship sits 460 m from Heart against arena.Toward and stays still for 360
            // ticks (6 s).
            Vector3 far = idle.Heart - arena.Toward * WorldScale.ToVoxels(460f);
            for (int step = 0; step < 360; step++)
            {
                idle.Tick(1f / 60f, new SkyFrame(far, Vector3.Zero, arena.Toward, false, far, far, far, true), IsleFrame.None);
                idle.ClearEvents();
            }
            // Writing the test as not-less-than also fails when the speed is NaN.
            if (!(idle.SkyVelocity.Length() < WorldScale.ToVoxels(2f)))
                return Say($"    a gunship 460 m off and it moves at {idle.SkyVelocity.Length() / 2f:0} m/s");
            return true;

            (float Start, float Nearest, float EarlyNearest, float Fastest, string? Fault) Chase(float metresPerSecond, float seconds)
            {
                // Each chase uses a new fight with seed 11. The ship starts the scaled 150 back
                // along arena.Toward, level with Heart, and flies straight at it.
                WorldBossFight fight = new(print, null, arena, 11);
                Vector3 ship = fight.Heart - arena.Toward * fight.Scaled(150f);
                ship.Y = fight.Heart.Y;
                float start = Vector3.Distance(ship, fight.Heart);
                float nearest = start;
                float earlyNearest = start;
                float fastest = 0f;
                for (int step = 0; step < (int)(60f * seconds); step++)
                {
                    Vector3 toBoss = fight.Heart - ship;
                    float gap = toBoss.Length();
                    // The fallback heading avoids dividing by zero when the ship sits on Heart.
                    Vector3 heading = gap > 0.001f ? toBoss / gap : arena.Toward;
                    Vector3 velocity = heading * WorldScale.ToVoxels(metresPerSecond);
                    // The ship stops closing at 1.1 times the scaled 40 and hovers there, while
                    // the boss keeps ticking.
                    if (gap > fight.Scaled(40f) * 1.1f) ship += velocity / 60f;

                    Vector3 was = fight.Heart;
                    fight.Tick(1f / 60f, new SkyFrame(ship, velocity, heading, false, ship, ship, ship, true), IsleFrame.None);
                    fight.ClearEvents();

                    // One tick's displacement times 60 gives the boss's speed per second, with
                    // height ignored so climbing does not count.
                    Vector3 moved = (fight.Heart - was) * 60f;
                    moved.Y = 0f;
                    fastest = MathF.Max(fastest, moved.Length());
                    // Allows 5% over BackSpeed before calling it too fast.
                    if (moved.Length() > limit * 1.05f)
                        return (start, nearest, earlyNearest, fastest, $"it moved at {moved.Length() / 2f:0} m/s - more than its {limit / 2f:0}");

                    Vector3 away = fight.Heart - ship;
                    away.Y = 0f;
                    // Direction is judged only above half of the limit, so near-still drift is
                    // ignored. A dot product below -0.3 means the boss heads more than about 107
                    // degrees off the line away from the ship.
                    if (moved.Length() > limit * 0.5f && Vector3.Dot(Vector3.Normalize(moved), Vector3.Normalize(away)) < -0.3f)
                        return (start, nearest, earlyNearest, fastest, $"at {step / 60f:0.0} s it moved toward the gunship");

                    Vector3 offMiddle = fight.Heart - arena.Middle;
                    offMiddle.Y = 0f;
                    // Measured along arena.Toward, the boss must stay beyond the deck radius plus
                    // the scaled 20.
                    if (Vector3.Dot(offMiddle, arena.Toward) < arena.Radius + fight.Scaled(20f))
                        return (start, nearest, earlyNearest, fastest, $"at {step / 60f:0.0} s it is over the deck or on the island's side");

                    float gapNow = Vector3.Distance(ship, fight.Heart);
                    nearest = MathF.Min(nearest, gapNow);
                    // The first 480 ticks are the first 8 s, which feed earlyNearest.
                    if (step < 480) earlyNearest = MathF.Min(earlyNearest, gapNow);
                }
                return (start, nearest, earlyNearest, fastest, null);
            }
        }

        internal bool TheHowlPushesTheGunshipAway()
        {
            // For the first 10 s the ship is held 200 m away, where neither a Howl event nor any
            // Shove may appear.
            WorldBossFight fight = new(Sturdy(boss), null, arena, 7);
            float reach = fight.Scaled(40f);
            for (int step = 0; step < 600; step++)
            {
                fight.Tick(1f / 60f, ShipAt(200f), IsleFrame.None);
                if (fight.Events.Any(e => e.Kind == FightEventKind.Howl) || fight.Shove != Vector3.Zero)
                    return Say("    it howled at a gunship two hundred metres off");
                fight.ClearEvents();
            }

            // The ship is then held for 6 s at a distance derived from reach, which ShipAt
            // converts with ToVoxels.
            float inside = reach * 0.5f / 2f;
            int howls = 0;
            float strongest = 0f, pushed = 0f, quiet = 0f;
            for (int step = 0; step < 360; step++)
            {
                SkyFrame sky = ShipAt(inside);
                fight.Tick(1f / 60f, sky, IsleFrame.None);
                howls += fight.Events.Count(e => e.Kind == FightEventKind.Howl);
                fight.ClearEvents();
                // Each tick counts as quiet when Shove is zero and as pushed otherwise, so the two
                // times add up to 6 s.
                if (fight.Shove == Vector3.Zero)
                {
                    quiet += 1f / 60f;
                }
                else
                {
                    Vector3 away = sky.Plane - fight.Heart;
                    away.Y = 0f;
                    // Each push must point within a dot of 0.9 of the flat line from boss to ship,
                    // and it must lift the ship upward.
                    if (Vector3.Dot(Vector3.Normalize(fight.Shove), Vector3.Normalize(away)) < 0.9f)
                        return Say("    the howl did not push the gunship away from it");
                    if (fight.Shove.Y <= 0f) return Say("    the howl pushed the gunship down");
                    strongest = MathF.Max(strongest, fight.Shove.Length());
                    pushed += 1f / 60f;
                }
            }
            // Exactly two howls are expected across the 6 s.
            if (howls != 2)
                return Say($"    {howls} howls in six seconds held well inside its reach (one, a rest of 4 s, another)");
            // The strongest Shove must reach 95% of the scaled 75.
            if (strongest < fight.Scaled(75f) * 0.95f)
                return Say($"    its strongest push was {strongest / 2f:0} m/s");
            // Pushing must total 2.4 s within 0.1, with more than 2 s of quiet.
            return MathF.Abs(pushed - 2.4f) < 0.1f && quiet > 2f || Say($"    pushed for {pushed:0.00} s, quiet for {quiet:0.00} s");

            SkyFrame ShipAt(float metres)
            {
                // The frame is rebuilt from the current Heart on every call, so the ship keeps its
                // distance as the boss moves.
                Vector3 ship = fight.Heart - arena.Toward * WorldScale.ToVoxels(metres);
                return new SkyFrame(ship, Vector3.Zero, arena.Toward, false, ship, ship, ship, true);
            }
        }

        internal bool TheStairIsClimbable()
        {
            WorldBossFight? fight = AtTheIsle(boss, null, arena);
            if (fight == null) return Say("    never reached the island");

            IsleFrame above = new(arena.Middle + new Vector3(0f, WorldScale.ToVoxels(4f), 0f), false, true, 0);
            bool orbEarly = false;
            // Ticks for up to 20 s until the stair is up. Any tick with a non-default Orb before
            // then marks the orb as early.
            for (int step = 0; step < 1200 && !fight.PillarsStanding; step++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, above);
                fight.ClearEvents();
                if (fight.Orb != default && !fight.PillarsStanding) orbEarly = true;
            }
            if (!fight.PillarsStanding)
                return Say($"    twenty seconds in and the stair is not up ({fight.Pillars.Count} pillars)");
            if (orbEarly) return Say("    the orb was up before the whole stair");

            List<WorldBossFight.Pillar> pillars = fight.Pillars;
            if (pillars.Count != fight.Card.Pillars)
                return Say($"    {pillars.Count} pillars, the card says {fight.Card.Pillars}");

            // This is the peak-height form v squared over twice g, using 9.2 and 30 converted to
            // voxels, and it matches the message about how high a jump tops out.
            float jump = WorldScale.ToVoxels(9.2f) * WorldScale.ToVoxels(9.2f) / (2f * WorldScale.ToVoxels(30f));
            string? fault = StairFault(pillars);
            if (fault != null) return Say("    " + fault);

            // After 30 more ticks the orb must be Waiting over the highest pillar.
            int top = pillars.Max(p => p.Height);
            for (int step = 0; step < 30; step++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, above);
                fight.ClearEvents();
            }
            if (fight.Orb != WorldBossFight.OrbState.Waiting) return Say("    no orb over the stair once it was up");

            float over = fight.OrbAt.Y - (arena.Floor + top);
            // The orb must float above the top by more than zero and less than 2.5 m converted,
            // and sit within 1 horizontally of the last pillar's top.
            if (over <= 0f || over >= WorldScale.ToVoxels(2.5f) || WorldBossMath.Flat(fight.OrbAt, pillars[^1].Top(arena.Floor)) >= 1f)
                return Say($"    the orb hangs {over / 2f:0.0} m over the top, {WorldBossMath.Flat(fight.OrbAt, pillars[^1].Top(arena.Floor)) / 2f:0.0} m off its middle");

            // LayPillarsForCheck re-rolls the layout 200 times, and every roll must pass the same
            // stair rules.
            for (int roll = 0; roll < 200; roll++)
            {
                fight.LayPillarsForCheck();
                string? rolled = StairFault(fight.Pillars);
                if (rolled != null) return Say($"    roll {roll}: {rolled}");
            }
            return true;

            string? StairFault(List<WorldBossFight.Pillar> stair)
            {
                for (int i = 0; i < stair.Count; i++)
                {
                    WorldBossFight.Pillar pillar = stair[i];
                    // Each pillar must rise exactly 2 blocks over the one before, with the first
                    // measured from 0, so heights run 2, 4, 6 and so on.
                    int rise = pillar.Height - (i == 0 ? 0 : stair[i - 1].Height);
                    if (rise != 2) return $"pillar {i} rises {rise} blocks over the last";
                    // With the rise fixed at 2, this only fails if jump falls below 2.4.
                    if (rise >= jump - 0.4f) return $"a step of {rise} is too high for a jump that tops out at {jump:0.0}";
                    // A pillar's centre is its corner plus half its Size, and it must lie within
                    // 70% of the deck radius from the middle.
                    if (WorldBossMath.Flat(new Vector3(pillar.X + pillar.Size * 0.5f, 0f, pillar.Z + pillar.Size * 0.5f), arena.Middle) > arena.Radius * 0.7f)
                        return $"pillar {i} stands off the deck's middle";
                    for (int j = 0; j < i; j++)
                        if (!WorldBossFight.Apart(stair[j], pillar, j == i - 1 ? 1 : 2))
                            return $"pillars {j} and {i} have no air between them";
                    if (i >= 2)
                    {
                        Vector2 before = Vector2.Normalize(PillarMiddle(stair[i - 1]) - PillarMiddle(stair[i - 2]));
                        Vector2 after = Vector2.Normalize(PillarMiddle(pillar) - PillarMiddle(stair[i - 1]));
                        // Consecutive legs must turn by more than 0.4 rad (about 23 degrees), so
                        // no three pillars run straight on.
                        if (Vector2.Dot(before, after) > MathF.Cos(0.4f))
                            return $"pillars {i - 2}, {i - 1} and {i} run on in a line";
                    }
                }
                // The last pillar must match the greatest height and be Size 4.
                if (stair[^1].Height != stair.Max(p => p.Height) || stair[^1].Size != 4)
                    return "the last pillar is not the highest, wider one";
                return null;
            }
        }

        internal bool TheOrbOpensTheStun()
        {
            WorldBossFight? fight = AtTheIsle(boss, null, arena);
            if (fight == null) return Say("    never reached the island");

            IsleFrame above = new(arena.Middle + new Vector3(0f, WorldScale.ToVoxels(4f), 0f), false, true, 0);
            // Standing, the boss takes no damage, so DamageBoss must return 0.
            if (fight.DamageBoss(100f) != 0f) return Say("    it was hurt standing up");

            for (int step = 0; step < 1200 && fight.Orb != WorldBossFight.OrbState.Waiting; step++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, above);
                fight.ClearEvents();
            }
            if (fight.Orb != WorldBossFight.OrbState.Waiting) return Say("    no orb in twenty seconds");
            // A strike from PlayerStart must fail, while one from 0.8 m beside the orb must land.
            if (fight.StrikeOrb(arena.PlayerStart + new Vector3(0f, WorldScale.ToVoxels(1f), 0f)))
                return Say("    the orb was struck from the far side of the deck");
            if (!fight.StrikeOrb(fight.OrbAt + new Vector3(WorldScale.ToVoxels(0.8f), 0f, 0f)))
                return Say("    the orb could not be struck from beside it");

            // The stair size is kept so the next stair can be checked for one extra pillar.
            int firstStair = fight.Pillars.Count;
            bool burst = false, sank = false;
            for (int step = 0; step < 600 && !fight.StunOpen; step++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, above);
                // Any hit on the player between the strike and the stun opening fails the check.
                if (fight.PlayerHit > 0f) return Say("    the floating captain was hit");
                burst |= fight.Events.Any(e => e.Kind == FightEventKind.OrbBurst);
                sank |= fight.Events.Any(e => e.Kind == FightEventKind.PillarsSink);
                fight.ClearEvents();
            }
            if (!burst) return Say("    the orb never burst");
            if (!fight.StunOpen) return Say("    the orb burst and it never fell");
            if (!sank) return Say("    the stair did not sink when it fell");

            // After 3 s more, every pillar must be gone, the crown must lie at CrownFallen and
            // StrikePoint must be on the deck.
            for (int step = 0; step < 180; step++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, above);
                fight.ClearEvents();
            }
            if (fight.Pillars.Count != 0)
                return Say($"    {fight.Pillars.Count} pillars still stand while it lies stunned");
            if (Vector3.Distance(fight.Pose.World(fight.CrownLocal), fight.CrownFallen) > WorldScale.ToVoxels(1f))
                return Say("    its crown is not down on the far rim");
            if (WorldBossMath.Flat(fight.StrikePoint, arena.Middle) > arena.Radius)
                return Say("    where it is struck is off the deck");

            float before = fight.Health;
            // While stunned, DamageBoss must return the full 50 and lower Health by exactly that
            // amount.
            if (fight.DamageBoss(50f) != 50f || fight.Health != before - 50f)
                return Say("    a blow on it stunned took nothing");

            // Ticks until Move reaches its default, giving up after StunSeconds plus 3 s.
            for (int step = 0; step < 60f * (fight.Card.StunSeconds + 3f) && fight.Move != default; step++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, above);
                fight.ClearEvents();
            }
            // Once risen, the stun must be closed, Wave must be 1 and damage must again be
            // refused.
            if (fight.StunOpen || fight.Wave != 1)
                return Say($"    after the stun: open {fight.StunOpen}, wave {fight.Wave}");
            if (fight.DamageBoss(50f) != 0f) return Say("    risen, it can still be hurt");

            for (int step = 0; step < 1200 && !fight.PillarsStanding; step++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, above);
                fight.ClearEvents();
            }
            // The second stair must have exactly one pillar more than the first.
            return fight.PillarsStanding && fight.Pillars.Count == firstStair + 1
                   || Say($"    after it rose: {fight.Pillars.Count} pillars standing {fight.PillarsStanding}, the first stair had {firstStair}");
        }

        internal bool TheFightCanBeWon()
        {
            WorldBossFight? fight = AtTheIsle(boss, null, arena);
            if (fight == null) return Say("    never reached the island");

            IsleFrame above = new(arena.Middle + new Vector3(0f, WorldScale.ToVoxels(4f), 0f), false, true, 0);
            // Simulates up to 36000 ticks (ten minutes). It strikes the orb whenever it waits and
            // deals 40 damage on every tick the stun is open.
            for (int step = 0; step < 36000 && fight.Stage == FightStage.Isle; step++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, above);
                fight.ClearEvents();
                if (fight.Orb == WorldBossFight.OrbState.Waiting) fight.StrikeOrb(fight.OrbAt);
                if (fight.StunOpen) fight.DamageBoss(40f);
            }
            if (fight.Stage != FightStage.Victory)
                return Say($"    ten minutes on and it is at {fight.Stage}, {fight.Health:F0}");

            bool shattered = false;
            // Victory must then produce a Shatter event within 240 ticks (4 s) and leave Shattered
            // set.
            for (int step = 0; step < 240; step++)
            {
                fight.Tick(1f / 60f, SkyFrame.None, above);
                shattered |= fight.Events.Any(e => e.Kind == FightEventKind.Shatter);
                fight.ClearEvents();
            }
            return shattered && fight.Shattered || Say("    it never burst");
        }
    }
}
