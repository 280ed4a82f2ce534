using System.Numerics;
using Silk.NET.Input;
using Belnozo.Core.Trailer;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private IEnumerable<float> SpSecondScript()
    {
        foreach (float t in SpFor(8)) yield return t;
        SpSignal("ready-second", SpFacts());
        SpSay("the second sign-in is ready: " + SpFacts());
        foreach (float t in SpGo(10)) yield return t;
        SpSay($"the mirror after a second sign-in: vault {_vault!.Rows} row(s), [{SpVaultCensus()}]; shelf [{SpWaitingCensus()}]; roster {_online!.Storage.Roster.Count}; bag [{SpBagCensus()}]; coins {_player.Coins}");
        Belnozo.Entities.Villager banker = SpTeller();
        foreach (float t in SpTalkTo(banker, false)) yield return t;
        foreach (float t in SpChoose("OPEN MY VAULT")) yield return t;
        foreach (float t in SpUntil(() => _screen == Screen.Storage && _storageScreen!.BankUp, 12f, "the vault window")) yield return t;
        foreach (float t in SpFor(0.8f)) yield return t;
        SpShot("27_second_signin_vault");
        yield return 0.5f;
        SpDone(10, $"rows={_vault!.Rows} vault=[{SpVaultCensus()}] shelf=[{SpWaitingCensus()}] roster={_online!.Storage.Roster.Count} bag=[{SpBagCensus()}] coins={_player.Coins}");
        SpSignal("second-over", SpFacts());
    }

    /// <summary>A banker for the script to talk to, standing two steps ahead of the player.</summary>
    private Belnozo.Entities.Villager SpTeller()
    {
        var ahead = new Vector3(MathF.Cos(_camera.Yaw), 0, MathF.Sin(_camera.Yaw));
        return new Belnozo.Entities.Villager(
            _npcTypes.Find("banker")!, "banker", "Tess", "Teststead", (1, 1),
            _player.Position + ahead * 2f, 0f, "", Gender.Male, null);
    }

    /// <summary>True while a trailer scene is open — the rest of the game steps past it.</summary>
    private bool TrailerOn => _trailer != null;

    /// <summary>True while the open scene freezes the clock at its own time of day.</summary>
    private bool TrailerHoldsTheClock => _trailer is { FreezeTime: true } scene && scene.Time.HasValue;

    /// <summary>Open the trailer scene named by BW_TRAILER (the first one when only shots are
    /// asked for) — read once.</summary>
    private void TryLoadTrailer()
    {
        if (_trailerAskedTried) return;
        _trailerAskedTried = true;
        string? asked = TrailerAsked ?? (TrailerShots != null ? "1" : null);
        if (asked == null) return;
        int found = TrailerScenes.IndexOf(TrailerScenes.All(), asked);
        if (found < 0) { Console.WriteLine($"BW_TRAILER: no scene '{asked}' in {TrailerScenes.ScenesFolder}."); return; }
        _splash = 0; _note = 0;
        LoadTrailerScene(found);
    }

    /// <summary>Open <paramref name="index"/>th scene of the trailers (wrapping) — F7 on the
    /// menu opens the first and steps on, F6 steps back. An intro scene plays only from the
    /// title screen; every other scene builds its own save and arrives in it.</summary>
    private void LoadTrailerScene(int index)
    {
        // No new scene while an arrival or intro is still under way, or while playing online;
        // every key that opens a scene comes through here, so this guard covers them all.
        if (_arrival != null || _intro != null || Online) return;
        var scenes = TrailerScenes.All();
        if (scenes.Count == 0) { Told("NO TRAILER SCENES IN " + TrailerScenes.ScenesFolder.ToUpperInvariant()); return; }
        // Wraps any int into 0..Count-1, negatives included: with 5 scenes, F6 from index 0 asks
        // for -1, and (-1 % 5 + 5) % 5 = 4, the last scene.
        index = (index % scenes.Count + scenes.Count) % scenes.Count;
        TrailerScene scene = scenes[index];
        bool intro = scene.Start is { } s && s.Kind.Equals("intro", StringComparison.OrdinalIgnoreCase);
        if (intro && _screen != Screen.MainMenu)
        {
            Told("TRAILER " + scene.Id.ToUpperInvariant() + ": THE INTRO PLAYS FROM THE TITLE SCREEN - RESTART THE GAME AND PRESS F7 THERE");
            return;
        }
        SaveData? save = null;
        if (!intro)
        {
            var notes = new List<string>();
            // The save is built before any game state is touched, so a scene that cannot be built
            // leaves the open world and the current scene as they were.
            save = TrailerScenes.BuildSave(scene, _items, notes);
            if (save == null)
            { Told("TRAILER " + scene.Id.ToUpperInvariant() + ": " + string.Join("; ", notes).ToUpperInvariant()); return; }
            foreach (var n in notes) Console.WriteLine("Trailer " + scene.Id + ": " + n);
        }

        if (_worldBoss != null) EndWorldBossFight(won: false, serverEnded: false);
        // Close the open screens back to the world or the title.
        for (int i = 0; i < 6 && _screen is not Screen.None and not Screen.MainMenu; i++) CloseScreen();
        // Every per-scene field is reset here so nothing from the previous take carries into this
        // one.
        _trailer = scene; _trailerIndex = index; _trailerCount = scenes.Count; _trailerStaged = false; _trailerSettle = 0; _trailerSkipped = false; _trailerSpawnsWait = -1;
        _trailerHeld.Clear(); _trailerMobs.Clear(); ClearTheLead(); ClearTheFlyers(); ClearTheCompanion(); _trailerDraftingFor = 0;
        _hud.CleanPlate = false;
        _map.HidesGamemaker = true;
        // Each scene says whether the player is in god mode.
        Player.GodMode = scene.God;
        Console.WriteLine($"Trailer: {scene.Id} - {scene.Title} ({scene.Song}).");
        if (intro)
        {
            // The intro gets a fresh random seed each time; only non-intro scenes take their seed
            // from the built save.
            BeginIntro(System.Random.Shared.Next(int.MinValue, int.MaxValue));
            return;
        }
        // Farlands test rules are switched on before the arrival starts, so the world built for
        // the scene already uses them.
        Belnozo.World.Farlands.FarlandsRules.UseForTest(true);
        BeginArrival(save!.Seed, save, System.IO.Path.Combine(SaveSystem.TestingDirectory(), "trailer_" + scene.Id + ".json"));
    }

    /// <summary>Put the seeded arrival where THIS scene wants to be — over the abyss, at a
    /// spot, a drafter's village, a village, a biome, the homestead, the farlands — facing
    /// what the scene is about. The seed builds the world around it.</summary>
    private void PlaceTrailerArrival(World.VoxelWorld world, SaveData save)
    {
        if (_trailer?.Place is not { } place) return;
        var generator = world.Generator;
        float x = save.Player.X, z = save.Player.Z;
        float? feet = null, yawAt = null;
        _trailerFocus = null;
        _trailerFocusRadius = 0;
        switch (place.Kind.ToLowerInvariant())
        {
            case "abyss":
                // OVER THE ABYSS: off the edge of a sky village's island, facing back at it.
                if (OffSkyIsland(generator, (int)place.X, (int)place.Z, World.WorldScale.ToVoxels(place.Off)) is { } island)
                {
                    x = island.X + 0.5f; z = island.Z + 0.5f; feet = island.GroundY; yawAt = island.Yaw;
                    _trailerFocus = new Vector3(island.VillageX + 0.5f, island.GroundY, island.VillageZ + 0.5f);
                    _trailerFocusRadius = island.Radius;
                    Console.WriteLine($"Trailer {_trailer!.Id}: over the abyss {place.Off:F0} m off the island at ({island.VillageX}, {island.VillageZ}), {0.5f * island.Radius:F0} m across to its edge.");
                }
                else Console.WriteLine($"Trailer {_trailer!.Id}: no sky village's island with open sky round it near ({place.X}, {place.Z}) - is the world built with the layer?");
                break;
            case "at":
                x = place.X; z = place.Z; feet = place.Y;
                break;
            case "drafters":
                // A village with a drafter's office — the nearest one, or one given an office
                // when none is near.
                if ((NearestDrafters(generator, (int)place.X, (int)place.Z, 4)
                     ?? PinADraftersVillage(generator, save, (int)place.X, (int)place.Z, _trailer!.Id)) is { } drafters)
                {
                    int dc = World.Features.SettlementSites.PlazaRadiusFor(drafters) / 2;
                    x = drafters.X + dc + 0.5f; z = drafters.Z + 0.5f; feet = drafters.GroundY + 2f;
                    Console.WriteLine($"Trailer {_trailer!.Id}: {drafters.Name} has a drafter's office.");
                }
                else Console.WriteLine($"Trailer {_trailer!.Id}: no village with a drafter's office near ({place.X}, {place.Z}), and none could be given one.");
                break;
            case "village":
                // A village near the mark — half its plaza out from the middle, on its ground.
                if (generator.Settlements.Nearest((int)place.X, (int)place.Z, 6) is { } settledHere)
                { int pc = World.Features.SettlementSites.PlazaRadiusFor(settledHere) / 2; x = settledHere.X + pc + 0.5f; z = settledHere.Z + 0.5f; feet = settledHere.GroundY + 2f; }
                break;
            case "biome":
                if (Enum.TryParse<World.Biome>(place.Biome, true, out var bio))
                {
                    var at = BiomeCorruption.IsFar(bio) ? BiomeForgeScreen.FindBiome(generator, bio)
                        : ((int, int)?)((int)place.X, (int)place.Z);
                    if (at != null && FindBiome(generator, bio, at.Value.Item1, at.Value.Item2) is { } spot)
                    { x = spot.X + 0.5f; z = spot.Z + 0.5f; break; }
                }
                Console.WriteLine($"Trailer {_trailer!.Id}: no {place.Biome} found near ({place.X}, {place.Z}) - left where the base stands.");
                break;
            case "homestead":
                if (save.Homesteads.FirstOrDefault() is { } home)
                { x = home.FounderX + place.X + 0.5f; z = home.FounderZ + place.Z + 0.5f; }
                break;
            case "farlands":
                if (place.Face?.Equals("village", StringComparison.OrdinalIgnoreCase) is true)
                {
                    if (AcrossFromSkyVillage(generator, (int)place.X, (int)place.Z) is { } across)
                    { x = across.X + 0.5f; z = across.Z + 0.5f; yawAt = across.Yaw; }
                    else Console.WriteLine($"Trailer {_trailer!.Id}: no sky village with a plate across from it near ({place.X}, {place.Z}) - is the world built with the layer?");
                }
                else if (FindPlate(generator, (int)place.X, (int)place.Z) is { } plate)
                { x = plate.X + 0.5f; z = plate.Z + 0.5f; }
                else Console.WriteLine($"Trailer {_trailer!.Id}: no Farlands plate near ({place.X}, {place.Z}) - is the world built with the layer?");
                break;
        }

        save.Player.X = x; save.Player.Z = z;
        // Feet height, when a case set one, wins; otherwise two voxels above the terrain under the
        // spot. The scene's rise is added in either case.
        save.Player.Y = (feet ?? generator.GetHeight((int)MathF.Floor(x), (int)MathF.Floor(z)) + 2f) + World.WorldScale.ToVoxels(place.Rise);
        if (place.Yaw is { } y0) save.Camera.Yaw = y0;
        // Applied after the scene's own yaw, so a heading chosen by the case overrides it.
        if (yawAt is { } ya) save.Camera.Yaw = ya;   // facing something chosen, not the plain's distant view
        // A biome named in Face turns and moves the player after every other placement, so it
        // overrides both yaws set above.
        if (Enum.TryParse<World.Biome>(place.Face, true, out var faced)
            && Nearest(generator, faced, (int)x, (int)z) is { } what)
        {
            // FACING A BIOME: turned toward the nearest spot of it, and walked up to six
            // voxels short of it.
            float want = MathF.Atan2(what.Z - z, what.X - x);
            save.Camera.Yaw = want;
            // Stops six voxels short of the biome spot and never walks backwards: a spot 40 voxels
            // off gives a 34-voxel walk, one 4 voxels off gives none.
            float go = MathF.Max(0f, MathF.Sqrt((what.X - x) * (what.X - x) + (what.Z - z) * (what.Z - z)) - 6f);
            x += MathF.Cos(want) * go; z += MathF.Sin(want) * go;
            save.Player.X = x; save.Player.Z = z;
            // The height is taken again at the new spot, since the walk may have moved the player
            // over different ground.
            save.Player.Y = (place.Y ?? generator.GetHeight((int)MathF.Floor(x), (int)MathF.Floor(z)) + 2f) + World.WorldScale.ToVoxels(place.Rise);
        }
        if (place.Pitch is { } p) save.Camera.Pitch = p;

        // Floored so negative coordinates land in the right column.
        int openCol = (int)MathF.Floor(save.Player.X), openRow = (int)MathF.Floor(save.Player.Z);
        Console.WriteLine($"Trailer {_trailer!.Id}: stands at {save.Player.X:F0}, {save.Player.Y:F0}, {save.Player.Z:F0}, facing {save.Camera.Yaw * 180 / MathF.PI:F0} degrees,"
            + $" breathing {generator.NaturalBiome(openCol, openRow)}'s air.");
        if (_trailer.Explored is { } chart) ChartTheJourney(generator, save, save.Player.X, save.Player.Z, chart, _trailer.Id);
    }

    /// <summary>Mark the map as half walked: a circle round the spot, then a meandering trail
    /// of circles from village to village (nearest first, up to the chart's count), each
    /// village revealed in full. The rest stays under fog.</summary>
    private static void ChartTheJourney(Belnozo.World.TerrainGenerator generator, SaveData save, float x, float z, TrailerExplored chart, string id)
    {
        var geo = new Belnozo.Entities.ExplorationKeeper();
        var here0 = new Vector3(x, 0, z);
        geo.Reveal(here0, World.WorldScale.ToVoxels(chart.Around));
        float reach = World.WorldScale.ToVoxels(chart.Reach);
        // Feature cells are searched out to the reach, plus one so that villages in a cell cut by
        // the reach's edge are still seen; a 3000-voxel reach gives ceil(3000/1024)+1 = 4 cells
        // each way.
        int reachCells = (int)MathF.Ceiling(reach / 1024f) + 1;
        int baseCell = World.Features.FeaturePlanner.CellOf((int)x), baseCellz = World.Features.FeaturePlanner.CellOf((int)z);
        var foundFar = new List<Vector3>();
        for (int cz = -reachCells; cz <= reachCells; cz++)
            for (int cx = -reachCells; cx <= reachCells; cx++)
                if (generator.Settlements.In(baseCell + cx, baseCellz + cz) is { IsSky: false } village)
                {
                    var c = new Vector3(village.X, 0, village.Z);
                    float d = Vector3.Distance(c, here0);
                    // Villages inside half the opening circle are skipped, since that circle
                    // already shows them.
                    if (d <= reach && d > World.WorldScale.ToVoxels(chart.Around) * 0.5f) foundFar.Add(c);
                }
        var here = here0;
        int placed = 0;
        // Seeded from the world seed, so the same scene always draws the same trails.
        var rng = new System.Random(save.Seed);
        // Each pass goes to the village nearest the last one reached, so the trail wanders from
        // town to town and does not fan out from the start.
        for (; placed < chart.Villages && foundFar.Count > 0; placed++)
        {
            var town = foundFar.MinBy(v => Vector3.DistanceSquared(v, here))!;
            foundFar.Remove(town);
            float d = Vector3.Distance(here, town);
            // Divides by at least one so a village at distance zero gives no NaN.
            var along = (town - here) / MathF.Max(1, d);
            var perp = new Vector3(-along.Z, 0, along.X);
            // The bow bends the trail sideways by up to 18% of the leg's length, either way;
            // sin(t·π) keeps both ends fixed at zero.
            float bow = (float)(rng.NextDouble() * 2 - 1) * d * 0.18f;
            float phase = d * 0.04f;          // a smaller, faster wiggle on top of the bow
            // Circles every 32 voxels along the leg; the trail radius has to be wide enough to
            // overlap them into an unbroken trail.
            for (float step = 0; step <= d; step += 32f)
            {
                float t = step / MathF.Max(1, d);
                float sway = bow * MathF.Sin(t * MathF.PI) + phase * MathF.Sin(t * MathF.PI * 5);
                geo.Reveal(here + along * step + perp * sway, World.WorldScale.ToVoxels(chart.Trail));
            }
            geo.Reveal(town, World.WorldScale.ToVoxels(chart.Town));
            here = town;
        }
        // The save's explored map is replaced, not merged.
        save.Explored.Clear();
        geo.CaptureTo(save.Explored);
        Console.WriteLine($"Trailer {id}: the map half walked - {geo.Squares} squares seen, {placed} village(s) found and the ways between them; the rest under fog.");
    }

    /// <summary>The nearest spot of the biome, looked for along 72 rays out to 600 voxels.</summary>
    private static (int X, int Z)? Nearest(Belnozo.World.TerrainGenerator generator, Belnozo.World.Biome biome, int x, int z)
    {
        (int X, int Z)? best = null;
        int bestDist = int.MaxValue;
        for (int i = 0; i < 72; i++)
        {
            float angle = i * MathF.PI * 2 / 72;
            // Each ray stops once it passes the best distance found so far, so later rays only
            // look closer; the 8-voxel step means the result is within about 8 voxels of the true
            // edge.
            for (int d = 8; d <= 600 && d < bestDist; d += 8)
            {
                int tx = x + (int)(MathF.Cos(angle) * d), tz = z + (int)(MathF.Sin(angle) * d);
                if (generator.GetBiome(tx, tz) != biome) continue;
                best = (tx, tz); bestDist = d;
                break;
            }
        }
        return best;
    }

    private static (int X, int Z)? FindBiome(World.TerrainGenerator generator, World.Biome biome, int x, int z) =>
        WalkOut(x, z, 48, 250, (px, pz) =>
        {
            if (generator.GetBiome(px, pz) != biome) return false;
            int ground = generator.GetHeight(px, pz);
            // Ground at height 93 or lower counts as under water, except for the water biomes
            // themselves.
            if (ground <= 93 && biome is not (World.Biome.Ocean or World.Biome.Beach or World.Biome.Shallows)) return false;
            foreach (var (ox, oz) in new[] { (4, 0), (-4, 0), (0, 4), (0, -4) })
                if (Math.Abs(generator.GetHeight(px + ox, pz + oz) - ground) > 2) return false;
            return true;
        });

    private static (int X, int Z)? FindPlate(World.TerrainGenerator generator, int x, int z, Func<int, int, bool>? also = null) =>
        generator.FarlandsOn ? WalkOut(x, z, 32, 125, (px, pz) =>
        {
            if (!generator.InTheFarlands(px, pz)) return false;
            int ground = generator.GetHeight(px, pz);
            // A negative height is open sky; the spot and a 12-voxel ring round it must all be
            // solid so the player does not start at a plate's edge.
            if (ground < 0) return false;
            foreach (var (ox, oz) in new[] { (4, 0), (-4, 0), (0, 4), (0, -4) })
                if (Math.Abs(generator.GetHeight(px + ox, pz + oz) - ground) > 2) return false;
            foreach (var (ox, oz) in new[] { (12, 0), (-12, 0), (0, 12), (0, -12), (9, 9), (-9, 9), (9, -9), (-9, -9) })
                if (generator.GetHeight(px + ox, pz + oz) < 0) return false;
            // The caller's extra test runs last, only on spots that already pass the cheaper
            // flatness checks.
            return also?.Invoke(px, pz) ?? true;
        }) : null;

    /// <summary>The plate ACROSS from a sky village: a flat Farlands plate near it with its
    /// barriers intact. The spot is the first treeless ground a few steps back from the
    /// plate's edge on the village's side, facing the village; the plate's centre when no
    /// such ground is found.</summary>
    private static (int X, int Z, float Yaw)? AcrossFromSkyVillage(World.TerrainGenerator generator, int x, int z)
    {
        if (!generator.FarlandsOn || generator.Settlements.Nearest(x, z, 6) is not { IsSky: true } village) return null;
        (int X, int Z)? BarriersIntact(int px, int pz) =>
            System.Linq.Enumerable.All(World.Features.FeaturePlanner.FarlandBarriersTouching(
                    new World.Features.RectI(px - 3, pz - 3, px + 3, pz + 3))
                .Select(f => generator.Features.Get(f.X, f.Z)),
                f => World.Features.FarlandBarrierDatabase.ContainsEffect(f)) ? (px, pz) : null;
        if (FindPlate(generator, village.X, village.Z, (px, pz) => BarriersIntact(px, pz) is not null) is not { } plate) return null;
        float facing = MathF.Atan2(village.Z - plate.Z, village.X - plate.X);
        float dx = MathF.Cos(facing), dz = MathF.Sin(facing);
        int edge = 0;                                   // how far along the ray the plate ends
        // Edge stays 0 when the plate does not end within 600 voxels; the loop below then never
        // runs and the plate's centre is used.
        for (int d = 1; d < 600 && edge == 0; d++)
        {
            var (px, pz) = Ray(d);
            if (generator.GetHeight(px, pz) < 0) edge = d;
        }
        // Starts six voxels back from the edge and moves inward three at a time.
        for (int back = 6; back < edge; back += 3)
        {
            var (px, pz) = Ray(edge - back);
            if (generator.GetHeight(px, pz) >= 0
                && !generator.HasTrees(new World.Features.RectI(px - 3, pz - 3, px + 3, pz + 3)))
                return (px, pz, facing);
        }
        return (plate.X, plate.Z, facing);

        (int X, int Z) Ray(int d) => ((int)(plate.X + dx * d), (int)(plate.Z + dz * d));
    }

    /// <summary>OVER THE ABYSS — a spot off the edge of a sky village's island, <paramref name="off"/>
    /// voxels out into open sky, facing back at the village. Of 72 headings, the one whose
    /// spot has the longest stretch of open sky beyond it wins. The radius is the island's
    /// edge distance at the upper quartile of the headings, capped at 300.</summary>
    private static (int X, int Z, int GroundY, float Yaw, int VillageX, int VillageZ, float Radius)? OffSkyIsland(World.TerrainGenerator generator, int x, int z, float off)
    {
        if (!generator.FarlandsOn || generator.Settlements.Nearest(x, z, 6) is not { IsSky: true } village) return null;
        var reach = new List<float>();
        (int X, int Z, float Yaw)? best = null;
        int bestArea = -1;

        // Open sky means: no ground, outside the Farlands, no gate lamp posts and not inside a cut
        // across.
        bool Open(int px, int pz) => generator.GetHeight(px, pz) < 0 && !generator.InTheFarlands(px, pz) && GateLampPosts(generator, px, pz).Empty && !WithinACutAcross(generator, px, pz);

        for (int i = 0; i < 72; i++)
        {
            float angle = i * MathF.PI * 2 / 72;
            var (dx, dz) = (MathF.Cos(angle), MathF.Sin(angle));
            (int X, int Z) At(int d) => ((int)(village.X + dx * d), (int)(village.Z + dz * d));

            int edge = 0;                        // where the island gives way to open sky
            for (int d = 4; d <= 600 && edge == 0; d += 2)
            {
                var (px, pz) = At(d);
                if (Open(px, pz)) edge = d;
            }
            // Headings that never reach open sky within 600 voxels leave out the reach list and
            // the best-heading choice alike.
            if (edge == 0) continue;
            reach.Add(edge);

            int stand = edge + (int)off;
            bool clear = true;                   // open sky all the way from the edge to past the spot
            // The whole line from the island's edge to 40 voxels past the standing spot must be
            // open, so the camera has empty sky behind and ahead.
            for (int d = edge; d <= stand + 40 && clear; d += 4)
            {
                var (px, pz) = At(d);
                if (!Open(px, pz)) clear = false;
            }
            if (!clear) continue;

            var (sx, sz) = At(stand);
            // A 24-voxel ring round the spot must also be open, so nothing stands beside the
            // player.
            foreach (var (ox, oz) in new[] { (24, 0), (-24, 0), (0, 24), (0, -24), (17, 17), (-17, 17), (17, -17), (-17, -17) })
                if (!Open(sx + ox, sz + oz)) clear = false;
            if (!clear) continue;

            int topY = stand + 40;               // how far the open sky goes on past the spot
            // Counts the open sky past the spot in steps of 8, up to the windowed height; a larger
            // count wins the heading.
            while (topY < WindowedHeight)
            {
                var (px, pz) = At(topY);
                if (!Open(px, pz)) break;
                topY += 8;
            }
            // The yaw is turned half a circle from the outward heading, so the player looks back
            // at the village.
            if (topY > bestArea) { bestArea = topY; best = (sx, sz, angle + MathF.PI); }
        }
        if (best is null || reach.Count == 0) return null;
        reach.Sort();
        return (best.Value.X, best.Value.Z, village.GroundY, best.Value.Yaw, village.X, village.Z,
            MathF.Min(reach[(int)(reach.Count * 0.75f)], 300));
    }

    /// <summary>The lit gatehouses over one column: the village walls whose arches, lanterns on
    /// either side, stand on it.</summary>
    private readonly record struct GateLamps(IReadOnlyList<World.Features.WorldFeature> Walls)
    {
        public bool Empty => Walls.Count == 0;
    }

    private static GateLamps GateLampPosts(World.TerrainGenerator generator, int x, int z) =>
        new(generator.Features.At(x, z).Where(f => f is World.Features.VillageWallFeature).ToList());

    /// <summary>Whether a column lies inside a clearing cut across the land: within a laid
    /// stroke's radius of the line from its one end to the other.</summary>
    private static bool WithinACutAcross(World.TerrainGenerator generator, int x, int z)
    {
        var at = new Vector2(x, z);
        foreach (var stroke in generator.Features.ClearingStrokes)
        {
            var line = stroke.B - stroke.A;
            float length = line.LengthSquared();
            // A stroke from a point to itself is a round clearing about that point.
            float t = length > 0f ? Math.Clamp(Vector2.Dot(at - stroke.A, line) / length, 0f, 1f) : 0f;
            if (Vector2.DistanceSquared(at, stroke.A + line * t) <= stroke.Radius * stroke.Radius) return true;
        }
        return false;
    }

    /// <summary>Walk outwards from a spot in rings of points until one fits.</summary>
    private static (int X, int Z)? WalkOut(int x, int z, int step, int rings, Func<int, int, bool> fits)
    {
        // The start point is tested first, so a fitting start is returned unmoved.
        if (fits(x, z)) return (x, z);
        for (int ring = 1; ring <= rings; ring++)
        {
            // Each ring has eight points per ring number, so points stay about equally far apart
            // as the rings grow.
            int d = ring * step, ticks = ring * 8;
            for (int i = 0; i < ticks; i++)
            {
                float angle = MathF.PI * 2 * i / ticks;
                int tx = x + (int)(MathF.Cos(angle) * d), tz = z + (int)(MathF.Sin(angle) * d);
                if (fits(tx, tz)) return (tx, tz);
            }
        }
        return null;
    }

    /// <summary>The trailer keys (F7 next, F6 back, F10 again, F9 restage, F8 clean plate) — on the title screen or in the world; returns true when the key was a trailer command.</summary>
    private bool TrailerKey(Key key)
    {
        bool titleScreen = _screen == Screen.MainMenu;
        bool inTheWorld = _screen == Screen.None && _worldStarted && !_menuVista;
        // Trailer keys work only on the title screen or in a started world with no menu vista;
        // anywhere else the key goes on to the game.
        if (!titleScreen && !inTheWorld) return false;
        switch (key)
        {
            case Key.F7:
                LoadTrailerScene(_trailer == null ? 0 : _trailerIndex + 1);
                return true;
            case Key.F6:
                // F6 with no scene open is not a trailer command, so the key is passed on.
                if (_trailer == null) return false;
                LoadTrailerScene(_trailerIndex - 1);
                return true;
            case Key.F10:
                LoadTrailerScene(_trailer == null ? 0 : _trailerIndex);   // with no scene open, the first one
                return true;
            case Key.F9:                                                  // re-place THIS scene's mobs and start the take again
                if (_trailer == null || !inTheWorld) return false;
                RestageTrailer();
                return true;
            case Key.F8:                 // the place plate off — for the look with the slab out of frame
                if (_trailer == null || !inTheWorld) return false;
                _hud.CleanPlate = !_hud.CleanPlate;
                return true;
            default:
                return false;
        }
    }
}
