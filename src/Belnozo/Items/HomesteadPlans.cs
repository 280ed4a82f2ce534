using System.Text.RegularExpressions;
using Belnozo.Core;
using Belnozo.World.Homesteads;

namespace Belnozo.Items;

/// <summary>
/// The homestead plans for sale: each structure's display name and price, the training ids a bought plan is kept under, and the ids of drafted designs.
/// </summary>
public static class HomesteadPlans
{
    /// <summary>The prefix of a bought structure plan's training id, followed by the structure's name.</summary>
    public const string TrainingPrefix = "plan_";

    /// <summary>The prefix of a drafted design's id.</summary>
    public const string DraftedPrefix = "hp_";

    /// <summary>The training id a structure's plan is kept under.</summary>
    public static string TrainingIdOf(string structure) => TrainingPrefix + structure;

    /// <summary>The catalogue listing for a structure, ignoring case, or <c>null</c>.</summary>
    public static Listing? Find(string structure)
    {
        // A null name returns no listing instead of throwing in the comparison.
        if (structure == null) return null;
        foreach (var listing in Catalogue)
            if (string.Equals(listing.Structure, structure, StringComparison.OrdinalIgnoreCase)) return listing;
        return null;
    }

    /// <summary>The catalogue listing a training id names, or <c>null</c> when it is not a plan's training id.</summary>
    public static Listing? FindByTrainingId(string trainingId) =>
        trainingId != null && trainingId.StartsWith(TrainingPrefix, StringComparison.OrdinalIgnoreCase)
            ? Find(trainingId[TrainingPrefix.Length..])
            : null;

    /// <summary>Whether a training id is a bought plan's: <see cref="TrainingPrefix"/> followed by a catalogue structure.</summary>
    public static bool IsPlanTraining(string trainingId) => FindByTrainingId(trainingId) != null;

    /// <summary>Whether a name is a drafted design's id: <see cref="DraftedPrefix"/> followed by sixteen lower-case hex digits.</summary>
    public static bool IsDraftedId(string name) => name != null && DraftedShape.IsMatch(name);

    /// <summary>Whether a player owns a plan: a drafted design when it is among <paramref name="drafted"/> under <paramref name="owner"/>, a catalogue
    /// structure when the player has everything unlocked or knows its training.</summary>
    public static bool Owns(Player player, string plan, long owner = 0, IEnumerable<SavedPlan>? drafted = null)
    {
        if (string.IsNullOrEmpty(plan)) return false;
        if (IsDraftedId(plan))
            return drafted != null && drafted.Any(p => p != null && string.Equals(p.Id, plan, StringComparison.Ordinal) && p.Owner == owner);
        // Find ignores case but ownership requires the exact catalogue spelling, so "Cabin_Timber"
        // is never owned.
        return Find(plan) is { } listing && string.Equals(listing.Structure, plan, StringComparison.Ordinal)
            && (player.UnlockedAll || player.KnowsTraining(listing.Id));
    }

    /// <summary>Every structure for sale and its price.</summary>
    public static readonly IReadOnlyList<Listing> Catalogue = new[]
    {
        new Listing("cabin_timber", "Timber Cabin", 1000),
        new Listing("cottage_small", "Small Cottage", 1000),
        new Listing("cottage_porch", "Porch Cottage", 1100),
        new Listing("cottage_wide", "Wide Cottage", 1250),
        new Listing("cottage_wing", "Wing Cottage", 1400),
        new Listing("house_long", "Long House", 1600),
        new Listing("house_loft", "Loft House", 1700),
        new Listing("house_tall", "Tall House", 1750),
        new Listing("house_gambrel", "Gambrel House", 1800),
        new Listing("house_stone", "Stone House", 1900),
        new Listing("house_gable", "Gable House", 2000),
        new Listing("house_jetty", "Jetty House", 2100),
        new Listing("house_cross", "Cross-Gable House", 2300),
        new Listing("house_manor", "Manor House", 2500),
        new Listing("farm_windmill", "Windmill", 3000),
        new Listing("farm_windmill_great", "Great Windmill", 4500),
    };

    /// <summary>One catalogue entry: the structure, its display name and its price.</summary>
    public readonly record struct Listing(string Structure, string Display, int Price)
    {
        /// <summary>
        /// This equals TrainingIdOf(Structure); both must keep the same prefix for KnowsTraining
        /// lookups to match.
        /// </summary>
        public string Id => TrainingPrefix + Structure;
    }

    /// <summary>The shape of a drafted design's id.</summary>
    private static readonly Regex DraftedShape = new("^hp_[0-9a-f]{16}\\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
