using System.Collections.Generic;
using System.Numerics;
using Belnozo.Entities;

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

    /// <summary>Two far spots in the calm checks' world, far beyond each other's ring.</summary>
    sealed class CalmParty
    {
        public CalmWorld world;
        public Vector3 farA;
        public Vector3 farB;

        /// <summary>
        /// A fresh manager names nobody calm, and a game with one player, run with a wolf beside
        /// them, names nobody either: the calm is only ever what the server names.
        /// </summary>
        internal bool NobodyCalmByDefault()
        {
            var player = Stand(farA);
            var entities = new EntityManager(world.arena.World, world.arena.Items, 5, new MobDatabase(Paths.Mobs))
                { SuppressWildSpawns = true };
            if (entities.Calm.Count != 0 || entities.IsCalm(player))
                return Say($"    a fresh manager names {entities.Calm.Count} calm");
            var wolf = new Mob(MobKind.Wolf, new Vector3(player.Position.X + 3f, player.Position.Y, player.Position.Z), 1, new System.Random(1));
            entities.AddMobForChecks(wolf);
            for (int tick = 0; tick < 40; tick++) entities.Update(0.05f, player);
            return entities.Calm.Count == 0 && !entities.IsCalm(player)
                || Say($"    a game with one player named {entities.Calm.Count} calm");
        }
    }
}
