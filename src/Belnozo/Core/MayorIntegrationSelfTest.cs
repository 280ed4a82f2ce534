using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The ground the mayor's integration checks stand on, shared with the single-player and
/// elections suites: the check runner, the source reader, the dry land the placement rules are
/// asked over, the item, mob and villager-type books a village is stood with, and the town boards.
/// </summary>
public static partial class MayorIntegrationSelfTest
{
    private static ItemDatabase? _library;
    private static MobDatabase? _mobs;
    private static NpcTypeDatabase? _types;

    /// <summary>The shipped items, with the asset items the shops sell.</summary>
    internal static ItemDatabase Library => _library ??= LoadLibrary();

    /// <summary>The shipped creature and villager designs.</summary>
    internal static MobDatabase Mobs => _mobs ??= LoadMobs();

    /// <summary>The shipped villager types.</summary>
    internal static NpcTypeDatabase Types => _types ??= LoadTypes();

    /// <summary>Runs one named check, printing pass or FAIL; a check that throws fails. Returns the failures (0 or 1).</summary>
    internal static int Check(string what, Func<bool> check)
    {
        bool ok;
        try
        {
            ok = check();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>Prints why a check failed and fails it, in one expression.</summary>
    internal static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>The project's source folder, found by walking up to the solution file; null where there is none.</summary>
    internal static string? SourceRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory != null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx")))
            directory = directory.Parent;
        var root = Path.Combine(directory?.FullName ?? ".", "src", "Belnozo");
        return Directory.Exists(root) ? root : null;
    }

    /// <summary>One source file's text, by its folder and name under the source root.</summary>
    internal static string Source(string root, string folder, string file)
        => File.ReadAllText(Path.Combine(root, folder, file));

    /// <summary>
    /// A town board keeper over the world, its needs read from a folder of its own (a copy of the
    /// shipped needs), so no check writes to the shipped content; the folder is handed back for
    /// the caller to delete.
    /// </summary>
    internal static TownBoardKeeper Boards(VoxelWorld world, out string needs)
    {
        needs = Path.Combine(Path.GetTempPath(), "belnozo-mayor-needs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(needs);
        if (Directory.Exists(Paths.TownNeeds))
            foreach (string file in Directory.GetFiles(Paths.TownNeeds))
                File.Copy(file, Path.Combine(needs, Path.GetFileName(file)));
        var database = new TownNeedDatabase(needs);
        database.Load();
        return new TownBoardKeeper(world, database);
    }

    /// <summary>Dry, level plains at height 100 above a sea at 0: nothing underfoot refuses anything.</summary>
    internal sealed class DryLand : ITerrainSampler
    {
        public int NaturalHeight(int wx, int wz) => 100;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public bool IsRiver(int wx, int wz) => false;
        public int SeaLevel => 0;
    }

    private static ItemDatabase LoadLibrary()
    {
        var assets = new AssetDatabase(Paths.AssetDesigns);
        assets.Load();
        var items = new ItemDatabase(Paths.Items, true);
        items.Load();
        items.EnsureAssetItems(assets);
        return items;
    }

    private static MobDatabase LoadMobs()
    {
        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        return mobs;
    }

    private static NpcTypeDatabase LoadTypes()
    {
        var types = new NpcTypeDatabase(Paths.NpcTypes);
        types.Load();
        return types;
    }
}
