// Napping in a bed.
namespace Belnozo.Core;

using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

public static class Beds
{
    /// <summary>Whether a nap moves the body onto the bed: only when not online.</summary>
    public static bool NapMovesTheBody(bool online) => !online;

    /// <summary>Every bed reads one asset-bar entry. Keyed on the catalogue category rather
    /// than on a single class, so every bed counts. Cradles and the bedding heap are left
    /// out.</summary>
    public static bool IsNapping(AssetBlueprint print) =>
        AssetCatalogue.CategoryOf(print) == "BEDS"
        && !print.Id.Contains("cradle", StringComparison.OrdinalIgnoreCase)
        && !print.Id.Contains("bedding", StringComparison.OrdinalIgnoreCase);

    /// <summary>The nearest bed in reach, or null. The def rides back with the cell and yaw,
    /// resolved through the same lookup the placement used.</summary>
    public static (Vector3 Cell, int Yaw, string Def)? Nearest(
        IEnumerable<(string Def, Vector3 Cell, bool Asset, int Yaw)> props,
        Vector3 feet, Func<string, AssetBlueprint?> resolve, float reachMetres)
    {
        float reach = WorldScale.ToVoxels(reachMetres);
        (Vector3, int, string)? best = null;
        float bestSq = float.MaxValue;
        foreach (var (def, cell, asset, yaw) in props)
        {
            // Skipped before resolving, whatever category its blueprint reports.
            if (def == "gravestone_large") continue;
            float dx = cell.X - feet.X, dz = cell.Z - feet.Z;
            float sq = dx * dx + dz * dz;
            // Distance is horizontal only; ties keep the earlier prop because equal squares are
            // skipped.
            if (sq > reach * reach || sq >= bestSq) continue;
            // Height is judged separately: a bed 1.2 metres or more above or below the feet is out
            // of reach even when close across the floor.
            if (MathF.Abs(cell.Y - feet.Y) >= WorldScale.ToVoxels(1.2f)) continue;
            // Resolving is left until the cheap distance checks pass, so it runs only for
            // candidates that would beat the current best.
            var print = resolve(def);
            if (print is null || !IsNapping(print)) continue;
            best = (cell, yaw, def);
            bestSq = sq;
        }
        return best;
    }
}
