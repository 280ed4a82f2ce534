using System.Collections.Concurrent;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// The structure each drafted plan describes, kept per plan for as long as its packed form stays the same. A plan that
/// failed is tried again once the rule book has changed.
/// </summary>
internal static class PlanDefinitions
{
    private const int Most = 256;

    public static StructureDefinition? Of(SavedPlan saved, out string? why)
    {
        // A cached result is reused only while the packed text is the same. A failure is reused
        // only under the same rule book, so a new book retries it.
        if (Known.TryGetValue(saved.Id, out Entry? known)
            && string.Equals(known.Packed, saved.Packed, StringComparison.Ordinal)
            && (known.Definition is not null || ReferenceEquals(known.Book, HomesteadBook.Current)))
        {
            why = known.Why;
            return known.Definition;
        }

        StructureDefinition? definition = PlayerPlans.Definition(saved, out why);
        // Past 256 entries the whole cache is dropped instead of evicting one, which caps memory
        // at the cost of rebuilding.
        if (Known.Count >= Most) Known.Clear();
        // Only failures record the book, since a success stays valid whatever the book.
        Known[saved.Id] = new Entry(saved.Packed, definition, definition is null ? HomesteadBook.Current : null, why);
        return definition;
    }

    public static void Forget() => Known.Clear();

    public static int Count => Known.Count;

    private static readonly ConcurrentDictionary<string, Entry> Known = new(StringComparer.Ordinal);

    private sealed record Entry(string Packed, StructureDefinition? Definition, HomesteadRules? Book, string? Why);
}
