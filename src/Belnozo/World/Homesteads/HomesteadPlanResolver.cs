/*
 * Answers plan questions for one player: which structure a plan id names, whether the player holds
 * it, and the full list they hold. Drafted ids are looked up among the saved plans and turned into
 * structures through the PlanDefinitions cache. Other ids go through the HomesteadPlans catalogue
 * and StructureLibrary. The plans delegate is called again on every query, and Held runs refresh
 * before it reads anything.
 */
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// Resolves the plans one player holds — the catalogue's by the structure they name, drafted ones from the saved plans
/// of their owner.
/// </summary>
public sealed class HomesteadPlanResolver(
    Player player,
    long owner,
    Func<IReadOnlyList<SavedPlan>> plans,
    Func<RectI, int?>? keel = null,
    Action? refresh = null) : IPlanHost, IPlanResolver
{
    public StructureDefinition? Structure(string plan)
    {
        if (string.IsNullOrEmpty(plan)) return null;

        // Matches the saved plan by exact ordinal Id, without checking its owner.
        if (HomesteadPlans.IsDraftedId(plan))
        {
            foreach (SavedPlan saved in plans())
                if (saved is not null && string.Equals(saved.Id, plan, StringComparison.Ordinal))
                    return PlanDefinitions.Of(saved, out _);
            return null;
        }

        // Only a listing whose Structure equals the id exactly counts, so a match under any other
        // key gives null.
        return HomesteadPlans.Find(plan) is { } listing && string.Equals(listing.Structure, plan, StringComparison.Ordinal)
            ? StructureLibrary.Find(listing.Structure)
            : null;
    }

    public bool Holds(string plan) => HomesteadPlans.Owns(player, plan, owner, plans());

    public IReadOnlyList<HeldPlan> Held()
    {
        refresh?.Invoke();
        List<HeldPlan> held = [];

        // Catalogue plans come first, in catalogue order; any the library cannot find are dropped.
        foreach (HomesteadPlans.Listing listing in HomesteadPlans.Catalogue)
        {
            if (!HomesteadPlans.Owns(player, listing.Structure, owner, null)) continue;
            if (StructureLibrary.Find(listing.Structure) is { } definition)
                held.Add(new HeldPlan(listing.Structure, listing.Display, false, definition));
        }

        // Null entries are skipped, and Id breaks ties between names that differ only in case,
        // which keeps the order stable.
        IEnumerable<SavedPlan> drafted = plans()
            .Where(saved => saved is not null && saved.Owner == owner)
            .OrderBy(saved => saved.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(saved => saved.Id, StringComparer.Ordinal);
        foreach (SavedPlan saved in drafted)
        {
            if (PlanDefinitions.Of(saved, out _) is { } definition)
                held.Add(new HeldPlan(saved.Id, saved.Name, true, definition));
        }

        return held;
    }

    /// <summary>
    /// Gives null when no keel delegate was supplied.
    /// </summary>
    public int? KeelOver(RectI area) => keel?.Invoke(area);
}
