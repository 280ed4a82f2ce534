/*
 * Runs a series of named checks on wild flax: where it may grow, how stands are sown and spaced,
 * how the keeper streams them in round the player, and how a plant is gathered, respawns and
 * survives a save. Each check is a lambda handed to Check, and what Check returns is added to a
 * running failure count. All checks share one FlaxWorlds, from which they take generators, ground
 * and surveyed blocks by seed. Many checks call WildFlax.Judge or FlaxSurvey twice, once with a
 * gate in force and once with that gate named in the Gates argument, which lists the gates to
 * leave out. The pair shows that this gate, and nothing else, refuses the column. The method ends
 * by clearing the patience table in ResourceSpots and printing a summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Runs every wild flax check in the order written and returns how many failed, so zero means
    /// all passed; a failing check does not stop the ones after it.
    /// </summary>
    public static int RunWildFlaxChecks()
    {
        int failures = 0;
        // One FlaxWorlds serves every check below, each asking it for a generator, ground or
        // surveyed block by seed, so the checks share what it hands out.
        var worlds = new FlaxWorlds();

        failures += Check("flax grows where BOTH classifications say plains or forest, and nowhere else", () =>
        {
            // The two biomes flax accepts, tested against both the natural and the landform
            // classification of a column.
            Biome[] level = [Biome.Plains, Biome.Forest];
            // Every enum value is paired with every other, so each of the N×N pairings is judged:
            // (Plains, Forest) must grow and (Plains, Desert) must not.
            foreach (Biome natural in Enum.GetValues<Biome>())
                foreach (Biome landform in Enum.GetValues<Biome>())
                {
                    bool expect = level.Contains(natural) && level.Contains(landform);
                    if (WildFlax.Grows(natural, landform) != expect)
                    {
                        // The method's answer was the opposite of expect, so printing !expect
                        // shows what it actually returned.
                        Console.WriteLine($"    Grows({natural}, {landform}) said {!expect}");
                        return false;
                    }
                }
            // no plains or forest in any pairing is a column flax refuses
            foreach (Biome other in new[] { Biome.Mountains, Biome.MegaMountains, Biome.WickedPlains,
                Biome.Beach, Biome.Desert, Biome.Tundra, Biome.Ocean, Biome.Sporewood, Biome.Hollows, Biome.FloatingIslands })
                foreach (Biome level1 in level)
                    if (WildFlax.Grows(other, level1) || WildFlax.Grows(level1, other) || WildFlax.Grows(other, other))
                    {
                        Console.WriteLine($"    flax grows on {other}");
                        return false;
                    }
            // WickedPlains is its own enum value and must not count as plains, while a mixed
            // plains-and-forest pairing must still grow.
            return !WildFlax.Grows(Biome.WickedPlains, Biome.WickedPlains)
                && WildFlax.Grows(Biome.Plains, Biome.Plains)
                && WildFlax.Grows(Biome.Forest, Biome.Forest)
                && WildFlax.Grows(Biome.Plains, Biome.Forest);
        });

        failures += Check("a survey of plains and forest on two seeds finds flax on dry, open, grassy, unclaimed ground only", () =>
        {
            // Every plant from both seeds and both markouts, gathered for the shape and rotation
            // counts at the end.
            var planted = new List<WildFlax.Plant>();
            int onPlains = 0, onForest = 0;
            var shot = new List<string>();
            // Maps each reason FlaxAudit gives for a misplaced plant to how many plants it named;
            // any entry at all fails the check.
            var placed = new Dictionary<string, int>();
            // Filled by FlaxAudit with a count for each block type plants stand on, and read
            // afterwards for each of the four grass kinds.
            var onBlock = new Dictionary<BlockType, int>();
            foreach (int seed in FlaxSeeds)
                foreach (string markout in new[] { "plains", "forest" })
                {
                    // Block gives null when the seed has no area of that markout that is all of
                    // one kind, and there is then nothing to survey.
                    var block = worlds.Block(seed, markout);
                    if (block == null) { Console.WriteLine($"    seed {seed} has no {markout} all of one kind to survey"); return false; }
                    Console.WriteLine($"    {block} (round {block.Site.X},{block.Site.Z})");
                    // A separate generator on the same seed, used to audit the plants and to read
                    // the biome each one stands on.
                    var fresh = worlds.Open(seed);
                    // The empty collection stands for the road pieces; each (reason, count) the
                    // audit yields is added into placed.
                    foreach (var (why, many) in FlaxAudit(fresh, worlds.OpenGround(seed), block.Plants, [], shot, onBlock))
                        placed[why] = placed.GetValueOrDefault(why) + many;
                    foreach (var plant in block.Plants)
                    {
                        // Plants on a natural biome other than plains or forest add to neither
                        // count; the audit above is what flags them.
                        var natural = FlaxNatural(fresh, plant);
                        if (natural == Biome.Plains) onPlains++;
                        else if (natural == Biome.Forest) onForest++;
                    }
                    planted.AddRange(block.Plants);
                }

            foreach (string line in shot) Console.WriteLine("    " + line);
            // Any audit reason at all means a plant stood where a rule forbids it, so the check
            // fails after printing the tally.
            if (placed.Count > 0)
            {
                Console.WriteLine("    " + string.Join(", ", placed.Select(p => $"{p.Key} x{p.Value}")));
                return false;
            }
            Console.WriteLine($"    {onPlains} plants stand on plains and {onForest} on forest");
            // Both biomes must hold at least one plant, so a survey that only ever lands on one of
            // them does not pass.
            if (onPlains == 0 || onForest == 0) return false;

            float floorOfDensity = 0.16f, roofOfDensity = 0.23f;
            if (floorOfDensity > roofOfDensity) return false;

            // Per seed, stands per square kilometre of plains must fall between 150 and 700: for
            // example 40 stands over 0.1 km² gives 400 and passes.
            foreach (int seed in FlaxSeeds)
            {
                var surveyed = worlds.Block(seed, "plains");
                var wood = worlds.Block(seed, "forest");
                double stands = surveyed.Stands / surveyed.Km2;
                Console.WriteLine($"    seed {seed}: {stands:0} stands to the square kilometre of plains, {surveyed.PerKm2:0} plants against {wood.PerKm2:0} in the forest");
                if (stands < 150 || stands > 700) return false;
                // Plains must carry more plants per square kilometre than the forest on the same
                // seed, an equal count failing.
                if (surveyed.PerKm2 <= wood.PerKm2) return false;
            }

            // Each of the four grass block kinds must have at least one plant on it, so no kind of
            // grass is left out.
            foreach (BlockType ground in new[] { BlockType.GrassPlains, BlockType.GrassPlainsDry, BlockType.GrassForest, BlockType.GrassForestDeep })
                if (onBlock.GetValueOrDefault(ground) <= 0) { Console.WriteLine($"    no plant stands on {ground}"); return false; }

            // Plants are told apart by asset id, one per pit shape; outcrop, cluster and scree are
            // counted as clumps, tufts and patches.
            int clumps = planted.Count(p => p.AssetId == ResourceSpots.PitAsset(ResourceKind.Flax, PitShape.Outcrop));
            int tufts = planted.Count(p => p.AssetId == ResourceSpots.PitAsset(ResourceKind.Flax, PitShape.Cluster));
            int patches = planted.Count(p => p.AssetId == ResourceSpots.PitAsset(ResourceKind.Flax, PitShape.Scree));
            Console.WriteLine($"    {clumps} clumps, {tufts} tufts, {patches} patches");
            // The shapes must fall in strict order with patches present, and exactly four distinct
            // rotations must appear across all plants.
            return clumps > tufts && tufts > patches && patches > 0
                && planted.Select(p => p.Rotation).Distinct().Count() == 4;
        });

        failures += Check("the Wicked Plains grow none, and the biome gate is all that says so", () =>
        {
            int seed = FlaxSeeds[0];
            var generator = worlds.Open(seed);
            // FlaxSite gives a nullable position inside an area of that kind, or null when the
            // seed has none.
            var plains = FlaxSite(generator, "wicked");
            if (plains == null) { Console.WriteLine($"    seed {seed} has no Wicked Plains all of one kind"); return false; }
            var ground = worlds.OpenGround(seed);

            // Both surveys leave the road gate out; the second also leaves out the biome gate, so
            // any difference is the biome gate's work.
            var withIt = FlaxSurvey("wicked plains", generator, ground, plains.Value, WildFlax.Gates.Road);
            var without = FlaxSurvey("wicked plains, biome gate off", generator, ground, plains.Value, WildFlax.Gates.Biome | WildFlax.Gates.Road);
            // Only plants whose column reads WickedPlains are counted, since a survey near the
            // area may also take in ordinary plains.
            int grew = withIt.Plants.Count(p => FlaxNatural(generator, p) == Biome.WickedPlains);
            int would = without.Plants.Count(p => FlaxNatural(generator, p) == Biome.WickedPlains);
            Console.WriteLine($"    {withIt}: {grew} of them in the Wicked Plains");
            Console.WriteLine($"    {without}: {would} of them in the Wicked Plains");
            // None may grow with the gate and at least one must grow without it, or the gate has
            // not been shown to be the cause.
            if (grew != 0 || would == 0) return false;

            // the same columns, judged one at a time, with and without the biome gate
            int columns = 0, restored = 0, refused = 0;
            // A 65 by 65 grid nine voxels apart over ±288 round the site; columns whose natural
            // biome is not WickedPlains are passed over.
            for (int dz = -288; dz <= 288; dz += 9)
                for (int dx = -288; dx <= 288; dx += 9)
                {
                    int x = plains.Value.X + dx, z = plains.Value.Z + dz;
                    if (generator.NaturalBiome(x, z) != Biome.WickedPlains) continue;
                    columns++;
                    // restored counts wicked columns that grow with the biome gate in force and
                    // must stay zero; refused counts those that would grow with it left out and
                    // must be positive.
                    if (WildFlax.Judge(generator, ground, x, z, out _, WildFlax.Gates.Road) == WildFlax.Verdict.Grows) restored++;
                    if (WildFlax.Judge(generator, ground, x, z, out _, WildFlax.Gates.Biome | WildFlax.Gates.Road) == WildFlax.Verdict.Grows) refused++;
                }
            Console.WriteLine($"    {columns} wicked columns: {restored} take flax, {refused} would without the biome gate");
            return columns > 0 && restored == 0 && refused > 0;
        });

        failures += Check("a biome the Gamemaker has switched off does not grow flax: a desert turned to plains is still a desert's ground", () =>
        {
            int seed = FlaxSeeds[0];
            var generator = worlds.Open(seed);
            // The pattern binds site and fails the check at once when no desert area of one kind
            // is found.
            if (FlaxSite(generator, "desert") is var site && site == null) { Console.WriteLine($"    seed {seed} has no desert all of one kind"); return false; }

            // A fresh folder named with a new GUID, so two runs never write into the same place.
            string folder = Path.Combine(Path.GetTempPath(), "belnozo_flax_biomes_" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                // A biome rule file that marks Desert as switched off, loaded and adopted as the
                // rules every lookup uses from here on.
                File.WriteAllText(Path.Combine(folder, "Desert.json"), """{ "id": "Desert", "enabled": false }""");
                var rules = new BiomeDatabase(folder);
                rules.Load();
                // Adopt changes rules beyond this check, which is why the finally block resets
                // them before any later check runs.
                BiomeRules.Adopt(rules);

                int cols = 0, reads = 0;
                // A 37 by 37 grid sixteen voxels apart; a column counts as turned when its natural
                // biome reads Plains while its landform still reads Desert.
                for (int dz = -288; dz <= 288; dz += 16)
                    for (int dx = -288; dx <= 288; dx += 16)
                    {
                        cols++;
                        if (generator.NaturalBiome(site.Value.X + dx, site.Value.Z + dz) == Biome.Plains
                            && generator.LandformBiome(site.Value.X + dx, site.Value.Z + dz) == Biome.Desert) reads++;
                    }
                Console.WriteLine($"    {reads} of {cols} columns round ({site.Value.X},{site.Value.Z}) read as plains over desert");
                // At least half the grid must be turned, or the site does not test what the check
                // claims; with 1369 columns that is 684.
                if (reads < cols / 2) return false;

                // The ground is built on this generator after the desert rule is adopted, so its
                // reads follow the switched-off biome.
                var ground = new FlaxGround(generator);
                var withIt = FlaxSurvey("switched-off desert", generator, ground, site.Value, WildFlax.Gates.Road);
                var without = FlaxSurvey("switched-off desert, classifications off", generator, ground, site.Value,
                    WildFlax.Gates.Biome | WildFlax.Gates.Road);
                Console.WriteLine($"    {withIt}");
                Console.WriteLine($"    {without}");
                // Naming Biome among the skipped gates leaves out both classifications, so the
                // second survey must find plants where the first finds none.
                if (withIt.Plants.Count != 0 || without.Plants.Count == 0) return false;

                // the column gate itself on every turned column, with and without the classifications
                int turned = 0, grows = 0, ignored = 0;
                for (int dz = -288; dz <= 288; dz += 9)
                    for (int dx = -288; dx <= 288; dx += 9)
                    {
                        int x = site.Value.X + dx, z = site.Value.Z + dz;
                        // Only columns read as plains over desert are judged, so the counts speak
                        // of turned ground alone.
                        if (generator.NaturalBiome(x, z) != Biome.Plains || generator.LandformBiome(x, z) != Biome.Desert) continue;
                        turned++;
                        if (WildFlax.Judge(generator, ground, x, z, out _, WildFlax.Gates.Road) == WildFlax.Verdict.Grows) grows++;
                        if (WildFlax.Judge(generator, ground, x, z, out _, WildFlax.Gates.Biome | WildFlax.Gates.Road) == WildFlax.Verdict.Grows) ignored++;
                    }
                Console.WriteLine($"    {turned} turned columns: {grows} take flax, {ignored} would without the classifications");
                // No turned column may grow with the classifications in force, and some must grow
                // without them.
                return turned > 0 && grows == 0 && ignored > 0;
            }
            finally
            {
                // Resetting in finally puts the default biome rules back even when the check
                // returns early or throws.
                BiomeRules.Reset();
                // A folder that cannot be removed is left behind rather than turning cleanup into
                // a failure.
                try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
            }
        });

        failures += Check("the survey can tell: with the sky and clearance gates off it finds plants under crowns and among the flowers", () =>
        {
            int seed = FlaxSeeds[0];
            var generator = worlds.Open(seed);
            var ground = worlds.OpenGround(seed);
            var block = worlds.Block(seed, "plains");

            // Each survey leaves out one gate besides the road gate: the sky gate for shaded, the
            // clearance gate (Air) for crowded.
            var shaded = FlaxSurvey("plains, sky gate off", generator, ground, block.Site, WildFlax.Gates.Sky | WildFlax.Gates.Road);
            var crowded = FlaxSurvey("plains, clearance gate off", generator, ground, block.Site, WildFlax.Gates.Air | WildFlax.Gates.Road);
            // The same audit that must find nothing in a normal survey is asked here for its
            // shaded and crowded tallies, no log or block count wanted.
            int underCover = FlaxAudit(generator, ground, shaded.Plants, [], null, null).GetValueOrDefault("shaded");
            int amongFlowers = FlaxAudit(generator, ground, crowded.Plants, [], null, null).GetValueOrDefault("crowded");

            Console.WriteLine($"    sky gate off: {shaded.Plants.Count} plants against {block.Plants.Count}, {underCover} under something opaque");
            Console.WriteLine($"    clearance gate off: {crowded.Plants.Count} plants, {amongFlowers} with something standing over their feet");
            // Both tallies must be positive, proving the audit would notice plants under cover or
            // in a crowd if the gates let them through.
            return underCover > 0 && amongFlowers > 0;
        });

        failures += Check("the gates read the world's own blocks: sand for grass, a stone on the foot, a roof over the stand, each refuses", () =>
        {
            int seed = FlaxSeeds[0];
            var generator = worlds.Open(seed);
            var ground = worlds.OpenGround(seed);
            // The first plant of the surveyed plains block gives a column known to grow, whose
            // ground the edits below change one block at a time.
            var plant = worlds.Block(seed, "plains").Plants[0];
            int x = (int)MathF.Floor(plant.At.X), z = (int)MathF.Floor(plant.At.Z);
            // A local judge with no gates skipped, so every gate speaks; y comes back as the
            // height of the grass block the plant would stand on.
            WildFlax.Verdict Judged(out int y) => WildFlax.Judge(generator, ground, x, z, out y);

            try
            {
                // The plant stands one block above the floor the judge reports, so floor + 1 must
                // equal the plant's height before any edit.
                if (Judged(out int floor) != WildFlax.Verdict.Grows || floor + 1 != (int)plant.At.Y) return false;

                // Each edit is undone at once with Restore, so each verdict sees exactly one
                // changed block.
                ground.Edit(x, floor, z, BlockType.Sand);
                var onSand = Judged(out _);
                ground.Restore();

                ground.Edit(x, floor + 1, z, BlockType.Stone);          // a wall where the stem is
                var inStone = Judged(out _);
                ground.Restore();

                // Stone on the third course still counts as crowding, so the clearance reaches
                // floor + 1 to floor + 3.
                ground.Edit(x, floor + 3, z, BlockType.Stone);
                var underBlock = Judged(out _);
                ground.Restore();

                // One block higher, at floor + 4, the same stone is a roof and the verdict turns
                // from Crowded to Shaded.
                ground.Edit(x, floor + 4, z, BlockType.Stone);
                var roofed = Judged(out _);
                ground.Restore();

                // Stone at floor + GroundY must also shade, so the sky gate looks further up than
                // the roof course.
                ground.Edit(x, floor + GroundY, z, BlockType.Stone);
                var past = Judged(out _);
                ground.Restore();

                Console.WriteLine($"    sand {onSand}, stone on the foot {inStone}, stone on the third course {underBlock}, roof {roofed}, crown {past}");
                return onSand == WildFlax.Verdict.NotGrass && inStone == WildFlax.Verdict.Crowded
                    && underBlock == WildFlax.Verdict.Crowded && roofed == WildFlax.Verdict.Shaded && past == WildFlax.Verdict.Shaded;
            }
            finally
            {
                // Restores again in case an early return left an edit in place on the shared
                // ground.
                ground.Restore();
            }
        });

        failures += Check("flax keeps its feet dry: a river's bank is refused, and the water gate is what refuses it", () =>
        {
            int seed = FlaxSeeds[0];
            var generator = worlds.Open(seed);
            var ground = worlds.OpenGround(seed);

            int inView = 0, grown = 0, refused = 0, unguarded = 0;
            // A grid sixteen voxels apart over ±2400, stopping once 80 bank columns have been
            // judged.
            for (int z = -2400; z <= 2400 && inView < 80; z += 16)
                for (int x = -2400; x <= 2400 && inView < 80; x += 16)
                {
                    // A bank column lies within four voxels of a river but not within one, so the
                    // river bed itself is left out.
                    if (!generator.RiverWithin(x, z, 4f) || generator.RiverWithin(x, z, 1f)) continue;
                    // Columns whose pairing of classifications refuses flax are skipped, so the
                    // biome gate plays no part in the verdicts.
                    if (!WildFlax.Grows(generator.NaturalBiome(x, z), generator.LandformBiome(x, z))) continue;
                    if (generator.NaturalHeight(x, z) <= 108) continue; // a bank under water has no dry floor
                    inView++;
                    var withIt = WildFlax.Judge(generator, ground, x, z, out _, WildFlax.Gates.Road);
                    if (withIt == WildFlax.Verdict.Grows) grown++;
                    if (withIt == WildFlax.Verdict.Wet) refused++;
                    // Leaving the water gate out as well must let some bank columns grow, showing
                    // that gate is what refused them.
                    if (WildFlax.Judge(generator, ground, x, z, out _, WildFlax.Gates.Water | WildFlax.Gates.Road) == WildFlax.Verdict.Grows)
                        unguarded++;
                }

            Console.WriteLine($"    {inView} bank columns: {grown} take flax, {refused} refused as wet, {unguarded} would take it without the water gate");
            // At least 20 bank columns must be found, none may grow, and every one must be refused
            // as Wet.
            return inView >= 20 && grown == 0 && refused == inView && unguarded > 0;
        });

        failures += Check("flax keeps off a camp's ground, and the claim gate is what does it", () =>
        {
            int seed = FlaxSeeds[0];
            var block = worlds.Block(seed, "plains");
            // Two cobble blocks 200 voxels apart give the camp a wide footprint, which the check
            // needs to reach at least 100 voxels.
            var blueprint = new PoiBlueprint { Id = "poi_flax_probe", Name = "Flax Probe Camp", Tier = 1,
                Blocks = [new() { X = -100, Y = 0, Z = 0, Block = BlockType.Cobble }, new() { X = 100, Y = 0, Z = 0, Block = BlockType.Cobble }] };
            // A generator of its own, so the camp overlaid on it touches no generator the other
            // checks take from worlds.
            var generator = new TerrainGenerator(seed);
            var camp = new PoiFeature(blueprint, block.Site.X, block.Site.Z, generator.NaturalHeight(block.Site.X, block.Site.Z), generator);
            // The camp is laid on the generator's features, which is where the claim gate reads
            // claimed ground from.
            generator.Features.Overlay([camp]);

            var ground = new FlaxGround(generator);
            // Road and village gates are left out in both surveys; only the claim gate differs
            // between them.
            var claimed = FlaxSurvey("camp, claim gate on", generator, ground, block.Site, WildFlax.Gates.Road | WildFlax.Gates.Village);
            var free = FlaxSurvey("camp, claim gate off", generator, ground, block.Site, WildFlax.Gates.Claim | WildFlax.Gates.Road | WildFlax.Gates.Village);
            var fromClaim = FlaxAudit(generator, ground, claimed.Plants, [], null, null);
            var fromNothing = FlaxAudit(generator, ground, free.Plants, [], null, null);
            Console.WriteLine($"    a camp clearing {camp.ContentReach} voxels round it: {claimed}, {fromClaim.GetValueOrDefault("claimed")} on its ground");
            Console.WriteLine($"    {free}, {fromNothing.GetValueOrDefault("claimed")} on its ground");

            // The claim gate must keep every plant off the camp's ground, while without it the
            // survey finds more plants, some on that ground.
            return camp.ContentReach >= 100 && fromClaim.GetValueOrDefault("claimed") == 0
                && free.Plants.Count > claimed.Plants.Count && fromNothing.GetValueOrDefault("claimed") > 0;
        });

        failures += Check("beside a road and a village, flax keeps off claimed ground, the road's reach and the village's keep-out", () =>
        {
            int seed = FlaxSeeds[1];
            // Plan lays out the seed's roads and villages; Planned and PlannedGround then give its
            // generator and ground.
            worlds.Plan(seed);
            var generator = worlds.Planned;
            var ground = worlds.PlannedGround;
            // Spawn is a nullable point on a road; a seed without one cannot place the survey
            // beside a road.
            if (worlds.Spawn is not var (cx, cz)) { Console.WriteLine("    the seed has no road to begin on"); return false; }

            // Gates.None leaves every gate in force, road, village and claim included.
            var atRoad = FlaxSurvey("planned, at the road", generator, ground, (cx, cz), WildFlax.Gates.None);
            // The road pieces round the survey's cell, passed to the audit so it can name any
            // plant standing within a road's reach.
            var roads = FlaxRoadsNear(generator, atRoad.CellX, atRoad.CellZ);
            var shot = new List<string>();
            var reasons = FlaxAudit(generator, ground, atRoad.Plants, roads, shot, null);
            Console.WriteLine($"    {atRoad} ({roads.Count} road pieces stand round it)");
            foreach (string line in shot) Console.WriteLine("    " + line);
            // The audit must name no reason for any plant, and the survey must not be empty.
            if (reasons.Count > 0 || atRoad.Plants.Count == 0) return false;

            // the survey at the road with the works gates off finds plants there, so those plants were stood and taken away
            var freeAt = FlaxSurvey("planned, at the road, works gates off", generator, ground, (cx, cz),
                WildFlax.Gates.Claim | WildFlax.Gates.Road | WildFlax.Gates.Village);
            var freeReasons = FlaxAudit(generator, ground, freeAt.Plants, roads, null, null);
            Console.WriteLine($"    {freeAt}: {string.Join(", ", freeReasons.Select(r => $"{r.Key} x{r.Value}"))}");
            // Leaving the works gates out must add plants, and at least one of those must be
            // tagged claimed, road or village.
            return freeAt.Plants.Count > atRoad.Plants.Count
                && freeReasons.GetValueOrDefault("claimed") + freeReasons.GetValueOrDefault("road") + freeReasons.GetValueOrDefault("village") > 0;
        });

        failures += Check("the road gate refuses a column within a road's reach and no other, the village gate one within its keep-out", () =>
        {
            int seed = FlaxSeeds[1];
            worlds.Plan(seed);
            var generator = worlds.Planned;
            var ground = worlds.PlannedGround;
            var (cx, cz) = worlds.Spawn.Value;

            var roads = FlaxRoadsNear(generator, WildFlax.CellOf(cx) - 6, WildFlax.CellOf(cz) - 6);
            // A column counts as within a road's reach when it is no more than the widest road
            // cross-section plus four voxels from a centreline.
            float reach = RoadSource.MaxCrossSection + 4f;
            int inside = 0, outside = 0, wrong = 0;

            // A 49 by 49 grid five voxels apart over ±120 round the spawn point.
            for (int dz = -120; dz <= 120; dz += 5)
                for (int dx = -120; dx <= 120; dx += 5)
                {
                    int x = cx + dx, z = cz + dz;
                    // gap becomes the shortest distance from the column to any segment of any road
                    // centreline nearby.
                    float gap = float.MaxValue;
                    foreach (var road in roads)
                        for (int p = 0; p + 1 < road.Centreline.Count; p++)
                            gap = Math.Min(gap, FlaxDistanceToSegment(new Vector2(x, z), road.Centreline[p], road.Centreline[p + 1]));

                    // Every gate but the road gate is left out, so the verdict can only be
                    // NearRoad or Grows.
                    var verdict = WildFlax.Judge(generator, ground, x, z, out _,
                        WildFlax.Gates.Biome | WildFlax.Gates.Claim | WildFlax.Gates.Water | WildFlax.Gates.Grass | WildFlax.Gates.Air | WildFlax.Gates.Sky | WildFlax.Gates.Village);
                    // Columns within 1.5 voxels of the reach on either side are not judged,
                    // leaving room for rounding: were reach 14, a gap of 12.5 or less must be
                    // NearRoad and one of 15.5 or more must grow.
                    if (gap <= reach - 1.5f)
                    {
                        inside++;
                        if (verdict != WildFlax.Verdict.NearRoad) { wrong++; Console.WriteLine($"    ({x},{z}) is {gap:0.0} from a road and was {verdict}"); }
                    }
                    else if (gap >= reach + 1.5f)
                    {
                        outside++;
                        if (verdict != WildFlax.Verdict.Grows) { wrong++; Console.WriteLine($"    ({x},{z}) is {gap:0.0} from a road and was {verdict}"); }
                    }
                }
            Console.WriteLine($"    {inside} columns within the road's reach, {outside} beyond it, {wrong} answered wrongly");
            if (wrong > 0 || inside == 0 || outside == 0) return false;

            // the village's keep-out: a column inside it is NearVillage, one outside it grows
            if (generator.Settlements.Nearest(cx, cz, 6) is not { } village)
            { Console.WriteLine("    no village stands near the road"); return false; }
            // A village's own KeepOut is used when it is finite; otherwise it is worked out from
            // the village with KeepOutFor.
            float reachOfVillage = float.IsFinite(village.KeepOut) ? village.KeepOut : VillageFootprint.KeepOutFor(in village, null);

            inside = 0; outside = 0; wrong = 0;
            // Six rings, at 40 voxels, three and twelve either side of the keep-out, and 60 beyond
            // it, each sampled at 16 angles 22.5 degrees apart, for 96 columns.
            foreach (float dist in new[] { 40f, reachOfVillage - 12f, reachOfVillage - 3f, reachOfVillage + 3f, reachOfVillage + 12f, reachOfVillage + 60f })
                for (int angle = 0; angle < 16; angle++)
                {
                    // The cast to int truncates toward zero, so a column can sit up to a voxel
                    // nearer the village than dist.
                    var x = village.X + (int)(dist * Math.Cos(angle * Math.PI / 8));
                    var z = village.Z + (int)(dist * Math.Sin(angle * Math.PI / 8));

                    // the villages of the cells round the column: a column on the edge of any keep-out is left out,
                    // one inside any keep-out must be refused
                    bool shared = false, sharedDisc = false;
                    // Every village in the 3 by 3 feature cells round the column is tested, since
                    // a neighbour's keep-out can reach over this one.
                    int fcx = FeaturePlanner.CellOf(x), fcz = FeaturePlanner.CellOf(z);
                    for (int dcz = fcz - 1; dcz <= fcz + 1; dcz++)
                        for (int dcx = fcx - 1; dcx <= fcx + 1; dcx++)
                        {
                            if (generator.Settlements.In(dcx, dcz) is not { } neighbour) continue;
                            float oKeep = float.IsFinite(neighbour.KeepOut) ? neighbour.KeepOut : VillageFootprint.KeepOutFor(in neighbour, null);
                            double oDist = Math.Sqrt((double)(x - neighbour.X) * (x - neighbour.X) + (double)(z - neighbour.Z) * (z - neighbour.Z));
                            // A column within 1.5 voxels of any village's rim is skipped, and one
                            // inside any keep-out is expected to be refused.
                            if (Math.Abs(oDist - oKeep) <= 1.5) sharedDisc = true;
                            else if (oDist < oKeep) shared = true;
                        }
                    if (sharedDisc) continue;
                    bool insideReach = shared;

                    // Every gate but the village gate is left out, so the verdict can only be
                    // NearVillage or Grows.
                    var verdict = WildFlax.Judge(generator, ground, x, z, out _,
                        WildFlax.Gates.Biome | WildFlax.Gates.Claim | WildFlax.Gates.Water | WildFlax.Gates.Grass | WildFlax.Gates.Air | WildFlax.Gates.Sky | WildFlax.Gates.Road);
                    if (insideReach) { inside++; if (verdict != WildFlax.Verdict.NearVillage) wrong++; }
                    else { outside++; if (verdict != WildFlax.Verdict.Grows) wrong++; }
                }
            Console.WriteLine($"    keep-out {reachOfVillage:0} voxels: {inside} columns inside it, {outside} outside, {wrong} answered wrongly");
            return wrong == 0 && inside > 0 && outside > 0;
        });

        failures += Check("a stand is sown from its seed and cell alone: the same seed the same plants, another seed others", () =>
        {
            int seed = FlaxSeeds[0], other = FlaxSeeds[1];

            // the pure sowing, cell by cell: the same seed proposes the stand again, another seed proposes different ones
            int different = 0, cells = 0;
            // 1600 cells from -20 to 19 on each axis; Sow must give the same sequence twice for
            // the same seed, cell and centre.
            for (int gz = -20; gz < 20; gz++)
                for (int gx = -20; gx < 20; gx++)
                {
                    var (x, z) = WildFlax.Centre(seed, gx, gz);
                    var first = WildFlax.Sow(seed, gx, gz, x, z);
                    if (!first.SequenceEqual(WildFlax.Sow(seed, gx, gz, x, z))) return false;
                    var (ox, oz) = WildFlax.Centre(other, gx, gz);
                    // The other seed's own centre is used, so the comparison is between two stands
                    // as each seed would really sow them.
                    if (!first.SequenceEqual(WildFlax.Sow(other, gx, gz, ox, oz))) different++;
                    cells++;
                }
            Console.WriteLine($"    the same cell under another seed is a different stand in {different} of {cells} cells");
            // At least nine in ten cells must differ under the other seed: 1440 of 1600.
            if (different < cells * 9 / 10) return false;

            // per world: a fresh generator on the same seed lays the same plants on a plains column
            var surveyed = worlds.Block(seed, "plains");
            // A generator built from scratch on the same seed must survey the same plants at the
            // same site, in the same order.
            var fresh = TerrainGenerator.Unplanned(seed);
            var again = FlaxSurvey("plains again", fresh, new FlaxGround(fresh), surveyed.Site, WildFlax.Gates.Road);
            var keys = FlaxKeys(surveyed.Plants);
            var keysAgain = FlaxKeys(again.Plants);
            Console.WriteLine($"    {keys.Count} plants, and {keysAgain.Count} from a generator made afresh");
            if (keys.Count == 0 || !keys.SequenceEqual(keysAgain)) return false;

            var otherWorld = TerrainGenerator.Unplanned(other);
            var otherKeep = FlaxSurvey("plains, other seed", otherWorld, new FlaxGround(otherWorld), surveyed.Site, WildFlax.Gates.Road);
            // The other seed surveyed at the same site must give a different set of plants.
            return !keys.SequenceEqual(FlaxKeys(otherKeep.Plants));
        });

        failures += Check("a stand keeps its distance from every other: the field's two metres, across a cell's edge too", () =>
        {
            int seed = FlaxSeeds[0];
            int pairs = 0, stands = 0, tooDense = 0, strays = 0, middlesNearAnEdge = 0;
            var every = new List<(int x, int z)>();
            // 576 cells of 48 voxels, cell gx covering x from gx*48 to gx*48 + 47.
            for (int gz = 0; gz < 24; gz++)
                for (int gx = 0; gx < 24; gx++)
                {
                    var (x, z) = WildFlax.Centre(seed, gx, gz);
                    int cell = gx * 48, row = gz * 48, inside = 47;
                    // A middle nearer than nine voxels to any edge of its cell is counted: in cell
                    // 1, spanning 48 to 95, a middle at x = 55 is only 7 in.
                    if (Math.Min(Math.Min(x - cell, cell + inside - x), Math.Min(z - row, row + inside - z)) < 9)
                        middlesNearAnEdge++;
                    var plants = WildFlax.Sow(seed, gx, gz, x, z);
                    stands++;
                    // A stand of more than seven plants counts against the check, as does any
                    // plant outside its own cell.
                    if (plants.Count > 7) tooDense++;
                    foreach (var plant in plants)
                    {
                        every.Add((plant.X, plant.Z));
                        if (plant.X < cell || plant.X > cell + inside || plant.Z < row || plant.Z > row + inside) strays++;
                    }
                }
            Console.WriteLine($"    {stands} stands of {(double)every.Count / stands:0.0} plants on average; {middlesNearAnEdge} middles too near an edge, {strays} plants outside their cell, {tooDense} stands of more than seven");
            // Averaging below four plants per stand also fails, so a sparse field cannot pass the
            // spacing test.
            if (middlesNearAnEdge != 0 || strays != 0 || tooDense != 0 || every.Count < stands * 4) return false;

            for (int a = 0; a < every.Count; a++)
                for (int b = a + 1; b < every.Count; b++)
                {
                    int dx = every[a].x - every[b].x, dz = every[a].z - every[b].z;
                    // The pairwise test runs over every plant of every cell, so plants in
                    // neighbouring cells are checked against each other too.
                    if (Math.Abs(dx) > FlaxBlockSize || Math.Abs(dz) > FlaxBlockSize) continue; // nothing this far apart is near
                    pairs++;
                    // A squared distance under 16 means two plants closer than four voxels.
                    if (dx * dx + dz * dz < 16)
                    { Console.WriteLine($"    plants at {every[a]} and {every[b]} stand {Math.Sqrt(dx * dx + dz * dz):0.0} voxels apart"); return false; }
                }
            Console.WriteLine($"    {every.Count} proposed plants in 576 cells, {pairs} near pairs, none closer than 4 voxels");
            return every.Count > 1000;
        });

        failures += Check("a cell whose ground has not streamed in is asked again, never kept as empty, and plans nothing while it waits", () =>
        {
            int seed = FlaxSeeds[0];
            // The middle of the cell holding the plains site, the point every keeper below is
            // updated round.
            var here = FlaxCellMiddle(worlds.Block(seed, "plains").Site);

            var generator = new TerrainGenerator(seed);
            generator.NaturalHeight(0, 0);                              // the token column's own plan, done before the count starts
            // ColdPlans is read before and after, so any cell planned while the ground is absent
            // shows as a difference.
            int before = generator.Features.ColdPlans;
            // A Streamed test that answers false everywhere makes every column look not yet
            // loaded.
            var withClaims = new FlaxGround(generator) { Streamed = (x, z) => false };
            var asleep = new WildFlax(generator, withClaims);
            // GroundY updates of a quarter second each; the cells must stay pending with nothing
            // sown.
            for (int frame = 0; frame < GroundY; frame++) asleep.Update(here, 0.25f);
            Console.WriteLine($"    waiting: {asleep.Pending} cells pending, {asleep.Standing.Count} plants, {withClaims.Reads} block reads, {generator.Features.ColdPlans - before} cells planned");
            if (asleep.Pending == 0 || asleep.Standing.Count != 0) return false;
            // While waiting, the keeper may neither read a block nor plan a cell.
            if (withClaims.Reads != 0L || generator.Features.ColdPlans != before) return false;

            // the column gate on the same unstreamed ground answers Unloaded everywhere, plans nothing and reads no block
            int columns = 0, waiting = 0;
            // A 25 by 25 grid eight voxels apart round the middle; every column must answer
            // Unloaded.
            for (int dz = -96; dz <= 96; dz += 8)
                for (int dx = -96; dx <= 96; dx += 8)
                {
                    columns++;
                    if (WildFlax.Judge(generator, withClaims, (int)here.X + dx, (int)here.Z + dz, out _, WildFlax.Gates.None) == WildFlax.Verdict.Unloaded) waiting++;
                }
            Console.WriteLine($"    the column gate: {waiting} of {columns} answered not-yet, {generator.Features.ColdPlans - before} cells planned, {withClaims.Reads} block reads");
            if (waiting != columns || withClaims.Reads != 0L || generator.Features.ColdPlans != before) return false;

            // and the same streaming: nothing lands while the ground is absent, the whole window once it is, the same plants a keeper laid from the start
            var world = worlds.Open(seed);
            var ground = new FlaxGround(world) { Streamed = (x, z) => false };
            // The keeper leaves out the road gate, as the surveys above do, so its plants can be
            // compared with theirs.
            var keeping = new WildFlax(world, ground) { Skip = WildFlax.Gates.Road };
            for (int frame = 0; frame < GroundY; frame++) keeping.Update(here, 0.25f);
            if (keeping.Pending == 0 || keeping.Standing.Count != 0) return false;
            // Clearing Streamed lets the ground answer as loaded, and the pending cells are asked
            // again on the next updates.
            ground.Streamed = null;
            // FlaxSettle updates the keeper until it is done and returns how many updates that
            // took.
            int updates = FlaxSettle(keeping, here, 0.25f);

            var awakeKeeper = new WildFlax(world, ground) { Skip = WildFlax.Gates.Road };
            FlaxSettle(awakeKeeper, here, 0.25f);
            var laid = FlaxKeys(keeping.Standing);
            var lid = FlaxKeys(awakeKeeper.Standing);
            Console.WriteLine($"    streamed in: {laid.Count} plants after {updates} updates, against {lid.Count} for a keeper that never waited");
            // The keeper that waited must lay the very plants of one that never did, in the same
            // order.
            return laid.Count > 0 && laid.SequenceEqual(lid);
        });

        failures += Check("the window follows the player - sown round them, forgotten far behind - and costs nothing while they stand still", () =>
        {
            // FlaxReady gives a settled keeper with its ground, resources, player point and the
            // plants it stood.
            var field = FlaxReady(worlds, false);
            var keeper = field.Keeper;
            var ground = field.Ground;
            var here = field.Here;
            var sown = FlaxKeys(keeper.Standing);
            Console.WriteLine($"    {sown.Count} plants in the window");
            if (sown.Count == 0) return false;
            float farthest = keeper.Standing.Max(p => FlaxFlat(p.At, here));
            Console.WriteLine($"    the farthest is {farthest:0} voxels away");
            // Every plant must lie within 235.2 voxels of the player on the flat.
            if (farthest > 235.2f) return false;
            // Plants within 80 voxels on the flat are the ones looked at again while the player
            // stands still.
            int near = keeper.Standing.Count(p => FlaxFlat(p.At, here) <= 80f);

            // standing still, only the plants near the player are looked at again, and the props are not rebuilt
            long reads0 = ground.Reads, probes0 = ground.Probes;
            var visible = keeper.VisibleProps(here);
            // 300 frames of 0.016 seconds is 4.8 seconds, with the player shifted up to 1.8 voxels
            // along x; VisibleProps must hand back the same list each time.
            for (int n = 0; n < 300; n++)
            {
                keeper.Update(here + new Vector3(n % 7 * 0.3f, 0, 0), 0.016f);
                if (!ReferenceEquals(keeper.VisibleProps(here), visible)) return false;
            }
            long reads = ground.Reads - reads0, probes = ground.Probes - probes0;
            Console.WriteLine($"    300 frames standing still: {probes} probes and {reads} block reads, for {near} plants looked at five times");
            // The budget allows six passes over the near plants, each up to one probe and two
            // block reads per plant.
            if (probes > near * 6 || reads > near * 2 * 6
                || visible.Count != sown.Count) return false;

            // a long jump forgets the plants left behind
            var far = here + new Vector3(4800f, 0, 0);
            // A jump of 4800 voxels along x: no plant sown round the old point may remain, and no
            // prop may lie more than 288 voxels behind on x.
            FlaxSettle(keeper, far, 0.25f);
            if (keeper.Standing.Any(p => sown.Contains(FlaxKey(p)))) return false;
            if (keeper.VisibleProps(far).Any(p => p.At.X < far.X - 288f)) return false;
            FlaxSettle(keeper, here, 0.25f);
            // Returning must sow the same plants again in the same order.
            return FlaxKeys(keeper.Standing).SequenceEqual(sown);
        });

        failures += Check("E pulls the plant underfoot once - one stalk, a worked plant - and it is back after six hundred seconds", () =>
        {
            var field = FlaxReady(worlds, false);
            var plants = field.Plants;
            var keeper = field.Keeper;
            var resources = field.Resources;
            // FlaxAlone gives a plant and the distance to its nearest neighbour; at least eight
            // voxels means no other plant competes for the press.
            var cell = FlaxAlone(plants);
            var plant = cell.Plant;
            Console.WriteLine($"    a plant with {cell.Nearest:0} voxels to itself, of {plants.Count}");
            if (cell.Nearest < 8f) return false;
            var player = new Player { Position = plant.At };
            if (keeper.Prompt(player) != "GATHER FLAX  E") return false;

            // Each offset puts the player just out of reach, sideways, above or below, where
            // neither prompt nor press may work.
            foreach (var beyond in new[] { new Vector3(3.6f, 0, 0), new Vector3(0, 4.5f, 0), new Vector3(0, -2.5f, 0) })
            {
                player.Position = plant.At + beyond;
                if (keeper.Prompt(player) != null || keeper.Interact(player)) return false;
            }

            player.Position = plant.At;
            if (!keeper.Interact(player)) return false;
            // One press must give exactly one flax and mark the spot worked in the resource
            // keeper.
            if (player.MaterialCount(ForgeMaterial.Flax) != 1 || !resources.IsWorked(plant.At)) return false;

            var shown = keeper.VisibleProps(field.Here);
            // Exactly one drawn prop, the one at the plant, may show as worked.
            if (shown.Count(p => p.Worked) != 1 || !shown.Any(p => p.Worked && p.At == plant.At)) return false;

            // A worked plant offers no prompt and takes no press, and the count stays at one.
            if (keeper.Prompt(player) != null || keeper.Interact(player)) return false;
            if (player.MaterialCount(ForgeMaterial.Flax) != 1) return false;

            var patience = ResourceSpots.PatienceAt((int)MathF.Floor(plant.At.X), (int)plant.At.Y, (int)MathF.Floor(plant.At.Z));
            // The spot's patience must equal the default respawn time for flax, which the timings
            // below take to be 600 seconds.
            if (patience != ResourceSpots.DefaultRespawnSeconds(ResourceKind.Flax)) return false;

            // At 599 seconds the plant is still worked; two seconds more passes the respawn and it
            // is whole again, both in the keeper and in the drawn props.
            resources.Update(599f);
            if (!resources.IsWorked(plant.At) || keeper.Interact(player)) return false;
            resources.Update(2f);
            if (resources.IsWorked(plant.At) || keeper.VisibleProps(field.Here).Any(p => p.Worked)) return false;
            // The plant can then be gathered again, bringing the count to two.
            if (keeper.Prompt(player) != "GATHER FLAX  E" || !keeper.Interact(player) || player.MaterialCount(ForgeMaterial.Flax) != 2) return false;
            return true;
        });

        failures += Check("with no resource keeper behind it the keeper offers nothing and takes no press", () =>
        {
            var field = FlaxReady(worlds, false);
            // With no resource keeper the flax keeper has nowhere to record a pulled plant.
            field.Keeper.Resources = null;
            var player = new Player { Position = field.Plants[0].At };
            return field.Keeper.Prompt(player) == null && !field.Keeper.Interact(player) && player.MaterialCount(ForgeMaterial.Flax) == 0;
        });

        failures += Check("of two plants in reach the NEAREST is pulled, whichever was sown first", () =>
        {
            var field = FlaxReady(worlds, false);

            // two plants four to five voxels apart, at about the same height
            (WildFlax.Plant, WildFlax.Plant)? pair = null;
            foreach (var a in field.Plants)
                foreach (var b in field.Plants)
                {
                    float gap = FlaxFlat(a.At, b.At);
                    // Two distinct plants four to 4.8 voxels apart on the flat and within a block
                    // of each other in height.
                    if (!ReferenceEquals(a, b) && gap is >= 4f and <= 4.8f
                        && MathF.Abs(a.At.Y - b.At.Y) <= 1f)
                    { pair = (a, b); break; }
                }
            if (pair is not var (first, second)) { Console.WriteLine("    no two plants stand four to five voxels apart in the survey"); return false; }

            // Each plant takes a turn as the one nearer the player, so the order in which they
            // were sown cannot decide which is pulled.
            foreach (var (pulled, other) in new[] { (first, second), (second, first) })
                foreach (float along in new[] { 0.3f, 0.4f })
                {
                    // standing between the two, inside both reaches and nearer the one every time
                    var player = new Player { Position = Vector3.Lerp(pulled.At, other.At, along) with { Y = Math.Max(pulled.At.Y, other.At.Y) } };
                    // A fresh resource keeper for each case, so pulls from the last case do not
                    // carry over.
                    var resources = new ResourceKeeper(new Diggings());
                    field.Keeper.Resources = resources;
                    if (!field.Keeper.Interact(player)) return false;
                    if (!resources.IsWorked(pulled.At) || resources.IsWorked(other.At))
                    {
                        Console.WriteLine($"    standing {along:0.0} of the way to the far plant, the wrong one was pulled");
                        return false;
                    }
                    // the next plant along the pair is now the nearest one in reach, and takes the next press
                    if (!field.Keeper.Interact(player) || !resources.IsWorked(other.At) || field.Keeper.Interact(player))
                    { Console.WriteLine($"    standing {along:0.0} of the way to the far plant, the second press did not take the other and only the other"); return false; }
                }
            return true;
        });

        failures += Check("a plant pulled in the very frame another comes back is drawn pulled, and the one that came back is drawn whole", () =>
        {
            var field = FlaxReady(worlds, false);
            var keeper = field.Keeper;
            var resources = field.Resources;
            var plants = field.Plants;
            var second = plants[0];
            // A plant more than 12 voxels from the first one pulled, so the two never share a
            // reach.
            var first = plants.First(p => FlaxFlat(p.At, second.At) > 12);

            var player = new Player { Position = second.At };
            if (!keeper.Interact(player)) return false;
            // Drawing the props between steps means the keeper already holds a drawn list when the
            // respawn and the new pull land.
            keeper.VisibleProps(field.Here);
            resources.Update(599.5f);
            keeper.VisibleProps(field.Here);
            // the worked plant comes back in the very frame another is pulled, at another place entirely
            resources.Update(0.6f);
            player.Position = first.At;
            if (!keeper.Interact(player)) return false;

            var drawn = keeper.VisibleProps(field.Here);
            // The newly pulled plant must be drawn worked and the one that came back drawn whole.
            return drawn.Any(p => p.Worked && p.At == first.At)
                && !drawn.Any(p => p.Worked && p.At == second.At);
        });

        failures += Check("a pulled plant stays pulled when the save is loaded into a new keeper and the cell is sown again", () =>
        {
            int seed = FlaxSeeds[0];
            var field = FlaxReady(worlds, false);
            var plant = FlaxAlone(field.Plants).Plant;
            var player = new Player { Position = plant.At };
            if (!field.Keeper.Interact(player)) return false;

            // pull, capture, load into a brand-new keeper, sow again
            var saved = new List<SavedResource>();
            // The pull is captured into saved data and restored into a resource keeper that shares
            // nothing with the first.
            field.Resources.CaptureTo(saved);
            var resources = new ResourceKeeper(new Diggings());
            resources.RestoreFrom(saved);

            var fresh = TerrainGenerator.Unplanned(seed);
            // A new generator and a new keeper sow the cell again from nothing, with the restored
            // resources behind them.
            var keeper = new WildFlax(fresh, new FlaxGround(fresh)) { Resources = resources, Skip = WildFlax.Gates.Road };
            FlaxSettle(keeper, field.Here, 0.25f);
            var shown = keeper.VisibleProps(field.Here);
            Console.WriteLine($"    {shown.Count} plants in the new window, {shown.Count(p => p.Worked)} of them worked");
            // Exactly one plant in the new window may show as worked, the one that was pulled.
            if (shown.Count(p => p.Worked) != 1 || !shown.Any(p => p.Worked && p.At == plant.At)) return false;

            FlaxSettle(keeper, field.Here + new Vector3(4800f, 0, 0), 0.25f);   // a long walk: forgotten...
            FlaxSettle(keeper, field.Here, 0.25f);                              // ...and sown again
            var again = keeper.VisibleProps(field.Here);
            // After walking away and back the plant must still show worked and offer no prompt.
            return again.Count(p => p.Worked) == 1 && again.Any(p => p.Worked && p.At == plant.At)
                && keeper.Prompt(new Player { Position = plant.At }) == null;
        });

        failures += Check("a plant whose ground is dug out from under it, or built over, is neither drawn nor offered", () =>
        {
            var field = FlaxReady(worlds, true);
            var keeper = field.Keeper;
            var ground = field.Ground;
            var plants = field.Plants;
            var dug = FlaxAlone(plants).Plant;
            // A second plant more than 12 voxels from the first, so each edit touches only its own
            // plant.
            var built = plants.First(p => !ReferenceEquals(p, dug) && FlaxFlat(p.At, dug.At) > 12f);
            var player = new Player { Position = dug.At };
            var nearWall = new Player { Position = built.At };
            if (keeper.Prompt(player) == null || keeper.Prompt(nearWall) == null) return false;

            // dig out what holds it, build what spreads over it: both are wrong now, so it is neither offered nor drawn
            ground.Edit((int)MathF.Floor(dug.At.X), (int)dug.At.Y - 1, (int)MathF.Floor(dug.At.Z), BlockType.Air);
            ground.Edit((int)MathF.Floor(built.At.X), (int)built.At.Y, (int)MathF.Floor(built.At.Z), BlockType.Stone);
            if (keeper.Prompt(player) != null || keeper.Interact(player)) return false;
            if (keeper.Prompt(nearWall) != null || keeper.Interact(nearWall)) return false;

            var shown = keeper.VisibleProps(field.Here);
            // The two edited plants are left out of the drawn props and every other plant is still
            // drawn.
            return !shown.Any(p => p.At == dug.At) && !shown.Any(p => p.At == built.At) && shown.Count == plants.Count - 2;
        });

        failures += Check("the plants near the player are looked at once a second, and one whose ground has gone goes with it", () =>
        {
            var field = FlaxReady(worlds, true);
            var keeper = field.Keeper;
            var ground = field.Ground;
            var plants = field.Plants;
            var here = field.Here;
            // The nearest plant beyond 5.4 voxels and the farthest one; the first must lie within
            // 80 voxels and the second beyond.
            var near = plants.OrderBy(p => FlaxFlat(p.At, here)).First(p => FlaxFlat(p.At, here) > 5.4f);
            var far = plants.OrderByDescending(p => FlaxFlat(p.At, here)).First();
            if (FlaxFlat(near.At, here) > 80f || FlaxFlat(far.At, here) <= 80f)
            { Console.WriteLine($"    the nearest plant out of reach is {FlaxFlat(near.At, here):0} away and the farthest {FlaxFlat(far.At, here):0}"); return false; }

            // The pass of 1.1 seconds runs before the edits, so the ground under both plants is
            // taken away only after it.
            keeper.Update(here, 1.1f);                               // the first pass looks at every plant the window holds
            foreach (var plant in new[] { near, far })
                ground.Edit((int)MathF.Floor(plant.At.X), (int)plant.At.Y - 1, (int)MathF.Floor(plant.At.Z), BlockType.Air);

            long reads0 = ground.Reads;
            // A tenth of a second later no block is read and every plant still stands, since the
            // next pass is not due.
            keeper.Update(here, 0.1f);                               // and not again within the second
            if (ground.Reads != reads0 || keeper.Standing.Count != plants.Count) return false;
            // The next pass removes the near plant whose ground is gone; the far plant, beyond 80
            // voxels, is not looked at again and stays.
            keeper.Update(here, 1.1f);

            var visible = keeper.VisibleProps(here);
            Console.WriteLine($"    {plants.Count - visible.Count} plants gone of {plants.Count}, the one {FlaxFlat(near.At, here):0} voxels off among them");
            return !visible.Any(p => p.At == near.At) && visible.Any(p => p.At == far.At) && visible.Count == plants.Count - 1;
        });

        failures += Check("clearing the keeper forgets every plant, and the window is sown again from the ground", () =>
        {
            var field = FlaxReady(worlds, false);
            int sown = field.Plants.Count;
            // Clear must empty both the standing plants and the drawn props at once.
            field.Keeper.Clear();
            if (field.Keeper.Standing.Count != 0 || field.Keeper.VisibleProps(field.Here).Count != 0) return false;
            FlaxSettle(field.Keeper, field.Here, 0.25f);
            // Settling again must sow exactly as many plants as before from the same ground.
            return field.Keeper.Standing.Count == sown;
        });

        // Clears ResourceSpots' patience table once every check has run.
        ResourceSpots.ClearPatience();
        Console.WriteLine(failures == 0 ? "All wild flax checks passed." : $"{failures} wild flax check(s) FAILED.");
        return failures;
    }
}
