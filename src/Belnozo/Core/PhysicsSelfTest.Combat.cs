/*
 * Runs the combat self-checks in a fixed order. Each check is a named lambda handed to Check that
 * returns true on a pass and false on a failure, often printing an indented reason first, and
 * whatever Check returns is summed into a failure count. The checks cover loading and rewriting
 * the combat tuning file, the order and timing of swing chains, where a blade makes contact,
 * facing, knockback and creature reactions, the forge's height, speed and weight rules, the
 * turning weapon preview, trail spans, and character posing and carrying. Every check reads the
 * shared CombatTuning.Current, so a check that needs different values installs them with
 * CombatTuning.Swap and swaps the previous config back in a finally block before the next check
 * runs. Most checks build their own Player, Mob or ForgeDesign rather than reusing one. After its
 * own checks the method adds the failures from RunCombatPaceChecks and prints a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Combat checks: tuning, swing chains, knockback, hit reactions and forged-weapon speeds.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Returns the number of failed checks, counting those from RunCombatPaceChecks; zero means
    /// every check passed. The checks run one after another in the order written, so a check that
    /// changes the tuning must restore it before returning, or every later check would run against
    /// the changed values.
    /// </summary>
    public static int RunCombatChecks()
    {
        // Running total: each Check result is added in turn, and the pace checks' count is added
        // at the end before the total is printed and returned.
        var failures = 0;

        // Round-trips combat.json through a fresh temporary folder. The first load writes the
        // defaults, an edited value is read back, a sparse file is filled out with the missing
        // keys while keeping the value it had, and a damaged file falls back to the defaults
        // without throwing.
        failures += Check("combat tuning loads defaults, writes the file, and round-trips edits", () =>
        {
            // A new Guid in the folder name keeps this run's file apart from any other run or
            // leftover folder in the temp directory.
            var dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_combat_" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            // Swap installs a fresh default CombatConfig and hands back the one in use, so the
            // loads below start from defaults whatever the game had loaded; the finally block
            // swaps the old one back.
            var saved = CombatTuning.Swap(new CombatConfig());
            try
            {
                // Loading from a folder with no combat.json is expected to write one out, as the
                // next lines check, and to leave the defaults in place, such as a
                // MobStandoffFraction of 0.8.
                CombatTuning.Load(dir);
                var path = Path.Combine(dir, "combat.json");
                if (!File.Exists(path)) return false;
                if (Math.Abs(CombatTuning.Current.MobStandoffFraction - 0.8f) > 1e-3f) return false;
                // The edit is a plain text replace, so it depends on the file spelling the key in
                // camelCase with one space after the colon and the default 0.13. If the file were
                // written any other way, the replace would change nothing and the 0.5 check below
                // would fail.
                var text = File.ReadAllText(path).Replace("\"hitFlashSeconds\": 0.13", "\"hitFlashSeconds\": 0.5");
                File.WriteAllText(path, text);
                // Reloading must pick up the edited file rather than keep the config already in
                // memory.
                CombatTuning.Load(dir);
                if (Math.Abs(CombatTuning.Current.HitFlashSeconds - 0.5f) > 1e-3f) return false;

                File.WriteAllText(path, "{ \"hitFlashSeconds\": 0.42 }"); // sparse: the rest come back as defaults
                // This load is expected both to read 0.42 and to write the file back with every
                // key, which the next lines check by reading the file again.
                CombatTuning.Load(dir);
                var reread = File.ReadAllText(path);
                // Each of these four key names has to appear in the rewritten text; an ordinal
                // Contains checks only that the name occurs, not what value follows it.
                foreach (var tier in new[] { "mobHealthTierCurve", "mobDamageTierCurve", "mobXpTierCurve", "armourConstant" })
                    if (!reread.Contains(tier, StringComparison.Ordinal))
                    { Console.WriteLine("    a loaded combat.json still has no line for " + tier); return false; }
                // The rewrite must keep the value the sparse file carried, 0.42, rather than
                // replace it with the default 0.13.
                if (Math.Abs(CombatTuning.Current.HitFlashSeconds - 0.42f) > 1e-3f)
                { Console.WriteLine("    re-serialising the file threw away the value it already carried"); return false; }

                File.WriteAllText(path, "{ not json !!"); // a damaged file must not crash the load
                CombatTuning.Load(dir);
                // After the damaged file the loader is expected to fall back to the default 0.13,
                // not keep the 0.42 from the previous load.
                return Math.Abs(CombatTuning.Current.HitFlashSeconds - 0.13f) < 1e-3f;
            }
            finally
            {
                // Restores the caller's config even when a step above returned early or threw, so
                // later checks see the tuning they started with.
                CombatTuning.Swap(saved);
                // The recursive delete removes combat.json along with the folder.
                Directory.Delete(dir, true);
            }
        });

        // Walks the bare hand through eight blows, two full rounds of its four, so the chain is
        // shown to wrap from the Lunge back to the Cross Cut. It then equips a stock axe and walks
        // that weapon's three blows.
        failures += Check("the swing chain is the weapon's own: the bare hand walks four blows (right-left, left-right, right-left, then the point), a stock axe three (Reap, Reverse Cleave, Millstone) ending on its spin", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var player = new Player { Position = new Vector3(8f, 42f, 8f) };
            // Half a second with no input lets the new player settle before the first attack, as
            // the airborne check further down spells out.
            Simulate(player, world, Vector3.Zero, 0.5f);

            // Each tuple pairs the expected swing style with the name SwingContact.BlowName gives
            // for the player's current set and blow index.
            foreach (var (style, name) in new[] { (SwingStyle.SweepLeft, "Cross Cut"), (SwingStyle.SweepRight, "Back Cut"), (SwingStyle.SweepLeft, "Level Slash"), (SwingStyle.Stab, "Lunge"),
                                                  (SwingStyle.SweepLeft, "Cross Cut"), (SwingStyle.SweepRight, "Back Cut"), (SwingStyle.SweepLeft, "Level Slash"), (SwingStyle.Stab, "Lunge") })
            {
                // Each attack comes after the wait below has outlasted the previous swing, so a
                // refusal here fails the check outright.
                if (!player.TryAttack()) { Console.WriteLine("    empty-handed, the attack was refused"); return false; }
                if (player.SwingStyle != style) { Console.WriteLine($"    empty-handed, got {player.SwingStyle} wanting {style}"); return false; }
                if (SwingContact.BlowName(player.SwingSet, player.SwingBlow) != name)
                { Console.WriteLine("    empty-handed, got the " + SwingContact.BlowName(player.SwingSet, player.SwingBlow) + " wanting the " + name); return false; }
                // The wait is the longer of 0.9 s and the swing's duration plus 0.1 s, so the blow
                // has always finished; for example, a 0.6 s swing waits 0.9 s and a 1.2 s swing
                // waits 1.3 s. The check relies on the chain still continuing after this pause.
                Simulate(player, world, Vector3.Zero, Math.Max(0.9f, player.SwingDuration + 0.1f));
            }

            // And the hand converts to the axe's own chain when it takes one up.
            player.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Axe));
            // Idling past ComboResetSeconds, plus 0.3 s of margin, lets the bare-hand chain lapse,
            // so the axe chain is checked from its first blow, Reap, and not from wherever the
            // hand left off.
            Simulate(player, world, Vector3.Zero, CombatTuning.Current.ComboResetSeconds + 0.3f);
            // Three entries for the axe: its chain ends on the Millstone, the spin named in the
            // check.
            foreach (var (style, name) in new[] { (SwingStyle.SweepLeft, "Reap"), (SwingStyle.SweepRight, "Reverse Cleave"), (SwingStyle.SweepLeft, "Millstone") })
            {
                if (!player.TryAttack()) { Console.WriteLine("    with an axe, the attack was refused"); return false; }
                if (player.SwingStyle != style) { Console.WriteLine($"    with an axe, got {player.SwingStyle} wanting {style}"); return false; }
                if (SwingContact.BlowName(player.SwingSet, player.SwingBlow) != name)
                { Console.WriteLine("    with an axe, got the " + SwingContact.BlowName(player.SwingSet, player.SwingBlow) + " wanting the " + name); return false; }
                Simulate(player, world, Vector3.Zero, player.SwingDuration + 0.1f); // let the swing fully finish before starting the next
            }
            return true;
        });

        // Starts a chain, takes the second blow, then idles long enough that the third attack must
        // come out as the first blow again.
        failures += Check("a long enough pause between swings restarts the combo at the first hit", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var player = new Player { Position = new Vector3(8f, 42f, 8f) };
            Simulate(player, world, Vector3.Zero, 0.5f);

            // The bare hand's first blow is SweepLeft, matching the chain checked above.
            if (!player.TryAttack() || player.SwingStyle != SwingStyle.SweepLeft) return false;
            Simulate(player, world, Vector3.Zero, 0.9f); // let the first swing finish
            // Only the second blow of a still-live chain is SweepRight, so this confirms that the
            // 0.9 s pause stayed inside the combo window.
            if (!player.TryAttack() || player.SwingStyle != SwingStyle.SweepRight) return false;
            // The wait covers the second swing's whole duration plus the reset window plus 0.2 s,
            // so it passes the window whether the window is timed from the swing's start or its
            // end.
            Simulate(player, world, Vector3.Zero, player.SwingDuration + CombatTuning.Current.ComboResetSeconds + 0.2f); // idle past the combo window
            return player.TryAttack() && player.SwingStyle == SwingStyle.SweepLeft; // combo restarted
        });

        // With AttackSpeed 1.1 the first blow runs to MaxSwingDurationSeconds. The check shows the
        // combo window still counts from the end of that long swing, then checks the second blow's
        // own duration.
        failures += Check("a slow weapon's own swing duration does not eat into its combo continue window", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var weapon = Weapon("slow-combo-check", damage: 10f);
            // An AttackSpeed of 1.1 is slow enough that the first blow's duration sits at the cap,
            // as the check after the attack requires.
            weapon.SetStat(StatKind.AttackSpeed, 1.1f);
            var player = new Player { Position = new Vector3(8f, 42f, 8f) };
            player.Equipment.Equip(weapon);
            Simulate(player, world, Vector3.Zero, 0.5f);

            if (!player.TryAttack() || player.SwingStyle != SwingStyle.SweepLeft) return false;
            if (!Near(player.SwingDuration, CombatTuning.Current.MaxSwingDurationSeconds, 0.01f)) return false; // the first blow sits at the duration cap

            // 0.15s short of the combo window after the swing ends.
            Simulate(player, world, Vector3.Zero, player.SwingDuration + CombatTuning.Current.ComboResetSeconds - 0.15f);
            if (!player.TryAttack() || player.SwingStyle != SwingStyle.SweepRight) return false; // the very next blow in a chain, not a restart

            // The second blow is timed by the weapon's own speed and the set's tempo for that blow.
            var c = CombatTuning.Current;
            // SwingSets.Of picks the set the weapon swings with. Tempo scales a blow's time by its
            // index in that set, here 1 for the second blow, since blows count from 0 (the stab at
            // index 3 is the fourth).
            var spec = SwingSets.Of(weapon);
            // The expected time is the weapon's base swing seconds for its AttackSpeed times the
            // second blow's tempo, raised to MinBlowSeconds if it is shorter; the expression
            // applies no upper cap.
            var expected = MathF.Max(c.MinBlowSeconds, Player.SwingSecondsFor(weapon, weapon.Stat(StatKind.AttackSpeed)) * SwingSets.Tempo(spec, 1, c));
            // The tolerance of 1e-3 s means the second blow must follow this formula closely, not
            // just fall near it.
            return Near(player.SwingDuration, expected, 1e-3f);
        });

        // The checks here read FirstContact's result as the point in the opening blow (index 0 of
        // the default set) where the blade first touches a target at the given yaw, growing later
        // in the swing, with a negative value meaning no contact. The lambda gives the target's
        // distance, here a steady 3 inside a reach of 5.
        failures += Check("the opening sweep reaches a target on the right before one on the left", () =>
        {
            // A negative yaw is the character's right.
            var firstRightHit = FirstContact(default(SwingSet), 0, -0.9f, _ => 3f, reach: 5f, halfWidth: 0.1f);
            // The same target mirrored to the left, at yaw +0.9.
            var firstLeftHit = FirstContact(default(SwingSet), 0, 0.9f, _ => 3f, reach: 5f, halfWidth: 0.1f);
            // The right-hand hit must come after the start and strictly before the left-hand one;
            // a left miss, which is negative, fails as well.
            return firstRightHit > 0f && firstLeftHit > firstRightHit;
        });

        failures += Check("a target that steps out of reach before the blade arrives is never touched", () =>
        {
            // The target stands at 3, inside reach 5, for the first quarter of the swing and then
            // at 9, past the reach, so a negative result means the blade had not come round to yaw
            // 1.2 before the target left.
            var missed = FirstContact(default(SwingSet), 0, 1.2f, p => p < 0.25f ? 3f : 9f, reach: 5f, halfWidth: 0.1f);
            // At the same yaw with the target staying at 3 the blade does connect, so the miss
            // above comes from the target leaving, not from the yaw lying outside the sweep.
            var hitWhileInReach = FirstContact(default(SwingSet), 0, 1.2f, _ => 3f, reach: 5f, halfWidth: 0.1f);
            return missed < 0 && hitWhileInReach >= 0;
        });

        failures += Check("a target that steps into the blade's remaining path mid-swing is clipped", () =>
        {
            // The reverse case: the target is out at 9 until 0.3 of the way, then in at 3, so any
            // contact must come from the part of the sweep still to run after it steps in.
            var clipped = FirstContact(default(SwingSet), 0, 1.2f, p => p < 0.3f ? 9f : 3f, reach: 5f, halfWidth: 0.1f);
            return clipped >= 0;
        });

        // The stab, blow index 3 of the one-handed sword set, must use the Depth contact kind,
        // which this check ties to the arm angle A measured against StabContactAngle.
        failures += Check("the stab only connects once the arm is driven out, in a narrow frontal cone", () =>
        {
            var c = CombatTuning.Current;
            var stab = SwingContact.ContactOf(SwingSet.Sword1H, 3, c);
            // Any other contact kind for this blow fails the check at once.
            if (stab.Kind != ContactKind.Depth) return false;
            var wound = BladeAt(SwingSet.Sword1H, 3, 0.1f); // arm still drawn back
            var driven = BladeAt(SwingSet.Sword1H, 3, 0.65f); // the arm driven out
            // Still drawn back at 0.1: short of the contact angle.
            if (wound.A >= c.StabContactAngle) return false;
            // Driven out at 0.65: past it.
            if (driven.A < c.StabContactAngle) return false;
            // All three Touches calls pass the same yaw twice and reuse the 3, 5 and 0.1 from the
            // contact checks above for distance, reach and half-width. Only the arm angle and the
            // sideways offset, 0 or 1.5, change between them.
            return !SwingContact.Touches(in stab, wound.Yw, wound.Yw, wound.A, 3f, 5f, 0f, 0.1f, c)           // a target ahead is NOT yet hit...
                && SwingContact.Touches(in stab, driven.Yw, driven.Yw, driven.A, 3f, 5f, 0f, 0.1f, c)         // ...once the arm is forward, it is...
                && !SwingContact.Touches(in stab, driven.Yw, driven.Yw, driven.A, 3f, 5f, 1.5f, 0.1f, c);     // ...but never far off to the side
        });

        // Runs two seconds of standing still (120 steps of 1/60 s) with the camera asking for yaw
        // 2.0, then requires the facing to be within 0.05 of it.
        failures += Check("the avatar turns to face the camera's yaw even while standing still", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var player = new Player { Position = new Vector3(8f, 42f, 8f) };
            Simulate(player, world, Vector3.Zero, 0.5f);

            var target = 2.0f; // a yaw the avatar starts not already facing
            for (var i = 0; i < 120; i++)
                player.Update(world, 1f / 60f, Vector3.Zero, jump: false, dodge: false, sprintHeld: false, viewYaw: target);

            // IEEERemainder with a divisor of 2π folds the difference into −π..π, so a facing a
            // full turn away from 2.0 still counts as facing it.
            return MathF.Abs(MathF.IEEERemainder(player.Facing - target, 2f * MathF.PI)) < 0.05f;
        });

        // Strafes along +X for two seconds under a camera yaw of π and requires the facing to stay
        // at π.
        failures += Check("movement no longer steers facing while the camera drives it", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var player = new Player { Position = new Vector3(8f, 42f, 8f) };
            Simulate(player, world, Vector3.Zero, 0.5f);

            var lockedYaw = MathF.PI;
            for (var i = 0; i < 120; i++)                  // input strafing sideways (+X) for 2 seconds
                player.Update(world, 1f / 60f, new Vector3(1f, 0f, 0f), jump: false, dodge: false, sprintHeld: false, viewYaw: lockedYaw);

            // Even though the motion drifted the body a long way across the world, the facing stays at
            // what the camera asked for instead of being steered towards +X by the stick.
            return MathF.Abs(MathF.IEEERemainder(player.Facing - lockedYaw, 2f * MathF.PI)) < 0.05f;
        });

        // Fires a knockback whose length is KnockbackBackBlocks and treats the mob's launch
        // velocity as a ballistic throw. The throw must peak KnockbackUpBlocks up and land that
        // many blocks back.
        failures += Check("a struck blow throws the creature one block up and one block back", () =>
        {
            var c = CombatTuning.Current;
            // Each mob gets its own Random seeded with 7, so any random choice it makes plays out
            // the same way on every run.
            var mob = new Mob(MobKind.Slime, new Vector3(8f, 41f, 8f), tier: 1, new Random(7));

            var towardPlusX = new Vector3(c.KnockbackBackBlocks, 0f, 0f);
            mob.ApplyDamage(amount: 5f, knockback: towardPlusX);

            // The formulas below use this as the downward acceleration, converted to voxel units
            // and made positive.
            var g = MathF.Abs(WorldScale.ToVoxels(-30f));
            // The apex of a throw launched upward at vy is vy²/(2g); for instance, vy = 6 and g =
            // 18 give 36/36 = 1 block.
            var apex = mob.Velocity.Y * mob.Velocity.Y / (2f * g);
            // The time to rise and fall back to launch height is 2vy/g; with the same numbers,
            // 12/18 ≈ 0.67 s.
            var flightTime = 2f * mob.Velocity.Y / g;
            // The horizontal distance is the launch's horizontal speed times that flight time;
            // nothing after the launch is modelled in this estimate.
            var p = new Vector3(mob.Velocity.X, 0f, mob.Velocity.Z).Length() * flightTime;
            // Both results must land within 0.05 blocks of the tuned height and of the knockback
            // vector's length.
            return Near(apex, c.KnockbackUpBlocks, 0.05f) && Near(p, towardPlusX.X, 0.05f);
        });

        // Two identical slimes take knockbacks of length 1 and 3. Their vertical launch must
        // match, and their horizontal speed must scale by the same factor of 3.
        failures += Check("a harder blow travels further back without launching any higher", () =>
        {
            var c = CombatTuning.Current;
            var soft = new Mob(MobKind.Slime, new Vector3(8f, 41f, 8f), tier: 1, new Random(7));
            var hard = new Mob(MobKind.Slime, new Vector3(8f, 41f, 8f), tier: 1, new Random(7));
            soft.ApplyDamage(amount: 5f, knockback: new Vector3(1f, 0f, 0f));
            hard.ApplyDamage(amount: 5f, knockback: new Vector3(3f, 0f, 0f));

            if (!Near(soft.Velocity.Y, hard.Velocity.Y, 1e-3f)) return false; // both launch to the same height
            var softSpeed = new Vector3(soft.Velocity.X, 0f, soft.Velocity.Z).Length();
            return Near(new Vector3(hard.Velocity.X, 0f, hard.Velocity.Z).Length() / softSpeed, 3f, 0.05f); // and the throw stretches with the hit
        });

        // A zero knockback vector must produce no launch at all, upward or sideways, even though
        // the blow still lands for 5 damage.
        failures += Check("damage with no knockback leaves the creature on the ground", () =>
        {
            var mob = new Mob(MobKind.Slime, new Vector3(8f, 41f, 8f), tier: 1, new Random(7));
            mob.ApplyDamage(amount: 5f, knockback: Vector3.Zero);
            return Near(mob.Velocity.Y, 0f, 1e-3f) && Near(new Vector3(mob.Velocity.X, 0f, mob.Velocity.Z).Length(), 0f, 1e-3f);
        });

        // A wolf chasing a player six metres off along +X is knocked toward −X. After one more
        // update its X velocity must still point away from the player, which steering toward the
        // player along +X would have undone.
        failures += Check("knockback suspends steering so the impulse actually moves the creature", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var rng = new Random(7);
            var mob = new Mob(MobKind.Wolf, new Vector3(8f, 41f, 8f), tier: 1, rng); // a wolf, so hits trigger hit-react
            var player = new Player { Position = new Vector3(8f + WorldScale.ToVoxels(6f), 41f, 8f) }; // out of attack range: Chase, not Strike
            // One update before the hit puts the wolf into its chase of the player.
            mob.Update(world, dt: 1f / 60f, player, loaded: true);

            // Fifteen metres a second in voxel units, applied toward −X, away from the player.
            var blow = WorldScale.ToVoxels(15f);
            mob.ApplyDamage(amount: 2f, knockback: new Vector3(-blow, 0f, 0f), source: player);
            mob.Update(world, dt: 1f / 60f, player, loaded: true);

            // A running hit-react timer together with a negative X speed shows that the hit was
            // registered and that the impulse outlasted a frame of steering.
            return mob.HitReactTimer > 0f && mob.Velocity.X < 0f;
        });

        // Repeats the knockback check with the wolf forced into Windup and then into Recover, the
        // states around its own attack.
        failures += Check("a creature struck mid-swing is knocked back too: its windup and the pause after a blow steer over the impulse no more than the chase does", () =>
        {
            var saved = CombatTuning.Swap(new CombatConfig { MobFlinchChance = 0f }); // the knock, not a flinch, is what is under test
            try
            {
                var world = new TestTerrain(int.MaxValue, 0);
                // A fresh mob and player for each state, so one state's outcome cannot carry into
                // the other.
                foreach (var state in new[] { MobState.Windup, MobState.Recover })
                {
                    var mob = new Mob(MobKind.Wolf, new Vector3(8f, 41f, 8f), tier: 1, new Random(7));
                    var player = new Player { Position = new Vector3(8f + WorldScale.ToVoxels(6f), 41f, 8f) };
                    // SetStateForChecks forces the state directly instead of playing the mob up to
                    // it.
                    EntityManager.SetStateForChecks(mob, state);

                    var blow = WorldScale.ToVoxels(15f);
                    mob.ApplyDamage(amount: 2f, knockback: new Vector3(-blow, 0f, 0f), source: player);
                    mob.Update(world, dt: 1f / 60f, player, loaded: true);

                    // Either no hit-react or an X speed at or above zero means the state's own
                    // movement took over from the impulse.
                    if (mob.HitReactTimer <= 0f || mob.Velocity.X >= 0f)
                    {
                        Console.WriteLine($"    struck in its {state}, the creature moved {mob.Velocity.X:0.0} voxels a second along X - " +
                                          "the knock sends it back, below nought");
                        return false;
                    }
                }
                return true;
            }
            finally { CombatTuning.Swap(saved); }
        });

        // Puts the player inside the slime's attack reach and waits for the slime to come back to
        // Chase. It then requires the slime not to close in by more than 0.1 m over the next half
        // second.
        failures += Check("a creature holds its distance while its attack recharges", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var rng = new Random(7);
            var mob = new Mob(MobKind.Slime, new Vector3(8f, 41f, 8f), tier: 1, rng);
            // Inside its attack reach but nearer its own standoff ring: the standoff keeps it closing, the
            // cooldown should stop it.
            var distance = MobKind.Slime.AttackRange * 0.6f;
            // The player is never updated in this check, so it stays put and any change in
            // distance is the mob's own movement.
            var player = new Player { Position = new Vector3(8f + distance, 42f, 8f) };

            // Steps until the mob is in Chase, giving up after 2.5 simulated seconds; how many
            // steps run depends on the mob's behaviour.
            for (var t = 0f; t < 2.5f && mob.State != MobState.Chase; t += 1f / 60f)
                mob.Update(world, dt: 1f / 60f, player, loaded: true);
            // Not reaching Chase within that time fails the check.
            if (mob.State != MobState.Chase) return false;

            var before = Vector3.Distance(mob.Position, player.Position);
            // Thirty steps of 1/60 s, half a second.
            for (var i = 0; i < 30; i++) mob.Update(world, dt: 1f / 60f, player, loaded: true);
            var after = Vector3.Distance(mob.Position, player.Position);

            // Without the hold it closes its own standoff gap during this window.
            return after >= before - WorldScale.ToVoxels(0.1f);
        });

        // A wolf with the player placed far off at (200, 42, 200) is hit once. The flash must read
        // at least 0.99 at once and at most 0.001 after HitFlashSeconds plus 0.1 s.
        failures += Check("the hit flash reads full strength on impact and fades to nothing", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var rng = new Random(7);
            var mob = new Mob(MobKind.Wolf, new Vector3(8f, 41f, 8f), tier: 1, rng);
            var far = new Player { Position = new Vector3(200f, 42f, 200f) };

            // The flash must be at full strength straight from ApplyDamage, before any Update has
            // run.
            mob.ApplyDamage(amount: 1f, knockback: Vector3.Zero);
            if (mob.HitFlashStrength < 0.99f) return false;

            var elapsed = CombatTuning.Current.HitFlashSeconds;
            // Steps about 0.1 s past HitFlashSeconds, so the fade has run its full length even
            // with rounding in the summed float time.
            for (var t = 0f; t <= elapsed + 0.1f; t += 1f / 60f)
                mob.Update(world, dt: 1f / 60f, far, loaded: true);
            return mob.HitFlashStrength <= 1e-3f;
        });

        // Checks that the axe's grip column from GripColumn is a handle cell at row 0, and that
        // once a shaft and head are built the shaft stands on the model's pivot column. A sword
        // built on its middle column must land there too.
        failures += Check("a forged axe is built with its handle on the pivot column, where the hand is", () =>
        {
            var design = new ForgeDesign(ForgeWeaponKind.Axe);
            var pivot = ForgeDesign.GripColumn(ForgeWeaponKind.Axe, design.Width);
            if (!design.IsHandleCell(pivot, 0)) { Console.WriteLine($"    column {pivot} is not handle on a {design.Width}-wide axe"); return false; }

            // A shaft and a head, as the player would build it.
            for (var i = 0; i < 8; i++) design.TryPlace(pivot, i, ForgeLayer.Middle, ForgeMaterial.Wood);
            // A single iron block three columns in from the right edge, at row 10, gives the axe a
            // head set off to one side of the shaft.
            design.TryPlace(design.Width - 3, 10, ForgeLayer.Middle, ForgeMaterial.Iron);
            // Row 3 lies inside the eight-row wooden shaft, so the column found there is the
            // shaft's.
            var minCol = ColumnOfRow(design, 3);
            // The shaft, placed on the grip column, must come out on VoxelModel.Pivot's column.
            if (minCol != (int)VoxelModel.Pivot.X)
            { Console.WriteLine($"    the axe's shaft stands at column {minCol}, the pivot is {VoxelModel.Pivot.X}"); return false; }

            var sword = new ForgeDesign(ForgeWeaponKind.Sword);
            // The sword's grip is laid up the middle column, Width / 2 with integer division.
            for (var i = 0; i < 8; i++) sword.TryPlace(sword.Width / 2, i, ForgeLayer.Middle, ForgeMaterial.Wood);
            var swordCol = ColumnOfRow(sword, 3);
            if (swordCol != (int)VoxelModel.Pivot.X)
            { Console.WriteLine($"    the sword's grip stands at column {swordCol}, the pivot is {VoxelModel.Pivot.X}"); return false; }
            return true;
        });

        // Drives a PreviewTurn through auto-spin, a stray press, a grab, a drag, a tilt past its
        // limit, a reset and a plain click, checking Spin and Tilt after each step.
        failures += Check("a turning preview stops for the hand that takes it, turns with the drag, and RESET SPIN sets it going again", () =>
        {
            // The preview auto-spins at 0.9 per second, Reset returns Tilt to −0.35, and Tilt is
            // held to at most 1.35.
            var preview = new PreviewTurn(rate: 0.9f, homeTilt: -0.35f, tiltLimit: 1.35f);
            // The presses used below, (150, 150) inside and (50, 50) outside, stay inside and
            // outside whichever way these four numbers mark out the area.
            preview.SetHole(100f, 100f, 200f, 200f);
            // One second of ticking at rate 0.9 turns the spin from 0 to 0.9.
            preview.Tick(1f);
            if (MathF.Abs(preview.Spin - 0.9f) > 1e-4f)
            { Console.WriteLine($"    a second on its own turned it {preview.Spin:F3}, not 0.9"); return false; }

            // A press outside the hole is somebody else's button and leaves it be.
            if (preview.TryGrab(new Vector2(50f, 50f)))
            { Console.WriteLine("    a press outside the hole took the preview"); return false; }
            // Another second gives 0.9 + 0.9 = 1.8, showing that the stray press left the spin
            // running.
            preview.Tick(1f);
            if (MathF.Abs(preview.Spin - 1.8f) > 1e-4f)
            { Console.WriteLine("    a press outside the hole stopped the turntable"); return false; }

            // A press INSIDE it takes the preview and stops the turntable.
            if (!preview.TryGrab(new Vector2(150f, 150f)))
            { Console.WriteLine("    a press in the hole did not take the preview"); return false; }
            // Once grabbed, a further second leaves Spin at 1.8.
            preview.Tick(1f);
            if (MathF.Abs(preview.Spin - 1.8f) > 1e-4f)
            { Console.WriteLine("    the turntable kept going under the hand"); return false; }

            // A hundred pixels of drag turns it on from 1.8 to 3.0.
            preview.Drag(new Vector2(250f, 150f));
            // A drag of 100 pixels, from x 150 to x 250, is expected to add 1.2 and take the spin
            // from 1.8 to 3.0, which is 0.012 per pixel.
            var dragged = preview.Spin;
            if (MathF.Abs(dragged - 3.0f) > 1e-3f) { Console.WriteLine($"    a hundred pixels of drag turned it to {dragged:F3}"); return false; }
            // Release is expected to return true after a drag, which counts as a turn, and false
            // after a press with no drag, which counts as a click.
            if (!preview.Release())
            { Console.WriteLine("    a release after a drag counted as a click"); return false; }
            // A preview turned by hand stays still: ticking after the drag leaves the spin where
            // the drag put it, and Taken stays set.
            preview.Tick(1f);
            if (MathF.Abs(preview.Spin - dragged) > 1e-4f)
            { Console.WriteLine("    the turntable started again after the drag"); return false; }
            if (!preview.Taken) { Console.WriteLine("    a dragged preview is not marked as taken"); return false; }

            // And a drag is for turning the weapon, not for tipping it off its stand.
            preview.TryGrab(new Vector2(150f, 150f));
            // A drag of 1000 pixels straight down would tip the preview far past its limit, so
            // Tilt must stop at exactly 1.35.
            preview.Drag(new Vector2(150f, 1150f));
            if (MathF.Abs(preview.Tilt - 1.35f) > 1e-4f)
            { Console.WriteLine($"    a long drag down tipped it to {preview.Tilt:F3}, past the limit {1.35f}"); return false; }
            preview.Release();

            // RESET SPIN sets it going again, and a plain click (no drag at all) does not stop it.
            preview.Reset();
            // Reset must bring back all three: zero spin, the −0.35 home tilt and an untaken
            // preview.
            if (preview.Spin != 0f || preview.Tilt != -0.35f || preview.Taken)
            { Console.WriteLine("    RESET SPIN did not bring the preview home"); return false; }
            // The auto-spin runs again after Reset, reaching 0.9 after one second.
            preview.Tick(1f);
            if (MathF.Abs(preview.Spin - 0.9f) > 1e-4f)
            { Console.WriteLine("    the turntable did not run after RESET SPIN"); return false; }

            // A press and a release with no drag between them.
            preview.TryGrab(new Vector2(150f, 150f));
            if (preview.Release()) { Console.WriteLine("    a press with no drag counted as a turn"); return false; }
            // The click left the spin running, so another second brings it to 1.8.
            preview.Tick(1f);
            if (MathF.Abs(preview.Spin - 1.8f) > 1e-4f)
            { Console.WriteLine("    a plain click stopped the turntable"); return false; }
            return true;
        });

        // Takes the drawn rows of the stock dagger and greatsword from WeaponSpan. Each trail from
        // SceneRenderer.TrailSpan must end on its own blade's tip, with the dagger's ending below
        // the greatsword's.
        failures += Check("the swing trail is as long as the blade that is drawn, not the grid", () =>
        {
            // The trail runs to the drawn blade's own tip, so a dagger's is shorter than a greatsword's.
            var (dirkBase, dirkTip) = WeaponSpan(Archetype.Dagger);
            var (greatBase, greatTip) = WeaponSpan(Archetype.Greatsword);
            // A dagger tip at row 26 or higher is rejected, since it would leave too little room
            // to tell the two trails apart.
            if (dirkTip >= 26f)
            { Console.WriteLine($"    the stock dagger reaches row {dirkTip} - too tall a fixture to prove anything"); return false; }

            // The third argument, two rows above the base, uses the same offset for both weapons,
            // so only the tips differ.
            var dirk = SceneRenderer.TrailSpan(dirkBase, dirkTip, dirkBase + 2f);
            var great = SceneRenderer.TrailSpan(greatBase, greatTip, greatBase + 2f);
            if (dirk.high != dirkTip) { Console.WriteLine($"    the dagger's trail ends at row {dirk.high}, its tip is at {dirkTip}"); return false; }
            if (great.high != greatTip) { Console.WriteLine($"    the greatsword's trail ends at row {great.high}, its tip is at {greatTip}"); return false; }
            if (dirk.high >= great.high) { Console.WriteLine("    the dagger's trail is as long as the greatsword's"); return false; }
            // The dagger's trail must start strictly above its base and strictly below its own
            // end, so it is neither the whole blade nor empty.
            if (dirk.low <= dirkBase || dirk.low >= dirk.high)
            { Console.WriteLine($"    the dagger's trail runs {dirk.low}..{dirk.high}"); return false; }

            // A two-row blade still gets a trail of its own.
            var short_ = SceneRenderer.TrailSpan(0f, 2f, 0f);
            // A blade only two rows tall, from base 0 to tip 2, must still give a trail whose
            // upper end lies above its lower one.
            if (short_.high <= short_.low)
            { Console.WriteLine($"    a two-row blade's trail collapsed to {short_.low}..{short_.high}"); return false; }
            // Prints both trail ends for the log; the grid height in the message is a fixed 32.
            Console.WriteLine($"    dagger trail to row {dirk.high}, greatsword to {great.high}, of a {32}-row grid");
            return true;
        });

        // Starts a bare-hand stab and samples the pose at 0.26, 0.55 and 0.7 of the swing. The
        // body must be wound back at the first, the arm out past the contact angle with the trunk
        // leaning in at the second, and the same arm still held at the third.
        failures += Check("the thrust coils, drives out to a fully straight arm, holds it, and turns the body into it", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var player = new Player { Position = new Vector3(8f, 42f, 8f) };
            Simulate(player, world, Vector3.Zero, 0.5f);
            // If SwingWithStyle reports false, the check fails, so the stab must be reachable from
            // a fresh bare-hand chain.
            if (!SwingWithStyle(player, world, SwingStyle.Stab)) return false;
            var c = CombatTuning.Current;
            // The drawn arm's elevation, taken before any sample, is the resting reference for the
            // wind check.
            var rest = DrawnArm(player).Elevation;
            // The same helper state, holding this player and world, is passed by reference to
            // PoseAt and ArmNow for every sample; the fractions are visited in rising order.
            var a = new cpg { player = player, world = world };

            // ~0.26 of the way in is the wind: the trunk wound back, the arm still near where it started.
            var wind = PoseAt(0.26f, ref a);
            // Each sample also requires the swing still to be running, so the pose read belongs to
            // this stab.
            if (!player.IsSwinging) return false;
            // A wound-up waist twists negative, to the right, by more than 0.1.
            if (wind.WaistTwist >= -0.1f) { Console.WriteLine($"    no coil: the waist turned {wind.WaistTwist:F2}, not wound to the right"); return false; }
            if (wind.Shift >= 0f) { Console.WriteLine($"    no coil: the body is drawn {wind.Shift:F2} voxels, not back"); return false; }
            // During the wind the arm may move no more than 0.35 from its rest elevation.
            if (MathF.Abs(ArmNow(ref a).Item1 - rest) > 0.35f)
            { Console.WriteLine($"    the wind takes the arm {ArmNow(ref a).Item1:F2} from {rest:F2}: not a little"); return false; }

            // ~0.55 is the hold: the arm straight out past the contact angle, the trunk leaned forward into it.
            var hold = PoseAt(0.55f, ref a);
            if (!player.IsSwinging) return false;
            var holdArm = ArmNow(ref a).Item1;
            // At the hold the arm angle must reach StabContactAngle, the same angle the stab's
            // contact uses, and must also be at least 1.25.
            if (holdArm < c.StabContactAngle) { Console.WriteLine($"    at the hold the arm was {holdArm:F2}, short of the contact angle {c.StabContactAngle:F2}"); return false; }
            if (holdArm < 1.25f) { Console.WriteLine($"    the arm is not straight out: {holdArm:F2}"); return false; }
            if (hold.WaistBend <= 0.1f) { Console.WriteLine($"    the waist bent {hold.WaistBend:F2}, not forward"); return false; }
            if (hold.Shift <= 0f) { Console.WriteLine($"    the body slid {hold.Shift:F2}, not forward"); return false; }

            // Still held at 0.7.
            var held = PoseAt(0.7f, ref a);
            if (!player.IsSwinging) return false;
            // Between 0.55 and 0.7 of the swing the arm may move by no more than 0.05.
            if (MathF.Abs(ArmNow(ref a).Item1 - holdArm) > 0.05f)
            { Console.WriteLine($"    the arm left full extension early: {ArmNow(ref a).Item1:F2} from {holdArm:F2}"); return false; }
            // The trunk must still be bent forward at 0.7.
            return held.WaistBend > 0.1f;
        });

        // Equips the shipped hand axe, swings to its Overhead blow and follows the arm angle frame
        // by frame over six tenths of the swing. The arm must rise above 1.6, peak inside that
        // window and then drop by more than 0.5.
        failures += Check("the overhead chop, a one-handed axe's finisher, winds up high and travels downward", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var player = new Player { Position = new Vector3(8f, 42f, 8f) };
            // The shipped hand axe, a one-handed axe.
            var rigs = new ItemDatabase(Paths.Items, seedDerived: true); rigs.Load();
            // A Find that returns null, or an axe that does not swing with the one-handed axe set,
            // fails the check with the message below.
            var axe = rigs.Find("flint_hand_axe")?.Clone();
            if (axe == null || SwingSets.Of(axe) != SwingSet.Axe1H) { Console.WriteLine("    the shipped hand axe is not a one-handed axe"); return false; }
            player.Equipment.Equip(axe);
            Simulate(player, world, Vector3.Zero, 0.5f);
            // SwingWithStyle must reach the Overhead blow from here for the check to go on.
            if (!SwingWithStyle(player, world, SwingStyle.Overhead)) return false;

            var arm = new cph { player = player };
            var atFirst = ArmAngle(ref arm);
            var peak = atFirst; var peakAt = 0f;
            // The number of frames in six tenths of the swing at 60 per second, at least one; a
            // 0.75 s swing gives 0.45 × 60, about 27 frames.
            var frames = Math.Max(1, (int)(player.SwingDuration * 0.6f / (1f / 60f))); // six tenths of the swing
            for (var i = 0; i < frames; i++)
            {
                player.Update(world, 1f / 60f, Vector3.Zero, jump: false, dodge: false, sprintHeld: false, viewYaw: null);
                if (!player.IsSwinging) return false;
                var a = ArmAngle(ref arm);
                // Keeps the highest arm angle seen and the swing progress at which it occurred.
                if (a > peak) { peak = a; peakAt = player.SwingProgress; }
            }
            var later = ArmAngle(ref arm);

            // The peak must top 1.6 and sit above the starting angle, so the arm really lifts over
            // the head.
            if (peak <= 1.6f || peak <= atFirst) { Console.WriteLine($"    the chop never winds up over the head: {atFirst:F2} -> peak {peak:F2}"); return false; }
            // A peak recorded at the window's final progress means the arm was still climbing when
            // sampling stopped.
            if (peakAt >= player.SwingProgress) { Console.WriteLine("    the arm is still rising at the end of the chop"); return false; }
            // By the end of the window the arm must have come down more than 0.5 from its peak.
            return later < peak - 0.5f;
        });

        // Blow 3 of the one-handed axe set, its overhead, must use the Strike contact kind. It is
        // tested at the wind's peak, where the arm stands above OverheadContactAngle, and at 0.7
        // of the swing on the way down.
        failures += Check("the overhead chop only connects once the arm has come down, in a narrow frontal cone", () =>
        {
            var c = CombatTuning.Current;
            // At the wind's peak nothing is hit; at 0.7, coming down, a target ahead is hit and one off to the side is not.
            var chop = SwingContact.ContactOf(SwingSet.Axe1H, 3, c);
            if (chop.Kind != ContactKind.Strike) return false;
            // WindFraction gives the point in the blow where the wind-up peaks, and the blade is
            // sampled there as still raised.
            var rising = BladeAt(SwingSet.Axe1H, 3, SwingContact.WindFraction(SwingSet.Axe1H, 3));
            var down = BladeAt(SwingSet.Axe1H, 3, 0.7f);
            // At the peak the arm must stand above OverheadContactAngle; otherwise the first
            // Touches test below would prove nothing.
            if (rising.A <= c.OverheadContactAngle) return false;
            return !SwingContact.Touches(in chop, rising.Yw, rising.Yw, rising.A, 3f, 5f, 0f, 0.1f, c)      // at the peak the arm has not come down: not hit
                && SwingContact.Touches(in chop, down.Yw, down.Yw, down.A, 3f, 5f, 0f, 0.1f, c)             // coming down, ahead: hit
                && !SwingContact.Touches(in chop, down.Yw, down.Yw, down.A, 3f, 5f, 1.5f, 0.1f, c);         // ...but never far off alongside it
        });

        // Poses the rig directly for a sideways step, a forward walk and a backward-facing
        // sidestep. It then drives a real player through the same moves to check its smoothed
        // Sidestep value.
        failures += Check("strafing sidesteps: the legs scissor sideways instead of striding", () =>
        {
            // Only facing and the sideward amount vary; every other field of the CharacterState is
            // held fixed, so the legs differ only by those two.
            static CharacterRig.Pose Pose(float facing, float sideward)
                => CharacterRig.PoseFor(new CharacterState(Vector3.Zero, 0f, 0f, facing, 1f, false, 0f, SwingStyle.Stab, 0f, false, null, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f, default, sideward, 0f, SheathSlot.None, Stowed: false, 0f, 1f, false, 0f, Repose.Standing, 0f, default, false, default, DualBlades: false, 1f, false), false);

            const float east = MathF.PI / 2f;
            const float west = 4.712389f;

            // Facing east and stepping fully sideways.
            var strafing = Pose(facing: east, sideward: 1f);
            var forward = Pose(facing: east, sideward: 0f);
            // Facing west with the sideward sign flipped.
            var backing = Pose(facing: west, sideward: -1f);

            // Stepping sideways, the forward stride angle must be zero while the left leg tilts
            // out by more than 0.1.
            if (MathF.Abs(strafing.LegLeft) > 1e-3f)
            { Console.WriteLine($"    a sideways walk still strode {strafing.LegLeft:F2}"); return false; }
            if (strafing.LegSideLeft <= 0.1f)
            { Console.WriteLine($"    stepping right, the left leg tilted {strafing.LegSideLeft:F2}"); return false; }
            // Going the other way, the right leg tilts the opposite way, below −0.1.
            if (backing.LegSideRight >= -0.1f)
            { Console.WriteLine($"    stepping left, the right leg tilted {backing.LegSideRight:F2}"); return false; }
            // Walking straight ahead gives no sideways tilt at all and a stride of at least 0.5.
            if (MathF.Abs(forward.LegSideLeft) > 1e-6f || MathF.Abs(forward.LegSideRight) > 1e-6f)
            { Console.WriteLine("    a forward walk tilted a leg sideways"); return false; }
            if (MathF.Abs(forward.LegLeft) < 0.5f)
            { Console.WriteLine($"    the forward walk lost its stride: {forward.LegLeft:F2}"); return false; }

            // And through the player's own smoothing, which is what drives it in game.
            var world = new TestTerrain(int.MaxValue, 0);
            var player = new Player { Position = new Vector3(8f, 42f, 8f) };
            Simulate(player, world, Vector3.Zero, 0.5f);
            // Ninety steps, a second and a half, give the smoothing time to settle near the new
            // direction.
            for (var i = 0; i < 90; i++) player.Update(world, 1f / 60f, new Vector3(0f, 0f, 1f), jump: false, dodge: false, sprintHeld: false, viewYaw: 0f); // facing north, step east
            // A full sideways step must read 0.9 or more.
            if (player.Sidestep < 0.9f) { Console.WriteLine($"    stepping right read as {player.Sidestep:F2}"); return false; }
            for (var i = 0; i < 90; i++) player.Update(world, 1f / 60f, new Vector3(1f, 0f, 0f), jump: false, dodge: false, sprintHeld: false, viewYaw: 0f); // now walking straight forward
            // Walking forward again must bring Sidestep back to within 0.1 of zero.
            if (MathF.Abs(player.Sidestep) > 0.1f) { Console.WriteLine($"    walking forward read as {player.Sidestep:F2} sideways"); return false; }
            for (var i = 0; i < 90; i++) player.Update(world, 1f / 60f, new Vector3(0f, 0f, -1f), jump: false, dodge: false, sprintHeld: false, viewYaw: 0f); // now stepping west
            // The step to the other side must read −0.9 or below.
            if (player.Sidestep > -0.9f) { Console.WriteLine($"    stepping left read as {player.Sidestep:F2}"); return false; }
            return true;
        });

        // Checks where the hand holds an axe, how the carry nudge and the hand seat move it, and
        // how the carry blends in and out over a swing.
        failures += Check("an axe is carried by its haft, the handle starting from the fist and the head clear of it", () =>
        {
            // An axe's grip sits on the haft, short of the head.
            var g = CharacterRig.GripOffset(CharacterRig.HeldStyle.AxeRest, 32f, itemScale: 1f);
            // GripOffset for the axe rest style, on a 32-unit item at scale 1, must be 0 or more
            // so the grip stays on the haft.
            if (g < 0f) { Console.WriteLine($"    the grip is off the end of the haft: {g:F1} units"); return false; }
            // An offset of 15 or more would put the fist in the head; the message names WallRise
            // as where the head starts.
            if (g >= 15f) { Console.WriteLine($"    the fist is in the axe's head: grip {g:F1}, head from {WallRise}"); return false; }
            // Every other style keeps the grip-scoot margin.
            if (MathF.Abs(CharacterRig.GripOffset(CharacterRig.HeldStyle.Standard, 32f, itemScale: 1f) - WorldScale.ToVoxels(CombatTuning.Current.GripScootMetres)) >= 1e-4f) return false;
            // The axe's carry move is level; a sword has none.
            var nudge = CharacterRig.CarryNudge(CharacterRig.HeldStyle.AxeRest);
            // The axe's nudge may only push along +X or not at all; any Y or Z component, or a
            // negative X, fails.
            if (nudge.X < 0f || nudge.Y != 0f || nudge.Z != 0f) { Console.WriteLine($"    the axe's carry move is {nudge}, not a level move"); return false; }
            // The standard style must get no nudge at all.
            if (CharacterRig.CarryNudge(CharacterRig.HeldStyle.Standard) != Vector3.Zero) { Console.WriteLine("    a sword got the axe's forward carry"); return false; }

            // The seat moves the hand the asked depth toward the shoulder, never past it.
            var hand = new Vector3(1f, -1f, 0.2f);
            // The hand sits √2 ≈ 1.414 away from this end point.
            var end = new Vector3(0f, 0f, 0.2f);
            // A seat of 0.2 must move the hand exactly 0.2 along the line toward the end point,
            // bringing it closer.
            var seated = CharacterRig.SeatInHand(hand, end, 0.2f);
            var moved = Vector3.Distance(seated, hand);
            if (MathF.Abs(moved - 0.2f) > 1e-4f) { Console.WriteLine($"    the seat moved the hand {moved:F3}, not the 0.2 asked"); return false; }
            if (Vector3.Distance(seated, end) >= Vector3.Distance(hand, end)) { Console.WriteLine("    the seat moved the weapon away from the shoulder, not toward it"); return false; }
            // A depth of zero must return the hand unchanged, compared exactly.
            if (CharacterRig.SeatInHand(hand, end, 0f) != hand) { Console.WriteLine("    a zero seat moved the hand"); return false; }
            // A depth of 9, more than the 1.414 to the end point, must stop on the end point
            // rather than pass it.
            if (Vector3.Distance(CharacterRig.SeatInHand(hand, end, 9f), end) > 1e-4f) { Console.WriteLine("    a seat deeper than the arm went past the shoulder"); return false; }
            // GripDepthMetres must be positive, or the seat would not move the hand at all.
            if (CombatTuning.Current.GripDepthMetres <= 0f) { Console.WriteLine("    the grip depth is zero: the handle end shows under the fist"); return false; }

            // The carry weight: whole at rest, nothing mid-swing, easing back to whole at the swing's ends.
            if (CharacterRig.CarryWeight(swinging: false, swingProgress: 0f) != 1f) { Console.WriteLine("    the carry is not whole at rest"); return false; }
            if (CharacterRig.CarryWeight(swinging: true, swingProgress: 0.5f) != 0f) { Console.WriteLine($"    mid-swing the carry still applies at {CharacterRig.CarryWeight(swinging: true, swingProgress: 0.5f):F2}"); return false; }
            var early = CharacterRig.CarryWeight(swinging: true, swingProgress: 0.1f);
            // A value of exactly 0 or 1 at 0.1 would mean the weight switches abruptly instead of
            // easing.
            if (early <= 0f || early >= 1f) { Console.WriteLine($"    the carry jumps rather than eases: {early:F2} a tenth in"); return false; }
            if (MathF.Abs(CharacterRig.CarryWeight(swinging: true, swingProgress: 0f) - 1f) > 1e-5f ||
                MathF.Abs(CharacterRig.CarryWeight(swinging: true, swingProgress: 1f) - 1f) > 1e-5f)
            { Console.WriteLine("    the carry does not meet the rest pose at the swing's ends"); return false; }

            return true;
        });

        // Reads each sweep's yaw after its draw at the configured SweepYawArc. It then halves the
        // arc in a copied config and checks that the first cut's yaw halves with it.
        failures += Check("the two cuts wind on opposite sides, at the configured arc", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var player = new Player { Position = new Vector3(8f, 42f, 8f) };
            Simulate(player, world, Vector3.Zero, 0.5f);

            // Helper state holding this player and world, passed by reference to each PostDrawAt
            // call.
            var cuts = new cpi { player = player, world = world };
            var arc = CombatTuning.Current.SweepYawArc;
            // The first bare-hand blow is SweepLeft, and the 0.9 s wait after it keeps the chain
            // going into SweepRight.
            var left = PostDrawAt(SwingStyle.SweepLeft, ref cuts);
            Simulate(player, world, Vector3.Zero, 0.9f);
            var right = PostDrawAt(SwingStyle.SweepRight, ref cuts);
            // The left cut winds to a negative yaw, the character's right, and the right cut to a
            // positive yaw. Both magnitudes must lie within 10% of the arc, for example 0.9 to 1.1
            // for an arc of 1.0.
            if (left >= 0f || right <= 0f
                || MathF.Abs(left) <= arc * 0.9f || MathF.Abs(right) <= arc * 0.9f
                || MathF.Abs(left) >= arc * 1.1f || MathF.Abs(right) >= arc * 1.1f)
            { Console.WriteLine($"    the cuts wind at {left:F2} and {right:F2} of an arc of {arc:F2}"); return false; }

            // A JSON round trip gives a separate CombatConfig, so narrowing its arc leaves the
            // config returned by Swap untouched. Editing Current in place would leave the halved
            // arc behind after the restore.
            var narrower = JsonSerializer.Deserialize<CombatConfig>(JsonSerializer.Serialize(CombatTuning.Current))!;
            narrower.SweepYawArc = arc * 0.5f;
            var saved = CombatTuning.Swap(narrower);
            try
            {
                // ResetChain puts the chain back to its first blow, so the next draw is the
                // SweepLeft cut again.
                player.ResetChain();
                Simulate(player, world, Vector3.Zero, 0.9f);
                var again = PostDrawAt(SwingStyle.SweepLeft, ref cuts);
                // Half the arc must give half the first cut's wind yaw, within 0.02; for example,
                // −1.0 becomes −0.5.
                if (MathF.Abs(again - left * 0.5f) > 0.02f)
                { Console.WriteLine($"    halving the arc moved the first cut's wind from {left:F2} to {again:F2}, not {left * 0.5f:F2}"); return false; }
            }
            finally { CombatTuning.Swap(saved); }
            return true;
        });

        // With AttackSpeed 1.2 the first swing must take 1/1.2 ≈ 0.833 times SwingSpeedScale
        // seconds, capped at MaxSwingDurationSeconds; for example, a scale of 0.6 gives 0.5 s.
        failures += Check("swing duration comes straight from AttackSpeed, scaled by SwingSpeedScale", () =>
        {
            var weapon = Weapon("speed-basic", damage: 10f);
            weapon.SetStat(StatKind.AttackSpeed, 1.2f);
            // No world or Update is needed here, because TryAttack sets SwingDuration as soon as
            // the swing starts.
            var player = new Player();
            player.Equipment.Equip(weapon);
            player.TryAttack();

            var raised = MathF.Min(CombatTuning.Current.MaxSwingDurationSeconds,
                                   1f / 1.2f * CombatTuning.Current.SwingSpeedScale);
            return Near(player.SwingDuration, raised, 1e-3f);
        });

        // Two weapons with AttackSpeed 1.2 and weights of 1 and 40 must start swings of the same
        // duration.
        failures += Check("weight no longer touches swing duration at all -- attack speed is the whole story", () =>
        {
            // A light and a heavy weapon at the same attack speed swing equally fast.
            var light = Weapon("weight-light-now-inert", damage: 10f);
            light.SetStat(StatKind.AttackSpeed, 1.2f);
            light.SetStat(StatKind.Weight, 1f);
            var lightPlayer = new Player();
            lightPlayer.Equipment.Equip(light);
            lightPlayer.TryAttack();

            var heavy = Weapon("weight-heavy-now-inert", damage: 10f);
            heavy.SetStat(StatKind.AttackSpeed, 1.2f);
            heavy.SetStat(StatKind.Weight, 40f);
            var heavyPlayer = new Player();
            heavyPlayer.Equipment.Equip(heavy);
            heavyPlayer.TryAttack();

            return Near(lightPlayer.SwingDuration, heavyPlayer.SwingDuration, 1e-4f);
        });

        // At AttackSpeed 0.2 the uncapped duration would be 5 times SwingSpeedScale seconds, and
        // the swing must still come out at or under the cap.
        failures += Check("an absurdly slow AttackSpeed is still capped at MaxSwingDurationSeconds", () =>
        {
            var weapon = Weapon("speed-absurd", damage: 10f);
            weapon.SetStat(StatKind.AttackSpeed, 0.2f);
            var player = new Player();
            player.Equipment.Equip(weapon);
            player.TryAttack();

            return player.SwingDuration <= CombatTuning.Current.MaxSwingDurationSeconds + 1e-4f;
        });

        // Attacks once and checks that a second attack is refused while the first swing runs. It
        // then steps one frame past the swing's duration and checks that the next attack starts.
        failures += Check("you cannot start a new swing mid-swing, but can the instant it ends", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var player = new Player { Position = new Vector3(8f, 42f, 8f) };
            var weapon = Weapon("no-cooldown-gate", damage: 10f);
            weapon.SetStat(StatKind.AttackSpeed, 1.2f);
            player.Equipment.Equip(weapon);

            if (!player.TryAttack()) return false;                  // first swing always starts
            if (player.TryAttack()) return false;                  // mid-swing: refused

            // Steps in frames of 1/60 s until SwingDuration plus one frame has passed, so the
            // swing has ended by the last step.
            for (var t = 0f; t < player.SwingDuration + 1f / 60f; t += 1f / 60f)
                player.Update(world, dt: 1f / 60f, wish: Vector3.Zero, jump: false, dodge: false, sprintHeld: false);
            return !player.IsSwinging && player.TryAttack();       // swing over: next start lands
        });

        // Settles the player on the ground, jumps for one frame, and checks that an attack starts
        // while the player is off the ground.
        failures += Check("attacking works exactly the same while airborne as on the ground", () =>
        {
            var world = new TestTerrain(int.MaxValue, 0);
            var weapon = Weapon("airborne-swing", damage: 10f);
            weapon.SetStat(StatKind.AttackSpeed, 1.2f);
            var player = new Player { Position = new Vector3(8f, 42f, 8f) };
            player.Equipment.Equip(weapon);

            Simulate(player, world, Vector3.Zero, 0.5f); // settle on the ground first
            if (!player.OnGround) return false;
            player.Update(world, dt: 1f / 60f, wish: Vector3.Zero, jump: true, dodge: false, sprintHeld: false);
            if (player.OnGround) return false; // genuinely airborne now

            return player.TryAttack() && player.IsSwinging;
        });

        // With nothing placed, the fraction is max(2, HandleRows − 2) rows over Height, for
        // example 4 rows for six handle rows. With a column placed on rows 4 to 13, it is the top
        // row plus one, 14 rows, over Height.
        failures += Check("ComputeHeightFraction reads how far up the grid the tallest filled cell reaches", () =>
        {
            // Nothing filled: two rows under the handle's, but never under two.
            var empty = new ForgeDesign(ForgeWeaponKind.Sword);
            // For three handle rows or fewer, HandleRows − 2 falls below 2, and the floor stays at
            // 2.
            var floor = Math.Max(2, empty.HandleRows - 2);
            if (!Near(empty.ComputeHeightFraction(), floor / (float)empty.Height, 1e-3f)) return false;

            // A run up the central column reads as that tip's share of the grid.
            var filled = new ForgeDesign(ForgeWeaponKind.Sword);
            var col = filled.Width / 2;
            for (var row = 4; row <= 13; row++)
                filled.TryPlace(col, row, ForgeLayer.Middle, ForgeMaterial.Wood);
            // Rows count from 0, so a top cell on row 13 reads as 14 rows of the grid.
            return Near(filled.ComputeHeightFraction(), 14f / filled.Height, 1e-3f);
        });

        // Builds a wooden sword at one height fraction inside each of the four bands. Each sword's
        // baked AttackSpeed must equal the bare sword archetype's speed times that band's
        // multiplier.
        failures += Check("a swing falls into one of four height bands, and every band beats the bare archetype", () =>
        {
            var c = CombatTuning.Current;
            // The stock sword's AttackSpeed is the base that every band multiplies.
            var baseSpeed = ItemDefinition.NewWeapon(Archetype.Sword).Stat(StatKind.AttackSpeed);

            // One fraction inside each band.
            float[] fractions = { 0.20f, 0.45f, 0.70f, 0.95f };
            var speeds = new List<float>();
            for (var i = 0; i < fractions.Length; i++)
            {
                // WoodenSword builds a design of about the given height; the message below prints
                // the fraction the design actually reads.
                var design = WoodenSword(fractions[i]);
                var spec = design.ToItemDefinition().Stat(StatKind.AttackSpeed);

                // The bands are built from the numbers above, so this is the mapping itself, not a calibrated value.
                var expected = baseSpeed * c.SwingBandSpeeds[i];
                if (i == 0) expected *= c.SmallSwingBoost; // the first band also takes the small-weapon boost
                // The speed must match within 0.01, so the band choice must come out exactly as
                // computed.
                if (!Near(spec, expected, 0.01f))
                { Console.WriteLine($"    a design {design.ComputeHeightFraction():P0} tall swung at {spec:0.##}, not the band's {expected:0.##}"); return false; }
                speeds.Add(spec);
            }

            // Each band buys speed the one above it didn't -- strictly, for all four.
            for (var i = 1; i < speeds.Count; i++)
                if (speeds[i] >= speeds[i - 1]) return false;
            // and the slowest band still beats the undressed archetype.
            if (speeds[^1] <= baseSpeed)
            { Console.WriteLine($"    the slowest band swings at {speeds[^1]:0.##}, under the archetype's {baseSpeed:0.##}"); return false; }
            return true;
        });

        // Compares small forged sword, axe and spear speeds with their archetypes. The sword and
        // axe must come out at band 0's multiplier times SmallSwingBoost, and the spear at band
        // 0's multiplier alone.
        failures += Check("the smallest swords and axes swing half again as fast; a spear of that height keeps the band's pace", () =>
        {
            var c = CombatTuning.Current;
            // A boost of 1 or less would make the sword and axe results indistinguishable from the
            // spear's.
            if (c.SmallSwingBoost <= 1f)
            { Console.WriteLine($"    the boost is {c.SmallSwingBoost}, which boosts nothing"); return false; }

            // Helper state holding the tuning, passed by reference to each SpeedRatio call.
            var small = new cpj { tuning = c };
            var shortSword = SpeedRatio(ForgeWeaponKind.Sword, Archetype.Sword, ref small);
            var shortAxe = SpeedRatio(ForgeWeaponKind.Axe, Archetype.Axe, ref small);
            var shortSpear = SpeedRatio(ForgeWeaponKind.Spear, Archetype.Spear, ref small);
            // A NaN ratio from any of the three fails the check.
            if (float.IsNaN(shortSword) || float.IsNaN(shortAxe) || float.IsNaN(shortSpear)) return false;

            // For example, a band multiplier of 1.2 with a boost of 1.5 expects 1.8 for the sword
            // and axe and 1.2 for the spear.
            var band0 = c.SwingBandSpeeds[0];
            if (!Near(shortSword, band0 * c.SmallSwingBoost, 0.01f)) { Console.WriteLine($"    a small sword swings at {shortSword:0.##}x, not {band0 * c.SmallSwingBoost:0.##}x"); return false; }
            if (!Near(shortAxe, band0 * c.SmallSwingBoost, 0.01f))   { Console.WriteLine($"    a small axe swings at {shortAxe:0.##}x, not {band0 * c.SmallSwingBoost:0.##}x"); return false; }
            if (!Near(shortSpear, band0, 0.01f))                     { Console.WriteLine($"    a small spear swings at {shortSpear:0.##}x, not the band's {band0:0.##}x"); return false; }
            Console.WriteLine($"    small sword {shortSword:0.##}x, axe {shortAxe:0.##}x, spear {shortSpear:0.##}x of their archetypes");
            return true;
        });

        // A sword column running from row 4 up to WallRise must read taller than
        // SizeSpeedReferenceFraction. It must then swing strictly slower than a single block at
        // row 4.
        failures += Check("a medium design no longer plateaus at the full small-tier speed", () =>
        {
            var c = CombatTuning.Current;

            // Taller than the size-speed reference height.
            var medium = new ForgeDesign(ForgeWeaponKind.Sword);
            var col = medium.Width / 2;
            for (var row = 4; row <= WallRise; row++)
                medium.TryPlace(col, row, ForgeLayer.Middle, ForgeMaterial.Wood);
            if (medium.ComputeHeightFraction() <= c.SizeSpeedReferenceFraction) return false; // the design must read taller than the reference for this to test anything

            // The one-block design at row 4 is the short design it is compared against.
            var floor = new ForgeDesign(ForgeWeaponKind.Sword);
            var floorCol = floor.Width / 2;
            floor.TryPlace(floorCol, 4, ForgeLayer.Middle, ForgeMaterial.Wood);

            // Slower here means strictly slower, so equal speeds, a plateau, fail the check.
            return medium.ToItemDefinition().Stat(StatKind.AttackSpeed)
                 < floor.ToItemDefinition().Stat(StatKind.AttackSpeed);
        });

        // Builds a wooden column and a steel one over the same rows, thickened with front and back
        // layers and neighbouring columns. Their weights must differ while their height fraction
        // and AttackSpeed match.
        failures += Check("weight no longer factors into the forge's baked AttackSpeed at all", () =>
        {
            // The size curve is the only thing AttackSpeed reads, so two designs at the same height swing
            // equally fast however different their weight is.
            var light = new ForgeDesign(ForgeWeaponKind.Sword);
            // Both designs use this column, taken from the light design's width.
            var col = light.Width / 2;
            for (var row = 4; row <= WallRise; row++)
                light.TryPlace(col, row, ForgeLayer.Middle, ForgeMaterial.Wood);

            var heavy = new ForgeDesign(ForgeWeaponKind.Sword);
            for (var row = 4; row <= WallRise; row++)
                heavy.TryPlace(col, row, ForgeLayer.Middle, ForgeMaterial.Steel);
            for (var row = 4; row <= WallRise; row++) heavy.TryPlace(col, row, ForgeLayer.Front, ForgeMaterial.Steel);
            for (var row = 4; row <= WallRise; row++) heavy.TryPlace(col, row, ForgeLayer.Back, ForgeMaterial.Steel);
            // Side columns at col − 1 and col + 1 add weight without raising the top row.
            foreach (var side in new[] { -1, 1 })
                for (var row = 4; row <= WallRise; row++)
                    heavy.TryPlace(col + side, row, ForgeLayer.Middle, ForgeMaterial.Steel);

            var lightItem = light.ToItemDefinition();
            var heavyItem = heavy.ToItemDefinition();

            if (Near(lightItem.Stat(StatKind.Weight), heavyItem.Stat(StatKind.Weight), 1e-2f)) return false; // still genuinely different designs, so the next line is a real check
            return Near(light.ComputeHeightFraction(), heavy.ComputeHeightFraction(), 1e-3f)
                && Near(lightItem.Stat(StatKind.AttackSpeed), heavyItem.Stat(StatKind.AttackSpeed), 1e-3f);
        });

        // Bakes a steel sword, overwrites its AttackSpeed with 3.0 after baking, and checks that
        // the swing is timed by the overwritten value.
        failures += Check("the Portal can override a forged weapon's baked AttackSpeed and it sticks", () =>
        {
            // Overriding the baked stat after the fact is what the swing is timed by.
            var design = new ForgeDesign(ForgeWeaponKind.Sword);
            var col = design.Width / 2;
            // FlaxBlockSize is used here only as the top row of the column.
            for (var row = 4; row <= FlaxBlockSize; row++)
                design.TryPlace(col, row, ForgeLayer.Middle, ForgeMaterial.Steel);

            var item = design.ToItemDefinition();
            item.SetStat(StatKind.AttackSpeed, 3.0f); // deliberately far from whatever the forge would bake in

            var player = new Player();
            player.Equipment.Equip(item);
            player.TryAttack();

            // A third of the speed scale, capped as always.
            var expected = MathF.Min(CombatTuning.Current.MaxSwingDurationSeconds,
                                      1f / 3f * CombatTuning.Current.SwingSpeedScale);
            // The expected duration is a third of SwingSpeedScale, for example 0.2 s for a scale
            // of 0.6, capped as usual.
            return Near(player.SwingDuration, expected, 1e-3f);
        });

        // Single blocks of wood and of steel must weigh the same, and a design built from five
        // steel placements must weigh more.
        failures += Check("a forged weapon's weight comes from its block count, not its material", () =>
        {
            // One block of wood in the central column vs the same single block of steel: both weigh exactly
            // one block.
            var oneWood = new ForgeDesign(ForgeWeaponKind.Sword);
            var col = oneWood.Width / 2;
            oneWood.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Wood);

            var oneSteel = new ForgeDesign(ForgeWeaponKind.Sword);
            oneSteel.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Steel);

            // And a bigger design: more blocks means more weight.
            var bigger = new ForgeDesign(ForgeWeaponKind.Sword);
            bigger.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Steel);
            bigger.TryPlace(col, 5, ForgeLayer.Middle, ForgeMaterial.Steel);
            bigger.TryPlace(col, 6, ForgeLayer.Middle, ForgeMaterial.Steel);
            bigger.TryPlace(col, 6, ForgeLayer.Front, ForgeMaterial.Steel);
            bigger.TryPlace(col, 6, ForgeLayer.Back, ForgeMaterial.Steel);

            var wood = oneWood.ComputeWeight();
            var bigSteel = bigger.ComputeWeight();
            var steel = oneSteel.ComputeWeight();
            // The wood block's weight must also equal BlockCount times ForgeWeightPerBlock; for
            // example, one block at 0.5 per block weighs 0.5.
            return bigSteel > wood && Near(wood, steel, 1e-3f)
                && Near(oneWood.ComputeWeight(), oneWood.BlockCount() * CombatTuning.Current.ForgeWeightPerBlock, 1e-3f);
        });

        // Adds the failures reported by RunCombatPaceChecks into the same total.
        failures += RunCombatPaceChecks();

        // One summary line for the whole run, pace checks included.
        Console.WriteLine(failures == 0 ? "All combat checks passed." : $"{failures} combat check(s) FAILED.");
        // Zero means every check, here and in the pace checks, passed.
        return failures;
    }
}
