namespace Belnozo.World.Features;

/// <summary>A row of the build card: a building, its class, what it costs, and why it
/// cannot be bought right now, or <c>null</c> if it can.</summary>
public sealed record OfferedBuilding(string Structure, VillageClass Class, int Price, string Reason)
{
    /// <summary>Whether nothing stands in the way of buying it.</summary>
    public bool Buyable => Reason == null;

    /// <summary>The name as the card writes it.</summary>
    public string Label => VillageCatalogue.LabelOf(Structure);
}

/// <summary>What a village building *is*, for selling it and for moving it; and
/// the audit that prices whatever one changed.</summary>
public static class VillageCatalogue
{
    /// <summary>The farmhouse. Its own thing, and the one name a check asks after.</summary>
    public const string Farmhouse = "farm_farmhouse";

    /// <summary>Every catalogued name's class, built once from
    /// <see cref="StructureLibrary.All"/>.</summary>
    private static Table _table;

    public static VillageClass Classify(string structure)
    {
        // Unknown names and null both come back as NotOffered rather than throwing.
        if (structure != null && Classes().TryGetValue(structure, out var c)) {
            return c;
        }
        return VillageClass.NotOffered;
    }

    public static VillageClass Classify(StructureDefinition definition)
    {
        var name = definition.Name ?? "";

        // The hall is tested first, so a town_hall is never a home, stall, special or fixture
        // whatever lists it also appears in.
        if (string.Equals(name, "town_hall", System.StringComparison.OrdinalIgnoreCase)) {
            return VillageClass.Hall;
        }
        // A home must pass both the for-sale check and the home list; a listed home that is not
        // for sale falls through to the later tests.
        if (SettlementSource.ForSale(definition) && IsStreetHome(name)) {
            return VillageClass.Home;
        }
        // A stall is recognised either by name in the street stall list or by its role, the role
        // compared without regard to case.
        if (System.MemoryExtensions.Contains(SettlementSource.StreetStalls, name, System.StringComparer.Ordinal)
            || string.Equals(definition.Role, "stall", System.StringComparison.OrdinalIgnoreCase)) {
            return VillageClass.Stall;
        }
        if (System.Linq.Enumerable.Contains(SpecialNames, name, System.StringComparer.Ordinal)) {
            return VillageClass.Special;
        }
        if (IsScenery(definition)) {
            return VillageClass.Fixture;
        }
        return VillageClass.NotOffered;
    }

    // SettlementSource owns the home list, and it checks it case-sensitively.
    private static bool IsStreetHome(string name)
        => System.Linq.Enumerable.Contains(SettlementSource.HomeNames(), name,
            System.StringComparer.Ordinal);

    /// <summary>A furnishing whether anyone put it there or not.</summary>
    private static bool IsScenery(StructureDefinition definition)
    {
        var name = definition.Name ?? "";
        if (SceneryNames.Contains(name)) {
            return true;
        }
        if (System.Linq.Enumerable.Any(SceneryPrefixes,
            prefix => name.StartsWith(prefix, System.StringComparison.Ordinal))) {
            return true;
        }
        // A structure not named or prefixed as scenery still counts as a fixture when its
        // footprint gets no apron.
        return SettlementSource.ApronFor(definition.SizeX, definition.SizeZ) == 0;
    }

    private static System.Collections.Generic.Dictionary<string, VillageClass> Classes()
    {
        var library = StructureLibrary.All;
        // The table is read and written through Volatile so a thread sees either the old table or
        // a whole new one; two threads may both rebuild it, and the last write wins with equal
        // contents.
        var table = System.Threading.Volatile.Read(ref _table);
        // The cache is kept only while StructureLibrary.All returns the same dictionary instance;
        // a new instance, even with the same contents, forces a rebuild.
        if (table != null && System.Object.ReferenceEquals(table.Library, library)) {
            return table.Classes;
        }
        var classes = new System.Collections.Generic.Dictionary<string, VillageClass>(
            library.Count, System.StringComparer.Ordinal);
        foreach (var (name, definition) in library) {
            classes[name] = Classify(definition);
        }
        System.Threading.Volatile.Write(ref _table, new Table(library, classes));
        return classes;
    }

    /// <summary>
    /// The farmhouse is a building for counting, but it is not priced and not for sale.
    /// </summary>
    public static bool IsBuilding(VillageClass villageClass)
        => villageClass is VillageClass.Home or VillageClass.Stall
            or VillageClass.Special or VillageClass.Farmhouse;

    /// <summary>Whether selling one is something a person arranges for themselves,
    /// as against something the board finds for them.</summary>
    public static bool IsForSale(VillageClass villageClass)
        => villageClass is VillageClass.Home or VillageClass.Stall or VillageClass.Special;

    /// <summary>What a building of this class costs to put in, in the currency the
    /// player makes it in.</summary>
    public static int Price(VillageClass villageClass)
        => Price(villageClass, Belnozo.Items.MayorBook.Current);

    /// <summary>What a building of this class costs to put in, under the books it
    /// was set out under.</summary>
    public static int Price(VillageClass villageClass, Belnozo.Items.MayorBook book)
        => villageClass switch
        {
            VillageClass.Home => book.CostFor(Belnozo.Items.MayorKind.Home),
            VillageClass.Special => book.CostFor(Belnozo.Items.MayorKind.Special),
            VillageClass.Stall => book.CostFor(Belnozo.Items.MayorKind.Stall),
            _ => 0,
        };

    /// <summary>What an offered building costs, by its name.</summary>
    public static int Price(string structure)
        => Price(Classify(structure));

    /// <summary>What putting these buildings in costs, at the rates they are paid at.</summary>
    public static int Cost(SettlementLayout before, SettlementLayout after)
        => Cost(before, after, Belnozo.Items.MayorBook.Current);

    /// <summary>The same, costed under the books the change was set out under.</summary>
    public static int Cost(SettlementLayout before, SettlementLayout after,
                           Belnozo.Items.MayorBook book)
    {
        long sum = 0;
        foreach (var building in AddedTo(before, after)) {
            sum += Price(Classify(building.Structure), book);
        }
        // The sum is kept in a long and capped at int.MaxValue, so many added buildings at high
        // rates give the largest int rather than wrapping to a negative cost.
        return (int)System.Math.Min((long)int.MaxValue, sum);
    }

    /// <summary>What this build has that <paramref name="before"/> did not.</summary>
    public static System.Collections.Generic.List<SettlementLayoutBuilding>
        AddedTo(SettlementLayout before, SettlementLayout after)
        => Unmatched(after?.Buildings, before?.Buildings);

    /// <summary>What <paramref name="before"/> had that this build took out.</summary>
    public static System.Collections.Generic.List<SettlementLayoutBuilding>
        RemovedFrom(SettlementLayout before, SettlementLayout after)
        => Unmatched(before?.Buildings, after?.Buildings);

    /// <summary>Rows of <paramref name="mine"/> with no equal row left in
    /// <paramref name="theirs"/> to match them.</summary>
    /// <remarks>
    /// A count per key rather than a membership, because the same building twice is
    /// two buildings and they are not the same question.
    /// </remarks>
    private static System.Collections.Generic.List<SettlementLayoutBuilding>
        Unmatched(System.Collections.Generic.List<SettlementLayoutBuilding> mine,
                  System.Collections.Generic.List<SettlementLayoutBuilding> theirs)
    {
        // Each key holds how many rows of theirs are still free to match; one row of theirs pairs
        // with at most one row of mine, so two equal rows in mine against one in theirs leave one
        // unmatched.
        var counted = new System.Collections.Generic.Dictionary<
            (string Structure, int X, int Z, int Rotation), int>();
        foreach (var row in theirs ?? new System.Collections.Generic.List<SettlementLayoutBuilding>()) {
            if (row == null) {
                continue;
            }
            var key = KeyOf(row);
            counted[key] = counted.GetValueOrDefault(key) + 1;
        }

        var unmatched = new System.Collections.Generic.List<SettlementLayoutBuilding>();
        foreach (var row in mine ?? new System.Collections.Generic.List<SettlementLayoutBuilding>()) {
            if (row == null) {
                continue;
            }
            var key = KeyOf(row);
            if (counted.GetValueOrDefault(key) > 0) {
                counted[key] -= 1;
            } else {
                unmatched.Add(row);
            }
        }
        return unmatched;
    }

    /// <summary>
    /// Structure, X, Z and Rotation together are a building's identity here, so moving or turning a
    /// building reads as one removed and one added. A null structure keys as the empty name.
    /// </summary>
    private static (string Structure, int X, int Z, int Rotation)
        KeyOf(SettlementLayoutBuilding b) => (b.Structure ?? "", b.X, b.Z, b.Rotation);

    /// <summary>The costed list the build card shows: every building the game can
    /// offer, what it costs, and whether it can be bought right now.</summary>
    public static System.Collections.Generic.IReadOnlyList<OfferedBuilding>
        Offered(SettlementSite site, int effectiveTier, SettlementLayout effectiveLayout)
    {
        var rows = new System.Collections.Generic.List<OfferedBuilding>();
        var library = StructureLibrary.All;
        // Null rows are dropped and null names become empty, so the one-per-village check never
        // meets a null.
        var standing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(effectiveLayout?.Buildings
                                         ?? new System.Collections.Generic.List<SettlementLayoutBuilding>(),
                                         b => b != null),
            b => b.Structure ?? ""));
        // One book is read up front, so every row of the card is priced at the same rates even if
        // the current book changes meanwhile.
        var book = Belnozo.Items.MayorBook.Current;

        void Row(string name, VillageClass villageClass)
        {
            // Names missing from the library are left off the card instead of priced at the
            // fallback.
            if (!library.ContainsKey(name)) {
                return;
            }
            rows.Add(new OfferedBuilding(
                name, villageClass, Price(villageClass, book),
                WhyNot(name, villageClass, effectiveTier, standing)));
        }

        foreach (var name in SettlementSource.HomeNames()) {
            // A name on the home list is offered only if the library has it and it still
            // classifies as a home, so a listed home that is not for sale gets no row.
            if (!library.TryGetValue(name, out var def)
                || Classify(def) != VillageClass.Home) {
                continue;
            }
            Row(name, VillageClass.Home);
        }

        // Specials are not checked against Classify, only against the library inside Row.
        foreach (var name in SpecialNames) {
            Row(name, VillageClass.Special);
        }

        foreach (var name in SettlementSource.StallNames()) {
            if (!library.TryGetValue(name, out var stall)
                || Classify(stall) != VillageClass.Stall) {
                continue;
            }
            Row(name, VillageClass.Stall);
        }
        return rows;
    }

    /// <summary>Why a building cannot be bought right now, or <c>null</c> if it can.</summary>
    public static string WhyNot(
        string structure, int effectiveTier, System.Collections.Generic.IEnumerable<string> standing)
    {
        return WhyNot(structure, Classify(structure), effectiveTier, standing);
    }

    private static string WhyNot(
        string structure, VillageClass villageClass, int effectiveTier,
        System.Collections.Generic.IEnumerable<string> standing)
    {
        // Only stalls and specials are one to a village; homes may be bought again however many
        // stand. The standing names are matched without regard to case.
        if ((villageClass is VillageClass.Stall or VillageClass.Special)
            && System.Linq.Enumerable.Any(standing,
                name => string.Equals(name, structure, System.StringComparison.OrdinalIgnoreCase))) {
            return "THE VILLAGE HAS ONE ALREADY";
        }
        // The wright check comes after the one-per-village check, so a garage already standing
        // reports that reason first.
        if (NeedsAWright(structure) && !Belnozo.Items.RingGear.WrightAppears(effectiveTier)) {
            // With no tier on the ladder where a wright appears, the card says the building is not
            // sold at all rather than naming a tier.
            return WrightTier() is int tier
                ? $"NEEDS VILLAGE TIER {tier}"
                : "NOT SOLD IN THIS COUNTRY";
        }
        return null;
    }

    /// <summary>Whether a structure's sold at the garage wall, and so behind a wright.</summary>
    public static bool NeedsAWright(string structure)
        => string.Equals(structure, "engineers_garage", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(structure, "merchant_stall_vehicles", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>The threshold the wright is bought at, and so the tier the build card
    /// names, or <c>null</c> if the game has no wright at all.</summary>
    public static int? WrightTier()
    {
        // The first ladder threshold at which a wright appears is the one named, so the ladder's
        // order decides the tier shown.
        foreach (var threshold in VillageTiers.Ladder) {
            if (Belnozo.Items.RingGear.WrightAppears(threshold)) {
                return threshold;
            }
        }
        return null;
    }

    /// <summary>A building's name as the card writes it.</summary>
    public static string LabelOf(string structure)
        => (structure ?? "").Replace('_', ' ').ToUpper(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The village's specials.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> SpecialNames =
    [
        "church", "blacksmith", "armorer", "carpenter",
        "engineers_garage", "drafters_office", "block_bank",
    ];

    private static readonly System.Collections.Generic.HashSet<string> SceneryNames =
        new(System.StringComparer.Ordinal)
        {
            "well", "lamp_post", "brazier", "corner_tower",
            "armoury", "barracks", "curtain_wall", "gatehouse", "great_hall",
            "stables", "wall_junction",
        };

    private static readonly string[] SceneryPrefixes = ["farm_", "castle_"];

    /// <summary>One computed table, kept until the define set moves.</summary>
    private sealed class Table
    {
        public readonly System.Collections.Generic.IReadOnlyDictionary<string, StructureDefinition> Library;
        public readonly System.Collections.Generic.Dictionary<string, VillageClass> Classes;

        public Table(System.Collections.Generic.IReadOnlyDictionary<string, StructureDefinition> library,
                     System.Collections.Generic.Dictionary<string, VillageClass> classes)
        {
            Library = library;
            Classes = classes;
        }
    }
}

/// <summary>What the settlement view says there is of each kind, read off a built
/// layout.</summary>
public static class VillageBuildings
{
    /// <summary>How many of the game's buildings a settlement holds.</summary>
    public static int Count(SettlementLayout layout)
    {
        var n = 0;
        foreach (var building in layout?.Buildings ?? []) {
            if (building != null && Counts(building.Structure)) {
                n++;
            }
        }
        return n;
    }

    /// <summary>How many a village at this tier shows, which is <see cref="Count(SettlementLayout)"/>
    /// less an engineer's garage while no wright appears at the tier.</summary>
    public static int Count(SettlementLayout layout, int tier)
    {
        var n = Count(layout);
        // When a wright appears at this tier nothing is hidden and the plain count stands.
        if (Belnozo.Items.RingGear.WrightAppears(tier)) {
            return n;
        }
        foreach (var building in layout?.Buildings ?? []) {
            if (building != null
                && string.Equals(building.Structure, "engineers_garage",
                    System.StringComparison.OrdinalIgnoreCase)
                && Counts(building.Structure)) {
                // Every standing garage that counts is taken off, so two garages lower the shown
                // count by two.
                n--;
            }
        }
        return n;
    }

    /// <summary>Whether a structure is a building rather than something on the land.</summary>
    public static bool Counts(string structure)
        => VillageCatalogue.IsBuilding(VillageCatalogue.Classify(structure));
}

/// <summary>A run of adjacent buildable plots in one band: a stall row.</summary>
public record struct RoadRun(int Z, int X0, int Length)
{
    /// <summary>The last column of the run.</summary>
    public readonly int X1 => X0 + Length - 1;
}
