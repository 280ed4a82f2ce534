using System;
using Belnozo.World.Features;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>A minimal village layout: a street ending at a gate (or only the gate), two cottages,
    /// a barrel, a tree, a plot and a balloon station.</summary>
    private static SettlementLayout TableLayout(string id, bool street = true, int chance = 10)
    {
        SettlementLayout l = new SettlementLayout { Id = id, Name = id, Kind = "village", Chance = chance };
        if (street)
        {
            // The road runs 121 cells along Z = 0 and ends on the gate cell.
            for (int x = 20; x <= 140; x++) l.Roads.Add(new SettlementLayoutCell { X = x, Z = 0 });
            l.Gates.Add(new SettlementLayoutCell { X = 140, Z = 0 });
        }
        else
            l.Gates.Add(new SettlementLayoutCell { X = 140, Z = 0 });
        l.Buildings.Add(new SettlementLayoutBuilding { Structure = "cottage_small", X = 60, Z = -35, Rotation = 0 });
        l.Buildings.Add(new SettlementLayoutBuilding { Structure = "cottage_small", X = 95, Z = 35, Rotation = 2 });
        l.Props.Add(new SettlementLayoutProp { AssetId = "barrel", X = 40, Z = 8, Rotation = 0 });
        l.Trees.Add(new SettlementLayoutCell { X = 110, Z = -20 });
        l.Plots.Add(new SettlementLayoutCell { X = 120, Z = 40 });
        // The balloon station sits at negative X, outside the street's span.
        l.BalloonStation = new SettlementLayoutCell { X = -60, Z = 40 };
        return l;
    }

    /// <summary>
    /// Throws for an unknown structure name rather than return an empty footprint.
    /// </summary>
    private static RectI TableFoot(SettlementLayoutBuilding b)
    {
        (int sx, int sz)? size = TableSizeOf(b.Structure)
            ?? throw new InvalidOperationException("no structure " + b.Structure);
        (int x0, int z0, int w, int h) = StructureFeature.Anchor(b.X, b.Z, size.Value.sx, size.Value.sz, b.Rotation);
        return RectI.FromSize(x0, z0, w, h);
    }

    /// <summary>The gap between two footprints, taken as the larger of the gaps along X and along Z;
    /// zero when they overlap.</summary>
    private static int TableGap(RectI a, RectI b)
        => Math.Max(0, Math.Max(Math.Max(a.MinX - b.MaxX, b.MinX - a.MaxX), Math.Max(a.MinZ - b.MaxZ, b.MinZ - a.MaxZ)));

    /// <summary>
    /// Checks that before appears in order within after, with extra bytes allowed anywhere, so the
    /// change only inserted. An empty before always passes.
    /// </summary>
    private static bool TableIsSubsequence(byte[] before, byte[] after)
    {
        int j = 0;
        // Greedy matching is enough: taking the earliest match never stops a later byte from
        // matching.
        foreach (byte t in after)
            if (j < before.Length && t == before[j]) j++;
        return j == before.Length;
    }

    /// <summary>The lengths of the prefix and of the suffix both runs have in common; the suffix
    /// does not reach into the prefix.</summary>
    private static (int prefix, int suffix) TableCommonEnds(byte[] before, byte[] after)
    {
        int prefix = 0;
        while (prefix < before.Length && prefix < after.Length && before[prefix] == after[prefix]) prefix++;
        int suffix = 0;
        // Both limits subtract the prefix so a byte counted in the prefix is never counted again;
        // for before {1,2} and after {1,2,2}, prefix is 2 and suffix 0.
        while (suffix < before.Length - prefix && suffix < after.Length - prefix
               && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix]) suffix++;
        return (prefix, suffix);
    }
}
