using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The creatures that walk a patrol route under the title screen. They are taken from those the shown
/// site wakes, put on the route spaced evenly along its cycle, and dismissed when the menu leaves.
/// </summary>
public sealed class TitleCreatures
{
    readonly EntityManager _entities;

    public IReadOnlyList<Mob> Walkers => _walkers;

    /// <summary>Clear ground a walker keeps from a prop's footprint, on top of half its width.</summary>
    public const float Margin = 0.75f;

    /// <summary>How finely a leg is sampled, in voxels.</summary>
    public const float Sample = 0.25f;

    readonly List<Mob> _walkers = [];
    private TitleCreatures(EntityManager entities) { _entities = entities; }

    /// <summary>The site the scene shows: the pinned one when the pin names it, else the nearest of that kind to where the view looks.</summary>
    internal static PoiFeature? FeatureOf(TitleSpot spot, TerrainGenerator generator)
    {
        string? id = spot.Shows;
        if (id == null) return null;
        int eyeX = (int)spot.Eye.X;
        int eyeZ = (int)spot.Eye.Z;
        var found = new List<WorldFeature>();
        // Only sites within 400 voxels either side of the eye are considered.
        generator.Features.Collect(new RectI(eyeX - 400, eyeZ - 400, eyeX + 400, eyeZ + 400), found);
        TitlePin? pin = spot.Pin;
        // A pin that names another kind of site is ignored and the nearest matching site is used
        // instead.
        if (pin != null && pin.Poi == id)
            return found.OfType<PoiFeature>()
                .FirstOrDefault(p => p.Blueprint.Id == id && p.SiteX == pin.X && p.SiteZ == pin.Z);
        return found.OfType<PoiFeature>()
            .Where(p => p.Blueprint.Id == id)
            .OrderBy(p => Vector2.DistanceSquared(new Vector2(p.SiteX, p.SiteZ), new Vector2(spot.Target.X, spot.Target.Z)))
            .FirstOrDefault();
    }

    /// <summary>Where on the patrol's clock the walkers start, from the environment; 0 when unset.</summary>
    public static float StartSeconds =>
        float.TryParse(Environment.GetEnvironmentVariable("BW_TITLE_PATROL_T0"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out float seconds)
            ? MathF.Max(0f, seconds)
            : 0f;

    /// <summary>Wakes the shown site's creatures and puts as many as the patrol asks for on its route; the rest are dismissed.</summary>
    internal static TitleCreatures? Stand(TitleSpot spot, TerrainGenerator generator, EntityManager entities,
                                          PoiKeeper pois, float startSeconds)
    {
        TitlePatrol? patrol = spot.Patrol;
        if (patrol == null || FeatureOf(spot, generator) is not { } feature) return null;

        // Creatures woken by the site are taken to be those appended to the mob list after this
        // count.
        int before = entities.Mobs.Count;
        pois.WakeForChecks(feature);
        List<Mob> woken = entities.Mobs.Skip(before).ToList();
        var creatures = new TitleCreatures(entities);
        MobKind? kind = woken.Count > 0 ? woken[0].Kind : null;
        // The first woken creature's walk speed sets the cycle length used to spread every walker,
        // so spacing assumes one kind.
        MobPatrol? spacing = kind == null ? null : new MobPatrol(patrol.Route, patrol.Pauses, kind.WalkSpeed, 0f);
        for (int i = 0; i < woken.Count; i++)
        {
            Mob mob = woken[i];
            // Creatures beyond the requested count are dismissed rather than left idle in the
            // scene.
            if (i >= patrol.Walkers)
            {
                entities.Dismiss(mob);
                continue;
            }
            // Walkers are spread evenly over one cycle; with a 60 s cycle and 3 walkers the
            // offsets are 0, 20 and 40 s. The max keeps a count of zero from dividing by zero.
            float offset = spacing!.CycleSeconds * i / MathF.Max(1f, patrol.Walkers);
            var route = new MobPatrol(patrol.Route, patrol.Pauses, mob.Kind.WalkSpeed, offset);
            mob.Patrol = route;
            mob.PatrolClock = startSeconds;
            mob.PlaceFeet(route.At(startSeconds).Item1);
            // Facing is the heading of the route direction at the start time, measured from +X
            // toward +Z.
            mob.Facing = MathF.Atan2(route.At(startSeconds).Item2.Z, route.At(startSeconds).Item2.X);
            creatures._walkers.Add(mob);
        }
        return creatures;
    }

    /// <summary>Walks every living walker one step; the dead and those knocked off into non-finite space are dismissed.</summary>
    public void Tick(IVoxelSource world, float dt, ICombatTarget stand)
    {
        // Iterates backwards so removing a walker does not skip the next one.
        for (int i = _walkers.Count - 1; i >= 0; i--)
        {
            Mob mob = _walkers[i];
            // Summing the coordinates lets one check catch NaN or infinity in any axis.
            if (!mob.IsAlive || !float.IsFinite(mob.Position.X + mob.Position.Y + mob.Position.Z))
            {
                _entities.Dismiss(mob);
                _walkers.RemoveAt(i);
            }
            else
            {
                mob.Update(world, dt, stand, false);
            }
        }
    }

    /// <summary>Dismisses every walker.</summary>
    public void Remove()
    {
        foreach (Mob mob in _walkers) _entities.Dismiss(mob);
        _walkers.Clear();
    }

    /// <summary>The ground each of the site's props covers; a prop whose asset does not resolve covers two voxels each way.</summary>
    internal static List<Footprint> Footprints(PoiFeature feature)
    {
        var prints = new List<Footprint>();
        foreach (DungeonFeature.DungeonProp prop in feature.Props())
        {
            AssetBlueprint? asset = BuildingDesign.ResolveAsset(prop.AssetId);
            (float halfX, float halfZ) = asset != null
                ? BuildingDesign.FurnitureHalfExtent(asset, prop.Rotation)
                : (2f, 2f);
            prints.Add(new Footprint(prop.AssetId, prop.X - halfX, prop.Z - halfZ, prop.X + halfX, prop.Z + halfZ));
        }
        return prints;
    }

    /// <summary>
    /// Walks the closed route in steps of <see cref="Sample"/> and returns why a body of the given size could
    /// not walk it, or null when it could: too short a leg, a prop's footprint, missing or uneven ground,
    /// bad footing, or a solid block in the body.
    /// </summary>
    internal static string? Check(IVoxelSource ground, IReadOnlyList<Footprint> props, IReadOnlyList<Vector3> route,
                                  float width, float height)
    {
        if (route.Count < 2) return "a route has two waypoints at least";
        // Half the body width plus the margin is kept clear both from props and, at the corners,
        // for footing and headroom.
        float clear = width * 0.5f + Margin;
        int tall = (int)MathF.Ceiling(height);
        int lastFeet = int.MinValue;
        for (int leg = 0; leg < route.Count; leg++)
        {
            // The last waypoint leads back to the first, so the route is checked as a closed loop.
            int next = (leg + 1) % route.Count;
            Vector3 from = route[leg];
            Vector3 to = route[next];
            float length = Vector2.Distance(new Vector2(from.X, from.Z), new Vector2(to.X, to.Z));
            if (length < 1f) return $"waypoints {leg} and {next} are {length:0.0} voxels apart";

            // Sampling includes both ends; a 2 voxel leg gives 8 steps and 9 samples.
            int steps = (int)MathF.Ceiling(length / Sample);
            for (int step = 0; step <= steps; step++)
            {
                Vector3 at = Vector3.Lerp(from, to, (float)step / steps);
                string where = $"leg {leg}->{next} at ({at.X:0.0}, {at.Z:0.0})";
                foreach (Footprint prop in props)
                {
                    // Strict comparisons let a body exactly at the clearance edge pass.
                    if (at.X > prop.MinX - clear && at.X < prop.MaxX + clear
                        && at.Z > prop.MinZ - clear && at.Z < prop.MaxZ + clear)
                        return where + " is in " + prop.Asset + "'s footprint";
                }

                int feet = FeetAt(ground, at.X, at.Z, (int)MathF.Floor(at.Y));
                if (feet == int.MinValue) return $"{where} has no ground within three voxels of {at.Y:0.0}";
                // The ground may differ from the route's height by one voxel, with a little slack
                // for float error.
                if (MathF.Abs(feet - at.Y) > 1.01f)
                    return $"{where}: the ground puts the feet at {feet}, the route says {at.Y:0.0}";
                // Neighbouring samples may not differ by more than a one-voxel step, which the
                // walker could not climb or drop.
                if (lastFeet != int.MinValue && Math.Abs(feet - lastFeet) > 1)
                    return $"{where}: the ground steps {feet - lastFeet:+0;-0} voxels";
                lastFeet = feet;

                // The centre and four corners of the cleared square stand in for the body's area.
                ReadOnlySpan<(float X, float Z)> body = [(0f, 0f), (-clear, -clear), (clear, -clear), (-clear, clear), (clear, clear)];
                foreach (var (dx, dz) in body)
                {
                    int x = (int)MathF.Floor(at.X + dx);
                    int z = (int)MathF.Floor(at.Z + dz);
                    BlockType under = ground.GetBlock(x, feet - 1, z);
                    // Liquids are refused as footing even when the block table counts them solid.
                    if (!Blocks.IsSolid(under) || under is BlockType.Water or BlockType.Lava or BlockType.Lava)
                        return $"{where}: {under} under the body at ({x}, {z})";
                    for (int y = feet; y < feet + tall; y++)
                    {
                        if (Blocks.IsSolid(ground.GetBlock(x, y, z)))
                            return $"{where}: {ground.GetBlock(x, y, z)} at ({x}, {y}, {z}) is in the body";
                    }
                }
            }
        }
        return null;
    }

    /// <summary>The height the feet stand at over the given column, searched three voxels either side of <paramref name="near"/>; <see cref="int.MinValue"/> when there is none.</summary>
    internal static int FeetAt(IVoxelSource ground, float x, float z, int near)
    {
        int column = (int)MathF.Floor(x);
        int row = (int)MathF.Floor(z);
        // Scanning from the top finds the highest standing spot in the window, so overhangs give
        // the upper surface.
        for (int y = near + 3; y >= near - 3; y--)
        {
            // Feet need a solid block below and open space above it.
            if (Blocks.IsSolid(ground.GetBlock(column, y, row)) && !Blocks.IsSolid(ground.GetBlock(column, y + 1, row)))
                return y + 1;
        }
        return int.MinValue;
    }

    /// <summary>The ground a prop covers, in world coordinates.</summary>
    internal readonly record struct Footprint(string Asset, float MinX, float MinZ, float MaxX, float MaxZ);
}
