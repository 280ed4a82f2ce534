/*
 * Runs three named checks on the mayor's assistant and returns how many failed. Rules asks the
 * static stand-down and deed-seller predicates over the shipped villager library. Village then
 * builds one spawner on the shipped item, creature and villager books and picks the nearest
 * village whose hall stands a mayor. Hall and Swap both run over that one spawner and site. If no
 * such village turns up, that counts as a single floor failure, and the two village checks are
 * never run, since both need a real site to index into.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The mayor's assistant: where the player holds a village's seat, the assistant stands in the
/// hall in the mayor's place and under the mayor's name; where nobody does, the mayor stands and the
/// assistant does not; the seat changing hands swaps them live, in place; and either of them sells
/// the land deed. Checked on the shipped library and a real village.
/// </summary>
public static class MayorAssistantSelfTest
{
    public const string Section = "Mayor assistant";

    /// <summary>
    /// A fixed terrain seed, so the settlement search finds the same sites on every run; the floor
    /// message names it when none of them stands a mayor.
    /// </summary>
    private const int Seed = 4242;

    public static int Run()
    {
        var failures = 0;
        failures += Check("WHO STANDS DOWN: with the seat held and the assistant in the library, the mayor stands down and the assistant stands in; with the seat free the assistant stands down; no other trade ever stands down; either of them sells the land deed", Rules);
        // A missing village adds exactly one failure of its own rather than a failure from each of
        // Hall and Swap.
        var village = Village(out var problem);
        if (village is null)
        {
            Console.WriteLine("  FAIL  FLOOR: " + problem);
            return failures + 1;
        }
        failures += Check("THE HALL OF A REAL VILLAGE: with the seat free the mayor stands there and no assistant; with it held the assistant stands where the mayor stood, under the mayor's name, and no mayor; everyone else stands as before", () => Hall(village));
        failures += Check("THE SEAT CHANGING HANDS SWAPS THEM LIVE, IN PLACE: taken, the mayor's place in the list holds the assistant and the mayor is handed back; given up, the mayor is back in that place; a village with nobody to swap hands back nobody", () => Swap(village));
        return failures;
    }

    /// <summary>
    /// Prints the reason and returns false, so a failing condition can be written as return
    /// Say(...) or as cond || Say(...), which prints only when cond is false.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Runs one test and turns any exception into a failure after printing its type and message. It
    /// then prints pass or FAIL with the check's name and returns 1 or 0, so Run can add the
    /// results up into a failure count.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    private static bool Rules()
    {
        // The shipped villager library; the assistant's presence in it is the floor every rule
        // below depends on.
        var types = new NpcTypeDatabase(Paths.NpcTypes);
        types.Load();
        if (types.Find(LandDeeds.AssistantTypeId) is null) return Say("    FLOOR: the shipped library has no mayor's assistant");
        // The second argument is whether the seat is held: true must say the assistant stands in,
        // false must say he does not.
        if (!VillagerSpawner.AssistantStandsIn(types, true) || VillagerSpawner.AssistantStandsIn(types, false))
            return Say("    the assistant does not stand in exactly where the seat is held");
        // For the mayor the flag works the other way round: he stands down only while the
        // assistant stands in (true).
        if (!VillagerSpawner.StandsDown(LandDeeds.MayorTypeId, true) || VillagerSpawner.StandsDown(LandDeeds.MayorTypeId, false))
            return Say("    the mayor does not stand down exactly while his assistant stands in");
        if (VillagerSpawner.StandsDown(LandDeeds.AssistantTypeId, true) || !VillagerSpawner.StandsDown(LandDeeds.AssistantTypeId, false))
            return Say("    the assistant does not stand down exactly while the seat is free");
        // Every other type in the library is asked both ways and must stand down in neither case.
        if (types.All.Any(t => t.Id != LandDeeds.MayorTypeId && t.Id != LandDeeds.AssistantTypeId
                && (VillagerSpawner.StandsDown(t.Id, true) || VillagerSpawner.StandsDown(t.Id, false))))
            return Say("    another trade stands down");
        // The mayor is named here by the literal "MAYOR", not by LandDeeds.MayorTypeId; the
        // blacksmith stands for any trade that must not sell the deed.
        if (!LandDeeds.SoldBy("MAYOR") || !LandDeeds.SoldBy(LandDeeds.AssistantTypeId) || LandDeeds.SoldBy("blacksmith"))
            return Say("    the deed is not sold by exactly the mayor and his assistant");
        return true;
    }

    /// <summary>
    /// Pairs the spawner with the site it found, so that Hall and Swap ask the same spawner about
    /// the same village.
    /// </summary>
    private sealed record Place(VillagerSpawner Spawner, SettlementSite Site);

    /// <summary>The first village round the origin whose hall stands a mayor, with a spawner on the
    /// shipped library.</summary>
    private static Place? Village(out string problem)
    {
        var terrain = new TerrainGenerator(Seed);
        var items = new ItemDatabase(Paths.Items, true);
        items.Load();
        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        var types = new NpcTypeDatabase(Paths.NpcTypes);
        types.Load();
        var spawner = new VillagerSpawner(terrain, items, mobs, types);
        var sites = new List<SettlementSite>();
        // Gathers the sites planned round the origin's feature cell. The loop then tries them
        // nearest first by |X| + |Z|, so a site at (30, -40), distance 70, is asked before one at
        // (60, 20), distance 80.
        terrain.Settlements.Collect(FeaturePlanner.CellOf(0), FeaturePlanner.CellOf(0), 6, sites);
        foreach (var site in sites.OrderBy(s => Math.Abs(s.X) + Math.Abs(s.Z)))
            if (spawner.For(site, false).Any(v => v.TypeId == LandDeeds.MayorTypeId))
            {
                // The out parameter must be set on every return, so the success path gives back an
                // empty string.
                problem = "";
                return new Place(spawner, site);
            }
        problem = $"no village of {sites.Count} round the origin of seed {Seed} stands a mayor";
        return null;
    }

    private static bool Hall(Place village)
    {
        // The same site asked twice, first with the seat free and then with it held. The two lists
        // are compared slot by slot, so the spawner must give them in the same order.
        var free = village.Spawner.For(village.Site, false);
        var held = village.Spawner.For(village.Site, true);
        // The mayor's index in the free list, or -1 if he is missing; the same index names the
        // assistant's slot in the held list.
        int at = free.FindIndex(v => v.TypeId == LandDeeds.MayorTypeId);
        if (at < 0 || free.Any(v => v.TypeId == LandDeeds.AssistantTypeId))
            return Say($"    the seat free: mayor at {at}, assistant {free.Any(v => v.TypeId == LandDeeds.AssistantTypeId)}");
        // Equal counts must hold before held is indexed by at and by i below; they also rule out
        // anyone being added or dropped.
        if (held.Count != free.Count) return Say($"    {free.Count} people with the seat free, {held.Count} with it held");
        var standIn = held[at];
        if (standIn.TypeId != LandDeeds.AssistantTypeId || held.Any(v => v.TypeId == LandDeeds.MayorTypeId))
            return Say($"    the seat held: {standIn.TypeId} stands in the mayor's place");
        // The mayor's name is the one his trade has always gone by at the village, his counter's.
        if (standIn.Name != free[at].CounterName || standIn.Feet != free[at].Feet)
            return Say($"    the assistant stands as '{standIn.Name}' at {standIn.Feet}, the mayor as '{free[at].CounterName}' at {free[at].Feet}");
        // Every slot but the mayor's must keep its trade and name; only the assistant's slot is
        // compared on where he stands.
        for (int i = 0; i < free.Count; i++)
            if (i != at && (free[i].TypeId != held[i].TypeId || free[i].Name != held[i].Name))
                return Say($"    {free[i].TypeId} '{free[i].Name}' became {held[i].TypeId} '{held[i].Name}'");
        return true;
    }

    private static bool Swap(Place village)
    {
        // The live list that SwapTheSeat edits in place. The mayor's index and his reference are
        // taken before the swap, so they still point at him afterwards.
        var people = village.Spawner.For(village.Site, false);
        int at = people.FindIndex(v => v.TypeId == LandDeeds.MayorTypeId);
        var mayor = people[at];
        // Taking the seat (true) must hand back exactly one person, and it must be the same mayor
        // object, not an equal copy of him.
        var gone = village.Spawner.SwapTheSeat(village.Site.X, village.Site.Z, people, true);
        if (gone.Count != 1 || !ReferenceEquals(gone[0], mayor)) return Say($"    taking the seat handed back {gone.Count} person(s)");
        // The swap happens in place: the same index now holds the assistant, under the mayor's
        // counter name.
        if (people[at].TypeId != LandDeeds.AssistantTypeId || people[at].Name != mayor.CounterName)
            return Say($"    the mayor's place holds {people[at].TypeId} '{people[at].Name}'");
        // Giving the seat up (false) over the same list must hand back one person and put a mayor
        // back at that index, under his own name.
        var back = village.Spawner.SwapTheSeat(village.Site.X, village.Site.Z, people, false);
        if (back.Count != 1 || people[at].TypeId != LandDeeds.MayorTypeId || people[at].Name != mayor.Name)
            return Say($"    giving the seat up left {people[at].TypeId} '{people[at].Name}' there");
        // A site shifted 100000 in X is taken to match nobody in this list, so taking its seat
        // must hand back an empty list.
        if (village.Spawner.SwapTheSeat(village.Site.X + 100000, village.Site.Z, people, true).Count != 0)
            return Say("    a village with nobody in the list swapped someone");
        return true;
    }
}
