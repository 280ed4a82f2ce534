/*
 * Builds small hand-made worlds and runs bank-side placement, dock building, chance rolling,
 * ground easing and fisherman spawning against them, then counts how many checks fail. Run passes
 * each check through Check, which turns a false result or a thrown exception into one failure and
 * prints a pass or FAIL line. Inside a check, Say prints why it failed and returns false, so a
 * check can end with `return Say(...)`. BankLand, HillLand and FlatLand stand in for the terrain
 * sampler. The spawning checks build their databases in fresh temp folders and delete them in a
 * finally block.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;
namespace Belnozo.World;
public static class FisherHutSelfTest
{
    /// <summary>
    /// Returns the number of checks that failed, from 0 to 9. Every check runs even after an
    /// earlier one fails.
    /// </summary>
    public static int Run()
    {
        int fails = 0;
        fails += Check(
            "a place beside a river bridge stands on the flat top of the bank - its buildings never cut in more than three - turned to the water, clear of the road and beside the bridge",
            OnTheFlatTop);
        fails += Check(
            "its dock comes down the bank from the porch a step a column to two over the water, and its head's far rows stand over water two deep with the river running on past",
            DockDownTheBank);
        fails += Check(
            "the dock as built: steps and deck where it says, lanterns on the head's outer posts, every post down to the bed, the river still running under the walkway",
            DockStamped);
        fails += Check("every river bridge rolls for its place once, the same way every time - a quarter of them at 25, none at 0, all at 100",
            RollsAQuarter);
        fails += Check("a place beside the bridges is never one of the wilds' draw, and keeps its own share however few wild places there are",
            NeverTheWilds);
        fails += Check("the hut's ground eases a voxel a column into the hill behind it, and leaves the bank on its river side as it lies",
            SmoothGround);
        fails += Check("the fisherman sells the pole and his ring's bait - poor in tiers 1 and 2, medium in 3 and 4, high from 5",
            FishermanStock);
        fails += Check("the fisherman stands on the place's floor while it is awake, once, and goes with it when it sleeps; a place with no resident has nobody",
            FishermanSeated);
        fails += Check(
            "THE FISHERMAN IS THE PORTAL'S PERSON: a library that holds poi_fisherman gives him its name, words and rotation over the hut's own pole and bait (named goods win), drawn from its design where it has one and as ever where it has not; the library's type is never touched; the village spawner never stands him at a stall",
            FishermanFromThePortal);
        return fails;
    }
    /// <summary>
    /// An exception from the check counts as one failure and reports its type and message. This
    /// catch is also what makes `Single` in FishermanFromThePortal a failure rather than a crash
    /// when the count of fishermen is not exactly one.
    /// </summary>
    static int Check(string what, Func<bool> check)
    {
        bool passed;
        try
        {
            passed = check();
        }
        catch (Exception e)
        {
            Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }
    /// <summary>
    /// Always returns false, so `return Say(reason)` prints the reason indented under the check's
    /// line and fails it in one statement.
    /// </summary>
    static bool Say(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }
    // The road runs along z 0 from x -400 to 600.
    static bool RoadWithin(float x, float z, float reach) => MathF.Abs(z - 0.5f) <= reach && x >= -400 && x <= 600;
    // The road's two legs, one on each bank, each following the ground it crosses.
    static RoadFeature[] Roads(BankLand land)
    {
        // Places points every 28 blocks along z 0.5 from `from`, plus the exact end point. Each
        // point takes the natural height of the column under it, so the road follows the bank's
        // rise.
        RoadFeature Leg(float from, float to)
        {
            var points = new List<Vector2>();
            for (float x = from; x < to; x += 28) points.Add(new Vector2(x, 0.5f));
            points.Add(new Vector2(to, 0.5f));
            float[] heights = points.Select(p => (float)land.NaturalHeight((int)MathF.Floor(p.X), 0)).ToArray();
            return new RoadFeature(points.ToArray(), heights, new RectI(-100000, -100000, 100000, 100000), BlockType.Gravel, 7, land.SeaLevel);
        }
        // The two legs stop at x 98.5 and start again at 119.5, the same ends as Bridge(). That
        // leaves the river span to the bridge alone.
        return new[] { Leg(-400, 98.5f), Leg(119.5f, 600) };
    }
    /// <summary>
    /// A straight span from the west leg's end to the east leg's start. It is laid at 102, the same
    /// height DockDownTheBank expects the dock deck to stand at.
    /// </summary>
    static BridgeFeature Bridge() => new(new Vector2[] { new(98.5f, 0.5f), new(119.5f, 0.5f) }, 102);
    // Banks that rise from the water to a cap, a road along z 0 a block wide, an eighteen-wide river between
    // x 100 and 117 running north and south, and a bridge laid over it - the finished span the bank-side
    // finders are written against.
    private sealed class BankLand : ITerrainSampler
    {
        public const int Surface = 100;
        public const int West = 100;
        public const int East = 117;
        public const int Tread = 106;
        /// <summary>
        /// Every river column's bed sits between 96 and 99, above 92, so nothing but the river
        /// counts as water.
        /// </summary>
        public int SeaLevel => 92;   // below every bed - the open ground is the river's only bank
        public bool IsRiver(int wx, int wz) => wx >= West && wx <= East;
        public int WaterSurface(int wx, int wz) => IsRiver(wx, wz) ? Surface : -1;
        public int NaturalHeight(int wx, int wz)
        {
            // The bed deepens one a column from each edge, down to a depth of four. x 100 gives 99
            // (one deep), x 101 gives 98, and x 103 and beyond give 96 until the other edge.
            if (IsRiver(wx, wz)) return Surface - Math.Min(4, 1 + Math.Min(wx - West, East - wx));
            int away = wx < West ? West - wx : wx - East;   // a bank that steepens with distance, to a cap
            // Going west from x 99: 101, 102 and so on, reaching the 106 cap at x 94. On the east
            // side it reaches the cap at x 123.
            return Math.Min(Surface + away, Tread);
        }
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public bool RiverWithin(int wx, int wz, float radius) => wx + radius >= West && wx - radius <= East;
    }
    /// <summary>
    /// A bridge-side place with a 25 chance and one small cottage turned by 2. Every call returns a
    /// fresh blueprint, so a check may change its Chance or Resident without touching another
    /// check.
    /// </summary>
    static PoiBlueprint Hut(string resident = "fisherman") => new()
    {
        Id = "probe_fisher_hut", Name = "Probe Hut", Bridges = true, Chance = 25, Resident = resident,
        Buildings = [new PoiBuilding { Structure = "cottage_small", X = 0, Z = 0, Rotation = 2 }],
    };
    // Every floor-layer block the placed hut declares, in world cells - the hut's own footprint, its clip and
    // light cells not counted.
    static List<(int X, int Z)> Footing(BridgeSide.Stand stand)
    {
        // Only cells at local height 0 are kept, minus those marked CLIP or GLOW. Anchor and Cell
        // turn each local cell into a world cell using the building's rotation. The `!` on Find
        // relies on Stand having already checked that cottage_small exists.
        var reach = new List<(int, int)>();
        foreach (PoiBuilding placed in stand.Placed.Buildings)
        {
            StructureDefinition structure = StructureLibrary.Find(placed.Structure)!;
            (int cx, int cz, _, _) = StructureFeature.Anchor(stand.X + placed.X, stand.Z + placed.Z, structure.SizeX, structure.SizeZ, placed.Rotation);
            foreach (var ((lx, ly, lz), symbol) in StructureCells.Of(structure).Blocks)
                if (ly == 0 && symbol is not ("CLIP" or "GLOW"))
                    reach.Add(StructureFeature.Cell(cx, cz, structure.SizeX, structure.SizeZ, placed.Rotation, lx, lz));
        }
        return reach;
    }
    static BridgeSide.Stand? Stand(BankLand land)
    {
        // The reason is printed here; the null return is what callers test for.
        if (StructureLibrary.Find("cottage_small") == null) { Say("FLOOR: the library has no cottage_small to build the probe hut round"); return null; }
        RoadFeature[] roads = Roads(land);
        // Gives Find the road reach test and a claim test built from the same two road legs. The
        // last predicate answers false for every input.
        return BridgeSide.Find(Hut("fisherman"), Bridge(), land, RoadWithin, (x, z) => BridgeSide.RoadClaims(roads, land, x, z), _ => false);
    }
    static bool OnTheFlatTop()
    {
        var land = new BankLand();
        if (Stand(land) is not { } stand) return Say("no stand found beside a bridge over an eighteen-wide river between worn banks");
        List<(int X, int Z)> reach = Footing(stand);
        if (reach.Count == 0) return Say("the stand's buildings stand on nothing");
        // The bank's top is 106, and a level of 105 or more is allowed. A lower level would mean
        // the hut is sunk into the slope.
        if (stand.Level < BankLand.Surface + 5)
            return Say($"the house stands at {stand.Level}, cut into the bank under its top at {BankLand.Surface + 6}");
        foreach ((int x, int z) in reach)
        {
            if (land.IsRiver(x, z)) return Say($"a building stands in the river at ({x},{z})");
            // Each footing cell may differ from the natural ground by at most three. With level
            // 106, a cell at natural 102 (four columns from the water) would fail.
            int eased = Math.Abs(land.NaturalHeight(x, z) - stand.Level);
            if (eased > 3) return Say($"the land under ({x},{z}) is moved {eased} to the level {stand.Level}");
            // The test is made at the cell's centre, with the same reach of 7 the dock test uses.
            if (RoadWithin(x + 0.5f, z + 0.5f, 7)) return Say($"a building stands on the road at ({x},{z})");
        }
        RoadFeature[] roads = Roads(land);
        foreach (PoiBuilding placed in stand.Placed.Buildings)   // each building's yard, clear of the road's verge
        {
            StructureDefinition structure = StructureLibrary.Find(placed.Structure)!;
            (int cx, int cz, int width, int depth) = StructureFeature.Anchor(stand.X + placed.X, stand.Z + placed.Z, structure.SizeX, structure.SizeZ, placed.Rotation);
            // Each building's footprint rectangle grows by 6 on every side. No cell of that yard
            // may be claimed by either road leg.
            RectI claim = RectI.FromSize(cx, cz, width, depth).Expanded(6);
            for (int z = claim.MinZ; z <= claim.MaxZ; z++)
                for (int x = claim.MinX; x <= claim.MaxX; x++)
                    if (BridgeSide.RoadClaims(roads, land, x, z)) return Say($"the road's verge reaches the yard at ({x},{z})");
        }
        // A stand on the west bank (x below 100) must face +x, toward the river. A stand on the
        // east bank must face −x.
        if (stand.Toward.X != (stand.X < 100 ? 1 : -1))
            return Say($"turned {stand.Turn}: its water side points ({stand.Toward.X},{stand.Toward.Z}) from the {(stand.X < 100 ? "west" : "east")} bank");
        // The stand may sit no more than 40 blocks along the bank from the bridge.
        if (Math.Abs(stand.Lateral) > 40)
            return Say($"it stands {stand.Lateral} along the bank - not beside the bridge");
        return true;
    }
    static bool DockDownTheBank()
    {
        var land = new BankLand();
        if (Stand(land) is not { } stand) return Say("no stand found");
        // Assumes a stand found beside the river always carries a dock. A null Pier would throw,
        // and Check would count that as a failure.
        var dock = stand.Pier!;
        PierFeature pier = dock.Build();
        (int sx, int sz, int dx, int dz) = pier.Start;
        // Stepping back one cell against the dock's direction must land on a footing cell of the
        // hut. This is how the check proves the dock starts against the building.
        if (!Footing(stand).ToHashSet().Contains((sx - dx, sz - dz)))
            return Say($"the dock starts at ({sx},{sz}), not against the building");
        // 102 puts the deck two above the water surface at 100.
        if (pier.Deck != 102) return Say($"the deck stands at {pier.Deck}, the water at {BankLand.Surface}");
        if (pier.Top != stand.Level) return Say($"the stair comes down from {pier.Top}, the porch is at {stand.Level}");
        for (int i = 0; i < pier.Length; i++)
        {
            // The first Drop columns each step one lower from just under the porch; after that the
            // dock is flat at Deck. With level 106 and a Drop of 4, the heights would be 105, 104,
            // 103, 102, then 102 onward.
            int want = i < pier.Drop ? stand.Level - 1 - i : pier.Deck;
            if (pier.StepAt(i) != want) return Say($"{i} out the dock stands at {pier.StepAt(i)}, not {want}: a step a column, then flat");
        }
        // The last two rows, across a band nine wide. (−dz, dx) is the dock's direction turned a
        // quarter, so `aside` moves sideways across the dock.
        for (int row = pier.Length - 2; row < pier.Length; row++)
            for (int aside = -4; aside <= 4; aside++)
            {
                int px = sx + dx * row - dz * aside, pz = sz + dz * row + dx * aside;
                if (!land.IsRiver(px, pz)) return Say($"the head's far row stands on dry ground at ({px},{pz})");
                // Depth is the water surface minus the bed. In BankLand a depth of at least 2
                // rules out only the edge columns x 100 and x 117.
                if (land.WaterSurface(px, pz) - land.NaturalHeight(px, pz) < 2)
                    return Say($"the water under the head at ({px},{pz}) is a shoal");
            }
        for (int past = 0; past < 3; past++)   // the walkway runs on over the water
        {
            int px = sx + dx * (pier.Length + past), pz = sz + dz * (pier.Length + past);
            if (!land.IsRiver(px, pz)) return Say("the dock runs to within a cast of the far bank");
        }
        // The first column along the centreline that is river. Sequence First throws if none is
        // found, and Check counts that as a failure.
        int head = Enumerable.Range(0, pier.Length).First(i => land.IsRiver(sx + dx * i, sz + dz * i));
        // The head must begin at least two columns past that first river column.
        if (pier.Head - head < 2)
            return Say($"the head begins {pier.Head - head} out over the water");
        for (int i = 0; i < pier.Length; i++)
            for (int aside = -4; aside <= 4; aside++)
            {
                int px = sx + dx * i - dz * aside, pz = sz + dz * i + dx * aside;
                // `On` marks which cells belong to the dock. None of them may come within the
                // road's reach.
                if (pier.On(px, pz, out _, out _) && RoadWithin(px + 0.5f, pz + 0.5f, 7))
                    return Say($"the dock crosses the road at ({px},{pz})");
            }
        return true;
    }
    static bool DockStamped()
    {
        var land = new BankLand();
        // Set up so that the pier at x 97, z 16, with lantern posts at z 12 and 20, falls in this
        // one chunk, since At reads everything back through it.
        var chunk = new Chunk(new ChunkPos(3, 3, 0));
        BlockType At(int x, int y, int z) => chunk.Get(x - chunk.OriginX, y - chunk.OriginY, z - chunk.OriginZ);
        for (int z = 0; z < 32; z++)
            for (int x = 0; x < 32; x++)
            {
                // The chunk is filled by hand from BankLand. River columns are filled up to the
                // water surface at 100, and other columns up to their natural height.
                int wx = chunk.OriginX + x, wz = chunk.OriginZ + z, surface = land.NaturalHeight(wx, wz);
                int top = land.IsRiver(wx, wz) ? BankLand.Surface : surface;
                // The fill is capped at the chunk's top. Cells above the bed but at or below the
                // top are Water; the river bed is Gravel and the banks are Stone.
                for (int y = chunk.OriginY; y <= top && y < chunk.OriginY + 32; y++)
                    chunk.Raw[Chunk.Index(x, y - chunk.OriginY, z)] = y > surface ? BlockType.Water
                        : land.IsRiver(wx, wz) ? BlockType.Gravel : BlockType.Stone;
            }
        // The pier is built directly rather than through BridgeSide. It comes down from the 106
        // cap toward +x onto a deck at 102, two above the water.
        var pier = new PierFeature(x: 97, z: 16, dx: 1, dz: 0, top: 106, deck: 102, head: 8);
        pier.Stamp(chunk);
        // Every column's step cell must be plank of either kind, with air directly above it.
        for (int i = 0; i < pier.Length; i++)
        {
            int x = 97 + i, y = pier.StepAt(i);
            BlockType got = At(x, y, 16);
            if (got is not (BlockType.DarkPlank or BlockType.Plank)) return Say($"no deck at ({x},{y},16), {i} out - {At(x, y, 16)}");
            if (At(x, y + 1, 16) != BlockType.Air) return Say($"something stands on the deck at ({x},{y + 1},16)");
        }
        // The far end is at x 97 + Length − 1. Lanterns are expected at z 12 and 20, four either
        // side of the centreline, three above the deck, on dark plank one above the deck.
        int tip = 97 + pier.Length - 1;
        foreach (int aside in new[] { 12, 20 })
        {
            if (At(tip, pier.Deck + 3, aside) != BlockType.Lantern) return Say($"no lantern on the head's outer post at ({tip},{pier.Deck + 3},{aside})");
            if (At(tip, pier.Deck + 1, aside) != BlockType.DarkPlank) return Say($"no post under the lantern at ({tip},{aside})");
        }
        // Only cells that are part of the dock and have dark plank at their step height are
        // treated as post tops.
        int posts = 0, inRiver = 0;
        for (int i = 0; i < pier.Length; i++)
            for (int aside = -4; aside <= 4; aside++)
            {
                int x = 97 + i, z = 16 + aside;
                if (!pier.On(x, z, out _, out _) || At(x, pier.StepAt(i), z) != BlockType.DarkPlank) continue;
                // Walks down through the dark plank below the deck. The block where the walk stops
                // must be ground, not air or water, or the post is left hanging.
                int bottom = pier.StepAt(i) - 1;
                while (At(x, bottom, z) == BlockType.DarkPlank) bottom--;
                BlockType stood = At(x, bottom, z);
                if (stood is BlockType.Air or BlockType.Water) return Say($"the post at ({x},{z}) stops at {bottom + 1} over {At(x, bottom, z)}");
                posts++;
                if (land.IsRiver(x, z)) inRiver++;
            }
        // Needs at least six posts standing in the river (x 100 to 117), not just on the bank.
        if (inRiver < 6) return Say($"FLOOR: only {inRiver} of {posts} posts stand in the river");
        // At x 103 the bed is 96 and the water reaches 100. The cell just under the 102 deck must
        // be air, and the water surface must still be water.
        int gap = 103;   // the walkway over the water, the river still under it
        return At(gap, pier.Deck - 1, 16) == BlockType.Air && At(gap, BankLand.Surface, 16) == BlockType.Water
            ? true : Say($"under the walkway at x {gap}: {At(gap, pier.Deck - 1, 16)} then {At(gap, BankLand.Surface, 16)}");
    }
    static bool RollsAQuarter()
    {
        // A database on a fixed temp path that this check never saves to or loads. Roll takes the
        // blueprint list directly.
        var pois = new PoiDatabase(Path.Combine(Path.GetTempPath(), "belnozo-fisherhut-none"));
        PoiBlueprint hut = Hut("fisherman");
        // A fixed seed, so the same 4000 bridges come up on every run.
        var random = new StructureRandom(0xF15A);
        int wears = 0, spans = 4000;
        List<BridgeFeature> bridges = new();
        for (int i = 0; i < spans; i++)
        {
            // Spans are scattered over ±20000 on both axes, 8 to 30 long in x and drifting up to 6
            // in z.
            float x = random.Range(-20000, 20000), z = random.Range(-20000, 20000);
            var bridge = new BridgeFeature(new Vector2[] { new(x, z), new(x + random.Range(8, 30), z + random.Range(-6, 6)) }, BankLand.Surface);
            bridges.Add(bridge);
            if (BridgeSide.Roll(pois, [hut], bridge) != null) wears++;
        }
        float measured = (float)wears / spans;
        // At a chance of 25 over 4000 tries, the standard deviation is about 0.0069. The ±0.03
        // band is therefore about four of those either side of 0.25.
        if (measured < 0.22f || measured > 0.28f) return Say($"{wears} of {spans} bridges rolled - {measured:P1}, not a quarter");
        // Rolling the same bridge twice must give the same answer, so the outcome depends only on
        // the bridge.
        foreach (BridgeFeature bridge in bridges.Take(200))   // the draw stands on its own
            if ((BridgeSide.Roll(pois, [hut], bridge) == null) != (BridgeSide.Roll(pois, [hut], bridge) == null))
                return Say("a bridge rolled two ways");
        // The hut is this check's own copy, so changing its Chance to 0 and then to 100 affects
        // nothing else.
        hut.Chance = 0;
        if (bridges.Any(b => BridgeSide.Roll(pois, [hut], b) != null))
            return Say("a place at 0 stood beside a bridge");
        hut.Chance = 100;
        if (bridges.Any(b => BridgeSide.Roll(pois, [hut], b) == null))
            return Say("a place at 100 missed a bridge");
        return true;
    }
    static bool NeverTheWilds()
    {
        // A folder name unique to this run, so saved blueprints from other runs cannot mix in.
        string dir = Path.Combine(Path.GetTempPath(), "belnozo-fisherhut-" + Guid.NewGuid().ToString("N"));
        try
        {
            var pois = new PoiDatabase(dir);
            pois.Save(new PoiBlueprint { Id = "probe_wild", Name = "Probe Wild", Chance = 10 });
            pois.Save(Hut("fisherman"));
            pois.Load();
            // Wild must hold exactly the one wild place. SingleOrDefault returns null when the
            // list is empty, and throws when it has more than one, so both cases fail here.
            if (pois.Wild.Select(p => p.Id).SingleOrDefault() != "probe_wild")
                return Say("the wilds draw from [" + string.Join(", ", pois.Wild.Select(p => p.Id)) + "]");
            if (pois.BesideBridges.Select(p => p.Id).SingleOrDefault() != "probe_fisher_hut")
                return Say("the hut is not among the places beside the bridges");
            PoiBlueprint quay = pois.Find("probe_fisher_hut")!;
            // The bridge place keeps its saved 25. The lone wild place, saved at 10, must read
            // 100.
            if (pois.ChanceOf(quay) != 25) return Say($"the hut's share reads {pois.ChanceOf(quay)}, not its own 25");
            if (pois.ChanceOf(pois.Find("probe_wild")!) != 100) return Say("the lone wild place lost its whole share to the hut");
            for (int i = 0; i < 400; i++)   // even drawn the wrong way, the bank side rolls its own
            {
                // 400 draws of the wild chooser on scattered seeds. Any draw that returns a bridge
                // place fails the check.
                PoiBlueprint? drew = PoiPlacementSource.ChoosePoi(pois, i * 7919, i * 104729);
                if (drew != null && drew.Bridges) return Say("the wilds drew the hut");
            }
            return true;
        }
        finally
        {
            // Only IO and permission errors are swallowed, so cleanup cannot turn a passed check
            // into a failure.
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    sealed class HillLand : ITerrainSampler
    {   // a flat yard from x -10 to 9, a bank three lower east of it, and a hill rising two a column to the west
        public int SeaLevel => 92;
        public bool IsRiver(int wx, int wz) => false;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        /// <summary>
        /// West of x −10 the ground climbs two a column: x −11 is 122, x −20 is 140, x −40 is 180.
        /// From x 10 east it drops to 117.
        /// </summary>
        public int NaturalHeight(int wx, int wz) => wx >= -10 ? (wx <= 9 ? 120 : 117) : 120 + (-10 - wx) * 2;
    }
    static bool SmoothGround()
    {
        if (StructureLibrary.Find("cottage_small") == null) return Say("FLOOR: no cottage_small");
        var land = new HillLand();
        PoiBlueprint hut = Hut("fisherman");
        // openSide (1, 0) opens the yard's east side, the bank. `smooth` lets the ground ease
        // into the hill instead of terracing it.
        var smooth = new PoiFeature(hut, 0, 0, 120, land, 120, smooth: true, openSide: (1, 0));
        // The same hut on the same land with neither easing nor an open side, used to contrast
        // with the smooth one.
        var rough = new PoiFeature(hut, 0, 0, 120, land, 120, smooth: false);
        // These track the largest height difference between neighbouring columns behind the hut,
        // across x −40 to −8 at z 0.
        int easedStep = 0, claiming = 0;
        for (int x = -40; x < -8; x++)
        {
            easedStep = Math.Max(easedStep, Math.Abs(smooth.HeightAt(x, 0) - smooth.HeightAt(x + 1, 0)));
            claiming = Math.Max(claiming, Math.Abs(rough.HeightAt(x, 0) - rough.HeightAt(x + 1, 0)));
        }
        // The eased ground may change by at most one between neighbouring columns.
        if (easedStep > 1) return Say($"the smooth ground steps {easedStep} between two columns behind the hut");
        if (claiming < 2) return Say("FLOOR: the terraced ground made no step either - the hill does not bite");
        // x −12 lies two into the hill, where the natural ground is 124. The yard must still hold
        // it at the 120 level.
        if (smooth.HeightAt(-12, 0) != 120) return Say($"the yard before the door stands at {smooth.HeightAt(-12, 0)}, not the level");
        // The open east side keeps the bank's natural 117. The closed rough yard must raise it to
        // 120.
        if (smooth.HeightAt(11, 0) != 117) return Say($"the open side's bank was moved to {smooth.HeightAt(11, 0)}");
        return rough.HeightAt(11, 0) != 120 ? Say($"FLOOR: a closed yard left the bank at {rough.HeightAt(11, 0)}") : true;
    }
    static bool FishermanStock()
    {
        // Entries are indexed by tier − 1: tiers 1 and 2 get poor bait, 3 and 4 medium, 5 and 6
        // high.
        string[] want = { "bait_poor", "bait_poor", "bait_medium", "bait_medium", "bait_high", "bait_high" };
        for (int tier = 1; tier <= 6; tier++)
        {
            if (PoiKeeper.BaitFor(tier) != want[tier - 1])
                return Say($"tier {tier} sells {PoiKeeper.BaitFor(tier)}, not {want[tier - 1]}");
            NpcTypeBlueprint fisherman = PoiKeeper.FishermanType(tier);
            List<string> stock = fisherman.Merchant.Stock;
            // The counter must trade and hold exactly two goods, in order: the pole, then that
            // tier's bait.
            if (!fisherman.Merchant.Trades || stock.Count != 2 || stock[0] != "fishing_pole" || stock[1] != want[tier - 1])
                return Say($"tier {tier}'s counter is [{string.Join(", ", stock)}]");
        }
        return true;
    }
    static bool FishermanSeated()
    {
        if (StructureLibrary.Find("cottage_small") == null) return Say("FLOOR: no cottage_small");
        string dir = Path.Combine(Path.GetTempPath(), "belnozo-fisherhut-keeper-" + Guid.NewGuid().ToString("N"));
        try
        {
            var items = new ItemDatabase(Path.Combine(dir, "items"), seedDerived: true); items.Load();
            var mobs = new MobDatabase(Path.Combine(dir, "mobs")); mobs.Load();
            var world = new VoxelWorld(null!, 6);
            // Wild spawns are suppressed so that every villager in the list comes from the keeper.
            var entities = new EntityManager(world, items, seed: 3, mobs) { SuppressWildSpawns = true };
            var keeper = new PoiKeeper(world, entities, items, mobs, 1);
            // The keeper adds the people it stands to this list and removes them from it, so the
            // list is how the check counts them.
            var all = new List<Villager>(); keeper.Villagers = all;
            var land = new FlatLand(120);
            // Two places on the same flat land, far apart: one with a fisherman and one whose
            // Resident is empty.
            var hut = new PoiFeature(Hut("fisherman"), 3000, 3000, 120, land);
            var empty = new PoiFeature(Hut(""), 6000, 6000, 120, land);
            keeper.VisitForChecks(hut, 1f / 60f);
            keeper.VisitForChecks(hut, 1f / 60f);      // the presence pass is two frames' work
            keeper.VisitForChecks(empty, 1f / 60f);
            List<Villager> fishermen = all.Where(v => v.TypeId == "poi_fisherman").ToList();
            // Exactly one fisherman must stand after two visits: the second visit adds no
            // duplicate, and the empty place adds none.
            if (fishermen.Count != 1) return Say($"{fishermen.Count} fishermen stand after two frames");
            Villager fisherman = fishermen[0];
            if (fisherman.Site != (3000, 3000)) return Say($"the fisherman belongs to {fisherman.Site}");
            // The stock is compared with the ring tier at the hut's own coordinates.
            int tier = WorldRings.TierAt(3000, 3000);
            if (!fisherman.Type.Merchant.Stock.SequenceEqual(PoiKeeper.FishermanStock(tier)))
                return Say("the fisherman's counter is not his ring's");
            (Vector3, float)? spot = PoiKeeper.ResidentSpot(hut);
            if (spot is not { } place)
                return Say("no spot for the fisherman");
            Vector3 stands = place.Item1;
            if (Vector3.Distance(fisherman.Feet, stands) > 1)
                return Say($"the fisherman stands at {fisherman.Feet}, his spot is {stands}");
            // The floor's top block is at 120, so feet standing on it are at 121.
            if (MathF.Abs(stands.Y - (120 + 1)) > 0.01f)
                return Say($"the fisherman's feet are at {stands.Y}, the floor's top at 120");
            // Sleeping the hut must remove the fisherman from the list.
            keeper.SleepForChecks(hut);
            if (all.Any(v => v.TypeId == "poi_fisherman")) return Say("the fisherman stayed when the hut slept");
            // After waking, one visit brings him back, and exactly once.
            keeper.VisitForChecks(hut, 1f / 60f);
            if (all.Count(v => v.TypeId == "poi_fisherman") != 1)
                return Say("the fisherman did not come back when the hut woke again");
            return true;
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    sealed class FlatLand : ITerrainSampler
    {
        int flatY;
        public FlatLand(int height) => flatY = height;
        public int SeaLevel => 92;
        public bool IsRiver(int wx, int wz) => false;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public int NaturalHeight(int wx, int wz) => flatY;
    }
    static bool FishermanFromThePortal()
    {
        if (StructureLibrary.Find("cottage_small") == null) return Say("FLOOR: no cottage_small");
        string dir = Path.Combine(Path.GetTempPath(), "belnozo-fisherhut-portal-" + Guid.NewGuid().ToString("N"));
        try
        {
            var items = new ItemDatabase(Path.Combine(dir, "items"), seedDerived: true); items.Load();
            var mobs = new MobDatabase(Path.Combine(dir, "mobs")); mobs.Load();            // the shipped creature library: no merchant mob
            var npcs = new NpcTypeDatabase(Path.Combine(dir, "types")); npcs.Load();
            var world = new VoxelWorld(null!, 6);
            var entities = new EntityManager(world, items, seed: 3, mobs) { SuppressWildSpawns = true };
            var land = new FlatLand(120);
            var hut = new PoiFeature(Hut("fisherman"), 3000, 3000, 120, land);
            int tier = WorldRings.TierAt(3000, 3000);
            // The library's type sets a name, one line of speech and a rotating counter, but no
            // stock. Part 1 relies on that stock being empty.
            var chant = new NpcTypeBlueprint
            {
                Id = "poi_fisherman",
                Name = "Reed Man",
                Dialogue = new List<string> { "THE REEDS KNOW YOUR NAME." },
                Merchant = new MerchantSpec { Kind = MerchantKind.Anything, Rotates = true, StockSize = 3 },
            };
            npcs.Save(chant);
            // Serves as the keeper's NpcLibrary, reading the types and creature designs saved
            // above.
            var spawner = new VillagerSpawner(new TerrainGenerator(1), items, mobs, npcs);

            // The keeper, with or without the library.
            PoiKeeper Keeper(bool library) => new PoiKeeper(world, entities, items, mobs, 1) { NpcLibrary = library ? spawner : null };
            // Gives each keeper a fresh list and visits twice. `Single` throws unless exactly one
            // fisherman stands, and Check turns that into a failure.
            Villager Stood(PoiKeeper keeper)
            {
                var all = new List<Villager>();
                keeper.Villagers = all;
                keeper.VisitForChecks(hut, 1f / 60f);
                keeper.VisitForChecks(hut, 1f / 60f);
                return all.Single(v => v.TypeId == "poi_fisherman");
            }

            // 1. THE PORTAL'S FISHERMAN: his name, his words, his rotation - and the hut's goods, because the library named none.
            Villager fisherman = Stood(Keeper(library: true));
            NpcTypeBlueprint type = fisherman.Type;
            if (type.Name != "Reed Man" || type.Dialogue.Count != 1 || !type.Merchant.Rotates)
                return Say($"the fisherman is '{type.Name}' with {type.Dialogue.Count} line(s), rotates {type.Merchant.Rotates} - the library's type was not laid over him");
            if (!type.Merchant.Stock.SequenceEqual(PoiKeeper.FishermanStock(tier)))
                return Say("the library named no goods, and the fisherman's counter is [" + string.Join(", ", type.Merchant.Stock) + "], not his ring's");
            // Both the blueprint in memory and the one read back from the database must still hold
            // no stock. The hut's goods go on his own type only.
            if (chant.Merchant.Stock.Count != 0 || npcs.Find("poi_fisherman")!.Merchant.Stock.Count != 0)
                return Say("the hut's goods were written into the LIBRARY's type - a place's goods are the place's, never the portal's");

            // 2. No design in the library - the shape the code draws.
            if (!VillagerBodies.IsFolk(fisherman.AvatarKey))
                return Say("with no design in the library he is drawn as '" + fisherman.AvatarKey + "', not as the townsperson the code draws");

            // 3. NAMED GOODS WIN.
            chant.Merchant.Stock = new List<string> { "fishing_pole" };
            // Saved so that a freshly built keeper reads the named stock.
            npcs.Save(chant);
            NpcTypeBlueprint named = Stood(Keeper(library: true)).Type;
            if (!named.Merchant.Stock.SequenceEqual(new[] { "fishing_pole" }))
                return Say("the library named the pole alone and the counter is [" + string.Join(", ", named.Merchant.Stock) + "]");
            // Cleared and saved again, so that later parts see a library with no named goods.
            chant.Merchant.Stock = new List<string>();                       // back to no named goods
            npcs.Save(chant);

            // 4. HIS DESIGN: with one in the library, he is drawn FROM it, and the spawner holds that design for him.
            MobBlueprint? souls = mobs.ForVillager("merchant");
            // A merchant design from the creature library serves as a starting point.
            if (souls == null) return Say("FLOOR: the fresh creature library holds no merchant to copy a design from");
            var wire = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
            // Round-tripping through JSON, with enums as strings, gives a separate object. Edits
            // to it do not change the library's own merchant blueprint.
            MobBlueprint design = JsonSerializer.Deserialize<MobBlueprint>(MobDatabase.Serialize(souls), wire)!;
            MobCellPacking.Materialize(design);
            // Renamed and pointed at poi_fisherman, so the spawner pairs this design with the
            // fisherman's type.
            design.Id = "poi_fisherman"; design.Name = "Fisherman"; design.NpcType = "poi_fisherman"; design.Source = ""; design.PersonName = ""; design.HairStyle = "";
            design.IsNpc = true; design.Hostile = false;
            mobs.Save(design);
            Villager drawn = Stood(Keeper(library: true));
            // The spawner must report holding a design for his type before the avatar is judged.
            if (!spawner.HasDesign(drawn.Type)) return Say("FLOOR: the library holds his design and says it does not");
            // A body drawn from the design has an avatar key beginning with "npc:" and the type's
            // id.
            if (!drawn.AvatarKey.StartsWith("npc:poi_fisherman", StringComparison.Ordinal))
                return Say("he has a design in the library and is drawn as '" + drawn.AvatarKey + "', not from it");
            // Drawing from a design must keep both the library's name and the hut's ring stock.
            if (drawn.Type.Name != "Reed Man" || !drawn.Type.Merchant.Stock.SequenceEqual(PoiKeeper.FishermanStock(tier)))
                return Say("the person made from his design lost the library's type or the hut's goods");
            if (!drawn.Trades) return Say("the fisherman of the portal does not trade");
            // The counter must be tied to the hut's site and carry a non-empty name.
            if (drawn.Site != (3000, 3000) || drawn.CounterName.Length == 0) return Say($"the fisherman's counter is keyed on '{drawn.CounterName}' at {drawn.Site}");

            // 5. A HOSTILE DESIGN IS NOT ADOPTED.
            design.Hostile = true;
            // The same design saved as hostile; the fisherman must then be drawn as ordinary folk.
            mobs.Save(design);
            Villager seated = Stood(Keeper(library: true));
            if (!VillagerBodies.IsFolk(seated.AvatarKey)) return Say("an enemy design stood in the hut as the fisherman, drawn as '" + seated.AvatarKey + "'");
            // Hostility is turned back off, so the design on disk is non-hostile for later use.
            design.Hostile = false;
            mobs.Save(design);

            // 6. WITHOUT HIS LIBRARY he stands the code's own fisherman, goods and rotation.
            NpcTypeBlueprint bare = Stood(Keeper(library: false)).Type;
            // With no library, the fisherman is the keeper's own: named Fisherman, not rotating,
            // with ring stock.
            if (bare.Name != "Fisherman" || bare.Merchant.Rotates || !bare.Merchant.Stock.SequenceEqual(PoiKeeper.FishermanStock(tier)))
                return Say("a keeper with no library no longer stands the code's own fisherman");
            // The id check passes an upper-case name that must still count, while the village type
            // "merchant" must not.
            if (!PoiKeeper.KeepsAPlace("poi_fisherman") || !PoiKeeper.KeepsAPlace("POI_TRADER") || PoiKeeper.KeepsAPlace("merchant"))
                return Say("KeepsAPlace names the wrong types");

            // 7. THE STREET STALL: no spawner stands a place's keeper at one.
            const string stallName = "Stallkeeper", stallId = "probe_stallkeeper";
            // A village stall type. It is saved into both libraries, so that the only difference
            // between them is the two place keepers.
            var stall = new NpcTypeBlueprint { Id = stallId, Name = stallName, Merchant = new MerchantSpec { Kind = MerchantKind.Weapons } };
            var both = new NpcTypeDatabase(Path.Combine(dir, "both")); both.Load();          // a library holding the stallkeeper AND the places' keepers
            var neither = new NpcTypeDatabase(Path.Combine(dir, "neither")); neither.Load(); // a library holding the stallkeeper alone
            // Rotation is switched off on the chant blueprint before copies of it are saved into
            // the "both" library.
            chant.Merchant.Rotates = false;
            both.Save(chant.Copy());
            both.Save(new NpcTypeBlueprint { Id = "poi_trader", Name = "Trader", Merchant = new MerchantSpec { Kind = MerchantKind.Anything } });
            both.Save(stall.Copy());
            neither.Save(stall.Copy());
            var terrain = new TerrainGenerator(4242);
            // Both spawners share one terrain, and so the same settlements, and differ only in
            // their type library.
            var bare2 = new VillagerSpawner(terrain, items, mobs, neither);
            var spawnerBoth = new VillagerSpawner(terrain, items, mobs, both);
            // Counts settlements where the stall-only library puts the stallkeeper. The scan stops
            // after finding two.
            int holding = 0;
            // Scans square rings out from the origin. Only cells with a Chebyshev distance equal
            // to `ring` are tested, so each cell is visited once, and ring 0 is just (0, 0).
            for (int ring = 0; ring <= 9 && holding < 2; ring++)
                for (int dz = -ring; dz <= ring && holding < 2; dz++)
                    for (int dx = -ring; dx <= ring && holding < 2; dx++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring || terrain.Settlements.In(dx, dz) is not { } site) continue;
                        // The type ids are sorted by ordinal, so the comparison below ignores the
                        // order in which people stand.
                        List<string> plain = bare2.For(site).Select(v => v.TypeId).OrderBy(s => s, StringComparer.Ordinal).ToList();
                        if (!plain.Contains(stallId)) continue;
                        holding++;
                        // The same site spawned from the library that also holds the place
                        // keepers.
                        List<string> kept = spawnerBoth.For(site).Select(v => v.TypeId).OrderBy(s => s, StringComparer.Ordinal).ToList();
                        // No place keeper may appear at any village stall.
                        if (kept.Any(PoiKeeper.KeepsAPlace)) return Say("a village stood a place's keeper at a stall: [" + string.Join(", ", kept) + "]");
                        // Adding the place keepers to the library must leave exactly the same set
                        // of village people.
                        if (!kept.SequenceEqual(plain)) return Say($"the keepers in the library changed who stands in {site.Name}: [{string.Join(", ", kept)}] against [{string.Join(", ", plain)}]");
                    }
            // Fewer than two settlements with a stallkeeper within nine rings means the check had
            // too little to test on.
            if (holding < 2) return Say($"FLOOR: only {holding} village(s) near the origin have a free street stall to prove it on");
            return true;
        }
        finally
        {
            // Removes every database folder this check made.
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
