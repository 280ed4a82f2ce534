using System.Collections.Generic;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

public static partial class OnlineCreaturesSelfTest
{
    /// <summary>The calm checks' server-mode world.</summary>
    sealed class CalmWorld
    {
        public Arena arena;

        /// <summary>Says the ground round the calm checks' two spots did not stream in, and reads false.</summary>
        internal bool GroundMissing() => Say("    the ground round the two far spots did not stream in within 120 blocks");
    }

    /// <summary>Two far spots in the calm checks' world, far beyond each other's ring, and the calm's checks stood on them.</summary>
    sealed class CalmParty
    {
        public CalmWorld world;
        public Vector3 farA;
        public Vector3 farB;

        CalmCheckRig Rig() => new() { farA = farA, farB = farB, outer = new ArenaChecks { arena = world.arena } };
        SelfTest Stood() => new(world.arena, farA, farB);

        internal bool CalmPlayerNotChosen() => Rig().CalmTurnsTheWolfToTheOther();
        internal bool LoneHunterStandsDown() => Rig().CalmSendsHuntersAway();
        internal bool KeptHuntersStillHunt() => Rig().KeptAndSparedWolvesStillHunt();
        internal bool NothingBornRoundCalm() => Rig().CalmKeepsTheWildAway();
        internal bool NothingBornWithinHundred() => Rig().CalmKeepsSpawnsAway();
        internal bool MovesPassCalm() => CalmIsTheTargetingFilter(Stood());
        internal bool CalmMidChase() => OnlineCreaturesSelfTest.CalmMidChase(Stood());
        internal bool ChargePassesCalm() => ChargeThroughTheCalm(Stood());
        internal bool CalmNotNoticed() => ChargeAroundTheCalm(Stood());
        internal bool NothingAimedAtCalm() => BruteSpecialAroundTheCalm(Stood());
        internal bool CalmCostsNoTick() => ManyHuntersCostTheShape(Stood());
        internal bool NobodyCalmByDefault() => AloneCostsNothing(Stood());
    }

    /// <summary>The ground the calm's moves are checked on: the world, the first far spot, a foot on the ground, and two players
    /// with a wolf by the first.</summary>
    sealed class SelfTest(Arena arena, Vector3 farA, Vector3 farB)
    {
        public readonly Arena arena = arena;
        public readonly Vector3 FarA = farA;
        readonly CalmCheckRig _rig = new() { farA = farA, farB = farB, outer = new ArenaChecks { arena = arena } };

        public Vector3 FlatFoot(Vector3 p) => _rig.outer.Ground(p);

        public (Player First, Player Second, Mob Wolf, EntityManager Entities, List<Player> Players) TwoAndAWolf(int seed) =>
            _rig.Pair(seed);
    }
}
