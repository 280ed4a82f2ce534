using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for abilities, flinches and windups, each printing what it saw to
/// the console and reporting whether it held.
/// </summary>
public static partial class AbilitySelfTest
{
    /// <summary>
    /// A creature flinched halfway through its windup freezes for the flinch, winds
    /// the very same blow up again from the top and lands it a whole windup later;
    /// one flinched just after its blow landed goes on to the run's next blow.
    /// </summary>
    static bool FlinchRestartsSameBlow(
        string who, System.Func<FlinchRig> armed, SwingSet chain)
    {
        // With the flinch chance at 1, every hit in these checks flinches, so the checks never
        // depend on the random roll. The old tuning is handed back so the finally block can
        // restore it.
        var armoured = CombatTuning.Swap(new CombatConfig
        {
            MobFlinchChance = 1f,
        });
        try
        {
            const float tick = 1f / 60f;
            // The tolerance is two and a half ticks at 60 per second, which allows for the tick on
            // which the condition is first seen.
            const float slack = 1f / 24f;

            // The dial sampled into one value, so the numbers printed at a
            // failure are the ones the rig ran on.
            var config = CombatTuning.Current;

            {
                var armed0 = armed();
                // TickUntil counts from the start of each call, so armedFellAt is measured from
                // the windup start and not from spawn. At 60 ticks per second, a 0.5 s windup
                // should land near tick 30.
                int armedPlant = armed0.TickUntil(rig => rig.Mob.State == MobState.Windup, 600);
                int armedFellAt = armed0.TickUntil(rig => rig.Struck, 300);
                var idleBlow = armed0.Mob.SwingStyle;
                var idleBlowIndex = armed0.Mob.SwingBlow;
                var armedWindupFor = armed0.Mob.WindupDuration;

                // A second creature advanced until its windup is half done.
                var flinched = armed();
                // This creature is stopped halfway through its windup, so the blow it was about to
                // throw is still pending when the flinch hits.
                int reachedHalf = flinched.TickUntil(
                    rig => rig.Mob.State == MobState.Windup
                        && rig.Mob.WindupProgress >= rig.Mob.WindupDuration * 0.5f,
                    600);
                var halfStyle = flinched.Mob.SwingStyle;
                var halfBlow = flinched.Mob.SwingBlow;
                var chainMidWindup = flinched.Mob.SwingSet;
                // Sampled before the hit, because the cue must keep exactly this progress once the
                // creature is frozen.
                var careAtSwing = flinched.Mob.BlowProgress;

                // The tiny damage is only there to trigger a flinch, and it always fires because
                // the swap above set the flinch chance to 1.
                flinched.Mob.ApplyDamage(0.01f, Vector3.Zero, flinched.Walker);
                var frozenState = flinched.Mob.State;
                var frozenAt = flinched.Mob.WindupProgress;
                var frozenFor = flinched.Mob.FlinchFor;
                // A frozen creature falls back to Chase with its windup progress at zero and a
                // flinch timer still running. Any of the three missing means the blow was not
                // caught.
                bool frozen = frozenState == MobState.Chase
                    && frozenAt == 0f
                    && frozenFor > 0f;

                // Frozen, the cue is no longer active but keeps the caught blow at
                // the progress it reached, so the body holds the raise rather than
                // snapping to the carry.
                var cue = flinched.Mob.BlowCue;
                bool cueKept = !cue.Active
                    && cue.Last.Kind == EntryKind.Blow
                    && cue.Last.Blow == flinched.Mob.SwingBlow
                    && MathF.Abs(cue.Last.Progress - careAtSwing) < 0.0001f
                    && MathF.Abs(cue.LeadSeconds - config.SwingCutLeadSeconds) < 0.000001f;

                // Counted from the flinch, so the rearm should come about MobFlinchSeconds later.
                // For example, 0.4 s is about 24 ticks.
                int rearmedAt = flinched.TickUntil(
                    rig => rig.Mob.State == MobState.Windup, 300);
                // StruckSoFar also covers the ticks before the flinch. This test still holds
                // because the earlier wait stopped halfway through the windup, before any blow
                // could land.
                bool struckWhileFrozen = flinched.StruckSoFar;

                var rearmedStyle = flinched.Mob.SwingStyle;
                var rearmedBlow = flinched.Mob.SwingBlow;
                var rearmedChain = flinched.Mob.SwingSet;
                // Counted from the rearm. Landing takes a whole windup again, so no progress
                // carries over from before the flinch.
                int landsAt = flinched.TickUntil(rig => rig.Struck, 300);

                // The creature left alone is flinched just after its blow landed:
                // it winds up the run's next blow rather than the landed one.
                armed0.Mob.ApplyDamage(0.01f, Vector3.Zero, armed0.Walker);
                bool stillStaggered = armed0.Mob.FlinchFor > 0f;
                int restartedAt = armed0.TickUntil(
                    rig => rig.Mob.State == MobState.Windup, 600);
                var restartStyle = armed0.Mob.SwingStyle;
                var restartBlow = armed0.Mob.SwingBlow;

                void Whoever(string said)
                {
                    System.Console.WriteLine($"    {who}: {said}");
                }

                // Left alone, the creature must wind up and land its blow a whole
                // windup later, and the flinched one must reach halfway; otherwise
                // the rig proves nothing.
                if (armedPlant < 0 || armedFellAt < 0 || MathF.Abs(armedFellAt * tick - armedWindupFor) > slack || reachedHalf < 0)
                {
                    System.Console.WriteLine($"    FLOOR ({who}): left alone it wound up at tick {armedPlant} and landed {armedFellAt} ticks later "
                            + $"(a windup is {armedWindupFor:0.00} s); the flinched one reached halfway at tick {reachedHalf}");
                    return false;
                }

                var failures = new System.Collections.Generic.List<string>();

                if (!frozen)
                {
                    failures.Add($"flinched halfway, the creature was {frozenState} at {frozenAt:0.00} s of its windup, frozen for {frozenFor:0.00} s");
                }
                if (!cueKept)
                {
                    failures.Add("flinched halfway, the cue kept the blow as "
                            + cue.Last.Kind + " " + cue.Last.Blow + " at "
                            + cue.Last.Progress.ToString("0.000") + " for "
                            + cue.LeadSeconds.ToString("0.00")
                            + " s - the body would snap to the carry, where the blow"
                            + " was caught at " + careAtSwing.ToString("0.000"));
                }
                if (rearmedAt < 0 || MathF.Abs(rearmedAt * tick - config.MobFlinchSeconds) > slack)
                {
                    failures.Add($"it wound up again {rearmedAt * tick:0.00} s after the flinch, not {config.MobFlinchSeconds:0.00}");
                }
                if (struckWhileFrozen)
                {
                    failures.Add("a blow landed while it was frozen");
                }
                if (rearmedStyle != halfStyle)
                {
                    failures.Add($"it wound up a {rearmedStyle} again where the flinch caught a {halfStyle}");
                }
                if (chainMidWindup != chain || rearmedChain != chain)
                {
                    failures.Add($"the creature swings the {chainMidWindup} chain (the same blow again on the {rearmedChain}), its hands swing {chain}");
                }
                if (rearmedBlow != halfBlow)
                {
                    failures.Add($"it wound up blow {rearmedBlow + 1} of {chain} again where the flinch caught blow {halfBlow + 1} - not the same blow");
                }
                if (landsAt < 0 || MathF.Abs(landsAt * tick - armedWindupFor) > slack)
                {
                    failures.Add($"the blow wound up again landed {landsAt * tick:0.00} s into it, not a whole windup of {armedWindupFor:0.00} s");
                }

                // The expected blow order comes from the run's own layout, so the check holds for
                // any chain and does not assume a fixed order. Position 0 is the run's opening
                // blow and position 1 is the one after it.
                int runLength = Mob.RunLength(chain, config);
                SwingStyle idleClass = SwingSets.ContactClass(chain, SwingSets.BlowAt(chain, 0, runLength));
                SwingStyle restartClass = SwingSets.ContactClass(chain, SwingSets.BlowAt(chain, 1, runLength));

                if (!stillStaggered || restartedAt < 0 || restartStyle != restartClass || idleBlow != idleClass)
                {
                    failures.Add($"flinched after its {idleBlow}, its next blow was a {restartStyle}, not the run's next ({restartClass})");
                }

                int idleIndex = SwingSets.BlowAt(chain, 0, runLength);
                int restartIndex = SwingSets.BlowAt(chain, 1, runLength);
                // The caught blow and the landed blow must both be the opening blow, and the
                // restart must be the run's second blow.
                if (halfBlow != idleIndex || idleBlowIndex != idleIndex || restartBlow != restartIndex)
                {
                    failures.Add($"the run opens on blow {idleIndex + 1} and goes on to blow {restartIndex + 1}; "
                        + $"it threw blow {idleBlowIndex + 1}, was caught on blow {halfBlow + 1} and went on to blow {restartBlow + 1}");
                }

                foreach (string said in failures)
                {
                    Whoever(said);
                }

                if (failures.Count == 0)
                {
                    System.Console.WriteLine($"    {who}: caught halfway through a {halfStyle}: frozen {rearmedAt * tick:0.00} s with nothing landing, the "
                            + $"{rearmedStyle} wound up again and landed {landsAt * tick:0.00} s later; "
                            + $"flinched after a landed {idleBlow}, it went on to the {restartStyle}");
                }

                return failures.Count == 0;
            }
        }
        finally
        {
            // Restores the tuning that was live before, even when a check throws, so later checks
            // run on the usual dials.
            CombatTuning.Swap(armoured);
        }
    }

    /// <summary>
    /// Runs a bow-armed creature until it plays its first cue, lets it draw until its
    /// shot is ready, flinches it when <paramref name="hit"/> is set, and returns the
    /// cues it played while the flinch held, whether it aimed during that time, the
    /// cues played in the ticks after, and whether the shot was ready before the hit.
    /// </summary>
    internal static (int cues, bool fired, int reacquired, bool loadedAgain) BowFlinchProbe(bool hit)
    {
        float bowHigh = 612f;
        var World = new VoxelWorld(null, 93);
        var items = new ItemDatabase(System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            "belnozo_flinchbow_" + System.Guid.NewGuid().ToString("N")), true);
        var Entities = new EntityManager(World, items, 9, null)
        {
            SuppressWildSpawns = true,
        };
        var bp = new MobBlueprint
        {
            Id = "probe", Name = "Probe", IsNpc = true, Hostile = true, Aggressive = true,
            DamagePoints = 5, AggroRangeMetres = 40f, RangedRangeMetres = 30f, RangedInterval = 1f,
        };
        var archer = new Mob(MobKind.FromBlueprint(bp), new Vector3(20.5f, bowHigh, 0.5f), 1, new System.Random(5));
        var eq = new Equipment();
        eq.Equip(ItemDefinition.NewWeapon(Archetype.Bow));
        archer.Outfit = eq;
        var player = new Player { Position = new Vector3(0.5f, bowHigh, 0.5f) };
        Entities.AddMobForChecks(archer);
        EntityManager.SetStateForChecks(archer, MobState.Chase);

        // One tick at 60 a second; what comes back is the shots the archer loosed in it.
        var loosed = new HashSet<Projectile>();
        int Step()
        {
            Entities.Update(1f / 60f, player);
            int fresh = 0;
            foreach (var shot in Entities.Projectiles)
                if (loosed.Add(shot)) fresh++;
            return fresh;
        }

        int relaxedCues = 0;
        // Ticks until the archer plays its first cue, or 360 ticks (six seconds) have run. When no
        // cue comes, the next loop is skipped.
        for (int i = 0; i < 360 && relaxedCues == 0; i++) relaxedCues += Step();

        bool bodyFired = false;
        for (int i = 0; i < 180 && !bodyFired && relaxedCues > 0; i++)
        {
            Step();
            // A cooldown at or under 0.025 s, about 1.5 ticks, counts as the shot being ready.
            bodyFired = archer.Aiming && archer.RangedCooldown <= 0.025f;
        }
        if (hit) archer.ApplyDamage(0.01f, Vector3.Zero, player);

        int heldCues = 0;
        bool aimed = false;
        {
            var seconds = CombatTuning.Current.MobFlinchSeconds;
            // Five ticks are left out so that every sampled tick falls inside the flinch, even
            // with rounding at its edge.
            int ticks = (int)(seconds * 60f) - 5;
            for (int i = 0; i < ticks; i++)
            {
                heldCues += Step();
                aimed |= archer.Aiming;
            }
        }

        int returnDelay = 0;
        // Counts only the ticks up to the first cue after the freeze. Zero means no cue came
        // within three seconds.
        for (int i = 0; i < 180 && returnDelay == 0; i++) returnDelay += Step();
        return (heldCues, aimed, returnDelay, bodyFired);
    }

    /// <summary>
    /// Ticks the rig until its windup is half done, flinches it there, and records the
    /// second the flinch fell and whether the creature froze. A windup that never
    /// reaches halfway records nothing.
    /// </summary>
    static bool FlinchHalfway(
        FlinchRig r, ref int clock, List<(float second, bool frozen)> hits)
    {
        int reached = r.TickUntil(
            rig => rig.Mob.State == MobState.Windup
                && rig.Mob.WindupProgress >= rig.Mob.WindupDuration * 0.5f, 600);
        // clock is left unchanged on failure, so the seconds already recorded stay consistent.
        if (reached < 0) return false;
        clock += reached;

        r.Mob.ApplyDamage(0.01f, Vector3.Zero, r.Walker);
        // The tick count is turned into seconds at 60 ticks per second.
        hits.Add((clock * (1f / 60f),
            r.Mob.State == MobState.Chase && r.Mob.FlinchFor > 0f));
        return true;
    }

    /// <summary>
    /// One tick with the quarry kept twenty voxels ahead of the runner.
    /// </summary>
    static void StepQuarryAway(Mob runner, Player quarry, IVoxelSource floor)
    {
        // The quarry is moved before each update, so the runner never closes the gap.
        quarry.Position = runner.Position + new Vector3(0, 0, 20);
        runner.Update(floor, 1f / 60f, quarry, true);
    }

    /// <summary>A flat stone floor below height 64, open air above.</summary>
    sealed class FlinchFloor : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            return wy < 64 ? BlockType.Stone : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz)
        {
            return true;
        }
    }

    /// <summary>A world with one mob standing in it, facing the player at arm's length.</summary>
    sealed class FlinchRig
    {
        public required EntityManager Entities;
        public required Mob Mob;
        public required Player Walker;
        public required Vector3 Stand;
        public required Vector3 Close;
        public int Slams;
        public bool Struck { get; private set; }

        // Whether the player was struck at any tick the rig has run.
        public bool StruckSoFar { get; private set; }

        static MobKind BruteKind()
        {
            var db = new MobDatabase(Paths.Mobs);
            db.Load();
            var bp = db.Find("brute") ?? throw new System.InvalidOperationException("the shipped brute is not in the library");
            // Doubled in size and stripped of its special attacks, so only its
            // plain blows are in play.
            var oversized = new MobStatOverride { SizeMultiplier = 2f }.Apply(bp);
            // Leaving the special attacks in place would let a cast interrupt the plain swing
            // chain under test.
            oversized.SpecialAttacks.Clear();
            return MobKind.FromBlueprint(oversized, MobSpecies.Brute);
        }

        static FlinchRig Stood()
        {
            var World = new VoxelWorld(null, 4242);
            var items = new ItemDatabase(System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "belnozo_flinch_" + System.Guid.NewGuid().ToString()), true);
            var Entities = new EntityManager(World, items, 7, null)
            {
                SuppressWildSpawns = true,
            };
            var stand = new Vector3(200f, 612f, 200f);
            var mob = Entities.SpawnAt(BruteKind(), stand, 2);
            // Already chasing before the first update, so it goes straight for the player.
            EntityManager.SetStateForChecks(mob, MobState.Chase);
            var rig = new FlinchRig
            {
                Entities = Entities,
                Mob = mob,
                Walker = new Player(),
                Stand = stand,
                Close = stand + new Vector3(WorldScale.ToVoxels(1f), 0f, 0f),
            };
            // The handler captures the rig, so slams from this manager are counted on this rig
            // only.
            Entities.SlamLanded += (_, _) => rig.Slams++;
            return rig;
        }

        public static FlinchRig Armed(ItemDefinition? main = null, ItemDefinition? off = null)
        {
            var rig = Stood();
            // Whatever the brute wears is dropped for the given weapons, a sword
            // in the main hand by default.
            rig.Mob.Outfit = new Equipment();
            rig.Mob.Outfit.Equip(main ?? ItemDefinition.NewWeapon(Archetype.Sword));
            rig.Mob.OffHand = off;
            return rig;
        }

        public static FlinchRig Casting(MobSpecialAttack attack)
        {
            var rig = Stood();
            rig.Mob.Abilities.Add(attack.ToString());
            if (!SpecialMoves.TryStart(rig.Mob, attack, rig.Walker))
                throw new System.InvalidOperationException(attack + " would not start");
            rig.Mob.NoteCast(attack);
            return rig;
        }

        /// <summary>
        /// Ticks the rig, the mob held at its stand and the player healed at arm's
        /// length, until <paramref name="done"/> holds; returns that tick, or -1 once
        /// <paramref name="most"/> ticks have run.
        /// </summary>
        public int TickUntil(System.Func<FlinchRig, bool> done, int most)
        {
            for (int t = 1; t <= most; t++)
            {
                // The mob is pinned and the player put back at arm's length every tick, so walking
                // never shifts the timing being measured.
                Mob.PlaceFeet(Stand); Walker.Position = Close;
                Walker.Heal(Walker.MaxHealth);  // damage not in question, the wind-up is
                var before = Walker.Health;

                Entities.Update(1f / 60f, Walker);

                // A drop in health below the healed value means a blow landed on exactly this
                // tick.
                Struck = Walker.Health < before;
                StruckSoFar |= Struck;
                if (done(this)) return t;
            }
            return -1;
        }
    }
}
