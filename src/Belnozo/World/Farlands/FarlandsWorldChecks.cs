using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Farlands;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using VoxelWorld = Belnozo.World.VoxelWorld;

namespace Belnozo.World.Farlands
{
    /// <summary>The Farlands <i>in the world</i>, read the way the game reads them.
    ///
    /// Every promise here is shown true <b>and</b> false, because an assertion that stays green for a
    /// constant or for a missing rule is worth nothing:
    ///
    ///  * THE EDGE. Past the world's edge every column is sky, and a world that goes on for ever
    ///    changes no column inside the shipped edge. The red proof does not honour the edge: ground
    ///    stands past the last ring, where there is no world.
    ///  * THE SHIPPED BIOME TABLE. With the shipped biome content the floating islands of the old
    ///    Skylands hang only in ring 5 and inside the edge. The red proof reads the code's own default
    ///    table and finds islands in the lower rings.
    ///  * THE CLIMATE. The dress plants a desert and a tundra where the climate says so, and the chunks
    ///    agree with the rule. The red proof is a world without the climate's say, whose chunks
    ///    disagree with the rule.
    ///  * THE VOID. Under the Farlands' plates a body has fallen; over ground, at home and in a world
    ///    without the belt it has not, and a death in the void is dug on the land last stood on.</summary>
    internal static class FarlandsWorldChecks
    {
        private const int Seed = 20261025;

        public static int Run()
        {
            var failed = 0;

            // THE EDGE: THE FARLANDS STOP AT THE WORLD'S EDGE. Every column past the edge is sky,
            // and a world without an edge keeps its belt and changes no column inside the shipped
            // edge. The red proof turns the border off: ground stands past the last ring.
            failed += FarlandsSelfTest.Check(
                "EDGE the Farlands stop at the world's edge: past the last ring every column is sky, " +
                "inside it nothing changes, a world that goes on for ever keeps its belt " +
                "[red: the edge not honoured]",
                () =>
            {
                RingsSnapshot shipped = WorldRings.Snapshot;
                if (!shipped.HasEdge) { System.Console.WriteLine("    the shipped book has no edge"); return false; }
                // The argument 4 is the index of the outermost ring, as in Islands, where index 4
                // counts as ring 5.
                int edge = shipped.OuterRadiusVoxels(4);

                var rng = new FarlandsSelfTest.SplitMix(0xED6E);
                var past = new List<(int, int)>();        // past the edge
                var inside = new List<(int, int)>();      // across the belt, inside it
                for (int i = 0; i < 6000; i++)
                {
                    // A radius from edge+1 to edge+6000, and an angle of 0 to 6283184 millionths
                    // of a radian, just under one turn. The shared SplitMix seed keeps the samples
                    // the same on every run.
                    past.Add(FarlandsSelfTest.OnCircle(edge + 1.0 + rng.Next() % 6000, (rng.Next() % 6283185UL) / 1e6));
                    // The radius runs from 33000 up to just under the edge. When the edge is at or
                    // below 33000, the cast to ulong wraps or the modulus is zero, so this sampler
                    // assumes a wider world.
                    inside.Add(FarlandsSelfTest.OnCircle(33000.0 + rng.Next() % (ulong)(edge - 33000), (rng.Next() % 6283185UL) / 1e6));
                }

                TerrainGenerator good = TerrainGenerator.WithFarlands(Seed, true);
                TerrainGenerator red = TerrainGenerator.WithFarlandsFault(Seed, FarFault.NoWorldEdge);
                int goodPastGround = past.Count(p => good.GetHeight(p.Item1, p.Item2) >= 0);
                int redPastGround = past.Count(p => red.GetHeight(p.Item1, p.Item2) >= 0);
                int[] insideHeights = inside.Select(p => good.GetHeight(p.Item1, p.Item2)).ToArray();
                int insideGround = insideHeights.Count(h => h >= 0);
                int pastShaped = past.Count(p => good.FarlandsGroundAt(p.Item1, p.Item2, shipped, true).Kind != FarMapKind.Void);

                // A world that goes on for ever: columns inside the shipped edge must not change,
                // bar those near a dungeon copy, whose sites the edge moves.
                int changedInside = 0, notCompared = 0, endlessPastGround; var moved = new List<string>();
                // Adopting a database swaps global state that every later check reads. The finally
                // must Reset it even when this check returns early or throws.
                try
                {
                    WorldRings.Adopt(new Items.RingDatabase(System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(), "belnozo_farlands_edge_" + System.Guid.NewGuid() + ".json"))
                        { Book = { EdgeOfTheWorld = false } });
                    // Adopt has to take effect at once: a book still reporting an edge would make
                    // the edgeless comparison meaningless.
                    if (WorldRings.HasEdge) { System.Console.WriteLine("    the edgeless book still has an edge"); return false; }

                    // Built after Adopt, so this generator reads the edgeless book. The `good`
                    // generator was built before the swap and still holds the shipped one.
                    TerrainGenerator none = TerrainGenerator.WithFarlands(Seed, true);
                    endlessPastGround = past.Count(p => none.GetHeight(p.Item1, p.Item2) >= 0);
                    // The dungeon copies' sites with the border and without it.
                    var copiesWith = InstanceRing.Sites(Seed, true, edge);
                    var copiesWithout = InstanceRing.Sites(Seed, false, edge);

                    for (int i = 0; i < inside.Count; i++)
                    {
                        var (x, z) = inside[i];
                        // Within two strides of a copy the column may move with the edge: not compared.
                        bool nearCopy = copiesWith.Concat(copiesWithout).Any(s =>
                            Math.Abs(x - s.Item1) <= 4096 && Math.Abs(z - s.Item2) <= 4096);
                        if (nearCopy) { notCompared++; continue; }
                        int h = none.GetHeight(x, z);
                        if (h != insideHeights[i])
                        {
                            changedInside++;
                            // Only the first six differing columns are kept for the report, so the
                            // log stays short however many differ.
                            if (moved.Count < 6)
                                moved.Add($"({x},{z}) r {Math.Sqrt((double)x * x + (double)z * z):0}");
                        }
                    }
                }
                finally { WorldRings.Reset(); }

                System.Console.WriteLine(
                    $"    the edge at {edge:N0}: of {past.Count:N0} columns past it {goodPastGround} are ground " +
                    $"({pastShaped} on the map), {insideGround:N0} of {inside.Count:N0} inside are; " +
                    $"with the edge not honoured (red proof) {redPastGround:N0} past it are ground; " +
                    $"a world that goes on for ever has {endlessPastGround:N0}, and {changedInside} columns " +
                    $"inside the edge differ from the shipped book's ({notCompared} not compared: " +
                    $"within two strides of a dungeon copy, which the edge moves)" +
                    (moved.Count > 0 ? ": " + string.Join(", ", moved) : ""));

                if (redPastGround < 1000) { System.Console.WriteLine("    the red proof is lost: ground stands past the edge only when it is not honoured, and there is none"); return false; }
                if (insideGround < 1000) { System.Console.WriteLine("    too little ground inside the belt to judge"); return false; }
                if (endlessPastGround < 1000) { System.Console.WriteLine("    a world without an edge lost its belt"); return false; }
                // Each sample past the edge must stay sky, both in the height and on the Farlands
                // map. Every column inside that was compared must match the edgeless world. The
                // three thresholds above are guards: without them a vacuous pass would hide a
                // broken generator or a lost red proof.
                return goodPastGround == 0 && pastShaped == 0 && changedInside == 0;
            });

            // THE LENS: a floating island of the old Skylands hangs in ring 5, the Farlands' own ring,
            // and nowhere below it and nowhere past the world's edge, with the biome content as
            // SHIPPED. The red proof puts the decision back on the code's default table, which hangs
            // islands in the lower rings too.
            failed += FarlandsSelfTest.Check(
                "LENS the floating islands of the old Skylands hang only in ring 5, the Farlands' ring, " +
                "and inside the world's edge, with the shipped biome content (the code's own default table " +
                "would hang them lower too) [red: the default table]",
                () =>
            {
                var shipped = new Items.BiomeDatabase(Core.Paths.Biomes);
                shipped.Load();
                try
                {
                    BiomeRules.Adopt(shipped);
                    var (total, ring5, lower, past) = Islands();

                    // Reset puts the code's default table back. That alone is the red variant, so
                    // Islands runs again unchanged.
                    BiomeRules.Reset();
                    var (redTotal, _, redLower, _) = Islands();

                    System.Console.WriteLine(
                        $"    shipped biome content: {total} lens islands in the whole world, {ring5} in ring 5, " +
                        $"{lower} in rings 1 to 4, {past} reaching past the edge; the default table " +
                        $"(red proof) hangs {redLower} of {redTotal} in rings 1 to 4");
                    // With fewer than 20 islands, zero in the lower rings could be luck, not the
                    // table.
                    if (total < 20) { System.Console.WriteLine("    too few islands to judge"); return false; }
                    if (redLower == 0) { System.Console.WriteLine("    the red proof is lost: the default table keeps them out of the lower rings too"); return false; }
                    return lower == 0 && past == 0;
                }
                finally { BiomeRules.Reset(); }
            });

            // THE CLIMATE: the dress plants a desert and a tundra where the climate says so — the rule
            // on the terrain's own temperature and humidity. The check reads the real columns: over
            // the plates the dress changes a row only to desert or tundra, the chunks are planted to
            // the rule, and a world without the climate's say disagrees with it.
            failed += FarlandsSelfTest.Check(
                "CLIMATE the dress plants desert and tundra where the climate says so, the chunks agree " +
                "with the pure rule, and a world without the climate's say has neither " +
                "[red: no climate]",
                () =>
            {
                var field = FarlandsField.Of(Seed, WorldRings.Snapshot);
                var dress = new FarlandsDress(Seed);
                TerrainGenerator good = TerrainGenerator.WithFarlands(Seed, true);
                TerrainGenerator red = TerrainGenerator.WithFarlandsFault(Seed, FarFault.NoClimateDress);

                var rng = new FarlandsSelfTest.SplitMix(0xC11A);
                var counts = new long[6];
                var deserts = new List<(int, int)>(); var tundras = new List<(int, int)>();
                long judged = 0, disagree = 0;
                for (int i = 0; i < 60000; i++)
                {
                    var (x, z) = FarlandsSelfTest.OnCircle(33900.0 + rng.Next() % 5800000UL / 1000.0, (rng.Next() % 6283185UL) / 1e6);
                    // Only plate columns count: Locate must succeed and s must be at least 1680.
                    // Samples cover a radius of 33900 to 39700.
                    if (!field.Locate(x, z, out _, out float s) || s < 1680f) continue;   // on a plate
                    DressRow built = dress.At(x, z, s);
                    DressRow climate = dress.WithClimate(built, x, z, good.GetTemperature(x, z), good.GetHumidity(x, z));
                    counts[(int)climate]++;
                    judged++;
                    // The dress may leave a row alone or turn it into Desert or Tundra. Any other
                    // change counts as a disagreement.
                    if (climate != built && ((byte)climate is not ((byte)DressRow.Desert or (byte)DressRow.Tundra))) disagree++;
                    if (climate == DressRow.Desert && deserts.Count < 40) deserts.Add((x, z));
                    if (climate == DressRow.Tundra && tundras.Count < 40) tundras.Add((x, z));
                }
                // The Max guards against division by zero when nothing was judged. The variety
                // check below rejects that case anyway.
                double Share(DressRow r) => 100.0 * counts[(int)r] / Math.Max(1, judged);

                // The chunks as the generator builds them, judged column by column against the rule.
                (long, long, long) Chunks(TerrainGenerator gen, List<(int, int)> places)
                {
                    var cols = new FarlandsWireChecks.Col[places.Count];
                    // The chunk columns are built in parallel, but each task writes only its own
                    // slot. The tally after it is serial.
                    Parallel.For(0, cols.Length, i => cols[i] = new FarlandsWireChecks.Col(gen, places[i].Item1, places[i].Item2));
                    long agree = 0, apart = 0, grown = 0;
                    for (int c = 0; c < cols.Length; c++)
                        for (int lz = 0; lz < 32; lz++)
                            for (int lx = 0; lx < 32; lx++)
                            {
                                // The places are chunk coordinates, and 32 is the chunk width.
                                // Chunk (2,-1) with lx 5 and lz 0 gives column (69,-32).
                                int x = places[c].Item1 * 32 + lx, z = places[c].Item2 * 32 + lz;
                                // A stricter 1700 threshold than the sampler, presumably to keep
                                // away from plate borders where planting may blend.
                                if (!field.Locate(x, z, out _, out float s) || s < 1700f) continue;
                                ColumnShape shape = cols[c].Shape[lx + lz * 32];
                                // Sky, non-strata and claimed columns are not planted by the
                                // dress, so they are skipped and not counted as disagreements.
                                if (shape.Height < 0 || !shape.Strata || shape.Claimed) continue;
                                DressRow row = dress.WithClimate(dress.At(x, z, s), x, z, good.GetTemperature(x, z), good.GetHumidity(x, z));
                                if (cols[c].Planted[lx + lz * 32] == FarlandsDress.BiomeOf(row)) agree++;
                                else apart++;
                                if (row is DressRow.Desert or DressRow.Tundra) grown++;
                            }
                    return (agree, apart, grown);
                }

                System.Console.WriteLine(
                    $"    the dressed belt: {Share(DressRow.Plains):0.0} % plains, {Share(DressRow.Forest):0.0} % grove, " +
                    $"{Share(DressRow.Meadow):0.0} % sky meadow, {Share(DressRow.Desert):0.0} % desert, " +
                    $"{Share(DressRow.Tundra):0.0} % tundra ({judged:N0} columns)");
                if (judged < 20000 || Share(DressRow.Desert) < 3 || Share(DressRow.Tundra) < 3
                    || Share(DressRow.Plains) < 10 || Share(DressRow.Forest) < 3)
                { System.Console.WriteLine("    the belt has no variety (or too few columns to judge)"); return false; }

                // The chunks, where a finished world builds them; the rule owns the planting and the
                // generator does not re-derive a word of the climate.
                var where = deserts.Take(12).Concat(tundras.Take(12))
                                   .Select(p => (VoxelWorld.FloorDiv(p.Item1, 32), VoxelWorld.FloorDiv(p.Item2, 32))).Distinct().ToList();
                // Samples in the same chunk collapse under Distinct. Too few distinct chunks would
                // make the chunk check thin.
                if (where.Count < 12) { System.Console.WriteLine($"    only {where.Count} places to build"); return false; }
                var (planted, unplanted, growth) = Chunks(good, where);

                // The red proof: the same places built with NoClimateDress (the climate's say taken
                // back); its plate columns must disagree with the rule.
                var (_, redDisagree, _) = Chunks(red, where);
                System.Console.WriteLine(
                    $"    {where.Count} chunk places: {planted:N0} plate columns planted as the rule says and " +
                    $"{unplanted} not ({growth:N0} of them desert or tundra); " +
                    $"with no climate (red proof) {redDisagree:N0} not");
                // The red world must visibly disagree, otherwise the rule's agreement proves
                // nothing.
                if (redDisagree < 100) { System.Console.WriteLine("    the red proof is lost: a world without the climate agrees with the rule"); return false; }
                if (growth < 500) { System.Console.WriteLine("    too few desert and tundra columns to judge the chunks"); return false; }
                return disagree == 0 && unplanted == 0;
            });

            failed += RemainingChecks();

            return failed;
        }

        /// <summary>THE VOID: WHAT FALLING PAST THE LINE MEANS — and the stand that counts as land.
        ///
        /// Below the Farlands' plates a body has fallen; over ground, at home, in the old country and
        /// in a world without the belt it has not. The rule's own helpers are asserted first, and the
        /// game's wiring after them.</summary>
        private static int RemainingChecks()
        {
            var failed = 0;

            failed += FarlandsSelfTest.Check(
                "VOID a captain who falls past the lowest plate of the Farlands is dead, and the grave is " +
                "dug on the land they last stood on " +
                "[red: a rule with no belt, a lip counted as land, the grave where the body lies]",
                () =>
            {
                TerrainGenerator good = TerrainGenerator.WithFarlands(Seed, true);
                TerrainGenerator none = TerrainGenerator.WithoutFarlands(Seed);  // an old world: no belt, no line
                var field = FarlandsField.Of(Seed, WorldRings.Snapshot);

                // The rule, every column of the belt at one height: where the column is sky the body
                // has fallen, where a plate's floor is over it the body has fallen, and where ground is
                // at or under it the body has not.
                var rng = new FarlandsSelfTest.SplitMix(0x701D);
                const float departure = 23f;
                int lowest = int.MaxValue;           // the lowest plate floor met, anywhere
                int fallen = 0, risen = 0, wrongly = 0, dead = 0, deadWrongly = 0;
                (int, int)? deep = null;
                for (int i = 0; i < 40000; i++)
                {
                    // The radius runs from 33000 to 39899, across the belt.
                    var (x, z) = FarlandsSelfTest.OnCircle(33000.0 + rng.Next() % 6900, (rng.Next() % 6283185UL) / 1e6);
                    if (!field.Locate(x, z, out _, out float s)) continue;
                    ColumnShape c = good.ShapedColumn(x, z);
                    // The body is put at the column centre at y 23. The rule must decide from the
                    // column itself and not from height alone.
                    bool torn = VoidRules.Fallen(new Vector3(x + 0.5f, departure, z + 0.5f), good);
                    if (c.Height < 0)
                    {
                        fallen++;
                        deep ??= (x, z);
                        if (!torn) wrongly++;
                    }
                    else
                    {
                        // The lowest floor is only for the report: 0 is ground rooted at bedrock,
                        // not a plate underside.
                        if (c.Floor > 0) lowest = Math.Min(lowest, c.Floor);
                        // A plate floor above 23 means the body hangs in open air under it, which
                        // counts as fallen.
                        if (c.Floor > (int)departure) // a plate over the body
                        {
                            risen++;
                            if (!torn) wrongly++;
                        }
                        else
                        {
                            dead++;
                            if (torn) deadWrongly++;
                        }
                    }
                }
                System.Console.WriteLine(
                    $"    {fallen:N0} located columns are sky, {risen:N0} have a plate or island over a " +
                    $"body at y {departure:0}, {dead:N0} have ground round it (rock rooted to bedrock, or a " +
                    $"floor at or under {departure:0}; the lowest plate underside is {lowest}); " +
                    $"the rule takes the first two in {fallen + risen - wrongly:N0} of {fallen + risen:N0} and " +
                    $"the third in {deadWrongly} of {dead:N0} - a rule that asked only the height would take " +
                    $"every one of them");
                // Each class needs enough samples to prove both directions. The first sky column
                // is kept as the stand for the single-point checks.
                if (fallen < 1000 || risen < 100 || dead < 1000 || deep == null) { System.Console.WriteLine("    too few columns to judge"); return false; }
                if (wrongly > 0 || deadWrongly > 0) { System.Console.WriteLine("    the rule takes a body that is inside the ground or lets one in open sky fall on"); return false; }
                var (cx, cz) = deep.Value;

                // THE STAND: a body in the sky of the belt has fallen, forty blocks higher it has not.
                Vector3 stand = new(cx + 0.5f, departure, cz + 0.5f);
                bool deadBelow = VoidRules.Fallen(stand, good);
                // Forty blocks up, at y 63, the same column is above the line. Being alive there
                // shows the rule depends on height.
                bool atArrival = !VoidRules.Fallen(stand + new Vector3(0, 40, 0), good); // the drop-in is alive
                // Alive at home and in the old country: a swimmer under the horizon has fallen nowhere.
                bool aliveAtHome = !VoidRules.Fallen(new Vector3(1000f, 5f, 0f), good);
                bool aliveUnderSkies = !VoidRules.Fallen(new Vector3(31_900f, 5f, 0f), good);
                bool wronglyToday = VoidRules.Fallen(stand, none);  // a world with no belt wears no line
                // THE RED PROOF: a swimmer at home is under the line's height, so a rule with no belt
                // would take them.
                bool reachPlates = new Vector3(1000f, 5f, 0f).Y < 24f && dead > 0;

                // Against Slab with side radius 3. The middle (x 20) is land. x 38 is within 3 of
                // the rock's end at x 39, so it is not land. x 60 is over air. z 27 is within 3 of
                // the step at z 30, so it is not land either.
                var ground = (VoidRules.IsSafeStand(new Slab(), new Vector3(20.5f, 100f, 20.5f), 3), // thick ground, the middle
                              VoidRules.IsSafeStand(new Slab(), new Vector3(38.5f, 100f, 20.5f), 3), // over the lip
                              VoidRules.IsSafeStand(new Slab(), new Vector3(60.5f, 100f, 20.5f), 3), // over nothing
                              VoidRules.IsSafeStand(new Slab(), new Vector3(10.5f, 100f, 27.5f), 3)); // ground, beside the step
                // With radius 0 only the column underfoot is looked at, so the lip at x 38 passes
                // as land. That is the red proof.
                bool redEdge = VoidRules.IsSafeStand(new Slab(), new Vector3(38.5f, 100f, 20.5f), 0);  // red proof: no side radius

                // THE GRAVE'S RULE: a death in the void is dug on the land last stood on, never where
                // the fall ends; without the void or without a last stand it stays where the body is.
                Vector3 last = new(20.5f, 100f, 20.5f);               // inland on the slab
                // x 80 is outside the slab's rock, so only the bedrock at y 2 or below lies under
                // the body.
                Vector3 body = new(80.5f, 3f, 20.5f);                 // past the slab, down on the bedrock
                Vector3 grave = VoidRules.DiedAt(body, true, last);
                Vector3 diedUnspoken = VoidRules.DiedAt(body, false, last);   // not a death in the void
                Vector3 wrongPlace = VoidRules.DiedAt(body, true, (Vector3?)null);  // no land stood on

                // The floor under the grave is the slab's rock, the floor under the body is the bedrock.
                Vector3? floorUnderGrave = GraveRules.FloorAt(new Slab(), grave);
                Vector3? floorUnderBody = GraveRules.FloorAt(new Slab(), body);

                System.Console.WriteLine(
                    $"    dead below the line in the belt {deadBelow}, " +
                    $"alive above it {atArrival}, alive at home and in the old country {aliveAtHome && aliveUnderSkies}, " +
                    $"alive in a world without the layer {!wronglyToday} (a rule with no belt would kill a " +
                    $"swimmer at home: {reachPlates}); " +
                    $"land: inland {ground.Item1}, the lip {ground.Item2}, over the void {ground.Item3}, " +
                    $"at a step {ground.Item4} (a rule that looks only under the feet calls the lip land: {redEdge}); " +
                    $"the grave of a death in the void stands at {grave.X:0},{grave.Y:0} on " +
                    $"{(floorUnderGrave is Vector3 gf ? $"ground at y {gf.Y:0}" : "nothing")}, the body lies at y {body.Y:0} over " +
                    $"{(floorUnderBody is Vector3 bf ? $"ground at y {bf.Y:0}" : "nothing")}");
                if (!reachPlates || !redEdge) { System.Console.WriteLine("    a red proof is lost"); return false; }
                if (grave != last || diedUnspoken != body || wrongPlace != body)
                { System.Console.WriteLine("    the grave is not where the rule says"); return false; }
                // The grave must rest on the slab's rock under y 100, not on air.
                if (floorUnderGrave is not Vector3 g2 || g2.Y >= 100) { System.Console.WriteLine("    the grave stands on nothing"); return false; }
                // The body's floor must be the bedrock at y 10 or below, showing the grave and the
                // body really stand apart.
                if (floorUnderBody is not Vector3 bb || bb.Y > 10) { System.Console.WriteLine("    the red proof is lost: the body does not lie on the floor of the world"); return false; }

                // The game must be wired to the rule: the death is buried and the void watched in the
                // game loop, the death is relocated before the grave falls to its floor, and the void
                // takes the player only offline in a world with the Farlands.
                string src = SourceRoot();
                string game = File.ReadAllText(Path.Combine(src, "Core", "Game.cs")).Replace("\r\n", "\n");
                string death = File.ReadAllText(Path.Combine(src, "Core", "GameDeath.cs")).Replace("\r\n", "\n");
                string voidRim = File.ReadAllText(Path.Combine(src, "Core", "GameVoid.cs")).Replace("\r\n", "\n");
                // This wiring check matches exact source text, whitespace included after CRLF is
                // normalised. Reformatting Game.cs, GameDeath.cs or GameVoid.cs fails it even when
                // the behaviour is unchanged.
                bool wired = game.Contains("BuryTheDeath();\n\n            // The last land stood on, and the void's one rule (GameVoid)", StringComparison.Ordinal)
                          && game.Contains("WatchTheVoid(dt);", StringComparison.Ordinal)
                          && death.Contains("_diedAt = VoidRules.DiedAt(_diedAt, _diedInTheVoid, _lastSafeStand);", StringComparison.Ordinal)
                          && death.Contains("var floor = GraveFloorAt(_diedAt) ?? _diedAt;", StringComparison.Ordinal)
                          && voidRim.Contains("_player.TheVoidTakes();", StringComparison.Ordinal)
                          && voidRim.Contains("if (Online || !_world.Generator.FarlandsOn) return;", StringComparison.Ordinal);
                if (!wired) { System.Console.WriteLine("    the game does not watch the void, or a death in it is not dug on the land"); return false; }

                return deadBelow && atArrival && aliveAtHome && aliveUnderSkies && !wronglyToday
                       && ground is (true, false, false, false);
            });

            return failed;
        }

        /// <summary>Where the source lives — the same walk up to the .slnx the other checks use.</summary>
        private static string SourceRoot()
        {
            DirectoryInfo? dir = new(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
            return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
        }

        /// <summary>The floating islands of a world without the Farlands, counted over every isle cell
        /// out to the world's edge: in all, in ring 5, in any other ring, and reaching past the edge.</summary>
        internal static (int total, int ring5, int lower, int past) Islands()
        {
            TerrainGenerator gen = TerrainGenerator.WithoutFarlands(Seed);
            int edge = WorldRings.EdgeRadiusVoxels;
            // The isle cells are 1024 wide. Two extra cells on each side catch islands centred
            // just past the edge whose radius still reaches in.
            int cells = edge / 1024 + 2;
            int total = 0, ring5 = 0, lower = 0, past = 0;
            for (int cz = -cells; cz <= cells; cz++)
            {
                for (int cx = -cells; cx <= cells; cx++)
                {
                    SkyIsle isle = gen.Isles.In(cx, cz);
                    if (isle is null) continue;
                    total++;
                    // Ring index 4 is ring 5. Every other index, including ones past the edge,
                    // counts as lower.
                    if (WorldRings.RingByRadius(isle.CentreX, isle.CentreZ) == 4) ring5++;
                    else lower++;
                    // Past means the island's far rim, centre distance plus R, crosses the edge,
                    // even when its centre is inside.
                    if (Math.Sqrt((double)isle.CentreX * isle.CentreX + (double)isle.CentreZ * isle.CentreZ) + isle.R > edge) past++;
                }
            }
            return (total, ring5, lower, past);
        }

        /// <summary>A slab of stone for the safe-stand assertions: bedrock to y 2, rock to y 99 over
        /// 0..39 in x and 0..40 in z, rising to y 109 where x is 10 or more and z 30 or more.</summary>
        private sealed class Slab : IVoxelSource
        {
            public BlockType GetBlock(int wx, int wy, int wz)
            {
                if (wy <= 2) return BlockType.Basalt;
                // The rock covers x 0..39 and z 0..40. Anything outside is air down to the bedrock
                // at y 2.
                if (wx >= 0 && wx < 40 && wz >= 0 && wz < (41))
                {
                    int top = wx >= 10 && wz >= 30 ? 109 : 99;
                    if (wy <= top) return BlockType.Stone;
                }
                return BlockType.Air;
            }
            public bool IsLoaded(int wx, int wy, int wz) => true;
        }
    }
}
