using System.Numerics;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// Where a carried thing sets down. Pure rules, no state: everything that
/// decides it takes the world and the feet as arguments.
///
/// It reads: a spot a reach out along the thing's own heading if there is a
/// floor there and room above it; then half that; then where you stand; and
/// failing all of those, just above your feet.
/// </summary>
static class Underfoot
{
    /// <summary>How far down you look for a floor that is not there, voxels.</summary>
    const int MostItMayDrop = 3;

    /// <summary>The compass heading a thing's name always lands on, radians.</summary>
    /// <remarks>
    /// A hash of the name folded into whole degrees, so the same thing always
    /// goes down on the same side.
    /// </remarks>
    internal static float AngleFor(string id)
    {
        // FNV-1a over the UTF-16 chars; the unsigned multiply wraps on overflow by design, and a
        // null name hashes as the empty one.
        uint hash = 2166136261u;
        string text = id ?? "";
        for (int i = 0; i < text.Length; i++)
        {
            hash ^= text[i];
            hash *= 16777619u;
        }
        // Folding to whole degrees gives 360 possible headings; a hash ending in 90 gives a
        // quarter turn, about 1.571 radians.
        return (hash % 360) * MathF.PI / 180f;
    }

    /// <summary>The place a thing of that name is put back.</summary>
    /// <param name="read">The world: every block in it, air or otherwise.</param>
    /// <param name="feet">Where the thing would be rested.</param>
    /// <param name="itemId">What the thing is, which picks its heading.</param>
    /// <param name="reach">How far out the first spot is looked for.</param>
    internal static Vector3 SpotFor(MoveTerrain.ReadBlock read, Vector3 feet, string itemId, float reach)
    {
        float angle = AngleFor(itemId);
        Vector3 ahead = new(MathF.Cos(angle), 0f, MathF.Sin(angle));

        // The first ring is reach out, the second half of that, the third
        // where the thing was dropped.
        float[] rings = [reach, reach * 0.5f, 0f];
        // The order matters: the first ring with a floor wins, so the far spot is always preferred
        // to the near one and to the feet.
        foreach (float ring in rings)
        {
            Vector3 at = feet + ahead * ring;
            if (Standing(read, at, feet) is Vector3 spot) return spot;
        }

        // Nothing to stand it on: hand it out where it was dropped, a little raised.
        return feet + new Vector3(0, 0.4f, 0);
    }

    /// <summary>
    /// The floor under a spot, and the rule that says a spot is there: something
    /// to stand on, and standing room above it.
    /// </summary>
    internal static Vector3? FloorAt(MoveTerrain.ReadBlock read, Vector3 at, float from, int mostDrop)
    {
        int cellX = (int)MathF.Floor(at.X), cellZ = (int)MathF.Floor(at.Z);
        // No surface within the allowed drop below the starting height means no floor here at all.
        if (MoveTerrain.SurfaceUnder(read, cellX, (int)MathF.Floor(from), cellZ, mostDrop) is not int cellY) return null;
        // Needs two clear cells above the floor, unlike Standing, which asks for only one.
        if (Blocks.IsSolid(read(cellX, cellY + 1, cellZ)) || Blocks.IsSolid(read(cellX, cellY + 2, cellZ))) return null;
        // Cell centre on the top face of the floor block, with no lift.
        return new Vector3(cellX + 0.5f, cellY + 1, cellZ + 0.5f);
    }

    /// <summary>One compass spot: a floor not too far down, and air just above it.</summary>
    static Vector3? Standing(MoveTerrain.ReadBlock read, Vector3 at, Vector3 feet)
    {
        int cellX = (int)MathF.Floor(at.X), cellZ = (int)MathF.Floor(at.Z);

        // A floor further down than this is not one to rest a thing on.
        if (MoveTerrain.SurfaceUnder(read, cellX, (int)MathF.Floor(feet.Y), cellZ, MostItMayDrop) is not int cellY) return null;
        // One clear cell is enough for a resting thing.
        if (Blocks.IsSolid(read(cellX, cellY + 1, cellZ))) return null;

        // Rested a little above the floor.
        return new Vector3(cellX + 0.5f, cellY + 1 + 0.4f, cellZ + 0.5f);
    }
}
