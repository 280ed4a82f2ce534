using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class AirSmashSelfTest
{
    /// <summary>The sword meets the floor <c>AirSmashStrikeAheadMetres × its set's
    /// strike-ahead multiple</c> ahead of the feet, along where they face, on the
    /// ground's own height over flat ground. A dagger's point is the shorter; a
    /// heading that leans up or down moves nothing about it. And read on the column it
    /// strikes, not the one it stands on: a step up, a step down and a drop with no
    /// floor at all within reach are seen. A smash with no heading strikes at the
    /// feet.</summary>
    private static bool TheStrikePointRule()
    {
        var tuning = CombatTuning.Current;
        // World units are treated as half-metres throughout, so 4 units along X read as 2 m.
        float metresPerUnit = 0.5f;
        Vector3 feet = new(200f, 64f, 200f);
        var owed = new List<string>();
        using var yard = new Yard(Weapon("stone_shortsword"), null, null);
        // A shipped distance of 0.5 m or less ends the check with a FLOOR message, because the
        // distance comparisons below would then prove little.
        if (!(tuning.AirSmashStrikeAheadMetres > 0.5f))
        {
            return Say("FLOOR: airSmashStrikeAheadMetres is nought - the check holds the shipped distance");
        }

        foreach (var (id, set) in FourWeapons)
        {
            var weapon = Weapon(id);
            var strikePoint = yard.Entities.SmashStrikePoint(new SmashImpact(feet, set, weapon, Ahead));
            // Ahead is taken as +X, so only the X offset counts as distance and any Z offset
            // counts as drift to the side.
            float ahead = (strikePoint.X - feet.X) * metresPerUnit;
            float expected = tuning.AirSmashStrikeAheadMetres * SwingSets.SmashStrikeAhead(set, weapon);
            if (!Near(ahead, expected, 0.002f))
            {
                return Say($"{id}: the sword meets the floor {ahead:0.000} m ahead, the rule says {expected:0.000} m");
            }
            if (MathF.Abs(strikePoint.Z - feet.Z) > 0.0001f)
            {
                return Say($"{id}: facing +X, the strike point is {(strikePoint.Z - feet.Z) * metresPerUnit:0.000} m to the side");
            }
            // Over flat ground the height must match exactly, with no tolerance, so any vertical
            // nudge shows up here.
            if (strikePoint.Y != feet.Y)
            {
                return Say($"{id}: the strike point is {(strikePoint.Y - feet.Y) * metresPerUnit:0.00} m off the feet's height over flat ground");
            }
            owed.Add($"{id} {ahead:0.00} m");
        }

        // The micro blade is the shortest reach and not nothing.
        var dagger = Weapon("forged_sword_4");
        if (SwingSets.Of(dagger) != SwingSet.Dagger)
        {
            return Say($"FLOOR: forged_sword_4 swings {SwingSets.Of(dagger)}, not the dagger set - the check holds the shipped micro sword");
        }
        float microAhead = (yard.Entities.SmashStrikePoint(new SmashImpact(feet, SwingSet.Dagger, dagger, Ahead)).X
                            - feet.X) * metresPerUnit;
        float swordAhead = (yard.Entities.SmashStrikePoint(new SmashImpact(feet, SwingSet.Sword1H, Weapon("stone_shortsword"), Ahead)).X
                            - feet.X) * metresPerUnit;
        // The dagger must fall short of RigFacing times the sword's distance and still reach at
        // least 0.5 m, so a zero point cannot pass as "shorter".
        if (!(microAhead < RigFacing * swordAhead) || microAhead < 0.5f)
        {
            return Say($"a dagger's strike point is {microAhead:0.00} m ahead, a sword's {swordAhead:0.00} m - a micro blade's is the shorter, but not nothing");
        }
        owed.Add($"a dagger {microAhead:0.00} m");

        // The heading holds where it does not run along the floor: a sword with its
        // nose tilted up or down still meets it over flat ground, at the same
        // distance, and one held along +Z stands on +Z — not on the feet.
        var sword1 = Weapon("stone_shortsword");
        // A heading of length 3 must still give the sword's distance, so the heading is used for
        // direction only and its length is ignored.
        var beside = yard.Entities.SmashStrikePoint(new SmashImpact(feet, SwingSet.Sword1H, sword1, new Vector3(0f, 0f, 3f)));
        if (!Near((beside.Z - feet.Z) * metresPerUnit, swordAhead, 0.002f) || MathF.Abs(beside.X - feet.X) > 0.0001f)
        {
            return Say($"facing +Z (a long vector, unit not needed) the point is ({(beside.X - feet.X) * metresPerUnit:0.00}, {(beside.Z - feet.Z) * metresPerUnit:0.00}) m, owed (0, {swordAhead:0.00})");
        }
        // The upward 5 must be ignored. Only X and Z count, so the point lies on the X = Z
        // diagonal at the sword's distance: about 0.707 of it along each axis.
        var diagonal = yard.Entities.SmashStrikePoint(new SmashImpact(feet, SwingSet.Sword1H, sword1, new Vector3(1f, 5f, 1f)));
        float diagonalAhead = MathF.Sqrt((diagonal.X - feet.X) * (diagonal.X - feet.X)
                                         + (diagonal.Z - feet.Z) * (diagonal.Z - feet.Z)) * metresPerUnit;
        if (!Near(diagonalAhead, swordAhead, 0.002f)
            || !Near(diagonal.X - feet.X, diagonal.Z - feet.Z, 0.001f))
        {
            return Say($"facing the diagonal the point is {diagonalAhead:0.00} m out, owed {swordAhead:0.00}, or not on the diagonal");
        }
        if (diagonal.Y != feet.Y)
        {
            return Say("a tilted heading moved the point off the ground's height");
        }
        // A default set with a default (zero) heading is the hand-built case, and it must land
        // exactly on the feet.
        var noHeading = yard.Entities.SmashStrikePoint(new SmashImpact(feet, default(SwingSet), sword1, default));
        if (noHeading != feet)
        {
            return Say($"an impact with no heading struck {noHeading}, not the feet {feet} - a hand-built impact strikes where it always did");
        }

        // With the dial at 0 the strike point is the feet.
        var atZero = Under(
            With(c => c.AirSmashStrikeAheadMetres = 0f),
            () => yard.Entities.SmashStrikePoint(new SmashImpact(feet, SwingSet.Sword1H, sword1, Ahead)));
        // Under(With(...)) runs the lambda with the changed tuning only, so later checks see the
        // shipped values again.
        if (atZero != feet)
        {
            return Say($"with airSmashStrikeAheadMetres at 0 the smash strikes {atZero}, not the feet {feet}");
        }
        // Doubling the dial doubles the distance — the point is the dial's, not a
        // fixed few metres in front of every weapon.
        var doubled = Under(
            With(c => c.AirSmashStrikeAheadMetres = tuning.AirSmashStrikeAheadMetres * 2f),
            () => yard.Entities.SmashStrikePoint(new SmashImpact(feet, SwingSet.Sword1H, sword1, Ahead)));
        // The tolerance is wider than the 0.002 used elsewhere because the doubled distance
        // doubles any rounding too.
        if (!Near((doubled.X - feet.X) * metresPerUnit, 2f * swordAhead, 0.003f))
        {
            return Say($"the dial doubled puts the point {(doubled.X - feet.X) * metresPerUnit:0.00} m ahead, owed {2f * swordAhead:0.00}");
        }

        // The floor it is measured on is the floor it lands on: a step up, a step
        // down, and a drop — where the strike point must answer for the column it
        // strikes, not the one the feet stand on.
        int x = (int)MathF.Floor(feet.X + WorldScale.ToVoxels(swordAhead));
        int z = (int)MathF.Floor(feet.Z);
        // The feet stand at 64, so a block whose base is at 64 has its top at 65. That is the step
        // up, one above.
        int top = 64;
        Vector3 At(Func<int, int, int, bool> solid) =>
            yard.Entities.SmashStrikePoint(new SmashImpact(feet, SwingSet.Sword1H, sword1, Ahead), solid);

        var stepUp = At((_, baseY, _) => baseY == 64);
        if (!Near(stepUp.Y, top + 1f, 0.001f))
        {
            return Say($"a step up ahead: the strike point stands at y {stepUp.Y:0.0}, the step's top is {top + 1f:0.0}");
        }
        // A solid block based at 61 has its top at 62, which is two below the feet's floor of 64.
        var stepDown = At((_, baseY, _) => baseY == 61);
        if (!Near(stepDown.Y, top - 2f, 0.001f))
        {
            return Say($"a step down of two ahead: the strike point stands at y {stepDown.Y:0.0}, the lower floor's top is {top - 2f:0.0}");
        }
        // With no solid block anywhere, the point must stay at the feet's height rather than fall
        // to some lower search limit.
        var drop = At((_, _, _) => false);
        if (!Near(drop.Y, feet.Y, 0.001f))
        {
            return Say($"a drop with no floor within three metres: the strike point is at y {drop.Y:0.0}, the feet are at {feet.Y:0.0}");
        }
        // Asking the map only ever asks a column the strike point is in.
        bool askedOther = false;
        // The probe records every column it is asked about. Any column other than (x, z) fails, so
        // the floor search stays in the struck column.
        At((cx, _, cz) => { askedOther |= cx != x || cz != z; return false; });
        if (askedOther)
        {
            return Say($"the strike point read a column other than the one it strikes at ({x}, {z})");
        }

        Console.WriteLine("    " + string.Join(", ", owed)
                          + " ahead of the feet; the heading, the dial at 0 and doubled, a step up, a pit and a cliff");
        return true;
    }

    /// <summary>A smash lands on open ground: one Smash cue, the thud, the hit and the
    /// camera's kick are all told at the strike point, and the ring and the puff of
    /// dust are born round it, not at the feet.</summary>
    private static bool TheDustComesFromTheStrike()
    {
        float metresPerUnit = 0.5f;
        _ = CombatTuning.Current;
        var owed = new List<string>();

        float Ground(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z)) * metresPerUnit;

        // Indices 0 to 4 are read, so FourWeapons must hold at least five entries.
        foreach (var (id, set) in new[] { FourWeapons[0], FourWeapons[1], FourWeapons[2], FourWeapons[3], FourWeapons[4] })
        {
            bool bothHands = SwingSets.BothHands(set);
            var weapon = Weapon(id);
            using var yard = new Yard(weapon, null, 5f);
            var told = new List<Cue>();
            void Listen(Cue cue, Player from, Player to) => told.Add(cue);
            yard.Entities.Cued += Listen;
            var strikePoint = StrikeOf(yard, set, weapon);
            Vector3 feet = yard.Player.Position with { Y = 64f };
            // The particle count is taken before the smash, so only dust raised by this impact is
            // measured below.
            int particlesBefore = yard.Entities.Particles.Count;
            SmashAndLand(yard, 120);
            if (yard.Impacts != 1)
            {
                return Say($"FLOOR: {id}: the smash landed {yard.Impacts} impacts");
            }
            var smashes = told.Where(c => c.Kind == CueKind.Smash).ToList();
            if (smashes.Count != 1)
            {
                return Say($"{id}: the impact told {smashes.Count} Smash cues, one was owed");
            }
            // The strike-point checks compare ground distance only. Heights may differ, and
            // SeekDigMetres is the allowed slack.
            if (Ground(smashes[0].At, strikePoint) > SeekDigMetres)
            {
                return Say($"{id}: the Smash cue is {Ground(smashes[0].At, strikePoint):0.00} m from the strike point - it was told at the feet");
            }
            // Bit 0 of the Smash cue's flags must match whether the set is two-handed.
            if (((smashes[0].Flags & 1) != 0) != bothHands)
            {
                return Say($"{id}: the Smash cue's two-hander flag is {(smashes[0].Flags & 1) != 0}, the set is {set}");
            }
            foreach (var sound in told.Where(c => c.Kind == CueKind.Sound && (c.Name == "hit_hard" || c.Name == "smash_thud")))
            {
                if (Ground(sound.At, strikePoint) > SeekDigMetres)
                {
                    return Say($"{id}: {sound.Name} was played {Ground(sound.At, strikePoint):0.00} m from the strike point");
                }
            }
            // Being near the strike point is not enough: each of the two sounds must also be told
            // exactly once.
            if (told.Count(c => c.Kind == CueKind.Sound && c.Name == "hit_hard") != 1
                || told.Count(c => c.Kind == CueKind.Sound && c.Name == "smash_thud") != 1)
            {
                return Say($"{id}: the impact told hit_hard {told.Count(c => c.Kind == CueKind.Sound && c.Name == "hit_hard")} "
                         + $"and smash_thud {told.Count(c => c.Kind == CueKind.Sound && c.Name == "smash_thud")} times, once each");
            }
            var kicks = told.Where(c => c.Kind == CueKind.Kick).ToList();
            if (kicks.Count != 1 || Ground(kicks[0].At, strikePoint) > SeekDigMetres)
            {
                return Say($"{id}: the camera's kick was told {kicks.Count} times, at {(kicks.Count > 0 ? Ground(kicks[0].At, strikePoint) : -1f):0.00} m from the strike point");
            }

            // The particles arrive in a fixed order: ring, then cloud, then puff. A two-hander
            // raises 36 + 16 + 18 = 70 cubes, a one-hander 24 + 10 + 14 = 48.
            var dust = yard.Entities.Particles.Skip(particlesBefore).ToList();
            int ring = bothHands ? 36 : 24;
            int cloud = bothHands ? 16 : 10;
            int puff = bothHands ? 18 : 14;
            if (dust.Count != ring + cloud + puff)
            {
                return Say($"{id}: the impact raised {dust.Count} cubes - a ring of {ring}, a cloud of {cloud} and a puff of {puff}");
            }
            // The cloud is left out, and only the ring and the puff are averaged to find where the
            // dust is centred.
            var halo = dust.Take(ring).Concat(dust.Skip(ring + cloud)).ToList();
            float centreX = halo.Average(p => p.Position.X);
            float centreZ = halo.Average(p => p.Position.Z);
            float offStrikePoint = Ground(new Vector3(centreX, 0f, centreZ), strikePoint);
            float aheadOfFeet = (centreX - feet.X) * metresPerUnit;
            // The centre of the ring and puff may sit up to 0.25 m off the strike point.
            if (offStrikePoint > 0.25f)
            {
                return Say($"{id}: the ring and the puff are born round a point {offStrikePoint:0.00} m from the strike point (their middle)");
            }
            if (aheadOfFeet < RigFacing)
            {
                return Say($"{id}: the ring and the puff are born round a point {aheadOfFeet:0.00} m ahead of the feet - they come out at the feet");
            }
            // No ring or puff cube may start within half a metre of the feet on either axis.
            if (halo.Any(p => MathF.Abs((p.Position.X - feet.X) * metresPerUnit) < 0.5f
                              && MathF.Abs((p.Position.Z - feet.Z) * metresPerUnit) < 0.5f))
            {
                return Say($"{id}: a cube was born at the player's feet");
            }

            owed.Add($"{id} {aheadOfFeet:0.00} m ahead");
        }
        Console.WriteLine("    five weapons: one Smash cue, the thud, the boom and the kick all at the strike point; the ring and the puff born round it (" + string.Join(", ", owed) + ")");
        return true;
    }

    /// <summary>The two-hander put bigger: its cubes (the Gamemaker's ask — twice the
    /// size), its damage (<c>AirSmashTwoHandDamageScale</c>) and its circle (a wider
    /// reach), each on its own dial and checked against the same smash with that dial
    /// at 1 — and a one-hander's smash is untouched by all three.</summary>
    private static bool TheTwoHanderIsBigger()
    {
        var tuning = CombatTuning.Current;
        float metresPerUnit = 0.5f;
        // The bonuses must sit clearly above a one-hander's: the puff above 1.5 and the others
        // above 1. Otherwise the ratios below could not tell the two apart.
        if (!(tuning.AirSmashTwoHandPuffScale > 1.5f) || !(tuning.AirSmashTwoHandDamageScale > 1f)
            || !(tuning.AirSmashTwoHandSplashScale > 1f))
        {
            return Say("FLOOR: the two-hander's puff, damage and splash dials are not above a one-hander's - the check holds the shipped bonus");
        }

        // The size: the two-hander's three rings at the shipped dial against the same
        // smash with the puff dial at 1, then against a one-hander's.
        var one = Smash("iron_arming_sword", c => c.AirSmashTwoHandPuffScale = 1f);
        var two = Smash("iron_arming_sword");
        // Both smashes use the same two-hander, so the puff dial must change cube size only, never
        // the count of 70.
        if (one.Dust.Count != two.Dust.Count || one.Dust.Count != 36 + 16 + 18)
        {
            return Say($"FLOOR: the two smashes raised {one.Dust.Count} and {two.Dust.Count} cubes");
        }
        // The start offsets 0, 36 and 52 follow the ring, cloud, puff order of the two-hander's 70
        // cubes.
        foreach (var (ring, start, count) in new[] { ("ring", 0, 36), ("cloud", 36, 16), ("puff", 52, 18) })
        {
            float asBuilt = two.Dust.Skip(start).Take(count).Average(p => p.Size);
            float atOne = one.Dust.Skip(start).Take(count).Average(p => p.Size);
            float ratio = asBuilt / atOne;
            if (!Near(ratio, tuning.AirSmashTwoHandPuffScale, 0.02f * tuning.AirSmashTwoHandPuffScale))
            {
                return Say($"the two-hander's {ring} cubes are {ratio:0.000} times the size they were at scale 1; the dial says {tuning.AirSmashTwoHandPuffScale:0.00}");
            }
        }
        var oneHander = Smash("stone_shortsword");
        float ringAgainstOneHander = two.Dust.Take(36).Average(p => p.Size) / oneHander.Dust.Take(24).Average(p => p.Size);
        // A one-hander's puff starts after its 24-cube ring and 10-cube cloud, at 34.
        float puffAgainstOneHander = two.Dust.Skip(52).Average(p => p.Size) / oneHander.Dust.Skip(34).Average(p => p.Size);
        // The bar is 1.8 rather than 2 to leave room for rounding in the averages.
        if (ringAgainstOneHander < 1.8f || puffAgainstOneHander < 1.8f)
        {
            return Say($"a two-hander's ring cubes are {ringAgainstOneHander:0.00} times a one-hander's and its puff {puffAgainstOneHander:0.00} times - the Gamemaker asked for twice the size");
        }

        // The damage: the two-hander's smash hands down what its dial asks more than
        // the same smash did at 1 — judged figure by figure, on the damage it dealt.
        var damageAtOne = Smash("iron_arming_sword", c => c.AirSmashTwoHandDamageScale = 1f);
        var damageAsBuilt = Smash("iron_arming_sword");
        if (!(damageAtOne.Damage > 0f))
        {
            return Say("FLOOR: the smash at scale 1 dealt nothing");
        }
        float ratioOfDamage = damageAsBuilt.Damage / damageAtOne.Damage;
        // Damage is compared as a ratio to the same smash at scale 1, to within 0.003. Base damage
        // therefore cancels out.
        if (!Near(ratioOfDamage, tuning.AirSmashTwoHandDamageScale, 0.003f))
        {
            return Say($"the two-hander's smash deals {ratioOfDamage:0.0000} times what it does at scale 1; the dial says {tuning.AirSmashTwoHandDamageScale:0.00}");
        }
        if (!Near(tuning.AirSmashTwoHandDamageScale, 1.1f, 0.0001f)) // the Gamemaker's ask was 1.1
        {
            Console.WriteLine($"    (the shipped two-hand damage scale is {tuning.AirSmashTwoHandDamageScale:0.00}, the Gamemaker's ask was 1.10)");
        }

        // The circle: the dust's rim reaches 0.75..1.5 × the circle's radius by 0.4 s,
        // for each splash dial and for a one- and a two-hander.
        foreach (var (id, scale) in new[] { ("iron_arming_sword", tuning.AirSmashTwoHandSplashScale), ("iron_arming_sword", 1.2f), ("stone_shortsword", 1f) })
        {
            // Under passes on the lambda's bool, and a failed range check yields Say's result. A
            // false stops the whole check.
            if (!Under(With(c => c.AirSmashTwoHandSplashScale = scale), () =>
                {
                    // The splash dial widens the circle only for a two-handed set. A one-hander's
                    // circle stays at the base radius.
                    float circle = tuning.AirSmashRadiusMetres * (SwingSets.BothHands(SwingSets.Of(Weapon(id))) ? scale : 1f);
                    float reach = Smash(id).Reach;
                    return (reach >= 0.75f * circle && reach <= 1.5f * circle)
                           || Say($"{id}: with the splash dial at {scale:0.00} the dust reached {reach:0.00} m, the circle's radius is {circle:0.00} m");
                }))
            {
                return false;
            }
        }
        // This run ticks the first two weapons directly with a default heading, so the dust is
        // centred on the player.
        foreach (var (id, set) in new[] { FourWeapons[0], FourWeapons[1] })
        {
            bool bothHands = SwingSets.BothHands(set);
            float radius = tuning.AirSmashRadiusMetres * (bothHands ? tuning.AirSmashTwoHandSplashScale : 1f);
            using var yard = new Yard(Weapon(id), null, null);
            Vector3 at = yard.Player.Position;
            yard.Entities.ResolveAirSmash(yard.Player, new SmashImpact(at, set, yard.Player.Wielded, default));
            for (int frame = 0; frame < 24; frame++) // 0.4 s
            {
                yard.Tick(Frame60);
            }
            // Reach is the farthest particle's ground distance from the impact, so one stray cube
            // sets it.
            float outermost = yard.Entities.Particles.Max(p => MathF.Sqrt((p.Position.X - at.X) * (p.Position.X - at.X)
                                                                          + (p.Position.Z - at.Z) * (p.Position.Z - at.Z))) * metresPerUnit;
            if (outermost < 0.75f * radius || outermost > 1.5f * radius)
            {
                return Say($"{id}: after 0.4 s the dust reached {outermost:0.00} m, the circle's radius is {radius:0.00} m - the ring is to mark its edge");
            }
        }

        var oneHandedOne = Smash("stone_shortsword");
        // Extreme two-hander dials must change nothing about a one-hander: not its damage, and not
        // its dust's count, size or velocity.
        var oneHandedTwo = Smash("stone_shortsword", c => { c.AirSmashTwoHandPuffScale = 5f; c.AirSmashTwoHandDamageScale = 3f; c.AirSmashTwoHandSplashScale = 4f; });
        if (!Near(oneHandedOne.Damage, oneHandedTwo.Damage, 0.0001f))
        {
            return Say($"a one-hander's smash dealt {oneHandedOne.Damage:0.000} and then {oneHandedTwo.Damage:0.000} when only the two-hander's dials moved");
        }
        if (oneHandedOne.Dust.Count != oneHandedTwo.Dust.Count
            || oneHandedOne.Dust.Zip(oneHandedTwo.Dust).Any(pair => pair.First.Size != pair.Second.Size || pair.First.Velocity != pair.Second.Velocity))
        {
            return Say("a one-hander's dust changed when only the two-hander's dials moved");
        }
        // The metre figures in this line are written out as text, not read from the tuning.
        Console.WriteLine($"    a two-hander's cubes x{tuning.AirSmashTwoHandPuffScale:0.0}, its damage x{tuning.AirSmashTwoHandDamageScale:0.00}, its circle x{tuning.AirSmashTwoHandSplashScale:0.0} (3.84 m for 2.4 m) with the ring to its edge; a one-hander untouched by all three");
        return true;

        // One smash on a fresh yard with the named weapon in hand: its dust, the
        // damage read off the player and how far the dust has spread 0.4 s on.
        (List<FxParticle> Dust, float Damage, float Reach) Smash(string id, Action<CombatConfig>? tune = null)
        {
            if (tune is not null)
            {
                // With tuning given, this calls itself once without it inside Under, so the smash
                // runs under the changed dials.
                return Under(With(tune), () => Smash(id));
            }
            using var yard = new Yard(Weapon(id), null, null);
            Vector3 at = yard.Player.Position;
            int before = yard.Entities.Particles.Count;
            var wielded = yard.Player.Wielded;
            yard.Entities.ResolveAirSmash(yard.Player, new SmashImpact(at, SwingSets.Of(wielded), wielded, default));
            var dust = yard.Entities.Particles.Skip(before).ToList();
            // The smash lands on the player's own position, so damage is the health the player
            // lost to it.
            float damage = yard.Player.MaxHealth - yard.Player.Health;
            for (int frame = 0; frame < 24; frame++) // 0.4 s
            {
                yard.Tick(Frame60);
            }
            float reach = yard.Entities.Particles.Max(p => MathF.Sqrt((p.Position.X - at.X) * (p.Position.X - at.X)
                                                                      + (p.Position.Z - at.Z) * (p.Position.Z - at.Z))) * metresPerUnit;
            return (dust, damage, reach);
        }
    }
}
