/*
 * Declares the small nested types that EntityManager uses to keep per-effect state: a swing
 * segment record, pending wails, tethers, puddles, burrowed players, per-player swing tracking,
 * venom zones and ground marks, plus a per-party timing profile. Most are mutable private classes
 * shared by reference, so a change made through one reference is seen by every holder.
 * PlayerStrike sits outside the class as a public value record describing one player hit on a mob.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

public sealed partial class EntityManager
{
    /// <summary>One segment of a player's swing, from 'From' to 'To' of the way through: the pose at each end and the position the swing comes from.</summary>
    internal readonly partial record struct SwingSlice(bool Tested, SwingSet Set, int Blow, float From, float To, BlowPose AtFrom, BlowPose AtTo, Vector3 Origin);

        private sealed class PendingWail
    {
        /// <summary>
        /// The null! initialisers only silence nullable warnings; whoever creates one must set
        /// these before any read.
        /// </summary>
        public Mob Mob = null!;
        public Belnozo.Core.Player Player = null!;
        public float Delay;
        public float Reach;
        public float Spread;
    }

    private sealed class Tether
    {
        public Mob Caster = null!;
        public Mob Bound = null!;
        public Belnozo.Core.Player BoundPlayer = null!;
        public float Remaining;
        public bool NoCharge;
        public float Vulnerable;
    }

    private sealed class Puddle
    {
        public Vector3 Centre;
        public float Radius;
        public float Remaining;
        public float Pulse;
        public float Poison;
        public float PoisonSeconds;
        public bool Slows;
        public Belnozo.Core.Player? Owner;
    }

    private sealed class Burrowed
    {
        public Belnozo.Core.Player Player = null!;
        public Mob? Target;
        public float Left;
        public Belnozo.Items.AbilityTiers.BurrowTier Row = null!;
    }

    private sealed class SwingTrack
    {
        /// <summary>
        /// Starts at -1, so it differs from any zero or positive swing id until it is first
        /// assigned.
        /// </summary>
        public int SwingId = -1;
        /// <summary>
        /// Being hash sets, each mob appears at most once per side, and adding one already present
        /// changes nothing.
        /// </summary>
        public HashSet<Mob> Right = [];
        public HashSet<Mob> Left = [];
        public PlayerBlade? Blade;
        public float Previous;
        public StruckBlow Strike = new(1f, 1f, false);
    }

    /// <summary>
    /// Keeps the largest value seen for each of four timings until Reset.
    /// </summary>
    public sealed class PartyProfile
    {
        public double SpawnWorst;
        public double MobsWorst;
        public double AnimationsWorst;
        public double RestWorst;

        /// <summary>
        /// Each field keeps a running maximum: Note(3,…) then Note(1,…) leaves SpawnWorst at 3.
        /// </summary>
        internal void Note(double spawn, double mobs, double animations, double rest)
        {
            SpawnWorst = Math.Max(SpawnWorst, spawn);
            MobsWorst = Math.Max(MobsWorst, mobs);
            AnimationsWorst = Math.Max(AnimationsWorst, animations);
            RestWorst = Math.Max(RestWorst, rest);
        }

        /// <summary>
        /// The chained assignment sets all four fields to 0.
        /// </summary>
        public void Reset()
            => SpawnWorst = MobsWorst = AnimationsWorst = RestWorst = 0;
    }

        /// <summary>A venom zone: its telegraph while it falls, then the puddle it leaves.</summary>
        private sealed class VenomZone
    {
        public Vector3 Centre;
        public float Radius;
        /// <summary>
        /// Starts as Telegraph, the enum's first and default member, until changed to Puddle.
        /// </summary>
        public FallPhase Phase;
        public float Total;
        public float Left;
        public float Pulse;
        public float Damage;
        public float Poison;
        public float PuddleSeconds;
        public Mob Owner = null!;
    }

        /// <summary>
        /// A struct, so it is copied on assignment, and changing Age on a copy leaves the stored
        /// mark unchanged.
        /// </summary>
        public struct GroundMark
    {
        public Vector3 Centre;
        public float Radius;
        public Vector3 Along;
        public float Length;
        public float Age;
        public float Lifetime;
        public int Seed;
    }

    private enum FallPhase { Telegraph, Puddle }
}

/// <summary>
/// Shot defaults to false, so callers may leave it out.
/// </summary>
public readonly record struct PlayerStrike(Belnozo.Core.Player Who, Mob Target, float Amount, bool Crit, Vector3 At, bool Killed, bool Finisher, bool Shot = false);
