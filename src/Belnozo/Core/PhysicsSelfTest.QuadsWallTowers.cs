/*
 * Supplies shared helpers for the physics self-tests. Some render a screen into a throwaway
 * UiRenderer and read back the queued quads, text or pictures. Others stamp a village wall into
 * chunks and probe its blocks column by column, or drive mobs, particles, job boards and layouts
 * for a fixed number of steps and reduce the outcome to a few numbers. Several helpers take a
 * small struct by ref, defined below, which holds the world, board or renderer the calling check
 * has already set up; the helper reads those fields and in two cases writes to them.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using System.Numerics;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Takes the midpoint between the leftmost left edge and the rightmost right edge. For quads at
    /// X=10,W=4 and X=30,W=10 that is (10+40)/2 = 25. An empty row throws, because LINQ Min has
    /// nothing to work on.
    /// </summary>
    internal static float RowCentre(List<UiRenderer.QueuedQuad> row) =>
        (row.Min(q => q.X) + row.Max(q => q.X + q.W)) * 0.5f;
    
    /// <summary>
    /// Adds the mob's scaled height and 0.35 metres, converted to voxels, to its feet position.
    /// </summary>
    internal static Vector3 AboveHead(Mob mob) => mob.Feet + new Vector3(0f,
        mob.Height * mob.VisualScale + WorldScale.ToVoxels(0.35f), 0f);

    /// <summary>
    /// Samples the pixel centre (px+0.5, py+0.5) against each quad's half-open box and alpha-blends
    /// every covering quad over mid-grey in queue order, so later quads sit on top. A pure red quad
    /// at alpha 0.5 gives (0.75, 0.25, 0.25).
    /// </summary>
    internal static Vector3 ColourAt(List<UiRenderer.QueuedQuad> quads, int px, int py)
    {
        var c = new Vector3(0.5f);
        foreach (UiRenderer.QueuedQuad q in quads)
            if (px + .5f >= q.X && px + .5f < q.X + q.W && py + .5f >= q.Y && py + .5f < q.Y + q.H)
                c = c * (1 - q.Colour.W) + new Vector3(q.Colour.X, q.Colour.Y, q.Colour.Z) * q.Colour.W;
        
        return c;
    }
    
    /// <summary>
    /// Uses a fresh 200 by 200 renderer each call, so quads queued by earlier draws never leak into
    /// the result.
    /// </summary>
    internal static List<UiRenderer.QueuedQuad> QuadsOf(Action<UiRenderer> draw)
    {
        var ui = new UiRenderer();
        ui.Begin(200, 200);
        draw(ui);
        return ui.QueuedForChecks();
    }
    
    /// <summary>
    /// These three column predicates ignore y and z and select cells by x alone.
    /// </summary>
    internal static bool ColumnThree(int x, int y, int z) => x == 3;
    
    internal static bool FirstThreeColumns(int x, int y, int z) => x <= 2;
    
    internal static bool FirstThreeColumnsAndSix(int x, int y, int z) => x <= 2 || x == 6;
    
    /// <summary>
    /// Sends Console.Out to a StringWriter while the database loads, so its messages come back as a
    /// string. The finally restores the real writer even if Load throws; the exception still
    /// propagates and the captured text is then lost.
    /// </summary>
    internal static string LoadOutput(string folder)
    {
        var written = new StringWriter();
        TextWriter realOut = Console.Out;
        Console.SetOut(written);
        try { new BiomeDatabase(folder).Load(); }
        finally { Console.SetOut(realOut); }
        return written.ToString();
    }
    
    /// <summary>
    /// Sums the experience for the ten levels of a tier (tier 1 covers levels 1 to 10, tier 2
    /// covers 11 to 20) and divides by the mob tier curve for that tier.
    /// </summary>
    internal static float ExperienceOverCurve(int tier)
    {
        float shared = 0f;
        for (int l = (tier - 1) * 10 + 1; l <= tier * 10; l++)
            shared += Player.ExperienceForLevel(l);
        return shared / Mob.TierCurve(CombatTuning.Current.MobXpTierCurve, tier);
    }
    
    /// <summary>
    /// Places the material in the column just right of the core, rows 0 to 3, in the middle layer.
    /// The item is built from whatever TryPlace accepted.
    /// </summary>
    internal static ItemDefinition ProbeSword(ForgeMaterial material)
    {
        var design = new ForgeDesign(ForgeWeaponKind.Sword);
        int px = design.CoreColumn + 1;
        for (int y = 0; y < 4; y++) design.TryPlace(px, y, ForgeLayer.Middle, material);
        ItemDefinition item = design.ToItemDefinition();
        item.Id = "probe";
        return item;
    }
    
    /// <summary>
    /// Lays a straight line of 2*GroundY+1 cells along z = -30, from x = -GroundY to GroundY, with
    /// one gate at its middle (0, -30).
    /// </summary>
    internal static (VillageWallFeature Wall, Func<int, int, int, BlockType> Shape,
        Func<int, int, int> Ground) StraightWall(bool ruined = false, Func<int, int, int>? ground = null)
    {
        var line = new List<(int X, int Z)>();
        for (int x = -GroundY; x <= GroundY; x++) line.Add((x, -30));
        return WallProbe(line, new[] { (0, -30) }, ruined, ground);
    }

    internal static (VillageWallFeature Wall, Func<int, int, int, BlockType> Shape,
        Func<int, int, int> Ground) WallProbe(IReadOnlyList<(int X, int Z)> line,
        IReadOnlyList<(int X, int Z)> gates, bool ruined = false,
        Func<int, int, int>? ground = null, bool gatesOpen = true)
    {
        Func<int, int, int> under = ground ?? Ground;
        // The wall's columns stand on the supplied ground function, or on the flat Ground when
        // none is given.
        var wall = new VillageWallFeature(0, 0, under,
            BuildStyle.ForBiome(Biome.Plains), line, gates, ruined, gatesOpen: gatesOpen);
        // Stamps the wall into every chunk from the floor-divided X and Z bounds of the wall, with
        // cy from 0 to 15, keyed by chunk position so Shape can find them.
        var chunks = new Dictionary<(int, int, int), Chunk>();
        for (int cy = 0; cy < 16; cy++)
        for (int cz = VoxelWorld.FloorDiv(wall.Bounds.MinZ, 32); cz <= VoxelWorld.FloorDiv(wall.Bounds.MaxZ, 32); cz++)
        for (int cx = VoxelWorld.FloorDiv(wall.Bounds.MinX, 32); cx <= VoxelWorld.FloorDiv(wall.Bounds.MaxX, 32); cx++)
        {
            var chunk = new Chunk(new ChunkPos(cx, cy, cz));
            wall.Stamp(chunk);
            chunks[(cx, cy, cz)] = chunk;
        }
        // Maps a world cell to its chunk by floor division, so x = -1 falls in chunk -1 rather
        // than 0, then subtracts the chunk origin to get local coordinates. Any cell outside the
        // stamped chunks reads as Air.
        BlockType Shape(int x, int y, int z) =>
            chunks.TryGetValue((VoxelWorld.FloorDiv(x, Chunk.Size),
                    VoxelWorld.FloorDiv(y, Chunk.Size), VoxelWorld.FloorDiv(z, Chunk.Size)), out Chunk? chunk)
                ? chunk.Get(x - chunk.Pos.X * Chunk.Size, y - chunk.Pos.Y * Chunk.Size,
                    z - chunk.Pos.Z * Chunk.Size)
                : BlockType.Air;
        return (wall, Shape, ground ?? Ground);
    }
    
    /// <summary>
    /// Scans upward from 6 below the ground to 11 above it and returns the first Stone course, or
    /// int.MinValue when the window holds none.
    /// </summary>
    static int LowestStone(int x, int z, ref cwg outer)
    {
        for (int y = outer.Ground(x, z) - 6; y <= outer.Ground(x, z) + 11; y++)
            if (outer.At(x, y, z) == BlockType.Stone) return y;
        return int.MinValue;
    }

    /// <summary>
    /// Scans the same window from the top down and returns the highest cell that is not Air.
    /// </summary>
    static int HighestSolid(int x, int z, ref cvq outer)
    {
        for (int y = outer.Ground(x, z) + 11; y >= outer.Ground(x, z) - 6; y--)
            if (outer.At(x, y, z) != BlockType.Air) return y;
        return int.MinValue;
    }

    /// <summary>
    /// Works like LowestStone, but fixed to the row z = -31, one behind the wall line.
    /// </summary>
    static int LowestStoneInRow(int x, ref cvq outer)
    {
        for (int y = outer.Ground(x, -31) - 6; y <= outer.Ground(x, -31) + 11; y++)
            if (outer.At(x, y, -31) == BlockType.Stone) return y;
        return int.MinValue;
    }
    
    /// <summary>
    /// Builds a straight wall on the given ground and checks the tower at (16, -33) against the
    /// curtain beside it at x 19 to 20. It returns false with a printed reason at the first failed
    /// rule, and true with a summary line when all pass.
    /// </summary>
    internal static bool TowerMeetsCurtain(string what, Func<int, int, int> under)
    {
        var (_, At, Ground) = StraightWall(ground: under);
        // Finds the lowest Stone course. The window is widened by 4 courses so it reaches the
        // tower top.
        int Top(int x, int z)
        {
            for (int y = Ground(x, z) - 6; y <= Ground(x, z) + 11 + 4; y++)
                if (At(x, y, z) == BlockType.Stone) return y;
            return int.MinValue;
        }
        // Finds the highest non-Air cell, scanning down through the same widened window.
        int Head(int x, int z)
        {
            for (int y = Ground(x, z) + 11 + 4; y >= Ground(x, z) - 6; y--)
                if (At(x, y, z) != BlockType.Air) return y;
            return int.MinValue;
        }
        // The tower is sampled at (16, -33), off the wall line, and the curtain at (20, -30), on
        // the line.
        int stiletto = Top(16, -33), paved = Top(20, -30);
        // The head must equal base + 14, so the tower fills 15 courses, 11 for the curtain and 4
        // above. A base of 64 needs a head of 78.
        if (stiletto == int.MinValue || Head(16, -33) != stiletto + 11 + 4 - 1)
        {
            Console.WriteLine($"    on {what}: the tower at {16} tops out at {Head(16, -33)} from a "
                              + $"base of {stiletto}, not {4} courses over a "
                              + $"{11}-course curtain");
            return false;
        }
        // The cell directly under the tower's lowest stone must be filled.
        if (At(16, stiletto - 1, -33) == BlockType.Air)
        {
            Console.WriteLine($"    on {what}: the tower's footing leaves daylight under it");
            return false;
        }
        // Bases more than one course apart fail; tower 64 with curtain 66 is 2 apart.
        if (paved == int.MinValue || Math.Abs(stiletto - paved) > 1)
        {
            Console.WriteLine($"    on {what}: the tower stands from {stiletto} and the curtain beside it "
                              + $"from {paved} - {Math.Abs(stiletto - paved)} courses apart, which is a climb rather than a step");
            return false;
        }
        // Checks a three-row by two-column patch, z -31 to -29 and x 19 to 20, where the curtain
        // butts the tower.
        for (int z = -31; z <= -29; z++)
            foreach (int x in new[] { 19, 20 })
            {
                int level = Top(x, z);
                if (level == int.MinValue)
                {
                    Console.WriteLine($"    on {what}: no masonry at all in the curtain at ({x},{z})");
                    return false;
                }
                if (At(x, level - 1, z) == BlockType.Air)
                {
                    Console.WriteLine($"    on {what}: the curtain at ({x},{z}) stands from {level} over open air");
                    return false;
                }
                // The seven courses from the curtain base up to base + 6 must all be filled.
                for (int n = 0; n <= 6; n++)
                    if (At(x, level + n, z) == BlockType.Air)
                    {
                        Console.WriteLine($"    on {what}: the curtain meets the tower with air at "
                                          + $"({x},{level + n},{z}), {n} courses over its own base of {level}");
                        return false;
                    }
            }
        // On the wall line at the tower's x, the course at base + 7 must be open so the walk
        // passes through.
        if (At(16, stiletto + 6 + 1, -30) != BlockType.Air)
        {
            Console.WriteLine($"    on {what}: the wall-walk is walled up where it meets the tower");
            return false;
        }
        Console.WriteLine($"    on {what}: a tower from {stiletto} topping out {Head(16, -33) - stiletto} "
                          + $"courses up over a curtain of {11} from {paved}, " +
                          "butted three cells across with no daylight, the walk running through it");
        return true;
    }

    /// <summary>
    /// Scans down from 11 above the ground to 6 below it for the highest filled cell.
    /// </summary>
    static int WallHead(int x, int z, ref cvs outer)
    {
        for (int y = outer.Ground(x, z) + 11; y >= outer.Ground(x, z) - 6; y--)
            if (outer.At(x, y, z) != BlockType.Air) return y;
        return int.MinValue;
    }

    /// <summary>
    /// Reads blocks through the passed function, and only the ground from outer. It scans from 15
    /// above the ground down to the ground itself, never below.
    /// </summary>
    static int TowerHead(Func<int, int, int, BlockType> at, int x, int z, ref cvu outer)
    {
        for (int y = outer.Ground(x, z) + 11 + 4; y >= outer.Ground(x, z); y--)
            if (at(x, y, z) != BlockType.Air) return y;
        return int.MinValue;
    }
    
    /// <summary>
    /// Applies the layout to the bench's forge before rendering one frame, so the plane count read
    /// back is the count for this layout.
    /// </summary>
    static int PlaneQuads(SettlementLayout layout, ref cvv outer)
    {
        outer.measure.Forge.EditForChecks(layout);
        outer.measure.Frame();
        return outer.measure.Forge.PlaneQuadsLastFrame;
    }

    /// <summary>
    /// Starts from GroundCoverLikeTheirs and adds buildings, costliest first and cycling through
    /// the list. It stops once the summed quads reach wantQuads or 64 buildings are placed. With
    /// wantQuads at or below zero none are added, and an empty costs list throws on the modulo.
    /// </summary>
    static SettlementLayout WorstLayout(int wantQuads, ref cvv outer)
    {
        SettlementLayout worst = GroundCoverLikeTheirs();
        var order = outer.costs.OrderByDescending(c => c.Quads).ToList();
        for (int seen = 0, i = 0; seen < wantQuads && i < 64; i++)
        {
            (string structure, int quads) = order[i % order.Count];
            // Places buildings on an eight-wide grid with pitch GroundY starting at -140; building
            // 9 lands at (GroundY-140, GroundY-140).
            worst.Buildings.Add(new SettlementLayoutBuilding { Structure = structure,
                X = (i % 8) * GroundY - 140, Z = (i / 8) * GroundY - 140 });
            seen += quads;
        }
        return worst;
    }
    
    /// <summary>
    /// Puts each new building on a sixteen-wide grid at 20-block pitch from -150, chosen by the
    /// current building count; the 18th (n = 17) goes to (-130, -130).
    /// </summary>
    static void Pack(string structure, ref cvv outer)
    {
        int n = outer.packed.Buildings.Count;
        outer.packed.Buildings.Add(new SettlementLayoutBuilding { Structure = structure,
            X = (n % 16) * 20 - 150, Z = (n / 16) * 20 - 150 });
    }
    
    /// <summary>
    /// Compares each row with the one before it. Equal values pass, and empty or single-row lists
    /// return true. The printed tier is i+1 because row 0 is tier 1.
    /// </summary>
    internal static bool NeverFalls<T>(IReadOnlyList<T> rows, Func<T, float> pick, string what)
    {
        for (int i = 1; i < rows.Count; i++)
            if (pick(rows[i]) < pick(rows[i - 1]))
            {
                Console.WriteLine($"    {what} falls at tier {i + 1}: {pick(rows[i - 1])} to {pick(rows[i])}");
                return false;
            }
        return true;
    }

    /// <summary>
    /// Freezes the screen clock at 1.2 so the animation draws identically every call. Selection
    /// happens before the frame begins, and the cursor at (-1, -1) lies outside the drawn area. It
    /// returns the picture count, the first picture or null, and the total quads queued.
    /// </summary>
    static (int Panels, UiPicture? Picture, int Quads) DrawSkill(string ability, int tier, ref cwk outer)
    {
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var screen = new SkillsScreen(widgets) { FrozenAt = 1.2f };
        screen.Select(ability, tier);
        ui.Begin(TalkWidth, TalkHeight);
        widgets.BeginFrame(new Vector2(-1, -1));
        screen.Draw(TalkWidth, TalkHeight, outer.player);
        return (ui.PicturesForChecks.Count,
            ui.PicturesForChecks.Count > 0 ? ui.PicturesForChecks[0].Picture : null, ui.QuadsQueued);
    }

    static (float Phase, float Travelled, float Intensity) Stride(MobKind kind, float metresPerSecond, ref cwn outer)
    {
        // A scripted mob with a fixed random seed walks toward a goal 2000 metres along X, so it
        // never arrives within the run.
        var mob = new Mob(kind, new Vector3(0f, 64f, 0f), 1, new Random(5)) { Scripted = true };
        var goal = new Vector3(WorldScale.ToVoxels(2000f), 64f, 0f);
        float blocksPerSecond = WorldScale.ToVoxels(metresPerSecond);
        // Sixty warm-up frames let the gait settle before measuring.
        for (int frame = 0; frame < 60; frame++)
        {
            mob.Stalk(outer.world, goal, blocksPerSecond, Frame);
            mob.Update(outer.world, Frame, outer.far, loaded: true);
        }
        Vector3 began = mob.Feet;
        float phase = mob.WalkPhase;
        for (int frame = 0; frame < 180; frame++)
        {
            mob.Stalk(outer.world, goal, blocksPerSecond, Frame);
            mob.Update(outer.world, Frame, outer.far, loaded: true);
        }
        // Only horizontal distance is counted, so vertical movement does not add to it.
        float travelled = Vector2.Distance(new Vector2(began.X, began.Z), new Vector2(mob.Feet.X, mob.Feet.Z));
        // The stride length is taken as half the distance walked. The result is phase gained per
        // block of stride: 40 blocks walked with 10 of phase gives 10/20 = 0.5. Under one block
        // the result is 0 to avoid dividing by almost nothing. The second value is speed in blocks
        // per second over the 180 measured frames.
        float strideLength = travelled * 0.5f;
        return (strideLength > 1f ? (mob.WalkPhase - phase) / strideLength : 0f,
            travelled / (180 * Frame), mob.WalkIntensity);
    }
    
    internal static float Metres(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>
    /// Draws the storm banner at full alpha. The bar is taken as the widest quad 11 to 13 pixels
    /// high whose Y is above 120, or 0 when none match.
    /// </summary>
    static float OutrunBar(float fill, ref cwo outer)
    {
        outer.ui.Begin(TalkWidth, TalkHeight);
        Game.DrawOutrun(outer.ui, w: TalkWidth, fill: fill, alpha: 1f, clock: 1f, title: "OUTRUN THE STORM");
        return outer.ui.QueuedForChecks().Where(q => q.H is >= 11f and <= 13f && q.Y < 120f)
            .Select(q => q.W).DefaultIfEmpty(0f).Max();
    }

    /// <summary>
    /// Anchor gives the rotated origin and extents. The cells are yielded with x as the outer loop,
    /// wx*wz in all.
    /// </summary>
    internal static IEnumerable<(int WX, int WZ)> Footprint(PoiBuilding building, StructureDefinition def)
    {
        var (ox, oz, wx, wz) = StructureFeature.Anchor(
            building.X, building.Z, def.SizeX, def.SizeZ, building.Rotation);
        for (int x = 0; x < wx; x++)
        for (int z = 0; z < wz; z++)
            yield return (ox + x, oz + z);
    }
    
    /// <summary>
    /// Rotates a cell by k quarter turns on a grid addressed by lower corners, hence the -1 terms.
    /// Applying k=1 twice to (2,5) gives (-6,2), then (-3,-6), the same as k=2. Every other k, 0
    /// included, takes the three-turn branch.
    /// </summary>
    internal static (int X, int Z) Turn((int X, int Z) c, int k) => k switch
    {
        1 => (-c.Z - 1, c.X), 2 => (-c.X - 1, -c.Z - 1), _ => (c.Z, -c.X - 1),
    };
    
    /// <summary>
    /// Polls every 20 ms until the rivers are ready, blocking the calling thread with no time
    /// limit.
    /// </summary>
    internal static TerrainGenerator RiverGenerator()
    {
        var generator = new TerrainGenerator(seed: 24);
        generator.PrepareRivers();
        while (!generator.RiversReady) Thread.Sleep(20);
        return generator;
    }

    /// <summary>
    /// Divides the drop from untreated to treated by the metres walked through stretch s. When the
    /// walk left at or before it entered, the result is zero.
    /// </summary>
    static float TreatedPerMetre(int s, ref cwz outer, ref cxa inner) => inner.left[s] > inner.entered[s]
        ? (inner.stretches[s].Untreated - inner.stretches[s].Treated) / outer.metre / (inner.left[s] - inner.entered[s]) : 0f;

    /// <summary>
    /// Groups the callbacks a bench check drives; every one must be set when it is created.
    /// </summary>
    sealed class BenchProbe
    {
        public required string Name { get; init; }
        public required BenchKind Bench { get; init; }
        public required string Training { get; init; }
        public required Func<ItemDefinition, bool> Drawn { get; init; }
        public required Func<ItemDefinition, int> Blocks { get; init; }
        public required Action ReloadMine { get; init; }
        public required Action StartNew { get; init; }
        public required Action<ItemDefinition> EditDesign { get; init; }
        public required Func<int> OnBench { get; init; }
        public required Func<int, int> Lay { get; init; }
        public required Action Recount { get; init; }
        public required Func<bool, Func<ItemDefinition, bool>, ItemDefinition> Pick { get; init; }
        public required Action Craft { get; init; }
        public required Func<bool> SaveWork { get; init; }
        public required Action<Action<ItemDefinition, bool>> Finished { get; init; }
    }
    
    /// <summary>
    /// Spawns GroundY splashes at (0, 100, 0) heading along +X. Only the particles each spawn added
    /// that have a positive gravity scale are counted. The count comes back divided by 40 and
    /// truncated, and the means use at least 1 as the divisor so none splash gives zeros.
    /// </summary>
    static (int Count, float MeanYVelocity, float MeanSize) Splash(float scale, ref cxd outer)
    {
        float gravitySwirl = 0, feet = 0, size = 0;
        int n = 0;
        for (int i = 0; i < GroundY; i++)
        {
            int before = outer.entities.Particles.Count;
            outer.entities.SpawnKickSplash(new Vector3(0, 100, 0), Vector3.UnitX, scale);
            for (int j = before; j < outer.entities.Particles.Count; j++)
            {
                FxParticle particle = outer.entities.Particles[j];
                if (particle.GravityScale <= 0f) continue;
                gravitySwirl++;
                feet += particle.Velocity.Y;
                size += particle.Size;
                n++;
            }
        }
        return ((int)(gravitySwirl / 40f), feet / Math.Max(1, n), size / Math.Max(1, n));
    }

    static SavedTownJob JobFor(string village, ref cyd outer)
    {
        // Single throws unless exactly one ledger job matches the village by ordinal comparison.
        return outer.keeper.Ledger.Single(j => string.Equals(j.Village, village, StringComparison.Ordinal));
    }

    static bool KillWolf(ref cyd outer)
    {
        // Spawns an aggressive copy of the wolf kind, placed killed*6 along Z so each new wolf
        // stands apart from the last. The count rises only when the player's kill succeeds.
        Mob beast = outer.entities.SpawnAt(outer.wolf with { Aggressive = true }, new Vector3(6f, 64f, outer.killed * 6f), 1);
        if (!KilledByPlayer(outer.entities, outer.player, beast)) return false;
        outer.killed++;
        return true;
    }
    
    /// <summary>
    /// Builds a single clear-the-camp job whose site lies at Z 500.
    /// </summary>
    internal static SavedTownJob CampJob(string village, int villageX, int placeX) => new()
    {
        Need = "clear_camp", Kind = TownNeedKind.ClearPoi, Title = "Clear Out the Camp", Village = village,
        VillageX = villageX, VillageZ = 0, PlaceX = placeX, PlaceZ = 500, PlaceName = "THE CAMP", Amount = 1,
    };

    static string Progress(ref cyf outer)
    {
        return $"Zealmoor {outer.first.Complete}, Ashby {outer.second.Complete}, the other camp {outer.elsewhere.Complete}";
    }

    /// <summary>
    /// Draws the jobs page once and joins every text read back from the renderer with " | ".
    /// </summary>
    static string JobsText(ref cyg outer)
    {
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var screen = new JobsScreen(widgets);
        ui.Begin(TalkWidth, TalkHeight);
        widgets.BeginFrame(new Vector2(-1, -1));
        screen.Draw(TalkWidth, TalkHeight, outer.keeper, outer.player);
        return string.Join(" | ", ReadBack(ui).Select(w => w.Text));
    }
    
    static int PercentWith(int buildings, ref cxi outer)
    {
        // Replaces the keeper's building counter with a constant that stays in place after this
        // returns.
        outer.keeper.BuildingsForChecks = (_, _) => buildings;
        return outer.keeper.PercentAt(outer.town.SiteX, outer.town.SiteZ);
    }
    
    /// <summary>
    /// Makes repeated passes, removing each cell the lay function accepts, until none remain or a
    /// pass places nothing. This lets a cell that needs another laid first go in later: with [B, A]
    /// where B needs A, pass 1 lays A and pass 2 lays B. The lay function may run on a cell more
    /// than once.
    /// </summary>
    internal static bool LaysOut(IReadOnlyList<JobCell> cells, Func<JobCell, bool> lay, out int stuck)
    {
        var remaining = cells.ToList();
        while (remaining.Count > 0)
        {
            int before = remaining.Count;
            remaining.RemoveAll(c => lay(c));
            if (remaining.Count == before) break;
        }
        stuck = remaining.Count;
        return stuck == 0;
    }
    
    /// <summary>
    /// Single throws unless exactly one cell of the piece sits at that Y.
    /// </summary>
    static int DepthAt(int y, ref cxv outer) => outer.piece.Cells.Single(c => c.Y == y).Z;
    
    sealed class Harbour : IVoxelSource
    {
        public int Surface = 92, Bed = 84;
        public Func<int, int, int, BlockType?>? Shape;
        /// <summary>
        /// A non-null Shape result overrides the layers; otherwise stone lies below Bed, water runs
        /// up to Surface, and air is above it.
        /// </summary>
        public BlockType GetBlock(int x, int y, int z) =>
            Shape?.Invoke(x, y, z) is { } block ? block
            : y < Bed ? BlockType.Stone
            : y < Surface ? BlockType.Water : BlockType.Air;
        /// <summary>
        /// Reports every cell as loaded, so queries never stop at an unloaded edge.
        /// </summary>
        public bool IsLoaded(int x, int y, int z) => true;
    }
    
    /// <summary>
    /// Passes the id for both of the first two arguments, with 100 and the Drafter teacher.
    /// </summary>
    internal static TrainingOffer Offer(string id, BenchKind bench) => new(id, id, 100, Teacher.Drafter, bench);
    
    internal static bool Reject(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    internal static Player PlayerWith(int coins)
    {
        // Spends all the starting coins first so the player holds exactly the given amount.
        var player = new Player();
        player.TrySpend(player.Coins);
        player.GiveCoins(coins);
        return player;
    }
    
    /// <summary>
    /// The key is order-sensitive: the same props listed in another order give a different string.
    /// </summary>
    internal static string PropsKey(SettlementLayout l) =>
        string.Join(";", l.Props.Select(p => $"{p.AssetId},{p.X},{p.Z},{p.Rotation}"));
    
    static WildFlax.Verdict JudgeHere(out int top, ref cza outer)
    {
        // Judges the column stored in outer with the road gate, returning the top it found through
        // top.
        return WildFlax.Judge(outer.generator, outer.ground, outer.x, outer.z, out top, WildFlax.Gates.Road);
    }

    readonly struct PassageEdge
    {
        private readonly int fromX, fromZ;

        private readonly float fromLevel;

        private readonly int toX, toZ;

        private readonly float width, height, cost;
    }
}

public static partial class PhysicsSelfTest
{
    /// <summary>The stride check's flat ground and the far-off target its creatures are kept from.</summary>
    internal struct cwn
    {
        public IVoxelSource world;
        public ICombatTarget far;
    }

    /// <summary>Level land at the ground course, for a wall probe given no ground of its own.</summary>
    private static int Ground(int x, int z) => GroundY;

    /// <summary>The storm bar check's renderer.</summary>
    internal struct cwo
    {
        public UiRenderer ui;
    }

    /// <summary>The curtain wall check's ground and blocks.</summary>
    private struct cwg
    {
        public Func<int, int, int> Ground;
        public Func<int, int, int, BlockType> At;
    }

    /// <summary>The wall-on-a-slope check's ground and blocks.</summary>
    private struct cvq
    {
        public Func<int, int, int> Ground;
        public Func<int, int, int, BlockType> At;
    }

    /// <summary>The wall head check's ground and blocks.</summary>
    private struct cvs
    {
        public Func<int, int, int> Ground;
        public Func<int, int, int, BlockType> At;
    }

    /// <summary>The tower head check's ground.</summary>
    private struct cvu
    {
        public Func<int, int, int> Ground;
    }

    /// <summary>The village plane budget check's bench, the quads each structure costs, and the layout it packs.</summary>
    private struct cvv
    {
        public EditorBench measure;
        public List<(string Structure, int Quads)> costs;
        public SettlementLayout packed;
    }

    /// <summary>The skills screen check's captain.</summary>
    private struct cwk
    {
        public Player player;
    }

    /// <summary>The road treatment check's metre.</summary>
    private struct cwz
    {
        public float metre;
    }

    /// <summary>The road treatment check's stretches, and where the walk entered and left each.</summary>
    private struct cxa
    {
        /// <summary>
        /// Indexed by stretch number s, like left and stretches.
        /// </summary>
        public float[] entered;
        public float[] left;
        public (float Untreated, float Treated)[] stretches;
    }

    /// <summary>The splash check's world.</summary>
    private struct cxd
    {
        public EntityManager entities;
    }

    /// <summary>The cull checks' board, world, the wolf they kill and how many are down.</summary>
    private struct cyd
    {
        public TownBoardKeeper keeper;
        public EntityManager entities;
        public MobKind wolf;
        public Player player;
        /// <summary>
        /// Counts wolves killed so far and sets where the next one is spawned.
        /// </summary>
        public int killed;
    }

    /// <summary>The camp missions check's three missions.</summary>
    private struct cyf
    {
        public SavedTownJob first;
        public SavedTownJob second;
        public SavedTownJob elsewhere;
    }

    /// <summary>The jobs page check's board and captain.</summary>
    private struct cyg
    {
        public TownBoardKeeper keeper;
        public Player player;
    }

    /// <summary>The standing check's board and town.</summary>
    private struct cxi
    {
        public TownBoardKeeper keeper;
        public TownBoardFeature town;
    }

    /// <summary>The job piece check's piece.</summary>
    private struct cxv
    {
        public JobPiece piece;
    }

    /// <summary>The flax gate check's generator, ground and column.</summary>
    private struct cza
    {
        public TerrainGenerator generator;
        public IVoxelSource ground;
        public int x;
        public int z;
    }
}
