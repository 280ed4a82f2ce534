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
}
