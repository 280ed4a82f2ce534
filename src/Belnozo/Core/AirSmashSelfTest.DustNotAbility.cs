/*
 * Self-test checks that an air smash raises a fixed, code-driven dust effect and that the smash is
 * not a castable ability. The dust check resolves one impact at the player's feet for three
 * weapons, splits the newly added particles by list order into ring, cloud and puff, and checks
 * where each part is born and how it moves. It then ticks 0.4 s and measures spread, height and
 * puff growth against the configured radius, traces the trail left by a 6 m dive, and waits for a
 * low drop's cubes to expire. The ability check searches clip files, move kinds and library ids,
 * calls TryCast, and compares the Skills board with the library. Each failing check returns
 * through Say with a message, and a full pass returns true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

public static partial class AirSmashSelfTest
{
    /// <summary>
    /// Runs every dust check in order and stops at the first one that fails, so a message names
    /// only the earliest broken rule.
    /// </summary>
    static bool A3Dust()
    {
        var configuredTuning = CombatTuning.Current;
        // Entries 0, 1 and 4 of FourWeapons are taken, so which of them are two-handed decides
        // which expected counts and scales are exercised.
        foreach (var entry in new[] { FourWeapons[0], FourWeapons[1], FourWeapons[4] })
        {
            var weapon = entry.Id;
            var set = entry.Set;
            var feet = Vector3.Zero;
            var twoHand = SwingSets.BothHands(set);
            // A two-hand blow raises more: 36 ring cubes instead of 24, a fuller cloud, more
            // puffs, over a wider radius and a longer reach.
            int expectedRing = twoHand ? 36 : 24;
            int expectedCloud = twoHand ? 16 : 10;
            int expectedPuffs = twoHand ? 18 : 14;
            // For example, a 2 m configured radius with a two-hand splash scale of 1.5 gives 3 m
            // for a two-hand weapon and 2 m for a one-hand one.
            float radius = configuredTuning.AirSmashRadiusMetres * (twoHand ? configuredTuning.AirSmashTwoHandSplashScale : 1f);
            // The square root is applied to the two-hand puff scale, so a scale of 2 stretches
            // every birth band below by about 1.41; a puff band of 0.4 to 0.65 m becomes roughly
            // 0.57 to 0.92 m.
            float reachScale = twoHand ? MathF.Sqrt(configuredTuning.AirSmashTwoHandPuffScale) : 1f;

            // Each weapon gets its own yard, disposed at the end of the iteration, so the dust
            // from one weapon never mixes into the next.
            using var yard = new Yard(Weapon(weapon));
            feet = yard.Player.Position;
            int before = yard.Entities.Particles.Count;
            yard.Entities.ResolveAirSmash(yard.Player, new SmashImpact(feet, set, yard.Player.Wielded));
            // Entries past the count taken before the call are treated as the impact's own
            // particles, so anything already in the list is left out.
            var raised = yard.Entities.Particles.Skip(before).ToList();

            // The ring, the cloud behind it, and the puff - in that order, fixed counts.
            if (raised.Count != expectedRing + expectedCloud + expectedPuffs)
                return Say($"{weapon}: the impact raised {raised.Count} cubes - a ring of {expectedRing}, a cloud of {expectedCloud} and a puff of {expectedPuffs}");
            // The three groups are told apart only by their position in the list, so the ring must
            // come first and the puff last; the middle cloud slice is checked only through the
            // total count.
            var ring = raised.Take(expectedRing).ToList();
            var puff = raised.Skip(expectedRing + expectedCloud).ToList();
            // Sizes stay in raw units here and at the puff comparison below, so the halving to
            // metres cancels out of the 1.3 ratio.
            float largestRingCubeMetres = ring.Max(p => p.Size); // the snapshot is half metres

            // The puff is born just past the blade, laid on the floor, rolling out level and
            // growing as it goes.
            foreach (var particle in puff)
            {
                // Horizontal distance from the feet, ignoring Y; positions are halved to give
                // metres, as everywhere else in this file.
                float atMetres = MathF.Sqrt((particle.Position.X - feet.X) * (particle.Position.X - feet.X)
                    + (particle.Position.Z - feet.Z) * (particle.Position.Z - feet.Z)) * 0.5f;
                float heightMetres = (particle.Position.Y - feet.Y) * 0.5f;
                // Projects the horizontal velocity onto the unit direction from the feet to the
                // puff, giving its outward speed; sideways motion adds nothing.
                float rollMetres = Vector3.Dot(Vector3.Normalize(new Vector3(particle.Position.X - feet.X, 0, particle.Position.Z - feet.Z)),
                    new Vector3(particle.Velocity.X, 0, particle.Velocity.Z)) * 0.5f;
                // With a reach scale of 1, a puff must be born between 0.4 and 0.65 m out.
                if (atMetres < 0.4f * reachScale || atMetres > 0.65f * reachScale)
                    return Say($"{weapon}: a puff was born {atMetres:0.00} m from the blow - the ring starts just outside the blade");
                // A puff is born between 5 and 20 cm up, both scaled with the reach.
                if (heightMetres < 0.05f * reachScale || heightMetres > 0.2f * reachScale)
                    return Say($"{weapon}: a puff was born {heightMetres:0.00} m up - it rolls along the floor");
                // Written as a negation so that a NaN growth rate also fails.
                if (!(particle.Grow > 0))
                    return Say(weapon + ": a puff does not grow - it spreads as it goes");
                if (particle.Size < 1.3f * largestRingCubeMetres)
                    return Say($"{weapon}: a puff is {particle.Size * 0.5f:0.000} m, the grit's biggest {largestRingCubeMetres * 0.5f:0.000} m - a puff is the bigger, softer thing");
                // A puff passes only if it moves outward at 1.2 m/s or more, rises at no more than
                // 0.35 m/s and has a gravity scale of exactly zero.
                if (rollMetres < 1.2f
                    || particle.Velocity.Y * 0.5f > 0.35f
                    || particle.GravityScale != 0f)
                    return Say($"{weapon}: a puff leaves at {rollMetres:0.00} m/s outward and {particle.Velocity.Y * 0.5f:0.00} up (gravity x{particle.GravityScale}) - it rolls out level along the ground");
            }

            // Spread out over the quarters, not stacked in one.
            int quartersPuff = puff.Select(p => QuarterOf((p.Position.X - feet.X, p.Position.Z - feet.Z))).Distinct().Count();
            // Counts how many distinct QuarterOf values the puffs cover; all four must be present.
            if (quartersPuff < 4)
                return Say($"{weapon}: the puff is in {quartersPuff} quarters of the circle, not all four - a ring, not a clump");

            // The grit ring: laid low just outside the blade, spread over the quarters.
            var cubes = ring.Take(expectedRing).ToList();
            foreach (var cube in cubes)
            {
                float ofRadius = MathF.Sqrt((cube.Position.X - feet.X) * (cube.Position.X - feet.X)
                    + (cube.Position.Z - feet.Z) * (cube.Position.Z - feet.Z)) * 0.5f;
                float risen = (cube.Position.Y - feet.Y) * 0.5f;
                if (ofRadius < 0.3f * reachScale || ofRadius > 0.75f * reachScale)
                    return Say($"{weapon}: a ring cube was born {ofRadius:0.00} m from the blow - the ring starts just outside the blade");
                // A negative rise means a cube was born below the feet, which also fails.
                if (risen < 0 || risen > 0.2f * reachScale)
                    return Say($"{weapon}: a ring cube was born {risen:0.00} m up - the ring is laid low");
            }
            // The ring cubes must also cover all four QuarterOf values.
            int quartersInRing = cubes.Select(p => QuarterOf((p.Position.X - feet.X, p.Position.Z - feet.Z))).Distinct().Count();
            if (quartersInRing < 4) return Say($"{weapon}: the ring is in {quartersInRing} quarters of the circle, not all four");

            // 0.4 s on: the dust marks the radius and stays low; every puff is still there,
            // rolled out no further than the radius, grown.
            const float horizonSeconds = 0.4f;
            // The step counts in the plot below put 9 frames at 0.15 s, so a frame is 1/60 s and
            // this loop ticks 24 frames.
            for (int i = 0; i < (int)(horizonSeconds / Frame60); i++)
                yard.Tick(Frame60);
            // Measured over every particle still alive, ring and cloud included, not just the
            // puffs.
            float farthestMetres = yard.Entities.Particles.Max(p => MathF.Sqrt((p.Position.X - feet.X) * (p.Position.X - feet.X) + (p.Position.Z - feet.Z) * (p.Position.Z - feet.Z))) * 0.5f;
            float highestMetres = yard.Entities.Particles.Max(p => (p.Position.Y - feet.Y) * 0.5f);
            // The dust must end up between 0.75 and 1.5 times the radius; with a 2 m radius, that
            // is 1.5 to 3 m.
            if (farthestMetres < 0.75f * radius)
                return Say($"{weapon}: after 0.4 s the dust reached {farthestMetres:0.00} m, the blow's radius is {radius:0.0} m - the ring does not mark it");
            if (farthestMetres > 1.5f * radius)
            {
                return Say($"{weapon}: the dust flew {farthestMetres:0.00} m, far past the {radius:0.0} m radius");
            }
            // This height ceiling is an absolute 1.2 m and does not scale with the two-hand reach.
            if (highestMetres > 1.2f)
                return Say($"{weapon}: the dust rose {highestMetres:0.00} m - a ring on the ground, not a fountain");
            // Treats any particle with a positive Grow as a puff, so none of the 18 or 14 puffs
            // may have expired by 0.4 s.
            var livePuffs = yard.Entities.Particles.Where(p => p.Grow > 0).ToList();
            if (livePuffs.Count != expectedPuffs)
                return Say($"{weapon}: {livePuffs.Count} of the {expectedPuffs} puffs are left after 0.4 s - they last over half a second");
            float rolled = livePuffs.Max(p => MathF.Sqrt((p.Position.X - feet.X) * (p.Position.X - feet.X) + (p.Position.Z - feet.Z) * (p.Position.Z - feet.Z)) * 0.5f);
            float risenNow = livePuffs.Max(p => (p.Position.Y - feet.Y) * 0.5f);
            // The growth factor is 1 + Grow × Age; a puff with Grow 1 and Age 0.4 gives exactly
            // the 1.4 minimum.
            float grownNow = livePuffs.Min(p => 1f + p.Grow * p.Age);
            // The farthest puff must lie between 0.4 and 1 times the radius; with a 2 m radius,
            // that is 0.8 to 2 m.
            if (rolled < 0.4f * radius || rolled > radius)
                return Say($"{weapon}: after 0.4 s the puff has rolled {rolled:0.00} m, the blow's radius is {radius:0.0} m - it rolls out toward the edge and no further");
            const float BodySmashRisenMaxMetresExpected = 0.35f;
            if (risenNow > BodySmashRisenMaxMetresExpected)
                return Say($"{weapon}: after 0.4 s a puff is {risenNow:0.00} m up - a ring on the ground");
            if (grownNow < 1.4f)
                return Say($"{weapon}: after 0.4 s a puff has grown x{grownNow:0.00} - it spreads as it goes");

            Console.WriteLine($"    {weapon}: {expectedPuffs} puffs born {puff.Min(p => MathF.Sqrt((p.Position.X-feet.X)*(p.Position.X-feet.X)+(p.Position.Z-feet.Z)*(p.Position.Z-feet.Z)) * 0.5f):0.00}-{puff.Max(p => MathF.Sqrt((p.Position.X-feet.X)*(p.Position.X-feet.X)+(p.Position.Z-feet.Z)*(p.Position.Z-feet.Z)) * 0.5f):0.00} m out at {puff.Min(p => p.Size) * 0.5f:0.00}-{puff.Max(p => p.Size) * 0.5f:0.00} m; after 0.4 s rolled to {rolled:0.00} m, at most {risenNow:0.00} m up, grown x{grownNow:0.00} or more");
            Console.WriteLine($"    {weapon}: the ring is born {cubes.Min(p => MathF.Sqrt((p.Position.X-feet.X)*(p.Position.X-feet.X)+(p.Position.Z-feet.Z)*(p.Position.Z-feet.Z)) * 0.5f):0.00}-{cubes.Max(p => MathF.Sqrt((p.Position.X-feet.X)*(p.Position.X-feet.X)+(p.Position.Z-feet.Z)*(p.Position.Z-feet.Z)) * 0.5f):0.00} m out; after 0.4 s the farthest cube is {farthestMetres:0.00} m out (the radius is {radius:0.0} m) and the highest {highestMetres:0.00} m up, {yard.Entities.Particles.Count} of {expectedRing + expectedCloud} still alive");

            // The plot is drawn only for the default swing set, which the caption calls 1H.
            if (set == default(SwingSet))
            {
                // The whole event, top view then side view.
                using var plot = new Yard(Weapon(weapon));
                // The plot uses a fresh yard, so the 24 frames already ticked above do not shift
                // its timeline.
                var at = plot.Player.Position;
                plot.Entities.ResolveAirSmash(plot.Player, new SmashImpact(at, set, plot.Player.Wielded));
                Console.WriteLine("    the 1H impact's dust, top view then side view (one cell = 0.4 m; feet at the centre / the left of the floor), at 0.00 s, 0.15 s and 0.40 s:");
                int drawn = 0;
                // The steps add up: after 0, then 9 more, then 15 more frames, drawn reads 0, 9
                // and 24 frames, which is 0.00, 0.15 and 0.40 s.
                foreach (var step in new[] { 0, 9, 15 })
                {
                    for (int i = 0; i < step; i++) plot.Tick(Frame60);
                    drawn += step;
                    Console.WriteLine($"      t = {drawn * Frame60:0.00} s  ({plot.Entities.Particles.Count} cubes)");
                    // A 3.2 m view split into 8 cells gives the 0.4 m per cell stated in the
                    // caption.
                    Console.Write(Plot(plot.Entities.Particles, at, true, 3.2f, 8));
                    Console.Write(Plot(plot.Entities.Particles, at, false, 3.2f, 8));
                }
            }
        }

        // The whole drop across the floor: every frame of the plunge left a mark, and the
        // plunge's marks are all fine.
        using (var yard = new Yard(Weapon("stone_shortsword"), startHeightMetres: 6f))
        {
            yard.Press();
            var step = new List<int>();
            var cubeMetresByStep = new List<float>();
            // frame stays -1 until the first impact is seen, so the loop ends right after the
            // impact frame or after 120 frames, whichever comes first.
            for (int frame = -1, f = 0; f < 120 && frame < 0; f++)
            {
                int before = yard.Entities.Particles.Count;
                yard.Frame(Frame60, held: true, jump: false);
                // The phase is read after the input frame and before the tick, so the particles
                // counted next are tied to the frame that was diving.
                bool diving = yard.Player.Smash == SmashPhase.Dive;
                yard.Tick(Frame60);
                int dust = yard.Entities.Particles.Count - before;
                if (diving)
                {
                    step.Add(dust);
                    cubeMetresByStep.AddRange(yard.Entities.Particles.Skip(before).Select(p => p.Size * 0.5f));
                }

                if (yard.Impacts > 0) frame = f;
            }

            if (step.Count < 8) return Say($"FLOOR: the dive lasted {step.Count} frames");
            // The first dive frame may add nothing; every later one must add at least one cube.
            if (step.Skip(1).Any(n => n < 1)) return Say("a frame of the plunge left no dust - the trail has a gap");
            // The ceiling is 5 cm. The message quotes 0.07 m as the ring's cube size, but that
            // figure is not taken from the ring.
            if (cubeMetresByStep.Count == 0 || cubeMetresByStep.Max() > 0.05f)
                return Say($"the trail's cubes reach {cubeMetresByStep.Max():0.000} m - they are meant to be fine, lighter than the ring's {0.07:0.00} m");
            Console.WriteLine($"    the plunge ({step.Count} frames) left {step.Sum()} fine cubes, {step.Min()}-{step.Max()} a frame, none over {cubeMetresByStep.Max():0.000} m");
        }

        // A low drop: run the smash for a second and a half, then a second more - every cube
        // it threw is gone by then.
        using var quietLow = new Yard(Weapon("stone_shortsword"), startHeightMetres: 2f);
        // A 2 m drop is held for 90 frames (1.5 s), then ticked for 60 more frames (1 s) with no
        // input.
        quietLow.Press();
        for (int i = 0; i < 90; i++)
        {
            quietLow.Frame(Frame60, held: true, jump: false);
            quietLow.Tick(Frame60);
        }
        for (int i = 0; i < 60; i++)
        {
            quietLow.Tick(Frame60);
        }

        // Every particle the smash threw must have expired by the end of that extra second.
        if (quietLow.Entities.Particles.Count != 0) return Say($"{quietLow.Entities.Particles.Count} cubes are still in the air a second after the smash was over");
        return true;

    }

    static bool A4NotAnAbility()
    {
        // No clip file and no clip id names the smash: there is no clip for it.
        foreach (string file in Directory.GetFiles(Path.Combine(Paths.ContentRoot, "animations")))
        {
            // Any file with "smash" in its name fails, whatever its type; only .json files are
            // also searched for "airsmash" in their text.
            string name = Path.GetFileName(file);
            if (name.Contains("smash", StringComparison.OrdinalIgnoreCase))
                return Say("content/animations/" + name + " is an air smash clip - it is code-driven, no clip");
            if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                && File.ReadAllText(file).Contains("airsmash", StringComparison.OrdinalIgnoreCase))
                return Say("content/animations/" + name + " names the air smash");
        }
        // No move kind names it, no library id names it, and TryCast of it does nothing and
        // spends nothing: it is not a cast.
        foreach (string kind in Enum.GetNames<MoveKind>())
            if (kind.Contains("smash", StringComparison.OrdinalIgnoreCase))
                return Say("MoveKind." + kind + " - no clip may declare a move for the air smash");
        foreach (string id in AnimationLibrary.Ids)
            if (id.Contains("smash", StringComparison.OrdinalIgnoreCase))
                return Say("the clip library holds " + id);
        using (var yard = new Yard(Weapon("stone_shortsword")))
        {
            // Stamina is taken once before all four attempts, so a cost from any one of them shows
            // up in the single comparison after the loop.
            float stamina = yard.Player.Stamina;
            foreach (string name in new[] { "airsmash", "air_smash", "air-smash", "smash" })
            {
                if (yard.Entities.TryCast(yard.Player, name))
                    return Say($"TryCast(\"{name}\") cast something");
                // A false return is not enough: the attempt must also leave no animation playing
                // and the smash phase at None.
                if (yard.Player.Animation.IsPlaying || yard.Player.Smash != SmashPhase.None)
                    return Say($"TryCast(\"{name}\") started something");
            }
            if (yard.Player.Stamina < stamina) return Say("a refused cast spent stamina");

            // Not on the Skills board.
            var abilities = SkillsScreen.Abilities();
            // The Skills board must list exactly as many abilities as the library has clips with a
            // move, leaving out creature cuts; a smash ability would break that equality.
            int withMoves = AnimationLibrary.Ids.Count(id => { var clip = AnimationLibrary.TryGet(id); return clip != null && clip.Move != MoveKind.None && !SpecialMoves.IsCreatureCut(id); });
            if (abilities.Count != withMoves) return Say($"the Skills board lists {abilities.Count} abilities, the library has {withMoves} clips with a move");
            if (abilities.Any(a => a.Contains("smash", StringComparison.OrdinalIgnoreCase)))
                return Say("the Skills board lists a smash: " + string.Join(", ", abilities));

            // While the smash is under way, a cast is refused.
            using (var smashing = new Yard(Weapon("stone_shortsword"), startHeightMetres: 5f))
            {
                SmashAndLand(smashing, 12);
                // Runs up to 30 more frames until the Gather phase is reached; the check after it
                // only requires that some smash phase is active.
                for (int i = 0; i < 30 && smashing.Player.Smash != SmashPhase.Gather; i++)
                    smashing.Frame(Frame60, held: true, jump: false);
                if (smashing.Player.Smash == SmashPhase.None) return Say("FLOOR: the smash did not begin");
                // The ability is learned first, so a refusal cannot come from the player not
                // knowing the move.
                smashing.Player.LearnAbility("groundslam");
                if (smashing.Entities.TryCast(smashing.Player, "groundslam"))
                    return Say("a move was cast in the middle of the smash");
            }

            Console.WriteLine($"    no clip file or id, no move kind, TryCast false and free, the Skills board lists its {abilities.Count} moves and no smash, a cast is refused in a smash");
            return true;
        }
    }

    /// <summary>A yard whose player smashed from 5 m, held until the impact, then let go for
    /// one frame.</summary>
    static Yard Landed(ItemDefinition weapon)
    {
        var yard = new Yard(weapon, startHeightMetres: 5f);
        yard.Press();
        // If no impact comes within 120 frames, the yard is still returned, without an impact.
        for (int i = 0; i < 120 && yard.Impacts == 0; i++)
            yard.Frame(Frame60, held: true, jump: false);
        // The single released frame comes after the impact, so callers receive a yard whose input
        // has just been let go.
        yard.Frame(Frame60, held: false, jump: false);
        return yard;
    }
}
