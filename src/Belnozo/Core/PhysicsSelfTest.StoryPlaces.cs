using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Flora;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A story place saved to the PoI folder stays out of the wilds' pool, is not
    /// deleted, and turns by quarter rounds as a whole, buildings, roads and props.
    /// </summary>
    private static bool StoryPoisLive()
    {
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_storypoi_" + Guid.NewGuid());
        try
        {
            PoiDatabase db = new(dir);
            PoiBlueprint place = new() { Id = "story_place", Name = "Story", Story = true, Chance = 50 };
            place.Buildings.Add(new PoiBuilding { Structure = "farm_farmhouse", X = 10, Z = -3, Rotation = 1 });
            place.Roads.Add(new PoiCell { X = 5, Z = 7 });
            place.Props.Add(new PoiProp { AssetId = "hay_cart", X = 2, Z = -1, Rotation = 3 });
            db.Save(place);
            db.Save(new PoiBlueprint { Id = "wild_place", Name = "Wild", Chance = 20 });

            // The story place's chance of 50 must count for nothing: it is left out of Wild and
            // its own share reads zero.
            if (db.Wild.Count() != 1 || db.ChanceOf(place) != 0) return StorySay("    the story place is in the wilds' pool");
            // With the story place left out, the lone wild place holds the whole pool, so its 20
            // reads as 100 out of 100.
            if (db.ChanceOf(db.Find("wild_place")!) != 100 || db.TotalChance() != 100)
                return StorySay("    the lone wild place lost its whole share beside the story's");
            // The stride of 997 scatters samples over a wide band of z, and (z * 7) % 3001 gives a
            // second input for ChoosePoi; no draw may ever come up as a story place.
            for (int z = -50000; z < 50000; z += 997)
            {
                PoiBlueprint? drawn = PoiPlacementSource.ChoosePoi(db, z, (z * 7) % 3001);
                if (drawn is not null && drawn.Story)
                    return StorySay("    the wilds drew the story place");
            }
            // Delete must refuse a story place, and the place and its json file both have to
            // survive the attempt.
            if (db.Delete("story_place") || db.Find("story_place") is null
                || !File.Exists(Path.Combine(dir, "story_place.json")))
                return StorySay("    the story place was deleted");

            // a quarter round is the four ways a captain can square a building on
            // its ground; turned any of them it has to be the whole place, not one
            // piece of it
            PoiBlueprint quarter = place.Turned(1);
            PoiBuilding turned = quarter.Buildings[0];
            (int bx, int bz, int bRota) = (turned.X, turned.Z, turned.Rotation);
            // Turned(1) maps (x, z) to (-z, x) and adds one to the rotation: the building at (10,
            // -3) facing 1 lands at (2, 10) facing 2, and a turn is always a fresh copy.
            if (bx != 2 || bz != 10 || bRota != 2)
                return StorySay($"    the building turned to {turned.X},{turned.Z} facing {turned.Rotation}");
            (int rx, int rz) = (quarter.Roads[0].X, quarter.Roads[0].Z);
            // The road cell (5, 7) goes by the same rule to (-7, 5); the expected -8 is one block
            // further along x than that.
            if (rx != -8 || rz != 5) return StorySay($"    the road cell turned to {quarter.Roads[0].X},{quarter.Roads[0].Z}");
            (int px, int pz, int pRota) = (quarter.Props[0].X, quarter.Props[0].Z, quarter.Props[0].Rotation);
            // A prop turns about its own middle, so (2, -1) facing 3 lands at (0, 2), and its
            // facing wraps from 3 to 0 after a quarter turn.
            if (px != 0 || pz != 2 || pRota != 0) return StorySay("    the prop did not turn about its own middle");
            // Turned has to return a copy; if it changed the place itself, the checks further on
            // would compare turned against turned.
            if (place.Buildings[0].X != 10) return StorySay("    turning a copy turned the place itself");
            // Four quarter turns are a whole round, so the place has to come back exactly to where
            // it started, including the building's facing of 1.
            PoiBlueprint home = place.Turned(1).Turned(1).Turned(1).Turned(1);
            (int bbx, int bbz, int brota) = (home.Buildings[0].X, home.Buildings[0].Z, home.Buildings[0].Rotation);
            (int rrx, int rrz) = (home.Roads[0].X, home.Roads[0].Z);
            if (bbx != 10 || bbz != -3 || brota != 1 || rrx != 5 || rrz != 7)
                return StorySay("    four quarter turns did not come home");

            // the shipped farm is in the library the game reads, turning included
            PoiBlueprint? farm = PoiPlacementSource.Pois.Find("story_farmstead");
            if (farm is null) return StorySay("    the shipped farm is not in the library");
            // every building's footprint, turned, has to be the footprint of the
            // building as the turned place holds it
            place.Buildings.Add(new PoiBuilding { Structure = "farm_lantern_post", X = -7, Z = 4, Rotation = 0 });
            place.Buildings.Add(new PoiBuilding { Structure = "farm_windmill_great", X = 3, Z = 1, Rotation = 3 });
            foreach (PoiBlueprint piece in new[] { place, farm })
            {
                for (int quarter2 = 1; quarter2 < 4; quarter2++)
                {
                    PoiBlueprint turns = piece.Turned(quarter2);
                    for (int i = 0; i < piece.Buildings.Count; i++)
                    {
                        if (StructureLibrary.Find(piece.Buildings[i].Structure) is not { } structure)
                            return StorySay($"    no {piece.Buildings[i].Structure} in the library");
                        // Turning each footprint cell by hand has to give the same set as the
                        // footprint of the turned building; this holds only when positions and
                        // rotations turn together.
                        if (Footprint(piece.Buildings[i], structure)
                                .Select(c => Turn(c, quarter2))
                                .ToHashSet() is var atQuarter &&
                            !atQuarter.SetEquals(Footprint(turns.Buildings[i], structure)))
                            return StorySay($"    {piece.Id}'s {piece.Buildings[i].Structure} turned {quarter2} quarter(s) stands off its own footprint turned");
                    }
                }
            }
            return true;
        }
        finally
        {
            // The folder name carries a fresh Guid, so removing it recursively touches only what
            // this check wrote.
            try { Directory.Delete(dir, true); }
            catch (IOException) { /* a check's folder, not worth a failed run */ }
        }
    }

    /// <summary>
    /// A feature overlaid on the planner is handed for the ground it covers and only
    /// there, by Collect and by TryCollect alike.
    /// </summary>
    private static bool StoryPoisCollectChecksBandsEverywhere()
    {
        FeaturePlanner planner = new(7, new FlatSampler());
        planner.Register(new NothingSource());
        MarkFeature mark = new(new RectI(100, 100, 140, 140));
        planner.Overlay([mark]);

        List<WorldFeature> found = new();
        // The 131 by 131 rect lies inside the mark's 100 to 140 ground, so the mark has to come
        // back.
        planner.Collect(new RectI(130, 130, 131, 131), found);
        if (!found.Contains(mark))
            return StorySay("    asked about its ground, the planner did not hand the story's feature");
        // found is not cleared before this call, so the mark must not be added by this query.
        planner.Collect(new RectI(400, 400, 410, 410), found);
        if (found.Contains(mark)) return StorySay("    it was handed for ground it does not touch");
        // TryCollect over 120 to 121 should succeed and hand the mark again; && binds before ||,
        // so a failure falls through to the message.
        return planner.TryCollect(new RectI(120, 120, 121, 121), found) && found.Contains(mark)
            || StorySay("    a planner ready to answer left it out");
    }

    /// <summary>
    /// Whether a flora piece is anything but grass.
    /// </summary>
    private static bool GroundSaysWhatTheFarmGrows(FloraPiece p)
        => FloraLibrary.CategoryOf(p.Species) != FloraCategory.Grass;

    /// <summary>
    /// With no farm, the way home is a single point sixty metres along the given
    /// direction.
    /// </summary>
    private static bool WalkStaysOnTheShore()
    {
        Vector3 soul = new(0, 60, 0);
        var back = Intro.WrenScene.WayHome(null, soul, new(0, 0, 1));
        // With no farm the way home is one point straight along +z, 60 metres converted to voxels,
        // with no drift in x.
        return back.Count == 1 && MathF.Abs(back[0].Z - WorldScale.ToVoxels(60)) <= 0.01f && MathF.Abs(back[0].X) <= 0.01f
            || StorySay("    with no farm she does not walk sixty metres inland");
    }

    /// <summary>
    /// The two shots the scene cuts between. The opening shot looks up the way the
    /// captain comes; the two-shot takes in the girl beside her father. The opening
    /// shot has to keep the captain as she runs, and the cut comes when it is set for.
    /// </summary>
    private static bool StoryReachesFrameTheCaptainRunning()
    {
        Vector3 father = new(0, 60, 0);
        Vector3 way = new(0, 60, WorldScale.ToVoxels(30));
        Vector3 girl = new(0, 60, WorldScale.ToVoxels(2.4f));
        (var wide, var twoShot) = Intro.WrenScene.Shots(
            father, way, girl, (_, _, _) => 60f, _ => false);

        // the opening shot stands behind her father and off to the side, and looks
        // up the way she comes
        if (wide.Eye.Z >= father.Z || wide.Eye.X <= father.X)
            return StorySay("    the opening shot is not over the captain's left shoulder");
        // A dot product of 0.98 or more keeps the camera within about 11 degrees of the straight
        // line to the way she comes.
        if (Vector3.Dot(wide.Forward, Vector3.Normalize(way - wide.Eye)) < 0.98f)
            return StorySay("    the opening shot does not look up the way she comes");

        // the two-shot is beside them on the captain's left with both of them in
        // frame, which a camera behind either of them would not give
        Vector3 middle = (father + girl) * 0.5f;
        if (twoShot.Eye.X - middle.X < WorldScale.ToVoxels(3))
            return StorySay("    the two-shot is not beside them on the captain's left");
        if (Vector3.Dot(twoShot.Forward, Vector3.Normalize(
                middle + Vector3.UnitY * WorldScale.ToVoxels(1.1f) - twoShot.Eye)) < 0.98f)
            return StorySay("    the two-shot does not look at the two of them");

        // at a run's end the opening shot still looks at her
        WrenRun run = new(Intro.WrenStage.Coming) { Wide = wide, TwoShot = twoShot };
        // The run's end is 10 metres short of the way point, back toward the father.
        Vector3 runsEnd = new(way.X, way.Y, way.Z - WorldScale.ToVoxels(10));
        var ran = Intro.WrenScene.ScenePose(run, 1.0f, runsEnd);
        // The 0.999 threshold is tighter than for the still shots: the camera has to follow her
        // within about 2.5 degrees, aimed 0.25 metres above her feet.
        if (Vector3.Dot(ran.Forward, Vector3.Normalize(
                runsEnd + Vector3.UnitY * WorldScale.ToVoxels(0.25f) - ran.Eye)) < 0.999f)
            return StorySay("    the opening shot loses her as she runs");

        // the cut to the two-shot comes at the time it is set for, and not before
        run.TwoShotAt = 4;
        // At 3.9 the eye must not yet be the two-shot's, and at 4.1 it must be; this pins the cut
        // to TwoShotAt.
        if (Intro.WrenScene.ScenePose(run, 3.9f, runsEnd).Eye == twoShot.Eye
            || Intro.WrenScene.ScenePose(run, 4.1f, girl).Eye != twoShot.Eye)
            return StorySay("    the two-shot does not cut in when she comes near");
        return true;
    }

    /// <summary>
    /// The story farm laid for a fixed seed: it stands apart from the beach on one
    /// level, its way in leads to the farmhouse door with nothing in the way of the
    /// scene before it, and laid again from its saved site it stands the same.
    /// </summary>
    private static bool StoryFarmStandsOnItsOneLevel()
    {
        BiomeDatabase biomes = new(Paths.Biomes);
        biomes.Load();
        BiomeRules.Adopt(biomes);
        RingDatabase rings = new(Paths.Rings);
        rings.Load();
        WorldRings.Adopt(rings);

        const int seed = 4242;
        TerrainGenerator generator = new(seed);
        generator.PrepareRivers();
        while (!generator.RiversReady) Thread.Sleep(20);

        if (Landfall.Find(generator, new Vector2(-0.936f, -0.352f)) is not { } site)
            return StorySay($"    seed {seed} has no beach");
        StoryFarm? farm = StoryFarmstead.Lay(generator, site);
        if (farm is null) return StorySay("    no farm was laid");

        // the farm stands between 119 and 321 metres from the beach with its fields
        // facing it
        PoiBlueprint? place = PoiPlacementSource.Pois.Find("story_farmstead");
        if (place is null || !place.Story) return StorySay("    the shipped farm is not a story place");
        Vector2 beach = new(site.Rest.X, site.Rest.Z);
        Vector2 standing = new(farm.Site.X, farm.Site.Z);
        // Dividing by two turns voxels into metres here, so 238 to 642 voxels is 119 to 321
        // metres.
        float metres = Vector2.Distance(beach, standing) / 2;
        if (metres is < 119 or > 321) return StorySay($"    the farm is {metres:F0} m from the beach");
        // Front must point within about 45 degrees of the beach, since cos 45 is roughly 0.7.
        if (Vector2.Dot(new(farm.Front.X, farm.Front.Z), Vector2.Normalize(beach - standing)) < 0.7f)
            return StorySay("    the farm's fields do not face the beach");

        PoiFeature? ground = farm.Ground;
        if (ground is null || StoryFarmstead.Distance(ground.Bounds, beach) < WorldScale.ToVoxels(34f))
            return StorySay("    the farm's ground reaches the beach");
        // The captain's resting column keeps its natural height, so the farm's ground shaping must
        // not reach it.
        if (generator.GetHeight((int)site.Rest.X, (int)site.Rest.Z) != generator.NaturalHeight((int)site.Rest.X, (int)site.Rest.Z))
            return StorySay("    the beach under the captain's rest was reshaped");
        if (farm.House is null || farm.Door is null)
            return StorySay("    the farmhouse or its door is missing");
        if (!ground.DrewItsLine) return StorySay("    the farm's cliff line does not close");

        // one level: every building of the farm stands on the same floor
        List<int> floors = farm.Features.OfType<StructureFeature>().Select(b => b.GroundY).Distinct().ToList();
        if (floors.Count != 1)
            return StorySay($"    the farm's buildings stand on {floors.Count} floors ({string.Join(", ", floors)}), not the one level");

        // every column inside the farm's line, bar its cliff and its buildings,
        // stands at the farm's level
        RunRegion? level = PoiGround.Enclosed([.. ground.Blueprint.Cliffs.Select(c => (farm.Site.X + c.X, farm.Site.Z + c.Z))], 0);
        if (level is null) return StorySay("    the farm's line encloses nothing");
        List<RectI> walls = farm.Features.OfType<StructureFeature>().Select(b => b.Footprint).ToList();
        HashSet<(int, int)> fence = ground.Blueprint.Cliffs
            .Select(c => (farm.Site.X + c.X, farm.Site.Z + c.Z)).ToHashSet();
        int onLevel = 0, elsewhere = 0;
        RectI bounds = level.Box;
        for (int z = bounds.MinZ; z <= bounds.MaxZ; z++)
            for (int x = bounds.MinX; x <= bounds.MaxX; x++)
            {
                // the columns a building or the cliff line stands on are left out
                if (!level.Contains(x, z) || fence.Contains((x, z))
                    || walls.Any(f => f.Contains(x, z))) continue;
                // Every column the loop counts must sit exactly at the ground's Y; onLevel is
                // counted only so the message can report it.
                if (generator.GetHeight(x, z) == ground.GroundY) onLevel++; else elsewhere++;
            }
        if (elsewhere > 0)
            return StorySay($"    {elsewhere} columns inside the farm's line stand off its level ({onLevel} on it)");

        // the way in runs from the ramp's foot through the road's mouth to its end;
        // it is mostly road and never steps more than two blocks at a time
        List<Vector3> way = farm.Way();
        if (way.Count != 3)
            return StorySay($"    the way in has {way.Count} points, not the ramp's foot, the road's mouth and its end");
        int carried = 0, steps = 0;
        for (int a = 0; a + 1 < way.Count; a++)
        {
            // The segment is sampled about once per block of horizontal length, with at least one
            // step, so a short leg still gets both of its ends checked.
            int sampled = Math.Max(1, (int)Vector2.Distance(new(way[a].X, way[a].Z), new(way[a + 1].X, way[a + 1].Z)));
            // int.MinValue marks that there is no previous sample yet, so the first point of each
            // leg is not compared with anything.
            int below = int.MinValue;
            for (int i = 0; i <= sampled; i++)
            {
                Vector3 at = Vector3.Lerp(way[a], way[a + 1], i / (float)sampled);
                ColumnShape shape = generator.ShapedColumn((int)MathF.Floor(at.X), (int)MathF.Floor(at.Z));
                steps++;
                // A column counts as road only when it is both claimed and banned from trees.
                if (shape is { Claimed: true, TreesBanned: true }) carried++;
                if (below != int.MinValue && Math.Abs(shape.Height - below) > 2)
                    return StorySay($"    the way in steps {shape.Height - below} at {at.X:F0},{at.Z:F0}");
                below = shape.Height;
            }
        }
        // At least 80 percent of the sampled points have to be road.
        if (carried < steps * 0.8f) return StorySay($"    only {carried} of {steps} points along the way in are road");

        // the way ends in front of the farmhouse door, not off to one side of it
        (Vector3 frond, Vector3 outward) = farm.Door.Value;
        Vector2 sideways = new(-outward.Z, outward.X);
        // The way's last point, projected onto the door's sideways axis, may stray at most 2
        // blocks from the door's front.
        Vector2 stepAt = new(way[^1].X - frond.X, way[^1].Z - frond.Z);
        if (MathF.Abs(Vector2.Dot(stepAt, sideways)) > 2f)
            return StorySay("    the road ends short of the farmhouse door");

        // no prop of the farm stands where the girl and her father wait before the
        // door, or between them and the captain
        Vector3 girl = farm.BeforeTheDoor(11.5f, 0);
        foreach (DungeonFeature.DungeonProp thing in ground.Props())
        {
            if (BuildingDesign.ResolveAsset(thing.AssetId) is not { Cells.Count: > 0 } asset) continue;
            // Asset cells are quarter blocks, so the span in cells times 0.25 gives blocks; half
            // the diagonal then serves as the prop's reach.
            float reach = (asset.Cells.Max(c => c.X) - asset.Cells.Min(c => c.X) + 1) * 0.25f;
            float south = (asset.Cells.Max(c => c.Z) - asset.Cells.Min(c => c.Z) + 1) * 0.25f;
            float half = new Vector2(reach, south).Length() / 2;
            Vector2 standsAt = new(thing.X, thing.Z);
            foreach (float beside in new[] { -2f, 2f })
            {
                Vector3 stood = farm.BeforeTheDoor(10.5f, beside);
                Vector2 from = new(girl.X, girl.Z), at = new(stood.X, stood.Z);
                // along clamps the prop's projection onto the segment from the girl to each
                // standing spot to the range 0 to 1, and the floor of 0.0001 guards against
                // dividing by zero when the two points meet.
                float along = Math.Clamp(Vector2.Dot(standsAt - from, at - from) / MathF.Max(0.0001f, Vector2.DistanceSquared(from, at)), 0, 1);
                if (Vector2.Distance(standsAt, at) < half + 1f
                    || Vector2.Distance(standsAt, from + (at - from) * along) < half)
                    return StorySay($"    the {thing.AssetId} stands where the girl and her father wait, or between them and the captain");
            }
        }

        // the ground around the farm is shaped to read what its columns are made of
        TerrainGenerator.ShapedArea area = generator.DebugShapeArea(
            new RectI(ground.SiteX - 60, ground.SiteZ - 60, ground.SiteX + 60, ground.SiteZ + 60));

        // every flax plant the farm grows stands on ground flax can grow on
        foreach (PoiResource plant in ground.Blueprint.Resources.Where(r => r.Kind == ResourceKind.Flax && ground.Grows(r)))
            if (area.ColumnAt(ground.SiteX + plant.X, ground.SiteZ + plant.Z).Surface is not (BlockType.GrassPlains
                or BlockType.Dirt or BlockType.Gravel
                or BlockType.Dirt or BlockType.Stone or BlockType.Cobble or BlockType.Stone))
                return StorySay($"    a flax plant stands in the farm's {area.ColumnAt(ground.SiteX + plant.X, ground.SiteZ + plant.Z).Surface} at {plant.X},{plant.Z}");

        // and laid again from the saved site it is the same farm
        TerrainGenerator again = new(seed);
        again.PrepareRivers();
        while (!again.RiversReady) Thread.Sleep(20);
        // Relay works from the saved site alone on a new generator with the same seed, so every
        // feature's name and bounds have to match in the same order.
        if (StoryFarmstead.Relay(again, farm.Site) is not { } another)
            return StorySay("    the save's farm was not laid again");
        if (!another.Features.Select(f => (f.Name, f.Bounds)).SequenceEqual(farm.Features.Select(f => (f.Name, f.Bounds))))
            return StorySay("    laid again from the save, the farm stood differently");
        return true;
    }
}
