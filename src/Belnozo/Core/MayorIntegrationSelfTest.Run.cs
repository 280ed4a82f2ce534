/*
 * Runs three checks over the books and the world a village is stood with, and returns how many
 * failed. Each check returns true or falls through to Say, which prints the reason, and Check adds
 * one for each false or thrown check.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// THE MAYOR'S INTEGRATION: the books a village is stood with, the town boards' seat of office
/// over a real world, and the placement rules asked over the dry land. <see cref="Run"/> returns
/// the number of failed checks.
/// </summary>
public static partial class MayorIntegrationSelfTest
{
    public static int Run()
    {
        int f = 0;
        f += Check("THE BOOKS a village is stood with load: the shipped items, the creature designs, and every villager type the code ships (the mayor among them)", () =>
        {
            if (Library.All.Count == 0) return Say("    no items loaded");
            if (Mobs.All.Count == 0) return Say("    no creature designs loaded");
            // Every type that NpcTypeDatabase.Shipped lists must be found by its id in Types; the
            // mayor is then asked for on his own.
            foreach (var type in NpcTypeDatabase.Shipped())
                if (Types.Find(type.Id) is null)
                    return Say($"    the shipped villager type '{type.Id}' is not in the book");
            return Types.Find(LandDeeds.MayorTypeId) is not null || Say("    the mayor is not a villager type");
        });
        f += Check("THE TOWN BOARDS keep the seat: a mayor seated in an electing town stays mayor; once the town keeps its own mayor, asking takes the chain back once, tells the vacated hearers once, and the town's needs were read from a copy the check deletes", () =>
        {
            // A world over seed 4242. Boards also gives back the folder of copied needs, which the
            // finally block deletes.
            var world = new VoxelWorld(null, new TerrainGenerator(4242), 3);
            var boards = Boards(world, out string needs);
            try
            {
                bool story = false;
                int vacated = 0;
                // Election is driven by the story flag, so the same town can be switched from
                // electing to keeping its own mayor partway through the check.
                boards.NoElectionAt = (_, _) => story;
                boards.MayorVacated += (_, _, _) => vacated++;
                // Seats the mayor at (40, 60) by writing the board's state directly.
                boards.StateOf(40, 60, "Testford").Mayor = true;
                if (!boards.MayorOf(40, 60) || vacated != 0)
                    return Say("    the seated mayor is not mayor of an electing town");
                story = true;
                // Once story is true, the first MayorOf must answer no and fire MayorVacated. The
                // second call must not fire it again, so vacated stays at 1.
                if (boards.MayorOf(40, 60) || vacated != 1)
                    return Say($"    a town that keeps its own mayor: still mayor, or vacated told {vacated} times");
                return !boards.MayorOf(40, 60) && vacated == 1 || Say($"    asked again, the seat was vacated {vacated} times");
            }
            finally
            {
                Directory.Delete(needs, true);
            }
        });
        f += Check("THE PLACEMENT RULES over the dry land: a second stall of a kind the village has is refused as ONE ALREADY, nothing underfoot saying otherwise", () =>
        {
            var site = new SettlementSite(0, 0, 100, 150, "Testford", Biome.Plains, float.PositiveInfinity, null, null, null, 0);
            var hand = new SettlementLayout { Id = "hand", Name = "Hand", Kind = "village" };
            // The hand layout already holds a weapon stall at (-45, -30); asking for another at
            // (45, 30) must be refused for its kind.
            hand.Buildings.Add(new SettlementLayoutBuilding { Structure = "merchant_stall_weapons", X = -45, Z = -30, Rotation = 1 });
            // DryLand is passed as the ground, so no reason from underfoot can refuse the stall
            // first.
            string? why = VillagePlacement.CanAdd(site, hand, hand, 1, "merchant_stall_weapons", 45, 30, 1, new DryLand());
            return why == "THE VILLAGE HAS ONE ALREADY" || Say($"    a second weapon stall: '{why ?? "(allowed)"}'");
        });
        return f;
    }
}
