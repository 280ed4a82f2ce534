using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>How a settlement's saved footprint edit reaches the running world.
/// Laying one is the generator's settlement store changing one site's edit and the feature
/// layer splicing the footprints that moved; the saved overrides on the spliced footprints are
/// forgotten, the doors standing inside them are let go, and every column the swap touched is
/// regenerated. Bodies that stood on changed footprints can be set down on clear ground with
/// <see cref="SetDownSpot"/>.</summary>
public static class VillageWorks
{
    /// <summary>How far past each swapped area the terrain is regenerated.</summary>
    public const int RegenerateMargin = 32;

    /// <summary>How far past a changing footprint a body still counts as standing on it.</summary>
    public const int BodyMargin = 10;

    /// <summary>How far a displaced body may be set down from where it stood before the search
    /// gives up.</summary>
    public const int FarthestSetDown = 72;

    /// <summary>Lays saved villages into a generator: each record with an edit is stored in the
    /// generator's settlements and, when the store accepted it, replaced in its features.</summary>
    /// <param name="generator">The terrain generator.</param>
    /// <param name="towns">The villages to settle; a record without an edit is skipped.</param>
    /// <returns>How many were settled.</returns>
    public static int Install(TerrainGenerator generator, IEnumerable<VillageTownRecord> towns)
    {
        // Counts only records whose edit the store accepted, so a skipped or refused record never
        // reaches ReplaceVillage.
        int installed = 0;
        foreach(VillageTownRecord town in towns)
        {
            VillageEdit? edit = town.Edit;
            if(edit is null) continue;
            // A refusal skips the feature replacement as well, so features never change for a site
            // whose stored edit did not change.
            if(!generator.Settlements.SetEdit(town.X, town.Z, edit)) continue;
            generator.Features.ReplaceVillage(town.X, town.Z);
            installed++;
        }
        return installed;
    }

    /// <summary>Plans a footprint edit's change without touching the world: the edit goes into
    /// the generator's settlement store and the feature layer plans the replacement.</summary>
    /// <param name="generator">The world's generator.</param>
    /// <param name="siteX">The site's sample point.</param>
    /// <param name="siteZ">The site's sample point.</param>
    /// <param name="edit">The footprint edit to store for the site.</param>
    /// <returns>The plan, or null when the store refused the edit or nothing changed.</returns>
    public static VillageSwap? Prepare(TerrainGenerator generator, int siteX, int siteZ, VillageEdit? edit)
    {
        // Settlements.SetEdit reports whether the authored store changed at all; a refusal here
        // planned around nothing, and commits nothing.
        if(!generator.Settlements.SetEdit(siteX, siteZ, edit))
            return null;
        // The edit is already stored at this point even when the plan comes back empty or without
        // changes and null is returned.
        VillageSwap swap = generator.Features.PlanReplacement(siteX, siteZ);
        return swap != null && swap.Changes ? swap : null;
    }

    /// <summary>Applies a planned swap to the running world: doors inside the spliced footprints
    /// are let go, the saved overrides there are forgotten, the generator replaces the village,
    /// and every swapped area is regenerated with <see cref="RegenerateMargin"/>.</summary>
    /// <param name="world">The running world.</param>
    /// <param name="swap">The plan from <see cref="Prepare"/>.</param>
    /// <param name="forget">How the saved edits on the spliced footprints leave their columns;
    /// null uses the world's own <c>ForgetOverridesIn</c>.</param>
    /// <param name="doors">The world's doors ledger, or null.</param>
    /// <returns>The area the replacement touched, the columns regenerated and the overrides
    /// forgotten.</returns>
    public static Done Commit(
        VoxelWorld world, VillageSwap swap, Func<RectI, int>? forget = null, NpcDoorLedger? doors = null
    )
    {
        // Every override count below comes from this delegate, whether it was passed in or is the
        // world's own.
        Func<RectI, int> strike = forget ?? world.ForgetOverridesIn;
        // Before the forget, so only doors the splice really covers let go.
        IReadOnlyList<RectI> spliced = [.. swap.Gone, .. swap.Came];
        // Gone and Came together cover both the old and the new footprints, so doors on either
        // side are let go.
        doors?.LetGoIn(spliced);
        int forgotten = 0;
        foreach(RectI area in spliced)
            forgotten += strike(area);
        // The splice happens only after the forget, so overrides on the old ground are gone before
        // the new footprints are laid.
        RectI? replaced = world.Generator.Features.ReplaceVillage(swap);
        int columns = 0;
        // Each area grows by RegenerateMargin on every side; a 16 by 16 area becomes 80 by 80
        // before it is regenerated.
        foreach(RectI area in swap.Areas)
            columns += world.Regenerate(area.Expanded(RegenerateMargin));
        return new Done(replaced, columns, forgotten);
    }

    /// <summary>The result of one splice.</summary>
    /// <param name="Area">The area the replacement touched inside the generator, or null.</param>
    /// <param name="Columns">How many columns the regeneration remade.</param>
    /// <param name="Forgotten">How many overrides the forget scattered.</param>
    public readonly record struct Done(RectI? Area, int Columns, int Forgotten);

    /// <summary>Everywhere a footprint changes: where it was, where it is, and where each moved
    /// one crossed between, each widened by <see cref="BodyMargin"/>.</summary>
    public static IReadOnlyList<RectI> Changing(VillageSwap swap) =>
        [.. swap.Gone.Concat(swap.Came).Concat(swap.MovedFootprints).Select(f => f.Expanded(BodyMargin))];

    /// <summary>Whether feet stand where a footprint changes.</summary>
    public static bool InsideAny(Vector3 feet, IReadOnlyList<RectI> changing)
    {
        // Floor rather than a cast, so negative coordinates land in the correct cell: -0.5 gives
        // -1, while a cast would give 0.
        int ix = (int)MathF.Floor(feet.X), iz = (int)MathF.Floor(feet.Z);
        foreach(RectI rect in changing)
            if(rect.Contains(ix, iz)) return true;
        return false;
    }

    /// <summary>A place for a body left standing on a changing footprint: on the nearest ring
    /// around its feet, the loaded spot outside every changing area whose ground top is closest
    /// in height to the feet, no more than 16 blocks up or down, where the body stands clear --
    /// or null when no ring up to <see cref="FarthestSetDown"/> has one.</summary>
    public static Vector3? SetDownSpot(
        IVoxelSource world, Vector3 feet, float width, float height, IReadOnlyList<RectI> changing
    )
    {
        // Rings start at two blocks, so the feet's own cell and its immediate neighbours are never
        // offered.
        for(int ring = 2; ring <= FarthestSetDown; ring++)
        {
            // Spots grow with the circumference so their spacing stays about one block: ring 2
            // gives ceil(12.57) = 13 spots and ring 72 gives 453. The floor of 8 only matters
            // below ring 2.
            int spots = Math.Max(8, (int)MathF.Ceiling(MathF.Tau * ring));
            Vector3? best = null;
            // Reset for each ring, so a flatter spot on a farther ring never beats any spot on a
            // nearer one.
            float bestWall = float.PositiveInfinity;
            for(int i = 0; i < spots; i++)
            {
                float angle = i * MathF.Tau / spots;
                float x = feet.X + MathF.Cos(angle) * ring, z = feet.Z + MathF.Sin(angle) * ring;
                int ix = (int)MathF.Floor(x), iz = (int)MathF.Floor(z);
                if(changing.Any(rect => rect.Contains(ix, iz))) continue;
                // Loading is checked at the feet's height, so a column counts as loaded when that
                // one cell is.
                if(!world.IsLoaded(ix, (int)MathF.Floor(feet.Y), iz)) continue;
                int? top = StoryFooting.GroundTop(world, ix, iz, feet.Y);
                if(top is not int ground) continue;
                float wall = MathF.Abs(ground - feet.Y);
                if(wall > 16f || wall >= bestWall) continue; // not up a cliff, not somewhere worse
                Vector3 candidate = new(x, ground, z);
                if(!StoryFooting.StandsClear(world, candidate, width, height)) continue;
                best = candidate;
                bestWall = wall;
            }
            // The first ring that yields any clear spot wins, even if a farther ring has a smaller
            // height difference.
            if(best is not null) return best;
        }
        return null;
    }
}
