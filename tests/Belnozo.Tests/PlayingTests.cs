using System.Numerics;
using System.Reflection;
using Belnozo.Audio;
using Belnozo.Audio.Nature;
using Belnozo.Core;
using Belnozo.Core.StoryBot;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.Windowing;
using Xunit;

namespace Belnozo.Tests;

/// <summary>Playing, as the game's own handlers join it: what the HUD draws over the world, and the
/// settings page's rows reaching what they name. The page's and the game's state is static, so this
/// runs with the self-test sections, one at a time.</summary>
[Collection(nameof(SelfTestRun))]
public class PlayingTests
{
    const BindingFlags Inside = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>A notice put up in the world (as Told and a blow put theirs) is drawn where it floats,
    /// by the HUD's world pass.</summary>
    [Fact]
    public void ANoticeIsDrawnWhereItFloats()
    {
        const string notice = "NOTHING IN THE MOUNT SLOT";
        var ui = new UiRenderer();
        var entities = new EntityManager(null!, null!, 7);
        var camera = new Camera { Position = new Vector3(0f, 80f, 0f) };
        var at = camera.Position + camera.Forward * 12f;
        entities.AddText(at, notice, new Vector4(1f, 0.8f, 0.4f, 1f));

        ui.Begin(1280, 720);
        new Hud(ui).DrawWorldOverlays(1280, 720, camera, entities, []);

        Assert.True(Hud.Project(at, camera.ViewProjection, 1280, 720, out var screen, out _));
        // Each letter is a glyph and its shadow, on the notice's row, about its point.
        var row = ui.QueuedForChecks().Where(q => MathF.Abs(q.Y - screen.Y) <= 4f && MathF.Abs(q.X - screen.X) < 200f).ToList();
        Assert.Equal(2 * notice.Count(c => c != ' '), row.Count);
    }

    /// <summary>The page's rows reach their parts: the view distance the world's radii, fog and a plant
    /// switch the graphics settings the renderer reads each frame, the dials the music, nature and the
    /// sound stage; each is saved in the settings files.</summary>
    [Fact]
    public void EachSettingReachesWhatItNames()
    {
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_settings_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var graphicsWere = GraphicsTuning.Swap(new GraphicsConfig());
        var soundWere = AudioTuning.Swap(new AudioConfig());
        try
        {
            var game = new Game(4242);
            Paths.ContentRootOverride = folder;
            var page = new SettingsPage(new Widgets(new UiRenderer()));
            var world = new VoxelWorld(null, 4242);
            var stage = new SoundStage(new SoundBank(folder));
            var nature = new NatureStage();
            var music = new MusicManager(folder, null!);
            Set(game, "_settingsPage", page);
            Set(game, "_world", world);
            Set(game, "_worldStarted", true);
            Set(game, "_viewChunks", 16);
            Set(game, "_stage", stage);
            Set(game, "_nature", nature);
            Set(game, "_music", music);
            typeof(Game).GetMethod("WireGameSettings", Inside)!.Invoke(game, null);

            bool fog = GraphicsTuning.Current.VolumetricFogEnabled;
            int plants = GraphicsTuning.Current.FloraMask;
            Raise(page, "ViewDistanceRequested", 1);
            Raise(page, "VolumetricFogToggled");
            Raise(page, "FloraSettingToggled", FloraSetting.Grass);
            Raise(page, "MusicVolumeRequested", 0.25f);
            Raise(page, "NatureVolumeRequested", 0.4f);
            Raise(page, "SfxVolumeRequested", 0.3f);

            var (render, view) = ViewDistance.SplitRadii(24, GraphicsTuning.Current.DetailChunks);
            Assert.Equal((render, view), (world.RenderRadius, world.ViewRadius));
            Assert.Equal(!fog, GraphicsTuning.Current.VolumetricFogEnabled);
            Assert.NotEqual(plants, GraphicsTuning.Current.FloraMask);
            Assert.Equal(0.25f * AudioTuning.Current.MasterVolume, music.Volume, 3);
            Assert.Equal(0.4f * AudioTuning.Current.MasterVolume, nature.Volume, 3);
            Assert.Equal(0.3f, stage.OtherVolume, 3);

            GraphicsTuning.Load(folder);
            AudioTuning.Load(folder);
            Assert.Equal(24, GraphicsTuning.Current.ViewChunks);
            Assert.Equal(!fog, GraphicsTuning.Current.VolumetricFogEnabled);
            Assert.False(GraphicsTuning.Current.HdGrass);
            Assert.Equal(0.25f, AudioTuning.Current.MusicVolume, 3);
        }
        finally
        {
            Paths.ContentRootOverride = null;
            GraphicsTuning.Swap(graphicsWere);
            AudioTuning.Swap(soundWere);
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>E at the door the eye rests on opens it, and E at it again shuts it: the key handler's
    /// Interact reaches the door's toggle, which writes the leaf's cells in the world.</summary>
    [Fact]
    public void EAtTheSightedDoorOpensAndShutsIt()
    {
        var (game, keys) = StandInTheWorld();
        var world = (VoxelWorld)typeof(Game).GetField("_world", Inside)!.GetValue(game)!;
        (int X, int Y, int Z)[] leaf = [(6, 70, 2), (6, 71, 2), (6, 72, 2)];

        Set(game, "_sightedDoor", new DoorLeaf(leaf, IsOpen: false));
        keys.Tap(Key.E);
        Assert.Null(game.Faulted);
        Assert.All(leaf, c => Assert.Equal(BlockType.Air, world.OverrideAt(c.X, c.Y, c.Z)));

        Set(game, "_sightedDoor", new DoorLeaf(leaf, IsOpen: true));
        keys.Tap(Key.E);
        Assert.All(leaf, c => Assert.Equal(BlockType.Door, world.OverrideAt(c.X, c.Y, c.Z)));
    }

    /// <summary>E at the villager the eye rests on opens the talk; T at a trader opens the trade.</summary>
    [Fact]
    public void EAtTheSightedVillagerTalksAndTAtATraderTrades()
    {
        var (game, keys) = StandInTheWorld();
        var trader = new NpcTypeBlueprint { Id = "playing_trader", Merchant = new MerchantSpec { Kind = MerchantKind.Anything } };
        var ada = new Villager(trader, trader.Id, "Ada", "Testvale", (40, 40), new Vector3(40f, 70f, 40f), 0f);
        var screen = typeof(Game).GetField("_screen", Inside)!;

        Set(game, "_sightedVillager", ada);
        keys.Tap(Key.E);
        Assert.Null(game.Faulted);
        Assert.Equal("Dialogue", screen.GetValue(game)!.ToString());

        screen.SetValue(game, Enum.Parse(screen.FieldType, "None"));
        keys.Tap(Key.T);
        Assert.Null(game.Faulted);
        Assert.Equal("Trade", screen.GetValue(game)!.ToString());
        Assert.Same(ada, ((TradeScreen)typeof(Game).GetField("_trade", Inside)!.GetValue(game)!).Trading);
    }

    /// <summary>F4's spot report frees the cursor: the view stays still behind the form, a click on its
    /// verdict, REVIEW and CONFIRM acts, and CANCEL hands the cursor back to the world.</summary>
    [Fact]
    public void TheSpotReportTakesClicksWithTheViewStill()
    {
        var rig = new KeysTests.Rig();
        rig.Set("_window", DispatchProxy.Create<IWindow, KeysTests.NoDevice>());
        var camera = rig.Get<Camera>("_camera");
        string? filed = null;
        rig.Report.Submitted += (kind, verdict, note) => filed = verdict;
        rig.Strike(Key.F4);
        Assert.False(rig.Get<bool>("_mouseCaptured"));
        var (yaw, pitch) = (camera.Yaw, camera.Pitch);
        foreach (char c in "the road stops short of the bridge") rig.Keys.Type(c);
        ClickTheReport(rig, "THIS ONE CAME OUT WELL");
        ClickTheReport(rig, "REVIEW  ENTER");
        ClickTheReport(rig, "CONFIRM  ENTER");
        Assert.Equal("GOOD", filed);
        Assert.Equal((yaw, pitch), (camera.Yaw, camera.Pitch));
        ClickTheReport(rig, "BACK  ESC");
        ClickTheReport(rig, "CANCEL  ESC");
        Assert.False(rig.Report.IsOpen);
        Assert.True(rig.Get<bool>("_mouseCaptured"));
    }

    /// <summary>A musket the captain has not learnt is refused the hand and says so: over the captain
    /// for its bar key (2), on the bag's notice for the bag's equip.</summary>
    [Fact]
    public void UnlearntGearIsRefusedAloud()
    {
        var rig = new KeysTests.Rig();
        var bag = new InventoryScreen(rig.Widgets);
        rig.Set("_inventory", bag);
        typeof(Game).GetMethod("WireBagEquip", Inside)!.Invoke(rig.Game, null);
        var musket = ItemDefinition.NewWeapon(Archetype.Musket);
        musket.Name = "Field Musket";
        musket.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Musket };
        musket.Forge.Cells.Add(new ForgeCellData { Material = ForgeMaterial.Iron });
        Assert.True(rig.Player.Inventory.TryAdd(musket) && rig.Player.Hotbar.Store(1, musket));

        rig.Strike(Key.Number2);
        Assert.Null(rig.Player.Equipment.MainHand);
        Assert.Contains(rig.Get<EntityManager>("_entities").Texts,
            t => t.Text == "CANNOT WIELD FIELD MUSKET - " + GearTier.Refusal(musket));

        rig.Show("Inventory");
        ((Delegate)typeof(InventoryScreen).GetField("EquipRequested", Inside)!.GetValue(bag)!).DynamicInvoke(musket);
        Assert.Null(rig.Player.Equipment.MainHand);
        Assert.Equal(("CANNOT WIELD FIELD MUSKET", GearTier.Refusal(musket)), bag.Notice!.Value);

        // A refusal of the bag's own says its words on the bag's notice too: another machine while one is out.
        var ridden = ItemDefinition.NewVehicle(VehicleKind.Car);
        var other = ItemDefinition.NewVehicle(VehicleKind.Car);
        Assert.True(rig.Player.Inventory.TryAdd(other));
        rig.Player.Equipment.Equip(ridden);
        rig.Player.MountInUse = true;
        ((Delegate)typeof(InventoryScreen).GetField("EquipRequested", Inside)!.GetValue(bag)!).DynamicInvoke(other);
        Assert.Equal(BagRequests.MountOut, bag.Notice!.Value.Line);
    }

    /// <summary>A window squashed shorter than an item's card still draws the card and its preview well
    /// for the hotbar piece under the pointer, held at the top margin, and still draws the town board.</summary>
    [Fact]
    public void AShortWindowDrawsTheHoverCardAndTheTownBoard()
    {
        // The bag shot's player, the pointer on the piece in the first hotbar cell.
        var bag = new BagRig(BagShot.Populate("hover")) { CanvasWidth = 640, CanvasHeight = 120 };
        bag.Frame();
        bag.Frame(bag.Screen.BarCentre(0));
        bag.Screen.DrawHoverCard();
        Assert.True(bag.Screen.TryHoverPreview(out _, out var well));
        Assert.Equal(4f, well.Y);

        // The board shot's Ashby, drawn on the same short canvas.
        var (keeper, feature, player) = TownBoardShot.Fixture();
        var board = new TownBoardScreen(bag.Widgets);
        board.Open(keeper, feature, player);
        bag.Ui.Begin(640, 120);
        board.Draw(640, 120);
        Assert.NotEmpty(bag.Ui.QueuedForChecks());
    }

    // A left click on the report's button of that label, the form drawn as the game draws it and the
    // pointer moved there on the window's mouse.
    static void ClickTheReport(KeysTests.Rig rig, string label)
    {
        var buttons = new Dictionary<string, Vector2>();
        Action<string, float, float, float, float> seen = (name, x, y, w, h) => buttons[name] = new Vector2(x + w / 2, y + h / 2);
        Widgets.ButtonSeen += seen;
        try
        {
            rig.Widgets.Ui.Begin(1280, 720);
            rig.Widgets.BeginFrame(default);
            rig.Report.Draw(1280, 720);
        }
        finally { Widgets.ButtonSeen -= seen; }
        rig.Mouse.MoveTo(buttons[label] * WindowMode.UiScale(0, 0));
        rig.Mouse.Press(MouseButton.Left);
        rig.Mouse.Release(MouseButton.Left);
        Assert.Null(rig.Game.Faulted);
    }

    /// <summary>A game standing in its world with no window, its keys heard from the story bot's
    /// keyboard through the game's own key handler: KeysTests' rig, with the world, the talk, the
    /// trade and the keepers E and T reach.</summary>
    internal static (Game Game, BotKeyboard Keys) StandInTheWorld()
    {
        var rig = new KeysTests.Rig();
        rig.Set("_world", rig.World);
        rig.Set("_dialogue", new DialogueScreen(rig.Widgets));
        rig.Set("_trade", new TradeScreen(rig.Widgets, rig.Items));
        rig.Set("_doorRegistry", new BuildingDoorRegistry(rig.World));
        rig.Set("_homes", new HomeKeeper(rig.World));
        rig.Set("_dungeons", new DungeonKeeper(rig.World, rig.Get<EntityManager>("_entities"), rig.Items, null!, 4242));
        return (rig.Game, rig.Keys);
    }

    static void Set(Game game, string field, object value) => typeof(Game).GetField(field, Inside)!.SetValue(game, value);

    // What a press on the page's row raises.
    static void Raise(SettingsPage page, string row, params object[] args) =>
        ((Delegate)typeof(SettingsPage).GetField(row, Inside)!.GetValue(page)!).DynamicInvoke(args);
}
