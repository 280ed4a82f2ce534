using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Belnozo.Items;

namespace Belnozo.Rendering;

/// <summary>The picture-space frame an item is drawn or thrown in.</summary>
public readonly partial record struct ItemFrame(
    Vector3 LocalPivot,
    float Scale,
    float WorldHeight,
    Vector3 FilledLow,
    Vector3 FilledHigh,
    Vector3? HeadLow = null,
    Vector3? HeadHigh = null,
    (float Width, float Height)[] Hull = null,
    Vector3[] Solid = null)
{
    /// <summary>The share the bomb gives the head piece: the two suspend-lugs over the arms.</summary>
    public const float HeadShare = 0.25f;

    /// <summary>
    /// Maps the model into the shot: pivot to the origin, then scaled by the frame's scale times the extra scale.
    /// </summary>
    public Matrix4x4 CentreAndScale(float extraScale = 1f) =>
        Matrix4x4.CreateTranslation(-LocalPivot) * Matrix4x4.CreateScale(Scale * extraScale);

    /// <summary>The midpoint of the filled bounds.</summary>
    public Vector3 FilledCentre => (FilledLow + FilledHigh) * 0.5f;

    /// <summary>Whether the item has a head (an axe's or a hammer's) with bounds of its own.</summary>
    public bool HasHead => HeadLow.HasValue && HeadHigh.HasValue;

    public (float Width, float Height)[] HeadCorners(float roll)
    {
        // An item with no head bounds has no head corners and gets an empty array.
        if (HeadLow is not Vector3 low || HeadHigh is not Vector3 high) return [];
        float c = MathF.Cos(roll), s = MathF.Sin(roll);
        (float, float)[] corners = new (float, float)[8];
        int k = 0;
        foreach (float y in new[] { low.Y, high.Y })
            foreach (float x in new[] { low.X, high.X })
                foreach (float z in new[] { low.Z, high.Z })
                    corners[k++] = (y - LocalPivot.Y, (x - LocalPivot.X) * c + (z - LocalPivot.Z) * s);
        return corners;
    }

    /// <summary>The outline of the solid corners turned by the roll, as (width, height) hull points.</summary>
    public (float Width, float Height)[] EdgeCorners(float roll)
    {
        Vector3[] corners = Solid;
        if (corners is null || corners.Length == 0) return [];
        float c = MathF.Cos(roll), s = MathF.Sin(roll);
        (float, float)[] all = new (float, float)[corners.Length];
        for (int i = 0; i < corners.Length; i++)
            all[i] = (corners[i].Y, corners[i].X * c + corners[i].Z * s);
        return [
            .. Silhouette.HullOf(all).Select(i => all[i]),
        ];
    }
}

/// <summary>The hull the outline is traced from, kept beside its one use so a change of hull stays one file.</summary>
internal static class Silhouette
{
    public static List<int> HullOf(IReadOnlyList<(float Width, float Height)> points)
    {
        List<int> ordered = [
            .. Enumerable.Range(0, points.Count)
            .OrderBy(i => points[i].Width).ThenBy(i => points[i].Height),
        ];
        List<int> pruned = [];
        foreach (int i in ordered)
        {
            // Sorting puts equal points next to each other, so checking only the last kept point
            // is enough to drop every duplicate.
            if (pruned.Count != 0)
            {
                var (Width, Height) = points[pruned[^1]];
                var (width, height) = points[i];
                if (Width == width && Height == height) continue;
            }
            pruned.Add(i);
        }
        // With fewer than three distinct points there is no area to trace, so one or two points
        // come back as they are.
        if (pruned.Count < 3) return pruned;
        List<int> hull = [];
        foreach (int i in pruned)
        {
            while (hull.Count >= 2 && Cross(points[hull[^2]], points[hull[^1]], points[i]) <= 0f) hull.RemoveAt(hull.Count - 1);
            hull.Add(i);
        }
        // The lower hull is already on the list, so the upper pass may pop down to this floor and
        // no further, which keeps the lower hull's last point.
        int floor = hull.Count + 1;
        for (int p = pruned.Count - 2; p >= 0; p--)
        {
            int i = pruned[p];
            while (hull.Count >= floor && Cross(points[hull[^2]], points[hull[^1]], points[i]) <= 0f) hull.RemoveAt(hull.Count - 1);
            hull.Add(i);
        }
        // The upper pass ends on the first sorted point, which the lower hull already starts with,
        // so the repeat is dropped.
        hull.RemoveAt(hull.Count - 1);
        return hull;
    }
    /// <summary>
    /// The result is positive when o, a, b turn left. For example o (0,0), a (1,0), b (0,1) gives
    /// 1.
    /// </summary>
    internal static float Cross((float Width, float Height) o, (float Width, float Height) a, (float Width, float Height) b) =>
        (a.Width - o.Width) * (b.Height - o.Height) - (a.Height - o.Height) * (b.Width - o.Width);
}

static class ItemFrames
{
    // keyed on the forge blueprint object; an entry dies with the blueprint, and probing is by reference.
    static readonly ConditionalWeakTable<object, object> Forged = new();
    static readonly ConcurrentDictionary<Archetype, ItemFrame> Stock = new();
    public static ItemFrame Of(ItemDefinition item)
    {
        // what is drawn is what is thrown: a dual pairing reports the drawn item.
        item = DualPairs.Drawn(item);
        // a forged item's frame is its model's.
        if (item.Forge is { } blueprint)
        {
            // Cached entries are boxed ItemFrame values, so the cast gets back the struct that was
            // stored.
            if (Forged.TryGetValue(blueprint, out object cached)) return (ItemFrame)cached;
            ItemFrame frame = HeadlessModels.Forged(blueprint).Frame;
            Forged.AddOrUpdate(blueprint, frame);
            return frame;
        }
        // GetOrAdd may run the factory more than once when threads race, but only one frame is
        // kept for each archetype.
        return Stock.GetOrAdd(item.Archetype, a => HeadlessModels.Stock(a).Frame);
    }
}
