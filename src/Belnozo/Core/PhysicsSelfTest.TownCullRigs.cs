using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Each call points the override to a new temp folder, so every test starts from freshly loaded
    /// defaults.
    /// </summary>
    private static TownNeedDatabase ScratchNeeds()
    {
        // A private scratch copy of the needs, so no test touches the play copy.
        Paths.TownNeedsOverride = Path.Combine(Path.GetTempPath(), "belnozo_needs_" + Guid.NewGuid());
        var needs = new TownNeedDatabase(Paths.TownNeedsOverride);
        needs.Load();
        return needs;
    }

    /// <summary>A posted town board to toil at: only its writing has to resolve, in a test that
    /// hands the board to the keeper directly.</summary>
    private static TownBoardFeature LoneBoard(int siteX = 4000, int siteZ = 4000, string name = "Testholme")
        => new TownBoardFeature(name, siteX, siteZ, siteX + 6, siteZ, groundY: 100, top: null);

    /// <summary>Every need on the network switched off but the wolf clearing, set to <paramref name="amount"/> -
    /// isolates the kill-counting toil from the gather orders the default network also carries.</summary>
    private static TownNeedDatabase WolvesOnly(int amount)
    {
        var needs = ScratchNeeds();
        // ToList takes a snapshot, so saving inside the loop cannot disturb the loop over All.
        foreach (var need in needs.All.ToList())
        {
            // The id is matched by exact, case-sensitive comparison.
            need.Enabled = string.Equals(need.Id, "cull_wolves", StringComparison.Ordinal);
            if (need.Enabled) need.Amount = amount;
            // Every need is saved, including the ones switched off, so the database on disk
            // matches the edited list.
            needs.Save(need);
        }

        return needs;
    }

    /// <summary>A settlement keeper over a fresh world, its mob definitions on disk and
    /// whatever the test has put on <paramref name="needs"/>.</summary>
    private static (TownBoardKeeper keeper, EntityManager entities, Player player) CullRig(string tag, TownNeedDatabase needs)
    {
        var mobs = new MobDatabase(Path.Combine(Path.GetTempPath(), tag));
        mobs.Load();
        var world = new VoxelWorld(null, 11);
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), tag, "items"), seedDerived: true);
        items.Load();
        var entities = new EntityManager(world, items, seed: 4, mobs) { SuppressWildSpawns = true };
        var keeper = new TownBoardKeeper(world, needs);
        // The keeper counts kills only through this event. Without the subscription the toil never
        // advances.
        entities.MobKilled += keeper.OnMobKilled;
        return (keeper, entities, new Player { Position = new Vector3(0f, 64f, 0f) });
    }

    /// <summary>Folds a mob into the toll the way the player's own weapon does: the blow that saw
    /// it off, the update that collects the corpse, and the kill's tick of the register.</summary>
    private static bool KilledByPlayer(EntityManager entities, Player player, Mob mob)
    {
        // A thousand points over full health makes sure the blow kills the mob, and credits the
        // player as the killer.
        mob.ApplyDamage(mob.Health + 1000f, Vector3.Zero, player);
        // One update is needed to collect the corpse and raise MobKilled.
        entities.Update(1f / 60f, player);
        // True only if the mob is dead and was also removed from the manager.
        return !mob.IsAlive && !entities.Mobs.Contains(mob);
    }
}
