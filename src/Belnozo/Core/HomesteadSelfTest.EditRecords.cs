using System;
using System.Collections.Generic;
using Belnozo.Items;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The Homesteads model, proven without a window — the twin of
/// <see cref="PrefabSelfTest"/>. These checks feed Homesteads directly crafted
/// scenes and assert every verdict through the same placement engine code.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>A test holm with its desk at (100, 100). With no
    /// <c>squares</c> given, it claims the single square (0, 0).</summary>
    private static HomesteadRecord EditRec(params Lattice[] squares) => new()
    {
        Id = "hs_testedit0001", Owner = 0, Name = "TESTHOLM", FounderX = 4000, FounderZ = -2000,
        Squares = squares.Length == 0 ? [new Lattice(0, 0)] : [.. squares],
        Desk = new DeskSpot { X = 100, Z = 100, Rotation = 0 }, Revision = 1,
    };

    /// <summary>A placement context for <paramref name="record"/>. Every seam a
    /// caller leaves out gets a default: the shipped-world standable reading,
    /// no obstacles, no wild strokes, the prop's own parity as its blueprint,
    /// and the shipped plan catalogue.</summary>
    private static PlacementContext EditCtx(
        HomesteadRecord record, Func<int, int, bool>? standable = null,
        IReadOnlyList<Obstacle>? obstacles = null,
        IReadOnlyList<IWildKeepOut>? strokes = null,
        Func<string, AssetBlueprint?>? assetOf = null, HomesteadRules? rules = null,
        IPlanResolver? plans = null)
    {
        // Resolved once so AssetOf and Placeable read through the same lookup; a caller's custom
        // assetOf therefore also decides which ids count as placeable, and an id it maps to null
        // is refused.
        var read = assetOf ?? ParityOf;
        // Every omitted seam is filled here, so a test only passes the parts it is exercising and
        // the rest match the shipped defaults; empty obstacle and stroke lists mean nothing blocks
        // placement besides terrain and the rules.
        return new()
        {
            Record = record,
            Rules = rules ?? ClaimBook,
            // The shipped world's own reading: dry, walkable ground of the
            // fixture world.
            Standable = standable ?? HomesteadPlacement.StandableOn(EngineWorld()),
            AssetOf = read,
            Placeable = id => read(id) is not null,
            Plans = plans ?? ShippedPlans.Instance,
            Obstacles = obstacles ?? [],
            Strokes = strokes ?? [],
        };
    }

    /// <summary>A found drop (<c>Rotation</c> defaulting to the asset's home
    /// turn, <c>Suspended</c> off).</summary>
    private static PlacedProp Prop(string asset, int x, int z, int rotation = 0, bool suspended = false) =>
        new() { Asset = asset, X = x, Z = z, Rotation = (byte)rotation, Suspended = suspended };

    /// <summary>A plan holding exactly these props.</summary>
    private static HomesteadPlan PlanOf(params PlacedProp[] props) => new() { Props = [.. props] };
    /// <summary>The first problem in the same reports Place shows the player.</summary>
    private static string? Words(PlacementContext context, PlacedProp prop) =>
        HomesteadPlacement.Validate(context, PlanOf(prop))?.Words;
}
