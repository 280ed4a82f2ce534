using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Rendering;

namespace Belnozo.World;

/// <summary>
/// Self-checks of the weather: the cloud deck's planning and cover, the stars, rain and snow,
/// the weather's sounds and the tornado's ledger of torn cells.
/// </summary>
public static partial class WeatherSelfTest
{
    /// <summary>
    /// Two dials inside one coarse cell plan the same deck. The reach never shrinks as the dial
    /// grows, the widest dial reaches the ceiling, and a dial far past the ceiling stays on it.
    /// </summary>
    public static bool ReachSeam()
    {
        // The same camera far plane and 512 far value feed every plan in this walk, so any
        // difference between two plans comes from the dials alone.
        float camFar = new Camera().FarPlane;
        const float far = 512f;
        foreach (float cellMetres in new[] { 6f, 12f, 24f })
        {
            int coarse = CloudField.CellVoxels(cellMetres);
            int ceiling = CloudField.ReachCeiling(coarse);
            for (int fine = coarse; fine <= ceiling; fine++)
            {
                // Starting at 0 lets the first dial pass the never-shrinks test whatever it
                // reaches.
                int lastReach = 0;
                int lastDial = 0;
                // The walk starts at three coarse cells and stops at the last whole multiple of
                // the coarse cell that fits under the ceiling.
                for (int cells = 3; cells * coarse <= ceiling; cells++)
                {
                    int radiusVoxels = cells * coarse;
                    CloudPlan taken = PlanFor(cellMetres, radiusVoxels, fine, far, camFar);
                    // The smallest dial in the same coarse cell as radiusVoxels. With a 12-voxel
                    // coarse cell and a 36-voxel dial this is 25, and every dial from 25 to 36 has
                    // to plan the same deck.
                    CloudPlan pointless = PlanFor(cellMetres, radiusVoxels - coarse + 1, fine, far, camFar);
                    // Both plans have to match in reach, fine reach and ring count. If they
                    // differed, a walk that steps one fine cell at a time could jump past a change
                    // in the deck.
                    if (taken != pointless)
                    {
                        Console.WriteLine($"    with a {cellMetres} m cell and a {fine}-voxel window the dials at " +
                                          $"{radiusVoxels - coarse + 1} and {radiusVoxels} voxels share a fine cell and plan different decks - " +
                                          $"{pointless.ReachVoxels}/{pointless.FineReachVoxels} across {pointless.Rings} rings against " +
                                          $"{taken.ReachVoxels}/{taken.FineReachVoxels} across {taken.Rings}; the walk steps a fine cell at a " +
                                          $"time and would step over the difference");
                        return false;
                    }

                    // The reach may stay level as the dial grows, but it must never fall.
                    if (taken.ReachVoxels < lastReach)
                    {
                        Console.WriteLine($"    with a {cellMetres} m cell and a {fine}-voxel fine window a dial of {lastDial} voxels reaches " +
                                          $"{lastReach} and a dial of {radiusVoxels} voxels only {taken.ReachVoxels}");
                        return false;
                    }

                    lastReach = taken.ReachVoxels;
                    lastDial = radiusVoxels;
                }

                // lastReach belongs to the widest dial walked, which is at most one coarse cell
                // under the ceiling, and that dial still has to reach the ceiling.
                if (lastReach != ceiling)
                {
                    Console.WriteLine($"    with a {cellMetres} m cell and a {fine}-voxel fine window the widest dial walked reaches {lastReach} " +
                                      $"voxels and the ceiling is {ceiling}; the walk stopped short of it");
                    return false;
                }

                // Beyond the ceiling the deck is unmoved, so a dial of four times the ceiling still reaches it.
                CloudPlan huge = PlanFor(cellMetres, 4 * ceiling, fine, far, camFar);
                if (huge.ReachVoxels != ceiling)
                {
                    Console.WriteLine($"    with a {cellMetres} m cell and a {fine}-voxel fine window a dial of {4 * ceiling} voxels reaches " +
                                      $"{huge.ReachVoxels}, not the ceiling's {ceiling}; the walk does not cover the dials past it");
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>The haze is total behind the deck's nearest rim, whatever the wind.</summary>
    public static bool FadeHoldsBehindTheRim()
    {
        float camFar = new Camera().FarPlane;
        const float far = 512f;
        float[] winds = { 0f, 17f, 250f };
        foreach (float cell in new[] { 6f, 12f, 24f })
        {
            int coarse = CloudField.CellVoxels(cell);
            int ceiling = CloudField.ReachCeiling(coarse);
            // This puts the eye 256 coarse cells from the origin, so every eye coordinate is
            // positive and lies on a whole multiple of the coarse cell.
            int eyeVoxels = coarse << 8;
            for (int fine = coarse; fine <= ceiling; fine++)
            {
                for (int cells = 3; cells * coarse <= ceiling; cells++)
                {
                    var configuration = new WeatherConfig
                    {
                        CloudCellMetres = cell,
                        CloudRadiusMetres = cells * coarse * 0.5f,
                        CloudFineRadiusMetres = fine * 0.5f,
                    };
                    var plan = CloudField.Plan(configuration, far, camFar);
                    // Only the smallest margin over all winds matters, and the wind that caused it
                    // is kept for the message.
                    float nearest = float.MaxValue;
                    float worstWind = 0f;
                    foreach (float wind in winds)
                    {
                        float windVoxels = WorldScale.ToVoxels(wind);
                        // The eye sits three quarters into the last voxel before a cell boundary,
                        // the furthest point from the cell's start. Adding the floored wind drift
                        // keeps that offset the same in the deck's frame for every wind.
                        float eyeX = eyeVoxels - 1 + MathF.Floor(windVoxels) + 0.75f;
                        float eyeZ = eyeVoxels - 1 + 0.75f;

                        var (deckX, deckZ) = CloudField.Centre(plan, wind, eyeX, eyeZ);
                        // The deck drifts with the wind, so the eye's position on the deck is its
                        // world position minus the wind's travel in voxels.
                        float eyeInDeckX = eyeX - windVoxels;
                        // This is the distance to the nearest of the four edges of the square
                        // deck, which spans centre ± ReachVoxels on each axis.
                        float rimMargin = MathF.Min(
                            MathF.Min(eyeInDeckX - (deckX - plan.ReachVoxels), deckX + plan.ReachVoxels - eyeInDeckX),
                            MathF.Min(eyeZ - (deckZ - plan.ReachVoxels), deckZ + plan.ReachVoxels - eyeZ));
                        if (rimMargin < nearest)
                        {
                            nearest = rimMargin;
                            worstWind = wind;
                        }
                    }

                    // At the worst rim distance the haze has to weigh a full 1, so no deck edge
                    // ever shows.
                    float weight = CloudField.FogWeight(nearest, plan.FadeFarVoxels, configuration.CloudFadeStart);
                    if (weight < 1f)
                    {
                        Console.WriteLine($"    with a {cell} m cell, a {cells * coarse}-voxel dial and a " +
                                          $"{fine}-voxel fine window a wind of {worstWind} m stands the deck's nearest " +
                                          $"rim {nearest} voxels from the eye, where the haze weighs only {weight:0.000}; the " +
                                          $"deck reaches {plan.ReachVoxels} and the haze is not total until " +
                                          $"{plan.FadeFarVoxels}");
                        return false;
                    }

                    // If the haze became total inside a single fine cell, the deck would cut off
                    // instead of fading.
                    if (plan.FadeFarVoxels < plan.FineCellVoxels)
                    {
                        Console.WriteLine($"    with a {cell} m cell, a {cells * coarse}-voxel dial and a {fine}-voxel fine window the haze " +
                                          $"is total at {plan.FadeFarVoxels} voxels, inside the {plan.FineCellVoxels}-voxel cell the deck is " +
                                          $"drawn in; there is no fade left");
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>Cover is cover: a dial of 0.35 fills about a third of the visible sky.</summary>
    public static bool CoverMeansSkyUnderAGrid()
    {
        // One box list is reused across every fill measurement to avoid allocating for each one.
        var boxes = new List<CloudBox>();

        // At the shipped dials the fill has to be the dial within 0.03.
        var plan = CloudField.Plan(WeatherTuning.Current, 512f, new Camera().FarPlane);
        // The 0.0001 slack lets a float sum of 0.05 steps still include the step that lands on
        // MaxCoverage.
        for (float cover = 0.05f; cover <= plan.MaxCoverage + 0.0001f; cover += 0.05f)
        {
            double filled = CoverOverReach(plan, cover, boxes);
            // The shipped dials are held to a fixed 0.03. The wider envelope below uses each
            // deck's own tolerance instead.
            if (Math.Abs(filled - cover) > 0.03f)
            {
                Console.WriteLine($"    at the shipped dials a cover of {cover:0.00} filled {filled:0.000} of the sky");
                return false;
            }
        }

        // Across the rest of the envelope each deck states how far it may miss.
        float camFar = new Camera().FarPlane;
        const float far = 512f;
        foreach (float radius in new[] { 300f, 600f, 900f, 1200f, 1800f, 2100f, 2400f, 3000f, 4000f, 6000f })
        {
            foreach (float cell in new[] { 6f, 12f, 24f, 36f })
            {
                var configuration = new WeatherConfig { CloudRadiusMetres = radius, CloudCellMetres = cell };
                var deck = CloudField.Plan(configuration, far, camFar);
                // Coarse cells or small reaches can't hit a cover exactly, so each deck reports
                // how far it may miss.
                float tolerance = CloudField.CoverTolerance(deck);
                for (float cover = 0.025f; cover <= deck.MaxCoverage + 0.0001f; cover += 0.025f)
                {
                    double filled = CoverOverReach(deck, cover, boxes);
                    if (Math.Abs(filled - cover) > tolerance)
                    {
                        Console.WriteLine($"    on a deck of {cell} m cells reaching {deck.ReachVoxels} voxels, which may miss by {tolerance:0.000}, " +
                                          $"a cover of {cover:0.000} filled {filled:0.000} of the sky");
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>Every weather at every strength leaves a sky that is neither empty nor a lid, and no cover passes the cap.</summary>
    public static bool CoverHoldsEverywhere()
    {
        var plan = CloudField.Plan(WeatherTuning.Current, 512f, new Camera().FarPlane);
        var boxes = new List<CloudBox>();
        var clear = WeatherLook.Of(WeatherKind.Clear, 0f);
        // This is the area of the 2·reach square, kept as a long so that squaring a large reach
        // can't overflow an int.
        long square = 4L * plan.ReachVoxels * plan.ReachVoxels;

        foreach (var kind in Enum.GetValues<WeatherKind>())
        {
            foreach (float intensity in new[] { 0f, 1f })
            {
                var look = WeatherLook.Of(kind, intensity);
                for (float strength = 0f; strength <= 1.0001f; strength += 0.05f)
                {
                    // The strength can overshoot 1 to 1.0001 through float accumulation, so it is
                    // clamped before the lerp.
                    float target = float.Lerp(clear.CloudCover, look.CloudCover, Math.Clamp(strength, 0f, 1f));
                    double filled = CoverPerCell(target, plan, boxes, square);
                    // Nearly empty (0.01 or less) and nearly lidded (over 0.92) both fail,
                    // whatever the look asks for.
                    if (filled <= 0.01 || filled > 0.92)
                    {
                        Console.WriteLine($"    {kind} at intensity {intensity} and strength {strength:0.00} asks for a cover of " +
                                          $"{target:0.000} and fills {filled:0.000} of the sky; a sky is neither empty nor a lid");
                        return false;
                    }
                }
            }
        }

        foreach (float high in new[] { 0.95f, 0.99f, 1f })
        {
            double filled = CoverPerCell(high, plan, boxes, square);
            // Covers asked for above the cap may fill at most 0.02 past MaxCoverage.
            if (filled > plan.MaxCoverage + 0.02)
            {
                Console.WriteLine($"    a cover of {high:0.00} filled {filled:0.000} of the sky; the cap is {plan.MaxCoverage:0.00}");
                return false;
            }
        }

        return true;
    }

    /// <summary>The deck is a scatter of many modest clouds, a storm stands on more cloud bottoms than a clear sky, and no box leaves the slab.</summary>
    public static bool TheDeckIsAFieldOfGoodClouds()
    {
        var cfg = WeatherTuning.Current;
        var plan = CloudField.Plan(cfg, 512f, new Camera().FarPlane);
        var boxes = new List<CloudBox>();
        int gridVoxels = 2 * plan.ReachVoxels;
        long gridCells = (long)gridVoxels * gridVoxels;
        var storm = WeatherLook.Of(WeatherKind.Storm, 1f);
        var clear = WeatherLook.Of(WeatherKind.Clear, 0f);

        // At every cover the deck is at least a hundred boxes, none wider than a sixth of the
        // deck and none covering more than a hundredth of it.
        for (float cover = 0.05f; cover <= 1.0001f; cover += 0.05f)
        {
            CloudField.Boxes(17f, cover, plan, 430, 0f, 0f, boxes);
            int widest = 0;
            long largest = 0;
            foreach (var box in boxes)
            {
                widest = Math.Max(widest, box.LengthCells * box.CellVoxels);
                // A box's area is its length times cell squared, so each box is one cell wide and
                // LengthCells long.
                largest = Math.Max(largest, (long)box.LengthCells * box.CellVoxels * box.CellVoxels);
            }

            // There must be at least 100 boxes, none longer than a sixth of the grid's width and
            // none covering more than a hundredth of its area.
            if (boxes.Count < 100 || widest > gridVoxels / 6 || largest > gridCells / 100)
            {
                Console.WriteLine($"    at cover {cover:0.00} the deck is {boxes.Count} boxes, the widest " +
                                  $"{widest} voxels of the {gridVoxels} across and {largest / (double)gridCells:0.0000} of the sky");
                return false;
            }
        }

        // A storm is the layered deck: it stands on more cloud bottoms than a clear sky does.
        int stormBottoms = BaseHeights(storm.CloudCover, plan, boxes);
        int clearBottoms = BaseHeights(clear.CloudCover, plan, boxes);
        // The storm needs at least three bottoms, and strictly more than the clear sky, so two
        // flat decks can't pass.
        if (stormBottoms < 3 || stormBottoms <= clearBottoms)
        {
            Console.WriteLine($"    a storm's deck stands on {stormBottoms} cloud bottoms and a clear sky's on {clearBottoms}; a storm has to be the layered one");
            return false;
        }

        // And every box stays between its deck and the lid.
        foreach (int height in new[] { 380, 430, 470, 500 })
        {
            CloudField.Boxes(17f, storm.CloudCover, plan, height, 0f, 0f, boxes);
            foreach (var box in boxes)
            {
                var extent = CloudField.Extent(box, height, 0f);
                // Each box must lie between its deck height and the 512 lid, and be at least one
                // voxel thick.
                if (extent.MinY < height || extent.MaxY > 512f || box.ThicknessVoxels < 1)
                {
                    Console.WriteLine($"    on the {height} deck a box stands {extent.MinY} to {extent.MaxY}; the deck is {height} and the lid {512}");
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The deck's centre keeps within a coarse and a fine cell of the eye as the wind carries
    /// the clouds, and over the walk the lag is large enough to exercise the snapping.
    /// </summary>
    public static bool DeckFollowsTheEye()
    {
        var cfg = WeatherTuning.Current;
        var plan = CloudField.Plan(cfg, 512f, new Camera().FarPlane);
        int coarse = plan.CoarsestCellVoxels;
        int fine = plan.FineCellVoxels;

        float lagged = 0f;
        // The loop variable counts seconds of wind. Stepping by 7 samples many phases against the
        // fine-cell snapping.
        for (int wind = 0; wind < 4_000; wind += 7)
        {
            float windX = wind * cfg.CloudWindMetresPerSecond;
            // The eye walks 1.3 voxels per second, out of step with the wind, so the lag between
            // eye and deck keeps changing.
            float eyeX = wind * 1.3f;
            int deckX = CloudField.Centre(plan, windX, eyeX, 0f).Item1;
            // The wind's travel in voxels, snapped down to a whole fine cell, is the anchor the
            // deck centre is measured from.
            int anchor = (int)MathF.Floor(WorldScale.ToVoxels(windX) / fine) * fine;
            float remainder = eyeX - (deckX + anchor);
            lagged = MathF.Max(lagged, MathF.Abs(remainder));
            // The deck may trail the eye but never lead it, apart from 0.001 of float slack. It
            // may trail by at most one coarse cell plus one fine cell.
            if (remainder < -0.001f || remainder > coarse + fine)
            {
                Console.WriteLine($"    after {wind} s of wind the eye stands at {eyeX} and the deck is centred on {deckX + anchor}, {remainder} " +
                                  $"voxels away; a coarse cell is {coarse}");
                return false;
            }
        }

        // If the lag never reached half a coarse cell, the snapping was never exercised.
        if (lagged < coarse / 2f)
        {
            Console.WriteLine($"    the deck never lagged the eye by more than {lagged} voxels over the walk, so the snapping went untested");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Star magnitudes run from the dial's faintest to near 1, most stars are faint, and a
    /// star's magnitude is the same for every ray inside its cell.
    /// </summary>
    public static bool StarMagnitudesGrowToward1()
    {
        var cfg = new WeatherConfig();
        var rays = SkyRays(100_000);
        // A magnitude of 0 means the ray hits no star, so those rays are dropped.
        var magnitudes = rays.Select(d => StarField.Magnitude(d, cfg)).Where(m => m > 0f).ToList();
        if (magnitudes.Count < 100)
        {
            Console.WriteLine($"    only {magnitudes.Count} stars in {rays.Length} rays, so the magnitudes went untested");
            return false;
        }

        float faintest = magnitudes.Min();
        float brightest = magnitudes.Max();
        float bright = (float)magnitudes.Count(m => m > 0.7f) / magnitudes.Count;
        float faint = (float)magnitudes.Count(m => m < 0.4f) / magnitudes.Count;
        // The faintest star must be within 0.05 of the dial's floor, and some star must reach 0.9.
        if (faintest > cfg.StarFaintest + 0.05f || brightest < 0.9f)
        {
            Console.WriteLine($"    the faintest star is {faintest} and the brightest {brightest}; the dial's floor is {cfg.StarFaintest}");
            return false;
        }

        // Stars under 0.4 have to outnumber stars over 0.7 by more than two to one.
        if (faint <= bright * 2f)
        {
            Console.WriteLine($"    {faint} of the stars are faint and {bright} bright; most of a sky is faint");
            return false;
        }

        // A ray nudged a fifth of a cell that stays in the same cell has to give the same magnitude.
        float step = 0.2f / MathF.Max(1f, cfg.StarCellsAcross);
        int pairs = 0;
        foreach (var ray in rays)
        {
            float magnitude = StarField.Magnitude(ray, cfg);
            if (magnitude <= 0f)
                continue;

            var home = StarField.Cell(ray, cfg);
            foreach (var nudge in new[] { new Vector3(step, 0f, 0f), new Vector3(-step, 0f, 0f),
                new Vector3(0f, step, 0f), new Vector3(0f, -step, 0f),
                new Vector3(0f, 0f, step), new Vector3(0f, 0f, -step) })
            {
                Vector3 beside = ray + nudge;
                // A nudge that crosses into the next cell is skipped, because a change there is
                // allowed.
                if (StarField.Cell(beside, cfg) != home)
                    continue;

                if (MathF.Abs(StarField.Magnitude(beside, cfg) - magnitude) > 1e-6f)
                {
                    Console.WriteLine($"    two rays inside cell {home} gave {magnitude} and {StarField.Magnitude(beside, cfg)}, " +
                                      $"so a star flickers as the view moves");
                    return false;
                }

                pairs++;
            }

            // 400 matching pairs are enough, so the walk stops there to save time.
            if (pairs >= 400)
                break;
        }

        if (pairs == 0)
        {
            Console.WriteLine("    no two rays landed in one star's cell, so the lattice went untested");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Both cloud decks stand above every lowland column the world generator builds on a ring
    /// of samples out to twelve thousand voxels; the mountain biomes are left out.
    /// </summary>
    public static bool TheDeckClearsTheWorldAbove()
    {
        var cfg = WeatherTuning.Current;
        // A fixed seed makes the same columns get sampled on every run.
        var generator = new TerrainGenerator(20260904);
        int deckVoxels = WorldScale.ToVoxelsInt(cfg.CloudDeckMetres);
        int stormDeckVoxels = WorldScale.ToVoxelsInt(cfg.StormDeckMetres);
        int highestSeen = 0;
        for (int ring = 1; ring <= 12; ring++)
        {
            for (int slice = 0; slice < 36; slice++)
            {
                // The rings are 1024 voxels apart, so the outermost lies at 12288 voxels, sampled
                // every 10 degrees.
                int radius = ring * 1024;
                int x = (int)(radius * MathF.Cos(slice * (MathF.PI * 2f) / 36f));
                int z = (int)(radius * MathF.Sin(slice * (MathF.PI * 2f) / 36f));
                var realised = generator.NaturalBiome(x, z);
                var isMountain = realised is Biome.MegaMountains or Biome.Stormcrown;
                if (isMountain)
                    continue;

                int standsAt = generator.NaturalHeight(x, z);
                // This counts lowland columns above 160. Without at least one, the clearance check
                // was never exercised.
                if (standsAt > 160)
                    highestSeen++;

                // The lower of the two decks is the check's bar.
                if (standsAt >= deckVoxels || standsAt >= stormDeckVoxels)
                {
                    Console.WriteLine($"    {realised} at ({x},{z}) stands {standsAt} voxels up, into the deck at {Math.Min(deckVoxels, stormDeckVoxels)} - " +
                                      $"lower cloudDeckMetres or stormDeckMetres is under the hills");
                    return false;
                }
            }
        }

        if (highestSeen == 0)
        {
            Console.WriteLine("    no lowland column above the mountain line was sampled, so the deck went untested");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The star dial bites: a density of 0.02 lights several times what 0.002 does, each lights
    /// about its own fraction of the sky, and stars show only at night, in a clear sky and above
    /// the horizon.
    /// </summary>
    public static bool TheStarDialBitesAndStays()
    {
        var rays = SkyRays(100_000);

        var sparse = new WeatherConfig { StarDensity = 0.002f };
        var dense = new WeatherConfig { StarDensity = 0.02f };
        int unlit = Lit(rays, sparse);
        int lit = Lit(rays, dense);
        // A tenfold dial has to light more than four times as many rays, and the sparse dial must
        // light at least one.
        if (unlit <= 0 || lit <= unlit * 4)
        {
            Console.WriteLine($"    a dial of 0.002 lit {unlit} of {rays.Length} rays and one of 0.02 lit {lit}");
            return false;
        }

        // Each dial lights the fraction of the sky it states, within a quarter of it.
        foreach (var configuration in new[] { sparse, dense })
        {
            float measured = (float)Lit(rays, configuration) / rays.Length;
            // The measured fraction must be within 25% of the density asked for.
            if (MathF.Abs(measured - configuration.StarDensity) > configuration.StarDensity * 0.25f)
            {
                Console.WriteLine($"    a dial of {configuration.StarDensity} lit {measured} of the sky");
                return false;
            }
        }

        // A bright star gives light with the sun down and a clear sky, and none by day, through
        // a full overcast or below the horizon.
        var shipped = new WeatherConfig();
        // First throws if no ray gives a star brighter than 0.7, so that case ends the check with
        // an exception.
        var aStar = rays.First(r => StarField.Magnitude(r, shipped) > 0.7f);
        if (StarField.Light(aStar, 1f, 0f, shipped) <= 0f)
        {
            Console.WriteLine("    a star with the sun down and the sky clear gives no light at all");
            return false;
        }

        if (StarField.Light(aStar, 0f, 0f, shipped) != 0f
            || StarField.Light(aStar, 1f, 1f, shipped) != 0f
            || StarField.Light(new Vector3(aStar.X, -MathF.Abs(aStar.Y), aStar.Z), 1f, 0f, shipped) != 0f)
        {
            Console.WriteLine("    a star shows by day, through a full overcast or below the horizon");
            return false;
        }

        return true;
    }

    /// <summary>
    /// A drop is a pure function of its inputs: the same inputs give the same drop, and another
    /// index or another moment gives another position.
    /// </summary>
    public static bool PrecipIsHashed()
    {
        var viewRight = new Vector2(8f, 2f);
        foreach (var kind in new[] { Precip.Rain, Precip.Snow, Precip.Acid })
        {
            for (int c = 0; c < 200; c++)
            {
                // Both calls take identical arguments, so any difference would mean hidden state
                // in the drop.
                var first = PrecipLattice.Drop(kind, 3, -2, c, 12.5f, 22f, 100f, 60f, 11f, viewRight);
                var second = PrecipLattice.Drop(kind, 3, -2, c, 12.5f, 22f, 100f, 60f, 11f, viewRight);
                if (first != second)
                {
                    Console.WriteLine($"    {kind} drop {c} was at {first.PositionMetres} and then at {second.PositionMetres} for the same inputs");
                    return false;
                }
            }
        }

        // Neighbouring drops and successive frames must land elsewhere.
        var elsewhere = PrecipLattice.Drop(Precip.Rain, 3, -2, 0, 12.5f, 22f, 100f, 60f, 11f, viewRight);
        var neighbour = PrecipLattice.Drop(Precip.Rain, 3, -2, 1, 12.5f, 22f, 100f, 60f, 11f, viewRight);
        // Only the time moves, from 12.5 to 12.6. The neighbour differs only in its index.
        var later = PrecipLattice.Drop(Precip.Rain, 3, -2, 0, 12.6f, 22f, 100f, 60f, 11f, viewRight);
        if (elsewhere.PositionMetres == neighbour.PositionMetres
            || elsewhere.PositionMetres == later.PositionMetres)
        {
            Console.WriteLine($"    two drops, or two frames, gave the same position: the lattice is not hashed");
            return false;
        }

        return true;
    }

    /// <summary>Every sound the weather plays is named by the keeper and present in the sound bank.</summary>
    public static bool TheRequestedSoundsAreNamed()
    {
        var bank = new SoundBank(Paths.Sfx);
        if (bank.SoundCount == 0)
        {
            Console.WriteLine($"    content/sfx holds no sounds at all, so the check proves nothing");
            return false;
        }

        if (WeatherKeeper.SoundNames.Length == 0)
        {
            Console.WriteLine($"    the keeper names no sounds at all, so the check proves nothing");
            return false;
        }

        foreach (var name in WeatherKeeper.SoundNames)
        {
            if (!bank.Has(name))
            {
                Console.WriteLine($"    the weather asks for '{name}' but the bank has no such sound");
                return false;
            }
        }

        // And every sound the looks ask for has to be on the keeper's list, or nothing checks
        // that the bank holds it.
        var asked = new HashSet<string> { "tornado_loop", "thunder_crack", "thunder_roll", "acid_hiss" };
        foreach (var kind in Enum.GetValues<WeatherKind>())
        {
            var look = WeatherLook.Of(kind, 1f);
            var name = look.Bed;
            if (name is not null)
            {
                asked.Add(name);
            }

            var second = look.SecondBed;
            if (second is not null)
            {
                asked.Add(second);
            }
        }

        foreach (var name in asked)
        {
            if (!WeatherKeeper.SoundNames.Contains(name))
            {
                Console.WriteLine($"    the weather plays '{name}' but the keeper's list never names it, so nothing checks the bank holds it");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Composing frames leaves the funnel and its ledger untouched: only a gameplay tick tears,
    /// moves, ages or heals.
    /// </summary>
    public static bool TheScreenRecomposesTheFunnel()
    {
        // The repair window is set to 30 s here. The finally restores the previous tuning even if
        // the check throws.
        var previous = WeatherTuning.Swap(new WeatherConfig { TornadoRepairSeconds = 30f });
        try
        {
            var cfg = WeatherTuning.Current;
            var world = new Ground(64) { PendingJobs = 0 };
            var keeper = new WeatherKeeper(world, new Random(77), WeatherTerrain.Level(Biome.Plains, 64));
            var player = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };

            // The funnel is summoned by hand so the check does not depend on what the weather rolls.
            keeper.Summon(WeatherKind.Tornado, player.Position, Vector3.UnitX);
            // A single tick at 60 frames per second stands the funnel and tears its first cells.
            keeper.Update(0.016666668f, player, null, false, player.Position);
            if (keeper.Funnel is not { } funnel || keeper.Scars.Count == 0)
            {
                Console.WriteLine($"    no funnel stood ({(keeper.Funnel is null ? "none" : "one")}) or nothing was torn ({keeper.Scars.Count} cells), " +
                                   $"so the check proves nothing");
                return false;
            }

            int scars = keeper.Scars.Count;
            int calls = world.SetBlocksCalls;
            var ground = funnel.Ground;
            float groundY = funnel.GroundY;
            float age = funnel.Age;
            float remaining = keeper.Remaining;

            // Two minutes of frames with no tick: the ledger, the world and the funnel stay as they were.
            var plains = BiomeAirs.Get(Biome.Plains);
            // 7200 frames is two minutes at 60 frames a second, with Compose and RenewBeds only
            // and no Update.
            for (int frame = 0; frame < 60 * 120; frame++)
            {
                keeper.Compose(plains.Surface, GraphicsTuning.Current, 300f);
                keeper.RenewBeds(player.Position);
            }

            // Comparing SetBlocksCalls catches any write to the world, even one that leaves the
            // ledger's count unchanged.
            if (keeper.Scars.Count != scars || world.SetBlocksCalls != calls)
            {
                Console.WriteLine($"    behind the screen the ledger went from {scars} cells to {keeper.Scars.Count} over {world.SetBlocksCalls - calls} extra writes");
                return false;
            }

            if (keeper.Funnel is not { } moved
                || moved.Ground != ground || moved.GroundY != groundY || moved.Age != age)
            {
                Console.WriteLine($"    behind the screen the funnel moved, aged or lifted");
                return false;
            }

            if (MathF.Abs(keeper.Remaining - remaining) > 1e-4f)
            {
                Console.WriteLine($"    behind the screen the condition's clock ran from {remaining:0.000} s to {keeper.Remaining:0.000} s");
                return false;
            }

            // A summoned clear heals nothing until a tick comes.
            int held = keeper.Scars.Count;
            keeper.Summon(WeatherKind.Clear, player.Position, Vector3.UnitX);
            for (int frame = 0; frame < 60 * 10; frame++)
            {
                keeper.Compose(plains.Surface, GraphicsTuning.Current, 300f);
                keeper.RenewBeds(player.Position);
            }

            if (keeper.Scars.Count != held)
            {
                Console.WriteLine($"    a summoned clear behind the screen healed {held - keeper.Scars.Count} cells with no tick to do it on");
                return false;
            }

            // A single tick longer than the repair window must heal every cell in the ledger.
            keeper.Update(cfg.TornadoRepairSeconds + 1f, player, null, false, player.Position);
            if (keeper.Scars.Count != 0)
            {
                Console.WriteLine($"    one gameplay tick past the repair window left {keeper.Scars.Count} cells torn");
                return false;
            }

            return true;
        }
        finally
        {
            WeatherTuning.Swap(previous);
        }
    }

    /// <summary>A new keeper clears whatever weather the statics held before it was built.</summary>
    public static bool TheStaticsBelongToTheWorld()
    {
        // The statics are set to a full tornado before the keeper is built, so only the
        // constructor can clear them.
        Weather.Current = WeatherKind.Tornado;
        Weather.Intensity = 1f;
        Weather.Strength = 1f;
        Weather.Funnel = new Vector3(1000f, 64f, 1000f);

        new WeatherKeeper(new Ground(64) { PendingJobs = 0 }, new Random(31),
            WeatherTerrain.Level(Biome.Plains, 64));

        if (Weather.Current != WeatherKind.Clear
            || Weather.Intensity != 0f
            || Weather.Strength != 0f
            || Weather.Funnel is not null)
        {
            Console.WriteLine($"    a keeper built over a fresh world left {Weather.Current} at intensity " +
                              $"{Weather.Intensity:0.00} and strength {Weather.Strength:0.00} standing in the statics, with a funnel at " +
                              $"{(Weather.Funnel is { } naming ? naming.ToString() : "none")}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// A summoned funnel keeps its ledger within the torn-cell budget for its whole life, keeps
    /// growing it past twenty seconds and is still tearing in its last ten seconds.
    /// </summary>
    public static bool TheFunnelTearsWithinItsBudget()
    {
        var cfg = WeatherTuning.Current;
        var world = new Ground(64) { PendingJobs = 0 };
        var keeper = new WeatherKeeper(world, new Random(4242), WeatherTerrain.Level(Biome.Plains, 64));
        var player = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };
        keeper.Summon(WeatherKind.Tornado, player.Position, Vector3.UnitX);

        // The walk runs 1.3 times the tornado's mean life in 0.1 s ticks. For example, a 60 s mean
        // gives 780 ticks.
        int ticks = (int)(cfg.ConditionMeanSeconds.Of(WeatherKind.Tornado) * 1.3f / 0.1f);
        // 100 ticks of 0.1 s make the last ten seconds, and 200 ticks below make twenty seconds.
        int lastTenSeconds = ticks - 100;
        int twentySeconds = 200;
        int most = 0;
        int atTwenty = 0;
        int lateBatches = 0;
        int biggestLateBatch = 0;
        for (int tick = 0; tick < ticks; tick++)
        {
            int calls = world.SetBlocksCalls;
            keeper.Update(0.1f, player, null, false, player.Position);
            most = Math.Max(most, keeper.Scars.Count);
            if (tick == twentySeconds)
            {
                atTwenty = keeper.Scars.Count;
            }

            // The ledger's size is checked after every tick, so the budget has to hold throughout
            // the life and not just at the end.
            if (keeper.Scars.Count > cfg.TornCellBudget)
            {
                Console.WriteLine($"    the ledger reached {keeper.Scars.Count} cells, past its budget of {cfg.TornCellBudget}");
                return false;
            }

            // Only ticks that wrote to the world count as batches.
            if (tick >= lastTenSeconds && world.SetBlocksCalls != calls)
            {
                lateBatches++;
                biggestLateBatch = Math.Max(biggestLateBatch, world.LastBatch.Count);
            }
        }

        // If the funnel lifted before the walk ended, the late-tearing test would be meaningless,
        // so that fails too.
        if (keeper.Funnel is null)
        {
            Console.WriteLine($"    the funnel lifted inside its own life, so the last ten seconds proved nothing (it is {keeper.Current} now)");
            return false;
        }

        if (atTwenty == 0)
        {
            Console.WriteLine("    the funnel had torn nothing at all by twenty seconds, so the check proves nothing");
            return false;
        }

        // The ledger has to at least double after twenty seconds, or the budget stopped the
        // tearing early.
        if (most < atTwenty * 2)
        {
            Console.WriteLine($"    the funnel held {atTwenty} cells at twenty seconds and only ever reached {most}: the ledger stopped it early");
            return false;
        }

        if (lateBatches == 0 || biggestLateBatch == 0)
        {
            Console.WriteLine($"    in its last ten seconds the funnel wrote {lateBatches} batches, the biggest of {biggestLateBatch} cells: it had stopped tearing");
            return false;
        }

        return true;
    }
}
