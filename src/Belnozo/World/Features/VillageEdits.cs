/*
 * Works out what a village edit does to a settlement's base layout, and keeps each edited result
 * so it is not rebuilt on every query. WornBy looks up or builds one Worn per edit instance. Make
 * applies the edit, records where each resulting building came from, and passes the result to
 * VillageEnvelope.Hold, which drops additions that fall outside the ground rim. It then hashes the
 * edit's JSON into a nonzero key. StateOf, ProvenanceOf and KeyOf all take the same path: no edit
 * or no base layout short-circuits, and otherwise they read the cached Worn.
 */
using System.Text;

namespace Belnozo.World.Features;

public static class VillageEdits
{
    /// <summary>
    /// Holds one edit's result against one base layout and radius. Effective is null when the edit
    /// does not match the base. Origins gives, for each building in Effective, its index in Base,
    /// or -1 if the edit added it.
    /// </summary>
    private sealed class Worn
    {
        public readonly SettlementLayout Base;
        public readonly int Radius;
        public readonly SettlementLayout Effective;
        public readonly int[] Origins;
        public readonly ulong Key;

        public Worn(SettlementLayout baseLayout, int radius, SettlementLayout effective, int[] origins, ulong key)
        {
            Base = baseLayout;
            Radius = radius;
            Effective = effective;
            Origins = origins;
            Key = key;
        }
    }

    /// <summary>
    /// Keyed by edit instance, so an entry lives only as long as its edit object is reachable. Base
    /// and Radius are checked on each hit because the same edit can be asked about against a
    /// different base or radius.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VillageEdit, Worn> Cache = new();

    private static readonly Lock Gate = new();

    internal static SettlementLayout Effective(SettlementSite site, SettlementLayout baseLayout, VillageEdit edit)
        => WornBy(site, baseLayout, edit).Effective ?? baseLayout;

    /// <summary>
    /// Returns None when there is no edit or no base layout, Applied when the edit matched its
    /// base, and Suspended when it did not.
    /// </summary>
    public static VillageEditState StateOf(SettlementSite site)
    {
        var edit = site.Edit;
        var baseLayout = edit == null ? null : SettlementLayouts.BaseLayoutOf(site);
        if (baseLayout == null) return VillageEditState.None;
        return WornBy(site, baseLayout, edit).Effective != null ? VillageEditState.Applied : VillageEditState.Suspended;
    }

    /// <summary>
    /// Returns provenance only for the exact layout instance this cache produced; an equal but
    /// separate layout gets null.
    /// </summary>
    internal static (SettlementLayout baseLayout, int[] origins)? ProvenanceOf(SettlementSite site, SettlementLayout layout)
    {
        var edit = site.Edit;
        var baseLayout = edit == null ? null : SettlementLayouts.BaseLayoutOf(site);
        if (baseLayout == null) return null;
        var worn = WornBy(site, baseLayout, edit);
        return worn.Effective != null && ReferenceEquals(worn.Effective, layout) ? (worn.Base, worn.Origins) : null;
    }

    /// <summary>
    /// Returns 0 when there is no edit or base layout, and also for a non-matching edit (its Worn
    /// key is 0). Applied edits always get an odd key, so SquareOf's cache tells them apart.
    /// </summary>
    internal static ulong KeyOf(in SettlementSite site)
    {
        var edit = site.Edit;
        var baseLayout = edit == null ? null : SettlementLayouts.BaseLayoutOf(site);
        return baseLayout == null ? 0UL : WornBy(site, baseLayout, edit).Key;
    }

    private static Worn WornBy(SettlementSite site, SettlementLayout baseLayout, VillageEdit edit)
    {
        // The lock-free read is followed by a second check under Gate, so two threads racing on
        // the same stale entry build it only once.
        if (Cache.TryGetValue(edit, out var worn) && ReferenceEquals(worn.Base, baseLayout) && worn.Radius == site.Radius)
            return worn;
        using (Gate.EnterScope())
        {
            if (Cache.TryGetValue(edit, out worn) && ReferenceEquals(worn.Base, baseLayout) && worn.Radius == site.Radius)
                return worn;
            var made = Make(site, baseLayout, edit);
            Cache.AddOrUpdate(edit, made);
            return made;
        }
    }

    private static Worn Make(SettlementSite site, SettlementLayout baseLayout, VillageEdit edit)
    {
        if (!edit.Matches(baseLayout))
            return new Worn(baseLayout, site.Radius, null, [], 0UL);

        var laid = edit.Apply(baseLayout);
        // Each Removed entry claims at most one still-unclaimed base building. An Added entry that
        // matches a claimed one takes back its index, while others get -1. Example: base [A,B,C],
        // Removed [B], Added [B',D] with B' matching B gives remaining [0,2], goneIndex [1],
        // origins [0,2,1,-1].
        var remaining = Enumerable.Range(0, baseLayout.Buildings.Count).ToList();
        var goneIndex = new List<int>();
        foreach (var gone in edit.Removed ?? [])
        {
            if (gone == null) continue;
            var i = remaining.FindIndex(i => VillageEdit.SameBuilding(baseLayout.Buildings[i], gone));
            if (i < 0) continue;
            goneIndex.Add(remaining[i]);
            remaining.RemoveAt(i);
        }

        var origins = new List<int>(laid.Buildings.Count);
        origins.AddRange(remaining);
        foreach (var came in edit.Added ?? [])
        {
            if (came == null) continue;
            var g = goneIndex.FindIndex(i => VillageEdit.SameBuilding(baseLayout.Buildings[i], came));
            if (g >= 0)
            {
                origins.Add(goneIndex[g]);
                goneIndex.RemoveAt(g);
                continue;
            }
            origins.Add(-1);
        }

        // Hold may delete entries from laid.Buildings and origins in step, so it must run before
        // origins is copied into the Worn.
        VillageEnvelope.Hold(site, baseLayout, edit, laid, origins);
        // An xor-then-multiply hash over the edit's UTF-8 JSON. Or-ing in 1 keeps the key clear of
        // the 0 used for no edit or no match.
        var key = 14695981039346656037UL;
        foreach (var b in Encoding.UTF8.GetBytes(edit.ToJson()))
        {
            key ^= b;
            key *= 1099511628211UL;
        }
        return new Worn(baseLayout, site.Radius, laid, origins.ToArray(), key | 1UL);
    }
}

/// <summary>
/// Rules for whether edited buildings, streets and the balloon station stay inside the village
/// ground rim. The overloads that take a rim reuse a table the caller already fetched.
/// </summary>
public static class VillageEnvelope
{
    public const int BuildingMargin = 12;
    public const int RoadShoulder = 2;
    public const int StreetMargin = 4;

    public static RectI Of(SettlementSite site) => VillageGroundFeature.EnvelopeOf(site);

    public static bool Holds(RectI envelope, RectI footprint)
    {
        // Inclusive bounds, so a footprint grown by BuildingMargin may touch the envelope's edge.
        var inner = footprint.Expanded(BuildingMargin);
        return inner.MinX >= envelope.MinX && inner.MinZ >= envelope.MinZ
            && inner.MaxX <= envelope.MaxX && inner.MaxZ <= envelope.MaxZ;
    }

    public static bool AdmitsBuilding(SettlementSite site, RectI footprint)
        => VillageGroundFeature.InsideRim(site, footprint.Expanded(BuildingMargin));

    public static bool AdmitsStreet(SettlementSite site, int x, int z)
        => VillageGroundFeature.InsideRim(site, new RectI(x, z, x, z).Expanded(StreetMargin));

    public static bool AdmitsBalloon(SettlementSite site, int x, int z)
        => VillageGroundFeature.InsideRim(site, new RectI(x, z, x, z));

    public static float[] RimOf(SettlementSite site, SettlementLayout baseLayout)
        => VillageGroundFeature.BuildRim(site, baseLayout);

    public static bool AdmitsBuilding(SettlementSite site, float[] rim, RectI footprint)
        => VillageGroundFeature.InsideRim(site, rim, footprint.Expanded(BuildingMargin));

    public static bool AdmitsStreet(SettlementSite site, float[] rim, int x, int z)
        => VillageGroundFeature.InsideRim(site, rim, new RectI(x, z, x, z).Expanded(StreetMargin));

    public static bool AdmitsBalloon(SettlementSite site, float[] rim, int x, int z)
        => VillageGroundFeature.InsideRim(site, rim, new RectI(x, z, x, z));

    /// <summary>
    /// Drawn cells are kept only where the rim admits them, and base cells only where it does not.
    /// Outside the rim the base streets therefore stay, whatever was drawn. The set drops
    /// duplicates, and the output is sorted by Z and then X.
    /// </summary>
    public static List<SettlementLayoutCell> HoldStreets(
        SettlementSite site, float[] rim, IEnumerable<SettlementLayoutCell> drawn, IEnumerable<SettlementLayoutCell> baseStreets)
    {
        var streets = new HashSet<(int, int)>();
        foreach (var cell in drawn ?? [])
            if (cell != null && AdmitsStreet(site, rim, site.X + cell.X, site.Z + cell.Z))
                streets.Add((cell.Z, cell.X));
        foreach (var cell in baseStreets ?? [])
            if (cell != null && !AdmitsStreet(site, rim, site.X + cell.X, site.Z + cell.Z))
                streets.Add((cell.Z, cell.X));
        return streets
            .OrderBy(c => c.Item1).ThenBy(c => c.Item2)
            .Select(c => new SettlementLayoutCell { X = c.Item2, Z = c.Item1 })
            .ToList();
    }

    internal static void Hold(
        SettlementSite site, SettlementLayout baseLayout, VillageEdit edit, SettlementLayout layout, List<int> origins)
    {
        // Walks backwards so that RemoveAt never shifts an index still to be visited. Only added
        // buildings (origin -1) are tested, and an unknown structure counts as outside.
        for (var i = layout.Buildings.Count - 1; i >= 0; i--)
        {
            if (origins[i] >= 0) continue;
            var b = layout.Buildings[i];
            var definition = StructureLibrary.Find(b.Structure);
            if (definition != null && AdmitsBuilding(site, FootprintOf(site, b, definition))) continue;
            layout.Buildings.RemoveAt(i);
            origins.RemoveAt(i);
        }

        if (edit.Roads != null)
            layout.Roads = HoldStreets(site, VillageGroundFeature.RimTableOf(site), layout.Roads, baseLayout.Roads);

        var bal = edit.Balloon;
        // A balloon point outside the rim falls back to a copy of the base station, or to none if
        // the base has none.
        if (bal != null && !AdmitsBalloon(site, site.X + bal.X, site.Z + bal.Z))
            layout.BalloonStation = baseLayout.BalloonStation == null
                ? null
                : new SettlementLayoutCell { X = baseLayout.BalloonStation.X, Z = baseLayout.BalloonStation.Z };
    }

    internal static RectI FootprintOf(SettlementSite site, SettlementLayoutBuilding b, StructureDefinition definition)
    {
        var (minX, minZ, sizeX, sizeZ) = StructureFeature.Anchor(
            site.X + b.X, site.Z + b.Z, definition.SizeX, definition.SizeZ, b.Rotation);
        return RectI.FromSize(minX, minZ, sizeX, sizeZ);
    }
}
