using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The one rule for the population of a village whose buildings change: every body standing
/// on a changing footprint - a creature, a villager, a parked machine, a grave, a thing lying on
/// the ground - is set down on clear ground outside the change by the captain's own search
/// (<see cref="VillageWorks.SetDownSpot"/>). With nowhere to go, a body that can be taken out
/// of the world is; any other is left where it stands.
/// </summary>
public static class VillageBodies
{
    /// <summary>
    /// One body in the way: what it is, where its feet are and how much room it needs, how to
    /// put it at a new spot, and how to take it out of the world (null for a body that never is).
    /// </summary>
    public sealed record Body(string Kind, Vector3 Feet, float Width, float Height,
        Action<Vector3> Place, Action? Remove);

    /// <summary>What a setting-down did: how many bodies stood inside the change, and of
    /// those how many were set down, taken out of the world or left.</summary>
    public readonly record struct Result(int Inside, int SetDown, int Removed, int Left)
    {
        /// <summary>Nobody stood in the way of the change.</summary>
        public bool Nobody => Inside == 0;
    }

    // A grave and a thing on the ground take this much room when they are set down.
    const float GraveSize = 1f;
    const float DropSize = 0.5f;

    /// <summary>Sets down every body that stands inside <paramref name="changing"/>.</summary>
    public static Result SetDownIn(IVoxelSource world, IReadOnlyList<RectI> changing, IEnumerable<Body> bodies)
    {
        int inside = 0, setDown = 0, removed = 0, left = 0;
        foreach (var body in bodies)
        {
            // Whatever stands clear of the change is not touched.
            if (!VillageWorks.InsideAny(body.Feet, changing)) continue;
            inside++;
            if (VillageWorks.SetDownSpot(world, body.Feet, body.Width, body.Height, changing) is { } spot)
            {
                body.Place(spot);
                setDown++;
            }
            else if (body.Remove is { } remove)
            {
                remove();
                removed++;
            }
            else
            {
                left++;
            }
        }
        return new Result(inside, setDown, removed, left);
    }

    /// <summary>
    /// The villagers as bodies: each is set down facing the way it faced; with nowhere to go it
    /// is taken out of <paramref name="villagers"/> and let go of, once.
    /// </summary>
    public static IEnumerable<Body> OfVillagers(List<Villager> villagers, Action<Villager> letGo)
    {
        // Taken as a list first, since a removal changes the list the bodies came from.
        var bodies = new List<Body>(villagers.Count);
        foreach (var villager in villagers)
        {
            var who = villager;
            bodies.Add(new Body("villager", who.Feet, Villager.Width, Villager.Height,
                spot => who.Place(spot, who.Facing),
                () =>
                {
                    if (villagers.Remove(who)) letGo(who);
                }));
        }
        return bodies;
    }

    /// <summary>The graves as bodies: one is set down with its turn, coin and goods as they
    /// were; with nowhere to go it stays - the captain's things are never taken out of the world.</summary>
    public static IEnumerable<Body> OfGraves(IEnumerable<Grave> graves)
    {
        var bodies = new List<Body>();
        foreach (var grave in graves)
        {
            var stone = grave;
            bodies.Add(new Body("grave", stone.Position, GraveSize, GraveSize,
                spot =>
                {
                    stone.X = spot.X;
                    stone.Y = spot.Y;
                    stone.Z = spot.Z;
                },
                null));
        }
        return bodies;
    }

    /// <summary>
    /// The things lying on the ground as bodies: each is set down riding as high over its new
    /// ground as it rode over its old; with nowhere to go it stays where it lies.
    /// </summary>
    public static IEnumerable<Body> OfDrops(IVoxelSource world, IEnumerable<DroppedItem> drops)
    {
        var bodies = new List<Body>();
        foreach (var drop in drops)
        {
            var item = drop;
            var at = item.Position;
            var top = StoryFooting.GroundTop(world, (int)MathF.Floor(at.X), (int)MathF.Floor(at.Z), at.Y);
            // With no ground found under it the thing is searched for from where it hangs.
            var rise = top is { } t ? MathF.Max(at.Y - t, 0f) : 0f;
            bodies.Add(new Body("drop", at with { Y = at.Y - rise }, DropSize, DropSize,
                spot => item.Position = spot with { Y = spot.Y + rise },
                null));
        }
        return bodies;
    }

    /// <summary>The log line for a setting-down at a village, or null when nobody was in the way.</summary>
    public static string? Say(Result result, int siteX, int siteZ)
    {
        if (result.Nobody) return null;
        return $"Village at {siteX},{siteZ}: {result.Inside} in the way of the change - "
            + $"{result.SetDown} set down outside it, {result.Removed} taken out of the world, "
            + $"{result.Left} left where they stood.";
    }
}
