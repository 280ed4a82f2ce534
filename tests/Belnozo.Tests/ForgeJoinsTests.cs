using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;
using Silk.NET.Windowing;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The Gamemaker's forges as the game joins them: the Portal's tab strip, and the
/// buttons that reach the world, raised as the screens raise them.</summary>
[Collection(nameof(SelfTestRun))]
public class ForgeJoinsTests
{
    const BindingFlags Inside = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>A rig with the forges the game joins in place (bare ones, as nothing here draws them),
    /// those a test needs made for real by <paramref name="real"/> before the game's joins run.</summary>
    static KeysTests.Rig Forges(Action<KeysTests.Rig>? real = null)
    {
        var rig = new KeysTests.Rig();
        rig.Set("_world", rig.World);
        foreach (var (field, type) in new[] { ("_poiForge", typeof(PoiForgeScreen)), ("_buildingForge", typeof(BuildingForgeScreen)),
            ("_dungeonForge", typeof(DungeonForgeScreen)), ("_settlementForge", typeof(SettlementForgeScreen)),
            ("_biomeForge", typeof(BiomeForgeScreen)), ("_mobForge", typeof(MobForgeScreen)) })
            rig.Set(field, RuntimeHelpers.GetUninitializedObject(type));
        real?.Invoke(rig);
        typeof(Game).GetMethod("WireForgeWaysIn", Inside)!.Invoke(rig.Game, null);
        return rig;
    }

    static object Raise(KeysTests.Rig rig, string forge, string name, params object[] args)
    {
        object screen = typeof(Game).GetField(forge, Inside)!.GetValue(rig.Game)!;
        ((Delegate)screen.GetType().GetField(name, Inside)!.GetValue(screen)!).DynamicInvoke(args);
        Assert.Null(rig.Game.Faulted);
        return screen;
    }

    static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belnozo_forges_" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>G opens the Portal, and a click on its strip's WEAPON tab opens the Forge.</summary>
    [Fact]
    public void APortalTabOpensItsForge()
    {
        var rig = Forges(r => r.Set("_forge", new ForgeScreen(r.Widgets, r.Items)));
        rig.Set("_window", DispatchProxy.Create<IWindow, KeysTests.NoDevice>());
        rig.Strike(Key.G);
        rig.Widgets.Ui.Begin(1280, 720);
        GmTools.Layout(1280, 720);
        rig.Get<Portal>("_portal").Draw(1280, 720);
        rig.Mouse.MoveTo(new Vector2(ForgeChrome.TabWidth * 1.5f, ForgeChrome.TabStripHeight / 2) * WindowMode.UiScale(0, 0));
        rig.Mouse.Press(MouseButton.Left);
        rig.Mouse.Release(MouseButton.Left);
        Assert.Null(rig.Game.Faulted);
        Assert.Equal("Forge", rig.Screen);
    }

    /// <summary>FURNISH INTERIORS opens the plot's room in the building forge and its close comes back to
    /// the POI forge; the dungeon forge's BACK leaves to the Portal; a village START INSTANCE of a layout
    /// the library lacks is refused on the settlement forge, and one it holds starts away from the captain.</summary>
    [Fact]
    public void ThePoiDungeonAndSettlementForgesAnswer()
    {
        var rig = Forges(r =>
        {
            r.Set("_buildingForge", new BuildingForgeScreen(r.Widgets, new BuildingDatabase(Folder()), new AssetDatabase(Folder())));
            var layouts = new SettlementLayoutDatabase(Folder());
            r.Set("_settlementLayouts", layouts);
            r.Set("_settlementForge", new SettlementForgeScreen(r.Widgets, layouts));
        });
        var plot = new PoiBuilding { Structure = "armoury" };
        Raise(rig, "_poiForge", "FurnishInteriorRequested", plot);
        Assert.Equal("BuildingForge", rig.Screen);
        Raise(rig, "_buildingForge", "PoiInteriorClosed", plot);
        Assert.Equal("PoiForge", rig.Screen);

        rig.Show("None");
        Raise(rig, "_dungeonForge", "BackRequested");
        Assert.Equal("Portal", rig.Screen);

        var village = Raise(rig, "_settlementForge", "StartInstanceRequested", "no_such_layout");
        var notice = (TimedNotice)typeof(SettlementForgeScreen).GetField("_notice", Inside)!.GetValue(village)!;
        Assert.Equal("THAT LAYOUT IS NOT IN THE LIBRARY", notice.Text);

        // A layout the library holds starts on fresh ground away from the planned land round the captain.
        rig.World.Generator.Features.Collect(new RectI(-8, -8, 8, 8), new List<WorldFeature>());
        var layout = new SettlementLayout { Id = "forge_joins_village", Name = "Forge Joins Village" };
        rig.Get<SettlementLayoutDatabase>("_settlementLayouts").Save(layout);
        rig.Show("Settlements");
        Raise(rig, "_settlementForge", "StartInstanceRequested", layout.Id);
        Assert.Equal("None", rig.Screen);
        Assert.True(Vector2.Distance(new(rig.Player.Position.X, rig.Player.Position.Z), Vector2.Zero) > 1000f);
    }

    /// <summary>SUMMON ON THE SPOT brings the weather over the captain and closes the bench.</summary>
    [Fact]
    public void TheBiomeForgeSummonsTheWeather()
    {
        var rig = Forges(r => r.Set("_weather", new WeatherKeeper(r.World, new Random(1), WeatherTerrain.Of(r.World.Generator))));
        rig.Show("BiomeForge");
        Raise(rig, "_biomeForge", "SummonRequested", WeatherKind.Storm);
        Assert.True(rig.Get<WeatherKeeper>("_weather").Summoned);
        Assert.Equal("None", rig.Screen);
    }

    /// <summary>The biome forge's SAVE writes every biome but one whose file would not read: the
    /// forest's file, with a stray comma, is left as it was.</summary>
    [Fact]
    public void TheBiomeForgeSavesOverNoBiomeItCouldNotRead()
    {
        string folder = Folder(), forest = Path.Combine(folder, "Forest.json");
        const string handEdited = "{ \"id\": \"Forest\", \"mobs\": [\"wolf\"], }";
        File.WriteAllText(forest, handEdited);
        var bench = new BiomeForgeScreen(new Widgets(new UiRenderer()), new BiomeDatabase(folder), new MobDatabase(Folder()),
            new PoiDatabase(Folder()), new RingDatabase(Path.Combine(folder, "rings.json")), new ItemDatabase(Folder(), false), new AssetDatabase(Folder()));
        bench.OpenedFromPortal();
        bench.TrySaveWork();
        BiomeRules.Reset();   // the save's rules are the game's, static: the next test starts on the defaults
        WeatherRules.Reset();
        Assert.True(File.Exists(Path.Combine(folder, "Plains.json")));
        Assert.Equal(handEdited, File.ReadAllText(forest));
    }

    /// <summary>A shelf chosen in the POI forge's piece picker is the shelf its grid shows: the first
    /// piece on the BEDS shelf is a bed.</summary>
    [Fact]
    public void ThePiecePickerShowsTheChosenShelf()
    {
        var widgets = new Widgets(new UiRenderer());
        var assets = new AssetDatabase(Paths.AssetDesigns);
        assets.Load();
        var forge = new PoiForgeScreen(widgets, new PoiDatabase(Folder()), new DungeonDatabase(Folder()), new MobDatabase(Folder()),
            new ItemDatabase(Folder(), false), assets);
        void Set(string field, object value) => typeof(PoiForgeScreen).GetField(field, Inside)!.SetValue(forge, value);
        string Held() => (string)typeof(PoiForgeScreen).GetField("_heldAssetId", Inside)!.GetValue(forge)!;
        GmTools.Layout(1280, 720);
        // the first cell's middle across, where the picker lays its grid
        float panelW = GmTools.PanelW - 32, cols = Math.Max(1, (int)((panelW - 24) / 106));
        float x = GmTools.PanelX + GmTools.Origin(1280) + 16 + (panelW - cols * 106 + 10) * 0.5f + 48;
        for (float y = GmTools.PanelY; Held() == "" && y < GmTools.PanelY + GmTools.PanelH; y += 6)
        {
            Set("_pickingAsset", true);
            Set("_assetFilter", "BEDS");
            widgets.BeginFrame(Vector2.Zero);
            widgets.Ui.Begin(1280, 720);
            typeof(PoiForgeScreen).GetMethod("DrawAssetPicker", Inside)!.Invoke(forge, [1280, 720]);
            widgets.Click(new Vector2(x, y));
        }
        Assert.Equal("BEDS", AssetCatalogue.CategoryOf(assets.All.First(a => a.Id == Held())));
    }

    /// <summary>A biome switched off on the bench and not saved stays on in the world when another
    /// biome is opened and its slice built.</summary>
    [Fact]
    public void AnUnsavedSwitchDoesNotReachTheWorld()
    {
        string folder = Folder();
        var biomes = new BiomeDatabase(folder);
        var widgets = new Widgets(new UiRenderer());
        var bench = new BiomeForgeScreen(widgets, biomes, new MobDatabase(Folder()), new PoiDatabase(Folder()),
            new RingDatabase(Path.Combine(folder, "rings.json")), new ItemDatabase(Folder(), false), new AssetDatabase(Folder()));
        bench.OpenedFromPortal();
        BiomeRules.Reset();
        biomes.All.First(b => b.Id == "Desert").Enabled = false;   // the bench's OFF, as its toggle sets it
        typeof(BiomeForgeScreen).GetField("_open", Inside)!.SetValue(bench, biomes.All.First(b => b.Id == "Plains"));
        widgets.Ui.Begin(1280, 720);
        GmTools.Layout(1280, 720);
        bench.Draw(1280, 720);
        Assert.True(BiomeRules.Available(Biome.Desert, 0, 0));
    }

    /// <summary>The mob forge's SAVE queues the print for the world's models, and SPAWN stands the
    /// creature in the world and leaves the forge.</summary>
    [Fact]
    public void TheMobForgeSavesAndSpawns()
    {
        var rig = Forges();
        var print = new MobBlueprint
        {
            Id = "forge_joins_mob", Name = "Forge Joins Mob", HealthPoints = 10f,
            Cells = [new MobCellData { X = 32, Y = 0, S = 4, Material = MobMaterial.HairBlack }],
            Feet = [new MobMarkData { X = 32, Y = 0, S = 4 }],
        };
        Raise(rig, "_mobForge", "Saved", print);
        Assert.Contains(print, rig.Get<List<MobBlueprint>>("_mobModelRefreshes"));
        Raise(rig, "_mobForge", "SpawnRequested", print);
        Assert.Contains(rig.Get<EntityManager>("_entities").Mobs, m => m.KinPrint == print);
        Assert.Equal("Portal", rig.Screen);
    }

    /// <summary>A creature opened on the mob forge and saved keeps its tuned attacks: the shriek's
    /// level and damage are in the saved design.</summary>
    [Fact]
    public void TheMobForgeKeepsTheTuningItSaves()
    {
        var forge = new MobForgeScreen(new Widgets(new UiRenderer()), new MobDatabase(Folder()), new ItemDatabase(Folder(), false), new NpcTypeDatabase(Folder()));
        forge.OpenForChecks(new MobBlueprint
        {
            Id = "forge_joins_shrieker", Name = "Forge Joins Shrieker", HealthPoints = 10f,
            Cells = [new MobCellData { X = 32, Y = 0, S = 4, Material = MobMaterial.HairBlack }],
            Feet = [new MobMarkData { X = 32, Y = 0, S = 4 }],
            SpecialAttacks = [MobSpecialAttack.Shriek],
            AbilityTuning = { ["Shriek"] = new AbilityTuning { Level = 3, Damage = 1.5f } },
        });
        var saved = forge.SaveForChecks()!;
        Assert.True(saved.AbilityTuning.TryGetValue("Shriek", out var shriek), "the saved design has no tuning for the shriek");
        Assert.Equal((3, 1.5f), (shriek.Level, shriek.Damage));
    }

    /// <summary>At the benches a goal on the captain's shelf, the copper sword and the brass helm above
    /// his forging, is not cloned onto the bench, so CRAFT makes nothing of it.</summary>
    [Fact]
    public void AGoalIsNotClonedOntoTheBench()
    {
        Paths.PlayerItemsOverride = Folder();
        try
        {
            foreach (string goal in new[] { "copper_bladed_sword.json", "brass_helm.json" })
                File.Copy(Path.Combine(Paths.Items, goal), Path.Combine(Paths.PlayerItems, goal));
            var captain = new Player();
            captain.Learn(Trainings.For(ForgeWeaponKind.Sword));
            captain.Learn(Trainings.For(ArmourPieceKind.Helmet));
            foreach (var (material, count) in new[] { (ForgeMaterial.Copper, 20), (ForgeMaterial.Wood, 20), (ForgeMaterial.Brass, 200), (ForgeMaterial.LeatherDark, 50) })
                captain.GiveMaterial(material, count);
            var widgets = new Widgets(new UiRenderer());
            var library = new ItemDatabase(Folder(), false);
            var (weapons, armour) = (new ForgeScreen(widgets, library), new ArmourForgeScreen(widgets, library));
            var made = new List<ItemDefinition>();
            weapons.ForgeCompleted += (item, _) => made.Add(item);
            armour.ForgeCompleted += (item, _) => made.Add(item);

            BenchSession.Open(BenchKind.Weapon, captain);
            weapons.ReloadMine();
            weapons.CloneForChecks(item => item.Id == "copper_bladed_sword");
            weapons.CraftForChecks();
            BenchSession.Open(BenchKind.Armour, captain);
            armour.ReloadMine();
            armour.CloneForChecks(item => item.Id == "brass_helm");
            armour.CraftForChecks();
            Assert.Empty(made);
        }
        finally
        {
            BenchSession.Close();   // the bench's session and the shelf are the game's, static
            Paths.PlayerItemsOverride = null;
        }
    }
}
