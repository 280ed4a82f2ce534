using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>A home's negative space, measured from what is actually standing in the world.</summary>
public sealed class HomeShape
{
    /// <summary>How far the door may swing before it flips which side the home is on. The hysteresis
    /// keeps a player standing in the doorway from flickering between hitting the walls and not.</summary>
    public const float FlipMargin = 0.3f;

    /// <summary>
    /// The deed's home name. Matching it against a standing building uses ordinal comparison.
    /// </summary>
    public required string Home { get; init; }
    public required int X { get; init; }
    public required int Z { get; init; }
    public required RectI Footprint { get; init; }
    public required int GroundY { get; init; }
    public required int Top { get; init; }

    /// <summary>The door's block and outward normal, when the home has one.</summary>
    public (int X, int Z, int NormalX, int NormalZ)? Front { get; init; }

    /// <summary>The cells of each door, in world coordinates.</summary>
    public required HomeDoorShape[] Doors { get; init; }

    /// <summary>The shape of the building standing at the deed's origin, or null if none is there.</summary>
    public static HomeShape? Of(FeaturePlanner features, SavedHome deed)
    {
        var gathered = new List<WorldFeature>();
        // The search covers two cells before the deed origin up to 48 past it. If the area cannot
        // be collected, the result is no shape rather than a guess.
        if (!features.TryCollect(new RectI(deed.X - 2, deed.Z - 2, deed.X + 48, deed.Z + 48), gathered))
        {
            return null;
        }

        foreach (var feature in gathered)
        {
            // A building counts only when both its origin and its name (ordinal) match the deed. A
            // different home on the same spot is ignored.
            if (feature is StructureFeature { OriginX: int x, OriginZ: int z } building
                && x == deed.X && z == deed.Z
                && string.Equals(building.Name, deed.Home, StringComparison.Ordinal))
            {
                return Of(building);
            }
        }

        return null;
    }

    /// <summary>What a building will be once it lands, from its real prefab rather than the patch drawn on
    /// the map. Null for the onsite shell, which has no door to open.</summary>
    public static HomeShape? Of(StructureFeature building)
    {
        if (building.Prefab is not AuthoredPrefab authored)
        {
            return null; // The shell has no door or front to open until it is real.
        }

        // There is one door shape per authored door, and each shape's Index is its position in the
        // definition's door list.
        var doors = new HomeDoorShape[authored.Definition.Doors.Count];
        for (var index = 0; index < doors.Length; index++)
        {
            doors[index] = new HomeDoorShape
            {
                Index = index,
                Cells = StructureDoorRegions.WorldCells(building, authored.Definition.Doors[index]).ToArray(),
            };
        }

        var door = building.DoorWorld();
        // Turns the door into the named tuple Front expects. With no door, Front stays null and
        // the side test is skipped.
        var door2 = door is { } d ? (d.Item1, d.Item2, d.Item3, d.Item4) : ((int, int, int, int)?)null;

        return new HomeShape
        {
            Home = building.Name,
            X = building.OriginX,
            Z = building.OriginZ,
            Footprint = building.Footprint,
            GroundY = building.GroundY,
            Top = building.GroundY + 1 + authored.Definition.SizeY,
            Front = door2,
            Doors = doors,
        };
    }

    /// <summary>
    /// Whether the feet at <paramref name="feet"/> are inside: within the footprint and height of the home,
    /// on the inner side of the door, and under a solid block above the head.
    ///
    /// <para><paramref name="wasInside"/> is the caller's current answer, fed back so the door plane sits a
    /// little toward it: reading the boundary back and forth would make a player in the doorway flicker.</para>
    ///
    /// <para>With no <paramref name="read"/> the roof is not checked. Clip blocks do not count as a roof.</para>
    /// </summary>
    public bool Inside(Vector3 feet, bool wasInside, Func<int, int, int, BlockType>? read)
    {
        // NaN or infinite positions would make the floor casts below meaningless, so they are
        // never inside.
        if (!float.IsFinite(feet.X) || !float.IsFinite(feet.Y) || !float.IsFinite(feet.Z))
        {
            return false;
        }

        // Floor rather than truncation, so -0.4 maps to cell -1 and not 0.
        int fx = (int)MathF.Floor(feet.X);
        int fz = (int)MathF.Floor(feet.Z);
        if (!Footprint.Contains(fx, fz))
        {
            return false;
        }
        // Feet may sit up to half a block under the ground level and still count, for example
        // while standing on a slab or sinking slightly.
        if (feet.Y < GroundY - 0.5f || feet.Y >= Top)
        {
            return false;
        }

        if (Front is { } door)
        {
            // Outward is the door's normal, and this reads with it flipped so it is positive inside.
            var depth = -(door.NormalX * (feet.X - (door.X + 0.5f))
                + door.NormalZ * (feet.Z - (door.Z + 0.5f)));
            // Entering needs depth of at least 0.3, and leaving needs it to drop below -0.3. That
            // gives a 0.6 band in which the answer holds. For example, with normal (1,0), door X 5
            // and feet X 4.2, depth is 1.3, which is inside.
            if (depth < (wasInside ? -FlipMargin : FlipMargin))
            {
                return false;
            }
        }

        if (read is null)
        {
            return true;
        }

        // Any solid block between the head and the top of the home counts as a roof.
        for (var y = (int)MathF.Floor(feet.Y + Player.Height); y < Top; y++)
        {
            var block = read(fx, y, fz);
            if (Blocks.IsSolid(block) && block != BlockType.Clip)
            {
                return true;
            }
        }

        // Open sky over the head means outside, even within the walls.
        return false;
    }
}
