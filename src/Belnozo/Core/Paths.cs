/*
 * Resolves every folder and file path the game reads from or writes to. The content root comes
 * first from ContentRootOverride if it is non-empty. Otherwise it comes from a cached result, or
 * from walking up from the binary's folder to the first folder holding a solution file, and
 * failing that from a "content" folder beside the binary. Folder properties under the root create
 * their folder on every read. Each "Override" property replaces its path as given and is not
 * created. Shaders, SkillFootage and UiArt live under the binary's Assets folder and are never
 * created here.
 */
namespace Belnozo.Core;

/// <summary>
/// Where the game finds its data: the content root and the folders under it.
/// </summary>
public static class Paths
{
    /// <summary>
    /// Caches the searched or installed root after the first read. The override is checked before
    /// this cache, so setting it later still takes effect.
    /// </summary>
    private static string? _contentRoot;

    /// When set, used as the content root as it is; a test host, or anything else which is not an
    /// install at all, sets this to put it somewhere.
    public static string? ContentRootOverride { get; set; }

    /// <summary>Where items, mobs, buildings and the saves live.</summary>
    public static string ContentRoot
    {
        get
        {
            string? forced = ContentRootOverride;
            // A null or empty override both fall through to the search.
            if (forced is { Length: > 0 })
            {
                // Created so that everything combining paths under it finds a folder.
                Directory.CreateDirectory(forced);
                return forced;
            }
            if (_contentRoot != null) return _contentRoot;

            // Otherwise go looking. When run via `dotnet run` the binary lives in
            // CodeBlockWorld/bin/..., several levels below the repo root.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent!)
            {
                // Either solution file format marks the folder the content root is found under.
                if (dir.EnumerateFiles("*.slnx").Any() || dir.EnumerateFiles("*.sln").Any())
                {
                    _contentRoot = Path.Combine(dir.FullName, "content");
                    // Created so the folder this advertises always exists.
                    Directory.CreateDirectory(_contentRoot);
                    return _contentRoot;
                }
            }

            // Installed: `content/` sits beside the binary.
            _contentRoot = Path.Combine(AppContext.BaseDirectory, "content");
            Directory.CreateDirectory(_contentRoot);
            return _contentRoot;
        }
    }

    /// A folder under `content/`, which always EXISTS afterwards.
    static string EnsureSubdirectory(string name)
    {
        // Reading ContentRoot here may trigger the first search, and it creates the root before
        // the subfolder.
        string path = Path.Combine(ContentRoot, name);
        Directory.CreateDirectory(path);
        return path;
    }

    /// Shader source lives under Assets/Shaders/.
    public static string Shaders => Path.Combine(AppContext.BaseDirectory, "Assets", "Shaders");

    /// <summary>Movement reference clips.</summary>
    /// Settable so a host can point it at another folder.
    public static string? SkillFootageOverride { get; set; }

    /// <summary>
    /// The override string is returned as it is, with no folder created for it.
    /// </summary>
    public static string SkillFootage =>
        SkillFootageOverride ?? Path.Combine(AppContext.BaseDirectory, "Assets", "skillfootage");

    /// <summary>The little UI icons.</summary>
    public static string UiArt => UiArtOverride ?? Path.Combine(AppContext.BaseDirectory, "Assets", "ui");

    public static string? UiArtOverride { get; set; }

    /// Created on demand.
    public static string Items => EnsureSubdirectory("items");
    /// `content/saves`. Always EXISTS afterwards, like every other folder under `content/`.
    public static string Saves => EnsureSubdirectory("saves");
    /// Where this machine's own designs are written: `saves/designs/` with one folder per kind.
    static string PlayerFolder(string name)
    {
        // Reading Saves first creates content/saves. CreateDirectory then adds the designs folder
        // and the named folder in one call.
        string path = Path.Combine(Saves, "designs", name);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Each player folder with an override skips PlayerFolder entirely, so nothing is created under
    /// saves in that case.
    /// </summary>
    public static string PlayerItems => PlayerItemsOverride ?? PlayerFolder("items");

    /// Overridable so a worker can read items from a folder other than this machine's.
    public static string? PlayerItemsOverride { get; set; }
    /// <summary>
    /// PlayerAssets has no override. AssetsOverride affects only AssetDesigns.
    /// </summary>
    public static string PlayerAssets => PlayerFolder("assets");
    public static string PlayerVehicles => PlayerFolder("vehicles");
    public static string PlayerBuildings => PlayerBuildingsOverride ?? PlayerFolder("buildings");
    /// Overridable for the same reason as <see cref="PlayerItemsOverride"/>.
    public static string? PlayerBuildingsOverride { get; set; }

    /// This machine's own characters.
    public static string PlayerCharacters => PlayerCharactersOverride ?? PlayerFolder("characters");
    public static string? PlayerCharactersOverride { get; set; }

    public static string Buildings => EnsureSubdirectory("buildings");
    /// <summary>
    /// When MobsOverride is null, the mobs folder under the content root is created on each read.
    /// </summary>
    public static string Mobs => MobsOverride ?? EnsureSubdirectory("mobs");

    /// Overridable for the same reason as <see cref="UiArtOverride"/>.
    public static string? MobsOverride { get; set; }
    public static string Hairstyles => HairstylesOverride ?? EnsureSubdirectory("hairstyles");

    /// Overridable for the same reason as <see cref="UiArtOverride"/>.
    public static string? HairstylesOverride { get; set; }

    public static string Settlements => SettlementsOverride ?? EnsureSubdirectory("settlements");

    /// Overridable for the same reason as <see cref="UiArtOverride"/>.
    public static string? SettlementsOverride { get; set; }

    public static string Structures => StructuresOverride ?? EnsureSubdirectory("structures");

    /// Overridable for the same reason as <see cref="UiArtOverride"/>.
    public static string? StructuresOverride { get; set; }

    public static string Music => EnsureSubdirectory("music");
    /// <summary>
    /// Used only by AssetDesigns.
    /// </summary>
    public static string? AssetsOverride { get; set; }

    public static string Sfx => EnsureSubdirectory("sfx");

    /// <summary>
    /// An override replaces content/assets, not saves/designs/assets.
    /// </summary>
    public static string AssetDesigns => AssetsOverride ?? EnsureSubdirectory("assets");
    public static string DungeonRooms => DungeonRoomsOverride ?? EnsureSubdirectory("dungeon-rooms");
    public static string Dungeons => DungeonsOverride ?? EnsureSubdirectory("dungeons");

    public static string? DungeonsOverride { get; set; }
    /// Overridable for the same reason as <see cref="UiArtOverride"/>.
    public static string? DungeonRoomsOverride { get; set; }
    public static string Pois => EnsureSubdirectory("pois");

    public static string Biomes => EnsureSubdirectory("biomes");
    /// <summary>
    /// A file path, not a folder. Reading it creates the biomes folder but not the file.
    /// </summary>
    public static string Rings => Path.Combine(Biomes, "rings.json");

    public static string Reports => EnsureSubdirectory("reports");
    /// <summary>
    /// Like the other overridable folders, a set override is returned unchanged, and the fallback
    /// folder is created only when the override is null.
    /// </summary>
    public static string NpcTypes => NpcTypesOverride ?? EnsureSubdirectory("npc-types");
    public static string Vehicles => VehiclesOverride ?? EnsureSubdirectory("vehicles");

    /// See <see cref="MobsOverride"/>.
    public static string? VehiclesOverride { get; set; }
    /// <summary>
    /// Read each time the property is used, so changing TownNeedsOverride takes effect on the next
    /// read.
    /// </summary>
    public static string TownNeeds => TownNeedsOverride ?? EnsureSubdirectory("town-needs");

    /// Overridable for the same reason as <see cref="UiArtOverride"/>.
    public static string? TownNeedsOverride { get; set; }

    /// Overridable for the same reason as <see cref="UiArtOverride"/>.
    public static string? NpcTypesOverride { get; set; }
}
