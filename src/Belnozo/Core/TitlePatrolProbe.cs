/*
 * Paints a character map of the ground around a named title spot's site, then prints facts about
 * the spot's patrol route. It returns 1 when the spot or its POI cannot be found and 0 otherwise.
 * Run builds the spot's terrain, finds its POI and picks a creature kind before painting each
 * cell. OnRoute's marks win over the ground check, and Letter turns each ground complaint into one
 * character. After the map, Run lists prop footprints relative to the site, checks the whole
 * route, times one circuit and projects every waypoint from five poses of the spot's first shot.
 */
using System.Numerics;
using System.Text;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// Draws the ground around one title spot's site in characters: prop footprints, the cells where a
// creature of the spot's kind could not stand, and the spot's patrol route. It then lists the props,
// the route's problem if any, how long one circuit takes, and where each frame of the spot's first
// shot puts the route's waypoints on screen.
public static class TitlePatrolProbe
{
    /// <summary>
    /// west, east, north and south are offsets added to the site's X and Z, and both ends are
    /// included. For example, west -20 and east 20 give 41 columns.
    /// </summary>
    public static int Run(string id, int west, int east, int north, int south, TextWriter log)
    {
        TitleSpot? spot = TitleSpot.Named(id);
        if (spot == null)
        {
            log.WriteLine("no spot called " + id + "; the table has " + string.Join(", ", TitleSpot.All.Select(s => s.Id)));
            return 1;
        }

        // The terrain is built, fenced and planned before FeatureOf looks for the POI on it.
        TitleWorldProbe.AdoptContentForProbes();
        var terrain = spot.Land().Item1;
        spot.Fence(terrain);
        spot.Plan(terrain);
        PoiFeature? poi = TitleCreatures.FeatureOf(spot, terrain);
        if (poi == null)
        {
            log.WriteLine((spot.Shows ?? "(no POI)") + " is not planned at " + spot.Id + " on the content in force");
            return 1;
        }

        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        PoiSpawner? spawner = poi.Blueprint.Spawners.FirstOrDefault();
        // The mob is chosen by falling back in turn: the first spawner's mob, then the blueprint
        // with id "skeleton", then any of the Skeleton species. If none is found, the kind is
        // MobKind.Skeleton.
        MobBlueprint? blueprint = (spawner == null ? null : mobs.Find(spawner.Mob))
            ?? mobs.Find("skeleton") ?? mobs.ForSpecies(MobSpecies.Skeleton);
        MobKind kind = blueprint == null ? MobKind.Skeleton : MobKind.FromBlueprint(blueprint);
        log.WriteLine($"{poi.Blueprint.Id} site ({poi.SiteX}, {poi.SiteZ}) ground {poi.GroundY}; a {kind.Name} is {kind.Width:0.0} wide and {kind.Height:0.0} high, walks {kind.WalkSpeed:0.0} voxels a second");

        var ground = new GeneratedGround(terrain);
        List<TitleCreatures.Footprint> props = TitleCreatures.Footprints(poi);
        Vector3[]? route = spot.Patrol?.Route;

        int minX = poi.SiteX + west, maxX = poi.SiteX + east, minZ = poi.SiteZ + north, maxZ = poi.SiteZ + south;
        // Eight spaces match each row's six-wide z label plus two spaces, so the header's marks
        // stand over their columns.
        var header = new StringBuilder("        ");
        for (int x = minX; x <= maxX; x++)
        {
            // Only multiples of ten get a mark, which is the tens digit of the absolute x. For
            // example, x = 120 prints 2 and x = -30 prints 3.
            header.Append(x % 10 == 0 ? (char)('0' + Math.Abs(x / 10) % 10) : ' ');
        }

        log.WriteLine($"map: x {minX}..{maxX} (site {west:+0;-0}..{east:+0;-0}), z {minZ}..{maxZ} (site {north:+0;-0}..{south:+0;-0}); ten-marks show the tens digit");
        log.WriteLine(header.ToString());
        for (int z = minZ; z <= maxZ; z++)
        {
            var row = new StringBuilder($"{z,6}  ");
            for (int x = minX; x <= maxX; x++)
            {
                // A route mark replaces the ground check for that cell.
                if (route != null && OnRoute(route, x + 0.5f, z + 0.5f) is { } on)
                {
                    row.Append(on);
                    continue;
                }

                // Each cell is checked as a two-waypoint route, one above the site's ground
                // height, with the creature's width and height. The route runs from the cell's
                // centre to the centre one voxel east. A null answer leaves '.'.
                string? why = TitleCreatures.Check(ground, props, [new Vector3(x + 0.5f, poi.GroundY + 1, z + 0.5f),
                    new Vector3(x + 1.5f, poi.GroundY + 1, z + 0.5f)], kind.Width, kind.Height);
                row.Append(why == null ? '.' : Letter(why));
            }

            log.WriteLine(row.ToString());
        }

        log.WriteLine();
        log.WriteLine("props (site coordinates, footprint as the model covers it):");
        foreach (TitleCreatures.Footprint p in props)
        {
            log.WriteLine($"   {p.Asset,-22} x {p.MinX - poi.SiteX:+0.0;-0.0} .. {p.MaxX - poi.SiteX:+0.0;-0.0}   z {p.MinZ - poi.SiteZ:+0.0;-0.0} .. {p.MaxZ - poi.SiteZ:+0.0;-0.0}");
        }

        if (route != null)
        {
            // The whole route is checked against the same ground and props, and a null answer
            // prints as "none".
            string problem = TitleCreatures.Check(ground, props, route, kind.Width, kind.Height) ?? "none";
            log.WriteLine($"the spot's route ({route.Length} waypoints, {spot.Patrol!.Walkers} walkers): problem: {problem}");
            var laid = new MobPatrol(route, spot.Patrol.Pauses, kind.WalkSpeed, 0);
            log.WriteLine($"   one circuit takes {laid.CycleSeconds:0.0} s");
            VistaSubject subject = spot.Subject(terrain);
            VistaShot shot = subject.Shots[0];
            // The shot is posed at five points from -1 to 1. PoseAt and Project get the same 70
            // and 1600/900, so the printed screen coordinates belong to the view that pose makes.
            foreach (float at in new float[] { -1, -0.5f, 0f, 0.5f, 1 })
            {
                (Vector3 e, float yaw, float pitch) = TitleShow.PoseAt(terrain, subject.Anchor, shot, at, 70f, 1600f / 900);
                var line = new StringBuilder($"   {(shot.Trucks ? "truck" : "drift")} {at:+0.0;-0.0;0}: eye ({e.X:F0}, {e.Z:F0})");
                // Each waypoint is projected half the creature's height above itself.
                foreach (Vector3 waypoint in route)
                {
                    (float x, float y) = VistaFraming.Project(e, yaw, pitch, waypoint + new Vector3(0, kind.Height * 0.5f, 0), 70f, 1600f / 900);
                    line.Append($" ({x:F2},{y:F2})");
                }

                log.WriteLine(line.ToString());
            }
        }

        return 0;
    }

    // P a prop's footprint; # something in the body; s a step; u ground falling away under the body;
    // ? no ground at all; g any other problem with the ground
    private static char Letter(string why) => why switch
    {
        _ when why.Contains("footprint") => 'P',
        _ when why.Contains("is in the body") => '#',
        _ when why.Contains("steps") => 's',
        _ when why.Contains("under the body") => 'u',
        _ when why.Contains("no ground") => '?',
        _ => 'g',
    };

    // '*' on a waypoint's cell, '-' close to the leg that leaves a waypoint for the next, or none
    private static char? OnRoute(Vector3[] route, float x, float z)
    {
        // The first match in route order wins. A cell near leg 0 therefore shows '-' even if it
        // also lies on a later waypoint.
        for (int i = 0; i < route.Length; i++)
        {
            // A cell is marked when its centre lies within 0.51 of the waypoint in both X and Z.
            // The 0.51 makes a waypoint exactly on a cell edge mark both cells.
            if (MathF.Abs(route[i].X - x) < 0.51f && MathF.Abs(route[i].Z - z) < 0.51f)
            {
                return '*';
            }

            // The modulo closes the loop, so the last waypoint's leg runs back to the first.
            Vector3 a = route[i], b = route[(i + 1) % route.Length];
            float vx = b.X - a.X, vz = b.Z - a.Z, lengthSquared = vx * vx + vz * vz;
            // along is the cell centre's position projected onto the leg, clamped to its ends. A
            // zero-length leg measures from a itself.
            float along = lengthSquared > 0 ? Math.Clamp(((x - a.X) * vx + (z - a.Z) * vz) / lengthSquared, 0, 1) : 0;
            float dx = a.X + vx * along - x, dz = a.Z + vz * along - z;
            // Worked example: a=(0,0), b=(4,0) and cell centre (2.5,0.5) give along 0.625 and
            // closest point (2.5,0). The squared distance is 0.25 < 0.3, so the cell gets '-'.
            // Centre (2.5,1.5) gives 2.25 and no mark.
            if (dx * dx + dz * dz < 0.3f)
            {
                return '-';
            }
        }

        // With no mark, the caller falls through to the ground check.
        return null;
    }
}
