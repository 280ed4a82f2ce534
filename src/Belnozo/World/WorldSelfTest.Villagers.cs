/*
 * Self-checks for how villages are laid out and populated: each returns true on a pass and prints
 * indented diagnostic lines to the console on a failure. Most of them build a TerrainGenerator
 * from the shared Seed, walk settlement sites through AllSites and read each site's buildings from
 * the second item of VillageAt. The spawning checks load item, mob and NPC-type databases and hand
 * them to a VillagerSpawner; two of them keep those databases under a GUID-named temporary
 * directory that a finally block deletes. The layout checks reset SettlementLayouts and BiomeRules
 * after setting Paths.SettlementsOverride, and the far-hall check puts the override back and
 * clears VillageTiers when it finishes.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World;

public static partial class WorldSelfTest
{
    /// <summary>
    /// Every villager the spawner places stands at a building of its trade: on the building's marked spot
    /// with headroom, or outside and near its door. It has a name and the outfit its look calls for, no trade
    /// repeats within a village, and spawning the same village twice gives the same villagers.
    /// </summary>
    private static bool VillagersSpawnAtTheirBuildings()
    {
        var terrain = new TerrainGenerator(Seed);
        // A fresh GUID in the directory name keeps concurrent or repeated runs from sharing or
        // deleting each other's database files.
        string root = Path.Combine(Path.GetTempPath(), "belnozo_selftest_spawn_" + Guid.NewGuid());
        Directory.CreateDirectory(root);
        try
        {
            var items = new ItemDatabase(root, true);
            items.Load();
            items.EnsureForgeExamples();
            var mobs = new MobDatabase(Path.Combine(root, "mobs"));
            mobs.Load();
            var npcTypes = new NpcTypeDatabase(Path.Combine(root, "npc-types"));
            npcTypes.Load();
            // The spawner reads the terrain's settlements together with the three databases loaded
            // just above, so those databases must be loaded before any call to For or Populate.
            var spawner = new VillagerSpawner(terrain, items, mobs, npcTypes);
            // The sampler reads back placed blocks, which the headroom and door checks below need,
            // since building metadata alone cannot show what was actually written.
            var sampler = new Sampler(terrain);

            int villages = 0, villagers = 0;
            foreach (var site in AllSites(terrain, 7))
            {
                var spawned = spawner.For(site).ToList();
                // A site whose spawner yields nobody is skipped and never counts toward the
                // village total that the final threshold checks.
                if (spawned.Count == 0)
                {
                    continue;
                }

                villages++;
                var buildings = VillageAt(terrain, site).Item2;
                foreach (var villager in spawned)
                {
                    villagers++;
                    // A type with no Building name, or a villager with no type, is expected at a
                    // street stall. For example, a wanted name of "" selects every building named
                    // in StreetStalls, while "smithy" selects only buildings named exactly that.
                    string wanted = villager.Type?.Building ?? "";
                    var candidates = wanted.Length > 0
                        ? buildings.Where(b => b.Name == wanted).ToList()
                        : buildings.Where(b => SettlementSource.StreetStalls.Contains(b.Name)).ToList();
                    if (candidates.Count == 0)
                    {
                        Console.WriteLine("    " + villager.TypeId + ": spawned with no matching building");
                        return false;
                    }

                    // Flooring maps feet coordinates to block columns, so -0.5 becomes column -1
                    // and not 0, which truncation would give.
                    int fx = (int)MathF.Floor(villager.Feet.X);
                    int fz = (int)MathF.Floor(villager.Feet.Z);
                    // The first candidate whose footprint, grown by 6, holds the feet column
                    // becomes the home, and every later check is made against that one building
                    // only.
                    var home = candidates.FirstOrDefault(b => b.Footprint.Expanded(6).Contains(fx, fz));
                    if (home == null)
                    {
                        var first = candidates[0].Footprint;
                        Console.WriteLine($"    {villager.TypeId} at ({fx},{fz}) is at none of its {candidates.Count} {candidates[0].Name} "
                            + $"(first: [{first.MinX}..{first.MaxX} x {first.MinZ}..{first.MaxZ}])");
                        return false;
                    }

                    if (home.NpcSpawnWorld() is { } spot)
                    {
                        // A marked spot allows one block of slack on each axis: with the spot at
                        // (10,20), feet at (11,19) pass, and feet at (12,20) fail.
                        if (Math.Abs(fx - spot.Item1) > 1 || Math.Abs(fz - spot.Item2) > 1)
                        {
                            Console.WriteLine($"    {villager.TypeId} at ({fx},{fz}) ignores {home.Name}'s marked spot ({spot.Item1},{spot.Item2})");
                            return false;
                        }

                        // Headroom is sampled at heights 2 to 4 above the home's GroundY in the
                        // villager's own column. A solid block at any of those three heights fails
                        // the check.
                        for (int up = 2; up <= 4; up++)
                        {
                            if (Blocks.IsSolid(sampler.At(fx, home.GroundY + up, fz)))
                            {
                                Console.WriteLine($"    {villager.TypeId} is walled into {home.Name} "
                                    + $"at ({fx},{fz}) — solid {up} above ground");
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Standing inside the footprint fails only when the building has a door. A
                        // building with no door skips both this check and the door search below.
                        if (home.Footprint.Contains(fx, fz) && home.DoorWorld().HasValue)
                        {
                            Console.WriteLine("    " + villager.TypeId + " spawned inside " + home.Name);
                            return false;
                        }

                        if (home.DoorWorld().HasValue)
                        {
                            bool nearDoor = false;
                            // The search covers a 9 by 9 block square around the feet at five
                            // heights from ground level, which is up to 405 samples, and the
                            // !nearDoor guards end all three loops at the first door block found.
                            for (int dz = -4; dz <= 4 && !nearDoor; dz++)
                            {
                                for (int dx = -4; dx <= 4 && !nearDoor; dx++)
                                {
                                    for (int dy = 0; dy <= 4 && !nearDoor; dy++)
                                    {
                                        if (sampler.At(fx + dx, home.GroundY + dy, fz + dz) == BlockType.Door)
                                        {
                                            nearDoor = true;
                                        }
                                    }
                                }
                            }

                            if (!nearDoor)
                            {
                                Console.WriteLine($"    {villager.TypeId} at ({fx},{fz}) is nowhere near {home.Name}'s actual door");
                                return false;
                            }
                        }
                    }

                    if (villager.Name.Length == 0)
                    {
                        return false;
                    }

                    int worn = villager.Equipment.Worn.Count();
                    // If AvatarKey does not parse as a merchant look, hairShows stays false and
                    // four pieces are required. A parsed look without a hat requires exactly three
                    // pieces and an empty head slot.
                    bool hairShows = MerchantLooks.TryParse(villager.AvatarKey, out _, out var look) && !look.Hat;
                    if (worn != (hairShows ? 3 : 4) || hairShows && villager.Equipment.Get(EquipSlot.Head) != null)
                    {
                        Console.WriteLine($"    {villager.TypeId} is wearing {worn} pieces{(hairShows ? " under a look that shows their hair" : "")}");
                        return false;
                    }
                }

                // Trades are compared by TypeId. When two villagers share a type, the distinct
                // count falls below the list count.
                if (spawned.Select(v => v.TypeId).Distinct().Count() != spawned.Count)
                {
                    Console.WriteLine("    " + site.Name + ": duplicate trades");
                    return false;
                }
            }

            // Determinism is checked on the sites AllSites yields for 1, comparing type, name and
            // feet position in order. Value tuples compare by field, so this detects a different
            // order or a moved villager, not only a different set.
            foreach (var site in AllSites(terrain, 1))
            {
                var first = spawner.For(site).Select(v => (v.TypeId, v.Name, v.Feet)).ToList();
                var second = spawner.For(site).Select(v => (v.TypeId, v.Name, v.Feet)).ToList();
                if (!first.SequenceEqual(second))
                {
                    return false;
                }
            }

            // The totals are summed over every site, so a run where few villages are populated
            // fails even when every single check above passed.
            return villages >= 3 && villagers >= 10;
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// A populated village keeps its head count while the player stands still, loses its villagers once the
    /// player is far away, and gets the same villagers back on return.
    /// </summary>
    private static bool VillagersHoldStillAndCullWhenLeftBehind()
    {
        var terrain = new TerrainGenerator(Seed);
        string root = Path.Combine(Path.GetTempPath(), "belnozo_selftest_cull_" + Guid.NewGuid());
        Directory.CreateDirectory(root);
        try
        {
            var items = new ItemDatabase(root, true);
            items.Load();
            items.EnsureForgeExamples();
            var mobs = new MobDatabase(Path.Combine(root, "mobs"));
            mobs.Load();
            var npcTypes = new NpcTypeDatabase(Path.Combine(root, "npc-types"));
            npcTypes.Load();
            var spawner = new VillagerSpawner(terrain, items, mobs, npcTypes);

            // The first site that yields any villagers becomes the test village. If none does, the
            // check fails rather than passing vacuously.
            SettlementSite? found = null;
            foreach (var site in AllSites(terrain, 7))
            {
                if (spawner.For(site).Any())
                {
                    found = site;
                    break;
                }
            }

            if (found is not { } home)
            {
                return false;
            }

            var population = new List<Villager>();
            var centre = new Vector3(home.X, home.GroundY, home.Z);
            // Populate updates the list passed in, adding or removing villagers around the given
            // centre. The first call sets the baseline head count.
            spawner.Populate(centre, population, null);
            int count = population.Count;
            if (count == 0)
            {
                return false;
            }

            // Ten more calls from the same centre must leave the count unchanged, which shows that
            // Populate does not spawn a village's villagers again while they are already present.
            for (int i = 0; i < 10; i++)
            {
                spawner.Populate(centre, population, null);
            }

            if (population.Count != count)
            {
                Console.WriteLine($"    {count} villagers became {population.Count} standing still");
                return false;
            }

            // The far point lies four spawner ranges east of the village centre, so for a Range of
            // 64 it is 256 blocks away on X.
            var far = centre + new Vector3(VillagerSpawner.Range * 4f, 0f, 0f);
            spawner.Populate(far, population, null);
            // Villagers record their site as an (X, Z) tuple, and any villager still tagged with
            // this village after the far call fails the check.
            if (population.Any(v => v.Site == (home.X, home.Z)))
            {
                Console.WriteLine("    villagers survived being left far behind");
                return false;
            }

            // A new, empty list stands for a return after culling, so every villager found in it
            // must have been created again by Populate.
            var returned = new List<Villager>();
            spawner.Populate(centre, returned, null);
            var expected = spawner.For(home).Select(v => (v.TypeId, v.Name, v.Feet)).ToList();
            var restored = returned.Where(v => v.Site == (home.X, home.Z)).Select(v => (v.TypeId, v.Name, v.Feet)).ToList();
            // The restored villagers must match both the original head count and what For yields
            // for the same site, in the same order, with the same names and feet.
            return restored.Count == count && expected.SequenceEqual(restored);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Walks the candidate seeds in a fixed order for one whose villages near the origin hold at least 20
    /// buildings, every one standing above the shore and clear of rivers. A missing candidate reads as
    /// failing, not as vacuously passing.
    /// </summary>
    private static bool SeedWithVillageBuildings()
    {
        var checkedSeeds = new List<string>();
        int? picked = null;
        // Seeds are tried in this fixed order, and the first one that reaches 20 buildings is
        // picked and ends the loop, so later seeds are never examined.
        foreach (int seed in new[] { 1, Seed, 7, 20260821, 29694 })
        {
            var terrain = new TerrainGenerator(seed);
            int buildings = 0;
            foreach (var site in AllSites(terrain, 3))
            {
                foreach (var feature in VillageAt(terrain, site).Item2)
                {
                    buildings++;
                    var rect = feature.Footprint;
                    // Each footprint is sampled on a 5 by 5 lattice that includes its edges. With
                    // MinX 100 and MaxX 110, integer division gives x values of 100, 102, 105, 107
                    // and 110.
                    for (int fx = 0; fx <= 4; fx++)
                    {
                        for (int fz = 0; fz <= 4; fz++)
                        {
                            int x = rect.MinX + (rect.MaxX - rect.MinX) * fx / 4;
                            int z = rect.MinZ + (rect.MaxZ - rect.MinZ) * fz / 4;
                            // A single sample at height 92 or lower, or on a river, fails the
                            // whole check at once, even if a later seed would have passed.
                            if (terrain.GetHeight(x, z) <= 92 || terrain.IsRiver(x, z))
                            {
                                Console.WriteLine($"    seed {seed}: a building of the village at ({site.X},{site.Z}) stands at ({x},{z}) - "
                                    + $"ground {terrain.GetHeight(x, z)}, river {terrain.IsRiver(x, z)}");
                                return false;
                            }
                        }
                    }
                }
            }
            // Each seed tried is recorded with its building count, so the summary line below shows
            // how the search went.
            checkedSeeds.Add($"seed {seed} {buildings}");
            if (buildings >= 20)
            {
                picked = seed;
                break;
            }
        }

        Console.WriteLine("    fixture search (>= 20 village buildings within 3 cells of the origin, every one walked): "
            + string.Join(", ", checkedSeeds) + " - "
            + (picked is { } chosen ? $"picked {chosen}" : "NO CANDIDATE SEED HOLDS 20"));
        return picked.HasValue;
    }

    /// <summary>
    /// Across a lattice of probe points, the nearest-site query never returns a site when another known site
    /// lies closer to the probe.
    /// </summary>
    private static bool NearestReturnsTheClosestSite()
    {
        var terrain = new TerrainGenerator(Seed);
        var sites = AllSites(terrain, 8).ToList();
        if (sites.Count < 3)
        {
            return false;
        }

        int found = 0;
        // The probe lattice steps 250 from -2000 to 2000 on each axis, which gives 17 by 17 = 289
        // probe points.
        for (int pz = -2000; pz <= 2000; pz += 250)
        {
            for (int px = -2000; px <= 2000; px += 250)
            {
                // Squared distances are computed in long because a difference of 50000 squares to
                // 2.5 billion, which is more than int can hold.
                long DistanceSquared(SettlementSite site)
                {
                    long dx = site.X - px, dz = site.Z - pz;
                    return dx * dx + dz * dz;
                }

                // Probes where Nearest returns nothing are neither counted nor checked. A known
                // site at exactly the same distance is allowed, since only a strictly closer site
                // fails.
                if (terrain.Settlements.Nearest(px, pz, 6) is { } nearest)
                {
                    found++;
                    long best = DistanceSquared(nearest);
                    if (sites.Any(site => DistanceSquared(site) < best))
                    {
                        return false;
                    }
                }
            }
        }

        // At least 200 of the 289 probes must find a site, so the check cannot pass with a query
        // that almost always returns null.
        return found >= 200;
    }

    /// <summary>A point inside a named village finds that village; a point well beyond its radius finds none.</summary>
    private static bool SiteAtCoversTheVillageOnly()
    {
        var terrain = new TerrainGenerator(Seed);
        if (FindSite(terrain) is not { } site)
        {
            return false;
        }

        // The inside probe sits half a radius east of the centre. The outside probe is offset by
        // radius plus 40 on both axes: with radius 60, that is (X+30, Z) inside and (X+100, Z+100)
        // outside.
        var inside = terrain.Settlements.SiteAt(site.X + site.Radius / 2, site.Z);
        var outside = terrain.Settlements.SiteAt(site.X + site.Radius + 40, site.Z + site.Radius + 40);
        // The hit must be the same site and must carry a name, and the outside probe must find no
        // site at all.
        return inside is { } hit && hit == site && hit.Name.Length > 0 && !outside.HasValue;
    }

    /// <summary>All four rotations of a stamp land on the same floor, each at its own corner.</summary>
    private static bool StampRotationsAgreeOnTheFloor()
    {
        var floors = new int[4];
        var corners = new (int, int)[4];
        for (int rotation = 0; rotation < 4; rotation++)
        {
            (floors[rotation], corners[rotation]) = StampToBuffer(rotation, 10, 10);
        }

        for (int rotation = 1; rotation < 4; rotation++)
        {
            if (floors[rotation] != floors[0])
            {
                return false;
            }
        }

        // Four distinct corners show that each rotation lands somewhere different, while the equal
        // first results show they agree on the floor.
        return corners.Distinct().Count() == 4;
    }

    /// <summary>Moving a stamp's origin by three columns moves what it writes by exactly three columns' worth.</summary>
    private static bool StampShiftMovesByTheOffset()
    {
        int aligned = StampToBuffer(0, 10, 10).Item1;
        int shifted = StampToBuffer(0, -3, 10).Item1;
        var probe = new ProbePrefab();
        int offset = 3;
        // The count per column comes from integer division by the probe prefab's width. With
        // aligned at 60 and SizeX at 5, that is 12 per column, so shifted must equal 60 - 3 × 12 =
        // 24.
        int perColumn = aligned / probe.SizeX;
        return shifted == aligned - offset * perColumn;
    }

    /// <summary>Every village that builds anything builds at least one home.</summary>
    private static bool EveryVillageHasHomes()
    {
        var terrain = new TerrainGenerator(Seed);
        // Clearing the override and resetting the layout and biome rules before sampling means the
        // default settlement layouts are used here.
        Paths.SettlementsOverride = null;
        SettlementLayouts.Reset();
        BiomeRules.Reset();
        int built = 0;
        int homeless = 0;
        var homesEach = new List<int>();
        foreach (var site in AllSites(terrain, 5))
        {
            var buildings = VillageAt(terrain, site).Item2;
            if (buildings.Count == 0)
            {
                continue;
            }

            built++;
            // Homes are counted by name membership in StreetHomes, so a building that is a home
            // under any other name does not count.
            int homes = buildings.Count(b => SettlementSource.StreetHomes.Contains(b.Name));
            homesEach.Add(homes);
            if (homes == 0)
            {
                homeless++;
                Console.WriteLine($"    {site.Name} at {site.X},{site.Z} has no homes "
                    + $"({buildings.Count} building(s): {string.Join(", ", buildings.Select(b => b.Name).Distinct())})");
            }
        }

        // A run in which no village builds anything fails, so the check cannot pass vacuously.
        if (built == 0)
        {
            Console.WriteLine("    no villages built at all");
            return false;
        }

        Console.WriteLine($"    {built} village(s), homes each: {string.Join(", ", homesEach)}");
        return homeless == 0;
    }

    /// <summary>Every village that builds anything builds a town hall, and at least two villages are built.</summary>
    private static bool EveryVillageHasATownHall()
    {
        Paths.SettlementsOverride = null;
        SettlementLayouts.Reset();
        BiomeRules.Reset();
        var terrain = new TerrainGenerator(Seed);
        int built = 0;
        var hallless = new List<string>();
        foreach (var site in AllSites(terrain, 5))
        {
            var buildings = VillageAt(terrain, site).Item2;
            if (buildings.Count == 0)
            {
                continue;
            }

            built++;
            // The hall is matched only by the exact name "town_hall".
            if (!buildings.Any(b => b.Name == "town_hall"))
            {
                hallless.Add($"{site.Name} at {site.X},{site.Z} has {buildings.Count} building(s) and no town hall");
            }
        }

        // Every village without a hall is printed before the verdict, so a failing run lists all
        // of them and not only the first.
        foreach (string line in hallless)
        {
            Console.WriteLine("    " + line);
        }

        if (built == 0)
        {
            Console.WriteLine("    no villages were built at all");
            return false;
        }

        Console.WriteLine($"    {built} village(s), every one with a hall: {hallless.Count == 0}");
        if (hallless.Count > 0)
        {
            return false;
        }

        // Even with every hall present, fewer than two built villages fail the check.
        return built >= 2;
    }

    /// <summary>
    /// With a layout that stands the hall far out, every worked building a village raises gets its worker,
    /// even where the building stands outside the village's claimed rectangle; the fixture must actually
    /// place such a building, or it proves nothing.
    /// </summary>
    private static bool WorkedBuildingsOutsideTheClaimGetTheirWorkers()
    {
        // The previous override is saved so that the finally block can put it back whatever
        // happens here.
        string previous = Paths.SettlementsOverride;
        string root = Path.Combine(Path.GetTempPath(), "belnozo_far_hall_" + Guid.NewGuid());
        try
        {
            Paths.SettlementsOverride = root;
            // The far-hall layout is saved under the temporary root, which is set as the override
            // just before, and then the layouts and biome rules are reset.
            new SettlementLayoutDatabase(root).Save(FarHallLayout());
            SettlementLayouts.Reset();
            BiomeRules.Reset();
            var terrain = new TerrainGenerator(Seed);
            var items = new ItemDatabase(Paths.Items, true);
            items.Load();
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            var npcTypes = new NpcTypeDatabase(Paths.NpcTypes);
            npcTypes.Load();
            var spawner = new VillagerSpawner(terrain, items, mobs, npcTypes);

            int built = 0;
            int outside = 0;
            int wrights = 0;
            var missing = new List<string>();
            var sites = AllSites(terrain, 6).ToList();
            // Every odd-indexed site is given tier 5, keyed by its (X, Z). With six sites, those
            // at positions 1, 3 and 5 are raised.
            VillageTiers.Install(sites.Where((_, i) => i % 2 == 1).ToDictionary(s => (s.X, s.Z), _ => 5));
            foreach (var site in sites)
            {
                var buildings = VillageAt(terrain, site).Item2;
                if (buildings.Count == 0)
                {
                    continue;
                }

                built++;
                var villagers = spawner.For(site).ToList();
                int tier = VillageTiers.Of(site.X, site.Z);
                // The wright tally counts villages whose installed tier differs from the ring tier
                // at their position and which spawn a vehicle_merchant. It is only printed and
                // does not decide the result.
                if (tier != WorldRings.TierAt(site.X, site.Z) && villagers.Any(p => p.TypeId == "vehicle_merchant"))
                {
                    wrights++;
                }

                // The claim is the square that stretches Radius on each side of the site centre on
                // both axes.
                var claim = new RectI(site.X - site.Radius, site.Z - site.Radius, site.X + site.Radius, site.Z + site.Radius);
                foreach (var type in npcTypes.All)
                {
                    // Types without a building name, vehicle merchants at tiers where no wright
                    // appears, engineer teachers with nothing offered at this tier, and
                    // mayor_assistant are left out of the worker check.
                    string wanted = type.Building.Trim();
                    if (wanted.Length == 0)
                    {
                        continue;
                    }

                    if (type.Merchant.Kind == MerchantKind.Vehicles && !RingGear.WrightAppears(tier))
                    {
                        continue;
                    }

                    if (Trainings.TeacherOf(type.Id) == Teacher.Engineer && !Trainings.OfferedBy(type.Id, tier).Any())
                    {
                        continue;
                    }

                    if (type.Id == "mayor_assistant")
                    {
                        continue;
                    }

                    // Only the first building with the wanted name is checked for each type.
                    var building = buildings.FirstOrDefault(b => b.Name == wanted);
                    if (building == null)
                    {
                        continue;
                    }

                    // The outside tally counts once per type whose building fails to overlap the
                    // claim, so one building worked by two types counts twice.
                    if (!building.Bounds.Overlaps(claim))
                    {
                        outside++;
                    }

                    if (!villagers.Any(p => p.TypeId == type.Id))
                    {
                        // The reported distance is the larger of the X and Z gaps between the
                        // building's origin and the site centre.
                        int distance = Math.Max(Math.Abs(building.OriginX - site.X), Math.Abs(building.OriginZ - site.Z));
                        missing.Add($"{site.Name} (radius {site.Radius}) has a {wanted} at {distance} voxels and no {type.Id} in it");
                    }
                }
            }

            if (built == 0)
            {
                Console.WriteLine("    no villages were built at all");
                return false;
            }

            // Only the first six missing workers are printed, but any missing worker at all fails
            // the check.
            foreach (string line in missing.Take(6))
            {
                Console.WriteLine("    " + line);
            }

            Console.WriteLine($"    {built} village(s); {outside} worked building(s) stand outside "
                + "their village's claimed rectangle, where the old spawner could not see them");
            Console.WriteLine($"    {wrights} village(s) whose mayor bought a higher tier stand a wright at the fixture's stall");
            if (missing.Count > 0)
            {
                return false;
            }

            // Once no worker is missing, the check passes only if at least one worked building
            // stood outside its claim. Otherwise the layout never tested that case, and the check
            // fails.
            if (outside > 0)
            {
                return true;
            }

            Console.WriteLine("    the fixture never stood a worked building outside a village's claimed rectangle - it proves nothing; stand the hall further out");
            return false;
        }
        finally
        {
            // Cleanup clears the installed tiers, restores the saved override and resets the
            // caches so that later checks see the default layouts. A failed directory delete is
            // ignored, so the cleanup itself never fails the check.
            VillageTiers.Clear();
            Paths.SettlementsOverride = previous;
            SettlementLayouts.Reset();
            BiomeRules.Reset();
            try
            {
                Directory.Delete(root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
