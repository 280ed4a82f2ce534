using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core.Intro;

/// <summary>The story's town as saved, and the smith's town near it.</summary>
public sealed class SavedStoryTown
{
    public int X { get; set; }
    public int Z { get; set; }
    public int SmithX { get; set; }
    public int SmithZ { get; set; }
    public string Name { get; set; } = "";
    public string SmithName { get; set; } = "";
}

/// <summary>
/// The story's town and the smith's town near it: choosing them, pinning their
/// layouts, and withholding the blacksmith from the story's town.
/// </summary>
public static class StoryTown
{
    public const string Withheld = "blacksmith";
    public const string Armorer = "armorer";
    private const int PinWithin = 16;

    public static SavedStoryTown? Choose(TerrainGenerator generator, StoryFarm farm)
    {
        if (farm is null) return null;
        var ride = Game.VillageRoad(generator, farm);
        var at = ride is null ? farm.Centre : Game.ShotPlace(ride.Value.Item1);
        // The town is searched around where the village road is shot from, falling back to the
        // farm's centre when there is no road.
        var settlement = generator.Settlements.Nearest((int)MathF.Floor(at.X), (int)MathF.Floor(at.Z), 6);
        if (settlement is not { } site) return null;
        return new() { X = site.X, Z = site.Z, Name = site.Name };
    }

    /// <summary>The story's own small village: it has an armorer and no
    /// blacksmith.</summary>
    public static SettlementLayout? StoryLayout(IReadOnlyList<SettlementLayout> library) => Smallest(library, l =>
        Has(l, Armorer) && !Has(l, Withheld));

    /// <summary>A village layout that has a blacksmith, or null when the library
    /// carries none.</summary>
    public static SettlementLayout? SmithLayout(IReadOnlyList<SettlementLayout> library) =>
        Smallest(library, l => Has(l, Withheld));

    /// <summary>The layout a candidate test passes, small-named ones first, then
    /// the fewest buildings, then by id in ordinal order for stability.</summary>
    private static SettlementLayout? Smallest(IReadOnlyList<SettlementLayout> library, Func<SettlementLayout, bool> fits) =>
        library.Where(fits)
            .OrderBy(l => l.Name.TrimStart().StartsWith("small", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(l => l.Buildings.Count).ThenBy(l => l.Id, StringComparer.Ordinal).FirstOrDefault();

    private static bool Has(SettlementLayout layout, string structure) =>
        layout.Buildings.Any(b => b.Structure.Equals(structure, StringComparison.OrdinalIgnoreCase));

    public static string Key(SettlementLayout layout) => "story:" + layout.Id;

    /// <summary>The nearest other settlement to the story's town, or null.</summary>
    public static SettlementSite? SmithTownNear(TerrainGenerator generator, SavedStoryTown town)
    {
        var sites = new List<SettlementSite>();
        generator.Settlements.Collect(FeaturePlanner.CellOf(town.X), FeaturePlanner.CellOf(town.Z), 6, sites);
        // The story's own site is left out; nearest by squared distance, done in long so large
        // coordinates cannot overflow, with ties broken by X then Z so the choice never varies
        // between runs.
        return sites.Where(t => t.X != town.X || t.Z != town.Z)
            .OrderBy(t => (long)(t.X - town.X) * (t.X - town.X) + (long)(t.Z - town.Z) * (t.Z - town.Z))
            .ThenBy(t => t.X).ThenBy(t => t.Z)
            .Select(t => (SettlementSite?)t).FirstOrDefault();
    }

    /// <summary>Pins the story's layout on its town and the smith's layout on the
    /// smith's town, forgets planned features and roads when a pin was placed, and
    /// withholds the blacksmith from the story's town.</summary>
    public static void Lay(TerrainGenerator generator, SavedStoryTown town,
        IReadOnlyList<SettlementLayout>? library = null)
    {
        library ??= Library();
        // The smith's town must be chosen before pinning, or a new save would pin only the story's
        // town.
        ChooseSmith(generator, town);
        bool changed = Pin(generator, town.X, town.Z, town.Name, StoryLayout(library),
            "the small village with an armorer and no blacksmith");
        // With no other settlement nearby there is no smith's town to pin.
        if (town.SmithName.Length > 0)
            changed |= Pin(generator, town.SmithX, town.SmithZ, town.SmithName, SmithLayout(library),
                "the small village with a blacksmith");
        // Planned features and roads are forgotten only when a new pin was placed, so they are
        // planned again around the pinned layouts.
        if (changed)
        {
            generator.Features.Forget();
            generator.Roads.Forget();
        }
        // The blacksmith is withheld every time, even when nothing was pinned.
        Keep(generator, town);
    }

    /// <summary>Chooses the smith's town, unless one is chosen already.</summary>
    public static void ChooseSmith(TerrainGenerator generator, SavedStoryTown town)
    {
        if (town.SmithName.Length > 0) return;
        if (SmithTownNear(generator, town) is { } site)
        {
            town.SmithX = site.X;
            town.SmithZ = site.Z;
            town.SmithName = site.Name;
        }
    }

    /// <summary>The story's town moved to a new place, keeping the smith's town
    /// it had unless that is the new place.</summary>
    public static SavedStoryTown MovedTo(TerrainGenerator generator, SavedStoryTown? was, int x, int z, string name)
    {
        var town = new SavedStoryTown { X = x, Z = z, Name = name };
        // A smith's town sitting where the story's town now stands would be reserved twice, so a
        // new one is chosen instead.
        if (was is { SmithName.Length: > 0 } && (was.SmithX != x || was.SmithZ != z))
        {
            town.SmithX = was.SmithX;
            town.SmithZ = was.SmithZ;
            town.SmithName = was.SmithName;
        }
        else
        {
            ChooseSmith(generator, town);
        }
        return town;
    }

    /// <summary>Presses a layout into the pin ledger at a settlement. True when a
    /// pin was placed rather than already standing.</summary>
    private static bool Pin(TerrainGenerator generator, int x, int z, string name, SettlementLayout? layout, string wanted)
    {
        if (layout is null)
        {
            Console.WriteLine($"Story: no layout in the library is {wanted} - {name} is built from its own draw.");
            return false;
        }
        string key = Key(layout);
        // The layout is registered under its key before the standing check, so a pin saved earlier
        // still resolves.
        SettlementLayouts.RegisterPinned(key, layout);
        var standing = generator.Settlements.Nearest(x, z, 6);
        // A settlement already at these exact coordinates with this key counts as no change, so
        // loading the same save does not forget features again.
        if (standing is { } pinned && pinned.X == x && pinned.Z == z && pinned.Layout == key)
            return false;
        generator.Settlements.PinLayout(x, z, PinWithin, key);
        Console.WriteLine($"Story: {name} is built from the layout '{layout.Name}' ({layout.Id}).");
        return true;
    }

    /// <summary>The settlement library as the world reads it - the same file, so
    /// the town whose name is read here is the town that is built.</summary>
    private static IReadOnlyList<SettlementLayout> Library()
    {
        var library = new SettlementLayoutDatabase(Paths.Settlements);
        library.Load();
        return library.All;
    }

    /// <summary>Withholds the blacksmith from the story town, over its site's
    /// radius and at least 160 blocks around it.</summary>
    public static void Keep(TerrainGenerator generator, SavedStoryTown town)
    {
        int bias = generator.Settlements.SiteAt(town.X, town.Z)?.Radius ?? 0;
        // The blacksmith is withheld over at least 160 blocks, or the whole site radius when that
        // is larger.
        generator.Features.WithholdBuilding(town.X, town.Z, Math.Max(bias, 160), Withheld);
        Console.WriteLine($"Story: {town.Name} is the story's town - planned without a {Withheld}.");
    }

    public static bool Is(SavedStoryTown? town, int x, int z) =>
        town is not null && town.X == x && town.Z == z;

    public static bool IsSmith(SavedStoryTown? town, int x, int z) =>
        town is { SmithName.Length: > 0 } && town.SmithX == x && town.SmithZ == z;

    public static bool IsReserved(SavedStoryTown? town, int x, int z) =>
        Is(town, x, z) || IsSmith(town, x, z);
}
