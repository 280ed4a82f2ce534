using System.Numerics;
using System.Reflection;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Xunit;

namespace Belnozo.Tests;

/// <summary>A village as the game joins it: the counter, the balloon, a story map's GOT IT,
/// the town board's chores, a trainer's lessons and a craftsman's job, each pressed on its own screen
/// after the game's WireVillageTrade / WireVillageWork handed the presses on. The village tiers are
/// static, so this runs with the self-test sections.</summary>
[Collection(nameof(SelfTestRun))]
public class VillageJoinsTests
{
    const BindingFlags Inside = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>SETTLE UP's purchase is given to the captain: the bought piece is in the bag.</summary>
    [Fact]
    public void APurchaseReachesTheBag()
    {
        var rig = Village();
        var sword = ItemDefinition.NewWeapon(Archetype.Sword);
        Raise(rig.Get<TradeScreen>("_trade"), "PurchaseRequested", sword, 30);
        Assert.True(rig.Player.Inventory.IndexOf(sword) >= 0);
    }

    /// <summary>The talk's SEE WHAT THEY HAVE opens the trader's counter.</summary>
    [Fact]
    public void SeeWhatTheyHaveOpensTheCounter()
    {
        var rig = Village();
        var ada = Person("playing_trader", new NpcTypeBlueprint { Id = "playing_trader", Merchant = new MerchantSpec { Kind = MerchantKind.Anything } });
        Choose(rig, ada, "SEE WHAT THEY HAVE");
        Assert.Equal("Trade", rig.Screen);
        Assert.Same(ada, rig.Get<TradeScreen>("_trade").Trading);
    }

    /// <summary>ASK FOR PASSAGE opens the map picking the known towns; a pick pays the fare and flies.</summary>
    [Fact]
    public void PassageOpensTheMapAndAPickPaysAndFlies()
    {
        var rig = Village();
        var travel = new TravelKeeper(rig.World.Generator, new NpcTypeDatabase(Temp()));
        travel.RestoreFrom([new SavedTravelPoint { Name = "Farholm", X = 900, Z = 900 }]);
        rig.Set("_travel", travel);
        var pilot = Person(TravelKeeper.PilotType, new NpcTypeBlueprint { Id = TravelKeeper.PilotType });
        Choose(rig, pilot, "ASK FOR PASSAGE");
        var map = rig.Get<MapScreen>("_map");
        Assert.Equal("Map", rig.Screen);
        Assert.True(map.Picking);

        int coins = rig.Player.Coins;
        Raise(map, "TravelPicked", 900, 900, "Farholm");
        Assert.Equal(coins - TravelKeeper.Fare, rig.Player.Coins);
        Assert.Equal((900, 900, "Farholm"), rig.Get<(int, int, string)?>("_flying"));
    }

    /// <summary>GOT IT on a story map's lesson shuts the map.</summary>
    [Fact]
    public void GotItShutsAStoryMap()
    {
        var rig = Village();
        rig.Show("Map");
        Raise(rig.Get<MapScreen>("_map"), "LessonDone");
        Assert.Equal("None", rig.Screen);
    }

    /// <summary>The board's TAKE, GIVE, HAND IN and GIVE UP, and the journal's GIVE UP, reach the
    /// keeper of the world at the press.</summary>
    [Fact]
    public void TheBoardsChoresAreTakenGivenHandedInAndGivenUp()
    {
        var rig = Village();
        var boards = new TownBoardKeeper(rig.World, new TownNeedDatabase(Temp()));
        rig.Set("_boards", boards);
        var board = rig.Get<TownBoardScreen>("_townBoard");
        var wood = new SavedTownJob { Need = "wood", Kind = TownNeedKind.Contribute, Title = "Wood", Village = "Testvale", Target = "Wood", Amount = 3, RewardCoins = 40 };
        rig.Player.GiveMaterial(ForgeMaterial.Wood, 3);

        Raise(board, "AcceptRequested", wood);
        var held = Assert.Single(boards.Ledger);
        Raise(board, "ContributeRequested", held);
        Assert.True(held.Complete);
        int coins = rig.Player.Coins;
        Raise(board, "TurnInRequested", held);
        Assert.Equal(coins + 40, rig.Player.Coins);

        Raise(board, "AcceptRequested", wood);
        Raise(board, "AbandonRequested", boards.Ledger[0]);
        Assert.Empty(boards.Ledger);
        Raise(board, "AcceptRequested", wood);
        Raise(rig.Get<JobsScreen>("_jobs"), "AbandonRequested", boards.Ledger[0]);
        Assert.Empty(boards.Ledger);
    }

    /// <summary>A trainer offers his lessons (the village's ring given the talk) and teaches one for its price.</summary>
    [Fact]
    public void ATrainerOffersAndTeachesALesson()
    {
        var rig = Village();
        var smith = NpcTypeDatabase.Shipped().First(t => t.Id == "blacksmith");
        var lesson = Trainings.TaughtBy(smith.Id).First(o => o.Kind == TrainingKind.Forge);
        rig.Player.GiveCoins(lesson.Price);
        int coins = rig.Player.Coins;
        var person = Person(smith.Id, smith);
        Choose(rig, person, DialogueScreen.AskLabel(smith.Id, TrainingKind.Forge));
        Choose(rig, null, lesson.Display.ToUpperInvariant());
        Assert.True(rig.Player.KnowsTraining(lesson.Id));
        Assert.Equal(coins - lesson.Price, rig.Player.Coins);
    }

    /// <summary>A craftsman's ACCEPT THE JOB stands the captain at the job bench, and a piece taken pays.</summary>
    [Fact]
    public void ACraftsmansJobIsTakenAndPays()
    {
        var rig = Village();
        var designs = new AssetDatabase(Paths.AssetDesigns);
        designs.Load();
        rig.Set("_assetDatabase", designs);
        var carpenter = NpcTypeDatabase.Shipped().First(t => t.Id == "carpenter");
        Choose(rig, Person(carpenter.Id, carpenter), "ASK ABOUT EMPLOYMENT");
        Choose(rig, null, "ACCEPT THE JOB");
        Assert.Equal("JobBench", rig.Screen);
        Assert.True(rig.Get<JobBenchScreen>("_jobBench").IsOpen);

        int coins = rig.Player.Coins;
        Raise(rig.Get<JobBenchScreen>("_jobBench"), "Paid", 50, 2);
        Assert.Equal(coins + 50, rig.Player.Coins);
    }

    /// <summary>Escape at a craftsman's job leaves the job: the tool put down and the captain back where
    /// he stood before it, so a later QUIT saves him there.</summary>
    [Fact]
    public void EscapeFromACraftsmansJobLeavesTheBench()
    {
        var rig = Village();
        var carpenter = NpcTypeDatabase.Shipped().First(t => t.Id == "carpenter");
        var before = rig.Player.Position;
        Choose(rig, Person(carpenter.Id, carpenter), "ASK ABOUT EMPLOYMENT");
        Choose(rig, null, "ACCEPT THE JOB");
        Assert.NotNull(rig.Player.HeldTool);

        rig.Strike(Silk.NET.Input.Key.Escape);
        Assert.Equal("None", rig.Screen);
        Assert.Null(rig.Player.HeldTool);
        Assert.Equal(before, rig.Player.Position);
        Assert.Null(rig.Get<Vector3?>("_jobReturn"));
    }

    /// <summary>The rig with the village's screens made and joined as the game joins them.</summary>
    static KeysTests.Rig Village()
    {
        var rig = new KeysTests.Rig();
        string dir = Temp();
        rig.Set("_world", rig.World);
        rig.Set("_items", rig.Items);
        rig.Set("_assetDatabase", new AssetDatabase(dir));
        rig.Set("_homes", new HomeKeeper(rig.World));
        rig.Set("_dungeons", new DungeonKeeper(rig.World, rig.Get<EntityManager>("_entities"), rig.Items, null!, 4242));
        rig.Set("_pois", new PoiKeeper(rig.World, rig.Get<EntityManager>("_entities"), rig.Items, new MobDatabase(dir), 4242));
        rig.Set("_buildingFurniture", new BuildingFurniture(rig.World, new BuildingDatabase(dir)));
        rig.Set("_boards", new TownBoardKeeper(rig.World, new TownNeedDatabase(dir)));
        rig.Set("_dialogue", new DialogueScreen(rig.Widgets));
        rig.Set("_trade", new TradeScreen(rig.Widgets, rig.Items));
        rig.Set("_map", new MapScreen(rig.Widgets));
        rig.Set("_townBoard", new TownBoardScreen(rig.Widgets));
        rig.Set("_jobs", new JobsScreen(rig.Widgets));
        rig.Set("_jobBench", new JobBenchScreen(rig.Widgets));
        rig.Player.GiveCoins(100);
        typeof(Game).GetMethod("WireVillageTrade", Inside)!.Invoke(rig.Game, null);
        typeof(Game).GetMethod("WireVillageWork", Inside)!.Invoke(rig.Game, null);
        return rig;
    }

    static Villager Person(string type, NpcTypeBlueprint blueprint) =>
        new(blueprint, type, "Ada", "Testvale", (40, 40), new Vector3(40f, 70f, 40f), 0f);

    /// <summary>The talk, opened on a person (or as it stands), drawn, and the labelled choice pressed.</summary>
    static void Choose(KeysTests.Rig rig, Villager? person, string label)
    {
        var talk = rig.Get<DialogueScreen>("_dialogue");
        if (person is not null) { talk.Open(person, rig.Player); rig.Show("Dialogue"); }
        talk.SayItAll();
        rig.Get<UiRenderer>("_ui").Begin(1920, 1080);
        rig.Widgets.BeginFrame(new Vector2(-1, -1));
        talk.Draw(1920, 1080);
        var row = talk.DrawnForChecks.Select(d => d.Choice).FirstOrDefault(c => c.Label == label);
        Assert.True(row?.Chosen is not null, $"no '{label}' in [{string.Join(", ", talk.DrawnForChecks.Select(d => d.Choice.Label))}]");
        row!.Chosen!();
        Assert.Null(rig.Game.Faulted);
    }

    static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belnozo_village_" + Guid.NewGuid().ToString("N"))).FullName;

    static void Raise(object screen, string evt, params object[] args) =>
        ((Delegate)screen.GetType().GetField(evt, Inside)!.GetValue(screen)!).DynamicInvoke(args);
}
