using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Installs a single blueprint as the only manual placement at the given site, then collects
    /// the features within 100 cells of it on each side. Returns the place planted exactly at the
    /// site, if any, its nearby structures ordered by centre X, and every feature collected.
    /// </summary>
    private static (PoiFeature? Place, List<StructureFeature> Structures, List<WorldFeature> All) PlantProbe(
        TerrainGenerator generator, string dir, PoiBlueprint poi, int siteX, int siteZ)
    {
        var database = new PoiDatabase(dir);
        database.Save(poi);
        // The override and the manual site must both be in place before Collect runs, or the
        // generator plants from whatever source it had before.
        PoiPlacementSource.UseOverride(database);
        // Manual is shared state, so it is cleared and filled under its own lock. Clearing it
        // first leaves this probe as the only manual site.
        lock (PoiPlacementSource.Manual)
        {
            PoiPlacementSource.Manual.Clear();
            PoiPlacementSource.Manual.Add((siteX, siteZ, poi.Id));
        }

        var all = new List<WorldFeature>();
        // The rectangle spans 200 cells each way around the site. The structure filter below uses
        // the same 100-cell bound on centres, so a structure is only kept if its centre falls
        // within the collected area.
        generator.Features.Collect(new RectI(siteX - 100,
                                             siteZ - 100,
                                             siteX + 100,
                                             siteZ + 100), all);
        var place = all.OfType<PoiFeature>().FirstOrDefault(f => f.SiteX == siteX && f.SiteZ == siteZ);
        var structures = all.OfType<StructureFeature>()
            .Where(s => Math.Abs(s.Footprint.CentreX - siteX) < 100
                     && Math.Abs(s.Footprint.CentreZ - siteZ) < 100)
            .OrderBy(s => s.Footprint.CentreX).ToList();
        return (place, structures, all);
    }

    /// Walks a body from place to place along the route, a quarter cell at a time, and reports whether it
    /// arrived at each place on that place's own feet.
    private static (bool Ok, Vector3 Feet, string Text) WalkRoute(IVoxelSource world, StandingMap map, List<int> route)
    {
        var body = new VoxelBody(Player.Width, Player.Height, Player.StepHeight);
        var (startX, startZ) = map.Centre(route[0]);
        // Starting 0.01 above the recorded feet keeps the body from beginning inside the floor
        // block, and Settle then drops it onto whatever is really there.
        body.Position = new Vector3(startX, map.Feet(route[0]) + 0.01f, startZ);
        Settle(world, body);
        for (var stop = 1; stop < route.Count; stop++)
        {
            var (targetX, targetZ) = map.Centre(route[stop]);
            var target = new Vector2(targetX, targetZ);
            var stuck = 0;
            while (true)
            {
                var here = new Vector2(body.Position.X, body.Position.Z);
                var toTarget = target - here;
                var distance = toTarget.Length();
                // The 0.2 arrival radius is wider than nothing, so a body that lands a little
                // short of the centre still counts as having arrived instead of circling it.
                if (distance < 0.2f) break;

                // The stride is capped at a quarter cell and shrinks to the remaining distance. At
                // 0.1 away the stride is 0.1, so the body never overshoots the target.
                var step = toTarget / distance * MathF.Min(0.25f, distance);
                var before = body.Position;
                body.Move(world, new Vector3(step.X, 0f, step.Y));
                // After each stride a 0.6 downward move keeps the body on the ground over small
                // drops, so it never walks on air and then lands all at once.
                body.Move(world, new Vector3(0f, -0.6f, 0f));
                // The counter only grows while a whole stride, down-move included, shifts the body
                // less than 0.01 (squared distance under 0.0001). Any real movement resets it to
                // zero.
                stuck = Vector3.DistanceSquared(before, body.Position) < 0.0001f ? stuck + 1 : 0;
                if (stuck > GroundY)
                    return (false, body.Position,
                        $"was stuck before place {stop} of {route.Count - 1}, feet at y{body.Position.Y:0.0}");
            }

            Settle(world, body);
            // Drift is judged against the stop's own recorded feet. More than 1.5 below means the
            // body left the route. More than 1.5 above means it climbed onto something standing
            // over it.
            var off = body.Position.Y - map.Feet(route[stop]);
            if (off < -1.5f)
                return (false, body.Position, $"fell off the route at place {stop} of {route.Count - 1}");
            if (off > 1.5f)
                return (false, body.Position,
                    $"rose off the route at place {stop} of {route.Count - 1}, onto something {off:0.0} over it");
        }
        return (true, body.Position, "arrived");
    }

    /// Lets the body drop a cell at a time until it rests on something.
    private static void Settle(IVoxelSource world, VoxelBody body)
    {
        // The loop is bounded, so a body over a bottomless column stops dropping instead of
        // looping forever.
        for (var i = 0; i < GroundY; i++)
        {
            var before = body.Position.Y;
            body.Move(world, new Vector3(0f, -1f, 0f));
            // A one-cell drop that moves the body less than 0.001 means it is resting on
            // something.
            if (MathF.Abs(body.Position.Y - before) < 0.001f) return;
        }
    }

    // --- the castle wall drawn in a point of interest ---

    /// A castle wall must be drawn straight along its line: the bench records each stretch between two
    /// clicked corners as its own straight run, never a crooked rasterisation, and a gate stands on the
    /// wall itself or not at all.
    public static int RunPoiWallChecks()
    {
        var failures = 0;

        failures += Check("a point of interest's wall draws the settlement forge's way: corners joined, "
            + "a stretch taken back out, gates snapped onto the line", () =>
        {
            var poi = new PoiBlueprint();
            // With no previous corner, a click lays only the single cell it lands on.
            poi.DrawWall(null, (-10, -20), false);
            if (poi.Walls.Count != 1)
            {
                Console.WriteLine($"    the first corner laid {poi.Walls.Count} cells");
                return false;
            }

            // A second corner twenty cells from the first: one straight run of twenty one, no matter how the
            // brush steps between them.
            poi.DrawWall((-10, -20), (10, -20), false);
            if (poi.Walls.Count != 21
                || poi.Walls.Any(c => c.Z != -20)
                || poi.Walls.Select(c => c.X).Distinct().Count() != 21)
            {
                Console.WriteLine($"    a corner clicked twenty cells on laid {poi.Walls.Count} cells");
                return false;
            }

            // A third corner a few cells off the line: the five cells between the two corners are the whole
            // run - five more cells, never a staircase.
            poi.DrawWall((10, -20), (WallRise, -15), false);
            // The 21 cells from before plus five new ones make 26. A rasterised diagonal would add
            // more cells than that, and the count catches it.
            if (poi.Walls.Count != 26)
            {
                Console.WriteLine($"    a five-cell slant left {poi.Walls.Count} cells");
                return false;
            }

            // Erasing back along the same line takes every one of those eleven cells out.
            poi.DrawWall((10, -20), (0, -20), true);
            // Erasing from X 10 to 0 on Z = -20 removes eleven cells. None of them may remain
            // afterwards.
            if (poi.Walls.Count != WallRise || poi.Walls.Any(c => c.Z == -20 && c.X >= 0 && c.X <= 10))
            {
                Console.WriteLine($"    erasing eleven cells left {poi.Walls.Count}");
                return false;
            }

            // A gate must stand on the wall: one through thin air is turned away, one near a stretch is
            // snapped onto it, and a second press names the same gate.
            if (new PoiBlueprint().MarkWallGate((0, 0), false) != PoiBlueprint.WallGateMark.NoWall)
            {
                Console.WriteLine("    a gate was marked through a wall that is not there");
                return false;
            }

            // Three cells off the line: still near the wall, snapped onto it.
            if (poi.MarkWallGate((-5, -23), false) != PoiBlueprint.WallGateMark.Added
                || poi.WallGates.Count != 1 || poi.WallGates[0].X != -5 || poi.WallGates[0].Z != -20)
            {
                Console.WriteLine("    a press three cells off the line put a gate at "
                    + string.Join(" ", poi.WallGates.Select(g => $"({g.X},{g.Z})")));
                return false;
            }

            // A second press on the same gate names the gate rather than adding a second one; a press twenty
            // cells off the wall is left alone.
            if (poi.MarkWallGate((-5, -20), false) != PoiBlueprint.WallGateMark.AlreadyThere
                || poi.MarkWallGate((-5, 0), false) != PoiBlueprint.WallGateMark.OffTheWall
                || poi.WallGates.Count != 1)
            {
                Console.WriteLine($"    a second press on the gate, or one twenty cells off the wall, "
                    + $"left {poi.WallGates.Count} gates");
                return false;
            }

            // A right-click twenty cells away lifts nothing; one beside the gate lifts it.
            if (poi.MarkWallGate((-5, -40), true) != PoiBlueprint.WallGateMark.NoneNear
                || poi.WallGates.Count != 1)
            {
                Console.WriteLine("    a right-click twenty cells away lifted the gate");
                return false;
            }
            // A removing press one cell off the gate diagonally still counts as near, and it lifts
            // the gate.
            return poi.MarkWallGate((-4, -21), true) == PoiBlueprint.WallGateMark.Removed
                && poi.WallGates.Count == 0;
        });

        failures += Check("the POI bench draws a castle wall: its tools on the rack, clicked corners "
            + "joined on the plane, a gate, and the ruin toggle", () =>
        {
            // Each run uses its own uniquely named temp directory, so runs never share saved
            // databases.
            var dir = Path.Combine(Path.GetTempPath(), "belnozo_poiwall_bench_" + Guid.NewGuid());
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            var bench = new PoiForgeScreen(widgets,
                new PoiDatabase(Path.Combine(dir, "pois")),
                new DungeonDatabase(Path.Combine(dir, "dungeons")),
                new MobDatabase(Path.Combine(dir, "mobs")),
                new ItemDatabase(Path.Combine(dir, "items"), true),
                new AssetDatabase(Path.Combine(dir, "assets")));
            bench.EditForChecks(new PoiBlueprint { Id = "walled", Name = "Walled", Size = PoiSize.Full });
            // A frame of the bench, a press on its plane and the gate test, through the check's holder.
            var screen = new ForgeScreenCheck { ui = ui, widgets = widgets, bench = bench };
            List<Written> Stamp() => screen.Redraw();
            (int X, int Z)? PressPlane(Vector2 at) => screen.ClickAt(at);
            bool OnGate(PoiCell cell) => screen.IsGate(cell);

            // The CASTLE WALL tool stands on the rack beside the gate.
            var rack = Stamp();
            var wallTool = FindWritten(rack, "CASTLE WALL");
            // Looking up the gate tool only makes sense once the wall tool has been found.
            var gate = wallTool is null ? null : FindWritten(rack, "WALL GATE");
            if (wallTool is null || gate is null)
            {
                Console.WriteLine("    the rack has no CASTLE WALL and WALL GATE");
                return false;
            }

            // No wall on the plan, no STANDING / RUIN toggle: a choice on nothing is noise.
            if (rack.Any(w => w.Text.StartsWith("THE WALL:", StringComparison.Ordinal)))
            {
                Console.WriteLine("    a ruin toggle stands on the rack with no wall to ruin");
                return false;
            }

            // Arm the wall, then click two corners well apart on the plane.
            widgets.Click(new Vector2(wallTool.Value.X + 4f, wallTool.Value.Y + 4f), false);
            Stamp();
            var (bx, by, bw, bh) = bench.ViewportForChecks;
            // The two presses are 0.24 of the viewport width apart on its middle row.
            var imageA = new Vector2(bx + bw * 0.38f, by + bh * 0.50f);
            var imageB = new Vector2(bx + bw * 0.62f, by + bh * 0.50f);
            var a = PressPlane(imageA);
            var b = a is null ? null : PressPlane(imageB);
            if (a is null || b is null)
            {
                Console.WriteLine("    FLOOR: the plane had no cell under the pointer");
                return false;
            }
            // The span is the longer axis distance plus one, matching the count a straight run
            // lays. Under 8 cells counts as a FLOOR failure of the setup, not a failure of the
            // wall.
            var span = Math.Max(Math.Abs(b.Value.Item1 - a.Value.Item1), Math.Abs(b.Value.Item2 - a.Value.Item2)) + 1;
            var open = bench.OpenForChecks;
            screen.open = open;
            if (span < 8)
            {
                Console.WriteLine($"    FLOOR: two presses a quarter of the plane apart landed {span} cells apart");
                return false;
            }
            if (open.Walls.Count != span)
            {
                Console.WriteLine($"    two corners {span} cells apart laid {open.Walls.Count} cells of wall");
                return false;
            }

            // A gate, clicked on the wall's middle, stands on it.
            rack = Stamp();
            // The rack is redrawn after each click, so the gate tool's position is fetched again.
            gate = FindWritten(rack, "WALL GATE");
            if (gate is null)
            {
                Console.WriteLine("    the gate tool left the rack");
                return false;
            }
            widgets.Click(new Vector2(gate.Value.X + 4f, gate.Value.Y + 4f), false);
            Stamp();
            PressPlane(Vector2.Lerp(imageA, imageB, 0.5f));
            if (open.WallGates.Count != 1 || !open.Walls.Any(OnGate))
            {
                Console.WriteLine($"    a press on the wall's middle marked {open.WallGates.Count} gates, "
                    + "on the line or not");
                return false;
            }

            // The ruin toggle now stands on the rack, and flipping it makes the wall a ruin.
            rack = Stamp();
            var toggle = FindWritten(rack, "THE WALL: STANDING");
            if (toggle is null)
            {
                Console.WriteLine("    a walled place has no STANDING / RUIN toggle on its rack");
                return false;
            }
            widgets.Click(new Vector2(toggle.Value.X + 4f, toggle.Value.Y + 4f), false);
            // The flag and the relabelled toggle must both change for the ruin to count.
            if (open.WallsRuined && FindWritten(Stamp(), "THE WALL: A RUIN") is not null)
                return true;
            Console.WriteLine("    the toggle did not make the wall a ruin");
            return false;
        });

        failures += Check("a castle wall drawn in a point of interest stands in the world: on the place's "
            + "own ground, facing out of it, its gateway open", () =>
        {
            // A place saved with a wall round it, and its ruin beside it.
            var dir = Path.Combine(Path.GetTempPath(), "belnozo_poiwall_world_" + Guid.NewGuid());
            var database = new PoiDatabase(dir);
            var generator = new TerrainGenerator(20260827);
            var siteX = 0;
            var siteZ = 0;
            var found = false;
            // The search walks rings spaced 140 cells apart, taking radius × 8 samples per ring.
            // At radius 8 that means 64 samples on a circle 1120 cells out.
            for (var radius = 8; radius < GroundY && !found; radius++)
            {
                for (var i = 0; i < radius * 8 && !found; i++)
                {
                    var angle = i * 2d * Math.PI / (radius * 8);
                    var x = (int)(Math.Cos(angle) * radius * 140);
                    var z = (int)(Math.Sin(angle) * radius * 140);
                    var surface = generator.NaturalHeight(x, z);
                    // Sites at height 98 or below are rejected.
                    if (surface <= 98) continue;
                    var biome = generator.NaturalBiome(x, z);
                    if (biome == Biome.Ocean || biome == Biome.Mountains) continue;
                    var style = BuildStyle.ForBiome(biome);
                    if (style.Path == BlockType.Sandstone) continue;     // a dusty floor on sand
                    var level = true;
                    // A site counts as level only if every sample within 48 cells, on the grid
                    // stepped here, lies within 6 of the centre's height. This keeps the wall's
                    // ground close to the place's own ground.
                    for (var dz = -48; dz <= 48 && level; dz += FlaxBlockSize)
                        for (var dx = -48; dx <= 48 && level; dx += FlaxBlockSize)
                            level = Math.Abs(generator.NaturalHeight(x + dx, z + dz) - surface) <= 6;
                    if (!level) continue;

                    siteX = x;
                    siteZ = z;
                    found = true;
                }
            }

            if (!found)
            {
                Console.WriteLine("    FLOOR: found nowhere flat and dry to stand the walled probe");
                return false;
            }

            var northSouth = Math.Abs(siteX) >= Math.Abs(siteZ);
            var side = northSouth ? -Math.Sign(siteX) : -Math.Sign(siteZ);
            // The wall runs 30 out on the side facing the origin; the site's holder lays and plants it.
            var wallSite = new WallSite { northSouth = northSouth, siteX = siteX, siteZ = siteZ, side = side };
            PoiBlueprint WalledProbe(string id, bool ruined) => wallSite.WallBlueprint(id, ruined);
            (PoiFeature Place, VillageWallFeature Wall, Func<int, int, int, BlockType> At) Plant(string id) => wallSite.BuildWall(id);
            (int X, int Z) Point(int along, int across) => wallSite.CellAt(along, across);

            database.Save(WalledProbe("poi_walled_probe", false));
            database.Save(WalledProbe("poi_walled_ruin", true));
            // Loading back from disk makes the checks below test what survived the file, not the
            // objects held in memory.
            database.Load();

            var blueprint = database.Find("poi_walled_probe");
            if (blueprint is null || blueprint.Walls.Count != 81 || blueprint.WallGates.Count != 1
                || blueprint.WallsRuined
                || database.Find("poi_walled_ruin") is not { WallsRuined: true })
            {
                Console.WriteLine("    the wall, its gate or its ruin did not survive the POI file");
                return false;
            }

            // The claimed reach must cover the wall standing 30 cells out, plus a margin, or the
            // wall would fall outside the place's own ground.
            if (blueprint.Reach() < 33)
            {
                Console.WriteLine($"    a place walled 30 out claims only {blueprint.Reach()} of ground");
                return false;
            }

            PoiPlacementSource.UseOverride(database);
            // The finally block always clears the manual site and the override and deletes the
            // temp directory, so later checks do not plant this probe.
            try
            {
                var (place, wall, At) = Plant("poi_walled_probe");
                // Cells are named along the wall and across it, outward positive: 1 is the wilds'
                // row, 0 the walk's, -1 the place's own.
                int Ground(int along, int across)
                {
                    var (x, z) = Point(along, across);
                    return place.HeightAt(x, z);
                }
                int Top(int along, int across)
                {
                    var (x, z) = Point(along, across);
                    return CrownOf(At, place.HeightAt, x, z);
                }
                int CurtainBase(int along)
                {
                    var (x, z) = Point(along, 1);
                    return WallBase(At, place.HeightAt, x, z);
                }
                // Every voxel of wall standing over the run and eight past each end, three rows
                // either side of its line, from its footing to the tops of its towers.
                int WallVoxels(Func<int, int, int, BlockType> at)
                {
                    var kept = 0;
                    for (var along = -48; along <= GroundY + 8; along++)
                        for (var across = -3; across <= 3; across++)
                        {
                            var (x, z) = Point(along, across);
                            var ground = Ground(along, across);
                            for (var y = ground - 2 * VillageWall.Footing; y <= ground + VillageWall.Height + VillageWall.TowerRise; y++)
                                if (at(x, y, z) != BlockType.Air) kept++;
                        }
                    return kept;
                }
                if (place is null)
                {
                    Console.WriteLine($"    FLOOR: the walled probe was never planted at ({siteX},{siteZ})");
                    return false;
                }
                if (wall is null)
                {
                    Console.WriteLine("    the place was planted and its wall was not");
                    return false;
                }
                if (wall.Ruined || wall.ColumnCount < 81)
                {
                    Console.WriteLine($"    the wall stands on {wall.ColumnCount} columns, "
                        + $"ruined: {wall.Ruined}");
                    return false;
                }

                // Along the curtain, off the gate's stretch, the wall stands on the place's own ground.
                var lined = 0;
                var lookout = 0;
                for (var offAlong = -36; offAlong <= 36; offAlong++)
                {
                    // Past the gate's low way in, where there is no curtain at all.
                    if (Math.Abs(offAlong) <= WallRise) continue;
                    var wallY = CurtainBase(offAlong);
                    if (wallY == int.MinValue)
                    {
                        Console.WriteLine($"    no curtain stands at {Point(offAlong, 1)}");
                        return false;
                    }
                    // Columns where the place's side already stands above the wall base are
                    // skipped. They are not bare ground to compare against.
                    if (Top(offAlong, 0) > wallY + 6)
                        continue;

                    // On the side the place was built on, the wall rises from that ground's own level.
                    if (Math.Abs(wallY - Ground(offAlong, 0)) > 4)
                    {
                        Console.WriteLine($"    the curtain at {Point(offAlong, 0)} stands on course {wallY}, "
                            + $"and the place's own ground there is {Ground(offAlong, 0)}");
                        return false;
                    }

                    // The merlons face the wilds, never the place's own side.
                    if (Top(offAlong, -1) > wallY + 6 + 2)
                    {
                        Console.WriteLine($"    the place's side of the wall at {Point(offAlong, -1)} tops out "
                            + $"{Top(offAlong, -1) - wallY} courses up: it is crenellated on the wrong side");
                        return false;
                    }
                    if (Top(offAlong, 1) > wallY + 6 + 2)
                        lookout++;
                    lined++;
                }
                // Enough curtain must be checked, and enough merlons must face out, for the pass
                // to mean something.
                if (lined < 20 || lookout < 8)
                {
                    Console.WriteLine($"    {lookout} of {lined} cells of curtain stand a merlon over the wilds");
                    return false;
                }

                // The gateway is open at the marked gate: a gatehouse stands there, and the way through it is
                // clear.
                var entrance = int.MinValue;
                var (gateX, gateZ) = Point(7, 3);
                // The search for the gatehouse floor runs from ten below the gate's ground to
                // eleven above it. The first stone found is taken as the arch floor.
                for (var y = Ground(7, 3) - 6 - 4; y <= Ground(7, 3) + 11; y++)
                {
                    if (At(gateX, y, gateZ) != BlockType.Stone) continue;
                    entrance = y;
                    break;
                }
                if (entrance == int.MinValue)
                {
                    Console.WriteLine("    no gatehouse stands at the marked gate");
                    return false;
                }
                // A 5-along by 7-across block, four high above the arch floor, must be air or door
                // for the way in to count as open.
                for (var along = -2; along <= 2; along++)
                    for (var across = -3; across <= 3; across++)
                        for (var clearance = 0; clearance < 4; clearance++)
                        {
                            var (gx, gz) = Point(along, across);
                            var within = At(gx, entrance + clearance, gz);
                            if (within != BlockType.Air && within != BlockType.Door)
                            {
                                Console.WriteLine($"    the archway at ({gx},{entrance + clearance},{gz}) is "
                                    + $"{within}: the way in is shut");
                                return false;
                            }
                        }

                // The same place, ruined, still has its wall, but less of it stands.
                var (_, ruinedWall, ruinedAt) = Plant("poi_walled_ruin");
                if (ruinedWall is not { Ruined: true })
                {
                    Console.WriteLine("    the ruined probe's wall came out standing");
                    return false;
                }
                var keptWalled = WallVoxels(At);
                var keptRuined = WallVoxels(ruinedAt);
                // The ruin must keep under 90% of the standing wall's voxels. With 1000 standing,
                // it must keep fewer than 900.
                if (keptRuined >= keptWalled * 0.9f)
                {
                    Console.WriteLine($"    the ruin stands {keptRuined} voxels of wall against {keptWalled} kept up");
                    return false;
                }

                Console.WriteLine($"    a 81-cell wall 30 out from "
                    + $"({siteX},{siteZ}) on {wall.ColumnCount} columns: {lined} cells of curtain on the place's own "
                    + $"ground, {lookout} merlons over the wilds, an arch from {entrance}, and a ruin of "
                    + $"{keptRuined} voxels against {keptWalled}");
                return true;
            }
            finally
            {
                lock (PoiPlacementSource.Manual) PoiPlacementSource.Manual.Clear();
                PoiPlacementSource.UseOverride(null);
                // Deletion failures are swallowed so cleanup never turns a passing check into a
                // crash.
                try { Directory.Delete(dir, true); } catch { /* best effort */ }
            }
        });

        return failures;
    }
}
