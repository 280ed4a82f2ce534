using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// Built villages for the desk's checks: a stored layout, and a small one
/// built by hand with a plane wide enough to place new buildings on.
/// </summary>
internal static class MayorDeskFixture
{
    public const string LayoutId = "large--all-buildings";

    public static SettlementLayout Layout() => SettlementLayouts.ById(LayoutId);

    /// <summary>
    /// A small town built by hand on a road plane: a town hall, a church and
    /// a blacksmith, a few homes, a stall, lamps, trees, props, a plot, a
    /// cliff rim, a wall with a gate, and gates at both ends of the main road.
    /// </summary>
    public static SettlementLayout SmallVillage(bool balloon = true)
    {
        var layout = new SettlementLayout { Id = "desk-fixture-village", Name = "Desk Fixture", Kind = "village" };
        void Build(string structure, int x, int z, int turn = 0)
            => layout.Buildings.Add(new SettlementLayoutBuilding { Structure = structure, X = x, Z = z, Rotation = turn });
        Build("town_hall", 0, -60, 3);
        Build("church", -85, -50);
        Build("blacksmith", 80, -50, 1);
        Build("cottage_small", -70, 50, 1);
        Build("cottage_wide", -25, 75);
        Build("house_gable", 30, 70, 3);
        Build("merchant_stall_weapons", 85, 35);
        Build("lamp_post", 10, 25);
        Build("lamp_post", -10, 25);
        // The main road runs two cells wide from gate to gate along z 0 to 1.
        for (int x = -115; x <= 115; x++)
            for (int z = 0; z <= 1; z++)
                layout.Roads.Add(new SettlementLayoutCell { X = x, Z = z });
        // Side roads run two cells wide north to the hall and south to z 60, leaving the crossing
        // to the main road.
        for (int z = -40; z < 0; z++)
            for (int x = 0; x <= 1; x++)
                layout.Roads.Add(new SettlementLayoutCell { X = x, Z = z });
        for (int z = 2; z <= 60; z++)
            for (int x = 0; x <= 1; x++)
                layout.Roads.Add(new SettlementLayoutCell { X = x, Z = z });
        layout.Gates.Add(new SettlementLayoutCell { X = -115, Z = 0 });
        layout.Gates.Add(new SettlementLayoutCell { X = 115, Z = 0 });
        layout.Trees.Add(new SettlementLayoutCell { X = 50, Z = -10 });
        layout.Trees.Add(new SettlementLayoutCell { X = -45, Z = 20 });
        layout.Trees.Add(new SettlementLayoutCell { X = 60, Z = 90 });
        layout.Props.Add(new SettlementLayoutProp { AssetId = "bench", X = 20, Z = -4, Rotation = 1 });
        layout.Props.Add(new SettlementLayoutProp { AssetId = "barrel", X = 90, Z = 20 });
        // One plot, kept clear of every road and cliff line.
        for (int z = 100; z <= 101; z++)
            for (int x = 40; x <= 42; x++)
                layout.Plots.Add(new SettlementLayoutCell { X = x, Z = z });
        // A rim of cliffs around the plane.
        for (int p = -130; p <= 130; p += 5)
        {
            layout.Cliffs.Add(new SettlementLayoutCell { X = p, Z = -130 });
            layout.Cliffs.Add(new SettlementLayoutCell { X = p, Z = 130 });
            layout.Cliffs.Add(new SettlementLayoutCell { X = -130, Z = p });
            layout.Cliffs.Add(new SettlementLayoutCell { X = 130, Z = p });
        }
        // A wall with a gate in its middle.
        for (int x = -20; x <= 20; x++)
            layout.Walls.Add(new SettlementLayoutCell { X = x, Z = 120 });
        layout.WallGates.Add(new SettlementLayoutCell { X = 0, Z = 120 });
        if (balloon) layout.BalloonStation = new SettlementLayoutCell { X = -100, Z = 70 };
        return layout;
    }

    public static int IndexOf(SettlementLayout layout, Func<SettlementLayoutBuilding, bool> match)
    {
        for (int i = 0; i < layout.Buildings.Count; i++)
            if (match(layout.Buildings[i])) return i;
        return -1;
    }

    public static int HallIndex(SettlementLayout layout)
        => IndexOf(layout, b => b.Structure == "town_hall");

    public static int IndexOfStructure(SettlementLayout layout, string structure)
        => IndexOf(layout, b => b.Structure == structure);

    /// <summary>
    /// A place on the plane a new structure can be put with no structure or
    /// road too near — found by spreading rings outward from the middle.
    /// </summary>
    public static (int X, int Z) FreeSpot(SettlementLayout layout, string structure,
        Func<int, int, bool> visible = null, int margin = 14)
    {
        var def = StructureLibrary.Find(structure)
            ?? throw new InvalidOperationException($"no structure {structure}");
        // Half the larger footprint side plus the margin; e.g. a 10 by 14 footprint with margin 14
        // gives 21.
        int half = Math.Max(def.SizeX, def.SizeZ) / 2 + margin;
        var roads = layout.Roads.Select(r => (r.X, r.Z)).ToHashSet();
        // Rings from radius 30 to 120 in steps of 6, each tried at 72 angles five degrees apart,
        // so the spot found is always the nearest clear one in that order.
        for (int ring = 30; ring <= 120; ring += 6)
            for (int n = 0; n < 72; n++)
            {
                double angle = n / 72d * Math.PI * 2;
                int x = (int)Math.Round(Math.Cos(angle) * ring);
                int z = (int)Math.Round(Math.Sin(angle) * ring);
                if (Math.Abs(x) > 130 || Math.Abs(z) > 130) continue;
                if (visible != null && !visible(x, z)) continue;
                if (Clear(layout, roads, x, z, half)) return (x, z);
            }
        throw new InvalidOperationException("no free spot on the fixture's plane");
    }

    private static bool Clear(SettlementLayout layout, HashSet<(int, int)> roads, int x, int z, int half)
    {
        foreach (var b in layout.Buildings)
        {
            var other = StructureLibrary.Find(b.Structure);
            // A structure missing from the library is treated as reaching 6 cells from its centre.
            int limit = half + (other == null ? 6 : Math.Max(other.SizeX, other.SizeZ) / 2);
            if (Math.Abs(b.X - x) < limit && Math.Abs(b.Z - z) < limit) return false;
        }
        // Roads are sampled every third cell across the square, so a road narrower than three
        // cells can slip between samples.
        for (int dz = -half; dz <= half; dz += 3)
            for (int dx = -half; dx <= half; dx += 3)
                if (roads.Contains((x + dx, z + dz))) return false;
        // Spots whose square crosses either axis need a distance above 60 from the centre, since
        // 3600 is 60 squared.
        if (Math.Abs(x) <= half || Math.Abs(z) <= half) return x * x + z * z > 3600;
        return true;
    }
}
