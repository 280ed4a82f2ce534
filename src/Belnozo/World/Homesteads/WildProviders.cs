using Belnozo.Entities;
using Belnozo.World.Features;
using NumVector2 = System.Numerics.Vector2;
using NumVector3 = System.Numerics.Vector3;

namespace Belnozo.World.Homesteads;

/// The providers wild keep-outs are wired from: village borders and stations, the
/// world's features, and the story's country.
public static class WildProviders
{
    /// The number of vertices of a village border polygon.
    public const int PolygonVertices = 128;

    /// A village station's keep-out disc radius.
    public const double StationRadius = 8;

    /// The half-width of a tunnel bore's keep-out stroke.
    public const int MouthPadding = 6;

    private static string Cap(string text) => text.Trim().ToUpperInvariant();

    /// A village's border keep-out: the polygon traced out to the cliff foot in every
    /// direction, or, under the worst-layout mode, a disc of the larger of the site's
    /// radius and its keep-out less the margin.
    public static KeepOutShape VillageBorder(SettlementSite site, VillageBorderMode mode)
    {
        // The worst-layout disc never falls inside the site's own radius, even when the keep-out
        // less the margin is smaller.
        if (mode == VillageBorderMode.WorstLayout)
        {
            return KeepOutShape.Disc(
                site.X, site.Z,
                Math.Max((float)site.Radius, KeepOutOf(site) - VillageFootprint.KeepOutMargin));
        }

        // The border needs the cliff foot in every direction, so the polygon always has exactly
        // PolygonVertices points, evenly spaced.
        int n = PolygonVertices;
        var vertices = new NumVector2[n];
        for (int i = 0; i < n; i++)
        {
            // Angles go 0 to just short of 2π; with 128 vertices each step is about 0.049 radians,
            // and the last vertex does not repeat the first.
            double t = i * (2 * Math.PI) / n;
            float px = (float)Math.Cos(t), pz = (float)Math.Sin(t);
            float foot = VillageGroundFeature.CliffFootToward(site, px, pz);
            // A vertex sits foot voxels out from the site centre; a foot of 40 straight along +X
            // puts it at (X+40, Z).
            vertices[i] = new NumVector2(site.X + px * foot, site.Z + pz * foot);
        }
        return KeepOutShape.Polygon(vertices);
    }

    /// A site's keep-out radius, or 363 where the site holds no finite one.
    public static float KeepOutOf(SettlementSite site) =>
        float.IsFinite(site.KeepOut) ? site.KeepOut : 363f;

    /// The site whose keep-out holds a point, or null in the wild: the nearest one
    /// whose keep-out this point is inside.
    public static SettlementSite? VillageOf(
        IReadOnlyList<SettlementSite> sites,
        double x, double z)
    {
        // With no site holding the point, or an empty list, nothing is picked and null is
        // returned.
        SettlementSite? nearest = null;
        double best = double.PositiveInfinity;
        foreach (SettlementSite site in sites)
        {
            double dx = x - site.X, dz = z - site.Z;
            double distance = Math.Sqrt(dx * dx + dz * dz);
            // On an equal distance the site listed first is kept, since only a strictly smaller
            // distance replaces it; a point exactly on a keep-out edge counts as inside.
            if (distance <= KeepOutOf(site) && distance < best)
            {
                nearest = site;
                best = distance;
            }
        }
        return nearest;
    }

    /// The village borders and the stations.
    public static void Villages(
        TerrainGenerator generator,
        IReadOnlyList<SettlementSite> sites,
        HomesteadRules rules,
        List<IWildKeepOut> into)
    {
        foreach (SettlementSite site in sites)
        {
            // Each site gives two keep-outs, its border and its station disc, both named after the
            // site so either one reports the village.
            into.Add(new WildKeepOut(
                VillageBorder(site, rules.VillageBorder),
                rules.VillageMarginVoxels,
                OffenderKind.Village, Cap(site.Name)));
            NumVector3 midwaystone = TravelKeeper.StationAt(generator, site);
            into.Add(new WildKeepOut(
                KeepOutShape.Disc(midwaystone.X, midwaystone.Z, StationRadius),
                rules.VillageMarginVoxels,
                OffenderKind.Village, Cap(site.Name)));
        }
    }

    /// The keep-outs of the world's features, each marked by what it is, or by the
    /// village it stands in.
    public static void Features(
        IReadOnlyList<WorldFeature> found,
        IReadOnlyList<SettlementSite> sites,
        HomesteadRules rules,
        List<IWildKeepOut> into)
    {
        // Compared by reference, so features sharing one centreline, path or keep-out object add
        // it only once, while equal but separate objects each add their own.
        var sharedPapers = new HashSet<object>(ReferenceEqualityComparer.Instance);
        // Bores are deduplicated by key with ordinal comparison, so keys differing only in case
        // count as different bores.
        var seenTunnels = new HashSet<string>(StringComparer.Ordinal);

        // A named place's own footprint: features standing wholly inside one are
        // covered by it already.
        var places = found.Where(f => f.Homestead == null).OfType<PoiFeature>()
            .Select(p => p.Bounds).ToList();
        // Inclusive on all four edges: a footprint equal to a place's bounds counts as inside it.
        bool InsideAPlace(RectI o) =>
            places.Exists(p => p.MinX <= o.MinX && p.MinZ <= o.MinZ
                            && p.MaxX >= o.MaxX && p.MaxZ >= o.MaxZ);

        foreach (WorldFeature feature in found)
        {
            // This check comes before the others, so a homestead's feature is never added, even
            // one that is itself a keep-out.
            if (feature.Homestead is not null)
            {
                // A homestead's own features are not wild keep-outs.
                continue;
            }
            // Features that are keep-outs themselves are added once each.
            if (feature is IWildKeepOut stall)
            {
                if (sharedPapers.Add(stall))
                {
                    into.Add(stall);
                }

                continue;
            }

            switch (feature)
            {
                case RoadFeature road:
                    // Every road sharing this centreline gets one stroke, built from the first
                    // road's half-width rule.
                    if (sharedPapers.Add(road.Centreline))
                    {
                        into.Add(new WildKeepOut(
                            KeepOutShape.Stroke(road.Centreline, rules.RoadHalfWidth),
                            rules.RoadMarginVoxels,
                            OffenderKind.Road, "A ROAD"));
                    }

                    break;
                case BridgeFeature bridge:
                    if (sharedPapers.Add(bridge.Path))
                    {
                        into.Add(new WildKeepOut(
                            KeepOutShape.Stroke(bridge.Path, bridge.HalfWidth),
                            rules.BridgeMarginVoxels,
                            OffenderKind.Bridge, "A BRIDGE"));
                    }

                    break;
                case TunnelFeature tunnel:
                    // One mark per tunnel bore, along its points.
                    if (!seenTunnels.Add(tunnel.Bore.Key))
                    {
                        // This continue goes on to the next feature, as the break would.
                        continue;
                    }

                    into.Add(new WildKeepOut(
                        KeepOutShape.Stroke(tunnel.Bore.Points, MouthPadding),
                        rules.TunnelMarginVoxels,
                        OffenderKind.Tunnel, "A TUNNEL"));
                    break;
                case PoiFeature poi:
                    into.Add(new WildKeepOut(
                        KeepOutShape.Rect(poi.Bounds),
                        rules.PoiMarginVoxels,
                        OffenderKind.Poi, Cap(poi.Name)));
                    break;
                case DungeonFeature dungeon:
                    // Copies are skipped; the original's keep-out is a square around
                    // its site cell.
                    if (dungeon.IsCopy)
                    {
                        break;
                    }

                    // The square spans 19 cells a side: a site at (100, 50) gives (91, 41) to
                    // (109, 59).
                    int shaft = 9;
                    into.Add(new WildKeepOut(
                        KeepOutShape.Rect(new RectI(
                            dungeon.SiteX - shaft, dungeon.SiteZ - shaft,
                            dungeon.SiteX + shaft, dungeon.SiteZ + shaft)),
                        rules.PoiMarginVoxels,
                        OffenderKind.Dungeon, Cap(dungeon.Name)));
                    break;
                case PoiRoadFeature or PierFeature:
                    // A dock or path wholly inside a named place is left to that place's
                    // footprint.
                    if (InsideAPlace(feature.Bounds))
                    {
                        break;
                    }

                    into.Add(new WildKeepOut(
                        KeepOutShape.Rect(feature.Bounds),
                        rules.PoiMarginVoxels,
                        OffenderKind.Poi,
                        feature is PierFeature ? "A DOCK" : "A PATH"));
                    break;
                case StructureFeature or VillageWallFeature or FarmPlotFeature:
                    // Buildings, walls and farms inside a village are marked as the village's; out
                    // in the wild they are dropped when inside a named place, otherwise marked as
                    // places of interest.
                    Work(
                        feature, sites, rules, into,
                        OffenderKind.Poi, rules.PoiMarginVoxels,
                        Describe(feature), InsideAPlace(feature.Bounds));
                    break;
                case VillagePropFeature or HomeSignFeature or TownBoardFeature:
                    // Props, signs and boards never test for a named place: in the wild they are
                    // always marked as unknown.
                    Work(
                        feature, sites, rules, into,
                        OffenderKind.Unknown, rules.UnknownMarginVoxels,
                        Describe(feature));
                    break;
                case VillageGroundFeature or PlazaFeature or VillageRoadFeature
                    or PathFeature or VillageTreeFeature:
                    // Inside a village these are the village's own and are covered by
                    // its border; only those out in the wild are marked.
                    if (VillageOf(sites,
                            Centre(feature).X, Centre(feature).Z) is null)
                    {
                        into.Add(new WildKeepOut(
                            KeepOutShape.Rect(feature.Bounds),
                            rules.UnknownMarginVoxels,
                            OffenderKind.Unknown, Describe(feature)));
                    }

                    break;
                default:
                    // Any other feature is marked by its footprint as unknown.
                    into.Add(new WildKeepOut(
                        KeepOutShape.Rect(feature.Bounds),
                        rules.UnknownMarginVoxels,
                        OffenderKind.Unknown, Describe(feature)));
                    break;
            }
        }
    }

    private static void Work(
        WorldFeature feature,
        IReadOnlyList<SettlementSite> sites,
        HomesteadRules rules,
        List<IWildKeepOut> into,
        OffenderKind outside,
        int outsideMargin,
        string describe,
        bool insideAPlace = false)
    {
        (double cx, double cz) = Centre(feature);
        // A village match wins over a named place, and it uses the village margin whatever margin
        // was passed in.
        if (VillageOf(sites, cx, cz) is SettlementSite site)
        {
            into.Add(new WildKeepOut(
                KeepOutShape.Rect(feature.Bounds),
                rules.VillageMarginVoxels,
                OffenderKind.Village, Cap(site.Name)));
        }
        else if (!insideAPlace)
        {
            // Inside a named place the place's own footprint already covers it.
            into.Add(new WildKeepOut(
                KeepOutShape.Rect(feature.Bounds),
                outsideMargin,
                outside, describe));
        }
    }

    private static (double X, double Z) Centre(WorldFeature feature)
    {
        RectI bounds = feature.Bounds;
        // Works in doubles, so an odd span keeps its half: bounds 0 to 5 give a centre of 2.5.
        return ((bounds.MinX + bounds.MaxX) * 0.5, (bounds.MinZ + bounds.MaxZ) * 0.5);
    }

    /// <summary>
    /// An unnamed feature of any other kind reads as "SOMETHING".
    /// </summary>
    private static string Describe(WorldFeature feature) => feature switch
    {
        StructureFeature => "A BUILDING",
        VillageWallFeature => "A WALL",
        FarmPlotFeature => "A FARM",
        VillagePropFeature => "A VILLAGE PROP",
        HomeSignFeature => "A SIGN",
        TownBoardFeature => "A NOTICE BOARD",
        _ => Cap(feature.Name.Length > 0 ? feature.Name : "SOMETHING"),
    };

    /// The story's country: each of the planner's clearing strokes, a disc where
    /// its ends meet and a stroke otherwise.
    public static void Story(FeaturePlanner planner, HomesteadRules rules, List<IWildKeepOut> into)
    {
        foreach (FeaturePlanner.ClearingStroke stroke in planner.ClearingStrokes)
        {
            // A stroke whose ends are equal has no length, so it is kept out as a disc of the same
            // radius about that point.
            KeepOutShape shape = stroke.A == stroke.B
                ? KeepOutShape.Disc(stroke.A.X, stroke.A.Y, stroke.Radius)
                : KeepOutShape.Stroke([stroke.A, stroke.B], stroke.Radius);
            into.Add(new WildKeepOut(shape, rules.StoryMarginVoxels, OffenderKind.Story, "THE STORY'S COUNTRY"));
        }
    }
}
