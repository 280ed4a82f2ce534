using System;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Copies what the book says about a town into the keeper. Tier and edit are
/// applied together as one record; a town whose tier and edit already match
/// the keeper's only takes the newer revision.
/// </summary>
public static class OnlineMayorMirror
{
    public enum Step
    {
        Nothing,

        /// <summary>Only the revision moved: tier and edit match what is
        /// stored.</summary>
        Revision,

        /// <summary>Tier or edit differ: the whole record is applied.</summary>
        Town,
    }

    public static Step StepFor(OnlineMayorBook told, MayorKeeper keeper, int x, int z)
    {
        var entry = told.RecordOf(x, z);
        var stored = keeper.Town(x, z);
        // Edits are compared by their JSON text, ordinal; a missing edit compares as the empty
        // text.
        if (entry.Tier == (stored?.Tier ?? 0)
            && string.Equals(entry.Edit?.ToJson() ?? "", stored?.Edit?.ToJson() ?? "", StringComparison.Ordinal))
            return entry.Revision > (stored?.Revision ?? 0) ? Step.Revision : Step.Nothing;
        return Step.Town;
    }

    public static Step Adopt(OnlineMayorBook told, MayorKeeper keeper, int x, int z)
    {
        var step = StepFor(told, keeper, x, z);
        switch (step)
        {
            case Step.Revision:
                keeper.AdoptRevision(x, z, told.RevisionOf(x, z));
                break;
            case Step.Town:
                var entry = told.RecordOf(x, z);
                // keep what the keeper already knows — neither can be behind
                entry.Revision = Math.Max(entry.Revision, keeper.Town(x, z)?.Revision ?? 0);
                keeper.AdoptTown(entry);
                break;
        }
        return step;
    }

    /// <summary>Adopts every town the book knows. Returns the towns whose
    /// whole record was applied.</summary>
    public static int AdoptAll(OnlineMayorBook told, MayorKeeper keeper)
    {
        int towns = 0;
        // Towns comes sorted by x then z, so towns are adopted in site order.
        foreach (var (x, z) in told.Towns)
            if (Adopt(told, keeper, x, z) == Step.Town)
                towns++;
        return towns;
    }
}
