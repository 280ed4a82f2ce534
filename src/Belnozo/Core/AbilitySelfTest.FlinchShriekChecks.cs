/*
 * Self-test checks for creature abilities, each as a small nested class that builds its own rig,
 * steps it at 60 ticks a second and returns whether the behaviour held. FlinchCheck swaps in a
 * combat config where every hit flinches, then watches a ground slam and a whirlwind being
 * interrupted; it restores the previous config afterwards. ShriekCheck groups the shriek's green
 * particle cubes into rings and measures each ring's shape and travel. CreatureCard runs a boss
 * with a fixed ability card for a minute at a set distance and compares the moves it cast.
 * ShriekCheck and CreatureCard write results to a caller-supplied lines list, so their public
 * fields must be set before they run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class AbilitySelfTest
{
    /// <summary>
    /// Checks that a flinch restarts a slam caught in its telegraph but drops a whirlwind caught
    /// mid-spin, writing each failed expectation to the console.
    /// </summary>
    private sealed class FlinchCheck
    {
        private const float Tick = 1f / 60f;

        /// <summary>
        /// Returns true only when every expectation holds; a FLOOR line means the scenario itself
        /// did not set up as needed, so nothing was judged.
        /// </summary>
        internal bool Run()
        {
            // A flinch chance of 1 makes every hit flinch, so the results do not depend on chance;
            // the returned config is put back in the finally block.
            var tuning = CombatTuning.Swap(new CombatConfig { MobFlinchChance = 1f });
            try
            {
                var print = CombatTuning.Current;
                // The slam clip is looked up with the Brawls flag of a freshly cast rig's mob, so
                // it matches the clip the rigs below will play.
                var slam = SpecialMoves.CreatureClipFor(MobSpecialAttack.GroundSlam,
                    FlinchRig.Casting(MobSpecialAttack.GroundSlam).Mob.Brawls);
                var spin = SpecialMoves.CreatureClipFor(MobSpecialAttack.Whirlwind, false);
                if (slam == null || spin == null)
                {
                    Console.WriteLine("    the slam or the whirlwind has no clip loaded");
                    return false;
                }

                // The earliest Mechanic event, in normalised clip time, scaled to seconds, is
                // taken as the moment the slam lands.
                var slamLands = slam.Events
                    .Where(e => e.Kind == EventKind.Mechanic).Min(e => e.T) * slam.Duration;
                // Start of the whirlwind's strike window in seconds, or -1 if the clip has no such
                // window, which the floor check rejects.
                var spinCut = spin.Window("strike") is { } strike ? strike.T * spin.Duration : -1f;

                // A slam left alone plays out and lands once.
                var left = FlinchRig.Casting(MobSpecialAttack.GroundSlam);
                // A negative tick count is read throughout as the condition never holding within
                // the limit.
                int idleTicks = left.TickUntil(r => !r.Mob.Animation.IsPlaying, 300);
                int slamsWhileIdle = left.Slams;

                // A slam hit in its telegraph stops, waits and starts over.
                var mid = FlinchRig.Casting(MobSpecialAttack.GroundSlam);
                // The hit comes a third of the way to the landing, well inside the telegraph.
                mid.TickUntil(r => r.Mob.Animation.Elapsed >= slamLands / 3f, 300);
                float caughtAt = mid.Mob.Animation.Elapsed;
                // A tiny hit is enough, because only the flinch matters here.
                mid.Mob.ApplyDamage(0.01f, Vector3.Zero, mid.Walker);
                bool slamPlaysOn = mid.Mob.Animation.IsPlaying;
                var slamWaits = mid.Mob.MoveToRestart;
                bool slamStopped = !slamPlaysOn && slamWaits == MobSpecialAttack.GroundSlam;
                // Ticks from the flinch until the slam clip plays again, which is compared below
                // with the configured flinch time.
                int restartTicks = mid.TickUntil(r => r.Mob.Animation.Is(slam.Id), 300);
                int slamsBeforeRestart = mid.Slams;
                int stopTicks = mid.TickUntil(r => !r.Mob.Animation.IsPlaying, 300);
                int slammed = mid.Slams;

                // A whirlwind hit in the middle of the spin stops and is not thrown again.
                var spinning = FlinchRig.Casting(MobSpecialAttack.Whirlwind);
                spinning.TickUntil(r => r.Mob.Animation.InWindow("strike"), 300);
                bool wasSpinning = spinning.Mob.Animation.InWindow("strike");
                spinning.Mob.ApplyDamage(0.01f, Vector3.Zero, spinning.Walker);
                bool spinPlaysOn = spinning.Mob.Animation.IsPlaying;
                var spinWaits = spinning.Mob.MoveToRestart;
                // A whirlwind counts as stopped only if it is not playing and no move is queued to
                // restart.
                bool spinStopped = !spinPlaysOn && !spinWaits.HasValue;
                // Any playback within the next 120 ticks, two seconds, is treated as the whirlwind
                // being thrown again.
                int spinTicks = spinning.TickUntil(r => r.Mob.Animation.IsPlaying, 120);

                // These guard the setup: the spin must have a strike window, the untouched slam
                // must end within 300 ticks having landed exactly once, the spin must be caught in
                // its strike window, and the slam must be caught before it lands.
                if (spinCut < 0f || idleTicks < 0 || slamsWhileIdle != 1 || !wasSpinning || caughtAt >= slamLands)
                {
                    Console.WriteLine($"    FLOOR: the whirlwind strikes from {spinCut:0.00} s; a slam left alone ended at tick {idleTicks} " +
                        $"having landed {slamsWhileIdle} time(s); caught spinning {wasSpinning}; the slam caught at {caughtAt:0.00} s of {slamLands:0.00}");
                    return false;
                }

                var claims = new List<string>();
                if (!slamStopped)
                {
                    claims.Add("flinched in its telegraph, the slam " +
                        (slamPlaysOn ? "played on" : "stopped") +
                        " and waits to throw " + (slamWaits?.ToString() ?? "nothing"));
                }
                // The restart may miss the flinch time by up to 2.5 ticks; for a 0.5 s flinch that
                // is 30 ticks, so 28 to 32 pass.
                if (restartTicks < 0
                    || MathF.Abs(restartTicks * Tick - print.MobFlinchSeconds) > Tick * 2.5f)
                {
                    claims.Add($"the slam started over {restartTicks * Tick:0.00} s after the flinch, not {print.MobFlinchSeconds:0.00}");
                }
                if (slamsBeforeRestart != 0)
                {
                    claims.Add($"the slam landed {slamsBeforeRestart} time(s) before it started over");
                }
                if (stopTicks < 0 || slammed != 1)
                {
                    claims.Add($"started over, the slam landed {slammed} time(s) in all, not once");
                }
                if (!spinStopped)
                {
                    claims.Add("flinched mid-spin, the whirlwind " +
                        (spinPlaysOn ? "spun on" : "stopped") + " and waits to throw " + (spinWaits?.ToString() ?? "nothing"));
                }
                if (spinTicks >= 0)
                {
                    claims.Add($"the whirlwind cut short was thrown again {spinTicks * Tick:0.00} s later");
                }

                foreach (var line in claims)
                {
                    Console.WriteLine("    " + line);
                }
                if (claims.Count == 0)
                {
                    Console.WriteLine($"    a slam caught {caughtAt:0.00} s into its {slamLands:0.00} s telegraph stopped, started over {restartTicks * Tick:0.00} s later " +
                        "and landed once; a whirlwind caught spinning stopped and was not thrown again");
                }

                return claims.Count == 0;
            }
            finally
            {
                // Restored even when a step throws, so later checks see the original tuning.
                CombatTuning.Swap(tuning);
            }
        }
    }

    /// <summary>
    /// Helper that adds fur cells to a blueprint and tests them against a set of body cells; both
    /// fields must be set before use.
    /// </summary>
    private sealed class FurCells
    {
        public MobBlueprint print;
        public HashSet<(int, int, int)> bodyCells;

        internal void AddFur(int x, int y, int s)
        {
            print.Cells.Add(new MobCellData { X = x, Y = y, S = s, Material = MobMaterial.Fur });
        }

        /// <summary>
        /// True when any of the six face neighbours in (X, Y, S) is a body cell; diagonal contact
        /// does not count.
        /// </summary>
        internal bool TouchesBody(MobCellData c)
        {
            return bodyCells.Contains((c.X + 1, c.Y, c.S)) || bodyCells.Contains((c.X - 1, c.Y, c.S))
                || bodyCells.Contains((c.X, c.Y + 1, c.S)) || bodyCells.Contains((c.X, c.Y - 1, c.S))
                || bodyCells.Contains((c.X, c.Y, c.S + 1)) || bodyCells.Contains((c.X, c.Y, c.S - 1));
        }
    }

    private sealed class PartPivots
    {
        public List<MobPart> parts;

        internal bool IsLeg(int i)
        {
            return parts[i].Kind == MobPartKind.Leg;
        }

        /// <summary>
        /// World-space centre of the part's pivot cell.
        /// </summary>
        internal Vector3 PivotOf(int i)
        {
            return CreatureHold.CellCentre(parts[i].PivotX, parts[i].PivotY, parts[i].PivotS);
        }
    }

    /// <summary>
    /// Fires a shriek from a wolf at a player 4 m ahead and checks that the green cubes leave as
    /// evenly spaced, round, flat rings that travel out to the move's reach and widen as they go.
    /// </summary>
    private sealed class ShriekCheck
    {
        private const float Tick = 1f / 60f;
        private const int RingCount = 5;
        private const int MinimumRings = 3;
        private const int RingCubes = 40;
        private const float RingSpacing = 0.08f;

        /// <summary>
        /// shriek, green and lines must be set before Run; green is compared with a normalised
        /// colour, so it only matches at unit length.
        /// </summary>
        public AnimationClip shriek;
        public Vector3 green;
        public List<string> lines;

        /// <summary>
        /// tunedMetres above zero sets the boss's Shriek radius and becomes the expected reach;
        /// killed kills the creature once its first ring appears and expects no more rings.
        /// </summary>
        internal bool Run(float tunedMetres, bool killed = false)
        {
            // A fresh world and an item database in a unique temp folder keep each run apart from
            // the others.
            var rig = new VoxelWorld(null, 4242);
            var blockDb = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_wail_" + Guid.NewGuid()), true);
            var em = new EntityManager(rig, blockDb, 7, null) { SuppressWildSpawns = true };
            var feet = new Vector3(0f, 120f, 0f);
            var creature = new Mob(MobKind.Wolf, feet, 1, new Random(5));
            if (tunedMetres > 0f)
            {
                creature.BossTuning["Shriek"] = new AbilityTuning { Radius = tunedMetres };
            }

            em.AddMobForChecks(creature);

            var player = new Player { Position = new Vector3(WorldScale.ToVoxels(4f), 120f, 0f) };
            // Expected reach in voxels: the tuned radius, or the global shriek radius when none is
            // tuned.
            float reach = WorldScale.ToVoxels(tunedMetres > 0f ? tunedMetres : CombatTuning.Current.ShriekRadiusMetres);
            float height = creature.Height * creature.VisualScale;
            // 0.1 m, the tolerance for roundness, flatness and drift off the line.
            float tight = WorldScale.ToVoxels(0.1f);
            string rung = killed ? "a creature killed as its first ring left"
                : tunedMetres > 0f ? $"a boss reaching {tunedMetres} m" : "the move's own reach";

            var rings = new SortedDictionary<int, List<(int Count, float Dx, float Up, float Across, float MaxRoll, float MaxFlat, float MaxSide)>>();
            bool hurt = false;
            creature.Animation.Start(shriek, player);

            // 120 ticks, two seconds of the shriek.
            for (int s = 0; s < 120; s++)
            {
                // Feet and facing are pinned every tick so the measured rings always start from
                // the same mouth and direction; facing 0 makes forward +X.
                creature.PlaceFeet(feet);
                creature.Facing = 0f;
                em.Update(Tick, player);
                player.TickTimers(Tick);
                hurt |= player.Health < player.MaxHealth;
                // The player is put back and healed after each tick, so a single hit registers
                // without moving or killing it.
                player.Position = new Vector3(WorldScale.ToVoxels(4f), 120f, 0f);
                player.Heal(player.MaxHealth);

                var view = AnimCaster.Of(creature);
                var mouth = EntityManager.MouthOf(in view);
                var forward = new Vector3(MathF.Cos(creature.Facing), 0f, MathF.Sin(creature.Facing));
                float now = (s + 1) * Tick;

                // Cubes are grouped by the tick they were spawned: at tick 29 (now 0.5 s) a cube
                // aged 0.2 s gives 0.3 / Tick = 18, key 18.
                var byRing = em.Particles.Where(IsShriekCube)
                    .GroupBy(p => (int)MathF.Round((now - p.Age) / Tick));
                foreach (var ring in byRing)
                {
                    var cells = ring.ToList();
                    var centre = cells.Aggregate(Vector3.Zero, (a, p) => a + p.Position) / cells.Count;
                    var radii = cells.Select(p => Vector3.Distance(p.Position, centre)).ToList();
                    // dz is the centre's distance from the mouth along forward; road is its
                    // sideways drift off that line.
                    float dz = Vector3.Dot(centre - mouth, forward);
                    var road = centre - mouth - forward * dz;
                    if (!rings.TryGetValue(ring.Key, out var list))
                    {
                        rings[ring.Key] = list = new();
                    }

                    // Each sample records the cube count, forward distance, height above the feet,
                    // mean radius, spread of radii (out of round), largest forward offset of any
                    // cube (out of flat) and sideways drift.
                    list.Add((cells.Count, dz, centre.Y - feet.Y, radii.Average(),
                        radii.Max() - radii.Min(), cells.Max(p => MathF.Abs(Vector3.Dot(p.Position - centre, forward))), road.Length()));
                }

                // The killing blow comes on the first tick a ring exists, 10 times the creature's
                // maximum health.
                if (killed && rings.Count > 0 && creature.IsAlive)
                {
                    creature.ApplyDamage(creature.MaxHealth * 10f, Vector3.Zero, null);
                }
            }

            if (!hurt)
            {
                lines.Add($"FLOOR: with {rung} the shriek never landed on the player in front of it");
                return false;
            }

            if (killed)
            {
                if (rings.Count == 1 && !creature.IsAlive)
                {
                    lines.Add($"{rung}: that one ring, and no more");
                    return true;
                }

                lines.Add($"{rung} sent {rings.Count} ring(s) all told, not the one already out");
                return false;
            }

            // Exactly RingCount rings must have been seen over the two seconds.
            if (rings.Count != RingCount || rings.Count < MinimumRings)
            {
                lines.Add($"with {rung} the shriek sent {rings.Count} ring(s), not a train of {RingCount}");
                return false;
            }

            var keys = rings.Keys.ToList();
            // Gaps in seconds between consecutive rings' spawn ticks.
            var gaps = keys.Zip(keys.Skip(1), (a, b) => (b - a) * Tick).ToList();
            // The tolerance is 2.5 spacings, 0.2 s, so any gap up to 0.28 s passes.
            if (gaps.Any(g => MathF.Abs(g - RingSpacing) > RingSpacing * 2.5f))
            {
                lines.Add($"with {rung} the rings left {string.Join(", ", gaps.Select(g => g.ToString("0.000")))} s apart, not {RingSpacing} s");
                return false;
            }

            foreach (var (key, waves) in rings)
            {
                float ax = key * Tick;
                var first = waves[0];
                var last = waves[^1];
                // A ring must start with exactly RingCubes cubes, and every sample of it must stay
                // within the 0.1 m tolerance.
                if (first.Count != RingCubes || waves.Any(s => s.MaxRoll > tight || s.MaxFlat > tight || s.MaxSide > tight))
                {
                    var widest = waves.MaxBy(s => s.Across);
                    lines.Add($"with {rung} the ring that left at {ax:0.00} s had {first.Count} cubes, and at worst was {Metres(widest.MaxRoll):0.###} m out of round, {Metres(widest.MaxFlat):0.###} m out of flat " +
                        $"and {Metres(widest.MaxSide):0.###} m off the line it was sent along");
                    return false;
                }

                // The first sample must be within 0.2 m of the mouth along forward.
                bool centred = MathF.Abs(first.Dx) < tight * 2f;
                // The ring must start between 60% of the creature's visual height and its full
                // height above the feet.
                bool sitsBelow = first.Up >= height * 0.6f && first.Up <= height;
                bool movesAway = waves.Zip(waves.Skip(1)).All(pair => pair.Second.Dx >= pair.First.Dx);
                // The last sample must end between 90% and 105% of the expected reach.
                bool reaches = last.Dx >= reach * 0.9f && last.Dx <= reach * 1.05f;
                // The mean radius must at least triple between the first and last samples.
                bool opens = last.Across >= first.Across * 3f;
                if (!(centred && sitsBelow && movesAway && reaches && opens))
                {
                    lines.Add($"with {rung} the ring that left at {ax:0.00} s stood {Metres(first.Dx):0.##} m from the mouth and " +
                        $"{Metres(first.Up):0.##} m up a {Metres(height):0.##} m creature, {Metres(first.Across * 2f):0.##} m across, and ended {Metres(last.Dx):0.##} m out (reach {Metres(reach):0.##} m) " +
                        $"{Metres(last.Across * 2f):0.##} m across" + (movesAway ? "" : ", not always moving away from the mouth"));
                    return false;
                }
            }

            // The summary quotes the earliest ring's final sample, since all rings have passed the
            // same checks.
            var any = rings.Values.First();
            var finale = any[^1];
            lines.Add($"with {rung}: {rings.Count} rings {RingSpacing} s apart, each out to {Metres(finale.Dx):0.##} m and {Metres(finale.Across * 2f):0.##} m across");
            return true;
        }

        // A voxel distance in metres, for the lines a failure prints.
        private static float Metres(float voxels) => voxels / WorldScale.VoxelsPerMetre;

        internal bool IsShriekCube(FxParticle p)
        {
            // The zero test comes first because a zero colour cannot be normalised; matching on
            // direction ignores brightness.
            return p.Colour != Vector3.Zero && Vector3.Distance(Vector3.Normalize(p.Colour), green) < 0.001f;
        }
    }

    private sealed partial class CreatureCard
    {
        public MobKind kind;
        public MobBlueprint print;
        public string[] card;
        public float melee;
        public CombatConfig tuning;
        public List<string> lines;

        // A minute of the boss with its card fighting a player held the distance off; what it threw
        // must be the wanted moves, every one of them and no other.
        internal bool ThrowsAt(float metres, MobSpecialAttack[] wanted)
        {
            // A fresh world and item store in a unique temp folder, spawned far up at (200, 612,
            // 200), keep the run apart from the others.
            var world = new VoxelWorld(null, 4242);
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_card_" + Guid.NewGuid()), true);
            var entities = new EntityManager(world, items, 7) { SuppressWildSpawns = true };
            var start = new Vector3(200f, 612f, 200f);
            var caster = entities.SpawnAt(kind, start);
            caster.IsBoss = true;
            if (print != null) entities.ApplyDesign(caster, print);
            // The card replaces every ability, so only moves on the card can be cast.
            caster.Abilities.Clear();
            caster.Abilities.AddRange(card);
            var player = new Player();
            var gap = new Vector3(WorldScale.ToVoxels(metres), 0f, 0f);
            var seen = new Dictionary<MobSpecialAttack, float>();
            // 3600 ticks is a minute at 60 ticks a second; caster and player are pinned and the
            // player is healed each tick so the distance and fight never change.
            for (int tick = 0; tick < 3600; tick++)
            {
                caster.PlaceFeet(start);
                player.Position = start + gap;
                player.Heal(player.MaxHealth);
                entities.Update(1f / 60f, player);
                // Any move with a cast time of zero or more has been cast at least once.
                foreach (var move in Enum.GetValues<MobSpecialAttack>())
                    if (caster.LastCastOf(move) >= 0f) seen[move] = caster.LastCastOf(move);
            }
            var thrown = seen.Keys.OrderBy(m => m).ToList();
            // Both lists are sorted, so order does not matter, but a move listed twice in wanted
            // can never match.
            bool ok = thrown.SequenceEqual(wanted.OrderBy(m => m));
            // The distance is also printed as a multiple of the creature's melee reach, converted
            // to voxels.
            lines.Add($"at {metres} m ({WorldScale.ToVoxels(metres) / melee:0.0} of its {melee:0.#}-voxel reach) it threw "
                + (thrown.Count == 0 ? "nothing" : string.Join(", ", thrown))
                + (ok ? "" : $", not {string.Join(", ", wanted)}"));
            return ok;
        }
    }
}
