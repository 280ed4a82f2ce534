/*
 * Checks the air smash's landing for each weapon listed in FourWeapons: which creatures round the
 * strike point it hits or spares, how much damage it deals against the clamped damage dial, and
 * which way and how hard it shoves foes, then that a smash landing in water fizzles. A3Impact
 * swaps the shared Sfx.Override and Sfx.LeadOverride for a Recorder and puts them back in its
 * finally block. It reads the static EntityManager counters before and after each smash and
 * compares them. Plot renders particle positions as a grid of characters.
 */
using System.Numerics;
using System.Text;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class AirSmashSelfTest
{
    /// <summary>
    /// Returns true only when every check passes; each failed check returns through Say with a
    /// message, and the messages marked "FLOOR:" are about the test's own setup rather than the
    /// smash rules being checked.
    /// </summary>
    static bool A3Impact()
    {
        CombatConfig app = CombatTuning.Current;
        float ring = app.AirSmashRadiusMetres;
        Recorder sink = new();
        // The previous sound overrides are kept so the finally block can restore them however the
        // method exits.
        ISoundSink prev = Sfx.Override;
        float? prevLead = Sfx.LeadOverride;

        try
        {
            (string Name, SwingSet Swings)[] fourWeapons =
            [
                FourWeapons[0], FourWeapons[1], FourWeapons[2], FourWeapons[3], FourWeapons[4],
            ];
            foreach ((string name, SwingSet swings) in fourWeapons)
            {
                bool two = SwingSets.BothHands(swings);
                // Two-handed swing sets widen the ring by the splash scale; for example, a 2 m
                // ring with a scale of 1.5 becomes 3 m.
                float radius = ring * (two ? app.AirSmashTwoHandSplashScale : 1f);
                ItemDefinition tool = Weapon(name);

                // -- one radius round the strike point: foes just inside are struck, those just
                // outside, allies, spared creatures and guards are not --
                {
                    using Yard yard = new(tool, null, 5f);
                    Vector3 strike = StrikeOf(yard, swings, tool);
                    // The strike point must be more than 0.5 m ahead of the feet along X, or the
                    // ring checks below could not tell the strike point from the feet.
                    if (!(strike.X > yard.Player.Position.X + WorldScale.ToVoxels(0.5f)))
                    {
                        return Say($"FLOOR: {name}: the strike point is not ahead of the feet");
                    }
                    // Each Compass direction gets one foe 0.1 m inside and one 0.1 m outside the
                    // radius, measured round the strike point, so both edges are tested in all
                    // four directions.
                    Mob[] inside = Compass.Select(c => AddAround(yard, radius - 0.1f, c.Item1, c.Item2, strike)).ToArray();
                    Mob[] outside = Compass.Select(c => AddAround(yard, radius + 0.1f, c.Item1, c.Item2, strike)).ToArray();
                    // The offset subtracts the player's height above 64, so the ally stands at Y =
                    // 64 whatever Y the player has; 1.2 m out along X and Z.
                    Mob ally = new(MobKind.Skeleton, yard.Player.Position
                        + new Vector3(WorldScale.ToVoxels(1.2f), 0, WorldScale.ToVoxels(1.2f))
                        - new Vector3(0, yard.Player.Position.Y - 64f, 0),
                        1, new Random(5), (400f, 1f, 1f)) { Ally = true };
                    yard.Entities.AddMobForChecks(ally);

                    Mob spared = AddAround(yard, 0.8f, 1f, 1f);
                    spared.Spared = true;
                    Mob guard = AddAround(yard, 0.8f, -1f, 1f);
                    guard.Defends = true;
                    // The control foe is expected to be struck, which proves the smash landed on
                    // something before the spared cases are judged.
                    Mob control = AddAround(yard, 1f, 1f, -1f);

                    ulong before = WorldHash(yard.MobWorld);
                    int slams = EntityManager.SlamCount, airs = EntityManager.AirSmashCount;
                    int cracks = yard.Entities.Marks.Count;
                    // The order of the snapshot fixes the indices used below: 0–3 are inside, 4–7
                    // are outside, then 8 is the ally, 9 the spared creature, 10 the guard and 11
                    // the control.
                    float[] hp = inside.Concat(outside).Concat(new[] { ally, spared, guard, control })
                        .Select(m => m.Health).ToArray();

                    // The recorder goes in only after setup and is cleared, so only sounds from
                    // this smash are counted.
                    Sfx.Override = sink;
                    sink.Played.Clear();
                    SmashAndLand(yard, 120);
                    // More than one impact would make every count below ambiguous, so exactly one
                    // landing is required.
                    if (yard.Impacts != 1)
                    {
                        return Say($"FLOOR: {name}: the smash landed {yard.Impacts} impacts");
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        if (inside[i].Health >= hp[i])
                        {
                            return Say($"{name}: a foe 0.1 m inside the {radius:0.0} m radius round the strike point ({Compass[i]}) was not struck");
                        }
                        if (outside[i].Health < hp[4 + i])
                        {
                            return Say($"{name}: a foe 0.1 m outside the {radius:0.0} m radius round the strike point ({Compass[i]}) was struck");
                        }
                    }
                    if (ally.Health < hp[8])
                    {
                        return Say($"{name}: an ally was struck");
                    }
                    if (spared.Health < hp[9])
                    {
                        return Say($"{name}: a creature spared by the story was struck");
                    }
                    if (guard.Health < hp[10])
                    {
                        return Say($"{name}: a story's guard (Defends) was struck");
                    }
                    if (control.Health >= hp[11])
                    {
                        return Say($"FLOOR: {name}: the control foe at 1 m was not struck");
                    }
                    // the numbers and the sounds: five foes struck, the world, the slam count and
                    // the ground left as they were, no boom and a single hit_hard
                    int numbers = yard.Entities.Texts.Count(t => float.TryParse(t.Text.TrimEnd('!'), out _));
                    int flesh = sink.Played.Count(s => s == "hit_flesh");
                    if (numbers != 5 || flesh != 5)
                    {
                        return Say($"{name}: the blow put {numbers} damage numbers up and played hit_flesh {flesh} times - five foes were struck (an ally, a spared creature or a guard was dealt to)");
                    }
                    if (WorldHash(yard.MobWorld) != before)
                    {
                        return Say($"{name}: the world's blocks changed - the smash writes no crater, no ring of blocks");
                    }
                    if (EntityManager.SlamCount != slams)
                    {
                        return Say($"{name}: the smash counted as a slam");
                    }
                    if (EntityManager.AirSmashCount != airs + 1)
                    {
                        return Say($"{name}: the air smash count went {airs} -> {EntityManager.AirSmashCount}, one was owed");
                    }
                    if (yard.Entities.Marks.Count != cracks)
                    {
                        return Say($"{name}: the smash drew cracks on the ground");
                    }
                    if (sink.Played.Contains("slam_boom"))
                    {
                        return Say($"{name}: the smash played the slam's boom");
                    }
                    if (sink.Played.Count(s => s == "hit_hard") != 1)
                    {
                        return Say($"{name}: the smash played hit_hard {sink.Played.Count(s => s == "hit_hard")} times, once");
                    }
                }

                // -- the damage: the weapon's per-hit damage times the blows the dial buys, clamped --
                {
                    // the weapon's own swing and per-hit damage, read straight off the player
                    using Yard yard = new(tool, null, null);
                    yard.Press();
                    float swingSeconds = yard.Player.SwingDuration;
                    float perHit = yard.Player.Equipment.StatsFor(tool)[StatKind.Damage]
                        + yard.Player.AttributeDamagePerHit(tool);

                    // The dial is scaled for two hands and then divided by the weapon's swing time
                    // to give blows. For example, a 0.6 s dial with a 0.4 s swing gives 1.5 blows,
                    // clamped to the scale bounds.
                    float dialled = app.AirSmashDamageSeconds * (two ? app.AirSmashTwoHandScale : 1f);
                    (string why, float dial, float blows)[] cases =
                    [
                        ("the shipped dial", app.AirSmashDamageSeconds,
                            Math.Clamp(dialled / swingSeconds, app.AirSmashDamageScaleMin, app.AirSmashDamageScaleMax)),
                        ("a dial of 0.05 s (the floor)", ImpactSecondsForTheCheck, app.AirSmashDamageScaleMin),
                        ("a dial of 20 s (the ceiling)", 20f, app.AirSmashDamageScaleMax),
                    ];
                    foreach ((string why, float dial, float blows) in cases)
                    {
                        // The dial is changed only for the length of the lambda, and each dial
                        // gets a fresh yard and a fresh foe, so damage from earlier smashes cannot
                        // leak into later cases.
                        float dealt = Under(With(c => c.AirSmashDamageSeconds = dial), () =>
                        {
                            // its own yard for every dial
                            using Yard fresh = new(tool, null, 5f);
                            Mob die = AddAround(fresh, 1f, 1f, 0f);
                            float was = die.Health;
                            SmashAndLand(fresh, 120);
                            return was - die.Health;
                        });
                        // The expected damage is per-hit damage times blows, times the two-hand
                        // damage scale when both hands are used, times the bonus every smash gets.
                        float expect = perHit * blows * (two ? app.AirSmashTwoHandDamageScale : 1f)
                            * Player.DamageBonusOf(app.AirSmashDamageBonus);
                        // The tolerance is 0.3% of the expected value plus 0.002; for an expected
                        // 10 that is 0.032.
                        if (!Near(dealt, expect, 0.003f * expect + 0.002f))
                        {
                            return Say($"{name} ({why}): the smash dealt {dealt:0.000}, base {perHit:0.000} x {blows:0.000} blows"
                                + $"{(two ? $" x {app.AirSmashTwoHandDamageScale:0.00} (two hands)" : "")} x {app.AirSmashDamageBonus:0.00} (every smash) is {expect:0.000} (the weapon's swing is {swingSeconds:0.000} s)");
                        }
                    }
                    // A swing of zero or less seconds would make the blows computed above
                    // meaningless, so it is reported as a setup failure.
                    if (swingSeconds <= 0f)
                    {
                        return Say($"FLOOR: {name}: the weapon's swing took {swingSeconds} s");
                    }
                }

                // -- the shove: straight away from the feet, scaled by the dial --
                {
                    using Yard yard = new(tool, null, 5f);
                    Mob[] foes = Compass.Select(c => AddAround(yard, 0.6f, c.Item1, c.Item2)).ToArray();
                    Mob control = AddAround(yard, 3.5f, 1f, 1f);
                    // An ordinary one-damage hit with knockback along X on a distant control foe
                    // gives the baseline horizontal speed that each shove below is compared with.
                    control.ApplyDamage(1f, Vector3.UnitX * CombatTuning.Current.KnockbackBackBlocks, yard.Player);
                    float oneShove = Horizontal(control.Velocity);

                    SmashAndLand(yard, 120);
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 v = foes[i].Velocity;
                        float speed = Horizontal(v);
                        // how much of the shove points along the foe's compass direction
                        float along = (v.X * Compass[i].Item1 + v.Z * Compass[i].Item2)
                            / MathF.Max(1e-6f, speed);
                        if (speed <= 0f)
                        {
                            return Say($"{name}: the foe {Compass[i]} was not thrown");
                        }
                        // A cosine of at least 0.99 allows at most about 0.14 rad of drift from
                        // straight away from the feet.
                        if (along < 0.99f)
                        {
                            return Say($"{name}: the foe {Compass[i]} was thrown {MathF.Acos(Math.Clamp(along, -1f, 1f)):0.00} rad off straight away from the feet");
                        }
                        // The shove must be within 1% of the knockback dial times the ordinary
                        // shove.
                        if (!Near(speed / oneShove, app.AirSmashKnockbackScale, 0.01f * app.AirSmashKnockbackScale))
                        {
                            return Say($"{name}: the shove is {speed / oneShove:0.000} of the ordinary one, the dial says {app.AirSmashKnockbackScale:0.00}");
                        }
                    }
                }
            }

            // -- a swimmer's smash fizzles: no hit, no count, no thump --
            using Yard fizz = new(Weapon("stone_shortsword"), new Lake(), 0f);
            // The player is stepped for up to 90 frames at 60 per second until swimming, so the
            // fizzle is checked only in the state it is meant for.
            for (int frame = 0; frame < 90 && !fizz.Player.IsSwimming; frame++)
            {
                fizz.Step(Frame60, null, false, false);
            }
            if (!fizz.Player.IsSwimming)
            {
                return Say("FLOOR: the player never swam in the lake");
            }
            Mob foe = AddAround(fizz, 0.5f, 1f, 0f);
            int beforeFizzle = EntityManager.AirSmashCount;
            float healthBefore = foe.Health;
            sink.Played.Clear();
            // The smash is resolved directly, with a default swing set and the player's wielded
            // item, at the swimming player's position.
            fizz.Entities.ResolveAirSmash(fizz.Player, new SmashImpact(fizz.Player.Position, default(SwingSet), fizz.Player.Wielded, default));
            if (foe.Health < healthBefore)
            {
                return Say("a smash that landed in water still struck a foe beside it");
            }
            if (EntityManager.AirSmashCount != beforeFizzle)
            {
                return Say("a smash that fizzled in water was counted");
            }
            if (sink.Played.Contains("hit_hard"))
            {
                return Say("a smash that fizzled in water still thumped");
            }
        }
        finally
        {
            // Restored whether the checks passed, failed or threw, so later tests hear sounds
            // normally.
            Sfx.Override = prev;
            Sfx.LeadOverride = prevLead;
        }

        Console.WriteLine("    four weapons: both edges of the radius to the box (all four ways round), no ally, spared or guard hit, damage at the shipped dial and at both clamps, the shove 1.6 x the ordinary one and straight away from the feet, the world's blocks, the slam count and the cracks untouched, a swimmer's smash a fizzle");
        return true;
    }

    // ---- one picture of where the particles are -------------------------------------------------

    /// <summary>A plot of the particles' footprint round the feet, from above or from the side:
    /// a digit per cell for up to nine particles, '#' for more, '.' where there are none.</summary>
    static string Plot(IReadOnlyList<FxParticle> particles, Vector3 feet, bool top, float halfMetres, int cells)
    {
        // The grid spans cells on each side of the feet plus the centre cell; with 4 cells it is 9
        // wide.
        int width = (cells * 2) + 1;
        int height = top ? (cells * 2) + 1 : cells + 1; // seen from the side, only above the feet
        int[,] blown = new int[height, width];
        float step = halfMetres / cells;
        foreach (FxParticle particle in particles)
        {
            // Offsets from the feet are halved before binning, and cells are halfMetres / cells
            // wide. For example, with 2 and 4 the step is 0.5, and a particle 1.0 to the side
            // becomes 0.5 and lands in column round(1) + 4 = 5.
            float x = (particle.Position.X - feet.X) * 0.5f, y = (particle.Position.Y - feet.Y) * 0.5f,
                z = (particle.Position.Z - feet.Z) * 0.5f;
            int column = (int)MathF.Round(x / step) + cells;
            // In the side view higher particles land in smaller row numbers, so up is at the top.
            // Particles below the feet get rows past the last one and are dropped by the bounds
            // check.
            int row = top ? (int)MathF.Round(z / step) + cells : cells - (int)MathF.Round(y / step);
            if (column >= 0 && column < width && row >= 0 && row < height)
            {
                blown[row, column]++;
            }
        }
        StringBuilder sb = new();
        for (int row = 0; row < height; row++)
        {
            sb.Append("      ");
            for (int column = 0; column < width; column++)
            {
                // Counts from 1 to 9 are written as their digit character by offsetting from '0'.
                sb.Append(blown[row, column] == 0 ? '.' : blown[row, column] <= 9
                    ? (char)('0' + blown[row, column]) : '#');
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
